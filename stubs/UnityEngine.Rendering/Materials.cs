// Stand-in for UnityEngine's materials and shaders: holders of the properties set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!s_PropertyIds.TryGetValue(name, out int id))
                s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
            return id;
        }

        /// <summary>Shaders are known by name only: Find gives one object per name.</summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out var shader))
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>Named shader properties (colors, floats, textures); shared by Material and MaterialPropertyBlock.</summary>
    public class ShaderProperties
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        internal void CopyFrom(ShaderProperties other)
        {
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
        }

        internal void Clear() { colors.Clear(); floats.Clear(); textures.Clear(); }
        internal bool IsEmpty => colors.Count + floats.Count + textures.Count == 0;
    }

    public class Material : Object
    {
        readonly ShaderProperties properties = new ShaderProperties();
        [SerializeField] private Shader m_Shader;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Texture m_MainTexture;

        public Material() { }
        public Material(Shader shader) { m_Shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_Color = source.m_Color;
            m_MainTexture = source.m_MainTexture;
            properties.CopyFrom(source.properties);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        /// <summary>The main color: "_Color" (and "_BaseColor"), white until set.</summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        static bool IsMainColor(string name) => name == "_Color" || name == "_BaseColor";
        static bool IsMainTexture(string name) => name == "_MainTex" || name == "_BaseMap";

        public void SetColor(string name, Color value)
        {
            if (IsMainColor(name)) m_Color = value;
            else properties.colors[name] = value;
        }

        public Color GetColor(string name) => IsMainColor(name) ? m_Color : properties.colors.TryGetValue(name, out var c) ? c : Color.white;

        public void SetFloat(string name, float value) => properties.floats[name] = value;
        public float GetFloat(string name) => properties.floats.TryGetValue(name, out var f) ? f : 0f;

        public void SetTexture(string name, Texture value)
        {
            if (IsMainTexture(name)) m_MainTexture = value;
            else properties.textures[name] = value;
        }

        public Texture GetTexture(string name) => IsMainTexture(name) ? m_MainTexture : properties.textures.TryGetValue(name, out var t) ? t : null;

        /// <summary>Nothing is drawn by the stand-in; the pass is always available.</summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly ShaderProperties properties = new ShaderProperties();

        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) { properties.CopyFrom(source.properties); }

        internal void CopyFrom(MaterialPropertyBlock source) => properties.CopyFrom(source.properties);

        public bool isEmpty => properties.IsEmpty;
        public void Clear() => properties.Clear();
        public void SetColor(string name, Color value) => properties.colors[name] = value;
        public Color GetColor(string name) => properties.colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => properties.floats[name] = value;
        public float GetFloat(string name) => properties.floats.TryGetValue(name, out var f) ? f : 0f;
    }

    public sealed class ShaderVariantCollection : Object
    {
        public struct ShaderVariant
        {
            public Shader shader;
            public string[] keywords;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The graphics API: the stand-in has no device.</summary>
    public enum GraphicsDeviceType { Null = 4 }
}
