/*
 * Runs a slot-machine minigame at the trader whose prefab or name contains "haldor". The player
 * fills a tray with a set number of cooked dishes from one biome and strikes a hammer. Three reels
 * then spin to an outcome decided in advance, which may pay out dishes from the next biome.
 * Harmony patches on Trader.Interact and GetHoverText send a modifier-held interaction to Show.
 * Show builds a screen overlay panel and, when it can, a 3D studio scene with a stump, a button, a
 * hammer and log drums. Tray buttons call Refresh, and Tick drives the swing, then Spin, the reel
 * animation and FinishSpin in that order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Lives on its own GameObject created by Show; Unity's Update calls Tick each frame, and every
    /// animation and state change after setup runs from there.
    /// </summary>
    public class GambleUI : MonoBehaviour
    {
        /// <summary>
        /// Only one wheel exists at a time; Show destroys any previous one, and Close and OnDestroy
        /// clear this field only while it still points at that instance.
        /// </summary>
        static GambleUI _instance;
        internal static bool IsOpen => _instance != null;

        /// <summary>
        /// Missing config entries fall back to defaults: enabled, a 0.025 triple chance, a 0.2 pair
        /// chance and a cost of 9.
        /// </summary>
        public static bool Enabled => Plugin.GambleOn == null || Plugin.GambleOn.Value;

        /// <summary>
        /// Outcome treats P3 as the triple band and P3 + P2 as the top of the pair band, so the
        /// defaults give triples below 0.025 and pairs below 0.225.
        /// </summary>
        static float P3 => Plugin.Gamble3 == null ? 0.025f : Mathf.Clamp01(Plugin.Gamble3.Value);
        static float P2 => Plugin.Gamble2 == null ? 0.2f : Mathf.Clamp01(Plugin.Gamble2.Value);
        /// <summary>
        /// Clamped to 1..StripLen, so the tray needs between 1 and 30 dishes.
        /// </summary>
        static int Cost => Plugin.GambleCost == null ? 9 : Mathf.Clamp(Plugin.GambleCost.Value, 1, StripLen);

        static readonly Color Panel = new Color(0.07f, 0.06f, 0.05f, 0.96f);
        static readonly Color Gold = new Color(1f, 0.82f, 0.29f);
        static readonly Color Good = new Color(0.49f, 0.91f, 0.49f);

        /// <summary>
        /// Prefab names are tried in order; the first one found supplies the drum log mesh or the
        /// button material.
        /// </summary>
        static readonly string[] LogItems = { "RoundLog", "Wood" };
        static readonly string[] ButtonItems = { "Ruby", "Coins" };

        /// <summary>
        /// Each tier's Prize biome is the next tier's Pay biome, so the tiers form a chain from the
        /// first biome to the last.
        /// </summary>
        static readonly TierDef[] Tiers = new TierDef[]
        {
            new TierDef { Key = "defeated_eikthyr",   Boss = "$enemy_eikthyr",   Pay = Biome.Cayir,    Prize = Biome.KaraOrman },
            new TierDef { Key = "defeated_gdking",    Boss = "$enemy_gdking",    Pay = Biome.KaraOrman, Prize = Biome.Bataklik },
            new TierDef { Key = "defeated_bonemass",  Boss = "$enemy_bonemass",  Pay = Biome.Bataklik,  Prize = Biome.Dag },
            new TierDef { Key = "defeated_dragon",    Boss = "$enemy_dragon",    Pay = Biome.Dag,       Prize = Biome.Ova },
            new TierDef { Key = "defeated_goblinking", Boss = "$enemy_goblinking", Pay = Biome.Ova,     Prize = Biome.Sisli },
        };

        /// <summary>
        /// Key is the global key TierOpen checks; SelectTier passes Pay and Prize to FoodCatalog to
        /// build the offer and prize lists.
        /// </summary>
        class TierDef
        {
            public string Key;
            public string Boss;
            public Biome Pay, Prize;
        }
        /// <summary>
        /// Holds only unlocked tiers, in Tiers order; _tier indexes this list, not Tiers.
        /// </summary>
        readonly List<TierDef> _open = new List<TierDef>();
        List<ItemDrop> _payFoods = new List<ItemDrop>();      // verilen biyomun yemekleri
        List<ItemDrop> _prizeFoods = new List<ItemDrop>();    // kazanılan biyomun yemekleri

        Trader _trader;
        Player _player;
        GameObject _canvasRoot;
        GameObject _panel;
        int _tier;                                 // indeks: yalnız açık tier'lar
        /// <summary>
        /// Queued dishes, one entry per unit and duplicates allowed; nothing leaves the inventory
        /// until Spin removes the whole tray at once.
        /// </summary>
        readonly List<ItemDrop> _tray = new List<ItemDrop>();
        Text _tierText, _result, _trayCount;
        RectTransform _invRoot, _trayRoot;
        Button _hammerBtn;
        Text _hitLabel;
        RectTransform _hammerIcon;
        Studio _studio;
        SurfaceScene _stump;
        StudioProp _button, _hammer;
        GameObject _hammerPivot;
        /// <summary>
        /// Sign applied to the hammer pivot's z rotation so that a positive _angle lifts the
        /// striking end; Build3D sets it from which side of the pivot the button lies on.
        /// </summary>
        float _raiseSign = -1f;
        Vector3 _buttonTop;
        Vector3 _buttonScale;
        /// <summary>
        /// Hammer lift in degrees: it rests at RestRaise, peaks at MaxRaise during the swing and
        /// reaches 0 at the moment of impact.
        /// </summary>
        float _angle = RestRaise;
        /// <summary>
        /// Button squash progress from 0 to 1; 1 means unsquashed, and Tick resets it to 0 on
        /// impact and ramps it back over 0.25 s.
        /// </summary>
        float _squashT = 1f;
        float _winPulse;
        bool _has3D, _drums3D;
        /// <summary>
        /// Tick pulses the winning icons only when this is 2; a triple win is marked with
        /// Juice.Golden effects instead.
        /// </summary>
        int _winCount;           // bu spinde en çok eşleşen grubun üye sayısı
        Vector2 _hammerUI;
        RectTransform _payline;
        UIParticles _particles;
        bool _spinning;
        bool _swinging;
        float _swingT;

        const float MaxDistance = 8f;
        const float PanelW = 560f, PanelH = 560f;
        const float StudioGap = 24f;
        const float StudioW = 600f;
        /// <summary>
        /// Works out to 280 + 24 + 300 = 604 panel units right of the panel centre.
        /// </summary>
        const float SideX = PanelW / 2 + StudioGap + StudioW / 2;   // makine sağda
        const float ReelW = 120f, ReelH = 190f, Step = 92f, IconSize = 80f;
        /// <summary>
        /// With Step 92, scrolling the strip up by 28 × 92 = 2576 brings icon 28 to the spot where
        /// icon 0 started.
        /// </summary>
        const int StripLen = 30;          // indeks 28 sonuç
        const float SpinDur = 0.75f;
        /// <summary>
        /// Reel i runs SpinDur + i × SpinStagger seconds, which is 0.75, 1.05 and 1.35 s.
        /// </summary>
        const float SpinStagger = 0.3f;   // makaralar toplu bitmesin diye aralık
        const float WinScale = 1.25f;     // eşleşen sembol bu kadar büyür
        const float StudioArea = 170f;
        const int HitLabelSize = 44;
        static readonly Vector2 HitLabelOffset = new Vector2(0f, -40f);
        /// <summary>
        /// Eight symbols per drum, spaced 45 degrees apart around its axis.
        /// </summary>
        const int DrumSyms = 8;
        const float DrumLen = 0.85f;      // tekerleğin eksen boyu, metre
        /// <summary>
        /// Drum radius, like DrumGap and SymSize, is a fraction of the stump surface width that
        /// BuildDrums multiplies out.
        /// </summary>
        const float DrumRadius = 0.42f;
        const float DrumGap = 0.12f;
        const float SymSize = 0.36f;
        const float ShotPitch = 10f;
        /// <summary>
        /// Together with StrikeTime, the swing takes 0.21 s before Spin runs.
        /// </summary>
        const float RaiseTime = 0.14f;
        const float StrikeTime = 0.07f;
        const float RestRaise = 20f, MaxRaise = 75f;

        /// <summary>
        /// Holds per-reel state shared by the 2D strip and the optional 3D drum. T runs from 0 to 1
        /// over Dur and, with one easing curve, drives both the strip offset From→To and the drum
        /// angle A0→A1.
        /// </summary>
        class Reel
        {
            public RectTransform Frame;
            public RectTransform Content;
            public Outline Win;
            public GameObject Border;
            public bool IsWin;
            public float From, To, Dur, T = 1f;
            public ItemDrop Final;
            public bool FinalPrize;
            public readonly List<Image> Icons = new List<Image>();

            public GameObject Pivot;
            public SpriteRenderer[] Syms;
            /// <summary>
            /// Index of the drum symbol that faces the camera when the current spin ends; it is -1
            /// until the drum is built.
            /// </summary>
            public int Front = -1;
            public float Angle, A0, A1;

        }
        readonly Reel[] _reels = new Reel[3];
        /// <summary>
        /// World size of a drum symbol; it is set by any SetSym call that passes a size, and every
        /// later icon swap reuses it.
        /// </summary>
        float _symWorld = SymSize;

        /// <summary>
        /// Matches "haldor" anywhere in the lower-cased prefab name or display name, so either one
        /// is enough to identify the trader.
        /// </summary>
        public static bool IsHaldor(Trader t)
        {
            if (t == null) return false;
            string key = Studio.PrefabName(t.gameObject).ToLowerInvariant() + " " + (t.m_name ?? "").ToLowerInvariant();
            return key.Contains("haldor");
        }

        /// <summary>
        /// Replaces any open wheel; Init may destroy the new object again when no tier is unlocked.
        /// </summary>
        public static void Show(Trader trader, Player player)
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = new GameObject("CookingQTE_Gamble").AddComponent<GambleUI>();
            _instance.Init(trader, player);
        }

        /// <summary>
        /// Tiers are gathered first because SelectTier reads _open, and the canvas must exist
        /// before BuildPanel. Input is blocked only after the no-tier exit, so that path leaves
        /// input alone.
        /// </summary>
        void Init(Trader trader, Player player)
        {
            _trader = trader;
            _player = player;
            foreach (TierDef d in Tiers)
            {
                if (TierOpen(d)) _open.Add(d);
            }
            if (_open.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, L.T("gambleui.haldor_defeat_boss_first"));
                Destroy(gameObject);
                return;
            }
            // Starts on the highest unlocked tier; with three keys set, _tier is 2.
            _tier = _open.Count - 1;   // açık tier'ların en üstü

            GUIManager.BlockInput(true);
            BuildCanvas();
            BuildPanel();
            SelectTier(_tier);
        }

        static bool TierOpen(TierDef d)
        {
            // A config override opens every tier whatever the global keys say; otherwise a missing
            // ZoneSystem counts as locked.
            if (Plugin.GambleAllTiers != null && Plugin.GambleAllTiers.Value) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(d.Key);
        }

        // ---------- UI ----------

        void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            Canvas c = _canvasRoot.AddComponent<Canvas>();
            // Sorting order 500 and a 1920×1080 reference resolution keep the overlay above other
            // UI at a fixed layout scale.
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 500;
            CanvasScaler s = _canvasRoot.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // Buttons need an EventSystem, so one is created under this object only when none
            // exists and is destroyed along with the wheel.
            if (EventSystem.current == null)
            {
                GameObject es = new GameObject("CookingQTE_EventSystem");
                es.transform.SetParent(transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }
        }

        void BuildPanel()
        {
            // The panel is shifted left by (600 + 24) / 2 = 312 so that the panel and the studio
            // area together sit centred.
            _panel = UIFactory.CreateImage(_canvasRoot.transform, Panel, new Vector2(PanelW, PanelH), new Vector2(-(StudioW + StudioGap) / 2f, 0));
            UIFactory.StyleVanillaPanel(_panel);
            Transform root = _panel.transform;

            UIFactory.CreateText(root, L.T("gambleui.haldor_s_food_wheel"), 30, TextAnchor.MiddleCenter, UIFactory.ValheimOrange, new Vector2(0, PanelH / 2 - 34), new Vector2(PanelW - 40, 40));

            Button left = UIFactory.CreateButton(root, "<", new Vector2(-(PanelW / 2 - 36), PanelH / 2 - 78), new Vector2(40, 36));
            // The arrows ignore clicks during a spin; SelectTier clamps the index, so pressing at
            // either end reselects the same tier and clears the tray.
            left.onClick.AddListener(() => { if (!_spinning) SelectTier(_tier - 1); });
            Button right = UIFactory.CreateButton(root, ">", new Vector2(PanelW / 2 - 36, PanelH / 2 - 78), new Vector2(40, 36));
            right.onClick.AddListener(() => { if (!_spinning) SelectTier(_tier + 1); });
            CenterText(left);
            CenterText(right);
            _tierText = UIFactory.CreateText(root, "", 20, TextAnchor.MiddleCenter, Color.white, new Vector2(0, PanelH / 2 - 78), new Vector2(PanelW - 120, 36));

            float lx = 0f;

            // --- Elinde ---
            UIFactory.CreateText(root, L.T("gambleui.your_inventory_click_put"), 17, TextAnchor.MiddleLeft, new Color(0.85f, 0.78f, 0.66f), new Vector2(lx, 162), new Vector2(420, 26));
            GameObject invGo = new GameObject("Inv", typeof(RectTransform));
            invGo.transform.SetParent(root, false);
            _invRoot = (RectTransform)invGo.transform;
            _invRoot.anchoredPosition = new Vector2(lx, 145);

            _trayCount = UIFactory.CreateText(root, "", 17, TextAnchor.MiddleLeft, new Color(0.85f, 0.78f, 0.66f), new Vector2(lx, -152), new Vector2(420, 26));
            GameObject trayGo = new GameObject("Tray", typeof(RectTransform));
            trayGo.transform.SetParent(root, false);
            _trayRoot = (RectTransform)trayGo.transform;
            _trayRoot.anchoredPosition = new Vector2(lx, -198);
            Button auto = UIFactory.CreateButton(root, L.T("gambleui.random", Cost), new Vector2(lx - 170, -250), new Vector2(155, 36));
            auto.onClick.AddListener(() => { if (!_spinning) AutoFill(); });
            Button clear = UIFactory.CreateButton(root, L.T("gambleui.clear"), new Vector2(lx, -250), new Vector2(155, 36));
            // Clearing only empties the list, because nothing has been taken from the inventory
            // yet.
            clear.onClick.AddListener(() => { if (!_spinning) { _tray.Clear(); Refresh(); } });
            CenterText(auto);
            CenterText(clear);

            // --- Makine: üç makara ---
            float sx = SideX;
            // Reels sit at sx−230, sx−98 and sx+34, 132 apart, and the payline is centred on the
            // middle reel at sx−98.
            for (int i = 0; i < 3; i++) _reels[i] = MakeReel(root, new Vector2(sx - 230 + i * 132, 10f));

            GameObject pay = UIFactory.CreateImage(root, new Color(1f, 0.82f, 0.29f, 0.45f), new Vector2(ReelW * 3 + 36, 2), new Vector2(sx - 98, 10f));
            pay.GetComponent<Image>().raycastTarget = false;
            _payline = (RectTransform)pay.transform;

            _hammerUI = new Vector2(sx + 215, 10f);
            // Runs after the reels exist because BuildDrums writes into them and PlaceReelFrames
            // reshapes their frames.
            _has3D = Build3D(root);

            // With 3D this is a nearly invisible 170-unit square over the studio button; without
            // 3D it is a visible 84-unit slot holding a hammer icon.
            GameObject hitref = UIFactory.CreateImage(root, _has3D ? new Color(0, 0, 0, 0.001f) : new Color(0.22f, 0.20f, 0.18f, 0.95f), _has3D ? new Vector2(StudioArea, StudioArea) : new Vector2(84, 84), _hammerUI);
            if (!_has3D) UIFactory.StyleSlot(hitref);
            _hammerBtn = hitref.AddComponent<Button>();
            _hammerBtn.targetGraphic = hitref.GetComponent<Image>();
            _hammerBtn.onClick.AddListener(OnHammer);
            if (!_has3D)
            {
                GameObject hg = Studio.FindItemPrefab("Hammer", "hammer");
                Sprite hs = hg != null ? UIFactory.GetItemIcon(hg.GetComponent<ItemDrop>()) : null;
                Image hi = UIFactory.CreateIcon(hitref.transform, hs, new Vector2(66, 66), Vector2.zero);
                hi.raycastTarget = false;
                _hammerIcon = hi.rectTransform;
                // A lower-left pivot makes Tick's z rotation swing the 2D icon around that corner.
                _hammerIcon.pivot = new Vector2(0.2f, 0.2f);
            }

            _hitLabel = UIFactory.CreateText(root, L.T("gambleui.hit"), HitLabelSize, TextAnchor.MiddleCenter,
                new Color(1f, 0.82f, 0.35f), _hammerUI + HitLabelOffset, new Vector2(260, 70));
            _hitLabel.fontStyle = FontStyle.Bold;
            _hitLabel.raycastTarget = false;
            UIFactory.AddOutline(_hitLabel.gameObject, new Color(0, 0, 0, 0.95f));

            GameObject resultbg = UIFactory.CreateImage(root, Panel, new Vector2(StudioW, 84), new Vector2(sx, -170));
            UIFactory.StyleVanillaPanel(resultbg);
            resultbg.GetComponent<Image>().raycastTarget = false;
            _result = UIFactory.CreateText(root, "", 24, TextAnchor.MiddleCenter, Color.white, new Vector2(sx, -155), new Vector2(580, 36));
            _result.fontStyle = FontStyle.Bold;
            UIFactory.CreateText(root, L.T("gambleui.kind_kind_otherwise_lose"), 15, TextAnchor.MiddleCenter, new Color(0.7f, 0.65f, 0.55f), new Vector2(sx, -192), new Vector2(580, 24));

            // Tick also closes the wheel on the cancel key or Escape, but only while no spin is
            // running.
            Button close = UIFactory.CreateButton(root, L.T("gambleui.close") + "  <color=#B0B0B0>" + Safety.CancelLabel + "</color>", new Vector2(lx + 170, -250), new Vector2(155, 36));
            close.onClick.AddListener(Close);
            CenterText(close);

            _particles = new UIParticles(root);
        }

        /// <summary>
        /// Returns false, leaving the 2D hammer button, when the mode is Off or any piece is
        /// missing. An exception tears down whatever 3D was built through Dispose3D.
        /// </summary>
        bool Build3D(Transform root)
        {
            try
            {
                // Defaults to Screen mode when the config entry is missing.
                Studio3DMode mode = Plugin.StudioMode != null ? Plugin.StudioMode.Value : Studio3DMode.Screen;
                if (mode == Studio3DMode.Off) return false;
                _studio = Studio.Create(root, mode);
                if (_studio == null) return false;
                _stump = SurfaceScene.BuildStump(_studio);
                if (_stump == null) return false;

                float sz = _stump.SurfaceSize.x;
                Vector3 surf = _stump.SurfaceCenter;

                GameObject btn = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Collider bc = btn.GetComponent<Collider>();
                // The primitive's collider is removed; only its mesh is used.
                if (bc != null) UnityEngine.Object.Destroy(bc);
                // Makes a disc 0.32 of the surface width across and 0.05 tall. Unity's cylinder is
                // 2 units high, so its centre sits scale.y above the surface and its top at twice
                // that, which _buttonTop records.
                _buttonScale = new Vector3(sz * 0.32f, sz * 0.05f, sz * 0.32f);
                btn.transform.localScale = _buttonScale;
                btn.transform.position = surf + Vector3.up * _buttonScale.y;

                // The first listed item prefab that has a mesh material skins the button.
                foreach (string item in ButtonItems)
                {
                    GameObject pref = Studio.FindItemPrefab(item);
                    MeshRenderer mr = pref != null ? pref.GetComponentInChildren<MeshRenderer>(true) : null;
                    if (mr != null && mr.sharedMaterial != null)
                    {
                        btn.GetComponent<MeshRenderer>().sharedMaterial = mr.sharedMaterial;
                        break;
                    }
                }
                _button = _studio.AddObject(btn, "SlotButton");
                _buttonTop = surf + Vector3.up * (_buttonScale.y * 2f);

                GameObject hammerPref = Studio.FindItemPrefab("Hammer", "hammer");
                if (hammerPref == null) return false;
                // Placed 3 units above the surface for now; its final position is set after
                // scaling.
                _hammer = _studio.AddPrefab(hammerPref, _studio.ToLocal(surf + new Vector3(0f, 3f, 0f)), Quaternion.identity, "SlotHammer");
                if (_hammer == null || !Studio.GetMainAxes(_hammer, out Vector3[] haxes, out float[] haxl)) return false;
                Transform ht = _hammer.Root.transform;
                // Lays the hammer's longest axis along +x and its middle axis along +y, then turns
                // it 180 degrees around y.
                ht.rotation = Quaternion.Euler(0f, 180f, 0f) * Studio.AlignLongestAndMiddle(haxes, haxl, Vector3.right, Vector3.up);
                Bounds hb = _hammer.GetBounds();
                if (hb.size == Vector3.zero) return false;
                // Scales the hammer so its length is 0.7 of the surface width, clamped to
                // 0.05..30; a surface of 1.0 and a hammer 2.0 long give 0.35.
                ht.localScale *= Mathf.Clamp(sz * 0.7f / Mathf.Max(0.01f, hb.size.x), 0.05f, 30f);
                hb = _hammer.GetBounds();
                // The point 0.12 of the way along the hammer length lands on the button top.
                Vector3 gp = new Vector3(hb.min.x + hb.size.x * 0.12f, hb.min.y, hb.center.z);
                ht.position += _buttonTop - gp;

                // Taşıyan çubuğun basit pivotu
                hb = _hammer.GetBounds();
                // Puts the pivot at the +x end, mid-height, so rotating it moves the opposite end,
                // which rests on the button, in an arc.
                Vector3 pivotWorld = new Vector3(hb.max.x, hb.center.y, hb.center.z);
                _hammerPivot = new GameObject("SlotHammerPivot");
                _hammerPivot.layer = Studio.Layer;
                _hammerPivot.transform.SetParent(_studio.Root, false);
                _hammerPivot.transform.position = pivotWorld;
                ht.SetParent(_hammerPivot.transform, true);
                // A positive z rotation moves a point left of the pivot downward, so the sign is
                // −1 there and a positive _angle lifts the struck end.
                _raiseSign = _buttonTop.x < pivotWorld.x ? -1f : 1f;

                // The camera frame covers the button, the hammer, a point 0.45 surface widths
                // above the button and, later, the drums.
                Bounds frame = _button.GetBounds();
                frame.Encapsulate(hb);
                frame.Encapsulate(_buttonTop + Vector3.up * sz * 0.45f);

                _drums3D = BuildDrums(surf, sz, ref frame);

                // The left edge is 70 units left of the first reel's centre (half of ReelW plus
                // 10), and the right edge is 85 past the hammer area. The height is max(190, 170)
                // + 20 = 210.
                float makaraL = _drums3D ? _reels[0].Frame.anchoredPosition.x - 60f - 10f : _hammerUI.x - 85f;
                float makaraR = _hammerUI.x + 85f;
                float gridH = Mathf.Max(ReelH, StudioArea) + 20f;
                Vector2 size = new Vector2(makaraR - makaraL, gridH);
                Vector2 pos = new Vector2((makaraL + makaraR) / 2f, _hammerUI.y);
                _studio.SetArea(size, pos);
                // Fits the camera to the viewport's aspect. With drums, the edges at 304 and 904
                // give a width of 600 and an aspect near 2.86.
                _studio.SetShot(FitShot(frame, size.x / Mathf.Max(1f, size.y)), 0f);
                _studio.Show();
                ApplyHammer();
                // Must follow SetArea and SetShot because it projects drum positions through the
                // studio's fitted view.
                if (_drums3D) PlaceReelFrames();
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Yemek çarkı 3D kurulamadı, 2D düğme: " + ex.Message);
                Dispose3D();
                return false;
            }
        }

        /// <summary>
        /// Uses a 15° half vertical angle and widens it horizontally by the aspect, floored at 0.2.
        /// It backs off far enough for both the half-height and the half-width to fit, adds 8%
        /// margin plus the depth extent, and places the backdrop 0.5 past the far face. For
        /// example, a half-height of 1 needs 1 / tan 15° ≈ 3.73.
        /// </summary>
        static StudioShot FitShot(Bounds frame, float aspect)
        {
            Vector3 e = frame.extents;
            float halfV = 15f * Mathf.Deg2Rad;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * Mathf.Max(0.2f, aspect));
            float dist = Mathf.Max(e.y / Mathf.Tan(halfV), e.x / Mathf.Tan(halfH)) * 1.08f + e.z;
            // The camera is pitched down 10° and pulled back along its own forward axis from the
            // frame centre.
            Quaternion rot = Quaternion.Euler(ShotPitch, 0, 0);
            return new StudioShot
            {
                Position = frame.center - rot * Vector3.forward * dist,
                Rotation = rot,
                Fov = Studio.DefaultFov,
                BackdropDistance = dist + e.z + 0.5f
            };
        }

        /// <summary>
        /// Builds three drums left of the stump, with reel 2 nearest to it: x = surf.x − 0.75·size
        /// − len/2 − (2−h)(len+gap). At size 1 that is −1.175, −2.145 and −3.115 from the surface
        /// centre.
        /// </summary>
        bool BuildDrums(Vector3 surf, float size, ref Bounds frame)
        {
            try
            {
                GameObject logPref = null;
                foreach (string item in LogItems)
                {
                    logPref = Studio.FindItemPrefab(item);
                    if (logPref != null) break;
                }
                float len = DrumLen * size;
                float rad = DrumRadius * size;
                float gap = DrumGap * size;
                // The drums sit 0.15 surface widths above the surface.
                float y = surf.y + size * 0.15f;
                for (int h = 0; h < 3; h++)
                {
                    Reel r = _reels[h];
                    float x = surf.x - size * 0.75f - len / 2f - (2 - h) * (len + gap);
                    Vector3 center = new Vector3(x, y, surf.z);
                    r.Pivot = new GameObject("SlotDrum" + h);
                    r.Pivot.layer = Studio.Layer;
                    r.Pivot.transform.SetParent(_studio.Root, false);
                    r.Pivot.transform.position = center;
                    GameObject holder = new GameObject("DrumLog");
                    holder.layer = Studio.Layer;
                    holder.transform.SetParent(r.Pivot.transform, false);

                    StudioProp prop = null;
                    if (logPref != null)
                    {
                        prop = _studio.AddPrefab(logPref, _studio.ToLocal(center), Quaternion.identity, "DrumLog" + h);
                        if (prop != null && Studio.GetMainAxes(prop, out Vector3[] axes, out float[] lens))
                        {
                            // Aligns the log prefab so its length lies along x, matching the
                            // fallback cylinder below.
                            prop.Root.transform.rotation = Studio.AlignLongestAndMiddle(axes, lens, Vector3.right, Vector3.up);
                        }
                    }
                    GameObject log;
                    if (prop != null)
                    {
                        log = prop.Root;
                    }
                    else
                    {
                        log = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Collider col = log.GetComponent<Collider>();
                        if (col != null) UnityEngine.Object.Destroy(col);
                        // A Unity cylinder's long axis is y, so a 90° turn around z lays it along
                        // x.
                        log.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
                        Material wood = SkewerStep.FindWoodMaterial();
                        if (wood != null) log.GetComponent<MeshRenderer>().sharedMaterial = wood;
                        _studio.AddObject(log, "DrumLog" + h);
                    }
                    Bounds lb = Studio.GetRendererBounds(log);
                    // Recentres by renderer bounds, since a mesh's pivot need not be its visual
                    // centre.
                    log.transform.position += center - lb.center;
                    log.transform.SetParent(holder.transform, true);
                    lb = Studio.GetRendererBounds(log);
                    // Scales the holder non-uniformly so the log spans len along x and 2·rad in y
                    // and z; the 0.01 floor avoids dividing by zero.
                    holder.transform.localScale = new Vector3(
                        len / Mathf.Max(0.01f, lb.size.x),
                        rad * 2f / Mathf.Max(0.01f, lb.size.y),
                        rad * 2f / Mathf.Max(0.01f, lb.size.z));

                    r.Syms = new SpriteRenderer[DrumSyms];
                    // Symbols are spaced 45° around the x axis just outside the radius (1.04·rad)
                    // toward −z, so at drum angle 0 symbol 0 faces the camera side.
                    float pitch = 360f / DrumSyms;
                    for (int k = 0; k < DrumSyms; k++)
                    {
                        GameObject sym = new GameObject("Sym" + k) { layer = Studio.Layer };
                        sym.transform.SetParent(r.Pivot.transform, false);
                        Quaternion q = Quaternion.Euler(k * pitch, 0f, 0f);
                        sym.transform.localRotation = q;
                        sym.transform.localPosition = q * new Vector3(0f, 0f, -(rad * 1.04f));
                        SpriteRenderer sr = sym.AddComponent<SpriteRenderer>();
                        SetSym(sr, RandomSymbol(), size);
                        r.Syms[k] = sr;
                    }
                    // Each drum starts with symbol 0 at the front.
                    r.Angle = r.A0 = r.A1 = 0f;
                    r.Front = 0;
                    ApplyDrum(r);
                    // Grows the camera frame to include the drum, with 10% extra height.
                    frame.Encapsulate(new Bounds(center, new Vector3(len, rad * 2.2f, rad * 2f)));
                }
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Yemek çarkı kütük makaraları kurulamadı, düz makara: " + ex.Message);
                // Removes the drum pivots so the reels fall back to the plain 2D strips.
                foreach (Reel r in _reels)
                {
                    if (r.Pivot != null) Destroy(r.Pivot);
                    r.Pivot = null;
                    r.Syms = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Turns each 2D reel frame into an overlay on its drum. The drum's front face, spanning
        /// its full length and ±0.38 of its radius, is projected to UI to size the frame. The
        /// strip, the shading and the mask are hidden, and a gold border is attached for win
        /// highlighting.
        /// </summary>
        void PlaceReelFrames()
        {
            foreach (Reel r in _reels)
            {
                if (r.Pivot == null) continue;
                Vector3 p = r.Pivot.transform.position;
                float hw = DrumLen * _stump.SurfaceSize.x * 0.5f;
                float rad = DrumRadius * _stump.SurfaceSize.x;
                Vector2 a = _studio.WorldToUI(p + new Vector3(-hw, -rad * 0.38f, -rad));
                Vector2 b = _studio.WorldToUI(p + new Vector3(hw, rad * 0.38f, -rad));
                r.Frame.anchoredPosition = (a + b) / 2;
                r.Frame.sizeDelta = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
                Image frm = r.Frame.GetComponent<Image>();
                if (frm != null) { frm.color = new Color(0, 0, 0, 0); frm.raycastTarget = false; }
                // Moved to last sibling so the border draws over the studio image.
                r.Frame.SetAsLastSibling();

                RectMask2D m = r.Frame.GetComponent<RectMask2D>();
                if (m != null) m.enabled = false;
                r.Content.gameObject.SetActive(false);
                foreach (Transform c in r.Frame)
                {
                    if (c != r.Content) c.gameObject.SetActive(false);
                }
                r.Win.enabled = false;

                // An existing border is reused rather than rebuilt.
                if (r.Border == null) r.Border = MakeBorder(r.Frame);
            }

            if (_payline != null)
            {
                RectTransform l = _reels[0].Frame, r = _reels[2].Frame;
                float left = l.anchoredPosition.x - l.sizeDelta.x / 2;
                float right = r.anchoredPosition.x + r.sizeDelta.x / 2;
                // The payline spans the outer frame edges at reel 0's height.
                _payline.anchoredPosition = new Vector2((left + right) / 2, l.anchoredPosition.y);
                // Widened by 10 as extra margin past the outer frames.
                _payline.sizeDelta = new Vector2(right - left + 10f, 2f);
                _payline.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Builds four 3-unit gold strips (top, bottom, left, right) inside a rect that extends 4
        /// units past the frame on each side. Each strip is pivoted on its fixed edge so it lies
        /// inside that rect, and the group starts hidden until SetWin shows it.
        /// </summary>
        static GameObject MakeBorder(RectTransform frame)
        {
            GameObject root = new GameObject("WinBorder", typeof(RectTransform));
            root.transform.SetParent(frame, false);
            RectTransform br = (RectTransform)root.transform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = new Vector2(-4, -4); br.offsetMax = new Vector2(4, 4);
            Vector2[] anchor = { new Vector2(0, 1), new Vector2(0, 0), new Vector2(0, 0), new Vector2(1, 0) };
            Vector2[] anchor2 = { new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            Vector2[] size = { new Vector2(0, 3), new Vector2(0, 3), new Vector2(3, 0), new Vector2(3, 0) };
            for (int i = 0; i < 4; i++)
            {
                GameObject edge = new GameObject("Edge" + i, typeof(RectTransform), typeof(Image));
                edge.transform.SetParent(root.transform, false);
                RectTransform er = (RectTransform)edge.transform;
                er.anchorMin = anchor[i];
                er.anchorMax = anchor2[i];
                er.pivot = new Vector2(anchor[i].x == anchor2[i].x ? anchor[i].x : 0.5f, anchor[i].y == anchor2[i].y ? anchor[i].y : 0.5f);
                er.sizeDelta = size[i];
                er.anchoredPosition = Vector2.zero;
                Image img = edge.GetComponent<Image>();
                img.color = Gold;
                img.raycastTarget = false;
            }
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// In drum mode the border marks a win and the outline stays off; otherwise the Outline
        /// does. Tick reads IsWin to decide which icons pulse.
        /// </summary>
        void SetWin(Reel r, bool on)
        {
            r.IsWin = on;
            if (r.Border != null)
            {
                r.Win.enabled = false;
                r.Border.SetActive(on);
            }
            else
            {
                r.Win.enabled = on;
            }
        }

        /// <summary>
        /// Squash uses sq = lerp(0.45, 1, k²) for the height and widens x and z by 30% of the loss,
        /// so k = 0 gives 0.45 height and 1.165 width. The position keeps the disc's bottom on the
        /// surface.
        /// </summary>
        void ApplyHammer()
        {
            if (_hammerPivot != null)
            {
                _hammerPivot.transform.localRotation = Quaternion.Euler(0f, 0f, _raiseSign * _angle);
            }
            if (_button != null && _button.Root != null)
            {
                float k = Mathf.Clamp01(_squashT);
                float sq = k < 1f ? Mathf.Lerp(0.45f, 1f, k * k) : 1f;
                _button.Root.transform.localScale = new Vector3(
                    _buttonScale.x * (1f + (1f - sq) * 0.3f), _buttonScale.y * sq, _buttonScale.z * (1f + (1f - sq) * 0.3f));
                _button.Root.transform.position = _buttonTop - Vector3.up * (_buttonScale.y * 2f) + Vector3.up * (_buttonScale.y * sq);
            }
        }

        /// <summary>
        /// Can run more than once, since each reference is nulled after it is destroyed; errors
        /// thrown by the studio's own disposal are swallowed.
        /// </summary>
        void Dispose3D()
        {
            if (_hammerPivot != null) Destroy(_hammerPivot);
            _hammerPivot = null;
            foreach (Reel r in _reels)
            {
                if (r == null) continue;
                if (r.Pivot != null) Destroy(r.Pivot);
                r.Pivot = null;
                r.Syms = null;
            }
            _drums3D = false;
            if (_studio != null)
            {
                try { _studio.Dispose(); } catch { }
            }
            _studio = null;
            _has3D = false;
        }

        /// <summary>
        /// Stretches each label to its button's full rect and centres the text.
        /// </summary>
        static void CenterText(Button b)
        {
            foreach (Text t in b.GetComponentsInChildren<Text>())
            {
                t.alignment = TextAnchor.MiddleCenter;
                RectTransform rt = (RectTransform)t.transform;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Stacks 30 icons downward, 92 apart, inside a masked 120×190 frame. Dark bars at ±73
        /// shade the top and bottom so the middle row reads as the payline row.
        /// </summary>
        Reel MakeReel(Transform parent, Vector2 pos)
        {
            GameObject frame = UIFactory.CreateImage(parent, new Color(0.04f, 0.03f, 0.02f, 1f), new Vector2(ReelW, ReelH), pos);
            frame.AddComponent<RectMask2D>();
            Reel r = new Reel { Frame = (RectTransform)frame.transform };
            r.Win = frame.AddComponent<Outline>();
            r.Win.effectDistance = new Vector2(4, -4);
            r.Win.effectColor = Gold;
            r.Win.enabled = false;

            GameObject strip = new GameObject("Strip", typeof(RectTransform));
            strip.transform.SetParent(frame.transform, false);
            r.Content = (RectTransform)strip.transform;
            r.Content.sizeDelta = Vector2.zero;
            for (int i = 0; i < StripLen; i++)
            {
                Image icon = UIFactory.CreateIcon(strip.transform, null, new Vector2(IconSize, IconSize), new Vector2(0, -i * Step));
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                r.Icons.Add(icon);
            }
            foreach (float y in new float[] { 73f, -73f })
            {
                UIFactory.CreateImage(frame.transform, new Color(0, 0, 0, 0.55f), new Vector2(ReelW, 44), new Vector2(0, y))
                    .GetComponent<Image>().raycastTarget = false;
            }
            return r;
        }

        /// <summary>
        /// Clamps the index, loads the offer and prize dish lists, and clears the tray and result.
        /// It also refills every reel with idle random symbols scrolled back to the top.
        /// </summary>
        void SelectTier(int i)
        {
            _tier = Mathf.Clamp(i, 0, _open.Count - 1);
            TierDef d = _open[_tier];
            _payFoods = FoodCatalog.Of(d.Pay);
            _prizeFoods = FoodCatalog.Of(d.Prize);
            _tierText.text = "<color=#FFD24A>" + Biomes.Name(d.Pay) + "</color>  →  <color=#8CF07A>" + Biomes.Name(d.Prize) + "</color>";
            _tray.Clear();
            _result.text = "";
            foreach (Reel r in _reels)
            {
                SetWin(r, false);
                FillStrip(r, null, false);
                r.Content.anchoredPosition = Vector2.zero;
            }
            Refresh();
        }

        /// <summary>
        /// Returns the inventory count minus this dish's tray entries, so queuing can never ask for
        /// more units than the player holds.
        /// </summary>
        int InInventory(ItemDrop d)
        {
            int n = _player.GetInventory().CountItems(d.m_itemData.m_shared.m_name, -1, true);
            foreach (ItemDrop t in _tray)
            {
                if (t == d) n--;
            }
            return n;
        }

        /// <summary>
        /// Rebuilds both the inventory grid and the tray from scratch on every call. The grid has 3
        /// columns 156 apart and rows 46 apart, and stops after 6 rows, which is 18 dishes.
        /// </summary>
        void Refresh()
        {
            foreach (Transform t in _invRoot) Destroy(t.gameObject);
            foreach (Transform t in _trayRoot) Destroy(t.gameObject);

            int col = 0, row = 0;
            foreach (ItemDrop food in _payFoods)
            {
                int have = InInventory(food);
                // A dish with nothing left to queue stays listed only while some of it sits in the
                // tray, and then as a disabled button.
                if (have <= 0 && !_tray.Contains(food)) continue;
                Button b = UIFactory.CreateButton(_invRoot,
                    Localization.instance.Localize(food.m_itemData.m_shared.m_name) + "  <color=#FFD24A>" + have + "</color>",
                    new Vector2(-150f + col * 156f, -row * 46f - 20f), new Vector2(150, 40), UIFactory.GetItemIcon(food), false);
                foreach (Text t in b.GetComponentsInChildren<Text>()) t.fontSize = 14;
                ItemDrop pick = food;
                b.interactable = have > 0 && _tray.Count < Cost && !_spinning;
                b.onClick.AddListener(() =>
                {
                    // Rechecks on click, since the counts may have changed after this button was
                    // built.
                    if (InInventory(pick) > 0 && _tray.Count < Cost)
                    {
                        _tray.Add(pick);
                        Refresh();
                    }
                });
                if (++col >= 3) { col = 0; row++; }
                if (row >= 6) break;
            }
            // Both counters stay at 0 only when no dish button was made.
            if (col == 0 && row == 0)
            {
                UIFactory.CreateText(_invRoot, L.T("gambleui.no_cooked_dishes_from"), 15, TextAnchor.MiddleLeft, new Color(1f, 0.6f, 0.5f), new Vector2(0, -20), new Vector2(420, 26));
            }

            float slot = 40f, gap = 6f;
            // Centres the tray slots; with Cost 9 the total width is 9·46 − 6 = 408, and the first
            // slot's centre is at −184.
            float total = Cost * (slot + gap) - gap;
            for (int i = 0; i < Cost; i++)
            {
                GameObject s = UIFactory.CreateImage(_trayRoot, UIFactory.PanelColor, new Vector2(slot, slot), new Vector2(-total / 2f + slot / 2f + i * (slot + gap), 0));
                UIFactory.StyleSlot(s);
                if (i < _tray.Count)
                {
                    UIFactory.CreateIcon(s.transform, UIFactory.GetItemIcon(_tray[i]), new Vector2(slot - 6, slot - 6), Vector2.zero).raycastTarget = false;
                }
            }
            _trayCount.text = L.T("gambleui.offer", _tray.Count, Cost);
            // The hammer is enabled only with a full tray, no spin running and at least one prize
            // dish to draw from.
            _hammerBtn.interactable = _tray.Count >= Cost && !_spinning && _prizeFoods.Count > 0;
            if (_hitLabel != null) _hitLabel.gameObject.SetActive(_hammerBtn.interactable);
        }

        /// <summary>
        /// Each pass picks uniformly among dishes still available after counting the tray, stopping
        /// when the tray is full, nothing is left or 200 picks are done. Rebuilding the list each
        /// pass keeps the counts exact.
        /// </summary>
        void AutoFill()
        {
            for (int n = 0; n < 200 && _tray.Count < Cost; n++)
            {
                List<ItemDrop> avail = new List<ItemDrop>();
                foreach (ItemDrop d in _payFoods)
                {
                    if (InInventory(d) > 0) avail.Add(d);
                }
                if (avail.Count == 0) break;
                _tray.Add(avail[UnityEngine.Random.Range(0, avail.Count)]);
            }
            Refresh();
        }

        /// <summary>
        /// Only starts the swing; Tick calls Spin when the swing ends, and Spin checks the
        /// inventory again then.
        /// </summary>
        void OnHammer()
        {
            if (_spinning || _swinging || _tray.Count < Cost || _prizeFoods.Count == 0) return;
            _swinging = true;
            _swingT = 0f;
        }

        /// <summary>
        /// Counts the needed units per dish and checks every one before removing any, so a failed
        /// check takes nothing and empties the tray. It then draws the outcome and restarts each
        /// reel.
        /// </summary>
        void Spin()
        {
            Inventory inv = _player.GetInventory();
            Dictionary<ItemDrop, int> need = new Dictionary<ItemDrop, int>();
            foreach (ItemDrop d in _tray)
            {
                need.TryGetValue(d, out int n);
                need[d] = n + 1;
            }
            foreach (KeyValuePair<ItemDrop, int> kv in need)
            {
                if (inv.CountItems(kv.Key.m_itemData.m_shared.m_name, -1, true) < kv.Value)
                {
                    _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    _tray.Clear();
                    Refresh();
                    return;
                }
            }
            foreach (KeyValuePair<ItemDrop, int> kv in need)
            {
                inv.RemoveItem(kv.Key.m_itemData.m_shared.m_name, kv.Value, -1, true);
            }
            _tray.Clear();

            List<KeyValuePair<ItemDrop, bool>> outcome = Outcome();
            for (int i = 0; i < 3; i++)
            {
                Reel r = _reels[i];
                SetWin(r, false);
                r.Final = outcome[i].Key;
                r.FinalPrize = outcome[i].Value;
                // Keeps the symbol now in view: icon 28 if the strip was scrolled (y > 1), else
                // icon 0. Copying it into slot 0 after the refill means the restart at y = 0 shows
                // no jump.
                Sprite shown = r.Icons[28].sprite != null && r.Content.anchoredPosition.y > 1f ? r.Icons[28].sprite : r.Icons[0].sprite;
                FillStrip(r, r.Final, true);
                r.Icons[0].sprite = shown;
                r.Icons[0].color = shown != null ? Color.white : Color.clear;
                r.Content.anchoredPosition = Vector2.zero;
                r.From = 0f;
                // Scrolls 28 × 92 = 2576 units so icon 28, which holds the final dish, lands in
                // view.
                r.To = 28 * Step;
                r.T = 0f;
                r.Dur = SpinDur + i * SpinStagger;
                // Resets any leftover win pulse on the landing icon.
                r.Icons[28].rectTransform.localScale = Vector3.one;
                if (_drums3D && r.Syms != null) StartDrum(r, i);
            }
            _result.text = "...";
            _result.color = Color.white;
            _spinning = true;
            Refresh();
        }

        /// <summary>
        /// Scales the sprite so its larger side equals _symWorld; passing a size also updates
        /// _symWorld. A null sprite is assigned without rescaling.
        /// </summary>
        void SetSym(SpriteRenderer sr, ItemDrop d, float size = 0f)
        {
            Sprite sp = d != null ? UIFactory.GetItemIcon(d) : null;
            sr.sprite = sp;
            if (size > 0f) _symWorld = SymSize * size;
            if (sp == null) return;
            float bw = Mathf.Max(sp.bounds.size.x, sp.bounds.size.y);
            sr.transform.localScale = Vector3.one * (_symWorld / Mathf.Max(0.001f, bw));
        }

        /// <summary>
        /// Restores a symbol to the normal size, undoing the win pulse.
        /// </summary>
        void RescaleSym(SpriteRenderer sr)
        {
            if (sr == null || sr.sprite == null) return;
            float bw = Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y);
            sr.transform.localScale = Vector3.one * (_symWorld / Mathf.Max(0.001f, bw));
        }

        static void ApplyDrum(Reel r)
        {
            if (r.Pivot != null) r.Pivot.transform.localRotation = Quaternion.Euler(r.Angle, 0f, 0f);
        }

        /// <summary>
        /// Finds the symbol nearest the front and targets the one 4 steps (180°) away, out of
        /// sight, swapping icons except within one step of the current front. The target is pushed
        /// down by 360° until it sits at least (2+i) turns below A0. For example, A0 = −90 (front
        /// 6, i 0) gives A1 = −990.
        /// </summary>
        void StartDrum(Reel r, int i)
        {
            float pitch = 360f / DrumSyms;
            int cur = Mathf.RoundToInt(-r.Angle / pitch);
            int cur8 = ((cur % DrumSyms) + DrumSyms) % DrumSyms;
            int front = (cur8 + 4) % DrumSyms;
            for (int k = 0; k < DrumSyms; k++)
            {
                bool near = Mathf.Min((k - cur8 + DrumSyms) % DrumSyms, (cur8 - k + DrumSyms) % DrumSyms) <= 1;
                if (!near)
                {
                    SetSym(r.Syms[k], k == front && r.Final != null ? r.Final : RandomSymbol());
                }
            }
            // The old front symbol is rescaled to drop any win pulse.
            if (r.Front >= 0 && r.Front < DrumSyms) RescaleSym(r.Syms[r.Front]);
            r.Front = front;
            r.A0 = r.Angle;
            float fa = -front * pitch;
            while (fa > r.A0 - 360f * (2f + i)) fa -= 360f;
            r.A1 = fa;
        }

        /// <summary>
        /// Fills each icon with a random dish, except that index 28 gets the final dish when one is
        /// given.
        /// </summary>
        void FillStrip(Reel r, ItemDrop final, bool spin)
        {
            for (int i = 0; i < r.Icons.Count; i++)
            {
                ItemDrop d = i == 28 && final != null ? final : RandomSymbol();
                r.Icons[i].sprite = d != null ? UIFactory.GetItemIcon(d) : null;
                r.Icons[i].color = d != null ? Color.white : Color.clear;
            }
            if (!spin && final == null && r.Icons.Count > 0)
            {
                ItemDrop g = RandomSymbol();
                r.Icons[0].sprite = g != null ? UIFactory.GetItemIcon(g) : null;
            }
        }

        /// <summary>
        /// Picks the prize or offer pool with equal chance, falling back to whichever one is
        /// non-empty; returns null when both are empty.
        /// </summary>
        ItemDrop RandomSymbol()
        {
            var pool = UnityEngine.Random.value < 0.5f && _prizeFoods.Count > 0 ? _prizeFoods : _payFoods;
            if (pool.Count == 0) pool = _prizeFoods.Count > 0 ? _prizeFoods : _payFoods;
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>
        /// These index directly, so callers must ensure the list is non-empty: OnHammer requires
        /// prize dishes, and Outcome draws offer dishes only when it has some.
        /// </summary>
        ItemDrop RandomPrize() => _prizeFoods[UnityEngine.Random.Range(0, _prizeFoods.Count)];
        ItemDrop RandomPay() => _payFoods[UnityEngine.Random.Range(0, _payFoods.Count)];

        /// <summary>
        /// One roll picks the band: below P3 is a prize triple, below P3 + P2 a prize pair,
        /// otherwise a loss. With the defaults, a roll of 0.1 gives a pair and 0.5 a loss.
        /// </summary>
        List<KeyValuePair<ItemDrop, bool>> Outcome()
        {
            List<KeyValuePair<ItemDrop, bool>> res = new List<KeyValuePair<ItemDrop, bool>>();
            float roll = UnityEngine.Random.value;
            if (roll < P3)
            {
                ItemDrop d = RandomPrize();
                for (int i = 0; i < 3; i++) res.Add(new KeyValuePair<ItemDrop, bool>(d, true));
                return res;
            }
            if (roll < P3 + P2)
            {
                ItemDrop pair = RandomPrize();
                res.Add(new KeyValuePair<ItemDrop, bool>(pair, true));
                res.Add(new KeyValuePair<ItemDrop, bool>(pair, true));
                KeyValuePair<ItemDrop, bool> third;
                int tries = 0;
                do
                {
                    // The third symbol is a prize or offer dish with equal chance, always a prize
                    // when there are no offer dishes. It is redrawn only while it matches the pair
                    // prize, up to 30 tries, after which the last draw stands.
                    bool prize = UnityEngine.Random.value < 0.5f || _payFoods.Count == 0;
                    List<ItemDrop> pool = prize ? _prizeFoods : _payFoods;
                    third = new KeyValuePair<ItemDrop, bool>(pool[UnityEngine.Random.Range(0, pool.Count)], prize);
                }
                while (third.Value && third.Key == pair && ++tries < 30);
                res.Add(third);
                return Shuffle(res);
            }

            // On a loss, until the first prize dish appears each draw has a 40% chance of being a
            // prize, so at most one prize appears unless no offer dishes exist, in which case
            // every draw is a prize.
            int prizes = 0;
            while (res.Count < 3)
            {
                if (_payFoods.Count == 0 || prizes == 0 && UnityEngine.Random.value < 0.4f)
                {
                    prizes++;
                    res.Add(new KeyValuePair<ItemDrop, bool>(RandomPrize(), true));
                }
                else
                {
                    res.Add(new KeyValuePair<ItemDrop, bool>(RandomPay(), false));
                }
            }
            // Three identical offer dishes are broken up by redrawing the third, as long as at
            // least two offer dishes exist.
            if (!res[0].Value && !res[1].Value && !res[2].Value
                && res[0].Key == res[1].Key && res[1].Key == res[2].Key && _payFoods.Count > 1)
            {
                ItemDrop other;
                do { other = RandomPay(); } while (other == res[0].Key);
                res[2] = new KeyValuePair<ItemDrop, bool>(other, false);
            }
            return Shuffle(res);
        }

        /// <summary>
        /// Fisher–Yates shuffle in place, so the matching reels land in random positions.
        /// </summary>
        static List<KeyValuePair<ItemDrop, bool>> Shuffle(List<KeyValuePair<ItemDrop, bool>> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                KeyValuePair<ItemDrop, bool> t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
            return list;
        }

        /// <summary>
        /// Counts matches among prize reels only; offer symbols never count. The first reel whose
        /// prize dish has the highest count wins. Two or more pay out that many units: three get
        /// gold text and a Golden effect per reel, two get green text, the pulse and a Good effect.
        /// </summary>
        void FinishSpin()
        {
            _spinning = false;
            ItemDrop best = null;
            int bestCount = 0;
            for (int i = 0; i < 3; i++)
            {
                if (!_reels[i].FinalPrize) continue;
                int n = 0;
                for (int j = 0; j < 3; j++)
                {
                    if (_reels[j].FinalPrize && _reels[j].Final == _reels[i].Final) n++;
                }
                if (n > bestCount)
                {
                    bestCount = n;
                    best = _reels[i].Final;
                }
            }

            if (bestCount >= 2 && best != null)
            {
                Give(best, bestCount);
                foreach (Reel r in _reels) SetWin(r, r.FinalPrize && r.Final == best);
                _result.text = bestCount + " × " + Localization.instance.Localize(best.m_itemData.m_shared.m_name) + "!";
                _result.color = bestCount >= 3 ? Gold : Good;
                _winCount = bestCount;
                _winPulse = 0f;
                foreach (Reel r in _reels)
                {
                    if (r.FinalPrize && r.Final == best && bestCount >= 3)
                    {
                        Juice.Golden(_panel.transform, r.Frame.anchoredPosition, UIFactory.GetItemIcon(best));
                    }
                }
                if (bestCount < 3)
                {
                    Juice.Good(_panel.transform, _result.rectTransform.anchoredPosition + new Vector2(0, 40), UIFactory.GetItemIcon(best), true);
                }
            }
            else
            {
                _winCount = 0;
                _result.text = L.T("gambleui.lost_haldor_keeps_food");
                _result.color = new Color(0.8f, 0.72f, 0.6f);
                Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
            }
            Refresh();
        }

        void Give(ItemDrop item, int amount)
        {
            // A null result from AddItem sends the prize to the fallback below, which spawns each
            // unit as a world drop near the player.
            if (_player.GetInventory().AddItem(item.gameObject.name, amount, 1, 0, _player.GetPlayerID(), _player.GetPlayerName(), new Vector2i(-1, -1), false, false, true) != null) return;
            for (int i = 0; i < amount; i++)
            {
                GameObject go = Instantiate(item.gameObject, _player.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                ItemDrop.OnCreateNew(go.GetComponent<ItemDrop>(), false);
            }
        }

        /// <summary>
        /// Any exception from Tick is logged and closes the wheel.
        /// </summary>
        void Update()
        {
            try
            {
                Tick(Time.deltaTime);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Yemek çarkı hatası, kapanıyor: " + ex);
                Close();
            }
        }

        /// <summary>
        /// Each frame it runs the close checks first, then particles, the swing, the squash, the
        /// win pulse and finally the reel motion.
        /// </summary>
        void Tick(float dt)
        {
            if (_hitLabel != null && _hitLabel.gameObject.activeSelf)
            {
                _hitLabel.transform.localScale = Vector3.one * (1f + 0.05f * Mathf.Sin(Time.time * 5f));
            }
            // Closes beyond 8 m, on death, or when the player or trader is gone; this check runs
            // even during a spin.
            if (_player == null || _player.IsDead() || _trader == null
                || Vector3.Distance(_player.transform.position, _trader.transform.position) > MaxDistance)
            {
                Close();
                return;
            }
            // Cancel and Escape are ignored while the reels are moving.
            if (!_spinning && (Safety.CancelPressed || Pad.KeyDown(KeyCode.Escape)))
            {
                Close();
                return;
            }

            _particles.Tick(dt);

            if (_swinging)
            {
                _swingT += dt;
                float total = RaiseTime + StrikeTime;
                // The hammer lifts from 20° to 75° during the raise, then drops from 75° to 0
                // during the strike; the 2D icon turns 0→55° and then 55→−25°.
                if (_swingT < RaiseTime)
                    _angle = Mathf.Lerp(RestRaise, MaxRaise, _swingT / RaiseTime);
                else
                    _angle = Mathf.Lerp(MaxRaise, 0f, Mathf.Clamp01((_swingT - RaiseTime) / StrikeTime));
                if (_hammerIcon != null)
                {
                    float z = _swingT < RaiseTime ? 55f * _swingT / RaiseTime : Mathf.Lerp(55f, -25f, (_swingT - RaiseTime) / StrikeTime);
                    _hammerIcon.localRotation = Quaternion.Euler(0f, 0f, z);
                }
                if (_swingT >= total)
                {
                    _swinging = false;
                    _squashT = 0f;
                    if (_hammerIcon != null) _hammerIcon.localRotation = Quaternion.identity;
                    // The impact effect appears at the 3D button top projected to UI, or at the 2D
                    // button's position.
                    Vector2 at = _has3D && _studio != null ? _studio.WorldToUI(_buttonTop) : ((RectTransform)_hammerBtn.transform).anchoredPosition;
                    GameObject hg = Studio.FindItemPrefab("Hammer", "hammer");
                    Juice.Golden(_panel.transform, at, hg != null ? UIFactory.GetItemIcon(hg.GetComponent<ItemDrop>()) : null);
                    Sfx.Play(SfxKind.Thud, 0.7f, 0.08f);
                    Spin();
                }
            }
            else
            {
                // Returns to rest at 160°/s, so 0 to 20 takes 0.125 s.
                _angle = Mathf.MoveTowards(_angle, RestRaise, dt * 160f);
            }
            if (_squashT < 1f) _squashT = Mathf.Min(1f, _squashT + dt / 0.25f);
            ApplyHammer();

            if (!_spinning && _winCount == 2)
            {
                _winPulse += dt;
                // Grows from 1 to 1.25 over 0.2 s, then wobbles by ±0.05 at 8 rad/s.
                float s = Mathf.Lerp(1f, WinScale, Mathf.Clamp01(_winPulse / 0.2f)) + 0.05f * Mathf.Sin(_winPulse * 8f);
                foreach (Reel r in _reels)
                {
                    if (!r.IsWin) continue;
                    r.Icons[28].rectTransform.localScale = Vector3.one * s;
                    if (_drums3D && r.Syms != null && r.Front >= 0)
                    {
                        SpriteRenderer sr = r.Syms[r.Front];
                        if (sr.sprite != null)
                        {
                            float bw = Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y);
                            sr.transform.localScale = Vector3.one * (_symWorld * s / Mathf.Max(0.001f, bw));
                        }
                    }
                }
            }

            if (_spinning)
            {
                bool moving = false;
                foreach (Reel r in _reels)
                {
                    if (r.T >= 1f) continue;
                    r.T = Mathf.Min(1f, r.T + dt / r.Dur);
                    // Ease-out cubic: at T = 0.5, e = 1 − 0.5³ = 0.875.
                    float e = 1f - Mathf.Pow(1f - r.T, 3f);
                    r.Content.anchoredPosition = new Vector2(0f, Mathf.Lerp(r.From, r.To, e));
                    if (_drums3D && r.Pivot != null)
                    {
                        r.Angle = Mathf.Lerp(r.A0, r.A1, e);
                        ApplyDrum(r);
                        float pitch = 360f / DrumSyms;
                        for (int k = 0; k < DrumSyms; k++)
                        {
                            // A symbol more than one step from the target front and turned more
                            // than about 127° from the camera (cos < −0.6) gets a new random icon
                            // with a 15% chance each frame, so faces change only out of sight.
                            if (Mathf.Min((k - r.Front + DrumSyms) % DrumSyms, (r.Front - k + DrumSyms) % DrumSyms) > 1
                                && Mathf.Cos((k * pitch + r.Angle) * Mathf.Deg2Rad) < -0.6f
                                && UnityEngine.Random.value < 0.15f)
                            {
                                SetSym(r.Syms[k], RandomSymbol());
                            }
                        }
                    }
                    // Plays once per reel, on the frame its T reaches 1.
                    if (r.T >= 1f) Sfx.Play(SfxKind.Wood, 0.5f, 0.08f);
                    moving = true;
                }
                // FinishSpin runs on the first frame in which every reel has already finished.
                if (!moving) FinishSpin();
            }
        }

        /// <summary>
        /// Tears down 3D before releasing input, and clears the instance before destroying the
        /// object.
        /// </summary>
        void Close()
        {
            Dispose3D();
            GUIManager.BlockInput(false);
            if (_instance == this) _instance = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction that bypasses Close, so input is not left blocked.
        /// </summary>
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Takes over only a tap interaction (not a hold) on the haldor trader by the local player
        /// while the minigame key is held. When the perk is locked it shows progress instead.
        /// Returning false skips the original method with a result of true, and any exception falls
        /// back to the original.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "Interact")]
        static class TraderInteractPatch
        {
            static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
            {
                try
                {
                    if (hold || !Enabled || !Plugin.IsMinigameKeyHeld() || !IsHaldor(__instance)) return true;
                    Player player = character as Player;
                    if (player == null || player != Player.m_localPlayer) return true;
                    if (!GeneralMastery.Unlocked(GeneralPerk.Gamble))
                    {
                        int need = GeneralMastery.Need(GeneralPerk.Gamble);
                        player.Message(MessageHud.MessageType.Center,
                            L.T("gambleui.haldor_re_not_ready", need, "Chef's Kiss", Mathf.Min(GeneralMastery.TotalKiss, need)));
                        __result = true;
                        return false;
                    }
                    Show(__instance, player);
                    __result = true;
                    return false;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] Haldor yaması: " + ex.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Appends the key hint for the wheel to the trader's hover text, adding a locked note
        /// until the perk unlocks; errors leave the text unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "GetHoverText")]
        static class TraderHoverPatch
        {
            static void Postfix(Trader __instance, ref string __result)
            {
                try
                {
                    if (!Enabled || !IsHaldor(__instance)) return;
                    bool unlocked = GeneralMastery.Unlocked(GeneralPerk.Gamble);
                    __result += Localization.instance.Localize("\n[<color=yellow><b>" + Plugin.GetKeyLabel() + " + $KEY_Use</b></color>] "
                        + L.T("gambleui.food_wheel") + (unlocked ? "" : " " + L.T("gambleui.locked")));
                }
                catch
                {
                }
            }
        }
    }
}
