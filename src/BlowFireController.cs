/*
 * Runs the cooking-station minigame from menu to payout. Show creates one controller per station
 * use; Init claims the station through NetSync, blocks input and builds the canvas and dish menu,
 * which is placed one frame later. Choosing a dish takes the raw items onto free pans, seats the
 * player with its own camera, starts the networked action and runs a countdown, during which a
 * ghost hand demonstrates. Each frame the heat follows the fire, progress and char grow from where
 * the heat sits, and any end condition calls Finish, whose routine pays out and closes. Close and
 * OnDestroy both reach Cleanup, which acts only once and hands back pans, pose, camera and input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// The cooking station's default minigame, "blow on the fire": pick a dish and how many in
    /// the menu, the raw items go onto the free pans, the player sits or kneels by the fire and
    /// [Left Click] blows on it. Each puff raises the heat, which falls back on its own; the meat
    /// cooks fastest while the heat is in the green band and chars while it is above. One
    /// instance at a time, held in _instance.
    /// </summary>
    public class BlowFireController : MonoBehaviour
    {
        /// <summary>
        /// Set by Show; OnDestroy clears it only while it still points at that instance, since a
        /// replacement may already be stored.
        /// </summary>
        private static BlowFireController _instance;
        internal static bool IsOpen { get { return _instance != null; } }

        /// <summary>
        /// Brown and char tint the raw food on the pans; the breath colour is mostly transparent.
        /// </summary>
        public static readonly Color BrownColor = new Color(0.45f, 0.26f, 0.12f);
        public static readonly Color CharColor = new Color(0.16f, 0.12f, 0.10f);
        public static readonly Color BreathColor = new Color(0.92f, 0.94f, 1f, 0.35f);
        private static readonly Color ColdZone = new Color(0.17f, 0.26f, 0.44f);
        private static readonly Color GoodZone = new Color(0.24f, 0.54f, 0.16f);
        private static readonly Color HotZone = new Color(0.52f, 0.19f, 0.12f);
        private static readonly Color EmberColor = new Color(1f, 0.55f, 0.15f, 0.9f);

        // The heat model: a puff adds fire, the fire fades, the heat follows the fire.
        private const float Ambient = 0.1f;
        /// <summary>
        /// Each puff adds 0.32 fire, capped at MaxFire 2. The heat aims for 0.1 + fire × 0.5, at
        /// most 1, so a fire of 1.04 aims at the band centre 0.62 and a full fire of 2 aims at the
        /// top of the gauge.
        /// </summary>
        private const float PumpPower = 0.32f;
        private const float MaxFire = 2f;
        private const float HeatPerFire = 0.5f;
        /// <summary>
        /// Each frame the heat closes 1 − e^(−1.6·dt) of its gap to the target, about 2.6% per
        /// frame at 60 fps, so it lags behind the puffs.
        /// </summary>
        private const float HeatResponse = 1.6f;
        private const float BandCenter = 0.62f;
        /// <summary>
        /// Progress rate below the band once the cook has begun, and above it, relative to the band.
        /// </summary>
        private const float ColdRate = 0.15f;
        private const float HotRate = 1.3f;
        /// <summary>
        /// Share of the cook spent in the band for a Chef's Kiss, and for a plain success.
        /// </summary>
        private const float PerfectShare = 0.8f;
        private const float GoodShare = 0.5f;
        /// <summary>
        /// Fire is multiplied by e^(−FireDecay·dt) every frame; at a decay of 0.55 it halves in
        /// about 1.26 s without puffs.
        /// </summary>
        private static float FireDecay => Easy.F(Tier.Speed(0.55f), 0.3f);
        /// <summary>
        /// With a half width of 0.12 the band runs from 0.50 to 0.74; BandMax is capped at 0.97 so
        /// a hot zone always stays on the gauge.
        /// </summary>
        private static float BandHalf => Easy.F(Tier.Tol(0.12f), 0.4f);
        private static float BandMin => BandCenter - BandHalf;
        private static float BandMax => Mathf.Min(0.97f, BandCenter + BandHalf);
        /// <summary>
        /// In the band progress rises 1/CookTime per second: with 8 s, the dish takes 8 s in the
        /// band, about 6.2 s while hot and about 53 s while cold.
        /// </summary>
        private static float CookTime => Easy.F(8f, 3f);
        /// <summary>
        /// Seconds in total spent above the band until the char bar is full; burn never falls back.
        /// </summary>
        private static float BurnTime => Easy.F(Tier.Tol(3f), 30f);
        /// <summary>
        /// Running out of time ends the game as Burnt, counted from the end of the countdown,
        /// warm-up included.
        /// </summary>
        private static float TimeLimit => Easy.F(Tier.Time(30f), 120f);

        /// <summary>
        /// Sizes and positions are in pixels of the 1920×1080 reference canvas.
        /// </summary>
        private const float GaugeW = 34f, GaugeH = 300f;
        private static readonly Vector2 GaugePos = new Vector2(560f, 20f);
        /// <summary>
        /// _kick drops linearly from 1 to 0 over this many seconds after each puff.
        /// </summary>
        private const float KickTime = 0.28f;
        /// <summary>
        /// One entry per bone from NetSync.FindBones, in the same order; both are scaled by _lean.
        /// </summary>
        private static readonly float[] LeanAngles = { 8f, 10f, 10f, 14f };
        private static readonly float[] KickAngles = { 0f, 3f, 8f, 10f };

        /// <summary>
        /// Claim handle from NetSync.Claim, given back in OnDestroy.
        /// </summary>
        private int _claim;
        private CookingStation _station;
        private Player _player;
        private List<CookingStation.ItemConversion> _recipes;
        private CookingStation.ItemConversion _recipe;

        private GameObject _canvasRoot;
        private RectTransform _canvasRT;
        private CraftingMenu _menu;
        private GameObject _gameRoot;
        private RectTransform _needle;
        private HudBar _cookBar, _burnBar, _timeBar;
        private Text _statusText;
        private CountdownOverlay _countdown;
        private GhostHand _ghost;
        private float _demoT;

        private WorldView _view;
        private CapeGuard _cape;
        private ParticleSystem _breath, _embers;
        private Transform[] _bones;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Overwritten by PlaceView once a dish is chosen.
        /// </summary>
        private string _pose = "Oturma";
        private float _lean;
        private float _kick;
        private bool _posed;

        /// <summary>
        /// The pans of the batch; each becomes one bit of the mask sent to NetSync.
        /// </summary>
        private readonly List<int> _slots = new List<int>();
        private string _slotItem = "";
        private CookingStation.Status _slotStatus = CookingStation.Status.NotDone;
        /// <summary>
        /// Portions asked for in the menu, read before the menu is destroyed.
        /// </summary>
        private int _wantQty = 1;

        /// <summary>
        /// _done and _burn run from 0 to 1; _bandT is time in the band and _cookT time since the
        /// band was first reached; _time runs from the end of the countdown.
        /// </summary>
        private float _fire, _heat = Ambient, _done, _burn, _bandT, _cookT, _time;
        private bool _cooking;
        /// <summary>
        /// Each flag only goes from false to true, guarding a step that must happen once.
        /// </summary>
        private bool _rawTaken, _started, _finishing, _released, _failed, _cleaned;

        /// <summary>
        /// Never below 1, so a run without a known pan still takes, pays and refunds one portion.
        /// </summary>
        private int Batch { get { return Mathf.Max(1, _slots.Count); } }

        public static void Show(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            // A finishing run always pays out and closes before another one can start.
            if (_instance != null && _instance._finishing) return;
            // Destroy is deferred, so the old instance's OnDestroy runs after _instance already
            // points at the new one; that is why OnDestroy checks before clearing it.
            if (_instance != null) Destroy(_instance.gameObject);
            var go = new GameObject("CookingQTE_BlowFire");
            _instance = go.AddComponent<BlowFireController>();
            _instance.Init(station, player, recipes);
        }

        /// <summary>
        /// The lookup is made once; when it fails, every later call goes straight to GetFreeSlot.
        /// </summary>
        private static System.Reflection.MethodInfo _getSlot;
        private static bool _getSlotTried;

        /// <summary>
        /// The free pans of a station, in order. Read through the station's own slot lookup;
        /// without it only the one free pan GetFreeSlot names is known.
        /// </summary>
        public static List<int> FreeSlots(CookingStation station)
        {
            var list = new List<int>();
            // No station or no pans gives an empty list, which callers treat as no free pan.
            if (station == null || station.m_slots == null) return list;
            if (!_getSlotTried)
            {
                _getSlotTried = true;
                _getSlot = HarmonyLib.AccessTools.Method(typeof(CookingStation), "GetSlot", new[] { typeof(int),
                    typeof(string).MakeByRefType(), typeof(float).MakeByRefType(), typeof(CookingStation.Status).MakeByRefType() });
            }
            if (_getSlot != null)
            {
                try
                {
                    for (int i = 0; i < station.m_slots.Length; i++)
                    {
                        // GetSlot fills its by-ref parameters into this array; after the call
                        // args[1] holds the pan's item name, and an empty name means the pan is
                        // free. With three pans and the middle one in use the list is 0, 2.
                        var args = new object[] { i, null, 0f, CookingStation.Status.NotDone };
                        _getSlot.Invoke(station, args);
                        if (string.IsNullOrEmpty(args[1] as string)) list.Add(i);
                    }
                    return list;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ocak yuvaları okunamadı: " + e.Message); list.Clear(); }
            }
            int free = StationCalls.GetFreeSlot(station);
            if (free >= 0) list.Add(free);
            return list;
        }

        /// <summary>
        /// A world-space particle system that only emits when told to (Emit), drawn with the dot.
        /// </summary>
        public static ParticleSystem MakeParticles(string name, Texture2D dot)
        {
            var go = new GameObject(name);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, with looping, play on awake and emission off, so
            // particles appear only through Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space keeps emitted breath and embers where they were spawned while the player
            // or camera moves; start speed 0 leaves the velocity to each EmitParams.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            main.startSpeed = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shader = Shader.Find("Sprites/Default");
            var r = go.GetComponent<ParticleSystemRenderer>() ?? go.AddComponent<ParticleSystemRenderer>();
            if (r != null && shader != null) r.sharedMaterial = new Material(shader) { mainTexture = dot };
            ps.Play();
            return ps;
        }

        private static Texture2D _dot;

        /// <summary>
        /// A 32x32 white dot whose alpha falls off softly towards the edge, shared.
        /// </summary>
        public static Texture2D SoftDot()
        {
            // Made once and shared by every particle system; later calls return the same texture.
            if (_dot != null) return _dot;
            const int n = 32;
            _dot = new Texture2D(n, n, TextureFormat.RGBA32, false);
            _dot.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // d is the pixel centre's distance from the middle in radii; alpha is (1 −
                    // d)², so 1 in the centre, 0.25 at half the radius and 0 at and beyond the
                    // edge, including the corners.
                    float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude / (n / 2f);
                    float a = Mathf.Clamp01(1f - d);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            _dot.Apply();
            return _dot;
        }

        private void Init(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            _station = station;
            // The claim is taken before anything is built; OnDestroy releases it whatever way the
            // session ends.
            _claim = NetSync.Claim(station);
            _player = player;
            _recipes = recipes;
            // Input stays blocked until _released is set, by FinishRoutine or Cleanup, whichever
            // comes first.
            Safety.Block();
            BuildCanvas();
            BuildMenu();
        }

        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            _canvasRT = (RectTransform)_canvasRoot.transform;
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas over canvases with lower orders; the scaler
            // lets all positions be given in 1920×1080 reference pixels.
            canvas.sortingOrder = 500;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasRoot.AddComponent<GraphicRaycaster>();
            // An EventSystem is made only when none exists, parented to this object so it goes
            // away with the controller.
            if (EventSystem.current == null)
            {
                var es = new GameObject("CookingQTE_EventSystem");
                es.transform.SetParent(transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }
        }

        private void BuildMenu()
        {
            var entries = new List<CraftingMenuEntry>();
            // As many as there are free pans, at most the configured batch.
            int free = Mathf.Min(FreeSlots(_station).Count, Plugin.StationBatch != null ? Plugin.StationBatch.Value : 5);
            foreach (var r in _recipes)
            {
                int have = IngredientSource.Total(_player, r.m_from);
                // With no free pan the entry still allows one portion; with NoCost every free pan
                // can be filled without ingredients.
                int can = free <= 0 ? 1 : (Easy.NoCost ? free : IngredientSource.MaxBatch(_player, r.m_from, free));
                var e = new CraftingMenuEntry
                {
                    Name = Localization.instance.Localize(r.m_to.m_itemData.m_shared.m_name),
                    Icon = UIFactory.GetItemIcon(r.m_to),
                    Enabled = have >= 1 || Easy.NoCost,
                    Result = r.m_to,
                    Difficulty = Tier.ColoredLabel(Tier.ForItemOrDefault(r.m_from)),
                    Tag = r,
                    MaxBatch = Mathf.Max(1, can),
                };
                e.Requirements.Add(new CraftingRequirement { Item = r.m_from, Need = 1, Have = have });
                entries.Add(e);
            }
            var piece = _station.GetComponent<Piece>();
            _menu = CraftingMenu.Create(_canvasRoot.transform, Localization.instance.Localize(_station.m_name),
                L.T("blowfire.subtitle"), L.T("menu.cook"), entries, piece != null ? piece.m_icon : null);
            // Quantity is read first, because choosing destroys the menu.
            _menu.OnCraft = e => { try { _wantQty = _menu != null ? _menu.Quantity : 1; OnRecipeChosen((CookingStation.ItemConversion)e.Tag); } catch (Exception ex) { Fail(ex); } };
            _menu.OnCancel = Close;
            _menu.Root.SetActive(false);
            // Exceptions in the coroutine are passed to Fail, which refunds and closes.
            StartCoroutine(Safety.Guard(PlaceMenuNextFrame(), Fail));
        }

        private IEnumerator PlaceMenuNextFrame()
        {
            yield return null;
            // The menu may already be gone by the next frame, if a dish was chosen or the session
            // closed.
            if (_menu == null || _menu.Root == null) yield break;
            _menu.Place(_canvasRT);
            _menu.Root.SetActive(true);
        }

        private void OnRecipeChosen(CookingStation.ItemConversion recipe)
        {
            // Missing ingredients only show a message; the menu stays open for another choice.
            if (!Easy.NoCost && !IngredientSource.Has(_player, recipe.m_from, 1))
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            _recipe = recipe;
            Tier.BeginItem(recipe.m_from);
            if (_menu != null) _menu.Destroy();
            _menu = null;

            // TakeItems must come before PlaceView, whose camera aims at MeatPos, which depends on
            // the pans chosen here; NetSync.Begin uses the _lean that PlaceView sets.
            TakeItems();
            PlaceView();
            NetSync.Begin(NetSync.ActBlow, FirePos, _lean);
            BuildGameArea();
            StartCoroutine(Safety.Guard(Run(), Fail));
        }

        /// <summary>
        /// One pan per portion, as far as the station has free pans and the player has raw items;
        /// the raw items are taken now and noted in Pending so a closed game gives them back.
        /// </summary>
        private void TakeItems()
        {
            _slots.Clear();
            var free = FreeSlots(_station);
            // Asking for 5 with 3 free pans gives 3, and a batch setting of 2 lowers it to 2; what
            // the player can pay for may lower it again.
            int want = Mathf.Min(free.Count, Mathf.Max(1, _wantQty));
            if (Plugin.StationBatch != null) want = Mathf.Min(want, Plugin.StationBatch.Value);
            int take = Easy.NoCost ? want : Mathf.Max(1, IngredientSource.MaxBatch(_player, _recipe.m_from, want));
            for (int i = 0; i < take && i < free.Count; i++) _slots.Add(free[i]);
            // Taken as Batch, so with no free pan one item is still taken; noted in Pending so the
            // items can come back if the game is closed unfinished.
            if (!Easy.NoCost && IngredientSource.Take(_player, _recipe.m_from, Batch))
            {
                _rawTaken = true;
                Pending.Set(_player, _recipe.m_from, Batch);
            }
            _slotItem = _recipe.m_from.gameObject.name;
            _slotStatus = CookingStation.Status.NotDone;
            ApplySlotVisual();
            int mask = 0;
            // One bit per pan index: pans 0 and 2 give the mask 5.
            foreach (int s in _slots) mask |= 1 << s;
            if (_slots.Count > 0) NetSync.SetMeat(_slotItem, _slots[0], mask);
        }

        private Vector3 FirePos { get { return _station.transform.position; } }

        /// <summary>
        /// Where the meat is: the middle of the batch's pans, or above the fire.
        /// </summary>
        private Vector3 MeatPos
        {
            get
            {
                // Without pans the meat is shown 0.4 m above the station.
                if (_slots.Count == 0 || _station.m_slots == null) return FirePos + Vector3.up * 0.4f;
                Vector3 sum = Vector3.zero;
                foreach (int s in _slots) sum += _station.m_slots[s].position;
                return sum / _slots.Count;
            }
        }

        /// <summary>
        /// Seats or kneels the player by the fire with the camera from OcakKamerasi: sit
        /// distance from the station, camera back, side and height, in metres.
        /// </summary>
        private void PlaceView()
        {
            // Defaults for sit distance, camera back, side and height; the setting overrides them
            // in that order, split by spaces, commas or semicolons. "1.5;1" sets the first two and
            // keeps the rest, and a word that does not parse keeps its default.
            float[] cam = { 1.1f, 0.9f, 1.3f, 1.65f };
            string[] parts = (Plugin.StationCamera != null ? Plugin.StationCamera.Value : "").Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && i < cam.Length; i++)
            {
                float v;
                if (float.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) cam[i] = v;
            }
            _pose = Plugin.BlowPose != null ? Plugin.BlowPose.Value : "DizCokEgil";
            // The pose "Oturma" gets no lean, so LateUpdate then leaves the bones alone.
            _lean = _pose == "Oturma" ? 0f : (Plugin.BlowLean != null ? Plugin.BlowLean.Value : 1f);
            var rig = new CamRig(cam[1], cam[2], cam[3]);
            _view = WorldView.Create(_player);
            if (_view != null) _view.Place(FirePos, cam[0], MeatPos, rig, rig, _station);
            _cape = new CapeGuard(_player);
            _posed = true;
            // "DizCokEgil" plays the kneel emote; every other pose plays sit.
            PlayerAnim.Call(_player, "StartEmote", _pose == "DizCokEgil" ? "kneel" : "sit", false);
        }

        private void StandUp()
        {
            // Runs at most once per seating, since _posed is cleared first.
            if (!_posed) return;
            _posed = false;
            if (_cape != null) _cape.Undo();
            if (_player != null) PlayerAnim.Call(_player, "StopEmote");
        }

        private void BuildGameArea()
        {
            _gameRoot = new GameObject("GameRoot", typeof(RectTransform));
            _gameRoot.transform.SetParent(_canvasRoot.transform, false);
            var t = _gameRoot.transform;
            UIFactory.CreateText(t, "<b><color=#FFA13C>" + Localization.instance.Localize(_recipe.m_to.m_itemData.m_shared.m_name)
                + (Batch > 1 ? " x" + Batch : "") + "</color></b>", 26, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, 470f), new Vector2(700f, 40f));

            var track = UIFactory.CreateImage(t, Color.black, new Vector2(GaugeW, GaugeH), GaugePos);
            UIFactory.StyleTrack(track);
            // The three zones split the gauge at BandMin and BandMax as fractions of its height,
            // so the green area shows the band the game scores.
            ReheatStep.Zone(track.transform, 0f, BandMin, ColdZone);
            ReheatStep.Zone(track.transform, BandMin, BandMax, GoodZone);
            ReheatStep.Zone(track.transform, BandMax, 1f, HotZone);
            var needle = UIFactory.CreateImage(track.transform, Color.white, new Vector2(GaugeW + 14f, 6f), Vector2.zero);
            needle.AddComponent<Outline>().effectColor = Color.black;
            needle.GetComponent<Image>().raycastTarget = false;
            _needle = (RectTransform)needle.transform;
            // Anchored to the bottom centre of the track, so a y of heat × GaugeH puts the needle
            // at its heat: 0.62 is 186 px up.
            _needle.anchorMin = _needle.anchorMax = new Vector2(0.5f, 0f);
            var flame = PixelArt.Img(t, PixelArt.Flame, new Color(1f, 0.62f, 0.2f, 1f), new Vector2(34f, 34f), GaugePos - new Vector2(0f, GaugeH / 2f + 24f));
            flame.raycastTarget = false;

            // The bars sit 70 px below the bottom of the gauge, at y = 20 − 150 − 70 = −200.
            float barY = GaugePos.y - GaugeH / 2f - 70f;
            UIFactory.CreateText(t, L.T("blowfire.cooking"), 15, TextAnchor.MiddleRight, Color.white, new Vector2(GaugePos.x - 170f, barY), new Vector2(120f, 20f));
            _cookBar = new HudBar(t, new Vector2(GaugePos.x, barY), 200f, 14f, HudBar.GoodFill);
            UIFactory.CreateText(t, L.T("blowfire.burn"), 15, TextAnchor.MiddleRight, Color.white, new Vector2(GaugePos.x - 170f, barY - 26f), new Vector2(120f, 20f));
            _burnBar = new HudBar(t, new Vector2(GaugePos.x, barY - 26f), 200f, 14f, new Color(0.55f, 0.12f, 0.08f, 1f));
            _timeBar = new HudBar(t, new Vector2(GaugePos.x, barY - 56f), 200f, 10f, new Color(0.95f, 0.92f, 0.85f, 0.9f)).AddClock();
            _timeBar.Set(1f);

            UIFactory.CreateText(t, L.T("blowfire.hint"), 20, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, -440f), new Vector2(900f, 34f));
            _statusText = UIFactory.CreateText(t, "", 40, TextAnchor.MiddleCenter, Color.white, new Vector2(0f, 400f), new Vector2(700f, 60f));
            _statusText.fontStyle = FontStyle.Bold;
            _breath = MakeParticles("CookingQTE_Breath", SoftDot());
            _embers = MakeParticles("CookingQTE_Embers", SoftDot());
            UpdateUI();
        }


        private IEnumerator Run()
        {
            // The countdown begins 0.4 s after the game area appears; the demo runs while it
            // waits.
            yield return new WaitForSeconds(0.4f);
            _countdown = new CountdownOverlay(_canvasRoot.transform, Vector2.zero);
            yield return _countdown.Run(3);
            if (_ghost != null) _ghost.Hide();
            // Clears the heat and fire the demo built up, so the real cook starts cold.
            ResetCook();
            _started = true;
        }

        private void ResetCook()
        {
            _fire = 0f; _heat = Ambient; _done = _burn = _bandT = _cookT = _time = 0f;
            _cooking = false;
        }

        // ---------- per frame ----------

        private void Update()
        {
            try { UpdateSafe(); }
            catch (Exception e) { Fail(e); }
        }

        private void UpdateSafe()
        {
            // Nothing runs after Cleanup, even if Unity calls Update once more before the object
            // is destroyed.
            if (_cleaned) return;
            if (PlayerAnim.Gone(_player)) { Close(); return; }
            // Cancel, walking away or a timed-out prompt end the session; once finishing has
            // begun they are ignored so the payout is not cut off.
            if (Safety.CancelPressed || Safety.TooFar(_player, _station) || (_countdown != null && _countdown.TimedOut))
            {
                if (!_finishing) { MenuReturn.NoteCancel(); HandleExit(); return; }
            }
            // The menu is ticked every frame it exists; the game part waits until a dish is
            // chosen.
            if (_menu != null) _menu.Tick();
            if (_recipe == null) return;
            float dt = Time.deltaTime;
            if (_cape != null && _posed) _cape.Tick();
            _kick = Mathf.Max(0f, _kick - dt / KickTime);
            if (!_started && _countdown != null && _countdown.Waiting) Demo(dt);
            if (_started && !_finishing) TickGame(dt);
            if (_gameRoot != null && !_finishing) UpdateUI();
            // Runs during finishing too, so the done or burnt food stays shown while the result is
            // on screen.
            ApplySlotVisual();
        }

        /// <summary>
        /// While the prompt waits, a ghost hand blows in a steady rhythm and the gauge shows what
        /// that does.
        /// </summary>
        private void Demo(float dt)
        {
            if (!GhostHand.Enabled) return;
            if (_ghost == null) _ghost = new GhostHand(_canvasRoot.transform);
            _demoT += dt;
            // The loop repeats every 0.5 s; a puff is added only on the frame the click phase
            // begins, so the demo puffs twice a second rather than every frame.
            bool click = GhostHand.Loop(_demoT, 0.5f) < GhostHand.ClickLength;
            if (click && GhostHand.Loop(_demoT - dt, 0.5f) >= GhostHand.ClickLength) _fire = Mathf.Min(MaxFire, _fire + PumpPower);
            Heat(dt);
            _ghost.Set(_canvasRT, GaugePos + new Vector2(-90f, -40f), click);
            _ghost.SetHint(L.T("cooking.keep_green"));
        }

        private void Heat(float dt)
        {
            _fire *= Mathf.Exp(-FireDecay * dt);
            float target = Mathf.Min(1f, Ambient + _fire * HeatPerFire);
            _heat += (target - _heat) * (1f - Mathf.Exp(-HeatResponse * dt));
        }

        private void TickGame(float dt)
        {
            // The puff is added before Heat, so the fire of this frame already decays and drives
            // the heat.
            if (Input.GetMouseButtonDown(0)) Puff();
            Heat(dt);
            bool inBand = _heat >= BandMin && _heat <= BandMax;
            bool hot = _heat > BandMax;
            // The cook clock starts the first time the band is reached, so the warm-up never
            // counts against the score.
            if (!_cooking && inBand) _cooking = true;
            if (_cooking)
            {
                _cookT += dt;
                if (inBand) _bandT += dt;
                // In the band progress runs at the full rate, above it 1.3 times faster while char
                // grows, and below it 0.15 times; nothing counts before the band is first reached.
                _done += (inBand ? 1f : hot ? HotRate : ColdRate) * dt / CookTime;
            }
            if (hot)
            {
                _burn += dt / BurnTime;
                // A chance of dt × 5 per frame gives about five sizzles a second while hot, and dt
                // × 2 about two while in the band.
                if (UnityEngine.Random.value < dt * 5f) Sfx.Play(SfxKind.Sizzle, 0.45f, 0.1f);
            }
            else if (inBand && UnityEngine.Random.value < dt * 2f) Sfx.Play(SfxKind.Sizzle, 0.2f, 0.1f);
            _time += dt;
            NetSync.SetCook(_done, _burn);

            // Burn is checked first, so reaching full char and full progress on the same frame
            // ends as Burnt.
            if (_burn >= 1f) Finish(MinigameResult.Burnt);
            else if (_done >= 1f) Finish(Evaluate());
            else if (_time >= TimeLimit) Finish(MinigameResult.Burnt);
        }

        /// <summary>
        /// The score is the share of the cook spent in the green band; a lot of char costs the
        /// Chef's Kiss.
        /// </summary>
        private MinigameResult Evaluate()
        {
            // With 10 s of cooking and 8.5 s in the band the share is 0.85: a Chef's Kiss if char
            // is under half, else a plain success; a share of 0.4 is Burnt. No cook time gives a
            // share of 0.
            float share = _cookT > 0f ? _bandT / _cookT : 0f;
            if (share >= PerfectShare && _burn < 0.5f) return MinigameResult.Perfect;
            if (share >= GoodShare) return MinigameResult.Success;
            return MinigameResult.Burnt;
        }

        private void Puff()
        {
            _fire = Mathf.Min(MaxFire, _fire + PumpPower);
            _kick = 1f;
            Sfx.Play(SfxKind.Puff, 1f, 0.12f);
            NetSync.Pulse();
            Vector3 head = _player.transform.position + Vector3.up * 1f;
            // If the head point cannot be read, a point 1 m above the player's feet is used.
            try { head = _player.GetHeadPoint(); } catch { }
            Vector3 flat = FirePos - head;
            flat.y = 0f;
            // The mouth is 0.14 m from the head towards the fire horizontally and 0.07 m lower;
            // with the fire straight below, the player's facing is used instead.
            Vector3 mouth = head + (flat.sqrMagnitude > 0.001f ? flat.normalized : _player.transform.forward) * 0.14f - Vector3.up * 0.07f;
            Vector3 dir = (FirePos - mouth).normalized;
            // 24 breath puffs fly from the mouth towards the fire and 6 embers rise from it, each
            // with random spread.
            for (int i = 0; _breath != null && i < 24; i++)
                _breath.Emit(new ParticleSystem.EmitParams
                {
                    position = mouth + UnityEngine.Random.insideUnitSphere * 0.02f,
                    velocity = (dir + UnityEngine.Random.insideUnitSphere * 0.18f) * 1.9f * UnityEngine.Random.Range(0.75f, 1.2f),
                    startSize = UnityEngine.Random.Range(0.08f, 0.14f),
                    startLifetime = UnityEngine.Random.Range(0.5f, 0.8f),
                    startColor = BreathColor
                }, 1);
            for (int i = 0; _embers != null && i < 6; i++)
                _embers.Emit(new ParticleSystem.EmitParams
                {
                    position = FirePos + Vector3.up * 0.15f + UnityEngine.Random.insideUnitSphere * 0.12f,
                    velocity = new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(0.6f, 1.2f), UnityEngine.Random.Range(-0.2f, 0.2f)),
                    startSize = UnityEngine.Random.Range(0.02f, 0.05f),
                    startLifetime = UnityEngine.Random.Range(0.5f, 1f),
                    startColor = EmberColor
                }, 1);
        }

        private void UpdateUI()
        {
            // The heat is clamped to 0..1, so the needle never leaves the 300 px track.
            if (_needle != null) _needle.anchoredPosition = new Vector2(0f, Mathf.Clamp01(_heat) * GaugeH);
            if (_cookBar != null) _cookBar.Set(_done);
            if (_burnBar != null) _burnBar.Set(_burn);
            // The clock stays full until the countdown ends, then empties as _time reaches
            // TimeLimit.
            if (_timeBar != null) _timeBar.Set(_started ? 1f - _time / TimeLimit : 1f);
        }

        /// <summary>
        /// The raw items on the pans, tinted brown as they cook and towards char as they burn.
        /// </summary>
        private void ApplySlotVisual()
        {
            if (_station == null || string.IsNullOrEmpty(_slotItem) || _station.m_slots == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Full progress tints 75% of the way to brown and full char 85% on towards char; half
            // progress gives 37.5% brown.
            Color tint = Color.Lerp(Color.white, BrownColor, Mathf.Clamp01(_done) * 0.75f);
            tint = Color.Lerp(tint, CharColor, Mathf.Clamp01(_burn) * 0.85f);
            foreach (int ix in _slots)
            {
                StationCalls.SetSlotVisual(_station, ix, _slotItem, true, _slotStatus);
                // Once the pans hold the done or burnt item, the station's own visual is shown
                // untinted.
                if (_slotStatus != CookingStation.Status.NotDone) continue;
                foreach (Renderer r in _station.m_slots[ix].GetComponentsInChildren<Renderer>())
                {
                    // Particle renderers on the pans are left out of the tint.
                    if (r == null || r is ParticleSystemRenderer) continue;
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor("_Color", tint);
                    r.SetPropertyBlock(_mpb);
                }
            }
        }

        /// <summary>
        /// The player leans towards the fire by UflemeEgilme, with a nod on each puff; applied
        /// after the animator has posed the bones.
        /// </summary>
        private void LateUpdate()
        {
            // Lean is added on top of the animator's pose every frame, so it never builds up; it
            // stops while finishing.
            if (!_posed || _lean <= 0f || _player == null || _finishing) return;
            if (_bones == null) _bones = NetSync.FindBones(_player);
            // sin(π × kick) rises from 0 to 1 and back as kick falls from 1 to 0, so each nod
            // peaks about 0.14 s after the puff.
            float kick = Mathf.Sin(_kick * Mathf.PI);
            Vector3 right = _player.transform.right;
            for (int i = 0; i < 4; i++)
                if (_bones[i] != null)
                    _bones[i].rotation = Quaternion.AngleAxis((LeanAngles[i] + KickAngles[i] * kick) * _lean, right) * _bones[i].rotation;
        }

        // ---------- ending ----------

        /// <summary>
        /// Before the game starts the raw items come back; quitting a running game counts as burnt.
        /// </summary>
        private void HandleExit()
        {
            // Leaving from the menu just closes; leaving during the countdown gives the raw items
            // back; leaving a running cook ends it as Burnt.
            if (_recipe == null) { Close(); return; }
            if (!_started) { RefundRawItem(); Close(); return; }
            Finish(MinigameResult.Burnt);
        }

        private void RefundRawItem()
        {
            // Pending is cleared whatever happens, so a later load does not refund again.
            Pending.Clear(_player);
            if (!_rawTaken || Easy.NoCost) return;
            _rawTaken = false;
            string item = _recipe.m_from.gameObject.name;
            // Back onto the pans they were taken for, or into the inventory when there are none.
            if (_slots.Count == 0) { CauldronRecipes.GiveItems(_player, item, Batch); return; }
            // One raw item goes back onto each pan it was taken for; without pans Batch items go
            // to the inventory.
            foreach (int s in _slots) StationCalls.SpawnItem(_station, item, s, _player.transform.position, false);
        }

        private void Finish(MinigameResult result)
        {
            // Only the first end condition counts; later calls from Update or HandleExit are
            // ignored.
            if (_finishing) return;
            _finishing = true;
            StartCoroutine(Safety.Guard(FinishRoutine(result), Fail));
        }

        private IEnumerator FinishRoutine(MinigameResult result)
        {
            // Input is released before the result is shown; Cleanup skips it later because
            // _released is set.
            if (!_released) { _released = true; Safety.ReleaseInput(); }
            NetSync.End();
            if (_ghost != null) _ghost.Hide();
            Pending.Clear(_player);
            var biome = Biomes.OfItem(_recipe.m_from);
            // Effects play at the first pan of the batch, or at the station when there is none.
            var pos = _slots.Count > 0 ? _station.m_slots[_slots[0]].position : FirePos;

            // No Burnt Jerky: a miss gives the raw food back instead of charred meat.
            if (result == MinigameResult.Burnt && Mastery.NoBurn(biome))
            {
                _statusText.text = L.T("firespit.not_burned");
                _statusText.color = Color.gray;
                ResultShowcase.Show(UIFactory.GetItemIcon(_recipe.m_from), L.T("blowfire.not_burned_ingredients_refunded"),
                    ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                Mastery.TellSaved(biome);
                RefundRawItem();
                yield return new ResultSkip().Wait(1.4f);
                Close();
                yield break;
            }

            // Half the raw items back only on a Chef's Kiss and only when the mastery for the
            // item's biome allows it.
            bool halfBack = result == MinigameResult.Perfect && Mastery.HalfBack(biome);
            if (result == MinigameResult.Perfect) Mastery.OnCooked(biome, UIFactory.GetItemIcon(_recipe.m_to), true);
            if (halfBack) Mastery.GiveHalfBack(_player, biome, new List<KeyValuePair<ItemDrop, int>> { new KeyValuePair<ItemDrop, int>(_recipe.m_from, Batch) });

            _statusText.text = result == MinigameResult.Perfect ? "Chef's Kiss!" : result == MinigameResult.Success ? L.T("cooking.cooked") : L.T("cooking.burned");
            _statusText.color = result == MinigameResult.Perfect ? Color.yellow : result == MinigameResult.Success ? Color.white : Color.gray;
            switch (result)
            {
                // A Chef's Kiss shows KissAmount(Batch, Batch); a success shows the batch; a burn
                // shows the station's burnt item.
                case MinigameResult.Perfect: ResultShowcase.Show(_recipe.m_to, CauldronRecipes.KissAmount(Batch, Batch), ShowcaseTier.Perfect); break;
                case MinigameResult.Success: ResultShowcase.Show(_recipe.m_to, Batch, ShowcaseTier.Good); break;
                default: ResultShowcase.ShowPrefab(CookingMinigameManager.GetBurntItemName(_station), Batch, ShowcaseTier.Burnt); break;
            }
            if (result == MinigameResult.Burnt)
            {
                _slotItem = CookingMinigameManager.GetBurntItemName(_station);
                _slotStatus = CookingStation.Status.Burnt;
                _station.m_overcookedEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            else
            {
                _slotItem = _recipe.m_to.gameObject.name;
                _slotStatus = CookingStation.Status.Done;
                _station.m_doneEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            ApplySlotVisual();

            yield return new ResultSkip().Wait(1.4f);
            // Cleared before paying out, so a Fail or Cleanup after this point cannot refund items
            // that were cooked.
            _rawTaken = false;
            // The manager gets its own copy of the pan list, so Cleanup clearing the pans leaves
            // it untouched.
            CookingMinigameManager.Instance.OnMinigameCompleteBatch(_station, new List<int>(_slots), _player, _recipe, result);
            // Cooking skill rises by 1 for every result, burnt included.
            _player.RaiseSkill(Skills.SkillType.Cooking, 1f);
            MenuReturn.Request(_station, _player, _recipe.m_to.gameObject.name);
            Close();
        }

        private void Fail(Exception e)
        {
            // Only the first failure is handled; the refund is tried on its own so Close still
            // runs, and if Close throws the object is destroyed directly.
            if (_failed) return;
            _failed = true;
            Safety.LogError("Ateşe üfleme", e);
            try { if (_rawTaken) RefundRawItem(); } catch { }
            try { Close(); } catch { Destroy(gameObject); }
        }

        private void Close()
        {
            Cleanup();
            Destroy(gameObject);
        }

        /// <summary>
        /// Runs once, from Close or OnDestroy: the pans are emptied of the shown food, the player
        /// stands up, the camera and input come back.
        /// </summary>
        private void Cleanup()
        {
            // Both Close and OnDestroy call this; the flag makes the second call do nothing.
            if (_cleaned) return;
            _cleaned = true;
            // Stopping coroutines first keeps FinishRoutine from paying out after the session is
            // taken down.
            StopAllCoroutines();
            try
            {
                if (_station != null)
                    foreach (int ix in _slots) StationCalls.SetSlotVisual(_station, ix, "", false, CookingStation.Status.NotDone);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ocak kapanırken: " + e.Message); }
            _slotItem = "";
            if (_menu != null) _menu.Destroy();
            _menu = null;
            if (_ghost != null) _ghost.Destroy();
            _ghost = null;
            if (_breath != null) Destroy(_breath.gameObject);
            if (_embers != null) Destroy(_embers.gameObject);
            // NetSync.End only when a dish was chosen, because only then was Begin called.
            if (_recipe != null) NetSync.End();
            try { StandUp(); } catch { }
            if (_view != null) { try { _view.Release(); } catch { } }
            _view = null;
            if (!_released) { _released = true; Safety.ReleaseInput(); }
        }

        private void OnDestroy()
        {
            // The claim is given back on every destroy, whether through Close, Show replacing this
            // instance or the scene going away.
            NetSync.Release(_claim);
            Cleanup();
            if (_instance == this) _instance = null;
        }
    }
}
