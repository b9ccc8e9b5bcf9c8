// Stand-in for UnityEngine's textures and sprites: sizes, settings and (for Texture2D) pixels kept in memory; a sprite is named only.
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class Texture : Object
    {
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;
        [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
    }

    public class Texture2D : Texture
    {
        [System.NonSerialized] Color[] pixels;

        public Texture2D() { }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        Color[] Pixels => pixels ??= new Color[width * height];

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here; Unity instead clamps or repeats
            // them according to the texture's wrap mode.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = color;
        }

        /// <summary>Uploads to the GPU in Unity; the stand-in keeps the pixels in memory.</summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        [SerializeField] private int m_Depth;
        [SerializeField] private RenderTextureFormat m_Format;
        [SerializeField] private int m_AntiAliasing = 1;

        public RenderTexture() { }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            m_Depth = depth;
            m_Format = format;
        }

        public int antiAliasing { get => m_AntiAliasing; set => m_AntiAliasing = value; }
        /// <summary>No GPU memory to allocate or free.</summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object { }
}
