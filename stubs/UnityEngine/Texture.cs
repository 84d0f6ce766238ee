// Stand-in for the Unity engine (UnityEngine): textures keep their pixels on the CPU; nothing is uploaded.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Row 0 is the bottom, as in Unity.
    public class Texture2D : Texture
    {
        Color32[] px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, so pixels are always held as
        /// Color32 and no mip levels exist. Unity uses them to pick the storage format and to
        /// allocate a mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            w = width; h = height;
            px = new Color32[width * height];
            return true;
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                var c = new Color[16];
                for (int i = 0; i < c.Length; i++) c[i] = Color.white;
                white.SetPixels(c);
                return white;
            }
        }

        // Coordinates outside the texture wrap or clamp by wrapMode.
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }

        public void SetPixel(int x, int y, Color c) => px[Index(x, y)] = c;
        public Color32[] GetPixels32() => (Color32[])px.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != px.Length) throw new System.ArgumentException("SetPixels32: wrong array size");
            colors.CopyTo(px, 0);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != px.Length) throw new System.ArgumentException("SetPixels: wrong array size");
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }

        // Would upload to the GPU; the pixels stay readable here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given normalised (0..1 of the rect) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
