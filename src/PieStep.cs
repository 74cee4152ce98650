/*
 * Runs a two-phase pie minigame on a table surface: a generated dough disc with a crimped rim,
 * fillings dragged from two piles into randomly ordered wedges, then a lattice of strips dragged
 * from a tray onto fixed slots. TryCreate runs Setup, which builds the 3D base, piles and strip
 * slots; Build must come after it, since it reads the radius, root object and strip count to set
 * the camera and overlay. Begin starts the clock, and Tick drives the active phase, the overlay
 * and the delayed swap to the finished item. All geometry lives in the pie root's local space,
 * with x/z as the disc plane, and is projected to UI coordinates through the studio; Dispose tears
 * everything down.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Turtaya diz: tepsideki pisi hamurunun üzerine doğrudan 3D et ve yaban mersini atılır, sonra alttan ve üstten şeritler geçirilerek
    /// örgü yapılır. Yemeğin içeriği burada dağıtılır; bittiğinde aynı masada sunulan ürünle değiştirilir.
    /// </summary>
    public class PieStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Horizontal strips are added first, then vertical ones, so _strips holds twice this many.
        /// </summary>
        public static int StripsPerDir => Easy.I(3, 1);
        public static int PlaceCount => Easy.I(Tier.Count(3, 4, 5), 2);
        /// <summary>
        /// One point per placement plus one per strip in both directions; for example 4 placements
        /// and 3 strips per direction give 4 + 6 = 10, which MaxPoints reports.
        /// </summary>
        public static int MaxQuestions => PlaceCount + 2 * StripsPerDir;

        private static readonly Color Good = new Color(0.49f, 0.91f, 0.49f, 1f);
        private static readonly Color Idle = new Color(1f, 0.95f, 0.84f, 0.3f);
        private static readonly Color Guide = new Color(1f, 0.95f, 0.84f, 0.85f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.29f, 1f);
        private static readonly Color Warn = new Color(1f, 0.65f, 0.29f, 1f);
        private static readonly Color Bad = new Color(1f, 0.47f, 0.4f, 1f);
        private static readonly Color PieMatDim = new Color(0.82f, 0.82f, 0.82f, 1f);

        private const float MarkerGap = 0.35f;
        /// <summary>
        /// Seconds a marker stays up before it resolves as a miss scoring 0.
        /// </summary>
        private static float MarkerTime => Easy.F(Tier.Time(4.5f), 30f);
        private const float MarkerMinSpacing = 0.28f;
        /// <summary>
        /// UI-unit distance from a pile's projected centre within which a press picks up a new
        /// piece.
        /// </summary>
        private const float GrabRadius = 48f;
        private static float PlaceTolerance => Easy.F(Tier.Tol(0.12f), 0.6f);
        /// <summary>
        /// A strip's error is its slot offset divided by R; within this it scores 1, within twice
        /// this 0.5, else 0.
        /// </summary>
        private static float StripTolerance => Easy.F(Tier.Tol(0.05f), 0.5f);
        private static float TimeLimit => Easy.F(Tier.Time(30f), 90f);
        private const bool Weave = true;
        private const bool WeaveHint = true;  // UI ipucunu gösterir; hareketi gerçekten zorlayan Weave'dir
        private const float RadiusFraction = 0.34f;         // R = this × min(board W, H)
        private const float PieShiftX = -0.22f;
        /// <summary>
        /// Fraction of R where the flat floor ends and the rim starts; slot spacing and drop limits
        /// use this inner radius.
        /// </summary>
        private const float RimInner = 0.86f;
        private const float BaseHeight = 0.04f;
        private const float RimHeight = 0.12f;
        private const int Crimps = 22;              // how many plump points around the rim
        private const int Rings = 12, Segs = 56;    // mesh density
        private const int PileCount = 3;
        private const float MeatSize = 0.6f;
        private const float BerrySize = 0.5f;
        private const float MarkerIconSize = 44f;
        private const float ResultDelay = 0.5f;
        private const float ResultHold = 1.8f;
        private const float PileZ = 0.5f;
        private const float HoldLift = 0.14f;
        private const float StripWidth = 0.1f;
        private const float StripThick = 0.025f;
        private const int StripSegs = 28;
        /// <summary>
        /// Piles and the strip tray sit at local x = R × this, beyond the disc edge on the +x side.
        /// </summary>
        private const float TrayX = 1.28f;
        private const float CameraPitch = 64f;
        private const float ViewFill = 0.8f;
        private const float CameraBlend = 0.6f;
        /// <summary>
        /// Side of the square UI area mapped onto the studio viewport; MouseLocal uses it with
        /// AreaY to turn the mouse into viewport coordinates.
        /// </summary>
        private const float AreaSize = 420f;
        private const float AreaY = -10f;

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly List<ItemDrop> _fillings;
        private readonly ItemDrop _result;

        private GameObject _rootGo;
        private StudioProp _rootProp;
        private StudioProp _resultProp;

        /// <summary>
        /// One filling prop; P is its spot in the disc plane (local x, z), Radius and HalfH come
        /// from its bounds after scaling, and Rot stays fixed while it moves.
        /// </summary>
        private class Bit
        {
            public StudioProp Prop;
            public Vector2 P;
            public float Radius;
            public float HalfH;
            public bool Berry;
            public Quaternion Rot;
            /// <summary>
            /// Bounds centre relative to the pivot in the unrotated frame, so PlaceBit can put the
            /// bounds centre over P for any pivot.
            /// </summary>
            public Vector3 LocalCenter;
        }

        /// <summary>
        /// Slot is the target offset across the disc and Off the dropped offset relative to it;
        /// Lifted marks a placed horizontal strip raised so the current vertical strip passes under
        /// it.
        /// </summary>
        private class Strip
        {
            public bool Horizontal;
            public int Index;
            public float Slot, Off;
            public bool Placed, Lifted;
            public float Score;
            public GameObject Go;
            public Mesh Mesh;
            public bool WeaveOk = true;
            /// <summary>
            /// Index values of the horizontal strips this vertical strip went under; StripHeight
            /// dips the strip at those crossings.
            /// </summary>
            public readonly List<int> Under = new List<int>();
        }

        /// <summary>
        /// A strip's layout: Off is its position across its axis, Along0 to Along1 its extent along
        /// it, Y its base height; Tray builds it flat at Y.
        /// </summary>
        private struct Pose
        {
            public bool Horizontal;
            public float Off;
            public float Along0, Along1;
            public float Y;
            public bool Tray;
        }

        private Mesh _baseMesh;
        private Material _mat;
        private Texture2D _tex;
        /// <summary>
        /// Disc radius in world units; every other size is derived from it.
        /// </summary>
        private float _R;
        private float _rin;
        private float _hBase, _hRim;
        /// <summary>
        /// Resting height for strips, set after the piles exist so it can follow the tallest
        /// filling piece.
        /// </summary>
        private float _stripY;
        private float _ws, _ts;

        private readonly List<Bit> _bits = new List<Bit>();
        private readonly List<Strip> _strips = new List<Strip>();
        /// <summary>
        /// Index of the strip now on the tray; Current turns null once every strip is laid.
        /// </summary>
        private int _next;
        private bool _dragging;

        private enum Phase { Place, Lattice, Done }
        private Phase _phase = Phase.Place;
        private bool _running, _finished;
        private float _time;
        private float _placeScore;
        /// <summary>
        /// Stays -1 unless the run finishes with all strips laid; then it counts seconds toward the
        /// result swap and IsFinished.
        /// </summary>
        private float _doneT = -1f;
        private ItemDrop _meat, _berry;
        private readonly List<Bit> _piles = new List<Bit>();
        private int _markersDone;
        private readonly List<float> _placeRes = new List<float>();
        private HudBar _placeBar, _latticeBar, _timeBar;
        private ResultMarks _placeMarks, _latticeMarks;
        private float _lastScore;
        /// <summary>
        /// Wait before the first marker; later gaps use MarkerGap.
        /// </summary>
        private float _gapT = 0.2f;
        private bool _markerOn, _markerBerry;
        private Vector2 _markerP;
        private float _markerT;
        private bool _resultShown;
        private Bit _held;
        private bool _heldBerry;
        /// <summary>
        /// Filling type per marker, true for berry; before shuffling it alternates, so 5 markers
        /// give 2 berry and 3 meat.
        /// </summary>
        private readonly List<bool> _order = new List<bool>();
        private readonly List<Image> _wedgeLines = new List<Image>();
        /// <summary>
        /// Shuffled permutation of wedge indices; marker n uses entry n, so each wedge is asked for
        /// at most once.
        /// </summary>
        private readonly List<int> _wedgeOrder = new List<int>();
        /// <summary>
        /// Random rotation of all wedge boundaries, in radians.
        /// </summary>
        private float _wedgeOffset;
        private int _activeWedge = -1;

        private GameObject _root;
        private Text _info;
        private Image _markerRing, _markerIcon, _meatPileRing, _berryPileRing;
        private readonly List<Image> _slotDash = new List<Image>();
        private readonly List<Image> _hints = new List<Image>();
        private Image _dragArrow;
        private UIParticles _particles;
        private Vector2 _mouse;

        /// <summary>
        /// A null fillings list becomes empty so Setup's count check and PickFillings's loop still
        /// work.
        /// </summary>
        private PieStep(Studio studio, SurfaceScene table, List<ItemDrop> fillings, ItemDrop result)
        {
            _studio = studio;
            _table = table;
            _fillings = fillings ?? new List<ItemDrop>();
            _result = result;
        }

        /// <summary>
        /// Returns null when studio or table is missing or when Setup returns false or throws; in
        /// those cases RemoveProps undoes whatever Setup had built.
        /// </summary>
        public static PieStep TryCreate(Studio studio, SurfaceScene table,
                                        List<ItemDrop> fillings, ItemDrop result)
        {
            if (studio == null || table == null) return null;
            var p = new PieStep(studio, table, fillings, result);
            try
            {
                if (p.Setup()) return p;
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Turtaya diz kurulamadı: " + e); }
            p.RemoveProps();
            return null;
        }

        /// <summary>
        /// The 2π circle is split evenly into PlaceCount wedges starting at _wedgeOffset.
        /// </summary>
        private float WedgeStart(int i) => _wedgeOffset + i * Mathf.PI * 2f / PlaceCount;
        private int WedgeOf(Vector2 p)
        {
            // Angle measured from the wedge offset and wrapped into [0, 2π); for 4 wedges, offset
            // 0 and a point at 100°, a = 1.745 rad, and 1.745 / 2π × 4 = 1.11 gives wedge 1.
            var a = Mathf.Repeat(Mathf.Atan2(p.y, p.x) - _wedgeOffset, Mathf.PI * 2);
            // The clamp keeps the index in range if rounding lands exactly on the wrap boundary.
            return Mathf.Clamp(Mathf.FloorToInt(a / (Mathf.PI * 2) * PlaceCount), 0, PlaceCount - 1);
        }
        private Vector2 WedgeCenter(int i)
        {
            // Half a wedge past its start edge, at 55% of the inner radius; the marker icon is
            // drawn here.
            var a = WedgeStart(i) + Mathf.PI / PlaceCount;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (_rin * 0.55f);
        }

        /// <summary>
        /// Returns false when the disc is too small or the material or root prop cannot be made;
        /// the radii come first because BuildBase and the piles read them.
        /// </summary>
        private bool Setup()
        {
            Vector3 size = _table.SurfaceSize;
            // For example a 2 × 1.5 surface gives R = 1.5 × 0.34 = 0.51.
            _R = Mathf.Min(size.x, size.z) * RadiusFraction;
            if (_R <= 0.01f) return false;
            _rin = _R * RimInner;
            _hBase = _R * BaseHeight;
            _hRim = _R * RimHeight;
            _ws = _R * StripWidth;
            _ts = _R * StripThick;

            _mat = WrapStep.MakeDoughMaterial(_fillings.Count > 0 ? _fillings[0] : null, out _tex);
            if (_mat == null) return false;
            // Zeroes whichever gloss-related properties the shader has, so the dough renders
            // matte.
            foreach (string prop in new[] { "_Glossiness", "_Smoothness", "_Metallic", "_GlossMapScale", "_SpecularStrength" })
                if (_mat.HasProperty(prop)) _mat.SetFloat(prop, 0f);
            if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", _mat.GetColor("_Color") * PieMatDim);

            _rootGo = new GameObject("PieRoot");
            // The disc is shifted toward −x by 0.22R, leaving room for the tray on the +x side,
            // and lifted slightly above the surface.
            _rootGo.transform.position = _table.SurfaceCenter + new Vector3(_R * PieShiftX, 0.003f, 0f);
            _rootGo.transform.rotation = Quaternion.identity;
            _rootGo.AddComponent<MeshFilter>().sharedMesh = _baseMesh = BuildBase();
            _rootGo.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            _rootProp = _studio.AddObject(_rootGo, "PieRoot");
            if (_rootProp == null) return false;

            MakePiles();
            float tallest = 0f;
            foreach (Bit b in _piles) tallest = Mathf.Max(tallest, b.HalfH * 2f);
            // Strips rest at 85% of the tallest pile piece's height above the floor.
            _stripY = _hBase + tallest * 0.85f;

            int n = StripsPerDir;
            // Slots are evenly spaced across the inner diameter without the ends; n = 3 gives step
            // rin / 2 and slots at −rin/2, 0 and +rin/2.
            float step = 2f * _rin / (n + 1);
            for (int i = 0; i < n; i++)
                _strips.Add(new Strip { Horizontal = true, Index = i, Slot = -_rin + step * (i + 1) });
            for (int i = 0; i < n; i++)
                _strips.Add(new Strip { Horizontal = false, Index = i, Slot = -_rin + step * (i + 1) });
            return true;
        }

        /// <summary>
        /// The root keeps identity rotation, so this only offsets by its position.
        /// </summary>
        private Vector3 L2W(Vector3 local) => _rootGo.transform.TransformPoint(local);

        /// <summary>
        /// Radial profile: flat floor out to 0.94 rin, an ease-out rise to the rim crest halfway
        /// between rin and R, then a quadratic drop to 40% of the floor height at R; the crest
        /// varies ±18% by sin(a × Crimps), giving Crimps bumps around the rim.
        /// </summary>
        private float HeightAt(float r, float a)
        {
            if (r <= _rin * 0.94f) return _hBase;
            float mid = (_rin + _R) * 0.5f;
            float crimp = 1f + 0.18f * Mathf.Sin(a * Crimps);
            if (r <= mid)
            {
                float u = Mathf.InverseLerp(_rin * 0.94f, mid, r);
                return Mathf.Lerp(_hBase, _hRim * crimp, Mathf.Sin(u * Mathf.PI * 0.5f));
            }
            float v = Mathf.InverseLerp(mid, _R, r);
            return Mathf.Lerp(_hRim * crimp, _hBase * 0.4f, v * v);
        }

        private Mesh BuildBase()
        {
            // One extra ring beyond Rings forms a skirt at 1.01R and height 0 that closes the rim
            // down to the table.
            int rings = Rings + 1;
            // The centre vertex is index 0; ring r, segment s sits at 1 + (r − 1) × Segs + s.
            var verts = new List<Vector3> { new Vector3(0, _hBase, 0) };
            var uvs = new List<Vector2> { Vector2.zero };
            for (int ring = 1; ring <= rings; ring++)
            {
                float r = ring <= Rings ? _R * ring / Rings : _R * 1.01f;
                for (int s = 0; s < Segs; s++)
                {
                    float a = Mathf.PI * 2f * s / Segs;
                    float y = ring <= Rings ? HeightAt(r, a) : 0f;
                    var v = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                    verts.Add(v);
                    // Planar UVs from x/z at 4 repeats per unit, the same mapping strips use, so
                    // textures line up; the skirt ring gets a small shift.
                    uvs.Add(new Vector2(v.x, v.z) / 0.25f + (ring > Rings ? new Vector2(0f, 0.02f) : Vector2.zero));
                }
            }

            var tris = new List<int>();
            // A triangle fan joins the centre to the first ring.
            for (int s = 0; s < Segs; s++)
            {
                int a = 1 + s;
                int b = 1 + (s + 1) % Segs;
                tris.Add(0); tris.Add(b); tris.Add(a);
            }
            // Joins each ring to the next, including the last ring to the skirt; the modulo wraps
            // the final segment back to segment 0.
            for (int ring = 1; ring < rings; ring++)
            {
                int inner = 1 + (ring - 1) * Segs;
                int outer = 1 + ring * Segs;
                for (int s = 0; s < Segs; s++)
                {
                    int i0 = inner + s, i1 = inner + (s + 1) % Segs;
                    int o0 = outer + s, o1 = outer + (s + 1) % Segs;
                    tris.Add(i0); tris.Add(i1); tris.Add(o0);
                    tris.Add(i1); tris.Add(o1); tris.Add(o0);
                }
            }

            var mesh = new Mesh { name = "CookingQTE_PieBase" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The first filling whose lowercase name contains "berr" or "cloud" becomes the berry, and
        /// the first other non-null entry becomes the meat; with only one kind found it serves for
        /// both, and both stay null when no entry is non-null.
        /// </summary>
        private void PickFillings()
        {
            foreach (ItemDrop ing in _fillings)
            {
                if (ing == null) continue;
                string n = ing.gameObject.name.ToLowerInvariant();
                if (_berry == null && (n.Contains("berr") || n.Contains("cloud"))) { _berry = ing; continue; }
                if (_meat == null) _meat = ing;
            }
            if (_meat == null) _meat = _berry;
            if (_berry == null) _berry = _meat;
        }

        /// <summary>
        /// Spawns a copy of the filling, turns its thinnest axis upright, applies the yaw and
        /// scales its widest horizontal extent to BerrySize or MeatSize × R; returns null without
        /// an ingredient, a prop or non-empty bounds.
        /// </summary>
        private Bit SpawnPiece(bool berry, Vector2 p, float yaw)
        {
            ItemDrop ing = berry ? _berry : _meat;
            if (ing == null) return null;

            var prop = _studio.AddPrefab(ing.gameObject, _studio.ToLocal(_rootGo.transform.position), Quaternion.identity, "PieFill");
            if (prop == null) return null;
            Transform t = prop.Root.transform;
            Bounds b = prop.GetBounds();
            if (b.size == Vector3.zero) { _studio.RemoveProp(prop); return null; }

            // Turns about z when x is the thinnest axis and about x when z is; otherwise y is
            // already the thinnest.
            if (b.size.x < b.size.y && b.size.x <= b.size.z) t.rotation = Quaternion.Euler(0, 0, 90) * t.rotation;
            else if (b.size.z < b.size.y && b.size.z < b.size.x) t.rotation = Quaternion.Euler(90, 0, 0) * t.rotation;
            t.rotation = Quaternion.Euler(0, yaw, 0) * t.rotation;

            // Bounds are read again after rotating because the scale below uses horizontal
            // extents.
            b = prop.GetBounds();
            float want = _R * (berry ? BerrySize : MeatSize);
            // With R = 0.34 a meat piece targets 0.204; a widest horizontal extent of 0.5 gives a
            // scale factor of 0.408.
            t.localScale = t.localScale * (want / Mathf.Max(0.001f, Mathf.Max(b.size.x, b.size.z)));

            b = prop.GetBounds();
            var bit = new Bit
            {
                Prop = prop,
                P = p,
                Radius = Mathf.Max(b.extents.x, b.extents.z),
                HalfH = b.extents.y,
                Berry = berry,
                Rot = t.rotation,
                LocalCenter = Quaternion.Inverse(t.rotation) * (b.center - t.position)
            };
            PlaceBit(bit, 0f);
            return bit;
        }

        /// <summary>
        /// Meat pile at +0.5R and berry pile at −0.5R along z, both at TrayX × R along x.
        /// </summary>
        private Vector2 PileP(bool berry) => new Vector2(_R * TrayX, berry ? -_R * 0.5f : _R * 0.5f);

        private void MakePiles()
        {
            PickFillings();
            if (_meat == null) return;
            // Fixed seed, so the pile yaws are the same every run.
            var rng = new System.Random(77);
            for (int pile = 0; pile < 2; pile++)
            {
                bool berry = pile == 1;
                Vector2 center = PileP(berry);
                for (int k = 0; k < PileCount; k++)
                {
                    float a = k * 2.1f;
                    // The first piece sits at the pile centre; the others sit on a small ring at
                    // angles 2.1 rad apart.
                    float rad = _R * (berry ? 0.09f : 0.13f) * (k == 0 ? 0f : 1f);
                    Bit b = SpawnPiece(berry, center + new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad), (float)rng.NextDouble() * 360f);
                    if (b != null) _piles.Add(b);
                }
            }
        }

        /// <summary>
        /// Rests the piece's bounds bottom on the floor height (the dough inside rin, just above
        /// the table outside it) plus lift, subtracting the rotated LocalCenter so the bounds
        /// centre lands over P.
        /// </summary>
        private void PlaceBit(Bit b, float lift)
        {
            if (b.Prop == null || b.Prop.Root == null) return;
            Transform t = b.Prop.Root.transform;
            t.rotation = b.Rot;
            float yb = b.P.magnitude <= _rin ? _hBase : 0.004f;
            t.position = L2W(new Vector3(b.P.x, yb + b.HalfH + lift, b.P.y)) - b.Rot * b.LocalCenter;
        }

        /// <summary>
        /// Removes every prop and destroys generated meshes, material and texture; the Bit and
        /// strip loops and the destroy calls check for null, since Setup may have stopped part way.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio != null)
            {
                foreach (Bit b in _bits) if (b.Prop != null) _studio.RemoveProp(b.Prop);
                foreach (Bit b in _piles) if (b.Prop != null) _studio.RemoveProp(b.Prop);
                if (_held != null && _held.Prop != null) _studio.RemoveProp(_held.Prop);
                _studio.RemoveProp(_rootProp);
                _studio.RemoveProp(_resultProp);
            }
            _bits.Clear(); _piles.Clear();
            _held = null;

            foreach (Strip s in _strips) if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            _strips.Clear();
            _rootProp = _resultProp = null;
            // Strip GameObjects are children of _rootGo, so destroying it removes them too.
            if (_rootGo != null) UnityEngine.Object.Destroy(_rootGo);
            _rootGo = null;
            if (_baseMesh != null) UnityEngine.Object.Destroy(_baseMesh);
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            _baseMesh = null; _mat = null; _tex = null;
        }

        // ------------------------------------------------------------------

        public void Build(Transform parent)
        {
            // The overlay root is created under the given parent; every image, bar and particle
            // below hangs from it.
            _root = new GameObject("PieStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            float halfFov = 15f * Mathf.Deg2Rad;
            var aim = L2W(new Vector3(_R * 0.25f, 0, 0));
            // Distance fits 1.55R into ViewFill of a 15° half-angle: 1.55 / 0.8 / tan 15° ≈ 7.23R,
            // aimed 0.25R toward the tray side.
            float dist = _R * 1.55f / ViewFill / Mathf.Tan(halfFov);
            var rot = Quaternion.Euler(CameraPitch, 0, 0);
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0, AreaY));
            // The camera sits back along its pitched forward vector from the aim point.
            _studio.SetShot(new StudioShot { Position = aim - rot * Vector3.forward * dist, Rotation = rot, Fov = Studio.DefaultFov, BackdropDistance = dist + 6f }, CameraBlend);
            _studio.Show();

            _meatPileRing = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.95f, 0.84f, 0.35f), new Vector2(70, 70), Vector2.zero);
            _berryPileRing = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.95f, 0.84f, 0.35f), new Vector2(60, 60), Vector2.zero);
            _markerRing = PixelArt.Img(_root.transform, PixelArt.Ring, Guide, new Vector2(60, 60), Vector2.zero);

            _markerIcon = UIFactory.CreateIcon(_root.transform, null, new Vector2(MarkerIconSize, MarkerIconSize), Vector2.zero);
            _markerIcon.raycastTarget = false;
            _markerRing.gameObject.SetActive(false);
            _markerIcon.gameObject.SetActive(false);

            // Wedge rotation and wedge order are randomised on every Build.
            _wedgeOffset = UnityEngine.Random.Range(0f, Mathf.PI * 2);
            for (int i = 0; i < PlaceCount; i++)
            {
                var l = PixelArt.Line(_root.transform, Vector2.zero, Vector2.one, 2f, Guide);
                UIFactory.AddOutline(l.gameObject, new Color(0, 0, 0, 0.6f));
                l.gameObject.SetActive(false);
                _wedgeLines.Add(l);
                _wedgeOrder.Add(i);
            }
            // Fisher–Yates shuffle of the wedge order.
            for (int i = _wedgeOrder.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); int tmp = _wedgeOrder[i]; _wedgeOrder[i] = _wedgeOrder[j]; _wedgeOrder[j] = tmp; }

            // Sixteen pooled dashes draw the current strip's target slot.
            for (int i = 0; i < 16; i++)
            {
                var d = PixelArt.Img(_root.transform, PixelArt.Square, Guide, new Vector2(6, 3), Vector2.zero);
                d.gameObject.SetActive(false);
                _slotDash.Add(d);
            }

            _particles = new UIParticles(_root.transform);
            float yb = -240f;
            _timeBar = new HudBar(_root.transform, new Vector2(0, 218f), 300f, 12f, HudBar.GoodFill, null, null).AddClock();
            _placeBar = new HudBar(_root.transform, new Vector2(0, yb), 300f, 14f, HudBar.GoodFill, null, null);
            _latticeBar = new HudBar(_root.transform, new Vector2(0, yb), 300f, 14f, HudBar.GoodFill, null, null);
            // Shows tallied result marks when enabled; otherwise a single text line carries scores
            // and time.
            if (ResultMarks.Enabled)
            {
                _placeMarks = new ResultMarks(_root.transform, new Vector2(0, yb - 48f), PlaceCount, 0, true);
                _latticeMarks = new ResultMarks(_root.transform, new Vector2(0, yb - 48f), _strips.Count, 0, true);
            }
            else
            {
                _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(0, yb - 48f), new Vector2(560f, 30f));
            }
            UpdateOverlay();
            UpdateInfo();
        }

        public void Begin()
        {
            _running = true;
        }

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            // The mouse is converted into the overlay root's local space each frame; both phases
            // and the overlay read _mouse.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out _mouse);

            if (_running && !_finished)
            {
                _time += dt;
                if (_phase == Phase.Place) TickPlace(dt);
                else if (_phase == Phase.Lattice) TickLattice();
                // Checked after the phase tick; a drop that finished the last strip has already
                // called Finish, which returns early here.
                if (_time >= TimeLimit) Finish();
            }

            // Runs only after a completed run, delaying the result swap by ResultDelay.
            if (_doneT >= 0f)
            {
                _doneT += dt;
                if (!_resultShown && _doneT >= ResultDelay)
                {
                    _resultShown = true;
                    ShowResult();
                }
            }
            UpdateOverlay();
            UpdateInfo();
        }

        /// <summary>
        /// Demo loop of 2.2 s, shown only in the place phase: the hand slides in over 0.5 s, drags
        /// from alternating piles to a spot 0.45R out at angle round × 2.1 for 1.1 s, then rests.
        /// </summary>
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null || _phase != Phase.Place) return;

            int round = Mathf.FloorToInt(t / 2.2f);
            float loop = GhostHand.Loop(t, 2.2f);

            Vector2 p = PileP(round % 2 == 1);
            float a = round * 2.1f;
            Vector2 from = UI(new Vector3(p.x, 0, p.y));
            Vector2 to = UI(new Vector3(Mathf.Cos(a) * _R * 0.45f, _hBase, Mathf.Sin(a) * _R * 0.45f));

            bool drag = loop >= 0.5f && loop < 1.6f;
            // Drag progress; loop = 1.05 gives (1.05 − 0.5) / 1.1 = 0.5.
            float u = drag ? (loop - 0.5f) / 1.1f : loop < 0.5f ? 0f : 1f;
            Vector2 at = loop < 0.5f ? from + new Vector2(40, -40) * (1f - loop / 0.5f)
                : GhostHand.Ease(from, to, u);
            hand.Set(_root.transform as RectTransform, at, drag);
        }

        public void GhostEnd() { }

        /// <summary>
        /// Maps _mouse into the viewport, casts the studio ray and meets it with the horizontal
        /// plane at local height y; false when the ray is nearly flat or the plane is behind it.
        /// </summary>
        private bool MouseLocal(float y, out Vector3 local)
        {
            local = Vector3.zero;
            Vector2 vp = (_mouse - new Vector2(0, AreaY)) / AreaSize + new Vector2(0.5f, 0.5f);
            Ray ray = _studio.ViewportRay(vp);
            // Since the root has identity rotation, a world plane at this height equals the local
            // plane.
            float planeY = L2W(new Vector3(0, y, 0)).y;
            if (Mathf.Abs(ray.direction.y) < 0.001f) return false;
            float d = (planeY - ray.origin.y) / ray.direction.y;
            if (d <= 0f) return false;
            local = _rootGo.transform.InverseTransformPoint(ray.origin + ray.direction * d);
            return true;
        }

        private void TickPlace(float dt)
        {
            // A new marker appears after the gap, until PlaceCount markers have run.
            if (!_markerOn && _markersDone < PlaceCount)
            {
                _gapT -= dt;
                if (_gapT <= 0f) NewMarker();
            }
            else if (_markerOn)
            {
                _markerT += dt;
                if (_markerT >= MarkerTime)
                {
                    // A timed-out marker bursts in Bad and resolves with _lastScore still 0.
                    _particles.Burst(UI(new Vector3(_markerP.x, _hBase, _markerP.y)), 10, Bad, 90f, 70f, 0.45f, 180f, 4f);
                    ResolveMarker();
                }
            }

            Vector3 w;
            bool ok = MouseLocal(_hBase, out w);
            var at = new Vector2(w.x, w.z);

            // A press picks the nearer pile within GrabRadius and spawns a fresh piece, so the
            // piles never run out.
            if (Input.GetMouseButtonDown(0) && _held == null && ok)
            {
                float dm = Vector2.Distance(_mouse, UI(new Vector3(PileP(false).x, 0, PileP(false).y)));
                float db = Vector2.Distance(_mouse, UI(new Vector3(PileP(true).x, 0, PileP(true).y)));
                bool berry = db < dm;
                if (Mathf.Min(dm, db) <= GrabRadius)
                {
                    _held = SpawnPiece(berry, at, UnityEngine.Random.Range(0f, 360f));
                    _heldBerry = berry;
                }
            }

            if (_held == null) return;
            if (Input.GetMouseButton(0))
            {
                // The held piece follows the mouse lifted HoldLift × R; when the ray misses it
                // stays where it was.
                if (ok) { _held.P = at; PlaceBit(_held, _R * HoldLift); }
                return;
            }

            Bit dropped = _held;
            _held = null;
            // A drop counts only inside 0.95 rin, while a marker is up and in its wedge; a wrong
            // type is still placed but scores 0, and any other drop removes the piece.
            if (ok && at.magnitude <= _rin * 0.95f && _markerOn && WedgeOf(at) == _activeWedge)
            {
                float types = dropped.Berry != _markerBerry ? 0 : 1;
                _placeScore += types;
                float bitW = Mathf.PI / PlaceCount;
                float itemA = WedgeStart(_activeWedge) + bitW;
                // The piece snaps to the wedge's mid angle at rin × 0.95 / (1 + sin(half wedge));
                // with 4 wedges sin(π/4) = 0.707 gives about 0.557 rin.
                float itemR = _rin * 0.95f / (1f + Mathf.Sin(Mathf.Min(bitW, Mathf.PI * 0.5f)));
                dropped.P = new Vector2(Mathf.Cos(itemA), Mathf.Sin(itemA)) * itemR;
                PlaceBit(dropped, 0);
                _bits.Add(dropped);
                Color pulse = types >= 1 ? Good : types > 0 ? Warn : Bad;
                _particles.Burst(UI(new Vector3(at.x, _hBase, at.y)), 10, pulse, 100f, 80f, 0.45f, 180f, 4f);
                if (types >= 1)
                {
                    ItemDrop ing = dropped.Berry ? _berry : _meat;
                    Juice.Golden(_root.transform, UI(new Vector3(at.x, _hBase, at.y)),
                        ing != null ? UIFactory.GetItemIcon(ing) : null);
                }
                else Sfx.Play(SfxKind.Pat, 1f, 0.08f);
                // ResolveMarker records this as the marker's result.
                _lastScore = types;
                ResolveMarker();
            }
            else if (dropped.Prop != null) _studio.RemoveProp(dropped.Prop);
        }

        private void NewMarker()
        {
            if (_order.Count == 0)
            {
                for (int i = 0; i < PlaceCount; i++) _order.Add(i % 2 == 1);
                for (int i = _order.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); bool t = _order[i]; _order[i] = _order[j]; _order[j] = t; }
            }
            // The Min clamps keep the lookups in range if more markers than entries are asked for.
            _markerBerry = _order[Mathf.Min(_markersDone, _order.Count - 1)];
            _activeWedge = _wedgeOrder[Mathf.Min(_markersDone, _wedgeOrder.Count - 1)];
            _markerP = WedgeCenter(_activeWedge);
            _markerOn = true;
            _markerT = 0;
            if (_markerIcon != null) { _markerIcon.sprite = UIFactory.GetItemIcon(_markerBerry ? _berry : _meat); _markerIcon.preserveAspect = true; _markerIcon.color = Color.white; }
        }

        /// <summary>
        /// Records the result, schedules the next gap and switches to the lattice after the last
        /// marker.
        /// </summary>
        private void ResolveMarker()
        {
            _markerOn = false;
            _placeRes.Add(_lastScore);
            _lastScore = 0f;
            _markersDone++;
            _gapT = MarkerGap;
            if (_markersDone >= PlaceCount) EndPlace();
        }

        /// <summary>
        /// Drops any held piece, hides the piles and puts the first strip on the tray.
        /// </summary>
        private void EndPlace()
        {
            _phase = Phase.Lattice;
            if (_held != null && _held.Prop != null) _studio.RemoveProp(_held.Prop);
            _held = null;
            foreach (Bit b in _piles) if (b.Prop != null) b.Prop.SetActive(false);
            MakeTrayStrip();
        }

        private Strip Current => _next < _strips.Count ? _strips[_next] : null;

        /// <summary>
        /// Half-length of the chord at offset off across a circle through the rim crest, halfway
        /// between rin and R; with rin = 0.86R, r = 0.93R and off = 0.43R give sqrt(0.865 − 0.185)
        /// ≈ 0.825R.
        /// </summary>
        private float Chord(float off)
        {
            float r = (_rin + _R) * 0.5f;
            return Mathf.Sqrt(Mathf.Max(0f, r * r - off * off));
        }

        /// <summary>
        /// Local pie point to overlay coordinates through the studio camera.
        /// </summary>
        private Vector2 UI(Vector3 local) => _studio.WorldToUI(L2W(local));

        /// <summary>
        /// Gives the current strip its own mesh and object under the root, on the studio layer,
        /// starting in tray pose; MarkDynamic suits the per-frame rebuilds while dragging.
        /// </summary>
        private void MakeTrayStrip()
        {
            Strip s = Current;
            if (s == null) return;
            s.Go = new GameObject("PieStrip");
            s.Mesh = new Mesh { name = "CookingQTE_PieStrip" };
            s.Mesh.MarkDynamic();
            s.Go.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
            s.Go.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            s.Go.transform.SetParent(_rootGo.transform, false);
            foreach (Transform t in s.Go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Studio.Layer;
            BuildStrip(s, TrayPose(s));
        }

        private Pose TrayPose(Strip s)
        {
            // The tray pose is the same for every strip: vertical, flat near the table, 1.8 rin
            // long at x = TrayX × R.
            return new Pose { Horizontal = false, Off = _R * TrayX, Along0 = -_rin * 0.9f, Along1 = _rin * 0.9f, Y = 0.004f, Tray = true };
        }

        private Pose PiePose(Strip s, float off, float lift)
        {
            float c = Chord(off);
            return new Pose { Horizontal = s.Horizontal, Off = off, Along0 = -c, Along1 = c, Y = _stripY + lift };
        }

        /// <summary>
        /// Builds StripSegs + 1 cross-sections of four vertices (top left, top right, bottom left,
        /// bottom right) joined by top and side quads.
        /// </summary>
        private void BuildStrip(Strip s, Pose p)
        {
            int segs = StripSegs;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            float hw = _ws * 0.5f;
            for (int i = 0; i <= segs; i++)
            {
                float along = Mathf.Lerp(p.Along0, p.Along1, (float)i / segs);
                float y = p.Tray ? p.Y : StripHeight(s, p, along);
                // Over the last 20% of each half, the ends ramp up to just above the rim crest so
                // the strip drapes over it; the Max keeps it from dipping.
                float edge = Mathf.InverseLerp(Mathf.Abs(p.Along1) * 0.8f, Mathf.Abs(p.Along1), Mathf.Abs(along));
                if (!p.Tray) y = Mathf.Max(y, Mathf.Lerp(y, _hRim + _ts * 0.2f, edge));

                Vector3 c = p.Horizontal ? new Vector3(along, y, p.Off) : new Vector3(p.Off, y, along);
                Vector3 side = p.Horizontal ? new Vector3(0, 0, hw) : new Vector3(hw, 0, 0);
                Vector3 up = new Vector3(0, _ts, 0);
                verts.Add(c - side + up);
                verts.Add(c + side + up);
                verts.Add(c - side);
                verts.Add(c + side);

                // Same planar UV mapping as the base, so the dough texture continues across
                // strips.
                Vector2 uvA = new Vector2(p.Horizontal ? along : p.Off - hw, p.Horizontal ? p.Off - hw : along) / 0.25f;
                Vector2 uvB = new Vector2(p.Horizontal ? along : p.Off + hw, p.Horizontal ? p.Off + hw : along) / 0.25f;
                uvs.Add(uvA);
                uvs.Add(uvB);
                uvs.Add(uvA + new Vector2(0.02f, 0f));
                uvs.Add(uvB + new Vector2(0.02f, 0f));
            }
            for (int i = 0; i < segs; i++)
            {
                int a = i * 4, b = (i + 1) * 4;
                // Winding flips for vertical strips because the side vector runs along x instead
                // of z, which flips the quad's handedness.
                if (p.Horizontal)
                {
                    Quad(tris, a, b, a + 1, b + 1);
                    Quad(tris, a + 2, b + 2, a, b);
                    Quad(tris, a + 1, b + 1, a + 3, b + 3);
                }
                else
                {
                    Quad(tris, a + 1, b + 1, a, b);
                    Quad(tris, a, b, a + 2, b + 2);
                    Quad(tris, a + 3, b + 3, a + 1, b + 1);
                }
            }
            s.Mesh.Clear();
            s.Mesh.SetVertices(verts);
            s.Mesh.SetUVs(0, uvs);
            s.Mesh.SetTriangles(tris, 0);
            s.Mesh.RecalculateNormals();
            s.Mesh.RecalculateBounds();
        }

        private static void Quad(List<int> t, int p0, int p1, int q0, int q1)
        {
            t.Add(p0); t.Add(q0); t.Add(p1);
            t.Add(p1); t.Add(q0); t.Add(q1);
        }

        /// <summary>
        /// Horizontal strips lie flat at Y, raised 2.5 thicknesses when Lifted; vertical strips sit
        /// slightly above Y and, near each placed horizontal strip, blend down below it if listed
        /// in Under, else up over it.
        /// </summary>
        private float StripHeight(Strip s, Pose p, float along)
        {
            if (s.Horizontal) return p.Y + (s.Lifted ? _ts * 2.5f : 0f);
            float h = p.Y + _ts * 0.3f;
            foreach (Strip o in _strips)
            {
                if (!o.Horizontal || !o.Placed) continue;
                float off = o.Slot + o.Off;
                float blend = Mathf.Clamp01(1f - Mathf.Abs(along - off) / (_ws * 1.2f));
                // Smoothstep over 1.2 strip widths either side of the crossing, so the bend eases
                // in and out.
                blend = blend * blend * (3f - 2f * blend);
                float rest = s.Under.Contains(o.Index) ? p.Y - _ts * 1.05f : p.Y + _ts * 1.05f;
                h = Mathf.Lerp(h, rest, blend);
            }
            return h;
        }

        /// <summary>
        /// Checkerboard weave: vertical i passes under horizontal j when i + j is odd, so vertical
        /// 0 goes under horizontal 1 and over 0 and 2.
        /// </summary>
        private bool ShouldUnder(Strip v, Strip h) { return (v.Index + h.Index) % 2 == 1; }

        /// <summary>
        /// A press near the tray starts a drag; while a vertical strip is current, a press on a
        /// placed horizontal strip toggles its Lifted flag and rebuilds it.
        /// </summary>
        private void TickLattice()
        {
            Strip s = Current;
            if (s == null) return;

            bool ok = MouseLocal(_stripY, out Vector3 w);
            if (Input.GetMouseButtonDown(0))
            {
                if (NearTray()) _dragging = true;
                else if (!s.Horizontal)
                {
                    Strip hit = HitHorizontal();
                    if (hit != null) { hit.Lifted = !hit.Lifted; BuildStrip(hit, PiePose(hit, hit.Slot + hit.Off, 0)); }
                }
            }

            if (!_dragging) return;
            // The preview shows over the pie within 1.1R of its centre; outside that the strip
            // snaps back to the tray, and a release there leaves it on the tray.
            bool over = ok && new Vector2(w.x, w.z).magnitude < _R * 1.1f;
            if (Input.GetMouseButton(0))
            {
                if (over) BuildStrip(s, PiePose(s, Clamp(s.Horizontal ? w.z : w.x), _ts * 3f));
                else BuildStrip(s, TrayPose(s));
            }
            else
            {
                _dragging = false;
                if (!over) BuildStrip(s, TrayPose(s));
                else Drop(s, Clamp(s.Horizontal ? w.z : w.x));
            }
        }

        /// <summary>
        /// Keeps the whole strip width inside the inner radius.
        /// </summary>
        private float Clamp(float off) { float lim = _rin - _ws * 0.5f; return Mathf.Clamp(off, -lim, lim); }

        private bool NearTray()
        {
            // True within 22 UI units of the tray strip's projected centre line.
            Pose t = TrayPose(Current);
            Vector2 a = UI(new Vector3(t.Off, 0, t.Along0)), b = UI(new Vector3(t.Off, 0, t.Along1));
            return DistToSegment(_mouse, a, b) <= 22f;
        }

        private Strip HitHorizontal()
        {
            // Returns the first placed horizontal strip within 12 UI units of its projected centre
            // line.
            foreach (Strip s in _strips)
            {
                if (!s.Horizontal || !s.Placed) continue;
                float off = s.Slot + s.Off, dist = Chord(off);
                Vector2 a = UI(new Vector3(-dist, _stripY, off)), b = UI(new Vector3(dist, _stripY, off));
                if (DistToSegment(_mouse, a, b) <= 12f) return s;
            }
            return null;
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment and clamps to its ends; the Max avoids dividing by zero
            // for a zero-length segment.
            float k = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * k);
        }

        private void Drop(Strip s, float off)
        {
            Sfx.Play(SfxKind.Flap, 1f, 0.08f);
            s.Off = off - s.Slot;
            // With a tolerance of 0.05 and R = 0.34, an offset of 0.02 gives err ≈ 0.059, which
            // scores 0.5.
            float err = Mathf.Abs(s.Off) / _R;
            float score = err <= StripTolerance ? 1f : err <= StripTolerance * 2f ? 0.5f : 0f;

            if (!s.Horizontal)
            {
                // Each lifted placed horizontal strip is recorded in Under before the strip is
                // built below, since StripHeight reads that list; any mismatch with the
                // checkerboard halves the score, and lifted strips are lowered again.
                bool ok = true;
                foreach (Strip h in _strips)
                {
                    if (!h.Horizontal || !h.Placed) continue;
                    if (h.Lifted) s.Under.Add(h.Index);
                    if (h.Lifted != ShouldUnder(s, h)) ok = false;
                    if (h.Lifted) { h.Lifted = false; BuildStrip(h, PiePose(h, h.Slot + h.Off, 0)); }
                }
                s.WeaveOk = ok;
                if (!ok) score *= 0.5f;
            }

            s.Score = score;
            s.Placed = true;
            BuildStrip(s, PiePose(s, off, 0f));
            // The burst marks the centre of the dropped strip.
            Vector3 c = s.Horizontal ? new Vector3(0, _stripY, off) : new Vector3(off, _stripY, 0);
            _particles.Burst(UI(c), 10, score >= 1f ? Good : score > 0f ? Warn : Bad, 110f, 90f, 0.45f, 180f, 4f);

            // Advances to the next strip, or finishes after the last one.
            _next++;
            if (_next >= _strips.Count) Finish();
            else MakeTrayStrip();
        }

        // ------------------------------------------------------------------

        private void UpdateOverlay()
        {
            // Oscillates between 0 and 1 about once per second and drives every blinking overlay
            // element.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            bool live = _running && !_finished;

            bool place = _phase == Phase.Place && live;

            // The ring stays hidden; the item icon alone marks the target.
            _markerRing.gameObject.SetActive(false);
            _markerIcon.gameObject.SetActive(place && _markerOn);
            // Fraction of the marker time used; it shades the active wedge lines from gold toward
            // red.
            float k = Mathf.Clamp01(_markerT / MarkerTime);
            if (place && _markerOn)
            {
                Vector2 screen = UI(new Vector3(_markerP.x, _hBase, _markerP.y));
                _markerIcon.rectTransform.anchoredPosition = screen;
                float pop = 61.6f * (1f + 0.1f * pulse);
                _markerIcon.rectTransform.sizeDelta = new Vector2(pop, pop);
                _markerIcon.color = new Color(1f, 1f, 1f, 0.8f + 0.2f * pulse);
            }

            for (int i = 0; i < _wedgeLines.Count; i++)
            {
                Image line = _wedgeLines[i];
                line.gameObject.SetActive(place);
                if (!place) continue;
                float a = WedgeStart(i);
                Vector2 c = UI(new Vector3(0, _hBase, 0));
                Vector2 e = UI(new Vector3(Mathf.Cos(a) * _rin, _hBase, Mathf.Sin(a) * _rin));
                // Wedge i is bounded by lines i and i + 1, so both are highlighted for the active
                // wedge.
                bool recommended = _markerOn && (i == _activeWedge || i == (_activeWedge + 1) % _wedgeLines.Count);
                PixelArt.SetLine(line.rectTransform, c, e, recommended ? 4f : 2f);
                line.color = recommended ? Color.Lerp(Gold, Bad, k * k)
                    : new Color(Guide.r, Guide.g, Guide.b, 0.45f);
            }

            // Pile guides.
            _meatPileRing.gameObject.SetActive(place);
            _berryPileRing.gameObject.SetActive(place);
            if (place)
            {
                _meatPileRing.rectTransform.anchoredPosition = UI(new Vector3(PileP(false).x, 0, PileP(false).y));
                _berryPileRing.rectTransform.anchoredPosition = UI(new Vector3(PileP(true).x, 0, PileP(true).y));
                _meatPileRing.color = new Color(1f, 0.95f, 0.84f, 0.25f);
                _berryPileRing.color = new Color(1f, 0.95f, 0.84f, 0.25f);
            }

            Strip s = _phase == Phase.Lattice && live ? Current : null;
            bool overSlot = false;
            if (s != null && _dragging && MouseLocal(_stripY, out Vector3 w))
                overSlot = Mathf.Abs(Clamp(s.Horizontal ? w.z : w.x) - s.Slot) / _R <= StripTolerance;

            for (int i = 0; i < _slotDash.Count; i++)
            {
                Image d = _slotDash[i];
                d.gameObject.SetActive(s != null);
                if (s == null) continue;
                float dist = Chord(s.Slot) * 0.95f;
                // Dashes are spread evenly along 95% of the slot's chord at (i + 0.5) / 16.
                float along = Mathf.Lerp(-dist, dist, (i + 0.5f) / _slotDash.Count);
                Vector3 at = s.Horizontal ? new Vector3(along, _stripY + _ts, s.Slot) : new Vector3(s.Slot, _stripY + _ts, along);
                d.rectTransform.anchoredPosition = UI(at);
                d.rectTransform.sizeDelta = s.Horizontal ? new Vector2(6, 3) : new Vector2(3, 6);
                d.color = overSlot ? Good : new Color(Guide.r, Guide.g, Guide.b, 0.5f + 0.4f * pulse);
            }

            // The arrow is created on first use.
            if (_dragArrow == null)
            {
                _dragArrow = PixelArt.Img(_root.transform, PixelArt.Arrow, Gold, new Vector2(34, 24), Vector2.zero);
                _dragArrow.raycastTarget = false;
                UIFactory.AddOutline(_dragArrow.gameObject, new Color(0, 0, 0, 0.7f));
            }
            // Points from the tray toward the current slot, drawn 72% of the way and bobbing back
            // with the pulse.
            bool showArrow = s != null && !_dragging;
            _dragArrow.gameObject.SetActive(showArrow);
            if (showArrow)
            {
                Vector2 from = UI(new Vector3(_R * TrayX, _stripY, 0));
                Vector2 to = UI(s.Horizontal ? new Vector3(0, _stripY, s.Slot) : new Vector3(s.Slot, _stripY, 0));
                Vector2 dir = (to - from).normalized;
                _dragArrow.rectTransform.anchoredPosition = Vector2.Lerp(from, to, 0.72f) - dir * (6f * pulse);
                _dragArrow.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
                _dragArrow.color = new Color(Gold.r, Gold.g, Gold.b, 0.75f + 0.25f * pulse);
            }

            // Fork hints: when the next strip will pass under an already-placed strip.
            int used = 0;
            // Hint arrows come from a pool that grows as needed; extras are hidden below, and an
            // arrow turns green once its horizontal strip is lifted.
            if (s != null && !s.Horizontal)
            {
                foreach (Strip h in _strips)
                {
                    if (!h.Horizontal || !h.Placed || !ShouldUnder(s, h)) continue;
                    if (used >= _hints.Count)
                    {
                        var a = PixelArt.Img(_root.transform, PixelArt.Arrow, Gold, new Vector2(22, 16), Vector2.zero);
                        a.rectTransform.localRotation = Quaternion.Euler(0, 0, 90);
                        _hints.Add(a);
                    }
                    Image arrow = _hints[used++];
                    arrow.gameObject.SetActive(true);
                    arrow.rectTransform.anchoredPosition = UI(new Vector3(s.Slot, _stripY + _ts * 3f, h.Slot + h.Off)) + new Vector2(0, 14 + 3 * pulse);
                    arrow.color = h.Lifted ? Good : Gold;
                }
            }
            for (int i = used; i < _hints.Count; i++) _hints[i].gameObject.SetActive(false);
        }

        private void Finish()
        {
            // Only the first call counts; _doneT starts only when every strip is laid, so a
            // timeout ends without the result swap.
            if (_finished) return;
            _finished = true;
            _running = false;
            _dragging = false;
            _phase = Phase.Done;
            if (_next >= _strips.Count) _doneT = 0f;
        }

        private void ShowResult()
        {
            if (_result == null || _rootGo == null) return;

            // Target size as a fraction of surface width; R = 0.34 on a 2-wide surface gives 0.34.
            float size = 2f * _R / Mathf.Max(0.01f, _table.SurfaceSize.x);
            _resultProp = _table.PlaceItem(_studio, _result.gameObject, "PieResult", 2.5f, size * 0.9f, size * 1.1f, 0.9f);
            if (_resultProp == null) return;

            Transform t = _resultProp.Root.transform;
            Bounds b = _resultProp.GetBounds();
            Vector3 o = _rootGo.transform.position;
            // Moves the placed item so its bounds centre sits over the pie root in x and z,
            // keeping its height.
            t.position = t.position + new Vector3(o.x - b.center.x, 0, o.z - b.center.z);

            // Hides the base, strips and fillings so only the finished item shows.
            MeshRenderer r = _rootGo.GetComponent<MeshRenderer>();
            if (r != null) r.enabled = false;
            foreach (Strip s in _strips) if (s.Go != null) s.Go.SetActive(false);
            foreach (Bit b1 in _bits) if (b1.Prop != null) b1.Prop.SetActive(false);
            _particles.Burst(UI(new Vector3(0, _hRim, 0)), 16, new Color(0.97f, 0.95f, 0.89f, 1f), 140f, 110f, 0.6f, 180f, 5f);
        }

        private float LatticeScore
        {
            // Unplaced strips keep a score of 0.
            get { float s = 0f; foreach (Strip l in _strips) s += l.Score; return s; }
        }

        private void UpdateInfo()
        {
            if (_placeBar != null)
            {
                bool place = _phase == Phase.Place;
                // Outside the place phase, including after finishing, the lattice bar and marks
                // show.
                _placeBar.SetActive(place);
                _latticeBar.SetActive(!place);
                if (_placeMarks != null) _placeMarks.SetVisible(place);
                if (_latticeMarks != null) _latticeMarks.SetVisible(!place);
                _timeBar.Set(1f - _time / TimeLimit);
                _timeBar.SetColor(_time > TimeLimit * 0.8f ? new Color(0.88f, 0.35f, 0.29f) : HudBar.GoodFill);
                _placeBar.Set(_placeScore / Mathf.Max(1, PlaceCount));
                _latticeBar.Set(LatticeScore / Mathf.Max(1, _strips.Count));
                if (_placeMarks != null)
                {
                    int perfect = 0, bad = 0;
                    foreach (float s in _placeRes) { if (s >= 1f) perfect++; else if (s <= 0f) bad++; }
                    // Results that are neither perfect nor bad count as partial, so the first
                    // figure is perfect plus partial.
                    _placeMarks.Sync(perfect + (_placeRes.Count - perfect - bad), perfect, bad, 0);
                    _placeMarks.Tick(UnityEngine.Time.deltaTime);
                }
                if (_latticeMarks != null)
                {
                    int perfect = 0, partial = 0, bad = 0;
                    foreach (Strip s in _strips)
                    {
                        if (!s.Placed) continue;
                        if (s.Score >= 1f) perfect++;
                        else if (s.Score > 0f) partial++;
                        else bad++;
                    }
                    _latticeMarks.Sync(perfect + partial, perfect, bad, 0);
                    _latticeMarks.Tick(UnityEngine.Time.deltaTime);
                }
            }
            if (_info == null) return;

            // For example "2/4 (3)": points, placement count, and markers done while placing.
            string placeText = Fmt(_placeScore) + "/" + PlaceCount + (_phase == Phase.Place ? " (" + _markersDone + ")" : "");
            int laid = 0; foreach (Strip s in _strips) if (s.Placed) laid++;
            string tail = "";
            if (_finished)
            {
                float f = Points;
                // Verdict at 90% and 50% of MaxPoints.
                tail = f >= MaxPoints * 0.9f ? L.T("pie.perfect", "Chef's Kiss") : f >= MaxPoints * 0.5f ? L.T("pie.bit_crooked") : L.T("pie.messy");
            }
            string time = Mathf.CeilToInt(Mathf.Max(0, TimeLimit - _time)).ToString();
            _info.text = L.T("hud.placing", placeText) + "    " + L.T("hud.strips", laid + "/" + _strips.Count) + "    " + L.T("hud.time", time) + "    " + tail;
        }

        /// <summary>
        /// Rounds to the nearest half: 2.26 shows "2.5" and 3.0 shows "3".
        /// </summary>
        private static string Fmt(float v) { return (Mathf.Round(v * 2f) / 2f).ToString("0.#"); }

        /// <summary>
        /// True at once after a timeout; after a completed run it waits ResultDelay + ResultHold =
        /// 2.3 s so the result swap is seen.
        /// </summary>
        public bool IsFinished => _finished && (_doneT < 0 || _doneT >= ResultDelay + ResultHold);
        /// <summary>
        /// Success needs half the maximum; with 10 possible points, 5 will do.
        /// </summary>
        public bool Succeeded => _finished && Points >= MaxPoints * 0.5f;
        public float Points => _placeScore + LatticeScore;
        public float MaxPoints => MaxQuestions;

        public void Dispose()
        {
            // Removes props and generated assets first, then the overlay root with its pooled
            // images.
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _slotDash.Clear();
            _hints.Clear();
        }
    }
}
