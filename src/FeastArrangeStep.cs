/*
 * Runs a plate-arranging minigame: it sets up a dish or feast prop in the studio scene, spawns
 * piles of food pieces beside it, then opens timed markers on the dish where the player must drop
 * a piece dragged from the matching pile. TryCreate builds the feast-prefab variant and
 * TryCreatePlate builds a dish from a cookware prefab part, or from a generated mesh if that
 * fails; a failed Setup removes whatever props were made. Build creates the UI overlay and camera
 * shot, and Begin starts play. From then on, Tick drives Play, which cycles marker, grab, drag and
 * drop, and ends the round through Resolve and Finish once PlaceCount results exist. Dispose
 * removes every prop and the overlay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE;

/* Tabağa diz: yığından eti alıp tabaktaki işaretin üstüne bırakıyorsun. İşaretin halkası
   zamanla küçülüyor; altın halkada 1, yeşilde 0,75, daha genişte 0,5 puan. */
public class FeastArrangeStep : IMinigameStep, IGhostDemo
{
    /// <summary>
    /// Number of markers in a round; Resolve calls Finish once this many results exist, and since
    /// one placement scores at most 1, it is also MaxPoints.
    /// </summary>
    public static int PlaceCount => Easy.I(Tier.Count(3, 4, 5), 2);
    /// <summary>
    /// Seconds a marker stays open; RingMul runs from RingStartMul to RingEndMul over this span,
    /// and Play counts the marker as a miss when it runs out.
    /// </summary>
    private static float MarkerTime => Easy.F(Tier.Time(3.2f), 30f);
    /// <summary>
    /// Drop tolerance in units of the arrangement radius _R; Play multiplies it by the current
    /// RingMul, so the accepted distance shrinks along with the ring.
    /// </summary>
    private static float PlaceTol => Easy.F(Tier.Tol(0.33f), 0.8f);
    /// <summary>
    /// Defaults to flipping when the config entry is absent; BuildDish then turns the chosen part
    /// 180 degrees about X after aligning it.
    /// </summary>
    private static bool DishFlip => Plugin.PlateFlip == null || Plugin.PlateFlip.Value;

    /// <summary>
    /// Distinct ingredients, in the same order as _pilePos; the pile a piece is grabbed from
    /// decides which item it is.
    /// </summary>
    private readonly List<ItemDrop> _items = new List<ItemDrop>();
    /// <summary>
    /// First item; Build uses it for the initial marker icon, and DishSourceMaterial falls back to
    /// it when there is no result item.
    /// </summary>
    private readonly ItemDrop _meat;
    private readonly bool _plateMode;
    /// <summary>
    /// Item shown on the dish after a successful plate-mode round (see WantsResult); null means
    /// nothing is shown.
    /// </summary>
    private readonly ItemDrop _result;
    private readonly List<Vector3> _pilePos = new List<Vector3>();
    /// <summary>
    /// Decorative pieces lying on the piles beside the dish; they are never moved onto the dish,
    /// only removed in RemoveProps.
    /// </summary>
    private readonly List<Bit> _piles = new List<Bit>();
    /// <summary>
    /// Pieces accepted onto the dish; NewMarker keeps new markers away from them, and ApplyPart
    /// re-places them when the plane changes.
    /// </summary>
    private readonly List<Bit> _bits = new List<Bit>();
    /// <summary>
    /// Renderers of the feast prefab, filled only in feast mode; ApplyPart toggles them so that
    /// either all of them or a single one is visible.
    /// </summary>
    private readonly List<MeshRenderer> _parts = new List<MeshRenderer>();
    /// <summary>
    /// _dish marks plate mode with a built dish; _codeDish marks that the dish is the generated
    /// mesh rather than a cookware part.
    /// </summary>
    private bool _dish, _codeDish;
    private StudioProp _resultProp;
    private bool _resultShown;
    /// <summary>
    /// Stays -1 when no reference meat could be measured, and SpawnPiece then scales by the longest
    /// side alone.
    /// </summary>
    private float _refArea = -1f; // geyik etinin alt yüzünün oranı
    /// <summary>
    /// _want indexes _items for the open marker; _wantStart is a random offset so the order of
    /// requested items varies between rounds.
    /// </summary>
    private int _want, _wantStart;
    /// <summary>
    /// _gapT counts down to the first and each following marker; _endT stays -1 until Finish and
    /// then counts seconds since the round ended.
    /// </summary>
    private float _gapT = 0.3f, _endT = -1f;
    private float _score;
    /// <summary>
    /// One entry per marker: 1, GreenScore or HalfScore for a hit and 0 for a timeout; _score is
    /// their running sum.
    /// </summary>
    private readonly List<float> _res = new List<float>();
    private StudioProp _feast;
    private readonly Studio _studio;
    private readonly SurfaceScene _table;
    private readonly GameObject _prefab;
    private FeastLevels _levels;
    private Vector3 _center, _pile;
    /// <summary>
    /// _planeY is the height pieces rest on over the dish and _R the radius of the area markers
    /// use; ApplyPart sets both, and scaling, tolerance and spacing all depend on _R.
    /// </summary>
    private float _planeY, _R;
    /// <summary>
    /// Piece being dragged; created on grab and either added to _bits or removed on release.
    /// </summary>
    private Bit _held;
    private bool _running, _finished, _markerOn;
    private Vector3 _markerP;
    private float _markerT;
    /// <summary>
    /// Points for the marker being resolved, handed to Resolve, which resets it.
    /// </summary>
    private float _last;
    private GameObject _root;
    private Image _ring, _icon, _pileRing, _goldRing;
    private UIParticles _particles;
    private HudBar _bar;
    private ResultMarks _marks;
    /// <summary>
    /// Mouse position in _root's local UI space, refreshed each Tick and used both for grabbing and
    /// for MousePlane.
    /// </summary>
    private Vector2 _mouse;
    private Mesh _codeMesh;
    /// <summary>
    /// Static, so the chosen feast part outlasts this step; -1 means the whole feast is shown.
    /// </summary>
    private static int _part = -1;
    /// <summary>
    /// Static offset into the ranked dish candidates; pressing the next-part key increments it, so
    /// later steps start from the last choice.
    /// </summary>
    private static int _dishIdx;
    private const float HalfScore = 0.5f;
    private const bool ShrinkRing = true;
    /// <summary>
    /// RingMul falls linearly from 3 to 0.8 over MarkerTime. It reaches GoldMul after (3 - 1.3) /
    /// 2.2 ≈ 77% of the time and GreenMul after (3 - 2.1) / 2.2 ≈ 41%, so an early drop scores 0.5,
    /// a mid drop 0.75 and a late drop 1.
    /// </summary>
    private const float RingStartMul = 3f, RingEndMul = 0.8f, GoldMul = 1.3f, GreenMul = 2.1f, GreenScore = 0.75f;
    /// <summary>
    /// MarkerGap is in seconds, MinSpacing is a fraction of _R between a new marker and placed
    /// pieces, and GrabRadius is in UI units around a pile's screen point.
    /// </summary>
    private const float MarkerGap = 0.35f, MinSpacing = 0.6f, GrabRadius = 56f;
    private const float ArrangeFill = 0.25f;
    private const string PlatePartName = "";
    private const float FeastFit = 0.8f, FeastDepthFit = 1.3f, FeastShiftX = -0.1f;
    private const float PileX = 0.42f;
    /// <summary>
    /// Fractions of the feast bounds height where the placement plane sits, for the whole feast and
    /// for a single part.
    /// </summary>
    private const float PlateHeightWhole = 0.3f, PlateHeightPart = 0.85f;
    private const float ArrangeWhole = 0.55f, ArrangePart = 0.7f;
    /// <summary>
    /// A piece's longest flat side targets _R * MeatSize; MaxLong caps narrow pieces to 2.2 times
    /// that, and HoldLift raises a dragged piece by that fraction of _R.
    /// </summary>
    private const float MeatSize = 1.5f, MaxLong = 2.2f, HoldLift = 0.12f;
    /// <summary>
    /// Copies per pile when there is a single item; several items get PilePiecesMulti copies each
    /// instead.
    /// </summary>
    private const int PileCount = 3;
    private const float CameraPitch = 58f, CameraPadding = 0.78f, CameraBlend = 0.6f;
    private const float ResultHold = 0.9f;
    private const KeyCode NextPartKey = KeyCode.N;
    private const int MaxPlateItems = 3;
    private const float PileSpacing = 0.3f;
    private const int PilePiecesMulti = 2;
    /// <summary>
    /// Dish is scaled to fit DishFit of the work width and DishDepthFit of the surface depth, then
    /// shifted by DishShiftX of the work width.
    /// </summary>
    private const float DishFit = 0.55f, DishShiftX = -0.04f, DishDepthFit = 0.85f;
    private const float DishPlaneH = 0.45f, DishArrange = 0.62f;
    /// <summary>
    /// Parts with fewer vertices than this lose 4 points in BuildDish.
    /// </summary>
    private const int DishMinVerts = 40;
    /// <summary>
    /// Used by ForcedDish when the config gives no name; a part with this exact name gets a
    /// 100-point bonus, which outranks every other score.
    /// </summary>
    private const string FixedDish = "PotsNPanDestruction.014_Cube.017";
    /// <summary>
    /// A part whose longest side exceeds this share of the largest part counts as the whole set and
    /// loses 10 points.
    /// </summary>
    private const float MaxDishOfSet = 0.5f;
    /// <summary>
    /// ResultDelay is the seconds after Finish before ShowResult runs; ResultExtra lengthens the
    /// finish hold when a result is shown.
    /// </summary>
    private const float ResultDelay = 0.5f, ResultExtra = 0.8f;
    /// <summary>
    /// UI rectangle of the 3D view: 560 wide, 440 tall, centred at (60, -10). MousePlane maps the
    /// mouse into viewport coordinates through it.
    /// </summary>
    private const float AreaSize = 440f, AreaY = -10f, AreaW = 560f, AreaX = 60f;
    private const float MarkerIconSize = 44f;

    private static readonly Color CodeDishColor = new Color(0.62f, 0.5f, 0.38f, 1f);
    private static readonly Color Good = new Color(0.49f, 0.91f, 0.49f, 1f);
    private static readonly Color Guide = new Color(1f, 0.95f, 0.84f, 0.85f);
    private static readonly Color Gold = new Color(1f, 0.82f, 0.29f, 1f);
    private static readonly Color Warn = new Color(1f, 0.65f, 0.29f, 1f);
    private static readonly Color Bad = new Color(1f, 0.47f, 0.4f, 1f);

    /// <summary>
    /// Piece in the scene, keeping the pose PlaceBit needs to put it back at P on the right plane.
    /// </summary>
    private class Bit
    {
        public StudioProp Prop;
        public Vector3 P;
        public bool OnPlate;
        /// <summary>
        /// Half the piece's height after scaling, so PlaceBit can rest its underside on the plane.
        /// </summary>
        public float HalfH;
        public Quaternion Rot;
        public Vector3 LocalCenter;
        public ItemDrop Item;
    }

    /// <summary>
    /// Expects a non-empty item list, since the first entry becomes _meat.
    /// </summary>
    private FeastArrangeStep(Studio studio, SurfaceScene table, GameObject prefab, List<ItemDrop> items, bool plateMode, ItemDrop result = null)
    {
        _result = result;
        _studio = studio;
        _table = table;
        _prefab = prefab;
        _items.AddRange(items);
        _meat = _items[0];
        _plateMode = plateMode;
    }

    /// <summary>
    /// Feast variant with a single item; null when any input is missing, no feast prefab is found
    /// or Setup fails.
    /// </summary>
    public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, string feastItem, ItemDrop meat)
    {
        if (studio == null || table == null || meat == null) return null;
        GameObject prefab = FeastTable.FindFeastPrefab(feastItem);
        if (prefab == null) return null;
        return Make(studio, table, prefab, new List<ItemDrop> { meat }, false);
    }

    /// <summary>
    /// Plate variant with up to three ingredients and an optional result item shown at the end.
    /// </summary>
    public static IMinigameStep TryCreatePlate(Studio studio, SurfaceScene table, List<ItemDrop> items, ItemDrop result)
    {
        if (studio == null || table == null || items == null) return null;
        List<ItemDrop> set = new List<ItemDrop>();
        foreach (ItemDrop it in items)
        {
            // Drops nulls and duplicates and keeps the first three, e.g. [A, A, null, B, C, D]
            // becomes [A, B, C].
            if (it != null && !set.Contains(it) && set.Count < MaxPlateItems) set.Add(it);
        }
        if (set.Count == 0) return null;
        FeastArrangeStep step = new FeastArrangeStep(studio, table, null, set, true, result);
        try
        {
            if (step.Setup()) return step;
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Tabağa diz (tabak) kurulamadı: " + e); }
        // Clears props from a partly built dish, whether Setup returned false or threw.
        step.RemoveProps();
        return null;
    }

    /// <summary>
    /// Shared by the feast path; same cleanup-on-failure pattern as TryCreatePlate.
    /// </summary>
    private static IMinigameStep Make(Studio studio, SurfaceScene table, GameObject prefab, List<ItemDrop> items, bool plateMode)
    {
        FeastArrangeStep step = new FeastArrangeStep(studio, table, prefab, items, plateMode);
        try
        {
            if (step.Setup()) return step;
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Tabağa diz kurulamadı: " + e); }
        step.RemoveProps();
        return null;
    }

    /// <summary>
    /// Builds the dish or feast, the piles and the starting item. It returns false, with props
    /// possibly left for the caller to remove, when no dish or feast exists or no pile piece
    /// spawned.
    /// </summary>
    private bool Setup()
    {
        if (_plateMode)
        {
            // Tries a cookware part first and falls back to the generated dish.
            _dish = BuildDish() || BuildCodeDish();
            if (!_dish) return false;
        }
        else
        {
            if (_prefab == null) return false;
            _feast = FeastStudio.Place(_studio, _table, _prefab, FeastFit, FeastShiftX, 0f, out _levels, FeastDepthFit);
        }
        // In plate mode BuildDish or BuildCodeDish set _feast; in feast mode FeastStudio.Place
        // did.
        if (_feast == null) return false;
        if (!_dish)
        {
            // Only the feast prefab is split into parts; in plate mode _parts stays empty and the
            // log loop does nothing.
            foreach (MeshRenderer r in _feast.Root.GetComponentsInChildren<MeshRenderer>(true)) _parts.Add(r);
        }
        System.Text.StringBuilder log = new System.Text.StringBuilder("[ChefsKiss] Ziyafet tabağı parçaları (" + (_prefab != null ? _prefab.name : "tabak") + "): ");
        for (int i = 0; i < _parts.Count; i++)
        {
            MeshFilter mf = _parts[i].GetComponent<MeshFilter>();
            Vector3 sz = mf != null && mf.sharedMesh != null ? Vector3.Scale(mf.sharedMesh.bounds.size, _parts[i].transform.lossyScale) : Vector3.zero;
            log.Append("#").Append(i).Append(" ").Append(_parts[i].gameObject.name).Append(" (")
                .Append(sz.x.ToString("0.00")).Append("x").Append(sz.y.ToString("0.00")).Append("x").Append(sz.z.ToString("0.00")).Append(")  ");
            if (_part == -1 && !string.IsNullOrEmpty(PlatePartName) && _parts[i].gameObject.name == PlatePartName) _part = i;
        }
        if (!_dish) Log.Info(log.ToString());
        // Piles sit right of the surface centre, 42% of the work width along X.
        _pile = _table.SurfaceCenter + new Vector3(_table.WorkWidth * PileX, 0f, 0f);
        int count = _items.Count;
        for (int k = 0; k < count; k++)
        {
            // Piles spread along Z around _pile; with three items the offsets are -1, 0 and +1
            // times 0.3 of the surface depth.
            _pilePos.Add(_pile + new Vector3(0f, 0f, (k - (count - 1) * 0.5f) * _table.SurfaceSize.z * PileSpacing));
        }
        // Must run before spawning: MeasureReference sets _refArea and ApplyPart sets _R, and
        // SpawnPiece scales every piece from both.
        MeasureReference();
        ApplyPart();
        int copies = count == 1 ? PileCount : PilePiecesMulti; // tek yemekte üçlü, kümede ikili
        for (int g = 0; g < count; g++)
        {
            for (int i = 0; i < copies; i++)
            {
                // The first copy sits at the pile centre; later copies go on a small circle, 2.1
                // radians apart.
                float a = i * 2.1f, rr = _R * (count == 1 ? 0.3f : 0.18f) * (i == 0 ? 0f : 1f);
                Bit pb = SpawnPiece(_items[g], _pilePos[g] + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr), UnityEngine.Random.Range(0f, 360f), false);
                if (pb != null) _piles.Add(pb);
            }
        }
        // The first marker asks for a random item, and later ones go on cyclically from it (see
        // NewMarker).
        _wantStart = UnityEngine.Random.Range(0, count);
        _want = _wantStart;
        if (_plateMode)
        {
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            foreach (ItemDrop it in _items) names.Append(it.gameObject.name).Append(' ');
            Log.Info("[ChefsKiss] Tabağa diz (tabak): " + (_codeDish ? "kodla tabak (kap kacakta tabak bulunamadı)" : "kap kacak tabağı") + ", malzemeler " + names + ", sonuç " + (_result != null ? _result.gameObject.name : "yok"));
        }
        // A step with no visible pile piece is treated as failed.
        return _piles.Count > 0;
    }

    /// <summary>
    /// Derives the placement plane, centre and radius from the current dish or feast bounds, then
    /// re-places already placed pieces so they follow the new plane.
    /// </summary>
    private void ApplyPart()
    {
        if (_dish)
        {
            Bounds bd = _feast.GetBounds();
            _planeY = bd.min.y + bd.size.y * DishPlaneH;
            _center = new Vector3(bd.center.x, _planeY, bd.center.z);
            // Example: extents 0.4 by 0.3 give _R = 0.3 * 0.62 = 0.186; the 0.02 floor keeps
            // tolerance and scaling from collapsing on a tiny dish.
            _R = Mathf.Max(0.02f, Mathf.Min(bd.extents.x, bd.extents.z) * DishArrange);
            foreach (Bit bit in _bits) PlaceBit(bit, 0f);
            return;
        }
        // Wraps past the last part back to the whole feast, so the key cycles whole, #0, #1, … and
        // round again.
        if (_part >= _parts.Count) _part = -1;
        bool whole = _part < 0;
        // The whole feast is shown partly filled, a single part fully filled.
        if (_levels != null) _levels.Set(whole ? ArrangeFill : 1f);
        for (int i = 0; i < _parts.Count; i++)
        {
            if (_parts[i] != null) _parts[i].enabled = whole || i == _part;
        }
        Bounds b = _feast.GetBounds();
        // The plane sits 30% up the bounds for the whole feast and 85% up for a single part.
        _planeY = b.min.y + b.size.y * (whole ? PlateHeightWhole : PlateHeightPart);
        _center = new Vector3(b.center.x, _planeY, b.center.z);
        _R = Mathf.Max(0.02f, Mathf.Min(b.extents.x, b.extents.z) * (whole ? ArrangeWhole : ArrangePart));
        foreach (Bit bit in _bits) PlaceBit(bit, 0f);
        Log.Info("[ChefsKiss] Tabağa diz: " + (whole ? "bütün ziyafet (" + ArrangeFill + " dolu)" : "parça #" + _part + " " + _parts[_part].gameObject.name));
    }

    // Hedef tabak config'ten değişir; boşsa sabit parça.
    private static string ForcedDish
    {
        get
        {
            // Trimmed config value; if it is null or blank, the built-in part name is used.
            string v = (Plugin.PlatePart != null ? Plugin.PlatePart.Value ?? "" : "").Trim();
            return v.Length > 0 ? v : FixedDish;
        }
    }

    /// <summary>
    /// This exact part name loses 3 points in BuildDish.
    /// </summary>
    private const string EggPanName = "PotsNPanDestruction.010_Cube.013";

    /* Kap kaçak eklentisinin parçaları puanlanıyor: yuvarlak, yassı, yeterince köşeli ve
       adında tabak geçen parça öne çıkıyor; en yüksek puanlı (ya da N ile sıradaki) seçiliyor. */
    private bool BuildDish()
    {
        // Instantiates the first scene prefab whose name contains both keywords, ranks its mesh
        // parts as dish candidates, and keeps only the chosen part in a new holder.
        if (ZNetScene.instance == null) return false;
        GameObject potsPrefab = null;
        foreach (GameObject p in ZNetScene.instance.m_prefabs)
        {
            if (p == null) continue;
            string n = p.name.ToLowerInvariant();
            if (n.Contains("cauldron_ext") && n.Contains("pot")) { potsPrefab = p; break; }
        }
        if (potsPrefab == null)
        {
            Log.Info("[ChefsKiss] Tabak: kap kacak eklentisi bulunamadı");
            return false;
        }
        // The copy is made 3 units above the surface, so it is out of the work area while being
        // measured.
        StudioProp pots = _studio.AddPrefab(potsPrefab, _studio.ToLocal(_table.SurfaceCenter + Vector3.up * 3f), Quaternion.identity, "DishPots");
        if (pots == null)
        {
            Log.Info("[ChefsKiss] Tabak: kap kacak kopyalanamadı");
            return false;
        }
        List<KeyValuePair<float, MeshRenderer>> scored = new List<KeyValuePair<float, MeshRenderer>>();
        Dictionary<MeshRenderer, string> info = new Dictionary<MeshRenderer, string>();
        // Starts above zero so the ofSet ratio below never divides by zero.
        float largest = 0.0001f;
        List<MeshRenderer> meshes = new List<MeshRenderer>();
        foreach (MeshRenderer mr in pots.Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            meshes.Add(mr);
            Vector3 sz = Vector3.Scale(mf.sharedMesh.bounds.size, mr.transform.lossyScale);
            largest = Mathf.Max(largest, Mathf.Max(Mathf.Abs(sz.x), Mathf.Max(Mathf.Abs(sz.y), Mathf.Abs(sz.z))));
        }
        string forced = ForcedDish;
        foreach (MeshRenderer mr in meshes)
        {
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            Vector3 sz = Vector3.Scale(mf.sharedMesh.bounds.size, mr.transform.lossyScale);
            float[] dims = { Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z) };
            // Sorted ascending: dims[0] is thickness, dims[1] the middle side and dims[2] the
            // longest side.
            Array.Sort(dims);
            if (dims[2] <= 0f || dims[1] <= 0f) continue;
            string matName = mr.sharedMaterial != null ? mr.sharedMaterial.name : "";
            string partName = mr.gameObject.name;
            string words = (partName + " " + matName).ToLowerInvariant();
            // Example: dims 0.1, 0.9 and 1.0 give round = 1 - 0.1 * 4 = 0.6 and flat = 1 - 0.1 /
            // 0.9 ≈ 0.89.
            float round = Mathf.Clamp01(1f - Mathf.Abs(dims[1] / dims[2] - 1f) * 4f);
            float flat = 1f - dims[0] / dims[1];
            float ofSet = dims[2] / largest;
            int verts = mf.sharedMesh.vertexCount;
            // Continuing the example with ofSet 0.4 and 500 vertices: 1.2 + 1.33 + 0.2 + 1 ≈ 3.73
            // before penalties and bonuses.
            float score = 2f * round + 1.5f * flat + 0.5f * ofSet + Mathf.Clamp01(verts / 300f);
            if (verts < DishMinVerts) score -= 4f;
            if (flat < 0.5f) score -= 2f;
            if (partName == EggPanName) score -= 3f;
            string lower = partName.ToLowerInvariant();
            bool wholeSet = ofSet > MaxDishOfSet;
            foreach (string w in WholeSetNames)
            {
                // Matches a name equal to a listed word or starting with it followed by a space,
                // e.g. "lod" or "lod 1".
                if (lower == w || lower.StartsWith(w + " ")) wholeSet = true;
            }
            if (wholeSet) score -= 10f;
            // Only the first matching word in each list counts, so these lists add at most -5 and
            // +1.
            foreach (string w in NotDishWords)
            {
                if (words.Contains(w)) { score -= 5f; break; }
            }
            foreach (string w in DishWords)
            {
                if (words.Contains(w)) { score += 1f; break; }
            }
            if (forced.Length > 0 && partName == forced) score += 100f;
            scored.Add(new KeyValuePair<float, MeshRenderer>(score, mr));
            info[mr] = partName + " (" + matName + ") boyut=" + dims[0].ToString("0.00") + "x" + dims[1].ToString("0.00") + "x" + dims[2].ToString("0.00") + " köşe=" + verts + " puan=" + score.ToString("0.00");
        }
        if (scored.Count == 0)
        {
            _studio.RemoveProp(pots);
            Log.Info("[ChefsKiss] Tabak: aday parça yok");
            return false;
        }
        // Highest score first; _dishIdx then walks down this ranking.
        scored.Sort((x, y) => y.Key.CompareTo(x.Key));
        // The double modulo keeps the index in range even for a negative offset, e.g. _dishIdx 5
        // with 3 candidates picks index 2.
        int pick = (_dishIdx % scored.Count + scored.Count) % scored.Count;
        for (int i = 0; i < scored.Count && i < 12; i++)
        {
            Log.Info("[ChefsKiss] Tabak parçası #" + i + (i == pick ? " (SEÇİLİ)" : "") + ": " + info[scored[i].Value]);
        }
        MeshRenderer chosen = scored[pick].Value;
        // The chosen part is re-parented to a new holder, keeping its world pose, so removing the
        // cookware copy below does not take it along.
        GameObject holder = new GameObject("ArrangeDish");
        holder.transform.position = chosen.transform.position;
        chosen.transform.SetParent(holder.transform, true);
        // Part and children may have been inactive inside the set, so they are all switched on.
        foreach (Transform t in chosen.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
        chosen.enabled = true;
        _studio.RemoveProp(pots);
        _feast = _studio.AddObject(holder, "ArrangeDish");
        if (_feast == null)
        {
            Log.Info("[ChefsKiss] Tabak: stüdyoya eklenemedi");
            return false;
        }
        // Turns the part so its longest principal axis runs along X and the middle one along Z,
        // leaving its thin axis vertical.
        if (Studio.GetMainAxes(_feast, out Vector3[] axes, out float[] extents))
        {
            Quaternion align = Studio.AlignLongestAndMiddle(axes, extents, Vector3.right, Vector3.forward);
            _feast.Root.transform.rotation = (DishFlip ? Quaternion.Euler(180f, 0f, 0f) : Quaternion.identity) * align;
        }
        if (!FitDish())
        {
            Log.Info("[ChefsKiss] Tabak: seçilen parçanın ölçüsü okunamadı (" + chosen.gameObject.name + ")");
            _studio.RemoveProp(_feast);
            _feast = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Scales the dish to the lesser of two fits and sets it on the surface. Example: work width 2,
    /// surface depth 1 and bounds 0.5 by 0.5 give min(2 * 0.55 / 0.5, 1 * 0.85 / 0.5) = min(2.2,
    /// 1.7) = 1.7.
    /// </summary>
    private bool FitDish()
    {
        Transform t = _feast.Root.transform;
        Bounds b = _feast.GetBounds();
        if (b.size == Vector3.zero) return false;
        float scale = _table.WorkWidth * DishFit / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z));
        scale = Mathf.Min(scale, _table.SurfaceSize.z * DishDepthFit / Mathf.Max(0.01f, b.size.z));
        // Multiplies the current scale, clamped to 0.05–20.
        t.localScale *= Mathf.Clamp(scale, 0.05f, 20f);
        b = _feast.GetBounds();
        Vector3 at = _table.SurfaceCenter + new Vector3(_table.WorkWidth * DishShiftX, 0f, 0f);
        // Bounds are read again after scaling, so the centre goes to the shifted surface point
        // with the underside 0.005 above it.
        t.position += new Vector3(at.x - b.center.x, at.y + 0.005f - b.min.y, at.z - b.center.z);
        return true;
    }

    /// <summary>
    /// Builds a dish mesh by revolving a profile whose rows pair a radius with a height; each row
    /// becomes a ring of 41 vertices, and adjacent rings are joined by quads.
    /// </summary>
    private bool BuildCodeDish()
    {
        float[,] rings = {{0f, 0.025f}, {0.7f, 0.025f}, {0.85f, 0.05f}, {0.97f, 0.11f}, {1f, 0.12f}, {1f, 0.1f}, {0.9f, 0f}};
        int rows = rings.GetLength(0);
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j <= 40; j++)
            {
                // j runs to 40 inclusive, so the last vertex repeats the first position and the
                // seam gets its own UV.
                float a = j * Mathf.PI * 2f / 40f;
                Vector3 p = new Vector3(Mathf.Cos(a) * rings[i, 0], rings[i, 1], Mathf.Sin(a) * rings[i, 0]);
                verts.Add(p);
                // Planar UVs from X and Z: a radius of 1 maps onto the 0–1 texture square.
                uvs.Add(new Vector2(p.x * 0.5f + 0.5f, p.z * 0.5f + 0.5f));
            }
        }
        List<int> tris = new List<int>();
        int ring = 41;
        for (int i = 0; i < rows - 1; i++)
        {
            for (int j = 0; j < 40; j++)
            {
                // a and b are neighbours on ring i, c and d the same positions on ring i + 1; two
                // triangles per quad give 7 - 1 = 6 bands of 80 triangles.
                int a = i * ring + j, b = a + 1, c = a + ring, d = c + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(b); tris.Add(d); tris.Add(c);
            }
        }
        _codeMesh = new Mesh { name = "CookingQTE_CodeDish" };
        _codeMesh.SetVertices(verts);
        _codeMesh.SetUVs(0, uvs);
        _codeMesh.SetTriangles(tris, 0);
        _codeMesh.RecalculateNormals();
        _codeMesh.RecalculateBounds();
        GameObject go = new GameObject("ArrangeDish");
        go.AddComponent<MeshFilter>().sharedMesh = _codeMesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        // The generated dish borrows a material; with none available, the object is destroyed and
        // the fallback fails.
        Material source = DishSourceMaterial();
        if (source == null)
        {
            UnityEngine.Object.Destroy(go);
            Log.Info("[ChefsKiss] Tabak: kodla tabak için malzeme bulunamadı");
            return false;
        }
        // A copy is tinted, so the shared source material is left unchanged.
        Material mat = new Material(source) { name = "CookingQTE_CodeDish" };
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", CodeDishColor);
        mr.sharedMaterial = mat;
        go.transform.position = _table.SurfaceCenter + Vector3.up * 0.5f;
        _feast = _studio.AddObject(go, "ArrangeDish");
        if (_feast == null) return false;
        _codeDish = true;
        Log.Info("[ChefsKiss] Tabak: kap kacakta tabak bulunamadı, kodla tabak kuruldu");
        return FitDish();
    }

    private static readonly string[] ReferenceMeat = { "CookedDeerMeat", "DeerMeat" };
    private static readonly string[] DishWords = { "plate", "dish", "bowl", "tabak" };
    private static readonly string[] NotDishWords = { "wood", "plank", "shelf", "board", "beam", "rack", "hook", "table", "bracket", "spoon", "knife", "ladle", "handle" };
    /* LOD ve default tüm kapları kaplayan nesne demek, tabak değil */
    private static readonly string[] WholeSetNames = { "lod", "default" };

    /// <summary>
    /// Takes the first material found on the cookware prefab, otherwise on the result item or else
    /// the first item, and returns null when none has one.
    /// </summary>
    private UnityEngine.Material DishSourceMaterial()
    {
        if (ZNetScene.instance != null)
        {
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                string n = p.name.ToLowerInvariant();
                if (!n.Contains("cauldron_ext") || !n.Contains("pot")) continue;
                foreach (MeshRenderer mr in p.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr != null && mr.sharedMaterial != null) return mr.sharedMaterial;
                }
            }
        }
        ItemDrop src = _result != null ? _result : _meat;
        if (src != null)
        {
            foreach (MeshRenderer mr in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr != null && mr.sharedMaterial != null) return mr.sharedMaterial;
            }
        }
        return null;
    }

    /// <summary>
    /// Swaps to the next-ranked cookware part, or to the generated dish if that fails, and
    /// re-derives the plane; Tick only allows it while nothing is placed.
    /// </summary>
    private void NextDish()
    {
        if (_feast != null) _studio.RemoveProp(_feast);
        _feast = null;
        _dishIdx++;
        _codeDish = false;
        if (!BuildDish() && !BuildCodeDish()) return;
        ApplyPart();
    }

    /// <summary>
    /// Places the result item centred on the dish, resting on the plane, and hides the placed
    /// pieces under it.
    /// </summary>
    private void ShowResult()
    {
        if (_result == null || _feast == null) return;
        // Dish diameter as a fraction of surface width, e.g. _R 0.2 on a surface 1 wide gives 0.4,
        // passed with 0.9 and 1.1 times that.
        float resultDiameter = 2f * _R / Mathf.Max(0.01f, _table.SurfaceSize.x);
        _resultProp = _table.PlaceItem(_studio, _result.gameObject, "PlateResult", 2.5f, resultDiameter * 0.9f, resultDiameter * 1.1f, 0.9f);
        if (_resultProp == null) return;
        Transform rt = _resultProp.Root.transform;
        Bounds rb = _resultProp.GetBounds();
        // Moves by the difference between bounds and target, so the result's centre lands on
        // _center and its underside on _planeY.
        rt.position = rt.position + new Vector3(_center.x - rb.center.x, _planeY - rb.min.y, _center.z - rb.center.z);
        foreach (Bit bit in _bits) { if (bit.Prop != null) bit.Prop.SetActive(false); } // dökülmesin
        if (_root != null)
        {
            _particles.Burst(UI(_center), 16, new Color(0.97f, 0.95f, 0.89f, 1f), 140f, 110f, 0.6f, 180f, 5f);
        }
        Log.Info("[ChefsKiss] Tabağa diz: dizilim bitti, çiğ yemek " + _result.gameObject.name);
    }

    /// <summary>
    /// Plate mode with a result item after a passing round; gates both ShowResult and the extra
    /// finish hold.
    /// </summary>
    private bool WantsResult => _plateMode && _result != null && Succeeded;

    /// <summary>
    /// Measures the footprint shape of the reference meat after laying it flat as SpawnPiece does;
    /// the area ratio is its X*Z footprint divided by the square of its longer side.
    /// </summary>
    private void MeasureReference()
    {
        GameObject refPrefab = Studio.FindItemPrefab(ReferenceMeat[0]) ?? Studio.FindItemPrefab(ReferenceMeat[1]);
        if (refPrefab == null) return;
        StudioProp tmp = _studio.AddPrefab(refPrefab, _studio.ToLocal(_table.SurfaceCenter + Vector3.up * 3f), Quaternion.identity, "RefMeat");
        if (tmp == null) return;
        Transform t = tmp.Root.transform;
        Bounds b = tmp.GetBounds();
        if (b.size != Vector3.zero)
        {
            // Lays the thinnest side vertical with one 90-degree turn, the same rule SpawnPiece
            // uses.
            if (b.size.x < b.size.y && b.size.x <= b.size.z) t.rotation = Quaternion.Euler(0, 0, 90) * t.rotation;
            else if (b.size.z < b.size.y && b.size.z < b.size.x) t.rotation = Quaternion.Euler(90, 0, 0) * t.rotation;
            b = tmp.GetBounds();
            float longer = Mathf.Max(b.size.x, b.size.z);
            // Example: a footprint of 0.3 by 0.15 gives 0.045 / 0.09 = 0.5.
            if (longer > 0f) _refArea = (b.size.x * b.size.z) / (longer * longer); // geyik etinin alt yüzünün şekli
        }
        _studio.RemoveProp(tmp);
        Log.Info("[ChefsKiss] Tabağa diz: ölçü geyik etine göre (alan oranı " + _refArea.ToString("0.00") + ")");
    }

    /// <summary>
    /// Spawns a piece lying flat at the given yaw, scaled to the dish radius, and places it on the
    /// dish plane or the table surface; returns null when it cannot be made or has zero bounds.
    /// </summary>
    private Bit SpawnPiece(ItemDrop item, Vector3 at, float yaw, bool onPlate)
    {
        GameObject prefab = item.gameObject;
        StudioProp prop = _studio.AddPrefab(prefab, _studio.ToLocal(at + Vector3.up), Quaternion.identity, "FeastMeat");
        if (prop == null) return null;
        Transform t = prop.Root.transform;
        // önce uzun yanı yatay et; sonra istenen yöne döndür
        Bounds b = prop.GetBounds();
        if (b.size == Vector3.zero) { _studio.RemoveProp(prop); return null; }
        if (b.size.x < b.size.y && b.size.x <= b.size.z) t.rotation = Quaternion.Euler(0, 0, 90) * t.rotation;
        else if (b.size.z < b.size.y && b.size.z < b.size.x) t.rotation = Quaternion.Euler(90, 0, 0) * t.rotation;
        t.rotation = Quaternion.Euler(0, yaw, 0) * t.rotation;
        b = prop.GetBounds();
        float longer = Mathf.Max(0.001f, Mathf.Max(b.size.x, b.size.z));
        float scale = _R * MeatSize / longer;
        if (_refArea > 0f)
        {
            // alt yüz alanı, geyik etinin alan oranıyla aynı hedefe eşitleniyor
            float target = _R * MeatSize * _R * MeatSize * _refArea;
            float cur = Mathf.Max(0.000001f, b.size.x * b.size.z);
            scale = Mathf.Sqrt(target / cur);
            scale = Mathf.Min(scale, _R * MeatSize * MaxLong / longer); // dar ve uzun parçayı hâlâ sınırlı tut
        }
        t.localScale *= scale;
        b = prop.GetBounds();
        Bit bit = new Bit
        {
            Prop = prop,
            P = at,
            OnPlate = onPlate,
            HalfH = b.extents.y,
            Rot = t.rotation,
            LocalCenter = Quaternion.Inverse(t.rotation) * (b.center - t.position),
            Item = item,
        };
        PlaceBit(bit, 0f);
        return bit;
    }

    /// <summary>
    /// Sets the stored rotation, then positions the piece so its bounds centre sits over P and its
    /// underside rests on the chosen plane plus lift.
    /// </summary>
    private void PlaceBit(Bit b, float lift)
    {
        if (b.Prop == null || b.Prop.Root == null) return;
        Transform t = b.Prop.Root.transform;
        t.rotation = b.Rot;
        // Dish pieces use the dish plane; pile pieces use the table surface plus a small offset.
        float planeY = b.OnPlate ? _planeY : _table.SurfaceCenter.y + 0.004f;
        t.position = new Vector3(b.P.x, planeY + b.HalfH + lift, b.P.z) - (b.Rot * b.LocalCenter);
    }

    /// <summary>
    /// Removes placed, pile and held pieces, the dish or feast and the result, then destroys the
    /// generated mesh this step created; used after a failed Setup and from Dispose.
    /// </summary>
    private void RemoveProps()
    {
        if (_studio != null)
        {
            foreach (Bit b in _bits) if (b.Prop != null) _studio.RemoveProp(b.Prop);
            foreach (Bit b in _piles) if (b.Prop != null) _studio.RemoveProp(b.Prop);
            if (_held != null && _held.Prop != null) _studio.RemoveProp(_held.Prop);
            _studio.RemoveProp(_feast);
            if (_resultProp != null) _studio.RemoveProp(_resultProp);
        }
        _bits.Clear(); _piles.Clear(); _held = null; _feast = null;
        _resultProp = null;
        if (_codeMesh != null) UnityEngine.Object.Destroy(_codeMesh);
        _codeMesh = null;
    }

    /// <summary>
    /// Frames the camera on the dish together with the piles, then creates the marker rings, icon,
    /// particles, score bar and optional result marks.
    /// </summary>
    public void Build(Transform parent)
    {
        _root = new GameObject("FeastArrangeStep", typeof(RectTransform));
        _root.transform.SetParent(parent, false);

        Bounds nb = _feast.GetBounds();
        // Bounds are grown to include each pile and a point above it, so the piles stay in the
        // shot.
        foreach (Vector3 v in _pilePos) { nb.Encapsulate(v); nb.Encapsulate(v + Vector3.up * _R * 0.3f); }
        _studio.SetArea(new Vector2(AreaW, AreaSize), new Vector2(AreaX, AreaY));
        _studio.SetShot(Studio.ShotSide(nb, CameraPitch, 0f, CameraPadding), CameraBlend);
        _studio.Show();

        _pileRing = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.95f, 0.84f, 0.3f), new Vector2(76f, 76f), Vector2.zero);
        _goldRing = PixelArt.Img(_root.transform, PixelArt.Ring, new Color(1f, 0.84f, 0.3f, 0.45f), new Vector2(60f, 60f), Vector2.zero);
        // The gold ring shows the fixed gold threshold; only the guide ring shrinks.
        _goldRing.raycastTarget = false; _goldRing.gameObject.SetActive(false);
        _ring = PixelArt.Img(_root.transform, PixelArt.Ring, Guide, new Vector2(60f, 60f), Vector2.zero);
        _ring.raycastTarget = false;
        UIFactory.AddOutline(_ring.gameObject, new Color(0f, 0f, 0f, 0.6f));
        _icon = UIFactory.CreateIcon(_root.transform, UIFactory.GetItemIcon(_meat), new Vector2(MarkerIconSize, MarkerIconSize), Vector2.zero);
        _icon.raycastTarget = false; _icon.preserveAspect = true;
        _ring.gameObject.SetActive(false); _icon.gameObject.SetActive(false);
        _particles = new UIParticles(_root.transform);
        _bar = new HudBar(_root.transform, new Vector2(AreaX, -250f), 300, 14f, HudBar.GoodFill);
        // Result marks are sized for PlaceCount slots.
        if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(AreaX, -280f), PlaceCount, 0, true);
        UpdateOverlay();
    }

    /// <summary>
    /// Play only runs after this; until then GhostTick may show the demo.
    /// </summary>
    public void Begin() => _running = true;

    private Vector2 UI(Vector3 world) => _studio.WorldToUI(world);

    /// <summary>
    /// Converts the mouse from the view rectangle into viewport coordinates and intersects the
    /// camera ray with the horizontal plane at y; e.g. mouse (60, -10) maps to (0.5, 0.5). Returns
    /// false when the ray is nearly parallel to the plane or meets it behind the camera.
    /// </summary>
    private bool MousePlane(float y, out Vector3 p)
    {
        p = Vector3.zero;
        Vector2 vp = new Vector2((_mouse.x - AreaX) / AreaW, (_mouse.y - AreaY) / AreaSize) + new Vector2(0.5f, 0.5f);
        Ray ray = _studio.ViewportRay(vp);
        if (Mathf.Abs(ray.direction.y) < 0.001f) return false;
        float dist = (y - ray.origin.y) / ray.direction.y;
        if (dist <= 0f) return false;
        p = ray.origin + ray.direction * dist;
        return true;
    }

    public void Tick(float dt)
    {
        if (_root == null) return;
        _particles.Tick(dt);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_root.transform as RectTransform, (Vector2)Input.mousePosition, null, out _mouse);
        // Part or dish switching is blocked while dragging; in dish mode it is also blocked once a
        // piece is placed.
        if (Pad.KeyDown(NextPartKey) && _held == null)
        {
            if (_dish)
            {
                if (_bits.Count == 0) NextDish();
            }
            else
            {
                _part++;
                ApplyPart();
            }
        }

        if (_running && !_finished) Play(dt);
        // After Finish the timer keeps running, so the result can appear after ResultDelay and
        // IsFinished can wait out ResultHold.
        if (_endT >= 0f)
        {
            _endT += dt;
            if (!_resultShown && _endT >= ResultDelay && WantsResult)
            {
                _resultShown = true;
                ShowResult();
            }
        }
        UpdateOverlay();
    }

    /// <summary>
    /// Advances the marker cycle, then the grab, drag and drop. A drop is rejected when it is off
    /// the plane, outside the tolerance or of the wrong item; an accepted drop scores by the ring
    /// size at release.
    /// </summary>
    private void Play(float dt)
    {
        // A new marker is only due while fewer than PlaceCount results exist; once the last result
        // is in, Finish has already stopped Play.
        bool awaitingMarker = !_markerOn && _res.Count < PlaceCount;
        if (awaitingMarker)
        {
            _gapT -= dt;
            if (_gapT <= 0f) NewMarker();
        }
        else if (_markerOn)
        {
            _markerT += dt;
            if (_markerT >= MarkerTime)
            {
                _particles.Burst(UI(_markerP), 10, Bad, 90, 70, 0.45f, 180, 4);
                Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
                // A timeout records 0 for this marker and moves on.
                _last = 0f; Resolve();
            }
        }

        bool inTable = MousePlane(_planeY, out Vector3 cur);
        if (Input.GetMouseButtonDown(0) && _held == null && inTable)
        {
            // Picks the pile whose screen point is nearest the click, within GrabRadius; on equal
            // distance the later pile wins.
            int got = -1; float best = GrabRadius;
            for (int i = 0; i < _pilePos.Count; i++)
            {
                float d = Vector2.Distance(_mouse, UI(_pilePos[i]));
                if (d <= best) { best = d; got = i; }
            }
            if (got >= 0)
            {
                // The dragged copy is a new piece treated as on the dish, so it keeps the dish
                // plane while carried.
                _held = SpawnPiece(_items[got], cur, UnityEngine.Random.Range(0f, 360f), true);
            }
        }
        if (_held == null) return;

        // While the button is held the piece follows the cursor, raised by HoldLift; the release
        // logic below runs only on the frame the button is up.
        if (Input.GetMouseButton(0))
        {
            if (MousePlane(_planeY + _held.HalfH + _R * HoldLift, out Vector3 p2)) { _held.P = p2; PlaceBit(_held, _R * HoldLift); }
            return;
        }

        Bit placed = _held; _held = null;
        if (inTable) placed.P = cur;
        // Horizontal distance in units of _R, e.g. 0.1 from the marker with _R 0.2 gives 0.5.
        float d2 = new Vector2(placed.P.x - _markerP.x, placed.P.z - _markerP.z).magnitude / _R;
        float tol = PlaceTol * RingMul;
        // Rejected drops are removed silently and leave the marker running, so the player can try
        // again before it times out.
        if (!inTable || !_markerOn || d2 > tol)
        {
            if (placed.Prop != null) _studio.RemoveProp(placed.Prop);
            return;
        }
        // Wrong ingredient: the marker stays open, with warning feedback only.
        if (placed.Item != _items[_want])
        {
            if (placed.Prop != null) _studio.RemoveProp(placed.Prop);
            _particles.Burst(UI(_markerP), 6, Warn, 70, 50, 0.35f, 180, 3);
            Sfx.Play(SfxKind.Miss, 0.35f, 0.08f);
            return;
        }
        float points = RingMul <= GoldMul ? 1f : (RingMul <= GreenMul ? GreenScore : HalfScore);
        PlaceBit(placed, 0f);
        _bits.Add(placed);
        Vector2 uiPos = UI(placed.P);
        _particles.Burst(uiPos, 10, points >= 1f ? Gold : (points >= GreenScore ? Good : Warn), 100, 80, 0.45f, 180, 4);
        if (points >= 1f) Juice.Golden(_root.transform, uiPos, UIFactory.GetItemIcon(placed.Item));
        else if (points >= GreenScore) Juice.Good(_root.transform, uiPos, UIFactory.GetItemIcon(placed.Item), true);
        else Sfx.Play(SfxKind.Pat, 1f, 0.08f);
        _last = points;
        Resolve();
    }

    /// <summary>
    /// Linear in elapsed marker time, clamped at RingEndMul once MarkerTime has passed.
    /// </summary>
    private float RingMul => Mathf.Lerp(RingStartMul, RingEndMul, Mathf.Clamp01(_markerT / Mathf.Max(0.01f, MarkerTime)));

    /// <summary>
    /// Opens a marker at a random point within 0.75 of _R from the centre, retrying up to 30 times
    /// to keep MinSpacing from placed pieces. If every try fails, the last candidate is still used.
    /// </summary>
    private void NewMarker()
    {
        Vector3 p = _center;
        for (int t = 0; t < 30; t++)
        {
            Vector2 c = UnityEngine.Random.insideUnitCircle * _R * 0.75f;
            Vector3 cand = new Vector3(_center.x + c.x, _planeY, _center.z + c.y);
            bool ok = true;
            foreach (Bit b in _bits)
            {
                if (new Vector2(b.P.x - cand.x, b.P.z - cand.z).magnitude < _R * MinSpacing) { ok = false; break; }
            }
            p = cand; if (ok) break;
        }
        _markerP = p; _markerOn = true; _markerT = 0f;
        // Cycles through the items; e.g. 3 items starting at 1 ask for 1, 2, 0, 1, …
        _want = (_wantStart + _res.Count) % _items.Count;
        if (_icon != null) _icon.sprite = UIFactory.GetItemIcon(_items[_want]);
        Sfx.Play(SfxKind.Pop, 0.3f, 0.08f);
    }

    /// <summary>
    /// Closes the marker, records _last, restarts the gap timer and finishes on the last marker.
    /// </summary>
    private void Resolve()
    {
        _markerOn = false;
        _res.Add(_last);
        _score += _last;
        _last = 0f;
        _gapT = MarkerGap;
        if (_res.Count >= PlaceCount) Finish();
    }

    /// <summary>
    /// Runs once; drops a held piece and starts the end timer. The ding needs 90% of the maximum,
    /// e.g. 3.6 of 4.
    /// </summary>
    private void Finish()
    {
        if (_finished) return;
        _finished = true; _running = false;
        if (_held != null && _held.Prop != null) _studio.RemoveProp(_held.Prop);
        _held = null;
        _endT = 0f;
        if (_score >= PlaceCount * 0.9f) Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
    }

    /// <summary>
    /// Runs every Tick. The guide ring's radius is the on-screen size of PlaceTol * _R times
    /// RingMul, so it matches the drop tolerance Play checks, and its colour follows the same score
    /// bands.
    /// </summary>
    private void UpdateOverlay()
    {
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
        bool play = _running && !_finished;
        bool marker = play && _markerOn;
        _ring.gameObject.SetActive(marker); _icon.gameObject.SetActive(marker);
        if (_goldRing != null) _goldRing.gameObject.SetActive(marker);
        if (marker)
        {
            Vector2 c = UI(_markerP);
            float radius = Mathf.Max(6f, Vector2.Distance(c, UI(_markerP + Vector3.right * _R * PlaceTol)));
            float mul = RingMul;
            _ring.rectTransform.anchoredPosition = c;
            _ring.rectTransform.sizeDelta = Vector2.one * radius * mul * 2f;
            _ring.color = mul <= GoldMul ? Gold : mul <= GreenMul ? Good : new Color(1f, 0.97f, 0.9f, 0.9f);
            _goldRing.rectTransform.anchoredPosition = c; _goldRing.rectTransform.sizeDelta = Vector2.one * radius * GoldMul * 2f;
            _icon.rectTransform.anchoredPosition = c;
            _icon.color = new Color(1f, 1f, 1f, 0.75f + 0.25f * pulse);
        }
        _pileRing.gameObject.SetActive(play);
        if (play)
        {
            // The pile ring highlights the pile of the requested item.
            int pi = Mathf.Clamp(_want, 0, _pilePos.Count - 1);
            _pileRing.rectTransform.anchoredPosition = UI(_pilePos.Count > 0 ? _pilePos[pi] : _pile);
        }
        if (_bar != null) _bar.Set(_score / Mathf.Max(1, PlaceCount));
        if (_marks != null)
        {
            int good = 0, ok = 0, missed = 0;
            // A result of 1 counts as good, any other positive result as ok, and 0 as missed.
            foreach (float r in _res) { if (r >= 1f) good++; else if (r > 0f) ok++; else missed++; }
            _marks.Sync(good + ok, good, missed, 0);
            _marks.Tick(Time.deltaTime);
        }
    }

    /// <summary>
    /// Demo before play starts: on each 2.2-second loop the hand goes from the next pile to a point
    /// at 0.45 of _R, at an angle 2.1 radians further each time.
    /// </summary>
    public void GhostTick(float t, float dt, GhostHand hand)
    {
        if (_root == null || _running) return;
        // The demo repeats every 2.2 seconds, and each loop moves to the next pile and a new
        // angle.
        int g = Mathf.FloorToInt(t / 2.2f);
        float local = GhostHand.Loop(t, 2.2f);
        float a = g * 2.1f;
        Vector2 pile = UI(_pilePos.Count > 0 ? _pilePos[g % _pilePos.Count] : _pile);
        Vector2 target = UI(_center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _R * 0.45f);
        // Up to 0.5 the hand slides onto the pile from an offset, from 0.5 to 1.6 it carries the
        // piece to the target and shows as pressed, and afterwards it rests at the target.
        bool placing = local >= 0.5f && local < 1.6f;
        float p = placing ? (local - 0.5f) / 1.1f : (local < 0.5f ? 0f : 1f);
        Vector2 pos = local < 0.5f ? pile + new Vector2(40f, -40f) * (1f - local / 0.5f) : GhostHand.Ease(pile, target, p);
        hand.Set(_root.transform as RectTransform, pos, placing);
    }

    public void GhostEnd() { }

    /// <summary>
    /// The step ends ResultHold seconds after Finish, or 0.9 + 0.8 = 1.7 seconds when a result is
    /// shown.
    /// </summary>
    public bool IsFinished => _finished && _endT >= ResultHold + (WantsResult ? ResultExtra : 0f);
    /// <summary>
    /// Passing needs at least half the maximum, e.g. 2 points of 4.
    /// </summary>
    public bool Succeeded => _finished && Points >= MaxPoints * HalfScore;
    public float Points => _score;
    public float MaxPoints => PlaceCount;

    /// <summary>
    /// Removes all props, clears particles and destroys the overlay; _root being null stops later
    /// Tick calls.
    /// </summary>
    public void Dispose()
    {
        RemoveProps();
        if (_particles != null) _particles.Clear();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
    }
}
