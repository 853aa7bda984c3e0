// Stand-in for the Unity engine (see README.md): Texture, Texture2D with its pixels held in memory, and Sprite.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int widthValue;
        internal int heightValue;

        public int width
        {
            get { return widthValue; }
        }

        public int height
        {
            get { return heightValue; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            widthValue = width;
            heightValue = height;
            _pixels = new Color32[width * height];
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy._pixels = (Color32[])_pixels.Clone();
            return copy;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            }
            colors.CopyTo(_pixels, 0);
        }

        /// <summary>Coordinates outside the texture repeat or clamp by wrapMode, as Unity reads them.</summary>
        public Color GetPixel(int x, int y)
        {
            if (widthValue == 0 || heightValue == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, widthValue - 1);
                y = Mathf.Clamp(y, 0, heightValue - 1);
            }
            else
            {
                x = ((x % widthValue) + widthValue) % widthValue;
                y = ((y % heightValue) + heightValue) % heightValue;
            }
            return _pixels[y * widthValue + x];
        }

        /// <summary>Would upload the pixels to the GPU; here they are read back from memory at once.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        /// <summary>pivot is relative to the rect (0..1), as Unity takes it; the sprite reports it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (ReferenceEquals(texture, null))
            {
                throw new System.ArgumentNullException(nameof(texture));
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>Where the sprite sits in its texture: its rect, as sprites are not packed here.</summary>
        public Rect textureRect
        {
            get { return rect; }
        }

        /// <summary>The pivot in pixels from the rect's bottom left corner.</summary>
        internal Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>The sprite's box in local units, around its pivot.</summary>
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 1f;
                var size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
