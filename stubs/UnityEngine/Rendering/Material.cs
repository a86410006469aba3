// Stand-in for the Unity engine (not the real engine): Material, MaterialPropertyBlock, Shader and Mesh as plain data (properties kept in dictionaries).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        Shader() { }

        // Every shader exists: Find gives one (shared) placeholder per name.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it cannot find; here an unknown name
            // makes a new placeholder instead.
            if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null)
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
                s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Properties = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => Properties[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Properties.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Properties = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Properties = new Dictionary<int, object>(source.m_Properties);
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(int id, T fallback) => m_Properties.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void SetFloat(int nameID, float value) => m_Properties[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(int nameID, Color value) => m_Properties[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get(nameID, new Color(0f, 0f, 0f, 0f));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => m_Properties[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Properties[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public class Mesh : Object
    {
        public void MarkDynamic() { }
    }
}
