// Stand-in for the engine's asset types: a sprite or texture is a named blank placeholder.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public TextureWrapMode wrapMode { get; set; }
        private Color32[] m_pixels;
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => m_pixels ?? new Color32[width * height];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Its pixels read back as all zero; Unity's whiteTexture is solid white.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are dropped; a Unity sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
}

