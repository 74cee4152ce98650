using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Egg crack. The pan is real where it can be: the engine's own cauldron_ext_pot is cast, its best pan-shaped
    /// part is kept and its handle shortened; otherwise a frying pan is built in code. Tap once, inside the green,
    /// and the egg strikes the rim: the shell is cut single-plane by MeshSlicer (or two half shells are built), then
    /// Q and E open it, one after the other, and the yolk drops into the pan. Missing the green late shatters the
    /// egg, and the shell bits have to be picked out of the pan.
    /// </summary>
    public class EggCrackStep : IMinigameStep, IGhostDemo
    {
        enum Phase { Tap, Open, Pick, Drop, Done }
        public const int Questions = 2;
        static float FillTime { get { return Easy.F(Tier.Pace(0.85f), 2f); } }
        /// <summary>The green band sits around 0.54 on the gauge; its half width comes from Tier.Tol.</summary>
        static float GreenLo { get { return 0.54f - GreenHalf; } }
        static float GreenHi { get { return 0.54f + GreenHalf; } }
        /// <summary>
        /// The clamp keeps the green band between 0.14 and 0.94 on the gauge however the tier
        /// scales it.
        /// </summary>
        static float GreenHalf { get { return Mathf.Clamp(Easy.F(Tier.Tol(0.21f), 0.30f), 0.08f, 0.40f); } }
        /// <summary>The gold middle of the green band.</summary>
        static float GoldHalf { get { return GreenHalf * 0.30f; } }
        static float QeTime { get { return Easy.F(Tier.Time(1.1f), 4f); } }
        /// <summary>A key pressed in the last quarter of its window counts as perfect.</summary>
        const float QePerfectFrac = 0.25f;
        const float FailOpenScore = 0.3f;
        static readonly KeyCode[] QeKeys = { KeyCode.Q, KeyCode.E };
        static readonly string[] QeNames = { "Q", "E" };
        /// <summary>Horizontal offset of the Q and E caps from the egg on screen.</summary>
        const float QeGap = 130f;
        static float OpenMax { get { return Easy.F(Tier.Tol(500f), 2000f); } }
        const float CapSize = 58f;
        const float RingFar = 44f;
        const float RingNear = 4f;
        const float EggIconSize = 40f;
        const float EggIconX = -26f;
        const float OpenNeed = 80f;
        static float EggTime { get { return Easy.F(Tier.Time(10f), 60f); } }
        static float PickTime { get { return Easy.F(Tier.Time(4f), 12f); } }
        const float PickRadius = 30f;
        const float StrikeTime = 0.08f;
        /// <summary>The frying pan part picked when the config field is empty.</summary>
        const string FixedPan = "PotsNPanDestruction.010_Cube.013";
        static string ForcedPan
        {
            get { string s = Plugin.EggPanPart != null ? (Plugin.EggPanPart.Value ?? "").Trim() : ""; return s.Length > 0 ? s : FixedPan; }
        }
        const bool _panFlip = false;
        /// <summary>How the hand-built half shells are cut.</summary>
        const int ShellLat = 10, ShellLon = 8;
        /// <summary>Tilt of each half once the shell is fully open.</summary>
        const float HalfTilt = 70f;
        const float WorldPanFill = 0.6f;
        const float WorldEggFrac = 0.22f;
        const int MinPanVerts = 40;
        const float WorldPanLift = 0.02f;
        const float WorldZoom = 0.45f;
        const float PanFrac = 0.42f;
        const float EggFrac = 0.42f;
        const float LiftFrac = 0.7f;
        const float RimInset = 0.88f;
        const float RestAbove = 0.55f;
        const float RestShiftX = -0.12f;
        const float WorldRestFront = 0.15f;
        const float WorldRestShiftX = 0f;
        const float HandleKeep = 0.5f;
        const float YolkSize = 0.5f;
        const float YolkPuff = 0.65f;
        const float ShellBitSize = 0.24f;
        const float ReturnTime = 0.25f;
        const float CameraPitch = 32f;
        const float CameraPadding = 1.05f;
        const float CameraBlend = 0.6f;
        const float AreaSize = 440f;
        const float AreaY = -10f;
        const float GaugeX = 250f;
        const float GaugeY = 10f;
        const float GaugeW = 30f;
        const float GaugeH = 300f;

        static readonly string[] PanWords = { "pan", "copper", "bronze", "brass", "ladle", "skillet", "fry" };
        static readonly string[] NotPanWords = { "wood", "plank", "shelf", "board", "beam", "rack", "hook", "table", "bracket", "spoon", "ladle", "knife" };

        readonly Studio _studio;
        readonly SurfaceScene _table;
        readonly ItemDrop _egg;

        // World mode: pan, egg and shell halves sit at the cooking pot's mouth in the real world. _origin is the
        // pot's mouth and _mouthR its radius. _world decides every instantiation path once: in world mode layer 0,
        // in studio mode layer 3.
        readonly bool _world;
        readonly WorldView _view;
        Vector3 _origin;
        float _mouthR;
        /// <summary>Yaw that turns the scene to face the view horizontally; identity in the studio.</summary>
        Quaternion _yaw = Quaternion.identity;
        StudioProp _pan;
        StudioProp _eggProp;
        GameObject _eggPivot;
        GameObject _halfL, _halfR;
        GameObject _yolk;
        GameObject _pool;
        Material _yolkMat, _whiteMat;
        readonly List<GameObject> _bits = new List<GameObject>();
        readonly List<Mesh> _madeMeshes = new List<Mesh>();
        bool _codePan;

        Vector3 _rim;            // left lip of the pan, where the egg strikes, bounces and shatters
        Vector3 _bowl;           // centre of the bowl, at the pan's top
        Vector3 _eggRest;        // the raised egg's centre
        Vector3 _eggContact;     // the lowered egg touches the rim
        float _diam, _eggH;
        float _bowlY;

        GameObject _root;
        RectTransform _fill, _line;
        RectTransform _openTrack, _openMark;
        RectTransform _eggIcon;
        readonly Image[] _qeBg = new Image[2];
        readonly Image[] _qeRing = new Image[2];
        readonly Image[] _qeTarget = new Image[2];
        readonly Text[] _qeLabel = new Text[2];
        readonly List<Image> _bitRings = new List<Image>();
        HudBar _clock;
        ResultMarks _marks;
        UIParticles _particles;
        Vector2 _mouse, _prevMouse;

        float _swing;
        float _flashT = -1f;
        int _flashKey = -1;
        Color _flashColor;
        int _qeFirst, _qeStage;
        float _qeT, _qeScore, _sepGoal;

        bool _running, _finished;
        Phase _phase;
        float _p;
        /// <summary>
        /// -1 means no strike is running; otherwise this is its progress from 0 to 1.
        /// </summary>
        float _strikeT = -1f, _strikeP;
        /// <summary>
        /// 1 means the egg is at rest; less than 1 means it is still rising back from the rim.
        /// </summary>
        float _bounce, _returnT = 1f;
        float _timeLeft, _pickLeft;
        float _sep;
        float _dropT;
        bool _yolkBroken;

        // Result hold after the end, in both modes, so the outcome stays visible for a moment.
        float _endT = -1f;
        /// <summary>Seconds the result stays on screen before the step counts as finished.</summary>
        const float ResultHold = 0.9f;

        float _score;
        int _gold, _good, _bad;

        static readonly Color WhiteColor = new Color(0.96f, 0.95f, 0.9f);
        static readonly Color PanColor = new Color(0.16f, 0.15f, 0.14f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.29f), Good = new Color(0.49f, 0.91f, 0.49f), Bad = new Color(1f, 0.47f, 0.4f);
        static readonly Color CapIdle = new Color(0.1f, 0.08f, 0.06f, 0.85f), ActiveCap = new Color(0.96f, 0.94f, 0.88f, 1f);

        EggCrackStep(Studio studio, SurfaceScene table, ItemDrop egg)
        {
            _studio = studio;
            _table = table;
            _egg = egg;
        }

        EggCrackStep(WorldView view, Vector3 mouth, float radius, ItemDrop egg)
        {
            _view = view;
            _world = true;
            _origin = mouth;
            _mouthR = radius;
            _egg = egg;
            // The scene faces back along the view's axis flattened to the ground. A view looking
            // straight down has no horizontal part, so it falls back to forward.
            Vector3 f = view != null ? -view.Axis : Vector3.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
            _yaw = Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        /// <summary>
        /// The world constructor. Returns null whenever the pan or the egg cannot be built; the caller then plays
        /// the minigame in the studio instead.
        /// </summary>
        internal static IMinigameStep TryCreateWorld(WorldView view, Vector3 mouth, float radius, ItemDrop egg)
        {
            if (view == null || egg == null) return null;
            var step = new EggCrackStep(view, mouth, radius, egg);
            try
            {
                if (step.Setup())
                {
                    // This must run after Setup, because Setup measures the pan's extents along
                    // world x and z and places the bowl, rim and egg from them before anything is
                    // turned.
                    step.ApplyWorldTurn();
                    Log.Info("[ChefsKiss] Yumurta kırma: DÜNYADA kuruldu (kazan ağzı " + mouth + ", yarıçap " + radius.ToString("0.00") + ")");
                    return step;
                }
                Jotunn.Logger.LogWarning("[ChefsKiss] Yumurta kırma (dünyada) kurulamadı: tava ya da yumurta kopyası olmadı, stüdyoya dönülüyor");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Yumurta kırma (dünyada) kurulamadı: " + e); }
            // Anything built before the failure is removed, so the studio fallback starts from an
            // empty scene.
            step.RemoveProps();
            return null;
        }

        /// <summary>World mode turns the whole pan around the pot's mouth by the view's yaw.</summary>
        void ApplyWorldTurn()
        {
            if (!_world || _pan == null) return;
            var t = _pan.Root.transform;
            t.SetPositionAndRotation(W(t.position), WR(t.rotation));
        }

        /// <summary>The helpers below let the same call sites build a studio prop or a world one.</summary>
        StudioProp AddPrefabAt(GameObject prefab, Vector3 pos, string name)
        {
            if (!_world) return _studio.AddPrefab(prefab, _studio.ToLocal(pos), Quaternion.identity, name);
            var r = Studio.CreateWorldVisual(prefab, pos, Quaternion.identity, "CookingQTE_" + name);
            if (r == null) return null;
            // Colliders are removed so the copy does not block anything in the world.
            foreach (var h in r.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(h);      // the copy must not be solid
            foreach (var b in r.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(b);     // a prefab may carry physics: no falling mid-cook
            return new StudioProp { Name = name, Root = r };
        }
        StudioProp AddObjectAt(GameObject go, string name)
        {
            if (!_world) return _studio.AddObject(go, name);
            foreach (var h in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(h);
            go.name = "CookingQTE_" + name;
            return new StudioProp { Name = name, Root = go };
        }
        void RemoveAt(StudioProp p)
        {
            if (p == null) return;
            if (!_world)
            {
                if (_studio != null) _studio.RemoveProp(p);
                return;
            }
            if (p.Root != null) UnityEngine.Object.Destroy(p.Root);                                          // the caller still owns its references
        }
        /// <summary>Loose built bits (the halves, the yolk, the pool) parent here.</summary>
        Transform PropRoot { get { return _world ? null : _studio.Root; } }

        int Lyr { get { return _world ? 0 : Studio.Layer; } }

        /// <summary>
        /// Scene points are worked out in an unrotated frame and turned about _origin by _yaw only
        /// where they are placed. _rim, _bowl, _eggRest and _eggContact stay unrotated and must go
        /// through W before use. In the studio W passes points through unchanged.
        /// </summary>
        Vector3 W(Vector3 v) { return _world ? _origin + _yaw * (v - _origin) : v; }

        Quaternion WR(Quaternion q) { return _world ? _yaw * q : q; }

        /// <summary>
        /// In the world the surface width is chosen so the pan, which takes PanFrac of it, spans
        /// WorldPanFill of the mouth's diameter. With a radius of 0.5, SurfW is about 1.43 and the
        /// pan is 0.6 across.
        /// </summary>
        float SurfW { get { return _world ? _mouthR * 2f * WorldPanFill / PanFrac : _table.SurfaceSize.x; } }

        Vector3 SurfC { get { return _world ? _origin + Vector3.up * WorldPanLift : _table.SurfaceCenter; } }

        /// <summary>Returns null whenever the pan or the egg cannot be built.</summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop egg)
        {
            if (studio == null || table == null || egg == null) return null;
            var step = new EggCrackStep(studio, table, egg);
            try { if (step.Setup()) return step; }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Yumurta kırma kurulamadı: " + e); }
            step.RemoveProps();
            return null;
        }

        bool Setup()
        {
            if (!BuildRealPan() && !BuildCodePan()) return false;
            // Scale the pan so its z extent fills a share of the surface, then seat it on the surface centre.
            var t = _pan.Root.transform;
            Bounds b = _pan.GetBounds();
            float size = Mathf.Max(0.001f, b.size.z);
            // Scale multiplies the current scale. The 0.001 floor keeps a flat or empty pan from
            // dividing by zero.
            t.localScale *= SurfW * PanFrac / size;
            Vector3 c = _world ? _origin + Vector3.up * WorldPanLift : _table.SurfaceCenter;
            b = _pan.GetBounds();
            // The pan's lowest point lands 0.004 above the surface centre, with its middle over
            // the centre.
            t.position += new Vector3(c.x - b.center.x, c.y + 0.004f - b.min.y, c.z - b.center.z);
            b = _pan.GetBounds();          // now the pan's true extents in place
            _diam = b.size.z;
            // The bowl is round, so its diameter is the z extent and anything longer on x is
            // handle. For example, x 1.4 and z 0.8 give a 0.6 handle, and the bowl centre sits 0.3
            // toward -x from the middle.
            float handle = Mathf.Max(0f, b.size.x - _diam);                                                    // long x side minus the round bowl
            // The handle lengthens x, so the bowl's centre sits half the handle back from the middle.
            _bowl = new Vector3(b.center.x - handle * 0.5f, b.max.y, b.center.z);
            // World mode: the bowl, not the whole pan, goes over the pot's mouth.
            if (_world)
            {
                // Only the horizontal offset is applied, so the pan keeps the height it was seated
                // at. _bowl moves with the pan so the two stay in step.
                Vector3 m = new Vector3(c.x - _bowl.x, 0f, c.z - _bowl.z);
                t.position += m;
                b = _pan.GetBounds();
                _bowl += m;
            }
            // This runs before any world turn, so the comparison along world +x matches the handle
            // side found above.
            ShortenHandle();
            b = _pan.GetBounds();
            // The floor height for the pool and bits is 30% up from the pan's lowest point.
            _bowlY = b.min.y + b.size.y * 0.3f;
            // The strike point is 88% of the radius out from the bowl centre, on the -x side.
            _rim = _bowl + Vector3.left * (_diam * 0.5f * RimInset);          // near lip, a little in from the bowl's edge

            // The egg is a copy of the real egg prefab, stood up on its longest axis.
            _eggProp = AddPrefabAt(_egg.gameObject, _rim + Vector3.up, "CrackEgg");
            // The egg is copied 1 unit above the rim; it is moved into place once its size is
            // known.
            if (_eggProp == null) return false;
            Vector3[] axes; float[] sz;
            if (Studio.GetMainAxes(_eggProp, out axes, out sz))
                _eggProp.Root.transform.rotation = Studio.AlignLongestAndMiddle(axes, sz, Vector3.up, Vector3.right);
            Bounds me = _eggProp.GetBounds();
            // Zero-size bounds mean the copy has nothing to measure, and the scale below would
            // fail.
            if (me.size == Vector3.zero) return false;
            // The egg's height becomes 22% of the pan's diameter in the world and 42% in the
            // studio. With a 0.6 pan in the world that is 0.132.
            _eggProp.Root.transform.localScale *= _diam * (_world ? WorldEggFrac : EggFrac) / Mathf.Max(0.001f, me.size.y);
            me = _eggProp.GetBounds();
            _eggH = me.size.y;
            // The egg's centre sits half its height plus 1% of the diameter above the rim, so its
            // base just meets the lip.
            _eggContact = _rim + Vector3.up * (_eggH * 0.5f + _diam * 0.01f);
            // In the world the raised egg is pushed toward the front instead of sideways.
            _eggRest = _bowl + new Vector3(_world ? WorldRestShiftX : _diam * RestShiftX, _diam * RestAbove + _eggH * 0.5f, _world ? -_diam * WorldRestFront : 0f);
            // The pivot sits at the egg's centre so tilting turns it in place; reparenting keeps
            // the egg's world pose.
            _eggPivot = MakeGo("EggPivot", me.center);
            _eggProp.Root.transform.SetParent(_eggPivot.transform, true);
            _eggPivot.transform.position = _eggRest;

            // The yolk takes a copy of the honey item's material.
            GameObject honey = Studio.FindItemPrefab("Honey");
            MeshRenderer hm = honey != null ? honey.GetComponentInChildren<MeshRenderer>(true) : null;
            // Without the honey item the yolk keeps the sphere primitive's own material.
            _yolkMat = hm != null && hm.sharedMaterial != null ? new Material(hm.sharedMaterial) { name = "CookingQTE_Yolk" } : null;

            Log.Info("[ChefsKiss] Yumurta kırma: tava " + (_pan.Name ?? "?") + ", çap " + _diam.ToString("0.00") + ", yumurta boyu " + _eggH.ToString("0.00"));
            return true;
        }

        GameObject MakeGo(string name, Vector3 world, Transform parent = null)
        {
            var go = new GameObject(name) { layer = Lyr };
            go.transform.SetParent(parent != null ? parent : PropRoot, false);
            go.transform.position = world;
            return go;
        }

        // --------------------------------------------------------------------------------------------------------- pan

        bool BuildRealPan()
        {
            _codePan = false;
            if (ZNetScene.instance == null) return false;
            GameObject prefab = null;
            // cauldron_ext_pot, by name.
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                string n = p.name.ToLowerInvariant();
                if (n.Contains("cauldron_ext") && n.Contains("pot")) { prefab = p; break; }
            }
            if (prefab == null) return false;

            // The whole prefab is copied 3 units above the surface while its parts are scored.
            // Everything but the chosen part is removed afterwards.
            StudioProp made = AddPrefabAt(prefab, SurfC + Vector3.up * 3f, "EggPots");
            if (made == null) return false;

            // Score every part by shape to find the frying pan among them.
            var rends = new List<MeshRenderer>();
            // A tiny start value keeps lens from dividing by zero when every part has zero size.
            float maxDim = 0.0001f;
            foreach (MeshRenderer m in made.Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = m.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                rends.Add(m);
                Vector3 s = Vector3.Scale(f.sharedMesh.bounds.size, m.transform.lossyScale);
                maxDim = Mathf.Max(maxDim, Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            }
            var scored = new List<KeyValuePair<float, MeshRenderer>>();
            var dbg = new Dictionary<MeshRenderer, string>();
            foreach (MeshRenderer m in rends)
            {
                MeshFilter f = m.GetComponent<MeshFilter>();
                Bounds w = f.sharedMesh.bounds;
                Vector3 s = Vector3.Scale(w.size, m.transform.lossyScale);
                float[] d = { Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z) };
                Array.Sort(d);                       // shortest, middle, longest
                if (d[2] <= 0 || d[1] <= 0) continue;
                string mat = m.sharedMaterial != null ? m.sharedMaterial.name : "";
                string hay = (m.gameObject.name + " " + mat).ToLowerInvariant();
                // The width ratio d[1]/d[2] separates a pan with its handle from a square or a long piece.
                float ratio = d[1] / d[2];
                float flat = 1f - d[0] / d[1];
                // Roundness peaks at a width ratio of 0.47 and reaches zero at 0.22 and 0.72. A
                // ratio of 0.6 gives 1 - 0.13 * 4 = 0.48.
                float round = Mathf.Clamp01(1f - Mathf.Abs(ratio - 0.47f) * 4f);
                float lens = d[2] / maxDim;                                              // large pieces win
                int verts = f.sharedMesh.vertexCount;
                // Without word or config bonuses a part scores at most about 2 + 1 + 0.3 + 1 =
                // 4.3, so the +100 below always wins when the named part exists.
                float sc = 2f * round + 1f * lens + 0.3f * flat + Mathf.Clamp01(verts / 300f);
                if (verts < MinPanVerts) sc -= 4f;            // a plain sheet or box
                if (ratio > 0.75f) sc -= 2f;         // square, no handle
                if (ratio < 0.2f) sc -= 2f;          // very long, a beam or shelf
                // Only the first matching word counts in each list. A name containing "ladle" hits
                // both lists and nets -4.
                foreach (string hw in NotPanWords) if (hay.Contains(hw)) { sc -= 5f; break; }
                foreach (string hw in PanWords) if (hay.Contains(hw)) { sc += 1f; break; }   // a pan, a nudge
                // Names are compared exactly, case included.
                if (!string.IsNullOrEmpty(ForcedPan) && m.gameObject.name == ForcedPan) sc += 100f;   // the config field's named part
                scored.Add(new KeyValuePair<float, MeshRenderer>(sc, m));
                dbg[m] = m.gameObject.name + " (" + mat + ") boyut=" + d[0].ToString("0.00") + "x" + d[1].ToString("0.00") + "x" + d[2].ToString("0.00")
                         + " oran=" + ratio.ToString("0.00") + " köşe=" + verts + " puan=" + sc.ToString("0.00");
            }
            if (scored.Count == 0) { RemoveAt(made); return false; }
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            // The highest score is always picked; the loop only logs up to 15 candidates.
            int pick = 0;
            for (int i = 0; i < scored.Count && i < 15; i++)
                Log.Info("[ChefsKiss] Yumurta tavası #" + i + (i == pick ? " (SEÇİLİ)" : "") + ": " + dbg[scored[i].Value]);
            MeshRenderer pot = scored[pick].Value;

            var holder = new GameObject("EggPan");
            Transform ht = holder.transform;
            Bounds pb = pot.bounds;
            // The holder is placed at the part's centre before the part is reparented with its
            // world pose kept. It must happen before the rest of the copy is removed, or the part
            // would go with it.
            ht.position = pb.center;                                 // holder at the part's centre before reparenting
            pot.transform.SetParent(holder.transform, true);
            RemoveAt(made);

            _pan = AddObjectAt(holder, "EggPan");
            if (_pan == null) return false;
            // Lay the pan flat: longest axis along x, middle along z.
            Vector3[] ea; float[] ez;
            if (!Studio.GetMainAxes(_pan, out ea, out ez)) return false;
            Quaternion he = Studio.AlignLongestAndMiddle(ea, ez, Vector3.right, Vector3.forward);
            _pan.Root.transform.rotation = Quaternion.identity * he;
            // Turn the pan around if its vertex mass lies on the +x side.
            var mf = pot.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
            {
                Vector3[] vs = mf.sharedMesh.vertices;
                if (vs.Length > 0)
                {
                    Vector3 com = Vector3.zero;
                    Matrix4x4 tl = pot.transform.localToWorldMatrix;
                    for (int i = 0; i < vs.Length; i++) com += tl.MultiplyPoint3x4(vs[i]);
                    com /= vs.Length;
                    // A half turn about y puts the vertex centroid on the -x side, which Setup
                    // treats as the bowl end.
                    if (com.x > _pan.GetBounds().center.x)
                        _pan.Root.transform.rotation = Quaternion.Euler(0f, 180f, 0f) * _pan.Root.transform.rotation;
                }
            }
            return true;
        }

        /// <summary>
        /// Shortens the pan's handle: the mesh is cloned and every vertex past the bowl's edge on +x is pulled
        /// halfway back toward it. Needs a readable mesh.
        /// </summary>
        void ShortenHandle()
        {
            if (_pan == null) return;
            MeshFilter mf = _pan.Root.GetComponentInChildren<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            if (!mf.sharedMesh.isReadable)
            {
                Log.Info("[ChefsKiss] Yumurta tavası: ağ okunamıyor, sap kısaltılamadı");
                return;
            }
            var lt = mf.transform;
            // Vertices past the bowl's far edge are pulled halfway back toward it. With the cut at
            // 0.3, a vertex at 0.7 moves to 0.5. The work is done in world space and written back
            // in local space.
            float cut = _bowl.x + _diam * 0.5f;            // the bowl's far edge, where the handle starts
            // The clone keeps the shared asset untouched. It is tracked so RemoveProps destroys
            // it.
            var m = UnityEngine.Object.Instantiate(mf.sharedMesh);
            m.name = "CookingQTE_ShortPan";
            var vs = m.vertices;
            for (int i = 0; i < vs.Length; i++)
            {
                Vector3 w = lt.TransformPoint(vs[i]);
                if (w.x <= cut) continue;                  // the bowl stays
                w.x = cut + (w.x - cut) * 0.5f;            // the handle is halved, y and z stay
                vs[i] = lt.InverseTransformPoint(w);
            }
            m.vertices = vs;
            m.RecalculateBounds();
            mf.sharedMesh = m;
            _madeMeshes.Add(m);
        }

        /// <summary>Hand-built frying pan: a flat cylinder with a thin cube handle on +x.</summary>
        bool BuildCodePan()
        {
            _codePan = true;
            var holder = new GameObject("EggPan");
            GameObject bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            bowl.transform.SetParent(holder.transform, false);
            // The cylinder primitive is 1 across and 2 tall, so the bowl is 0.18 tall. The 0.7
            // handle centred at 0.82 spans 0.47 to 1.17, starting just inside the 0.5 radius.
            bowl.transform.localScale = new Vector3(1f, 0.09f, 1f);
            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            handle.transform.SetParent(holder.transform, false);
            handle.transform.localScale = new Vector3(0.7f, 0.06f, 0.12f);
            handle.transform.localPosition = new Vector3(0.82f, 0.05f, 0f);
            // Dark pan colour on the primitives' own material copies
            foreach (Renderer rr in holder.GetComponentsInChildren<Renderer>())
                if (rr.material != null && rr.material.HasProperty("_Color")) rr.material.SetColor("_Color", PanColor);
            _pan = AddObjectAt(holder, "EggPan");
            Log.Info("[ChefsKiss] Yumurta kırma: tava kodla kuruldu");
            return _pan != null;
        }

        // --------------------------------------------------------------------------------------------------------- cleanup

        void RemoveProps()
        {
            ClearEggBits();
            RemoveAt(_eggProp); RemoveAt(_pan);
            if (_eggPivot != null) UnityEngine.Object.Destroy(_eggPivot);
            // Fields are cleared so a second call touches nothing already destroyed.
            _eggProp = _pan = null; _eggPivot = null;
            foreach (Mesh m in _madeMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            _madeMeshes.Clear();
            if (_yolkMat != null) UnityEngine.Object.Destroy(_yolkMat);
            _yolkMat = null;
            if (_whiteMat != null) UnityEngine.Object.Destroy(_whiteMat);     // the pool's own clone of the egg's material
            _whiteMat = null;
        }

        void ClearEggBits()
        {
            foreach (GameObject b in _bits) if (b != null) UnityEngine.Object.Destroy(b);
            _bits.Clear();
            if (_halfL != null) UnityEngine.Object.Destroy(_halfL);
            if (_halfR != null) UnityEngine.Object.Destroy(_halfR);
            if (_yolk != null) UnityEngine.Object.Destroy(_yolk);
            if (_pool != null) UnityEngine.Object.Destroy(_pool);
            _halfL = _halfR = _yolk = _pool = null;
        }

        // --------------------------------------------------------------------------------------------------------- build

        public void Build(Transform parent)
        {
            _root = new GameObject("EggCrackStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            // The studio shot frames the pan, the raised egg and the contact point; the world only zooms the view.
            Bounds wb = _pan.GetBounds();
            // The raised egg at the top of its swing is included so the shot never cuts it off.
            wb.Encapsulate(_eggRest + Vector3.up * (_diam * LiftFrac + _eggH));
            wb.Encapsulate(_eggContact);
            if (_world)
            {
                if (_view != null) _view.Zoom = WorldZoom;
            }
            else
            {
                _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
                _studio.SetShot(Studio.ShotSide(wb, CameraPitch, 0f, CameraPadding), CameraBlend);
                _studio.Show();
            }
            // Vertical gauge: too soft (bottom), green band with a gold middle, too hard (top).
            var gauge = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor, new Vector2(GaugeW, GaugeH), new Vector2(GaugeX, GaugeY));
            UIFactory.StyleTrack(gauge);
            Band(gauge.transform, 0f, GreenLo, new Color(0.45f, 0.38f, 0.3f, 0.9f));                      // too soft
            Band(gauge.transform, GreenLo, GreenHi, new Color(0.44f, 0.75f, 0.29f, 0.9f));                 // right
            float midBand = (GreenLo + GreenHi) * 0.5f;
            Band(gauge.transform, midBand - GoldHalf, midBand + GoldHalf, Juice.GoldBar);                  // right in the middle
            Band(gauge.transform, GreenHi, 1f, new Color(0.75f, 0.27f, 0.23f, 0.9f));                      // too hard: shatters
            _fill = BottomAnchor(UIFactory.CreateImage(gauge.transform, new Color(1f, 1f, 1f, 0.18f), new Vector2(24f, 0f), Vector2.zero));
            _line = BottomAnchor(UIFactory.CreateImage(gauge.transform, Color.white, new Vector2(40f, 3f), Vector2.zero));

            Image icon = UIFactory.CreateIcon(gauge.transform, UIFactory.GetItemIcon(_egg), new Vector2(EggIconSize, EggIconSize), Vector2.zero);
            icon.raycastTarget = false;
            _eggIcon = BottomAnchor(icon.gameObject);
            _eggIcon.pivot = new Vector2(0.5f, 0.5f);

            // Q and E caps, each with a shrinking timing ring and a target ring.
            float qeBase = Mathf.Lerp(62f, 102f, 0.25f);
            for (int i = 0; i < 2; ++i)
            {
                GameObject cap = UIFactory.CreateImage(_root.transform, CapIdle, new Vector2(CapSize, CapSize), Vector2.zero);
                UIFactory.AddOutline(cap, new Color(0f, 0f, 0f, 0.8f));
                _qeBg[i] = cap.GetComponent<Image>();
                _qeTarget[i] = PixelArt.Img(cap.transform, PixelArt.Ring, new Color(1f, 0.85f, 0.35f, 0.55f), new Vector2(qeBase, qeBase), Vector2.zero);
                _qeTarget[i].raycastTarget = false;
                _qeRing[i] = PixelArt.Img(cap.transform, PixelArt.Ring, Gold, new Vector2(102f, 102f), Vector2.zero);
                _qeRing[i].raycastTarget = false;
                _qeLabel[i] = UIFactory.CreateText(cap.transform, Pad.Cap(QeNames[i]), 30, TextAnchor.MiddleCenter, Color.white, Vector2.zero, new Vector2(CapSize, CapSize));
                _qeLabel[i].fontStyle = FontStyle.Bold;
                cap.SetActive(false);
            }
            // Labels above and below the gauge.
            UIFactory.CreateText(_root.transform, L.T("eggcrack.hard"), 15, TextAnchor.MiddleCenter, new Color(1f, 0.6f, 0.5f), new Vector2(250f, 174f), new Vector2(80f, 20f));
            UIFactory.CreateText(_root.transform, L.T("eggcrack.light"), 15, TextAnchor.MiddleCenter, new Color(0.85f, 0.78f, 0.66f), new Vector2(250f, -154f), new Vector2(80f, 20f));
            float openTop = -254f;
            // Opening track, kept hidden.
            var trackGo = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor, new Vector2(300f, 14f), new Vector2(0f, openTop));
            UIFactory.StyleTrack(trackGo);
            _openTrack = (RectTransform)trackGo.transform;
            var egg = (RectTransform)UIFactory.CreateImage(trackGo.transform, new Color(0.44f, 0.75f, 0.29f, 0.9f), new Vector2(196f, 8f), Vector2.zero).transform;
            egg.anchorMax = egg.anchorMin = new Vector2(0f, 0.5f);
            egg.pivot = new Vector2(0f, 0.5f);
            egg.anchoredPosition = new Vector2(3f, 0f);
            GameObject mark = UIFactory.CreateImage(trackGo.transform, Color.white, new Vector2(4f, 24f), Vector2.zero);
            _openMark = (RectTransform)mark.transform;
            _openMark.anchorMax = _openMark.anchorMin = new Vector2(0f, 0.5f);
            _openTrack.gameObject.SetActive(false);

            _clock = new HudBar(_root.transform, new Vector2(0f, 228f), 300f, 10f, HudBar.GoodFill, null, null).AddClock();

            // Caps were created before the track; sibling order brings them in front.
            for (int k = 0; k < 2; ++k)
                if (_qeBg[k] != null) _qeBg[k].transform.SetAsLastSibling();
            if (ResultMarks.Enabled)
                _marks = new ResultMarks(_root.transform, new Vector2(0f, openTop - 34f), Questions, 0, true);
            _particles = new UIParticles(_root.transform);
            _timeLeft = EggTime;
            UpdateOverlay();
        }

        static void Band(Transform gauge, float from, float to, Color c)
        {
            from = Mathf.Clamp01(from); to = Mathf.Clamp01(to);
            if (to <= from) return;
            // The gauge's inner height, 3 px in from the bottom.
            const float h = 294f;
            var img = BottomAnchor(UIFactory.CreateImage(gauge, c, new Vector2(24f, (to - from) * h), Vector2.zero));
            img.anchoredPosition = new Vector2(0f, 3f + from * h);
        }

        static RectTransform BottomAnchor(GameObject go)
        {
            var t = (RectTransform)go.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0f);
            t.pivot = new Vector2(0.5f, 0f);
            t.anchoredPosition = new Vector2(0f, 3f);
            return t;
        }

        public void Begin()
        {
            _running = true;
            _swing = 0f;
            _p = 0f;
            _strikeT = -1f;
            _prevMouse = _mouse;
        }

        Vector2 UI(Vector3 world)
        {
            if (!_world) return _studio.WorldToUI(world);
            Camera cam = Camera.main;
            if (cam == null || _root == null) return Vector2.zero;

            // The overlay is converted with a null camera, as screen-space overlay canvases are.
            // Without a main camera every point maps to the centre.
            Vector2 p; RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, (Vector2)cam.WorldToScreenPoint(world), null, out p);
            return p;
        }

        // --------------------------------------------------------------------------------------------------------- tick

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            // The mouse is read in _root's local space, the same space UI() returns, so pick
            // distances compare directly.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, (Vector2)Input.mousePosition, null, out _mouse);
            if (_running && !_finished) Play(dt);
            _prevMouse = _mouse;
            if (_endT >= 0f) _endT += dt;
            ApplyPose(dt);
            UpdateOverlay();
        }

        void Play(float dt)
        {
            // The egg clock runs during Tap and Open; running out there fails the rest of the step.
            if ((_phase == Phase.Tap || _phase == Phase.Open) && (_timeLeft -= dt) <= 0f) { _timeLeft = 0f; if (_phase == Phase.Tap) _bad++; _bad++; Sfx.Play(SfxKind.Miss, 0.6f, 0.08f); Finish(); return; }

            switch (_phase)
            {
                case Phase.Tap:
                    if (_strikeT >= 0f)
                    {
                        _strikeT += dt / StrikeTime;
                        // When the strike finishes, the gauge restarts from the bottom and the egg
                        // begins its return from the rim (_returnT 0 to 1).
                        if (_strikeT >= 1f) { _strikeT = -1f; _returnT = 0f; Judge(_strikeP); _p = 0f; _swing = 0f; }
                    }
                    else
                    {
                        _swing += dt / Mathf.Max(0.05f, FillTime);
                        // _swing grows by 1 every FillTime seconds, and PingPong turns it into a
                        // rise and fall. With FillTime 0.85 the marker tops out at 0.85 s and is
                        // back at the bottom at 1.7 s.
                        _p = Mathf.PingPong(_swing, 1f);
                        // The gauge value is fixed at the press; the strike then plays for
                        // StrikeTime before Judge sees it.
                        if (Input.GetMouseButtonDown(0)) { _strikeT = 0f; _strikeP = _p; }
                    }
                    break;

                case Phase.Open:
                    // At 320 units per second, the slide from 0 to OpenNeed (80) takes 0.25 s.
                    _sep = Mathf.MoveTowards(_sep, _sepGoal, dt * 320f);
                    _qeT -= dt;
                    // In stage 0 the first key is awaited; in stage 1 the other one.
                    int waiting = _qeStage == 0 ? _qeFirst : 1 - _qeFirst;
                    // From the second stage on, the first key has to stay down until the second is
                    // pressed.
                    if (_qeStage == 1 && !Pad.Key(QeKeys[_qeFirst]))                  // must be held down
                    {
                        QeFail(_qeFirst);                                    // letting go fails the opening
                        break;
                    }
                    // Wrong key while the first cap is still waiting.
                    if (_qeStage == 0 && Pad.KeyDown(QeKeys[1 - waiting]))
                    {
                        QeFail(1 - waiting);
                        break;
                    }
                    if (Pad.KeyDown(QeKeys[waiting]))
                    {
                        // The remaining time counts down, so a perfect press is a late one. With a
                        // 1.1 s window, only presses with 0.275 s or less left are perfect.
                        bool perfect = _qeT / Mathf.Max(0.01f, QeTime) <= QePerfectFrac;
                        _qeScore += perfect ? 1f : 0.6f;
                        Flash(waiting, perfect ? Gold : Good);
                        var cp = _qeBg[waiting].rectTransform.anchoredPosition;
                        if (perfect) _particles.Burst(cp, 10, Gold, 100f, 60f, 0.4f, 160f, 4f);
                        else _particles.Burst(cp, 8, Good, 90f, 60f, 0.4f, 160f, 4f);
                        Sfx.Play(SfxKind.Chop, 0.45f, 0.08f);
                        if (_qeStage == 0)                              // one opened, now the other
                        {
                            _qeStage = 1;
                            _qeT = QeTime;
                            // After the first key the halves part to 28 of 80, about 35% open.
                            _sepGoal = 28f;
                        }
                        else                                            // both opened
                        {
                            _sepGoal = OpenNeed;
                            // Each key adds 1 if perfect and 0.6 otherwise, so the opening is
                            // worth 0.6 to 1. For example, perfect then good gives 1.6 / 2 = 0.8.
                            Opened(true, _qeScore / 2f);
                        }
                    }
                    else if (_qeT <= 0f)
                    {
                        QeFail(waiting);
                    }
                    break;

                case Phase.Pick:
                    _pickLeft -= dt;
                    if (Input.GetMouseButtonDown(0))
                    {
                        for (int i = 0; i < _bits.Count; ++i)
                        {
                            GameObject b = _bits[i];
                            if (b == null || !b.activeSelf) continue;
                            Vector2 bp = UI(b.transform.position);
                            // Distances are in _root's local UI space, the same space as _mouse. A
                            // click removes at most one bit.
                            if (Vector2.Distance(_mouse, bp) <= PickRadius)
                            {
                                // Bits are hidden, not destroyed, so the count below and the rings
                                // go by activeSelf.
                                b.SetActive(false);
                                _particles.Burst(bp, 6, new Color(0.49f, 0.91f, 0.49f), 80f, 60f, 0.35f, 160f, 4f);
                                Sfx.Play(SfxKind.Pop, 0.5f, 0.08f);
                                break;
                            }
                        }
                    }
                    int left = 0;
                    foreach (GameObject b in _bits) if (b != null && b.activeSelf) left++;
                    if (left == 0)                                                // all bits out
                    {
                        _score += 0.5f; _good++;
                        Juice.Good(_root.transform, UI(W(_bowl)), UIFactory.GetItemIcon(_egg), true);
                        ToDrop();
                    }
                    else if (_pickLeft <= 0f)
                    {
                        _bad++;
                        Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
                        // Leaving bits behind costs a bad mark but still moves on to the drop.
                        ToDrop();                                                // whatever is left stays where it fell
                    }
                    break;

                case Phase.Drop:
                    _dropT += dt;
                    if (_dropT >= 0.7f) Finish();
                    break;
            }
        }

        // --------------------------------------------------------------------------------------------------------- taps

        void Judge(float p)
        {
            Vector2 crackAt = UI(W(_rim));

            // An early tap only bounces the egg. Nothing is scored, the phase stays Tap, and the
            // player may tap again while the clock lasts.
            if (p < GreenLo)                       // too early: the egg bounces off the rim
            {
                _bounce = 1f;
                Sfx.Play(SfxKind.Thud, 0.35f, 0.08f);
                return;
            }
            if (p > GreenHi)                       // too late: hard into the pan, it shatters, go and pick the pieces out
            {
                _bad++;
                Sfx.Play(SfxKind.Thud, 0.8f, 0.08f);
                _particles.Burst(crackAt, 14, new Color(1f, 0.47f, 0.4f), 140f, 100f, 0.5f, 240f, 5f);
                // The shatter path never calls Crack or Opened, so the step can score at most the
                // 0.5 from picking. That stays under the 1 that Succeeded needs.
                Shatter();
                return;
            }
            float mid = (GreenLo + GreenHi) * 0.5f;
            // The band's middle is always 0.54. With a half width of 0.21, green is 0.33 to 0.75
            // and gold is 0.477 to 0.603.
            bool golden = Mathf.Abs(p - mid) <= GoldHalf;
            _score += golden ? 1f : 0.6f;
            if (golden) { _gold++; Juice.Golden(_root.transform, crackAt, UIFactory.GetItemIcon(_egg)); }
            else { _good++; Juice.Good(_root.transform, crackAt, UIFactory.GetItemIcon(_egg), true); }

            Crack();
            _phase = Phase.Open;
            StartQE();
        }

        /// <summary>
        /// Cuts the egg in two along the view's horizontal axis with MeshSlicer; a model that cannot be cut gets two
        /// hand-built half shells instead.
        /// </summary>
        void Crack()
        {
            Sfx.Play(SfxKind.Chop, 0.5f, 0.08f);
            Vector3 pivot = _eggPivot.transform.position;
            _halfL = MakeGo("EggHalfL", pivot);
            _halfR = MakeGo("EggHalfR", pivot);
            _halfL.transform.rotation = _halfR.transform.rotation = WR(Quaternion.identity);
            bool cut = false;
            foreach (MeshRenderer rboard in _eggProp.Root.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter f = rboard.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                Transform lt = rboard.transform;
                // The cut plane's normal is the view's right, brought into the mesh's local space.
                Vector3 n = lt.localToWorldMatrix.transpose.MultiplyVector(_yaw * Vector3.right);
                // A zero-length normal would make an invalid plane, so it falls back to local x.
                if (n.sqrMagnitude < 1e-12f) n = Vector3.right;
                var plane = new Plane(n.normalized, lt.InverseTransformPoint(pivot));
                Vector3 ls = lt.lossyScale;
                float world = (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f;
                Mesh a, b;
                if (MeshSlicer.Slice(f.sharedMesh, plane, world / 0.05f, out a, out b))
                {
                    // Piece a goes to the right holder and piece b to the left one. Only readable
                    // meshes are cut; if none were, the shells below are built instead.
                    if (a != null) { _madeMeshes.Add(a); Piece(rboard, a, _halfR); cut = true; }
                    if (b != null) { _madeMeshes.Add(b); Piece(rboard, b, _halfL); cut = true; }
                }
            }
            if (!cut)
            {
                // The model cannot be cut: two half shells in the egg's own material and size.
                Bounds eb = _eggProp.GetBounds();
                Material shell = null;
                foreach (Renderer rr in _eggProp.Root.GetComponentsInChildren<Renderer>())
                    if (rr.sharedMaterial != null) { shell = rr.sharedMaterial; break; }
                Vector3 rad = eb.extents;
                ShellHalf(_halfL, pivot, rad, left: true, mat: shell);
                ShellHalf(_halfR, pivot, rad, left: false, mat: shell);
                Log.Info("[ChefsKiss] Yumurta kırma: model kesilemedi, kodla iki yarım kabuk");
            }
            // The source egg is hidden rather than destroyed, because MakePool and Shatter still
            // read its material.
            _eggProp.Root.SetActive(false);
        }

        /// <summary>One hand-built half shell: a double-sided half ellipsoid with a jagged crack edge.</summary>
        void ShellHalf(GameObject holder, Vector3 center, Vector3 rad, bool left, Material mat)
        {
            var v = new List<Vector3>(); var u = new List<Vector2>();
            // The left half covers longitude 90° to 270° (the x ≤ 0 side) and the right half
            // covers -90° to 90°.
            float lonStart = left ? Mathf.PI * 0.5f : -Mathf.PI * 0.5f;        // each half spans 180 degrees of longitude
            for (int i = 0; i <= ShellLat; ++i)
            {
                float phi = Mathf.PI * i / ShellLat;                            // pole to pole
                for (int j = 0; j <= ShellLon; ++j)
                {
                    // The two edge columns zigzag by row, which makes the crack line jagged.
                    float lon = lonStart + Mathf.PI * j / ShellLon;
                    float sh = Mathf.Sin(phi);
                    // The edge columns shift by +0.12 rad on even rows and -0.04 on odd ones,
                    // mirrored on the far edge, so the crack edge zigzags.
                    float serr = (j == 0 || j == ShellLon) ? (i % 2 == 0 ? 0.12f : -0.04f) : 0f;
                    float lon2 = lon + (j == 0 ? serr : (j == ShellLon ? -serr : 0f));


                    v.Add(new Vector3(rad.x * sh * Mathf.Cos(lon2), rad.y * Mathf.Cos(phi), rad.z * sh * Mathf.Sin(lon2)));
                    u.Add(new Vector2(j / (float)ShellLon, i / (float)ShellLat));
                }
            }
            int stride = ShellLon + 1;
            int ring = v.Count;
            var tri = new List<int>();
            for (int i = 0; i < ShellLat; ++i)
            {
                for (int j = 0; j < ShellLon; ++j)
                {
                    // The grid holds (10 + 1) x (8 + 1) = 99 vertices per face; each cell becomes
                    // two triangles.
                    int p = i * stride + j, q = p + 1, r = p + stride, s = r + 1;
                    tri.Add(p); tri.Add(q); tri.Add(r);
                    tri.Add(q); tri.Add(s); tri.Add(r);
                }
            }
            for (int i = 0; i < ring; ++i) { v.Add(v[i] * 0.96f); u.Add(u[i]); }   // interior face, slightly inset
            {
                int m = tri.Count;
                // The inner copy has reversed winding, so the inside of the shell shows from
                // within.
                for (int i = 0; i < m; i += 3) { tri.Add(tri[i] + ring); tri.Add(tri[i + 2] + ring); tri.Add(tri[i + 1] + ring); }
            }

            Mesh dome = new Mesh { name = "CookingQTE_EggShell" };
            dome.SetVertices(v); dome.SetUVs(0, u); dome.SetTriangles(tri, 0);
            dome.RecalculateNormals(); dome.RecalculateBounds(); _madeMeshes.Add(dome);
            var go = new GameObject("EggShell") { layer = Lyr };
            go.transform.SetParent(holder.transform, false);
            go.transform.position = center;
            // The shell is built around the pivot on the holder's axes and at world size, so the
            // holder adds no scale.
            go.transform.localRotation = Quaternion.identity;
            var f = go.AddComponent<MeshFilter>(); f.sharedMesh = dome;
            var rr = go.AddComponent<MeshRenderer>();
            if (mat != null) rr.sharedMaterial = mat;
        }

        /// <summary>A cut piece takes the source renderer's pose, scale and materials.</summary>
        static void Piece(Renderer src, Mesh mesh, GameObject holder)
        {
            var go = new GameObject("EggPiece");
            go.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            // The world scale is set before reparenting with the world pose kept, so the piece
            // keeps the source's size under the unscaled holder.
            go.transform.localScale = src.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            Material[] mats = src.sharedMaterials;
            // The slot count takes the larger of submeshes and materials, so no submesh is left
            // without a material.
            Material[] slots = new Material[Mathf.Max(mesh.subMeshCount, mats.Length)];
            for (int i = 0; i < slots.Length; ++i) slots[i] = i < mats.Length ? mats[i] : (mats.Length > 0 ? mats[0] : null);
            r.sharedMaterials = slots;                                  // extra submeshes reuse the first material
            go.transform.SetParent(holder.transform, true);
            go.layer = holder.layer;
        }

        /// <summary>Scores the opening, spills the yolk into the pan and moves on to the drop.</summary>
        void Opened(bool clean, float pts)
        {
            _yolkBroken = !clean;
            _score += pts;
            // Gold needs 0.99 or more, which only two perfect presses reach (2 / 2 = 1).
            if (clean && pts >= 0.99f) { _gold++; Juice.Golden(_root.transform, UI(W(_bowl)), UIFactory.GetItemIcon(_egg)); }
            else if (clean) { _good++; Juice.Good(_root.transform, UI(W(_bowl)), UIFactory.GetItemIcon(_egg), true); }
            else { _bad++; Sfx.Play(SfxKind.Squish, 0.6f, 0.08f); _particles.Burst(UI(W(_bowl)), 12, new Color(0.95f, 0.66f, 0.13f), 120f, 80f, 0.5f, 220f, 5f); }
            MakePool(_eggPivot.transform.position);
            ToDrop();
        }

        void StartQE()
        {
            _qeFirst = UnityEngine.Random.Range(0, 2);      // Q or E first, this round
            _qeStage = 0;
            _qeT = QeTime;
            _qeScore = 0f;
            _sep = _sepGoal = 0f;
            Sfx.Play(SfxKind.Pop, 0.3f, 0.08f);
        }

        void QeFail(int key)
        {
            Flash(key, Bad);
            Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
            _sepGoal = OpenNeed;
            Opened(false, FailOpenScore);
        }

        void Flash(int key, Color c) { _flashKey = key; _flashColor = c; _flashT = 0.3f; }

        /// <summary>Missed the green late: the egg shatters into the pan and the shell bits must be picked out.</summary>
        void Shatter()
        {
            _eggPivot.SetActive(false);
            _yolkBroken = true;
            MakePool(_eggPivot.transform.position);

            // Shell bits: small flattened spheres in the egg's own material
            Material shell = null;
            Renderer r1 = _eggProp.Root.GetComponentInChildren<Renderer>(true);
            if (r1 != null) shell = r1.sharedMaterial;
            // The upper bound is exclusive, so this gives 3 or 4 bits.
            int n = UnityEngine.Random.Range(3, 5);
            // Bits land within 55% of the bowl's radius from its centre.
            float reach = _diam * 0.5f * 0.55f;
            for (int i = 0; i < n; ++i)
            {
                GameObject chip = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider col = chip.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                chip.layer = Lyr;
                chip.transform.SetParent(PropRoot, true);
                Vector2 off = UnityEngine.Random.insideUnitCircle * reach;
                // Bit positions are built in the unrotated frame, so W is applied here.
                chip.transform.position = W(new Vector3(_bowl.x + off.x, _bowlY + _diam * 0.03f, _bowl.z + off.y));
                float s = _eggH * ShellBitSize;
                chip.transform.localScale = new Vector3(s, s * 0.3f, s * 0.8f);          // flattened
                chip.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-20f, 20f));
                MeshRenderer mr = chip.GetComponent<MeshRenderer>();
                if (mr != null && shell != null) mr.sharedMaterial = shell;
                _bits.Add(chip);
            }
            _phase = Phase.Pick;
            _pickLeft = PickTime;
        }

        /// <summary>The egg white spreads as a flattened sphere in the bowl; the yolk falls onto it from the egg.</summary>
        void MakePool(Vector3 from)
        {
            // The white uses an untextured, tinted clone of the egg's material.
            Material shell = null;
            Renderer e = _eggProp != null ? _eggProp.Root.GetComponentInChildren<Renderer>(true) : null;
            if (e != null) shell = e.sharedMaterial;
            _pool = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider poolCol = _pool.GetComponent<Collider>();
            if (poolCol != null) UnityEngine.Object.Destroy(poolCol);
            _pool.layer = Lyr;
            _pool.transform.SetParent(PropRoot, true);
            // Starts at zero size and grows in ApplyPose.
            _pool.transform.SetPositionAndRotation(W(new Vector3(_bowl.x, _bowlY, _bowl.z)), WR(Quaternion.identity));
            _pool.transform.localScale = Vector3.zero;
            MeshRenderer mr = _pool.GetComponent<MeshRenderer>();
            if (mr != null && shell != null)
            {
                _whiteMat = new Material(shell) { name = "CookingQTE_EggWhite" };
                if (_whiteMat.HasProperty("_MainTex")) _whiteMat.SetTexture("_MainTex", null);
                if (_whiteMat.HasProperty("_Color")) _whiteMat.SetColor("_Color", WhiteColor);
                mr.sharedMaterial = _whiteMat;
            }

            _yolk = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider yolkCol = _yolk.GetComponent<Collider>();
            if (yolkCol != null) UnityEngine.Object.Destroy(yolkCol);
            _yolk.layer = Lyr;
            _yolk.transform.SetParent(PropRoot, true);
            _yolk.transform.position = from;
            float yr = _eggH * 0.5f;
            // A broken yolk is wide and flat (1.4 by 0.25 of the half height); a whole one is
            // rounder (1 by 0.65).
            _yolk.transform.localScale = _yolkBroken ? new Vector3(yr * 1.4f, yr * 0.25f, yr * 1.4f) : new Vector3(yr, yr * 0.65f, yr);
            MeshRenderer ym = _yolk.GetComponent<MeshRenderer>();
            if (ym != null && _yolkMat != null) ym.sharedMaterial = _yolkMat;
        }

        void ToDrop()
        {
            _phase = Phase.Drop;
            _dropT = 0f;
            _openTrack.gameObject.SetActive(false);
        }

        void Finish()
        {
            if (_finished) return;
            _finished = true;
            _running = false;
            _phase = Phase.Done;
            _endT = 0f;
            // The ding needs 1.8 or more, for example a gold tap (1) plus a perfect and good
            // opening (0.8).
            if (_score >= Questions - 0.2f) Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
        }

        void ApplyPose(float dt)
        {
            if (_eggPivot == null) return;
            // The bounce runs from 1 to 0 in 1/3 s, and the sine makes a single hop of up to 10%
            // of the diameter.
            _bounce = Mathf.Max(0f, _bounce - dt * 3f);
            if (_returnT < 1f) _returnT = Mathf.Min(1f, _returnT + dt / ReturnTime);

            float b = Mathf.Sin(_bounce * Mathf.PI) * _diam * 0.1f;         // bounce off the rim
            Vector3 pos;
            float pSeg;
            if (_strikeT >= 0f)                                             // raised -> lowered onto the rim
            {
                pSeg = _strikeP * (1f - _strikeT);
                // Squaring the progress speeds the egg up on the way down. It starts from the
                // height it had at the tap.
                pos = Vector3.Lerp(_eggRest + Vector3.up * (_strikeP * _diam * LiftFrac), _eggContact, _strikeT * _strikeT);
            }
            else
            {
                pSeg = _p;
                Vector3 risen = _eggRest + Vector3.up * (_p * _diam * LiftFrac + b);
                // After a strike the egg eases back from the rim over 0.25 s toward its current
                // swing height.
                pos = _returnT < 1f ? Vector3.Lerp(_eggContact, risen, Mathf.SmoothStep(0f, 1f, _returnT)) : risen;
            }
            _eggPivot.transform.position = W(pos);
            // The tilt goes from -15° at the bottom of the gauge to +10° at the top.
            _eggPivot.transform.rotation = WR(Quaternion.Euler(0f, 0f, -15f + pSeg * 25f));                // the egg tilts as it rises
            // The halves move apart and tilt open as the shell opens.
            if (_halfL != null && _halfR != null)
            {
                float opened = Mathf.Clamp01(_sep / OpenNeed);
                // Past Open the halves are always shown fully apart, even when a failed press cut
                // the slide short.
                if (_phase == Phase.Drop || _phase == Phase.Done) opened = 1f;
                Vector3 c = _eggPivot.transform.position;
                // The pivot position is already in world space, so only the offset is turned by
                // _yaw. Each half moves up to 18% of the diameter.
                _halfL.transform.position = c + _yaw * Vector3.left * (_diam * 0.18f * opened);
                _halfR.transform.position = c + _yaw * Vector3.right * (_diam * 0.18f * opened);
                _halfL.transform.rotation = WR(Quaternion.Euler(0f, 0f, -HalfTilt * opened));
                _halfR.transform.rotation = WR(Quaternion.Euler(0f, 0f, HalfTilt * opened));
            }
            if (_yolk != null)
            {
                Vector3 yp = _yolk.transform.position;          // the yolk falls onto the bowl floor
                float settle = _bowlY + _eggH * 0.06f + _yolk.transform.localScale.y * 0.4f;
                // The yolk is held over the bowl centre and falls 3 diameters per second until it
                // rests just above the floor.
                if (yp.y > settle) _yolk.transform.position = W(new Vector3(_bowl.x, Mathf.Max(settle, yp.y - dt * _diam * 3f), _bowl.z));
            }
            if (_pool != null)
            {
                // The white grows to a flat patch across the bowl.
                Vector3 cap = new Vector3(_diam * 0.55f, _eggH * 0.06f, _diam * 0.45f);
                // The white grows at 2 diameters per second toward a patch 55% by 45% of the
                // diameter.
                _pool.transform.localScale = Vector3.MoveTowards(_pool.transform.localScale, cap, dt * _diam * 2f);
            }
        }

        void UpdateOverlay()
        {
            const float gh = 294f;
            float pp = _strikeT >= 0f ? _strikeP : _p;
            if (_fill) _fill.sizeDelta = new Vector2(24f, gh * pp + 4f - 4f);
            // The 3-pixel line is centred on the value, hence the half-height shift.
            if (_line) _line.anchoredPosition = new Vector2(0f, 3f + gh * pp - 1.5f);
            if (_eggIcon)
            {
                // The gauge's egg icon only shows while the tap is still to come.
                _eggIcon.gameObject.SetActive(_phase == Phase.Tap);
                _eggIcon.anchoredPosition = new Vector2(EggIconX, 3f + gh * pp);
            }

            if (_flashT > 0f) _flashT -= Time.deltaTime;
            // The caps show during Open and while a flash is still running.
            bool qeOn = _phase == Phase.Open || (_flashT > 0f && _flashKey >= 0);
            Vector2 eggUI = _eggPivot != null ? UI(_eggPivot.transform.position) : Vector2.zero;
            for (int i = 0; i < 2; ++i)
            {
                if (_qeBg[i] == null) continue;
                _qeBg[i].gameObject.SetActive(qeOn);
                if (!qeOn) continue;
                var cr = _qeBg[i].rectTransform;
                cr.anchoredPosition = eggUI + new Vector2(i == 0 ? -QeGap : QeGap, 0f);
                int cur = _qeStage == 0 ? _qeFirst : 1 - _qeFirst;
                bool active = _phase == Phase.Open && i == cur;
                bool done = _phase == Phase.Open && _qeStage == 1 && i == _qeFirst;
                bool flash = _flashT > 0f && _flashKey == i;
                // Precedence is flash, then the awaited key, then the held first key, then idle.
                _qeBg[i].color = flash ? _flashColor : active ? ActiveCap : done ? Good : CapIdle;
                _qeLabel[i].color = active || flash || done ? new Color(0.12f, 0.09f, 0.06f) : new Color(1f, 1f, 1f, 0.55f);
                _qeRing[i].gameObject.SetActive(active);
                _qeTarget[i].gameObject.SetActive(active);
                if (active)
                {
                    float frac = Mathf.Clamp01(_qeT / Mathf.Max(0.01f, QeTime));
                    float rsz = Mathf.Lerp(62f, 102f, frac);
                    _qeRing[i].rectTransform.sizeDelta = new Vector2(rsz, rsz);
                    _qeRing[i].color = frac <= QePerfectFrac ? Gold : Good;
                }
                cr.localScale = Vector3.one * (active ? 1.08f + 0.04f * Mathf.Sin(Time.time * 6f) : 1f);
            }

            // During Pick the clock shows the pick timer; otherwise it shows the egg clock.
            if (_clock != null) _clock.Set(_phase == Phase.Pick ? _pickLeft / Mathf.Max(0.01f, PickTime) : _timeLeft / Mathf.Max(0.01f, EggTime));

            int used = 0;
            if (_phase == Phase.Pick)
            {
                foreach (GameObject b in _bits)
                {
                    if (b == null || !b.activeSelf) continue;
                    // Rings are pooled and made on demand. Spare ones are hidden below and go away
                    // with _root.
                    if (used >= _bitRings.Count)
                    {
                        Image rr = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.82f, 0.29f), new Vector2(60f, 60f), Vector2.zero);
                        rr.raycastTarget = false;
                        _bitRings.Add(rr);
                    }
                    Image ring = _bitRings[used++];
                    ring.gameObject.SetActive(true);
                    ring.rectTransform.anchoredPosition = UI(b.transform.position);
                    ring.rectTransform.sizeDelta = Vector2.one * (PickRadius * 2f) * (1f + 0.06f * Mathf.Sin(Time.time * 6f));
                }
            }
            for (; used < _bitRings.Count; used++) _bitRings[used].gameObject.SetActive(false);
            if (_marks != null) { _marks.Sync(_gold + _good, _gold, _bad, 0); _marks.Tick(Time.deltaTime); }
        }

        // --------------------------------------------------------------------------------------------------------- ghost

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // The demo only drives the gauge while the real game has not started.
            if (_root == null || _running) return;
            float mid = (GreenLo + GreenHi) * 0.5f;
            float fill = FillTime * mid;
            // One loop is a 0.3 s pause, the fill up to the band's middle, the strike, and 0.9 s
            // of rest.
            float c = GhostHand.Loop(t, 0.3f + fill + StrikeTime + 0.9f);
            bool click = false;
            if (c < 0.3f) { _p = 0f; _strikeT = -1f; }
            else if (c < 0.3f + fill) { _p = (c - 0.3f) / FillTime; _strikeT = -1f; click = c > 0.3f + fill - 0.12f; }
            else if (c < 0.3f + fill + StrikeTime) { _strikeP = mid; _strikeT = (c - 0.3f - fill) / StrikeTime; }
            else { _strikeT = -1f; _p = 0f; }
            hand.Set((RectTransform)_root.transform, new Vector2(280f, -150f), click);
        }

        public void GhostEnd() { _p = 0f; _strikeT = -1f; }

        // --------------------------------------------------------------------------------------------------------- IMinigameStep

        /// <summary>Finished once the result has been on screen for ResultHold seconds.</summary>
        public bool IsFinished { get { return _finished && _endT >= ResultHold; } }
        /// <summary>
        /// Success needs 1 of the 2 points. Only a green tap plus any opening can reach it.
        /// </summary>
        public bool Succeeded { get { return _finished && _score >= 1f; } }
        public float Points { get { return _score; } }
        public float MaxPoints { get { return Questions; } }

        public void Dispose()
        {
            // The world zoom is set back before the props go.
            if (_world && _view != null) _view.Zoom = 0f;
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }
    }
}
