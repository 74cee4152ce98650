/*
 * Runs a two-stage fish-cleaning minigame on a studio table. The player first drags a knife along
 * a guide line across the fish, and the fish is then split into two halves that swing or slide
 * open. After that the player drags each bone prop out of the halves along its own axis. TryCreate
 * runs Setup to place the fish and knife props. Build creates the UI overlay and frames the
 * camera, Begin starts the clock, and each Tick dispatches on a phase field through Cut, Opening
 * and Bones until Finish. Cut accuracy is stored per bin along the line and each bone records
 * whether it was pulled out or broken; Points adds these into one score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Balık temizleme: bıçak bir hat boyunca çekilerek çiğ balık iki yarıya ayrılır,
    /// sonra yarılardaki kılçıklar tek tek çekilip atılır.
    /// Tur: kesme → yarıların açılması → kılçık çekme.
    /// </summary>
    public class FishCleanStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Lower bound, in UI units, on the sideways tolerance of a bone pull; TickBones uses the
        /// larger of this and span * PullTolerance.
        /// </summary>
        private const float PullToleranceMinPx = 14f;
        /// <summary>
        /// UI distance within which a mouse press picks up the knife at its current line point, or
        /// the nearest unfinished bone tip.
        /// </summary>
        private const float GrabRadius = 42f;

        /// <summary>
        /// Rate per second at which a released, partly pulled bone's progress T decays back to
        /// zero; at 3, a bone left at T = 0.6 is back at rest after 0.2 s.
        /// </summary>
        private const float SlideBackSpeed = 3f;
        /// <summary>
        /// Smoothing rate for the mouse speed; the lerp factor is Clamp01(12 * dt), so at 60 fps
        /// each frame moves _speed about 20% of the way toward the raw speed.
        /// </summary>
        private const float SpeedSmoothing = 12f;

        /// <summary>
        /// Number of equal slices the cut line is divided into; each bin keeps the worst deviation
        /// seen while crossing it, and CutScore groups bins into segments.
        /// </summary>
        private const int Bins = 48;

        /// <summary>
        /// Scale and size fractions handed to the table's PlaceItem when the fish is placed.
        /// </summary>
        private const float ItemScale = 2.5f;
        private const float MinLengthFraction = 0.50f;
        private const float MaxLengthFraction = 0.72f;
        private const float MaxDepthFraction = 0.30f;

        /// <summary>
        /// Camera pitch in degrees, used by Frame and also by PlaceKnife, whose tangent shifts the
        /// knife tip in z so a blade raised above the line height projects onto the same screen
        /// point.
        /// </summary>
        private const float CameraPitch = 60f;
        /// <summary>
        /// Fractions of the view the fish (cut stage) or the opened halves (bone stage) should
        /// fill, passed to Frame.
        /// </summary>
        private const float ViewFillCut = 0.70f;
        private const float ViewFillBones = 0.66f;
        private const float CameraBlend = 0.6f;
        /// <summary>
        /// Fraction of the fish's x-length trimmed from each end of the cut line.
        /// </summary>
        private const float LineMargin = 0.15f;
        /// <summary>
        /// Knife pose tuning: roll about z in degrees, length relative to the fish, cutting depth
        /// below the fish top, tip overshoot in z and idle hover height, the last three as
        /// fractions of fish size.
        /// </summary>
        private const float KnifeRoll = 65f;
        private const float KnifeLengthFactor = 0.45f;
        private const float KnifeSink = 0.10f;
        private const float KnifeTipOver = 0.03f;
        private const float KnifeHover = 0.3f;
        /// <summary>
        /// Seconds the opening animation takes; TickOpening advances _openT by dt / OpenTime.
        /// </summary>
        private const float OpenTime = 0.7f;
        /// <summary>
        /// Gap between the halves as a fraction of fish length, used both for the hinged top half
        /// and for the fallback halves.
        /// </summary>
        private const float HalfGap = 0.04f;

        /// <summary>
        /// World size of one cap texture tile; TrySliceFish divides the renderer's average scale by
        /// it before passing the value to the slicer.
        /// </summary>
        private const float CapTileWorld = 0.2f;
        private const int CapTexSize = 16;
        /// <summary>
        /// Bone length as a fraction of a half's depth, with a minimum length and a thickness ratio
        /// also used for fly-off spacing and the cylinder fallback.
        /// </summary>
        private const float BoneLengthRatio = 0.55f;
        private const float BoneMinLength = 0.06f;
        private const float BoneThickRatio = 0.13f;
        /// <summary>
        /// Bones lean up by BoneTilt degrees and get a random yaw within plus or minus
        /// BoneAngleSpread.
        /// </summary>
        private const float BoneTilt = 12f;
        private const float BoneAngleSpread = 20f;
        /// <summary>
        /// Multiplier on BoneColor for the bone material's emission; at 0 the emission colour is
        /// black.
        /// </summary>
        private const float BoneGlow = 0f;
        /// <summary>
        /// Fraction of a broken bone's size that stays behind as a stub.
        /// </summary>
        private const float BrokenStub = 0.35f;
        /// <summary>
        /// Seconds a pulled bone takes to fly to its resting place beside the fish.
        /// </summary>
        private const float FlyTime = 0.5f;

        private const bool UseRealCut = true;
        /// <summary>
        /// FilletMaxDepth and FilletLength size the fallback halves; BoardMargin keeps the fish off
        /// the back edge of the surface in Setup.
        /// </summary>
        private const float FilletMaxDepth = 0.42f;
        private const float BoardMargin = 0.04f;
        private const float FilletLength = 0.85f;

        /// <summary>
        /// While this is true, UpdateOverlay keeps the drawn hand image hidden and does not hide
        /// the cursor.
        /// </summary>
        private const bool UseGameCursor = true;
        /// <summary>
        /// Size and vertical offset of the studio's UI area, set in Build; HandSize is the drawn
        /// hand's width.
        /// </summary>
        private const float AreaSize = 420f;
        private const float AreaY = -10f;
        private const float HandSize = 44f;

        /// <summary>
        /// Guide dashes along the cut line, dots along a bone's pull path, ring size, and where
        /// along a half the first bone sits when there are several.
        /// </summary>
        private const int DashCount = 30;
        private const int PathDots = 6;
        private const float RingSize = 38f;
        private const float BoneSpreadFrom = 0.12f;

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly ItemDrop _fishItem;

        /// <summary>
        /// Whole fish prop; hidden once the halves exist, removed in RemoveProps.
        /// </summary>
        private StudioProp _fish;
        private StudioProp _knife;
        /// <summary>
        /// World bounds of the fish after Setup moves it; most placement math reads it, and it is
        /// not refreshed after the split.
        /// </summary>
        private Bounds _fb;
        private Vector3 _knifeBaseScale;
        private string _knifeName;
        /// <summary>
        /// World height of the horizontal slicing plane, taken as the fish bounds' center y.
        /// </summary>
        private float _cutY;

        /// <summary>
        /// Cut line endpoints in world space and their UI projections taken once in Build.
        /// </summary>
        private Vector3 _worldA;
        private Vector3 _worldB;
        private Vector2 _uiA;
        private Vector2 _uiB;
        /// <summary>
        /// UI length of the cut line, at least 1; speed and deviation limits are fractions of it.
        /// </summary>
        private float _len;
        /// <summary>
        /// Furthest fraction of the cut line reached, from 0 to 1; it only grows during the cut.
        /// </summary>
        private float _prog;
        /// <summary>
        /// Smoothed mouse speed in UI units per second.
        /// </summary>
        private float _speed;
        private bool _held;
        private Vector2 _lastMouse;
        private Vector2 _lastCut;

        /// <summary>
        /// Pivot for the real-cut top half: fish center x, cut height, and the fish's maximum z.
        /// </summary>
        private Vector3 _hinge;
        /// <summary>
        /// True when mesh slicing succeeded; selects the hinge animation over the fallback slide.
        /// </summary>
        private bool _realCut;
        private float _openT;

        private StudioProp _boneRoot;
        private readonly List<Bone> _bones = new List<Bone>();
        /// <summary>
        /// Set once bones are placed; Points only credits bones that failed to spawn after this.
        /// </summary>
        private bool _bonesPlaced;
        /// <summary>
        /// Index into _bones of the bone being dragged, or -1.
        /// </summary>
        private int _grab = -1;
        private float _pullSpeed;
        /// <summary>
        /// UI position of the grabbed bone's Tip at grab time; origin of the pull axis.
        /// </summary>
        private Vector2 _grabHeadUI;

        private Material _capMat;
        private Material _boneMat;
        private Texture2D _capTex;
        /// <summary>
        /// Meshes created here, both baked and sliced, destroyed in RemoveProps.
        /// </summary>
        private readonly List<Mesh> _madeMeshes = new List<Mesh>();
        private readonly List<Image> _dashes = new List<Image>();
        private readonly List<Image> _path = new List<Image>();

        /// <summary>
        /// Worst deviation per bin; -1 means the bin was never crossed.
        /// </summary>
        private readonly float[] _bins = new float[Bins];
        private readonly List<GameObject> _cutMarks = new List<GameObject>();
        /// <summary>
        /// Index 0 is the bottom or first half, index 1 the top or mirrored half; fallback halves
        /// use the same slots.
        /// </summary>
        private readonly StudioProp[] _half = new StudioProp[2];
        /// <summary>
        /// Start and end positions of the fallback halves' slide-apart animation.
        /// </summary>
        private readonly Vector3[] _filletFrom = new Vector3[2];
        private readonly Vector3[] _filletTo = new Vector3[2];

        private Phase _phase;
        private bool _running;
        private bool _finished;
        private float _time;
        private GameObject _root;
        private Text _info;
        private HudBar _clock;
        private Image _hand;
        private Image _knifeRing;
        private Vector2 _mouse;
        /// <summary>
        /// Static, so the bone model name is logged at most once across all instances.
        /// </summary>
        private static bool _boneLogged;

        private FishCleanStep(Studio studio, SurfaceScene table, ItemDrop fish)
        {
            _studio = studio;
            _table = table;
            _fishItem = fish;
            // Every bin starts at -1; CutScore fails any segment containing a negative bin, so an
            // uncrossed stretch never scores.
            for (int i = 0; i < Bins; i++) _bins[i] = -1f;
        }

        /// <summary>
        /// Only way to build a step: it returns null when any argument is null, when Setup reports
        /// failure or when Setup throws, and in the last two cases it first removes whatever props
        /// Setup already created.
        /// </summary>
        public static FishCleanStep TryCreate(Studio studio, SurfaceScene table, ItemDrop fish)
        {
            if (studio == null || table == null || fish == null) return null;
            var step = new FishCleanStep(studio, table, fish);
            try { if (step.Setup()) return step; }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Balık temizleme kurulamadı: " + ex); }
            step.RemoveProps();
            return null;
        }

        private enum Phase { Cut, Opening, Bones, Done }

        /// <summary>
        /// Number of scoring segments the cut line is split into.
        /// </summary>
        public static int CutSegments => Easy.I(3, 1);
        public static int BonesPerHalf => Easy.I(Tier.Count(1, 1, 2), 1);

        /// <summary>
        /// Highest score: one point per cut segment within tolerance plus one per bone on both
        /// halves.
        /// </summary>
        public static int MaxQuestions => CutSegments + 2 * BonesPerHalf;
        /// <summary>
        /// Cut tolerance as a fraction of the line's UI length; TickCut and CutScore multiply it by
        /// _len.
        /// </summary>
        private static float ToleranceFraction => Easy.F(Tier.Tol(0.035f), 0.2f);
        /// <summary>
        /// Speed limit for the knife, as line lengths per second; exceeding it marks the cut as
        /// torn.
        /// </summary>
        private static float MaxSpeedFraction => Easy.F(Tier.Tol(0.6f), 5f);
        /// <summary>
        /// Sideways distance, as a fraction of line length, beyond which the knife slips and is
        /// released.
        /// </summary>
        private static float LoseFraction => Easy.F(0.13f, 0.5f);
        /// <summary>
        /// Bone pull speed limit in pull-fractions per second, and sideways tolerance as a fraction
        /// of the pull span.
        /// </summary>
        private static float MaxPullSpeed => Easy.F(Tier.Tol(1.6f), 50f);
        private static float PullTolerance => Easy.F(Tier.Tol(0.22f), 2f);
        private static float TimeLimit => Easy.F(Tier.Time(35f), 120f);

        /// <summary>
        /// Places the fish, moves it in z, derives the cut line, spawns and orients the knife, and
        /// creates materials; any false return makes TryCreate discard the step.
        /// </summary>
        private bool Setup()
        {
            _fish = _table.PlaceItem(_studio, _fishItem.gameObject, "CleanFish", ItemScale,
                MinLengthFraction, MaxLengthFraction, MaxDepthFraction);
            if (_fish == null) return false;
            _fb = _fish.GetBounds();
            // A zero-size bounds is treated as nothing to cut and aborts setup.
            if (_fb.size == Vector3.zero) return false;

            // The fish is moved so its maximum z edge sits at the surface center, keeping the +z
            // side free for the opened halves. The min-z edge is kept at least BoardMargin of the
            // surface depth from the surface's min-z edge. Example: surface center z 0, depth 1,
            // fish extents.z 0.2 gives wantZ -0.2; the limit is -0.5 + 0.04 + 0.2 = -0.26, so -0.2
            // wins.
            float surfaceBack = _table.SurfaceCenter.z - _table.SurfaceSize.z * 0.5f;
            float wantZ = _table.SurfaceCenter.z - _fb.extents.z;
            wantZ = Mathf.Max(wantZ, surfaceBack + _table.SurfaceSize.z * BoardMargin + _fb.extents.z);
            _fish.Root.transform.position += new Vector3(0f, 0f, wantZ - _fb.center.z);
            // Bounds are read again because the move invalidated them.
            _fb = _fish.GetBounds();
            _cutY = _fb.center.y;

            // The line runs through the average vertex depth rather than the box center, at half
            // the height between the fish center and its top.
            float bodyZ = BodyCenterZ();
            float lineY = Mathf.Lerp(_fb.center.y, _fb.max.y, 0.5f);
            float m = _fb.size.x * LineMargin;
            _worldA = new Vector3(_fb.min.x + m, lineY, bodyZ);
            _worldB = new Vector3(_fb.max.x - m, lineY, bodyZ);

            GameObject prefab = MeatChopStep.FindKnifePrefab();
            if (prefab == null) return false;
            _knifeName = prefab.name;
            // Spawned above the fish only to exist; PlaceKnifeIdle in Build moves it to the line.
            _knife = _studio.AddPrefab(prefab, _studio.ToLocal(_fb.center + Vector3.up * 2f), Quaternion.identity, "CleanKnife");
            if (_knife == null) return false;
            // Base scale is kept so OrientKnife scales from it instead of compounding.
            _knifeBaseScale = _knife.Root.transform.localScale;
            if (!OrientKnife()) return false;

            MakeMaterials();
            return true;
        }

        /// <summary>
        /// Averages world z of the fish's vertices. Each readable mesh is sampled with a stride of
        /// Max(1, count / 3000): 9000 vertices give stride 3 and 3000 samples, 2000 give stride 1.
        /// Falls back to the bounds center when nothing readable was found.
        /// </summary>
        private float BodyCenterZ()
        {
            double sum = 0;
            int n = 0;
            foreach (var r in _fish.Root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                Mesh m = null;
                bool owned = false;
                if (r is SkinnedMeshRenderer sk)
                {
                    if (sk.sharedMesh == null) continue;
                    // Skinned meshes are baked into a new posed mesh; owned marks it for
                    // destruction after sampling.
                    try { m = new Mesh(); sk.BakeMesh(m); owned = true; }
                    catch { m = null; }
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null) m = mf.sharedMesh;
                }
                if (m != null && m.isReadable)
                {
                    var vs = m.vertices;
                    var toWorld = r.transform.localToWorldMatrix;
                    int step = Mathf.Max(1, vs.Length / 3000);
                    for (int i = 0; i < vs.Length; i += step) { sum += toWorld.MultiplyPoint3x4(vs[i]).z; n++; }
                }
                if (owned && m != null) UnityEngine.Object.Destroy(m);
            }
            return n > 0 ? (float)(sum / n) : _fb.center.z;
        }

        /// <summary>
        /// Lays the knife flat. The largest visible mesh's axes are sorted into longest (blade
        /// length), shortest (flat side) and the remaining one. The pose then maps length to +z and
        /// the middle axis to +y before roll, flip and yaw are applied.
        /// </summary>
        private bool OrientKnife()
        {
            // Rotation is reset first so mesh-axis readings are not affected by an earlier pose.
            var t = _knife.Root.transform;
            t.rotation = Quaternion.identity;

            var axes = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };
            float[] local;
            MeshFilter best = null;
            Vector3 bestSize = Vector3.zero;
            foreach (var mf in _knife.Root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null || !mf.gameObject.activeInHierarchy) continue;
                var r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                var s = mf.transform.lossyScale;
                var sz = Vector3.Scale(mf.sharedMesh.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                // The biggest mesh by scaled bounds size is taken as the blade, so small handles
                // or fittings do not decide the axes.
                if (sz.magnitude > bestSize.magnitude) { bestSize = sz; best = mf; }
            }
            if (best != null)
            {
                var rot = best.transform.rotation;
                axes = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
                local = new[] { bestSize.x, bestSize.y, bestSize.z };
            }
            else
            {
                // Without a usable mesh, world axes and the overall bounds are used instead.
                var b = _knife.GetBounds();
                if (b.size == Vector3.zero) return false;
                local = new[] { b.size.x, b.size.y, b.size.z };
            }

            // Example: sizes (0.05, 0.3, 1.0) give tall = 2 and flat = 0, so tilt = 3 - 2 - 0 = 1,
            // the index the other two leave.
            int tall = 0, flat = 0;
            for (int i = 1; i < 3; i++)
            {
                if (local[i] > local[tall]) tall = i;
                if (local[i] < local[flat]) flat = i;
            }
            // Only when all three sizes are equal do tall and flat coincide; flat is then moved on
            // so the three indices stay distinct.
            if (tall == flat) flat = (tall + 1) % 3;
            int tilt = 3 - tall - flat;

            // LookRotation maps forward to the long axis and up to the middle axis; its inverse
            // turns those knife axes onto world +z and +y.
            Quaternion lay = Quaternion.Inverse(Quaternion.LookRotation(axes[tall], axes[tilt]));

            Kitchen.GetKnifePose(_knifeName, out int yaw, out bool flip);
            Quaternion flipRot = flip ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
            // Applied right to left: lay flat, optional 180-degree flip about z, roll about z,
            // then the per-knife yaw from Kitchen.
            t.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 0f, KnifeRoll) * flipRot * lay;

            var size = _knife.GetBounds();
            if (size.size == Vector3.zero) return false;
            // The knife is scaled so its length along z is KnifeLengthFactor of the fish length.
            // The factor is clamped between 0.2 and 8, so tiny or huge models stay
            // usable.
            float s2 = Mathf.Clamp(_fb.size.x * KnifeLengthFactor / Mathf.Max(0.01f, size.size.z), 0.2f, 8f);
            t.localScale = _knifeBaseScale * s2;

            return true;
        }

        /// <summary>
        /// Bıçağın ucunu verilen noktaya getirir; alt kenarı bottomY yüksekliğine oturur.
        /// </summary>
        private void PlaceKnife(float x, float z, float bottomY)
        {
            if (_knife == null || _knife.Root == null) return;
            var t = _knife.Root.transform;
            // The knife is shifted so its bounds center x equals x, its bottom equals bottomY and
            // its maximum z (the tip) equals tipZ. With a 60-degree pitch, raising the knife 0.1
            // above the line height pulls the tip back about 0.058, plus an overshoot of 3% of
            // fish depth.
            var b = _knife.GetBounds();
            float tipZ = z - (bottomY - _worldA.y) / Mathf.Tan(CameraPitch * Mathf.Deg2Rad) + _fb.size.z * KnifeTipOver;
            t.position += new Vector3(x - b.center.x, bottomY - b.min.y, tipZ - b.max.z);
        }

        /// <summary>
        /// Parks the knife above the fish at the current progress point, raised by KnifeHover of
        /// the fish height.
        /// </summary>
        private void PlaceKnifeIdle()
        {
            float x = Mathf.Lerp(_worldA.x, _worldB.x, _prog);
            PlaceKnife(x, _worldA.z, _fb.max.y + _fb.size.y * KnifeHover);
        }

        /// <summary>
        /// Builds the cut-face and bone materials as copies of the fish's first material, with a
        /// built-in shader as fallback. If no source is found both stay null and later code skips
        /// them.
        /// </summary>
        private void MakeMaterials()
        {
            Material src = null;
            foreach (var r in _fish.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r.sharedMaterial == null) continue;
                src = r.sharedMaterial;
                break;
            }
            if (src == null)
            {
                var sh = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                if (sh != null) src = new Material(sh);
            }
            if (src == null) return;

            _capMat = new Material(src) { name = "CookingQTE_FishCap" };
            // All copied textures are cleared so only the generated cap texture or the flat bone
            // colour shows.
            foreach (var p in _capMat.GetTexturePropertyNames()) _capMat.SetTexture(p, null);
            _capTex = MakePixelTexture(FleshColor);
            if (_capMat.HasProperty("_MainTex")) _capMat.SetTexture("_MainTex", _capTex);
            // With a main texture the tint is white so the flesh texture shows as generated;
            // without one the colour itself is the flesh tone.
            if (_capMat.HasProperty("_Color")) _capMat.SetColor("_Color", _capMat.HasProperty("_MainTex") ? Color.white : FleshColor);

            _boneMat = new Material(src) { name = "CookingQTE_FishBone" };
            foreach (var p in _boneMat.GetTexturePropertyNames()) _boneMat.SetTexture(p, null);
            if (_boneMat.HasProperty("_Color")) _boneMat.SetColor("_Color", BoneColor);
            if (_boneMat.HasProperty("_EmissionColor"))
            {
                _boneMat.EnableKeyword("_EMISSION");
                _boneMat.SetColor("_EmissionColor", BoneColor * BoneGlow);
            }
        }

        /// <summary>
        /// Generates a small flesh texture. The fixed seed repeats the same pattern every time:
        /// about 60% base pixels, 25% lighter and 15% darker. Diagonal streaks appear wherever (x +
        /// y/3) mod 6 is under 0.9, for example at (0,0), (6,0) and (5,3).
        /// </summary>
        private static Texture2D MakePixelTexture(Color c)
        {
            var tex = new Texture2D(CapTexSize, CapTexSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "CookingQTE_FishCapTex",
            };
            var rnd = new System.Random(911);
            Color cracked = Color.Lerp(c, Color.white, 0.35f);
            Color fatty = c * 0.85f;
            var pix = new Color[CapTexSize * CapTexSize];
            for (int y = 0; y < CapTexSize; y++)
                for (int x = 0; x < CapTexSize; x++)
                {
                    double nn = rnd.NextDouble();
                    Color px = nn < 0.6 ? c : (nn < 0.85 ? Color.Lerp(c, cracked, 0.4f) : fatty);
                    if ((x + y / 3f) % 6f < 0.9f) px = Color.Lerp(px, cracked, 0.6f);
                    px.a = 1f;
                    pix[y * CapTexSize + x] = px;
                }
            tex.SetPixels(pix);
            // The texture keeps its CPU copy and has no mipmaps, matching the point filtering.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// Removes every prop and destroys every mesh, material and texture this step made.
        /// References are nulled afterwards, so later calls find nothing left to remove.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio != null)
            {
                _studio.RemoveProp(_fish); _fish = null;
                _studio.RemoveProp(_knife); _knife = null;
                for (int i = 0; i < 2; i++) { _studio.RemoveProp(_half[i]); _half[i] = null; }
                _studio.RemoveProp(_boneRoot); _boneRoot = null;
                foreach (var b in _bones) if (b.Prop != null) _studio.RemoveProp(b.Prop);
            }
            _bones.Clear();
            foreach (var m in _madeMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            _madeMeshes.Clear();
            if (_capMat != null) UnityEngine.Object.Destroy(_capMat);
            if (_boneMat != null) UnityEngine.Object.Destroy(_boneMat);
            if (_capTex != null) UnityEngine.Object.Destroy(_capTex);
            _capMat = _boneMat = null;
            _capTex = null;
        }

        /// <summary>
        /// Creates the overlay under parent and frames the fish. Tick does nothing until this has
        /// run.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("FishCleanStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _cursor = _root.AddComponent<CursorHider>();

            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            Frame(_fb, ViewFillCut);
            _studio.Show();

            // Endpoints are projected once; all later cut math uses these cached UI points.
            _uiA = _studio.WorldToUI(_worldA);
            _uiB = _studio.WorldToUI(_worldB);
            _len = Mathf.Max(1f, Vector2.Distance(_uiA, _uiB));
            _lastCut = _uiA;
            // Each of the 30 slots draws a dash from 20% to 80% of its length, leaving gaps
            // between dashes.
            for (int i = 0; i < DashCount; i++)
            {
                var p1 = LineUI((i + 0.2f) / DashCount);
                var p2 = LineUI((i + 0.8f) / DashCount);
                _dashes.Add(PixelArt.Line(_root.transform, p1, p2, 3f, GuideColor));
            }
            for (int i = 0; i < PathDots; i++)
            {
                var d = PixelArt.Img(_root.transform, PixelArt.Dot, GuideColor, new Vector2(13f, 13f), Vector2.zero);
                UIFactory.AddOutline(d.gameObject, new Color(0f, 0f, 0f, 0.85f));
                d.gameObject.SetActive(false);
                _path.Add(d);
            }
            _knifeRing = PixelArt.Img(_root.transform, PixelArt.Ring, RingGood, new Vector2(RingSize, RingSize), _uiA);

            _particles = new UIParticles(_root.transform);
            _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white,
                new Vector2(HandSize, HandSize * 16f / 15f), Vector2.zero);
            _hand.gameObject.SetActive(false);

            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, -242f), new Vector2(520f, 30f));
            _clock = new HudBar(_root.transform, new Vector2(0f, 218f), 300f, 12f,
                HudBar.GoodFill, null, null).AddClock();

            PlaceKnifeIdle();
            UpdateOverlay();
            UpdateInfo();
        }

        /// <summary>
        /// UI point at fraction t of the cut line; t is not clamped here.
        /// </summary>
        private Vector2 LineUI(float t) => Vector2.Lerp(_uiA, _uiB, t);

        /// <summary>
        /// Unit perpendicular to the cut line, turned 90 degrees counter-clockwise; its sign
        /// defines which side a signed offset is on.
        /// </summary>
        private Vector2 LineNormal
        {
            get { var d = (_uiB - _uiA).normalized; return new Vector2(-d.y, d.x); }
        }

        /// <summary>
        /// Places the camera pitched down by CameraPitch so the larger horizontal extent fills the
        /// given fraction of a 15-degree half-angle. Example: extents.x 0.5 and fill 0.7 give 0.714
        /// / tan 15° ≈ 2.67, plus extents.y.
        /// </summary>
        private void Frame(Bounds b, float fill)
        {
            float fov = 15f * Mathf.Deg2Rad;
            float dist = Mathf.Max(b.extents.x, b.extents.z) / fill / Mathf.Tan(fov) + b.extents.y;
            var rot = Quaternion.Euler(CameraPitch, 0f, 0f);
            _studio.SetShot(new StudioShot
            {
                Position = b.center - rot * Vector3.forward * dist,
                Rotation = rot,
                Fov = Studio.DefaultFov,
                BackdropDistance = dist + 6f,
            }, CameraBlend);
        }

        /// <summary>
        /// Only enables the clock and input; Tick already updates particles and the overlay before
        /// this.
        /// </summary>
        public void Begin() { _running = true; }

        /// <summary>
        /// Per-frame driver: reads the mouse into the root's local UI space, smooths its speed,
        /// runs the active phase while running, enforces the time limit, then animates bones and
        /// refreshes the overlay and text.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_root == null) return;
            _particles.Tick(deltaTime);

            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform,
                Input.mousePosition, null, out Vector2 mouse);
            _lastMouse = _mouse;
            _mouse = mouse;
            // A zero deltaTime skips the speed update, avoiding a division by zero.
            if (deltaTime > 0f)
            {
                float raw = Vector2.Distance(_mouse, _lastMouse) / deltaTime;
                _speed = Mathf.Lerp(_speed, raw, Mathf.Clamp01(SpeedSmoothing * deltaTime));
            }

            if (_running && !_finished)
            {
                _time += deltaTime;
                switch (_phase)
                {
                    case Phase.Cut: TickCut(); break;
                    case Phase.Opening: TickOpening(deltaTime); break;
                    case Phase.Bones: TickBones(deltaTime); break;
                }
                // When the timer runs out, Finish ends the step in whatever phase it is.
                if (_time >= TimeLimit) Finish();
            }

            // Runs even after Finish so bones already in flight still land.
            AnimateBones(deltaTime);
            UpdateOverlay();
            UpdateInfo();
        }

        // --- Kesme ---

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null || _phase != Phase.Cut) return;
            float cycle = GhostHand.Loop(t, 3.4f);
            bool active = cycle >= 0.5f && cycle < 2.7f;
            float p = active ? (cycle - 0.5f) / 2.2f : (cycle < 0.5f ? 0f : 1f);
            if (active) PlaceKnife(Mathf.Lerp(_worldA.x, _worldB.x, p), _worldA.z, _fb.max.y - _fb.size.y * KnifeSink);
            else PlaceKnifeIdle();
            hand.Set(_root.transform as RectTransform, LineUI(p), active);
        }

        /// <summary>
        /// Puts the knife back at the player's progress unless the player is holding it.
        /// </summary>
        public void GhostEnd() { if (_phase == Phase.Cut && !_held) PlaceKnifeIdle(); }

        /// <summary>
        /// Handles the cut stage. A press near the current progress point picks up the knife, and
        /// releasing the button drops it. While held, the mouse is projected onto the line and only
        /// forward motion extends the cut and records deviation.
        /// </summary>
        private void TickCut()
        {
            if (Input.GetMouseButtonDown(0) && !_held && Vector2.Distance(_mouse, LineUI(_prog)) <= GrabRadius)
            {
                _held = true;
                _speed = 0f;
                _lastCut = LineUI(_prog);
            }
            if (!Input.GetMouseButton(0)) _held = false;

            if (!_held)
            {
                PlaceKnifeIdle();
                return;
            }

            var dir = _uiB - _uiA;
            // t is the unclamped projection of the mouse onto the line; the clamped tc is used for
            // offsets and knife placement.
            float t = Vector2.Dot(_mouse - _uiA, dir) / Mathf.Max(1f, dir.sqrMagnitude);
            float tc = Mathf.Clamp01(t);

            float off = Vector2.Dot(_mouse - LineUI(tc), LineNormal);
            float offAbs = Mathf.Abs(off);
            // Straying too far sideways releases the knife; progress stays, so the player must
            // pick it up again at the same point.
            if (offAbs > LoseFraction * _len)
            {
                _held = false;
                _particles.Burst(_mouse, 4, CutTorn, 40f, 40f, 0.4f, 200f, 5f);
                PlaceKnifeIdle();
                return;
            }

            if (t > _prog)
            {
                float reached = Mathf.Min(1f, t);
                float tol = ToleranceFraction * _len;
                bool rushing = _speed > MaxSpeedFraction * _len;
                // A rushed stroke records a deviation above twice the tolerance, so every bin it
                // crosses fails its segment.
                float dev = rushing ? Mathf.Max(offAbs, tol * 2f + 1f) : offAbs;
                // Bins from the current progress to the new one are updated, including the one
                // already partly crossed. Example: progress 0.10 to 0.15 updates bins 4 to 7.
                int c0 = Mathf.Clamp(Mathf.FloorToInt(_prog * Bins), 0, Bins - 1);
                int c1 = Mathf.Clamp(Mathf.FloorToInt(reached * Bins), 0, Bins - 1);
                for (int c = c0; c <= c1; c++) _bins[c] = Mathf.Max(_bins[c], dev);

                var p = LineUI(reached) + LineNormal * off;
                // Marks are drawn in pieces at least 3 UI units long, and the final piece is
                // always drawn.
                if (Vector2.Distance(p, _lastCut) >= 3f || reached >= 1f)
                {
                    DrawCut(_lastCut, p, torn: rushing, off: offAbs > tol);
                    Sfx.Play(rushing ? SfxKind.Burst : SfxKind.Hover, rushing ? 0.5f : 0.6f, 0.08f);
                    _lastCut = p;
                }
                if (rushing && UnityEngine.Random.value < 0.5f)
                    _particles.Burst(p, 2, CutTorn, 50f, 60f, 0.4f, 300f, 5f);

                _prog = reached;
                // Reaching the end hides the knife and splits the fish in the same frame.
                if (_prog >= 1f)
                {
                    _held = false;
                    if (_knife != null) _knife.SetActive(false);
                    Split();
                    return;
                }
            }

            // Held knife follows the clamped projection, even when the mouse moves back along the
            // line.
            float kx = Mathf.Lerp(_worldA.x, _worldB.x, tc);
            PlaceKnife(kx, _worldA.z, _fb.max.y - _fb.size.y * KnifeSink);
        }

        /// <summary>
        /// Draws one stroke of cut mark: a jittered wide red line for a torn stroke, otherwise a
        /// dark center with two edges, plus a wide underlay when off tolerance.
        /// </summary>
        private void DrawCut(Vector2 a, Vector2 b, bool torn, bool off)
        {
            if (torn)
            {
                var jitter = LineNormal * UnityEngine.Random.Range(-3f, 3f);
                _cutMarks.Add(PixelArt.Line(_root.transform, a + jitter, b - jitter, 6f, CutTorn).gameObject);
                _cutMarks.Add(PixelArt.Line(_root.transform, a, b, 3f, CutDark).gameObject);
                return;
            }
            if (off) _cutMarks.Add(PixelArt.Line(_root.transform, a, b, 10f, CutOff).gameObject);
            var n = LineNormal * 4f;
            _cutMarks.Add(PixelArt.Line(_root.transform, a + n, b + n, 1.5f, CutEdge).gameObject);
            _cutMarks.Add(PixelArt.Line(_root.transform, a - n, b - n, 1.5f, CutEdge).gameObject);
            _cutMarks.Add(PixelArt.Line(_root.transform, a, b, 6f, CutDark).gameObject);
        }

        /// <summary>Tolerans içinde kesilen segment sayısı.</summary>
        private int CutScore
        {
            // A segment counts only if every one of its bins was crossed and stayed within
            // tolerance. Each segment has Bins / CutSegments bins, and the last one also takes the
            // remainder. Example: 3 segments give bins 0–15, 16–31 and 32–47; 5 segments give 9
            // bins each, with the last covering 36–47.
            get
            {
                int seg = Bins / CutSegments, n = 0;
                float tol = ToleranceFraction * _len;
                for (int s = 0; s < CutSegments; s++)
                {
                    bool ok = true;
                    for (int c = s * seg; c < (s == CutSegments - 1 ? Bins : (s + 1) * seg); c++)
                        if (_bins[c] < 0f || _bins[c] > tol) { ok = false; break; }
                    if (ok) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Ends the cut: clears marks and dashes, makes halves by slicing or from the fallback
        /// prefab, hides the whole fish and starts Opening.
        /// </summary>
        private void Split()
        {
            Sfx.Play(SfxKind.Chop, 1f, 0.08f);
            foreach (var m in _cutMarks) if (m != null) UnityEngine.Object.Destroy(m);
            _cutMarks.Clear();
            foreach (var d in _dashes) d.gameObject.SetActive(false);

            _realCut = TrySliceFish();
            if (!_realCut) MakeFallbackHalves();

            _fish.SetActive(false);
            _openT = 0f;
            _phase = Phase.Opening;
            _particles.Burst(LineUI(0.5f), 10, Color.white, 120f, 90f, 0.5f, 180f, 4f);
        }

        /// <summary>
        /// Slices every visible renderer of the fish by the horizontal plane at _cutY into the two
        /// halves. If any mesh is unreadable or empty, the whole real cut is abandoned and false is
        /// returned.
        /// </summary>
        private bool TrySliceFish()
        {
            var renderers = new List<Renderer>();
            var sources = new List<Mesh>();
            foreach (var r in _fish.Root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
                Mesh m = null;
                if (r is SkinnedMeshRenderer sk)
                {
                    if (sk.sharedMesh == null) continue;
                    try { m = new Mesh(); sk.BakeMesh(m); _madeMeshes.Add(m); }
                    catch { m = null; }
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    m = mf.sharedMesh;
                }
                if (m == null || !m.isReadable || m.vertexCount == 0)
                {
                    Log.Info("[ChefsKiss] Balık temizleme: " + _fishItem.gameObject.name + " modeli okunamadı, çiğ balık modeli kullanılıyor");
                    return false;
                }
                renderers.Add(r);
                sources.Add(m);
            }
            if (renderers.Count == 0) return false;

            // The bottom half's root sits at the fish center and the top half's root at the hinge,
            // so rotating the top root pivots it about the hinge.
            _hinge = new Vector3(_fb.center.x, _cutY, _fb.max.z);
            for (int s = 0; s < 2; s++)
            {
                var go = new GameObject(s == 0 ? "FishHalfBottom" : "FishHalfTop");
                go.transform.position = s == 0 ? _fb.center : _hinge;
                go.transform.rotation = Quaternion.identity;
                _half[s] = _studio.AddObject(go, go.name);
            }

            for (int i = 0; i < renderers.Count; i++)
            {
                var r = renderers[i];
                var t = r.transform;
                // The plane is expressed in the renderer's local space because the source mesh
                // vertices are local.
                var plane = LocalPlane(t, new Vector3(0f, _cutY, 0f), Vector3.up);
                var sc = t.lossyScale;
                float approx = (Mathf.Abs(sc.x) + Mathf.Abs(sc.y) + Mathf.Abs(sc.z)) / 3f;
                // A renderer whose slice fails is skipped; the others still produce pieces.
                if (!MeshSlicer.Slice(sources[i], plane, approx / CapTileWorld,
                        out Mesh upper, out Mesh lower)) continue;
                if (upper != null) { _madeMeshes.Add(upper); MakePiece(r, upper, _half[1]); }
                if (lower != null) { _madeMeshes.Add(lower); MakePiece(r, lower, _half[0]); }
            }

            Log.Info("[ChefsKiss] Balık temizleme: gerçek kesme (" + _fishItem.gameObject.name + ", " + renderers.Count + " parça)");
            return true;
        }

        /// <summary>
        /// Dünya uzayındaki kesme düzlemini renderer'ın yerel uzayına çevirir.
        /// </summary>
        private static Plane LocalPlane(Transform t, Vector3 worldPoint, Vector3 worldNormal)
        {
            // Normals go from world to local by the transpose of the local-to-world matrix; a
            // degenerate result falls back to up.
            var m = t.localToWorldMatrix.transpose;
            var n = m.MultiplyVector(worldNormal);
            if (n.sqrMagnitude < 1e-12f) n = Vector3.up;
            return new Plane(n.normalized, t.InverseTransformPoint(worldPoint));
        }

        /// <summary>
        /// Builds a renderer object for one sliced mesh with the source's world pose and lossy
        /// scale. Any submesh beyond the source's material count gets the cap material.
        /// </summary>
        private void MakePiece(Renderer src, Mesh mesh, StudioProp half)
        {
            if (half == null) return;
            var go = new GameObject("FishPiece");
            go.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            go.transform.localScale = src.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var source = src.sharedMaterials;
            var mats = new Material[Mathf.Max(mesh.subMeshCount, source.Length)];
            for (int m = 0; m < mats.Length; m++)
                mats[m] = m < source.Length ? source[m] : _capMat;
            mr.sharedMaterials = mats;
            // Parenting keeps the world pose, so the piece stays in place inside its half.
            go.transform.SetParent(half.Root.transform, true);
            foreach (var x in go.GetComponentsInChildren<Transform>(true)) x.gameObject.layer = Studio.Layer;
        }

        /// <summary>
        /// Fallback when slicing fails: two copies of the raw-fish prefab are laid flat and scaled
        /// to the fish length. They are placed on the table either side of the surface center, and
        /// the start positions are set so the opening animation slides them apart.
        /// </summary>
        private void MakeFallbackHalves()
        {
            var proto = Studio.FindItemPrefab("FishRaw", null);
            float gap = _fb.size.x * HalfGap;
            for (int half = 0; half < 2; half++)
            {
                GameObject prefab = proto;
                if (prefab == null) break;
                var prop = _studio.AddPrefab(prefab, _studio.ToLocal(_fb.center), Quaternion.identity,
                    half == 0 ? "FishHalfBottom" : "FishHalfTop");
                if (prop == null) continue;
                var t = prop.Root.transform;

                var b = prop.GetBounds();
                if (b.size == Vector3.zero) { _studio.RemoveProp(prop); continue; }
                // The thinnest dimension is turned onto y: x thinnest rolls 90 degrees about z, z
                // thinnest pitches 90 about x. The longer horizontal axis is then yawed onto x.
                if (b.size.x < b.size.y && b.size.x <= b.size.z)
                    t.rotation = Quaternion.Euler(0f, 0f, 90f) * t.rotation;
                else if (b.size.z < b.size.y && b.size.z < b.size.x)
                    t.rotation = Quaternion.Euler(90f, 0f, 0f) * t.rotation;
                b = prop.GetBounds();
                if (b.size.z > b.size.x) t.rotation = Quaternion.Euler(0f, 90f, 0f) * t.rotation;

                b = prop.GetBounds();
                // The second half is turned 180 degrees about y so the two read as mirrored
                // halves.
                if (half == 1) t.rotation = Quaternion.Euler(0f, 180f, 0f) * t.rotation;
                b = prop.GetBounds();
                // Scale targets FilletLength of the fish length, clamped to 0.1–20, and is further
                // capped so the depth stays within FilletMaxDepth of the surface depth.
                float s = Mathf.Clamp(_fb.size.x * FilletLength / Mathf.Max(0.01f, b.size.x), 0.1f, 20f);
                s = Mathf.Min(s, _table.SurfaceSize.z * FilletMaxDepth / Mathf.Max(0.01f, b.size.z));
                t.localScale = t.localScale * s;
                b = prop.GetBounds();

                float cz = _table.SurfaceCenter.z;
                // Example: surface center z 0, gap 0.04 and extents.z 0.1 put half 0's center at
                // -0.12 and half 1's at +0.12.
                float targetZ = half == 0 ? cz - gap * 0.5f - b.extents.z : cz + gap * 0.5f + b.extents.z;
                t.position += new Vector3(
                    _fb.center.x - b.center.x,
                    _table.SurfaceCenter.y + 0.005f - b.min.y,
                    targetZ - b.center.z);

                _filletTo[half] = t.position;
                // The start offset puts each half's center back at the fish center z, so both
                // begin together and slide outward.
                _filletFrom[half] = t.position + new Vector3(0f, 0f, _fb.center.z - targetZ);
                t.position = _filletFrom[half];
                _half[half] = prop;
            }
        }

        /// <summary>
        /// Yarımlar açılır: gerçek kesimde üst yarı menteşe etrafında 180 derece döner,
        /// yedek yarımlar ise hafif bir sıçrayışla yerlerine kayar.
        /// </summary>
        private void TickOpening(float dt)
        {
            _openT += dt / OpenTime;
            float p = Mathf.Clamp01(_openT);
            // Smoothstep easing: e starts and ends with zero slope.
            float e = p * p * (3f - 2f * p);

            if (_realCut)
            {
                if (_half[1] != null)
                {
                    var t = _half[1].Root.transform;
                    // Rotation is set absolutely, so at e = 1 the top half is flipped 180 degrees
                    // about x around its hinge root and pushed forward by the gap.
                    t.rotation = Quaternion.AngleAxis(180f * e, Vector3.right);
                    t.position = _hinge + Vector3.forward * (_fb.size.x * HalfGap * e);
                }
            }
            else
            {
                for (int half = 0; half < 2; half++)
                {
                    if (_half[half] == null) continue;
                    // The fallback halves rise in an arc of 0.6 fish heights peaking at p = 0.5,
                    // which is zero again at both ends.
                    _half[half].Root.transform.position = Vector3.Lerp(_filletFrom[half], _filletTo[half], e)
                        + Vector3.up * (_fb.size.y * 0.6f * Mathf.Sin(p * Mathf.PI));
                }
            }

            // On completion the bones are placed, the camera frames both halves together, and with
            // no bones the step finishes at once.
            if (p < 1f) return;

            PlaceBones();
            var b = new Bounds(_fb.center, Vector3.zero);
            bool first = false;
            for (int s = 0; s < 2; s++)
            {
                if (_half[s] == null) continue;
                var rb = Studio.GetRendererBounds(_half[s].Root);
                if (rb.size == Vector3.zero) continue;
                if (!first) { b = rb; first = true; }
                else b.Encapsulate(rb);
            }
            if (first) Frame(b, ViewFillBones);

            _phase = _bones.Count > 0 ? Phase.Bones : Phase.Done;
            if (_phase == Phase.Done) Finish();
        }

        /// <summary>
        /// Creates BonesPerHalf bones on each existing half. A bone points toward that half's side
        /// in z, with random yaw and a fixed upward tilt. Its outer end (Tip) sits just above the
        /// half, offset 45% of the bone length from the half's center z.
        /// </summary>
        private void PlaceBones()
        {
            _bonesPlaced = true;
            var root = new GameObject("FishBones");
            root.transform.position = _fb.center;
            _boneRoot = _studio.AddObject(root, "FishBones");
            if (_boneRoot == null) return;

            for (int s = 0; s < 2; s++)
            {
                if (_half[s] == null) continue;
                var rb = Studio.GetRendererBounds(_half[s].Root);
                if (rb.size == Vector3.zero) continue;
                float side = s == 0 ? -1f : 1f;
                // Example: a half 0.2 deep gives 0.2 × 0.55 = 0.11, inside the range 0.06 to 0.14.
                float boneLen = Mathf.Clamp(rb.size.z * BoneLengthRatio, BoneMinLength, rb.size.z * 0.7f);

                for (int c = 0; c < BonesPerHalf; c++)
                {
                    // A single bone sits mid-length; several are spread evenly from 12% to 88%, so
                    // two bones sit at 0.12 and 0.88.
                    float along = BonesPerHalf == 1 ? 0.5f : Mathf.Lerp(BoneSpreadFrom, 0.88f, c / (BonesPerHalf - 1f));
                    float x = Mathf.Lerp(rb.min.x, rb.max.x, along) + UnityEngine.Random.Range(-0.01f, 0.01f) * rb.size.x;
                    float yaw = UnityEngine.Random.Range(-BoneAngleSpread, BoneAngleSpread);
                    var dir = (Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, side) * Mathf.Cos(BoneTilt * Mathf.Deg2Rad)
                               + Vector3.up * Mathf.Sin(BoneTilt * Mathf.Deg2Rad)).normalized;

                    var restTip = new Vector3(x, rb.max.y + boneLen * BoneThickRatio * 0.6f,
                                               rb.center.z + side * boneLen * 0.45f);
                    // The bone rests with its outer end at Tip, so it reaches a full length back
                    // into the flesh.
                    var restCenter = restTip - dir * boneLen * 0.5f;

                    var b = MakeBone(boneLen, dir);
                    if (b == null) continue;
                    b.Rest = restCenter;
                    b.Dir = dir;
                    b.Tip = restTip;
                    b.Length = boneLen;
                    b.Ring = PixelArt.Img(_root.transform, PixelArt.Ring, RingGood, new Vector2(RingSize, RingSize), Vector2.zero);
                    SetBone(b, restCenter, BoneRot(dir));
                    _bones.Add(b);
                }
            }
        }

        private static Quaternion BoneRot(Vector3 dir) => Quaternion.FromToRotation(Vector3.up, dir);

        /// <summary>
        /// Uses the first bone prefab that can be spawned and measured. Its longest axis is aligned
        /// to up, it is scaled to len and it gets the bone material. Otherwise it builds a
        /// collider-less cylinder.
        /// </summary>
        private Bone MakeBone(float len, Vector3 dir)
        {
            foreach (var name in BonePrefabs)
            {
                var proto = Studio.FindItemPrefab(name, null);
                if (proto == null) continue;
                var prop = _studio.AddPrefab(proto, _studio.ToLocal(_fb.center), Quaternion.identity, "FishBone");
                if (prop == null) continue;
                Vector3[] axes; float[] sizes;
                if (!Studio.GetMainAxes(prop, out axes, out sizes)) { _studio.RemoveProp(prop); continue; }
                float m = Mathf.Max(sizes[0], Mathf.Max(sizes[1], sizes[2]));
                if (m <= 0.0001f) { _studio.RemoveProp(prop); continue; }
                var t = prop.Root.transform;
                t.rotation = Studio.AlignLongestAndMiddle(axes, sizes, Vector3.up, Vector3.forward);
                t.localScale = t.localScale * (len / m);

                if (_boneMat != null)
                    foreach (var r in prop.Root.GetComponentsInChildren<Renderer>())
                    {
                        if (r == null || r is ParticleSystemRenderer) continue;
                        var mats = r.sharedMaterials;
                        for (int m2 = 0; m2 < mats.Length; m2++) mats[m2] = _boneMat;
                        r.sharedMaterials = mats;
                    }

                var b = prop.GetBounds();
                var kb = new Bone { Prop = prop, Go = prop.Root };
                // The bounds center offset is stored in the bone's own frame so SetBone can place
                // the visual center exactly.
                kb.LocalCenter = Quaternion.Inverse(t.rotation) * (b.center - t.position);
                kb.BaseRot = t.rotation;
                if (!_boneLogged)
                {
                    _boneLogged = true;
                    Log.Info("[ChefsKiss] Kılçık modeli: " + name);
                }
                return kb;
            }

            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var col = go.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
            go.name = "FishBone";
            go.layer = Studio.Layer;
            float thick = len * BoneThickRatio;
            // Unity's cylinder is 2 units tall and 1 wide, so y scale len / 2 yields length len
            // and thick is the diameter.
            go.transform.localScale = new Vector3(thick, len * 0.5f, thick);
            var mrc = go.GetComponent<MeshRenderer>();
            if (mrc != null && _boneMat != null) mrc.sharedMaterial = _boneMat;
            if (_boneRoot != null) go.transform.SetParent(_boneRoot.Root.transform, true);
            return new Bone { Go = go, BaseRot = Quaternion.identity };
        }

        /// <summary>
        /// Applies rot on top of the bone's base rotation and shifts the object so its stored
        /// center offset lands on center.
        /// </summary>
        private static void SetBone(Bone b, Vector3 center, Quaternion rot)
        {
            if (b.Go == null) return;
            var full = rot * b.BaseRot;
            b.Go.transform.rotation = full;
            b.Go.transform.position = center - full * b.LocalCenter;
        }

        /// <summary>
        /// UI position of the bone's grab point, which moves outward with pull progress T.
        /// </summary>
        private Vector2 BoneTipUI(Bone b) => _studio.WorldToUI(b.Tip + b.Dir * (b.T * b.Length));

        /// <summary>
        /// Handles the bone stage. A press grabs the nearest unfinished bone tip within GrabRadius.
        /// While held, progress is the mouse's projection onto the bone's screen axis and only
        /// grows. Too much sideways drift or speed once past 5% breaks the bone; reaching 1 pulls
        /// it out.
        /// </summary>
        private void TickBones(float dt)
        {
            if (Input.GetMouseButtonDown(0) && _grab < 0)
            {
                float best = GrabRadius;
                for (int i = 0; i < _bones.Count; i++)
                {
                    var b = _bones[i];
                    if (b.Done) continue;
                    float d = Vector2.Distance(_mouse, BoneTipUI(b));
                    if (d < best) { best = d; _grab = i; }
                }
                if (_grab >= 0)
                {
                    _grabHeadUI = _studio.WorldToUI(_bones[_grab].Tip);
                    _pullSpeed = 0f;
                }
            }

            if (_grab >= 0)
            {
                var b = _bones[_grab];
                if (!Input.GetMouseButton(0)) { _grab = -1; }
                else
                {
                    // The axis runs from the tip's UI position at grab time to where the tip ends
                    // up when fully pulled.
                    var full = _studio.WorldToUI(b.Tip + b.Dir * b.Length) - _grabHeadUI;
                    float span = Mathf.Max(1f, full.magnitude);
                    var axis = full / span;
                    var rel = _mouse - _grabHeadUI;
                    float progRaw = Vector2.Dot(rel, axis) / span;
                    // off is the 2D cross product, the perpendicular distance from the pull axis.
                    float off = Mathf.Abs(rel.x * axis.y - rel.y * axis.x);

                    float progVal = Mathf.Clamp(progRaw, 0f, 1f);
                    float speed = dt > 0f ? Mathf.Max(0f, progVal - b.T) / dt : 0f;
                    _pullSpeed = Mathf.Lerp(_pullSpeed, speed, Mathf.Clamp01(dt * 10f));

                    if (progVal > b.T) b.T = progVal;
                    // Example: with a span of 80 and a tolerance fraction of 0.22, tol = max(14,
                    // 17.6) = 17.6 UI units.
                    float tol = Mathf.Max(PullToleranceMinPx, span * PullTolerance);
                    if (b.T > 0.05f && (off > tol || _pullSpeed > MaxPullSpeed))
                        BreakBone(b);
                    else if (b.T >= 1f)
                        PullOut(b);
                    UpdateBoneTransform(b);
                }
            }

            // The step ends as soon as every bone is either pulled out or broken.
            bool all = true;
            foreach (var b in _bones) if (!b.Done) { all = false; break; }
            if (all) Finish();
        }

        private void UpdateBoneTransform(Bone b)
        {
            // Broken and flying bones are positioned elsewhere, so they are skipped here.
            if (b.Go == null || b.Broken || b.FlyT >= 0f) return;
            SetBone(b, b.Rest + b.Dir * (b.T * b.Length), BoneRot(b.Dir));
        }

        /// <summary>
        /// Marks the bone pulled out and starts its flight from the fully pulled position to a spot
        /// right of the fish and both halves. Bones are stacked in z by their order. Example:
        /// length 0.1, first bone out: (1 - 2.5) × 0.1 × 0.13 × 3 = -0.0585.
        /// </summary>
        private void PullOut(Bone b)
        {
            Sfx.Play(SfxKind.Good, 1f, 0.08f);
            b.Out = true;
            b.Done = true;
            _grab = -1;
            b.FlyFrom = b.Rest + b.Dir * b.Length;

            float tx = _fb.max.x + b.Length * 0.5f;
            for (int s = 0; s < 2; s++)
                if (_half[s] != null) tx = Mathf.Max(tx, Studio.GetRendererBounds(_half[s].Root).max.x + b.Length * 0.5f);
            int order = 0;
            foreach (var bb in _bones) if (bb.Out) order++;
            b.FlyTo = new Vector3(tx, _table.SurfaceCenter.y + b.Length * BoneThickRatio * 0.5f,
                                  _fb.center.z + (order - 2.5f) * b.Length * BoneThickRatio * 3f);
            b.FlyT = 0f;

            _particles.Burst(_studio.WorldToUI(b.FlyFrom), 8, Color.white, 100f, 90f, 0.45f, 160f, 4f);
        }

        /// <summary>
        /// Marks the bone broken, shrinks it to a stub and tints it. Prefab bones shrink uniformly
        /// and their center offset shrinks with them; the cylinder shrinks only in length.
        /// </summary>
        private void BreakBone(Bone b)
        {
            Sfx.Play(SfxKind.Miss, 1f, 0.08f);
            b.Broken = true;
            b.Done = true;
            _grab = -1;
            if (b.Go != null)
            {
                var s = b.Go.transform.localScale;
                if (b.Prop != null) { b.Go.transform.localScale = s * BrokenStub; b.LocalCenter *= BrokenStub; }
                else b.Go.transform.localScale = new Vector3(s.x, s.y * BrokenStub, s.z);
                // The stub is moved back so it spans from the inner end to 35% of the length,
                // staying embedded in the flesh.
                SetBone(b, b.Rest - b.Dir * (b.Length * (1f - BrokenStub) * 0.5f), BoneRot(b.Dir));
                foreach (var r in b.Go.GetComponentsInChildren<Renderer>())
                {
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    block.SetColor("_Color", BrokenColor);
                    block.SetColor("_EmissionColor", Color.black);
                    r.SetPropertyBlock(block);
                }
            }
            _particles.Burst(_studio.WorldToUI(b.Tip), 8, BadColor, 110f, 90f, 0.45f, 180f, 4f);
        }

        /// <summary>
        /// Moves flying bones along an arc that peaks 1.5 lengths up at mid-flight, turning them to
        /// lie along z; they stop when the flight ends. Released, unfinished bones slide back
        /// toward rest.
        /// </summary>
        private void AnimateBones(float dt)
        {
            for (int i = 0; i < _bones.Count; i++)
            {
                var b = _bones[i];
                if (b.Go == null) continue;
                if (b.FlyT >= 0f)
                {
                    b.FlyT += dt / FlyTime;
                    float p = Mathf.Clamp01(b.FlyT);
                    Vector3 pos = Vector3.Lerp(b.FlyFrom, b.FlyTo, p) + Vector3.up * (b.Length * 1.5f * 4f * p * (1f - p));
                    SetBone(b, pos, Quaternion.Slerp(BoneRot(b.Dir), Quaternion.Euler(90f, 0f, 0f), p));
                    if (p >= 1f) b.FlyT = -1f;
                }
                else if (!b.Done && _grab != i && b.T > 0f)
                {
                    b.T = Mathf.Max(0f, b.T - dt * SlideBackSpeed);
                    UpdateBoneTransform(b);
                }
            }
        }

        /// <summary>
        /// Refreshes per-frame overlay cues: a pulsing ring at the knife grab point, speed-coloured
        /// dashes just ahead of the cut, rings on grabbable bone tips, and a dotted pull path for
        /// the nearest or grabbed bone.
        /// </summary>
        private void UpdateOverlay()
        {
            // pulse swings between 0 and 1 at 6 radians per second.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            bool active = _running && !_finished;
            bool cutting = _phase == Phase.Cut && !_finished && !_held;
            _knifeRing.gameObject.SetActive(cutting);
            if (cutting)
            {
                _knifeRing.rectTransform.anchoredPosition = LineUI(_prog);
                float rs = RingSize * (1f + 0.25f * pulse);
                _knifeRing.rectTransform.sizeDelta = new Vector2(rs, rs);
                _knifeRing.color = Color.Lerp(RingGood, Color.white, pulse * 0.3f);
            }

            if (_phase == Phase.Cut)
            {
                float speedTol = MaxSpeedFraction * _len;
                float rush = _speed / Mathf.Max(1f, speedTol);
                Color speedCol = rush > 1f ? BadColor : rush > 0.75f ? WarnColor : DashGood;
                for (int i = 0; i < _dashes.Count; i++)
                {
                    float at = (i + 0.5f) / _dashes.Count;
                    bool done = at <= _prog;
                    _dashes[i].gameObject.SetActive(!done);
                    // Only dashes within 0.12 of the progress point take the speed colour, warning
                    // from 75% of the speed limit.
                    if (!done) _dashes[i].color = _held && at - _prog < 0.12f ? speedCol : GuideColor;
                }
            }

            int hot = -1; float best = float.MaxValue;
            for (int i = 0; i < _bones.Count; i++)
            {
                var b = _bones[i];
                bool mark = _phase == Phase.Bones && active && !b.Done && _grab != i;
                if (b.Ring != null)
                {
                    b.Ring.gameObject.SetActive(mark);
                    if (mark)
                    {
                        b.Ring.rectTransform.anchoredPosition = BoneTipUI(b);
                        float rs = RingSize * (0.9f + 0.25f * pulse);
                        b.Ring.rectTransform.sizeDelta = new Vector2(rs, rs);
                    }
                }
                if (_phase == Phase.Bones && active && !b.Done)
                {
                    float d = Vector2.Distance(_mouse, BoneTipUI(b));
                    if (d < best) { best = d; hot = i; }
                }
            }

            // A grabbed bone keeps the path even when the mouse is nearer another tip; with no
            // limit on distance, otherwise the nearest unfinished tip is used.
            if (_grab >= 0) hot = _grab;
            for (int i = 0; i < _path.Count; i++)
            {
                var d = _path[i];
                d.gameObject.SetActive(hot >= 0);
                if (hot < 0) continue;
                var b = _bones[hot];
                // Dots sit at 1/6 through 6/6 of the bone length along its pull direction; when
                // grabbed, those already reached take the speed colour.
                float at = (i + 1f) / _path.Count;
                d.rectTransform.anchoredPosition = _studio.WorldToUI(b.Tip + b.Dir * (b.Length * at));
                float rush = _pullSpeed / MaxPullSpeed;
                Color stepCol = rush > 0.8f ? BadColor : rush > 0.55f ? WarnColor : DashGood;
                var col = _grab == hot ? (b.T >= at ? stepCol : GuideColor) : GuideColor;
                col.a *= _grab == hot ? 1f : 0.45f + 0.35f * pulse;
                d.color = col;
            }

            bool onSteps = active && !UseGameCursor && hot >= 0;
            _hand.gameObject.SetActive(onSteps);
            if (_cursor != null) _cursor.Hide = onSteps;
            if (onSteps)
            {
                _hand.rectTransform.anchoredPosition = _mouse;
                Color hc = Color.white;
                if (_phase == Phase.Cut && _held)
                {
                    float rush = _speed / Mathf.Max(1f, MaxSpeedFraction * _len);
                    hc = rush > 1f ? BadColor : rush > 0.75f ? WarnColor : Color.white;
                }
                else if (_grab >= 0)
                {
                    float rush = _pullSpeed / MaxPullSpeed;
                    hc = rush > 0.8f ? BadColor : rush > 0.55f ? WarnColor : Color.white;
                }
                hc.a = _held || _grab >= 0 ? 1f : 0.75f;
                _hand.color = hc;
            }
        }

        /// <summary>
        /// Idempotent end of the step: stops input and timing, releases any knife or bone, restores
        /// the cursor and hides bone rings.
        /// </summary>
        private void Finish()
        {
            if (_finished) return;
            _finished = true;
            _running = false;
            _held = false;
            _grab = -1;
            if (_cursor != null) _cursor.Hide = false;
            _phase = Phase.Done;
            foreach (var b in _bones) if (b.Ring != null) b.Ring.gameObject.SetActive(false);
        }

        private int PulledCount { get { int n = 0; foreach (var b in _bones) if (b.Out) n++; return n; } }

        private void UpdateInfo()
        {
            // The clock bar shows the fraction of the time limit remaining.
            if (_clock != null) _clock.Set(Mathf.Clamp01(1f - _time / Mathf.Max(0.01f, TimeLimit)));
            if (_info == null) return;
            string advice = "";
            if (_finished)
            {
                float f = Points;
                advice = f >= MaxPoints * 0.9f ? L.T("fishclean.spotless")
                    : f >= MaxPoints * 0.5f ? L.T("fishclean.few_bones_left")
                    : L.T("fishclean.full_bones");
            }
            // While cutting, the percentage done is shown; afterwards the cut score out of the
            // segment count.
            string cutText = _phase == Phase.Cut && !_finished
                ? Mathf.RoundToInt(_prog * 100f) + "%" : CutScore + "/" + CutSegments;

            if (ResultMarks.Enabled && _bones.Count > 0)
            {
                // Marks are created once, at the text's position, and the text is moved 30 units
                // down to make room.
                if (_marks == null)
                {
                    var rt = _info.rectTransform;
                    _marks = new ResultMarks(_root.transform, rt.anchoredPosition, _bones.Count, 0, stackUp: true);
                    rt.anchoredPosition += new Vector2(0f, -30f);
                }
                int broken = 0;
                foreach (var b in _bones) if (b.Broken) broken++;
                _marks.Sync(PulledCount, 0, broken, 0);
                _marks.Tick(UnityEngine.Time.deltaTime);
                _info.text = L.T("hud.cut", cutText) + "    " + L.T("hud.time", Mathf.CeilToInt(Mathf.Max(0f, TimeLimit - _time))) + "    " + advice;
                return;
            }
            _info.text = L.T("hud.cut", cutText) + "    "
                + L.T("hud.bones", PulledCount + "/" + 2 * BonesPerHalf) + "    "
                + L.T("hud.time", Mathf.CeilToInt(Mathf.Max(0f, TimeLimit - _time))) + "    " + advice;
        }

        public bool IsFinished { get { return _finished; } }
        /// <summary>
        /// Success needs the step finished and at least half the maximum points.
        /// </summary>
        public bool Succeeded { get { return _finished && Points >= MaxPoints * 0.5f; } }
        public float Points
        {
            get
            {
                int cut = CutScore;
                // Bones expected but never created count as points once bones were placed.
                // Example: two expected and only one created adds 1.
                return cut + PulledCount + (_bonesPlaced ? Mathf.Max(0, 2 * BonesPerHalf - _bones.Count) : 0);
            }
        }
        public float MaxPoints { get { return MaxQuestions; } }

        /// <summary>
        /// Restores the cursor and destroys props, generated assets, particles, cut marks and the
        /// UI root.
        /// </summary>
        public void Dispose()
        {
            if (_cursor != null) _cursor.Hide = false;
            RemoveProps();
            if (_particles != null) _particles.Clear();
            foreach (var m in _cutMarks) if (m != null) UnityEngine.Object.Destroy(m);
            _cutMarks.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _dashes.Clear();
            _path.Clear();
        }

        // --- Renkler ---

        private static readonly Color FleshColor = new Color(0.93f, 0.62f, 0.54f, 1f);
        private static readonly Color BoneColor = new Color(0.16f, 0.16f, 0.18f, 1f);
        private static readonly Color BrokenColor = new Color(0.75f, 0.35f, 0.3f, 1f);
        /// <summary>
        /// Bone prefab names tried in order by MakeBone; the first that spawns and measures is
        /// used.
        /// </summary>
        private static readonly string[] BonePrefabs = { "Needle", "BoneFragments" };
        private static readonly Color GuideColor = new Color(1f, 0.95f, 0.84f, 0.8f);
        private static readonly Color CutDark = new Color(0.29f, 0.07f, 0.08f, 1f);
        private static readonly Color CutEdge = new Color(0.96f, 0.75f, 0.82f, 1f);
        private static readonly Color CutOff = new Color(0.55f, 0.16f, 0.1f, 0.95f);
        private static readonly Color CutTorn = new Color(0.7f, 0.3f, 0.2f, 1f);
        private static readonly Color RingGood = new Color(0.49f, 0.91f, 0.49f, 1f);
        private static readonly Color DashGood = new Color(0.5f, 1f, 0.5f, 1f);
        private static readonly Color WarnColor = new Color(1f, 0.7f, 0.3f, 1f);
        private static readonly Color BadColor = new Color(1f, 0.4f, 0.35f, 1f);

        /// <summary>
        /// One bone's state: rest center, outward direction, outer end, length, pull progress T,
        /// outcome flags, flight data, its UI ring and the offsets SetBone uses.
        /// </summary>
        private sealed class Bone
        {
            public GameObject Go;
            public Vector3 Rest;
            public Vector3 Dir;
            public Vector3 Tip;
            public float Length;
            /// <summary>
            /// Pull progress from 0 at rest to 1 fully out.
            /// </summary>
            public float T;
            public bool Out, Broken, Done;
            public Vector3 FlyFrom, FlyTo;
            /// <summary>
            /// Flight progress; -1 means not flying.
            /// </summary>
            public float FlyT = -1f;
            public Image Ring;
            public StudioProp Prop;
            public Vector3 LocalCenter;
            public Quaternion BaseRot = Quaternion.identity;
        }

        /// <summary>
        /// Cursor hider, result marks and particles are created in Build.
        /// </summary>
        private CursorHider _cursor;
        private ResultMarks _marks;
        private UIParticles _particles;
    }
}
