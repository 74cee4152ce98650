/*
 * Runs a flour-dusting minigame in the shared 3D studio. TryCreate places a dough model on the
 * table and one hidden flour disc per patch. Build frames the camera, projects each patch centre
 * into the root's UI space and lays the rings, fills, hand, bars and marks over it. Once Begin has
 * been called, Tick reads the mouse each frame, and Sift raises the Level of every patch near the
 * hand while the button is held. The 3D disc and the 2D ring both follow that Level. Build relies
 * on the bounds and radius measured by a successful TryCreate, and Dispose removes the props and
 * the UI root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Flour dusting on the table: rings mark patches along the dough. Holding the left button
    /// sifts flour under the hand; a patch wants an even coat (a full ring) without clumping
    /// (too much). The step ends when the time runs out, or once every patch is coated and the
    /// button is let go. Score = coated patches, half for a clumped or thin one.
    /// </summary>
    public class DustStep : IMinigameStep, IGhostDemo
    {
        private const float ItemScale = 2.5f, MinLengthFraction = 0.45f, MaxLengthFraction = 0.7f, MaxDepthFraction = 0.4f;
        private const float CameraPitch = 62f, CameraPadding = 0.75f, CameraBlend = 0.6f;
        private const float AreaSize = 420f, AreaY = -10f;
        private const float PatchRadius = 0.8f;     // patch radius, of the gap between patch centres
        private const float Reach = 1.3f;           // the hand dusts this far out, of the patch's ring
        private const float GoldTo = 1.3f;          // full and up to this much is an even coat
        private const float ThinFrom = 0.6f;        // below full but above this is a thin coat
        private const float SettleTime = 0.35f;     // all coated and the button up this long ends it
        private const float DustEvery = 0.05f;      // seconds between falling flour bursts
        private const float HandSize = 44f;
        private static readonly Color FlourColor = new Color(0.97f, 0.95f, 0.89f, 1f);
        private static readonly Color RingIdle = new Color(1f, 0.95f, 0.77f, 0.85f);
        private static readonly Color RingFull = new Color(0.49f, 0.86f, 0.42f, 1f);
        private static readonly Color RingOver = new Color(1f, 0.48f, 0.4f, 1f);
        private static readonly Color Clump = new Color(0.86f, 0.82f, 0.72f, 1f);

        /// <summary>
        /// In easy mode there is one patch, a 60 s limit, 1.2 coat per second at a centre and a
        /// clump threshold of 5, so clumping is hard to reach there.
        /// </summary>
        public static int PatchCount => Easy.I(Tier.Count(3, 4, 5), 1);
        private static float FlourRate => Easy.F(Tier.Speed(0.9f), 1.2f);   // coat per second at a patch's centre
        private static float OverAt => Easy.F(1f + Tier.Tol(0.6f), 5f);      // a coat past this clumps
        private static float TimeLimit => Easy.F(Tier.Time(12f), 60f);

        /// <summary>
        /// W is the patch centre on the dough's top face in world space. Level is its coat, where 1
        /// is full and there is no upper cap. UI and R are its projected centre and ellipse radii,
        /// set in Build. Ring and Fill are its 2D overlay, and Coat is its 3D disc.
        /// </summary>
        private class Patch { public Vector3 W; public float Level; public Vector2 UI, R; public Image Ring, Fill; public StudioProp Coat; }

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly ItemDrop _flour;
        private readonly List<Patch> _patches = new List<Patch>();
        private StudioProp _dough;
        /// <summary>
        /// Bounds of the placed dough, measured once in Setup; the patch centres and _radius are
        /// derived from it.
        /// </summary>
        private Bounds _b;
        private float _radius;

        private GameObject _root;
        private CursorHider _cursor;
        private Image _hand;
        private HudBar _timeBar, _coatBar;
        private ResultMarks _marks;
        private Text _info;
        private UIParticles _particles;
        private bool _running, _finished;
        /// <summary>
        /// _time counts from Begin, _settle is how long every patch has been full with the button
        /// up, and _dustT counts down to the next flour burst.
        /// </summary>
        private float _time, _settle, _dustT;
        private Vector2 _mouse;

        private DustStep(Studio studio, SurfaceScene table, ItemDrop flour) { _studio = studio; _table = table; _flour = flour; }

        /// <summary>
        /// Returns null when setup fails or throws; in that case any dough or discs already added
        /// are removed again.
        /// </summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop item)
        {
            if (studio == null || table == null) return null;
            var step = new DustStep(studio, table, item);
            try { if (step.Setup()) return step; }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D un serpme kurulamadı: " + e); }
            step.RemoveProps();
            return null;
        }

        private bool Setup()
        {
            // Prefers a dough model and falls back to the given item's own model; with neither,
            // setup fails.
            GameObject prefab = Studio.FindItemPrefab("BreadDough", "dough");
            if (prefab == null && _flour != null) prefab = _flour.gameObject;
            if (prefab == null) return false;
            _dough = _table.PlaceItem(_studio, prefab, "DustDough", ItemScale, MinLengthFraction, MaxLengthFraction, MaxDepthFraction);
            if (_dough == null) return false;
            _b = _dough.GetBounds();
            // The dough's x length is split into equal slots with one patch centred in each.
            // Example: a dough 1.2 wide and 0.3 deep with 3 patches gives gap 0.4 and radius
            // min(0.4, 0.3) * 0.5 * 0.8 = 0.12, so rings neither overlap nor run past the dough's
            // depth.
            float gap = _b.size.x / PatchCount;
            _radius = Mathf.Min(gap, _b.size.z) * 0.5f * PatchRadius;
            for (int i = 0; i < PatchCount; i++)
            {
                // Slot i is centred at min.x + gap * (i + 0.5), at the dough's top height and mid
                // depth.
                var p = new Patch { W = new Vector3(_b.min.x + gap * (i + 0.5f), _b.max.y, _b.center.z) };
                p.Coat = Coat(p.W);
                // One failed disc fails the whole setup, and TryCreate then removes what was
                // added.
                if (p.Coat == null) return false;
                _patches.Add(p);
            }
            return true;
        }

        /// <summary>The flour lying on a patch: a flat white disc that grows with the coat.</summary>
        private StudioProp Coat(Vector3 at)
        {
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Lifted a hair above the dough's top so the disc sits on the surface rather than
            // inside it.
            disc.transform.position = at + Vector3.up * 0.002f;
            Renderer r = disc.GetComponent<Renderer>();
            if (r != null && r.material != null && r.material.HasProperty("_Color")) r.material.color = FlourColor;
            StudioProp prop = _studio.AddObject(disc, "DustCoat");
            if (prop != null) SetCoat(prop, 0f);
            return prop;
        }

        private void SetCoat(StudioProp coat, float level)
        {
            if (coat == null || coat.Root == null) return;
            // The disc widens to the full ring diameter at level 1 and stops there, while its
            // thickness keeps growing up to level 2, so an overfull patch thickens instead of
            // spreading. Example: radius 0.12 at level 0.5 gives a 0.12 wide disc.
            float d = _radius * 2f * Mathf.Clamp01(level);
            coat.Root.transform.localScale = new Vector3(d, 0.002f + _radius * 0.04f * Mathf.Min(level, 2f), d);
            // A near-empty coat is hidden entirely rather than drawn as a sliver.
            coat.SetActive(level > 0.01f);
            Renderer r = coat.Root.GetComponent<Renderer>();
            if (r != null && r.material != null && r.material.HasProperty("_Color"))
                r.material.color = level > OverAt ? Clump : FlourColor;
        }

        /// <summary>
        /// Used both after a failed setup and from Dispose.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio == null) return;
            _studio.RemoveProp(_dough);
            foreach (Patch p in _patches) _studio.RemoveProp(p.Coat);
            _dough = null;
        }

        public void Build(Transform parent)
        {
            _root = new GameObject("DustStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _cursor = _root.AddComponent<CursorHider>();
            // The patch centres are projected just after this camera shot is set.
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(Studio.ShotSide(_b, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();
            foreach (Patch p in _patches)
            {
                // The ring is an ellipse: its x radius comes from projecting a point one world
                // radius to the right, and its y radius from one radius toward the back, so a
                // tilted view gives a flatter ring.
                p.UI = _studio.WorldToUI(p.W);
                // Screen radii of the world circle; the floors keep a far patch reachable.
                p.R = new Vector2(Mathf.Max(10f, Mathf.Abs(_studio.WorldToUI(p.W + Vector3.right * _radius).x - p.UI.x)),
                                  Mathf.Max(6f, Mathf.Abs(_studio.WorldToUI(p.W + Vector3.forward * _radius).y - p.UI.y)));
                // The fill starts fully transparent; UpdateVisuals gives it alpha once any flour
                // lands.
                p.Fill = PixelArt.Img(_root.transform, PixelArt.Dot, new Color(FlourColor.r, FlourColor.g, FlourColor.b, 0f), p.R * 2f, p.UI);
                p.Ring = PixelArt.Img(_root.transform, PixelArt.Ring, RingIdle, p.R * 2f, p.UI);
                // With raycastTarget off, the overlays do not catch pointer events meant for UI
                // beneath them.
                p.Fill.raycastTarget = p.Ring.raycastTarget = false;
            }
            // Logs each patch centre transformed out of root space, rounded to whole units.
            var spots = new List<string>();
            foreach (Patch p in _patches)
            {
                Vector3 at = _root.transform.TransformPoint(p.UI);
                spots.Add(at.x.ToString("0") + "," + at.y.ToString("0"));
            }
            Log.Info("[ChefsKiss] Un serpme: lekeler ekranda " + string.Join(" ", spots));
            _particles = new UIParticles(_root.transform);
            // The hand sprite keeps a 15:16 width-to-height ratio and stays hidden until play
            // starts.
            _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white, new Vector2(HandSize, HandSize * 16f / 15f), Vector2.zero);
            _hand.raycastTarget = false;
            _hand.gameObject.SetActive(false);
            _timeBar = new HudBar(_root.transform, new Vector2(0f, 218f), 300f, 12f, HudBar.GoodFill).AddClock();
            _coatBar = new HudBar(_root.transform, new Vector2(0f, -240f), 300f, 14f, HudBar.GoodFill);
            // Without marks, UpdateVisuals shows the dusted count and time left in _info instead.
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, -270f), PatchCount, 0);
            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(0f, -300f), new Vector2(520f, 30f));
            // Draws the starting state so the bars and rings are right before the first Tick.
            UpdateVisuals(0f);
        }

        public void Begin() { _running = true; }

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            // Converted with a null camera, the form RectTransformUtility expects for an overlay
            // canvas, so the mouse is in the same root space as each patch's UI centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out _mouse);
            if (_running && !_finished)
            {
                _time += dt;
                bool down = Input.GetMouseButton(0);
                if (down) Sift(_mouse, dt);
                bool allCoated = true;
                foreach (Patch p in _patches) if (p.Level < 1f) allCoated = false;
                // The settle timer runs only while every patch is at least full and the button is
                // up; a press or any patch under 1 resets it. Clumped patches still count as
                // coated here, so they do not hold the step open.
                _settle = allCoated && !down ? _settle + dt : 0f;
                // Ends after 0.35 s settled, or when time runs out whatever the coats.
                if (_settle >= SettleTime || _time >= TimeLimit) Finish();
            }
            UpdateVisuals(dt);
        }

        /// <summary>Flour falls under the hand; each patch in reach gets more the nearer its centre.</summary>
        private void Sift(Vector2 at, float dt)
        {
            // _dustT counts down only while the button is held, so bursts come every 0.05 s of
            // holding regardless of frame rate.
            _dustT -= dt;
            if (_dustT <= 0f)
            {
                _dustT = DustEvery;
                _particles.Burst(at + new Vector2(0f, 24f), 2, FlourColor, 18f, 0f, 0.35f, 260f, 4f);
                if (Random.value < 0.25f) Sfx.Play(SfxKind.Sprinkle, 0.35f, 0.1f);
            }
            foreach (Patch p in _patches)
            {
                // Flow falls linearly from full strength at the centre to zero at Reach. Example:
                // FlourRate 1.2, dt 0.1 and the hand on the ring (d = 1) add 1.2 * 0.1 * (1 -
                // 1/1.3) ≈ 0.028.
                float d = Near(p, at);
                if (d >= Reach) continue;
                // The thresholds are read before adding, so each sound plays only on the frame the
                // level crosses them.
                bool wasFull = p.Level >= 1f, wasOver = p.Level > OverAt;
                p.Level += FlourRate * dt * (1f - d / Reach);
                if (!wasFull && p.Level >= 1f) Sfx.Play(SfxKind.Pop, 0.45f, 0.08f);
                if (!wasOver && p.Level > OverAt) Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
                SetCoat(p.Coat, p.Level);
            }
        }

        /// <summary>Distance from a patch's centre in units of its ring (1 = on the ring).</summary>
        private static float Near(Patch p, Vector2 at)
        {
            // Each axis is divided by the ellipse's own radius, so the result is 1 anywhere on the
            // drawn ring, not just along one axis.
            float x = (at.x - p.UI.x) / p.R.x, y = (at.y - p.UI.y) / p.R.y;
            return Mathf.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// A level from 1 through OverAt scores 1. Otherwise anything from ThinFrom up scores 0.5,
        /// covering both thin patches (0.6 to under 1) and clumped ones above OverAt. Below 0.6
        /// scores nothing.
        /// </summary>
        private float Score(Patch p) => p.Level >= 1f && p.Level <= OverAt ? 1f : p.Level >= ThinFrom ? 0.5f : 0f;

        private void Finish()
        {
            _finished = true;
            _running = false;
            if (_cursor != null) _cursor.Hide = false;
            // The midpoint between the first and last patch is the middle of the row, where the
            // flourish appears.
            Vector2 mid = _patches.Count > 0 ? (_patches[0].UI + _patches[_patches.Count - 1].UI) * 0.5f : Vector2.zero;
            // Only a perfect score gets the golden flourish and only zero plays a miss; scores in
            // between get neither here.
            if (Points >= MaxPoints) Juice.Golden(_root.transform, mid, _flour != null ? UIFactory.GetItemIcon(_flour) : null);
            else if (Points <= 0f) Sfx.Play(SfxKind.Miss, 0.8f, 0.08f);
        }

        private void UpdateVisuals(float dt)
        {
            // good counts patches scoring anything, and gold those scoring 1 with Level at most
            // GoldTo. bad counts zero-score patches only once finished, so untouched patches show
            // as pending during play.
            int good = 0, gold = 0, bad = 0;
            foreach (Patch p in _patches)
            {
                // The fill's size follows the clamped level, reaching the ring at 1 and staying
                // there.
                float rate = Mathf.Clamp01(p.Level);
                p.Fill.rectTransform.sizeDelta = p.R * 2f * rate;
                p.Fill.color = new Color(FlourColor.r, FlourColor.g, FlourColor.b, rate > 0f ? 0.55f : 0f);
                p.Ring.color = p.Level > OverAt ? RingOver : p.Level >= 1f ? RingFull : RingIdle;
                if (Score(p) > 0f) { good++; if (Score(p) >= 1f && p.Level <= GoldTo) gold++; }
                else if (_finished) bad++;
            }
            // The drawn hand replaces the system cursor only while the step is being played.
            bool show = _running && !_finished;
            _hand.gameObject.SetActive(show);
            if (_cursor != null) _cursor.Hide = show;
            if (show)
            {
                _hand.rectTransform.anchoredPosition = _mouse + new Vector2(0f, 30f);
                // As the root's last child, the hand draws over the rings, bars and particles.
                _hand.transform.SetAsLastSibling();
            }
            _timeBar.Set(1f - _time / TimeLimit);
            // The Max with 1 keeps the division defined if there are no patches.
            _coatBar.Set(Points / Mathf.Max(1f, MaxPoints));
            if (_marks != null) { _marks.Sync(good, gold, bad, 0); _marks.Tick(dt); }
            if (_finished)
                _info.text = Points >= MaxPoints ? L.T("dust.even_coat") : Points >= MaxPoints * 0.5f ? L.T("dust.bit_patchy") : L.T("dust.left_bare");
            else if (_marks == null)
                _info.text = L.T("hud.dusted", good + "/" + PatchCount) + "    " + L.T("hud.time", Mathf.CeilToInt(Mathf.Max(0f, TimeLimit - _time)));
        }

        public bool IsFinished => _finished;
        /// <summary>
        /// Example: with 4 patches, two even coats or four thin ones are enough.
        /// </summary>
        public bool Succeeded => _finished && Points >= MaxPoints * 0.5f;
        public float Points { get { float s = 0f; foreach (Patch p in _patches) s += Score(p); return s; } }
        public float MaxPoints => PatchCount;

        // The demo hand sweeps along the patches with the button held, leaving the coats alone.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Only runs before Begin, so the demo never mixes with real play.
            if (_root == null || _running || _patches.Count == 0) return;
            float local = GhostHand.Loop(t, 3f);
            // The hand goes from the first patch to the last and back while local runs from 0 to
            // 2.4, shown pressed all that time, and moves with the button up for the rest of the
            // loop.
            float k = Mathf.PingPong(local / 1.2f, 1f);
            Vector2 at = Vector2.Lerp(_patches[0].UI, _patches[_patches.Count - 1].UI, k);
            bool pressed = local < 2.4f;
            // Since Random.value < dt * 20 for small dt, bursts come about 20 times a second at
            // any frame rate; no Level changes, so the real coats stay at zero.
            if (pressed && Random.value < dt * 20f) _particles.Burst(at + new Vector2(0f, 24f), 2, FlourColor, 18f, 0f, 0.35f, 260f, 4f);
            hand.Set((RectTransform)_root.transform, at, pressed);
        }

        public void GhostEnd() { }

        public void Dispose()
        {
            // The cursor is restored first so it is never left hidden when the step ends early.
            if (_cursor != null) _cursor.Hide = false;
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
