// Stand-in for UnityEngine's textures and sprites: sizes, settings and (for Texture2D) pixels kept in memory.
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
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return Pixels[y * width + x];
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

        public int depth { get => m_Depth; set => m_Depth = value; }
        public RenderTextureFormat format { get => m_Format; set => m_Format = value; }
        public int antiAliasing { get => m_AntiAliasing; set => m_AntiAliasing = value; }
        /// <summary>No GPU memory to allocate or free.</summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Vector2 pivot => m_Pivot;
    }
}
