/*
 * Runs a spit-roasting minigame at a fire pit or hearth: a recipe menu, then a spit with a crank
 * that the player turns with the mouse while eight sides of the meat cook according to how
 * squarely each faces down into the fire. Show keeps a single live controller, and Init blocks
 * input and builds the canvas and menu. Picking a recipe takes the ingredient, builds the rig,
 * places the seated camera view and starts the countdown coroutine. Each frame, UpdateSafe checks
 * for cancellation, plays a demo spin while the countdown waits, and runs TickGame once play has
 * started. It then calls UpdateUI, which projects the crank and meat onto the screen to place the
 * hand, gauge ring and mouse line. Finish scores the sides, grants items and plays effects, and
 * Close and Cleanup tear everything down exactly once, guarded by _cleaned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Lives on its own GameObject created by Show, so destroying that object ends the whole
    /// session through OnDestroy.
    /// </summary>
    public class FireSpitController : MonoBehaviour
    {
        /// <summary>
        /// Show replaces this unless the current controller is finishing. OnDestroy clears it only
        /// while it still points at the controller being destroyed, so a replaced controller cannot
        /// null out its successor.
        /// </summary>
        private static FireSpitController _instance;

        /// <summary>
        /// Prefab name of the basic cooking station: its conversions become the recipe list, and
        /// its overcooked and done effects are reused for the burn puff and the final result.
        /// </summary>
        private const string BasicStation = "piece_cookingstation";
        private Fireplace _fire;
        /// <summary>
        /// Handle from NetSync.Claim for this fire, released in OnDestroy whatever path ends the
        /// session.
        /// </summary>
        private int _claim;
        private Player _player;
        /// <summary>
        /// Recipes offered in the menu, filled once in Init.
        /// </summary>
        private List<CookingStation.ItemConversion> _recipes;
        /// <summary>
        /// Stays null until a recipe is chosen; UpdateSafe uses that to tell the menu phase from
        /// the game phase.
        /// </summary>
        private CookingStation.ItemConversion _recipe;

        // ---- UI ---------------------------------------------------------------
        private GameObject _canvasRoot;
        private RectTransform _canvasRT;
        private CraftingMenu _menu;
        private GameObject _gameRoot;
        private Text _statusText;
        private CursorHider _cursor;
        private Image _hand;
        /// <summary>
        /// One square per side of the meat, drawn only when ResultMarks is disabled.
        /// </summary>
        private readonly Image[] _gauge = new Image[Sides];
        private Image _guide;
        private Image _heat;
        private Image _mouseDot;
        private Image _mouseLine;
        private Text _countText;
        private ResultMarks _marks;
        /// <summary>
        /// Pixel size of a result-mark slot; also the height of the done-count text.
        /// </summary>
        private const float MarkSlotSize = 30f;

        // ---- World ------------------------------------------------------------
        private GameObject _rig;
        private Transform _meatSpin;
        private Transform _crank;
        private GameObject _meat;
        /// <summary>
        /// Renderers of the current meat visual, excluding particle renderers, rebuilt by every
        /// SetMeat call and tinted by TintMeat.
        /// </summary>
        private readonly List<Renderer> _meatRenderers = new List<Renderer>();
        /// <summary>
        /// Created lazily and reused for every renderer and frame, so tinting changes per-renderer
        /// properties instead of shared materials.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Half the spit length, from the fire's horizontal bounds plus 0.05, clamped to 0.55–1.3.
        /// For example, an extent of 0.8 gives 0.85, and an extent of 2 gives 1.3.
        /// </summary>
        private float _halfLen;
        /// <summary>
        /// Meat and crank angles in degrees, accumulated without wrapping. The meat angle only
        /// advances while not slipping, so the two drift apart after a slip.
        /// </summary>
        private float _meatAngle;
        private float _crankAngle;
        /// <summary>
        /// Last mouse angle in the crank plane; it is only differenced once a grip already exists,
        /// so grabbing never jumps the crank.
        /// </summary>
        private float _prevMouseAngle;
        /// <summary>
        /// Crank speed in degrees per second, smoothed toward the per-frame raw speed and compared
        /// against SlipSpeed.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Seconds of real play, compared against TimeLimit to force the finish.
        /// </summary>
        private float _time;
        private bool _gripping;
        private bool _slipping;
        private WorldView _view;
        private int _upperAnim;
        private bool _sat;
        /// <summary>
        /// Countdown until the next sitting check, and how many re-sit attempts have been made
        /// (capped at SitRetryMax).
        /// </summary>
        private float _sitCheckT;
        private int _sitRetries;
        /// <summary>
        /// Absolute crank degrees since the last creak sound; it resets to zero each time it
        /// reaches 90.
        /// </summary>
        private float _creakAcc;
        /// <summary>
        /// Cook progress per side: below CookedAt a side is raw, from CookedAt up to BurnAt it is
        /// cooked, and at BurnAt or above it is burnt. Progress never decreases during play.
        /// </summary>
        private readonly float[] _done = new float[Sides];

        /// <summary>
        /// Its Waiting flag gates the demo spin, and its TimedOut flag cancels the session like the
        /// cancel key.
        /// </summary>
        private CountdownOverlay _countdown;
        private GhostHand _ghostHint;
        private bool _demoOn;
        private float _demoPause;
        /// <summary>
        /// Canvas point where the demo draws its fake mouse dot, set each UpdateUI while the demo
        /// runs.
        /// </summary>
        private Vector2 _demoMouse;
        private const bool ShowDemo = true;
        /// <summary>
        /// Degrees per second that the demo turns both the crank and the meat; the demo never
        /// slips.
        /// </summary>
        private const float DemoSpeed = 150f;
        /// <summary>
        /// Heat multiplier during the demo, so a full cook cycle plays out quickly before
        /// repeating.
        /// </summary>
        private const float DemoCookBoost = 4f;
        /// <summary>
        /// Seconds the demo holds a fully cooked state before resetting the sides to raw.
        /// </summary>
        private const float DemoHold = 1.2f;
        /// <summary>
        /// Places the demo mouse dot at 1.35 times the crank-arm radius, beyond the hand, along the
        /// arm.
        /// </summary>
        private const float DemoMouseOut = 1.35f;
        private const float DemoAlpha = 0.6f;

        /// <summary>
        /// _started flips after the countdown. _finishing is set at the top of Finish and stops
        /// ticking, cancellation and Show. _inputBlocked pairs Safety.Block with a single
        /// ReleaseInput. _cleaned makes Cleanup run once.
        /// </summary>
        private bool _started;
        private bool _finishing;
        private bool _inputBlocked;
        private bool _cleaned;
        /// <summary>
        /// Recomputed on every read. HeatRate is progress per second for a side facing the fire
        /// squarely, BurnAt is the burnt threshold, TimeLimit is seconds of play, and SlipSpeed is
        /// the smoothed degrees per second above which the meat stops following the crank.
        /// </summary>
        private static float HeatRate => Easy.F(Tier.Speed(0.30f), 1.2f);
        private static float BurnAt => Easy.F(1f + Tier.Tol(0.45f), 5f);
        private static float TimeLimit => Easy.F(Tier.Time(60f), 120f);
        private static float SlipSpeed => Easy.F(Tier.Tol(320f), 5000f);
        private const float CookedAt = 1f;
        private static readonly Color RawColor = new Color(0.85f, 0.38f, 0.38f);
        private static readonly Color HalfColor = new Color(0.82f, 0.58f, 0.30f);
        private static readonly Color DoneColor = new Color(0.49f, 0.91f, 0.49f);
        private static readonly Color GripColor = new Color(1f, 0.82f, 0.32f);
        private static readonly Color BurntColor = new Color(0.12f, 0.10f, 0.09f);
        private static readonly Color BrownColor = new Color(0.45f, 0.26f, 0.12f);
        private static readonly Color CharColor = new Color(0.16f, 0.12f, 0.10f);
        /// <summary>
        /// Used as both camera rigs passed to WorldView.Place.
        /// </summary>
        private static readonly CamRig SitRig = new CamRig(1.15f, 0.45f, 1.7f);
        private static readonly Color HeatColor = new Color(1f, 0.55f, 0.15f, 0.9f);
        private static readonly Color WarnColor = new Color(0.55f, 0.12f, 0.08f, 1f);
        /// <summary>
        /// Fraction of the way from CookedAt to BurnAt where warning blinking starts. For example,
        /// with BurnAt at 1.45 this gives Lerp(1, 1.45, 0.6) = 1.27.
        /// </summary>
        private const float WarnFrom = 0.6f;
        /// <summary>
        /// The warning shows while sin(t·7π) is positive, which is half of every 2/7-second cycle,
        /// or 3.5 blinks per second.
        /// </summary>
        private const float WarnBlink = 7f;
        private const bool GaugeOnMeat = true;
        /// <summary>
        /// Height of the spit axis above the fire's base position in world units.
        /// </summary>
        private const float SpitHeight = 0.62f;
        private const float SpitMinHalf = 0.55f;
        private const float SpitMaxHalf = 1.3f;
        private const float MouseLineAlpha = 0.30f;
        private const float MouseDotSize = 14f;
        private const float RodThickness = 0.035f;
        /// <summary>
        /// World length of the crank arm; it also sets the radius used to project the crank's plane
        /// onto the screen.
        /// </summary>
        private const float CrankLength = 0.17f;
        /// <summary>
        /// World length that the meat's longest side is scaled to in SetMeat.
        /// </summary>
        private const float MeatLength = 0.42f;
        /// <summary>
        /// A mouse closer than this many pixels to the crank centre is ignored, since the angle
        /// swings wildly near the centre.
        /// </summary>
        private const float MinMouseRadius = 18f;
        private const float HandSize = 44f;
        /// <summary>
        /// Gauge ring radius in canvas units when the meat cannot be projected, raised if the crank
        /// guide is larger.
        /// </summary>
        private const float GaugeRadius = 92f;
        private const float GaugeDot = 16f;
        private const float GuideAlpha = 0.25f;
        /// <summary>
        /// Eight sides placed 45 degrees apart around the spit.
        /// </summary>
        private const int Sides = 8;
        /// <summary>
        /// At full average doneness the tint goes 75% of the way from white to brown.
        /// </summary>
        private const float BrownMax = 0.75f;
        /// <summary>
        /// Largest extra size of a gauge square while it pulses: 35% for a side facing the fire
        /// squarely.
        /// </summary>
        private const float CookingPulse = 0.35f;
        private const float PulseSpeed = 9f;
        /// <summary>
        /// World radius projected around the meat for the gauge ring; MeatRingMin is the smallest
        /// canvas radius allowed.
        /// </summary>
        private const float MeatRingWorld = 0.17f;
        private const float MeatRingMin = 48f;
        /// <summary>
        /// Extra distance beyond the crank for the seated view, and the fraction of the half-length
        /// that the look point shifts toward the crank.
        /// </summary>
        private const float StandBehindCrank = 0.45f;
        private const float CamLookTowardCrank = 0.20f;
        private const float CamBlendTime = 0.6f;
        /// <summary>
        /// Sitting is rechecked every 0.5 seconds, with at most four re-sit attempts per session.
        /// </summary>
        private const float SitRetry = 0.5f;
        private const int SitRetryMax = 4;

        /// <summary>
        /// Stays true during finishing as well, until OnDestroy clears the instance.
        /// </summary>
        internal static bool IsOpen => _instance != null;

        /// <summary>
        /// Accepts only fires whose prefab name, lower-cased, is "fire_pit" or "hearth"; a null
        /// fire is rejected.
        /// </summary>
        public static bool IsCookFire(Fireplace fire)
        {
            if (fire == null) return false;
            string p = Studio.PrefabName(fire.gameObject).ToLowerInvariant();
            return p == "fire_pit" || p == "hearth";
        }

        /// <summary>
        /// Prefers the basic station's conversions and returns them alone when that prefab exists.
        /// Otherwise it scans every prefab, skipping names containing "iron" and anything
        /// OvenRecipes treats as an oven. Returns an empty list when no scene is loaded.
        /// </summary>
        public static List<CookingStation.ItemConversion> GetFireRecipes()
        {
            var list = new List<CookingStation.ItemConversion>();
            if (ZNetScene.instance == null) return list;
            var seen = new HashSet<string>();

            GameObject prefab = ZNetScene.instance.GetPrefab(BasicStation);
            var basic = (prefab != null) ? prefab.GetComponent<CookingStation>() : null;
            if (basic != null)
            {
                AddConversions(basic, list, seen);
                return list;
            }
            foreach (var obj in ZNetScene.instance.m_prefabs)
            {
                if (obj == null) continue;
                if (obj.name.ToLowerInvariant().Contains("iron")) continue;
                var cs = obj.GetComponent<CookingStation>();
                if (cs == null || OvenRecipes.IsOven(cs)) continue;
                AddConversions(cs, list, seen);
            }
            return list;
        }

        /// <summary>
        /// Keeps only conversions whose output name is in CookingRecipes.TargetOutputs. It
        /// deduplicates by input name through the shared set, so the first conversion found for an
        /// ingredient wins across all stations.
        /// </summary>
        private static void AddConversions(CookingStation cs,
            List<CookingStation.ItemConversion> list, HashSet<string> seen)
        {
            if (cs.m_conversion == null) return;
            foreach (var c in cs.m_conversion)
            {
                if (c == null || c.m_from == null || c.m_to == null) continue;
                if (!CookingRecipes.TargetOutputs.Contains(c.m_to.gameObject.name)) continue;
                if (!seen.Add(c.m_from.gameObject.name)) continue;
                list.Add(c);
            }
        }

        /// <summary>
        /// Ignored while the current controller is finishing, so its result coroutine completes.
        /// Otherwise the old controller is destroyed at the end of the frame; by then _instance
        /// already points at the new one, so the old OnDestroy leaves it alone.
        /// </summary>
        public static void Show(Fireplace fire, Player player)
        {
            if (_instance != null && _instance._finishing) return;
            if (_instance != null) Destroy(_instance.gameObject);
            var go = new GameObject("CookingQTE_FireSpit");
            _instance = go.AddComponent<FireSpitController>();
            _instance.Init(fire, player);
        }

        /// <summary>
        /// Input is blocked and _inputBlocked set before any UI exists, so Cleanup can release the
        /// block if anything later fails. The canvas must exist before BuildMenu parents the menu
        /// to it.
        /// </summary>
        private void Init(Fireplace fire, Player player)
        {
            _fire = fire;
            _claim = NetSync.Claim(fire);
            _player = player;
            _recipes = GetFireRecipes();
            Safety.Block();
            _inputBlocked = true;
            BuildCanvas();
            BuildMenu();
        }

        // ---- UI kurulumu ------------------------------------------------------

        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            _canvasRT = (RectTransform)_canvasRoot.transform;
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasRoot.AddComponent<GraphicRaycaster>();
            if (EventSystem.current == null)
            {
                var es = new GameObject("CookingQTE_EventSystem");
                es.transform.SetParent(transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }
        }

        /// <summary>
        /// Hides an ingredient the player neither holds nor knows, unless NoCost is set. An
        /// ingredient that is known but not held is listed disabled. Every entry asks for one unit
        /// of its raw item.
        /// </summary>
        private void BuildMenu()
        {
            var entries = new List<CraftingMenuEntry>();
            foreach (var r in _recipes)
            {
                int have = IngredientSource.Total(_player, r.m_from);
                if (have < 1 && !Easy.NoCost && !KnowsItem(_player, r.m_from)) continue;
                var e = new CraftingMenuEntry
                {
                    Name = Localization.instance.Localize(r.m_to.m_itemData.m_shared.m_name),
                    Icon = UIFactory.GetItemIcon(r.m_to),
                    Enabled = have >= 1 || Easy.NoCost,
                    Result = r.m_to,
                    Difficulty = Tier.ColoredLabel(Tier.ForItemOrDefault(r.m_from)),
                    Tag = r,
                };
                e.Requirements.Add(new CraftingRequirement
                {
                    Item = r.m_from, Need = 1, Have = have,
                });
                entries.Add(e);
            }
            // Sorts enabled entries ahead of disabled ones, since the comparison runs in
            // descending order of Enabled.
            entries.Sort((a, b) => b.Enabled.CompareTo(a.Enabled));

            _menu = CraftingMenu.Create(_canvasRoot.transform,
                Localization.instance.Localize(_fire.m_name),
                L.T("firespit.spit_roast"), L.T("menu.cook"), entries);
            // Any exception while starting the game goes to Fail, which refunds a taken ingredient
            // and closes.
            _menu.OnCraft = (e) =>
            {
                try { OnRecipeChosen((CookingStation.ItemConversion)e.Tag); }
                catch (Exception ex) { Fail(ex); }
            };
            _menu.OnCancel = Close;
            // Kept hidden until PlaceMenuNextFrame positions it, with Fail passed as the error
            // handler for the coroutine.
            _menu.Root.SetActive(false);

            StartCoroutine(Safety.Guard(PlaceMenuNextFrame(), Fail));
        }

        /// <summary>
        /// The reflection lookup is attempted only once. A missing field leaves _knownField null,
        /// and every item then counts as known.
        /// </summary>
        private static FieldInfo _knownField; private static bool _knownTried;
        /// <summary>
        /// Looks up the player's private m_knownMaterial set through HarmonyLib's AccessTools and
        /// checks the item's shared name. Returns true for a null player or item, a missing or
        /// non-HashSet field, or any exception, so the menu errs toward listing items.
        /// </summary>
        internal static bool KnowsItem(Player p, ItemDrop item)
        {
            if (p == null || item == null) return true;
            try {
                if (!_knownTried) { _knownTried = true; _knownField = AccessTools.Field(typeof(Player), "m_knownMaterial"); }
                var set = _knownField != null ? _knownField.GetValue(p) as HashSet<string> : null;
                return set == null || set.Contains(item.m_itemData.m_shared.m_name);
            } catch { return true; }
        }

        /// <summary>
        /// Waits one frame, then positions and shows the menu; it stops if the menu was destroyed
        /// in between by a recipe choice or a close.
        /// </summary>
        private IEnumerator PlaceMenuNextFrame()
        {
            yield return null;
            if (_menu == null || _menu.Root == null) yield break;
            _menu.Place(_canvasRT);
            _menu.Root.SetActive(true);
        }

        /// <summary>
        /// Proceeds if the inventory holds the item by shared name, IngredientSource reports one,
        /// or NoCost is set. Taking the ingredient and recording it in Pending lets cancellation
        /// and Fail refund it. BuildRig must run before NetSync.BeginSpit because it sets _halfLen,
        /// and the view and game area must exist before Run starts the countdown.
        /// </summary>
        private void OnRecipeChosen(CookingStation.ItemConversion recipe)
        {
            if (_player.GetInventory().GetItem(recipe.m_from.m_itemData.m_shared.m_name) == null
                && !IngredientSource.Has(_player, recipe.m_from, 1) && !Easy.NoCost)
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            if (!Easy.NoCost)
            {
                IngredientSource.Take(_player, recipe.m_from, 1);
                Pending.Set(_player, recipe.m_from, 1);
            }
            _recipe = recipe;
            if (_menu != null) _menu.Destroy();
            _menu = null;
            Tier.BeginItem(recipe.m_from);

            BuildRig();
            NetSync.BeginSpit(FireBase, SpitAxis(), _halfLen, _recipe.m_from.gameObject.name);
            PlaceView();
            BuildGameArea();
            StartCoroutine(Safety.Guard(Run(), Fail));
        }

        private Vector3 FireBase => _fire.transform.position;

        /// <summary>
        /// Horizontal direction from the fire to the player. If the player stands within 0.1 units
        /// of the fire's centre (squared distance below 0.01), it falls back to the fire's forward
        /// direction. The rig looks along this axis, so the crank end points toward the player.
        /// </summary>
        private Vector3 SpitAxis()
        {
            Vector3 d = _player.transform.position - FireBase;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = _fire.transform.forward;
            return d.normalized;
        }

        // ---- World ------------------------------------------------------------

        private void BuildRig()
        {
            Bounds fb = Studio.GetRendererBounds(_fire.gameObject);
            float ext = Mathf.Max(fb.extents.x, fb.extents.z);
            _halfLen = Mathf.Clamp(ext + 0.05f, SpitMinHalf, SpitMaxHalf);
            Vector3 axis = SpitAxis();
            _rig = new GameObject("CookingQTE_Spit");
            _rig.transform.position = FireBase + Vector3.up * SpitHeight;
            _rig.transform.rotation = Quaternion.identity;
            Material wood = SkewerStep.FindWoodMaterial();

            _meatSpin = new GameObject("MeatSpin").transform;
            _meatSpin.SetParent(_rig.transform, false);
            // Unity's cylinder primitive is 2 units tall along y, so a y-scale of _halfLen makes a
            // rod 2·_halfLen long. Rotating 90° about x lays it along local z.
            AddCylinder(_meatSpin, Vector3.zero, Quaternion.Euler(90, 0, 0),
                new Vector3(RodThickness, _halfLen, RodThickness), wood);

            _crank = new GameObject("Crank").transform;
            _crank.SetParent(_rig.transform, false);
            // Crank pivot sits 0.04 past the +z end of the rod, and its z-rotation is driven by
            // _crankAngle.
            _crank.localPosition = new Vector3(0f, 0f, _halfLen + 0.04f);
            // Upright arm 0.17 tall (2 × 0.085), centred at 0.085, so it spans the pivot to
            // CrankLength. The handle at its top sticks out 0.06 along z.
            AddCylinder(_crank, new Vector3(0f, 0.085f, 0f), Quaternion.identity,
                new Vector3(0.028f, 0.085f, 0.028f), wood);
            AddCylinder(_crank, new Vector3(0f, 0.17f, 0.06f), Quaternion.Euler(90, 0, 0),
                new Vector3(0.0315f, 0.07f, 0.0315f), wood);

            // Each brace is 0.68 tall (2 × 0.34), centred 0.28 below the spit, so it spans −0.62
            // to +0.06. With SpitHeight at 0.62, its bottom rests at the fire's base. The two
            // braces stand at 90% of the half-length on each end.
            float braceY = 0.34f;
            foreach (float bz in new[] { -_halfLen * 0.9f, _halfLen * 0.9f })
                AddCylinder(_rig.transform, new Vector3(0f, -0.28f, bz),
                    Quaternion.identity, new Vector3(0.0455f, braceY, 0.0455f), wood);

            SetMeat(_recipe.m_from.gameObject);
            _rig.transform.rotation = Quaternion.LookRotation(axis, Vector3.up);
        }

        /// <summary>
        /// Removes the primitive's collider so the rig does not block the player or physics. A null
        /// material keeps the primitive's default material.
        /// </summary>
        internal static void AddCylinder(Transform parent, Vector3 localPos, Quaternion localRot,
            Vector3 scale, Material mat)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var col = o.GetComponent<Collider>();
            if (col != null) Destroy(col);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = localPos;
            o.transform.localRotation = localRot;
            o.transform.localScale = scale;
            if (mat != null) o.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Zeroes the rig and spin rotations while measuring, so the bounds are in rig-aligned
        /// space, then restores both at the end. Any previous meat visual is replaced.
        /// </summary>
        private void SetMeat(GameObject prefab)
        {
            Quaternion rigRot = _rig.transform.rotation;
            Quaternion spinRot = _meatSpin.localRotation;
            _rig.transform.rotation = Quaternion.identity;
            _meatSpin.localRotation = Quaternion.identity;
            if (_meat != null) Destroy(_meat);
            _meat = null;
            _meatRenderers.Clear();
            GameObject vis = Studio.CreateWorldVisual(prefab, _rig.transform.position,
                Quaternion.identity, "SpitMeat");
            if (vis != null)
            {
                Transform t = vis.transform;
                Bounds b = Studio.GetRendererBounds(vis);
                // Zero-size bounds skip all reshaping, and the visual is attached as created.
                if (b.size != Vector3.zero)
                {
                    // Turns the longest dimension onto z, along the spit: x-longest rotates 90°
                    // about y, y-longest rotates 90° about x, and z-longest stays as is; ties
                    // favour x, then y.
                    if (b.size.x >= b.size.y && b.size.x >= b.size.z)
                        t.rotation = Quaternion.Euler(0, 90, 0) * t.rotation;
                    else if (b.size.y >= b.size.x && b.size.y >= b.size.z)
                        t.rotation = Quaternion.Euler(90, 0, 0) * t.rotation;
                    b = Studio.GetRendererBounds(vis);
                    // The 0.01 floor avoids dividing by zero for a flat visual. For example, a
                    // longest side of 1.4 gives k = 0.42 / 1.4 = 0.3, clamped to 0.05–20.
                    float longest = Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                    float k = MeatLength / longest;
                    t.localScale = t.localScale * Mathf.Clamp(k, 0.05f, 20f);
                    b = Studio.GetRendererBounds(vis);
                    // Re-measures after scaling and shifts the visual so its bounds centre lies on
                    // the spit axis.
                    t.position += _rig.transform.position - b.center;
                }
                // Keeps the world placement while parenting, so the meat then turns with
                // _meatSpin.
                t.SetParent(_meatSpin, true);
                _meat = vis;
                foreach (var r in vis.GetComponentsInChildren<Renderer>())
                    if (r != null && !(r is ParticleSystemRenderer)) _meatRenderers.Add(r);
            }
            _meatSpin.localRotation = spinRot;
            _rig.transform.rotation = rigRot;
        }

        /// <summary>
        /// Also pushes the current angles and colour to NetSync, and runs on every Cook and
        /// ResetCook call. The tint overrides "_Color" per renderer through the property block.
        /// </summary>
        private void TintMeat(Color c)
        {
            NetSync.SpitState(_meatAngle, _crankAngle, c);
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (var r in _meatRenderers)
            {
                if (r == null) continue;
                r.GetPropertyBlock(_mpb);
                _mpb.SetColor("_Color", c);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Browns by the average doneness, with each side capped at CookedAt, then darkens toward
        /// char by the share of burnt sides. For example, all eight sides at 1 with none burnt
        /// gives Lerp(white, brown, 0.75); with four burnt it moves a further 0.425 toward char.
        /// </summary>
        private Color MeatColor()
        {
            float avg = 0f;
            int burnt = 0;
            for (int s = 0; s < Sides; s++)
            {
                avg += Mathf.Min(_done[s], CookedAt);
                if (_done[s] >= BurnAt) burnt++;
            }
            avg /= Sides;
            return Color.Lerp(Color.Lerp(Color.white, BrownColor, avg * BrownMax),
                CharColor, (burnt / (float)Sides) * 0.85f);
        }

        /// <summary>
        /// Sits the player first, then places the view at the crank's offset plus StandBehindCrank,
        /// looking at a point on the spit shifted 20% of the half-length toward the crank. The
        /// animation is the chosen entry's value, or 0 when there are no choices.
        /// </summary>
        private void PlaceView()
        {
            _view = WorldView.Create(_player);
            SitDown();
            Vector3 axis = SpitAxis();
            Vector3 look = FireBase + Vector3.up * SpitHeight + axis * (_halfLen * CamLookTowardCrank);
            _view.Place(FireBase, _halfLen + 0.04f + StandBehindCrank, look, SitRig, SitRig,
                _fire);
            int idx;
            var anims = PlayerAnim.Choices(out idx);
            _upperAnim = anims.Count > 0 ? anims[idx].Value : 0;
            _view.SetAnimation(_upperAnim);
        }

        // ---- Oyun alanı -------------------------------------------------------

        private void BuildGameArea()
        {
            _gameRoot = new GameObject("GameRoot", typeof(RectTransform));
            _gameRoot.transform.SetParent(_canvasRoot.transform, false);
            _cursor = _gameRoot.AddComponent<CursorHider>();

            UIFactory.CreateText(_gameRoot.transform,
                "<b><color=#FFA13C>" + Localization.instance.Localize(_recipe.m_to.m_itemData.m_shared.m_name)
                + "</color></b>", 26, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0, 470), new Vector2(700, 40));

            _guide = PixelArt.Img(_gameRoot.transform, PixelArt.Ring, new Color(1, 1, 1, GuideAlpha),
                new Vector2(100f, 100f), Vector2.zero);

            _heat = PixelArt.Img(_gameRoot.transform, PixelArt.Dot, HeatColor, new Vector2(32 * 0.7f, 32 * 0.7f), Vector2.zero);

            for (int s = 0; s < Sides; s++)
                _gauge[s] = PixelArt.Img(_gameRoot.transform, PixelArt.Square, RawColor,
                    new Vector2(GaugeDot, GaugeDot), Vector2.zero);

            // When result marks are enabled, their slots replace the gauge squares, which stay
            // hidden; UpdateUI then drives the marks instead.
            if (ResultMarks.Enabled)
            {
                _marks = new ResultMarks(_gameRoot.transform, Vector2.zero, Sides, 0, true);
                _marks.Detach(_gameRoot.transform);
                for (int s = 0; s < Sides; s++) _gauge[s].gameObject.SetActive(false);
            }

            // Hand icon with a 15:16 aspect, 44 × about 46.9 units.
            _hand = PixelArt.Img(_gameRoot.transform, PixelArt.Hand, Color.white,
                new Vector2(HandSize, HandSize * 16f / 15f), Vector2.zero);

            _mouseLine = PixelArt.Line(_gameRoot.transform, Vector2.zero, Vector2.one, 2f,
                new Color(1f, 1f, 1f, MouseLineAlpha));
            _mouseDot = PixelArt.Img(_gameRoot.transform, PixelArt.Dot, Color.white,
                new Vector2(MouseDotSize, MouseDotSize), Vector2.zero);
            _mouseLine.gameObject.SetActive(false);
            _mouseDot.gameObject.SetActive(false);

            _countText = UIFactory.CreateText(_gameRoot.transform, "", 20,
                TextAnchor.MiddleCenter, DoneColor, Vector2.zero,
                new Vector2(120, MarkSlotSize));
            _countText.fontStyle = FontStyle.Bold;

            _statusText = UIFactory.CreateText(_gameRoot.transform, "", 40, TextAnchor.MiddleCenter,
                Color.white, new Vector2(0, 400), new Vector2(700, 60));
            _statusText.fontStyle = FontStyle.Bold;
        }

        /// <summary>
        /// Fails when the crank no longer exists; otherwise it projects the crank pivot with the
        /// arm length as radius.
        /// </summary>
        private bool CrankScreen(out Vector2 center, out Vector2 axU, out Vector2 axV)
        {
            center = axU = axV = Vector2.zero;
            if (_crank == null) return false;
            return PlaneScreen(_crank.position, CrankLength, out center, out axU, out axV);
        }

        /// <summary>
        /// Projects the centre and two points one radius away along the rig's rotated up axis and
        /// along up rotated 90° about z. Returns false when the camera is missing, the centre is
        /// behind the camera, or either screen axis is shorter than one pixel, as happens when the
        /// plane is seen edge-on.
        /// </summary>
        private bool PlaneScreen(Vector3 center, float len, out Vector2 c,
            out Vector2 axU, out Vector2 axV)
        {
            c = axU = axV = Vector2.zero;
            Camera cam = Camera.main;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.GetComponent<Camera>();
            if (cam == null || _rig == null) return false;
            Quaternion r = _rig.transform.rotation;
            Vector3 cp = cam.WorldToScreenPoint(center);
            if (cp.z <= 0f) return false;
            Vector3 up = cam.WorldToScreenPoint(center + r * (Vector3.up * len));
            Vector3 side = cam.WorldToScreenPoint(center + r * (Quaternion.Euler(0, 0, 90f) * Vector3.up * len));
            c = cp;
            axU = (Vector2)up - c;
            axV = (Vector2)side - c;
            return axU.sqrMagnitude > 1f && axV.sqrMagnitude > 1f;
        }

        /// <summary>
        /// Angle 0 maps to axU and 90 to axV, matching how Quaternion.Euler(0,0,deg) turns the
        /// upright crank arm. The on-screen hand therefore follows the arm tip to a linear
        /// approximation.
        /// </summary>
        private static Vector2 PlaneDir(Vector2 axU, Vector2 axV, float deg)
        {
            float a = deg * Mathf.Deg2Rad;
            return axU * Mathf.Cos(a) + axV * Mathf.Sin(a);
        }

        /// <summary>
        /// Passes a null camera because the canvas is a screen-space overlay.
        /// </summary>
        private Vector2 ToCanvas(Vector2 screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRT, screen,
                null, out Vector2 p);
            return p;
        }

        /// <summary>
        /// Hides all world-anchored elements whenever the crank cannot be projected, and skips the
        /// rest of the frame.
        /// </summary>
        private void UpdateUI()
        {
            Vector2 crankCenter, axU, axV;
            bool ok = CrankScreen(out crankCenter, out axU, out axV);
            _guide.gameObject.SetActive(ok);
            _hand.gameObject.SetActive(ok);
            _heat.gameObject.SetActive(ok);
            for (int s = 0; s < Sides; s++)
            {
                if (_marks != null) _marks.SlotRect(s).gameObject.SetActive(ok);
                else _gauge[s].gameObject.SetActive(ok);
            }
            if (!ok) return;

            Vector2 center = ToCanvas(crankCenter);
            // Converts screen pixels to canvas units. For example, a 1920-unit-wide canvas on a
            // 2560-pixel screen gives 0.75.
            float pxPerUnit = Screen.width > 0
                ? _canvasRT.rect.width / Screen.width : 1f;
            // Sets the guide ring size from the summed projected arm lengths, roughly the crank
            // circle's diameter, never below 60 units.
            float o = Mathf.Max(60f, (axU.magnitude + axV.magnitude) * pxPerUnit);
            _guide.rectTransform.anchoredPosition = center;
            _guide.rectTransform.sizeDelta = new Vector2(o, o);

            Vector2 handPos = ToCanvas(crankCenter + PlaneDir(axU, axV, _crankAngle));
            // The hand jitters by up to 3 units while slipping.
            if (_slipping) handPos += UnityEngine.Random.insideUnitCircle * 3f;
            _hand.rectTransform.anchoredPosition = handPos + new Vector2(0f, 6f);
            _hand.color = _demoOn
                ? new Color(1f, 1f, 1f, DemoAlpha)
                : _slipping ? new Color(1f, 0.45f, 0.4f, 1f)
                : _gripping ? Color.white : new Color(1f, 1f, 1f, 0.7f);
            // Places the demo's fake mouse along the arm direction at 1.35 times its reach.
            if (_demoOn) _demoMouse = ToCanvas(
                crankCenter + PlaneDir(axU, axV, _crankAngle) * DemoMouseOut);
            UpdateMouseCursor(center);

            // Defaults to a ring around the crank; when the meat centre projects, the ring is
            // centred on the meat with a radius of at least MeatRingMin.
            Vector2 ringC = center, ringU = axU, ringV = axV;
            float ringR = Mathf.Max(GaugeRadius, o * 0.5f + 24f);
            if (_rig != null && PlaneScreen(_rig.transform.position, MeatRingWorld,
                out Vector2 mc, out Vector2 mU, out Vector2 mV))
            {
                ringC = ToCanvas(mc);
                ringU = mU;
                ringV = mV;
                ringR = Mathf.Max(MeatRingMin,
                    Mathf.Max(mU.magnitude, mV.magnitude) * pxPerUnit);
            }

            // pulse runs 0–1 at 9 radians per second. burnWarn is where blinking starts within
            // each side's cooked range.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * PulseSpeed);
            bool blink = Mathf.Sin(Time.time * WarnBlink * Mathf.PI) > 0f;
            float burnWarn = Mathf.Lerp(CookedAt, BurnAt, WarnFrom);

            int donePieces = 0;
            for (int s = 0; s < Sides; s++)
            {
                // Side s sits at the meat angle plus s × 45°. The direction is negated, so the
                // side at angle 0, which cooks fastest, is drawn opposite the rig's up axis, on
                // the fire side of the ring.
                float a = _meatAngle + s * 360f / Sides;
                Vector2 dir = -PlaneDir(ringU, ringV, a);
                if (dir.sqrMagnitude < 0.0001f) continue;
                RectTransform slot = _marks != null ? _marks.SlotRect(s)
                    : _gauge[s].rectTransform;
                slot.anchoredPosition = ringC + dir.normalized * ringR;

                float v = _done[s];
                bool done = v >= CookedAt && v < BurnAt;
                if (done) donePieces++;
                // Colour ramps from raw to half over 0–0.5 and from half toward done over 0.5–1.
                // For example, v = 0.25 is midway from raw to half, and v = 0.75 gives Lerp(half,
                // done, 0.3).
                Color c = v >= BurnAt
                    ? BurntColor
                    : v >= CookedAt
                        ? DoneColor
                        : v >= 0.5f
                            ? Color.Lerp(HalfColor, DoneColor, (v / CookedAt - 0.5f) * 2f * 0.6f)
                            : Color.Lerp(RawColor, HalfColor, v / 0.5f);
                if (v >= burnWarn && v < BurnAt && blink) c = WarnColor;
                if (_marks != null)
                {
                    // Mark states: Idle below CookedAt, Done from CookedAt up to burnWarn, Stopped
                    // from burnWarn up to BurnAt, and Burnt from BurnAt on.
                    _marks.SetState(s, v >= BurnAt ? ResultMarks.Burnt
                        : v >= CookedAt ? (v < burnWarn ? ResultMarks.Done
                            : ResultMarks.Stopped) : ResultMarks.Idle);
                    _marks.SetProgress(s, (v >= burnWarn && v < BurnAt && blink)
                        ? WarnColor : c);
                }
                else _gauge[s].color = c;
                // Scaled by cos² like the heat itself, so only gauge squares over the fire pulse,
                // and only during play or the demo on unburnt sides.
                float closer = Mathf.Max(0f, Mathf.Cos(a * Mathf.Deg2Rad));
                float sz = _marks != null ? MarkSlotSize
                    : done ? GaugeDot * 1.3f : GaugeDot;
                if (_marks == null && (_started || _demoOn) && !_finishing && v < BurnAt)
                    sz *= 1f + CookingPulse * closer * closer * pulse;
                slot.sizeDelta = new Vector2(sz, sz);
            }

            if (_marks != null) _marks.Tick(Time.deltaTime);

            Vector2 inward = -ringU;
            _heat.gameObject.SetActive(false);
            _heat.rectTransform.anchoredPosition = ringC + inward.normalized * (ringR + 22.4f);
            // The count is drawn only in gauge mode, outside the ring along the rig's up axis,
            // away from the hot side. It turns white when all eight sides are cooked.
            _countText.gameObject.SetActive(_marks == null);
            _countText.text = donePieces + "/" + Sides;
            _countText.color = donePieces == Sides ? Color.white : DoneColor;
            Vector2 outward = ringU.sqrMagnitude > 0.0001f ? ringU.normalized : Vector2.up;
            _countText.rectTransform.anchoredPosition = ringC
                + outward * (ringR + 24f);
        }

        /// <summary>
        /// Shown during play (until finishing) or during the demo. Draws a line from the crank
        /// centre to the real mouse, or to the demo point.
        /// </summary>
        private void UpdateMouseCursor(Vector2 crankCanvas)
        {
            bool show = (_started && !_finishing) || _demoOn;
            _mouseDot.gameObject.SetActive(show);
            _mouseLine.gameObject.SetActive(show);
            if (!show) return;

            Vector2 m = _demoOn ? _demoMouse : ToCanvas(Input.mousePosition);
            _mouseDot.rectTransform.anchoredPosition = m;

            _mouseDot.color = _demoOn
                ? new Color(GripColor.r, GripColor.g, GripColor.b, DemoAlpha)
                : _slipping ? new Color(1f, 0.45f, 0.4f, 1f)
                : _gripping ? GripColor : Color.white;

            PixelArt.SetLine(_mouseLine.rectTransform, crankCanvas, m, 2f);
            _mouseLine.color = new Color(1f, 1f, 1f,
                _gripping || _demoOn ? MouseLineAlpha * 1.6f : MouseLineAlpha);
        }

        // ---- gameplay ----------------------------------------------------------

        private IEnumerator Run()
        {
            yield return new WaitForSeconds(0.6f);
            _countdown = new CountdownOverlay(_canvasRoot.transform, Vector2.zero, -335f);
            yield return _countdown.Run(3);
            _started = true;
            _cursor.Hide = true;
        }

        /// <summary>
        /// Starts the sit emote only if the player is not already sitting, and arms the periodic
        /// recheck.
        /// </summary>
        private void SitDown()
        {
            if (_player == null || _sat) return;
            if (!PlayerAnim.IsSitting(_player)) PlayerAnim.Call(_player, "StartEmote", "sit", false);
            _sat = true;
            _sitCheckT = SitRetry;
            _sitRetries = 0;
        }

        /// <summary>
        /// Every 0.5 seconds, re-issues the sit emote if the player has stopped sitting. After four
        /// attempts it stops trying for the rest of the session.
        /// </summary>
        private void KeepSitting(float dt)
        {
            if (!_sat || _player == null || _sitRetries >= SitRetryMax) return;
            _sitCheckT -= dt;
            if (_sitCheckT > 0f) return;
            _sitCheckT = SitRetry;
            if (PlayerAnim.IsSitting(_player)) return;
            _sitRetries++;
            Log.Info("[ChefsKiss] Şiş: oturma bozulmuş, yeniden oturtuluyor (" + _sitRetries + ")");
            PlayerAnim.Call(_player, "StartEmote", "sit", false);
        }

        /// <summary>
        /// Clears _sat before the null check, so a later call does nothing even if the player was
        /// missing.
        /// </summary>
        private void StandUp()
        {
            if (!_sat) return;
            _sat = false;
            if (_player == null) return;
            PlayerAnim.Call(_player, "StopEmote");
        }

        /// <summary>
        /// Turns mouse drag into crank rotation. Only the change in mouse angle between gripped
        /// frames moves the crank.
        /// </summary>
        private void TickGame(float dt)
        {
            bool pressed = Input.GetMouseButton(0);

            float frameDelta = 0f;
            if (pressed && CrankScreen(out Vector2 center, out Vector2 axU, out Vector2 axV))
            {
                Vector2 m = (Vector2)Input.mousePosition - center;
                // Solves m = pu·axU + pv·axV with Cramer's rule. The angle atan2(pv, pu) is then
                // measured in the crank's own plane, using the same convention as PlaneDir. A
                // determinant near zero means a degenerate, edge-on plane, and the frame is
                // skipped.
                float det = axU.x * axV.y - axU.y * axV.x;
                if (m.magnitude >= MinMouseRadius && Mathf.Abs(det) > 1f)
                {
                    float pu = (m.x * axV.y - m.y * axV.x) / det;
                    float ang = Mathf.Atan2((axU.x * m.y - axU.y * m.x) / det, pu) * Mathf.Rad2Deg;
                    // DeltaAngle wraps the difference to ±180°, so crossing the atan2 seam at
                    // ±180° does not jump the crank.
                    if (_gripping)
                        frameDelta = Mathf.DeltaAngle(_prevMouseAngle, ang);
                    _prevMouseAngle = ang;
                    _gripping = true;
                }
            }
            else
            {
                // Releasing the button, or losing the crank projection while pressed, drops the
                // grip. Moving inside the dead zone keeps the grip but adds no delta.
                _gripping = false;
            }

            _crankAngle += frameDelta;
            // Raw speed is degrees moved this frame divided by dt. For example, 30° in 1/60 s is
            // 1800°/s. It is blended at dt × 10 per frame, about a 0.1-second response.
            float rawSpeed = dt > 0f ? Mathf.Abs(frameDelta) / dt : 0f;
            _speed = Mathf.Lerp(_speed, rawSpeed, Mathf.Clamp01(dt * 10f));
            bool wasSlipping = _slipping;
            // While the smoothed speed exceeds SlipSpeed, the crank turns but the meat stays put,
            // so the sides stop rotating over the fire.
            _slipping = _speed > SlipSpeed;
            if (!_slipping) _meatAngle += frameDelta;

            // A creak every 90° of crank travel; the sound is different while slipping.
            _creakAcc += Mathf.Abs(frameDelta);
            if (_creakAcc >= 90f) { _creakAcc = 0f; Sfx.Play(_slipping
                ? SfxKind.QuickTurn : SfxKind.PeelCrunch, 0.7f, 0.15f); }

            // A thud plays on the frame slipping begins; a sizzle plays on any frame the meat
            // turns more than 0.1°.
            if (_slipping && !wasSlipping) Sfx.Play(SfxKind.Thud, 0.6f, 0.08f);
            if (!_slipping && Mathf.Abs(frameDelta) > 0.1f)
                Sfx.Play(SfxKind.Sizzle, 0.3f, 0.08f);

            _crank.localRotation = Quaternion.Euler(0, 0, _crankAngle);
            _meatSpin.localRotation = Quaternion.Euler(0, 0, _meatAngle);

            // Ends when every side has reached CookedAt, which includes burnt sides, or when play
            // time reaches TimeLimit.
            bool allDone = Cook(dt, HeatRate, true);

            _time += dt;
            if (allDone || _time >= TimeLimit) StartCoroutine(Safety.Guard(Finish(Evaluate()), Fail));
        }

        /// <summary>
        /// Each side gains rate × cos²(angle) × dt, clamped to zero for angles past 90°. A side at
        /// 0° gets the full rate, at 45° half, and at 90° or beyond nothing. For example, rate 0.3
        /// at 0° for 0.5 s adds 0.15. Returns true once every side is at least CookedAt.
        /// </summary>
        private bool Cook(float dt, float rate, bool effects)
        {
            bool allDone = true;
            for (int s = 0; s < Sides; s++)
            {
                float ang = (_meatAngle + s * 360f / Sides) * Mathf.Deg2Rad;
                float closer = Mathf.Max(0f, Mathf.Cos(ang));
                float prev = _done[s];
                _done[s] += rate * closer * closer * dt;
                // The burn puff fires once per side, on the frame its progress crosses BurnAt, and
                // only when effects are on; the demo passes false.
                if (effects && prev < BurnAt && _done[s] >= BurnAt) BurnPuff();
                if (_done[s] < CookedAt) allDone = false;
            }
            TintMeat(MeatColor());
            return allDone;
        }

        /// <summary>
        /// On the first call it resets the sides to raw. It then turns both crank and meat at
        /// DemoSpeed with boosted heat, no slipping and no sounds. When everything is cooked it
        /// holds for DemoHold seconds, resets, and repeats. The ghost hint is created lazily and
        /// its text set every frame.
        /// </summary>
        private void DemoTick(float dt)
        {
            if (!_demoOn)
            {
                _demoOn = true;
                _demoPause = 0f;
                ResetCook();
            }

            if (_demoPause > 0f)
            {
                _demoPause -= dt;
                if (_demoPause <= 0f) ResetCook();
                return;
            }

            float step = DemoSpeed * dt;
            _crankAngle += step;
            _meatAngle += step;
            _crank.localRotation = Quaternion.Euler(0, 0, _crankAngle);
            _meatSpin.localRotation = Quaternion.Euler(0, 0, _meatAngle);

            if (Cook(dt, HeatRate * DemoCookBoost, false))
                _demoPause = DemoHold;

            if (GhostHand.Enabled)
            {
                if (_ghostHint == null) _ghostHint = new GhostHand(_canvasRoot.transform);
                _ghostHint.SetHint(L.T("firespit.turn_handle"));
            }
        }

        /// <summary>
        /// Restores zero angles, raw sides, no speed and no grip, so real play starts from the same
        /// state as a fresh rig.
        /// </summary>
        private void EndDemo()
        {
            if (_ghostHint != null) _ghostHint.Hide();
            _demoOn = false;
            ResetCook();
            _crankAngle = _meatAngle = 0f;
            _speed = 0f;
            _gripping = _slipping = false;
            if (_crank != null) _crank.localRotation = Quaternion.identity;
            if (_meatSpin != null) _meatSpin.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Also retints the meat, which pushes the reset state through NetSync.
        /// </summary>
        private void ResetCook()
        {
            for (int s = 0; s < Sides; s++) _done[s] = 0f;
            TintMeat(MeatColor());
        }

        /// <summary>
        /// Counts sides that are cooked but not burnt. Eight is Perfect, four to seven is Success,
        /// and zero to three is Burnt. For example, five good sides and three burnt gives Success.
        /// </summary>
        private MinigameResult Evaluate()
        {
            int done = 0;
            for (int s = 0; s < Sides; s++)
                if (_done[s] >= CookedAt && _done[s] < BurnAt) done++;
            if (done == Sides) return MinigameResult.Perfect;
            if (done * 2 >= Sides) return MinigameResult.Success;
            return MinigameResult.Burnt;
        }

        /// <summary>
        /// Null when no scene is loaded or the prefab has no CookingStation.
        /// </summary>
        private static CookingStation StationPrefab()
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BasicStation) : null;
            return p != null ? p.GetComponent<CookingStation>() : null;
        }

        /// <summary>
        /// Plays the station's overcooked effect at the spit centre, only while a meat visual
        /// exists.
        /// </summary>
        private void BurnPuff()
        {
            CookingStation cs = StationPrefab();
            if (cs != null && _meat != null)
                cs.m_overcookedEffect.Create(_rig.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// Sets _finishing first, so UpdateSafe stops ticking and ignores cancellation, and Show
        /// ignores new requests. The view and input block are released before the result is shown.
        /// Pending is cleared because the result now decides what the player receives.
        /// </summary>
        private IEnumerator Finish(MinigameResult result)
        {
            _finishing = true;
            if (_cursor != null) _cursor.Hide = false;
            if (_view != null) { try { _view.Release(); } catch { } _view = null; }
            if (_inputBlocked) { Safety.ReleaseInput(); _inputBlocked = false; }
            Pending.Clear(_player);
            Biome biome = Biomes.OfItem(_recipe.m_from);
            // Mastery can turn a Burnt result into a refund, and a Perfect result into an extra
            // half-return of the ingredient.
            bool saved = result == MinigameResult.Burnt && Mastery.NoBurn(biome);
            bool halfBack = result == MinigameResult.Perfect && Mastery.HalfBack(biome);
            _cursor.Hide = false;
            _hand.gameObject.SetActive(false);
            _guide.gameObject.SetActive(false);
            if (_mouseDot != null) _mouseDot.gameObject.SetActive(false);
            if (_mouseLine != null) _mouseLine.gameObject.SetActive(false);
            CookingStation cs = StationPrefab();
            Vector3 vfx = _rig != null ? _rig.transform.position : FireBase;

            GameObject show;
            if (_rig != null)
            {
                // Swaps the spit visual: the raw ingredient when the burn was saved, the Coal
                // prefab for a plain burn, or the cooked item otherwise.
                show = saved
                    ? _recipe.m_from.gameObject
                    : result == MinigameResult.Burnt
                        ? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coal") : null)
                        : _recipe.m_to.gameObject;
                if (show != null) SetMeat(show);
            }

            if (cs != null)
            {
                if (result == MinigameResult.Burnt)
                    cs.m_overcookedEffect.Create(vfx, Quaternion.identity);
                else
                    cs.m_doneEffect.Create(vfx, Quaternion.identity);
            }

            _statusText.text = result == MinigameResult.Perfect ? "Chef's Kiss!"
                : result == MinigameResult.Success ? L.T("cooking.cooked")
                : saved ? L.T("firespit.not_burned")
                : L.T("cooking.burned");
            _statusText.color = result == MinigameResult.Perfect ? Color.yellow
                : result == MinigameResult.Success ? Color.white : Color.gray;

            var skip = new ResultSkip();
            yield return skip.Wait(1.2f);
            // Hides the gauge, hand and texts after the first wait, before the reward showcase
            // appears.
            _gameRoot.SetActive(false);

            // Perfect gives two cooked items, Success one. A saved burn refunds the ingredient
            // unless NoCost is set; otherwise a burn gives one Coal.
            switch (result)
            {
                case MinigameResult.Perfect:
                    Give(_recipe.m_to.gameObject.name, 2);
                    ResultShowcase.Show(_recipe.m_to, 2, ShowcaseTier.Perfect);
                    break;
                case MinigameResult.Success:
                    Give(_recipe.m_to.gameObject.name, 1);
                    ResultShowcase.Show(_recipe.m_to, 1, ShowcaseTier.Good);
                    break;
                default:
                    if (saved)
                    {
                        if (!Easy.NoCost) Give(_recipe.m_from.gameObject.name, 1);
                        ResultShowcase.Show(UIFactory.GetItemIcon(_recipe.m_from),
                            L.T("blowfire.not_burned_ingredients_refunded"), ShowcaseTier.Refund,
                            new Color(1f, 1f, 1f, 0.5f));
                        Mastery.TellSaved(biome);
                    }
                    else
                    {
                        Give("Coal", 1);
                        ResultShowcase.ShowPrefab("Coal", 1, ShowcaseTier.Burnt);
                    }
                    break;
            }
            if (result == MinigameResult.Perfect) Mastery.OnCooked(biome,
                UIFactory.GetItemIcon(_recipe.m_to), true);
            if (halfBack) Mastery.GiveHalfBack(_player, biome, _recipe.m_from);

            // Cooking skill rises by 1 for every result, including burns.
            _player.RaiseSkill(Skills.SkillType.Cooking, 1f);

            yield return skip.Wait(1.4f);
            // Asks to reopen the menu at this fire for the same output before this controller
            // closes.
            MenuReturn.Request(_fire, _player, _recipe.m_to.gameObject.name);
            Close();
        }

        private void Give(string prefabName, int amount)
        {
            CauldronRecipes.GiveItems(_player, prefabName, amount, false);
        }

        /// <summary>
        /// Any exception in a frame goes to Fail, which refunds and closes instead of leaving input
        /// blocked.
        /// </summary>
        private void Update()
        {
            try { UpdateSafe(); }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Runs cancellation before any ticking. A closed or finishing session skips the rest of
        /// the frame's decisions.
        /// </summary>
        private void UpdateSafe()
        {
            if (_cleaned) return;

            if (PlayerAnim.Gone(_player)) { Close(); return; }

            // The cancel key, moving too far from the fire, or a countdown timeout all cancel the
            // session while it is not finishing.
            if (Safety.CancelPressed || Safety.TooFar(_player, _fire) ||
                (_countdown != null && _countdown.TimedOut))
            {
                if (!_finishing)
                {
                    MenuReturn.NoteCancel();
                    // Before a recipe is chosen nothing has been taken, so it just closes. During
                    // the countdown the ingredient is refunded unless NoCost is set. Once play has
                    // started, the session finishes as Burnt.
                    if (_recipe == null) { Close(); return; }
                    if (!_started)
                    {
                        Pending.Clear(_player);
                        if (!Easy.NoCost) Give(_recipe.m_from.gameObject.name, 1);
                        Close();
                    }
                    else StartCoroutine(Safety.Guard(Finish(MinigameResult.Burnt), Fail));
                    return;
                }
            }

            if (_menu != null) _menu.Tick();
            if (_recipe == null) return;

            float dt = Time.deltaTime;
            if (!_finishing) KeepSitting(dt);
            // The demo runs only while the countdown is waiting, before play starts; on the first
            // frame it stops, EndDemo clears its state.
            if (!_started && _countdown != null && _countdown.Waiting && _crank != null)
                DemoTick(dt);
            else if (_demoOn) EndDemo();
            if (_started && !_finishing) TickGame(dt);
            // UI is not updated while finishing, so the gauge stays frozen on the final state.
            if (!_finishing && _gameRoot != null) UpdateUI();
        }

        /// <summary>
        /// Makes Fail run once, and makes Cleanup stand the player up.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// Logs the error, then refunds the ingredient only if a recipe was taken, Finish has not
        /// started, and costs apply. If Close itself throws, the object is still destroyed.
        /// </summary>
        private void Fail(Exception e)
        {
            if (_failed) return;
            _failed = true;
            Safety.LogError("Ateşte şiş", e);
            try
            {
                if (_recipe != null && !_finishing && !Easy.NoCost)
                {
                    Pending.Clear(_player);
                    Give(_recipe.m_from.gameObject.name, 1);
                }
            }
            catch { }
            try { Close(); }
            catch { Destroy(gameObject); }
        }

        /// <summary>
        /// Cleanup runs first so coroutines stop and the input block is released before the object
        /// is destroyed.
        /// </summary>
        private void Close()
        {
            Cleanup();
            Destroy(gameObject);
        }

        /// <summary>
        /// Guarded by _cleaned, because both Close and OnDestroy call it. Stopping coroutines also
        /// stops a Finish that has not yet granted its items.
        /// </summary>
        private void Cleanup()
        {
            if (_cleaned) return;
            _cleaned = true;
            StopAllCoroutines();

            if (_cursor != null) _cursor.Hide = false;
            if (_menu != null) _menu.Destroy();
            _menu = null;
            if (_canvasRoot != null) Destroy(_canvasRoot);
            if (_rig != null) Destroy(_rig);

            _rig = null;
            NetSync.EndProp();
            try
            {
                // Stands the player up only after a failure, when the player is gone, or when they
                // have moved too far. Otherwise the sit emote keeps running and only _sat is
                // cleared.
                bool drifted = _player != null && Safety.TooFar(_player, _fire);
                if (_failed || PlayerAnim.Gone(_player) || drifted) StandUp();
                else _sat = false;
            }
            catch { }
            if (_view != null) _view.Release();
            _view = null;
            if (_inputBlocked) { Safety.ReleaseInput(); _inputBlocked = false; }
        }

        /// <summary>
        /// Releases the fire claim on every exit path, including a destroy that skipped Close.
        /// Cleanup does nothing if it already ran.
        /// </summary>
        private void OnDestroy()
        {
            NetSync.Release(_claim);
            Cleanup();
            if (_instance == this) _instance = null;
        }
    }
}
