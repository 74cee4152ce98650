/*
 * Draws a row of result slots (rings that fill with a green tick, gold tick or red cross) plus an
 * optional group of mistake crosses, under one root object built in the constructor. Callers drive
 * it with Sync or SyncSequence, which turn counts or a list of results into a state per slot
 * through ApplySlot. Tick animates a pop when a slot changes and eases lit mistake crosses back to
 * normal size. While BeginTally is active, each new instance that allows tallying is added to a
 * static list, so TallyMisses can sum misses across every row built in that span.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public class ResultMarks
    {
        private const float Size = 28f;
        private const float MarkScale = 0.62f;
        private const float MistSize = 22f;
        private const float Gap = 8f;
        private const float GroupGap = 26f;
        private const float PopTime = 0.25f;

        /// <summary>Slot states for SetState.</summary>
        public const int Idle = 0, Done = 1, Stopped = 2, Burnt = 3;

        private readonly RectTransform _root;
        private readonly List<Image> _slots = new List<Image>();
        private readonly List<Image> _slotMarks = new List<Image>();
        private readonly List<Image> _mist = new List<Image>();
        /// <summary>
        /// Current state per slot, parallel to _slots and _slotMarks; ApplySlot compares against it
        /// so an unchanged state neither recolours nor restarts the pop.
        /// </summary>
        private readonly List<int> _slotState = new List<int>();
        /// <summary>
        /// Seconds left of each slot's pop; set to PopTime on a change and counted down to zero in
        /// Tick.
        /// </summary>
        private readonly List<float> _pop = new List<float>();
        /// <summary>
        /// How many mistake crosses were lit at the last Sync; only crosses at or past this index
        /// pop, and Misses uses it as a floor.
        /// </summary>
        private int _mistShown;
        /// <summary>
        /// Set by SetVisible so a later Sync or SyncSequence does not show a row that was hidden on
        /// purpose.
        /// </summary>
        private bool _hidden;

        private static readonly Color RingDim = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color TickDim = new Color(1f, 1f, 1f, 0.28f);
        private static readonly Color TickGood = new Color(0.45f, 0.95f, 0.45f, 1f);
        private static readonly Color TickGold = new Color(1f, 0.84f, 0.3f, 1f);
        private static readonly Color CrossDim = new Color(1f, 1f, 1f, 0.22f);
        private static readonly Color CrossBad = new Color(1f, 0.32f, 0.28f, 1f);

        /// <summary>
        /// True unless the CounterStyle setting exists and equals "Text"; a missing setting keeps
        /// the marks on.
        /// </summary>
        public static bool Enabled { get { return Plugin.CounterStyle == null || Plugin.CounterStyle.Value != "Text"; } }

        public ResultMarks(Transform parent, Vector2 pos, int questions, int maxMistakes = 0, bool tally = true, bool stackUp = false, bool compact = false)
        {
            // Registers only while a tally is open (BeginTally) and the caller passed tally =
            // true.
            if (_tallyOn && tally) _tally.Add(this);
            var go = new GameObject("CookingQTE_Marks", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            _root = (RectTransform)go.transform;
            // stackUp: pos is the row's bottom edge, so the row grows upward from it.
            _root.anchoredPosition = stackUp ? pos + new Vector2(0f, Size * 0.5f) : pos;
            // compact: half the gap between slots.
            float gap = compact ? Gap * 0.5f : Gap;
            _root.sizeDelta = Vector2.zero;
            // Width of the whole row, e.g. 5 questions with the normal gap: 5 × 28 + 4 × 8 = 172;
            // 2 mistake crosses then add 26 + 44 + 8 for 250.
            float total = questions * Size + Mathf.Max(0, questions - 1) * gap;
            if (maxMistakes > 0) total += GroupGap + maxMistakes * MistSize + (maxMistakes - 1) * Gap;
            // Centres the row on the root: the first slot's centre sits half a slot (14) in from
            // the left edge, so 172 wide starts at −72.
            float x = -total * 0.5f + 14f;
            for (int i = 0; i < questions; i++)
            {
                var t = Make(RingSprite, RingDim, x, Size);
                // Mark size 17.36 is Size × MarkScale (28 × 0.62); it starts clear so an idle slot
                // shows only the ring.
                var mk = PixelArt.Img(t.transform, TickSprite, Color.clear,
                    new Vector2(17.36f, 17.36f), Vector2.zero);
                mk.raycastTarget = false;
                UIFactory.AddOutline(mk.gameObject, new Color(0f, 0f, 0f, 0.6f));
                _slots.Add(t);
                _slotMarks.Add(mk);
                _slotState.Add(0);
                _pop.Add(0f);
                x += Size + gap;
            }
            if (maxMistakes > 0) x += 15f;
            for (int i = 0; i < maxMistakes; i++)
            {
                _mist.Add(Make(CrossSprite, CrossDim, x, MistSize));
                x += MistSize + Gap;
            }
            // Built hidden when the counter style is set to text; Sync and SetVisible can show it
            // later.
            go.SetActive(Enabled);
        }

        private Image Make(Sprite s, Color c, float x, float size)
        {
            var img = PixelArt.Img(_root, s, c, new Vector2(size, size), new Vector2(x, 0f));
            img.raycastTarget = false;
            UIFactory.AddOutline(img.gameObject, new Color(0f, 0f, 0f, 0.6f));
            return img;
        }

        /// <summary>
        /// Fills slots from the left in order: gold, then other good, then bad, then idle; gold is
        /// clamped so it never exceeds good.
        /// </summary>
        public void Sync(int good, int gold, int bad, int mistakes)
        {
            if (_root == null) return;
            bool show = Enabled && !_hidden;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            gold = Mathf.Clamp(gold, 0, good);
            for (int i = 0; i < _slots.Count; i++)
                ApplySlot(i, i < gold ? 2 : i < good ? 1 : i < good + bad ? 3 : 0);
            mistakes = Mathf.Clamp(mistakes, 0, _mist.Count);
            for (int i = 0; i < _mist.Count; i++)
            {
                bool on = i < mistakes;
                _mist[i].color = on ? CrossBad : CrossDim;
                // Only crosses newly lit since the last Sync pop; ones already lit keep their
                // colour with no new animation.
                if (on && i >= _mistShown) PopMist(i);
            }
            _mistShown = mistakes;
        }

        public int Count { get { return _slots.Count; } }

        public void SetState(int i, int state) { if (i >= 0 && i < _slots.Count) ApplySlot(i, state); }

        /// <summary>
        /// Moves the slot images, each with its mark, under another parent; the mistake crosses
        /// stay under the root.
        /// </summary>
        public void Detach(Transform newParent)
        {
            for (int i = 0; i < _slots.Count; i++)
                _slots[i].transform.SetParent(newParent, false);
        }

        public RectTransform SlotRect(int i)
        {
            if (i < 0 || i >= _slots.Count) return null;
            return _slots[i].rectTransform;
        }

        public int GetState(int i)
        {
            if (i < 0 || i >= _slots.Count) return 0;
            return _slotState[i];
        }

        /// <summary>
        /// Tints the ring only while the slot is idle; the tint stays until ApplySlot moves the
        /// slot to another state, since setting idle again on an idle slot returns early.
        /// </summary>
        public void SetProgress(int i, Color c)
        {
            if (i >= 0 && i < _slots.Count && _slotState[i] == 0) _slots[i].color = c;
        }

        public void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root.gameObject); }

        public void SetScale(float k) { if (_root != null) _root.localScale = Vector3.one * k; }
        public void SetPosition(Vector2 p) { if (_root != null) _root.anchoredPosition = p; }

        public void SetVisible(bool on)
        {
            if (_root == null) return;
            _hidden = !on;
            on = on && Enabled;
            if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        }

        /// <summary>
        /// One result per slot in order: true gives a green tick, false a cross, and slots past the
        /// list's end (or all slots for a null list) go idle.
        /// </summary>
        public void SyncSequence(IList<bool> results)
        {
            if (_root == null) return;
            bool show = Enabled && !_hidden;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            for (int i = 0; i < _slots.Count; i++)
                ApplySlot(i, results != null && i < results.Count ? (results[i] ? 1 : 3) : 0);
        }

        /// <summary>
        /// States: 0 idle ring, 1 green tick, 2 gold tick, 3 red cross; the mark sprite switches
        /// between tick and cross and is cleared for idle.
        /// </summary>
        private void ApplySlot(int i, int st)
        {
            if (st == _slotState[i]) return;
            // Going back to idle does not pop.
            if (st != 0) _pop[i] = PopTime;
            _slotState[i] = st;
            Color c = st == 2 ? TickGold : (st == 3 ? CrossBad : (st == 1 ? TickGood : RingDim));
            _slots[i].color = c;
            var mk = _slotMarks[i];
            mk.sprite = st == 3 ? CrossSprite : TickSprite;
            mk.color = st == 0 ? Color.clear : c;
        }

        private void PopMist(int i)
        {
            // Only bumps the scale; Tick eases it back toward 1.
            if (_mist[i] != null) _mist[i].rectTransform.localScale = Vector3.one * 1.35f;
        }

        public void Tick(float dt)
        {
            // Nothing animates while the row is inactive, so pops and mist easing pause when
            // hidden.
            if (_root == null || !_root.gameObject.activeSelf) return;
            for (int i = 0; i < _slots.Count; i++)
            {
                _pop[i] = Mathf.Max(0f, _pop[i] - dt);
                float p = _pop[i] / PopTime;
                // p runs from 1 down to 0, so scale is 1 at both ends and peaks at 1.35 when p =
                // 0.5, halfway through the 0.25 s pop.
                _slots[i].rectTransform.localScale = Vector3.one * (1f + 0.35f * Mathf.Sin(p * Mathf.PI));
            }
            foreach (var m in _mist)
            {
                if (m == null) continue;
                // Exponential ease toward normal size; at 60 fps each frame closes about a sixth
                // of the remaining gap.
                m.rectTransform.localScale = Vector3.Lerp(m.rectTransform.localScale, Vector3.one, dt * 10f);
            }
        }

        /// <summary>
        /// Builds the 15×15 ring once and caches it in _ring.
        /// </summary>
        private static Sprite RingSprite
        {
            get
            {
                if (_ring != null) return _ring;
                var rows = new string[15];
                for (int r = 0; r < 15; r++)
                {
                    var sb = new StringBuilder();
                    for (int c = 0; c < 15; c++)
                    {
                        float dx = c - 7f;
                        float dy = r - 7f;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        // Pixels whose distance from the centre pixel (7,7) lies between 5.6 and
                        // 7.1 form a ring about one and a half pixels thick.
                        sb.Append(d >= 5.6f && d <= 7.1f ? '#' : '.');
                    }
                    rows[r] = sb.ToString();
                }
                return _ring = Draw(rows);
            }
        }

        private static Sprite TickSprite
        {
            get
            {
                // Draws the tick pattern on first use and reuses the cached sprite afterwards;
                // CrossSprite does the same.
                return _tick = _tick != null ? _tick : Draw(new[]
                {
                    "...........",
                    ".........##",
                    "........###",
                    ".......###.",
                    "#.....###..",
                    "##...###...",
                    "###.###....",
                    ".#####.....",
                    "..###......",
                    "...#.......",
                    "...........",
                });
            }
        }

        private static Sprite CrossSprite
        {
            get
            {
                return _cross = _cross != null ? _cross : Draw(new[]
                {
                    "...........",
                    ".##.....##.",
                    ".###...###.",
                    "..###.###..",
                    "...#####...",
                    "....###....",
                    "...#####...",
                    "..###.###..",
                    ".###...###.",
                    ".##.....##.",
                    "...........",
                });
            }
        }

        private static Sprite _tick;
        private static Sprite _cross;
        private static Sprite _ring;

        /// <summary>
        /// Rows registered since BeginTally; EndTally empties it, and TallyActive reads its count
        /// rather than the _tallyOn flag.
        /// </summary>
        private static readonly List<ResultMarks> _tally = new List<ResultMarks>();
        private static bool _tallyOn;

        public static void BeginTally() { _tally.Clear(); _tallyOn = true; }

        public static void EndTally() { _tally.Clear(); _tallyOn = false; }

        public static bool TallyActive { get { return _tally.Count > 0; } }

        public static int TallyMisses()
        {
            int n = 0;
            foreach (var m in _tally) n += m.Misses;
            return n;
        }

        /// <summary>
        /// Crossed slots, or the count of lit mistake crosses if that is larger.
        /// </summary>
        public int Misses
        {
            get
            {
                int n = 0;
                foreach (int st in _slotState) if (st == 3) n++;
                return Mathf.Max(n, _mistShown);
            }
        }

        /// <summary>
        /// Assumes a square pattern: its size comes from the row count and each row must have at
        /// least that many characters.
        /// </summary>
        private static Sprite Draw(string[] rows)
        {
            int n = rows.Length;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    tex.SetPixel(c, n - 1 - r, rows[r][c] == '#' ? Color.white : Color.clear);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }
    }
}
