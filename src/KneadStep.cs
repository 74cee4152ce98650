//
// KneadStep.cs — the 3D item-in-hand-and-squash station (drag the mouse to knead).
//
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Kneading in 3D: the dough is placed in the studio on a pivot whose
    /// base stays planted while the scale squashes it flat. Holding the mouse
    /// on the dough and dragging down and back up is a stroke. At scheduled
    /// stroke counts an arrow prompt appears; pressing the matching WASD or
    /// arrow key in time turns the dough. Drifting past the lane rails marks
    /// the current segment bad and tears the dough. Score = clean segments
    /// plus arrows answered correctly.
    /// </summary>
    public class KneadStep : IMinigameStep, IGhostDemo
    {
        // One full stroke = up-and-back-down across the lane.
        // At least 40px per direction leg.
        private const float StrokeMin = 40f;

        // Up/down arrows (W/S) are used alongside left/right (A/D).
        private const bool UpDownArrows = true;

        // Minimum time between two slips.
        private const float SlipCooldown = 0.5f;
        private const float ItemScale = 2.5f;

        // Placement fractions for the dough in the studio and the camera framing.
        private const float MinLengthFraction = 0.28f, MaxLengthFraction = 0.40f;
        private const float MaxDepthFraction  = 0.40f;
        private const float CameraPitch = 64f, CameraYaw = 0f, ViewFill = 0.39f, CameraBlend = 0.6f;
        private const float SquashMax = 0.35f;     // how much the dough flattens at full press
        private const float SpreadMax = 0.22f;     // how much it widens at full press
        private const float PulseAmount = 0.06f;      // the stretch-back recoil after a stroke
        private const float SquashSpeed = 14f;     // lerp rate of the `t` squash onto the shape
        private const float TurnTime = 0.45f;      // seconds per dough turn
        private const float TurnSideDegrees = 90f, TurnOverDegrees = 180f;
        private const float TurnShift = 0.12f;     // hop at the turn's apex, as a fraction of the dough's width
        private const float SlipShift = 0.12f;     // sideways kick on a tear
        private const float AreaSize = 420f;       // root anchored below the title, above the bars
        private const float AreaY = -10f;

        // Hand cursor, arrow prompt and lane rails.
        private const float HandSize = 44f;
        private const float ArrowSize = 64f, ArrowAbove = 120f;
        private const int RailDashes = 12;
        private const float RailWidth = 2f, LaneSwing = 22f;   // the lane breathing sideways
        private static readonly Color RailShadow = new Color(0f, 0f, 0f, .55f),
                                       RailIdle = new Color(1.0f, .95f, .84f, 1f), RailBad = new Color(1.0f, .35f, .27f, 1f),
                                       ArrowColor = new Color(.56f, .82f, 1f, 1f), FlourColor = new Color(.97f, .95f, .89f, 1f);
        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private StudioProp _item;
        private readonly List<Image> _railL = new List<Image>(), _railR = new List<Image>();

        public static KneadStep TryCreate(Studio studio, SurfaceScene table, ItemDrop flour)
        {
            if (studio == null || table == null) return null;
            var step = new KneadStep(studio, table);
            try { if (step.Setup(flour)) return step; }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D hamur yoğurma kurulamadı: " + ex); }
            // Setup may have placed the dough or built the pivot before failing or throwing, so
            // both are cleared before returning null.
            step.RemoveProps();
            return null;
        }
        private KneadStep(Studio studio, SurfaceScene table) { _studio = studio; _table = table; }
        private bool Setup(ItemDrop flour)
        {
            // Use the dough made at the previous station.
            var prefab = Studio.FindItemPrefab("BreadDough", "dough");
            // The dough prefab is tried first; the flour item is used only when no dough prefab is
            // found.
            if (prefab == null && flour != null) prefab = flour.gameObject;   // flour itself as the last resort
            if (prefab == null) return false;
            _item = _table.PlaceItem(_studio, prefab, "KneadDough", ItemScale, MinLengthFraction, MaxLengthFraction, MaxDepthFraction);
            if (_item == null) return false;
            _b = _item.GetBounds();
            // The squash sits on a pivot whose base stays planted while the shape squashes toward the knuckles
            _pivot = new GameObject("KneadPivot") { layer = Studio.Layer };
            _pivot.transform.SetParent(_studio.Root, false);
            _pivotBase = new Vector3(_b.center.x, _b.min.y, _b.center.z);
            _pivot.transform.position = _pivotBase;
            _spin = new GameObject("KneadSpin") { layer = Studio.Layer };
            _spin.transform.SetParent(_pivot.transform, false);
            _spin.transform.position = _b.center;   // turns happen at the dough's own center
            // With worldPositionStays true, the dough keeps the placement PlaceItem gave it under
            // the new parents.
            _item.Root.transform.SetParent(_spin.transform, true);
            return true;
        }
        private void RemoveProps()
        {
            if (_studio != null) _studio.RemoveProp(_item);
            if (_pivot != null) Object.Destroy(_pivot);
            _item = null; _pivot = null; _spin = null;
        }
        private GameObject _pivot, _spin;   // squash pivot + permanent-turn node
        private Vector3 _pivotBase;
        private Bounds _b;
        private Vector2 _topUI, _bottomUI;   // the dough's top/bottom edges in root-UI space
        GameObject _root;
        CursorHider _cursor;   // OS cursor hidden while the hand stands in
        Text _info; HudBar _progBar, _timeBar; ResultMarks _marks; Image _hand, _arrow;
        Text _keyText;                   // the letter of the armed arrow (A D W S)
        Image _arrowTimer;               // the remaining-time bar under the armed arrow
        UIParticles _particles;
        bool _running, _finished, _held;
        float _time;
        Vector2 _mouse;                 // latest mouse, root-UI space (continuous, every frame)
        float _anchor;                  // the lane's centre x (root-UI)
        int _strokeDir;                 // 0 unknown, -1 after an upward leg, 1 after a downward leg
        float _ext;                     // last up position or last down position
        int _strokes;                   // full strokes
        int _slips;                     // drifts past the lane this run
        readonly bool[] _bad = new bool[StableQuestions];   // per-question: a drift during this segment dirties it
        int _arrowIndex;                // next arrow to fire
        bool _arrowOn;                  // an arrow currently asks
        Vector2 _arrowDir;              // the armed arrow's direction
        float _arrowT;                  // when the armed arrow appeared
        readonly List<int> _sched = new List<int>();    // full-stroke counts at which arrows fire
        readonly List<bool> _arrows = new List<bool>(); // resolution of each arrow (press correct | wrong/missed)
        float _slipT = -1f, _slipSide;  // the tear's shake
        float _slipCool;
        float _sq, _pulse;                         // the current squash; stretch-back after a stroke
        float _turnT = -1f;                        // time into the dough's turn; -1 when idle
        Quaternion _spinFrom = Quaternion.identity, _spinTo = Quaternion.identity;
        Vector2 _turnDir;                          // the turn's direction, for the hop
        float _laneT;                              // the lane's drift (visual only)
        public static int KneadStrokes => Easy.I(StableQuestions * 4, 4);
        public static int StableQuestions => Easy.I(Tier.Count(2, 3, 4), 1);
        public static int FlickCount => Easy.I(Tier.Count(1, 2, 3), 1);
        static float DriftLimit => Easy.F(Tier.Tol(28f), 200f);
        static float ArrowWindow => Easy.F(Tier.Time(1.5f), 5f);
        static float TimeLimit => Easy.F(15f, 120f);
        static float LaneFreq => Tier.Speed(1.2f);

        public void Build(Transform parent)
        {
            _root = new GameObject("KneadStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _cursor = _root.AddComponent<CursorHider>();   // real pointer — the hand cursor stands in during play
            float halfFov = Studio.DefaultFov * 0.5f * Mathf.Deg2Rad;
            // The camera is pulled back far enough that the wider horizontal half-extent fills
            // about ViewFill of a 30° field of view, plus the half-height so the top face is not
            // clipped.
            float distance = Mathf.Max(_b.extents.x, _b.extents.z) / ViewFill / Mathf.Tan(halfFov) + _b.extents.y;
            Quaternion rot = Quaternion.Euler(CameraPitch, CameraYaw, 0f);
            Vector3 center = _b.center + Vector3.forward * _b.size.z * 0.5f;
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(new StudioShot { Position = center - rot * Vector3.forward * distance,
                Rotation = rot, Fov = Studio.DefaultFov, BackdropDistance = distance + 6f }, CameraBlend);
            _studio.Show();
            // The UI anchors come from the dough's projected top-near and bottom-far edges. The
            // hand, the rails, the arrow and the particles are all placed relative to them.
            _topUI = _studio.WorldToUI(new Vector3(_b.center.x, _b.max.y, _b.max.z));   // the dough's top-near corner
            _bottomUI = _studio.WorldToUI(new Vector3(_b.center.x, _b.min.y, _b.min.z));
            // Each rail is two images: index 0 is a wider dark shadow and index 1 is the coloured
            // line. UpdateVisuals relies on this order.
            _railL.Add(PixelArt.Img(_root.transform, PixelArt.Square, RailShadow, new Vector2(RailWidth + 3f, 10f), Vector2.zero));
            _railR.Add(PixelArt.Img(_root.transform, PixelArt.Square, RailShadow, new Vector2(RailWidth + 3f, 10f), Vector2.zero));
            _railL.Add(PixelArt.Img(_root.transform, PixelArt.Square, RailIdle, new Vector2(RailWidth, 10f), Vector2.zero));
            _railR.Add(PixelArt.Img(_root.transform, PixelArt.Square, RailIdle, new Vector2(RailWidth, 10f), Vector2.zero));
            _anchor = _topUI.x;
            _particles = new UIParticles(_root.transform);
            _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white, new Vector2(HandSize, HandSize * 16f / 15f), _topUI);
            var arrowPos = _topUI + new Vector2(0f, ArrowAbove);
            _arrow = PixelArt.Img(_root.transform, PixelArt.Square, new Color(.10f, .08f, .06f, .92f), new Vector2(ArrowSize, ArrowSize), arrowPos);
            var ghostArrow = UIFactory.CreateImage(_arrow.transform, ArrowColor, new Vector2(ArrowSize, ArrowSize), Vector2.zero);
            ghostArrow.GetComponent<Image>().raycastTarget = false;
            var ghostShadow = UIFactory.CreateImage(ghostArrow.transform, new Color(.10f, .08f, .06f, 1f), new Vector2(ArrowSize - 8f, ArrowSize - 8f), Vector2.zero);
            ghostShadow.GetComponent<Image>().raycastTarget = false;
            _keyText = UIFactory.CreateText(_arrow.transform, Pad.Cap("W"), 38, TextAnchor.MiddleCenter, ArrowColor, Vector2.zero, new Vector2(ArrowSize, ArrowSize));
            _keyText.fontStyle = FontStyle.Bold;
            _arrowTimer = PixelArt.Img(_root.transform, PixelArt.Square, ArrowColor, new Vector2(80f, 5f), arrowPos + new Vector2(0f, -ArrowSize * .5f - 12f));
            _arrow.gameObject.SetActive(false);
            _arrowTimer.gameObject.SetActive(false);
            float barYProgress = -240f;
            float barYStructure = barYProgress - 48f;
            _timeBar = new HudBar(_root.transform, new Vector2(0, 218f),
                300f, 12f, HudBar.GoodFill).AddClock();
            _progBar = new HudBar(_root.transform, new Vector2(0f, barYProgress), 300f, 14f, HudBar.GoodFill);
            if (ResultMarks.Enabled)
                _marks = new ResultMarks(_root.transform, new Vector2(0f, barYStructure), FlickCount);
            else
                _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(0f, barYStructure), new Vector2(520f, 30f));
            // Arrows are spread evenly across the stroke goal and never fire before stroke 1. For
            // example, 12 strokes with 2 flicks give (1*12/3)=4 and (2*12/3)=8.
            for (int i = 0; i < FlickCount; i++) _sched.Add(Mathf.Max(1, Mathf.RoundToInt((i + 1) * KneadStrokes / (float)(FlickCount + 1))));
            UpdateVisuals(0f);
            UpdateInfo();
        }

        public void Begin() { _running = true; }

        public void Tick(float deltaTime)
        {
            if (_root == null) return;
            _particles.Tick(deltaTime);
            // The mouse is read every frame, during and after play.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out Vector2 m);
            _mouse = m;
            UpdateLane(deltaTime);
            if (_running && !_finished) {
                _time += deltaTime; _slipCool -= deltaTime;
                HandleMouse(deltaTime);
                HandleArrowKeys();
                // An arrow left unanswered past its window counts as a wrong answer, so _arrows
                // ends up with one entry per fired arrow.
                if (_arrowOn && _time - _arrowT > ArrowWindow) { _arrows.Add(false); _arrowOn = false; }   // missed: consumed wrong
                // The step ends early only once the stroke goal is met, no arrow is pending and
                // every scheduled arrow has fired. Otherwise it runs until the time limit.
                if ((_strokes >= KneadStrokes && !_arrowOn && _arrowIndex >= _sched.Count) || _time >= TimeLimit) Finish();
            }
            UpdateVisuals(deltaTime);
            UpdateInfo();
        }

        // ── simulated player (the ghost instrument) ──────────────────────
        // IGhostDemo: the demo hand presses down on the dough and lifts again
        // in a loop, and the pivot squashes to match.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null || _pivot == null) return;
            const float period = 4.3f;
            // Each loop idles for 0.4s at the start and 0.7s at the end, so the demo hand is
            // visibly lifted between cycles.
            float lt = GhostHand.Loop(t, period); bool active = lt >= 0.4f && lt < period - 0.7f;
            float press = active ? 0.5f - 0.5f * Mathf.Cos((lt - 0.4f) * Mathf.PI * 2 * 1.3f) : 0f;
            Vector2 pos = new Vector2(_anchor, Mathf.Lerp(_topUI.y + 24, _topUI.y - HandSize, press));
            // This uses the same 12px/52px press mapping as UpdateVisuals, so the demo squash
            // matches what a player would see.
            float e = active ? Mathf.Clamp01((_topUI.y + 12 - pos.y) / 52) : 0f;
            _sq = Mathf.Lerp(_sq, e, Mathf.Clamp01(dt * SquashSpeed));
            _pivot.transform.localScale = new Vector3(1 + SpreadMax * _sq, 1 - SquashMax * _sq, 1 + SpreadMax * _sq);
            hand.Set((RectTransform)_root.transform, pos, active);
        }
        /// <summary>
        /// This resets the squash so the real run starts from the dough's unscaled shape.
        /// </summary>
        public void GhostEnd() { _sq = 0; if (_pivot != null) _pivot.transform.localScale = Vector3.one; }

        // The lane drifts sideways (and nothing else) — the player chases it
        void UpdateLane(float dt)
        {
            float sw = Easy.F(LaneSwing, 0f);
            // The lane's centre swings as a sine around the dough's top x. Only _anchor moves; the
            // dough itself stays put.
            _laneT += dt; _anchor = _topUI.x + Mathf.Sin(_laneT * LaneFreq) * sw;
        }

        bool OnDough(Vector2 p)
        {
            // The hit box scales with the dough's on-screen height, with a 50px floor so a small
            // or flat projection can still be grabbed.
            Vector2 c = (_topUI + _bottomUI) * .5f; float h = Mathf.Max(50f, Mathf.Abs(_topUI.y - _bottomUI.y));
            return Mathf.Abs(p.x - c.x) <= h * 1.3f && Mathf.Abs(p.y - c.y) <= h * 1.2f;
        }

        // Left button held after grabbing the dough: a downward leg followed by
        // an upward leg is one full stroke. Drifting past the lane marks the
        // current segment bad.
        void HandleMouse(float dt)
        {
            // A stroke only starts from a press on the dough. Each new grab resets the leg
            // tracking, so earlier motion never carries over.
            if (Input.GetMouseButtonDown(0) && OnDough(_mouse)) { _held = true; _strokeDir = 0; _ext = _mouse.y; }   // a grab of the dough engages
            if (!Input.GetMouseButton(0)) { _held = false; return; }
            // The button is held but the press began off the dough, so the motion is ignored.
            if (!_held) return;   // grabbed elsewhere — no strokes here
            float y = _mouse.y;
            // UI y grows upward. While _strokeDir >= 0, _ext tracks the lowest point reached, and
            // a rise of StrokeMin from it ends an up leg. Otherwise _ext tracks the highest point,
            // and a drop of StrokeMin ends a down leg.
            if (_strokeDir >= 0) {
                if (y < _ext) _ext = y;
                else if (y - _ext >= StrokeMin) {
                    // Only an up leg that directly follows a completed down leg scores. The first
                    // up leg after a grab (_strokeDir 0) never counts.
                    if (_strokeDir == 1) Stroke();   // one-way motion counts once; reversal alone never farms progress
                    _strokeDir = -1; _ext = y;
                }
            } else if (y > _ext) _ext = y;
            else if (_ext - y >= StrokeMin) { _strokeDir = 1; _ext = y; }
            // The drift check runs while held, whatever the stroke state. The cooldown stops a
            // single excursion from dirtying a segment on every frame.
            if (Mathf.Abs(_mouse.x - _anchor) > DriftLimit && _slipCool <= 0) {
                // SlipKnead: the dough drifted off the lane
                _bad[Mathf.Min(StableQuestions-1,_strokes/Mathf.Max(1,KneadStrokes/StableQuestions))] = true; _slips++;
                Sfx.Play(SfxKind.Miss, 1f, .08f);
                _slipSide = Mathf.Sign(_mouse.x - _anchor);
                _slipT = 0f;        // the tear's shake
                _slipCool = SlipCooldown;
                _particles.Burst(_bottomUI + new Vector2(0, 10), 8, FlourColor, 90, 30f, 0.5f, 120f, 4f);   // flour puff at the dough's base
            }
        }

        // WASD or the arrow keys: A=left, D=right, W=up, S=down.
        // The armed arrow is consumed on any such press.
        void HandleArrowKeys()
        {
            Vector2 key = Vector2.zero;
            if (Pad.KeyDown(KeyCode.LeftArrow) || Pad.KeyDown(KeyCode.A)) key = new Vector2(-1f, 0f);
            else if (Pad.KeyDown(KeyCode.RightArrow) || Pad.KeyDown(KeyCode.D)) key = new Vector2(1f, 0f);
            else if (Pad.KeyDown(KeyCode.UpArrow) || Pad.KeyDown(KeyCode.W)) key = new Vector2(0f, 1f);
            else if (Pad.KeyDown(KeyCode.DownArrow) || Pad.KeyDown(KeyCode.S)) key = new Vector2(0f, -1f);
            // Key presses with no armed arrow are ignored and do not cost anything.
            if (key == Vector2.zero || !_arrowOn) return;
            // Any direction key resolves the arrow, so a wrong key uses up the prompt instead of
            // allowing retries.
            bool ok = key == _arrowDir;   // exact WASD direction: A=left, D=right, W=up, S=down
            _arrows.Add(ok); _arrowOn = false;
            if (ok) StartTurn(key);      // the 90°/180° rotation already is the response; no flourish
            else {
                _particles.Burst(_topUI, 5, new Color(1f, .45f, .35f, 1f), 60f, 40f, 0.4f, 150f, 4f);
                Sfx.Play(SfxKind.Miss, 1f, .08f);
            }
        }

        void Stroke()
        {
            _strokes++; _pulse = 1f;
            Sfx.Play(SfxKind.Knead, .8f, .12f);
            _particles.Burst(_bottomUI + new Vector2(UnityEngine.Random.Range(-30f, 30f), 6f), 3, FlourColor, 70f, 30f, 0.4f, 150f, 4f);   // the plate's flour dust on the stroke
            // At most one arrow is armed at a time. If a scheduled count passes while an arrow is
            // pending, the next arrow waits for a later stroke.
            if (_arrowIndex < _sched.Count && _strokes >= _sched[_arrowIndex] && !_arrowOn)
            {   // fire the next arrow in a random direction
                _arrowIndex++; _arrowOn = true;
                switch (UnityEngine.Random.Range(0, 4)) {
                    case 0: _arrowDir = new Vector2(-1, 0); break;
                    case 1: _arrowDir = new Vector2(1, 0); break;
                    case 2: _arrowDir = new Vector2(0, 1); break;
                    default: _arrowDir = new Vector2(0, -1); break;
                }
                _arrowT = _time;
            }
        }

        void StartTurn(Vector2 dir)
        {
            Sfx.Play(SfxKind.Flap, 1f, .08f);
            // Left and right yaw the dough 90° about y. Up and down flip it 180° about x.
            Quaternion q = dir.x != 0 ? Quaternion.Euler(0, dir.x * TurnSideDegrees, 0) : Quaternion.Euler(dir.y * TurnOverDegrees, 0, 0);
            // The turn starts from the current rotation, so a new turn begun mid-animation
            // continues from the partly turned pose.
            _spinFrom = _spin != null ? _spin.transform.rotation : Quaternion.identity;
            // Multiplying on the left applies the turn in world axes, not the dough's own turned
            // axes.
            _spinTo = q * _spinFrom; _turnT = 0f; _turnDir = dir;
            _particles.Burst(_topUI, 12, FlourColor, 120f, 90f, 0.5f, 200f, 4f);
        }

        // One pass per frame: the pivot (squash, turn, slip), the hand,
        // the lane rails and the armed arrow.
        void UpdateVisuals(float dt)
        {
            // The stroke recoil decays to zero in 0.25s.
            _pulse = Mathf.Max(0f, _pulse - dt * 4f);
            float target = 0f;
            // The squash starts 12px above the dough's top edge and reaches full squash 52px
            // lower. For example, a mouse at top − 14 gives (12+14)/52 = 0.5.
            if (_held && _running) target = Mathf.Clamp01((_topUI.y + 12f - _mouse.y) / 52f);
            _sq = Mathf.Lerp(_sq, target, Mathf.Clamp01(dt * SquashSpeed));
            float sy = 1f - SquashMax * _sq - PulseAmount * _pulse;
            float sxz = 1f + SpreadMax * _sq + PulseAmount * _pulse;
            Vector3 off = Vector3.zero;
            if (_turnT >= 0f && _spin != null) {
                // p*p*(3−2p) is a smoothstep ease. The hop peaks at mid-turn, p = 0.5.
                _turnT += dt; float p = Mathf.Clamp01(_turnT / TurnTime); float e = p * p * (3f - 2f * p);
                _spin.transform.rotation = Quaternion.Slerp(_spinFrom, _spinTo, e);
                float hop = Mathf.Sin(p * Mathf.PI); off += new Vector3(_turnDir.x, 0, _turnDir.y) * (hop * TurnShift * _b.size.x);
                sy += hop * 0.12f;
                if (p >= 1f) _turnT = -1f;
            }
            if (_slipT >= 0f) {
                // The shake amplitude fades linearly from full to zero over 0.35s, while the
                // cosine at 40 rad/s makes it wobble side to side.
                _slipT += dt; float p = 1f - Mathf.Clamp01(_slipT / 0.35f);   // out and back over the 0.35s window
                off += Vector3.right * (_slipSide * p * SlipShift * _b.size.x * Mathf.Cos(_slipT * 40f));
                if (_slipT >= 0.35f) _slipT = -1f;
            }
            if (_pivot != null) {
                _pivot.transform.localScale = new Vector3(sxz, sy, sxz);
                // Offsets move the pivot from its planted base, so the squash anchor travels with
                // the hop and the shake.
                _pivot.transform.position = _pivotBase + off;
            }
            // hand + cursor
            bool show = _running && !_finished;
            _hand.gameObject.SetActive(show);
            if (_cursor != null) _cursor.Hide = show;
            if (show) {
                _hand.rectTransform.anchoredPosition = _mouse;
                _hand.color = new Color(1, 1, 1, _held ? 1f : OnDough(_mouse) ? 0.85f : 0.5f);
            }
            // the lane: a pair of rails either side, reddening as the hand drifts
            bool railsOn = !_finished;
            // The rails stay at the idle colour until drift passes half of DriftLimit, then redden
            // fully at the limit.
            float drift = _held ? Mathf.Clamp01(Mathf.Abs(_mouse.x - _anchor) / DriftLimit) : 0f;
            Color c = Color.Lerp(RailIdle, RailBad, Mathf.Clamp01((drift - 0.5f) * 2f)); c.a = 0.85f;
            float hi = _topUI.y + ArrowAbove / 2f; float lo = _bottomUI.y - 40f;
            for (int i = 0; i < _railL.Count; i++) {
                _railL[i].gameObject.SetActive(railsOn); _railR[i].gameObject.SetActive(railsOn);
                if (!railsOn) continue;
                float w = i == 0 ? RailWidth + 3f : RailWidth;
                // Both rails stretch from ArrowAbove/2 above the dough's top to 40px below its
                // bottom.
                foreach (Image r in new[] { _railL[i], _railR[i] }) r.rectTransform.sizeDelta = new Vector2(w, hi - lo);
                _railL[i].rectTransform.anchoredPosition = new Vector2(_anchor - DriftLimit, (hi + lo) / 2f);
                _railR[i].rectTransform.anchoredPosition = new Vector2(_anchor + DriftLimit, (hi + lo) / 2f);
                // Only the coloured line (index 1) changes colour; the shadow keeps its dark tint.
                if (i == 1) { _railL[i].color = c; _railR[i].color = c; }
            }
            _arrow.gameObject.SetActive(_arrowOn); _arrowTimer.gameObject.SetActive(_arrowOn);
            if (_arrowOn) {
                float elapsed = Mathf.Clamp01((_time - _arrowT) / ArrowWindow);
                float pulseT = .5f + .5f * Mathf.Sin(_time * SquashSpeed);
                _keyText.color = Color.Lerp(ArrowColor, Color.white, pulseT * .5f);
                _keyText.text = Pad.Cap(_arrowDir.x < 0 ? "A" : _arrowDir.x > 0 ? "D" : _arrowDir.y > 0 ? "W" : "S");
                _arrow.rectTransform.localScale = Vector3.one * (1f + PulseAmount * pulseT);
                // The timer bar shrinks from 80px to 0 as the arrow's window runs out.
                _arrowTimer.rectTransform.sizeDelta = new Vector2(80f * (1f - elapsed), 5f);
            }
        }

        void Finish()
        {
            if (_finished) return;
            _finished = true; _running = false; _held = false;
            // A pending arrow at the end counts as wrong, and any arrows never fired are padded as
            // wrong, so the marks always show FlickCount entries.
            if (_arrowOn) { _arrows.Add(false); _arrowOn = false; }
            while (_arrows.Count < FlickCount) _arrows.Add(false);
            if (_cursor != null) _cursor.Hide = false;
            if (_root != null && StableScore == StableQuestions && ArrowScore == FlickCount) Juice.Golden(_root.transform, _bottomUI);
        }

        /// <summary>
        /// A segment scores only if it was fully kneaded, meaning strokes reached its end, and it
        /// stayed free of drift.
        /// </summary>
        int StableScore { get { int seg=Mathf.Max(1,KneadStrokes/StableQuestions),s=0; for(int i=0;i<StableQuestions;i++) if(_strokes>=(i+1)*seg&&!_bad[i])s++; return s; } }
        int ArrowScore { get { int s = 0; foreach (bool a in _arrows) if (a) s++; return s; } }
        /// <summary>
        /// Partial progress counts here: each clean segment adds up to its stroke share. For
        /// example, 6 strokes with 4 per segment, all clean, give 4+2 = 6.
        /// </summary>
        int GoodStrokes { get { int g=Mathf.Max(1,KneadStrokes/StableQuestions),s=0; for(int i=0;i<StableQuestions;i++) if(!_bad[i]) s+=Mathf.Clamp(_strokes-i*g,0,g); return s; } }
        void UpdateInfo()
        {
            if (_progBar != null) {
                // The progress bar counts only strokes in clean segments, so drifting visibly
                // reduces it.
                _progBar.Set(GoodStrokes / (float)Mathf.Max(1, KneadStrokes));
                _progBar.SetColor(_slips == 0 ? HudBar.GoodFill : new Color(.79f, .71f, .23f));
                _timeBar.Set(1f - _time / TimeLimit);
                _timeBar.SetColor(_time > TimeLimit * 0.8f ? new Color(.88f, .35f, .29f) : HudBar.GoodFill);
            }
            if (_marks != null) { _marks.SyncSequence(_arrows); _marks.Tick(Time.deltaTime); }
            if (_info == null) return;
            string tail = "";
            if (_finished) {
                float points = Points;
                tail = points >= MaxPoints * 0.9f ? L.T("knead.smooth_dough") : points >= MaxPoints * 0.5f ? L.T("knead.bit_lumpy") : L.T("knead.dough_fell_apart");
            }
            _info.text = L.T("hud.strokes", (_strokes + "/" + KneadStrokes)) + "    " + L.T("hud.arrows", (ArrowScore + "/" + FlickCount)) + "    " + L.T("hud.time", Mathf.CeilToInt(Mathf.Max(0, TimeLimit - _time))) + "    " + tail;
        }

        public bool IsFinished => _finished;
        /// <summary>
        /// Success needs at least half of the points from clean segments plus correct arrows.
        /// </summary>
        public bool Succeeded => _finished && Points >= MaxPoints * 0.5f;
        public float Points => StableScore + ArrowScore;
        public float MaxPoints => StableQuestions + FlickCount;

        public void Dispose()
        {
            if (_cursor != null) _cursor.Hide = false;
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) Object.Destroy(_root);
            _railL.Clear(); _railR.Clear();
        }
    }
}
