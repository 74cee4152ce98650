/*
 * Runs the reheating minigame as a 3D scene: Setup places a fire pit prefab, builds a two-piece
 * pan on it from primitives and sets the food item in the pan, and TryCreate removes these props
 * if any part fails. Build frames the three props with a side camera and adds a bar-only
 * ReheatStep gauge, a time bar, UI particles and optional result marks. Each Tick advances the
 * gauge and a countdown; once the gauge finishes or time runs out, the result is held for
 * ResultHold seconds before IsFinished turns true. UpdateVisuals maps the gauge's fire level,
 * warmth, burn and steam onto flame scales, food colours and steam puffs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Reheating in 3D: a pan over a fire pit in its own corner of the studio, the food in the pan.
    /// The play is ReheatStep's gauge (click to feed the fire, or hold in hold mode); its state
    /// drives the flames, the steam and the char on the food.
    /// </summary>
    public class ReheatPanStep : IMinigameStep, IGhostDemo
    {
        private const float SceneX = 450f;           // studio spot, clear of the cauldron, table and mortar
        private const float PanWidth = 0.8f;         // pan across, of the fire pit's smaller width
        private const float PanLift = 0.25f;         // pan bottom above the fire pit, of the pan's width
        private const float PanThick = 0.04f;        // pan wall height, of its width
        private const float FoodMin = 0.35f, FoodMax = 0.6f;
        private const float CameraPitch = 38f, CameraPadding = 0.9f, CameraBlend = 0.6f;
        private const float AreaSize = 420f, AreaX = -60f, AreaY = -10f;
        /// <summary>
        /// Multipliers on each flame's original scale: fire level 0 gives 0.35×, 1 gives 1.4× and
        /// 0.5 gives 0.875×.
        /// </summary>
        private const float FlameMin = 0.35f, FlameMax = 1.4f;
        private const float SteamRate = 14f;         // puffs per second while steaming
        /// <summary>
        /// Seconds the result stays on screen after the gauge ends or time runs out, before
        /// IsFinished turns true.
        /// </summary>
        private const float ResultHold = 0.6f;
        /// <summary>The gauge alone never ends while the food stays cold, so the pan gives up then.</summary>
        private static float TimeLimit => Easy.F(Tier.Time(25f), 90f);
        private static readonly Color PanColor = new Color(0.16f, 0.15f, 0.14f, 1f);
        private static readonly Color WarmTint = new Color(1f, 0.8f, 0.6f, 1f);
        private static readonly Color CharColor = new Color(0.11f, 0.08f, 0.07f, 1f);
        private static readonly Color SteamColor = new Color(0.92f, 0.91f, 0.88f, 0.7f);

        private readonly Studio _studio;
        private readonly ItemDrop _food;
        private StudioProp _fire, _pan, _item;
        /// <summary>
        /// Parallel lists: _flameScale[i] is the scale _flames[i] had at setup, so scaling always
        /// starts from the original and never compounds.
        /// </summary>
        private readonly List<Transform> _flames = new List<Transform>();
        private readonly List<Vector3> _flameScale = new List<Vector3>();
        /// <summary>
        /// Parallel lists of the food's per-renderer material instances and their original colours,
        /// which each frame's tint is recomputed from.
        /// </summary>
        private readonly List<Material> _foodMats = new List<Material>();
        private readonly List<Color> _foodColors = new List<Color>();
        private Bounds _frame;
        private ReheatStep _gauge;
        private GameObject _root;
        private UIParticles _particles;
        private ResultMarks _marks;
        private HudBar _timeBar;
        private Vector2 _foodUI, _fireUI;
        /// <summary>
        /// _endT is -1 until the round ends, then counts seconds from 0.
        /// </summary>
        private float _time, _endT = -1f;
        private bool _running, _timedOut;

        private ReheatPanStep(Studio studio, ItemDrop food) { _studio = studio; _food = food; }

        public static IMinigameStep TryCreate(Studio studio, ItemDrop food)
        {
            if (studio == null || food == null) return null;
            var step = new ReheatPanStep(studio, food);
            // Setup may fail partway, by returning false or by throwing, so RemoveProps clears
            // whatever it had already added.
            try { if (step.Setup()) return step; }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D ısıtma tavası kurulamadı: " + e); }
            step.RemoveProps();
            return null;
        }

        private bool Setup()
        {
            _fire = _studio.AddPrefab("fire_pit", new Vector3(SceneX, 0f, 0f), Quaternion.identity);
            if (_fire == null) return false;
            Studio.DisableFireGlow(_fire);
            Bounds fb = _fire.GetBounds();
            // A zero-size bounds gives nothing to size the pan or frame the camera by.
            if (fb.size == Vector3.zero) return false;
            OvenScene.FindParts(_fire.Root.transform, _flames, null);
            foreach (Transform f in _flames) _flameScale.Add(f.localScale);

            // Example: a fire pit 2 by 1.5 across gives a pan 1.2 across, its bottom 0.3 above the
            // pit's top and its wall 0.048 tall.
            float w = Mathf.Min(fb.size.x, fb.size.z) * PanWidth;
            var pan = new GameObject("ReheatPan");
            pan.transform.position = new Vector3(fb.center.x, fb.max.y + w * PanLift, fb.center.z);
            Part(pan, PrimitiveType.Cylinder, Vector3.zero, new Vector3(w, w * PanThick, w));
            // Handle: a flat bar 0.6 pan widths long, set 0.8 widths out to one side at half the
            // wall's height.
            Part(pan, PrimitiveType.Cube, new Vector3(w * 0.8f, w * PanThick * 0.5f, 0f), new Vector3(w * 0.6f, w * 0.03f, w * 0.1f));
            _pan = _studio.AddObject(pan, "ReheatPan");
            // The studio did not take the object, so RemoveProps would not find it; it is
            // destroyed here.
            if (_pan == null) { Object.Destroy(pan); return false; }
            var bottom = new SurfaceScene
            {
                Piece = _pan,
                SurfaceCenter = pan.transform.position + Vector3.up * w * PanThick,
                SurfaceSize = new Vector3(w, w * PanThick, w),
                Stretchable = false
            };
            _item = bottom.PlaceItem(_studio, _food.gameObject, "ReheatFood", 2.5f, FoodMin, FoodMax, FoodMax);
            if (_item == null) return false;
            // Reading Renderer.material gives each renderer its own material instance; these are
            // kept so RemoveProps can destroy them. Renderers without a _Color property and
            // particle renderers are skipped.
            foreach (Renderer r in _item.Root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is ParticleSystemRenderer || r.material == null || !r.material.HasProperty("_Color")) continue;
                _foodMats.Add(r.material);
                _foodColors.Add(r.material.color);
            }
            // The camera frame covers the fire pit, the pan and the food together.
            _frame = fb;
            _frame.Encapsulate(_pan.GetBounds());
            _frame.Encapsulate(_item.GetBounds());
            return true;
        }

        private static void Part(GameObject parent, PrimitiveType type, Vector3 at, Vector3 size)
        {
            GameObject p = GameObject.CreatePrimitive(type);
            p.transform.SetParent(parent.transform, false);
            p.transform.localPosition = at;
            // The cylinder primitive is 2 tall, the cube 1.
            p.transform.localScale = type == PrimitiveType.Cylinder ? new Vector3(size.x, size.y * 0.5f, size.z) : size;
            Renderer r = p.GetComponent<Renderer>();
            if (r != null && r.material != null && r.material.HasProperty("_Color")) r.material.color = PanColor;
        }

        private void RemoveProps()
        {
            // Used both after a failed TryCreate and from Dispose; the lists are cleared so a
            // second call has nothing left to destroy.
            if (_studio != null) { _studio.RemoveProp(_item); _studio.RemoveProp(_pan); _studio.RemoveProp(_fire); }
            foreach (Material m in _foodMats) if (m != null) Object.Destroy(m);
            _foodMats.Clear(); _foodColors.Clear(); _flames.Clear(); _flameScale.Clear();
            _item = _pan = _fire = null;
        }

        public void Build(Transform parent)
        {
            _root = new GameObject("ReheatPanStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(AreaX, AreaY));
            _studio.SetShot(Studio.ShotSide(_frame, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();
            Bounds ib = _item.GetBounds();
            // Both UI points are computed once here: the top centre of the food anchors the steam
            // and the gauge's effects, and the fire's centre is where the demo hand presses.
            _foodUI = _studio.WorldToUI(new Vector3(ib.center.x, ib.max.y, ib.center.z));
            _fireUI = _studio.WorldToUI(_fire.GetBounds().center);
            _particles = new UIParticles(_root.transform);
            // Places the gauge bar 40 units to the right of the area: -60 + 210 + 40 = 190.
            _gauge = new ReheatStep(_food, barOnly: true) { BarX = AreaX + AreaSize * 0.5f + 40f, FxAt = _foodUI };
            _gauge.Build(_root.transform);
            _timeBar = new HudBar(_root.transform, new Vector2(AreaX, 218f), 300f, 12f, HudBar.GoodFill).AddClock();
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(AreaX, -250f), 1, 0);
            // With dt 0 the steam test (Random.value < 0) never passes, so this only sets flames
            // and food colour to the gauge's starting state.
            UpdateVisuals(0f);
        }

        public void Begin() { _running = true; if (_gauge != null) _gauge.Begin(); }

        public void Tick(float dt)
        {
            // Does nothing before Build.
            if (_root == null || _gauge == null) return;
            _gauge.Tick(dt);
            _particles.Tick(dt);
            // The countdown runs only after Begin and stops as soon as the round has ended.
            if (_running && _endT < 0f)
            {
                _time += dt;
                // Example: a 25-second limit after 10 seconds shows the bar at 0.6.
                _timeBar.Set(1f - _time / TimeLimit);
                if (!_gauge.IsFinished && _time >= TimeLimit) { _timedOut = true; Sfx.Play(SfxKind.Miss, 0.8f, 0.08f); }
            }
            if ((_gauge.IsFinished || _timedOut) && _endT < 0f)
            {
                _endT = 0f;
                // Mark state 2 for full points, 1 for partial, 3 for none; a timeout always gives
                // 3 because Points is then 0.
                if (_marks != null) _marks.SetState(0, Points >= 1f ? 2 : Points > 0f ? 1 : 3);
            }
            if (_endT >= 0f) _endT += dt;
            if (_marks != null) _marks.Tick(dt);
            UpdateVisuals(dt);
        }

        /// <summary>Flames follow the fire level, the food warms then chars, steam rises (gold-tinted
        /// while letting go now would be gold).</summary>
        private void UpdateVisuals(float dt)
        {
            float flame = Mathf.Lerp(FlameMin, FlameMax, Mathf.Clamp01(_gauge.FireLevel));
            for (int i = 0; i < _flames.Count; i++)
                if (_flames[i] != null) _flames[i].localScale = _flameScale[i] * flame;
            for (int i = 0; i < _foodMats.Count; i++)
            {
                Color warm = Color.Lerp(_foodColors[i], _foodColors[i] * WarmTint, _gauge.Warm * 0.4f);
                // Warmth first moves the colour at most 40% toward the tinted one (white becomes
                // 1, 0.92, 0.84 at full warmth), then Burnt blends that toward the char colour.
                _foodMats[i].color = Color.Lerp(warm, CharColor, _gauge.Burnt);
            }
            // A per-frame chance of dt × 14 gives about 14 puffs a second at any frame rate; at 60
            // fps each frame has about a 23% chance.
            if (_gauge.Steaming && Random.value < dt * SteamRate)
                _particles.Burst(_foodUI + new Vector2(Random.Range(-30f, 30f), 4f), 1,
                    _gauge.GoldNow ? Color.Lerp(SteamColor, HudBar.GoldFill, 0.6f) : SteamColor, 10f, 50f, 1f, -20f, 9f);
        }

        public bool IsFinished => _endT >= ResultHold;
        /// <summary>
        /// A timeout forces failure and zero points whatever the gauge holds; before Build,
        /// MaxPoints is 1.
        /// </summary>
        public bool Succeeded => !_timedOut && _gauge != null && _gauge.Succeeded;
        public float Points => !_timedOut && _gauge != null ? _gauge.Points : 0f;
        public float MaxPoints => _gauge != null ? _gauge.MaxPoints : 1f;

        // The demo taps the fire (or holds it in hold mode).
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;
            bool hold = Plugin.ReheatHold != null && Plugin.ReheatHold.Value;
            // Hold mode loops every 3 seconds, keeping the press down for the first 2; tap mode
            // loops every 0.8 seconds with a GhostHand.Click pattern.
            float local = GhostHand.Loop(t, hold ? 3f : 0.8f);
            hand.Set((RectTransform)_root.transform, _fireUI, hold ? local < 2f : GhostHand.Click(local, 0.2f));
        }

        public void GhostEnd() { }

        public void Dispose()
        {
            // The gauge goes first, then the 3D props and their material instances, then the
            // particles and the UI root.
            if (_gauge != null) _gauge.Dispose();
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
