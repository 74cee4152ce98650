/*
 * Shows a short full-screen overlay for a cooking result: an item icon, a label and a tier title
 * over rotating rays, a glow and optional sparkles. The Show overloads resolve an item or prefab
 * into an icon and label. They pick a look with GetStyle, create a fresh GameObject carrying this
 * component and call Build to lay out the UI. Update then pops the content in, holds it and fades
 * it, and destroys the object at TotalDuration. ShowLater defers Show through a countdown
 * component. HideAll destroys every ResultShowcase it finds. The glow and ray textures are
 * generated once and cached in static fields shared by all instances.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Mini-oyun bitince ortaya çıkan şık sonuç gösterisi.
    /// </summary>
    public class ResultShowcase : MonoBehaviour
    {
        /// <summary>
        /// Timeline in seconds: pop-in from 0 to 0.25, full view until 1.5, then fade and grow
        /// until 2.
        /// </summary>
        private const float PopDuration = 0.25f;
        private const float HoldUntil = 1.5f;
        private const float TotalDuration = 2f;
        /// <summary>
        /// Rays are spaced 360/12 = 30 degrees apart; sparkles start from 45-degree slots.
        /// </summary>
        private const int RayCount = 12;
        private const int SparkleCount = 8;

        /// <summary>
        /// Built lazily by GlowSprite and RaySprite on first use and reused by every later
        /// showcase.
        /// </summary>
        private static Sprite _glowSprite;
        private static Sprite _raySprite;

        /// <summary>
        /// Per-tier look; RayAlphaA and RayAlphaB alternate between even and odd rays, and RaySpeed
        /// is in degrees per second.
        /// </summary>
        private class Style
        {
            public string Title;
            public Color TitleColor;
            public Color TitleOutline;
            public Color RayColor;
            public float RayAlphaA;
            public float RayAlphaB;
            public Color GlowColor;
            public bool Sparkles;
            public float RaySpeed;
        }

        private Style _style;
        private CanvasGroup _group;
        private RectTransform _content;
        private RectTransform _rays;
        private RectTransform _icon;
        /// <summary>
        /// Empty arrays let Update's sparkle loop run zero times when the style has no sparkles.
        /// </summary>
        private RectTransform[] _sparkles = new RectTransform[0];
        private float[] _sparklePhase = new float[0];
        private float _time;

        /// <summary>
        /// Returns a new Style on every call; any tier without its own case, Burnt among them, gets
        /// the grey default look.
        /// </summary>
        private static Style GetStyle(ShowcaseTier tier)
        {
            switch (tier)
            {
                case ShowcaseTier.Perfect:
                    return new Style
                    {
                        Title = "Chef's Kiss!",
                        TitleColor = Color.yellow,
                        TitleOutline = new Color(0.35f, 0.15f, 0f, 1f),
                        RayColor = new Color(1f, 0.92f, 0.6f),
                        RayAlphaA = 0.35f,
                        RayAlphaB = 0.2f,
                        GlowColor = new Color(1f, 0.85f, 0.4f, 0.85f),
                        Sparkles = true,
                        RaySpeed = 25f
                    };
                case ShowcaseTier.Good:
                    return new Style
                    {
                        Title = L.T("perfectshowcase.good"),
                        TitleColor = new Color(0.6f, 1f, 0.6f),
                        TitleOutline = new Color(0.05f, 0.25f, 0.05f, 1f),
                        RayColor = new Color(0.8f, 1f, 0.8f),
                        RayAlphaA = 0.25f,
                        RayAlphaB = 0.14f,
                        GlowColor = new Color(0.6f, 1f, 0.6f, 0.6f),
                        Sparkles = false,
                        RaySpeed = 18f
                    };
                case ShowcaseTier.Refund:
                    return new Style
                    {
                        Title = L.T("perfectshowcase.refund"),
                        TitleColor = new Color(1f, 0.8f, 0.4f),
                        TitleOutline = new Color(0.3f, 0.15f, 0f, 1f),
                        RayColor = new Color(1f, 0.85f, 0.5f),
                        RayAlphaA = 0.15f,
                        RayAlphaB = 0.08f,
                        GlowColor = new Color(1f, 0.7f, 0.3f, 0.45f),
                        Sparkles = false,
                        RaySpeed = 12f
                    };
                case ShowcaseTier.Mastery:
                    return new Style
                    {
                        Title = L.T("perfectshowcase.mastery"),
                        TitleColor = new Color(0.85f, 0.7f, 1f),
                        TitleOutline = new Color(0.2f, 0.05f, 0.3f, 1f),
                        RayColor = new Color(0.9f, 0.8f, 1f),
                        RayAlphaA = 0.35f,
                        RayAlphaB = 0.2f,
                        GlowColor = new Color(0.8f, 0.6f, 1f, 0.8f),
                        Sparkles = true,
                        RaySpeed = 30f
                    };
                // The empty title leaves only the item label readable, though a title text object
                // is still created.
                case ShowcaseTier.Progress:
                    return new Style
                    {
                        Title = "",
                        TitleColor = new Color(0.85f, 0.7f, 1f),
                        TitleOutline = new Color(0.2f, 0.05f, 0.3f, 1f),
                        RayColor = new Color(0.9f, 0.8f, 1f),
                        RayAlphaA = 0.2f,
                        RayAlphaB = 0.1f,
                        GlowColor = new Color(0.8f, 0.6f, 1f, 0.55f),
                        Sparkles = false,
                        RaySpeed = 16f
                    };
                default:
                    return new Style
                    {
                        Title = L.T("perfectshowcase.burnt"),
                        TitleColor = new Color(0.7f, 0.7f, 0.7f),
                        TitleOutline = new Color(0.1f, 0.1f, 0.1f, 1f),
                        RayColor = new Color(0.55f, 0.55f, 0.55f),
                        RayAlphaA = 0.18f,
                        RayAlphaB = 0.1f,
                        GlowColor = new Color(0.2f, 0.2f, 0.2f, 0.7f),
                        Sparkles = false,
                        RaySpeed = 8f
                    };
            }
        }

        /// <summary>
        /// A null item shows nothing; a positive amount is appended, so 3 gives "&lt;name&gt;  x3",
        /// while 0 or less shows the bare name.
        /// </summary>
        public static void Show(ItemDrop item, int amount, ShowcaseTier tier)
        {
            if (item == null)
            {
                return;
            }

            string label = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            if (amount > 0)
            {
                label = label + "  x" + amount;
            }

            Show(UIFactory.GetItemIcon(item), label, tier, null);
        }

        /// <summary>
        /// Only existing ResultShowcase objects are removed; countdowns created by ShowLater are
        /// not touched, and any exception is ignored.
        /// </summary>
        public static void HideAll()
        {
            try
            {
                foreach (ResultShowcase r in UnityEngine.Object.FindObjectsByType<ResultShowcase>(FindObjectsSortMode.None)) {
                    if (r != null) UnityEngine.Object.Destroy(r.gameObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns quietly when ObjectDB is not ready or the prefab is unknown; a prefab without an
        /// ItemDrop reaches Show as null and is dropped there.
        /// </summary>
        public static void ShowPrefab(string prefabName, int amount, ShowcaseTier tier)
        {
            if (ObjectDB.instance == null)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            Show(prefab.GetComponent<ItemDrop>(), amount, tier);
        }

        /// <summary>
        /// Only Perfect, Good and Burnt are passed to NetSync.Announce. Each call builds its own
        /// object, so showcases shown in quick succession overlap. A null tint becomes white.
        /// </summary>
        public static void Show(Sprite icon, string label, ShowcaseTier tier, Color? iconTint = null)
        {
            if (tier == ShowcaseTier.Perfect || tier == ShowcaseTier.Good || tier == ShowcaseTier.Burnt)
            {
                NetSync.Announce(tier);
            }
            ResultShowcase comp = new GameObject("CookingQTE_ResultShowcase").AddComponent<ResultShowcase>();
            comp.Build(icon, label, GetStyle(tier), iconTint ?? Color.white);
        }

        /// <summary>
        /// The announcement and the build both happen when the delay runs out, not when this is
        /// called.
        /// </summary>
        public static void ShowLater(float delay, Sprite icon, string label, ShowcaseTier tier)
        {
            new GameObject("CookingQTE_ShowcaseLater").AddComponent<ShowcaseDelay>().Init(delay, icon, label, tier);
        }

        private class ShowcaseDelay : MonoBehaviour
        {
            private float _left;
            private Sprite _icon;
            private string _label;
            private ShowcaseTier _tier;

            public void Init(float delay, Sprite icon, string label, ShowcaseTier tier)
            {
                _left = delay;
                _icon = icon;
                _label = label;
                _tier = tier;
            }

            /// <summary>
            /// Time.deltaTime is scaled, so the countdown stalls while timeScale is 0; a delay of
            /// zero or less shows on the first Update.
            /// </summary>
            private void Update()
            {
                _left -= Time.deltaTime;
                if (_left > 0f)
                {
                    return;
                }

                ResultShowcase.Show(_icon, _label, _tier, null);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Children are added in draw order: rays, glow, icon, sparkles, then texts, so later ones
        /// render on top. Alpha 0 and scale 0 keep everything hidden until the first Update.
        /// </summary>
        private void Build(Sprite icon, string label, Style style, Color iconTint)
        {
            _style = style;

            GameObject canvasObj = new GameObject("Canvas", typeof(RectTransform));
            canvasObj.transform.SetParent(transform, false);

            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 600 places this overlay above canvases with a lower order; the scaler
            // makes all sizes below reference pixels at 1920x1080.
            canvas.sortingOrder = 600;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            _group = canvasObj.AddComponent<CanvasGroup>();
            // Raycasts are not blocked, so the overlay never swallows clicks.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            _group.alpha = 0f;

            GameObject contentObj = new GameObject("Content", typeof(RectTransform));
            contentObj.transform.SetParent(canvasObj.transform, false);
            _content = contentObj.transform as RectTransform;
            _content.localScale = Vector3.zero;

            GameObject raysObj = new GameObject("Rays", typeof(RectTransform));
            raysObj.transform.SetParent(_content, false);
            _rays = raysObj.transform as RectTransform;
            // Rays, glow and icon share the same 20-unit upward offset so they stay concentric.
            _rays.anchoredPosition = new Vector2(0f, 20f);

            for (int i = 0; i < RayCount; i++)
            {
                Color rc = style.RayColor;
                // Ray 0 takes RayAlphaA, ray 1 takes RayAlphaB, and so on, giving alternating
                // light and faint spokes.
                rc.a = (i % 2 == 0) ? style.RayAlphaA : style.RayAlphaB;

                GameObject rayObj = UIFactory.CreateImage(_rays, rc, new Vector2(130f, 540f), Vector2.zero);
                Image ray = rayObj.GetComponent<Image>();
                ray.sprite = RaySprite;
                ray.raycastTarget = false;

                // Vurgu pivotu altta: ışınlar merkezden dışa uzanır.
                RectTransform rr = rayObj.transform as RectTransform;
                rr.pivot = new Vector2(0.5f, 0f);
                // Ray i turns i*30 degrees, so ray 3 points along 90 degrees.
                rr.localRotation = Quaternion.Euler(0f, 0f, i * 360f / RayCount);
            }

            GameObject glowObj = UIFactory.CreateImage(_content, style.GlowColor, new Vector2(440f, 440f), new Vector2(0f, 20f));
            Image glow = glowObj.GetComponent<Image>();
            glow.sprite = GlowSprite;
            glow.raycastTarget = false;

            Image iconImg = UIFactory.CreateIcon(_content, icon, new Vector2(200f, 200f), new Vector2(0f, 20f));
            // The tint is applied only when there is an icon; otherwise CreateIcon's own colour
            // stays.
            if (icon != null)
            {
                iconImg.color = iconTint;
            }

            _icon = iconImg.transform as RectTransform;

            if (style.Sparkles)
            {
                _sparkles = new RectTransform[SparkleCount];
                _sparklePhase = new float[SparkleCount];
                for (int i = 0; i < SparkleCount; i++)
                {
                    // Slot i sits at i*45 degrees plus or minus up to 15, so sparkle 2 lands
                    // between 75 and 105 degrees, 140 to 190 units out.
                    float angle = (i * 360f / SparkleCount + UnityEngine.Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
                    float dist = UnityEngine.Random.Range(140f, 190f);
                    Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist + new Vector2(0f, 20f);

                    GameObject spObj = UIFactory.CreateImage(_content, new Color(1f, 0.95f, 0.6f, 1f), new Vector2(14f, 14f), pos);
                    Image sp = spObj.GetComponent<Image>();
                    sp.raycastTarget = false;

                    RectTransform spRt = spObj.transform as RectTransform;
                    spRt.localRotation = Quaternion.Euler(0f, 0f, 45f);

                    _sparkles[i] = spRt;
                    // A random phase per sparkle keeps them from twinkling in step.
                    _sparklePhase[i] = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                }
            }

            // Label at 34 points sits 120 units below centre; the 64-point title below it at -185.
            var labelText = UIFactory.CreateText(_content, "<b>" + label + "</b>", 34, TextAnchor.MiddleCenter,
                new Color(1f, 0.92f, 0.75f), new Vector2(0f, -120f), new Vector2(700f, 50f));
            UIFactory.AddOutline(labelText.gameObject, new Color(0.15f, 0.08f, 0.02f, 1f));

            var titleText = UIFactory.CreateText(_content, "<b>" + style.Title + "</b>", 64, TextAnchor.MiddleCenter,
                style.TitleColor, new Vector2(0f, -185f), new Vector2(700f, 90f));
            UIFactory.AddOutline(titleText.gameObject, style.TitleOutline);
        }

        /// <summary>
        /// Built on scaled deltaTime, so the animation and its self-destruction pause while game
        /// time is frozen.
        /// </summary>
        private void Update()
        {
            _time += Time.deltaTime;

            float scale;
            float alpha;
            if (_time < PopDuration)
            {
                float t = _time / PopDuration;
                // At _time 0.125, t is 0.5 and EaseOutBack gives about 1.09, a brief overshoot
                // before settling at 1.
                scale = EaseOutBack(t);
                alpha = t;
            }
            else if (_time < HoldUntil)
            {
                scale = 1f;
                alpha = 1f;
            }
            else
            {
                // At _time 1.75, t is 0.5, so scale is 1.075 and alpha 0.5.
                float t = Mathf.Clamp01((_time - HoldUntil) / (TotalDuration - HoldUntil));
                // Hafifçe büyüyüp soluyarak kaybol.
                scale = 1f + t * 0.15f;
                alpha = 1f - t;
            }

            _content.localScale = Vector3.one * scale;
            _group.alpha = alpha;
            // The negative angle turns the rays clockwise; at RaySpeed 25 they sweep 50 degrees
            // over the 2-second life.
            _rays.localRotation = Quaternion.Euler(0f, 0f, -_time * _style.RaySpeed);
            // The icon bobs up to 6 units above and below its 20-unit offset.
            _icon.anchoredPosition = new Vector2(0f, 20f + Mathf.Sin(_time * 3f) * 6f);

            for (int i = 0; i < _sparkles.Length; i++)
            {
                // Sparkle scale swings between 0.5 and 1.2.
                float twinkle = 0.5f + Mathf.Abs(Mathf.Sin(_time * 4f + _sparklePhase[i])) * 0.7f;
                _sparkles[i].localScale = Vector3.one * twinkle;
            }

            if (_time >= TotalDuration)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, with values above 1 in between: 1 + 2.70158*(-1) + 1.70158*1 = 0
        /// at the start.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float c1 = 1.70158f;
            float c3 = c1 + 1f;
            return 1f + c3 * Mathf.Pow(t - 1f, 3f) + c1 * Mathf.Pow(t - 1f, 2f);
        }

        /// <summary>
        /// A 128-pixel radial glow whose alpha falls quadratically from 1 at the centre to 0 at
        /// radius 64; a pixel at half radius has d 0.5 and alpha 0.25, and the corners are fully
        /// transparent.
        /// </summary>
        private static Sprite GlowSprite
        {
            get
            {
                if (_glowSprite != null)
                {
                    return _glowSprite;
                }

                const int size = 128;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;

                float center = size / 2f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center)) / center;
                        float a = Mathf.Clamp01(1f - d);
                        a = a * a;
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }

                tex.Apply();
                _glowSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
                return _glowSprite;
            }
        }

        /// <summary>
        /// A 64x256 wedge that is narrow at the bottom row (half-width 0.05) and widens toward the
        /// top (0.5), while alpha fades by 1-t to 0 at the top. With the ray pivot at the bottom,
        /// each ray starts thin at the centre and widens and fades outward. At row 128, t is about
        /// 0.5, the half-width about 0.28 and the centre alpha about 0.5.
        /// </summary>
        private static Sprite RaySprite
        {
            get
            {
                if (_raySprite != null)
                {
                    return _raySprite;
                }

                int w = 64;
                int h = 256;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;

                for (int y = 0; y < h; y++)
                {
                    float t = y / (float)(h - 1);
                    float halfWidth = Mathf.Lerp(0.05f, 0.5f, t);
                    for (int x = 0; x < w; x++)
                    {
                        float dist = Mathf.Abs(x / (float)(w - 1) - 0.5f);
                        float a = Mathf.Clamp01(1f - dist / halfWidth);
                        a *= 1f - t;
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }

                tex.Apply();
                _raySprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
                return _raySprite;
            }
        }
    }
}
