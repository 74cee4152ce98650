/*
 * Runs a timed spice-sprinkling minigame over a placed feast model. Spots appear on its top
 * surface, the player holds the mouse button to pour grains, and each spot is scored by how many
 * grains landed on it. TryCreate builds the step and its 3D props, and Build sets up the UI and
 * camera shot. Tick then drives each frame: it reads the mouse, moves the herb model, runs Play
 * (spawn spots, emit and land grains, close spots) and calls Draw. Scores collect in _res, which
 * feeds the progress bar, the marks, Points and Succeeded. The ghost methods animate a pouring
 * demo before Begin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Bitmiş yemeğin üstünde beliren noktalara baharat serpme adımı.
    /// </summary>
    public class FeastSprinkleStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// A spot holding more than Need × 1.4 grains closes early at half score; with Need 10 the
        /// 15th grain triggers it.
        /// </summary>
        private const float OverFill = 1.4f;
        /// <summary>
        /// Need is drawn from 10 to 16 inclusive, because integer Random.Range excludes its upper
        /// bound.
        /// </summary>
        private const int NeedMin = 10, NeedMax = 16;
        /// <summary>
        /// Grains emitted per second while pouring.
        /// </summary>
        private const float GrainRate = 30f;
        /// <summary>
        /// Grain flight progress per second, so a grain lands about 1 / 3.2 ≈ 0.31 s after it is
        /// emitted.
        /// </summary>
        private const float GrainFall = 3.2f;
        /// <summary>
        /// Serves as the first spot's spawn delay, as the minimum age before a filled spot can
        /// close on release, and as the start of the demo's pour phase.
        /// </summary>
        private const float CloseDelay = 0.4f;
        private const float HalfScore = 0.5f;
        private const float FeastFit = 1f;
        private const float FeastDepthFit = 1.4f;
        /// <summary>
        /// Fraction of the feast's height where the sprinkle plane sits; spots, grain landings and
        /// the herb all use this plane.
        /// </summary>
        private const float SurfaceHeight = 0.55f;
        /// <summary>
        /// Spot spread, size and spacing are multiples of _r, so they scale with the feast.
        /// </summary>
        private const float SpreadRadius = 0.7f;
        private const float SpotSize = 0.24f;
        private const float SpotGap = 0.45f;
        private const float CameraPitch = 55f;
        private const float CameraPadding = 0.78f;
        private const float HerbSize = 0.45f;
        private const float HoldHeight = 0.55f;
        private const float PourTilt = 110f;
        private const float RestTilt = 12f;
        /// <summary>
        /// Pouring begins only once the tilt reaches 55 degrees. Easing from rest (12) toward 110
        /// at TiltSpeed 7, that takes about 0.08 s after the press.
        /// </summary>
        private const float PourStart = 55f;
        private const float TiltSpeed = 7f;
        private const float FollowSpeed = 14f;
        private const float CameraBlend = 0.6f;
        /// <summary>
        /// Side length in UI units of the square play area centred at (0, AreaY); both the viewport
        /// mapping and the mouse-inside test use it.
        /// </summary>
        private const float AreaSize = 440f;
        private const float AreaY = -10f;
        private const float HandUp = 46f;
        private const float GrainIcon = 18f;
        private const float ResultHold = 0.8f;
        private static readonly Color RingIdle = new Color(1f, 0.95f, 0.77f, 0.85f);
        private static readonly Color RingFull = new Color(0.49f, 0.86f, 0.42f, 1f);
        private static readonly Color RingOver = new Color(1f, 0.48f, 0.4f, 1f);
        private static readonly Color Spice = new Color(0.42f, 0.54f, 0.2f, 0.9f);
        private static readonly Color Gold = new Color(0.95f, 0.72f, 0.29f, 1f);

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly GameObject _prefab;
        private readonly ItemDrop _herb;

        private StudioProp _feast, _herbProp, _pivotProp;
        private GameObject _pivot;
        /// <summary>
        /// False until the herb has been positioned once, so its first shown frame snaps into place
        /// instead of gliding in from a stale position.
        /// </summary>
        private bool _pivotPlaced;
        /// <summary>
        /// Set during the demo so that UpdateHerb leaves the pivot alone.
        /// </summary>
        private bool _ghosting;
        private FeastLevels _levels;
        private Vector3 _center;
        /// <summary>
        /// The smaller horizontal half-extent of the feast, at least 0.02; it is the unit for all
        /// spot and herb sizes.
        /// </summary>
        private float _r;

        /// <summary>
        /// _armed stays false after Begin until the button is seen released, so a click held over
        /// from before does not pour. _down is true only for an armed press.
        /// </summary>
        private bool _running, _finished, _armed, _down;
        private int _spawned;
        /// <summary>
        /// Carries fractional grains between frames.
        /// </summary>
        private float _grainAcc;

        // ----- UI -----
        private GameObject _root;
        private RectTransform _grainLayer;
        private Image _hand;
        private Sprite _icon;
        private UIParticles _particles;
        private HudBar _bar;
        private ResultMarks _marks;
        private Vector2 _mouse;
        private bool _mouseIn;

        private float _tilt = RestTilt;

        private readonly List<Spot> _spots = new List<Spot>();
        private readonly List<Grain> _grains = new List<Grain>();
        /// <summary>
        /// Holds inactive grain images; TakeIcon reuses them and GiveIcon returns them.
        /// </summary>
        private readonly Stack<RectTransform> _pool = new Stack<RectTransform>();
        /// <summary>
        /// One score per closed spot: 1, HalfScore or 0.
        /// </summary>
        private readonly List<float> _res = new List<float>();
        /// <summary>
        /// _next counts down to the next spawn. _endT stays at -1 until Finish, then counts the
        /// time since finishing.
        /// </summary>
        private float _next = CloseDelay, _endT = -1f;

        private FeastSprinkleStep(Studio studio, SurfaceScene table, GameObject prefab, ItemDrop herb)
        {
            _studio = studio;
            _table = table;
            _prefab = prefab;
            _herb = herb;
        }

        /// <summary>
        /// Returns null when an input or the feast prefab is missing, or when Setup fails or
        /// throws. In those cases any props already added are removed first.
        /// </summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, string feastItem, ItemDrop herb)
        {
            if (studio == null || table == null) return null;
            GameObject prefab = FeastTable.FindFeastPrefab(feastItem);
            if (prefab == null) return null;

            FeastSprinkleStep s = new FeastSprinkleStep(studio, table, prefab, herb);
            try
            {
                if (s.Setup())
                {
                    return s;
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Baharat serp kurulamadı: " + ex);
            }
            s.RemoveProps();
            return null;
        }

        /// <summary>
        /// W is the world position on the sprinkle plane, and Need and Got are the grain target and
        /// count. T is the remaining lifetime and Max the full lifetime; Ring and Fill are the
        /// spot's UI images.
        /// </summary>
        private sealed class Spot
        {
            public Vector3 W;
            public int Need, Got;
            public float T, Max;
            public bool Done;
            public Image Ring, Fill;
        }

        /// <summary>
        /// A flying grain, animated in UI space from From to To as T goes from 0 to 1.
        /// </summary>
        private sealed class Grain
        {
            public Vector2 From, To;
            public float T, Spin;
            public RectTransform Img;
        }

        // ================= Balance =================
        public static int SpotCount { get { return Easy.I(Tier.Count(3, 4, 5), 2); } }
        private static float SpotLife { get { return Easy.F(Tier.Time(3.8f), 9f); } }

        // ================= Kurulum =================
        private bool Setup()
        {
            _feast = FeastStudio.Place(_studio, _table, _prefab, FeastFit, 0f, 1f, out _levels, FeastDepthFit);
            if (_feast == null) return false;

            Bounds b = _feast.GetBounds();
            // Takes the x and z from the bounds centre but puts y at 55% of the height; for
            // example, bounds from y 0 to 0.4 give a plane at 0.22.
            _center = new Vector3(b.center.x, b.min.y + b.size.y * SurfaceHeight, b.center.z);
            _r = Mathf.Max(0.02f, Mathf.Min(b.extents.x, b.extents.z));

            _icon = _herb != null ? UIFactory.GetItemIcon(_herb) : null;
            // A failed herb model is logged and dropped rather than treated as fatal. Without a
            // pivot the step falls back to the 2D hand cursor and pours instantly.
            try
            {
                BuildHerb();
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Baharat modeli kurulamadı, el: " + ex.Message);
                RemoveHerb();
            }
            return true;
        }

        private void BuildHerb()
        {
            if (_herb == null) return;
            // Spawns the herb 2 units above the plane; it is then rescaled and hidden until
            // UpdateHerb places it.
            Vector3 here = _studio.ToLocal(_center + Vector3.up * 2f);
            _herbProp = _studio.AddPrefab(_herb.gameObject, here, Quaternion.identity, "FeastHerb");
            if (_herbProp == null) return;

            Transform root = _herbProp.Root.transform;
            Bounds b = _herbProp.GetBounds();
            if (b.size == Vector3.zero) { RemoveHerb(); return; }

            float big = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // Scales the model so its largest dimension becomes 0.45 × _r; for example, _r 0.3 and
            // a model 0.5 long give a factor of 0.27.
            root.localScale = root.localScale * (_r * HerbSize / Mathf.Max(0.001f, big));
            b = _herbProp.GetBounds();

            _pivot = new GameObject("FeastHerbPivot");
            // Puts the pivot at the top of the model's min-x edge, so rotating about the z axis
            // swings the model around that corner like a tipped container.
            _pivot.transform.position = new Vector3(b.min.x, b.max.y, b.center.z);
            // Reparenting with worldPositionStays keeps the model in place while the pivot becomes
            // its rotation centre.
            root.SetParent(_pivot.transform, true);
            _pivotProp = _studio.AddObject(_pivot, "FeastHerbPivot");

            _pivot.SetActive(false);
        }

        private void RemoveHerb()
        {
            if (_studio != null) { _studio.RemoveProp(_herbProp); _studio.RemoveProp(_pivotProp); }
            if (_pivot != null) Object.Destroy(_pivot);
            _herbProp = _pivotProp = null;
            _pivot = null;
        }

        private void RemoveProps()
        {
            RemoveHerb();
            if (_studio != null) _studio.RemoveProp(_feast);
            _feast = null;
        }

        private bool MouseSurface(out Vector3 p)
        {
            p = Vector3.zero;
            // Maps the play area to viewport space: (0, AreaY) becomes (0.5, 0.5) and the area's
            // top-right corner (220, 210) becomes (1, 1).
            Vector2 vp = (_mouse - new Vector2(0f, AreaY)) / AreaSize + new Vector2(0.5f, 0.5f);
            Ray ray = _studio.ViewportRay(vp);
            // Intersects the ray with the plane y = _center.y. A near-horizontal ray, or a hit
            // behind the ray origin, gives no point.
            if (Mathf.Abs(ray.direction.y) < 0.001f) return false;
            float d = (_center.y - ray.origin.y) / ray.direction.y;
            if (d <= 0f) return false;
            p = ray.origin + ray.direction * d;
            return true;
        }

        private void UpdateHerb(float dt)
        {
            if (_pivot == null || _ghosting) return;
            // Hides the herb whenever play is inactive or the mouse leaves the area; clearing
            // _pivotPlaced makes its next appearance snap.
            if (!_running || _finished || !_mouseIn)
            {
                _pivot.SetActive(false);
                _pivotPlaced = false;
                return;
            }

            Vector3 hit;
            // If the ray misses, the herb keeps its last pose.
            if (!MouseSurface(out hit)) return;
            Vector3 target = hit + Vector3.up * _r * HoldHeight;
            _pivot.SetActive(true);
            // Smoothing by 1 - exp(-k·dt) makes the follow speed independent of the frame rate.
            _pivot.transform.position = _pivotPlaced
                ? Vector3.Lerp(_pivot.transform.position, target, 1f - Mathf.Exp(-FollowSpeed * dt))
                : target;
            _pivotPlaced = true;
            _tilt = Mathf.Lerp(_tilt, _down ? PourTilt : RestTilt, 1f - Mathf.Exp(-TiltSpeed * dt));
            _pivot.transform.rotation = Quaternion.AngleAxis(_tilt, Vector3.forward);
        }

        /// <summary>
        /// Without a herb model pouring is immediate; with one, grains flow only once the tilt
        /// passes PourStart.
        /// </summary>
        private bool Pouring { get { return _pivot == null || _tilt >= PourStart; } }

        // ================= UI =================
        public void Build(Transform parent)
        {
            _root = new GameObject("FeastSprinkleStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            // Fits the studio view to the same square that the mouse mapping uses.
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(Studio.ShotSide(_feast.GetBounds(), CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();

            GameObject gl = new GameObject("Grains", typeof(RectTransform));
            gl.transform.SetParent(_root.transform, false);
            _grainLayer = (RectTransform)gl.transform;

            _particles = new UIParticles(_root.transform);
            _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white, new Vector2(40f, 40f), Vector2.zero);
            _hand.raycastTarget = false;
            UIFactory.AddOutline(_hand.gameObject, new Color(0f, 0f, 0f, 0.6f));
            _hand.gameObject.SetActive(false);

            float barY = -250f;
            _bar = new HudBar(_root.transform, new Vector2(0f, barY), 300f, 14f, HudBar.GoodFill, null, null);
            // Marks are created only when enabled, so Draw checks them for null.
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, barY - 30f), SpotCount, 0, true);
        }

        public void Begin() { _running = true; _armed = false; }

        private Vector2 UI(Vector3 world) { return _studio.WorldToUI(world); }

        /// <summary>
        /// Projects a world circle on the plane to a screen ellipse by measuring how far r along x
        /// and along z moves in UI space. The radii are floored at 8 and 5, so small or edge-on
        /// spots stay visible and can still be hit.
        /// </summary>
        private void Ellipse(Vector3 c, float r, out Vector2 at, out float rx, out float ry)
        {
            at = UI(c);
            rx = Mathf.Max(8f, Mathf.Abs(UI(c + Vector3.right * r).x - at.x));
            ry = Mathf.Max(5f, Mathf.Abs(UI(c + Vector3.forward * r).y - at.y));
        }

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);

            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out _mouse);
            Vector2 rel = _mouse - new Vector2(0f, AreaY);
            _mouseIn = Mathf.Abs(rel.x) <= AreaSize / 2f && Mathf.Abs(rel.y) <= AreaSize / 2f;

            if (!Input.GetMouseButton(0))
            {
                _armed = true;
            }
            _down = _armed && Input.GetMouseButton(0);

            UpdateHerb(dt);

            if (_running && !_finished) Play(dt);
            // _endT advances only after Finish, so IsFinished waits ResultHold seconds.
            if (_endT >= 0f) _endT += dt;

            Draw(dt);
        }

        private void Play(float dt)
        {
            // Yeni nokta
            _next -= dt;
            // Spawning stops once SpotCount spots have been created.
            if (_next <= 0f && _spawned < SpotCount)
            {
                Vector3 at = _center;
                // Makes up to 30 random tries within 0.7 × _r for a point at least 0.45 × _r from
                // every open spot. Closed spots are ignored, and if every try fails the last
                // sample is used anyway.
                for (int k = 0; k < 30; k++)
                {
                    Vector2 p = Random.insideUnitCircle * _r * SpreadRadius;
                    at = _center + new Vector3(p.x, 0f, p.y);
                    bool ok = true;
                    foreach (Spot s in _spots)
                    {
                        if (s.Done) continue;
                        if ((s.W - at).magnitude < _r * SpotGap)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (ok) break;
                }

                Spot sp = new Spot { W = at, Need = Random.Range(NeedMin, NeedMax + 1), T = SpotLife, Max = SpotLife };
                sp.Fill = PixelArt.Img(_root.transform, PixelArt.Dot, Spice, Vector2.one, Vector2.zero);
                sp.Fill.raycastTarget = false;
                sp.Ring = PixelArt.Img(_root.transform, PixelArt.Ring, RingIdle, Vector2.one, Vector2.zero);
                sp.Ring.raycastTarget = false;
                UIFactory.AddOutline(sp.Ring.gameObject, new Color(0f, 0f, 0f, 0.5f));
                // Moves Fill and then Ring to the front of the root's child list, so they draw
                // beneath the grain layer and the hand.
                sp.Fill.transform.SetSiblingIndex(0);
                sp.Ring.transform.SetSiblingIndex(1);
                _spots.Add(sp);
                _spawned++;
                // Schedules the next spawn in 1 to 1.6 s, scaled by Easy.F(1, 1.5).
                _next = Random.Range(1f, 1.6f) * Easy.F(1f, 1.5f);
                Sfx.Play(SfxKind.Pop, 0.3f, 0.08f);
            }

            // Dökme
            if (_down && _mouseIn && Pouring)
            {
                // At 30 grains per second, a 0.05 s frame adds 1.5: one grain is emitted now and
                // 0.5 is carried. Stopping the pour resets the carry, so resuming does not release
                // a burst.
                _grainAcc += GrainRate * dt;
                // Grains start at the herb's projected pivot when it is shown, or else 36 units
                // above the cursor. They always land near the cursor.
                Vector2 from = _pivot != null && _pivot.activeSelf ? UI(_pivot.transform.position) : _mouse + new Vector2(0f, 36f);
                while (_grainAcc >= 1f)
                {
                    _grainAcc -= 1f;
                    Grain g = new Grain();
                    g.From = from + new Vector2(Random.Range(-6f, 6f), Random.Range(-3f, 3f));
                    g.To = _mouse + new Vector2(Random.Range(-9f, 9f), Random.Range(-5f, 5f));
                    g.Spin = Random.Range(-540f, 540f);
                    g.Img = TakeIcon();
                    _grains.Add(g);
                }
            }
            else _grainAcc = 0f;

            // İniş
            for (int i = _grains.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets landed grains be removed in place.
                Grain g = _grains[i];
                g.T += dt * GrainFall;
                if (g.T >= 1f)
                {
                    Spot hit = null;
                    foreach (Spot s in _spots)
                    {
                        if (s.Done) continue;
                        Vector2 c; float rx, ry;
                        Ellipse(s.W, _r * SpotSize, out c, out rx, out ry);
                        float ex = (g.To.x - c.x) / rx, ey = (g.To.y - c.y) / ry;
                        // Counts a hit when the landing point lies inside the spot's screen
                        // ellipse, with 20% slack on the squared normalised distance (about 1.1
                        // radii). The first matching open spot in spawn order wins.
                        if (ex * ex + ey * ey <= 1.2f) { hit = s; break; }
                    }

                    if (hit != null)
                    {
                        hit.Got++;
                        // An extra pop sounds when the count reaches Need exactly.
                        if (hit.Got == hit.Need) Sfx.Play(SfxKind.Pop, 0.45f, 0.08f);
                    }
                    else _particles.Burst(g.To, 2, Spice, 30f, 20f, 0.3f, 120f, 3f);

                    GiveIcon(g.Img);
                    _grains.RemoveAt(i);
                }
            }

            // Noktalar
            for (int i = 0; i < _spots.Count; i++)
            {
                Spot s = _spots[i];
                if (s.Done) continue;
                s.T -= dt;

                // Overfill is tested first, so it wins even at timeout. At timeout a spot scores 1
                // at Need, HalfScore at 60% of Need (6 of 10), and 0 otherwise. A filled spot also
                // closes at full score as soon as the button is released, provided it is at least
                // CloseDelay old.
                if (s.Got > s.Need * OverFill) Close(s, HalfScore);
                else if (s.T <= 0f) Close(s, s.Got >= s.Need ? 1f : s.Got >= s.Need * 0.6f ? HalfScore : 0f);
                else if (s.Got >= s.Need && !_down && s.T < s.Max - CloseDelay) Close(s, 1f);
            }

            // Finishes once every spot has a result.
            if (_res.Count >= SpotCount) Finish();
        }

        /// <summary>
        /// Marks the spot done, records r and plays feedback by tier: gold for full, a brown burst
        /// for half and a miss sound for zero. It then removes the ring and leaves the fill as a
        /// faint mark, which is invisible for a zero score.
        /// </summary>
        private void Close(Spot s, float r)
        {
            s.Done = true;
            _res.Add(r);
            Vector2 c; float rx, ry;
            Ellipse(s.W, _r * SpotSize, out c, out rx, out ry);
            if (r >= 1f)
            {
                Juice.Golden(_root.transform, c, _icon);
                _particles.Burst(c, 12, Gold, 90f, 90f, 0.5f, 180f, 4f);
            }
            else if (r > 0f)
            {
                Sfx.Play(SfxKind.Pat, 0.6f, 0.08f);
                _particles.Burst(c, 8, new Color(0.48f, 0.35f, 0.16f, 1f), 60f, 60f, 0.4f,
                    180f, 4f);
            }
            else
            {
                Sfx.Play(SfxKind.Miss, 1f, 0.08f);
            }
            if (s.Ring != null) Object.Destroy(s.Ring.gameObject);
            if (s.Fill != null) s.Fill.color = new Color(Spice.r, Spice.g, Spice.b, r > 0f ? 0.45f : 0f);
            s.Ring = null;
        }

        private void Finish()
        {
            // The guard makes repeat calls harmless. Grains still in flight are returned to the
            // pool without being counted.
            if (_finished) return;
            _finished = true;
            _running = false;
            foreach (Grain g in _grains) GiveIcon(g.Img);
            _grains.Clear();
            _endT = 0f;
        }

        private void Draw(float dt)
        {
            foreach (Spot s in _spots)
            {
                Vector2 c; float rx, ry;
                Ellipse(s.W, _r * SpotSize, out c, out rx, out ry);
                // The fill ratio is clamped to 1.5, but the fill's size uses at most 1 of it. It
                // is scaled by 0.92 to stay inside the ring.
                float rate = Mathf.Clamp((float)s.Got / s.Need, 0f, 1.5f);

                if (s.Fill != null)
                {
                    s.Fill.rectTransform.anchoredPosition = c;
                    s.Fill.rectTransform.sizeDelta = new Vector2(rx, ry) * 2f * Mathf.Min(1f, rate) * 0.92f;
                    if (!s.Done) s.Fill.color = new Color(Spice.r, Spice.g, Spice.b, rate > 0f ? 0.9f : 0f);
                }

                if (s.Ring == null) continue;
                float frac = Mathf.Clamp01(s.T / s.Max);
                s.Ring.rectTransform.anchoredPosition = c;
                s.Ring.rectTransform.sizeDelta = new Vector2(rx, ry) * 2f;
                // The ring turns red once Got exceeds Need and green when Got equals Need.
                // Otherwise it uses the idle colour, with alpha falling from 0.95 to 0.35 as the
                // lifetime runs out.
                s.Ring.color = s.Got > s.Need ? RingOver : rate >= 1f ? RingFull : new Color(RingIdle.r, RingIdle.g, RingIdle.b, 0.35f + 0.6f * frac);
            }

            foreach (Grain g in _grains)
            {
                if (g.Img == null) continue;
                float u = Mathf.Clamp01(g.T);
                // x moves linearly but y follows u², so grains drift across and then drop faster,
                // shrinking to 60% of their size.
                g.Img.anchoredPosition = new Vector2(Mathf.Lerp(g.From.x, g.To.x, u), Mathf.Lerp(g.From.y, g.To.y, u * u));
                g.Img.localRotation = Quaternion.Euler(0f, 0f, g.Spin * g.T);
                g.Img.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, u);
            }

            // The 2D hand serves as the cursor only when no herb model exists.
            bool show = _running && !_finished && _mouseIn && _pivot == null;
            _hand.gameObject.SetActive(show);
            if (show)
            {
                _hand.rectTransform.anchoredPosition = _mouse + new Vector2(0f, HandUp);
                _hand.transform.SetAsLastSibling();
            }

            float sum = 0f;
            foreach (float r in _res) sum += r;
            // The bar shows points over SpotCount; for example, 2 full spots and 1 half spot out
            // of 4 give 0.625.
            if (_bar != null) _bar.Set(sum / Mathf.Max(1, SpotCount));
            if (_marks != null)
            {
                int full = 0, half = 0, nil = 0;
                foreach (float r in _res)
                {
                    if (r >= 1f) full++;
                    else if (r > 0f) half++;
                    else nil++;
                }
                // Passes the marks the number of scoring spots, the full ones and the zeros.
                _marks.Sync(full + half, full, nil, 0);
                _marks.Tick(dt);
            }
        }

        private RectTransform TakeIcon()
        {
            // Returns null before Build has created the grain layer; GiveIcon and Draw skip a null
            // image.
            if (_grainLayer == null) return null;
            if (_pool.Count > 0) { RectTransform p = _pool.Pop(); p.gameObject.SetActive(true); return p; }

            // Uses the herb's item icon, or a small dot when there is no icon.
            Image g = _icon != null
                ? UIFactory.CreateIcon(_grainLayer, _icon, new Vector2(GrainIcon, GrainIcon), Vector2.zero)
                : PixelArt.Img(_grainLayer, PixelArt.Dot, Spice, new Vector2(5f, 5f), Vector2.zero);
            g.raycastTarget = false;
            return g.rectTransform;
        }

        private void GiveIcon(RectTransform rt)
        {
            if (rt == null) return;
            rt.gameObject.SetActive(false);
            _pool.Push(rt);
        }

        // ================= Ghost =================
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // The demo runs only before Begin.
            if (_root == null || _running) return;

            float cycle = GhostHand.Loop(t, 2.6f);
            // Pours while the loop value lies between 0.4 and 1.9, with the herb swaying ±0.25 ×
            // _r along x.
            bool phase = cycle > CloseDelay && cycle < 1.9f;
            Vector3 at = _center + Vector3.right * _r * 0.25f * Mathf.Sin(t * 1.3f);

            if (_pivot != null)
            {
                // _ghosting stops UpdateHerb from hiding the pivot during the demo.
                _ghosting = true;
                _pivot.SetActive(true);
                _pivot.transform.position = at + Vector3.up * _r * HoldHeight;
                _tilt = Mathf.Lerp(_tilt, phase ? PourTilt : RestTilt, 1f - Mathf.Exp(-TiltSpeed * dt));
                _pivot.transform.rotation = Quaternion.AngleAxis(_tilt, Vector3.forward);
            }

            hand.Set((RectTransform)_root.transform, UI(at), phase);
        }

        public void GhostEnd()
        {
            // Resets the demo pose, so real play starts from rest and the herb snaps on its first
            // placement.
            _ghosting = false;
            _tilt = RestTilt;
            _pivotPlaced = false;
            if (_pivot != null) _pivot.SetActive(false);
        }

        // ================= Sonuç =================
        public bool IsFinished { get { return _finished && _endT >= ResultHold; } }
        /// <summary>
        /// Success needs at least half of the maximum; for example, 4 spots need 2 points.
        /// </summary>
        public bool Succeeded { get { return _finished && Points >= MaxPoints * 0.5f; } }
        public float Points { get { float sum = 0f; foreach (float r in _res) sum += r; return sum; } }
        public float MaxPoints { get { return SpotCount; } }

        public void Dispose()
        {
            // Each part is null-checked, so disposal also works after a partial setup.
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _spots.Clear(); _grains.Clear(); _pool.Clear();
        }
    }
}
