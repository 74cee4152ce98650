/*
 * Builds a log-shaped progress bar from UI images under a parent. Build stacks its layers in a
 * fixed order: a masked backdrop, the bark texture or a flat colour, a shading sprite, a coloured
 * fill for the score share, and a dark cover for the rest. It then adds mark notches, labels and
 * end caps outside the mask. Find caches the bark texture from the RoundLog prefab in static
 * fields. BarkUV uses the mesh to narrow the texture to its bark region and to choose a rotation.
 * Shade builds the gradient sprite once and reuses it.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // Kütük şeklinde ilerleme çubuğu. Kabuk dokusu RoundLog'un meshinden alınır,
    // skor kadarı renkli dolgu ile, kalan kısım koyu bir örtüyle kaplanır.
    // İşaretlerde çentik ve yüzde yazısı, iki uçta halka kapakları bulunur.
    // Doku bulunamazsa düz kahverengi şerit çizilir.
    public static class LogBar
    {
        /// <summary>
        /// Every vertical size in Build is derived from this value, including notches (h+4), caps
        /// (h+2), cap cores (h-6) and label offsets.
        /// </summary>
        public const float Height = 30f;
        private const string LogItem = "RoundLog";
        private static readonly Color Fallback = new Color(0.45f, 0.3f, 0.17f, 1f);
        private static readonly Color EndGrain = new Color(0.72f, 0.55f, 0.33f, 1f);
        private static readonly Color EndRing = new Color(0.40f, 0.26f, 0.13f, 1f);
        private static readonly Color Notch = new Color(0.12f, 0.07f, 0.03f, 0.95f);
        private const float CharAlpha = 0.62f;
        private const float FillAlpha = 0.30f;
        private static Texture _tex;
        /// <summary>
        /// Defaults to the whole texture. BarkUV replaces it only when it finds a usable bark
        /// region.
        /// </summary>
        private static Rect _uv = new Rect(0f, 0f, 1f, 1f);
        private static bool _rotate;
        /// <summary>
        /// Together with _tex, this lets Find skip work after success, and also while ObjectDB is
        /// still missing after one attempt.
        /// </summary>
        private static bool _tried;

        public static void Build(Transform parent, Vector2 pos, float w, float score,
            Color c, float[] marks)
        {
            // Must run first, because the bark branch below reads _tex, _uv and _rotate.
            Find();
            float h = Height;
            // Clamping keeps the fill width pw and the remainder rem within 0..w, so the two
            // layers always cover the bar exactly.
            score = Mathf.Clamp01(score);

            var root = new GameObject("LogBar", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rt = root.transform as RectTransform;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = pos;

            var clip = UIFactory.CreateImage(root.transform, Color.white, new Vector2(w, h), Vector2.zero).gameObject;
            // The mask clips bark, shade, fill and cover to the bar. Marks and caps are parented
            // to root so they can extend past its edges.
            clip.AddComponent<RectMask2D>();
            // A nearly opaque black shows behind transparent texels. Without a texture this colour
            // is replaced by Fallback.
            clip.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.9f);
            clip.GetComponent<Image>().raycastTarget = false;

            if (_tex != null)
            {
                var bark = new GameObject("Bark", typeof(RectTransform), typeof(RawImage));
                bark.transform.SetParent(clip.transform, false);
                var ri = bark.GetComponent<RawImage>();
                ri.texture = _tex;
                ri.raycastTarget = false;
                var brt = bark.transform as RectTransform;
                // Doku, yüksekliğin dört katı genişlik başına bir kez tekrarlanır.
                float rep = Mathf.Max(1f, w / h / 4f);
                if (_rotate)
                {
                    // The image is sized h by w and then rotated 90°, so its local height runs
                    // along the bar. That is why the repeat scales the UV height here.
                    brt.sizeDelta = new Vector2(h, w);
                    bark.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    ri.uvRect = new Rect(_uv.x, _uv.y, _uv.width, _uv.height * rep);
                }
                else
                {
                    brt.sizeDelta = new Vector2(w, h);
                    ri.uvRect = new Rect(_uv.x, _uv.y, _uv.width * rep, _uv.height);
                }
            }
            else
            {
                clip.GetComponent<Image>().color = Fallback;
            }

            // Dikey gölge: kabuğa yuvarlak bir gövde görünümü verir.
            var grad = UIFactory.CreateImage(clip.transform, Color.white, new Vector2(w, h), Vector2.zero)
                       .GetComponent<Image>();
            grad.sprite = Shade();
            grad.raycastTarget = false;

            // Skor kadarı renkli dolgu.
            float pw = w * score;
            // Widths under half a pixel are skipped, so a zero score draws no fill and no leading
            // edge.
            if (pw > 0.5f)
            {
                // Images are centred on their position, so x = -w/2 + pw/2 puts the left edge at
                // the bar's left end. For example, w=200 and score 0.25 give pw=50, centred at
                // -75.
                UIFactory.CreateImage(clip.transform, new Color(c.r, c.g, c.b, FillAlpha),
                    new Vector2(pw, h), new Vector2(-w / 2f + pw / 2f, 0f)).GetComponent<Image>()
                    .raycastTarget = false;
                // Parlak ön kenar yalnız ilerlemenin ucunda.
                UIFactory.CreateImage(clip.transform, new Color(c.r, c.g, c.b, 0.95f),
                    new Vector2(3f, h), new Vector2(-w / 2f + pw, 0f)).GetComponent<Image>()
                    .raycastTarget = false;
            }
            // Kalan kısım koyu, yanık bir örtüyle kaplanır.
            float rem = w - pw;
            if (rem > 0.5f)
            {
                // Centring at w/2 - rem/2 puts the right edge at the bar's right end, so the cover
                // meets the fill exactly where it stops.
                UIFactory.CreateImage(clip.transform, new Color(0.03f, 0.02f, 0.01f, CharAlpha),
                    new Vector2(rem, h), new Vector2(w / 2f - rem / 2f, 0f)).GetComponent<Image>()
                    .raycastTarget = false;
            }

            if (marks != null)
            {
                // Marks are fractions of the width and are not clamped. For example, m=0.5 puts
                // the notch at the centre with the label "%50", and values outside 0..1 land
                // beyond the ends.
                foreach (var m in marks)
                {
                    // Koyu çentik, yanında ince açık bir çizgi ve altında yüzde yazısı.
                    float cx = -w / 2f + w * m;
                    UIFactory.CreateImage(root.transform, Notch, new Vector2(3f, h + 4f),
                        new Vector2(cx, 0f)).GetComponent<Image>().raycastTarget = false;
                    UIFactory.CreateImage(root.transform, new Color(1f, 0.9f, 0.7f, 0.25f),
                        new Vector2(1f, h), new Vector2(cx + 2f, 0f)).GetComponent<Image>().raycastTarget = false;
                    // The label sits 11 px below the bar's bottom edge.
                    UIFactory.CreateText(root.transform, "%" + Mathf.RoundToInt(m * 100f),
                        12, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.6f),
                        new Vector2(cx, -h / 2f - 11f), new Vector2(40f, 18f));
                }
            }

            // Uçlar: koyu bir halka ve ortasında açık renkli çekirdek.
            foreach (float side in new[] { -1f, 1f })
            {
                // The cap is centred 3 px past each end and is 8 px wide, so it spans from 1 px
                // inside the bar to 7 px outside it.
                var cap = UIFactory.CreateImage(root.transform, EndRing, new Vector2(8f, h + 2f),
                    new Vector2(side * (w / 2f + 3f), 0f)).GetComponent<Image>();
                cap.raycastTarget = false;
                UIFactory.CreateImage(cap.transform, EndGrain, new Vector2(4f, h - 6f),
                    Vector2.zero).GetComponent<Image>().raycastTarget = false;
            }
            // The outline goes on the masked backdrop, so it traces only the bar body, not the
            // caps or notches.
            UIFactory.AddOutline(clip, new Color(0f, 0f, 0f, 0.8f));
        }

        // RoundLog prefabından ilk dokulu MeshRenderer'ı bulur; doku bulunana kadar
        // ObjectDB hazır olduğunda yeniden dener.
        private static void Find()
        {
            // After a texture is found it is never looked up again. A failed try is repeated on a
            // later Build only once ObjectDB exists.
            if (_tried && _tex != null) return;
            if (_tried && ObjectDB.instance == null) return;
            _tried = true;
            try
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LogItem) : null;
                if (prefab == null) return;
                MeshRenderer found = null;
                // Inactive children are included, and the first renderer whose material has a main
                // texture wins.
                foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null)
                    {
                        found = r;
                        break;
                    }
                }
                if (found == null) return;
                _tex = found.sharedMaterial.mainTexture;
                // Dokunun yalnız bir kısmı kabuktur; o bölge meshten okunur.
                var mf = found.GetComponent<MeshFilter>();
                // BarkUV reads vertex, normal and UV arrays, which Unity exposes only for
                // CPU-readable meshes. Otherwise the full-texture _uv stays.
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                    BarkUV(mf.sharedMesh);
                // Printed only when Log.Verbose is on.
                Log.Info("[ChefsKiss] Kütük barı: doku " + _tex.name + " "
                    + _tex.width + "x" + _tex.height + ", kabuk uv " + _uv
                    + (_rotate ? " (döndürülmüş)" : ""));
            }
            catch (System.Exception ex)
            {
                // Clearing _tex sends Build to the flat Fallback colour. Because _tex is null, a
                // later call may try again.
                Jotunn.Logger.LogWarning("[ChefsKiss] Kütük dokusu alınamadı: " + ex.Message);
                _tex = null;
            }
        }

        // Kabuk: normali uzun eksene dik olan köşelerin UV sınırları. UV'nin hangi
        // bileşeni uzun eksendeki konumla daha çok ilişkiliyse doku o yönde döndürülür.
        private static void BarkUV(Mesh mesh)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var u = mesh.uv;
            // All three arrays must be per-vertex and of equal length, because the loop indexes
            // them together.
            if (v == null || n == null || u == null || u.Length != v.Length || n.Length != v.Length)
                return;
            var b = mesh.bounds;
            // The longest bounds axis is taken as the log's length. Ties prefer x, then y.
            int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);
            float minU = 1e9f, maxU = -1e9f, minV = 1e9f, maxV = -1e9f;
            // Korelasyon için tek geçişte toplanan toplamlar.
            double sp = 0, su = 0, sv = 0, spp = 0, suu = 0, svv = 0, spu = 0, spv = 0;
            int count = 0;
            for (int i = 0; i < v.Length; i++)
            {
                // Vertices whose normal points strongly along the length axis belong to the end
                // faces and are skipped, leaving the side bark.
                if (Mathf.Abs(n[i][axis]) > 0.35f) continue;
                float pos = v[i][axis];
                var w = u[i];
                minU = Mathf.Min(minU, w.x); maxU = Mathf.Max(maxU, w.x);
                minV = Mathf.Min(minV, w.y); maxV = Mathf.Max(maxV, w.y);
                sp += pos; su += w.x; sv += w.y;
                spp += pos * pos; suu += w.x * w.x; svv += w.y * w.y;
                spu += pos * w.x; spv += pos * w.y;
                count++;
            }
            // With fewer than four side vertices or a flat UV range, the earlier _uv and _rotate
            // are kept.
            if (count < 4 || maxU <= minU || maxV <= minV)
                return;  // varsayılan tam UV kalır
            double ru = Corr(count, sp, su, spp, suu, spu);
            double rv = Corr(count, sp, sv, spp, svv, spv);
            _uv = new Rect(minU, minV, maxU - minU, maxV - minV);
            // If V tracks position along the log more strongly than U does, the bark runs along V,
            // so Build rotates the image to lay that direction along the bar.
            _rotate = System.Math.Abs(rv) > System.Math.Abs(ru);
        }

        /// <summary>
        /// Returns the Pearson correlation computed from running sums. It gives 0 when either
        /// variance is at or near zero, and the negated comparisons also catch NaN.
        /// </summary>
        private static double Corr(int n, double sx, double sy, double sxx, double syy, double sxy)
        {
            double cov = sxy / n - (sx / n) * (sy / n);
            double vx = sxx / n - (sx / n) * (sx / n);
            double vy = syy / n - (sy / n) * (sy / n);
            if (!(vx > 1e-9) || !(vy > 1e-9)) return 0;
            return cov / System.Math.Sqrt(vx * vy);
        }

        private static Sprite _shade;

        // Gölge: 1×32 doku; ortadan uzaklaştıkça kararan ve üst kısımda hafif bir
        // parlama taşıyan dikey geçiş.
        private static Sprite Shade()
        {
            if (_shade != null) return _shade;
            var t = new Texture2D(1, 32, TextureFormat.RGBA32, false);
            for (int i = 0; i < 32; i++)
            {
                // Maps each row centre to the range -1..+1. Row 0 gives -0.96875, so dark ≈
                // (1.11875/1.15)^2.2 ≈ 0.94 and the alpha is about 0.71.
                float hh = (i + 0.5f) / 32f * 2f - 1f;                  // -1 alt, +1 üst
                float dark = Mathf.Pow(Mathf.Abs(hh - 0.15f) / 1.15f, 2.2f);
                // The glow peaks at 0.18 where hh=0.35 and falls to zero 0.25 away from that
                // point. Each row takes whichever of dark or glow is larger.
                float glow = Mathf.Max(0f, 1f - Mathf.Abs(hh - 0.35f) / 0.25f) * 0.18f;
                var col = dark > glow
                    ? new Color(0f, 0f, 0f, Mathf.Clamp01(dark * 0.75f))      // kararma
                    : new Color(1f, 0.95f, 0.85f, glow);                      // parlama
                t.SetPixel(0, i, col);
            }
            // Clamp stops bilinear filtering from blending the top row into the bottom one.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.Apply();
            _shade = Sprite.Create(t, new Rect(0, 0, 1, 32), new Vector2(0.5f, 0.5f));
            return _shade;
        }
    }
}
