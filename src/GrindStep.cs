/*
 * Runs a grain-grinding minigame by borrowing meshes from the crafting surface: a long pestle, the
 * widest block under it and an optional bowl. It places the grain item on the block and turns
 * mouse circles around a UI ring into grinding progress. TryCreate calls Setup, which must run
 * UseFragments, FindPestle and FindBlockAndBowl in that order, because the block search anchors on
 * the pestle's home and skips the pestle's children. Build makes the overlay and camera shot,
 * Begin starts play, and Tick reads the mouse each frame and feeds Play. Play drives stage
 * progress, the pestle swing and the grain-to-flour scaling, and EndStage grades each stage by its
 * average speed. RemoveProps undoes the scene changes recorded in the hidden-renderer,
 * activated-object and saved-pestle fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // Tahıl ezme adımı: tahıl sahnedeki ezme bloğunun üstüne yerleşir, oyuncu fareyle halkanın
    // etrafında döndükçe tokmak sallanır, tahıl düzleşip un olur.
    public class GrindStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Number of full forward turns that completes one stage; EndStage also divides it by the
        /// stage time to get average speed.
        /// </summary>
        const float RevsPerStage = 3f;
        /// <summary>
        /// Time constant in seconds for smoothing _rps in Play; at dt = 0.016 the blend factor is 1
        /// - exp(-0.016/0.22) ≈ 0.07 per frame.
        /// </summary>
        const float SpeedSmooth = 0.22f;
        /// <summary>
        /// A smoothed speed below -0.15 rev/s (turning the wrong way) refreshes the direction
        /// warning in Play.
        /// </summary>
        const float ReverseWarn = 0.15f;

        // themed colors
        static readonly Color FlourColor = new Color(0.93f, 0.84f, 0.58f, 1f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.29f, 1f);
        static readonly Color Good = new Color(0.49f, 0.91f, 0.49f, 1f);
        static readonly Color Warn = new Color(1f, 0.65f, 0.29f, 1f);
        static readonly Color Bad = new Color(1f, 0.47f, 0.4f, 1f);
        /// <summary>
        /// Size of the studio view area in UI units; AreaY shifts it down and is also added to the
        /// block-anchored ring position in Build.
        /// </summary>
        const float AreaSize = 420f;
        const float AreaY = -10f;
        /// <summary>
        /// Radius in UI units of the circle the arrows orbit on, and of the ghost hand's path.
        /// </summary>
        const float RingRadius = 62f;
        /// <summary>
        /// Used only when neither a block nor a pestle was found: the ring then sits this far right
        /// of the grain's top.
        /// </summary>
        const float RingOffsetX = 120f;
        const float RingBelow = 10f;
        const int ArrowCount = 6;
        const float BarleyMin = 0.14f;      // tahıl boyu aralığı
        const float BarleyMax = 0.24f;
        const float BarleyDepth = 0.3f;
        const float BarleyOnPath = 0.55f;
        static readonly bool RingAtFarEnd = false;      // halka en yakın uçta (oyuncunun yakını)
        /// <summary>
        /// Pestle phase in radians per radian of forward turning; one full turn adds 2π·0.18 ≈ 1.13
        /// rad, so the sine swing repeats about every 5.6 turns.
        /// </summary>
        const float PestleSwing = 0.18f;
        /// <summary>
        /// Fraction of the surface size across the pestle's long axis used as the first swing
        /// amplitude; Setup replaces it with a block-fitted value when a block exists.
        /// </summary>
        const float PestleTravel = 0.16f;
        /// <summary>
        /// Sign linking sideways offset to roll angle in ApplyPestle; flipping it reverses the roll
        /// relative to the motion.
        /// </summary>
        const float RollSign = 1f;

        /// <summary>
        /// Relative size tolerance (25% plus 0.01) for treating a mesh near the chosen pestle as a
        /// duplicate and hiding it.
        /// </summary>
        const float DupSize = 0.25f;
        const float CameraPitch = 40f;
        const float CameraPadding = 0.9f;
        const float CameraBlend = 0.6f;
        /// <summary>
        /// Seconds after Finish before IsFinished reports true, so the result effects stay on
        /// screen.
        /// </summary>
        const float ResultHold = 1.0f;

        /// <summary>
        /// Lowercase substrings that add a flat 10 to a mesh's pestle score.
        /// </summary>
        static readonly string[] PestleWords = { "pestle", "tokmak", "roll", "pin", "masher" };
        /// <summary>
        /// Lowercase substrings that multiply a bowl candidate's score by 4.
        /// </summary>
        static readonly string[] BowlWords = { "bowl", "kase", "cup", "pot" };

        readonly Studio _studio;
        readonly SurfaceScene _surface;
        readonly ItemDrop _item;
        /// <summary>
        /// Renderers this step disabled (LOD bodies and pestle duplicates); RemoveProps re-enables
        /// them.
        /// </summary>
        readonly List<Renderer> _hiddenDups = new List<Renderer>();
        /// <summary>
        /// Objects this step switched on to reveal fragments; RemoveProps switches them off again.
        /// </summary>
        readonly List<GameObject> _activated = new List<GameObject>();

        /// <summary>
        /// Lowercase names that mark a mesh as an LOD body, matched exactly or as a prefix.
        /// </summary>
        static readonly string[] LodNames = { "high", "low", "lod" };
        // kırılma parçası ararken bunları atla
        static readonly string[] SkipFragWords = { "floor", "snow" };
        const float FlourHeight = 0.05f;
        /// <summary>
        /// Fractions of the block's x and z footprint that the grain and the flour cover.
        /// </summary>
        const float BarleyCoverX = 0.85f;
        const float BarleyCoverZ = 0.7f;
        /// <summary>
        /// Vertical scale of the grain holder at zero progress; ApplyGrindVisual multiplies it by a
        /// factor that falls from 1 to 0.15.
        /// </summary>
        const float BarleyHeightMul = 1.2f;
        /// <summary>
        /// Parent made only when a block exists; scaling it stretches the grain to the block
        /// footprint and later flattens it without touching the grain's own scale.
        /// </summary>
        GameObject _barleyHolder;
        Renderer _block;                 // ezme tahtası (tespit edilirse)
        StudioProp _barley, _flour;
        /// <summary>
        /// _center is the bottom centre of the grain bounds; _flourBase is where the flour sphere
        /// is placed every frame.
        /// </summary>
        Vector3 _barleyScale, _flourScale, _center, _flourBase;
        /// <summary>
        /// Grain height and its longer horizontal side, read from the bounds after any stretching.
        /// </summary>
        float _barleyH, _barleyLen;
        Bounds _bowl;
        bool _hasBowl;

        /// <summary>
        /// The pestle's original parent and local pose are kept so RemoveProps can reattach it
        /// exactly.
        /// </summary>
        Transform _pestle, _pestleParent;
        Vector3 _pestleLocalPos, _pestleLocalScale;
        Quaternion _pestleLocalRot;
        GameObject _pestlePivot;
        /// <summary>
        /// _pestleHome is the pivot's rest position and _pestleSide is the horizontal direction
        /// across the long axis along which the pestle swings.
        /// </summary>
        Vector3 _pestleAxis, _pestleEnd, _pestleSide, _pestleHome;
        Quaternion _pestleBaseRot;
        float _phase, _pestleRadius, _pestleAmp;

        GameObject _root; Image _ring, _dirIcon; Text _warnText;
        HudBar _clock, _prog;
        ResultMarks _marks;
        UIParticles _particles;
        readonly List<Image> _arrows = new List<Image>();

        /// <summary>
        /// Both points are in the local space of _root's RectTransform, so their difference gives
        /// the mouse angle around the ring.
        /// </summary>
        Vector2 _mouse, _ringCenter;
        int _dir = -1; // -1: saat yönü
        /// <summary>
        /// _stageProg is the current stage's fraction (0 to 1), _stageT counts time since the
        /// stage's first forward move, _rps is the smoothed signed speed, _warnT is the remaining
        /// warning time and _arrowT drives the arrow spin.
        /// </summary>
        float _stageProg, _stageT, _rps, _timeLeft, _warnT, _arrowT;
        float _lastAng;
        /// <summary>
        /// True only if the button was held on the previous frame, so the first held frame never
        /// produces a jump from a stale angle.
        /// </summary>
        bool _hasAng;
        /// <summary>
        /// These are properties, so stage count, speed thresholds and time limit are recomputed at
        /// each read rather than stored.
        /// </summary>
        public static int StageCount { get { return Easy.I(Tier.Count(2, 3, 3), 1); } }
        static float GoldRps { get { return Easy.F(Tier.Speed(1.72f), 0.6f); } }
        static float GoodRps { get { return Easy.F(Tier.Speed(1.04f), 0.35f); } }
        /// <summary>
        /// The time budget grows with stage count: with 3 stages the base value is 4.8333335·3 +
        /// 1.5 = 16 s before the tier and easy-mode adjustments.
        /// </summary>
        static float TotalTime { get { return Easy.F(Tier.Time(4.8333335f * StageCount + 1.5f), 120f); } }

        bool _running, _finished, _stageStarted;
        /// <summary>
        /// Stays -1 until Finish, then counts seconds so IsFinished can wait for ResultHold.
        /// </summary>
        float _endT = -1;
        public bool IsFinished { get { return _finished && _endT >= ResultHold; } }
        /// <summary>
        /// Passing needs half the maximum; with 3 stages that is 1.5, so three 0.5 results pass, as
        /// do two 0.75 results plus a timed-out 0.
        /// </summary>
        public bool Succeeded { get { return _finished && Points >= MaxPoints * 0.5f; } }
        public float Points { get { float s = 0; foreach (var r in _res) s += r; return s; } }
        public float MaxPoints { get { return StageCount; } }
        readonly List<float> _res = new List<float>();

        GrindStep(Studio studio, SurfaceScene surface, ItemDrop item)
        {
            _studio = studio; _surface = surface; _item = item;
        }

        /// <summary>
        /// Returns null for a missing input, or when Setup returns false or throws (the exception
        /// is logged as a warning); the half-built step is then passed to RemoveProps so hidden
        /// renderers and the moved pestle are restored.
        /// </summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene surface, ItemDrop item)
        {
            if (studio == null || surface == null || item == null) return null;
            var s = new GrindStep(studio, surface, item);
            try { if (s.Setup()) return s; }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Havanda ezme kurulamadı: " + e); }
            s.RemoveProps();
            return null;
        }

        /// <summary>
        /// Fails only when the grain cannot be placed or its bounds are empty; a missing pestle,
        /// block or bowl is allowed and only changes the layout.
        /// </summary>
        bool Setup()
        {
            UseFragments();
            FindPestle();
            FindBlockAndBowl();
            _barley = _surface.PlaceItem(_studio, _item.gameObject, "GrindBarley", 2.5f, BarleyMin, BarleyMax, BarleyDepth);
            if (_barley == null) return false;
            var b = _barley.GetBounds();
            if (b.size == Vector3.zero) return false;
            if (_block != null)
            {
                var bb = _block.bounds;
                _barleyHolder = new GameObject("GrindBarleyHolder");
                _barleyHolder.layer = Studio.Layer;
                _barleyHolder.transform.SetParent(_studio.Root, false);
                // The holder starts at the grain's bottom centre and the grain is reparented
                // keeping its world pose, so the holder scales it about its base.
                _barleyHolder.transform.position = new Vector3(b.center.x, b.min.y, b.center.z);
                _barley.Root.transform.SetParent(_barleyHolder.transform, true);
                // Example: a block 1.0 wide and grain 0.2 wide give an x scale of 1.0·0.85/0.2 =
                // 4.25, so the grain spans 85% of the block.
                _barleyHolder.transform.localScale = new Vector3(bb.size.x * BarleyCoverX / Mathf.Max(0.01f, b.size.x), BarleyHeightMul, bb.size.z * BarleyCoverZ / Mathf.Max(0.01f, b.size.z));
                // The holder is then moved onto the block's top face, 0.003 above it.
                _barleyHolder.transform.position = new Vector3(bb.center.x, bb.max.y + 0.003f, bb.center.z);
                // Bounds are read again so the centre and sizes stored below describe the
                // stretched grain.
                b = _barley.GetBounds();
                if (_pestlePivot != null)
                {
                    float gapPlus = RoomAlong(bb, _pestleHome, _pestleSide);
                    float gapMinus = RoomAlong(bb, _pestleHome, -_pestleSide);
                    // Example: 0.3 of room on the plus side and 0.1 on the minus side move the
                    // home 0.1 toward plus, leaving 0.2 on each side.
                    _pestleHome += _pestleSide * ((gapPlus - gapMinus) * 0.5f); // blok içinde ortala
                    // With 0.2 of room each side and a pestle radius of 0.03, the amplitude
                    // becomes 0.2 - 0.033 = 0.167, never below 0.02.
                    _pestleAmp = Mathf.Max(0.02f, (gapPlus + gapMinus) * 0.5f - _pestleRadius * 1.1f);
                    ApplyPestle();
                }
            }
            // Kept for the no-block path, where ApplyGrindVisual scales the grain itself.
            _barleyScale = _barley.Root.transform.localScale;
            _center = new Vector3(b.center.x, b.min.y, b.center.z);
            _barleyH = b.size.y;
            _barleyLen = Mathf.Max(b.size.x, b.size.z);
            MakeFlour();
            Log.Info("[ChefsKiss] Havanda ezme: " + _item.gameObject.name
                + ", tokmak " + (_pestle != null ? _pestle.name : "yok (sadece halka)")
                + (_hiddenDups.Count > 0 ? " (kopyası gizlendi: " + _hiddenDups.Count + ")" : "")
                + ", blok " + (_block != null ? _block.gameObject.name : "yok")
                + ", kap " + (_hasBowl ? "var" : "yok")
                + ", " + StageCount + " bölüm");
            return true;
        }

        // bloğun içinde p'den dir boyunca kenara olan uzaklık (xz düzlemi)
        static float RoomAlong(Bounds bb, Vector3 p, Vector3 dir)
        {
            float d = float.MaxValue;
            if (Mathf.Abs(dir.x) > 0.001f) d = Mathf.Min(d, ((dir.x > 0 ? bb.max.x : bb.min.x) - p.x) / dir.x);
            if (Mathf.Abs(dir.z) > 0.001f) d = Mathf.Min(d, ((dir.z > 0 ? bb.max.z : bb.min.z) - p.z) / dir.z);
            return d == float.MaxValue ? 0f : Mathf.Max(0f, d);
        }

        // LOD gövdesini gizleyip pasif kırılma parçalarını açar
        void UseFragments()
        {
            if (_surface.Piece == null || _surface.Piece.Root == null) return;
            var lodBodies = new List<Renderer>();
            var shatteredList = new List<Renderer>();
            foreach (var m in _surface.Piece.Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m == null) continue;
                var nm = m.gameObject.name.ToLowerInvariant();
                bool lod = false;
                foreach (var w in LodNames)
                    if (nm == w || nm.StartsWith(w)) { lod = true; break; }
                if (lod) { if (m.enabled && m.gameObject.activeInHierarchy) lodBodies.Add(m); continue; }
                bool skip = false;
                foreach (var w in SkipFragWords) if (nm.Contains(w)) { skip = true; break; }
                if (skip) continue;
                if (!m.gameObject.activeInHierarchy) shatteredList.Add(m);
            }
            if (shatteredList.Count < 2 || lodBodies.Count == 0)
            {
                Log.Info("[ChefsKiss] Havan: kırılma parçası kullanılmadı (parça " + shatteredList.Count + ", LOD " + lodBodies.Count + ")");
                return;
            }
            foreach (var m in lodBodies) { m.enabled = false; _hiddenDups.Add(m); }
            var root = _surface.Piece.Root.transform;
            var sb = new StringBuilder("[ChefsKiss] Havan: LOD gizlendi (" + lodBodies.Count + "), açılan parçalar: ");
            foreach (var m in shatteredList)
            {
                // Walks up only to the surface root, activating each inactive ancestor and
                // recording it; the root's own state is left as it is.
                for (var t = m.transform; t != null && t != root; t = t.parent)
                    if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); _activated.Add(t.gameObject); }
                var b = m.bounds;
                sb.Append(m.gameObject.name).Append(" (").Append(b.size.x.ToString("0.00")).Append("x").Append(b.size.y.ToString("0.00")).Append("x").Append(b.size.z.ToString("0.00")).Append(") ");
            }
            Log.Info(sb.ToString());
        }

        void FindPestle()
        {
            if (_surface.Piece == null || _surface.Piece.Root == null) return;
            MeshRenderer best = null; float bestScore = 0f;
            var roleLog = new StringBuilder("[ChefsKiss] Havan parçaları: ");
            float maxOnSurface = Mathf.Max(0.01f, _surface.SurfaceSize.x);
            var meshes = _surface.Piece.Root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var m in meshes)
            {
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) continue;
                var b = m.bounds;
                float[] d = { b.size.x, b.size.y, b.size.z };
                Array.Sort(d);
                roleLog.Append(m.gameObject.name).Append(" (").Append(d[2].ToString("0.00")).Append(") ");
                if (d[2] <= 0f) continue;
                string nm = m.gameObject.name.ToLowerInvariant();
                // The score is elongation: the longest side over the middle side. Name matches and
                // oversize penalties use 10 as a flat bonus or malus.
                float score = d[2] / Mathf.Max(0.001f, d[1]);
                if (d[2] > maxOnSurface * 0.9f) score -= 10f;
                foreach (var w in PestleWords)
                    if (nm.Contains(w)) { score += 10f; break; }
                if (score > bestScore) { bestScore = score; best = m; }
            }
            Log.Info(roleLog.ToString());
            // Since bestScore starts at 0, a mesh with a zero or negative score is never chosen,
            // and one that is only slightly elongated with no name match is rejected by the 1.6
            // limit.
            if (best == null || bestScore < 1.6f || best.bounds.size == Vector3.zero) return;
            var target = best.bounds;
            foreach (var m in meshes)
                if (m != null && m != best && m.enabled && m.gameObject.activeInHierarchy)
                {
                    var d = m.bounds;
                    // A copy must be centred within the target's half diagonal and match every
                    // size within tolerance before it is disabled.
                    if (Vector3.Distance(d.center, target.center) > target.extents.magnitude) continue;
                    if (Mathf.Abs(d.size.x - target.size.x) > target.size.x * DupSize + 0.01f) continue;
                    if (Mathf.Abs(d.size.y - target.size.y) > target.size.y * DupSize + 0.01f) continue;
                    if (Mathf.Abs(d.size.z - target.size.z) > target.size.z * DupSize + 0.01f) continue;
                    m.enabled = false;
                    _hiddenDups.Add(m);
                }
            _pestle = best.transform;
            _pestleParent = _pestle.parent;     // sonra geri alınır
            _pestleLocalPos = _pestle.localPosition;
            _pestleLocalRot = _pestle.localRotation;
            _pestleLocalScale = _pestle.localScale;
            _pestlePivot = new GameObject("GrindPestlePivot");
            _pestlePivot.layer = Studio.Layer;
            _pestlePivot.transform.SetParent(_studio.Root, false);
            _pestlePivot.transform.position = target.center;
            // The pestle keeps its world pose under a pivot at its bounds centre, so rotating the
            // pivot rolls it about its own middle.
            _pestle.SetParent(_pestlePivot.transform, true);
            // The long axis is chosen from x and z only; the vertical length plays no part.
            bool xLonger = target.size.x >= target.size.z;
            _pestleAxis = xLonger ? Vector3.right : Vector3.forward;
            float radius = (xLonger ? target.size.x : target.size.z) * 0.5f;
            Vector3 endDir = xLonger ? Vector3.right : -Vector3.forward;   // halka en yakın uçta (oyuncu tarafı)
            if (RingAtFarEnd) endDir = -endDir;
            // Used by Build as the ring anchor when no block was found.
            _pestleEnd = target.center + endDir * radius;
            _pestleBaseRot = _pestlePivot.transform.rotation;
            _pestleHome = _pestlePivot.transform.position;
            // Up crossed with the axis is horizontal: -z for an x-long pestle, +x for a z-long
            // one.
            _pestleSide = Vector3.Cross(Vector3.up, _pestleAxis).normalized;
            float thick = xLonger ? Mathf.Min(target.size.y, target.size.z) : Mathf.Min(target.size.y, target.size.x);
            // Half the smaller remaining size; ApplyPestle divides the sideways offset by it to
            // get a roll angle.
            _pestleRadius = Mathf.Max(0.01f, thick * 0.5f);
            float maxSurface = xLonger ? _surface.SurfaceSize.z : _surface.SurfaceSize.x;
            _pestleAmp = maxSurface * PestleTravel;
            ApplyPestle();
        }

        // tokmağın altındaki en geniş parça ezme bloğu; bloğun dışındaki yayvan parça kap sayılır
        void FindBlockAndBowl()
        {
            if (_surface.Piece == null || _surface.Piece.Root == null) return;
            float best = 0f; float bestBowlScore = 0f;
            Renderer bowlMesh = null;
            // The pivot centre found by FindPestle, before Setup recentres it, or the surface
            // centre without a pestle.
            Vector3 anchor = _pestlePivot != null ? _pestleHome : _surface.SurfaceCenter;
            foreach (var m in _surface.Piece.Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) continue;
                if (_pestle != null && m.transform.IsChildOf(_pestle)) continue; // tokmak blok değil
                var b = m.bounds;
                if (b.size == Vector3.zero) continue;
                string nm = m.gameObject.name.ToLowerInvariant();
                bool excluded = false;
                foreach (var w in SkipFragWords) if (nm.Contains(w)) { excluded = true; break; }
                if (excluded) continue;
                // A block must contain the anchor in xz and have its top no more than 0.05 above
                // the anchor; the largest footprint among these wins.
                bool covers = anchor.x >= b.min.x && anchor.x <= b.max.x && anchor.z >= b.min.z && anchor.z <= b.max.z && b.max.y <= anchor.y + 0.05f;
                float area = b.size.x * b.size.z;
                if (covers && area > best) { best = area; _block = m; }
            }
            foreach (var m in _surface.Piece.Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy || m == _block) continue;
                if (_pestle != null && m.transform.IsChildOf(_pestle)) continue;
                var b = m.bounds;
                if (b.size == Vector3.zero) continue;
                // Bowl candidates whose centre lies over the block are skipped.
                if (_block != null && b.center.x > _block.bounds.min.x && b.center.x < _block.bounds.max.x && b.center.z > _block.bounds.min.z && b.center.z < _block.bounds.max.z) continue;
                float footprintRatio = b.size.x / Mathf.Max(0.001f, b.size.z);
                // Keeps roughly round, squat shapes: footprint ratio between 0.6 and 1.6 and
                // height no larger than the wider side.
                if (footprintRatio < 0.6f || footprintRatio > 1.6f || b.size.y > Mathf.Max(b.size.x, b.size.z)) continue;
                float score = b.size.x * b.size.z;
                string nmLow = m.gameObject.name.ToLowerInvariant();
                // Example: a 0.3 × 0.3 footprint scores 0.09, or 0.36 when its name contains a
                // bowl word.
                foreach (var w in BowlWords) if (nmLow.Contains(w)) { score *= 4f; break; }
                if (score > bestBowlScore) { bestBowlScore = score; bowlMesh = m; }
            }
            // The bowl's bounds are stored and reported in the setup log.
            if (bowlMesh != null) { _bowl = bowlMesh.bounds; _hasBowl = true; }
        }

        void MakeFlour()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var oldCol = go.GetComponent<Collider>();
            if (oldCol != null) UnityEngine.Object.Destroy(oldCol);
            var src = _barley.Root.GetComponentInChildren<Renderer>(true);
            if (src != null && src.sharedMaterial != null)
            {
                var mat = new Material(src.sharedMaterial);
                mat.name = "CookingQTE_GrindFlour";
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", FlourColor);
                go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            if (_block != null)
            {
                var bb = _block.bounds;
                // Over a block the flour covers the same 85% × 70% footprint as the grain; its
                // base height 0.1 is scaled by progress later.
                _flourScale = new Vector3(bb.size.x * BarleyCoverX, 0.1f, bb.size.z * BarleyCoverZ);
                _flourBase = new Vector3(bb.center.x, bb.max.y, bb.center.z);
            }
            else
            {
                // Without a block the flour is sized from the grain's own length and height.
                _flourScale = new Vector3(_barleyLen * 1.1f, Mathf.Max(0.01f, _barleyH * 0.9f), _barleyLen * 0.9f);
                _flourBase = _center;
            }
            go.transform.localScale = Vector3.zero;
            go.transform.position = _flourBase;
            _flour = _studio.AddObject(go, "GrindFlour");
        }

        void ApplyPestle()
        {
            if (_pestlePivot == null) return;
            float offset = _pestleAmp * Mathf.Sin(_phase) * _dir;
            _pestlePivot.transform.position = _pestleHome + _pestleSide * offset;
            _pestlePivot.transform.rotation = Quaternion.AngleAxis(RollSign * offset / _pestleRadius * Mathf.Rad2Deg, _pestleAxis) * _pestleBaseRot;
        }

        /// <summary>
        /// Finished stages plus the current fraction, over the stage count. Example: one stage done
        /// and half of the second, out of 3, gives 0.5.
        /// </summary>
        float Progress { get { return (_res.Count + Mathf.Clamp01(_stageProg)) / Mathf.Max(1, StageCount); } }

        void ApplyGrindVisual()
        {
            float p = Mathf.Clamp01(Progress);
            if (_barley != null && _barley.Root != null)
            {
                float hMul = Mathf.Lerp(1f, 0.15f, p);
                if (_barleyHolder != null)
                {
                    var bs = _barleyHolder.transform.localScale;
                    _barleyHolder.transform.localScale = new Vector3(bs.x, BarleyHeightMul * hMul, bs.z);
                }
                else _barley.Root.transform.localScale = new Vector3(_barleyScale.x * Mathf.Lerp(1f, 0.6f, p), _barleyScale.y * hMul, _barleyScale.z * Mathf.Lerp(1f, 0.6f, p));
                // The grain disappears once progress reaches 0.98, leaving only flour.
                _barley.Root.SetActive(p < 0.98f);
            }
            if (_flour != null && _flour.Root != null)
            {
                float s = Mathf.Sqrt(p);
                if (_block != null)
                {
                    _flour.Root.transform.localScale = new Vector3(_flourScale.x * Mathf.Lerp(0.5f, 1f, s), _flourScale.y * p * 0.5f + 0.001f, _flourScale.z * Mathf.Lerp(0.5f, 1f, s));
                }
                else
                {
                    _flour.Root.transform.localScale = new Vector3(_flourScale.x * s, _flourScale.y * s * 0.5f, _flourScale.z * s);
                }
                _flour.Root.transform.position = _flourBase + Vector3.up * 0.002f;
            }
        }

        void RemoveProps()
        {
            if (_studio != null)
            {
                if (_barley != null) _studio.RemoveProp(_barley);
                if (_flour != null) _studio.RemoveProp(_flour);
            }
            if (_pestle != null && _pestleParent != null)
            {
                _pestle.SetParent(_pestleParent, false); // tokmak geri çocuk olsun
                _pestle.localPosition = _pestleLocalPos;
                _pestle.localRotation = _pestleLocalRot;
                _pestle.localScale = _pestleLocalScale;
            }
            foreach (var m in _hiddenDups) if (m != null) m.enabled = true;
            _hiddenDups.Clear();
            // Switching these off hides the fragments again after their LOD bodies were re-enabled
            // above.
            foreach (var g in _activated) if (g != null) g.SetActive(false);
            _activated.Clear();
            if (_barleyHolder != null) UnityEngine.Object.Destroy(_barleyHolder);
            _barleyHolder = null;
            _pestle = null;
            if (_pestlePivot != null) UnityEngine.Object.Destroy(_pestlePivot);
            _pestlePivot = null;
            _barley = _flour = null;
        }

        #region IMinigameStep

        public void Build(Transform parent)
        {
            _root = new GameObject("GrindStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var surfB = _surface.Piece != null
                ? Studio.GetRendererBounds(_surface.Piece.Root)
                : new Bounds(_center, Vector3.one * _barleyLen * 2f);
            surfB.Encapsulate(new Bounds(_center, new Vector3(_barleyLen * 1.6f, _barleyH * 2f, _barleyLen * 1.6f)));
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(Studio.ShotSide(surfB, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();
            Vector2 anchorUi = _block != null ? _studio.WorldToUI(new Vector3(_block.bounds.center.x, _block.bounds.min.y, _block.bounds.min.z)) + new Vector2(0f, AreaY) : _pestlePivot != null ? _studio.WorldToUI(_pestleEnd) : _studio.WorldToUI(_center + UnityEngine.Vector3.up * _barleyH) + new Vector2(RingOffsetX, 0f);
            anchorUi.x = Mathf.Clamp(anchorUi.x, -138f, 138f);
            anchorUi.y = Mathf.Clamp(anchorUi.y, -148f, 128f);
            _ringCenter = anchorUi;

            _ring = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.95f, 0.84f, 0.55f), new Vector2(124f, 124f), _ringCenter);
            _ring.raycastTarget = false;
            UIFactory.AddOutline(_ring.gameObject, new Color(0f, 0f, 0f, 0.6f));
            for (int i = 0; i < ArrowCount; i++)
            {
                var a = PixelArt.Img(_root.transform, PixelArt.Arrow, Gold, new Vector2(18f, 18f), _ringCenter);
                a.raycastTarget = false;
                UIFactory.AddOutline(a.gameObject, new Color(0f, 0f, 0f, 0.6f));
                _arrows.Add(a);
            }
            _dirIcon = UIFactory.CreateIcon(_root.transform, UIFactory.GetItemIcon(_item), new Vector2(34f, 34f), _ringCenter);
            _dirIcon.raycastTarget = false;
            _warnText = UIFactory.CreateText(_root.transform, "", 18, TextAnchor.MiddleCenter, Bad, _ringCenter + new Vector2(0f, 80f), new Vector2(240f, 26f));
            _warnText.fontStyle = FontStyle.Bold;
            _clock = new HudBar(_root.transform, new Vector2(0f, 218f), 300f, 12f, HudBar.GoodFill).AddClock();
            float hudY = -242f;
            _prog = new HudBar(_root.transform, new Vector2(0f, hudY), 300f, 14f, FlourColor);
            if (ResultMarks.Enabled)
                _marks = new ResultMarks(_root.transform, new Vector2(0f, hudY - 30f), StageCount, 0, compact: true);
            _particles = new UIParticles(_root.transform);

            // The clock and the first turning direction are reset each time the overlay is built.
            _timeLeft = TotalTime;
            _dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
            UpdateOverlay();
        }

        /// <summary>
        /// Clearing _hasAng stops the first frame of play from counting the jump from an old angle.
        /// </summary>
        public void Begin() { _running = true; _hasAng = false; }

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            Vector2 m;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out m);
            _mouse = m;
            _arrowT += dt;
            if (_running && !_finished) Play(dt);
            if (_endT >= 0f) _endT += dt;
            UpdateOverlay();
        }

        void Play(float dt)
        {
            _timeLeft -= dt;
            // On timeout, Finish fills every unfinished stage with 0.
            if (_timeLeft <= 0f)
            {
                _timeLeft = 0f;
                Finish();
                return;
            }
            // The stage timer starts only at the first forward move, so idle time before it does
            // not lower the speed grade, though it still uses up the total time.
            if (_stageStarted) _stageT += dt;
            var v = _mouse - _ringCenter;
            float ang = Mathf.Atan2(v.y, v.x);
            float move = 0f;
            bool holding = Input.GetMouseButton(0);
            // Turning counts only while the button is held on both frames and the mouse is more
            // than 5 UI units from the centre (25 = 5²); DeltaAngle wraps to ±180°, so crossing
            // the ±π seam gives no jump.
            if (holding && _hasAng && v.sqrMagnitude > 25f)
                move = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            _lastAng = ang;
            _hasAng = holding;
            // Signed revs per second in the required direction: 0.1 rad in 0.016 s with _dir = 1
            // gives 0.1/6.283/0.016 ≈ 0.99; clockwise motion has negative angle change, which _dir
            // = -1 turns positive.
            float inst = dt > 0f ? move * _dir / (Mathf.PI * 2f) / dt : 0f;
            float k = 1f - Mathf.Exp(-dt / SpeedSmooth);
            _rps += ((holding ? inst : 0f) - _rps) * k;
            // After release the speed decays again with a 0.15 s time constant, so the ring colour
            // fades quickly.
            if (!holding) _rps *= Mathf.Exp(-dt / 0.15f);
            // Reverse turning faster than 0.15 rev/s starts the direction warning. Its timer
            // is 0.6 s.
            if (_rps < -ReverseWarn) _warnT = 0.6f;
            if (_warnT > 0f) _warnT -= dt;
            // Gain is in revolutions; only positive gain counts, so turning backwards never
            // removes progress.
            float gain = move * _dir / (Mathf.PI * 2f);
            if (holding && gain > 0f)
            {
                _stageStarted = true;
                _stageProg += gain / RevsPerStage;
                _phase += gain * Mathf.PI * 2f * PestleSwing;
                if (UnityEngine.Random.value < 0.35f)
                {
                    Vector3 burstAt = _pestlePivot != null ? _pestlePivot.transform.position - Vector3.up * _pestleRadius : _center + Vector3.up * _barleyH * 0.5f;
                    _particles.Burst(_studio.WorldToUI(burstAt), 1, FlourColor, 50f, 30f, 0.5f, 160f, 3f);
                }
                if (UnityEngine.Random.value < 0.25f)
                    _particles.Burst(_studio.WorldToUI(_center + Vector3.up * _barleyH * 0.5f), 1, new Color(0.85f, 0.68f, 0.3f, 1f), 40f, 30f, 0.35f, 140f, 2f);
                if (UnityEngine.Random.value < 0.08f) Sfx.Play(SfxKind.Swish, 0.25f, 0.08f);
                // The stage closes at 1; EndStage resets progress to 0, so any overshoot is
                // dropped.
                if (_stageProg >= 1f) EndStage();
            }
            ApplyPestle();
            ApplyGrindVisual();
        }

        void EndStage()
        {
            // This is the average speed in rev/s: three revolutions over the stage
            // time. Example: 3 revs in 1.5 s gives 2.0, which beats a GoldRps of 1.72 on the base
            // tier. The 0.05 s floor keeps the division finite.
            float revsPerSec = RevsPerStage / Mathf.Max(0.05f, _stageT);
            // A finished stage always scores at least 0.5; only stages cut off by the timer score
            // 0.
            float mult = revsPerSec >= GoldRps ? 1f : revsPerSec >= GoodRps ? 0.75f : 0.5f;
            _res.Add(mult);
            Vector2 at = _ringCenter;
            if (mult >= 1f) Juice.Golden(_root.transform, at, UIFactory.GetItemIcon(_item));
            else if (mult >= 0.75f) Juice.Good(_root.transform, at, UIFactory.GetItemIcon(_item), true);
            else
            {
                _particles.Burst(at, 10, Warn, 90f, 70f, 0.45f, 180f, 4f);
                Sfx.Play(SfxKind.Pat, 1f, 0.08f);
            }
            _stageProg = 0f;
            _stageT = 0f;
            _stageStarted = false;
            // The last stage ends the game before a new direction is drawn.
            if (_res.Count >= StageCount) { Finish(); return; }
            int lastDir = _dir;
            _dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // Mirroring the phase keeps the pestle still on a flip, because sin(-φ)·(-d) equals
            // sin(φ)·d in ApplyPestle.
            if (_dir != lastDir) { _warnT = 0f; _phase = -_phase; }
        }

        void Finish()
        {
            if (_finished) return;
            _finished = true;
            _running = false;
            while (_res.Count < StageCount) _res.Add(0f);   // bitmemiş bölüm sıfır puan
            _stageProg = 0f;
            if (Points >= MaxPoints * 0.9f) Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
            if (Succeeded)
            {
                if (_barley != null && _barley.Root != null) _barley.Root.SetActive(false);   // tüm tahıl un olur
                if (_flour != null && _flour.Root != null)
                {
                    _flour.Root.transform.localScale = new Vector3(_flourScale.x, _flourScale.y * 0.5f, _flourScale.z);
                }
                _particles.Burst(_studio.WorldToUI(_flourBase + UnityEngine.Vector3.up * _flourScale.y * 0.3f), 14, FlourColor, 120f, 90f, 0.6f, 160f, 4f);
            }
            _endT = 0f;
        }

        void UpdateOverlay()
        {
            bool holding = _running && !_finished;
            float offset = _arrowT * 1.6f * _dir;
            for (int i = 0; i < _arrows.Count; i++)
            {
                float ang = offset + i * Mathf.PI * 2f / _arrows.Count;
                var p = _ringCenter + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * RingRadius;
                var t = _arrows[i].rectTransform;
                t.anchoredPosition = p;
                t.localRotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg + 90f * _dir);
                _arrows[i].color = holding ? Gold : new Color(Gold.r, Gold.g, Gold.b, 0.45f);
            }
            if (_ring != null)
                _ring.color = !holding ? new Color(1f, 0.95f, 0.84f, 0.45f)
                    : _rps >= GoldRps ? new Color(Gold.r, Gold.g, Gold.b, 0.9f)
                    : _rps >= GoodRps ? new Color(Good.r, Good.g, Good.b, 0.85f)
                    : new Color(1f, 0.95f, 0.84f, 0.6f);
            if (_warnText != null)
                _warnText.text = holding && _warnT > 0f ? (_dir < 0 ? L.T("grind.turn_clockwise") : L.T("grind.turn_counterclockwise")) : "";
            if (_clock != null) _clock.Set(TotalTime > 0f ? _timeLeft / TotalTime : 0f);
            if (_prog != null) _prog.Set(Mathf.Clamp01(Progress));
            if (_marks != null)
            {
                int gold = 0, good = 0, bad = 0;
                foreach (var r in _res)
                {
                    // Results of 1 count as gold, 0.75 and 0.5 as good, and 0 (timed out) as bad.
                    if (r >= 1f) gold++; else if (r > 0f) good++; else bad++;
                }
                _marks.Sync(gold + good, gold, bad, 0);
                _marks.Tick(Time.deltaTime);
            }
        }

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null || _running) return;
            float ang = t * Mathf.PI * 2f * 1.5f * _dir;
            var p = _ringCenter + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * RingRadius;
            hand.Set((RectTransform)_root.transform, p, true);
            _phase += dt * 1.5f * Mathf.PI * 2f * PestleSwing;
            ApplyPestle();
        }

        /// <summary>
        /// A zero phase puts the pestle back at its home position with its base rotation.
        /// </summary>
        public void GhostEnd() { _phase = 0f; ApplyPestle(); }

        /// <summary>
        /// Scene props are restored first, then the particles are cleared and the overlay
        /// destroyed.
        /// </summary>
        public void Dispose()
        {
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        #endregion
    }
}
