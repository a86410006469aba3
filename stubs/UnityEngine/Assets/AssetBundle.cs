// Stand-in for the Unity engine (not the real engine): AssetBundle as a folder under EngineHost.AssetsRoot, and Resources as the folder "Resources".
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        readonly AssetFolder m_Assets;

        AssetBundle(string folder, string bundleName)
        {
            m_Assets = new AssetFolder(folder, bundleName);
            name = bundleName;
        }

        // path: a bundle folder, or any path whose last part names a folder under EngineHost.AssetsRoot.
        public static AssetBundle LoadFromFile(string path)
        {
            string bundleName = Path.GetFileName(path.TrimEnd('/', '\\'));
            string folder = Directory.Exists(path) ? path : Path.Combine(EngineHost.AssetsRoot ?? "", bundleName);
            if (!Directory.Exists(folder))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            folder = Path.GetFullPath(folder);
            if (s_Loaded.Exists(b => b.m_Assets.Folder == folder))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle(folder, bundleName);
            s_Loaded.Add(bundle);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)m_Assets.Load(name, typeof(T));
        public Object LoadAsset(string name, Type type) => m_Assets.Load(name, type);

        // unloadAllLoadedObjects: also destroy what was loaded from it; otherwise those objects stay usable.
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (Object asset in new List<Object>(m_Assets.Loaded))
                    if (asset != null) DestroyImmediate(asset);
            m_Assets.ForgetAll();
        }

        internal static void ForgetAll() => s_Loaded.Clear();
    }

    public static class Resources
    {
        static AssetFolder s_Folder;
        static string s_Root;

        static AssetFolder Folder
        {
            get
            {
                string root = Path.Combine(EngineHost.AssetsRoot ?? "", "Resources");
                if (s_Folder == null || s_Root != root) { s_Root = root; s_Folder = new AssetFolder(root, "Resources"); }
                return s_Folder;
            }
        }

        public static Object Load(string path, Type systemTypeInstance) => Folder.Load(path, systemTypeInstance);

        internal static void ForgetAll() => s_Folder = null;

        // The object stays usable; a later Load makes a fresh one.
        public static void UnloadAsset(Object assetToUnload) => Folder.Forget(assetToUnload);

        // Memory is the runtime's business here: nothing to do, the operation is complete at once.
        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
