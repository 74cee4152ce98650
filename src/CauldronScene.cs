/*
 * Builds a cauldron scene inside a Studio from a crafting station and runs a stirring minigame
 * over it. CauldronScene.Build clones the station's prefab and adds a nearby fireplace, or a
 * fire_pit when none resolves, placed in the station's own frame. It then measures the bounds used
 * for framing, finds the pot's mouth from its renderers and can add a hidden spice-rack decoration
 * at the edge of the side shot. CauldronStirStep.TryCreate takes such a scene, places a scaled
 * dish on a pivot at the mouth and hides parts above the soup. Build creates the UI, Begin starts
 * the countdown, and Tick, called every frame, turns cursor motion around the projected mouth
 * ellipse into lap progress while it orbits the camera and animates the dish. Dispose undoes Setup
 * and destroys the UI.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Holds the props and measurements of one cauldron setup; Build fills the fields and returns
    /// null instead of a partly built scene.
    /// </summary>
    public class CauldronScene
    {
        /// <summary>
        /// Cloned from the prefab matching the station's name; its bounds become CauldronBounds.
        /// </summary>
        public StudioProp Cauldron;
        /// <summary>
        /// Null when neither a nearby fireplace's prefab nor fire_pit resolves.
        /// </summary>
        public StudioProp Fire;
        /// <summary>
        /// Null unless AddSpiceRack finds a matching prefab with non-empty bounds; it stays hidden
        /// until SetDecorVisible(true).
        /// </summary>
        public StudioProp Decor;
        /// <summary>
        /// Bounds of the cauldron prop alone, used for the mouth estimate and the decor depth.
        /// </summary>
        public Bounds CauldronBounds;
        /// <summary>
        /// The cauldron bounds stretched down to the fire's lowest point; this is what SideShot
        /// frames.
        /// </summary>
        public Bounds FrameBounds;
        /// <summary>
        /// Top centre of the mouth: the top face of the chosen soup renderer, or a height estimated
        /// from CauldronBounds.
        /// </summary>
        public Vector3 MouthCenter;
        /// <summary>
        /// Horizontal mouth radius in world units, as set by FindMouthIn.
        /// </summary>
        public float MouthRadius;

        public Vector3 MouthWorld => MouthCenter;

        /// <summary>
        /// Fallback mouth height as a fraction of the cauldron box height, measured up from its
        /// bottom.
        /// </summary>
        const float MouthHeightFraction = 0.52f;
        /// <summary>
        /// Camera pitch in degrees passed to Studio.ShotSide.
        /// </summary>
        const float SidePitch = 18f;
        // Süs (baharat rafı): yan kadrajdaki boşluğa oturması için görünür
        // oran ve kazanın arkasına kaydırma payı.
        const float DecorVisible = 0.6f;
        const float DecorBehind = 0.8f;
        /// <summary>
        /// Yaw in degrees given to the rack when it is spawned.
        /// </summary>
        const float DecorYaw = -20f;

        /// <summary>
        /// Recomputed from FrameBounds on every read; AddSpiceRack reads it so the decor lands in
        /// this same view.
        /// </summary>
        public StudioShot SideShot => Studio.ShotSide(FrameBounds, SidePitch, 0.0f, 1.0f);

        /// <summary>
        /// Hiding also hides the decor, but showing leaves the decor as it was, so callers turn it
        /// on separately.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (Cauldron != null) Cauldron.SetActive(visible);
            if (Fire != null) Fire.SetActive(visible);
            if (!visible) SetDecorVisible(false);
        }

        public void SetDecorVisible(bool visible)
        {
            if (Decor != null) Decor.SetActive(visible);
        }

        // Baharat rafı: adında "spice" geçen ilk Piece'li prefab, yan kadrajdaki
        // boşluğa — kazanın arkasına taşarak — yerleştirilir.
        void AddSpiceRack(Studio studio)
        {
            // The first match in ZNetScene's prefab order wins; the name test ignores case.
            GameObject rackPrefab = null;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                if (!prefab.name.ToLowerInvariant().Contains("spice")) continue;
                if (prefab.GetComponent<Piece>() == null) continue;
                rackPrefab = prefab;
                break;
            }
            // With no match, Decor stays null and the scene is unchanged.
            if (rackPrefab == null) return;

            Decor = studio.AddPrefab(rackPrefab, Vector3.zero,
                Quaternion.Euler(0f, DecorYaw, 0f), "SpiceRack");
            if (Decor == null) return;
            var b = Decor.GetBounds();
            // Zero-size bounds give nothing to position against, so the prop is removed again.
            if (b.size == Vector3.zero)
            {
                studio.RemoveProp(Decor);
                Decor = null;
                return;
            }

            // Placement works in the side shot's camera space; tanHalf comes from the shot's field
            // of view, e.g. 60° gives about 0.577.
            var shot = SideShot;
            float tanHalf = Mathf.Tan(shot.Fov * 0.5f * Mathf.Deg2Rad);
            // Depth is the cauldron centre's distance along the camera's forward axis plus
            // DecorBehind.
            float depth = Vector3.Dot(CauldronBounds.center - shot.Position,
                    shot.Rotation * Vector3.forward) + DecorBehind;
            // Half the view extent at that depth: at depth 5 with tanHalf 0.577 this is about
            // 2.89.
            float halfViewW = depth * tanHalf;

            // x puts the rack's centre 10% of its width inside the right edge, so 40% of its width
            // pokes past it; y puts its top 10% of its height below the same halfViewW value
            // upward.
            float w = b.size.x, h = b.size.y;
            float x = halfViewW - w * 0.1f;
            float y = halfViewW - h * DecorVisible;
            Vector3 target = shot.Position + shot.Rotation * new Vector3(x, y, depth);

            // Shifts the root by the gap between the current bounds centre and the target, so the
            // placement does not depend on where the prefab's pivot sits.
            Decor.Root.transform.position += target - b.center;
            // Built hidden; SetDecorVisible shows it later.
            Decor.SetActive(false);
            Log.Info("[ChefsKiss] Baharat rafı süs olarak eklendi: " + rackPrefab.name);
        }

        /// <summary>
        /// Returns null for missing inputs, an unresolved cauldron prefab, a failed cauldron spawn
        /// or empty cauldron bounds; on the empty-bounds path the cauldron and fire are removed
        /// first.
        /// </summary>
        public static CauldronScene Build(Studio studio, CraftingStation station, bool spiceRack = true)
        {
            if (studio == null || station == null || ZNetScene.instance == null) return null;

            // The cauldron is spawned fresh from the prefab named after the station object, not
            // copied from the live instance.
            var cauldronPrefab = ZNetScene.instance.GetPrefab(Studio.PrefabName(station.gameObject));
            if (cauldronPrefab == null) return null;
            var s = new CauldronScene();
            // Işık referansı ve yoklama noktası istasyonun kendi dönüşüne ve
            // konumuna kurulur.
            studio.LightReference = station.transform.rotation;
            studio.ProbeAnchor = station.transform;
            // Spawned at the origin with no rotation, which is why the fire offset below is
            // expressed in the station's own frame.
            s.Cauldron = studio.AddPrefab(cauldronPrefab, Vector3.zero, Quaternion.identity, "Cauldron");
            if (s.Cauldron == null) return null;

            // Ateş: istasyonun dönüşüne göre yerelleştirilir. Yakında ateş
            // yoksa ateş çukuru kullanılır.
            GameObject firePrefab = null;
            Vector3 firePos = Vector3.zero;
            Quaternion fireRot = Quaternion.identity;
            var fireplace = FindNearbyFire(station);
            if (fireplace != null)
            {
                firePrefab = ZNetScene.instance.GetPrefab(Studio.PrefabName(fireplace.gameObject));
                // The inverse station rotation turns world offsets into station-local ones; a fire
                // 1 m east of a station yawed 90° ends up 1 m along local forward.
                var invRot = Quaternion.Inverse(station.transform.rotation);
                firePos = invRot * (fireplace.transform.position - station.transform.position);
                fireRot = invRot * fireplace.transform.rotation;
            }
            // Also reached when a fireplace was found but its prefab name did not resolve.
            if (firePrefab == null)
            {
                firePrefab = ZNetScene.instance.GetPrefab("fire_pit");
                firePos = Vector3.zero; // ateş çukuru kazanın merkezinde
                fireRot = Quaternion.identity;
            }
            if (firePrefab != null)
            {
                s.Fire = studio.AddPrefab(firePrefab, firePos, fireRot, "Fire");
                Studio.DisableFireGlow(s.Fire);
            }

            // A zero size here means no renderable content, which the framing below cannot use.
            s.CauldronBounds = s.Cauldron.GetBounds();
            if (s.CauldronBounds.size == Vector3.zero)
            {
                studio.RemoveProp(s.Cauldron);
                studio.RemoveProp(s.Fire);
                return null;
            }

            // Bounds is a struct, so FrameBounds starts as a copy and Encapsulate leaves
            // CauldronBounds unchanged.
            s.FrameBounds = s.CauldronBounds;
            if (s.Fire != null)
            {
                var fb = s.Fire.GetBounds();
                // Ateşin yalnızca alt yüksekliği katılır; yatay yayılım
                // kazanla sınırlı kalır.
                if (fb.size != Vector3.zero)
                    s.FrameBounds.Encapsulate(new Vector3(
                        s.CauldronBounds.center.x, fb.min.y, s.CauldronBounds.center.z));
            }

            s.FindMouth();
            // Runs after FrameBounds is final, because AddSpiceRack reads SideShot, which is built
            // from it.
            if (spiceRack) s.AddSpiceRack(studio);
            return s;
        }

        /// <summary>
        /// Writes straight into MouthCenter and MouthRadius; Cauldron and CauldronBounds must
        /// already be set.
        /// </summary>
        void FindMouth()
            => FindMouthIn(Cauldron.Root, CauldronBounds, out MouthCenter, out MouthRadius);

        // En geniş yatay yüzey kazanın ağzıdır (ekranda elips görünür); bulunamazsa
        // modelin kutusundan tahmin edilir.
        internal static bool FindMouthIn(GameObject root, Bounds cb,
            out Vector3 center, out float radius)
        {
            Renderer best = null;
            float bestArea = 0f;
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                // Disabled or inactive renderers are skipped, so only visible surfaces can count
                // as the mouth.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer) continue;
                var b = r.bounds;
                // Horizontal is the larger footprint side, compared against 10% of the cauldron's
                // X width.
                float horizontal = Mathf.Max(b.size.x, b.size.z);
                if (horizontal < cb.size.x * 0.1f) continue; // ince aksesuar
                if (b.size.y > horizontal * 0.25f) continue; // dik şeyler (ıstaka, borular)
                // Height of the renderer centre as a fraction of the box, guarded against a
                // near-zero height: a box from y=0 to 2 with a centre at 1.2 gives 0.6, which
                // passes.
                float rel = (b.center.y - cb.min.y) / Mathf.Max(0.01f, cb.size.y);
                if (rel < 0.2f || rel > 0.85f) continue; // zemin taban, kenarlar değil
                // A tie keeps the earlier renderer, since only a strictly larger X-by-Z area
                // replaces it.
                float area = b.size.x * b.size.z;
                if (area > bestArea) { bestArea = area; best = r; }
            }
            if (best != null)
            {
                var b = best.bounds;
                // The centre sits on the renderer's top face; the radius is half its larger side
                // plus 10%, so a 1.0 m wide surface gives 0.55 m.
                center = new Vector3(b.center.x, b.max.y, b.center.z);
                radius = Mathf.Max(b.size.x, b.size.z) * 0.5f * 1.1f;
                Log.Info("[ChefsKiss] Kazanın ağzı çorba yüzeyinden bulundu: " + best.name
                    + " (yarıçap " + radius.ToString("0.00") + " m)");
                return true;
            }
            // The fallback uses 52% of the box height and half the X half-extent, so a 2 m wide
            // box gives a 0.5 m radius.
            center = new Vector3(cb.center.x, cb.min.y + cb.size.y * MouthHeightFraction, cb.center.z);
            radius = cb.extents.x * 0.5f;
            Log.Info("[ChefsKiss] Kazanın ağzı modelin kutusundan tahmin edildi");
            return false;
        }

        /// <summary>
        /// Returns the closest Fireplace whose collider, or any collider under it, lies within 3
        /// units of the station, measured to the fireplace's own transform; null if none.
        /// </summary>
        internal static Fireplace FindNearbyFire(Component station)
        {
            Fireplace best = null;
            float bestDistance = float.MaxValue;
            Vector3 center = station.transform.position;
            foreach (var col in Physics.OverlapSphere(center, 3f))
            {
                if (col == null) continue;
                var fire = col.GetComponentInParent<Fireplace>();
                if (fire == null) continue;
                float d = Vector3.Distance(center, fire.transform.position);
                if (d < bestDistance) { bestDistance = d; best = fire; }
            }
            return best;
        }
    }

    // Kazanda karıştırma: ekranda ağzın elipsi çizilir, fareyle kaşık halka
    // içinde döndürülür. Süre Tick(deltaTime) ile kare hızından bağımsız ölçülür.
    public class CauldronStirStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// The largest per-frame angle change, in radians, that still counts as stirring.
        /// </summary>
        const float MaxAngleStep = 1.2f;
        /// <summary>
        /// The camera looks down at 70°; over the whole stir it orbits 30° and moves 12% closer,
        /// and the first shot blends in with 0.6 passed to SetShot.
        /// </summary>
        const float CameraPitch = 70f;
        const float CameraOrbit = 30f;
        const float CameraZoomIn = 0.12f;
        const float CameraBlend = 0.6f;
        const float MouthScale = 1f;
        /// <summary>
        /// The dish's larger horizontal side is scaled to 80% of the mouth diameter, and its top
        /// sits 8% of the radius above the mouth.
        /// </summary>
        const float DishFill = 0.8f;
        const float DishAboveSoup = 0.08f;
        /// <summary>
        /// In units of the mouth ellipse, the ring is drawn from 1 to 1.5, but input counts
        /// anywhere from 0.45 to 2.3, so the cursor may stray well outside the drawn band.
        /// </summary>
        internal const float RingInner = 1f;
        internal const float RingOuter = 1.5f;
        internal const float GraceInner = 0.45f;
        internal const float GraceOuter = 2.3f;
        /// <summary>
        /// Framing margin around the outer ring in MakeShot, and also the radius of the demo path
        /// in GhostTick.
        /// </summary>
        const float ViewMargin = 1.25f;
        const float AreaSize = 420f;
        const float AreaY = -10f;

        static readonly Color RingIdle = new Color(0.55f, 0.55f, 0.50f, 0.30f);
        static readonly Color RingIn = new Color(0.39f, 0.60f, 0.13f, 0.40f);
        static readonly Color RingOut = new Color(0.89f, 0.29f, 0.29f, 0.35f);
        static readonly Color ArcColor = new Color(0.94f, 0.62f, 0.15f, 0.9f);
        static readonly Color DoneColor = new Color(0.45f, 0.85f, 0.35f, 0.9f);

        /// <summary>
        /// Shared by all instances and built lazily on first use.
        /// </summary>
        static Sprite _ringSprite;
        static Sprite _discSprite;

        readonly Studio _studio;
        readonly CauldronScene _scene;
        StudioProp _dish;
        /// <summary>
        /// The dish hangs under this pivot, so AnimateDish can rotate, lift and pulse it without
        /// touching the dish's own transform.
        /// </summary>
        GameObject _dishPivot;
        Quaternion _dishBaseRot;
        float _baseDishY;
        float _potRadius;
        Vector3 _mouth;

        GameObject _root;
        RectTransform _rootRT;
        Image _ringBg, _lapDone, _arc, _spoonImg;
        RectTransform _ringBgRT, _lapDoneRT, _arcRT, _marker, _spoon;
        Text _info;
        Vector2 _center;
        float _ax = 1f, _by = 1f;
        /// <summary>
        /// Renderers Setup disabled; Cleanup re-enables exactly these.
        /// </summary>
        readonly System.Collections.Generic.List<Renderer> _hiddenAbove
            = new System.Collections.Generic.List<Renderer>();

        static float RequiredLaps => Easy.F(2f, 1f);
        /// <summary>
        /// The first choice multiplies the per-lap time by RequiredLaps.
        /// </summary>
        static float TimeLimit => Easy.F(Tier.StirLapTime * RequiredLaps, 30f);

        /// <summary>
        /// Read once at construction; the countdown only runs while _running is set and _finished
        /// is not.
        /// </summary>
        float _timeLeft = TimeLimit;
        bool _running, _finished, _success;
        bool _inRing;
        float _progress; // dönülen toplam açı (radyan)
        /// <summary>
        /// Null whenever the cursor is outside the grace band, so re-entering starts a fresh
        /// measurement instead of counting the jump.
        /// </summary>
        float? _lastAngle;
        /// <summary>
        /// Smoothed stirring speed in radians per second, used only for the dish wobble.
        /// </summary>
        float _speed;
        float _time;
        /// <summary>
        /// Set to 1 on each new lap and decayed in Tick; it drives the dish hop and pulse.
        /// </summary>
        float _bounce;
        int _lapsShown;

        /// <summary>
        /// Private, so every instance has been through TryCreate and Setup.
        /// </summary>
        CauldronStirStep(Studio studio, CauldronScene scene)
        {
            _studio = studio;
            _scene = scene;
        }

        /// <summary>
        /// An exception and a false from Setup are handled the same way: Cleanup removes whatever
        /// was built and null is returned.
        /// </summary>
        public static CauldronStirStep TryCreate(Studio studio, CauldronScene scene, ItemDrop dish)
        {
            if (studio == null || scene == null || dish == null) return null;
            var step = new CauldronStirStep(studio, scene);
            try
            {
                if (step.Setup(dish)) return step;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] 3D karıştırma kurulamadı: " + e);
            }
            step.Cleanup();
            return null;
        }

        /// <summary>
        /// For example, 2 laps is 4π, about 12.57 rad.
        /// </summary>
        float TotalAngle => RequiredLaps * Mathf.PI * 2f;
        float Fraction => Mathf.Clamp01(_progress / TotalAngle);

        bool Setup(ItemDrop dishItem)
        {
            _scene.SetVisible(true);

            // Ağız ve yarıçap sahnedeki kazandan alınır.
            _mouth = _scene.MouthCenter;
            // Clamped to 5 cm so a degenerate mouth still gives a usable ring and camera distance.
            _potRadius = Mathf.Max(0.05f, _scene.MouthRadius * MouthScale);

            // Tabak yatırılır ve ağza sığacak şekilde ölçeklenir.
            _dish = _studio.AddPrefab(dishItem.gameObject,
                _studio.ToLocal(_mouth + Vector3.up * 2f), Quaternion.identity, "Dish");
            if (_dish == null) return false;

            var t = _dish.Root.transform;
            var orig = _dish.GetBounds();
            if (orig.size == Vector3.zero) return false;
            // Lays the dish flat by turning its thinnest axis upright: a thin X rotates 90° about
            // Z and a thin Z rotates 90° about X; if Y is already thinnest, nothing changes.
            if (orig.size.x < orig.size.y && orig.size.x <= orig.size.z)
                t.rotation = Quaternion.Euler(0f, 0f, 90f) * t.rotation;
            else if (orig.size.z < orig.size.y && orig.size.z < orig.size.x)
                t.rotation = Quaternion.Euler(90f, 0f, 0f) * t.rotation;

            var b = _dish.GetBounds();
            // With a 0.5 m radius and a 0.4 m wide dish: 0.5 × 2 × 0.8 / 0.4 = 2, then clamped to
            // between 0.05 and 30.
            float scale = Mathf.Clamp(_potRadius * 2f * DishFill
                    / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z)), 0.05f, 30f);
            t.localScale = t.localScale * scale;

            // Tabak, ağzın ortasındaki bir pivota bağlanır; dönme ve salınım
            // bu pivot üzerinden yapılır.
            b = _dish.GetBounds();
            float baseY = _mouth.y + _potRadius * DishAboveSoup;
            // The dish's bounds centre is moved half its height below baseY, so its top sits at
            // baseY and the pivot is at its centre.
            var pivotTarget = new Vector3(_mouth.x, baseY - b.size.y * 0.5f, _mouth.z);
            t.position += pivotTarget - b.center;
            _dishPivot = new GameObject("DishPivot");
            _dishPivot.layer = Studio.Layer;
            _dishPivot.transform.SetParent(_studio.Root, false);
            _dishPivot.transform.position = pivotTarget;
            // Keeping world position means later pivot rotations turn the dish about its own
            // centre.
            t.SetParent(_dishPivot.transform, true);
            _dishBaseRot = _dishPivot.transform.rotation;
            // AnimateDish offsets around this height and rotation instead of accumulating changes.
            _baseDishY = pivotTarget.y;

            // Çorba yüzeyinin üzerindeki parçalar (efektler hariç) görüşü
            // kapatmasın diye saklanır; Cleanup geri açar.
            if (_scene.Cauldron != null && _scene.Cauldron.Root != null)
                foreach (var r in _scene.Cauldron.Root.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                    // Parts with any bit at or below 10% of the radius above the mouth stay
                    // visible; only parts entirely above are hidden.
                    if (r.bounds.min.y <= _mouth.y + _potRadius * 0.1f) continue;
                    r.enabled = false;
                    _hiddenAbove.Add(r);
                }
            return true;
        }

        /// <summary>
        /// Runs both from TryCreate on failure and from Dispose; the null checks let it follow a
        /// partial Setup.
        /// </summary>
        void Cleanup()
        {
            foreach (var r in _hiddenAbove)
                if (r != null) r.enabled = true;
            _hiddenAbove.Clear();
            if (_studio != null) _studio.RemoveProp(_dish);
            if (_dishPivot != null) Object.Destroy(_dishPivot);
            _dish = null;
            _dishPivot = null;
        }

        /// <summary>
        /// The distance fits the outer ring with margin into the field of view: a radius of 0.5
        /// needs 0.5 × 1.5 × 1.25 = 0.9375 over tan(half FOV), and a zoom below 1 moves closer.
        /// </summary>
        StudioShot MakeShot(float orbit, float zoom)
        {
            float vFov = Studio.DefaultFov;
            float fitDistance = _potRadius * RingOuter * ViewMargin
                / Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad) * zoom;
            // The camera is pulled back from the mouth along its rotated forward axis, and the
            // backdrop sits 6 radii beyond the mouth.
            var rot = Quaternion.Euler(CameraPitch, orbit, 0f);
            return new StudioShot
            {
                Position = _mouth - rot * Vector3.forward * fitDistance,
                Rotation = rot,
                Fov = vFov,
                BackdropDistance = fitDistance + _potRadius * 6f,
            };
        }

        // Ekranda elipsin boyutu yörüngeyle birlikte değişir.
        void UpdateEllipse(float orbit)
        {
            var q = Quaternion.Euler(0f, orbit, 0f);
            var right = q * Vector3.right;
            var fwd = q * Vector3.forward;
            // Four rim points are projected along the orbit's own right and forward axes. Their
            // spans give the on-screen semi-axes, clamped to at least 5 UI units so the
            // cursor normalization in Tick never divides by zero.
            var l = _studio.WorldToUI(_mouth - right * _potRadius);
            var r = _studio.WorldToUI(_mouth + right * _potRadius);
            var bk = _studio.WorldToUI(_mouth - fwd * _potRadius);
            var fr = _studio.WorldToUI(_mouth + fwd * _potRadius);
            // The x centre comes from the left/right pair and the y centre from the back/front
            // pair.
            _center = new Vector2((l.x + r.x) * 0.5f, (bk.y + fr.y) * 0.5f);
            _ax = Mathf.Max(5f, Mathf.Abs(r.x - l.x) * 0.5f);
            _by = Mathf.Max(5f, Mathf.Abs(fr.y - bk.y) * 0.5f);
        }

        /// <summary>
        /// Must run before Begin, which needs the spoon image; Tick does nothing until this sets
        /// _root.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("CauldronStirStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRT = (RectTransform)_root.transform;
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(MakeShot(0f, 1f), CameraBlend);
            _studio.Show();
            UpdateEllipse(0f);

            // Creation order is draw order: the idle ring, a faint full ring once a lap is done,
            // then the radial arc filling clockwise from the top.
            _ringBg = CreateRingImage(RingSprite, RingIdle, out _ringBgRT);
            _lapDone = CreateRingImage(RingSprite,
                new Color(ArcColor.r, ArcColor.g, ArcColor.b, 0.35f), out _lapDoneRT);
            _lapDone.gameObject.SetActive(false);

            _arc = CreateRingImage(RingSprite, ArcColor, out _arcRT);
            _arc.type = Image.Type.Filled;
            _arc.fillMethod = Image.FillMethod.Radial360;
            _arc.fillOrigin = (int)Image.Origin360.Top;
            _arc.fillClockwise = true;
            _arc.fillAmount = 0f;

            // A small square turned 45° into a diamond, marking the top of the ring where the arc
            // starts.
            var marker = UIFactory.CreateImage(_root.transform, Color.white,
                new Vector2(10f, 10f), Vector2.zero);
            marker.GetComponent<Image>().raycastTarget = false;
            marker.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            _marker = (RectTransform)marker.transform;

            var spoon = UIFactory.CreateImage(_root.transform, Color.white,
                new Vector2(18f, 18f), Vector2.zero);
            _spoonImg = spoon.GetComponent<Image>();
            _spoonImg.sprite = DiscSprite;
            _spoonImg.raycastTarget = false;
            _spoon = (RectTransform)spoon.transform;
            // Hidden until Begin or the demo shows it.
            _spoon.gameObject.SetActive(false);

            _info = UIFactory.CreateText(_root.transform, "", 20,
                TextAnchor.MiddleCenter, Color.white, new Vector2(0f, -242f),
                new Vector2(480f, 30f));

            LayoutRing();
            UpdateVisuals();
        }

        Image CreateRingImage(Sprite sprite, Color color, out RectTransform rt)
        {
            var o = UIFactory.CreateImage(_root.transform, color,
                Vector2.one, Vector2.zero);
            var img = o.GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            rt = (RectTransform)o.transform;
            return img;
        }

        void LayoutRing()
        {
            // The images span the outer ring, and the sprite's hole is RingInner/RingOuter of
            // that, so the visible band covers 1 to 1.5 ellipse units.
            var size = new Vector2(_ax * RingOuter * 2f, _by * RingOuter * 2f);
            foreach (var rt in new[] { _ringBgRT, _lapDoneRT, _arcRT })
            {
                rt.anchoredPosition = _center;
                rt.sizeDelta = size;
            }
            _marker.anchoredPosition = _center + new Vector2(0f, _by * RingOuter + 10f);
        }

        // ---- Gösterim demosu (IGhostDemo) --------------------------------

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Moves the spoon along an ellipse at 1.25 times the mouth axes, starting at the top
            // and turning clockwise once per 1.6 units of t; _progress is not touched.
            if (_root == null) return;
            const float revolutions = 1.6f;
            float angle = Mathf.PI * 0.5f - t * Mathf.PI * 2f / revolutions;
            float scale = ViewMargin;
            var local = _center + new Vector2(
                Mathf.Cos(angle) * _ax * scale, Mathf.Sin(angle) * _by * scale);
            _spoon.gameObject.SetActive(true);
            _spoon.anchoredPosition = local;
            hand.Set(_rootRT, local, false);
        }

        public void GhostEnd()
        {
            // Leaves the spoon visible if the real stir has already begun.
            if (!_running && _spoon != null) _spoon.gameObject.SetActive(false);
        }

        public void Begin()
        {
            _running = true; // sayaç ve karıştırma bu anda başlar
            _spoon.gameObject.SetActive(true);
        }

        public void Tick(float deltaTime)
        {
            if (_root == null) return;
            // _time advances even when idle, because the dish wobble uses it.
            _time += deltaTime;

            if (_running && !_finished)
            {
                _timeLeft -= deltaTime;

                // Kamera ilerlemeyle birlikte çorba etrafında döner ve hafifçe
                // yaklaşır.
                float orbit = Fraction * CameraOrbit;
                // A blend of 0 applies the new shot at once, so the camera tracks progress frame
                // by frame.
                _studio.SetShot(MakeShot(orbit, 1f - Fraction * CameraZoomIn), 0f);
                UpdateEllipse(orbit);
                LayoutRing();

                // Kaşık doğrudan farenin konumuna oturur.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT,
                    Input.mousePosition, null, out var p);
                _spoon.anchoredPosition = p;

                // Konum elipse göre normalize edilir; yalnızca halka payı içinde
                // dönülen açı ilerleme sayılır, fazla büyük sıçramalar yok sayılır.
                var d = p - _center;
                // Dividing by the semi-axes maps the ellipse to a unit circle: a cursor at (_ax,
                // 0) from the centre gives m = 1.
                float nx = d.x / _ax, ny = d.y / _by;
                float m = Mathf.Sqrt(nx * nx + ny * ny);
                _inRing = m >= GraceInner && m <= GraceOuter;

                float prevProgress = _progress;
                if (_inRing)
                {
                    float angle = Mathf.Atan2(ny, nx);
                    if (_lastAngle.HasValue)
                    {
                        float delta = Mathf.DeltaAngle(
                            _lastAngle.Value * Mathf.Rad2Deg, angle * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                        // Steps of 1.2 rad (about 69°) or more between frames count as jumps and
                        // add nothing; the angle is still stored below, so the next frame
                        // measures from the new position.
                        if (Mathf.Abs(delta) < MaxAngleStep)
                            _progress = Mathf.Max(0f, _progress - delta);
                    }
                    _lastAngle = angle;
                }
                else
                {
                    _lastAngle = null;
                }

                // Karıştırma hızı: ilerlemenin kare başına değişimi, yumuşatılarak.
                float frameSpeed = deltaTime > 0f
                    ? Mathf.Abs(_progress - prevProgress) / deltaTime : 0f;
                // Exponential smoothing that does not depend on frame rate. At 60 fps, 1 -
                // e^(-8/60) ≈ 0.125 of the gap closes each frame. Outside the running phase the
                // rate is 4 instead of 8, so the speed eases down more slowly.
                _speed = Mathf.Lerp(_speed, frameSpeed,
                    1f - Mathf.Exp(-deltaTime * 8f));

                // Tur sayısı — her tam dönüşte çorbanın kabarması.
                int lap = Mathf.FloorToInt(_progress / (Mathf.PI * 2f));
                // _lapsShown only rises, so unwinding and redoing a lap gives no second bounce.
                if (lap > _lapsShown) { _lapsShown = lap; _bounce = 1f; }

                // Success is checked first, so reaching the total on the last frame wins over
                // running out of time.
                if (_progress >= TotalAngle)
                {
                    Finish(true);
                    Sfx.Play(SfxKind.Ding, 0.7f, 0.08f);
                }
                else if (_timeLeft <= 0f) Finish(false);
            }
            else
            {
                _speed = Mathf.Lerp(_speed, 0f, 1f - Mathf.Exp(-deltaTime * 4f));
            }

            // Decays at 3 per second, so a bounce lasts a third of a second.
            _bounce = Mathf.Max(0f, _bounce - deltaTime * 3f);
            AnimateDish();
            UpdateVisuals();
        }

        // Tabak, hıza bağlı yalpalama hareketiyle ağız içinde gezer: hız düşükken
        // neredeyse durağan, hız yükselince salınır.
        void AnimateDish()
        {
            if (_dishPivot == null) return;
            // Full wobble at 8 rad/s, about 1.27 laps per second.
            float intensity = Mathf.Clamp01(_speed / 8f);
            float pitch = Mathf.Sin(_time * 13f) * 7f * intensity;
            float roll = Mathf.Cos(_time * 11f) * 7f * intensity;
            // The dish turns with progress at half rate: one stir lap turns it 180°.
            float spin = -_progress * Mathf.Rad2Deg * 0.5f;
            _dishPivot.transform.rotation = Quaternion.Euler(pitch, spin, roll) * _dishBaseRot;
            float wander = Mathf.Sin(_time * 9f) * _potRadius * 0.04f * intensity;
            // The bounce decays from 1 to 0 over a third of a second (in Tick). Sin(π·b) rises
            // and falls over that time, lifting the dish by up to 15% of the radius.
            float bounce = Mathf.Sin(_bounce * Mathf.PI) * _potRadius * 0.15f;
            _dishPivot.transform.position = new Vector3(
                _mouth.x, _baseDishY + wander + bounce, _mouth.z);
            // Scales the dish up by as much as 12% at the same moment as the hop.
            float pulse = 1f + Mathf.Sin(_bounce * Mathf.PI) * 0.12f;
            _dishPivot.transform.localScale = new Vector3(pulse, pulse, pulse);
        }

        void Finish(bool success)
        {
            _finished = true;
            _running = false;
            _success = success;
            // Clamped so the HUD never shows negative time after the final frame.
            _timeLeft = Mathf.Max(0f, _timeLeft);
            _spoon.gameObject.SetActive(false);
            UpdateVisuals();
        }

        void UpdateVisuals()
        {
            if (_arc == null) return;
            float twoPi = Mathf.PI * 2f;
            int lapsDone = Mathf.FloorToInt(_progress / twoPi);
            // Lap count for the HUD, capped at RequiredLaps.
            float shown = Mathf.Min(_progress / twoPi, RequiredLaps);

            if (_finished && _success)
            {
                _arc.fillAmount = 1f;
                _arc.color = DoneColor;
                _lapDone.gameObject.SetActive(false);
            }
            else
            {
                // The arc shows only the current lap: 1.5 laps gives a half fill, with the faint
                // full ring behind it.
                _arc.fillAmount = (_progress % twoPi) / twoPi;
                _arc.color = ArcColor;
                _lapDone.gameObject.SetActive(lapsDone >= 1);
            }

            // Grey before Begin and after Finish; green or red while running, depending on the
            // grace band.
            if (!_running) _ringBg.color = RingIdle;
            else _ringBg.color = _inRing ? RingIn : RingOut;

            _spoonImg.color = _inRing ? new Color(0.55f, 0.95f, 0.35f) : new Color(1f, 0.40f, 0.35f);

            string status;
            // The status stays empty before Begin and while the cursor is in the band.
            if (_finished) status = _success ? L.T("cauldronstir.stirred") : L.T("cauldronstir.time_s_up");
            else if (_running && !_inRing) status = L.T("cauldronstir.back_ring");
            else status = "";
            // Reads like "1.3 / 2" laps, then the seconds left with one decimal.
            _info.text = L.T("hud.laps", shown.ToString("0.0") + " / " + RequiredLaps.ToString()) + "    " + L.T("hud.time", L.T("hud.seconds", _timeLeft.ToString("0.0"))) + "    " + status;
        }

        public bool IsFinished => _finished;
        public bool Succeeded => _finished && _success;
        /// <summary>
        /// Half a point per completed lap, capped at RequiredLaps, so 2 finished laps give 1.0.
        /// </summary>
        public float Points =>
            Mathf.Min(RequiredLaps, Mathf.Floor(_progress / (Mathf.PI * 2f))) * 0.5f;
        public float MaxPoints => RequiredLaps * 0.5f;

        /// <summary>
        /// Releases Setup's changes and the UI; the shared sprites are kept for later instances.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>
        /// The hole ratio is 1 / 1.5, about 0.667 of the outer radius.
        /// </summary>
        internal static Sprite RingSprite
            => _ringSprite != null ? _ringSprite : (_ringSprite = MakeRing(256, RingInner / RingOuter));

        internal static Sprite DiscSprite
            => _discSprite != null ? _discSprite : (_discSprite = MakeRing(64, 0f));

        // Yumuşak kenarlı halka sprite'ı üretir; innerRatio 0 ise dolu daire.
        static Sprite MakeRing(int size, float innerRatio)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            float center = size / 2f;
            float innerPx = center * innerRatio;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float radius = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f),
                        new Vector2(center, center));
                    float alpha = Mathf.Clamp01(center - radius);
                    float rim = innerRatio <= 0f ? 1f : Mathf.Clamp01(radius - innerPx);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * rim));
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
