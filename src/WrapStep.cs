/*
 * Builds and runs a dough-wrapping minigame on a 3D table surface: a procedurally meshed sheet
 * with a centre strip and two side flaps, filling pieces laid along its length, and a UI overlay
 * drawn on top. TryCreate sizes the sheet and creates its mesh, material and props; Build sets the
 * camera and overlay; Begin starts play; Tick then advances it. Play has two phases: the player
 * drags each flap across to fold it, and once both are folded, upward drags roll the sheet into a
 * spiral that wraps each piece or flings it off if the roll is too fast. The shared fold and roll
 * values drive UpdateMesh, which recomputes every vertex from them, and the overlay, marks and
 * points are all derived from the same state. GhostTick writes that state directly to play a
 * looping demonstration, and Dispose removes everything that was created.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public partial class WrapStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// DoughColor is both the base of the generated texture and the material tint when the
        /// material has no main texture slot.
        /// </summary>
        static readonly Color DoughColor = new Color(0.78f, 0.64f, 0.44f);
        static readonly Color DashIdle = new Color(0.36f, 0.22f, 0.12f, 0.9f);
        /// <summary>
        /// DashGood marks the fold guide while the dragged flap edge is within tolerance of its
        /// target line.
        /// </summary>
        static readonly Color DashGood = new Color(0.50f, 1.0f, 0.5f);
        static readonly Color ArrowColor = new Color(0.56f, 0.82f, 1.0f);
        static readonly Color FlourColor = new Color(0.97f, 0.95f, 0.89f);
        static readonly Color WarnColor = new Color(1.0f, 0.7f, 0.3f);
        static readonly Color BadColor = new Color(1.0f, 0.4f, 0.35f);

        /// <summary>
        /// _studio owns the props, camera and world-to-UI projection; _table supplies the surface
        /// size and centre and places the finished item.
        /// </summary>
        readonly Studio _studio;
        readonly SurfaceScene _table;
        /// <summary>
        /// _filling may be null: then no pieces are placed and the fold feedback icon falls back to
        /// _result.
        /// </summary>
        readonly ItemDrop _filling;
        readonly ItemDrop _result;

        /// <summary>
        /// One filling piece. Until the roll edge reaches V, neither Wrapped nor Popped is set;
        /// HandleRoll then sets exactly one of them.
        /// </summary>
        class Fish
        {
            public StudioProp Prop;
            public float V;                 // sayfa boyunca konumu
            public Vector3 Rest;            // sayfanın lokalindeki yeri
            public bool Wrapped;
            public bool Popped;
            /// <summary>
            /// Seconds into the pop flight; -1 means no flight is running, and AnimatePops sets it
            /// back to -1 on landing.
            /// </summary>
            public float PopT = -1f;
            public Vector3 PopFrom, PopTo;
            public Quaternion RotFrom, RotTo;
        }

        GameObject _sheetGo;
        StudioProp _sheetProp;
        Mesh _mesh;
        Material _mat;
        Texture2D _tex;

        /// <summary>
        /// Sheet-local frame: u runs across the sheet along x, v runs along the roll direction
        /// along z from 0 to _L.
        /// </summary>
        float _L;           // sayfanın boyu, sarma yönünde
        float _wc, _wf;     // orta şeridin ve kapakların genişliği
        float _thick;
        float _rIn;         // içteki boşluğun yarıçapı
        /// <summary>
        /// _perLayer is the vertex count of one layer; _verts holds the top layer first and the
        /// bottom layer at offset _perLayer.
        /// </summary>
        int _nx, _nz, _perLayer;
        Vector3[] _verts;

        readonly List<Fish> _pieces = new List<Fish>();
        StudioProp _resultProp;

        /// <summary>
        /// _roll is the wrapped fraction of _L, from 0 to 1; _rollSpeed is its smoothed rate in
        /// fractions per second, compared against LooseSpeed.
        /// </summary>
        float _roll;        // yuvarlama
        float _rollSpeed;

        readonly float[] _fold = new float[FlapCount]; // kapakların katlanma oranı; 0 açık, 1 kapalı
        readonly bool[] _foldDone = new bool[FlapCount];
        readonly float[] _foldScore = new float[FlapCount];
        readonly float[] _foldTarget = new float[] { -1f, -1f };    // -1: hedef yok
        /// <summary>
        /// Index of the flap being dragged, or -1 when none is.
        /// </summary>
        int _grab = -1;

        readonly Image[] _flapArrow = new Image[FlapCount];
        readonly List<Image>[] _dash = new List<Image>[] { new List<Image>(), new List<Image>() };

        bool _running;
        bool _finished;
        /// <summary>
        /// Set only by a press that starts during the roll phase, so a button held over from
        /// folding does not roll.
        /// </summary>
        bool _held;
        float _time;
        float _prevY;

        GameObject _root;
        CursorHider _cursor;
        Text _info;
        ResultMarks _marks;
        HudBar _timeBar;
        Image _hand;
        Image _rollArrow;
        UIParticles _particles;
        Vector2 _mouse;

        #region factory / setup
        /// <summary>
        /// Private; instances come only from TryCreate, which runs Setup.
        /// </summary>
        WrapStep(Studio studio, SurfaceScene table, ItemDrop filling, ItemDrop result)
        {
            _studio = studio; _table = table; _filling = filling; _result = result;
        }

        /// <summary>
        /// Returns null when either scene object is missing, when Setup reports failure, or when it
        /// throws; in both failure cases RemoveProps deletes whatever Setup had already created.
        /// </summary>
        public static WrapStep TryCreate(Studio studio, SurfaceScene table, ItemDrop filling, ItemDrop result)
        {
            if (studio == null || table == null) return null;
            var s = new WrapStep(studio, table, filling, result);
            try
            {
                if (s.Setup()) return s;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Dürüm sarma kurulamadı: " + e);
            }
            s.RemoveProps();
            return null;
        }

        /// <summary>
        /// Derives sheet size from the surface, then builds the mesh, places pieces and sets the
        /// roll core. Example: a 1×1 surface gives L 0.62, centre 0.496 and flaps 0.159 each, a
        /// total of 0.813; the cap is 0.55, so all three scale by about 0.676 and L becomes about
        /// 0.419.
        /// </summary>
        bool Setup()
        {
            Vector3 size = _table.SurfaceSize;
            _L = size.z * SheetLengthFraction;
            _wc = _L * CenterWidthRatio;
            _wf = _wc * FlapRatio;
            float total = _wc + 2f * _wf;
            float maxW = size.x * SheetMaxWidthFraction;
            if (total > maxW)
            {
                float k = maxW / total;
                _L *= k;
                _wc *= k;
                _wf *= k;
            }
            // A sheet this small fails setup.
            if (_L <= 0.01f) return false;

            _thick = _L * ThickRatio;
            // U maps column indices by these same constants.
            _nx = FlapSeg + CenterSeg + FlapSeg;
            _nz = SegZ;
            // 12 segments across and 44 along give 13 × 45 = 585 vertices per layer.
            _perLayer = (_nx + 1) * (_nz + 1);

            _mat = MakeMaterial();
            if (_mat == null) return false;

            _sheetGo = new GameObject("WrapSheet");
            // Offsetting by half the length puts the middle of the sheet (v = L/2) over the
            // surface centre; the small lift keeps it above the table face.
            _sheetGo.transform.position = _table.SurfaceCenter
                + new Vector3(0f, 0.004f, -_L * 0.5f);
            _sheetGo.transform.rotation = Quaternion.identity;
            _mesh = new Mesh { name = "CookingQTE_WrapSheet" };
            // Vertices are rewritten every frame by UpdateMesh.
            _mesh.MarkDynamic();
            _verts = new Vector3[_perLayer * 2];
            BuildTopology();
            _sheetGo.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _sheetGo.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            _sheetProp = _studio.AddObject(_sheetGo, "WrapSheet");
            if (_sheetProp == null) return false;

            // Must run before _rIn is set, because PieceHalfHeight reads the placed pieces; it
            // also needs _thick and _sheetGo already set.
            PlacePieces();

            // The inner core of the roll is at least 3.5% of the length, or nearly as tall as the
            // tallest piece, so the spiral wraps around the filling.
            _rIn = Mathf.Max(_L * 0.035f, PieceHalfHeight() * 0.9f);
            UpdateMesh();
            return true;
        }

        Material MakeMaterial()
        {
            return MakeDoughMaterial(_filling, out _tex);
        }

        /// <summary>
        /// Copies the first material found on a dough item prefab, else on the fallback item,
        /// strips all its textures and puts the generated dough texture in the main slot. Only when
        /// no source exists does it build from a built-in shader, and it returns null only if
        /// neither shader is found.
        /// </summary>
        internal static Material MakeDoughMaterial(ItemDrop fallback, out Texture2D tex)
        {
            tex = null;
            Material src = null;
            GameObject item = Studio.FindItemPrefab("BreadDough", "dough");
            if (item != null) src = FirstMaterial(item);
            if (src == null && fallback != null) src = FirstMaterial(fallback.gameObject);

            Material m;
            if (src != null)
            {
                m = new Material(src) { name = "CookingQTE_WrapDough" };
                // Clearing every texture slot keeps the source item's maps from showing through
                // the new dough texture.
                foreach (string prop in m.GetTexturePropertyNames()) m.SetTexture(prop, null);
            }
            else
            {
                var shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                if (shader == null) return null;
                m = new Material(shader) { name = "CookingQTE_WrapDough" };
            }

            tex = MakeDoughTexture();
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // White lets the texture show its own colour; without a main texture slot the dough
            // colour is applied as a flat tint.
            if (m.HasProperty("_Color")) m.SetColor("_Color", m.HasProperty("_MainTex") ? Color.white : DoughColor);
            return m;
        }

        static Material FirstMaterial(GameObject go)
        {
            // Includes inactive children; mesh renderers are searched before skinned ones.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                if (mr != null && mr.sharedMaterial != null) return mr.sharedMaterial;
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sk != null && sk.sharedMaterial != null) return sk.sharedMaterial;
            return null;
        }

        // yumuşak değer gürültüsü ve seyrek koyu beneklerle hamur dokusu
        static Texture2D MakeDoughTexture()
        {
            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Repeat,
                name = "CookingQTE_WrapDoughTex"
            };
            // Fixed seed, so the same texture is produced on every call.
            var rng = new System.Random(4242);
            // A 4×4 grid of random values that is interpolated into smooth value noise.
            float[,] grid = new float[4, 4];
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    grid[x, y] = (float)rng.NextDouble();

            Color[] pixels = new Color[TexSize * TexSize];
            Color speck = new Color(0.62f, 0.44f, 0.26f, 1f);
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                {
                    float gx = x * 4f / TexSize;
                    float gy = y * 4f / TexSize;
                    int cx = (int)gx;
                    int cy = (int)gy;
                    float tx = Mathf.SmoothStep(0f, 1f, gx - cx);
                    float ty = Mathf.SmoothStep(0f, 1f, gy - cy);
                    // Indices wrap modulo 4, so the right and bottom edges blend back into the
                    // first column and row and the texture tiles seamlessly under Repeat.
                    float top = Mathf.Lerp(grid[cx % 4, cy % 4], grid[(cx + 1) % 4, cy % 4], tx);
                    float bottom = Mathf.Lerp(grid[cx % 4, (cy + 1) % 4], grid[(cx + 1) % 4, (cy + 1) % 4], tx);
                    // Per-pixel jitter of up to ±0.125 adds grain on top of the smooth noise.
                    float n = Mathf.Lerp(top, bottom, ty) + ((float)rng.NextDouble() - 0.5f) * 0.25f;
                    Color c = DoughColor * (0.94f + 0.12f * n);
                    // Roughly 1.5% of pixels are blended toward the darker speck colour.
                    if (rng.NextDouble() > 0.985) c = Color.Lerp(c, speck, 0.45f);
                    c.a = 1f;
                    pixels[y * TexSize + x] = c;
                }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Maps a vertex column to its u position: columns 0–3 span the left flap, 3–9 the centre
        /// strip, 9–12 the right flap. Example: column 3 gives -wc/2, column 9 gives +wc/2, column
        /// 12 gives wc/2 + wf.
        /// </summary>
        float U(int ix)
        {
            float corners = -(_wf + _wc * 0.5f);
            if (ix <= FlapSeg) return corners + _wf * ix / (float)FlapSeg;
            if (ix <= FlapSeg + CenterSeg) return -_wc * 0.5f + _wc * (ix - FlapSeg) / (float)CenterSeg;
            return _wc * 0.5f + _wf * (ix - FlapSeg - CenterSeg) / (float)FlapSeg;
        }

        float V(int iz)
        {
            return _L * iz / (float)_nz;
        }

        /// <summary>
        /// UVs come from positions divided by TexWorld, so the texture repeats every 0.25 local
        /// units whatever the sheet size; both layers share the same UVs.
        /// </summary>
        void BuildTopology()
        {
            Vector2[] uvs = new Vector2[_perLayer * 2];
            for (int iz = 0; iz <= _nz; iz++)
                for (int ix = 0; ix <= _nx; ix++)
                {
                    int k = iz * (_nx + 1) + ix;
                    Vector2 uv = new Vector2(U(ix) / TexWorld, V(iz) / TexWorld);
                    uvs[k] = uv;
                    uvs[k + _perLayer] = uv;
                }

            int[] tris = new int[_nx * _nz * 6 * 2];
            int j = 0;
            for (int iz = 0; iz < _nz; iz++)
                for (int ix = 0; ix < _nx; ix++)
                {
                    int a = iz * (_nx + 1) + ix;
                    int b = a + 1;
                    int c = a + _nx + 1;
                    int d = c + 1;
                    // Top-layer quads use one winding so they face up.
                    tris[j++] = a; tris[j++] = c; tris[j++] = b;
                    tris[j++] = b; tris[j++] = c; tris[j++] = d;
                    int o = _perLayer;
                    // Bottom-layer quads use the opposite winding so they face down.
                    tris[j++] = a + o; tris[j++] = b + o; tris[j++] = c + o;
                    tris[j++] = b + o; tris[j++] = d + o; tris[j++] = c + o;
                }

            // Vertices are assigned before triangles, since triangle indices must refer to
            // vertices the mesh already holds.
            _mesh.vertices = _verts;
            _mesh.uv = uvs;
            _mesh.triangles = tris;
        }

        // kapaklar orta şeridin kenarından katlanır, sonra sarılan kısım spiral olarak yuvarlanır
        Vector3 Pos(float u, float v, float h)
        {
            // Flap points rotate about the centre strip's edge by π times the fold fraction,
            // carrying their height h with them; at fold 1 the flap lies flipped over the strip,
            // raised by one thickness.
            float x = u, y = h;
            float dist = Mathf.Abs(u);
            float half = _wc * 0.5f;

            if (dist > half + 1e-6f)
            {
                int side = u < 0f ? 0 : 1;
                float f = _fold[side];
                float alpha = Mathf.PI * f;
                float slant = (dist - half) * Corner(v);
                float ox = slant * Mathf.Cos(alpha) - h * Mathf.Sin(alpha);
                float oy = slant * Mathf.Sin(alpha) + h * Mathf.Cos(alpha);
                x = Mathf.Sign(u) * (half + ox);
                y = oy + _thick * f;
            }

            // Points beyond the roll edge stay flat; with no roll, the sheet is unchanged.
            float wrap = _roll * _L;
            if (v >= wrap || wrap <= 0f)
                return new Vector3(x, y, v);

            // Rolled points sit on a spiral centred one edge radius above the roll edge. The angle
            // counts one turn per thickness of radius between the point and the edge, so at v =
            // wrap the angle is 0 and the point joins the flat part without a jump.
            float rw = Radius(wrap);
            float arc = 2f * Mathf.PI * (rw - Radius(v)) / _thick;
            float rad = Radius(v) - y;
            return new Vector3(x, rw - rad * Mathf.Cos(arc), wrap - rad * Mathf.Sin(arc));
        }

        // kapak köşeleri uçlara doğru yuvarlanır
        float Corner(float v)
        {
            // Within c of either end, the flap width is scaled by a quarter-circle profile, sqrt(1
            // - t²), floored at CornerMin, so flap corners are rounded; elsewhere the factor is 1.
            float c = Mathf.Min(_wf * CornerLength, _L * 0.45f);
            float edge = Mathf.Min(v, _L - v);
            if (edge >= c)
                return 1f;
            float t = 1f - edge / c;
            return Mathf.Max(CornerMin, Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)));
        }

        float Radius(float v)
        {
            // Keeps area: a sheet length v of thickness _thick fills thick·v of cross-section
            // around a core of radius _rIn. Example: core 0.02, thickness 0.006, v 0.4 gives a
            // radius of about 0.034.
            return Mathf.Sqrt(_rIn * _rIn + _thick * v / Mathf.PI);
        }

        void UpdateMesh()
        {
            if (_mesh == null) return;
            // Top and bottom layers sit half the layer gap above and below the sheet's
            // mid-surface.
            float half = _thick * LayerGap * 0.5f;
            for (int iz = 0; iz <= _nz; iz++)
            {
                float v = V(iz);
                for (int ix = 0; ix <= _nx; ix++)
                {
                    int i = iz * (_nx + 1) + ix;
                    float u = U(ix);
                    _verts[i] = Pos(u, v, half);
                    _verts[i + _perLayer] = Pos(u, v, -half);
                }
            }
            _mesh.vertices = _verts;
            // Normals and bounds must follow the moved vertices for lighting and culling.
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }
        #endregion

        #region dolgular
        /// <summary>
        /// Creates PieceCount copies of the filling, lays each flat, scales it to the strip, and
        /// spreads them along the sheet; copies with empty bounds are removed and skipped, so fewer
        /// pieces than PieceCount may exist.
        /// </summary>
        void PlacePieces()
        {
            if (_filling == null) return;
            float size = _wc * PieceSizeRatio;
            for (int i = 0; i < PieceCount; i++)
            {
                var p = _studio.AddPrefab(_filling.gameObject, Vector3.zero, Quaternion.identity, "WrapFish" + i);
                if (p == null) continue;
                Transform t = p.Root.transform;
                Bounds b = p.GetBounds();
                if (b.size == Vector3.zero)
                {
                    _studio.RemoveProp(p);
                    continue;
                }
                // Turns the model so its thinnest axis points up: about z when x is thinnest,
                // about x when z is thinnest.
                if (b.size.x < b.size.y && b.size.x <= b.size.z)
                    t.rotation = Quaternion.Euler(0f, 0f, 90f) * t.rotation;
                else if (b.size.z < b.size.y && b.size.z < b.size.x)
                    t.rotation = Quaternion.Euler(90f, 0f, 0f) * t.rotation;
                // Random yaw within ±35° around a quarter turn.
                t.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f) + 90f, 0f) * t.rotation;

                b = p.GetBounds();
                // Scales so the larger horizontal extent equals half the centre strip width.
                float scale = size / Mathf.Max(0.001f, Mathf.Max(b.size.x, b.size.z));
                t.localScale = t.localScale * scale;

                b = p.GetBounds();
                // Spreads pieces from 0.2L to 0.82L. Example with 3 pieces: 0.2L, 0.51L, 0.82L; a
                // single piece sits at 0.51L.
                float v = _L * (0.2f + 0.62f * (PieceCount == 1 ? 0.5f : (float)i / (PieceCount - 1)));
                Vector3 local = new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f) * _wc, _thick + b.extents.y, v);
                Vector3 world = _sheetGo.transform.TransformPoint(local);
                // Moves the bounds centre onto the target, so the piece's bottom rests at one
                // thickness above the sheet.
                t.position += world - b.center;
                // Keeps the world pose while parenting, so pieces move with the sheet object.
                t.SetParent(_sheetGo.transform, true);
                _pieces.Add(new Fish
                {
                    Prop = p,
                    V = v,
                    Rest = _sheetGo.transform.InverseTransformPoint(t.position)
                });
            }
        }

        /// <summary>
        /// Returns 0 when no pieces exist, letting the core radius fall back to its length-based
        /// minimum.
        /// </summary>
        float PieceHalfHeight()
        {
            float h = 0f;
            foreach (var p in _pieces)
                if (p.Prop != null) h = Mathf.Max(h, p.Prop.GetBounds().extents.y);
            return h;
        }

        /// <summary>
        /// Removes every prop and destroys the generated Unity objects, nulling each field so later
        /// code sees them as gone.
        /// </summary>
        void RemoveProps()
        {
            if (_studio != null)
            {
                foreach (var p in _pieces) if (p.Prop != null) _studio.RemoveProp(p.Prop);
                _studio.RemoveProp(_sheetProp);
                _studio.RemoveProp(_resultProp);
            }
            _pieces.Clear();
            _sheetProp = null;
            _resultProp = null;
            if (_sheetGo != null) UnityEngine.Object.Destroy(_sheetGo);
            _sheetGo = null;
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            _mesh = null;
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            _mat = null;
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            _tex = null;
        }
        #endregion

        #region IMinigameStep

        /// <summary>
        /// Creates the overlay root, aims the camera at the sheet, and builds fold guides, arrows,
        /// hand cursor, time bar and either result marks or a text line.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("WrapStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _cursor = _root.AddComponent<CursorHider>();

            // oyun alanına sığdır
            float tan = Mathf.Tan(15f * Mathf.Deg2Rad);
            // Distance at which the larger sheet half-extent fills ViewFill of a 15° half-angle
            // view. Example: a half-extent of 0.4 gives about 2.49.
            float dist = Mathf.Max(_wc * 0.5f + _wf, _L * 0.5f) / ViewFill / tan;
            Quaternion rot = Quaternion.Euler(CameraPitch, 0f, 0f);
            Vector3 target = _sheetGo.transform.TransformPoint(new Vector3(0f, 0f, _L * 0.5f));
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(new StudioShot
            {
                Position = target - rot * Vector3.forward * dist,
                Rotation = rot,
                Fov = Studio.DefaultFov,
                BackdropDistance = dist + 6f
            }, CameraBlend);
            _studio.Show();

            // Each side gets a dashed guide line and an arrow; the right arrow is turned 180° so
            // both point inward.
            for (int side = 0; side < FlapCount; side++)
            {
                for (int i = 0; i < Dashes; i++)
                    _dash[side].Add(PixelArt.Img(_root.transform, PixelArt.Square, DashIdle,
                        new Vector2(4f, 9f), Vector2.zero));
                _flapArrow[side] = PixelArt.Img(_root.transform, PixelArt.Arrow, ArrowColor,
                    new Vector2(ArrowSize, ArrowSize * 13f / 18f), Vector2.zero);
                _flapArrow[side].rectTransform.localRotation = Quaternion.Euler(0f, 0f, side == 0 ? 0f : 180f);
            }
            _rollArrow = PixelArt.Img(_root.transform, PixelArt.Arrow, ArrowColor,
                new Vector2(ArrowSize, ArrowSize * 13f / 18f), Vector2.zero);
            // Turned to point up, the direction of the roll drag.
            _rollArrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            _rollArrow.gameObject.SetActive(false);

            _particles = new UIParticles(_root.transform);

            _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white,
                new Vector2(HandSize, HandSize * 16f / 15f), Vector2.zero);
            _hand.gameObject.SetActive(false);

            float infoY = -236f;
            _timeBar = new HudBar(_root.transform, new Vector2(0f, 218f),
                300f, 12f, HudBar.GoldFill, new[] { 1f - GoldTime / TimeLimit }, new[] { HudBar.GoldMark }).AddClock();
            if (ResultMarks.Enabled)
                _marks = new ResultMarks(_root.transform, new Vector2(0f, infoY - 34f), MaxQuestions, 0, true);
            else
                _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                    new Vector2(0f, infoY - 34f), new Vector2(520f, 30f));

            // Draws the overlay once so guides are in place before Begin.
            UpdateOverlay();
            UpdateInfo();
        }

        public void Begin()
        {
            _running = true;
        }

        /// <summary>
        /// Converts the mouse to root-local UI coordinates, runs the current phase while playing,
        /// then updates visuals every call.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_root == null) return;
            _particles.Tick(deltaTime);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)_root.transform, Input.mousePosition, null, out _mouse);

            if (_running && !_finished)
            {
                _time += deltaTime;
                // Folding continues until both flaps are scored; only then does rolling start.
                if (!_foldDone[0] || !_foldDone[1])
                    HandleFold();
                else
                    HandleRoll(deltaTime);

                // Running out of time ends the step whatever the phase.
                if (_time >= TimeLimit)
                    Finish();
            }

            // These run even after Finish, so flap return swings and pop flights complete.
            AnimateFolds(deltaTime);
            AnimatePops(deltaTime);
            UpdateMesh();
            UpdateOverlay();
            UpdateInfo();
        }

        // gösterim: önce iki kapak katlanır, sonra sayfa sarılır
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Plays a looping demo: flap 0 folds during the first 1.25 s, flap 1 during the next
            // 1.25 s, then the sheet rolls over 2.2 s and holds. In each part the hand hovers 0.35
            // s before pressing.
            if (_root == null || _sheetGo == null) return;
            float foldLen = 1.25f;
            float foldEnd = foldLen + 0.35f + 0.9f;
            float rollEnd = foldEnd + 0.35f + 2.2f;
            // One loop lasts 2.5 + 0.35 + 2.2 + 0.9 = 5.95 seconds.
            float lt = GhostHand.Loop(t, rollEnd + 0.9f);
            RectTransform rt = (RectTransform)_root.transform;
            bool down = false;
            Vector3 at;
            if (lt < foldEnd)
            {
                int side = lt < foldLen ? 0 : 1;
                float local = lt - (side == 0 ? 0f : foldLen);
                float sign = side == 0 ? -1f : 1f;
                // Keeps the first flap folded while the second is shown.
                if (side == 1) _fold[0] = 1f;
                float k = Mathf.Clamp01((local - 0.35f) / 0.9f);
                down = local >= 0.35f;
                // Moves the edge from the outer position to the target with smoothstep easing;
                // acos turns that edge position into a fold fraction by the same mapping
                // HandleFold uses.
                float x = Mathf.Lerp(_wf, -_wf, k * k * (3f - 2f * k));
                _fold[side] = Mathf.Acos(Mathf.Clamp(x / _wf, -1f, 1f)) / Mathf.PI;
                if (!down) _fold[side] = 0f;
                at = LocalToWorld(sign * (_wc * 0.5f + x), _thick * 2f, _L * 0.5f);
                _roll = 0f;
            }
            else
            {
                _fold[0] = _fold[1] = 1f;
                float local = lt - foldEnd;
                down = local >= 0.35f && lt < rollEnd;
                // After the roll ends, the roll stays at 1 for the final hold.
                _roll = down ? Mathf.Clamp01((local - 0.35f) / 2.2f) : lt >= rollEnd ? 1f : 0f;
                at = LocalToWorld(0f, _thick * 2f, _roll * _L);
            }
            UpdateMesh();
            hand.Set(rt, _studio.WorldToUI(at), down);
        }

        /// <summary>
        /// Undoes the demo by opening both flaps and unrolling; the demo changes no other state.
        /// </summary>
        public void GhostEnd()
        {
            _fold[0] = _fold[1] = 0f;
            _roll = 0f;
            UpdateMesh();
        }

        Vector3 LocalToWorld(float u, float y, float v)
        {
            return _sheetGo.transform.TransformPoint(new Vector3(u, y, v));
        }

        // imlecin sayfa düzlemindeki yeri, sayfanın lokalinde
        bool MouseOnSheet(out Vector3 local)
        {
            local = Vector3.zero;
            // Maps the UI point inside the AreaSize square, offset by AreaY, to a 0–1 viewport
            // point, casts a camera ray and intersects it with the horizontal plane at the sheet's
            // height. Example: the mouse at (0, -10) gives viewport (0.5, 0.5).
            Vector2 viewport = (_mouse - new Vector2(0f, AreaY)) / AreaSize + new Vector2(0.5f, 0.5f);
            Ray ray = _studio.ViewportRay(viewport);
            float y = _sheetGo.transform.position.y;
            // A ray nearly parallel to the plane never meets it usefully.
            if (Mathf.Abs(ray.direction.y) < 1e-3f) return false;
            float d = (y - ray.origin.y) / ray.direction.y;
            // Rejects hits behind the camera.
            if (d <= 0f) return false;
            local = _sheetGo.transform.InverseTransformPoint(ray.origin + ray.direction * d);
            return true;
        }

        // kapağın kenarının varması gereken çizgi
        float TargetX(int side)
        {
            // With fold 1, the outer flap edge flips to the opposite side of the hinge, landing
            // one flap width inside the centre strip edge.
            return (side == 0 ? -1f : 1f) * (_wc * 0.5f - _wf);
        }

        /// <summary>
        /// Grabs an unfolded, idle flap on press, maps the cursor to a fold fraction while held,
        /// and on release either lets the flap swing back or scores the fold once.
        /// </summary>
        void HandleFold()
        {
            bool hit = MouseOnSheet(out Vector3 local);

            // Only flaps neither done nor animating can be grabbed; the first matching side wins.
            if (Input.GetMouseButtonDown(0) && hit)
                for (int i = 0; i < FlapCount; i++)
                    if (!_foldDone[i] && _foldTarget[i] < 0f)
                    {
                        float s = i == 0 ? -1f : 1f;
                        float x = local.x * s;
                        // The grab zone runs from a quarter flap inside the hinge to 1.6 flap
                        // widths outside it, with 10% slack past each sheet end.
                        if (x > _wc * 0.5f - _wf * 0.25f && x < _wc * 0.5f + _wf * 1.6f
                            && local.z > -_L * 0.1f && local.z < _L * 1.1f)
                        {
                            _grab = i;
                            break;
                        }
                    }

            if (_grab < 0) return;

            int side = _grab;
            float sign = side == 0 ? -1f : 1f;

            if (Input.GetMouseButton(0))
            {
                // Off the sheet the flap keeps its last fold.
                if (!hit) return;
                // The cursor's offset from the hinge in flap widths gives the fold through acos:
                // at +1 (outer edge) the fold is 0, at 0 it is 0.5, at -1 (target line) it is 1.
                float c = Mathf.Clamp((local.x * sign - _wc * 0.5f) / _wf, -1f, 1f);
                _fold[side] = Mathf.Acos(c) / Mathf.PI;
                return;
            }

            _grab = -1;
            // Without a hit, the release point is rebuilt from the fold as the projected edge,
            // hinge + wf·cos(π·fold).
            float endX = hit ? local.x : sign * (_wc * 0.5f + _wf * Mathf.Cos(Mathf.PI * _fold[side]));
            // A flap folded less than 0.4 swings back open unscored and can be grabbed again.
            if (_fold[side] < FoldMinToStay) { _foldTarget[side] = 0f; return; }

            // The error is in flap widths: within the tolerance scores 1, within twice it 0.5,
            // else 0. With a tolerance of 0.18, errors of 0.1, 0.3 and 0.4 score 1, 0.5 and 0.
            float err = Mathf.Abs(endX - TargetX(side)) / _wf;
            float score = err <= FoldTolerance ? 1f : err <= FoldTolerance * 2f ? 0.5f : 0f;
            _foldScore[side] = score;
            _foldDone[side] = true;
            _foldTarget[side] = 1f;

            // Feedback is shown at the middle of the target line.
            Vector2 at = _studio.WorldToUI(LocalToWorld(TargetX(side), _thick * 2f, _L * 0.5f));
            if (score >= 1f)
                _particles.Burst(at, 10, FlourColor, 90f, 80f, 0.5f, 160f, 4f);
            else
                _particles.Burst(at, 6, BadColor, 70f, 60f, 0.45f, 160f, 4f);
            Sprite icon = UIFactory.GetItemIcon(_filling != null ? _filling : _result);
            if (score >= 1f)
                Juice.Golden(_root.transform, at, icon);
            else if (score > 0f)
                Juice.Good(_root.transform, at, null, true);
            else
                Sfx.Play(SfxKind.Flap, 1f, 0.08f);
        }

        /// <summary>
        /// Swings each released flap toward its target at 5 per second, so a full swing takes 0.2
        /// s, then clears the target so the flap is grabbable again; a dragged flap is left alone.
        /// </summary>
        void AnimateFolds(float dt)
        {
            for (int i = 0; i < FlapCount; i++)
            {
                if (_foldTarget[i] < 0f || _grab == i) continue;
                _fold[i] = Mathf.MoveTowards(_fold[i], _foldTarget[i], dt * FoldAnimSpeed);
                if (Mathf.Abs(_fold[i] - _foldTarget[i]) < 1e-4f) _foldTarget[i] = -1f;
            }
        }

        // yukarı sürükledikçe sarılır; fazla hızlı sarılırsa dolgu fırlar
        void HandleRoll(float dt)
        {
            // Only a press made in this phase starts a drag, and the baseline is reset so the
            // first frame adds nothing.
            if (Input.GetMouseButtonDown(0))
            {
                _held = true;
                _prevY = _mouse.y;
            }
            if (!Input.GetMouseButton(0)) _held = false;

            float add = 0f;
            if (_held)
            {
                // Only upward movement counts. Example: 26 units in a 1/60 s frame adds 0.05, a
                // speed of 3 per second.
                add = Mathf.Max(0f, (_mouse.y - _prevY) / DragPerRoll);
                _prevY = _mouse.y;
            }
            float speed = dt > 0f ? add / dt : 0f;
            // Smoothing moves about 13% toward the new speed at 60 frames per second; with the
            // button up it also decays by 2 per second.
            _rollSpeed = Mathf.Lerp(_rollSpeed, speed, Mathf.Clamp01(dt * 8f));
            if (!_held) _rollSpeed = Mathf.MoveTowards(_rollSpeed, 0f, dt * 2f);
            _roll = Mathf.Min(1f, _roll + add);

            float reach = _roll * _L;
            // Each piece is decided once, in the first frame the roll edge reaches its position.
            foreach (var p in _pieces)
            {
                if (p.Wrapped || p.Popped || p.Prop == null) continue;
                if (reach < p.V) continue;
                // Too fast a roll flings the piece; otherwise it is hidden as wrapped.
                if (_rollSpeed > LooseSpeed)
                    Pop(p);
                else
                {
                    p.Wrapped = true;
                    p.Prop.SetActive(false);
                    Sfx.Play(SfxKind.Good, 0.7f, 0.08f);
                }
            }

            if (_roll >= 1f)
                Finish();
        }

        /// <summary>
        /// Starts a flight from the piece's current pose to a random landing spot and yaw.
        /// </summary>
        void Pop(Fish p)
        {
            Sfx.Play(SfxKind.Pat, 0.7f, 0.08f);
            p.Popped = true;
            p.PopT = 0f;
            Transform t = p.Prop.Root.transform;
            p.PopFrom = t.position;
            // Lands 0.1–0.25 strip widths beyond a random flap's outer edge, slightly below the
            // piece's rest height and 5–20% of the length further along the sheet.
            float x = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * (_wc * 0.5f + _wf + _wc * UnityEngine.Random.Range(0.1f, 0.25f));
            p.PopTo = LocalToWorld(x, p.Rest.y - _thick, p.V + _L * UnityEngine.Random.Range(0.05f, 0.2f));
            p.RotFrom = t.rotation;
            p.RotTo = Quaternion.Euler(0f, UnityEngine.Random.Range(90f, 270f), 0f) * t.rotation;
            _particles.Burst(_studio.WorldToUI(p.PopFrom), 8, BadColor, 120f, 120f, 0.5f, 200f, 4f);
        }

        /// <summary>
        /// Moves each flying piece along its path over PopTime seconds.
        /// </summary>
        void AnimatePops(float dt)
        {
            foreach (var p in _pieces)
            {
                if (p.PopT < 0f || p.Prop == null) continue;
                p.PopT += dt;
                float t = Mathf.Clamp01(p.PopT / PopTime);
                // The parabola 4t(1 - t) peaks at t = 0.5, lifting the piece by PopArc times the
                // sheet length.
                Vector3 pos = Vector3.Lerp(p.PopFrom, p.PopTo, t) + Vector3.up * (_L * PopArc * 4f * t * (1f - t));
                p.Prop.Root.transform.SetPositionAndRotation(pos, Quaternion.Slerp(p.RotFrom, p.RotTo, t));
                if (t >= 1f) p.PopT = -1f;
            }
        }

        /// <summary>
        /// Runs once; later calls return at once. It releases grabs and the cursor.
        /// </summary>
        void Finish()
        {
            if (_finished) return;
            _finished = true;
            _running = false;
            _held = false;
            _grab = -1;
            if (_cursor != null) _cursor.Hide = false;

            // Only a full roll produces the result item, placed at the far end of the sheet.
            if (_roll >= 1f && _result != null)
            {
                Vector3 end = LocalToWorld(0f, 0f, _L);
                _resultProp = _table.PlaceItem(_studio, _result.gameObject, "WrapResult", ResultItemScale, 0.25f, 0.45f, 0.35f);
                if (_resultProp != null)
                {
                    Transform t = _resultProp.Root.transform;
                    Bounds b = _resultProp.GetBounds();
                    // Shifts only horizontally so the result's centre sits a tenth of the length
                    // before the sheet end; height stays as placed.
                    t.position = t.position + new Vector3(end.x - b.center.x, 0f, end.z - b.center.z - _L * 0.1f);
                    MeshRenderer mr = _sheetGo != null ? _sheetGo.GetComponent<MeshRenderer>() : null;
                    // The sheet is hidden only when the result item was placed.
                    if (mr != null) mr.enabled = false;
                }
                _particles.Burst(_studio.WorldToUI(end), 16, FlourColor, 140f, 110f, 0.6f, 180f, 5f);
                // Finishing within the gold time adds a golden effect.
                if (_time <= GoldTime)
                    Juice.Golden(_root.transform, _studio.WorldToUI(end), UIFactory.GetItemIcon(_result));
            }
        }
        #endregion

        #region skor
        /// <summary>
        /// Positions and colours the guides, arrows and hand each frame from the fold, roll and
        /// input state.
        /// </summary>
        void UpdateOverlay()
        {
            bool fresh = _running && !_finished && (!_foldDone[0] || !_foldDone[1]);
            bool roll = _running && !_finished && !fresh;
            float blink = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            bool onSheet = MouseOnSheet(out Vector3 local);

            for (int side = 0; side < FlapCount; side++)
            {
                // Guides also show before Begin, so the fold targets are visible during a demo or
                // preview.
                bool show = (fresh || !_running && !_finished) && !_foldDone[side];
                // Green when the dragged flap's cursor is within the fold tolerance of the target
                // line.
                bool grabbed = _grab == side && onSheet && Mathf.Abs(local.x - TargetX(side)) / _wf <= FoldTolerance;
                for (int i = 0; i < Dashes; i++)
                {
                    Image d = _dash[side][i];
                    d.gameObject.SetActive(show);
                    if (show)
                    {
                        // Ten dashes at the midpoints of ten equal stretches along the length.
                        float v = _L * (i + 0.5f) / Dashes;
                        d.rectTransform.anchoredPosition = _studio.WorldToUI(LocalToWorld(TargetX(side), _thick * 1.5f, v));
                        d.color = grabbed ? DashGood : DashIdle;
                    }
                }

                // The arrow hides while any flap is dragged or this flap is swinging.
                bool arrow = show && _grab < 0 && _foldTarget[side] < 0f;
                _flapArrow[side].gameObject.SetActive(arrow);
                if (arrow)
                {
                    float sign = side == 0 ? -1f : 1f;
                    Vector2 p = _studio.WorldToUI(LocalToWorld(sign * (_wc * 0.5f + _wf * 0.55f), _thick, _L * 0.5f));
                    // The blink nudges the arrow inward and back.
                    _flapArrow[side].rectTransform.anchoredPosition = p + new Vector2(-sign * 10f * blink, 0f);
                    _flapArrow[side].color = Color.Lerp(ArrowColor, Color.white, blink * 0.4f);
                }
            }

            bool nudge = roll && !_held;
            _rollArrow.gameObject.SetActive(nudge);
            if (nudge)
            {
                // The roll arrow sits 12% of the length ahead of the roll edge, capped at the
                // sheet end, and shows only while not dragging.
                float v = Mathf.Min(_L, _roll * _L + _L * 0.12f);
                Vector2 p = _studio.WorldToUI(LocalToWorld(0f, _thick, v));
                _rollArrow.rectTransform.anchoredPosition = p + new Vector2(0f, 10f * blink);
                _rollArrow.color = Color.Lerp(ArrowColor, Color.white, blink * 0.4f);
            }

            bool active = _running && !_finished;
            _hand.gameObject.SetActive(active);
            if (_cursor != null) _cursor.Hide = active;
            if (active)
            {
                _hand.rectTransform.anchoredPosition = _mouse;
                Color c = Color.white;
                // While rolling, the hand turns to the warning colour above 75% of the loose speed
                // and to the bad colour above it.
                if (roll && _held)
                {
                    float speed = _rollSpeed / LooseSpeed;
                    c = speed > 1f ? BadColor : speed > WarnSpeed ? WarnColor : Color.white;
                }
                bool gripping = _grab >= 0 || roll && _held;
                // Full opacity while gripping, faded otherwise.
                c.a = gripping ? 1f : 0.7f;
                _hand.color = c;
            }
        }

        /// <summary>
        /// Sum of the two fold scores rounded to a whole number.
        /// </summary>
        int FoldScoreInt
        {
            get
            {
                float sum = 0f;
                for (int i = 0; i < FlapCount; i++) sum += _foldScore[i];
                return Mathf.RoundToInt(sum);
            }
        }

        /// <summary>
        /// Counts pieces wrapped so far; flung pieces are not counted.
        /// </summary>
        int KeptCount
        {
            get
            {
                int n = 0;
                foreach (var p in _pieces) if (p.Wrapped) n++;
                return n;
            }
        }

        /// <summary>
        /// Updates the time bar, then either the result marks or the text line.
        /// </summary>
        void UpdateInfo()
        {
            if (_timeBar != null)
            {
                _timeBar.Set(1f - _time / TimeLimit);
                // Gold while within the gold time, red after 80% of the limit, otherwise the
                // normal fill.
                _timeBar.SetColor(_time <= GoldTime ? HudBar.GoldFill
                    : _time > TimeLimit * 0.8f ? new Color(0.88f, 0.35f, 0.29f) : HudBar.GoodFill);
            }
            if (_marks != null)
            {
                // Builds the mark sequence: one per scored fold (passing above 0), then passes for
                // wrapped pieces and failures for flung ones. Example with 3 pieces, folds 1 and
                // 0, two wrapped and one flung: pass, fail, pass, pass, fail.
                List<bool> rule = new List<bool>();
                for (int i = 0; i < FlapCount; i++)
                    if (_foldDone[i]) rule.Add(_foldScore[i] > 0f);
                int kept = KeptCount;
                int torn = 0;
                foreach (var p in _pieces) if (p.Popped) torn++;
                for (int i = 0; i < kept; i++) rule.Add(true);
                for (int i = 0; i < torn; i++) rule.Add(false);
                // On finish, remaining marks fill up to MaxQuestions, passing only if the roll was
                // completed.
                if (_finished)
                    while (rule.Count < MaxQuestions) rule.Add(_roll >= 1f);
                _marks.SyncSequence(rule);
                _marks.Tick(Time.deltaTime);
            }
            if (_info == null) return;

            string verdict = "";
            if (_finished)
            {
                float points = Points;
                // 90% or more reads as tight, 50% or more as a little loose, below as falling
                // apart.
                verdict = points >= MaxPoints * 0.9f ? L.T("wrap.wrapped_tight") : points >= MaxPoints * 0.5f ? L.T("wrap.bit_loose") : L.T("wrap.wrap_fell_apart");
            }
            float q = _foldScore[0] + _foldScore[1];
            _info.text = L.T("hud.folds", new object[] { q.ToString("0.#") + "/" + FlapCount })
                + "    " + L.T("hud.fish", new object[] { KeptCount + "/" + PieceCount })
                + "    " + L.T("hud.time", new object[] { Mathf.CeilToInt(Mathf.Max(0f, TimeLimit - _time)) })
                + "    " + verdict;
        }

        public bool IsFinished { get { return _finished; } }

        /// <summary>
        /// Needs half the maximum points once finished. Example with 3 pieces: folds 1 + 0.5 and
        /// two wrapped give 3.5 of 5, enough.
        /// </summary>
        public bool Succeeded { get { return _finished && Points >= MaxPoints * 0.5f; } }

        public float Points
        {
            get
            {
                // After a full roll, pieces that could not be placed count as kept, so the maximum
                // stays reachable.
                return _foldScore[0] + _foldScore[1] + KeptCount
                    + (_finished && _roll >= 1f ? Mathf.Max(0, PieceCount - _pieces.Count) : 0);
            }
        }

        /// <summary>
        /// Two folds worth 1 each plus one point per piece.
        /// </summary>
        public float MaxPoints { get { return MaxQuestions; } }

        /// <summary>
        /// Restores the cursor before props and overlay objects are removed.
        /// </summary>
        public void Dispose()
        {
            if (_cursor != null) _cursor.Hide = false;
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The dash images go with the root; only the lists are emptied here.
            _dash[0].Clear();
            _dash[1].Clear();
        }

        #endregion
    }
}
