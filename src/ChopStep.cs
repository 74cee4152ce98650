/*
 * A timed chopping minigame, built as UI under a given parent, in which an icon slides left to
 * right across a board and each mouse click either cuts the nearest unresolved target or counts as
 * a strike. Build lays out the targets at spread-out random X positions and must run before Begin;
 * Tick then drives the movement, scoring and fading effects until time runs out or strikes reach
 * the limit. Cut states feed the counter text or the result marks, and Succeeded and Points read
 * the totals. The ghost methods animate the same visuals for a demo without touching cut state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Chop minigame: a knife sweeps across a row of ingredient slices; click as it crosses each to cut it.
    /// </summary>
    public class ChopStep : IMinigameStep, IGhostDemo
    {
        private const float BarWidth = 620f;
        private const float BarHeight = 50f;
        private const float MarkHeight = 80f;
        /// <summary>
        /// Reaching this many wrong clicks ends the step at once and fails it.
        /// </summary>
        private const int MaxStrikes = 2;
        private const float BoardY = 60f;

        /// <summary>
        /// Shares MeatChopStep's cut count, so both chop steps present the same number of targets.
        /// </summary>
        private static int CutCount { get { return MeatChopStep.CutCount; } }

        /// <summary>
        /// Fewest hits needed to pass, rounded up: 5 cuts need ceil(3.0) = 3, and 4 cuts need
        /// ceil(2.4) = 3.
        /// </summary>
        private static int RequiredHits { get { return Mathf.CeilToInt(CutCount * EdgeScore); } }
        private static float PassDuration { get { return Tier.Pace(3.5f); } }
        private static float HitTolerance { get { return Tier.Tol(20f); } }

        /// <summary>
        /// Shared by other steps (it is internal static): a perfect cut gets the golden effect, any
        /// other cut a five-icon burst.
        /// </summary>
        internal static void ChopFeedback(Transform parent, Vector2 at, Sprite icon, bool perfect)
        {
            Sfx.Play(SfxKind.Chop, 1f, 0.08f);
            if (perfect) Juice.Golden(parent, at, icon);
            else IconBurst.Spawn(parent, at, icon, 5, 0.7f);
        }

        private readonly List<Cut> _cuts = new List<Cut>();

        public ChopStep(Sprite ingredientIcon)
        {
            _ingredientIcon = ingredientIcon;
        }

        public void Build(Transform parent)
        {
            _root = new GameObject("ChopStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            ((RectTransform)_root.transform).anchoredPosition = new Vector2(0f, BoardY);

            UIFactory.AddOutline(UIFactory.CreateImage(_root.transform, new Color(0.42f, 0.3f, 0.18f, 0.85f),
                new Vector2(BarWidth, BarHeight), Vector2.zero), UIFactory.BorderColor);

            // The targets spread over ±280, inside the ±320 travel range. A gap of 2.6 tolerances
            // is wider than each zone's 2-tolerance width, so zones placed by the random pass
            // cannot overlap.
            float playSpan = 560f;
            // Random spots inside tolerance of each other stacked their cut lines, so you could not tell
            // which one you were about to cut, or how many were left. Spread them apart.
            List<float> positions = RandomCuts(-playSpan / 2f, playSpan / 2f, CutCount, HitTolerance * 2.6f);
            // RandomCuts returns a sorted list, so index i is also the left-to-right order.
            for (int i = 0; i < CutCount; i++)
            {
                // Add in X order from here on, so _cuts[k] always lines up with the k-th result mark.
                Cut cut = new Cut();
                cut.X = positions[i];
                cut.State = CutState.Pending;

                GameObject zoneGo = UIFactory.CreateImage(_root.transform, new Color(1f, 1f, 1f, 0.12f),
                    new Vector2(HitTolerance * 2f, 44f), new Vector2(cut.X, 0f));
                cut.Zone = zoneGo.GetComponent<Image>();

                GameObject lineGo = UIFactory.CreateImage(_root.transform, MarkPending,
                    new Vector2(5f, MarkHeight), new Vector2(cut.X, 0f));
                cut.Line = lineGo.GetComponent<Image>();

                _cuts.Add(cut);
            }

            // The icon starts at StartX, matching where Tick places it at time zero.
            Image spriteImg = UIFactory.CreateIcon(_root.transform, _ingredientIcon,
                new Vector2(48f, 48f), new Vector2(StartX, 0f));
            // Without a sprite the icon would be a plain white box, so it is tinted orange to stay
            // visible.
            if (_ingredientIcon == null)
            {
                spriteImg.color = new Color(0.95f, 0.55f, 0.15f, 1f);
            }
            _sprite = (RectTransform)spriteImg.transform;

            _counterText = UIFactory.CreateText(_root.transform, "", 22, TextAnchor.MiddleCenter,
                Color.white, new Vector2(0f, -70f), new Vector2(400f, 36f));
            // ResultMarks is created with one slot per cut and one per allowed strike.
            _marks = new ResultMarks(_root.transform, new Vector2(0f, -70f), CutCount, MaxStrikes,
                true);
            UpdateCounter();
        }

        /// <summary>
        /// Pull <paramref name="n"/> values out of [min,max] that keep at least <paramref name="gap"/> between
        /// them, so no two targets can overlap. Falls back to an even spread if the range won't fit <paramref name="n"/>.
        /// </summary>
        internal static List<float> RandomCuts(float min, float max, int n, float gap)
        {
            List<float> result = new List<float>();
            // Rejection sampling: a candidate closer than gap to any kept value is thrown away,
            // for at most 300 draws in total.
            for (int tries = 0; tries < 300 && result.Count < n; tries++)
            {
                float candidate = Random.Range(min, max);
                bool clear = true;
                foreach (float r in result)
                {
                    if (Mathf.Abs(r - candidate) < gap)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear) result.Add(candidate);
            }

            // Fallback: n equal slots, each value jittered within 20–80% of its slot. Neighbours
            // therefore stay at least 0.4 of a slot apart, not gap apart.
            if (result.Count < n)
            {
                result.Clear();
                // Max(1, n) avoids dividing by zero; n of 0 returns an empty list.
                float slot = (max - min) / Mathf.Max(1, n);
                for (int i = 0; i < n; i++)
                {
                    result.Add(min + slot * i + Random.Range(slot * 0.2f, slot * 0.8f));
                }
            }

            // Fallback values already ascend, but random-pass values arrive in draw order, so both
            // paths are sorted here.
            result.Sort();
            return result;
        }

        private float StartX { get { return -320f; } }
        private float EndX { get { return 320f; } }

        public void Begin()
        {
            _running = true;
            _time = 0f;
        }

        public void Tick(float deltaTime)
        {
            // Does nothing before Begin and after Finish, so a finished step freezes its visuals.
            if (!_running || _finished) return;

            _time += deltaTime;
            if (_marks != null) _marks.Tick(deltaTime);
            // Lerp clamps its factor, so once time passes PassDuration the icon rests at EndX.
            float spriteX = Mathf.Lerp(StartX, EndX, _time / PassDuration);
            _sprite.anchoredPosition = new Vector2(spriteX, 0f);

            if (Input.GetMouseButtonDown(0))
            {
                // A click with no pending cut within tolerance counts as a strike, even if a cut
                // was just resolved nearby.
                Cut target = FindPendingCutNear(spriteX);
                if (target != null)
                {
                    target.State = CutState.Hit;
                    _hits++;
                    // A clean cut lies within 45% of the tolerance. With a tolerance of 20, that
                    // means within 9 units, worth 1 point; from 9 to 20 is worth 0.6.
                    bool clean = Mathf.Abs(target.X - spriteX) <= HitTolerance * CoreFraction;
                    _hitScore += clean ? 1f : EdgeScore;
                    if (clean) _golds++;
                    target.Line.color = clean ? MarkPerfect : MarkHit;
                    target.Zone.color = clean ? new Color(1f, 0.84f, 0.3f, 0.3f) : new Color(0.4f, 0.95f, 0.4f, 0.25f);
                    // The kick decays at 5 per second and scales the icon by up to 1 + 1.3 × 0.35
                    // ≈ 1.46.
                    _punch = clean ? 1.3f : 0.6f;
                    ChopFeedback(_root.transform, new Vector2(target.X, 0f), _ingredientIcon, clean);
                }
                else
                {
                    _strikes++;
                    _strikeFlash = 1f;
                    Sfx.Play(SfxKind.Miss, 1f, 0.08f);
                    if (_strikes >= MaxStrikes)
                    {
                        Finish();
                        // Returning skips the miss sweep and effect decay, leaving the last frame
                        // as it was.
                        return;
                    }
                }
                UpdateCounter();
            }

            foreach (Cut cut in _cuts)
            {
                // A cut turns Missed only once the icon is past its zone's right edge. A cut to
                // the icon's left but still within tolerance can still be clicked.
                if (cut.State == CutState.Pending && spriteX > cut.X + HitTolerance)
                {
                    cut.State = CutState.Missed;
                    cut.Line.color = MarkMissed;
                    cut.Zone.color = new Color(0.95f, 0.35f, 0.3f, 0.15f);
                    UpdateCounter();
                }
            }

            _punch = Mathf.Max(0f, _punch - deltaTime * 5f);
            _sprite.localScale = Vector3.one * (1f + _punch * 0.35f);

            // The red tint on the counter fades out in about a third of a second.
            _strikeFlash = Mathf.Max(0f, _strikeFlash - deltaTime * 3f);
            _counterText.color = Color.Lerp(Color.white, new Color(1f, 0.35f, 0.3f), _strikeFlash);

            // The step also ends when the pass runs out. The final position was already clamped to
            // EndX above.
            if (_time >= PassDuration)
                Finish();
        }

        /// <summary>
        /// Finds the closest unresolved cut within tolerance of the blade's position.
        /// </summary>
        private Cut FindPendingCutNear(float x)
        {
            Cut best = null;
            // Starting the best distance at the tolerance filters out far cuts. With <=, a tie
            // goes to the later (right-hand) cut.
            float bestDist = HitTolerance;
            foreach (Cut cut in _cuts)
            {
                if (cut.State != CutState.Pending) continue;
                float dist = Mathf.Abs(cut.X - x);
                if (dist <= bestDist)
                {
                    best = cut;
                    bestDist = dist;
                }
            }
            return best;
        }

        /// <summary>
        /// Decorative ingredient shown travelling along the bar.
        /// </summary>
        private readonly Sprite _ingredientIcon;

        private void Finish()
        {
            _finished = true;
            _running = false;
            // Clears any leftover punch scale so the icon ends at normal size.
            _sprite.localScale = Vector3.one;
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            if (_counterText == null) return;
            // The marks, when enabled, replace the text: the text is blanked and the marks take
            // hits, golds, misses and strikes.
            if (ResultMarks.Enabled && _marks != null)
            {
                int missed = 0;
                foreach (Cut c in _cuts) if (c.State == CutState.Missed) missed++;
                _counterText.text = "";
                _marks.Sync(_hits, _golds, missed, _strikes);
            }
            else _counterText.text = L.T("hud.cuts", _hits + "/" + CutCount)
                                    + "    " + L.T("hud.chop_mistakes", _strikes + "/" + MaxStrikes);
        }

        private static readonly Color MarkPending = new Color(0.95f, 0.92f, 0.8f, 1f);
        private static readonly Color MarkHit = new Color(0.4f, 0.95f, 0.4f, 1f);
        private static readonly Color MarkMissed = new Color(0.95f, 0.35f, 0.3f, 1f);
        internal static readonly Color MarkPerfect = new Color(1f, 0.84f, 0.3f, 1f);

        public bool IsFinished { get { return _finished; } }
        /// <summary>
        /// Needs both enough hits and fewer strikes than the limit. Ending by strikes therefore
        /// always fails, whatever the hit count.
        /// </summary>
        public bool Succeeded { get { return _finished && _hits >= RequiredHits && _strikes < MaxStrikes; } }
        public float Points { get { return _hitScore; } }
        /// <summary>
        /// Full marks mean every cut was clean at 1 point each; edge cuts add only 0.6.
        /// </summary>
        public float MaxPoints { get { return CutCount; } }

        #region Ghost demo

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Each demo loop is one full pass plus a one-second pause, and the icon stays at EndX
            // during the pause.
            float cycle = PassDuration + 1f;
            float local = GhostHand.Loop(t, cycle);
            float progress = Mathf.Clamp01(local / PassDuration);
            float spriteX = Mathf.Lerp(StartX, EndX, progress);
            _sprite.anchoredPosition = new Vector2(spriteX, 0f);

            bool click = false;
            foreach (Cut cut in _cuts)
            {
                // The time the icon reaches this cut, found from its X fraction along the travel
                // range.
                float cutTime = Mathf.InverseLerp(StartX, EndX, cut.X) * PassDuration;
                bool done = local >= cutTime;
                cut.Line.color = done ? MarkHit : MarkPending;
                // The demo only recolours lines and never changes State, so a real run afterwards
                // still sees every cut as pending.
                if (GhostHand.Click(local, cutTime)) click = true;
            }

            // The hand follows 30 units right of and 45 below the icon, clicking as each cut's
            // time passes.
            hand.Set((RectTransform)_root.transform, new Vector2(spriteX + 30f, -45f), click);
        }

        public void GhostEnd()
        {
            // The loop just ended. Back to the start, unresolved.
            if (_sprite != null) _sprite.anchoredPosition = new Vector2(StartX, 0f);
            // Only pending lines are reset, so hit or missed colours from real play are kept.
            foreach (Cut c in _cuts)
                if (c.State == CutState.Pending && c.Line != null) c.Line.color = MarkPending;
        }

        #endregion

        public void Dispose()
        {
            // Destroying the root removes every UI object Build created, since all were parented
            // under it.
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        /// <summary>
        /// One target: its X on the board, its state, its cut line and its tolerance zone image.
        /// </summary>
        private class Cut
        {
            public float X;
            public CutState State;
            public Image Line;
            public Image Zone;
        }

        private enum CutState { Pending, Hit, Missed }

        private GameObject _root;
        private RectTransform _sprite;
        private Text _counterText;
        private ResultMarks _marks;
        private int _golds;
        private bool _running;
        private bool _finished;
        private float _time;
        private int _hits;
        private float _hitScore;
        /// <summary>
        /// Fraction of the tolerance that counts as a clean cut; EdgeScore is the credit for a cut
        /// outside that core.
        /// </summary>
        internal const float CoreFraction = 0.45f;
        internal const float EdgeScore = 0.6f;   // edge of the cut counts, just less
        private int _strikes;
        private float _punch;
        private float _strikeFlash;
    }
}
