/*
 * Runs a timed drag-and-drop step in which shuffled ingredient props on a tray must be dropped
 * onto a rod prop in a fixed, repeated order. TryCreate builds the rod and tray props through
 * Setup. Build frames the camera and creates the UI, Begin starts the clock, and Tick does nothing
 * until Build has made the root. Each Tick maps the mouse into root space, animates pieces, and
 * sends drags through HandleDrag to TryAdd, which either snaps a piece into the next slot and
 * scores it or counts a mistake. Finish freezes the result reported by IsFinished, Succeeded,
 * Points and MaxPoints, and Dispose removes the props and UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace CookingQTE {
// Table step: the prepared ingredients (repeated) lie shuffled on a tray
// and are dragged by mouse onto a wooden skewer in the prepared order.
public class SkewerStep : IMinigameStep, IGhostDemo {
    /// <summary>
    /// TryAdd finishes the step as failed once _mistakes reaches this, so a single wrong drop ends
    /// the run.
    /// </summary>
    private const int MaxMistakes = 1;

    private readonly Studio _studio;
    private readonly SurfaceScene _table;
    /// <summary>
    /// World-space rod endpoints and length; _stickLen is also the scale for drag lift, slot
    /// spacing and the return tolerances.
    /// </summary>
    private StudioProp _stick;
    private Vector3 _stickA;
    private Vector3 _stickB;
    private float _stickLen;

    private GameObject _root;
    private RectTransform _rootRT;
    private ResultMarks _marks;
    private Image _stickZone;       // the strip at the foot of stick
    private Image _nextMark;        // pulsing target spot
    private Text _info;
    private Text _message;
    private HudBar _clock;
    private bool _running;
    private bool _finished;
    private bool _success;
    /// <summary>
    /// Index in _order of the ingredient expected next; it is also the count of placed pieces and
    /// the index of the strip slot to fill.
    /// </summary>
    private int _next;
    private int _mistakes;
    /// <summary>
    /// Sum of 1 or 0.6 per correct placement, reported as Points.
    /// </summary>
    private float _score;
    /// <summary>
    /// Seconds until the message is cleared; counted down in Tick.
    /// </summary>
    private float _messageT;

    private static readonly Color StickFallback =
        new Color(0.55f, 0.38f, 0.2f, 1f);

    /// <summary>
    /// Per-prop state on the tray; SnapT below zero means no snap animation is running, and
    /// HomeCenter is the bounds centre that missed or released pieces fly back to.
    /// </summary>
    private class Piece {
        public CauldronStepDef Def;
        public StudioProp Prop;
        public Vector3 HomeCenter;
        public bool OnStick;
        public bool Returning;
        public float ReturnT;
        public float Shake;
        public float SnapT = -1f;
        public Vector3 SnapFrom, SnapTo, ScaleFrom, ScaleTo;
    }

    // Pieces laid out in a tray, one row per up to four pieces,
    // placed in shuffled order
    private readonly List<CauldronStepDef> _order =
        new List<CauldronStepDef>();
    /// <summary>
    /// One entry per tray prop, in shuffled tray order; the order to place them comes from _order.
    /// </summary>
    private readonly List<Piece> _pieces = new List<Piece>();
    private readonly List<Image> _stripSlots = new List<Image>();
    private readonly List<Text> _stripMarks = new List<Text>();
    /// <summary>
    /// _timeLeft counts down from TimeLimit; _lastLeft holds its value at the last correct
    /// placement so TryAdd can measure the pace gap.
    /// </summary>
    private float _timeLeft = TimeLimit;
    private float _lastLeft = TimeLimit;
    private float _endDelay = -1f;        // >=0 once last piece is placed
    private Piece _drag;
    private Vector2 _mouse;               // screen point in root space
    /// <summary>
    /// Piece currently moved by the demo; it is put back home when the demo switches to another
    /// piece or ends.
    /// </summary>
    private Piece _ghostPiece;
    private const float CameraPitch = 60f;  // viewing angle, degrees
    private const float ViewFill = 0.9f; // stick fills the view
    private const float CameraBlend = 0.6f;
    private const float StickLength = 0.8f;
    private const float StickZ = -0.22f;
    private const float StickLift = 0.06f;
    private const float StickThickness = 0.018f;
    private const float PieceOnStick = 0.85f;
    private const float TrayZ = 0.18f;
    private const float TrayDepth = 0.45f;
    private const float PieceFill = 0.7f;     // pieces on tray: small
    private const float DragLift = 0.12f;     // carried pieces lift this much
    private const float SnapTime = 0.25f;     // seconds moving to the stick
    private const float ReturnSpeed = 12f;     // misplaced pieces fly back
    private const float DropDistance = 45f;  // stick hit-zone in pixels
    private const float AreaSize = 420f;     // studio area inside the scene
    private const float AreaY = 0f;
    private const float StripIcon = 34f;  // ingredient strip icons
    /// <summary>
    /// Expression-bodied, so each read re-evaluates Easy and Tier; the constructor, Setup and Begin
    /// all read Repeat separately.
    /// </summary>
    public static int Repeat => Easy.I(2, 1);
    private static float TimeLimit => Easy.F(Tier.Time(18f), 120f);
    private static float GoldPace => Tier.Time(2.2f);

    private SkewerStep(
        Studio studio, SurfaceScene table, List<CauldronStepDef> prepOrder) {
        _studio = studio;
        _table = table;
        // prepOrder repeated Repeat times, e.g. A,B,C with Repeat 2 gives A,B,C,A,B,C; Setup
        // builds the tray mix the same way, so the two lists have equal length.
        for (int r = 0; r < Repeat; r++)
            _order.AddRange(prepOrder);
    }

    /// <summary>
    /// Returns null on null or empty input, or when Setup fails or throws; props added before the
    /// failure are removed, so a caller only ever receives a fully built step.
    /// </summary>
    public static SkewerStep TryCreate(
        Studio studio, SurfaceScene table, List<CauldronStepDef> prepOrder) {
        if (studio == null || table == null || prepOrder == null
            || prepOrder.Count == 0) return null;
        var step = new SkewerStep(studio, table, prepOrder);
        try {
            if (step.Setup(prepOrder)) return step;
        } catch (System.Exception e) {
            Jotunn.Logger.LogWarning(
                "[ChefsKiss] Şiş sahnesi kurulamadı: " + e);
        }
        step.RemoveProps();
        return null;
    }

    /// <summary>
    /// Returns false on a degenerate surface, a refused rod, an ingredient without a prefab, or a
    /// piece that cannot be added or fitted. Example: sz.x of 2 gives a rod 1.6 long spanning
    /// c.x±0.8, raised 1.6 × 0.06 = 0.096 above the surface centre.
    /// </summary>
    private bool Setup(List<CauldronStepDef> prepOrder) {
        Vector3 c = _table.SurfaceCenter;
        Vector3 sz = _table.SurfaceSize;
        if (sz.x <= 0.01f || sz.z <= 0.01f) return false;
        // Stick lies along the X axis of the table
        _stickLen = sz.x * StickLength;
        float y = c.y + _stickLen * StickLift;
        float z = c.z + sz.z * StickZ;
        _stickA = new Vector3(c.x - _stickLen * 0.5f, y, z);
        _stickB = new Vector3(c.x + _stickLen * 0.5f, y, z);

        // Plain scene wood: a Cube scaled into a rod (vanilla Wood item
        // material), exact endpoints and thickness
        var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Thickness is 1.8% of the length with a 0.004 floor, e.g. 0.0288 for a 1.6 rod.
        float thick = Mathf.Max(0.004f, _stickLen * StickThickness);
        bar.transform.position = (_stickA + _stickB) * 0.5f;
        // A unit cube is stretched along its local Y to the rod length; turning 90° about Z lays
        // that Y axis along world X, between the two endpoints.
        bar.transform.rotation =
            Quaternion.Euler(0f, 0f, 90f); // X axis
        bar.transform.localScale = new Vector3(
            thick, _stickLen, thick);
        var barR = bar.GetComponent<MeshRenderer>();
        // Reuses the Wood item's shared material when found; otherwise a new flat-coloured
        // Sprites/Default material is assigned.
        Material wood = FindWoodMaterial();
        if (wood != null) barR.sharedMaterial = wood;
        else barR.material = MakeFallbackMaterial();
        barR.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
        // If the studio does not accept the object, the bar is destroyed here and Setup fails.
        _stick = _studio.AddObject(bar, "SkewerStick");
        if (_stick == null) {
            Object.Destroy(bar);
            return false;
        }

        // Shuffled mix of the prepared ingredients for the tray
        var mix = new List<CauldronStepDef>();
        for (int r = 0; r < Repeat; r++) mix.AddRange(prepOrder);
        // Fisher-Yates shuffle; Random.Range with ints excludes the upper bound, so k + 1 lets an
        // item stay in place.
        for (int k = mix.Count - 1; k > 0; k--) {
            int pick = Random.Range(0, k + 1);
            var tmp = mix[k]; mix[k] = mix[pick]; mix[pick] = tmp;
        }

        // Tray layout on the table: up to four pieces per row,
        // rows centred
        int total = mix.Count;
        // Example: 6 pieces give 4 columns and 2 rows, and the second row holds 2 pieces centred
        // under the first.
        int cols = Mathf.Min(4, total);
        int rows = Mathf.CeilToInt(total / (float)cols);
        float traySpan = sz.x * StickLength;
        float trayDepthZ = sz.z * TrayDepth;
        float cellX = traySpan / cols;
        float cellZ = trayDepthZ / rows;
        float trayZnear = c.z + sz.z * TrayZ;

        for (int i = 0; i < total; i++) {
            CauldronStepDef def = mix[i];
            if (def.Ingredient == null) return false;
            int row = i / cols, col = i % cols;
            int rowCount = Mathf.Min(cols, total - row * cols);
            // Columns are centred on c.x per row: with rowCount 2, col 0 sits at −0.5 cellX and
            // col 1 at +0.5 cellX.
            float px = c.x + (col - (rowCount - 1) * 0.5f) * cellX;
            // Rows are spaced evenly across a band TrayDepth deep centred on trayZnear, with row 0
            // at the largest z.
            float pz = trayZnear + trayDepthZ * 0.5f
                - (row + 0.5f) * cellZ;
            // Spawned one unit above the surface; SetBottomCenter lowers it after rotating and
            // scaling so the changed bounds neither float nor sink.
            Vector3 spot = new Vector3(px, c.y + 1f, pz);
            var pieceRef = _studio.AddPrefab(
                def.Ingredient.gameObject, _studio.ToLocal(spot),
                Quaternion.identity, "SkewerPiece");
            if (pieceRef == null) return false;
            // Fitted to 70% of the smaller cell side so neighbouring pieces do not overlap.
            if (!LayFlatAndFit(pieceRef,
                    Mathf.Min(cellX, cellZ) * PieceFill)) {
                _studio.RemoveProp(pieceRef);
                return false;
            }
            SetBottomCenter(pieceRef,
                new Vector3(px, c.y + 0.005f, pz));
            _pieces.Add(new Piece {
                Def = def,
                Prop = pieceRef,
                HomeCenter = pieceRef.GetBounds().center,
            });
        }
        return true;
    }

    /// <summary>
    /// Returns the first non-null shared material among the Wood prefab's mesh renderers, inactive
    /// children included, or null when the prefab or a material is not found.
    /// </summary>
    internal static Material FindWoodMaterial() {
        GameObject wood = Studio.FindItemPrefab("Wood", null);
        if (wood == null) return null;
        foreach (var mr in wood.GetComponentsInChildren<MeshRenderer>(true))
            if (mr != null && mr.sharedMaterial != null)
                return mr.sharedMaterial;
        return null;
    }

    private static Material MakeFallbackMaterial() {
        var mat = new Material(Shader.Find("Sprites/Default"));
        mat.color = StickFallback;
        return mat;
    }

    /// <summary>
    /// Used both after a failed setup and from Dispose; it clears the piece list and drops the rod
    /// reference.
    /// </summary>
    private void RemoveProps() {
        if (_studio == null) return;
        foreach (var it in _pieces)
            if (it.Prop != null) _studio.RemoveProp(it.Prop);
        _pieces.Clear();
        _studio.RemoveProp(_stick);
        _stick = null;
    }

    // Prefabs are laid flat (thinnest bounds axis turned upright)
    // and scaled to `size` across the top plane
    private static bool LayFlatAndFit(StudioProp prop, float size) {
        Transform root = prop.Root.transform;
        Bounds b = prop.GetBounds();
        if (b.size == Vector3.zero) return false;
        if (b.size.x < b.size.y && b.size.x <= b.size.z) {
            root.rotation =
                Quaternion.Euler(0f, 0f, 90f) * root.rotation;
        } else if (b.size.z < b.size.y && b.size.z < b.size.x) {
            root.rotation =
                Quaternion.Euler(90f, 0f, 0f) * root.rotation;
        }
        b = prop.GetBounds();
        float max = Mathf.Max(0.005f,
            Mathf.Max(b.size.x, b.size.z));
        float factor = Mathf.Clamp(size / max, 0.02f, 50f);
        root.localScale = root.localScale * factor;
        return true;
    }

    /// <summary>
    /// Moves the root so the bounds' bottom sits at point.y and its horizontal centre at point.x,
    /// point.z.
    /// </summary>
    private static void SetBottomCenter(StudioProp prop, Vector3 point) {
        Bounds b = prop.GetBounds();
        prop.Root.transform.position += new Vector3(
            point.x - b.center.x, point.y - b.min.y,
            point.z - b.center.z);
    }

    /// <summary>
    /// Moves the root by the offset between the bounds centre and point, so the visible centre
    /// lands on point whatever the pivot is.
    /// </summary>
    private static void SetCenter(StudioProp prop, Vector3 point) {
        prop.Root.transform.position +=
            point - prop.GetBounds().center;
    }

    // World slot i on the stick, evenly spaced
    private Vector3 SlotWorld(int i) {
        float t = 0.04f + (0.92f / _order.Count) * (i + 0.5f);
        return Vector3.Lerp(_stickA, _stickB, t);
    }

    /// <summary>
    /// 85% of the slot spacing, e.g. 1.6 × 0.92 / 6 × 0.85 ≈ 0.209 for a 1.6 rod and 6 slots.
    /// </summary>
    private float SlotSize =>
        (_stickLen * 0.92f / _order.Count) * PieceOnStick;

    /// <summary>
    /// Camera distance is set so the larger of half the rod span (+10%) and half the surface depth
    /// (+20%) fills the half field of view, enlarged by 1/ViewFill. The camera sits back along its
    /// 60° pitched forward axis from the surface centre.
    /// </summary>
    public void Build(Transform parent) {
        _root = new GameObject("SkewerStep",
            typeof(RectTransform));
        _root.transform.SetParent(parent, false);
        _rootRT = (RectTransform)_root.transform;

        Vector3 c = _table.SurfaceCenter;
        Vector3 sz = _table.SurfaceSize;
        float halfAngle = Studio.DefaultFov * Mathf.Deg2Rad * 0.5f;
        float dist = Mathf.Max(sz.x * 0.5f * StickLength * 1.1f,
            sz.z * 0.5f * 1.2f) / ViewFill / Mathf.Tan(halfAngle);
        Quaternion rot = Quaternion.Euler(CameraPitch, 0f, 0f);
        _studio.SetArea(new Vector2(AreaSize, AreaSize),
            new Vector2(0f, AreaY));
        _studio.SetShot(
            new StudioShot {
                Position = c - rot * Vector3.forward * dist,
                Rotation = rot,
                Fov = Studio.DefaultFov,
                BackdropDistance = dist + 6f,
            },
            CameraBlend);
        _studio.Show();

        // Drop zone along the stick (lights up while dragging)
        GameObject zone = UIFactory.CreateImage(_root.transform,
            new Color(1f, 1f, 1f, 0f), Vector2.one, Vector2.zero);
        _stickZone = zone.GetComponent<Image>();
        _stickZone.raycastTarget = false;
        // Pulsing target spot at the next free stick position
        GameObject nm = UIFactory.CreateImage(_root.transform,
            new Color(1f, 0.85f, 0.3f, 0.35f),
            new Vector2(14f, 14f), Vector2.zero);
        _nextMark = nm.GetComponent<Image>();
        _nextMark.raycastTarget = false;

        // Strip under the table: prepared ingredient icons
        float stripY = -232f;
        // Slots are 40 px wide on a 44 px pitch. Example with 6 slots: width 254, centres from
        // −110 to +110, so the strip is centred.
        float stripW = _order.Count * 44f - 10f;
        for (int i = 0; i < _order.Count; i++) {
            float sx = -stripW / 2f + 17f + i * 44f;
            GameObject sl = UIFactory.CreateImage(_root.transform,
                new Color(0f, 0f, 0f, 0.45f),
                new Vector2(40f, 40f),
                new Vector2(sx, stripY));
            UIFactory.StyleSlot(sl);
            // Icons start empty; TryAdd fills placed slots and Finish shows the missing ones
            // greyed.
            _stripSlots.Add(UIFactory.CreateIcon(_root.transform, null,
                new Vector2(StripIcon, StripIcon),
                new Vector2(sx, stripY)));
            _stripMarks.Add(UIFactory.CreateText(_root.transform, "",
                15, TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.6f),
                new Vector2(sx, stripY),
                new Vector2(44f, 24f)));
        }

        _info = UIFactory.CreateText(_root.transform, "", 20,
            TextAnchor.MiddleCenter,
            Color.white, new Vector2(0f, stripY - 33f),
            new Vector2(480f, 30f));
        _clock = new HudBar(_root.transform,
            new Vector2(0f, 228f), 300f, 12f,
            HudBar.GoodFill, null, null).AddClock();
        _message = UIFactory.CreateText(_root.transform, "", 22,
            TextAnchor.MiddleCenter,
            Color.white, new Vector2(0f, 190f),
            new Vector2(480f, 30f));
        _message.fontStyle = FontStyle.Bold;
        // Called once here so the zone and texts are laid out before the first Tick.
        UpdateZone();
        UpdateInfo();
    }

    /// <summary>
    /// Starts the countdown and shows the intro message, with the Repeat count, for 1.5 seconds.
    /// </summary>
    public void Begin() {
        _running = true;
        ShowMessage(L.T("skewer.skewer_them_order_prepared", Repeat),
            Color.white, 1.5f);
    }

    /// <summary>
    /// The mouse is mapped first so animation, dragging and zone highlighting all use this frame's
    /// position. Pieces keep animating after Finish so returning pieces still settle.
    /// </summary>
    public void Tick(float deltaTime) {
        if (_root == null) return;
        // Screen-to-root-space mapping scales with anything that
        // resizes the scene root
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _rootRT, Input.mousePosition, null, out _mouse);
        UpdatePieces(deltaTime);
        if (_messageT > 0f) {
            _messageT -= deltaTime;
            // After Finish the text is kept and no longer cleared.
            if (_messageT <= 0f && !_finished) _message.text = "";
        }
        if (_running && !_finished) {
            _timeLeft -= deltaTime;
            HandleDrag(deltaTime);
            // Once every piece is placed, the linger delay takes priority over the timeout, so a
            // run completed just before time runs out still succeeds.
            if (_endDelay >= 0f) {
                _endDelay -= deltaTime;
                if (_endDelay < 0f) Finish(true);
            } else if (_timeLeft <= 0f) {
                _timeLeft = 0f;
                Finish(false);
            }
        }
        UpdateZone();
        UpdateInfo();
    }

    // Demo cycles pieces: lift from the tray, carry above the stick;
    // the piece returns to its spot between cycles.
    public void GhostTick(float t, float dt, GhostHand hand) {
        if (_root == null) return;
        const float cy = 2.3f;
        int cyc = Mathf.FloorToInt(t / cy);
        float ct = GhostHand.Loop(t, cy);

        List<Piece> free = _pieces.FindAll(
            x => !x.OnStick && x.Prop != null);
        if (free.Count == 0) return;
        Piece it = free[cyc % free.Count];
        if (_ghostPiece != it) {
            RestoreGhostPiece();
            _ghostPiece = it;
        }
        Vector3 aboveStick = (_stickA + _stickB) * 0.5f
            + Vector3.up * (_stickLen * DragLift);
        Vector2 home = _studio.WorldToUI(it.HomeCenter);
        Vector2 driver = _studio.WorldToUI(aboveStick);

        // u runs 0→1 over the 1.1 s carry and is held at 0 before and 1 after it.
        bool carrying = ct >= 0.5f && ct < 1.6f;
        float u = carrying ? (ct - 0.5f) / 1.1f
            : (ct < 0.5f ? 0f : 1f);
        Vector2 pos = ct < 0.5f
            ? home + new Vector2(40f, -40f) * (1f - ct / 0.5f)
            : GhostHand.Ease(home, driver, u);
        Vector3 pp = carrying
            ? Vector3.Lerp(it.HomeCenter, aboveStick, u * u * (3f - 2f * u))
            : it.HomeCenter;
        SetCenter(it.Prop, pp);
        hand.Set(_rootRT, pos, carrying);
    }

    /// <summary>
    /// Returns the demo piece to its tray spot unless it has been placed on the rod meanwhile.
    /// </summary>
    private void RestoreGhostPiece() {
        Piece it = _ghostPiece;
        _ghostPiece = null;
        if (it != null && !it.OnStick && it.Prop != null)
            SetCenter(it.Prop, it.HomeCenter);
    }

    public void GhostEnd() {
        RestoreGhostPiece();
    }

    /// <summary>
    /// A press picks a piece; while it is held, the piece eases toward the mouse projected onto a
    /// plane DragLift × rod length above the surface. k = 1 − exp(−25·dt) keeps the easing
    /// frame-rate independent, about 0.34 per frame at 60 fps. On release, a drop near the rod goes
    /// to TryAdd and any other drop flies back home.
    /// </summary>
    private void HandleDrag(float dt) {
        if (_drag == null && Input.GetMouseButtonDown(0)) {
            _drag = PickPiece();
        }
        if (_drag != null) {
            Vector3 target;
            if (MouseOnPlane(_table.SurfaceCenter.y
                    + _stickLen * DragLift, out target)) {
                Piece it = _drag;
                Bounds b = it.Prop.GetBounds();
                float k = 1f - Mathf.Exp(-dt * 25f);
                SetCenter(it.Prop, Vector3.Lerp(b.center, target, k));
            }
            if (!Input.GetMouseButton(0)) {
                Piece it = _drag;
                _drag = null;
                if (NearStick(_mouse)) TryAdd(it);
                else { it.Returning = true; it.ReturnT = 0f; }
            }
        }
    }

    // Nearest piece under the cursor: bounds projected to screen,
    // pick nearest within their radius
    private Piece PickPiece() {
        Piece best = null;
        float bestDist = float.MaxValue;
        foreach (var it in _pieces) {
            if (it.OnStick || it.Prop == null) continue;
            Bounds b = it.Prop.GetBounds();
            Vector2 cUI = _studio.WorldToUI(b.center);
            Vector2 rUI = _studio.WorldToUI(b.center
                + Vector3.right * b.extents.x);
            float rad = Mathf.Max(24f,
                Vector2.Distance(cUI, rUI) * 1.1f);
            float d = Vector2.Distance(_mouse, cUI);
            if (d <= rad && d < bestDist) {
                bestDist = d;
                best = it;
            }
        }
        if (best != null) { best.Returning = false; best.ReturnT = 0f; }
        return best;
    }

    /// <summary>
    /// Treats the root-space mouse as lying in the AreaSize square centred at (0, AreaY), e.g.
    /// (210, 0) maps to viewport (1, 0.5). Returns false when the ray is nearly parallel to the
    /// plane or hits it behind the camera.
    /// </summary>
    private bool MouseOnPlane(float planeY, out Vector3 point) {
        point = Vector3.zero;
        Vector2 vp = (_mouse - new Vector2(0f, AreaY))
            / AreaSize + new Vector2(0.5f, 0.5f);
        Ray ray = _studio.ViewportRay(vp);
        if (Mathf.Abs(ray.direction.y) < 0.001f) return false;
        float d = (planeY - ray.origin.y) / ray.direction.y;
        if (d <= 0f) return false;
        point = ray.origin + ray.direction * d;
        return true;
    }

    // The stick spans across the view at an angle - it's drop-zone if
    // the cursor is within DropDistance of it (in screen space)
    private bool NearStick(Vector2 p) {
        Vector2 a = _studio.WorldToUI(_stickA);
        Vector2 b = _studio.WorldToUI(_stickB);
        Vector2 ab = b - a;
        float t = Mathf.Clamp01(
            Vector2.Dot(p - a, ab) / Mathf.Max(0.01f, ab.sqrMagnitude));
        return Vector2.Distance(p, a + ab * t) <= DropDistance;
    }

    /// <summary>
    /// Matches by Ingredient reference, so any tray piece of the expected ingredient fits the slot.
    /// A correct piece is scaled so its largest side becomes SlotSize (factor clamped 0.2–5) and
    /// moved there over SnapTime by UpdatePieces. The _next bound check keeps drops after the last
    /// slot from indexing past _order.
    /// </summary>
    private void TryAdd(Piece it) {
        if (_next < _order.Count && _order[_next].Ingredient
                == it.Def.Ingredient) {
            it.OnStick = true;
            it.Returning = false;
            Bounds from = it.Prop.GetBounds();
            float maxDim = Mathf.Max(from.size.x,
                Mathf.Max(from.size.y, from.size.z));
            float factor = Mathf.Clamp(
                SlotSize / Mathf.Max(0.005f, maxDim), 0.2f, 5f);
            it.SnapT = 0f;
            it.SnapFrom = from.center;
            it.SnapTo = SlotWorld(_next);
            it.ScaleFrom = it.Prop.Root.transform.localScale;
            it.ScaleTo = it.ScaleFrom * factor;
            // The strip slot for this position now shows the placed ingredient's icon at full
            // colour.
            Image slot = _stripSlots[_next];
            slot.sprite = it.Def.Icon;
            slot.color = Color.white;
            slot.preserveAspect = true;
            _stripMarks[_next].text = "";
            _next++;
            Vector2 ui = _studio.WorldToUI(from.center);
            // Pace is the time since the previous correct placement (or the start), not since the
            // drag began. A gap within GoldPace scores 1, otherwise 0.6, so Points
            // always stays at or below MaxPoints.
            bool gold = (_lastLeft - _timeLeft) <= GoldPace;
            _score += gold ? 1f : 0.6f;
            if (gold) Juice.Golden(_root.transform, ui, it.Def.Icon);
            else Juice.Good(_root.transform, ui, it.Def.Icon, false);
            _lastLeft = _timeLeft;
            Sfx.Play(SfxKind.Stab, 1f, 0.08f);
            if (_next >= _order.Count) {
                // _next has already been advanced, so this triggers after the final slot is
                // filled; Tick finishes the step successfully once the delay runs out.
                _endDelay = 0.55f;   // linger, then finish
                return;
            }
        } else {
            // A wrong drop shakes the piece sideways while it flies home and shows the wrong-order
            // message; with MaxMistakes at 1 this also finishes the step.
            _mistakes++;
            it.Shake = 0.4f;   // wrong spot: shake, relax back
            Sfx.Play(SfxKind.Miss, 1f, 0.08f);
            it.Returning = true;
            it.ReturnT = 0f;
            ShowMessage(L.T("cauldronassemble.wrong_order"),
                new Color(1f, 0.45f, 0.4f), 0.9f);
            if (_mistakes >= MaxMistakes) Finish(false);
        }
    }

    /// <summary>
    /// The dragged piece is skipped because HandleDrag moves it. Snapping uses cubic ease-out, e.g.
    /// t = 0.5 gives e = 0.875, and the scale and position move together.
    /// </summary>
    private void UpdatePieces(float dt) {
        foreach (var it in _pieces) {
            if (it.Prop == null || it == _drag) continue;
            if (it.SnapT >= 0f) {
                it.SnapT += dt;
                float t = Mathf.Clamp01(it.SnapT / SnapTime);
                float e = 1f - Mathf.Pow(1f - t, 3f);
                it.Prop.Root.transform.localScale =
                    Vector3.Lerp(it.ScaleFrom, it.ScaleTo, e);
                SetCenter(it.Prop,
                    Vector3.Lerp(it.SnapFrom, it.SnapTo, e));
                if (t >= 1f) it.SnapT = -1f;
                continue;
            }
            // The shake offsets the aim by up to 1% of the rod length and decays over its 0.4 s.
            // The return ends, with a hard set to home, once within 1% of the rod length with the
            // shake done, or after 0.8 s in any case.
            if (!it.OnStick && it.Returning) {
                it.Shake = Mathf.Max(0f, it.Shake - dt);
                float shakeX = it.Shake > 0f
                    ? Mathf.Sin(it.Shake * 60f) : 0f;
                it.ReturnT += dt;
                Vector3 cur = it.Prop.GetBounds().center;
                Vector3 aim = it.HomeCenter
                    + Vector3.right * shakeX * _stickLen * 0.01f;
                Vector3 next = Vector3.Lerp(cur, aim,
                    1f - Mathf.Exp(-dt * ReturnSpeed));
                SetCenter(it.Prop, next);
                if (Vector3.Distance(next, it.HomeCenter)
                        < _stickLen * 0.01f && it.Shake <= 0f
                    || it.ReturnT > 0.8f) {
                    SetCenter(it.Prop, it.HomeCenter);
                    it.Returning = false;
                    it.ReturnT = 0f;
                }
            }
        }
    }

    /// <summary>
    /// The box follows the projected rod, 20 px longer than it and 90 px tall, which is twice
    /// DropDistance, and is rotated to the rod's screen angle. It turns green while a dragged piece
    /// is in drop range, is faint while dragging elsewhere, and is invisible otherwise.
    /// </summary>
    private void UpdateZone() {
        if (_stickZone == null) return;
        Vector2 a = _studio.WorldToUI(_stickA);
        Vector2 b = _studio.WorldToUI(_stickB);
        Vector2 ab = b - a;
        var rt = _stickZone.rectTransform;
        rt.sizeDelta = new Vector2(ab.magnitude + 20f, 90f);
        rt.anchoredPosition = (a + b) * 0.5f;
        rt.localRotation = Quaternion.Euler(0f, 0f,
            Mathf.Atan2(ab.y, ab.x) * Mathf.Rad2Deg);
        bool dragging = _drag != null && !_finished;
        bool near = dragging && NearStick(_mouse);
        _stickZone.color = near
            ? new Color(0.45f, 0.95f, 0.4f, 0.2f)
            : new Color(1f, 1f, 1f, dragging ? 0.08f : 0f);
        // Pulsing target at the next free stick spot
        bool showNext = !_finished && _next < _order.Count;
        _nextMark.gameObject.SetActive(showNext);
        if (showNext) {
            _nextMark.rectTransform.anchoredPosition =
                _studio.WorldToUI(SlotWorld(_next));
            // Alpha swings between 0.05 and 0.45; unscaled time keeps it pulsing even when the
            // time scale is zero.
            float pulse = 0.25f + 0.2f
                * Mathf.Sin(Time.unscaledTime * 6f);
            _nextMark.color = new Color(1f, 0.85f, 0.3f, pulse);
        }
    }

    private void ShowMessage(string text, Color color, float seconds) {
        _message.text = text;
        _message.color = color;
        _messageT = seconds;
    }

    /// <summary>
    /// The clock shows the fraction of TimeLimit left. When ResultMarks is enabled, the marks are
    /// created once at the info position, the info text moves 30 px down and stays empty, and the
    /// marks show progress and mistakes instead.
    /// </summary>
    private void UpdateInfo() {
        if (_clock != null)
            _clock.Set(Mathf.Clamp01(
                _timeLeft / Mathf.Max(0.01f, TimeLimit)));
        if (_info == null) return;
        if (_finished) { _info.text = ""; return; }
        if (ResultMarks.Enabled && _order.Count > 0) {
            if (_marks == null) {
                var infoRT = _info.rectTransform;
                _marks = new ResultMarks(_root.transform,
                    infoRT.anchoredPosition, _order.Count,
                    MaxMistakes, true);
                infoRT.anchoredPosition += new Vector2(0f, -30f);
            }
            _marks.Sync(_next, 0, 0, _mistakes);
            _marks.Tick(Time.deltaTime);
            _info.text = "";
            return;
        }
        _info.text = L.T("hud.skewered", _next + " / " + _order.Count)
            + "    "
            + L.T("hud.mistakes", "<color="
                + (_mistakes > 0 ? "#FF8080" : "#FFFFFF") + ">"
                + _mistakes + " / " + MaxMistakes + "</color>")
            + "    "
            + L.T("hud.time", L.T("hud.seconds",
                Mathf.Max(0f, _timeLeft).ToString("0.0")));
    }

    /// <summary>
    /// Runs only once. A piece still being dragged is sent back home, and the unplaced slots show
    /// their expected icons at 40% alpha.
    /// </summary>
    private void Finish(bool success) {
        if (_finished) return;
        _finished = true;
        _running = false;
        _success = success;
        if (_drag != null) { _drag.Returning = true; _drag = null; }
        for (int i = _next; i < _order.Count; i++) {
            _stripSlots[i].sprite = _order[i].Icon;
            _stripSlots[i].color =
                new Color(1f, 1f, 1f, 0.4f);
            _stripSlots[i].preserveAspect = true;
            _stripMarks[i].text = "";
        }
    }

    public bool IsFinished => _finished;
    public bool Succeeded => _finished && _success;
    public float Points => _score;
    /// <summary>
    /// Each of the _order.Count placements scores at most 1, so Points never exceeds this.
    /// </summary>
    public float MaxPoints => _order.Count;

    /// <summary>
    /// Removes the rod and piece props, then destroys the UI root if Build created it.
    /// </summary>
    public void Dispose() {
        RemoveProps();
        if (_root != null) Object.Destroy(_root);
    }
}
}
