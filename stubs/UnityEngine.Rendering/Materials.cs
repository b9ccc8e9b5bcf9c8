// Stand-in for UnityEngine's materials and shaders: holders of the properties set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object { }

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
    }

    public class Material : Object
    {
        readonly ShaderProperties properties = new ShaderProperties();
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Texture m_MainTexture;

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            m_Color = source.m_Color;
            m_MainTexture = source.m_MainTexture;
            properties.CopyFrom(source.properties);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // The main color ("_Color" or "_BaseColor") is the serialized one; other colors are never set on a material.
        static bool IsMainColor(string name) => name == "_Color" || name == "_BaseColor";
        static bool IsMainTexture(string name) => name == "_MainTex" || name == "_BaseMap";

        /// <summary>
        /// Any name other than _Color or _BaseColor gives white here, even after SetFloat or
        /// SetTexture with that name, while Unity reads the named property from the material.
        /// </summary>
        public Color GetColor(string name) => IsMainColor(name) ? m_Color : Color.white;

        public void SetFloat(string name, float value) => properties.floats[name] = value;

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

        public void Clear() => properties.Clear();
        public void SetColor(string name, Color value) => properties.colors[name] = value;
        public void SetFloat(string name, float value) => properties.floats[name] = value;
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
