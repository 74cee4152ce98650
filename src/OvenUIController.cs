/*
 * Runs a stone-oven baking minigame as one overlay controller at a time. Show builds a recipe
 * menu; picking a recipe builds the game view and starts Run, which counts down and then leaves
 * the per-frame work to Update. Each frame ages the burning logs, turns them into fire power and a
 * temperature, advances doneness at a temperature-dependent rate, and opens timed flip events at
 * fixed doneness fractions. The player throws logs by clicking the fire mouth, drags across the
 * item during rotate events or clicks bubbles during bubble events, and takes the item out once it
 * is done. Finish turns band time, flip results and take-out timing into a percentage and an
 * outcome, then pays out items; Close and OnDestroy release the input block, the station claim and
 * the 3D studio.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;

namespace CookingQTE
{
    public class OvenUIController : MonoBehaviour
    {
        /// <summary>
        /// Token from NetSync.Claim for the station, taken in Init and handed back to
        /// NetSync.Release in OnDestroy.
        /// </summary>
        private int _claim;

        /// <summary>
        /// True while any instance exists, including during the menu and the result summary;
        /// OnDestroy clears it only if the destroyed object is still the current instance.
        /// </summary>
        internal static bool IsOpen => _instance != null;

        private const float LogHeat = 70f;
        private const float LogBurnTime = 6.8f;   // seconds a log burns at full power
        /// <summary>
        /// Seconds a fresh log takes to ramp from zero to full power. LogPower divides age by this,
        /// so a log aged 0.6 s gives 0.5.
        /// </summary>
        private const float CatchTime = 1.2f;
        /// <summary>
        /// Seconds a log takes to fade from full power to zero after burning. With CatchTime and
        /// LogBurnTime this gives 1.2 + 6.8 + 2 = 10 s of life, which is the age at which
        /// UpdateSafe drops logs.
        /// </summary>
        private const float FadeTime = 2f;
        /// <summary>
        /// Rate of the exponential pull of _temp toward the fire's heat. After 1 s the gap closes
        /// by 1 - e^-0.6, about 45%, at any frame rate.
        /// </summary>
        private const float HeatResponse = 0.6f;
        /// <summary>
        /// Seconds of baking at a heat factor of 1 that take _done from 0 to 1.
        /// </summary>
        private static float BakeTime => Easy.F(24f, 6f);
        /// <summary>
        /// Degrees above Ambient given by the first unit of fire power. HeatFor adds LogHeat for
        /// each unit beyond that.
        /// </summary>
        private const float BaseFire = 80f;
        private static float FlipWindow => Easy.F(Tier.Time(1.8f), 4f);
        private static float PerfectWindow => Easy.F(Tier.Time(1.25f), 6f);
        private static float GoodWindow => Easy.F(Tier.Time(3f), 12f);
        private static float BandMin => Easy.F(210f - Tier.Tol(34f), 100f);
        private static float BandMax => Easy.F(210f + Tier.Tol(34f), 300f);
        private static float Ambient => Easy.F(LogHeat, 200f);
        /// <summary>
        /// Starts the bake 3 degrees inside the lower edge of the ready band, so band time counts
        /// from the first frame.
        /// </summary>
        private static float StartTemp => BandMin + StartAboveBand;
        private const float StartAboveBand = 3f;
        /// <summary>
        /// Cap checked by ThrowLog. It is also the scale of the fire bar, which four full-power
        /// logs fill.
        /// </summary>
        private const int MaxLogs = 4;
        // Bir fırında en fazla 4 odun
        private static float[] _flipAtCache;
        /// <summary>
        /// Doneness fractions at which flip events open, evenly spaced inside 0..1. For 2 events
        /// these are 1/3 and 2/3; for 3 events they are 0.25, 0.5 and 0.75. The cached array is
        /// rebuilt only when Tier.Count returns a different count.
        /// </summary>
        private static float[] FlipAt
        {
            get
            {
                int n = Tier.Count(2, 2, 3);
                if (_flipAtCache == null || _flipAtCache.Length != n)
                {
                    _flipAtCache = new float[n];
                    for (int i = 0; i < n; i++) _flipAtCache[i] = (i + 1f) / (n + 1f);
                }
                return _flipAtCache;
            }
        }
        private const int HeatQuestions = 4;   // the thermometer is worth 4 points
        private const int OutQuestions = 2;    // and taking it out is worth 2
        private const KeyCode TakeOutKey = KeyCode.F;
        /// <summary>
        /// Seconds a thrown log flies before it lands; a bounced log moves for another 0.35 s
        /// before it is removed.
        /// </summary>
        private const float ThrowTime = 0.55f;
        private static float RotateWindow => Easy.F(Tier.Time(3f), 10f);
        private static float RotateNeeded => Easy.F(150f, 30f);
        // ne kadar derece dönmelisin
        private const float LogSizeFactor = 0.4f;
        private const float BubbleMinSize = 8f;
        private const float BubbleMaxFactor = 0.32f;
        /// <summary>
        /// Extra UI units beyond the bubble's drawn radius that still count as a hit.
        /// </summary>
        private const float BubbleClickSlack = 12f;
        /// <summary>
        /// Degrees of progress per pixel of horizontal drag. For a need of 150 degrees the drag
        /// must total about 167 px, with movement in either direction counting.
        /// </summary>
        private const float RotatePerPixel = 0.9f;
        /// <summary>
        /// Lower limit for the fire-mouth hit radius when the projected mouth is small on screen.
        /// </summary>
        private const float FireClickMin = 40f;
        private const float PieClickSlack = 10f;
        /// <summary>
        /// Seconds the item wiggles after a missed event.
        /// </summary>
        private const float MissTime = 0.4f;
        private const float HoverAlpha = 0.28f;
        private const float HoverScale = 0.8f;
        private const float SmokeSize = 20f;
        private const float SmokeAlpha = 0.9f;
        private const int CoalBurst = 30;              // on a mistake, coals scatter
        private const float CoalSize = 26f;
        private const float HotFireMax = 2.2f;
        /// <summary>
        /// Degrees above BandMax over which FireLevel climbs from 1 to its top value of 2.2.
        /// </summary>
        private const float HotRange = 60f;
        /// <summary>
        /// Fire level shown at Ambient temperature. FireLevel blends from this to 1 as _temp rises
        /// to BandMin.
        /// </summary>
        private const float ColdFireMin = 0.55f;
        /// <summary>
        /// Size and centre offset of the 3D view in canvas units. AreaX also centres the title,
        /// messages, marks and the fallback click areas.
        /// </summary>
        private const float AreaSize = 440f;
        private const float AreaX = -40f;
        private const float AreaY = 20f;
        private const float TrackH = 300f;
        private const float TrackW = 46f;
        private const float ThermoX = 290f;
        /// <summary>
        /// Thermometer scale: Pos maps TMin..TMax onto the track's 0..1 height.
        /// </summary>
        private const float TMin = 60f;
        private const float TMax = 320f;
        /// <summary>
        /// Pie hit-zone extents as multiples of _pieR; MouseOnPie uses them.
        /// </summary>
        private const float PieZoneBelow = 0.9f;
        private const float PieZoneWide = 2.2f;
        /// <summary>
        /// The current controller. Show destroys any previous one and replaces it.
        /// </summary>
        private static OvenUIController _instance;

        private CookingStation _station;
        private Player _player;
        private List<CookingStation.ItemConversion> _recipes;
        private CookingStation.ItemConversion _recipe;

        private GameObject _canvasRoot;
        private CraftingMenu _menu;
        private GameObject _gameRoot;
        private CountdownOverlay _countdown;
        private bool _detail;
        private Studio _studio;
        private OvenScene _scene;
        private StudioProp _item;
        private Vector3 _itemCenter;
        private Quaternion _itemBaseRot;
        private int _itemState;              // 0 = raw, 1 = done, 2 = burnt

        private RectTransform _needle;
        private RectTransform _ghost;
        private ResultMarks _flipMarks;
        private RectTransform _bubble;
        private Image _bubbleImg;
        private Vector3 _bubbleWorld;
        private Vector2 _bubbleUI;
        private RectTransform _fxLayer;
        private static Sprite _bubbleSprite;
        private static Sprite _splatSprite;
        private static Sprite _dotSprite;

        private RectTransform _bandFill;
        private RectTransform _fireFill;
        private Image _fireImg;
        private Image _bandImg;
        /// <summary>
        /// Set in OnRecipeChosen and clamped to what the player can make unless costs are off.
        /// ApplyOutcome can lower it again to the ingredients actually taken.
        /// </summary>
        private int _count = 1;                        // how many are being baked
        private readonly List<Throw> _throws = new List<Throw>();
        private Text _bandText;
        private Text _msgText;
        private float _msgT;
        /// <summary>
        /// Largest bubble size in UI units. StartBubble recomputes it from the item's projected
        /// size.
        /// </summary>
        private float _bubbleMax = 30f;

        /// <summary>
        /// _started is set after the countdown and is not cleared in this class. _running is true
        /// only while the bake is live, and _finishing keeps Show and the cancel checks from
        /// interrupting the result.
        /// </summary>
        private bool _started;
        private bool _running;
        private bool _finishing;
        /// <summary>
        /// Pairs the Safety.Block in Init with exactly one Safety.ReleaseInput, whichever of
        /// Finish, Close or OnDestroy reaches it first.
        /// </summary>
        private bool _inputBlocked;

        private float _temp = StartTemp;
        private float _target = StartTemp;     // the thermometer goes toward this (the fire ghost)
        private readonly List<float> _logs = new List<float>(); // each log's age in seconds
        /// <summary>
        /// Doneness; it reaches 1 when the item is ready.
        /// </summary>
        private float _done;
        /// <summary>
        /// _bandT is seconds spent inside the band and _cookT is total seconds of baking.
        /// BandFraction divides them.
        /// </summary>
        private float _bandT;
        private float _cookT;
        /// <summary>
        /// -1 until the item is done, then seconds since it became ready. TakeOut compares this
        /// against PerfectWindow, and Tick compares it against GoodWindow.
        /// </summary>
        private float _readyT = -1f;
        /// <summary>
        /// Index of the next flip event. It stays equal to _flipsOk.Count because every close path
        /// appends one entry and increments it.
        /// </summary>
        private int _flipIdx;
        /// <summary>
        /// -1 when no event is open; otherwise seconds since the event opened.
        /// </summary>
        private float _flipOpen = -1f;
        private readonly List<bool> _flipsOk = new List<bool>();
        private readonly List<Image> _stains = new List<Image>();
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly List<Image> _flipDots = new List<Image>();
        /// <summary>
        /// 0 when idle. MissFlip sets it just above 0 so that UpdateSafe advances it to 1 over
        /// MissTime and then resets it.
        /// </summary>
        private float _missAnim;

        private EventKind _eventKind = EventKind.Bubble;
        /// <summary>
        /// Event kind for each flip index, with the last entry reused if there are more flips than
        /// entries. Init replaces this default with two Rotate entries.
        /// </summary>
        private EventKind[] _events = new[] { EventKind.Rotate, EventKind.Bubble };
        /// <summary>
        /// _rotAngle sums absolute drag degrees for the current rotate event and is reset by
        /// StartRotate. _rotTotal is the signed rotation applied to the item and is not reset, so
        /// the item keeps its turned pose.
        /// </summary>
        private float _rotAngle;
        private float _rotTotal;
        private bool _dragging;
        private Vector2 _lastMouse;
        /// <summary>
        /// Countdown to the next pair of smoke puffs in UpdateRotateCue.
        /// </summary>
        private float _smokeT;

        /// <summary>
        /// Fire-mouth centre and hit radius in _gameRoot local units, recomputed by
        /// ComputeClickAreas.
        /// </summary>
        private Vector2 _fireUI;
        private float _fireR = 60f;
        private Vector2 _pieUI;
        private float _pieR = 50f;
        private RectTransform _hover;
        private Image _hoverImg;
        private static Sprite _ringSprite;
        /// <summary>
        /// Builds, once, a 160 px ring 2 px thick and keeps it in every other 9-degree sector. This
        /// gives 20 dashes out of 40 sectors, used for the hover highlight.
        /// </summary>
        internal static Sprite RingSprite
        {
            get
            {
                if (_ringSprite != null) return _ringSprite;
                var tex = PixelTex(160);
                float c = 80f;
                for (int y = 0; y < 160; y++)
                    for (int x = 0; x < 160; x++)
                    {
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        bool seg = ((int)((Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 180f) / 9f)) % 2 == 0;
                        tex.SetPixel(x, y, d <= c && d >= c - 2f && seg ? Color.white : Color.clear);
                    }
                tex.Apply();
                _ringSprite = Sprite.Create(tex, new Rect(0, 0, 160, 160), new Vector2(0.5f, 0.5f));
                return _ringSprite;
            }
        }

        /// <summary>
        /// "perfect", "good", "late" or "raw", and null until the run ends. Finish and ShowSummary
        /// read it for points, outcome overrides and labels.
        /// </summary>
        private string _outKind;
        private GhostHand _ghostHand;
        private float _ghostT;

        /// <summary>
        /// Ignored while a previous oven is showing its result. Otherwise the old instance is
        /// destroyed and a fresh one becomes _instance before the old OnDestroy runs, and that
        /// OnDestroy leaves the new reference in place.
        /// </summary>
        public static void Show(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            if (_instance != null && _instance._finishing) return; // zaten bir fırın sonucu gösteriliyor
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = new GameObject("CookingQTE_OvenUI").AddComponent<OvenUIController>();
            _instance.Init(station, player, recipes);
        }

        /// <summary>
        /// Claims the station, reads the detailed-display setting (a missing setting counts as on),
        /// sets both flip events to Rotate, and blocks input before building the canvas and menu.
        /// </summary>
        private void Init(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            _station = station;
            _claim = NetSync.Claim(station);
            _player = player;
            _recipes = recipes;
            _detail = Plugin.DetailedDisplay == null || Plugin.DetailedDisplay.Value;
            _events = new[] { EventKind.Rotate, EventKind.Rotate };
            Safety.Block();
            _inputBlocked = true;
            BuildCanvas();
            BuildMenu();
        }

        /// <summary>
        /// Overlay canvas at sorting order 500, scaled against 1920x1080. An EventSystem is created
        /// only when none exists; it is parented here, so it is destroyed with this controller.
        /// </summary>
        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasRoot.AddComponent<GraphicRaycaster>();

            if (EventSystem.current == null)
            {
                var esGo = new GameObject("CookingQTE_EventSystem");
                esGo.transform.SetParent(transform, false);
                esGo.AddComponent<EventSystem>();
                esGo.AddComponent<StandaloneInputModule>();
            }
        }

        /// <summary>
        /// Builds one menu row per recipe, enabled when the player has at least one ingredient or
        /// costs are off. Have is shown as the larger of the owned count and the batch cap, so with
        /// costs off the row shows the batch limit. The batch limit comes from config, or 4 when
        /// that is missing.
        /// </summary>
        private void BuildMenu()
        {
            var entries = new List<CraftingMenuEntry>();
            int maxBatch = Plugin.OvenBatch != null ? Plugin.OvenBatch.Value : 4;
            foreach (var r in _recipes)
            {
                int have = IngredientSource.Total(_player, r.m_from);
                int cap = Easy.NoCost ? maxBatch : IngredientSource.MaxBatch(_player, r.m_from, maxBatch);
                var entry = new CraftingMenuEntry
                {
                    Name = Localization.instance.Localize(r.m_to.m_itemData.m_shared.m_name),
                    Icon = UIFactory.GetItemIcon(r.m_to),
                    Enabled = have >= 1 || Easy.NoCost,
                    Result = r.m_to,
                    Difficulty = Tier.ColoredLabel(Tier.ForItemOrDefault(r.m_from)),
                    Tag = r
                };
                entry.MaxBatch = Mathf.Max(1, cap);
                entry.Requirements.Add(new CraftingRequirement { Item = r.m_from, Need = 1, Have = Mathf.Max(have, cap) });
                entries.Add(entry);
            }
            var piece = _station.GetComponent<Piece>();
            _menu = CraftingMenu.Create(_canvasRoot.transform, Localization.instance.Localize(_station.m_name),
                null, L.T("menu.cook"), entries, piece != null ? piece.m_icon : null);
            // Exceptions thrown by the recipe callback go to Fail, which closes the oven instead
            // of leaving it half built.
            _menu.OnCraft = e =>
            {
                try { OnRecipeChosen((CookingStation.ItemConversion)e.Tag, _menu != null ? _menu.Quantity : 1); }
                catch (System.Exception ex) { Fail(ex); }
            };
            _menu.OnCancel = Close;
            // The menu stays hidden until PlaceMenuNextFrame positions it one frame later.
            _menu.Root.SetActive(false);
            StartCoroutine(Safety.Guard(PlaceMenuNextFrame(), Fail));
        }

        /// <summary>
        /// Waits one frame before placing and showing the menu, and stops if the menu was destroyed
        /// during that frame.
        /// </summary>
        private IEnumerator PlaceMenuNextFrame()
        {
            yield return null;
            if (_menu == null || _menu.Root == null) yield break;
            _menu.Place((RectTransform)_canvasRoot.transform);
            _menu.Root.SetActive(true);
        }

        private void OnRecipeChosen(CookingStation.ItemConversion recipe, int quantity)
        {
            // Checks the ingredient again at craft time, because the menu data may be stale.
            if (!Easy.NoCost && !IngredientSource.Has(_player, recipe.m_from, 1))
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            int ask = Mathf.Max(1, quantity);
            // The requested quantity is clamped to what the ingredients allow. The inventory must
            // fit twice that count of the result before the game starts.
            _count = Easy.NoCost ? ask : Mathf.Max(1, IngredientSource.MaxBatch(_player, recipe.m_from, ask));
            if (!_player.GetInventory().CanAddItem(recipe.m_to.gameObject, 2 * _count))
            {
                _player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            _recipe = recipe;
            if (_menu != null) _menu.Destroy();
            _menu = null;
            try
            {
                var slots = BlowFireController.FreeSlots(_station);
                int mask = 0; int first = -1;
                // Sets one bit per free slot, up to _count. Free slots [1, 3] with _count 2 give
                // mask 0b1010 = 10 and first = 1; if no slot is free, nothing is sent. A network
                // failure only logs a warning.
                for (int i = 0; i < slots.Count && i < _count; i++) { mask |= 1 << slots[i]; if (first < 0) first = slots[i]; }
                if (first >= 0) NetSync.SetMeat(recipe.m_from.gameObject.name, first, mask);
            }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Fırın eşyaları ağa yazılamadı: " + ex.Message); }
            Tier.BeginItem(recipe.m_from);
            BuildGame();
            StartCoroutine(Safety.Guard(Run(), Fail));
        }

        /// <summary>
        /// Builds the game view under the canvas. The studio is built before ComputeClickAreas so
        /// that the fire mouth and item top can be projected into UI space. The bubble and hover
        /// ring start hidden.
        /// </summary>
        private void BuildGame()
        {
            _gameRoot = new GameObject("OvenGame", typeof(RectTransform));
            _gameRoot.transform.SetParent(_canvasRoot.transform, false);
            var root = _gameRoot.transform;

            UIFactory.CreateText(root, L.T("oven.stone_oven", "<b><color=#FFA13C>" + Localization.instance.Localize(_recipe.m_to.m_itemData.m_shared.m_name) + (_count > 1 ? " x" + _count : "") + "</color></b>"), 24, TextAnchor.MiddleCenter, Color.white,
                new Vector2(AreaX, 280f), new Vector2(600f, 36f));

            BuildStudio();
            BuildThermo(root);

            var fx = new GameObject("OvenFx", typeof(RectTransform));
            fx.transform.SetParent(root, false);
            _fxLayer = (RectTransform)fx.transform;
            var bub = UIFactory.CreateImage(_fxLayer, Color.white, new Vector2(8f, 8f), Vector2.zero);
            _bubbleImg = bub.GetComponent<Image>();
            _bubbleImg.sprite = BubbleSprite;
            _bubbleImg.raycastTarget = false;
            _bubble = (RectTransform)bub.transform;
            bub.SetActive(false);
            var hov = UIFactory.CreateImage(_fxLayer, new Color(1f, 0.85f, 0.4f, 0.55f), new Vector2(60f, 60f), Vector2.zero);
            _hoverImg = hov.GetComponent<Image>();
            _hoverImg.sprite = RingSprite;
            _hoverImg.raycastTarget = false;
            _hover = (RectTransform)hov.transform;
            hov.SetActive(false);
            ComputeClickAreas();

            _msgText = UIFactory.CreateText(root, "", 22, TextAnchor.MiddleCenter, Color.white, new Vector2(AreaX, -176f), new Vector2(420f, 30f));
            _msgText.fontStyle = FontStyle.Bold;

            // Uses ResultMarks when enabled. Otherwise it creates one dot per flip event, 22 units
            // apart, which UpdateDetail colours.
            if (ResultMarks.Enabled)
                _flipMarks = new ResultMarks(root, new Vector2(AreaX, -224f), FlipAt.Length, 0, true);
            else
                for (int i = 0; i < FlipAt.Length; i++)
                {
                    var d = UIFactory.CreateImage(root, new Color(0.14f, 0.1f, 0.07f), new Vector2(16f, 16f), new Vector2(-26f + i * 22f, -220f));
                    UIFactory.StyleSlot(d);
                    _flipDots.Add(d.GetComponent<Image>());
                }

            _countdown = new CountdownOverlay(_canvasRoot.transform, new Vector2(AreaX, 20f), -335f);
            UpdateThermo();
            UpdateDetail();
        }

        /// <summary>
        /// Puts the fire bar 44.5 units left of the thermometer centre, at x 245.5, with ticks at
        /// 1/4, 2/4 and 3/4, so each step is one full log. The thermometer is split into blue below
        /// the band, green inside it and red above it, all placed through Pos.
        /// </summary>
        private void BuildThermo(Transform g)
        {
            float tx = ThermoX;

            float bx = tx - 23f - 10f - 23f / 2f;
            var bar = UIFactory.CreateImage(g, Color.black, new Vector2(23f, TrackH), new Vector2(bx, 0f));
            UIFactory.StyleTrack(bar);
            _fireFill = Fill(bar.transform, new Color(0.95f, 0.55f, 0.15f), false);
            _fireImg = _fireFill.GetComponent<Image>();
            for (int n = 1; n < MaxLogs; n++)
            {
                var tk = UIFactory.CreateImage(bar.transform, new Color(1f, 1f, 1f, 0.45f), new Vector2(23f + 4f, 1f), Vector2.zero);
                var trt = (RectTransform)tk.transform;
                trt.anchorMin = trt.anchorMax = new Vector2(0.5f, n / (float)MaxLogs);
                tk.GetComponent<Image>().raycastTarget = false;
            }
            var coal = GameIcons.Campfire();
            (coal != null ? UIFactory.CreateIcon(g, coal, new Vector2(CoalSize, CoalSize), new Vector2(bx, -168f))
                : PixelArt.Img(g, PixelArt.Flame, new Color(1f, 0.72f, 0.3f, 0.95f),
                new Vector2(20f, 20f), new Vector2(bx, -166f))).raycastTarget = false;

            var track = UIFactory.CreateImage(g, Color.black, new Vector2(TrackW, TrackH), new Vector2(tx, 0f));
            UIFactory.StyleTrack(track);
            var tt = track.transform;
            Zone(tt, 0f, Pos(BandMin), new Color(0.17f, 0.26f, 0.44f), "");
            Zone(tt, Pos(BandMin), Pos(BandMax), new Color(0.24f, 0.54f, 0.16f), "");
            Zone(tt, Pos(BandMax), 1f, new Color(0.52f, 0.19f, 0.12f), "");
            // The ghost marks _target and the needle marks _temp. Both are anchored to the track's
            // bottom centre, so anchoredPosition.y is the height on the track.
            _ghost = (RectTransform)UIFactory.CreateImage(tt, new Color(1f, 1f, 1f, 0.55f), new Vector2(TrackW - 8f, 3f), Vector2.zero).transform;
            _needle = (RectTransform)UIFactory.CreateImage(tt, Color.white, new Vector2(TrackW + 18f, 6f), Vector2.zero).transform;
            _needle.gameObject.AddComponent<Outline>().effectColor = Color.black;
            foreach (var rt in new[] { _ghost, _needle })
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.GetComponent<Image>().raycastTarget = false;
            }

            // Detailed display adds a band-time meter 44.5 units right of the thermometer, at x
            // 334.5, with quarter ticks and a percentage label below.
            if (_detail)
            {
                float mx = ThermoX + 23f + 10f + 23f / 2f;
                var mbar = UIFactory.CreateImage(g, Color.black, new Vector2(23f, TrackH), new Vector2(mx, 0f));
                UIFactory.StyleTrack(mbar);
                _bandFill = Fill(mbar.transform, new Color(0.44f, 0.75f, 0.29f), false);
                _bandImg = _bandFill.GetComponent<Image>();
                foreach (float fr in new float[] { 0.25f, 0.5f, 0.75f })
                {
                    var t = UIFactory.CreateImage(mbar.transform, new Color(1f, 1f, 1f, 0.6f), new Vector2(23f + 4f, 1f), Vector2.zero);
                    var trt = (RectTransform)t.transform;
                    trt.anchorMin = trt.anchorMax = new Vector2(0.5f, fr);
                }
                _bandText = UIFactory.CreateText(g, "", 14, TextAnchor.MiddleCenter, new Color(0.66f, 0.6f, 0.5f),
                    new Vector2(mx, -166f), new Vector2(70f, 20f));
            }
        }

        /// <summary>
        /// Creates a fill that starts with zero extent, is inset 2 px inside its parent, and
        /// ignores raycasts; SetFill then grows it.
        /// </summary>
        private static RectTransform Fill(Transform parent, Color color, bool horizontal)
        {
            var go = UIFactory.CreateImage(parent, color, Vector2.zero, Vector2.zero);
            go.GetComponent<Image>().raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = horizontal ? new Vector2(0f, 1f) : new Vector2(1f, 0f);
            rt.offsetMin = new Vector2(2f, 2f);
            rt.offsetMax = new Vector2(-2f, -2f);
            return rt;
        }

        /// <summary>
        /// Sets the fill's top, or right edge, to fraction f of the parent after clamping f to
        /// 0..1. On that edge the inset is dropped, so f = 1 reaches the parent's edge.
        /// </summary>
        private static void SetFill(RectTransform rt, float f, bool horizontal)
        {
            f = Mathf.Clamp01(f);
            rt.anchorMax = horizontal ? new Vector2(f, 1f) : new Vector2(1f, f);
            rt.offsetMax = new Vector2(horizontal ? 0f : -2f, horizontal ? -2f : 0f);
        }

        /// <summary>
        /// Uses the configured studio mode, or Screen when the setting is missing. If the studio,
        /// scene or item cannot be made, the studio is disposed and the game runs with the fixed 2D
        /// click areas. Otherwise the item's centre and base rotation are stored for
        /// UpdateItemPose.
        /// </summary>
        private void BuildStudio()
        {
            var mode = Plugin.StudioMode != null ? Plugin.StudioMode.Value : Studio3DMode.Screen;
            _studio = Studio.Create(_gameRoot.transform, mode);
            if (_studio == null) return;
            _scene = OvenScene.Build(_studio, _station);
            if (_scene != null)
                _item = _scene.PlaceItem(_studio, _recipe.m_from.gameObject, "OvenItem");

            if (_scene == null || _item == null)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] 3D fırın sahnesi kurulamadı, fırın 3D'siz oynanacak");
                DisposeStudio();
                return;
            }
            _itemCenter = _item.GetBounds().center;
            _itemBaseRot = _item.Root.transform.rotation;
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(AreaX, AreaY));
            _studio.SetShot(_scene.Shot, 0f);
            _studio.Show();
        }

        /// <summary>
        /// Maps a temperature onto the track: 190 gives (190 - 60) / 260 = 0.5. Values outside
        /// 60..320 are clamped to the ends.
        /// </summary>
        private static float Pos(float temp) => Mathf.Clamp01((temp - TMin) / (TMax - TMin));

        /// <summary>
        /// Colours the part of the track between heights from and to. A text label is added only
        /// when label is not empty; every call here passes "".
        /// </summary>
        private static void Zone(Transform track, float from, float to, Color c, string label)
        {
            var go = UIFactory.CreateImage(track, c, Vector2.zero, Vector2.zero);
            go.GetComponent<Image>().raycastTarget = false;
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0f, from);
            r.anchorMax = new Vector2(1f, to);
            r.offsetMin = new Vector2(2f, 0f);
            r.offsetMax = new Vector2(-2f, 0f);
            if (string.IsNullOrEmpty(label)) return;
            var l = UIFactory.CreateText(go.transform, label, 10, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f), Vector2.zero, Vector2.zero);
            var lr = (RectTransform)l.transform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one; lr.offsetMin = lr.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Both starting logs are aged 3 s, past CatchTime, so they give full power 2, which is
        /// half the fire bar. Logs do not age during the countdown because _started is still false.
        /// After the countdown the method waits until a take-out, burn or exit clears _running,
        /// then runs Finish.
        /// </summary>
        private IEnumerator Run()
        {
            _temp = _target = StartTemp;   // Preheated: it starts close to the ready band
            _logs.Add(3f);                 // two logs in - half the bar
            _logs.Add(3f);
            yield return _countdown.Run(3);
            _started = true;
            _running = true;
            while (_running) yield return null;
            yield return Finish();
        }

        /// <summary>
        /// Any exception from the frame's work goes to Fail, which closes the oven once.
        /// </summary>
        private void Update()
        {
            try { UpdateSafe(); }
            catch (System.Exception e) { Fail(e); }
        }

        /// <summary>
        /// Checks the ways out first: a gone player closes at once, while cancel, distance or a
        /// countdown timeout go through HandleExit unless the result is already showing. The game
        /// logic runs only after a recipe has built _gameRoot.
        /// </summary>
        private void UpdateSafe()
        {
            if (PlayerAnim.Gone(_player)) { Close(); return; }
            if (Safety.CancelPressed || Safety.TooFar(_player, _station) || (_countdown != null && _countdown.TimedOut))
            {
                if (!_finishing) { MenuReturn.NoteCancel(); HandleExit(); return; }
            }
            if (_menu != null) _menu.Tick();
            if (_gameRoot == null) return;
            float dt = Time.deltaTime;

            if (_msgT > 0) { _msgT -= dt; if (_msgT <= 0) _msgText.text = ""; }

            UpdateThrows(dt);

            // Logs age at full speed while running, at 0.3 speed after the bake has stopped, not
            // at all before the countdown ends, and not at all in photo mode.
            for (int i = 0; i < _logs.Count; i++) _logs[i] += PhotoMode.On ? 0f : (_running ? dt : (_started ? dt * 0.3f : 0f));
            // A log is removed at 10 s, the age at which LogPower reaches zero.
            _logs.RemoveAll(a => a >= 10f);

            float nowPower = FirePower();
            // The ghost shows the heat the fire is heading for, counting in-flight and catching
            // logs. _temp eases toward the heat of the current power only.
            _target = HeatFor(FuturePower());
            _temp += (HeatFor(nowPower) - _temp) * (1f - Mathf.Exp(-HeatResponse * dt));

            if (_scene != null) { _scene.SyncPose(); _scene.SetFire(nowPower > 0.05f, _logs.Count > 0); _scene.SetFireLevel(FireLevel()); }

            // Clicks, the take-out key and Tick run only during the live bake. The visuals below
            // keep updating during the countdown and the result.
            if (_running)
            {
                HandleMouse();
                if (Pad.KeyDown(TakeOutKey)) TakeOut();
                Tick(dt);
            }
            if (_missAnim > 0f)
            {
                _missAnim += dt / MissTime;
                if (_missAnim >= 1f) _missAnim = 0f;
            }

            UpdateItemPose();
            UpdateThermo();
            UpdateDetail();
            UpdateBubble();
            UpdateRotateCue(dt);
            UpdateHover();
            UpdatePuffs(dt);
            TickGhost(dt);
        }

        /// <summary>
        /// Shows the demo hand only while the countdown waits before the start. Click areas are
        /// recomputed every frame because the 3D view can move.
        /// </summary>
        private void TickGhost(float dt)
        {
            bool active = !_started && _countdown != null && _countdown.Waiting && GhostHand.Enabled && _gameRoot != null;
            if (!active)
            {
                if (_ghostHand != null && _ghostHand.Visible) { _ghostHand.Hide(); if (_hover != null) _hover.gameObject.SetActive(false); }
                _ghostT = 0f; return;
            }
            if (_ghostHand == null) _ghostHand = new GhostHand(_canvasRoot.transform);
            _ghostT += dt;
            ComputeClickAreas();
            // Within a 5.2 s loop, phase m below 1.6 clicks the fire at 0.4 and 1.0. From 1.6 to
            // 3.4 it drags across the item while pressed from 2 to 3, moving from -0.3 to +0.9 of
            // _pieR. After that it hovers the item and clicks at 4.1 as the take-out hint.
            float m = GhostHand.Loop(_ghostT, 5.2f);
            Vector2 target; bool click, onPie;
            if (m < 1.6f) { target = _fireUI; click = GhostHand.Click(m, 0.4f) || GhostHand.Click(m, 1f); onPie = false; }
            else if (m < 3.4f)
            {
                float e = Mathf.Clamp01((m - 2.0f) / 1.0f);
                click = m >= 2f && m < 3f;
                target = _pieUI + new Vector2(Mathf.Lerp(-_pieR * 0.3f, _pieR * 0.9f, e), 0f);
                onPie = true;
            }
            else { target = _pieUI; click = GhostHand.Click(m, 4.1f); onPie = true; }
            _ghostHand.Set((RectTransform)_gameRoot.transform, target, click);
            _ghostHand.SetHint(m < 1.6f ? L.T("oven.add_wood") : m < 3.4f ? L.T("oven.turn") : L.T("oven.take_out_time"));
            if (_hover != null)
            {
                _hover.gameObject.SetActive(true);
                _hover.anchoredPosition = onPie ? _pieUI : _fireUI;
                float r = onPie ? _pieR : _fireR;
                _hover.sizeDelta = new Vector2(r * 2f, r * 1.2f) * HoverScale;
                _hoverImg.color = new Color(1f, 0.9f, 0.6f, HoverAlpha);
            }
        }

        /// <summary>
        /// Uses a null camera, which matches the screen-space overlay canvas.
        /// </summary>
        private Vector2 MouseUI()
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_gameRoot.transform, Input.mousePosition, null, out var m);
            return m;
        }
        private bool MouseOnFire() => Vector2.Distance(MouseUI(), _fireUI) <= _fireR;
        /// <summary>
        /// Rectangle around the item top. With _pieR 50 it spans x within ±110 of the centre and y
        /// from 45 below to 150 above.
        /// </summary>
        private bool MouseOnPie()
        {
            var m = MouseUI();
            return m.y >= _pieUI.y - _pieR * PieZoneBelow && Mathf.Abs(m.x - _pieUI.x) <= _pieR * PieZoneWide && m.y <= _pieUI.y + _pieR * 3f;
        }

        /// <summary>
        /// One action per click, in priority order: an open bubble event, the start of a drag on an
        /// open rotate event, take-out on a ready item, and finally a log throw on the fire mouth.
        /// </summary>
        private void HandleMouse()
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (_flipOpen >= 0 && _eventKind == EventKind.Bubble && MouseOnBubble()) Flip();
                else if (_flipOpen >= 0 && _eventKind == EventKind.Rotate && MouseOnPie()) { _dragging = true; _lastMouse = MouseUI(); }
                else if (_readyT >= 0 && MouseOnPie()) TakeOut();
                else if (MouseOnFire()) ThrowLog();
            }
            if (_dragging)
            {
                // The drag ends on button release, when the event closes, or when the event is not
                // a rotate.
                if (!Input.GetMouseButton(0) || _flipOpen < 0 || _eventKind != EventKind.Rotate) { _dragging = false; return; }
                var m = MouseUI();
                float dx = m.x - _lastMouse.x;
                _lastMouse = m;
                // _rotTotal turns the item visibly and follows the drag direction. _rotAngle
                // counts progress from absolute movement, so dragging back and forth also
                // completes the turn.
                _rotTotal -= dx * RotatePerPixel;
                if (Mathf.Abs(dx) > 0.5f) Sfx.Play(SfxKind.Scrape, 0.5f, 0.08f);
                _rotAngle += Mathf.Abs(dx) * RotatePerPixel;
                if (_rotAngle >= RotateNeeded) RotateDone();
            }
        }

        // clickable areas in the 3D scene: the fire mouth and the top of the item
        private void ComputeClickAreas()
        {
            // The fire radius is the projected distance to a point 0.3 frame widths to the side of
            // the mouth, at least FireClickMin. Without a scene, fixed positions are used.
            if (_studio != null && _scene != null)
            {
                _fireUI = _studio.WorldToUI(_scene.FireMouth);
                var edge = _studio.WorldToUI(_scene.FireMouth + _scene.Right * _scene.Frame.size.x * 0.3f);
                _fireR = Mathf.Max(FireClickMin, Vector2.Distance(edge, _fireUI));
            }
            else { _fireUI = new Vector2(AreaX, -112f); _fireR = 70f; }
            ComputePieArea();
        }

        /// <summary>
        /// The centre is the projected top of the item's bounds, and the radius is the projected
        /// length of its larger horizontal extent. It runs again when the item is swapped or a
        /// rotate starts.
        /// </summary>
        private void ComputePieArea()
        {
            if (_studio != null && _item != null && _scene != null)
            {
                var b = _item.GetBounds();
                var top = new Vector3(b.center.x, b.max.y, b.center.z);
                _pieUI = _studio.WorldToUI(top);
                _pieR = Vector2.Distance(_studio.WorldToUI(top + _scene.Right * Mathf.Max(b.extents.x, b.extents.z)), _pieUI);
            }
            else { _pieUI = new Vector2(AreaX, 20f); _pieR = 60f; }
        }

        /// <summary>
        /// Above the band the level rises from 1 to 2.2 over HotRange, so BandMax + 30 gives 1.6.
        /// Below the band it blends from ColdFireMin at Ambient up to 1 at BandMin.
        /// </summary>
        private float FireLevel()
        {
            if (_temp > BandMax) return 1f + Mathf.Clamp01((_temp - BandMax) / HotRange) * 1.2f;
            if (_temp < BandMin) return Mathf.Lerp(ColdFireMin, 1f, Mathf.Clamp01((_temp - Ambient) / (BandMin - Ambient)));
            return 1f;
        }

        /// <summary>
        /// The ring over the item is preferred when a rotate or take-out is possible there. The
        /// fire ring is suppressed while the mouse is on an open bubble. Alpha pulses between 0.8
        /// and 1.0 of HoverAlpha.
        /// </summary>
        private void UpdateHover()
        {
            if (_hover == null) return;
            bool show = false; Vector2 a = Vector2.zero; float r = 0f;
            if (_running && !_dragging)
            {
                if (((_flipOpen >= 0 && _eventKind == EventKind.Rotate) || _readyT >= 0) && MouseOnPie()) { show = true; a = _pieUI; r = _pieR; }
                else if (!(_flipOpen >= 0 && _eventKind == EventKind.Bubble && MouseOnBubble()))
                    if (MouseOnFire()) { show = true; a = _fireUI; r = _fireR; }
            }
            if (_hover.gameObject.activeSelf != show) _hover.gameObject.SetActive(show);
            if (!show) return;
            _hover.anchoredPosition = a;
            _hover.sizeDelta = new Vector2(r * 2f, r * 1.2f) * HoverScale;
            _hoverImg.color = new Color(1f, 0.9f, 0.6f, HoverAlpha * (0.8f + (0.2f * Mathf.Sin(Time.unscaledTime * 4f))));
        }

        /// <summary>
        /// Runs two phases: baking until _done reaches 1, then the ready phase until take-out or
        /// burning.
        /// </summary>
        private void Tick(float dt)
        {
            if (_readyT < 0f)
            {
                // At a heat factor of 0.5, doneness grows at half speed, so a full bake takes
                // twice BakeTime.
                _done += HeatFactor(_temp) * dt / BakeTime;
                _cookT += dt;
                if (_temp >= BandMin && _temp <= BandMax) _bandT += dt;

                // Only one event is open at a time. The next event waits until the previous one
                // closes and doneness passes its fraction.
                if (_flipOpen < 0 && _flipIdx < FlipAt.Length && _done >= FlipAt[_flipIdx])
                {
                    _eventKind = _events[Mathf.Min(_flipIdx, _events.Length - 1)];
                    if (_eventKind == EventKind.Bubble) StartBubble(); else StartRotate();
                }
                if (_flipOpen >= 0f)
                {
                    _flipOpen += dt;
                    // A rotate event stays open for RotateWindow, a bubble event for FlipWindow.
                    // Running past the window counts as a miss.
                    if (_flipOpen > (_eventKind == EventKind.Rotate ? RotateWindow : FlipWindow)) MissFlip();
                }
                if (_done >= 1f)
                {
                    _readyT = 0f; // Hot: take it out now
                    if (_flipOpen >= 0) MissFlip();
                    // An open event is counted as missed, and unreached events are filled with
                    // false. This keeps _flipsOk at the full event count that Finish divides by.
                    while (_flipIdx < FlipAt.Length) { _flipsOk.Add(false); _flipIdx++; }
                    SetItemState(1);
                    PlayDoneEffect();
                }
            }
            else
            {
                _readyT += dt;
                // Staying past GoodWindow burns the item and ends the run as "late".
                if (_readyT > GoodWindow)
                {
                    SetItemState(2);
                    _outKind = "late";
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Counts in-flight throws plus logs younger than 8 s, the age at which fading starts. With
        /// three such logs and one throw already in the air, the count is 4 and the new log bounces
        /// off.
        /// </summary>
        private void ThrowLog()
        {
            int free = _throws.Count;
            foreach (var a in _logs) if (a < 8f) free++;
            bool bounce = free >= MaxLogs;
            if (bounce) Message(L.T("oven.firebox_full"), new Color(1f, 0.55f, 0.45f));
            Sfx.Play(SfxKind.Swish, 0.7f, 0.08f);

            // Spin is in degrees per second on each axis, applied in UpdateThrows.
            var t = new Throw { Bounce = bounce, Spin = new Vector3(Random.Range(-600f, 600f), Random.Range(-300f, 300f), Random.Range(-600f, 600f)) };
            if (_scene != null && _studio != null)
            {
                var log = Studio.FindItemPrefab("Wood", "wood");
                if (log != null)
                {
                    t.To = _scene.FireMouth;
                    // The throw starts 1.4 frame depths in front of the mouth, a quarter frame
                    // height below it, and with a random sideways offset of up to 0.3 frame
                    // widths.
                    t.From = _scene.FireMouth + _scene.Front * (_scene.Frame.size.z * 1.4f)
                             + Vector3.down * (_scene.Frame.size.y * 0.25f) + _scene.Right * Random.Range(-0.3f, 0.3f) * _scene.Frame.size.x;
                    t.Prop = _studio.AddPrefab(log, _studio.ToLocal(t.From), Random.rotation, "ThrownLog");
                    if (t.Prop != null)
                    {
                        var b = t.Prop.GetBounds();
                        float big = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                        float want = Mathf.Min(_scene.Frame.size.x, _scene.Frame.size.z) * LogSizeFactor;
                        // The scale factor is clamped to 0.05..5, and a zero-size prop is treated
                        // as 0.01 to avoid dividing by zero.
                        t.Prop.Root.transform.localScale *= Mathf.Clamp(want / Mathf.Max(0.01f, big), 0.05f, 5f);
                    }
                }
            }
            _throws.Add(t);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip the following entry.
        /// </summary>
        private void UpdateThrows(float dt)
        {
            for (int i = _throws.Count - 1; i >= 0; i--)
            {
                var t = _throws[i];
                t.T += dt;
                float u = Mathf.Clamp01(t.T / ThrowTime);
                if (t.Prop != null && t.Prop.Root != null)
                {
                    var tr = t.Prop.Root.transform;
                    // A straight lerp plus a sine arc peaking at 0.35 frame heights halfway
                    // through the flight.
                    var pos = Vector3.Lerp(t.From, t.To, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * _scene.Frame.size.y * 0.35f);
                    if (t.Bounce && t.T > ThrowTime)
                    {
                        // After ThrowTime, a bounced log slides forward and drops quadratically
                        // over 0.35 s.
                        float k = (t.T - ThrowTime) / 0.35f;
                        pos = t.To + _scene.Front * (k * _scene.Frame.size.z * 0.5f) + Vector3.down * (k * k * _scene.Frame.size.y * 0.6f);
                    }
                    tr.position = pos;
                    tr.rotation = Quaternion.Euler(t.Spin * dt) * tr.rotation;
                }
                // A thrown log that lands adds a new log aged 0 and is removed at once. A bounced
                // log only plays a miss sound when its extra time ends.
                bool landed = t.T >= ThrowTime && !t.Bounce;
                bool gone = t.T >= ThrowTime + (t.Bounce ? 0.35f : 0f);
                if (landed)
                {
                    _logs.Add(0f);
                    Sfx.Play(SfxKind.Wood, 1f, 0.08f);
                    IconBurst.Spawn(_gameRoot.transform, _fireUI, WoodIcon, 10, 1f);
                }
                else if (t.Bounce && gone) Sfx.Play(SfxKind.Miss, 1f, 0.08f);
                if (landed || gone)
                {
                    if (t.Prop != null && _studio != null) _studio.RemoveProp(t.Prop);
                    _throws.RemoveAt(i);
                }
            }
        }

        private void StartBubble()
        {
            _flipOpen = 0f;
            // The square root spreads bubble positions evenly over a disc of 0.6 of the item's top
            // radius instead of bunching them at the centre.
            float a = Random.value * Mathf.PI * 2f, r = Mathf.Sqrt(Random.value) * 0.6f;
            if (_item != null && _scene != null && _studio != null)
            {
                var b = _item.GetBounds();
                float rr = Mathf.Max(b.extents.x, b.extents.z);
                _bubbleWorld = new Vector3(b.center.x, b.max.y, b.center.z)
                    + _scene.Right * (Mathf.Cos(a) * r * rr) + _scene.Back * (Mathf.Sin(a) * r * rr);
                _bubbleUI = _studio.WorldToUI(_bubbleWorld);
                var e1 = _studio.WorldToUI(new Vector3(b.center.x, b.max.y, b.center.z) + _scene.Right * rr);
                var e0 = _studio.WorldToUI(new Vector3(b.center.x, b.max.y, b.center.z));
                // The bubble grows to 0.64 of the projected item radius, and never less than 16
                // units.
                _bubbleMax = Mathf.Max(16f, Vector2.Distance(e1, e0) * BubbleMaxFactor * 2f);
            }
            else { _bubbleUI = new Vector2(AreaX + Mathf.Cos(a) * r * 90f, AreaY + Mathf.Sin(a) * r * 40f); _bubbleMax = 30f; }
            _bubble.gameObject.SetActive(true);
        }

        /// <summary>
        /// Grows from 8 units to _bubbleMax over FlipWindow, then stays at full size.
        /// </summary>
        private float BubbleSize => Mathf.Lerp(BubbleMinSize, _bubbleMax, Mathf.Clamp01(_flipOpen / FlipWindow));

        private bool MouseOnBubble()
        {
            if (_flipOpen < 0 || _fxLayer == null) return false;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_gameRoot.transform, Input.mousePosition, null, out var m);
            return Vector2.Distance(m, _bubbleUI) <= BubbleSize / 2f + BubbleClickSlack;
        }

        /// <summary>
        /// Records a success, advances the index and closes the window, the same bookkeeping as
        /// RotateDone and MissFlip.
        /// </summary>
        private void Flip()
        {
            if (_flipOpen < 0) return;
            Sfx.Play(SfxKind.Pat, 1f, 0.08f);
            _flipsOk.Add(true);
            _flipIdx++;
            _flipOpen = -1f;
            _bubble.gameObject.SetActive(false);
            for (int i = 0; i < 12; i++)
                AddPuff(_bubbleUI + Vector2.up * 4f, new Vector2(Random.Range(-18f, 18f), Random.Range(30f, 70f)),
                    new Color(0.95f, 0.94f, 0.9f, 0.7f), Random.Range(0.6f, 1.1f), 0f, 14f, Random.Range(5f, 9f), DotSprite);
            Message(L.T("oven.steam_released"), new Color(0.5f, 1f, 0.5f));
        }

        /// <summary>
        /// Opens the window and resets drag progress but not _rotTotal, so the item keeps its
        /// current turn.
        /// </summary>
        private void StartRotate()
        {
            _flipOpen = 0f;
            _rotAngle = 0f;
            _smokeT = 0f;
            ComputePieArea();
        }

        // the back edge of the item in UI - smoke rises from there
        private Vector2 BackEdgeUI()
        {
            // A point 0.8 of the item's larger extent behind its top centre. Without a scene it
            // falls back to just above _pieUI.
            if (_studio != null && _item != null && _scene != null)
            {
                var b = _item.GetBounds();
                float big = Mathf.Max(b.extents.x, b.extents.z) * 0.8f;
                return _studio.WorldToUI(new Vector3(b.center.x, b.max.y, b.center.z) + _scene.Back * big);
            }
            return _pieUI + new Vector2(0f, _pieR * 0.4f);
        }

        /// <summary>
        /// As the window runs out, the puff interval shrinks from 0.045 to 0.015 s and the smoke
        /// darkens from 0.55 to 0.12 grey. Two puffs spawn each time.
        /// </summary>
        private void UpdateRotateCue(float dt)
        {
            if (!_running || _flipOpen < 0 || _eventKind != EventKind.Rotate) return;
            _smokeT -= dt;
            float far = Mathf.Clamp01(_flipOpen / RotateWindow);
            if (_smokeT <= 0f)
            {
                _smokeT = Mathf.Lerp(0.045f, 0.015f, far);
                float gray = Mathf.Lerp(0.55f, 0.12f, far);
                for (int i = 0; i < 2; i++)
                {
                    var back = BackEdgeUI();
                    var o = back + new Vector2(Random.Range(-_pieR * 0.8f, _pieR * 0.8f), 0f);
                    AddPuff(o, new Vector2(Random.Range(-14f, 14f), Random.Range(45f, 85f)), new Color(gray, gray, gray, 1f),
                        Random.Range(1.1f, 1.8f), 0f, 22f, SmokeSize * Random.Range(0.8f, 1.5f), DotSprite, SmokeAlpha);
                }
            }
        }

        private static Sprite _woodIcon;
        private static Sprite WoodIcon
        {
            get
            {
                // If the wood prefab or its icon is missing, this stays null and the lookup is
                // repeated on the next use.
                if (_woodIcon != null) return _woodIcon;
                var p = Studio.FindItemPrefab("Wood", "wood");
                var id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null) _woodIcon = UIFactory.GetItemIcon(id);
                return _woodIcon;
            }
        }

        private void RotateDone()
        {
            // Success bookkeeping, which also stops the drag so the remaining mouse movement does
            // not count toward another event.
            Sfx.Play(SfxKind.Scrape, 1f, 0.08f);
            Juice.Golden(_gameRoot.transform, _pieUI, UIFactory.GetItemIcon(_recipe.m_from));
            _dragging = false;
            _flipsOk.Add(true);
            _flipIdx++;
            _flipOpen = -1f;
            for (int i = 0; i < 8; i++)
                AddPuff(_pieUI + Random.insideUnitCircle * _pieR * 0.5f, new Vector2(Random.Range(-30f, 30f), Random.Range(10f, 30f)),
                    new Color(0.85f, 0.8f, 0.7f, 0.6f), Random.Range(0.4f, 0.7f), 0f, 8f, Random.Range(4f, 7f), DotSprite);
            Message(L.T("oven.turned"), new Color(0.5f, 1f, 0.5f));
        }

        private void MissFlip()
        {
            // Either kind records a failure and starts the wiggle. A rotate miss leaves a scorch
            // splat, coals and dark smoke, then returns. The bubble effects run only if the bubble
            // is still visible.
            _flipsOk.Add(false);
            _flipIdx++;
            _flipOpen = -1f;
            _missAnim = 0.0001f;
            _dragging = false;
            if (_eventKind == EventKind.Rotate)
            {
                var back = BackEdgeUI();
                var dot = UIFactory.CreateImage(_fxLayer, new Color(0.18f, 0.1f, 0.05f, 0.85f), new Vector2(_pieR * 1.2f, _pieR * 0.5f), back);
                var dotImg = dot.GetComponent<Image>();
                dotImg.sprite = SplatSprite;
                dotImg.raycastTarget = false;
                // Stains move to the front of the sibling list, so they draw beneath the other
                // effects.
                dot.transform.SetAsFirstSibling();
                _stains.Add(dotImg);
                ScatterCoal(back);
                ScatterCoal(_pieUI);
                for (int i = 0; i < 14; i++)
                    AddPuff(back + Random.insideUnitCircle * _pieR * 0.6f, new Vector2(Random.Range(-40f, 40f), Random.Range(50f, 110f)), new Color(0.1f, 0.09f, 0.08f, 1f),
                        Random.Range(0.9f, 1.4f), 0f, 26f, SmokeSize * Random.Range(1f, 1.8f), DotSprite, SmokeAlpha);
                Message(L.T("oven.one_side_scorched"), new Color(1f, 0.55f, 0.45f));
                return;
            }
            if (_bubble != null && _bubble.gameObject.activeSelf)
            {
                _bubble.gameObject.SetActive(false);
                for (int i = 0; i < 16; i++)
                    AddPuff(_bubbleUI, new Vector2(Random.Range(-120f, 120f), Random.Range(40f, 140f)),
                        Random.value < 0.5f ? new Color(0.94f, 0.54f, 0.16f) : new Color(0.78f, 0.34f, 0.11f),
                        Random.Range(0.4f, 0.7f), 420f, 0f, Random.Range(4f, 7f), DotSprite);
                var stain = UIFactory.CreateImage(_fxLayer, new Color(0.78f, 0.34f, 0.11f, 0.9f), new Vector2(_bubbleMax * 1.5f, _bubbleMax), _bubbleUI);
                var img = stain.GetComponent<Image>();
                img.sprite = SplatSprite;
                img.raycastTarget = false;
                stain.transform.SetAsFirstSibling();
                _stains.Add(img);
            }
            Message(L.T("oven.filling_spilled_over"), new Color(1f, 0.55f, 0.45f));
        }

        /// <summary>
        /// Throws CoalBurst falling coal icons, or dark dots when the coal icon cannot be found.
        /// </summary>
        private void ScatterCoal(Vector2 at)
        {
            var coal = Studio.FindItemPrefab("Coal", null);
            var cid = coal != null ? coal.GetComponent<ItemDrop>() : null;
            var icon = cid != null ? UIFactory.GetItemIcon(cid) : null;
            for (int i = 0; i < CoalBurst; i++)
            {
                var vel = new Vector2(Random.Range(-170f, 170f), Random.Range(70f, 200f));
                if (icon != null)
                    AddPuff(at, vel, Color.white, Random.Range(0.8f, 1.2f), 520f, 0f,
                        CoalSize * Random.Range(0.75f, 1.15f), icon, 1f, Random.Range(-420f, 420f));
                else
                    AddPuff(at, vel, new Color(0.12f, 0.1f, 0.09f), Random.Range(0.8f, 1.2f), 520f, 0f, 8f, DotSprite);
            }
        }

        /// <summary>
        /// Ignored before the item is done. Taken out within PerfectWindow seconds it counts as
        /// perfect; later, up to GoodWindow, it counts as good.
        /// </summary>
        private void TakeOut()
        {
            if (_readyT < 0) return;
            _outKind = _readyT <= PerfectWindow ? "perfect" : "good";
            _running = false;
            Sfx.Play(SfxKind.Ding, 0.7f, 0.08f);
        }

        /// <summary>
        /// Shown only with detailed display; UpdateSafe clears it after 1.1 s.
        /// </summary>
        private void Message(string text, Color c)
        {
            if (!_detail) return;
            _msgText.text = text;
            _msgText.color = c;
            _msgT = 1.1f;
        }

        private void PlayDoneEffect()
        {
            // Errors from the station's effect are swallowed so the bake continues.
            try { if (_station != null && _station.m_doneEffect != null) _station.m_doneEffect.Create(_station.transform.position, Quaternion.identity, null); }
            catch { }
        }

        /// <summary>
        /// Age 0.6 gives 0.5, ages 1.2 to 8.0 give 1, age 9 gives 1 - (9 - 8) / 2 = 0.5, and age 10
        /// gives 0.
        /// </summary>
        private float LogPower(float age)
        {
            if (age < CatchTime) return age / CatchTime;
            if (age < LogBurnTime + CatchTime) return 1f;
            return Mathf.Clamp01(1f - (age - CatchTime - LogBurnTime) / FadeTime);
        }
        private float FirePower()
        {
            float s = 0f;
            foreach (var a in _logs) s += LogPower(a);
            return s;
        }
        // what the fire will be once all the logs in flight have landed
        private float FuturePower()
        {
            // Catching logs count as full, and each throw that will not bounce adds 1.
            float s = 0f;
            foreach (var a in _logs) s += a < CatchTime ? 1f : LogPower(a);
            foreach (var t in _throws) if (!t.Bounce) s += 1f;
            return s;
        }

        /// <summary>
        /// Power 0.5 gives Ambient + 40 and power 2 gives Ambient + 80 + 70. Power above 1 adds the
        /// smaller LogHeat step for each extra log.
        /// </summary>
        private static float HeatFor(float power)
            => Ambient + BaseFire * Mathf.Min(1f, power) + LogHeat * Mathf.Max(0f, power - 1f);

        /// <summary>
        /// Zero baking at 60 or more below the band, rising to 0.6 at the band edge. It is 1 inside
        /// the band and grows by 1 per 40 degrees above it, so BandMax + 20 gives 1.5.
        /// </summary>
        private static float HeatFactor(float temp)
        {
            if (temp < BandMin - 60f) return 0f;
            if (temp < BandMin) return (temp - (BandMin - 60f)) / 60f * 0.6f;
            if (temp <= BandMax) return 1f;
            return 1f + (temp - BandMax) / 40f;
        }

        /// <summary>
        /// 0 before any baking time has passed, so there is no divide by zero.
        /// </summary>
        private float BandFraction => _cookT > 0 ? _bandT / _cookT : 0f;

        /// <summary>
        /// Swaps the displayed prop to the finished or burnt prefab, and only for a state change
        /// while a scene exists. Burning also darkens existing stains. The centre and base rotation
        /// are refreshed because UpdateItemPose keeps the new bounds centre in place.
        /// </summary>
        private void SetItemState(int state)
        {
            if (state == _itemState || _studio == null || _scene == null) return;
            _itemState = state;
            GameObject prefab = null;
            if (state == 1) prefab = _recipe.m_to.gameObject;
            else if (state == 2 && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(CookingMinigameManager.GetBurntItemName(_station));
            if (prefab == null) return;
            var next = _scene.PlaceItem(_studio, prefab, "OvenItem");
            if (next == null) return;
            if (_item != null) _studio.RemoveProp(_item);
            _item = next;
            if (state == 2)
                foreach (var s in _stains) if (s != null) s.color = new Color(0.16f, 0.08f, 0.04f, 0.9f);
            _itemCenter = _item.GetBounds().center;
            _itemBaseRot = _item.Root.transform.rotation;
            ComputePieArea();
        }

        /// <summary>
        /// Applies _rotTotal about the vertical axis, then shifts the prop so its bounds centre
        /// returns to _itemCenter. The miss wiggle makes four side-to-side swings that shrink to
        /// zero over MissTime.
        /// </summary>
        private void UpdateItemPose()
        {
            if (_item == null || _item.Root == null || _scene == null) return;
            var tr = _item.Root.transform;
            float size = Mathf.Max(0.05f, _scene.ItemSize);
            float wiggle = _missAnim > 0 ? Mathf.Sin(_missAnim * Mathf.PI * 8f) * size * 0.04f * (1f - _missAnim) : 0f;
            tr.rotation = Quaternion.AngleAxis(_rotTotal, Vector3.up) * _itemBaseRot;
            var after = _item.GetBounds().center;
            tr.position += (_itemCenter + _scene.Right * wiggle - after);
        }

        private void UpdateThermo()
        {
            if (_needle == null) return;
            // 296 is the 300-unit track less the 2-unit margins, so Pos 0.5 puts the needle at
            // 150.
            _needle.anchoredPosition = new Vector2(0f, Pos(_temp) * 296f + 2f);   // 2px is over the floor
            _ghost.anchoredPosition = new Vector2(0f, Pos(_target) * 296f + 2f);
            // The ghost hides when the target is within 6 degrees of the needle.
            _ghost.gameObject.SetActive(Mathf.Abs(_target - _temp) > 6f);

            if (_fireFill != null)
            {
                // Power 2 fills half the bar, and the colour moves from dark red toward yellow as
                // it fills.
                float p = Mathf.Clamp01(FirePower() / MaxLogs);
                SetFill(_fireFill, p, false);
                _fireImg.color = Color.Lerp(new Color(0.55f, 0.22f, 0.08f), new Color(1f, 0.82f, 0.3f), p);
            }
        }

        /// <summary>
        /// Flip marks show green for a success, red for a miss, and yellow for the currently open
        /// event. The band meter turns green at 75% time in band, yellow at 50%, and red below
        /// that.
        /// </summary>
        private void UpdateDetail()
        {
            if (_flipMarks != null) { _flipMarks.SyncSequence(_flipsOk); _flipMarks.Tick(Time.deltaTime); }
            else
                for (int i = 0; i < _flipDots.Count; i++)
                    _flipDots[i].color = i < _flipsOk.Count ? (_flipsOk[i] ? new Color(0.44f, 0.75f, 0.29f) : new Color(0.88f, 0.35f, 0.29f))
                                                            : i == _flipIdx && _flipOpen >= 0 ? new Color(1f, 0.82f, 0.29f) : new Color(0.14f, 0.1f, 0.07f);
            if (!_detail) return;
            float f = BandFraction;
            if (_bandText != null) _bandText.text = "%" + Mathf.RoundToInt(f * 100f);
            if (_bandFill != null)
            {
                SetFill(_bandFill, f, false);
                _bandImg.color = f >= 0.75f ? new Color(0.44f, 0.75f, 0.29f) : f >= 0.5f ? new Color(0.79f, 0.71f, 0.23f) : new Color(0.88f, 0.35f, 0.29f);
            }
        }

        private void UpdateBubble()
        {
            if (_bubble == null) return;
            if (_flipOpen < 0 || !_running)
            {
                // The bubble is hidden once no event is open. While the game is paused with an
                // event open, it stays as it is.
                if (_bubble.gameObject.activeSelf && _flipOpen < 0) _bubble.gameObject.SetActive(false);
                return;
            }
            float far = Mathf.Clamp01(_flipOpen / FlipWindow);
            float s = BubbleSize;
            // The bubble shakes once 70% of its window has passed, warning that it is about to
            // spill.
            float shake = far > 0.7f ? Mathf.Sin(Time.unscaledTime * 40f) * 1.5f : 0f;
            _bubble.sizeDelta = new Vector2(s, s * 0.8f);
            _bubble.anchoredPosition = _bubbleUI + new Vector2(shake, s * 0.25f);
        }

        /// <summary>
        /// When no alpha is given, falling particles use 1 and rising ones use 0.7. A random
        /// starting angle is applied only to spinning particles.
        /// </summary>
        private void AddPuff(Vector2 pos, Vector2 vel, Color c, float life, float gravity, float grow, float size, Sprite sprite, float alpha = -1f, float spin = 0f)
        {
            var go = UIFactory.CreateImage(_fxLayer, c, new Vector2(size, size), pos);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            if (alpha < 0f) alpha = gravity > 0f ? 1f : 0.7f;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f) * (spin != 0f ? 1f : 0f));
            _puffs.Add(new Puff { Rect = (RectTransform)go.transform, Img = img, Pos = pos, Vel = vel, Life = life, MaxLife = life, Gravity = gravity, Grow = grow, Alpha = alpha, Spin = spin });
        }

        /// <summary>
        /// Walks backwards for safe removal. Each particle falls under gravity, grows, spins, and
        /// fades linearly with remaining life.
        /// </summary>
        private void UpdatePuffs(float dt)
        {
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                var p = _puffs[i];
                p.Life -= dt;
                if (p.Life <= 0 || p.Rect == null) { if (p.Rect != null) Destroy(p.Rect.gameObject); _puffs.RemoveAt(i); continue; }
                p.Vel.y -= p.Gravity * dt;
                p.Pos += p.Vel * dt;
                p.Rect.anchoredPosition = p.Pos;
                p.Rect.sizeDelta += Vector2.one * p.Grow * dt;
                if (p.Spin != 0) p.Rect.localRotation = Quaternion.Euler(0, 0, p.Spin * dt) * p.Rect.localRotation;
                var c = p.Img.color; c.a = Mathf.Clamp01(p.Life / p.MaxLife) * p.Alpha; p.Img.color = c;
            }
        }

        /// <summary>
        /// Point-filtered, clamped RGBA texture without mipmaps, so the small generated sprites
        /// stay crisp when scaled up.
        /// </summary>
        private static Texture2D PixelTex(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        private static Sprite BubbleSprite
        {
            get
            {
                // Builds, once, a 14 px disc with a darker rim beyond 0.78 of its radius and a
                // lighter patch in one quadrant.
                if (_bubbleSprite != null) return _bubbleSprite;
                var tex = PixelTex(14);
                float c = 7f;
                for (int y = 0; y < 14; y++)
                    for (int x = 0; x < 14; x++)
                    {
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / c;
                        Color col = Color.clear;
                        if (d <= 1f)
                        {
                            col = d > 0.78f ? new Color(0.72f, 0.27f, 0.1f) : new Color(0.94f, 0.54f, 0.16f); // rim
                            if (dx < -1f && dy > 1f && d < 0.7f) col = new Color(1f, 0.88f, 0.54f);          // sıcak iç
                        }
                        tex.SetPixel(x, y, col);
                    }
                tex.Apply();
                _bubbleSprite = Sprite.Create(tex, new Rect(0, 0, 14, 14), new Vector2(0.5f, 0.5f));
                return _bubbleSprite;
            }
        }

        private static Sprite SplatSprite
        {
            get
            {
                // Builds, once, a 16 px blob whose edge radius is pushed out by Perlin noise, up
                // to 0.5 beyond 0.55, for an uneven splat.
                if (_splatSprite != null) return _splatSprite;
                var tex = PixelTex(16);
                float c = 8f;
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / c;
                        float jitter = Mathf.PerlinNoise(x * 0.45f, y * 0.45f) * 0.5f;
                        tex.SetPixel(x, y, d < 0.55f + jitter ? Color.white : Color.clear);
                    }
                tex.Apply();
                _splatSprite = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
                return _splatSprite;
            }
        }

        private static Sprite DotSprite
        {
            get
            {
                // Builds, once, a 6 px filled disc of radius 3, used for most particles.
                if (_dotSprite != null) return _dotSprite;
                var tex = PixelTex(6);
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 6; x++)
                    {
                        float dx = x + 0.5f - 3f, dy = y + 0.5f - 3f;
                        tex.SetPixel(x, y, dx * dx + dy * dy <= 9f ? Color.white : Color.clear);
                    }
                tex.Apply();
                _dotSprite = Sprite.Create(tex, new Rect(0, 0, 6, 6), new Vector2(0.5f, 0.5f));
                return _dotSprite;
            }
        }

        /// <summary>
        /// A run with no ending recorded counts as "raw". Input is released before the summary. The
        /// result is paid out after a skippable 2.2 s, and the menu return and close follow 1.6 s
        /// later.
        /// </summary>
        private IEnumerator Finish()
        {
            _finishing = true;
            if (_inputBlocked) { Safety.ReleaseInput(); _inputBlocked = false; }
            _running = false;
            if (_outKind == null) _outKind = "raw";

            float f = BandFraction;
            // With 2 events, max = 4 + 2 + 2 = 8. A band fraction of 0.75 gives 3 heat points; one
            // good flip and a perfect take-out add 3 more, so the total is 6 and pct is 0.75.
            float heatPoints = Mathf.Clamp(f * HeatQuestions, 0f, HeatQuestions);
            int okC = 0; foreach (bool b in _flipsOk) if (b) okC++;
            int outPts = _outKind == "perfect" ? OutQuestions : _outKind == "good" ? 1 : 0;
            float total = heatPoints + okC + outPts;
            int max = HeatQuestions + FlipAt.Length + OutQuestions;
            float pct = total / max;

            var outcome = CauldronRecipes.EvaluateOutcome(pct);
            // A "good" take-out caps a perfect score at Good, "late" forces Lost, and "raw" forces
            // Refund. A mastery perk can then turn Lost into Refund.
            if (_outKind == "good" && outcome == CauldronOutcome.Perfect) outcome = CauldronOutcome.Good;
            if (_outKind == "late") outcome = CauldronOutcome.Lost;
            if (_outKind == "raw") outcome = CauldronOutcome.Refund;
            var biome = Biomes.OfItem(_recipe.m_from);
            bool saved = false;
            if (outcome == CauldronOutcome.Lost && Mastery.NoBurn(biome)) { outcome = CauldronOutcome.Refund; saved = true; }
            bool halfBack = outcome == CauldronOutcome.Perfect && Mastery.HalfBack(biome);

            if (outcome == CauldronOutcome.Lost) SetItemState(2);
            ShowSummary(pct, outcome, heatPoints, f, okC, outPts, total, max);
            var skip = new ResultSkip();
            yield return skip.Wait(2.2f);
            if (_studio != null) _studio.Hide();
            _gameRoot.SetActive(false);
            bool applied = ApplyOutcome(outcome);
            // If nothing was paid out, the perk rewards are cancelled too.
            if (!applied) { saved = false; halfBack = false; }
            if (saved) Mastery.TellSaved(biome);
            if (halfBack) Mastery.GiveHalfBack(_player, biome, new List<KeyValuePair<ItemDrop, int>> { new KeyValuePair<ItemDrop, int>(_recipe.m_from, _count) });
            if (applied && outcome == CauldronOutcome.Perfect) Mastery.OnCooked(biome, UIFactory.GetItemIcon(_recipe.m_to), true);
            yield return skip.Wait(1.6f);
            MenuReturn.Request(_station, _player, _recipe.m_to.gameObject.name);
            Close();
        }

        /// <summary>
        /// Takes ingredients only for non-refund outcomes, and only as many as the player still
        /// has, up to _count. Having none aborts with a message. A refund takes nothing. Lost falls
        /// to the default case and gives the station's burnt item.
        /// </summary>
        private bool ApplyOutcome(CauldronOutcome outcome)
        {
            string to = _recipe.m_to.gameObject.name;
            string burnt = CookingMinigameManager.GetBurntItemName(_station);
            int n = _count;

            if (outcome != CauldronOutcome.Refund && !Easy.NoCost)
            {
                n = IngredientSource.MaxBatch(_player, _recipe.m_from, _count);
                if (n <= 0)
                {
                    _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    ResultShowcase.Show(UIFactory.GetItemIcon(_recipe.m_from), L.T("menu.out_ingredients"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                    return false;
                }
                if (!IngredientSource.Take(_player, _recipe.m_from, n)) return false;
            }
            _count = n;

            switch (outcome)
            {
                case CauldronOutcome.Perfect:
                    Give(to, CauldronRecipes.KissAmount(_count, _count));
                    ResultShowcase.Show(_recipe.m_to, CauldronRecipes.KissAmount(_count, _count), ShowcaseTier.Perfect);
                    break;
                case CauldronOutcome.Good:
                    Give(to, _count);
                    ResultShowcase.Show(_recipe.m_to, _count, ShowcaseTier.Good);
                    break;
                case CauldronOutcome.Refund:
                    ResultShowcase.Show(UIFactory.GetItemIcon(_recipe.m_from), L.T("menu.ingredients_refunded"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                    break;
                default:
                    Give(burnt, _count);
                    ResultShowcase.ShowPrefab(burnt, _count, ShowcaseTier.Burnt);
                    break;
            }
            return true;
        }

        private void Give(string prefabName, int amount)
        {
            CauldronRecipes.GiveItems(_player, prefabName, amount);
        }

        private void ShowSummary(float pct, CauldronOutcome outcome, float heat, float band, int flips, int outPts, float total, int max)
        {
            // The title follows the final outcome, with a separate text for a score that reached
            // Perfect but was capped by a late take-out.
            var title = outcome == CauldronOutcome.Refund ? L.T("oven.undercooked_ingredients_refunded")
                : outcome == CauldronOutcome.Good ? L.T("cauldron.good")
                : outcome == CauldronOutcome.Perfect ? "Chef's Kiss" : L.T("oven.burned");
            var titleCol = CauldronRecipes.ScoreColor(pct);
            if (outcome == CauldronOutcome.Good && _outKind == "good" && CauldronRecipes.EvaluateOutcome(pct) == CauldronOutcome.Perfect)
                title = L.T("oven.good_taken_out_bit");
            string outLabel = _outKind == "perfect" ? L.T("oven.right_time") : _outKind == "good" ? L.T("oven.bit_late") : _outKind == "late" ? L.T("oven.too_late") : L.T("oven.early");

            var pop = UIFactory.CreateImage(_gameRoot.transform, new Color(0.08f, 0.065f, 0.05f, 0.93f), new Vector2(480f, 230f), new Vector2(AreaX, AreaY));
            UIFactory.StylePanel(pop);
            var p = pop.transform;
            UIFactory.CreateText(p, L.T("result.total"), 20, TextAnchor.MiddleCenter, UIFactory.ValheimOrange, new Vector2(0f, 91f), new Vector2(AreaSize, 28f));
            UIFactory.CreateText(p, "<b>%" + Mathf.RoundToInt(pct * 100f) + "</b>   <size=24>" + title + "</size>", 40, TextAnchor.MiddleCenter, titleCol,
                new Vector2(0f, 42f), new Vector2(AreaSize, 52f));
            LogBar.Build(p, new Vector2(0f, -2f), 380f, pct, titleCol,
                new float[] { CauldronRecipes.RefundThreshold, CauldronRecipes.GoodThreshold, CauldronRecipes.PerfectThreshold });
            UIFactory.CreateText(p, L.T("oven.heat_band", heat.ToString("0.#") + "/" + HeatQuestions, Mathf.RoundToInt(band * 100f)) + "   ·   " + L.T("oven.turns_take_out", flips + "/" + FlipAt.Length, outPts + "/" + OutQuestions, outLabel) + "\n" + L.T("result.points", total.ToString("0.#"), max), 16, TextAnchor.MiddleCenter, new Color(0.85f, 0.83f, 0.78f),
                new Vector2(0f, -81f), new Vector2(460f, 48f));
        }

        /// <summary>
        /// Before the countdown ends, exiting just closes. After that, the running coroutines are
        /// stopped and the run is scored as it stands, as "raw" unless an ending was already
        /// recorded.
        /// </summary>
        private void HandleExit()
        {
            if (_recipe == null || !_started) { Close(); return; }   // nothing started yet - just close
            StopAllCoroutines();
            if (_countdown != null) _countdown.Hide();
            _running = false;
            if (_outKind == null) _outKind = "raw";
            StartCoroutine(Safety.Guard(Finish(), Fail));
        }

        /// <summary>
        /// In-flight throws are cleared together with the studio because their props belong to it.
        /// </summary>
        private void DisposeStudio()
        {
            if (_studio != null) _studio.Dispose();
            _studio = null; _scene = null; _item = null;
            _throws.Clear();
        }

        private bool _failed;
        /// <summary>
        /// Runs only once. If closing fails too, the object is destroyed directly.
        /// </summary>
        private void Fail(System.Exception e)
        {
            if (_failed) return;
            _failed = true;
            Safety.LogError("Fırın", e);
            try { Close(); } catch { Destroy(gameObject); }
        }

        /// <summary>
        /// Stops coroutines, disposes the studio, and releases input if it is still held. OnDestroy
        /// then releases the station claim.
        /// </summary>
        private void Close()
        {
            StopAllCoroutines();
            try { DisposeStudio(); } catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Fırın kapanırken: " + e.Message); }
            if (_inputBlocked) Safety.ReleaseInput();
            _inputBlocked = false;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Also runs when the object is destroyed without Close, so the claim and input block
            // are released on every path.
            NetSync.Release(_claim);
            DisposeStudio();
            if (_inputBlocked) Safety.ReleaseInput();
            _inputBlocked = false;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// One thrown log: its optional 3D prop, seconds since the throw, whether it bounces, its
        /// start and end points, and its spin in degrees per second.
        /// </summary>
        private class Throw
        {
            public StudioProp Prop;
            public float T;
            public bool Bounce;
            public Vector3 From;
            public Vector3 To;
            public Vector3 Spin;
        }

        /// <summary>
        /// One UI particle: position and velocity in UI units, remaining and total life, downward
        /// gravity, growth per second, peak alpha and spin in degrees per second.
        /// </summary>
        private class Puff
        {
            public RectTransform Rect;
            public Image Img;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Life;
            public float MaxLife;
            public float Gravity;
            public float Grow;
            public float Alpha;
            public float Spin;
        }

        /// <summary>
        /// Flip event kinds: Bubble is a click on a growing bubble, Rotate is a drag across the
        /// item.
        /// </summary>
        private enum EventKind
        {
            Bubble = 0,
            Rotate = 1,
        }
    }
}
