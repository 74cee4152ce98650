// Stand-in for UnityEngine (engine): Texture, Texture2D and RenderTexture with their pixels kept in memory, Sprite and Font.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal Color[] _pixels = new Color[0];
        internal int _width, _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            _width = Math.Max(0, w);
            _height = Math.Max(0, h);
            _pixels = new Color[_width * _height];
        }

        internal int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % _width) + _width) % _width;
                y = ((y % _height) + _height) % _height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, _width - 1);
                y = Mathf.Clamp(y, 0, _height - 1);
            }
            return y * _width + x;
        }

        // Texel lookup at normalized coordinates, filtered the way the texture's filterMode says.
        internal Color Sample(float u, float v)
        {
            if (_width == 0 || _height == 0) return Color.clear;
            float fx = u * _width - 0.5f, fy = v * _height - 0.5f;
            if (filterMode == FilterMode.Point) return _pixels[Index(Mathf.RoundToInt(fx), Mathf.RoundToInt(fy))];
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(_pixels[Index(x0, y0)], _pixels[Index(x0 + 1, y0)], tx);
            Color b = Color.Lerp(_pixels[Index(x0, y0 + 1)], _pixels[Index(x0 + 1, y0 + 1)], tx);
            return Color.Lerp(a, b, ty);
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Texture)MemberwiseClone();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        readonly TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept, whereas the engine allocates a mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _format = textureFormat;
            Resize(width, height);
        }

        public Color GetPixel(int x, int y) => _width == 0 || _height == 0 ? Color.clear : _pixels[Index(x, y)];

        public void SetPixel(int x, int y, Color color)
        {
            if (_width > 0 && _height > 0) _pixels[Index(x, y)] = Store(color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>
        /// Apply does nothing here because reads and sampling use the pixel array directly; in the
        /// engine it uploads the edited pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// makeNoLongerReadable is ignored, so the pixels stay readable, unlike the engine, where
        /// true drops the CPU copy and later GetPixel calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Copies a block of the active render target (its lower-left origin) into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture nothing is copied, while the engine reads from the
            // screen instead.
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src._width || fy >= src._height) continue;
                    if (tx < 0 || ty < 0 || tx >= _width || ty >= _height) continue;
                    _pixels[ty * _width + tx] = Store(src._pixels[fy * src._width + fx]);
                }
        }

        // Both formats hold 8 bits a channel; RGB24 has no alpha channel and reads opaque.
        Color Store(Color c)
        {
            Color stored = (Color32)c;
            if (_format == TextureFormat.RGB24) stored.a = 1f;
            return stored;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> _pool = new List<RenderTexture>();

        readonly int _depth;
        readonly RenderTextureFormat _format;
        internal bool _inUse;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            _depth = depth;
            _format = format;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Stored only: no multisampling is done on these in-memory pixels.
        /// </summary>
        public int antiAliasing { get; set; } = 1;

        // The pixels live in memory from the start, so creating and releasing have nothing to do.
        public bool Create() => true;

        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) =>
            GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);

        /// <summary>
        /// Pooled textures stay until destroyed, while the engine frees temporaries that go unused
        /// for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            _pool.RemoveAll(rt => !rt);
            foreach (RenderTexture rt in _pool)
                if (!rt._inUse && rt._width == width && rt._height == height && rt._depth == depthBuffer && rt._format == format)
                {
                    rt._inUse = true;
                    return rt;
                }
            var made = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + (_pool.Count + 1), _inUse = true };
            _pool.Add(made);
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp._inUse = false;
        }

        internal void Fill(Color c)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = c;
        }
    }

    public sealed class Sprite : Object
    {
        float _pixelsPerUnit;
        Rect _rect;
        Vector2 _pivot;

        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect textureRect => _rect;

        // Local bounds in world units: the pivot at the origin, one unit per pixelsPerUnit pixels.
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(_rect.width, _rect.height) / _pixelsPerUnit;
                Vector2 center = (new Vector2(_rect.width, _rect.height) * 0.5f - _pivot) / _pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        // The pivot is given normalized and kept in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture, _rect = rect, _pixelsPerUnit = pixelsPerUnit,
                _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public class Font : Object
    {
        public Font() { }

        public Font(string name) => this.name = name;
    }
}
