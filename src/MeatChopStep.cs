/*
 * Runs a timed chop on 3D meat in the studio. Setup places the meat on the table, poses and scales
 * a knife, and maps the randomly chosen cut spots onto a sweep value u, where 0 to 1 runs from one
 * margin past the meat to the other. Build frames the camera and draws a zone and a line in the UI
 * over each cut. After Begin, each Tick advances u over PassDuration, turns a click into a hit or
 * a strike, and marks cuts the knife has passed as missed. The ghost demo replays the same sweep
 * only while the round isn't running. Dispose removes the props, the grooves and the UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// The 3D chop on the butcher table or stump: the knife sweeps once along the meat and every
    /// click drops it. A drop inside a cut zone cuts a slice (the inner part of the zone is a clean
    /// cut); a drop outside every zone is a mistake, and MaxStrikes mistakes end the round.
    /// The rules are ChopStep's, measured along the meat instead of a bar.
    /// </summary>
    public class MeatChopStep : IMinigameStep, IGhostDemo
    {
        private const int MaxStrikes = 2;
        private const float ItemScale = 2.5f, MinLengthFraction = 0.45f, MaxLengthFraction = 0.7f, MaxDepthFraction = 0.35f;
        private const float CameraPitch = 55f, CameraPadding = 0.8f, CameraBlend = 0.6f;
        private const float AreaSize = 420f, AreaY = -10f;
        private const float SweepMargin = 0.12f;    // the knife starts and ends this far past the meat (of its length)
        /// <summary>
        /// These bounds are fractions of the meat's length, not of the sweep. With the 0.12 margin
        /// the sweep is 1.24 lengths long, so 0.1 becomes u = 0.22/1.24 ≈ 0.18 and 0.9 becomes
        /// 1.02/1.24 ≈ 0.82.
        /// </summary>
        private const float CutsFrom = 0.1f, CutsTo = 0.9f;
        private const float KnifeLength = 1.7f;     // knife length over the meat's depth
        private const float KnifeHover = 0.6f;      // knife edge above the meat top, of the meat's height
        private const float ChopTime = 0.18f;
        private const float GrooveWidth = 0.012f;   // cut groove width, of the meat's length
        private static readonly Color MarkPending = new Color(0.95f, 0.92f, 0.8f, 1f);
        private static readonly Color MarkHit = new Color(0.4f, 0.95f, 0.4f, 1f);
        private static readonly Color MarkMissed = new Color(0.95f, 0.35f, 0.3f, 1f);
        private static readonly Color Splinter = new Color(0.62f, 0.45f, 0.26f, 1f);
        private static readonly Color GrooveColor = new Color(0.35f, 0.06f, 0.05f, 1f);

        /// <summary>Cuts per round; the 2D ChopStep uses the same count.</summary>
        public static int CutCount => Easy.I(Tier.Count(3, 4, 5), 1);
        /// <summary>
        /// Seconds the knife takes to go from u = 0 to u = 1; cut times and tolerance in seconds
        /// are u values times this.
        /// </summary>
        private static float PassDuration => Easy.F(Tier.Pace(3.5f), 6f);
        /// <summary>Half-width of a cut zone, as a fraction of the knife's sweep.</summary>
        private static float HitTolerance => Easy.F(Tier.Tol(0.035f), 0.2f);
        /// <summary>
        /// Cut count times EdgeScore, rounded up, so any fractional product requires one more hit.
        /// </summary>
        private static int RequiredHits => Mathf.CeilToInt(CutCount * ChopStep.EdgeScore);

        private enum CutState { Pending, Hit, Missed }
        /// <summary>
        /// U is the cut's sweep position in 0..1. Line and Zone stay null until Build runs.
        /// </summary>
        private class Cut { public float U; public CutState State; public Image Line, Zone; }

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly ItemDrop _meatItem;
        private readonly Sprite _icon;
        private readonly List<Cut> _cuts = new List<Cut>();
        private readonly List<StudioProp> _grooves = new List<StudioProp>();
        private StudioProp _meat, _knife;
        /// <summary>
        /// World bounds of the meat, taken once in Setup; every later position is measured from
        /// them.
        /// </summary>
        private Bounds _mb;
        private float _x0, _x1;

        private GameObject _root;
        private HudBar _passBar;
        private ResultMarks _marks;
        private Text _counter;
        private UIParticles _particles;
        private bool _running, _finished;
        /// <summary>
        /// _chopT is -1 when no chop is animating, otherwise the seconds since the last click.
        /// _hitScore adds 1 per clean cut and EdgeScore per edge cut.
        /// </summary>
        private float _time, _u, _chopT = -1f, _hitScore;
        private int _hits, _golds, _strikes;

        private MeatChopStep(Studio studio, SurfaceScene table, ItemDrop meat, Sprite icon)
        {
            _studio = studio;
            _table = table;
            _meatItem = meat;
            _icon = icon != null ? icon : UIFactory.GetItemIcon(meat);
        }

        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop meat, Sprite icon)
        {
            if (studio == null || table == null || meat == null) return null;
            var step = new MeatChopStep(studio, table, meat, icon);
            // A failed or throwing Setup falls through to RemoveProps, so a half-built meat or
            // knife doesn't stay in the studio.
            try { if (step.Setup()) return step; }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D doğrama kurulamadı: " + e); }
            step.RemoveProps();
            return null;
        }

        /// <summary>The best knife the player knows (Kitchen.Knife honours Deneme/Bicak).</summary>
        public static GameObject FindKnifePrefab() => Kitchen.Knife();

        /// <summary>The old fixed knife: the butcher knife, or any knife.</summary>
        public static GameObject FindDefaultKnife() => Studio.FindItemPrefab("KnifeButcher", "knife");

        private bool Setup()
        {
            _meat = _table.PlaceItem(_studio, _meatItem.gameObject, "ChopMeat", ItemScale, MinLengthFraction, MaxLengthFraction, MaxDepthFraction);
            if (_meat == null) return false;
            _mb = _meat.GetBounds();
            // For a meat 1.0 long the sweep runs from 0.12 before its min x to 0.12 past its max
            // x.
            float margin = _mb.size.x * SweepMargin;
            _x0 = _mb.min.x - margin;
            _x1 = _mb.max.x + margin;

            GameObject prefab = FindKnifePrefab();
            if (prefab == null) return false;
            // The spawn height is only temporary; PlaceKnife at the end of Setup moves the knife
            // to its hover spot.
            _knife = _studio.AddPrefab(prefab, _studio.ToLocal(_mb.center + Vector3.up * 2f), Quaternion.identity, "ChopKnife");
            if (_knife == null || !Studio.GetMainAxes(_knife, out Vector3[] axes, out float[] len)) return false;
            // The blade's length runs across the meat (z), its height stands up, then the per-knife
            // turn and edge flip from Kitchen are applied.
            Kitchen.GetKnifePose(Studio.PrefabName(prefab), out int turn, out bool edgeFlip);
            Transform t = _knife.Root.transform;
            // Applied right to left: the blade is aligned first, then optionally flipped about z,
            // then turned about y.
            t.rotation = Quaternion.Euler(0f, turn, 0f) * (edgeFlip ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity)
                * Studio.AlignLongestAndMiddle(axes, len, Vector3.forward, Vector3.up);
            Bounds kb = _knife.GetBounds();
            // A zero size would mean dividing by zero when the knife is scaled below.
            if (kb.size == Vector3.zero) return false;
            float longest = Mathf.Max(kb.size.x, Mathf.Max(kb.size.y, kb.size.z));
            // Scales the knife so its longest side is 1.7 times the meat's depth. For a depth of
            // 0.4 and a longest side of 2, the factor is 0.34. The clamp keeps the factor between
            // 0.05 and 8.
            t.localScale *= Mathf.Clamp(_mb.size.z * KnifeLength / longest, 0.05f, 8f);

            // Cuts are chosen as fractions of the meat. The spacing argument is in sweep units, so
            // it is multiplied by the sweep length over the meat length to put it in meat units.
            List<float> at = ChopStep.RandomCuts(CutsFrom, CutsTo, CutCount, HitTolerance * 2.6f * (_x1 - _x0) / _mb.size.x);
            // Turns a meat fraction into a world x, then into a sweep u.
            foreach (float f in at) _cuts.Add(new Cut { U = Mathf.InverseLerp(_x0, _x1, Mathf.Lerp(_mb.min.x, _mb.max.x, f)) });
            PlaceKnife(0f, 0f);
            return true;
        }

        private void RemoveProps()
        {
            if (_studio == null) return;
            _studio.RemoveProp(_meat);
            _studio.RemoveProp(_knife);
            foreach (StudioProp g in _grooves) _studio.RemoveProp(g);
            _grooves.Clear();
            _meat = _knife = null;
        }

        private float WorldX(float u) => Mathf.Lerp(_x0, _x1, u);
        /// <summary>
        /// UI position of the meat's top face at sweep u and depth z.
        /// </summary>
        private Vector2 TopUI(float u, float z) => _studio.WorldToUI(new Vector3(WorldX(u), _mb.max.y, z));

        /// <summary>Knife edge over the sweep point u; drop 0 hovers, 1 rests on the board.</summary>
        private void PlaceKnife(float u, float drop)
        {
            if (_knife == null || _knife.Root == null) return;
            Bounds kb = _knife.GetBounds();
            // Drop 0 puts the edge 0.6 of the meat's height above its top; drop 1 puts it just
            // above the table surface.
            float bottom = Mathf.Lerp(_mb.max.y + _mb.size.y * KnifeHover, _table.SurfaceCenter.y + 0.005f, drop);
            // Moves the knife by an offset from its current bounds, so the bottom, x centre and z
            // centre land on target whatever its pose.
            _knife.Root.transform.position += new Vector3(WorldX(u) - kb.center.x, bottom - kb.min.y, _mb.center.z - kb.center.z);
        }

        public void Build(Transform parent)
        {
            _root = new GameObject("MeatChopStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            Bounds frame = _mb;
            // Widening the frame to the sweep ends keeps the knife in view at both ends of the
            // pass.
            frame.Encapsulate(new Vector3(_x0, _mb.center.y, _mb.center.z));
            frame.Encapsulate(new Vector3(_x1, _mb.center.y, _mb.center.z));
            _studio.SetShot(Studio.ShotSide(frame, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();

            // Zone width is projected once at the meat's centre depth and used for every zone.
            float zoneW = Mathf.Abs(TopUI(HitTolerance, _mb.center.z).x - TopUI(0f, _mb.center.z).x) * 2f;
            foreach (Cut c in _cuts)
            {
                Vector2 near = TopUI(c.U, _mb.min.z), far = TopUI(c.U, _mb.max.z);
                c.Zone = PixelArt.Line(_root.transform, near, far, zoneW, new Color(1f, 1f, 1f, 0.12f));
                c.Line = PixelArt.Line(_root.transform, near, far, 4f, MarkPending);
            }
            var times = new List<string>();
            foreach (Cut c in _cuts) times.Add((c.U * PassDuration).ToString("0.00"));
            Log.Info("[ChefsKiss] Doğrama: kesikler başlangıçtan " + string.Join(" ", times) + " sn sonra, pay " + (HitTolerance * PassDuration).ToString("0.00") + " sn");
            _particles = new UIParticles(_root.transform);
            _passBar = new HudBar(_root.transform, new Vector2(0f, 218f), 300f, 12f, HudBar.GoodFill).AddClock();
            _counter = UIFactory.CreateText(_root.transform, "", 22, TextAnchor.MiddleCenter, Color.white, new Vector2(0f, -242f), new Vector2(420f, 36f));
            // With marks enabled, UpdateCounter blanks the text and shows the marks instead.
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, -242f), CutCount, MaxStrikes);
            UpdateCounter();
        }

        public void Begin() { _running = true; _time = 0f; }

        public void Tick(float dt)
        {
            // Does nothing before Build.
            if (_root == null) return;
            _particles.Tick(dt);
            if (_marks != null) _marks.Tick(dt);
            if (_chopT >= 0f) { _chopT += dt; if (_chopT >= ChopTime) _chopT = -1f; }
            if (_running && !_finished) Play(dt);
            // Also runs after Finish, so a chop that is already under way completes. The drop
            // follows a sine curve, 0 to 1 and back, over ChopTime.
            if (_running || _finished) PlaceKnife(_u, _chopT >= 0f ? Mathf.Sin(_chopT / ChopTime * Mathf.PI) : 0f);
        }

        private void Play(float dt)
        {
            _time += dt;
            _u = Mathf.Clamp01(_time / PassDuration);
            _passBar.Set(1f - _u);
            if (Input.GetMouseButtonDown(0))
            {
                // Every click restarts the chop animation, whether it hits or misses.
                _chopT = 0f;
                Cut target = NearestPending(_u);
                Vector2 at = TopUI(_u, _mb.center.z);
                // A hit is clean only within CoreFraction of the tolerance around the cut.
                if (target != null) Hit(target, Mathf.Abs(target.U - _u) <= HitTolerance * ChopStep.CoreFraction, at);
                else
                {
                    _strikes++;
                    Sfx.Play(SfxKind.Miss, 1f, 0.08f);
                    _particles.Burst(at, 8, Splinter, 80f, 60f, 0.45f, 200f, 4f);
                    // Returning here skips the missed-cut check and the timer for this frame.
                    if (_strikes >= MaxStrikes) { Finish(); return; }
                }
                UpdateCounter();
            }
            foreach (Cut c in _cuts)
            {
                // A pending cut becomes missed once u is past its whole zone, beyond U plus the
                // tolerance.
                if (c.State != CutState.Pending || _u <= c.U + HitTolerance) continue;
                c.State = CutState.Missed;
                c.Line.color = MarkMissed;
                c.Zone.color = new Color(0.95f, 0.35f, 0.3f, 0.15f);
                UpdateCounter();
            }
            if (_time >= PassDuration) Finish();
        }

        private Cut NearestPending(float u)
        {
            Cut best = null;
            // Starting at the tolerance limits the search to cuts whose zone holds u. On equal
            // distance, the later cut in the list wins.
            float bestDist = HitTolerance;
            foreach (Cut c in _cuts)
                if (c.State == CutState.Pending && Mathf.Abs(c.U - u) <= bestDist) { best = c; bestDist = Mathf.Abs(c.U - u); }
            return best;
        }

        private void Hit(Cut c, bool clean, Vector2 at)
        {
            c.State = CutState.Hit;
            _hits++;
            _hitScore += clean ? 1f : ChopStep.EdgeScore;
            if (clean) _golds++;
            c.Line.color = clean ? ChopStep.MarkPerfect : MarkHit;
            c.Zone.color = clean ? new Color(1f, 0.84f, 0.3f, 0.3f) : new Color(0.4f, 0.95f, 0.4f, 0.25f);
            ChopStep.ChopFeedback(_root.transform, at, _icon, clean);
            // The groove goes at the knife's current x, not at the cut's exact spot.
            AddGroove(WorldX(_u));
        }

        /// <summary>A dark groove across the meat's top where the knife went in.</summary>
        private void AddGroove(float x)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.transform.position = new Vector3(x, _mb.max.y - _mb.size.y * 0.05f, _mb.center.z);
            g.transform.localScale = new Vector3(_mb.size.x * GrooveWidth, _mb.size.y * 0.12f, _mb.size.z * 0.92f);
            Renderer r = g.GetComponent<Renderer>();
            if (r != null) r.material.color = GrooveColor;
            // Tracked so that RemoveProps deletes the grooves with the meat.
            StudioProp p = _studio.AddObject(g, "ChopGroove");
            if (p != null) _grooves.Add(p);
        }

        private void Finish()
        {
            _finished = true;
            _running = false;
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            if (_counter == null) return;
            if (_marks != null)
            {
                int missed = 0;
                foreach (Cut c in _cuts) if (c.State == CutState.Missed) missed++;
                _counter.text = "";
                _marks.Sync(_hits, _golds, missed, _strikes);
            }
            else _counter.text = L.T("hud.cuts", _hits + "/" + CutCount) + "    " + L.T("hud.chop_mistakes", _strikes + "/" + MaxStrikes);
        }

        public bool IsFinished => _finished;
        /// <summary>
        /// Reaching MaxStrikes fails the round, however many hits there are.
        /// </summary>
        public bool Succeeded => _finished && _hits >= RequiredHits && _strikes < MaxStrikes;
        public float Points => _hitScore;
        /// <summary>
        /// A round of only clean cuts scores exactly CutCount.
        /// </summary>
        public float MaxPoints => CutCount;

        // The demo sweeps the knife and clicks as it reaches each cut; cut states stay untouched.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Runs whenever the round isn't running, before Begin or after Finish.
            if (_root == null || _running) return;
            // The loop is one second longer than the pass, so the knife rests at the end before
            // starting over.
            float local = GhostHand.Loop(t, PassDuration + 1f);
            float u = Mathf.Clamp01(local / PassDuration);
            bool click = false;
            foreach (Cut c in _cuts)
            {
                // Only colours change; cut states and scores stay untouched.
                c.Line.color = u >= c.U ? MarkHit : MarkPending;
                if (GhostHand.Click(local, c.U * PassDuration)) click = true;
            }
            float drop = 0f;
            foreach (Cut c in _cuts)
            {
                float since = local - c.U * PassDuration;
                // The drop comes from a cut whose click was less than ChopTime ago.
                if (since >= 0f && since < ChopTime) drop = Mathf.Sin(since / ChopTime * Mathf.PI);
            }
            PlaceKnife(u, drop);
            hand.Set((RectTransform)_root.transform, TopUI(u, _mb.min.z) + new Vector2(30f, -40f), click);
        }

        public void GhostEnd()
        {
            PlaceKnife(0f, 0f);
            // Restores the colour of the lines the demo recoloured.
            foreach (Cut c in _cuts) if (c.State == CutState.Pending && c.Line != null) c.Line.color = MarkPending;
        }

        public void Dispose()
        {
            RemoveProps();
            if (_particles != null) _particles.Clear();
            // Destroying the root removes every UI element built under it.
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
