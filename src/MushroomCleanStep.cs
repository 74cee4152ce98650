/*
 * Runs a two-stage cooking minigame on one item prop laid on its side on a table: timed
 * direction-key presses that pull the stem free, then mouse scrubbing of dirt spots on the cap.
 * TryCreate places, scales and, when the meshes are readable, slices the model into a cap piece
 * and a stem piece under a shared pivot. Build creates the UI, Begin starts play, and Tick runs
 * the phase machine and then redraws both the 3D pose and the overlay each frame. A single score
 * accumulates 1 per perfect and 0.6 per plain success. ClearMushroom and Dispose release the
 * props, meshes and material it creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public class MushroomCleanStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// A key press counts as perfect when at most this fraction of the key window is left; the
        /// 72-unit target ring drawn in Build marks the same point.
        /// </summary>
        private const float PerfectFrac = 0.25f;

        /// <summary>
        /// The pause between keys; also the scrub sound interval.
        /// </summary>
        private const float KeyGap = 0.15f;
        /// <summary>
        /// Minimum smoothed cursor speed, in UI units per second, for movement over a spot to count
        /// as scrubbing.
        /// </summary>
        private const float WipeMinSpeed = 220f;
        /// <summary>
        /// Radius in UI units of the highlight ring around the spot being scrubbed; the hit test in
        /// TickWipe uses 1.15 times this value, 41.4.
        /// </summary>
        private const float SpotRingUI = 36f;

        /// <summary>
        /// The model's lying length is scaled to this fraction of the table width, unless the depth
        /// limit below is tighter.
        /// </summary>
        private const float MushLength = 0.55f;
        private const float MushMaxDepth = 0.4f;

        /// <summary>
        /// The cut plane sits this fraction of the length in from the max-x end, so the stem is the
        /// +x 42% and the cap the rest.
        /// </summary>
        private const float StemCut = 0.42f;
        /// <summary>
        /// How far, as a fraction of length, the stem slides out once every key of the mushroom has
        /// been hit.
        /// </summary>
        private const float StemPull = 0.12f;
        private const float JoltSize = 0.04f;

        private const float JoltTime = 0.25f;
        private const float ShakeTime = 0.3f;
        private const float PopTime = 0.6f;
        private const float OutTime = 0.45f;
        private const float DropTime = 0.3f;

        private const float DirtSize = 0.07f;
        private const float DirtSpacing = 0.18f;

        /// <summary>
        /// Counts come from a difficulty tier, with the second Easy argument used in easy mode.
        /// </summary>
        public static int KeyCount { get { return Easy.I(Tier.Count(3, 4, 5), 2); } }
        public static int SpotCount { get { return Easy.I(Tier.Count(2, 2, 3), 1); } }
        /// <summary>
        /// One question per key press plus one per spot, for every mushroom; used as the full score
        /// and for the pass and ding thresholds.
        /// </summary>
        public static int MaxQuestions { get { return MushroomCount * (KeyCount + SpotCount); } }

        private static float KeyTime { get { return Easy.F(Tier.Time(1.5f), 5f); } }
        private static float WipeTime { get { return Easy.F(Tier.Time(6.4f), 15f); } }
        private static float WipePerfect { get { return Easy.F(Tier.Time(2.6f), 6f); } }
        private static float WipePath { get { return Easy.F(Tier.Speed(800f), 400f); } }

        private static readonly string[] DirtItems = { "Coal", "coal" };

        private static readonly Color DirtTint = new Color(0.23f, 0.16f, 0.1f, 1f);
        private static readonly string[] ClothItems = { "TrophyKvastur", "kvastur" };
        private static readonly Color Gold = new Color(1f, 0.82f, 0.29f, 1f);
        private static readonly Color Good = new Color(0.49f, 0.91f, 0.49f, 1f);
        private static readonly Color Bad = new Color(1f, 0.47f, 0.4f, 1f);
        private static readonly Color CapIdle = new Color(0.1f, 0.08f, 0.06f, 0.85f);
        private static readonly Color ActiveCap = new Color(0.96f, 0.94f, 0.88f, 1f);

        private static readonly KeyCode[] Keys = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };
        private static readonly string[] KeyNames = { "W", "A", "S", "D" };
        private static readonly Vector2[] KeyDirs = { Vector2.up, Vector2.left, Vector2.down, Vector2.right };
        private static readonly Vector3[] KeyWorld = { Vector3.forward, Vector3.left, Vector3.back, Vector3.right };
        /// <summary>
        /// Key order the ghost demo shows: W, D, S, A as indices into Keys.
        /// </summary>
        private static readonly int[] DemoKeys = { 0, 3, 2, 1 };

        private const float AreaSize = 440f;
        private const float AreaY = -10f;
        private const float KeyRadius = 150f;
        private const float CapSize = 58f;
        private const float RingFar = 44f;
        private const float RingNear = 4f;
        private const float ClothSize = 64f;

        private const float StemPitch = 60f;
        private const float StemPadding = 1.3f;
        private const float WipePitch = 64f;
        private const float WipePadding = 0.95f;
        private const float CameraBlend = 0.5f;
        private const float ResultHold = 0.9f;

        /// <summary>
        /// Studio hosts the 3D props and camera; its projection maps world points onto the UI root.
        /// </summary>
        private readonly Studio _studio;

        private readonly SurfaceScene _table;
        private readonly ItemDrop _item;
        /// <summary>
        /// Meshes this step creates (baked skinned meshes and slice halves); ClearMushroom destroys
        /// them.
        /// </summary>
        private readonly List<Mesh> _madeMeshes = new List<Mesh>();

        private StudioProp _mush;
        private GameObject _pivot;
        private GameObject _capHolder;
        private GameObject _stemHolder;
        private Vector3 _pivotHome;
        private Vector3 _stemHome;
        /// <summary>
        /// True when the model was really split in two; false means the whole model sits under the
        /// cap holder and the stem animation is skipped.
        /// </summary>
        private bool _realCut;

        private readonly List<Spot> _spots = new List<Spot>();
        private readonly KeyCap[] _caps = new KeyCap[4];
        private Material _dirtMat;
        /// <summary>
        /// World bounds of the mushroom after scaling and placement; camera shots, cut position and
        /// spot fallback all derive from it.
        /// </summary>
        private Bounds _mb;
        private float _len;
        private float _cutX;
        /// <summary>
        /// Index into Keys of the prompt awaiting a press, or -1 when none is active.
        /// </summary>
        private int _curKey = -1;
        /// <summary>
        /// Last prompted key, kept across mushrooms so NextKey never repeats it back to back.
        /// </summary>
        private int _prevKey = -1;
        /// <summary>
        /// Stays -1 until Finish, then counts seconds toward ResultHold.
        /// </summary>
        private float _endT = -1f;
        private int _joltKey;
        /// <summary>
        /// Starts past JoltTime so the jolt bump in ApplyPose is idle until the first successful
        /// press resets it.
        /// </summary>
        private float _joltT = 9f;
        /// <summary>
        /// Drop-in progress from 0 to 1; 1 means the mushroom is resting on the table.
        /// </summary>
        private float _dropT = 1f;

        private GameObject _root;
        private int _flashKey = -1;
        private Color _flashColor;
        private Image _spotRing;
        private Image _cloth;
        private HudBar _bar;
        private ResultMarks _marks;
        private UIParticles _particles;
        private Vector2 _mouse;
        private Vector2 _prevMouse;
        private Vector2 _center;

        private bool _running;
        private bool _finished;
        private Phase _phase;
        private int _mushIndex;
        private int _keyIndex;
        /// <summary>
        /// Successful key presses on the current mushroom; drives how far the stem is pulled.
        /// </summary>
        private int _pull;
        private int _spotIndex;
        private int _good;
        private int _gold;
        private int _bad;
        private float _t;
        private float _keyT;
        private float _wipeT;
        private float _wipeSpeed;
        private float _shakeT;
        private float _flashT;
        private float _scrubSfx;
        private float _score;

        private MushroomCleanStep(Studio studio, SurfaceScene table, ItemDrop item)
        {
            _studio = studio;
            _table = table;
            _item = item;
        }

        public static int MushroomCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Returns null rather than throwing when any input is missing or setup fails, and undoes
        /// partial setup, including the dirt material, before returning null.
        /// </summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop item)
        {
            if (studio == null || table == null || item == null)
            {
                return null;
            }

            MushroomCleanStep step = new MushroomCleanStep(studio, table, item);
            try
            {
                if (step.SpawnMushroom())
                {
                    return step;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Mantar temizleme kurulamadı: " + ex);
            }

            step.ClearMushroom();
            if (step._dirtMat != null)
            {
                UnityEngine.Object.Destroy(step._dirtMat);
            }

            return null;
        }

        /// <summary>
        /// Builds one mushroom from scratch: removes any previous one, spawns the prop, lays it
        /// down, scales it to the table, sets the cut position, builds the pivot and holders,
        /// slices, scatters dirt and resets per-mushroom counters. Returns false only when the prop
        /// cannot be spawned or has empty bounds.
        /// </summary>
        private bool SpawnMushroom()
        {
            ClearMushroom();

            _mush = _studio.AddPrefab(_item.gameObject, _studio.ToLocal(_table.SurfaceCenter + Vector3.up * 0.5f), Quaternion.identity, "CleanMushroom");
            if (_mush == null)
            {
                return false;
            }

            {
                Transform mt = _mush.Root.transform;
                // Rolls the model 90 degrees about world Z so its upright axis lies along X, which
                // is why length and the cut are measured on X.
                mt.rotation = Quaternion.Euler(0f, 0f, 90f) * mt.rotation;
            }

            Bounds b = _mush.GetBounds();
            if (b.size == Vector3.zero)
            {
                return false;
            }

            // Fits length to 55% of table width, then lowers the factor if depth would exceed 40%
            // of table depth. Example: table 2 m wide, model 0.5 m long gives k = 2.2; if depth 1
            // m and model 0.3 m deep, the limit is 1.33, so k = 1.33. The final clamp keeps
            // degenerate bounds from producing extreme scales.
            float k = _table.SurfaceSize.x * MushLength / Mathf.Max(0.01f, b.size.x);
            k = Mathf.Min(k, _table.SurfaceSize.z * MushMaxDepth / Mathf.Max(0.01f, b.size.z));
            _mush.Root.transform.localScale = _mush.Root.transform.localScale * Mathf.Clamp(k, 0.05f, 30f);

            b = _mush.GetBounds();
            Vector3 ts = _table.SurfaceCenter;
            // Bounds are re-read after scaling, then the model is centered on the surface in X and
            // Z and its lowest point set 0.004 above the surface.
            _mush.Root.transform.position += new Vector3(ts.x - b.center.x, (ts.y + 0.004f) - b.min.y, ts.z - b.center.z);
            _mb = _mush.GetBounds();
            _len = _mb.size.x;
            _cutX = _mb.max.x - _len * StemCut;

            if (_mushIndex == 0)
            {
                Log.Info("[ChefsKiss] Mantar temizleme: " + _item.gameObject.name + " (yatık) boyut " + _mb.size.x.ToString("0.00") + "x" + _mb.size.y.ToString("0.00") + "x" + _mb.size.z.ToString("0.00"));
            }

            // The pivot sits at the bottom center so jolt, shake, drop and slide move cap and stem
            // together; both holders start at the cut point.
            _pivotHome = new Vector3(_mb.center.x, _mb.min.y, _mb.center.z);
            _pivot = MakeGo("MushPivot", _pivotHome, null);
            _capHolder = MakeGo("MushCap", new Vector3(_cutX, _mb.center.y, _mb.center.z), _pivot.transform);
            _stemHolder = MakeGo("MushStem", new Vector3(_cutX, _mb.center.y, _mb.center.z), _pivot.transform);
            _stemHome = _stemHolder.transform.localPosition;

            // With a real cut the original model is hidden and the slice pieces are shown;
            // otherwise the model itself rides on the cap holder.
            _realCut = TrySlice();
            if (_realCut)
            {
                _mush.Root.SetActive(false);
            }
            else
            {
                _mush.Root.transform.SetParent(_capHolder.transform, true);
            }

            MakeSpots();

            _pull = 0;
            _keyIndex = 0;
            _spotIndex = 0;
            _curKey = -1;

            // Only mushrooms after the first fall in from above.
            _dropT = _mushIndex == 0 ? 1f : 0f;
            ApplyPose();
            return true;
        }

        /// <summary>
        /// Creates an empty object on the studio layer under the given parent or the studio root,
        /// then sets its world position.
        /// </summary>
        private GameObject MakeGo(string name, Vector3 world, Transform parent)
        {
            GameObject go = new GameObject(name) { layer = Studio.Layer };
            go.transform.SetParent(parent != null ? parent : _studio.Root, false);
            go.transform.position = world;
            return go;
        }

        /// <summary>
        /// Gathers every enabled, visible non-particle renderer's mesh; any single unreadable or
        /// empty mesh aborts the whole slice so the model stays intact. Each mesh is then cut in
        /// its own local space and the halves become pieces under the cap and stem holders.
        /// </summary>
        private bool TrySlice()
        {
            List<Renderer> renderers = new List<Renderer>();
            List<Mesh> meshes = new List<Mesh>();
            Renderer[] all = _mush.Root.GetComponentsInChildren<Renderer>();
            int i;
            for (i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer)
                {
                    continue;
                }

                Mesh mesh = null;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    if (skinned.sharedMesh == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Skinned meshes are baked into a new mesh so the current pose can be
                        // sliced; the baked copy is tracked for destruction.
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh);
                        _madeMeshes.Add(mesh);
                    }
                    catch
                    {
                        mesh = null;
                    }
                }
                else
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        mesh = filter.sharedMesh;
                    }
                }

                if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0)
                {
                    Log.Info("[ChefsKiss] Mantar temizleme: model okunamadı, mantar bütün kalacak");
                    return false;
                }

                renderers.Add(r);
                meshes.Add(mesh);
            }

            if (renderers.Count == 0)
            {
                return false;
            }

            int pieces = 0;
            for (i = 0; i < renderers.Count; i++)
            {
                Transform tr = renderers[i].transform;
                Matrix4x4 m = tr.localToWorldMatrix;
                // Multiplying by the transpose of the local-to-world matrix maps world -X into the
                // renderer's local space (exact for rotations), giving the cut plane a normal
                // toward the cap side.
                Vector3 e0 = m.transpose.MultiplyVector(Vector3.left);
                if (e0.sqrMagnitude < 1e-12f)
                {
                    // A degenerate transform falls back to local -X so normalizing does not divide
                    // by zero.
                    e0 = Vector3.left;
                }

                e0 = e0.normalized;

                // The plane passes through the world cut point, converted into the same local
                // space as the mesh vertices.
                Plane plane = new Plane(e0, tr.InverseTransformPoint(new Vector3(_cutX, _mb.center.y, _mb.center.z)));

                Vector3 ls = tr.lossyScale;
                float parcelScale = (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f;

                Mesh capMesh;
                Mesh stemMesh;
                // Renderers the slicer cannot split are skipped; the result counts as a cut as
                // long as at least one piece was made.
                if (!MeshSlicer.Slice(meshes[i], plane, parcelScale / 0.2f, out capMesh, out stemMesh))
                {
                    continue;
                }

                if ((UnityEngine.Object)capMesh != null)
                { _madeMeshes.Add(capMesh); MakePiece(renderers[i], capMesh, _capHolder); pieces++; }
                if ((UnityEngine.Object)stemMesh != null)
                { _madeMeshes.Add(stemMesh); MakePiece(renderers[i], stemMesh, _stemHolder); pieces++; }
            }

            return pieces > 0;
        }

        /// <summary>
        /// Rebuilds one slice half as its own object matching the source's world pose and lossy
        /// scale, then reparents it keeping that world placement.
        /// </summary>
        private static void MakePiece(Renderer src, Mesh mesh, GameObject holder)
        {
            GameObject go = new GameObject("MushPiece");
            go.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            go.transform.localScale = src.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rr = go.AddComponent<MeshRenderer>();
            Material[] mats = src.sharedMaterials;
            // The material array is padded to the submesh count by repeating the first material,
            // so extra submeshes from the cut still render.
            Material[] sharedMats = new Material[Mathf.Max(mesh.subMeshCount, mats.Length)];
            for (int i = 0; i < sharedMats.Length; i++)
            {
                sharedMats[i] = i < mats.Length ? mats[i] : (mats.Length > 0 ? mats[0] : null);
            }

            rr.sharedMaterials = sharedMats;
            go.transform.SetParent(holder.transform, true);
            go.layer = Studio.Layer;
        }

        /// <summary>
        /// Places SpotCount dirt patches on the upper, outward-facing cap surface, away from the
        /// cut, and stores each in cap-holder space so it follows the cap's motion.
        /// </summary>
        private void MakeSpots()
        {
            if (_dirtMat == null)
            {
                _dirtMat = MakeDirtMaterial();
            }

            List<Vector3> pts = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            // Candidates must lie at least 6% of length on the cap side of the cut.
            float innerOpen = _cutX - _len * 0.06f;
            MeshFilter[] filters = _capHolder.GetComponentsInChildren<MeshFilter>(true);
            for (int f = 0; f < filters.Length; f++)
            {
                Mesh mesh = filters[f].sharedMesh;
                if (mesh == null || !mesh.isReadable)
                {
                    continue;
                }

                Vector3[] vertices = mesh.vertices;
                Vector3[] ns = mesh.normals;
                // Stride keeps sampling near 1500 vertices per mesh; e.g. 4200 vertices gives
                // stride 2 and 2100 samples.
                int stride = Mathf.Max(1, vertices.Length / 1500);
                for (int i = 0; i < vertices.Length; i += stride)
                {
                    Vector3 world = filters[f].transform.TransformPoint(vertices[i]);
                    if (world.x > innerOpen)
                    {
                        continue;
                    }

                    // Without a normal per vertex every candidate is treated as facing up.
                    Vector3 normal = ns != null && ns.Length == vertices.Length
                                           ? filters[f].transform.TransformDirection(ns[i]).normalized
                                           : Vector3.up;

                    // Keeps only normals within roughly 57 degrees of straight up, and then only
                    // points above the mushroom's center height.
                    if (normal.y < 0.55f)
                    {
                        continue;
                    }

                    if (world.y < _mb.center.y)
                    {
                        continue;
                    }

                    pts.Add(world);
                    normals.Add(normal);
                }
            }

            float radius = _len * DirtSize;
            List<int> chosen = new List<int>();
            // First pass demands spacing of 18% of length between spots; if it cannot fill all
            // spots in 200 random tries, a second pass halves the spacing. The same index can be
            // redrawn but fails the spacing test against itself.
            for (int attempt = 0; attempt < 2 && chosen.Count < SpotCount; attempt++)
            {
                float spacing = _len * DirtSpacing * (attempt == 0 ? 1f : 0.5f);
                for (int tries = 0; tries < 200 && chosen.Count < SpotCount && pts.Count > 0; tries++)
                {
                    int c = UnityEngine.Random.Range(0, pts.Count);
                    bool far = true;
                    foreach (int j in chosen)
                    {
                        if (Vector3.Distance(pts[c], pts[j]) < spacing)
                        {
                            far = false;
                            break;
                        }
                    }

                    if (far)
                    {
                        chosen.Add(c);
                    }
                }
            }

            for (int s = 0; s < SpotCount; s++)
            {
                Vector3 world;
                Vector3 n;
                if (s < chosen.Count)
                {
                    world = pts[chosen[s]];
                    n = normals[chosen[s]];
                }
                else
                {
                    // Any spot still unfilled gets a random point on the top of the bounds,
                    // between 10% of length in from the cap end and the inner limit, within 30% of
                    // depth either side of center.
                    world = new Vector3(UnityEngine.Random.Range(_mb.min.x + _len * 0.1f, innerOpen), _mb.max.y, _mb.center.z + UnityEngine.Random.Range(-0.3f, 0.3f) * _mb.size.z);
                    n = Vector3.up;
                }

                // The patch is lifted 15% of its radius along the normal and rotated so its flat
                // side lies on the surface.
                Spot spot = new Spot { Go = MakeGo("MushDirt", world + n * radius * 0.15f, _capHolder.transform) };
                spot.Go.transform.rotation = Quaternion.FromToRotation(Vector3.up, n);
                // Each patch is one full-size flattened sphere plus three smaller ones scattered
                // within 80% of the radius; colliders are removed so nothing interacts physically.
                for (int d = 0; d < 4; d++)
                {
                    GameObject part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    var col = part.GetComponent<Collider>();
                    if (col != null) UnityEngine.Object.Destroy(col);
                    part.layer = Studio.Layer;
                    MeshRenderer mr = part.GetComponent<MeshRenderer>();
                    if (mr != null && _dirtMat != null) mr.sharedMaterial = _dirtMat;
                    part.transform.SetParent(spot.Go.transform, false);
                    float scale = radius * (d == 0 ? 1f : UnityEngine.Random.Range(0.5f, 0.8f));
                    part.transform.localPosition = d == 0
                        ? Vector3.zero
                        : new Vector3(UnityEngine.Random.Range(-radius, radius), 0f, UnityEngine.Random.Range(-radius, radius)) * 0.8f;
                    part.transform.localScale = new Vector3(scale * 2f, scale * 0.45f, scale * 2f);
                }
                spot.Local = _capHolder.transform.InverseTransformPoint(spot.Go.transform.position);
                _spots.Add(spot);
            }

            if (_mushIndex == 0)
            {
                Log.Info("[ChefsKiss] Mantar temizleme: lekeler kapak yüzeyinde " + chosen.Count + "/" + SpotCount + " (aday nokta " + pts.Count + ")");
            }
        }

        /// <summary>
        /// Prefers a copy of the named item's material; otherwise copies the mushroom's own
        /// material and tints it dark brown where the shader has a _Color property. Returns null if
        /// neither exists, leaving the spheres with their default material.
        /// </summary>
        private Material MakeDirtMaterial()
        {
            GameObject coal = Studio.FindItemPrefab(DirtItems[0], DirtItems[1]);
            MeshRenderer src = coal != null ? coal.GetComponentInChildren<MeshRenderer>(true) : null;
            if (src != null && src.sharedMaterial != null)
            {
                Material copy = new Material(src.sharedMaterial);
                copy.name = "CookingQTE_MushDirt";
                return copy;
            }

            Renderer fallback = _mush.Root.GetComponentInChildren<Renderer>(true);
            if (fallback == null || fallback.sharedMaterial == null)
            {
                return null;
            }

            Material copy2 = new Material(fallback.sharedMaterial);
            copy2.name = "CookingQTE_MushDirtTint";
            if (copy2.HasProperty("_Color")) copy2.SetColor("_Color", DirtTint);
            return copy2;
        }

        /// <summary>
        /// Destroys everything tied to one mushroom but keeps the dirt material, which is reused
        /// across mushrooms and freed only in Dispose or a failed TryCreate.
        /// </summary>
        private void ClearMushroom()
        {
            foreach (Spot spot in _spots)
            {
                if (spot.Go != null)
                {
                    UnityEngine.Object.Destroy(spot.Go);
                }
            }

            _spots.Clear();
            if (_studio != null && _mush != null)
            {
                _studio.RemoveProp(_mush);
            }

            _mush = null;
            if (_pivot != null)
            {
                UnityEngine.Object.Destroy(_pivot);
            }

            // Destroying the pivot takes the holders and slice pieces with it.
            _pivot = _capHolder = _stemHolder = null;
            foreach (Mesh mesh in _madeMeshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }

            _madeMeshes.Clear();
        }

        /// <summary>
        /// Creates the overlay under parent and shows the studio framed on the stem. Caps start at
        /// the origin; UpdateOverlay places them around the mushroom every frame.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("MushroomCleanStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            SetStemShot(0f);
            _studio.Show();

            // Equals 72, the ring diameter at the perfect threshold, so the fixed target ring
            // shows where a press becomes perfect.
            float range = Mathf.Lerp(62f, 102f, 0.25f);
            for (int i = 0; i < 4; i++)
            {
                GameObject bg = UIFactory.CreateImage(_root.transform, CapIdle, new Vector2(CapSize, CapSize), Vector2.zero);
                UIFactory.AddOutline(bg, new Color(0f, 0f, 0f, 0.8f));
                KeyCap cap = new KeyCap
                {
                    Bg = bg.GetComponent<Image>(),
                    Rt = (RectTransform)bg.transform,
                    Target = PixelArt.Img(bg.transform, PixelArt.Ring, new Color(1f, 0.85f, 0.35f, 0.55f), new Vector2(range, range), Vector2.zero),
                };

                cap.Target.raycastTarget = false;
                cap.Ring = PixelArt.Img(bg.transform, PixelArt.Ring, Gold, new Vector2(102f, 102f), Vector2.zero);
                cap.Ring.raycastTarget = false;
                cap.Label = UIFactory.CreateText(bg.transform, Pad.Cap(KeyNames[i]), 30, TextAnchor.MiddleCenter, Color.white, Vector2.zero, new Vector2(CapSize, CapSize));
                cap.Label.fontStyle = FontStyle.Bold;
                _caps[i] = cap;
            }

            _spotRing = PixelArt.Img(_root.transform, PixelArt.Ring, Gold, new Vector2(72f, 72f), Vector2.zero);
            _spotRing.raycastTarget = false;

            GameObject prefab = Studio.FindItemPrefab(ClothItems[0], ClothItems[1]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite icon = drop != null ? UIFactory.GetItemIcon(drop) : null;
            if (icon != null)
            {
                _cloth = UIFactory.CreateIcon(_root.transform, icon, new Vector2(ClothSize, ClothSize), Vector2.zero);
                _cloth.preserveAspect = true;
            }
            else
            {
                _cloth = PixelArt.Img(_root.transform, PixelArt.Square, new Color(0.94f, 0.9f, 0.82f, 1f), new Vector2(42f, 30f), Vector2.zero);
                UIFactory.AddOutline(_cloth.gameObject, new Color(0.16f, 0.12f, 0.09f, 1f));
            }

            _cloth.raycastTarget = false;

            float barY = -250f;
            _bar = new HudBar(_root.transform, new Vector2(0f, barY), 300f, 14f, HudBar.GoodFill, null, null);
            // The result marks get one slot per question.
            if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, barY - 30f), MaxQuestions, 0, true);
            _particles = new UIParticles(_root.transform);
            UpdateOverlay();
        }

        private void SetStemShot(float blend)
        {
            Bounds focus = _mb;
            // Widening depth by 20% of length gives the side shot room around the lying mushroom.
            focus.Expand(new Vector3(0f, 0f, _len * 0.2f));
            _studio.SetShot(Studio.ShotSide(focus, StemPitch, 0f, StemPadding), blend);
        }

        /// <summary>
        /// Reframes on the cap alone once the stem is gone, falling back to the whole mushroom
        /// bounds if the cap has no renderer bounds.
        /// </summary>
        private void SetWipeShot()
        {
            if (_capHolder == null)
            {
                return;
            }

            Bounds focus = Studio.GetRendererBounds(_capHolder);
            if (focus.size == Vector3.zero)
            {
                focus = _mb;
            }

            _studio.SetShot(Studio.ShotSide(focus, WipePitch, 0f, WipePadding), CameraBlend);
        }

        /// <summary>
        /// Play opens with a 0.35 s pause. Copying the mouse position prevents a false speed spike
        /// on the first frame.
        /// </summary>
        public void Begin()
        {
            _running = true;
            _phase = Phase.Gap;
            _t = 0.35f;
            _prevMouse = _mouse;
        }

        private Vector2 UI(Vector3 world)
        {
            return _studio.WorldToUI(world);
        }

        /// <summary>
        /// Runs every frame even before Begin, so the ghost demo sees live poses and overlay.
        /// Timers run outside Play; _prevMouse is updated after Play so TickWipe sees this frame's
        /// movement.
        /// </summary>
        public void Tick(float dt)
        {
            if (_root == null)
            {
                return;
            }

            _particles.Tick(dt);
            Vector2 mouse;
            // The cursor is converted into the root's local UI space, the same space as the cap
            // positions and the projected spot.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out mouse);
            _mouse = mouse;
            _joltT += dt;
            if (_shakeT > 0f) _shakeT -= dt;
            if (_flashT > 0f) _flashT -= dt;
            if (_dropT < 1f) _dropT = Mathf.Min(1f, _dropT + dt / DropTime);

            if (_running && !_finished)
            {
                Play(dt);
            }

            _prevMouse = _mouse;
            if (_endT >= 0f)
            {
                _endT += dt;
            }

            ApplyPose();
            UpdateOverlay();
        }

        private void Play(float dt)
        {
            switch (_phase)
            {
                case Phase.Gap:
                    _t -= dt;
                    // A new key is not prompted until any drop-in has landed.
                    if (_t <= 0f && _dropT >= 1f)
                    {
                        NextKey();
                    }

                    break;

                case Phase.Key:
                    _keyT -= dt;
                    int pressed = PressedKey();
                    if (pressed >= 0)
                    {
                        // Any recognized press resolves the prompt; a wrong key counts as a miss
                        // immediately.
                        ResolveKey(pressed == _curKey);
                    }
                    else if (_keyT <= 0f)
                    {
                        ResolveKey(false);
                    }

                    break;

                case Phase.Pop:
                    _t += dt;
                    if (_t >= PopTime)
                    {
                        // At the end of the pop the stem is hidden and wiping starts on spot 0
                        // with a fresh timer and zero speed.
                        if (_stemHolder != null) _stemHolder.SetActive(false);
                        _phase = Phase.Wipe;
                        _wipeT = WipeTime;
                        _wipeSpeed = 0f;
                        SetWipeShot();
                    }

                    break;

                case Phase.Wipe:
                    TickWipe(dt);
                    break;

                case Phase.Out:
                    _t += dt;
                    if (_t >= OutTime)
                    {
                        _mushIndex++;
                        // With MushroomCount at 1 this finishes; otherwise the next mushroom drops
                        // in and the camera eases back to the stem shot.
                        if (_mushIndex >= MushroomCount)
                        {
                            Finish();
                        }
                        else
                        {
                            SpawnMushroom();
                            SetStemShot(CameraBlend);
                            _phase = Phase.Gap;
                            _t = 0.25f;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Keyboard is checked first in W, A, S, D order. A left click counts for a cap when it
        /// lands within 34.8 UI units (0.6 of CapSize) of the cap's center; the lowest index wins.
        /// </summary>
        private int PressedKey()
        {
            int i;
            for (i = 0; i < 4; i++)
            {
                if (Pad.KeyDown(Keys[i]))
                {
                    return i;
                }
            }

            if (Input.GetMouseButtonDown(0))
            {
                for (i = 0; i < 4; i++)
                {
                    if (_caps[i] != null && Vector2.Distance(_mouse, _caps[i].Rt.anchoredPosition) <= CapSize * 0.6f)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private void NextKey()
        {
            int key;
            // Rerolls until the key differs from the previous prompt, so each prompt changes key.
            do
            {
                key = UnityEngine.Random.Range(0, 4);
            } while (key == _prevKey);

            _prevKey = _curKey = key;
            _keyT = KeyTime;
            _phase = Phase.Key;
            Sfx.Play(SfxKind.Pop, 0.25f, 0.08f);
        }

        /// <summary>
        /// Scores the current prompt, flashes its cap, then moves to the pop after the last key or
        /// back to a short gap.
        /// </summary>
        private void ResolveKey(bool ok)
        {
            _flashKey = _curKey;
            _flashT = 0.25f;
            Vector2 at = _caps[_curKey].Rt.anchoredPosition;
            if (ok)
            {
                // Perfect means little time was left. Example with a 1.5 s window: pressing with
                // 0.3 s left gives 0.2 ≤ 0.25, perfect; with 0.6 s left gives 0.4, plain good.
                bool perfect = (_keyT / Mathf.Max(0.01f, KeyTime)) <= PerfectFrac;
                _good++;
                // Only hits advance the stem pull; misses shake the mushroom instead.
                _pull++;
                _score += perfect ? 1f : 0.6f;
                _joltKey = _curKey;
                _joltT = 0f;
                if (perfect)
                {
                    _gold++;
                    _flashColor = Gold;
                    Juice.Golden(_root.transform, at, UIFactory.GetItemIcon(_item));
                }
                else
                {
                    _flashColor = Good;
                    _particles.Burst(at, 8, Good, 90f, 60f, 0.4f, 160f, 4f);
                    Sfx.Play(SfxKind.Good, 0.5f, 0.08f);
                }
            }
            else
            {
                _bad++;
                _shakeT = ShakeTime;
                _flashColor = Bad;
                _particles.Burst(at, 8, Bad, 80f, 50f, 0.4f, 160f, 4f);
                Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
            }

            _curKey = -1;
            _keyIndex++;
            if (_keyIndex >= KeyCount)
            {
                _phase = Phase.Pop;
                _t = 0f;
                Sfx.Play(SfxKind.Pop, 0.6f, 0.08f);
            }
            else
            {
                _phase = Phase.Gap;
                _t = KeyGap;
            }
        }

        /// <summary>
        /// Advances the current spot. Progress grows only while the cursor is inside the spot's hit
        /// radius and moving fast enough; a spot ends either fully scrubbed or when its time runs
        /// out.
        /// </summary>
        private void TickWipe(float dt)
        {
            if (_spotIndex >= _spots.Count)
            {
                StartOut();
                return;
            }

            Spot spot = _spots[_spotIndex];
            Vector2 spotUi = UI(SpotWorld(spot));

            float moved = Vector2.Distance(_mouse, _prevMouse);
            float rawSpeed = moved / Mathf.Max(dt, 0.001f);
            // Exponential smoothing of cursor speed. At 60 fps, 1 - e^(-0.2) ≈ 0.18, so each frame
            // closes about 18% of the gap to the raw speed, ignoring single-frame jitter.
            _wipeSpeed += (rawSpeed - _wipeSpeed) * (1f - Mathf.Exp(-dt * 12f));

            if (Vector2.Distance(_mouse, spotUi) <= 41.4f && _wipeSpeed >= WipeMinSpeed)
            {
                // Progress equals distance scrubbed over WipePath; with a path of 800, 800 UI
                // units of fast movement over the spot clean it.
                spot.Prog = Mathf.Min(1f, spot.Prog + moved / WipePath);
                _scrubSfx -= dt;
                if (_scrubSfx <= 0f)
                {
                    Sfx.Play(SfxKind.Swish, 0.25f, 0.08f);
                    _scrubSfx = KeyGap;
                }
            }

            _wipeT -= dt;
            if (spot.Prog >= 1f)
            {
                _good++;
                // Cleaning within WipePerfect seconds of the spot's start is perfect and adds 1;
                // later adds 0.6.
                if ((WipeTime - _wipeT) <= WipePerfect)
                {
                    _gold++;
                    _score++;
                    Juice.Golden(_root.transform, spotUi, UIFactory.GetItemIcon(_item));
                }
                else
                {
                    _score += 0.6f;
                    _particles.Burst(spotUi, 8, Good, 90f, 60f, 0.4f, 160f, 4f);
                    Sfx.Play(SfxKind.Good, 0.5f, 0.08f);
                }

                NextSpot();
            }
            else if (_wipeT <= 0f)
            {
                _bad++;
                // A timed-out spot adds nothing to the score, and marking it missed keeps it drawn
                // at full size.
                spot.Missed = true;
                _particles.Burst(spotUi, 8, Bad, 80f, 50f, 0.4f, 160f, 4f);
                Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
                NextSpot();
            }
        }

        /// <summary>
        /// Each spot gets its own fresh timer; after the last spot the slide-out begins.
        /// </summary>
        private void NextSpot()
        {
            _spotIndex++;
            _wipeT = WipeTime;
            _wipeSpeed = 0f;
            if (_spotIndex >= _spots.Count)
            {
                StartOut();
            }
        }

        private void StartOut()
        {
            _phase = Phase.Out;
            _t = 0f;
        }

        /// <summary>
        /// Follows the cap holder as it moves; the bounds center stands in when no holder exists.
        /// </summary>
        private Vector3 SpotWorld(Spot s)
        {
            return _capHolder != null ? _capHolder.transform.TransformPoint(s.Local) : _mb.center;
        }

        /// <summary>
        /// Guarded so finishing twice has no effect. The ding plays at 90% of the maximum; e.g. 3
        /// keys and 2 spots give 5, so 4.5 is needed.
        /// </summary>
        private void Finish()
        {
            if (_finished)
            {
                return;
            }

            _finished = true;
            _running = false;
            _phase = Phase.Done;
            _endT = 0f;
            if (_score >= MaxQuestions * 0.9f) Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
        }

        /// <summary>
        /// Builds the pivot position from its home plus every active effect: jolt, shake, drop and
        /// slide-out. It then poses the stem and resizes dirt by how much of each remains.
        /// </summary>
        private void ApplyPose()
        {
            if (_pivot == null)
            {
                return;
            }

            Vector3 pos = _pivotHome;
            float j = Mathf.Clamp01(_joltT / JoltTime);
            // A half-sine bump toward the pressed key's direction, 4% of length at its peak, back
            // to zero after JoltTime.
            pos += KeyWorld[_joltKey] * (_len * JoltSize * Mathf.Sin(j * Mathf.PI));
            if (_shakeT > 0f)
            {
                pos += Vector3.right * Mathf.Sin(Time.time * 60f) * _len * 0.02f * (_shakeT / ShakeTime);
            }

            float drop = 1f - _dropT;
            // Quadratic ease: at _dropT 0 the mushroom is two lengths up; at 0.5 it is half a
            // length up.
            pos += Vector3.up * _len * 2f * drop * drop;
            if (_phase == Phase.Out)
            {
                pos += Vector3.right * _table.SurfaceSize.x * 0.8f * Mathf.Clamp01(_t / OutTime);
            }

            _pivot.transform.position = pos;

            if (_stemHolder != null && _realCut)
            {
                // The stem slides out in proportion to hits; e.g. 2 of 4 keys hit gives 6% of
                // length.
                float pull = _len * StemPull * (KeyCount > 0 ? (float)_pull / KeyCount : 0f);
                Vector3 p = _stemHome + Vector3.right * pull;
                Quaternion rot = Quaternion.identity;
                if (_phase == Phase.Pop)
                {
                    float u = Mathf.Clamp01(_t / PopTime);
                    // During the pop the stem moves out 0.7 length, falls along a parabola up to
                    // 0.5 length and tilts to -70 degrees.
                    p += new Vector3(_len * 0.7f * u, -_len * 0.5f * u * u, 0f);
                    rot = Quaternion.Euler(0f, 0f, -70f * u);
                }

                _stemHolder.transform.localPosition = p;
                _stemHolder.transform.localRotation = rot;
            }

            int i;
            for (i = 0; i < _spots.Count; i++)
            {
                Spot s = _spots[i];
                if (s.Go == null)
                {
                    continue;
                }

                // Dirt shrinks from full size toward 30% as it is scrubbed and hides once under 2%
                // remains; missed spots stay full.
                float remain = s.Missed ? 1f : (1f - s.Prog);
                s.Go.SetActive(remain > 0.02f);
                s.Go.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, remain);
            }
        }

        /// <summary>
        /// Redraws all UI from current state; it also runs when the game is idle so the ghost demo
        /// has something to show.
        /// </summary>
        private void UpdateOverlay()
        {
            float blink = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);

            // Key caps show during gap and key phases, and before play starts so the demo can use
            // them.
            bool showKeys = (!_finished && (_phase == Phase.Gap || _phase == Phase.Key)) || (!_running && !_finished);
            if (_pivot != null)
                _center = UI(new Vector3(_mb.center.x, _mb.max.y, _mb.center.z));

            int i;
            for (i = 0; i < 4; i++)
            {
                KeyCap cap = _caps[i];
                if (cap != null)
                {
                    cap.Bg.gameObject.SetActive(showKeys);
                }

                if (cap == null || !showKeys)
                {
                    continue;
                }

                // Caps sit 150 UI units from the projected top center of the mushroom, in the
                // direction of their key.
                cap.Rt.anchoredPosition = _center + KeyDirs[i] * KeyRadius;
                bool active = _curKey == i;
                bool flash = _flashT > 0f && _flashKey == i;
                cap.Bg.color = flash ? _flashColor : (active ? ActiveCap : CapIdle);
                cap.Label.color = active || flash
                                      ? new Color(0.12f, 0.09f, 0.06f, 1f)
                                      : new Color(1f, 1f, 1f, 0.55f);
                cap.Ring.gameObject.SetActive(active);
                cap.Target.gameObject.SetActive(active);
                if (active)
                {
                    float frac = Mathf.Clamp01(_keyT / Mathf.Max(0.01f, KeyTime));
                    // The shrinking ring runs from 102 at a fresh prompt down to 62 at timeout,
                    // turning gold once it is inside the perfect fraction.
                    float diameter = Mathf.Lerp(62f, 102f, frac);
                    cap.Ring.rectTransform.sizeDelta = new Vector2(diameter, diameter);
                    cap.Ring.color = frac <= PerfectFrac ? Gold : Good;
                }

                cap.Rt.localScale = Vector3.one * (active ? 1.08f + JoltSize * blink : 1f);
            }

            bool wiping = _running && !_finished && _phase == Phase.Wipe && _spotIndex < _spots.Count;
            _spotRing.gameObject.SetActive(wiping);
            _cloth.gameObject.SetActive(wiping);
            if (wiping)
            {
                Spot spot = _spots[_spotIndex];
                float elapsed = WipeTime - _wipeT;
                _spotRing.rectTransform.anchoredPosition = UI(SpotWorld(spot));
                _spotRing.rectTransform.sizeDelta = Vector2.one * SpotRingUI * 2f * (1f + 0.05f * blink);
                if (elapsed <= WipePerfect)
                {
                    _spotRing.color = Gold;
                }
                else
                {
                    // After the perfect window the ring shifts from green to red, quadratically
                    // toward the end of the spot's time.
                    float f = Mathf.Clamp01((elapsed - WipePerfect) / Mathf.Max(0.01f, WipeTime - WipePerfect));
                    _spotRing.color = Color.Lerp(Good, Bad, f * f);
                }

                _cloth.rectTransform.anchoredPosition = _mouse;
                // The cloth follows the cursor and wobbles up to 20 degrees, reaching full wobble
                // at a smoothed speed of 600.
                _cloth.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 18f) * Mathf.Clamp01(_wipeSpeed / 600f) * 20f);
                _cloth.transform.SetAsLastSibling();
            }

            if (_bar != null)
            {
                // The bar shows the current spot's progress while wiping, otherwise the fraction
                // of keys resolved.
                float f = wiping ? _spots[_spotIndex].Prog : (KeyCount > 0 ? (float)_keyIndex / KeyCount : 0f);
                _bar.Set(f);
            }

            if (_marks != null)
            {
                _marks.Sync(_good, _gold, _bad, 0);
                _marks.Tick(Time.deltaTime);
            }
        }

        /// <summary>
        /// Plays a looping demo only while the game has not started: four key prompts of 0.7 s
        /// each, then 1.6 s of scrubbing over the first spot. The hand clicks at 0.595 s into each
        /// prompt, when 15% of the window remains, inside the perfect fraction.
        /// </summary>
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null || _running)
            {
                return;
            }

            float keyTotal = 0.7f * DemoKeys.Length;
            float loop = GhostHand.Loop(t, keyTotal + 1.6f);
            Vector2 at;
            bool press = false;
            if (loop < keyTotal)
            {
                int idx = Mathf.Min(DemoKeys.Length - 1, (int)(loop / 0.7f));
                float sub = loop - idx * 0.7f;
                _curKey = DemoKeys[idx];
                // The fake timer shrinks the ring as a real prompt would, floored at 5% of
                // KeyTime.
                _keyT = KeyTime * Mathf.Max(0.05f, 1f - sub / 0.7f);
                at = _caps[_curKey] != null ? _caps[_curKey].Rt.anchoredPosition + new Vector2(6f, -6f) : _center;
                press = GhostHand.Click(sub, 0.595f);
            }
            else
            {
                _curKey = -1;
                Vector2 spotUi = _spots.Count > 0 ? UI(SpotWorld(_spots[0])) : _center;
                float ph = (loop - keyTotal) * 14f;
                // Differing sine and cosine rates give a looping scrub path 0.6 ring-radius wide
                // and 0.3 tall.
                at = spotUi + new Vector2(Mathf.Sin(ph) * SpotRingUI * 0.6f, Mathf.Cos(ph * 0.7f) * SpotRingUI * 0.3f);
            }

            hand.Set((RectTransform)_root.transform, at, press);
        }

        /// <summary>
        /// Clears demo-set prompt state so it cannot leak into real play.
        /// </summary>
        public void GhostEnd()
        {
            _curKey = -1;
            _keyT = 0f;
        }

        /// <summary>
        /// Reports done only after the result has been shown for ResultHold seconds past Finish.
        /// </summary>
        public bool IsFinished
        {
            get { return _finished && _endT >= ResultHold; }
        }

        public bool Succeeded
        {
            // Passing needs half the maximum; e.g. a maximum of 5 needs 2.5.
            get { return _finished && _score >= MaxQuestions * 0.5f; }
        }

        public float Points
        {
            get { return _score; }
        }

        public float MaxPoints
        {
            get { return MaxQuestions; }
        }

        /// <summary>
        /// Frees all per-mushroom objects plus the shared dirt material, particles and UI root.
        /// </summary>
        public void Dispose()
        {
            ClearMushroom();
            if (_dirtMat != null)
            {
                UnityEngine.Object.Destroy(_dirtMat);
            }

            _dirtMat = null;
            if (_particles != null)
            {
                _particles.Clear();
            }

            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        private enum Phase
        {
            Gap,
            Key,
            Pop,
            Wipe,
            Out,
            Done
        }

        private class KeyCap
        {
            public Image Bg;
            public Image Ring;
            public Image Target;
            public Text Label;
            public RectTransform Rt;
        }

        /// <summary>
        /// One dirt patch: its object, its position in cap-holder space, scrub progress from 0 to
        /// 1, and whether it timed out.
        /// </summary>
        private class Spot
        {
            public GameObject Go;
            public Vector3 Local;
            public float Prog;
            public bool Missed;
        }
    }
}
