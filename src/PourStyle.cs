/*
 * Shades a round droplet by lighting it from an offset point and fading its rim, and bakes that
 * shading into cached square sprites, one per size and pixelated flag. Pixel colours a single
 * point, Hash supplies per-pixel noise for the optional speckles, and GetBlobSprite runs Pixel
 * over every texel of a new texture. The three static instances differ only in their colours and
 * speckle settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE
{
    public class PourStyle
    {
        public string NameKey;
        private string _name;
        private string _nameLower;
        /// <summary>
        /// An explicit value set through the setter wins; otherwise the getter calls L.T with
        /// NameKey on every read, and NameLower does the same with NameKey plus "_lower".
        /// </summary>
        public string Name { get => _name ?? L.T(NameKey);  set => _name = value; }
        public string NameLower { get => _nameLower ?? L.T(NameKey + "_lower");  set => _nameLower = value; }
        public Color Light, Mid, Dark;
        public Color StreamOuter, StreamInner;
        public float Speckle;
        public Color SpeckDark = Color.black;

        public static readonly PourStyle Honey = new PourStyle {
            NameKey = "pourstyle.honey", Light = new Color(1f, 0.86f, 0.47f), Mid = new Color(0.93f, 0.64f, 0.16f), Dark = new Color(0.78f, 0.47f, 0.08f),
            StreamOuter = new Color(0.8f, 0.52f, 0.1f, 0.95f), StreamInner = new Color(1f, 0.88f, 0.55f, 0.85f), Speckle = 0f };
        public static readonly PourStyle Sap = new PourStyle {
            NameKey = "pourstyle.sap", Light = new Color(0.78f, 0.95f, 0.55f), Mid = new Color(0.56f, 0.85f, 0.35f), Dark = new Color(0.33f, 0.62f, 0.2f),
            StreamOuter = new Color(0.52f, 0.82f, 0.32f, 0.9f), StreamInner = new Color(0.84f, 0.97f, 0.62f, 0.8f), Speckle = 0f };
        public static readonly PourStyle Ooze = new PourStyle {
            NameKey = "pourstyle.ooze", Light = new Color(0.82f, 0.64f, 0.4f), Mid = new Color(0.86f, 0.46f, 0.18f), Dark = new Color(0.72f, 0.3f, 0.08f),
            StreamOuter = new Color(0.84f, 0.42f, 0.14f, 0.9f), StreamInner = new Color(0.92f, 0.74f, 0.5f, 0.8f), Speckle = 0.08f, SpeckDark = new Color(0.18f, 0.13f, 0.02f) };

        /// <summary>
        /// Takes the offset (dx, dy) from the circle's centre and its radius r, returns false
        /// outside the circle or where alpha ends at zero, and uses px and py only to seed the
        /// speckle noise.
        /// </summary>
        public bool Pixel(float dx, float dy, float r, float alpha, int px, int py, out Color c)
        {
            c = Color.clear;
            float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
            if (d > 1f) return false;
            // The gradient centre sits 0.3r left of and 0.3r above the centre in dy terms, so g
            // measures distance from that highlight: at g = 0.275 the colour is halfway from Light
            // to Mid, and past 0.55 it blends on toward Dark, reaching Dark at g = 1.
            float lx = dx + r * 0.3f, ly = dy - r * 0.3f;
            float g = Mathf.Sqrt(lx * lx + ly * ly) / r;
            Color col = g < 0.55f ? Color.Lerp(Light, Mid, g / 0.55f) : Color.Lerp(Mid, Dark, Mathf.Clamp01((g - 0.55f) / 0.45f));
            if (Speckle > 0f)
            {
                float hsh = Hash(px, py);
                // With Speckle 0.08 a hash below 0.048 gives a dark speck and one from 0.048 up to
                // 0.08 gives a whitened speck, so about 8% of pixels are speckled.
                if (hsh < Speckle * 0.6f) col = SpeckDark;
                else if (hsh < Speckle) col = Color.Lerp(Light, Color.white, 0.4f);
            }
            // Alpha stays full out to d = 0.55 and then falls linearly to zero at the edge; at d =
            // 0.775 it is half of alpha, and at d = 1 it is zero, so Pixel returns false there.
            float a = d < 0.55f ? alpha : alpha * (1f - (d - 0.55f) / 0.45f);
            col.a = a;
            c = col;
            return a > 0f;
        }

        private static float Hash(int x, int y)
        {
            // Multiplications may wrap, so unchecked keeps them from throwing in a checked build;
            // the result keeps 16 bits and divides by 65535, giving a value from 0 to 1.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177;
                return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
            }
        }

        private readonly Dictionary<int, Sprite> _blobs = new Dictionary<int, Sprite>();

        public Sprite GetBlobSprite(int size, bool pixelated)
        {
            // Negating the size keeps the pixelated and smooth sprites of one size apart in the
            // cache.
            int key = pixelated ? -size : size;
            // Unity's overloaded null test also catches a cached sprite that has since been
            // destroyed, so it gets rebuilt.
            if (_blobs.TryGetValue(key, out var s) && s != null) return s;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            if (pixelated) tex.filterMode = FilterMode.Point;
            float half = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Samples at texel centres: for size 32, half is 16 and texel 0 sits at dx =
                    // -15.5.
                    float dx = x + 0.5f - half, dy = y + 0.5f - half;
                    Color col = Pixel(dx, dy, half, 0.85f, x, y, out var c) ? c : Color.clear;
                    // Pixelated sprites get hard edges: each alpha above 0.35 becomes 0.9, and
                    // every lower one becomes 0.
                    if (pixelated) col.a = col.a > 0.35f ? 0.9f : 0f;
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            _blobs[key] = sprite;
            return sprite;
        }
    }
}
