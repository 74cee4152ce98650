/*
 * Builds a horizontal bar from UIFactory images: a dark styled track, a fill whose right anchor
 * follows a 0..1 value, optional vertical tick marks at fractional positions, and an optional
 * clock icon at its left. Callers create it once, then call Set and SetColor as values change. The
 * clock sprite is drawn once from character art and cached in a static field shared by every bar.
 */
using UnityEngine;
using UnityEngine.UI;
namespace CookingQTE
{
    // Tüm mini oyunlar için ortak bar: koyu iz, renkli dolgu, opsiyonel işaret çizgileri.
    public class HudBar
    {
        public static readonly Color NormalMark = new Color(1f, 1f, 1f, 0.8f);
        public static readonly Color GoldMark = new Color(1f, 0.84f, 0.3f, 1f);
        public static readonly Color GoldFill = new Color(1f, 0.84f, 0.3f, 1f);
        public static readonly Color GoodFill = new Color(0.44f, 0.75f, 0.29f, 1f);

        private readonly RectTransform _fill;
        private readonly Image _fillImg;
        private readonly GameObject _root;
        private static Sprite _clock;
        public RectTransform Root { get { return (RectTransform)_root.transform; } }

        // marks: 0..1 anchor; markColors: aynı boyda renkler
        public HudBar(Transform parent, Vector2 pos, float width, float height, Color fill,
            float[] marks = null, Color[] markColors = null)
        {
            GameObject root = UIFactory.CreateImage(parent, Color.black, new Vector2(width, height), pos);
            UIFactory.StyleTrack(root);
            _root = root;

            // The fill is anchored to the track's left edge with a 2-unit inset at top, bottom and
            // left, and Set moves only anchorMax.x. Example: on a 300 × 14 bar, Set(0.5) spans x
            // from 2 to 150, with a fill 10 units tall.
            GameObject f = UIFactory.CreateImage(root.transform, fill, Vector2.zero, Vector2.zero);
            _fillImg = f.GetComponent<UnityEngine.UI.Image>();
            _fillImg.raycastTarget = false;
            _fill = (RectTransform)f.transform;
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = new Vector2(2f, 2f);
            _fill.offsetMax = new Vector2(0f, -2f);

            if (marks != null)
            {
                for (int i = 0; i < marks.Length; i++)
                {
                    // Marks beyond the length of markColors fall back to translucent white.
                    Color mc = (markColors != null && i < markColors.Length) ? markColors[i] : new Color(1f, 1f, 1f, 0.75f);
                    // Each mark is 2 wide and 8 taller than the bar, so it sticks out 4 above and
                    // below; both anchors sit at the clamped fraction on the bar's vertical
                    // centre.
                    GameObject m = UIFactory.CreateImage(root.transform, mc, new Vector2(2f, height + 8f), Vector2.zero);
                    m.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
                    RectTransform mrt = (RectTransform)m.transform;
                    Vector2 a = new Vector2(Mathf.Clamp01(marks[i]), 0.5f);
                    mrt.anchorMax = a;
                    mrt.anchorMin = a;
                }
            }
        }

        // İsteğe bağlı saat ikonu (barın soluna).
        public HudBar AddClock()
        {
            // The icon is anchored to the middle of the bar's left edge and shifted left by 17
            // (half its 22 size plus 6); the method returns this so it can be chained onto the
            // constructor.
            float size = 22f;
            Image clk = PixelArt.Img(_root.transform, ClockSprite, new Color(0.95f, 0.92f, 0.85f, 0.95f),
                new Vector2(size, size), Vector2.zero);
            clk.raycastTarget = false;
            RectTransform rt = clk.rectTransform;
            Vector2 anchor = new Vector2(0f, 0.5f);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.anchoredPosition = new Vector2(-size * 0.5f - 6f, 0f);
            UIFactory.AddOutline(clk.gameObject, new Color(0f, 0f, 0f, 0.6f));
            return this;
        }
        private static Sprite ClockSprite
        {
            get
            {
                if (_clock != null) { return _clock; }
                // An 11 × 11 grid where '#' becomes white and any other character becomes clear;
                // point filtering keeps the pixel edges hard.
                string[] art = {
                    "...#####...", "..#######..", ".##.....##.", "##...#...##",
                    "##...#...##", "##...#...##", "##...###.##", "##.......##",
                    ".##.....##.", "..#######..", "...#####...",
                };
                int n = art.Length;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // art satırları üstten alta; doku alttan başlar
                        t.SetPixel(x, n - 1 - y, art[y][x] == '#' ? Color.white : Color.clear);
                    }
                }
                t.Apply();
                _clock = Sprite.Create(t, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
                return _clock;
            }
        }

        public void Set(float v)
        {
            if (_fill == null) { return; }
            // Values outside 0..1 are clamped, so an over-full value just fills the bar.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(v), 1f);
        }

        public void SetColor(Color c) { if (_fillImg != null) { _fillImg.color = c; } }
        /// <summary>
        /// Toggles the bar only when the state actually changes.
        /// </summary>
        public void SetActive(bool on) { if (_root != null && _root.activeSelf != on) { _root.SetActive(on); } }
    }
}
