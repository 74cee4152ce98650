/*
 * Builds small pixel-art sprites at runtime from per-pixel colour functions and caches each one in
 * a static field, so it is created once, on first read. Most properties pass Make a lambda that
 * maps (x, y) to a Color, and Make fills a point-filtered, clamped texture with it. The skill
 * icons go through MakeOutlined, which evaluates the whole grid first and then adds a dark border
 * around the filled pixels. Ring builds its own smooth texture, and Combine stacks existing
 * sprites onto one canvas through a temporary render texture. Line, SetLine and Img place UI
 * Images for these sprites and for straight segments.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Mini oyunun piksel art görselleri: piksel eli, işaretçi oku, halka, yetenek simgeleri,
    /// alev ve yıldız. Hepsi çalışma zamanında üretilen küçük sprite'lardır (asset yok).
    /// Çizgiler döndürülmüş bir dikdörtgen Image ile çizilir.
    /// </summary>
    internal static class PixelArt
    {
        /// <summary>
        /// Lazy caches: each stays null until its property is first read, and after that the same
        /// Sprite instance is returned.
        /// </summary>
        static Sprite _dot, _ring, _square, _hand, _arrow;
        static Sprite _skillFireKeeper, _skillThrifty, _skillDrop, _skillWind, _skillBook, _flame, _star;
        /// <summary>
        /// Outline borders the hand, and SkOutline is the border MakeOutlined adds; MakeOutlined
        /// also refuses to treat SkOutline pixels as filled.
        /// </summary>
        static readonly Color Outline = new Color(0.35f, 0.22f, 0.13f, 1f);
        static readonly Color Skin = new Color(0.88f, 0.71f, 0.54f, 1f);
        static readonly Color SkinLight = new Color(0.95f, 0.80f, 0.63f, 1f);
        static readonly Color SkOutline = new Color(0.11f, 0.08f, 0.05f, 1f);

        /// <summary>
        /// Scales every ring pixel's alpha, so even the fully covered band reaches at most 0.7.
        /// </summary>
        public const float RingAlpha = 0.7f;

        /// <summary>Yuvarlak nokta (8×8).</summary>
        public static Sprite Dot
        {
            get
            {
                // Offsetting by 0.5 measures from pixel centres around the grid centre (4, 4). For
                // example, pixel (0, 3) gives dx = -3.5 and dy = -0.5, a sum of 12.5, so it is
                // white, while pixel (0, 0) gives 24.5 and is clear.
                if (_dot == null)
                    _dot = Make(8, 8, (x, y) =>
                    {
                        float dx = x + 0.5f - 4f, dy = y + 0.5f - 4f;
                        return dx*dx + dy*dy <= 12.5f ? Color.white : Color.clear;
                    });
                return _dot;
            }
        }

        /// <summary>Halka texture'ı — çalışma zamanında üretilir (128×128, yumuşak kenarlı).</summary>
        public static Sprite Ring
        {
            get
            {
                // Alpha is the product of two one-pixel ramps, at the outer edge and at the inner
                // radius (about 47.16 for n = 128). At r = 63.5 it is 0.5 × 1 × 0.7 = 0.35, and at
                // r = 55 it is 0.7.
                if (_ring != null) return _ring;
                int n = 128;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                // Bilinear filtering, unlike Make's point filter, keeps the soft ring edge smooth
                // when it is scaled.
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                float c = n / 2f, outer = c, inner = c * 0.7368421f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float r = Mathf.Sqrt((x + 0.5f - c)*(x + 0.5f - c) + (y + 0.5f - c)*(y + 0.5f - c));
                        float a = Mathf.Clamp01(outer - r) * Mathf.Clamp01(r - inner);
                        t.SetPixel(x, y, new Color(1f, 1f, 1f, a * RingAlpha));
                    }
                // SetPixel only writes a CPU-side copy, and Apply uploads it; without Apply the
                // sprite would not show these pixels.
                t.Apply();
                _ring = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
                return _ring;
            }
        }

        /// <summary>Parçacıklar için düz kare (2×2, filtrelenmez → keskin piksel olarak büyür).</summary>
        public static Sprite Square
        {
            get
            {
                // A plain white square; callers tint it through the Image colour, as
                // UIParticles.Burst does.
                if (_square == null)
                    _square = Make(2, 2, (x, y) => Color.white);
                return _square;
            }
        }

        /// <summary>Parmak işaretçisi — piksel eli (15×16; kahverengi kontur + ten dolgusu).</summary>
        public static Sprite Hand
        {
            get
            {
                if (_hand == null)
                {
                    // The hand shape is a palm rectangle plus four two-pixel-wide fingers. The
                    // finger start columns are 2, 5, 8 and 10, because the last one is pulled left
                    // by one. The outer fingers end at row 12 and the middle two at row 14.
                    Func<int, int, bool> inside = (x, y) =>
                    {
                        if (x >= 2 && x <= 11 && y >= 1 && y <= 7) return true;            // avuç
                        for (int k = 0; k < 4; k++)                            // dört parmak
                        {
                            int fingerX = 2 + k*3 - (k == 3 ? 1 : 0);        // 2,5,8,10 — w=2
                            int fingerYEnd = (k == 0 || k == 3) ? 12 : 14;
                            if (x >= fingerX && x <= fingerX + 1 && y >= 8 && y <= fingerYEnd) return true;
                        }
                        if (x >= 12 && x <= 13 && y >= 4 && y <= 8) return true;            // başparmak
                        return false;
                    };
                    _hand = Make(15, 16, (x, y) =>
                    {
                        bool inHand = inside(x, y);
                        // Any pixel outside the shape that touches it horizontally or vertically
                        // becomes Outline. Because inside only compares ranges, probing a
                        // neighbour past the grid edge simply returns false.
                        bool neighborFilled = inside(x-1, y) || inside(x+1, y) || inside(x, y-1) || inside(x, y+1);
                        if (!inHand) return neighborFilled ? Outline : Color.clear;
                        // Texture rows count upward from the bottom, so y >= 5 with x <= 6
                        // lightens the upper-left part of the hand.
                        return (y >= 5 && x <= 6) ? SkinLight : Skin;       // üst-sol ışık
                    });
                }
                return _hand;
            }
        }

        /// <summary>Yatay işaret oku (18×13; sol: gövde, sağ: ok ucu).</summary>
        public static Sprite Arrow
        {
            get
            {
                if (_arrow == null)
                {
                    Func<int, int, bool> inside = (x, y) =>
                    {
                        if (x >= 1 && x <= 10 && y >= 5 && y <= 7) return true;         // gövde
                        // At x = 10 the head spans |y - 6| <= 6, which is rows 0 to 12. It narrows
                        // by one row on each side per column, down to only y = 6 at x = 16, and
                        // the outline then fills column 17.
                        if (x >= 10 && x <= 16 && Mathf.Abs(y - 6) <= (16 - x)) return true;       // üçgen ok başı
                        return false;
                    };
                    _arrow = Make(18, 13, (x, y) =>
                    {
                        bool inBody = inside(x, y);
                        bool neighborFilled = inside(x-1, y) || inside(x+1, y) || inside(x, y-1) || inside(x, y+1);
                        // Empty pixels that touch the body get a dark blue-grey outline, and the
                        // body itself is white.
                        if (!inBody) return neighborFilled ? new Color(0.15f, 0.20f, 0.28f, 1f) : Color.clear;
                        return Color.white;
                    });
                }
                return _arrow;
            }
        }

        /// <summary>n×n simge çizer ve dolu piksellerin çevresine (köşegenler dahil) koyu kontur ekler.</summary>
        static Sprite MakeOutlined(int n, Func<int, int, Color> pixel)
        {
            // The colours are cached first because the outline pass looks at neighbours, so pixel
            // runs once per cell instead of up to nine times.
            var px = new Color[n, n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[x, y] = pixel(x, y);
            return Make(n, n, (x, y) =>
            {
                // A filled pixel (alpha > 0) is kept. An empty pixel becomes SkOutline if any of
                // its eight neighbours, diagonals included, is filled and is not SkOutline itself.
                // Neighbours that fall outside the n×n grid are ignored.
                if (px[x, y].a > 0f) return px[x, y];
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nx = x + ox, ny = y + oy;
                        if (nx >= 0 && ny >= 0 && nx < n && ny < n && px[nx, ny].a > 0f && px[nx, ny] != SkOutline)
                            return SkOutline;
                    }
                return Color.clear;
            });
        }

        /// <summary>Ateş bekçisi: demir çemberli odun tabanı üzerinde alev (16×16).</summary>
        public static Sprite SkillFireKeeper
        {
            get
            {
                if (_skillFireKeeper != null) return _skillFireKeeper;
                var wood = new Color(0.55f, 0.36f, 0.18f, 1f);
                var woodD = new Color(0.40f, 0.25f, 0.12f, 1f);
                var iron = new Color(0.52f, 0.54f, 0.56f, 1f);
                var ironD = new Color(0.33f, 0.34f, 0.36f, 1f);
                var red = new Color(0.85f, 0.22f, 0.08f, 1f);
                var org = new Color(1f, 0.55f, 0.10f, 1f);
                var yel = new Color(1f, 0.90f, 0.40f, 1f);
                float[] halfWidths = { 2.6f, 3.1f, 3.1f, 2.9f, 2.5f, 2f, 1.5f, 1f, 0.5f };
                _skillFireKeeper = MakeOutlined(16, (x, y) =>
                {
                    float cx = 7.5f, cy = 7.5f;
                    float r = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // Everything beyond radius 7.2 from the centre is clipped, which gives the
                    // icon a round shape.
                    if (r > 7.2f) return Color.clear;
                    // The flame occupies y = 3 to 11 and reads one half-width per row. For rows
                    // above 5, the centre shifts 0.7 to the left. For example, (8, 3) is row 0
                    // with d = 0.5, which is under 0.4 × 2.6, so it is yellow.
                    int row = y - 3;
                    if (row >= 0 && row < halfWidths.Length)
                    {
                        float d = Mathf.Abs(x - cx + (row > 5 ? 0.7f : 0f));   // uç hafif sağa kıvrılır
                        if (d <= halfWidths[row])
                        {
                            if (d < halfWidths[row] * 0.4f && row < 5) return yel;
                            if (d < halfWidths[row] * 0.75f) return org;
                            return red;
                        }
                    }
                    // Pixels outside the flame become the iron band between radius 6.1 and 7.2,
                    // patterned by (x + y) % 3. Everything else is wood, with every fourth column
                    // darker.
                    if (r > 6.1f) return (x + y) % 3 != 0 ? iron : ironD;   // demir çember
                    return x % 4 != 0 ? wood : woodD;
                });
                return _skillFireKeeper;
            }
        }

        /// <summary>Tutumlu: altın damgalı deri kese + yeşil geri dönüş oku (16×16).</summary>
        public static Sprite SkillThrifty
        {
            get
            {
                if (_skillThrifty != null) return _skillThrifty;
                var leather = new Color(0.58f, 0.38f, 0.20f, 1f);
                var leatherD = new Color(0.42f, 0.26f, 0.13f, 1f);
                var rope = new Color(0.86f, 0.75f, 0.45f, 1f);
                var gold = new Color(1f, 0.82f, 0.25f, 1f);
                var goldD = new Color(0.80f, 0.58f, 0.12f, 1f);
                var green = new Color(0.50f, 0.92f, 0.38f, 1f);
                _skillThrifty = MakeOutlined(16, (x, y) =>
                {
                    // The arrow arc is tested first, so it is drawn over the pouch. It is a band
                    // of radius 2.2 to 3.4 around (11.5, 11.5), using the Atan2 angle in degrees.
                    // A gap where the angle is above 150 and y < 11 leaves room for the arrow tip.
                    float ax = x - 11.5f, ay = y - 11.5f;
                    float ar = Mathf.Sqrt(ax * ax + ay * ay);
                    float ang = Mathf.Atan2(ay, ax) * Mathf.Rad2Deg;
                    if (ar >= 2.2f && ar <= 3.4f && ang > -60f && ang < 200f
                        && !(ang > 150f && ang < 200f && y < 11))
                        return green;                                   // ok yayı
                    if (y == 9 && x >= 13 && x <= 15) return green;     // ok ucu
                    if (y == 8 && x == 14) return green;

                    // The pouch is an ellipse centred at (6.5, 5) with radii 5.2 and 4.6, plus a
                    // neck at rows 9–10 and a top at rows 11–12 with its two upper corners
                    // trimmed.
                    float ex = (x - 6.5f) / 5.2f, ey = (y - 5f) / 4.6f;
                    bool body = ex * ex + ey * ey <= 1f;
                    bool neck = y >= 9 && y <= 10 && x >= 4 && x <= 9;
                    bool top = y >= 11 && y <= 12 && x >= 3 && x <= 10 && (y != 12 || (x != 3 && x != 10));
                    if (!(body || neck || top)) return Color.clear;
                    // Row 10 across the neck is the rope band that ties the pouch.
                    if (y == 10 && x >= 4 && x <= 9) return rope;

                    float cx = x - 6.5f, cy = y - 4.5f;
                    float cr = Mathf.Sqrt(cx * cx + cy * cy);
                    // The coin is a disc of radius 2.2 at (6.5, 4.5), with a darker rim beyond
                    // radius 1.4. The bottom rows and left columns of leather are shaded darker.
                    if (cr <= 2.2f) return cr > 1.4f ? goldD : gold;   // altın para
                    return (y > 2 && x > 2) ? leather : leatherD;
                });
                return _skillThrifty;
            }
        }

        /// <summary>Su damlası (16×16).</summary>
        public static Sprite SkillDrop
        {
            get
            {
                if (_skillDrop != null) return _skillDrop;
                var blue = new Color(0.30f, 0.62f, 0.95f, 1f);
                var blueD = new Color(0.16f, 0.38f, 0.74f, 1f);
                var hi = new Color(0.82f, 0.93f, 1f, 1f);
                _skillDrop = MakeOutlined(16, (x, y) =>
                {
                    float cx = 7.5f, cy = 5.5f;
                    float dx = x - cx, dy = y - cy;
                    bool round = dx * dx + dy * dy <= 5.4f * 5.4f;
                    // The tip's half-width shrinks by 0.62 per row until it reaches zero at y =
                    // 14.5, so the point faces up. At y = 10 it is 2.79, which fills x = 5 to 10.
                    float halfWidth = (14.5f - y) * 0.62f;
                    bool tip = y >= 6 && y <= 14 && Mathf.Abs(dx) <= halfWidth;
                    if (!(round || tip)) return Color.clear;
                    // A two-column highlight sits on the left. Pixels right of dx = 1.5, and the
                    // bottom row, use the darker blue.
                    if (x >= 4 && x <= 5 && y >= 3 && y <= 7) return hi;
                    return (dx <= 1.5f && y > 1) ? blue : blueD;
                });
                return _skillDrop;
            }
        }

        /// <summary>Rüzgâr çizgileriyle çizme (16×16).</summary>
        public static Sprite SkillWind
        {
            get
            {
                if (_skillWind != null) return _skillWind;
                var wind = new Color(0.86f, 0.95f, 1f, 1f);
                var windD = new Color(0.55f, 0.78f, 0.95f, 1f);
                var leather = new Color(0.58f, 0.38f, 0.20f, 1f);
                var leatherD = new Color(0.42f, 0.26f, 0.13f, 1f);
                var cuff = new Color(0.78f, 0.60f, 0.36f, 1f);
                var sole = new Color(0.25f, 0.17f, 0.10f, 1f);
                _skillWind = MakeOutlined(16, (x, y) =>
                {
                    // The boot is tested from top to bottom as cuff, shaft, foot, toe pixel and
                    // sole, and the first match decides the colour.
                    if (y >= 12 && y <= 13 && x >= 8 && x <= 12) return cuff;
                    if (y >= 6 && y <= 11 && x >= 8 && x <= 12) return x < 11 ? leather : leatherD;
                    if (y >= 4 && y <= 5 && x >= 7 && x <= 14 && (y != 5 || x < 14))
                        return y == 4 ? leatherD : leather;
                    if (y == 6 && x == 13) return leather;
                    if (y >= 2 && y <= 3 && x >= 7 && x <= 14) return sole;
                    // Three wind strokes in columns 0–5 sit near rows 11, 7 and 4. Each is raised
                    // one row at two columns, which makes it wave.
                    if (x >= 0 && x <= 5)
                    {
                        if (y == 11 + ((x == 2 || x == 3) ? 1 : 0) && x >= 1) return wind;
                        if (y == 7 + ((x == 1 || x == 2) ? 1 : 0) && x <= 5) return windD;
                        if (y == 4 + ((x == 3 || x == 4) ? 1 : 0) && x >= 2) return wind;
                    }
                    return Color.clear;
                });
                return _skillWind;
            }
        }

        /// <summary>Birden çok sprite'ı n×n bir tuvalde verilen konum ve boyutlarda üst üste
        /// birleştirir. Hata olursa uyarı yazar ve null döner.</summary>
        public static Sprite Combine(Sprite[] parts, int[] xs, int[] ys, int[] sizes, int n)
        {
            // Any exception inside the loop or canvas build is logged, and the method returns
            // null, so callers must handle a null sprite.
            try
            {
                var canvas = new Color[n * n];
                for (int i = 0; i < parts.Length; i++)
                {
                    Sprite part = parts[i];
                    // Null parts are skipped. xs, ys and sizes are read at the same index as
                    // parts, so each needs at least parts.Length entries.
                    if (part == null || part.texture == null) continue;
                    Texture2D src = part.texture;
                    Rect rect = part.textureRect;

                    // Okunamayan texture'lar için GPU üzerinden kopya alınır
                    RenderTexture tmp = RenderTexture.GetTemporary(src.width, src.height, 0);
                    // Blit copies the whole texture to the GPU, and ReadPixels then reads back
                    // only the sprite's textureRect from the active render texture. The previous
                    // active render texture is restored afterward, and the temporary one is
                    // released.
                    Graphics.Blit(src, tmp);
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = tmp;
                    var copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                    copy.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
                    copy.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(tmp);

                    // This is nearest-neighbour scaling: target pixel (x, y) samples the copy at x
                    // * copy.width / size using integer division. For example, a 16-pixel copy
                    // drawn at size 8 reads every second column. Pixels outside the canvas and
                    // pixels with alpha <= 0.02 are skipped.
                    int size = sizes[i];
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                        {
                            int tx = xs[i] + x, ty = ys[i] + y;
                            if (tx < 0 || ty < 0 || tx >= n || ty >= n) continue;
                            Color c = copy.GetPixel(x * copy.width / size, y * copy.height / size);
                            if (c.a <= 0.02f) continue;
                            Color under = canvas[ty * n + tx];
                            // The colour is blended over what is already there by the source
                            // alpha, while the alpha channel keeps the larger of the two values
                            // instead of being composited.
                            canvas[ty * n + tx] = new Color(
                                c.r * c.a + under.r * (1f - c.a),
                                c.g * c.a + under.g * (1f - c.a),
                                c.b * c.a + under.b * (1f - c.a),
                                Mathf.Max(under.a, c.a));
                        }
                    // Each temporary copy is destroyed on its own iteration, so one texture does
                    // not pile up per part.
                    UnityEngine.Object.Destroy(copy);
                }
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                // Unlike Make, the combined icon uses bilinear filtering and the default wrap
                // mode.
                t.filterMode = FilterMode.Bilinear;
                t.SetPixels(canvas);
                t.Apply();
                return Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] İkon birleştirilemedi: " + e.Message);
                return null;
            }
        }

        /// <summary>Kırmızı kapaklı, altın süslü kitap (16×16).</summary>
        public static Sprite SkillBook
        {
            get
            {
                if (_skillBook != null) return _skillBook;
                var cover = new Color(0.66f, 0.18f, 0.16f, 1f);
                var coverD = new Color(0.46f, 0.11f, 0.11f, 1f);
                var page = new Color(0.96f, 0.92f, 0.78f, 1f);
                var pageD = new Color(0.80f, 0.74f, 0.56f, 1f);
                var gold = new Color(1f, 0.82f, 0.25f, 1f);
                _skillBook = MakeOutlined(16, (x, y) =>
                {
                    // The book covers x = 2–13 and y = 1–14. It has a dark spine at x ≤ 3, striped
                    // page edges at x ≥ 12, and two gold bands on the cover.
                    if (x < 2 || x > 13 || y < 1 || y > 14) return Color.clear;
                    if (x <= 3) return coverD;                                        // sırt
                    if (x >= 12 && y >= 2 && y <= 13) return y % 2 == 0 ? page : pageD; // sayfa kenarı
                    if (y >= 8 && y <= 9 && x >= 6 && x <= 10) return gold;
                    if (y == 5 && x >= 6 && x <= 10) return gold;
                    return cover;
                });
                return _skillBook;
            }
        }

        /// <summary>Küçük alev (9×12).</summary>
        public static Sprite Flame
        {
            get
            {
                if (_flame == null)
                {
                    var outer = new Color(0.90f, 0.25f, 0.08f, 1f);
                    var mid = new Color(1f, 0.55f, 0.10f, 1f);
                    var core = new Color(1f, 0.90f, 0.40f, 1f);
                    _flame = Make(9, 12, (x, y) =>
                    {
                        float cx = 4f;
                        // t runs from 0 at the bottom row to 1 at the top row. The half-width
                        // eases from 4.2 to 0.4, and the upper 40% shifts left by 0.8. At y = 0
                        // every column is inside, and x = 3–5 are core.
                        float t = y / 11f;
                        float half = Mathf.Lerp(4.2f, 0.4f, Mathf.Pow(t, 0.8f));
                        float d = Mathf.Abs(x - cx + (t > 0.6f ? 0.8f : 0f));
                        if (d > half) return Color.clear;
                        if (d < half * 0.35f && t < 0.6f) return core;
                        if (d < half * 0.7f) return mid;
                        return outer;
                    });
                }
                return _flame;
            }
        }

        /// <summary>Beş köşeli yıldız, koyu konturlu (16×16).</summary>
        public static Sprite Star
        {
            get
            {
                if (_star != null) return _star;
                // The star has ten vertices that alternate between radius 7.2 and 3 around (8,
                // 7.7), starting straight up. The even-odd ray test flips the result for each edge
                // crossed to the right of the point. The vertices are rebuilt on every call.
                Func<float, float, bool> inside = (px, py) =>
                {
                    var pts = new Vector2[10];
                    for (int i = 0; i < 10; i++)
                    {
                        float r = i % 2 == 0 ? 7.2f : 3f;
                        float ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
                        pts[i] = new Vector2(8f + Mathf.Cos(ang) * r, 7.7f + Mathf.Sin(ang) * r);
                    }
                    bool result = false;
                    for (int i = 0, j = 9; i < 10; j = i++)
                    {
                        if ((pts[i].y > py) != (pts[j].y > py)
                            && px < (pts[j].x - pts[i].x) * (py - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x)
                            result = !result;
                    }
                    return result;
                };
                _star = Make(16, 16, (x, y) =>
                {
                    // Pixel centres are tested. A pixel whose centre shifted one unit in any of
                    // four directions lands inside gets a dark border that is 90% opaque.
                    float px = x + 0.5f, py = y + 0.5f;
                    if (inside(px, py)) return Color.white;
                    if (inside(px + 1f, py) || inside(px - 1f, py) || inside(px, py + 1f) || inside(px, py - 1f))
                        return new Color(0.12f, 0.08f, 0.04f, 0.9f);
                    return Color.clear;
                });
                return _star;
            }
        }

        /// <summary>
        /// Make uses point filtering, clamping, a centred pivot and 100 pixels per unit. It calls
        /// pixel once per pixel, with row 0 at the bottom.
        /// </summary>
        static Sprite Make(int w, int h, Func<int, int, Color> pixel)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, pixel(x, y));
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>a'dan b'ye döndürülmüş bir dikdörtgen olarak çizgi çizer.</summary>
        public static Image Line(Transform parent, Vector2 a, Vector2 b, float width, Color color)
        {
            // Setting raycastTarget to false keeps the line from intercepting UI pointer events.
            var img = UIFactory.CreateImage(parent, color, Vector2.one, Vector2.zero).GetComponent<Image>();
            img.raycastTarget = false;
            SetLine(img.rectTransform, a, b, width);
            return img;
        }

        /// <summary>
        /// The rectangle's length is the distance from a to b (at least 0.01, so identical points
        /// still give a non-zero size), its height is the width, and it sits at the midpoint,
        /// rotated to the angle of a→b. For example, a = (0, 0) and b = (10, 10) give length 14.14,
        /// position (5, 5) and a 45° rotation.
        /// </summary>
        public static void SetLine(RectTransform rt, Vector2 a, Vector2 b, float width)
        {
            Vector2 d = b - a;
            rt.sizeDelta = new Vector2(Mathf.Max(0.01f, d.magnitude), width);
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Img creates a decorative sprite Image at the given size and position that does not block
        /// pointer events.
        /// </summary>
        public static Image Img(Transform parent, Sprite sprite, Color color, Vector2 size, Vector2 pos)
        {
            var img = UIFactory.CreateImage(parent, color, size, pos).GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            return img;
        }
    }
}
