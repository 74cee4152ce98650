/*
 * Runs one hammer-smashing round of a cooking minigame: a berry prop and a hammer prop are placed
 * in a 3D studio scene, the camera is framed on them, and a 2D power gauge is drawn beside it.
 * TryCreate builds the props through Setup, Build creates the camera shot and UI, Begin starts the
 * first berry, and Tick must be called every frame to drive the state machine Waiting → Holding →
 * Striking → Judged. Holding the left mouse button fills the gauge and raises the hammer.
 * Releasing or filling up decides a judgement, and the hammer swings down to apply it. After
 * BerryCount berries Finish stops input. GhostTick replays the same motion for a demo without
 * touching scores.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Çekiç ezme aşaması, çok meyveli tarife uygundur. Çekiç hedefe gerçekten kaldırılır ve iner, sonra tablo ölçeğinden kamera açısına gelinir.
    /// </summary>
    public class HammerSmashStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Minimum distance, as a fraction of the gauge, between the midpoints of two consecutive
        /// green windows; RollWindow redraws until it is met or it runs out of tries.
        /// </summary>
        private const float WindowMinJump = 0.25f; // Bir gıcırdama en az bu kadar ilerler
        /// <summary>
        /// Seconds spent in the Judged state; the hammer stays down for the first 0.15 s of it,
        /// then rises.
        /// </summary>
        private const float JudgePause = 0.65f;    // Vuruştan sonraki bekleme

        /// <summary>
        /// Passed with BerryMaxFraction as the min and max fraction arguments of
        /// SurfaceScene.PlaceItem.
        /// </summary>
        private const float BerryMinFraction = 0.10f;
        private const float BerryMaxFraction = 0.18f;
        /// <summary>
        /// In Setup the hammer is scaled so its world x-size equals the surface WorkWidth times
        /// this fraction.
        /// </summary>
        private const float HammerTableFraction = 0.35f;
        /// <summary>
        /// Angles are in degrees about the hammer pivot's z axis; 0 is the struck position touching
        /// the berry.
        /// </summary>
        private const float RestRaise = 20f;       // Dinlenirken çekicin kalkık açısı
        private const float MaxRaise = 80f;        // Kuvvet barının en üstü
        /// <summary>
        /// Seconds for the swing from the current angle down to 0, eased with t squared so it
        /// speeds up into the hit.
        /// </summary>
        private const float StrikeTime = 0.07f;
        /// <summary>
        /// Seconds for a new berry to fall from four berry heights above its base down onto it.
        /// </summary>
        private const float DropTime = 0.25f;

        /// <summary>
        /// Euler angles of the camera shot; a 60° pitch looks down at the table.
        /// </summary>
        private const float CameraPitch = 60f;
        private const float CameraYaw = 0f;

        /// <summary>
        /// Used in Build: the hammer length times this factor competes with the table frame size
        /// for the framing distance.
        /// </summary>
        private const float ViewSpan = 0.8f;       // Çekiç uzunluğunun görünür yüksekliğe katkısı
        private const float TableFrame = 0.38f;    // Tablonun çerçevede kapladığı pay

        // Hedef ile çekicin ucu görüntünün ortasına gelir
        private const float CenterShift = 0.15f;

        /// <summary>
        /// Blend value handed to Studio.SetShot when the camera moves to this step's shot.
        /// </summary>
        private const float CameraBlend = 0.6f;

        /// <summary>
        /// Size and offset of the studio display area in UI units, given to Studio.SetArea.
        /// </summary>
        private const float AreaSize = 380f;
        private const float AreaX = -30f;
        private const float AreaY = 10f;

        /// <summary>
        /// Gauge size and position in UI units; the usable bar height is GaugeHeight minus 6,
        /// leaving 3 units of margin at each end.
        /// </summary>
        private const float GaugeHeight = 300f;
        private const float GaugeWidth = 34f;
        private const float GaugeX = 230f;         // Kuvvet barı
        private const float GaugeY = 20f;
        /// <summary>
        /// Side of the square hammer icon that slides up the gauge with the power level.
        /// </summary>
        private const float HammerIconSize = 44f;
        
        private const float HammerIconX = -26f;    // Çubuk biraz arkada durduğu için paydan biraz içeri

        private const float HammerIconTilt = 35f;

        /// <summary>
        /// Static cache, so the generated drop sprite is shared by every instance and built only
        /// once.
        /// </summary>
        private static Sprite _discSprite;

        private readonly Studio _studio;
        private readonly SurfaceScene _surface;
        private readonly Color _juice;

        private StudioProp _berry;
        private GameObject _berryPivot;   // Sahnenin dışında kurulur, döndürülüp sahneye taşınır
        private float _berryWidth;
        private float _berryHeight;
        /// <summary>
        /// Holds the bounds centre in x and z but the bounds bottom in y, so the berry pivot sits
        /// on the table and squash scaling in ApplyBerry flattens the berry toward the surface.
        /// </summary>
        private Vector3 _berryBase;       // Obje taşındıktan sonraki dünya merkezi
        private Bounds _berryBounds;

        private StudioProp _hammer;
        private GameObject _hammerPivot;
        /// <summary>
        /// World x-size of the hammer after scaling; used for framing in Build.
        /// </summary>
        private float _hammerLength;

        /// <summary>
        /// Chooses the sign of the z rotation in ApplyHammer so that a positive _angle lifts the
        /// head away from the berry on whichever side of the pivot it lies.
        /// </summary>
        private bool _raiseSign = true;

        // UI
        private GameObject _root;
        private Text _counter;
        private RectTransform _window;
        private RectTransform _fill;      // Kuvvet barının içi
        private RectTransform _line;
        private RectTransform _hammerIcon; // Sola yatık çubuk şeklinde, sonra kendi ekseninde dönüyor
        private RectTransform _gold;
        /// <summary>
        /// Gold sub-band of the green window, in the same 0..1 power units as _p; set by
        /// RollWindow.
        /// </summary>
        private float _goldLo;
        private float _goldHi;

        // Vurma bitince kaydedilir, sonuç ekranındaki seçim terimi hesabına sadece perfect'te işlenir
        private float _releaseP;
        /// <summary>
        /// Sum of points: 1 for a Perfect released inside the gold band, 0.6 for any other Perfect,
        /// nothing otherwise.
        /// </summary>
        private float _score;
        private ResultMarks _marks;
        /// <summary>
        /// Count of gold Perfects, shown through ResultMarks.
        /// </summary>
        private int _golds;

        private Text _message;

        // Durum
        private bool _running;
        private bool _finished;
        private State _state;
        private Judgement _pending;   // Vuruş anında yakalanan karar, oyuncu başka tuşa basıp kaldırsa bile aynı kalsın
        private Judgement _last;
        private bool _hasLast;        // Bekleme ekranındaki meyve ezme sonucu görünmesin
        /// <summary>
        /// Index of the current berry; reaching BerryCount ends the round.
        /// </summary>
        private int _index;
        private int _hits;
        /// <summary>
        /// Number of impacts so far; _judged minus _hits gives the misses shown in the marks.
        /// </summary>
        private int _judged;
        private float _p;             // Kuvvet (0..1)
        /// <summary>
        /// Green window bounds in 0..1 power units; both start at 0, which RollWindow reads as "no
        /// previous window".
        /// </summary>
        private float _winLo;
        private float _winHi;
        /// <summary>
        /// Counts down from JudgePause after an impact.
        /// </summary>
        private float _pauseTimer;

        // Çekicin açısı
        private float _angle = RestRaise;
        /// <summary>
        /// Angle at the moment the swing began, the start value of the strike lerp.
        /// </summary>
        private float _strikeFrom;
        private float _strikeT;
        /// <summary>
        /// Seconds since the last impact, driving the berry's squash animation.
        /// </summary>
        private float _impactT;
        private float _dropT = 1f;    // 1, düşmüş ve oturmuş

        // Meyve suyu damlaları
        private readonly List<Drop> _drops = new List<Drop>();
        /// <summary>
        /// Berry item icon used for the hit bursts.
        /// </summary>
        private Sprite _icon;

        /// <summary>
        /// Read on every access rather than stored; the round end in Tick, the marks, the counter,
        /// RequiredHits and MaxPoints all read it.
        /// </summary>
        public static int BerryCount => Easy.I(Tier.Count(2, 3, 4), 1);

        /// <summary>
        /// Başarılı sayılmak için gereken isabet sayısı.
        /// </summary>
        private static int RequiredHits => Mathf.CeilToInt(BerryCount * 0.6f);

        /// <summary>
        /// Seconds of holding to fill the gauge from 0 to 1; Tick adds deltaTime / FillTime to _p
        /// each frame.
        /// </summary>
        private static float FillTime => Tier.Pace(1.2f);

        /// <summary>Yeşil aralığın genişliği. Ne kadar dar olursa o kadar katı</summary>
        private static float WindowMinSize => Easy.F(Tier.Tol(0.09f), 0.6f);
        /// <summary>
        /// Window size is drawn uniformly between WindowMinSize and this value in RollWindow.
        /// </summary>
        private static float WindowMaxSize => Easy.F(Tier.Tol(0.14f), 0.6f);

        /// <summary>
        /// Altta sabit payı bırakılır, kolay modda ne kadar çok alttan bırakılırsa o kadar daha uzağa aralık gelir
        /// </summary>
        private static float WindowLowest => Easy.F(0.08f, 0.30f);
        /// <summary>
        /// The window's top can reach at most this value, because its bottom is drawn from
        /// [WindowLowest, WindowHighest − size].
        /// </summary>
        private static float WindowHighest => Easy.F(0.97f, 0.95f);

        /// <summary>
        /// Private, so instances come only from TryCreate, which also runs Setup.
        /// </summary>
        private HammerSmashStep(Studio studio, SurfaceScene surface, Color juice)
        {
            _studio = studio;
            _surface = surface;
            _juice = juice;
        }

        /// <summary>
        /// Modelleri bulunamazsa/kurulamazsa null döner, oyuna düz UI moduyla devam edilir.
        /// </summary>
        public static HammerSmashStep TryCreate(Studio studio, SurfaceScene surface, ItemDrop berry, Color juice)
        {
            // Any missing input gives null and no props are created.
            if (studio == null || surface == null || berry == null)
            {
                return null;
            }

            HammerSmashStep step = new HammerSmashStep(studio, surface, juice);
            step._icon = UIFactory.GetItemIcon(berry);

            // Setup returning false or throwing both fall through to RemoveProps, which clears
            // whatever props and pivots were already made before null is returned.
            try
            {
                if (step.Setup(berry))
                {
                    return step;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] 3D ezme kurulamadı: " + e);
            }

            step.RemoveProps();
            return null;
        }

        /// <summary>
        /// When true, the aligned hammer is turned 180° about the world y axis before scaling and
        /// positioning.
        /// </summary>
        private static readonly bool HammerFlip = true;

        // Kurulum

        private bool Setup(ItemDrop berryItem)
        {
            // Tablonun tam ortasında
            _berry = _surface.PlaceItem(_studio, berryItem.gameObject, "Berry", 1f, BerryMinFraction, BerryMaxFraction, 0.25f);
            // Without the berry nothing else can be placed, so the step aborts.
            if (_berry == null) { return false; }

            Bounds b = _berry.GetBounds();
            _berryBounds = b;  // Hedef camera'a bu bilgi kadar yakın durur, meyve boyutuna göre
            // Bottom centre of the berry bounds; it is the pivot point and the reference for the
            // drop height and splash origin.
            _berryBase = new Vector3(b.center.x, b.min.y, b.center.z);
            _berryWidth = b.size.x;
            _berryHeight = b.size.y;

            _berryPivot = CreatePivot("BerryPivot", _berryBase);
            // Parented with world position kept, so the berry does not move but now scales and
            // drops around its base.
            _berry.Root.transform.SetParent(_berryPivot.transform, true);

            Vector3 meyveMerkezi = _berryBase;

            // Modelici yandan görünecek şekilde uzun eksenini yataya çevirir
            GameObject prefab = Studio.FindItemPrefab("Hammer", "hammer");
            // No hammer prefab means the step falls back, since TryCreate then returns null.
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Çekiç bulunamadı, ezme 2D olacak");
                return false;
            }

            // Spawned 3 units above the berry only as a start; its position is corrected after
            // scaling.
            _hammer = _studio.AddPrefab(prefab, _studio.ToLocal(meyveMerkezi + Vector3.up * 3f), Quaternion.identity, "Hammer");
            if (_hammer == null) { return false; }

            // Without principal axes the hammer cannot be oriented, so setup fails.
            if (!Studio.GetMainAxes(_hammer, out Vector3[] davranisilar, out float[] davranisilarBoyutlari))
            {
                return false;
            }

            Transform ct = _hammer.Root.transform;
            // Orientation comes from the principal axes found above; every later step reads the
            // hammer's length as its world x-size.
            ct.rotation = Studio.AlignLongestAndMiddle(davranisilar, davranisilarBoyutlari, Vector3.right, Vector3.up);
            if (HammerFlip) { ct.rotation = Quaternion.Euler(0f, 180f, 0f) * ct.rotation; }

            Bounds db = _hammer.GetBounds();
            // A zero-size bounds would make the scale meaningless, so setup fails.
            if (db.size == Vector3.zero) { return false; }

            // Example: WorkWidth 2 and hammer x-size 1.4 give 2 × 0.35 / 1.4 = 0.5; the Max guards
            // against division by near zero and the clamp keeps the factor in 0.05..30.
            float olcek = Mathf.Clamp(_surface.WorkWidth * HammerTableFraction / Mathf.Max(0.01f, db.size.x), 0.05f, 30f);
            ct.localScale *= olcek;

            // Ölçekten sonra çubuğun ucu meyvenin merkezine denk gelsin
            db = _hammer.GetBounds();
            // Bounds are re-read after scaling, so the length and points below are in final world
            // units.
            _hammerLength = db.size.x;
            // Striking point: bottom of the hammer, 12% of its length in from the min-x end.
            Vector3 strikePoint = new Vector3(db.min.x + _hammerLength * 0.12f, db.min.y, db.center.z);
            // Target: a quarter of the berry height above its base, so the striking point meets
            // the berry body rather than the table.
            Vector3 fixAnchor = new Vector3(meyveMerkezi.x, meyveMerkezi.y + _berryHeight * 0.25f, meyveMerkezi.z);
            // Moves the whole hammer so the striking point lands exactly on the target when the
            // angle is 0.
            ct.position += fixAnchor - strikePoint;

            // Pivot, çubuğun arka ucunda olacak,
            // Böylece sallanarak meyvenin merkezine iniyor
            db = _hammer.GetBounds();
            // Pivot at the max-x end, the end opposite the striking point, so rotating the pivot
            // swings the head in an arc down onto the berry.
            Vector3 pivotNoktasi = new Vector3(db.max.x, db.center.y, db.center.z);
            _hammerPivot = CreatePivot("HammerPivot", pivotNoktasi);
            // World position is kept, so the hammer stays where it was and only pivot rotation
            // moves it from now on.
            ct.SetParent(_hammerPivot.transform, true);

            // True when the target lies at smaller x than the pivot; ApplyHammer then uses a
            // negative z rotation for raising.
            _raiseSign = fixAnchor.x < pivotNoktasi.x;
            // Puts the hammer at RestRaise immediately, before any Tick runs.
            ApplyHammer();
            return true;
        }

        /// <summary>
        /// Pivot is a child of the studio root on the studio layer, then placed at the given world
        /// position.
        /// </summary>
        private GameObject CreatePivot(string name, Vector3 worldPos)
        {
            GameObject pivot = new GameObject(name) { layer = Studio.Layer };
            pivot.transform.SetParent(_studio.Root, false);
            pivot.transform.position = worldPos;
            return pivot;
        }

        /// <summary>
        /// Works on a partially built step: each prop or pivot may still be null; the references
        /// are cleared so a second call does nothing more.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio != null)
            {
                _studio.RemoveProp(_berry);
                _studio.RemoveProp(_hammer);
            }

            if (_berryPivot != null) { UnityEngine.Object.Destroy(_berryPivot); }
            if (_hammerPivot != null) { UnityEngine.Object.Destroy(_hammerPivot); }
            _berry = null;
            _hammer = null;
            _berryPivot = null;
            _hammerPivot = null;
        }

        // Arayüz

        public void Build(Transform parent)
        {
            // Build must run before Begin, because NextBerry and RollWindow write to the UI
            // objects created here.
            _root = new GameObject("HammerSmashStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            // Merkezı çubuğun ucu değil, ürün yuvası
            Vector3 center = _berryBounds.center + new Vector3(_hammerLength * CenterShift, 0f, 0f);

            // Fixed 15° half-angle used for the framing distance, independent of the shot's Fov.
            float yarimAci = 15f * Mathf.Deg2Rad;
            // Frame size is 38% of the larger of the surface width and depth.
            float cerceveBoyutu = Mathf.Max(_surface.WorkWidth, _surface.SurfaceSize.z) * TableFrame;

            // Görünür yükseklik, çekiç aynı çerçeveye gelsin diye çubuk uzunluğuna bağlı.
            float hammerHalf = _hammerLength * ViewSpan;
            // Distance = larger half-size / tan 15° plus the berry's half height; e.g. a larger
            // size of 0.5 gives 0.5 / 0.268 ≈ 1.87 plus the extents.
            float siginmalik = Mathf.Max(hammerHalf, cerceveBoyutu) / Mathf.Tan(yarimAci)
                               + _berryBounds.extents.y;

            Quaternion rot = Quaternion.Euler(CameraPitch, CameraYaw, 0f);

            // Camera sits that distance back along its own view direction from the centre point;
            // the backdrop is placed 4 units beyond it.
            StudioShot shot = new StudioShot
            {
                Position = center - rot * Vector3.forward * siginmalik,
                Rotation = rot,
                Fov = Studio.DefaultFov,
                BackdropDistance = siginmalik + 4f
            };

            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(AreaX, AreaY));
            _studio.SetShot(shot, CameraBlend);
            _studio.Show();

            // Kuvvet barı 2D kalır, kameraya dahil değil
            GameObject gauge = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor,
                new Vector2(GaugeWidth, GaugeHeight), new Vector2(GaugeX, GaugeY));
            UIFactory.StyleTrack(gauge);

            // Creation order sets draw order in Unity UI: green window, then gold band over it,
            // then the orange fill, then the white level line on top.
            _window = AnchorBottom(UIFactory.CreateImage(gauge.transform, new Color(0.45f, 0.85f, 0.35f, 0.75f), new Vector2(28f, 0f), Vector2.zero));
            _gold = AnchorBottom(UIFactory.CreateImage(gauge.transform, Juice.GoldBar, new Vector2(28f, 0f), Vector2.zero));
            _fill = AnchorBottom(UIFactory.CreateImage(gauge.transform, new Color(0.94f, 0.62f, 0.15f, 0.9f), new Vector2(28f, 0f), Vector2.zero));
            _line = AnchorBottom(UIFactory.CreateImage(gauge.transform, Color.white, new Vector2(28f, 2f), Vector2.zero));

            GameObject hammerPrefab = Studio.FindItemPrefab("Hammer", "hammer");
            // When the hammer icon cannot be found, _hammerIcon stays null and UpdateGauge skips
            // it.
            Sprite hammerIcon = hammerPrefab != null ? UIFactory.GetItemIcon(hammerPrefab.GetComponent<ItemDrop>()) : null;
            if (hammerIcon != null)
            {
                Image hammerImg = UIFactory.CreateIcon(gauge.transform, hammerIcon, new Vector2(HammerIconSize, HammerIconSize), Vector2.zero);

                _hammerIcon = AnchorBottom(hammerImg.gameObject);

                // Çubuğun kendi içinden döner, dışarıda büyümez
                _hammerIcon.pivot = new Vector2(0.5f, 0.5f);
            }

            // Vertical base for the counter, marks and message below the studio area.
            float uiY = -180f;
            _counter = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(AreaX, uiY - 18f), new Vector2(460f, 30f));
            // Marks share the counter's position; UpdateCounter blanks the counter text while
            // marks are enabled.
            _marks = new ResultMarks(_root.transform, new Vector2(AreaX, uiY - 18f), BerryCount, 0, true);
            _message = UIFactory.CreateText(_root.transform, "", 24, TextAnchor.MiddleCenter, Color.white, new Vector2(AreaX, uiY - 50f), new Vector2(460f, 34f));
            _message.fontStyle = FontStyle.Bold;

            // RollWindow needs _window and _gold from above, so this block must stay after them.
            _state = State.Waiting;
            RollWindow();
            UpdateCounter();
            UpdateGauge();
        }

        // Barın altına sabitlenir, yukarı doğru büyür.
        private static RectTransform AnchorBottom(GameObject go)
        {
            // Bottom-centre anchor and pivot; the 3-unit y offset matches the "3f +" added in
            // RollWindow and UpdateGauge.
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 3f);
            return rt;
        }

        // Akış

        public void Begin()
        {
            _running = true;
            // Rolls a second window, which is forced at least WindowMinJump away from the one
            // rolled in Build.
            NextBerry(false);
        }

        public void Tick(float deltaTime)
        {
            // Marks and drops keep animating after the round finishes.
            if (_marks != null) { _marks.Tick(deltaTime); }

            UpdateDrops(deltaTime);

            if (_running && !_finished)
            {
                switch (_state)
                {
                    case State.Waiting:
                        // Kuvvetin üstünde kalan sürede boşaltılır ancak yeni tura aşağıdan başlanır
                        if (_p > 0f)
                        {
                            // Drains the gauge at 2 per second, e.g. from 1 to 0 in 0.5 s.
                            _p = Mathf.Max(0f, _p - deltaTime * 2f);
                        }

                        // Returns the hammer to rest at 200° per second.
                        _angle = Mathf.MoveTowards(_angle, RestRaise, deltaTime * 200f);

                        // Clicks are ignored until a falling berry has landed.
                        if (_dropT >= 1f && Input.GetMouseButtonDown(0))
                        {
                            _state = State.Holding;
                        }
                        break;

                    case State.Holding:
                        // With a FillTime of 1.2 s, holding 0.6 s gives _p = 0.5 and an angle of
                        // 20 + 60 × 0.5 = 50°.
                        _p += deltaTime / FillTime;
                        _angle = Mathf.Lerp(RestRaise, MaxRaise, _p);

                        // Filling to the top strikes without a release and judges Over; _releaseP
                        // keeps its older value, which only the Perfect branch reads.
                        if (_p >= 1f)
                        {
                            _p = 1f;
                            StartStrike(Judgement.Over);
                        }
                        else if (!Input.GetMouseButton(0))
                        {
                            // Inclusive window test; a release either below or above the green
                            // window counts as Early.
                            _releaseP = _p;
                            StartStrike(_p >= _winLo && _p <= _winHi ? Judgement.Perfect : Judgement.Early);
                        }
                        break;

                    case State.Striking:
                        _strikeT += deltaTime;
                        // Quadratic ease: at half the strike time the hammer has covered only a
                        // quarter of its arc.
                        float t = Mathf.Clamp01(_strikeT / StrikeTime);
                        _angle = Mathf.Lerp(_strikeFrom, 0f, t * t);
                        // Impact fires on the frame the swing completes, which moves the state to
                        // Judged.
                        if (t >= 1f) { Impact(); }
                        break;

                    case State.Judged:
                        _pauseTimer -= deltaTime;

                        // Kalkmadan önce kısa bir süre aşağıda kalır.
                        if (_pauseTimer < JudgePause - 0.15f)
                        {
                            _angle = Mathf.MoveTowards(_angle, RestRaise, deltaTime * 120f);
                        }

                        if (_pauseTimer <= 0f)
                        {
                            // Index advances only after the full pause, so each berry's result
                            // stays visible for JudgePause seconds.
                            _index++;
                            if (_index >= BerryCount) { Finish(); }
                            else { NextBerry(true); }
                        }
                        break;
                }
            }

            // The fall progresses whatever the state, so a berry dropped in NextBerry lands over
            // DropTime seconds.
            if (_dropT < 1f)
            {
                _dropT = Mathf.Min(1f, _dropT + deltaTime / DropTime);
            }

            // Squash time only runs while a result is shown; NextBerry clears _hasLast, hiding it
            // for the new berry.
            if (_hasLast) { _impactT += deltaTime; }

            ApplyHammer();
            ApplyBerry();
            UpdateGauge();
        }

        private void StartStrike(Judgement j)
        {
            // The decision is fixed here, before the swing, and applied unchanged in Impact.
            _pending = j;
            _state = State.Striking;
            // Starting from the current angle keeps the swing continuous wherever the hammer was
            // raised to.
            _strikeFrom = _angle;
            _strikeT = 0f;
        }

        private void Impact()
        {
            _state = State.Judged;
            _pauseTimer = JudgePause;
            _last = _pending;
            _hasLast = true;
            _impactT = 0f;
            // Snaps to exactly 0 in case the last frame's lerp stopped short.
            _angle = 0f;
            _judged++;

            switch (_pending)
            {
                case Judgement.Perfect:
                    _hits++;
                    _message.text = "";
                    _message.color = new Color(0.5f, 1f, 0.5f);

                    Splash(_juice, 14, 1f);

                    // Seçim terimi perfect'te sayılır
                    bool gold = _releaseP >= _goldLo && _releaseP <= _goldHi;
                    _score += gold ? 1f : 0.6f;
                    if (gold) { _golds++; }

                    // UI point 30% up the berry, the same origin Splash uses.
                    Vector2 fruitUi = _studio.WorldToUI(_berryBase + Vector3.up * _berryHeight * 0.3f);
                    if (gold)
                    {
                        // Altın çıkan meyve zıplamaz, altın efektiyle uçar
                        Juice.Golden(_root.transform, fruitUi, _icon);
                    }
                    else
                    {
                        IconBurst.Spawn(_root.transform, fruitUi, _icon, 6, 0.8f);
                    }

                    PlaySquish();
                    break;

                case Judgement.Early:
                    _message.text = "";
                    _message.color = new Color(1f, 0.8f, 0.4f);
                    // Early gives a small, weak splash; Over gives a larger, stronger one in
                    // darker juice.
                    Splash(_juice, 3, 0.5f);
                    Sfx.Play(SfxKind.Thud, 1f, 0.08f);
                    break;

                case Judgement.Over:
                    _message.text = "";
                    _message.color = new Color(1f, 0.45f, 0.4f);
                    Splash(_juice * 0.8f, 24, 1.5f);
                    Sfx.Play(SfxKind.Thud, 1f, 0.08f);
                    break;
            }

            UpdateCounter();
        }

        private void NextBerry(bool drop)
        {
            RollWindow();
            _p = 0f;
            _state = State.Waiting;
            _hasLast = false;
            // A dropped berry starts four heights up; false leaves it in place for the first
            // berry.
            _dropT = drop ? 0f : 1f;
            _message.text = L.T("hammersmash.hold");
            _message.color = Color.white;
            UpdateCounter();
        }

        /// <summary>
        /// Ayarlanan oyun sesi çalınır, çalınamazsa sentezli ezilme sesi kalır.
        /// </summary>
        internal static void PlaySquish()
        {
            // Falls back to the synthesized squish when the configured game sound fails to play; a
            // null config entry becomes an empty name.
            if (!Sfx.PlayGame(Plugin.SmashGameSound != null ? Plugin.SmashGameSound.Value : ""))
            {
                Sfx.Play(SfxKind.Squish, 1f, 0.08f);
            }
        }

        // Her meyvenin sınırı rastgele olur, ama iki ardışık meyvenin aralığı çok yakın olmasın diye tekrar çekilir.
        private void RollWindow()
        {
            // Size is drawn before the loop and kept across retries; only the position is redrawn.
            float size = UnityEngine.Random.Range(WindowMinSize, WindowMaxSize);
            float prevMid = (_winLo + _winHi) * 0.5f;
            // Only before any window exists is _winHi zero or less, which skips the distance test.
            bool first = _winHi <= 0f;

            // At most 12 draws; if none lands far enough from the previous midpoint, the last draw
            // is kept.
            for (int i = 0; i < 12; i++)
            {
                // Example: lowest 0.08, highest 0.97 and size 0.1 put the bottom anywhere in
                // 0.08..0.87, so the top never passes 0.97.
                _winLo = UnityEngine.Random.Range(WindowLowest, WindowHighest - size);
                if (first || Mathf.Abs(_winLo + size * 0.5f - prevMid) >= WindowMinJump)
                {
                    break;
                }
            }
            _winHi = _winLo + size;

            // Altın aralık, geniş haldeki aralığın en ortasından belli bir pay, sınıra dayanmaz.
            const float BarH = GaugeHeight - 6f;

            // Converts power units to UI height: a bottom of 0.4 sits 3 + 0.4 × 294 = 120.6 units
            // up the gauge.
            _window.anchoredPosition = new Vector2(0f, 3f + _winLo * BarH);
            _window.sizeDelta = new Vector2(28f, (_winHi - _winLo) * BarH);

            // Gold band is the window size times Juice.PerfectBand, centred on the window
            // midpoint, so it stays inside the window for factors up to 1.
            float goldSize = (_winHi - _winLo) * Juice.PerfectBand;
            float mid = (_winLo + _winHi) * 0.5f;
            _goldLo = mid - goldSize * 0.5f;
            _goldHi = mid + goldSize * 0.5f;
            _gold.anchoredPosition = new Vector2(0f, 3f + _goldLo * BarH);
            _gold.sizeDelta = new Vector2(28f, goldSize * BarH);
        }

        private void Finish()
        {
            _finished = true;
            _running = false;

            // Success is fixed here from the hit count; Succeeded re-evaluates the same test.
            bool ok = _hits >= RequiredHits;
            _message.text = "";
            _message.color = ok ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.45f, 0.4f);
        }

        // Sahne destek, demo taraması

        /// <summary>Demoda ezmenin canlı görünmesi için kol aynı kuvveti "basılı tutar" ve bırakır.</summary>
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // Before Build there is no UI to animate.
            if (_root == null) { return; }

            // Kayan aralık yerine ortadaki aralık hedeflenir, Perfect olarak gözükür.
            float target = (_winLo + _winHi) * 0.5f;
            // Time a real hold would take to reach the window midpoint, so the demo release lands
            // in the window.
            float fillTime = FillTime * target;

            // One demo cycle: 0.5 s rest, the fill, the strike, then 0.8 s of recovery.
            float period = 0.5f + fillTime + StrikeTime + 0.8f;
            float lt = GhostHand.Loop(t, period);

            bool holding = false;
            if (lt < 0.5f)
            {
                _p = 0f;
                _angle = RestRaise;
            }
            else if (lt < 0.5f + fillTime)
            {
                // Kuvvet dolarken eli butonda durur.
                holding = true;
                // _p rises at the real fill rate and reaches the target exactly when this phase
                // ends.
                _p = (lt - 0.5f) / FillTime;
                _angle = Mathf.Lerp(RestRaise, MaxRaise, _p);
            }
            else if (lt < 0.5f + fillTime + StrikeTime)
            {
                float u = (lt - 0.5f - fillTime) / StrikeTime;
                // Swing starts from the angle the target level gives, matching where the fill
                // phase stopped.
                _angle = Mathf.Lerp(Mathf.Lerp(RestRaise, MaxRaise, target), 0f, u * u);
            }
            else
            {
                // Recovery drains the gauge and lowers the hammer at the same rates Tick uses.
                _p = Mathf.Max(0f, _p - dt * 2f);
                _angle = Mathf.MoveTowards(_angle, RestRaise, dt * 120f);
            }

            ApplyHammer();
            UpdateGauge();
            // The demo touches only _p, _angle and the visuals; state, scores and counters stay
            // untouched.
            hand.Set((RectTransform)_root.transform, new Vector2(264f, -140f), holding);
        }

        /// <summary>
        /// Leaves the gauge empty and the hammer at rest after the demo.
        /// </summary>
        public void GhostEnd()
        {
            _p = 0f;
            _angle = RestRaise;
            ApplyHammer();
            UpdateGauge();
        }

        private void ApplyHammer()
        {
            if (_hammerPivot == null) { return; }
            // Rotation is about the pivot's local z axis, the swing axis chosen in Setup.
            _hammerPivot.transform.localRotation = Quaternion.Euler(0f, 0f, (_raiseSign ? -1f : 1f) * _angle);
        }

        private void ApplyBerry()
        {
            if (_berryPivot == null) { return; }

            // Perfect: üstten yassılaşıp kaybolur
            // Early: yaylanarak sallanır
            // Over: sertçe ezilip hızla kaybolur

            Vector3 scale = Vector3.one;
            // With no result shown the berry keeps unit scale.
            if (_hasLast)
            {
                float t = _impactT;
                switch (_last)
                {
                    case Judgement.Perfect:
                        // Perfect: flattens to (1.6, 0.25, 1.6) over 0.06 s, holds until 0.30 s,
                        // then shrinks to nothing by 0.55 s; Lerp clamps its parameter, so it
                        // stays at zero after that.
                        scale = t < 0.06f
                            ? Vector3.Lerp(Vector3.one, new Vector3(1.6f, 0.25f, 1.6f), t / 0.06f)
                            : t < 0.30f
                                ? new Vector3(1.6f, 0.25f, 1.6f)
                                : Vector3.Lerp(new Vector3(1.6f, 0.25f, 1.6f), Vector3.zero, (t - 0.30f) / 0.25f);
                        break;
                    case Judgement.Early:
                        // Damped wobble: at t = 0, b = 1 gives (1.2, 0.75, 1.2); by t = 0.25 the
                        // envelope e^−2 ≈ 0.135 has almost settled it.
                        float b = Mathf.Exp(-8f * t) * Mathf.Cos(25f * t);
                        scale = new Vector3(1f + 0.20f * b, 1f - 0.25f * b, 1f + 0.20f * b);
                        break;
                    case Judgement.Over:
                        // Over: flattens to (2, 0.08, 2) in 0.04 s and is gone by 0.16 s.
                        scale = t < 0.04f
                            ? Vector3.Lerp(Vector3.one, new Vector3(2f, 0.08f, 2f), t / 0.04f)
                            : Vector3.Lerp(new Vector3(2f, 0.08f, 2f), Vector3.zero, (t - 0.04f) / 0.12f);
                        break;
                }
            }

            float drop = 1f - _dropT;
            // Height falls off quadratically: 4 berry heights at _dropT 0, one height at 0.5,
            // resting at 1.
            _berryPivot.transform.position = _berryBase + Vector3.up * (_berryHeight * 4f * drop * drop);
            _berryPivot.transform.localScale = scale;
        }

        private void UpdateGauge()
        {
            // Guards calls made before Build, for example from GhostEnd.
            if (_fill == null) { return; }
            const float BarH = GaugeHeight - 6f;

            _fill.sizeDelta = new Vector2(28f, BarH * _p);
            // The 2-unit line is raised to top minus 1, so it is centred on the fill's upper edge.
            _line.anchoredPosition = new Vector2(0f, 3f + BarH * _p - 1f);

            // Çubuk, kuvvet seviyesini izleyerek barın yanında bir skala gibi kayar.
            if (_hammerIcon != null)
            {
                _hammerIcon.anchoredPosition = new Vector2(HammerIconX, 3f + BarH * _p);
                // The icon tilts with the power level, up to 35° at full power.
                _hammerIcon.localRotation = Quaternion.Euler(0f, 0f, HammerIconTilt * _p);
            }
        }

        private void Splash(Color color, int count, float power)
        {
            // Drops start at 30% of the berry height projected to UI space.
            Vector2 start = _studio.WorldToUI(_berryBase + Vector3.up * _berryHeight * 0.3f);

            for (int i = 0; i < count; i++)
            {
                GameObject go = UIFactory.CreateImage(_root.transform, new Color(color.r, color.g, color.b, 1f),
                    Vector2.one * UnityEngine.Random.Range(7f, 12f), start);
                Image dot = go.GetComponent<Image>();
                dot.sprite = DiscSprite;
                dot.raycastTarget = false;

                // Angles between 15° and 165° give a positive sine, so every drop starts upward in
                // a fan.
                float ang = UnityEngine.Random.Range(15f, 165f) * Mathf.Deg2Rad;
                float spd = UnityEngine.Random.Range(150f, 280f) * power;
                float life = UnityEngine.Random.Range(0.4f, 0.6f);
                _drops.Add(new Drop
                {
                    Rect = (RectTransform)go.transform,
                    Img = dot,
                    Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * spd,
                    Life = life,
                    MaxLife = life
                });
            }
        }

        private void UpdateDrops(float deltaTime)
        {
            // Iterating backwards keeps RemoveAt from skipping the next drop.
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                Drop d = _drops[i];
                d.Life -= deltaTime;

                // Drops whose object was already destroyed elsewhere are removed as well.
                if (d.Life <= 0f || d.Rect == null)
                {
                    if (d.Rect != null) { UnityEngine.Object.Destroy(d.Rect.gameObject); }
                    _drops.RemoveAt(i);
                    continue;
                }

                // Gravity of 600 UI units per second squared pulls each drop into an arc.
                d.Vel.y -= 600f * deltaTime;
                d.Rect.anchoredPosition += d.Vel * deltaTime;

                Color c = d.Img.color;
                // Alpha stays 1 until two thirds of the life is left, then fades linearly to 0.
                c.a = Mathf.Clamp01(d.Life / d.MaxLife * 1.5f);
                d.Img.color = c;
            }
        }

        private void UpdateCounter()
        {
            if (_counter == null) { return; }

            // With marks enabled the text counter is blank and the marks show hits, golds and
            // misses.
            if (ResultMarks.Enabled && _marks != null)
            {
                _counter.text = "";
                _marks.Sync(_hits, _golds, _judged - _hits, 0);
                return;
            }

            int shown = _index + 1;
            // After the last berry _index equals BerryCount, so the shown number is capped.
            if (shown > BerryCount) { shown = BerryCount; }
            _counter.text = L.T("hud.berry", shown + "/" + BerryCount)
                            + "    " + L.T("hud.smashed_needed", _hits, RequiredHits);
        }

        public bool IsFinished => _finished;
        public bool Succeeded => _finished && _hits >= RequiredHits;
        public float Points => _score;
        /// <summary>
        /// Each berry is worth at most 1 point, which a gold Perfect gives.
        /// </summary>
        public float MaxPoints => BerryCount;

        public void Dispose()
        {
            // Props and pivots go first, then the UI root; the drops' objects sit under that root.
            RemoveProps();
            if (_root != null) { UnityEngine.Object.Destroy(_root); }
            _drops.Clear();
        }

        // Damlalar için yumuşak kenarlı yuvarlak sprite, bir kez üretilir
        private static Sprite DiscSprite
        {
            get
            {
                // Built once and kept in the static field.
                if (_discSprite != null) { return _discSprite; }

                Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                float r = 16f;
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                        // Alpha is 16 minus the distance from the centre, clamped: fully opaque up
                        // to radius 15, fading over the last unit to a soft edge.
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r - dist)));
                    }
                }
                tex.Apply();
                _discSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                return _discSprite;
            }
        }

        /// <summary>
        /// One juice particle: its UI object, velocity and remaining and starting life.
        /// </summary>
        private class Drop
        {
            public RectTransform Rect;
            public Image Img;
            public Vector2 Vel;
            public float Life;
            public float MaxLife;
        }

        /// <summary>
        /// Perfect means release inside the window, Early a release anywhere else, Over a full
        /// gauge.
        /// </summary>
        private enum Judgement
        {
            Perfect,
            Early,
            Over
        }

        /// <summary>
        /// Waiting → Holding on click, Holding → Striking on release or full gauge, Striking →
        /// Judged on impact, Judged → Waiting on the next berry.
        /// </summary>
        private enum State
        {
            Waiting,
            Holding,
            Striking,
            Judged
        }
    }
}
