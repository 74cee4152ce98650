/*
 * Runs a layered pouring minigame in the shared 3D studio, one layer per earlier ingredient.
 * TryCreate places the result dish and measures a stack base and radius. Build frames the camera
 * around the dish, with room for every layer and the hovering ingredient, and starts the first
 * layer. StartLayer, Tick and Grade then cycle once per ingredient: StartLayer spawns the
 * ingredient as a vessel with an empty cylinder layer, and holding the button raises _fill.
 * Releasing, overflowing or running out of layer time hands the layer to Grade, which scores it,
 * raises _stackTop by the poured height and starts the next layer or Finish. UpdateVisuals redraws
 * the growing layer, tilting vessel, stream and bars from this state each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Layered dish on the butcher table: the dish's earlier ingredients are poured onto it one
    /// layer at a time, in order. Hold the left button to tip the ingredient and pour (the flow
    /// speeds up the longer it runs), let go inside the marked band. A layer let go near the band
    /// is half, an overflow or nothing poured is a miss.
    /// </summary>
    public class LayerPourStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// The item count limits checked by CanRun.
        /// </summary>
        private const int MinLayers = 2, MaxLayers = 6;
        private const float ItemScale = 2.5f, MinLengthFraction = 0.35f, MaxLengthFraction = 0.55f, MaxDepthFraction = 0.5f;
        private const float CameraPitch = 30f, CameraPadding = 0.95f, CameraBlend = 0.6f;
        private const float AreaSize = 420f, AreaY = -10f;
        private const float StackRadius = 0.8f;     // layer radius, of the dish's smaller half-width
        private const float LayerUnit = 0.6f;       // a full layer's thickness, of the layer radius
        private const float VesselSize = 1.4f;      // poured item's largest side, of the layer radius
        private const float VesselOut = 0.9f, VesselUp = 1.2f;   // its hover spot off the stack top
        private const float PourTilt = 100f, TiltSpeed = 8f;
        /// <summary>
        /// Fill is measured in layers, so 1 is one full layer, and reaching it is graded as an
        /// overflow.
        /// </summary>
        private const float Overflow = 1f;
        /// <summary>
        /// Seconds the result stays on screen after the last layer before IsFinished turns true.
        /// </summary>
        private const float ResultHold = 1f;
        private static readonly Color Slumped = new Color(0.35f, 0.3f, 0.26f, 1f);

        /// <summary>
        /// Easy mode gives a base flow of 0.25, a band 0.6 wide and 30 s per layer.
        /// </summary>
        private static float PourRate => Easy.F(Tier.Speed(0.35f), 0.25f);
        private static float BandHalf => Easy.F(Tier.Tol(0.08f), 0.3f);
        private static float LayerTime => Easy.F(Tier.Time(5f), 30f);

        /// <summary>Set by the caller: with this step's points and max added, does the dish still
        /// rate Good or better? It picks the ending: layers set, or layers slumped.</summary>
        public System.Func<float, float, bool> DishOk;

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly List<CauldronStepDef> _items;
        private readonly ItemDrop _result;
        /// <summary>
        /// _styles gets one entry per item in Setup; _layers and _scores grow by one as each layer
        /// is started and graded, all indexed by layer.
        /// </summary>
        private readonly List<StudioProp> _layers = new List<StudioProp>();
        private readonly List<float> _scores = new List<float>();
        private readonly List<PourStyle> _styles = new List<PourStyle>();
        private StudioProp _dish, _vessel;
        private Quaternion _vesselRot;
        /// <summary>
        /// _base is the top centre of the dish; _stackTop is the top of the layers poured so far,
        /// starting at _base.y.
        /// </summary>
        private Vector3 _base;
        private float _radius, _stackTop;

        private GameObject _root;
        private HudBar _bar, _timeBar;
        private ResultMarks _marks;
        private Text _info;
        private Image _stream;
        private UIParticles _particles;
        /// <summary>
        /// _armed becomes true only once the button is seen up, so a press carried over from before
        /// the layer started does not pour. _pouring marks that this layer has started pouring.
        /// </summary>
        private bool _running, _finished, _armed, _pouring;
        private int _index;
        /// <summary>
        /// _endT stays -1 until Finish sets it to 0; after that it counts the seconds shown in the
        /// result hold.
        /// </summary>
        private float _fill, _holdT, _layerT, _tilt, _bandLo, _bandHi, _endT = -1f;

        private LayerPourStep(Studio studio, SurfaceScene table, List<CauldronStepDef> items, ItemDrop result)
        {
            _studio = studio;
            _table = table;
            _items = items;
            _result = result;
        }

        /// <summary>Two to six items, each with a model to pour.</summary>
        public static bool CanRun(List<CauldronStepDef> items)
        {
            if (items == null || items.Count < MinLayers || items.Count > MaxLayers) return false;
            foreach (CauldronStepDef d in items) if (d == null || d.Ingredient == null) return false;
            return true;
        }

        public static LayerPourStep TryCreate(Studio studio, SurfaceScene table, List<CauldronStepDef> items, ItemDrop result)
        {
            if (studio == null || table == null || result == null || !CanRun(items)) return null;
            var step = new LayerPourStep(studio, table, items, result);
            try { if (step.Setup()) return step; }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D katmanlı dökme kurulamadı: " + e); }
            step.RemoveProps();
            return null;
        }

        private bool Setup()
        {
            // The dish is the result item's own model.
            _dish = _table.PlaceItem(_studio, _result.gameObject, "LayerDish", ItemScale, MinLengthFraction, MaxLengthFraction, MaxDepthFraction);
            if (_dish == null) return false;
            Bounds b = _dish.GetBounds();
            // The 0.02 floor keeps layers from having zero size on a tiny dish. Example: extents
            // 0.3 by 0.2 give 0.2 * 0.8 = 0.16.
            _radius = Mathf.Max(0.02f, Mathf.Min(b.extents.x, b.extents.z) * StackRadius);
            _base = new Vector3(b.center.x, b.max.y, b.center.z);
            _stackTop = _base.y;
            foreach (CauldronStepDef d in _items) _styles.Add(CauldronRecipes.GetPourStyle(d));
            return true;
        }

        private void RemoveProps()
        {
            if (_studio == null) return;
            _studio.RemoveProp(_dish);
            _studio.RemoveProp(_vessel);
            foreach (StudioProp l in _layers) _studio.RemoveProp(l);
            _layers.Clear();
            _dish = _vessel = null;
        }

        /// <summary>
        /// Example: radius 0.16 gives a full layer 0.096 thick.
        /// </summary>
        private float Unit => _radius * LayerUnit;
        /// <summary>Neighbouring layers alternate shades so each stays readable.</summary>
        private Color LayerColor(int i) => i % 2 == 0 ? _styles[i].Mid : _styles[i].Light;
        /// <summary>
        /// The vessel's spot follows _stackTop, so it rises as the layers stack.
        /// </summary>
        private Vector3 VesselSpot => new Vector3(_base.x + _radius * VesselOut, _stackTop + _radius * VesselUp, _base.z);
        /// <summary>
        /// Includes the current fill, so the point tracks the top of the layer being poured.
        /// </summary>
        private Vector2 StackTopUI => _studio.WorldToUI(new Vector3(_base.x, _stackTop + _fill * Unit, _base.z));

        public void Build(Transform parent)
        {
            _root = new GameObject("LayerPourStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            // The frame also covers the highest possible stack plus the hovering vessel and its
            // sideways offset, so nothing leaves the shot as layers build up.
            Bounds frame = _dish.GetBounds();
            frame.Encapsulate(_base + Vector3.up * (Unit * _items.Count + _radius * (VesselUp + VesselSize)));
            frame.Encapsulate(_base + Vector3.right * _radius * (VesselOut + VesselSize));
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(Studio.ShotSide(frame, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();
            _particles = new UIParticles(_root.transform);
            _stream = PixelArt.Line(_root.transform, Vector2.zero, Vector2.one, 6f, Color.white);
            _stream.gameObject.SetActive(false);
            _timeBar = new HudBar(_root.transform, new Vector2(0f, 218f), 300f, 12f, HudBar.GoodFill).AddClock();
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, -272f), _items.Count, 0);
            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(0f, -300f), new Vector2(520f, 30f));
            // The first layer is set up here rather than in Begin, so the demo has a band and bar
            // to show.
            StartLayer();
        }

        /// <summary>
        /// Resets the layer timer so time spent before Begin does not count against the first
        /// layer.
        /// </summary>
        public void Begin() { _running = true; _layerT = 0f; }

        /// <summary>Brings the next ingredient over the stack and sets a new band.</summary>
        private void StartLayer()
        {
            CauldronStepDef def = _items[_index];
            // The band centre falls between 0.5 and 0.8 of a layer, and its top stays below
            // overflow. Example: BandHalf 0.08 and mid 0.75 give 0.67 to 0.83; in easy mode, mid
            // 0.8 gives 0.5 to 0.98 because 1.1 is capped.
            float mid = Random.Range(0.5f, 0.8f);
            _bandLo = mid - BandHalf;
            _bandHi = Mathf.Min(Overflow - 0.02f, mid + BandHalf);
            _fill = _holdT = _layerT = _tilt = 0f;
            _pouring = false;
            _armed = false;
            // Only one band bar exists at a time; the previous layer's is destroyed.
            if (_bar != null) Object.Destroy(_bar.Root.gameObject);
            _bar = new HudBar(_root.transform, new Vector2(0f, -244f), 300f, 14f, LayerColor(_index),
                new[] { _bandLo, _bandHi }, new[] { HudBar.NormalMark, HudBar.NormalMark });
            _studio.RemoveProp(_vessel);
            // The hover spot is converted to studio-local space for placement.
            _vessel = _studio.AddPrefab(def.Ingredient.gameObject, _studio.ToLocal(VesselSpot), Quaternion.identity, "LayerVessel");
            if (_vessel != null)
            {
                Bounds vb = _vessel.GetBounds();
                float big = Mathf.Max(vb.size.x, Mathf.Max(vb.size.y, vb.size.z));
                // Scales the model so its largest side is VesselSize radii, within 0.05x to 30x.
                // Example: radius 0.16 and a largest side of 0.5 give 0.224 / 0.5 = 0.448.
                if (big > 0f) _vessel.Root.transform.localScale *= Mathf.Clamp(_radius * VesselSize / big, 0.05f, 30f);
                // The upright rotation is kept so the tilt can be applied on top of it each frame.
                _vesselRot = _vessel.Root.transform.rotation;
            }
            // UpdateVisuals sizes and places this cylinder from _fill and keeps it hidden while
            // nothing is poured.
            GameObject layer = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            layer.transform.position = _base;
            Renderer r = layer.GetComponent<Renderer>();
            if (r != null && r.material != null && r.material.HasProperty("_Color")) r.material.color = LayerColor(_index);
            _layers.Add(_studio.AddObject(layer, "Layer" + _index));
            UpdateVisuals(0f);
        }

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            if (_endT >= 0f) _endT += dt;
            if (_running && !_finished)
            {
                _layerT += dt;
                bool down = Input.GetMouseButton(0);
                if (!down) _armed = true;
                if (_armed && down)
                {
                    if (!_pouring) Sfx.Play(SfxKind.Glug, 0.6f, 0.1f);
                    _pouring = true;
                    _holdT += dt;
                    // The flow speeds up with hold time, so fill after t seconds is PourRate *
                    // (0.6t + t²/2). Example: PourRate 0.25 gives 0.275 after 1 s and about 0.71
                    // after 2 s.
                    _fill += PourRate * (0.6f + _holdT) * dt;
                    // Overflow grades at once even with the button still held; the new layer then
                    // waits for a release because StartLayer disarms it.
                    if (_fill >= Overflow) Grade();
                }
                else if (_pouring || _layerT >= LayerTime) Grade();
            }
            UpdateVisuals(dt);
        }

        /// <summary>Scores the layer just poured and moves on.</summary>
        private void Grade()
        {
            // Example: band 0.67 to 0.83 gives mid 0.75 and half 0.08. A fill of 0.72 is gold,
            // 0.80 is a full point, 0.60 is near (0.15 ≤ 0.16) for half, and 0.58 misses.
            float mid = (_bandLo + _bandHi) * 0.5f, half = (_bandHi - _bandLo) * 0.5f;
            bool inBand = _fill >= _bandLo && _fill <= _bandHi;
            bool near = !inBand && _fill > 0f && _fill < Overflow && Mathf.Abs(_fill - mid) <= half * 2f;
            float score = inBand ? 1f : near ? 0.5f : 0f;
            bool gold = inBand && Mathf.Abs(_fill - mid) <= half * 0.5f;
            _scores.Add(score);
            // Mark states: 2 for gold, 1 for any other score, 3 for a miss.
            if (_marks != null) _marks.SetState(_index, gold ? 2 : score > 0f ? 1 : 3);
            Vector2 at = StackTopUI;
            if (gold) Juice.Good(_root.transform, at, _items[_index].Icon);
            else if (score > 0f) Sfx.Play(SfxKind.Plop, 0.7f, 0.08f);
            else
            {
                Sfx.Play(SfxKind.Miss, 1f, 0.08f);
                if (_fill >= Overflow) _particles.Burst(at, 14, LayerColor(_index), 120f, 60f, 0.6f, 260f, 6f);
            }
            // Even a missed layer raises the stack by what was poured, capped at one full layer,
            // so later layers sit on top of it.
            _stackTop += Mathf.Min(_fill, Overflow) * Unit;
            _pouring = false;
            _index++;
            if (_index < _items.Count) StartLayer();
            else Finish();
        }

        private void Finish()
        {
            _finished = true;
            _running = false;
            _endT = 0f;
            _stream.gameObject.SetActive(false);
            _studio.RemoveProp(_vessel);
            _vessel = null;
            // Without DishOk, the ending falls back to reaching half the points.
            bool ok = DishOk != null ? DishOk(Points, MaxPoints) : Points >= MaxPoints * 0.5f;
            Vector2 top = StackTopUI;
            if (ok && Points >= MaxPoints) Juice.Golden(_root.transform, top, UIFactory.GetItemIcon(_result));
            else if (ok) Juice.Good(_root.transform, top, UIFactory.GetItemIcon(_result));
            else
            {
                // A failed dish slumps: the layers sag and go dull.
                Sfx.Play(SfxKind.Squish, 1f, 0.08f);
                // Each layer sags to half height and 15% wider and is restacked from the dish's
                // base. The cylinder's y scale is half its height, so the centre sits at y + scale
                // and the next layer starts a full height higher.
                float y = _base.y;
                foreach (StudioProp l in _layers)
                {
                    if (l == null || l.Root == null) continue;
                    Transform t = l.Root.transform;
                    t.localScale = new Vector3(t.localScale.x * 1.15f, t.localScale.y * 0.5f, t.localScale.z * 1.15f);
                    t.position = new Vector3(t.position.x, y + t.localScale.y, t.position.z);
                    y += t.localScale.y * 2f;
                    Renderer r = l.Root.GetComponent<Renderer>();
                    if (r != null && r.material != null && r.material.HasProperty("_Color")) r.material.color = Color.Lerp(r.material.color, Slumped, 0.6f);
                }
            }
            _info.text = ok ? L.T("layerpour.layers_set") : L.T("layerpour.layers_slumped");
        }

        private void UpdateVisuals(float dt)
        {
            // Only the layer being poured is reshaped; earlier layers keep their last size.
            if (!_finished && _layers.Count > _index && _layers[_index] != null && _layers[_index].Root != null)
            {
                // The y scale is half the height because the primitive is two units tall; the
                // 0.001 floor avoids a zero scale.
                float h = Mathf.Max(0.001f, Mathf.Min(_fill, Overflow) * Unit);
                Transform lt = _layers[_index].Root.transform;
                lt.localScale = new Vector3(_radius * 2f, h * 0.5f, _radius * 2f);
                lt.position = new Vector3(_base.x, _stackTop + h * 0.5f, _base.z);
                _layers[_index].SetActive(_fill > 0f);
            }
            if (_vessel != null && _vessel.Root != null)
            {
                // Eases toward the target by 1 - exp(-8 dt) of the remaining gap each frame, so
                // the speed is the same at any frame rate; at 60 fps that is about 12.5% per
                // frame.
                _tilt = Mathf.Lerp(_tilt, _pouring ? PourTilt : 0f, 1f - Mathf.Exp(-TiltSpeed * dt));
                Transform vt = _vessel.Root.transform;
                vt.rotation = Quaternion.Euler(0f, 0f, _tilt) * _vesselRot;
                // Re-centres the model's bounds on the hover spot after rotating, so the tilt
                // turns about its middle.
                vt.position += VesselSpot - _vessel.GetBounds().center;
            }
            _stream.gameObject.SetActive(_pouring && !_finished && _vessel != null);
            if (_stream.gameObject.activeSelf)
            {
                Bounds vb = _vessel.GetBounds();
                _stream.color = _styles[_index].StreamOuter;
                // The stream runs from the vessel's lower edge to the top of the pour.
                PixelArt.SetLine(_stream.rectTransform, _studio.WorldToUI(new Vector3(vb.min.x, vb.min.y, vb.center.z)), StackTopUI, 6f);
            }
            if (_bar != null) _bar.Set(_fill / Overflow);
            if (_timeBar != null) _timeBar.Set(_finished ? 0f : 1f - _layerT / LayerTime);
            if (_marks != null) _marks.Tick(dt);
            if (!_finished && _marks == null)
                _info.text = L.T("hud.added", _index + " / " + _items.Count) + "    " + L.T("hud.time", Mathf.CeilToInt(Mathf.Max(0f, LayerTime - _layerT)));
        }

        /// <summary>
        /// The step reports finished only after the result has been shown for ResultHold seconds.
        /// </summary>
        public bool IsFinished => _finished && _endT >= ResultHold;
        /// <summary>
        /// Uses the plain half-points rule, not DishOk.
        /// </summary>
        public bool Succeeded => _finished && Points >= MaxPoints * 0.5f;
        public float Points { get { float s = 0f; foreach (float v in _scores) s += v; return s; } }
        public float MaxPoints => _items.Count;

        // The demo pours the first layer up to the middle of its band and lets go; the real fill stays untouched.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Only before Begin. After 0.4 s the demo bar fills at 0.5 per second until it reaches
            // the band's middle, and the hand shows pressed while it fills; with mid 0.75 that
            // takes until 1.9 s.
            if (_root == null || _running || _bar == null) return;
            float mid = (_bandLo + _bandHi) * 0.5f, local = GhostHand.Loop(t, 3f);
            float fill = Mathf.Min(mid, Mathf.Max(0f, local - 0.4f) * 0.5f);
            _bar.Set(fill / Overflow);
            hand.Set((RectTransform)_root.transform, StackTopUI + new Vector2(30f, -40f), local >= 0.4f && fill < mid);
        }

        public void GhostEnd()
        {
            // Puts the bar back to the real fill once the demo ends.
            if (_bar != null) _bar.Set(_fill / Overflow);
        }

        public void Dispose()
        {
            // Removes the dish, vessel and every layer before tearing down the UI.
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
