// Stand-in for the Unity engine (not the real engine): asset lookup in a folder under EngineHost.AssetsRoot, shared by AssetBundle and Resources.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
        public override string ToString() => text;
    }

    // Objects made in code and offered as assets (e.g. prefabs), found before files.
    public static class EngineAssets
    {
        internal static readonly Dictionary<string, List<(string name, Object asset)>> Registered = new Dictionary<string, List<(string, Object)>>(StringComparer.OrdinalIgnoreCase);

        // folder: a bundle name, or "Resources" for Resources.Load.
        public static void Register(string folder, string assetName, Object asset)
        {
            if (!Registered.TryGetValue(folder, out var list)) Registered[folder] = list = new List<(string, Object)>();
            list.Add((assetName, asset));
        }

        public static void Clear() => Registered.Clear();

        // For EngineHost.Reset: forget registered objects, loaded bundles and cached Resources.
        internal static void Reset()
        {
            Registered.Clear();
            AssetBundle.ForgetAll();
            Resources.ForgetAll();
        }
    }

    // A folder of asset files. A name matches a file by its path relative to the folder or by its file name, with or
    // without extensions, ignoring case and the kind of slash; a full path asked for matches a file stored by name alone.
    internal sealed class AssetFolder
    {
        readonly string m_Folder, m_Key;
        readonly Dictionary<(string, Type), Object> m_Loaded = new Dictionary<(string, Type), Object>();
        Dictionary<string, string> m_Index;

        internal AssetFolder(string folder, string key) { m_Folder = folder; m_Key = key; }

        internal string Folder => m_Folder;
        internal IEnumerable<Object> Loaded => m_Loaded.Values;

        static string Normal(string path) => path.Replace('\\', '/').Trim('/').ToLowerInvariant();
        static string NoExtension(string path)
        {
            int dot = path.LastIndexOf('.');
            return dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path;
        }

        // Part 0: the path and the path less its extensions; part 1: the same for the file name alone.
        static IEnumerable<string> Keys(string path, int part)
        {
            string key = Normal(path);
            if (part == 1) key = key.Substring(key.LastIndexOf('/') + 1);
            for (string last = null; key != last; last = key, key = NoExtension(key))
                yield return key;
        }

        static IEnumerable<string> Keys(string path)
        {
            foreach (string key in Keys(path, 0)) yield return key;
            foreach (string key in Keys(path, 1)) yield return key;
        }

        Dictionary<string, string> Index()
        {
            if (m_Index != null) return m_Index;
            m_Index = new Dictionary<string, string>();
            if (!Directory.Exists(m_Folder)) return m_Index;
            string[] files = Directory.GetFiles(m_Folder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            for (int part = 0; part < 2; part++)
                foreach (string file in files)
                    foreach (string key in Keys(Path.GetRelativePath(m_Folder, file), part))
                        m_Index.TryAdd(key, file);
            return m_Index;
        }

        internal string FindFile(string name)
        {
            foreach (string key in Keys(name))
                if (Index().TryGetValue(key, out string file)) return file;
            return null;
        }

        Object FindRegistered(string name, Type type)
        {
            if (!EngineAssets.Registered.TryGetValue(m_Key, out var list)) return null;
            var keys = new List<string>(Keys(name));
            foreach (var (assetName, asset) in list)
            {
                // A prefab asked for by one of its components gives that component, as in Unity.
                Object found = asset is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : asset;
                if (found != null && type.IsInstanceOfType(found))
                    foreach (string key in Keys(assetName))
                        if (keys.Contains(key)) return found;
            }
            return null;
        }

        // null when nothing matches, except for art (which gets a blank placeholder named after the asked name).
        internal Object Load(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Object registered = FindRegistered(name, type);
            if (registered != null) return registered;
            string file = FindFile(name);
            var cacheKey = (file ?? "?" + Normal(name), type);
            if (m_Loaded.TryGetValue(cacheKey, out Object cached) && cached != null) return cached;
            Object made = file != null ? FromFile(file, type) : Placeholder(name, type);
            if (made != null) m_Loaded[cacheKey] = made;
            return made;
        }

        internal void Forget(Object asset)
        {
            foreach (var pair in new List<KeyValuePair<(string, Type), Object>>(m_Loaded))
                if (pair.Value == asset) m_Loaded.Remove(pair.Key);
        }

        internal void ForgetAll() => m_Loaded.Clear();

        static bool IsArt(Type type) =>
            typeof(Texture).IsAssignableFrom(type) || type == typeof(Sprite) || type == typeof(AudioClip) || type == typeof(Material)
            || type == typeof(Font) || type == typeof(Shader) || type == typeof(Mesh) || type.Namespace == "TMPro";

        static string AssetName(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            return name.EndsWith(".asset", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(name) : name;
        }

        static bool IsImage(string file) => file.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        static bool IsAudio(string file) =>
            file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);

        Object FromFile(string file, Type type)
        {
            string name = AssetName(file);
            if (type == typeof(Object))
                type = IsImage(file) ? typeof(Texture2D) : IsAudio(file) ? typeof(AudioClip) : typeof(TextAsset);
            // Any file is read as text when a TextAsset is asked for, whatever its extension.
            // Unity, by contrast, gives a TextAsset only for files it imports as text.
            if (type == typeof(TextAsset)) return new TextAsset(File.ReadAllText(file)) { name = name };
            if (type == typeof(AudioClip)) return AudioClip.FromBytes(name, File.ReadAllBytes(file));
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                var texture = new Texture2D(1, 1) { name = name };
                texture.LoadImage(File.ReadAllBytes(file));
                if (type != typeof(Sprite)) return texture;
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return sprite;
            }
            // Unity keeps ScriptableObject assets in its own serialized form. This stub instead
            // reads the file as JSON into a fresh instance. While that runs, an Object field
            // holding a string is loaded by that name from this same folder through Load. The
            // previous resolver is put back even if parsing throws.
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                ScriptableObject asset = ScriptableObject.CreateInstance(type);
                asset.name = name;
                Func<string, Type, Object> previous = JsonUtility.ReferenceResolver;
                JsonUtility.ReferenceResolver = Load;
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset); }
                finally { JsonUtility.ReferenceResolver = previous; }
                return asset;
            }
            // A prefab or other GameObject file gives null here, whereas Unity loads it. Such
            // objects are found only when they are registered through EngineAssets.Register.
            return IsArt(type) ? Placeholder(name, type) : null;
        }

        internal static Object Placeholder(string name, Type type)
        {
            if (!IsArt(type)) return null;
            if (type == typeof(Sprite))
            {
                Sprite sprite = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return sprite;
            }
            Object blank;
            if (type == typeof(Texture) || type == typeof(Texture2D)) blank = new Texture2D(1, 1);
            else if (type == typeof(AudioClip)) blank = AudioClip.Create(name, 0, 1, 44100, false);
            else if (type == typeof(Material)) blank = new Material(Shader.Find(name));
            else if (type == typeof(Shader)) return Shader.Find(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) blank = ScriptableObject.CreateInstance(type);
            else if (!type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null) blank = (Object)Activator.CreateInstance(type);
            else return null;
            blank.name = name;
            return blank;
        }
    }
}
