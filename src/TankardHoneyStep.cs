/*
 * Runs a pouring minigame: a target model sits in a 3D studio, and a vessel hung from a pivot at
 * its mouth edge tips over and pours sauce wherever the mouse points inside a square UI area. A
 * factory places the props and returns null on any failure. Build then frames the camera, captures
 * a per-texel mask of the target, optionally lays a wavy route band over it, and creates the paint
 * texture, stream segments and HUD bars. Each Tick turns mouse input into tilt and stream, spawns
 * growing blobs that are stamped into a CPU paint buffer, uploads that buffer once, and measures
 * coverage as the share of sampled mask texels whose alpha exceeds 90. The step ends at once when
 * coverage reaches PerfectAt; otherwise it ends once the honey is gone (poured out or emptied by
 * the time limit), SettleTime has passed and no blob is still growing.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// 3D bal adımı: hedef yiyecek tepside 3D duruyor, kupadan dökülen bal onun üstüne akıyor.
    /// Oyuncu fareyi alanda gezdirir; basılı tutunca kupa devrilir ve bal fare noktasına damlar.
    /// Rota modunda (ziyafet/yemek) yalnızca rota şeridi içindeki alan dolduruluyor sayılır.
    /// </summary>
    public class TankardHoneyStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// FeastFit and FeastDepthFit are only handed to FeastStudio.Place when a feast or dish
        /// model is placed.
        /// </summary>
        private const float FeastFit = 0.85f;
        private const float FeastDepthFit = 1.3f;
        private const float VesselSizeFactor = 0.32f;
        /// <summary>
        /// RouteAmp scales the sine swing of the route by the mask's pixel height, so 0.28 on a
        /// 40-texel-tall mask swings about 11 texels above and below the middle line.
        /// </summary>
        private const float RouteAmp = 0.28f;
        /// <summary>
        /// RouteMargin trims this fraction of the mask width from each end, so the route spans the
        /// middle 76 percent.
        /// </summary>
        private const float RouteMargin = 0.12f;
        /// <summary>
        /// RouteSamples is the number of route points, which gives 59 drawn segments.
        /// </summary>
        private const int RouteSamples = 60;
        private const float RouteViewFill = 0.95f;
        /// <summary>
        /// These colors draw a route segment's band and line, and the band's color once that
        /// segment's midpoint is painted.
        /// </summary>
        private static readonly Color RouteBand = new Color(0.55f, 0.55f, 0.50f, 0.30f);
        private static readonly Color RouteLine = new Color(0.94f, 0.62f, 0.15f, 0.90f);
        private static readonly Color RouteDone = new Color(0.49f, 0.91f, 0.49f, 0.22f);
        /// <summary>
        /// While the stream is full, one blob spawns every 0.03 s, about 33 per second.
        /// </summary>
        private const float SpawnInterval = 0.03f;
        /// <summary>
        /// GrowTime is the time a blob takes to grow from its start radius to full size before it
        /// is stamped into the paint.
        /// </summary>
        private const float GrowTime = 0.35f;
        /// <summary>
        /// DripChance is the probability that a blob stamped on the target also starts a sliding
        /// drip.
        /// </summary>
        private const float DripChance = 0.12f;
        /// <summary>
        /// After the honey runs out, Tick waits this many seconds (and for all blobs to finish)
        /// before judging the result.
        /// </summary>
        private const float SettleTime = 0.7f;

        /// <summary>
        /// Camera angles are in degrees. ViewFill and RouteViewFill divide the extent that must
        /// fit, so smaller values pull the camera back.
        /// </summary>
        private const float CameraPitch = 60f;
        private const float CameraYaw = 0f;
        private const float ViewFill = 0.75f;
        private const float CameraBlend = 0.6f;

        /// <summary>Gerçek kupa eninin eşya boyutuna oranı.</summary>
        private const float TankardSizeFactor = 0.4f;
        /// <summary>
        /// Spawn rotation for the tankard prefab, also used when the feast path falls back to a
        /// tankard.
        /// </summary>
        private static readonly Vector3 TankardBaseEuler = new Vector3(0f, 180f, 0f);
        /// <summary>Dökmek için kupanın devrildiği en büyük açı (Z).</summary>
        private const float PourTilt = 115f;
        /// <summary>Kupanın dönüş hızı (derece/sn).</summary>
        private const float TiltSpeed = 420f;
        /// <summary>
        /// With PourTilt at 115, flow starts at 69 degrees; at TiltSpeed 420 that is about 0.16 s
        /// after pressing from upright.
        /// </summary>
        private const float PourStartFraction = 0.6f;   // kupa bu kadar eğilince bal akmaya başlar
        /// <summary>Kupa ağzının dökme noktasına göre yatay kayması (eşya enine oranla).</summary>
        private const float LipOffsetFactor = 0.12f;
        private const int StreamSegments = 14;           // bal akım çizgisinin parça sayısı
        private const float StreamGrowSpeed = 6f;        // 0..1 akım uzama hızı (1/sn)
        private const float PourHeightFactor = 0.45f;    // kupa ağzının dökme noktasının üstündeki yüksekliği
        /// <summary>
        /// AreaSize is the side of the square UI area in root-local units. The 96-texel paint and
        /// mask grids cover it, so one texel spans about 4.17 units.
        /// </summary>
        private const float AreaSize = 400f;
        private const float AreaY = -10f;   // alan biraz yukarı: altta bar/Next için yer
        private const int TexSize = 96;
        /// <summary>
        /// Coverage samples only texels whose x and y are both even, roughly a quarter of the mask.
        /// Route mode replaces these with every texel in the band.
        /// </summary>
        private const int SampleStep = 2;
        /// <summary>
        /// BlobTexSize is only passed to the style when the blob sprite is requested.
        /// </summary>
        private const int BlobTexSize = 12;

        private readonly PourStyle _style;

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private StudioProp _item;
        /// <summary>
        /// World bounds of the placed target, read once at setup; camera framing, pour plane
        /// height, lip offset and the ghost path all derive from it.
        /// </summary>
        private Bounds _itemBounds;
        private StudioProp _tankard;
        /// <summary>
        /// An empty object placed at the vessel's mouth edge; the vessel is parented under it, so
        /// rotating the pivot tips the vessel around its lip.
        /// </summary>
        private GameObject _tankardPivot;
        /// <summary>
        /// The sign flips the Z rotation so the vessel always tips toward its own body side,
        /// whichever way the model faces.
        /// </summary>
        private float _tiltSign = 1f;         // devrilme yönü

        private GameObject _root;
        private Texture2D _paintTex;
        /// <summary>
        /// CPU copy of the paint texture, indexed y * TexSize + x like the mask. _dirty marks that
        /// it must be uploaded this frame.
        /// </summary>
        private Color32[] _paint;
        private bool _dirty;
        /// <summary>
        /// One flag per texel telling whether the target covers that texel of the area.
        /// </summary>
        private bool[] _mask;
        /// <summary>
        /// Indices of texels whose painted alpha decides coverage.
        /// </summary>
        private int[] _samples;
        private readonly List<RectTransform> _streamOuter = new List<RectTransform>();
        private readonly List<RectTransform> _streamInner = new List<RectTransform>();
        private float _streamHead;  // 0..1 akımın başı
        private float _streamTail;  // 0..1 akımın ucu
        private float _blobScale = 1f;        // alan ölçeğine göre damla piksel boyutu
        private readonly List<Blob> _blobs = new List<Blob>();
        private readonly List<Drip> _drips = new List<Drip>();
        /// <summary>
        /// Remaining honey, from 1 down to 0. It drains only while flowing, or drops to 0 at the
        /// time limit.
        /// </summary>
        private float _left = 1f;
        private HudBar _leftBar, _covBar, _timeBar;
        /// <summary>
        /// _runT counts only while running and unfinished, for the time limit. _time always
        /// advances and drives the stream wobble.
        /// </summary>
        private float _runT;
        private bool _running, _finished, _success;
        /// <summary>
        /// Countdown to the next blob spawn; it can go below zero and is refilled in steps of
        /// SpawnInterval.
        /// </summary>
        private float _spawnT;
        /// <summary>
        /// Countdown to the next coverage measurement, reset to 0.15 s each time.
        /// </summary>
        private float _covT;
        /// <summary>
        /// Time elapsed since the honey reached zero.
        /// </summary>
        private float _endT;
        private float _time;
        private float _coverage, _tilt;
        /// <summary>
        /// Counts blobs that landed off the mask.
        /// </summary>
        private int _waste;
        /// <summary>
        /// Mouse position in root-local UI units, clamped to the area edges.
        /// </summary>
        private Vector2 _mouse;
        private bool _mouseInArea;
        /// <summary>
        /// World point on the pour plane under the mouse. Vector3.zero means it is not set yet.
        /// </summary>
        private Vector3 _landing;
        /// <summary>Başarı patlamasında ve mini patlamalarda kullanılan ikon.</summary>
        public Sprite BurstIcon;
        private const int BurstEvery = 10;    // hedefte N damlada bir mini patlama

        // Ziyafet dökme (rota): model tepsiye konur, dökme yalnızca rota şeridi içinde sayılır.
        private int _onTargetBlobs;
        /// <summary>
        /// Set by the feast and dish factories, but BuildRoute clears it when no usable route fits
        /// the mask.
        /// </summary>
        private bool _routeMode;
        private FeastLevels _levels;
        private string _vesselName;         // günlük için aktif kap eşya/prefab adı
        private bool[] _routeMask;          // rota şeridi içindeki maske pikselleri
        private readonly List<Vector2> _route = new List<Vector2>();   // UI koordinatlarında rota noktaları
        private readonly List<Image> _routeBands = new List<Image>();  // parça başına şerit
        private readonly List<Image> _routeLines = new List<Image>();  // parça başına çizgi
        private readonly List<int> _routeSegTexel = new List<int>();   // her parçanın orta noktasının doku indeksi

        private static float RouteHalfWidth { get { return Easy.F(Tier.Tol(26f), 45f); } }   // piksel
        private static float Goal { get { return Easy.F(SettleTime, 0.15f); } }
        /// <summary>
        /// Perfect needs ten percentage points more coverage than Goal, and reaching it ends the
        /// step immediately.
        /// </summary>
        private static float PerfectAt { get { return Goal + 0.1f; } }
        private static float PourRate { get { return Tier.Speed(0.2f); } }        // fraction/sec
        private static float TimeLimit { get { return Easy.F(Tier.Time(15f), 120f); } }

        /// <summary>
        /// Private so the step is only made through the factories, which run setup and drop the
        /// step when it fails.
        /// </summary>
        private TankardHoneyStep(Studio studio, SurfaceScene table, PourStyle style)
        {
            _studio = studio;
            _table = table;
            // A null style falls back to the honey style.
            _style = style ?? PourStyle.Honey;
        }

        /// <summary>Eşya dökme: kupayı hedef eşyaya göre ölçekleyip dökme noktasında 3D koyar.</summary>
        public static TankardHoneyStep TryCreate(Studio studio, SurfaceScene table, ItemDrop target, PourStyle style = null)
        {
            // Missing arguments give null without creating any props.
            if (studio == null || table == null || target == null) return null;
            TankardHoneyStep step = new TankardHoneyStep(studio, table, style);
            try
            {
                if (step.Setup(target)) return step;
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] 3D bal kurulamadı: " + ex); }
            // Setup can fail after some props were already added, so whatever it created is
            // removed before returning null.
            step.RemoveProps();
            return null;
        }

        /// <summary>Ziyafet dökme (rota): ziyafet modeli tepsiye konur, kap olarak yiyeceğin kendisi
        /// (yoksa kupa) kullanılır ve yiyeceğin rengine göre sos dökülür.</summary>
        public static TankardHoneyStep TryCreateFeast(Studio studio, SurfaceScene table, string feastItem, ItemDrop food)
        {
            // Unlike TryCreate, this sets route mode before setup and derives the style from the
            // food's prefab name.
            if (studio == null || table == null || food == null) return null;
            GameObject prefab = FeastTable.FindFeastPrefab(feastItem);
            if (prefab == null) return null;
            TankardHoneyStep step = new TankardHoneyStep(studio, table, StyleFor(food));
            step._routeMode = true;
            try
            {
                if (step.SetupFeast(prefab, food)) return step;
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet dökme (rota) kurulamadı: " + ex); }
            step.RemoveProps();
            return null;
        }

        /// <summary>Yemeğe dökme (rota): verilen yemek prefab'ı üzerine, stil verilmezse yiyeceğin rengiyle.</summary>
        public static TankardHoneyStep TryCreateDish(Studio studio, SurfaceScene table, GameObject dishPrefab, ItemDrop food, PourStyle style)
        {
            // Same as the feast path, but the caller gives the dish model and may override the
            // style.
            if (studio == null || table == null || dishPrefab == null || food == null) return null;
            TankardHoneyStep step = new TankardHoneyStep(studio, table, style ?? StyleFor(food));
            step._routeMode = true;
            try
            {
                if (step.SetupFeast(dishPrefab, food)) return step;
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Yemeğe dökme (rota) kurulamadı: " + ex); }
            step.RemoveProps();
            return null;
        }

        /// <summary>Dökme sosu tarzı: jam, porridge ve soup kendi renkleriyle; tanımlanamazsa bal renkleri.</summary>
        public static PourStyle StyleFor(ItemDrop food)
        {
            // The prefab name is lowercased and matched in order jam, porridge, soup, so the first
            // match wins. A null food or no match gets the last palette.
            string pref = food != null ? food.gameObject.name.ToLowerInvariant() : "";
            string dishName = food != null ? Localization.instance.Localize(food.m_itemData.m_shared.m_name) : L.T("common.food");
            Color light, mid, dark;
            if (pref.Contains("jam"))
            {
                light = C(0xD4505C); mid = C(0x9E2634); dark = C(0x5E121C);
            }
            else if (pref.Contains("porridge"))
            {
                light = C(0x8CBCEF); mid = C(0x3D6FC0); dark = C(0x1D3566);
            }
            else if (pref.Contains("soup"))
            {
                light = C(0xF3D07A); mid = C(0xD6A742); dark = C(0x7C5A17);
            }
            else
            {
                light = C(0xE79A52); mid = C(0xC06A2C); dark = C(0x6B3415);
            }
            return new PourStyle { Name = dishName, NameLower = dishName.ToLowerInvariant(),
                Light = light, Mid = mid, Dark = dark,
                StreamOuter = new Color(mid.r, mid.g, mid.b, 0.95f),
                StreamInner = new Color(light.r, light.g, light.b, 0.85f),
                Speckle = 0f };
        }

        /// <summary>
        /// Unpacks a 24-bit RGB integer into 0..1 channels with alpha 1; for example 0x102030 gives
        /// 16/255, 32/255, 48/255.
        /// </summary>
        private static Color C(int hex) { return new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f); }

        /// <summary>
        /// Places the target, spawns a tankard 2 units above its bounds center, scales it, then
        /// hangs it from a pivot at its upper mouth edge. Returns false at any missing piece, and
        /// the caller then removes what was created.
        /// </summary>
        private bool Setup(ItemDrop target)
        {
            _item = _table.PlaceItem(_studio, target.gameObject, "HoneyTarget", 2.5f, 0.35f, 0.75f, 0.45f);
            if (_item == null) return false;
            _itemBounds = _item.GetBounds();
            GameObject prefab = Studio.FindItemPrefab("Tankard", "tankard");
            if (prefab == null) { Jotunn.Logger.LogWarning("[ChefsKiss] Kupa bulunamadı, bal adımı 2D olacak"); return false; }
            _tankard = _studio.AddPrefab(prefab, _studio.ToLocal(_itemBounds.center + Vector3.up * 2f), Quaternion.Euler(TankardBaseEuler), "Tankard");
            if (_tankard == null) return false;
            Transform tankardRoot = _tankard.Root.transform;
            Bounds cb = _tankard.GetBounds();
            if (cb.size == Vector3.zero) return false;
            // Gerçek kupa: hedef yiyeceğin ~%40'ı kadar.
            float cupMax = Mathf.Max(cb.size.x, Mathf.Max(cb.size.y, cb.size.z));
            // The scale makes the cup's largest dimension 0.4 of the target width; for example a
            // 1.0-wide target and a 0.5 cup gives 0.4 / 0.5 = 0.8. The clamp to 0.05..30 and the
            // 0.01 floor keep tiny or huge models usable.
            float s = Mathf.Clamp(_itemBounds.size.x * TankardSizeFactor / Mathf.Max(0.01f, cupMax), 0.05f, 30f);
            tankardRoot.localScale = tankardRoot.localScale * s;
            // Bounds are read again because the scaling changed them; otherwise the pivot would
            // sit at the unscaled edge.
            cb = _tankard.GetBounds();
            // Dönme merkezi: kupanın sol-üst kenarı (ağız)
            Vector3 mouthEdge = new Vector3(cb.min.x, cb.max.y, cb.center.z);
            // The pivot takes the studio layer and parent, so it renders in the same studio view
            // as the props.
            _tankardPivot = new GameObject("TankardPivot"); _tankardPivot.layer = Studio.Layer;
            _tankardPivot.transform.SetParent(_studio.Root, false);
            _tankardPivot.transform.position = mouthEdge;
            // worldPositionStays keeps the vessel where it is, so only the pivot moves it from now
            // on.
            tankardRoot.SetParent(_tankardPivot.transform, true);
            // If the vessel body lies to the right of the mouth edge the sign is +1, otherwise -1.
            _tiltSign = cb.center.x > mouthEdge.x ? 1f : -1f;
            return true;
        }

        /// <summary>
        /// Places the feast model, then tries the food's own model as the vessel with no extra
        /// rotation, falling back to a tankard. _vesselName only feeds the route log line.
        /// </summary>
        private bool SetupFeast(GameObject feastPrefab, ItemDrop food)
        {
            _item = FeastStudio.Place(_studio, _table, feastPrefab, FeastFit, 0f, 1f, out _levels, FeastDepthFit);
            if (_item == null) return false;
            _itemBounds = _item.GetBounds();
            // Kap olarak yiyeceğin kendi modeli kullanılır.
            if (SetupVessel(food.gameObject, Vector3.zero, VesselSizeFactor))
            {
                _vesselName = food.gameObject.name;
                return true;
            }
            // Kap modeli kurulamazsa varsayılan Tankard.
            GameObject fallback = Studio.FindItemPrefab("Tankard", "tankard");
            _vesselName = "Tankard";
            return fallback != null && SetupVessel(fallback, TankardBaseEuler, VesselSizeFactor);
        }

        /// <summary>Kabı kurar: hedefin boyutuna göre ölçekler, ağız kenarı etrafında devrilecek şekilde
        /// pivota bağlar. Varsa önceki kap sökülür.</summary>
        private bool SetupVessel(GameObject prefab, Vector3 euler, float sizeFactor)
        {
            // An earlier vessel and pivot are torn down first, so a failed first attempt leaves
            // nothing behind before the fallback.
            if (_tankard != null) { _studio.RemoveProp(_tankard); _tankard = null; }
            if (_tankardPivot != null) { UnityEngine.Object.Destroy(_tankardPivot); _tankardPivot = null; }
            _tankard = _studio.AddPrefab(prefab, _studio.ToLocal(_itemBounds.center + Vector3.up * 2f), Quaternion.Euler(euler), "PourVessel");
            if (_tankard == null) return false;
            Transform vesselRoot = _tankard.Root.transform;
            Bounds vb = _tankard.GetBounds();
            // A zero-size vessel is removed right away so it does not stay in the studio.
            if (vb.size == Vector3.zero) { _studio.RemoveProp(_tankard); _tankard = null; return false; }
            float vMax = Mathf.Max(vb.size.x, Mathf.Max(vb.size.y, vb.size.z));
            float s = Mathf.Clamp(_itemBounds.size.x * sizeFactor / Mathf.Max(0.01f, vMax), 0.05f, 30f);
            vesselRoot.localScale = vesselRoot.localScale * s;
            vb = _tankard.GetBounds();
            Vector3 vesselMouth = new Vector3(vb.min.x, vb.max.y, vb.center.z);
            _tankardPivot = new GameObject("TankardPivot"); _tankardPivot.layer = Studio.Layer;
            _tankardPivot.transform.SetParent(_studio.Root, false);
            _tankardPivot.transform.position = vesselMouth;
            vesselRoot.SetParent(_tankardPivot.transform, true);
            _tiltSign = vb.center.x > vesselMouth.x ? 1f : -1f;
            return true;
        }

        /// <summary>
        /// Fields are nulled afterwards, so a second call (Dispose after a failed setup) does not
        /// touch destroyed objects again.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio != null) { _studio.RemoveProp(_item); _studio.RemoveProp(_tankard); }
            if (_tankardPivot != null) UnityEngine.Object.Destroy(_tankardPivot);
            _item = null; _tankard = null; _tankardPivot = null;
        }

        /// <summary>
        /// The order matters. The area and shot are set before BuildMask, so the mask and its
        /// fallback projection come from the framed view. The route needs the mask, and the route
        /// images are created before the paint image, which is why they are moved to the front
        /// further down.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("TankardHoneyStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            // Kamera hedefin biraz sağ-üstüne bakar
            float h = _itemBounds.size.x;
            // The camera aims slightly right of and above the target center, by 10 percent of its
            // width.
            Vector3 pivotWorld = _itemBounds.center + new Vector3(0.1f * h, 0.1f * h, 0f);
            // need is the half-size to fit divided by ViewFill, and the distance is need /
            // tan(15°) plus the half-height. For extents.x 0.5 this gives 0.65 / 0.75 = 0.867 and
            // about 3.23 units plus extents.y.
            float need = Mathf.Max(_itemBounds.extents.x * 1.3f, _itemBounds.extents.z * 1.6f) / ViewFill;
            // Route mode aims nearly at the center and frames more tightly, so the route band
            // fills most of the area.
            if (_routeMode) { pivotWorld = _itemBounds.center + new Vector3(0f, 0.05f * h, 0f); need = Mathf.Max(_itemBounds.extents.x, _itemBounds.extents.z * 1.25f) / RouteViewFill; }
            float distance = need / Mathf.Tan(15f * Mathf.Deg2Rad) + _itemBounds.extents.y;
            Quaternion rot = Quaternion.Euler(CameraPitch, CameraYaw, 0f);
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            // The camera sits behind the aim point along its own view direction.
            _studio.SetShot(new StudioShot { Position = pivotWorld - rot * Vector3.forward * distance,
                Rotation = rot, Fov = Studio.DefaultFov, BackdropDistance = distance + 6f }, CameraBlend);
            _studio.Show();
            BuildMask();

            // Ziyafet dökme (rota): maske üzerinde rotayı kur
            if (_routeMode) BuildRoute();

            // Point filtering and clamping keep texels sharp and stop edge texels from bleeding
            // across the border.
            _paintTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            _paintTex.wrapMode = TextureWrapMode.Clamp;
            _paintTex.filterMode = FilterMode.Point;
            _paint = new Color32[TexSize * TexSize];
            // A fresh Color32 array is all zero, so the paint starts fully transparent.
            _paintTex.SetPixels32(_paint);
            _paintTex.Apply();
            GameObject paintObj = new GameObject("HoneyPaint", typeof(RectTransform));
            paintObj.transform.SetParent(_root.transform, false);
            RawImage ri = paintObj.AddComponent<RawImage>();
            ri.texture = _paintTex;
            ri.raycastTarget = false;
            RectTransform prt = (RectTransform)paintObj.transform;
            prt.sizeDelta = new Vector2(AreaSize, AreaSize);
            prt.anchoredPosition = new Vector2(0f, AreaY);

            // Outer segments are created first so the thinner inner highlight draws on top.
            for (int i = 0; i < StreamSegments; i++) { _streamOuter.Add(CreateStream(_style.StreamOuter)); }
            for (int i = 0; i < StreamSegments; i++) { _streamInner.Add(CreateStream(_style.StreamInner)); }

            // HUD: kalan bal, kaplama ve süre şeritleri
            _leftBar = new HudBar(_root.transform, new Vector2(0f, -230f), 300f, 14f, _style.StreamOuter, null, null);
            _covBar = new HudBar(_root.transform, new Vector2(0f, -254f), 300f, 14f, HudBar.GoodFill,
                new[] { Goal, PerfectAt }, new[] { HudBar.NormalMark, HudBar.GoldMark });
            _timeBar = new HudBar(_root.transform, new Vector2(0f, 208f), 300f, 12f, HudBar.GoodFill, null, null).AddClock();
            // The route images were created before the paint image and HUD, so they are moved to
            // the end of the sibling list to draw above them.
            foreach (Image band in _routeBands) band.transform.SetAsLastSibling();
            foreach (Image line in _routeLines) line.transform.SetAsLastSibling();

            // Positions the vessel once before the first Tick so it is not seen at its spawn pose.
            PlaceTankard();
            UpdateInfo();
        }

        /// <summary>
        /// Builds a wavy polyline across the mask's bounding box, then marks the mask texels within
        /// RouteHalfWidth of it as the only ones that count. A flat box or a band under 20 texels
        /// turns route mode off, and coverage then uses the whole-mask samples.
        /// </summary>
        private void BuildRoute()
        {
            // Maskedeki dolu piksellerin sınır dikdörtgeni
            int minX = TexSize, maxX = -1, minY = TexSize, maxY = -1;
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                    if (_mask[y * TexSize + x])
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            // Equal min and max means the mask is empty or only one texel wide or tall.
            if (maxX <= minX || maxY <= minY) { _routeMode = false; return; }
            float width = maxX - minX, height = maxY - minY, midY = (minY + maxY) * 0.5f;
            // Dalgalı rota: orta yatay çizgiden 0.28*height kadar sapan sinüs
            float phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f), freq = UnityEngine.Random.Range(1f, 1.5f);
            _route.Clear();
            for (int i = 0; i < RouteSamples; i++)
            {
                // At k = 0, srcX is minX + 0.12 × width; at k = 1 it is minX + 0.88 × width.
                float k = i / (float)(RouteSamples - 1), srcX = minX + width * (RouteMargin + (1f - RouteMargin * 2f) * k);
                // The phase is random and the frequency is 1 to 1.5 cycles, so each run gets a
                // different wave.
                float srcY = midY + Mathf.Sin(k * Mathf.PI * 2f * freq + phase) * height * RouteAmp;
                // Maskede kalsın (maske dışındaysa orta çizgiye çek)
                for (int tries = 0; tries < 12 && !MaskAt(srcX, srcY); tries++) srcY = Mathf.Lerp(srcY, midY, 0.3f);
                // Each pull keeps 70 percent of the distance to the middle line, so after all 12
                // pulls only about 1.4 percent of the first offset remains.
                _route.Add(TexelToUI(srcX, srcY));
            }
            // Rota şeridi: yalnızca rotaya yakın maske pikselleri sayılır
            float halfW = RouteHalfWidth;
            // The band is tested per texel center in UI units, so the width stays the same
            // whatever the mask size.
            _routeMask = new bool[TexSize * TexSize];
            List<int> samples = new List<int>();
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                {
                    int idx = y * TexSize + x;
                    if (!_mask[idx]) continue;
                    Vector2 uiPos = TexelToUI(x, y);
                    if (DistToRoute(uiPos) > halfW) continue;   // rota dışı
                    _routeMask[idx] = true;
                    samples.Add(idx);
                }
            // With too few band texels, _samples from BuildMask stays in use and the step behaves
            // like a plain fill.
            if (samples.Count < 20) { _routeMode = false; _routeMask = null; return; }   // rota şeridi çok küçük: genel doldurmaya geç
            // Every band texel is a sample here, not only every second one.
            _samples = samples.ToArray();
            for (int i = 1; i < _route.Count; i++)
            {
                Vector2 a = _route[i - 1], b = _route[i];
                // Points closer than 0.1 units get a fixed direction instead of normalizing a
                // near-zero vector.
                Vector2 dir = (b - a).sqrMagnitude > 0.01f ? (b - a).normalized : Vector2.right;
                // Şerit (geniş) + üstünde ince çizgi
                Image strip = UIFactory.CreateImage(_root.transform, RouteBand, Vector2.one, Vector2.zero).GetComponent<Image>();
                strip.raycastTarget = false;
                SetLine(strip.rectTransform, a - dir * halfW * 0.3f, b + dir * halfW * 0.3f, halfW * 2f);
                Image line = UIFactory.CreateImage(_root.transform, RouteLine, Vector2.one, Vector2.zero).GetComponent<Image>();
                line.raycastTarget = false;
                SetLine(line.rectTransform, a - dir * 1.5f, b + dir * 1.5f, 3f);
                _routeBands.Add(strip);
                _routeLines.Add(line);
                int sx, sy;
                ToTexel((a + b) * 0.5f, out sx, out sy);
                // Each segment's midpoint texel is clamped into the grid; UpdateRouteDots later
                // reads its paint alpha.
                _routeSegTexel.Add(Mathf.Clamp(sy, 0, TexSize - 1) * TexSize + Mathf.Clamp(sx, 0, TexSize - 1));
            }
            Log.Info("[ChefsKiss] Ziyafet dökme (rota): kap " + _vesselName + ", rota bandı " + samples.Count + " piksel, " + _routeLines.Count + " parça");
        }

        /// <summary>
        /// Fractional texel coordinates are truncated and clamped, so points past the grid read the
        /// nearest edge texel.
        /// </summary>
        private bool MaskAt(float x, float y)
        {
            int rx = Mathf.Clamp((int)x, 0, TexSize - 1), ry = Mathf.Clamp((int)y, 0, TexSize - 1);
            return _mask[ry * TexSize + rx];
        }

        /// <summary>
        /// Maps a texel's center to UI units, the inverse of ToTexel; x = 0 gives about -197.9 and
        /// x = 95 about +197.9.
        /// </summary>
        private Vector2 TexelToUI(float x, float y)
        {
            return new Vector2(((x + 0.5f) / TexSize - 0.5f) * AreaSize, AreaY + ((y + 0.5f) / TexSize - 0.5f) * AreaSize);
        }

        /// <summary>
        /// Projects p onto each segment, with the parameter clamped to 0..1, and keeps the smallest
        /// squared distance; the square root is taken only once at the end.
        /// </summary>
        private float DistToRoute(Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 1; i < _route.Count; i++)
            {
                Vector2 a = _route[i - 1], b = _route[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(0.0001f, b.sqrMagnitude));
                float d = (a + b * t - p).sqrMagnitude;
                if (d < best) best = d;
            }
            return Mathf.Sqrt(best);
        }

        /// <summary>Rota boyunca 0..1 konumdaki nokta.</summary>
        private Vector2 RoutePoint(float k)
        {
            // For k = 0.5 with 60 points, pos = 29.5, so the result lies halfway between points 29
            // and 30. The index is capped at Count - 2, so k = 1 returns the last point; the ghost
            // only calls this with at least two points.
            if (_route.Count == 0) return Vector2.zero;
            float pos = Mathf.Clamp01(k) * (_route.Count - 1);
            int i = Mathf.Min(_route.Count - 2, (int)pos);
            return Vector2.Lerp(_route[i], _route[i + 1], pos - i);
        }

        /// <summary>
        /// A segment counts as done when its midpoint texel passes the same alpha 90 threshold used
        /// for coverage.
        /// </summary>
        private void UpdateRouteDots()
        {
            for (int i = 0; i < _routeLines.Count; i++)
            {
                bool done = _paint[_routeSegTexel[i]].a > 90;   // parçanın ortası boyandıysa tamam
                if (_routeBands[i] != null) _routeBands[i].color = done ? RouteDone : RouteBand;
                if (_routeLines[i] != null) _routeLines[i].color = done ? new Color(RouteLine.r, RouteLine.g, RouteLine.b, 0.15f) : RouteLine;
            }
        }

        /// <summary>
        /// Streams start hidden; UpdateStream shows them only while some stream length exists.
        /// </summary>
        private RectTransform CreateStream(Color color)
        {
            GameObject go = UIFactory.CreateImage(_root.transform, color, new Vector2(4f, 10f), Vector2.zero);
            go.GetComponent<Image>().raycastTarget = false;
            go.SetActive(false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Until Begin, Tick still tracks the mouse and settles tilt, but nothing pours and the
        /// step cannot finish.
        /// </summary>
        public void Begin() { _running = true; }

        /// <summary>
        /// Each frame follows a fixed order: timer, input, tilt, stream, honey, spawning, blob and
        /// drip updates, one texture upload, periodic coverage, the finish check, then visuals.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_root == null) return;   // Build()'ten önce
            _time += deltaTime;
            if (_running && !_finished)
            {
                _runT += deltaTime;
                // Running out of time empties the honey, so the settle-and-judge path below ends
                // the step.
                if (_runT >= TimeLimit && _left > 0f) _left = 0f;
            }
            UpdateMouse();
            // Pouring needs the step running, honey left, the cursor inside the area and the left
            // button held.
            bool pouring = _running && _left > 0f && _mouseInArea && Input.GetMouseButton(0);
            _tilt = Mathf.MoveTowards(_tilt, pouring ? PourTilt : 0f, TiltSpeed * deltaTime);
            bool flowing = pouring && _tilt >= PourTilt * PourStartFraction;
            // While flowing, the stream stays attached at the lip and its tail grows at 6 per
            // second, reaching the cursor in about 0.17 s. After release the head chases the tail
            // so the stream falls away, and both reset once they meet.
            if (flowing) { _streamHead = 0f; _streamTail = Mathf.MoveTowards(_streamTail, 1f, StreamGrowSpeed * deltaTime); }
            else if (_streamTail > 0f)
            {
                _streamHead = Mathf.MoveTowards(_streamHead, 1f, StreamGrowSpeed * deltaTime);
                if (_streamHead >= _streamTail) { _streamHead = 0f; _streamTail = 0f; }
            }
            // Honey drains from the moment flow starts, even before the stream has reached the
            // cursor.
            if (flowing) _left = Mathf.Max(0f, _left - PourRate * deltaTime);

            if (flowing && _streamTail >= 1f)   // akım hedefe ulaştı: damlalar düşer
            {
                _spawnT -= deltaTime;
                // The loop makes up for long frames: a 0.1 s frame spawns about three blobs.
                while (_spawnT <= 0f) { _spawnT += SpawnInterval; SpawnBlob(); }
            }
            UpdateBlobs(deltaTime);
            UpdateDrips(deltaTime);
            // The texture is uploaded at most once per frame, however many stamps happened.
            if (_dirty) { _paintTex.SetPixels32(_paint); _paintTex.Apply(); _dirty = false; }

            _covT -= deltaTime;
            if (_covT <= 0f) { _covT = 0.15f; MeasureCoverage(); }

            if (_running)
            {
                // Growing blobs still count toward the end: judging waits until none are left, so
                // their paint is included. Drips are not waited for.
                if (_coverage >= PerfectAt) Finish(true);
                else if (_left <= 0f)
                {
                    _endT += deltaTime;
                    if (_endT >= SettleTime && _blobs.Count == 0)
                    {
                        MeasureCoverage();
                        Finish(_coverage >= Goal);
                    }
                }
            }
            PlaceTankard();
            UpdateStream();
            UpdateInfo();
            if (_routeMode) UpdateRouteDots();
        }

        /// <summary>Eğitim gösterimi: hayalet el hedefin üstünde (rota modunda rota boyunca) gezer,
        /// kupa devrilip bal akar; boyama yapılmaz.</summary>
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Unlike Tick, no paint is stamped, no honey is used and _running is not checked.
            if (_root == null || _studio == null) return;
            float phase = GhostHand.Loop(t, 4.3f);
            // Pouring runs while phase is between 0.5 and 3.5; pour maps that window to 0..1.
            bool pourGhost = phase >= 0.5f && phase < 3.5f;
            float pour = Mathf.Clamp01((phase - 0.5f) / 3f);
            float y = PlaneY;
            // The default path sweeps from 10 to 90 percent of the target width while weaving
            // three sine cycles in depth.
            float x = Mathf.Lerp(_itemBounds.min.x + _itemBounds.size.x * 0.1f, _itemBounds.max.x - _itemBounds.size.x * 0.1f, pour);
            float z = _itemBounds.center.z + Mathf.Sin(pour * Mathf.PI * 6f) * _itemBounds.extents.z * 0.5f;
            _landing = new Vector3(x, y, z);
            if (_routeMode && _route.Count > 1)
            {
                // In route mode the route's UI point is turned into area-relative 0..1
                // coordinates, the same mapping UpdateMouse uses, and its viewport ray is
                // intersected with the pour plane.
                Vector2 uvRoute = (RoutePoint(pour) - new Vector2(0f, AreaY)) / AreaSize + new Vector2(0.5f, 0.5f);
                Ray top = _studio.ViewportRay(uvRoute);
                if (Mathf.Abs(top.direction.y) > 0.001f)
                    _landing = top.origin + top.direction * ((y - top.origin.y) / top.direction.y);
            }
            // Tilt rises from zero at phase 0.5 and reaches 115 degrees about 0.27 s later.
            _tilt = pourGhost ? Mathf.Min(PourTilt, (phase - 0.5f) * TiltSpeed) : Mathf.MoveTowards(_tilt, 0f, TiltSpeed * dt);
            if (pourGhost && _tilt >= PourTilt * PourStartFraction)
            {
                _streamHead = 0f;
                _streamTail = Mathf.MoveTowards(_streamTail, 1f, StreamGrowSpeed * dt);
            }
            else
            {
                // Outside the pour window the ghost stream disappears at once instead of falling
                // away.
                _streamHead = 0f;
                _streamTail = 0f;
            }
            // The hand and stream end are placed at the projected landing point.
            _mouse = _studio.WorldToUI(_landing);
            PlaceTankard();
            UpdateStream();
            hand.Set((RectTransform)_root.transform, _mouse, pourGhost);
        }

        public void GhostEnd()
        {
            // Clears the demo state so the real step starts upright with no stream.
            _tilt = 0f; _streamHead = _streamTail = 0f;
            PlaceTankard(); UpdateStream();
        }

        // --- kap & fare ---------------------------------------------------------------

        private void UpdateMouse()
        {
            // The screen point is converted into root-local units, then into 0..1 coordinates
            // within the area.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_root.transform, Input.mousePosition, null, out Vector2 local);
            Vector2 areaCenter = new Vector2(0f, AreaY);
            Vector2 uv = (local - areaCenter) / AreaSize + new Vector2(0.5f, 0.5f);
            _mouseInArea = uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
            Vector2 cu = new Vector2(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y));
            // Outside the area the cursor position is clamped to the nearest edge, but
            // _mouseInArea stays false, so no pouring happens.
            _mouse = areaCenter + (cu - new Vector2(0.5f, 0.5f)) * AreaSize;
            // Fare ışınının dökme yüzeyiyle kesiştiği 3D nokta
            float plane = PlaneY;
            // The area's 0..1 coordinates are used directly as viewport coordinates for the ray.
            Ray ray = _studio.ViewportRay(cu);
            if (Mathf.Abs(ray.direction.y) > 0.001f)
            {
                // The landing point is kept unchanged when the ray is parallel to the plane or the
                // hit lies behind the camera.
                float tt = (plane - ray.origin.y) / ray.direction.y;
                if (tt > 0f) _landing = ray.origin + ray.direction * tt;
            }
        }

        /// <summary>Dökme yüzeyinin yüksekliği: rota modunda modelin ortasının biraz üstü, aksi halde üst yüzeyin hemen altı.</summary>
        private float PlaneY => _routeMode ? _itemBounds.min.y + _itemBounds.size.y * 0.55f : _itemBounds.max.y - _itemBounds.size.y * 0.1f;

        /// <summary>Kupa ağzının dünya konumu: dökme noktasının biraz yanı ve üstü.</summary>
        private Vector3 LipWorld => _landing + new Vector3(_itemBounds.size.x * LipOffsetFactor, _itemBounds.size.x * PourHeightFactor, 0f);

        /// <summary>
        /// Before any mouse update _landing is zero, so the vessel starts over the target center.
        /// It hides once the step is finished.
        /// </summary>
        private void PlaceTankard()
        {
            if (_tankardPivot == null) return;
            if (_landing == Vector3.zero) _landing = _itemBounds.center;
            _tankardPivot.transform.position = LipWorld;
            _tankardPivot.transform.rotation = Quaternion.Euler(0f, 0f, _tiltSign * _tilt);
            _tankardPivot.SetActive(!_finished);
        }

        /// <summary>
        /// The stream is a quadratic curve from the lip to the cursor. Its control point (cursor x,
        /// lip y) makes it leave the lip sideways and then fall.
        /// </summary>
        private void UpdateStream()
        {
            bool any = !_finished && _streamTail > _streamHead;
            for (int i = 0; i < StreamSegments; i++) { _streamOuter[i].gameObject.SetActive(any); _streamInner[i].gameObject.SetActive(any); }
            if (!any) return;
            Vector2 startUI = _studio.WorldToUI(LipWorld);
            // Akım kupa ağzından fare noktasına bir eğri olarak iner
            Vector2 endUI = _mouse, midUI = new Vector2(endUI.x, startUI.y);
            // Akım kalan bal miktarı ve alan ölçeğine göre kalınlaşır
            float outerW = (6f + 6f * _left) * _blobScale, innerW = outerW * 0.4f;
            // Width goes from 12 at full honey to 6 when empty (at blob scale 1) and tapers from
            // outer width toward inner width along the stream.
            for (int i = 0; i < StreamSegments; i++)
            {
                float k0 = Mathf.Lerp(_streamHead, _streamTail, i / (float)StreamSegments);
                float k1 = Mathf.Lerp(_streamHead, _streamTail, (i + 1) / (float)StreamSegments);
                Vector2 a = StreamPoint(startUI, midUI, endUI, k0), b = StreamPoint(startUI, midUI, endUI, k1);
                float width = Mathf.Lerp(outerW, innerW, (k0 + k1) * 0.5f);
                // Each segment is stretched 35 percent of its width past both ends to hide gaps
                // where the curve bends.
                Vector2 dir = (b - a).sqrMagnitude > 0.01f ? (b - a).normalized : Vector2.down, growth = dir * (width * 0.35f);
                // The inner line is shifted left by 15 percent of the width so it reads as a
                // highlight.
                Vector2 offset = new Vector2(-width * 0.15f, 0f);          // iç çizgi biraz yana kayık: parlaklık
                SetLine(_streamOuter[i], a - growth, b + growth, width);
                SetLine(_streamInner[i], a - growth + offset, b + growth + offset, Mathf.Max(1.2f, width * 0.3f));
            }
            // Damlaların önünde kalsın
            foreach (RectTransform s in _streamOuter) s.SetAsLastSibling();
            // They are moved to the end each frame because blobs and drips created later would
            // otherwise draw over the stream.
            foreach (RectTransform s in _streamInner) s.SetAsLastSibling();
        }

        /// <summary>
        /// Standard quadratic Bézier, plus a sideways wobble scaled by t, so the wobble is zero at
        /// the lip and largest at the cursor.
        /// </summary>
        private Vector2 StreamPoint(Vector2 p0, Vector2 p1, Vector2 p2, float t)
        {
            float u = 1f - t;
            Vector2 p = u * u * p0 + 2f * u * t * p1 + t * t * p2;
            p.x += Mathf.Sin(_time * 5f + t * 4f) * 2.5f * t * _blobScale;   // akımın uca doğru artan salınımı
            return p;
        }

        /// <summary>
        /// Sizes the rect to the segment's length and width, puts it at the midpoint and rotates it
        /// to the segment's angle.
        /// </summary>
        private static void SetLine(RectTransform rt, Vector2 a, Vector2 b, float width)
        {
            Vector2 d = b - a;
            rt.sizeDelta = new Vector2(d.magnitude, width);
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Hides the stream immediately. A success plays the golden burst only when coverage
        /// reached PerfectAt, otherwise the normal one.
        /// </summary>
        private void Finish(bool success)
        {
            _finished = true;
            _running = false;
            _success = success;
            foreach (RectTransform s in _streamOuter) s.gameObject.SetActive(false);
            foreach (RectTransform s in _streamInner) s.gameObject.SetActive(false);
            if (success && _root != null && _studio != null)
            {
                Vector2 center = _studio.WorldToUI(_itemBounds.center);
                // The burst is centered on the target's projected center.
                if (_coverage >= PerfectAt) Juice.Golden(_root.transform, center, BurstIcon);
                else Juice.Good(_root.transform, center, BurstIcon, true);
            }
        }

        // --- döküm --------------------------------------------------------------------

        private void SpawnBlob()
        {
            // Damla fare noktasının çevresine düşer
            Vector2 center = _mouse + new Vector2(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-4f, 4f)) * _blobScale;
            // The starting radius is 0.35 times the final radius. A blob then grows
            // from 35% to full size.
            float maxR = UnityEngine.Random.Range(9f, 15f) * 1.7f * _blobScale, r0 = maxR * 0.35f;
            // The start radius is 15.3 to 25.5 units times the blob scale. In route mode, a blob
            // on the target but outside the band is still drawn and stamped, but it skips the
            // waste and burst counts; its paint raises no coverage, since only band texels are
            // samples.
            bool on = IsOnTarget(center);
            // Rota modunda rota şeridi dışındaki damlalar israf sayılmaz ama sayımda da yoktur
            if (on && _routeMode && _routeMask != null && ToTexel(center, out int rx0, out int ry0) && !_routeMask[ry0 * TexSize + rx0])
            {
                // This copy of the blob creation ends the method early, so the burst counter below
                // is not advanced.
                GameObject blobGo = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(r0 * 2f, r0 * 2f), center);
                Image blobImg = blobGo.GetComponent<Image>(); blobImg.sprite = BlobSprite; blobImg.raycastTarget = false;
                _blobs.Add(new Blob { Rect = (RectTransform)blobGo.transform, Img = blobImg, Pos = center, R0 = r0, R1 = maxR, T = 0f, OnTarget = true });
                return;
            }
            // Off-target blobs still appear, but they fade out and are never stamped.
            if (!on) _waste++;
            // Hedefte: her BurstEvery damlada bir mini patlama
            if (on && ++_onTargetBlobs % BurstEvery == 0) IconBurst.Spawn(_root.transform, center, BurstIcon, 4, 0.6f);
            GameObject go = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(r0 * 2f, r0 * 2f), center);
            Image img = go.GetComponent<Image>(); img.sprite = BlobSprite; img.raycastTarget = false;
            _blobs.Add(new Blob { Rect = (RectTransform)go.transform, Img = img, Pos = center, R0 = r0, R1 = maxR, T = 0f, OnTarget = on });
        }

        /// <summary>
        /// Iterates backward so RemoveAt does not skip the next element.
        /// </summary>
        private void UpdateBlobs(float dt)
        {
            for (int i = _blobs.Count - 1; i >= 0; i--)
            {
                Blob b = _blobs[i];
                b.T += dt;
                // Cubic ease-out: at half of GrowTime, x = 0.5 gives k = 0.875, so blobs swell
                // fast and then slow.
                float x = Mathf.Clamp01(b.T / GrowTime), k = 1f - Mathf.Pow(1f - x, 3f), r = Mathf.Lerp(b.R0, b.R1, k);
                b.Rect.sizeDelta = new Vector2(r * 2f, r * 2f);
                if (!b.OnTarget) b.Img.color = new Color(1f, 1f, 1f, 1f - x);   // hedef dışına düşen damla söner
                if (x >= 1f)
                {
                    // Hedefteki damla boyaya işlenir, bazen kayarak damlar
                    if (b.OnTarget) { StampPaint(b.Pos, b.R1, 0.85f); if (UnityEngine.Random.value < DripChance) SpawnDrip(b.Pos + new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f) * b.R1, 0f)); }
                    // A full-grown on-target blob is stamped at its full radius with alpha 0.85,
                    // and its image is then destroyed; the stamped paint stays.
                    UnityEngine.Object.Destroy(b.Rect.gameObject);
                    _blobs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A drip starts within half a blob radius sideways, falls at 22 to 47 units per second
        /// times the blob scale, and lives 0.6 to 1.5 s.
        /// </summary>
        private void SpawnDrip(Vector2 pos)
        {
            float r = UnityEngine.Random.Range(3.5f, 6f) * _blobScale;
            GameObject go = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(r * 2f, r * 2f), pos);
            Image img = go.GetComponent<Image>(); img.sprite = BlobSprite; img.raycastTarget = false;
            float speed = UnityEngine.Random.Range(22f, 47f) * _blobScale;
            _drips.Add(new Drip { Rect = (RectTransform)go.transform, Pos = pos, Vy = -speed, Life = UnityEngine.Random.Range(0.6f, 1.5f), R = r });
        }

        /// <summary>
        /// Each frame a drip on the target stamps at its current spot, so it leaves a trail; its
        /// radius shrinks by 1.5 per second, down to 1.5.
        /// </summary>
        private void UpdateDrips(float dt)
        {
            for (int i = _drips.Count - 1; i >= 0; i--)
            {
                Drip d = _drips[i];
                d.Pos.y += d.Vy * dt;
                d.Life -= dt;
                d.R = Mathf.Max(1.5f, d.R - dt * 1.5f);
                if (IsOnTarget(d.Pos)) StampPaint(d.Pos, d.R, 0.6f);
                d.Rect.anchoredPosition = d.Pos;
                // The drawn size is one unit larger than the stamp radius on each side.
                d.Rect.sizeDelta = new Vector2((d.R + 1f) * 2f, (d.R + 1f) * 2f);
                if (d.Life <= 0f) { UnityEngine.Object.Destroy(d.Rect.gameObject); _drips.RemoveAt(i); }
            }
        }

        // --- mask ve boyama -----------------------------------------------------------

        private bool ToTexel(Vector2 p, out int x, out int y)
        {
            // Inverse of TexelToUI with truncation: the area center (0, AreaY) maps to texel (48,
            // 48). Returns false when the point falls outside the grid.
            x = (int)((p.x / AreaSize + 0.5f) * TexSize);
            y = (int)(((p.y - AreaY) / AreaSize + 0.5f) * TexSize);
            return x >= 0 && y >= 0 && x < TexSize && y < TexSize;
        }

        private bool IsOnTarget(Vector2 p)
        {
            // The bounds check runs first, so the mask is read only for valid indices.
            return ToTexel(p, out int x, out int y) && _mask[y * TexSize + x];
        }

        private void StampPaint(Vector2 p, float radius, float alpha)
        {
            // UI yarıçapını doku pikseline çeviren oran
            float f = 0.24f;
            // The factor 0.24 is 96 / 400, the texels per UI unit, so a 25-unit radius covers 6
            // texels.
            float tx = (p.x / AreaSize + 0.5f) * TexSize, ty = ((p.y - AreaY) / AreaSize + 0.5f) * TexSize, tr = radius * f;
            // The square around the stamp is clipped to the grid, so stamps at the edge are cut
            // off rather than wrapping.
            int minX = Mathf.Max(0, (int)(tx - tr)), maxX = Mathf.Min(TexSize - 1, (int)(tx + tr));
            int minY = Mathf.Max(0, (int)(ty - tr)), maxY = Mathf.Min(TexSize - 1, (int)(ty + tr));
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    int i = y * TexSize + x;
                    if (!_mask[i]) continue;
                    float dx = x + 0.5f - tx, dy = y + 0.5f - ty;
                    // Piksel rengi stile göre; üst üste alfa karışımı
                    if (!_style.Pixel(dx, dy, tr, alpha, x, y, out Color c)) continue;
                    // Blends the style's pixel over the existing one with the "over" rule:
                    // existing alpha 0.5 under new alpha 0.85 gives 0.85 + 0.5 × 0.15 = 0.925.
                    Color32 dst = _paint[i];
                    float da = dst.a / 255f, oa = c.a + da * (1f - c.a);
                    if (oa > 0f)
                    {
                        float r = (c.r * c.a + dst.r / 255f * da * (1f - c.a)) / oa, g = (c.g * c.a + dst.g / 255f * da * (1f - c.a)) / oa, bl = (c.b * c.a + dst.b / 255f * da * (1f - c.a)) / oa;
                        // Channels are truncated to bytes, never rounded up.
                        _paint[i] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(bl * 255f), (byte)(oa * 255f));
                    }
                }
            _dirty = true;
        }

        /// <summary>
        /// With no samples, the previous coverage value stays.
        /// </summary>
        private void MeasureCoverage()
        {
            if (_samples == null || _samples.Length == 0) return;
            int n = 0;
            foreach (int i in _samples) if (_paint[i].a > 90) n++;
            _coverage = (float)n / _samples.Length;
        }

        /// <summary>Hedefin ekran maskesini çıkarır, örnek pikselleri seçer ve damla ölçeğini ayarlar.
        /// Maske yakalanamazsa hedefin üst kenarından elips tahmini kullanılır.</summary>
        private void BuildMask()
        {
            // When no mask is captured, an ellipse is fitted to the target's projected top edge.
            // Its horizontal radius is at least 8 texels and its vertical radius is 0.45 of that.
            _mask = _studio.CaptureMask(_item, TexSize);
            if (_mask == null)
            {
                _mask = new bool[TexSize * TexSize];
                Vector2 leftU = _studio.WorldToUI(new Vector3(_itemBounds.min.x, _itemBounds.max.y, _itemBounds.center.z));
                Vector2 rightU = _studio.WorldToUI(new Vector3(_itemBounds.max.x, _itemBounds.max.y, _itemBounds.center.z));
                ToTexel(leftU, out int leftX, out _);
                ToTexel(rightU, out int rightX, out _);
                ToTexel((leftU + rightU) * 0.5f, out int midX, out int midY);
                float radiusX = Mathf.Max(8f, Mathf.Abs(rightX - leftX) * 0.5f), radiusY = radiusX * 0.45f;
                for (int y = 0; y < TexSize; y++)
                    for (int x = 0; x < TexSize; x++)
                    {
                        float bdx = (x - midX) / radiusX, bdy = (y - midY) / radiusY;
                        _mask[y * TexSize + x] = bdx * bdx + bdy * bdy <= 1f;
                    }
            }
            List<int> s = new List<int>();
            // The horizontal span of the mask sets the blob scale, so wider targets get larger
            // blobs and streams.
            int minX = TexSize, maxX = -1;
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                    if (_mask[y * TexSize + x])
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (x % SampleStep == 0 && y % SampleStep == 0) s.Add(y * TexSize + x);
                    }
            _samples = s.ToArray();
            // For a 48-texel span: 48 × 400 / 96 = 200 units, and 200 / 220 ≈ 0.91. The result is
            // kept within 0.8..1.6; a mask one texel wide or empty keeps the scale at 1.
            if (maxX > minX) { float span = (maxX - minX) * AreaSize / TexSize; _blobScale = Mathf.Clamp(span / 220f, 0.8f, 1.6f); }
        }

        /// <summary>
        /// The time bar shows the remaining fraction of the limit. The coverage bar turns gold once
        /// PerfectAt is reached.
        /// </summary>
        private void UpdateInfo()
        {
            if (_leftBar == null) return;   // Build()'ten önce
            _leftBar.Set(_left);
            if (_timeBar != null) _timeBar.Set(1f - Mathf.Clamp01(_runT / TimeLimit));
            _covBar.Set(_coverage);
            _covBar.SetColor(_coverage >= PerfectAt ? HudBar.GoldFill : HudBar.GoodFill);
        }

        public bool IsFinished { get { return _finished; } }
        public bool Succeeded { get { return _finished && _success; } }

        // Puan: kaplamanın PerfectAt'e oranı, MaxPoints ölçeğinde aşağı yuvarlanır
        public float Points { get { return Mathf.Floor(Mathf.Clamp01(_coverage / PerfectAt) * MaxPoints + 0.001f); } }
        /// <summary>
        /// Points is coverage as a fraction of PerfectAt, times 4, floored; for example 0.6 of
        /// PerfectAt gives 2.4, which floors to 2. The +0.001 keeps an exact multiple from flooring
        /// one short because of float error.
        /// </summary>
        public float MaxPoints { get { return 4f; } }

        /// <summary>
        /// Blob, drip, stream and route images are children of _root, so destroying the root
        /// removes them. The texture is not a GameObject and is destroyed separately.
        /// </summary>
        public void Dispose()
        {
            RemoveProps();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_paintTex != null) UnityEngine.Object.Destroy(_paintTex);
            _blobs.Clear(); _routeBands.Clear(); _routeLines.Clear(); _drips.Clear();
        }

        /// <summary>Damla ve akıntılar için stilin ortak yuvarlak sprite'ı.</summary>
        private Sprite BlobSprite { get { return _style.GetBlobSprite(BlobTexSize, true); } }

        /// <summary>
        /// A blob grows from R0 to R1 over GrowTime, T being its age; OnTarget decides between
        /// stamping and fading.
        /// </summary>
        private class Blob
        {
            public RectTransform Rect;
            public Image Img;
            public Vector2 Pos;
            public float R0;
            public float R1;
            public float T;
            public bool OnTarget;
        }

        /// <summary>
        /// A drip's Vy is negative, so it moves down in UI space. Life counts down to its removal
        /// and R is its current stamp radius.
        /// </summary>
        private class Drip
        {
            public RectTransform Rect;
            public Vector2 Pos;
            public float Vy;
            public float Life;
            public float R;
        }
    }
}
