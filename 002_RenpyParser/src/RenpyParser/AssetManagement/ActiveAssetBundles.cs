/*
 * Loads asset bundles by name from the platform's asset bundle folder. An instance keeps the
 * bundles it loaded so it can serve assets from them and unload them again; the permanent bundles
 * stay loaded for the whole game.
 */
namespace RenPyParser.AssetManagement
{
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    public class ActiveAssetBundles
    {
        private static readonly string[] k_PermanentBundles = { "permanent" };

        private readonly Dictionary<string, AssetBundle> m_Bundles = new Dictionary<string, AssetBundle>();

        public IEnumerable<string> LoadedBundles => m_Bundles.Keys;

        public static string GetBundlePath(string name)
        {
            return Path.Combine(Application.streamingAssetsPath, "AssetBundles", PathHelpers.GetPlatformForAssetBundles(Application.platform), name);
        }

        /// <summary>
        /// Null when the bundle cannot be loaded.
        /// </summary>
        public static AssetBundle PerformLoadBundle(string name)
        {
            return AssetBundle.LoadFromFile(GetBundlePath(name));
        }

        /// <summary>
        /// Loads the named bundles that are not loaded yet; the others stay as they are.
        /// </summary>
        public void ApplyDesiredBundlesSync(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                if (!m_Bundles.ContainsKey(name))
                {
                    AssetBundle bundle = PerformLoadBundle(name);
                    if (bundle != null)
                    {
                        m_Bundles[name] = bundle;
                    }
                }
            }
        }

        public void UnloadBundles(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                AssetBundle bundle;
                if (m_Bundles.TryGetValue(name, out bundle))
                {
                    bundle.Unload(true);
                    m_Bundles.Remove(name);
                }
            }
        }

        public void ForceUnloadKnownBundles()
        {
            foreach (AssetBundle bundle in m_Bundles.Values)
            {
                bundle.Unload(true);
            }
            m_Bundles.Clear();
        }

        public void LoadPermanentBundles()
        {
            ApplyDesiredBundlesSync(k_PermanentBundles);
        }

        public T Load<T>(string bundle, string path) where T : Object
        {
            AssetBundle assetBundle;
            return m_Bundles.TryGetValue(bundle, out assetBundle) ? assetBundle.LoadAsset<T>(path) : null;
        }
    }
}
