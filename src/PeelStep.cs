/*
 * Runs a peeling minigame on the item's meat. Setup places the meat on the table scene, fits a
 * padded dome to its bounds, picks a shell material and cuts the dome into side-by-side strip
 * meshes. Build frames the camera and lays out the UI: a grab tab per strip, a drift lane, a clock
 * and a speed gauge. Each Tick reads the mouse and, while running, Play turns downward drags into
 * peel progress on the held strip. A strip tears from pulling too fast, drifting sideways or
 * stalling. The round finishes when no strip is idle or time runs out. The expected call order is
 * TryCreate, Build, Begin, then Tick each frame, and Dispose to free everything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE;

public class PeelStep : IMinigameStep, IGhostDemo
{
    /// <summary>
    /// Pull speeds are in UI units per second. SpeedWindow is the sampling span in seconds for
    /// WindowSpeed. DragScale makes a full peel need 1.5 times the strip's on-screen length of
    /// drag. MarkerFollow is the rate of the gauge marker's exponential smoothing.
    /// </summary>
    private const float SpeedMid = 160f, SpeedWindow = 0.2f, DragScale = 1.5f, MarkerFollow = 12f;
    /// <summary>
    /// StallTime is the time in seconds below SpeedMin that tears a strip, counted only once
    /// progress passes StallFrom. AmberFrom is the fraction of SpeedMax where the gauge turns
    /// amber. TearTime is the accumulated over-speed time that tears a strip.
    /// </summary>
    private const float StallTime = 0.6f, StallFrom = 0.03f, AmberFrom = 0.85f, TearTime = 0.15f;
    /// <summary>
    /// GrabRadius is the largest UI distance from the mouse to a strip's front that TryGrab
    /// accepts. Progress at or above DoneAt completes the strip and snaps it to exactly 1.
    /// </summary>
    private const float GrabRadius = 60f, DoneAt = 0.985f;

    // Doku: PNG gömmek yerine kodda üretiliyor. Nokta süzgeçli küçük doku; piksel sanatı gibi görünüyor.
    private const int SkinTexSize = 32;
    private const int FurTexSize = 16;               // daha ipliksi — tane iri kalsın diye küçük dokuyla.
    private enum SkinKind { Fur, Feather }
    // Hangi yemeğin hangi dokuyu aldığı. Listede yoksa deri dokusu üretmiyoruz.
    private static readonly Dictionary<string, SkinKind> SkinItems = new()
    {
        { "HareMeat", SkinKind.Fur }, { "ChickenMeat", SkinKind.Feather },
    };
    /// <summary>
    /// Palette for the generated fur and feather textures.
    /// </summary>
    private static readonly Color FurBase    = new(0.19f, 0.20f, 0.23f, 1f);
    private static readonly Color FurDark    = new(0.07f, 0.07f, 0.09f, 1f);
    private static readonly Color FurLight   = new(0.58f, 0.60f, 0.64f, 1f);
    private static readonly Color FeatherBase = new(0.93f, 0.89f, 0.80f, 1f);
    private static readonly Color FeatherEdge = new(0.70f, 0.63f, 0.52f, 1f);
    /// <summary>
    /// ShellTint is applied only in the last fallback, where the meat's own material is reused for
    /// the shell.
    /// </summary>
    private static readonly Color ShellTint  = new(0.32f, 0.25f, 0.42f, 1f);
    private static readonly Color Gold       = new(1f, 0.82f, 0.29f, 1f);
    private static readonly Color Good       = new(0.49f, 0.91f, 0.49f, 1f);
    private static readonly Color Bad        = new(1f, 0.47f, 0.40f, 1f);
    private static readonly Color Slow       = new(0.45f, 0.38f, 0.30f, 1f);
    private static readonly Color Amber      = new(0.90f, 0.66f, 0.23f, 1f);
    private static readonly Color GreenZone  = new(0.44f, 0.75f, 0.29f, 1f);
    /// <summary>
    /// Owned by this step and destroyed in Dispose rather than in RemoveProps.
    /// </summary>
    private Texture2D _skinTex;

    /// <summary>
    /// Passed straight through to PlaceItem along with the 2.5f value.
    /// </summary>
    private const float MeatMin = 0.35f, MeatMax = 0.6f, MeatDepth = 0.5f;

    /// <summary>
    /// Both names go to FindItemPrefab whenever a shell material is looked up.
    /// </summary>
    private static readonly string[] ShellItems = { "Carapace", "carapace" };

    // Kabuğu, ölçülen hacmin biraz dışına alıyoruz — içeri girince şerit etin içine gömülüyor.
    private const float ShellPadX = 1.06f, ShellPadZ = 1.12f, ShellPadY = 1.10f;

    /// <summary>
    /// Exponent of the super-ellipse in Dome. SuperRoot is a cube root, so it matches only the
    /// value 3, and the two must change together.
    /// </summary>
    private const float DomeShape = 3f;

    /// <summary>
    /// Each strip face has (Rows+1)*(Cols+1) = 217 vertices and the mesh holds two faces, 434 in
    /// all. Rows*Cols quads with four triangles each give 2160 indices, which is the capacity
    /// MakeStrip reserves.
    /// </summary>
    private const int Cols = 6, Rows = 30;
    /// <summary>
    /// Share of each strip's width left empty, half on each side, so neighbouring strips do not
    /// touch.
    /// </summary>
    private const float GapFraction = 0.04f;
    /// <summary>
    /// CurlRadius scales the dome height into the bend range used in UpdateVerts. UvTile is the
    /// world length of one texture repeat.
    /// </summary>
    private const float CurlRadius = 0.16f, UvTile = 0.25f;
    /// <summary>
    /// Seconds a completed strip flies before its prop is hidden.
    /// </summary>
    private const float FlyTime = 0.6f;

    private const float CameraPitch = 55f, CameraPadding = 0.95f, CameraBlend = 0.6f;
    private const float ResultHold = 0.9f;
    /// <summary>
    /// Size and vertical offset handed to Studio.SetArea.
    /// </summary>
    private const float AreaSize = 440f, AreaY = -10f;

    /// <summary>
    /// Zone and the marker use an inner width of 314 with a 3-unit inset on each side, which is
    /// GaugeW minus 6. Those literals must follow any change to GaugeW.
    /// </summary>
    private const float GaugeW = 320f, GaugeH = 16f;
    private const float TabSize = 46f;

    // Şerit ya tamamen soyulup savrulur ya da kopup ucunda toplanır.
    private enum StripState { Idle, Done, Torn }

    /// <summary>
    /// One peelable slice of shell. Base holds the resting dome positions. Arc holds the cumulative
    /// distance along each column. Verts holds the current positions for both faces, with the
    /// second half mirroring the first.
    /// </summary>
    private class Strip
    {
        public StudioProp Prop;
        public Mesh Mesh;
        public Vector3[] Base;
        public float[] Arc;        // her sütunun dilimin ucundan yay boyunca uzaklığı
        public Vector3[] Verts;
        public float X0, X1, Xc;   // şeridin x eksenindeki uçları ve ortası

        /// <summary>
        /// P is the peeled fraction of every column's arc, from 0 to 1. LenUI is the strip's
        /// on-screen length, measured in Build with a floor of 30.
        /// </summary>
        public float P, LenUI;
        public StripState State;

        // Düşüş — savrulan bir şerit olduğu yerde kalmasın; düşerken dönerek iniyor.
        public float FlyT = -1f;
        /// <summary>
        /// FlyT stays at -1 while the strip is not flying. FlySpin is in Euler degrees per second
        /// of flight.
        /// </summary>
        public Vector3 FlyVel, FlySpin, FlyFrom;
    }

    private readonly Studio _studio;
    private readonly SurfaceScene _table;
    private readonly ItemDrop _item;
    /// <summary>
    /// Placed by Setup and removed in RemoveProps.
    /// </summary>
    private StudioProp _meat;
    private readonly List<Strip> _strips = new();
    private Material _shellMat;

    /// <summary>
    /// Centre, padded half-extents, base height and padded height of the dome. Setup sets them, and
    /// Dome, flight and camera framing all read them.
    /// </summary>
    private float _cx, _cz, _ax, _az, _baseY, _h;
    /// <summary>
    /// World position of every strip object; the vertices are stored relative to it.
    /// </summary>
    private Vector3 _origin;

    private GameObject _root;
    private readonly List<Image> _tabs = new();
    private RectTransform _marker;
    private HudBar _clock;
    private ResultMarks _marks;
    private UIParticles _particles;
    private Image _lane;

    /// <summary>
    /// Both are in _root's local rect space. Their difference each frame is the pull that Play
    /// applies.
    /// </summary>
    private Vector2 _mouse, _prevMouse;
    private bool _running, _finished;
    /// <summary>
    /// Stays at -1 until Finish, then counts the seconds since.
    /// </summary>
    private float _endT = -1f;
    private Strip _held;
    /// <summary>
    /// _speed is the windowed pull speed. _shownSpeed is its smoothed copy for the gauge. _tearT
    /// accumulates time spent over SpeedMax.
    /// </summary>
    private float _speed, _shownSpeed, _tearT;
    private float _timeLeft;
    /// <summary>
    /// _clockT is the sum of every Tick's dt and serves as the timestamp for speed samples.
    /// _scrapeT is the cooldown of the scrape sound.
    /// </summary>
    private float _scrapeT, _clockT;
    /// <summary>
    /// _grabX is the mouse x at the moment of grabbing, and drift is measured from it.
    /// </summary>
    private float _grabX, _stallT;
    /// <summary>
    /// Pairs of timestamp and mouse y, used by WindowSpeed.
    /// </summary>
    private readonly List<Vector2> _samples = new();

    public static int StripCount => Easy.I(Tier.Count(3, 4, 5), 2);

    // Şerit başı 7.5 sn.
    private static float TotalTime => Easy.F(Tier.Time(7.5f) * StripCount, 120f);

    /// <summary>
    /// Example: if the tolerance term is 1, the ratio is 1.55, so SpeedMin is 160/1.55 ≈ 103.2 and
    /// SpeedMax is 248.
    /// </summary>
    private static float SpeedRatio => 1f + 0.55f * Easy.F(Tier.Tol(1f), 3f);
    /// <summary>
    /// Allowed sideways distance from _grabX, and also the half-width of the drift lane.
    /// </summary>
    private static float DriftMax => Easy.F(Tier.Tol(45f), 200f);
    private static float SpeedMin => SpeedMid / SpeedRatio;
    private static float SpeedMax => SpeedMid * SpeedRatio;

    private int _done, _torn;

    private PeelStep(Studio studio, SurfaceScene table, ItemDrop item)
    {
        _studio = studio; _table = table; _item = item;
    }

    /// <summary>
    /// Returns null when any input is null or Setup fails. An exception from Setup is logged, and
    /// whatever was built before the failure is removed.
    /// </summary>
    public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop item)
    {
        if (studio == null || table == null || item == null) return null;
        var s = new PeelStep(studio, table, item);
        try { if (s.Setup()) return s; }
        catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Soyma kurulamadı: " + ex); }
        s.RemoveProps();
        return null;
    }

    private bool Setup()
    {
        // Setup fails unless the placed meat exists and has non-empty bounds.
        _meat = _table.PlaceItem(_studio, _item.gameObject, "PeelMeat", 2.5f, MeatMin, MeatMax, MeatDepth);
        if (_meat == null) return false;
        var b = _meat.GetBounds();
        if (b.size == Vector3.zero) return false;

        _cx = b.center.x; _cz = b.center.z;
        _ax = b.extents.x * ShellPadX; _az = b.extents.z * ShellPadZ;
        // The base sits 0.002 above the bounds' bottom. The height is floored at 0.01, so Dome and
        // the bend range never collapse.
        _baseY = b.min.y + 0.002f;
        _h = Mathf.Max(0.01f, b.size.y * ShellPadY);
        _origin = new Vector3(_cx, _baseY, _cz);

        _shellMat = MakeShellMaterial();
        if (_shellMat == null) return false;

        int n = StripCount;
        // Example: with n = 4 and _ax = 0.5, w is 0.25 and gap is 0.01. The first strip spans
        // _cx-0.495 to _cx-0.255. If any strip fails, Setup fails.
        float w = _ax * 2f / n, gap = w * GapFraction;
        for (int i = 0; i < n; i++)
        {
            float x0 = _cx - _ax + i * w + gap * 0.5f;
            float x1 = x0 + w - gap;
            var s = MakeStrip(x0, x1);
            if (s == null) return false;
            _strips.Add(s);
        }
        Log.Info($"[ChefsKiss] Soyma: {_item.gameObject.name}, {n} şerit, kabuk dokusu {_shellMat.name}");
        return true;
    }

    // Sıra: önce üretilen deri dokusu, sonra kabuk eşyasının malzemesi, son çare etin malzemesi kabuk tonuyla.
    private Material MakeShellMaterial()
    {
        Material tint = null;
        if (_item != null && SkinItems.TryGetValue(_item.gameObject.name, out var kind))
        {
            // Tavşan için kürk, tavuk için tüy dokusu kodda üretiliyor.
            var skinMat = MakeSkinMaterial(kind);
            if (skinMat != null) return skinMat;
        }
        // Every branch returns a new Material instance, which RemoveProps destroys.
        var prefab = Studio.FindItemPrefab(ShellItems[0], ShellItems[1]);
        var mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
        if (mr != null) tint = mr.sharedMaterial;

        if (tint != null)
        {
            var m = new Material(tint) { name = "CookingQTE_PeelShell" };
            return m;
        }
        // A null result here makes Setup fail.
        var fallback = _meat.Root.GetComponentInChildren<Renderer>(true);
        if (fallback == null || fallback.sharedMaterial == null) return null;
        var f = new Material(fallback.sharedMaterial) { name = "CookingQTE_PeelShellTint" };
        if (f.HasProperty("_Color")) f.SetColor("_Color", ShellTint);
        return f;
    }

    // Kabuk (yoksa et) malzemesinden türeyen, dokusu kodda üretilen bir malzeme.
    private Material MakeSkinMaterial(SkinKind kind)
    {
        var src = _meat != null ? _meat.Root.GetComponentInChildren<Renderer>(true) : null;
        Material baseMat = null;
        var prefab = Studio.FindItemPrefab(ShellItems[0], ShellItems[1]);
        var mr2 = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
        if (mr2 != null) baseMat = mr2.sharedMaterial;
        // Records whether the base came from the meat; this decides the render-queue adjustment
        // below.
        bool meatTinted = baseMat == null;
        if (meatTinted && src != null) baseMat = src.sharedMaterial;
        if (baseMat == null) return null;

        int size = kind == SkinKind.Fur ? FurTexSize : SkinTexSize;
        // Point filtering keeps the pixels blocky, and repeat wrap lets the UVs from MakeStrip
        // tile the texture across the dome.
        _skinTex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "CookingQTE_Skin" + kind, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        var r = new System.Random(kind == SkinKind.Fur ? 11 : 23);
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            Color c;
            if (kind == SkinKind.Fur)
            {
                // Çizgili perçemler, üstüne serpinti.
                float hairA = ((x * 7 + y / 3 * 13) % 4) == 0 ? 0.6f : 0f;
                float noise = (float)r.NextDouble() * 0.4f;
                c = Color.Lerp(FurBase, FurDark, Mathf.Clamp01(hairA + noise - 0.15f));
                // Ara sıra parlayan teller.
                double gl = r.NextDouble();
                if (gl < 0.10) c = Color.Lerp(c, FurLight, 0.7f);
                else if (gl < 0.13) c = Color.Lerp(c, Color.white, 0.5f);
            }
            else
            {
                // Sıra sıra kaydırılmış tüyler; kenarları ve ortadaki sap daha koyu.
                int row = y / 8;
                // Feathers are 8×8 tiles, and every odd row is shifted 4 pixels. w runs from
                // -0.875 to 0.875 across the tile.
                int col = (x + (row % 2) * 4) % 8;
                int t = y % 8;
                float w = (col - 4f + 0.5f) / 4f;
                // Example: at col 4, w = 0.125 and 4w² = 0.0625, so rows t = 0 and 1 are edge. At
                // col 2, 4w² = 0.5625, so only t = 0 is edge. At col 0, 4w² ≈ 3.06, so the test
                // never passes. This draws a dark cap at the top of each feather.
                bool onEdge = t + 4f * w * w < 1.5f;
                c = onEdge ? FeatherEdge : Color.Lerp(FeatherBase, FeatherEdge, 0.15f * (float)r.NextDouble());
                // Darkens the centre column below the cap as the shaft.
                if (col == 4 && t > 2) c = Color.Lerp(c, FeatherEdge, 0.4f);
            }
            px[y * size + x] = c;
        }
        _skinTex.SetPixels(px);
        // Uploads the pixels without mipmaps and keeps the texture readable.
        _skinTex.Apply(false, false);

        var mat = new Material(baseMat) { name = "CookingQTE_PeelSkin" + kind };
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _skinTex);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);   // malzemenin tonu dokunun üstüne binmesin
        // Clearing these maps stops the base material's normal and gloss detail from showing over
        // the generated pattern.
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
        // Etin malzemesinden türediyse etten hemen sonra çizilsin.
        if (meatTinted && src != null && src.sharedMaterial != null)
            mat.renderQueue = src.sharedMaterial.renderQueue + 1;
        return mat;
    }

    // --- Şerit üretimi ------------------------------------------------------------------------

    private static float SuperRoot(float a) => a <= 0f ? 0f : Mathf.Pow(a, 1f / 3f);

    // Etin üstüne oturan kabuk kubbesi: kenarlara doğru alçalan bir süper elips.
    private Vector3 Dome(float x, float v)
    {
        // v runs from 0 at the +z edge to 1 at the -z edge. The 0.999 clamp keeps halfZ above zero
        // at the x ends. Example: at x = _cx, v = 0 gives z = _cz+_az and y = _baseY, and v = 0.5
        // gives z = _cz and y = _baseY+_h.
        float ct = Mathf.Pow(Mathf.Abs(Mathf.Clamp((x - _cx) / _ax, -0.999f, 0.999f)), DomeShape);
        float halfZ = _az * SuperRoot(1f - ct);
        float z = _cz + halfZ * (1f - 2f * v);
        float cz2 = Mathf.Abs(Mathf.Clamp((z - _cz) / _az, -1f, 1f));
        float y = _baseY + _h * SuperRoot(1f - ct - Mathf.Pow(Mathf.Abs(cz2), DomeShape));
        return new Vector3(x, y, z);
    }

    private Strip MakeStrip(float x0, float x1)
    {
        int vertsA = (Rows + 1) * (Cols + 1);
        var s = new Strip { X0 = x0, X1 = x1, Xc = (x0 + x1) * 0.5f,
            Base = new Vector3[vertsA], Arc = new float[vertsA], Verts = new Vector3[vertsA * 2] };

        var uvs = new Vector2[vertsA * 2];
        for (int c = 0; c <= Cols; c++)
        {
            // UVs come from world x and arc length, so the texture runs on across neighbouring
            // strips. Because they stay tied to arc, the texture does not stretch when vertices
            // move.
            float x = Mathf.Lerp(x0, x1, (float)c / Cols);
            float arc = 0f;
            for (int r = 0; r <= Rows; r++)
            {
                int i = r * (Cols + 1) + c;
                s.Base[i] = Dome(x, (float)r / Rows);
                // Arc resets for each column and accumulates row by row from the +z edge.
                if (r > 0) arc += Vector3.Distance(s.Base[i], s.Base[i - (Cols + 1)]);
                s.Arc[i] = arc;
                uvs[i] = uvs[i + vertsA] = new Vector2(x / UvTile, arc / UvTile);
            }
        }

        // Exterior + interior; iç yüz verteks indeksini vertsA kaydırıyor.
        var tris = new List<int>(2160);
        for (int r = 0; r < Rows; r++)
        for (int c = 0; c < Cols; c++)
        {
            // a and b are a row's left and right corners, and cDown and d the same corners one row
            // on. The inner face repeats each triangle with reversed winding, offset by vertsA, so
            // the strip shows from both sides.
            int a = r * (Cols + 1) + c, b = a + 1, cDown = a + (Cols + 1), d = cDown + 1;
            tris.Add(cDown); tris.Add(a); tris.Add(d);
            tris.Add(a); tris.Add(b); tris.Add(d);
            tris.Add(cDown + vertsA); tris.Add(d + vertsA); tris.Add(a + vertsA);
            tris.Add(a + vertsA); tris.Add(d + vertsA); tris.Add(b + vertsA);
        }

        s.Mesh = new Mesh { name = "CookingQTE_PeelStrip" };
        // Apply rewrites the vertices on every drag frame.
        s.Mesh.MarkDynamic();
        // Fills Verts with the resting positions relative to _origin before the mesh is given
        // them.
        UpdateVerts(s, 0f, false);
        s.Mesh.vertices = s.Verts;
        s.Mesh.uv = uvs;
        s.Mesh.SetTriangles(tris, 0);
        s.Mesh.RecalculateNormals();
        s.Mesh.RecalculateBounds();

        var go = new GameObject("PeelStrip");
        // The strip object is placed at _origin so the relative vertices land on the dome. A
        // failed AddObject returns null and aborts Setup.
        go.transform.position = _origin;
        go.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = _shellMat;
        s.Prop = _studio.AddObject(go, "PeelStrip");
        return s.Prop != null ? s : null;
    }

    // Şerit ucundan geriye doğru yüzeyden ayrılıyor; soyulan kısım ucun üstünde kıvrılıyor.
    private void UpdateVerts(Strip s, float p, bool torn)
    {
        int vertsA = (Rows + 1) * (Cols + 1);
        // Example: with _h = 0.1 and p = 0.5, bendRange is 0.1 × 0.16 × 1.25 = 0.02.
        float bendRange = _h * CurlRadius * (1f + 0.5f * p);   // Uzunlaştıkça daha geniş kıvrılır.
        for (int c = 0; c <= Cols; c++)
        {
            float totalArc = s.Arc[(Rows * (Cols + 1)) + c];
            // Vertices past start still rest on the dome, and those behind it curl around the
            // front.
            float start = p * totalArc;
            Vector3 tip = FrontOf(s, c, start);
            for (int r = 0; r <= Rows; r++)
            {
                int i = r * (Cols + 1) + c;
                Vector3 v;
                float arc = s.Arc[i];
                if (arc >= start) v = s.Base[i];   // Taban: henüz soyulmamış kısım.
                else if (torn) v = tip;            // Kopunca tamamen lif yumağı.
                else
                {
                    // d is the angle in radians, and the radius shrinks toward 0.55 of bendRange
                    // over two turns, which forms a spiral. Example: with start 0.1, arc 0.05 and
                    // bendRange 0.02, d = 2.5 and rr ≈ 0.0182. The vertex rises about 0.0328 and
                    // moves forward about 0.0109.
                    float d = (start - arc) / Mathf.Max(1e-4f, bendRange);
                    float rr = bendRange * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(d / (Mathf.PI * 4f)));
                    v = tip + Vector3.up * (rr * (1f - Mathf.Cos(d))) + Vector3.forward * (rr * Mathf.Sin(d));
                }
                // Both faces always get the same position.
                s.Verts[i] = s.Verts[i + vertsA] = v - _origin;
            }
        }
    }

    /// <summary>
    /// Walks one column for the first row whose Arc reaches sf, then interpolates from the previous
    /// row. At sf = 0 it returns row 0. Past the total arc it returns the last row.
    /// </summary>
    private static Vector3 FrontOf(Strip s, int col, float sf)
    {
        int prev = col;
        for (int r = 1; r <= Rows; r++)
        {
            int i = r * (Cols + 1) + col;
            if (s.Arc[i] >= sf)
            {
                float a0 = s.Arc[prev], a1 = s.Arc[i];
                float k = a1 > a0 ? (sf - a0) / (a1 - a0) : 0f;
                return Vector3.Lerp(s.Base[prev], s.Base[i], k);
            }
            prev = i;
        }
        return s.Base[Rows * (Cols + 1) + col];   // Tamamen soyulmuş — dip uçla çakışıyor.
    }

    private Vector3 FrontWorld(Strip s)
    {
        // The middle column stands for the whole strip's front in grabbing, tabs, the lane and
        // effects.
        int col = Cols / 2;
        float totalArc = s.Arc[(Rows * (Cols + 1)) + col];
        return FrontOf(s, col, s.P * totalArc);
    }

    /// <summary>
    /// Must follow any change to P or State; otherwise the mesh keeps its old shape.
    /// </summary>
    private void Apply(Strip s)
    {
        UpdateVerts(s, s.P, s.State == StripState.Torn);
        s.Mesh.vertices = s.Verts;
        s.Mesh.RecalculateNormals();
        s.Mesh.RecalculateBounds();
    }

    /// <summary>
    /// Also handles a partially built step, since _strips holds only the strips already made. The
    /// skin texture is left for Dispose.
    /// </summary>
    private void RemoveProps()
    {
        foreach (var s in _strips)
        {
            if (_studio != null && s.Prop != null) _studio.RemoveProp(s.Prop);
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
        }
        _strips.Clear();
        if (_studio != null) _studio.RemoveProp(_meat);
        _meat = null;
        if (_shellMat != null) UnityEngine.Object.Destroy(_shellMat);
        _shellMat = null;
    }

    // --- Arayüz ---------------------------------------------------------------------------------

    public void Build(Transform parent)
    {
        _root = new GameObject("PeelStep", typeof(RectTransform));
        _root.transform.SetParent(parent, false);

        // Widens the framing to the whole dome plus 30 percent headroom above it for the curl.
        var bounds = _meat.GetBounds();
        bounds.Encapsulate(new Vector3(_cx - _ax, _baseY + _h * 1.3f, _cz + _az));
        bounds.Encapsulate(new Vector3(_cx + _ax, _baseY, _cz - _az));
        _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
        _studio.SetShot(Studio.ShotSide(bounds, CameraPitch, 0f, CameraPadding), CameraBlend);
        _studio.Show();

        foreach (var s in _strips)
        {
            float top = UI(Dome(s.Xc, 0f)).y, bottom = UI(Dome(s.Xc, 1f)).y;
            // Example: a front at UI y 120 and a back at -60 give a LenUI of 180. Play then needs
            // 270 units of downward drag for a full peel.
            s.LenUI = Mathf.Max(30f, Mathf.Abs(top - bottom));

            var tab = PixelArt.Img(_root.transform, PixelArt.Ring, Gold, new Vector2(TabSize, TabSize), Vector2.zero);
            tab.raycastTarget = false;
            UIFactory.AddOutline(tab.gameObject, new Color(0, 0, 0, 0.6f));
            // Tabs are added in strip order, and UpdateOverlay pairs them by index.
            _tabs.Add(tab);
        }

        // Elin kayma payı.
        _lane = PixelArt.Img(_root.transform, PixelArt.Square, new Color(1f, 1f, 1f, 0.12f), new Vector2(10f, 10f), Vector2.zero);
        _lane.raycastTarget = false;
        _lane.rectTransform.pivot = new Vector2(0.5f, 1f);
        _lane.gameObject.SetActive(false);

        _clock = new HudBar(_root.transform, new Vector2(0f, 228f), 300f, 12f, HudBar.GoodFill, null, null).AddClock();

        float gy = -254f;
        var track = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor, new Vector2(GaugeW, GaugeH), new Vector2(0f, gy));
        UIFactory.StyleTrack(track);
        // SpeedMax always sits at 0.625 of the gauge and amber starts at 0.531. With a ratio of
        // 1.55, SpeedMin falls at about 0.26.
        float max = GaugeMax;
        Zone(track.transform, 0f, SpeedMin / max, Slow);
        Zone(track.transform, SpeedMin / max, SpeedMax * AmberFrom / max, GreenZone);
        Zone(track.transform, SpeedMax * AmberFrom / max, SpeedMax / max, Amber);
        Zone(track.transform, SpeedMax / max, 1f, new Color(0.75f, 0.27f, 0.23f, 1f));

        var markerGo = UIFactory.CreateImage(track.transform, Color.white, new Vector2(4f, 28f), Vector2.zero);
        _marker = (RectTransform)markerGo.transform;
        _marker.anchorMin = _marker.anchorMax = new Vector2(0f, 0.5f);
        _marker.pivot = new Vector2(0.5f, 0.5f);
        UIFactory.AddOutline(markerGo, new Color(0, 0, 0, 0.8f));

        UIFactory.CreateText(_root.transform, L.T("peel.sticks"), 15, TextAnchor.MiddleLeft, new Color(0.85f, 0.78f, 0.66f), new Vector2(-100f, gy - 20f), new Vector2(120f, 20f));
        UIFactory.CreateText(_root.transform, L.T("peel.tears"), 15, TextAnchor.MiddleRight, new Color(1f, 0.6f, 0.5f), new Vector2(100f, gy - 20f), new Vector2(120f, 20f));

        if (ResultMarks.Enabled) _marks = new ResultMarks(_root.transform, new Vector2(0f, gy - 46f), StripCount, 0, true);
        _particles = new UIParticles(_root.transform);

        _timeLeft = TotalTime;
        UpdateOverlay();
    }

    /// <summary>
    /// Puts SpeedMax at 1/1.6 of the gauge, which leaves room to show overspeed.
    /// </summary>
    private static float GaugeMax => SpeedMax * 1.6f;

    /// <summary>
    /// Ranges are clamped to 0..1, empty ranges are skipped, and segments are left-anchored along
    /// the track.
    /// </summary>
    private static void Zone(Transform track, float from, float to, Color c)
    {
        from = Mathf.Clamp01(from);
        to = Mathf.Clamp01(to);
        if (to <= from) return;
        const float inner = 314f;
        var rt = (RectTransform)UIFactory.CreateImage(track, c, new Vector2((to - from) * inner, 10f), Vector2.zero).transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = new Vector2(3f + from * inner, 0f);
    }

    public void Begin()
    {
        _running = true;
        // Syncing the previous mouse position stops the first frame from reading a jump from a
        // stale position.
        _prevMouse = _mouse;
    }

    private Vector2 UI(Vector3 world) => _studio.WorldToUI(world);

    // --- Oyun döngüsü -----------------------------------------------------------------------------

    public void Tick(float dt)
    {
        // Does nothing before Build. Particles, mouse, flights and overlay update even before
        // Begin and after Finish.
        if (_root == null) return;
        _particles.Tick(dt);
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out var local);
        _mouse = local;
        _clockT += dt;

        if (_running && !_finished) Play(dt);
        else if (_finished) _speed = 0f;

        // Updated after Play, so Play always sees this frame's movement.
        _prevMouse = _mouse;
        // Example: at dt = 1/60 the marker closes about 18 percent of the remaining gap each
        // frame.
        _shownSpeed = Mathf.Lerp(_shownSpeed, _speed, 1f - Mathf.Exp(-dt * MarkerFollow));
        TickFly(dt);
        if (_endT >= 0f) _endT += dt;
        UpdateOverlay();
    }

    private void Play(float dt)
    {
        _timeLeft -= dt;
        // On timeout, any held strip is dropped, and the still-idle strips appear as torn in the
        // result marks.
        if (_timeLeft <= 0f) { _timeLeft = 0f; Release(); Finish(); return; }

        if (_held == null)
        {
            _speed = 0f;
            if (Input.GetMouseButtonDown(0)) TryGrab();
            return;
        }
        // Letting go keeps the strip's progress; it can be grabbed again from its current front.
        if (!Input.GetMouseButton(0)) { Release(); return; }

        // Çekiş, farenin aşağı doğru hareketinden okunuyor.
        float rise = _prevMouse.y - _mouse.y;
        _speed = WindowSpeed();
        if (rise > 0f && _speed >= SpeedMin)
        {
            float len = _held.LenUI * DragScale;
            // Example: with LenUI 180 the divisor is 270, so a 9-unit downward move adds about
            // 0.033 to P.
            _held.P = Mathf.Min(1f, _held.P + rise / len);
            Apply(_held);
            _scrapeT -= dt;
            if (_scrapeT <= 0f) { Sfx.Play(SfxKind.Scrape, 0.25f, 0.08f); _scrapeT = 0.18f; }
        }

        // Çok hızlı çekmek şeridi yırtıyor.
        if (_speed > SpeedMax) _tearT += dt;
        else _tearT = Mathf.Max(0f, _tearT - dt * 2f);
        // Overspeed time decays twice as fast as it builds, so only about 0.15 s of sustained
        // overspeed tears the strip.
        if (_tearT > TearTime) { Tear(_held); return; }

        // Elin tuttuğu yerden yana çok sapması da yırtıyor.
        if (Mathf.Abs(_mouse.x - _grabX) > DriftMax) { Tear(_held); return; }

        // Soyulmaya başlamış şeritte uzun süre çok yavaş kalmak da yırtıyor.
        if (_held.P > StallFrom && _speed < SpeedMin) _stallT += dt;
        else _stallT = 0f;
        if (_stallT > StallTime) { Tear(_held); return; }

        // Completion is checked after every tear test, so a tear in the same frame takes
        // precedence.
        if (_held.P >= DoneAt) Complete(_held);
    }

    // Çekiş hızı son ~0,2 sn'lik örneklerden ölçülüyor.
    private float WindowSpeed()
    {
        // Keeps at least two samples and drops older ones beyond SpeedWindow. Example: oldest
        // sample at t = 1.00, y = 50 and now at t = 1.20, y = 10 gives 200. Under 0.05 s of
        // history, the previous speed is kept, which is 0 right after a grab.
        _samples.Add(new Vector2(_clockT, _mouse.y));
        while (_samples.Count > 2 && _clockT - _samples[0].x > SpeedWindow) _samples.RemoveAt(0);
        var a = _samples[0];
        float dt = _clockT - a.x;
        return dt < 0.05f ? _speed : Mathf.Max(0f, (a.y - _mouse.y) / dt);
    }

    /// <summary>
    /// Picks the nearest idle strip front within GrabRadius; on equal distance the later strip
    /// wins. The sampling, drift, stall and tear state all restart for the new hold.
    /// </summary>
    private void TryGrab()
    {
        Strip best = null;
        float bd = GrabRadius;
        foreach (var s in _strips)
        {
            if (s.State != StripState.Idle) continue;
            float d = Vector2.Distance(_mouse, UI(FrontWorld(s)));
            if (d <= bd) { bd = d; best = s; }
        }
        if (best == null) return;
        _held = best;
        _speed = 0f; _samples.Clear(); _grabX = _mouse.x;
        _stallT = 0f; _tearT = 0f;
        Sfx.Play(SfxKind.Flap, 0.4f, 0.08f);
    }

    private void Release()
    {
        // The strip's P is kept, and _stallT is reset by the next TryGrab.
        _held = null;
        _samples.Clear();
        _tearT = 0f;
    }

    /// <summary>
    /// Marks the strip torn, collapses its peeled part onto the front, counts it, plays the burst
    /// and sound, drops the hold and checks for the end.
    /// </summary>
    private void Tear(Strip s)
    {
        var at = UI(FrontWorld(s));
        s.State = StripState.Torn;
        Apply(s); _torn++;
        _particles.Burst(at, 14, Bad, 120f, 90f, 0.5f, 220f, 5f);
        Sfx.Play(SfxKind.Miss, 0.7f, 0.08f);
        Release();
        _speed = 0f;
        CheckEnd();
    }

    private void Complete(Strip s)
    {
        s.P = 1f; s.State = StripState.Done;
        Apply(s); _done++;
        var at = UI(FrontWorld(s));
        Juice.Golden(_root.transform, at, UIFactory.GetItemIcon(_item));
        Sfx.Play(SfxKind.Good, 0.6f, 0.08f);

        // Tamamlanan şerit dönerek havaya savrulup düşüyor.
        float r = Mathf.Max(_ax, _az);
        s.FlyT = 0f;
        s.FlyFrom = s.Prop.Root.transform.position;
        s.FlyVel = new Vector3(UnityEngine.Random.Range(-1f, 1f) * r, 3.2f * r, -1.6f * r);
        s.FlySpin = new Vector3(UnityEngine.Random.Range(-400f, 400f), UnityEngine.Random.Range(-200f, 200f), UnityEngine.Random.Range(-400f, 400f));

        Release();
        _speed = 0f;
        CheckEnd();
    }

    /// <summary>
    /// Ballistic path with gravity 9r. Example: with r = 0.2, the upward speed is 0.64, the peak
    /// comes at about 0.36 s and the height is about +0.06 at 0.6 s. The rotation is set absolutely
    /// from spin × time.
    /// </summary>
    private void TickFly(float dt)
    {
        float g = 9f * Mathf.Max(_ax, _az);
        foreach (var s in _strips)
        {
            if (s.FlyT < 0f || s.Prop == null || s.Prop.Root == null) continue;
            s.FlyT += dt;
            var tr = s.Prop.Root.transform;
            tr.position = s.FlyFrom + s.FlyVel * s.FlyT + Vector3.down * (0.5f * g * s.FlyT * s.FlyT);
            tr.rotation = Quaternion.Euler(s.FlySpin * s.FlyT);
            if (s.FlyT >= FlyTime) s.Prop.Root.SetActive(false);
        }
    }

    private void CheckEnd()
    {
        // Returns while any strip is idle, so Finish runs only once every strip is done or torn.
        foreach (var s in _strips) if (s.State == StripState.Idle) return;
        Finish();
    }

    private void Finish()
    {
        // Repeated calls do nothing. The ding needs 90 percent done: with 3 to 9 strips this means
        // every strip.
        if (_finished) return;
        _finished = true; _running = false;
        _endT = 0f;
        if (_done >= StripCount * 0.9f) Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
    }

    private void UpdateOverlay()
    {
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
        bool live = !_finished;

        for (int i = 0; i < _strips.Count && i < _tabs.Count; i++)
        {
            var s = _strips[i];
            // While one strip is held, only its tab shows; it shrinks to 0.7 and turns pale. The
            // others pulse between 1 and 1.12 scale.
            bool show = live && s.State == StripState.Idle && (_held == null || _held == s);
            _tabs[i].gameObject.SetActive(show);
            if (!show) continue;
            _tabs[i].rectTransform.anchoredPosition = UI(FrontWorld(s));
            float scale = _held == s ? 0.7f : 1f + 0.12f * pulse;
            _tabs[i].rectTransform.sizeDelta = new Vector2(TabSize, TabSize) * scale;
            _tabs[i].color = _held == s ? new Color(1f, 1f, 1f, 0.8f) : Gold;
        }

        // Elin kayma payı — sapma arttıkça kırmızıya dönüyor.
        if (_lane != null)
        {
            bool show = live && _held != null;
            _lane.gameObject.SetActive(show);
            if (show)
            {
                Vector2 tip = UI(FrontWorld(_held));
                float topY = tip.y, bottomY = UI(Dome(_held.Xc, 1f)).y;
                float danger = Mathf.Clamp01(Mathf.Abs(_mouse.x - _grabX) / Mathf.Max(1f, DriftMax));
                // With the top pivot, the lane hangs down from just above the front to 30 units
                // below the strip's back edge, and is never shorter than 10. Squaring the drift
                // fraction keeps the lane faint until late: at half drift the blend is 0.25.
                float upTo = Mathf.Max(10f, topY + 10f - bottomY + 30f);
                _lane.rectTransform.anchoredPosition = new Vector2(_grabX, topY + 10f);
                _lane.rectTransform.sizeDelta = new Vector2(DriftMax * 2f, upTo);
                _lane.color = Color.Lerp(new(1f, 1f, 1f, 0.1f), new(1f, 0.35f, 0.3f, 0.35f), danger * danger);
            }
        }

        if (_marker != null)
            _marker.anchoredPosition = new Vector2(3f + Mathf.Clamp01(_shownSpeed / GaugeMax) * 314f, 0f);

        _clock?.Set(TotalTime > 0f ? _timeLeft / TotalTime : 0f);

        if (_marks != null)
        {
            // After finishing, strips still idle are added to the torn count, so the marks add up
            // to StripCount.
            _marks.Sync(_done, _done, _torn + (_finished ? Mathf.Max(0, StripCount - _done - _torn) : 0), 0);
            _marks.Tick(Time.deltaTime);
        }
    }

    // --- İpuçlandırma -----------------------------------------------------------------------------------

    public void GhostTick(float t, float dt, GhostHand hand)
    {
        // Plays only before Begin and only on the first strip, driven by the loop phase l.
        if (_root == null || _running || _strips.Count == 0) return;
        var s = _strips[0];
        float l = GhostHand.Loop(t, 2.8f);
        // Phases: until 0.5 the hand slides in from a (50,40) offset. From 0.5 to 2.1 it tugs
        // while P rises to AmberFrom. P holds there until 2.66, then resets. The demo never
        // reaches DoneAt, so the strip is never completed.
        bool tugging = l >= 0.5f && l < 2.1f;
        float yank = l < 0.5f ? 0f : Mathf.Clamp01((l - 0.5f) / 1.6f);
        s.P = l < 2.1f ? yank * AmberFrom : AmberFrom;
        if (l >= 2.66f) s.P = 0f;   // döngü başında temiz bir şerit olsun
        Apply(s);
        // El şeridin ucuna yaklaşıyor, sonra ucu izleyerek çekiyor.
        var target = UI(FrontWorld(s));
        if (l < 0.5f) target += new Vector2(50f, 40f) * (1f - l / 0.5f);
        hand.Set((RectTransform)_root.transform, target, tugging);
        // Showing SpeedMid places the gauge marker at the middle of the speed range.
        _speed = tugging ? SpeedMid : 0f;
    }

    /// <summary>
    /// Returns the first strip to unpeeled so play starts clean.
    /// </summary>
    public void GhostEnd()
    {
        if (_strips.Count == 0) return;
        _strips[0].P = 0f;
        Apply(_strips[0]);
        _speed = 0f;
    }

    /// <summary>
    /// Waits ResultHold seconds after Finish so the end state stays visible. Success needs half the
    /// strips done: 5 strips need 3.
    /// </summary>
    public bool IsFinished => _finished && _endT >= ResultHold;
    public bool Succeeded => _finished && _done >= StripCount / 2f;
    public float Points => _done;
    public float MaxPoints => StripCount;

    /// <summary>
    /// Frees the props, meshes and shell material, then the skin texture, particles and UI root.
    /// </summary>
    public void Dispose()
    {
        RemoveProps();
        if (_skinTex != null) UnityEngine.Object.Destroy(_skinTex);
        _skinTex = null;
        if (_particles != null)
            _particles.Clear();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
    }
}
