/*
 * Runs a drag-and-drop step in which the player drops prepared ingredients into a cauldron in the
 * order held by the step list, against a countdown, and the first wrong drop fails the step. Build
 * creates the UI. When both a studio and a scene are supplied, it also sets up a 3D pot view, and
 * if possible a 3D serving tray of ingredient models; otherwise a 2D pot sprite and an icon tray
 * are used. Each Tick maps the mouse, advances fall, splash, tray and hover animations, runs the
 * timer and dragging once Begin has been called, and on release inside the elliptical drop zone
 * calls TryAdd. TryAdd either advances the order and scores, or records a mistake that ends the
 * step through Finish. GhostTick and GhostEnd drive a demo hand, and Dispose re-enables hidden
 * cauldron renderers, removes the studio props this step added and destroys the UI root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public class CauldronAssembleStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Mistake count at which TryAdd calls Finish(false); with 1, a single out-of-order drop
        /// ends the step.
        /// </summary>
        const int MaxMistakes = 1;
        /// <summary>
        /// Downward camera pitch in degrees, used by ShotAt for both camera shots.
        /// </summary>
        const float CameraPitch = 70f;
        /// <summary>
        /// Multiple of the pot radius that sets the camera span around the mouth and the gap
        /// between the pot and the 3D tray.
        /// </summary>
        const float RingOuter = 1.5f;
        const float ViewMargin = 1.25f;
        const float CameraBlend = 0.6f;
        /// <summary>
        /// Factor applied to the projected mouth radii, both for the drawn drop-zone disc and for
        /// the InDropZone hit test, so the visible zone and the accepted area match.
        /// </summary>
        const float DropZoneScale = 1.35f;
        /// <summary>
        /// Seconds a dropped ingredient takes to travel from its start point into the pot in
        /// UpdateFallers.
        /// </summary>
        const float FallTime = 0.4f;
        /// <summary>
        /// The 3D tray's larger horizontal extent is scaled to the pot radius times this factor.
        /// </summary>
        const float TrayLengthFactor = 3f;
        const float TrayLift = 0.9f;
        /// <summary>
        /// Up to this many ingredients are laid in one column on the 3D tray; more ingredients use
        /// two columns.
        /// </summary>
        const int TrayMaxRows = 3;
        const float CarrotBoost = 1.6f;
        const float BarleyBoost = 1.9f;
        /// <summary>
        /// Fraction of a 3D tray cell that an ingredient's larger horizontal extent fills before
        /// SizeBoost is applied.
        /// </summary>
        const float ItemFill = 0.7f;
        /// <summary>
        /// Height above the mouth, in pot radii, of the horizontal plane a dragged 3D item follows.
        /// </summary>
        const float DragLift = 0.9f;
        /// <summary>
        /// Rate of the exponential ease that pulls a returning 3D item back to its home point.
        /// </summary>
        const float ReturnSpeed = 12f;
        /// <summary>
        /// Side of the square UI play area; the larger value is used when the 3D tray is shown, to
        /// fit the tray beside the pot.
        /// </summary>
        const float AreaSize = 380f;
        const float AreaSize3DTray = 420f;
        const float AreaY = 0f;
        /// <summary>
        /// Center of the 2D tray panel in root UI coordinates, left of and below the pot.
        /// </summary>
        const float TrayX = -440f;
        const float TrayY = -110f;
        const float IconSize = 64f;
        const float StripIcon = 38f;
        const float HoverScale = 1.35f;
        const float HoverSpeed = 14f;
        const float HoverLabelGap = 14f;

        readonly Studio _studio;
        readonly CauldronScene _scene;
        readonly Sprite _cauldron2D;
        /// <summary>
        /// _use3D is set when both a studio and a scene exist; _tray3D is set only when SetupTray
        /// succeeds, so a 3D pot can still come with a 2D icon tray.
        /// </summary>
        bool _use3D;
        bool _tray3D;

        /// <summary>
        /// World-space center of the cauldron mouth; _potRadius is its radius, clamped to at least
        /// 0.05.
        /// </summary>
        Vector3 _mouth;
        float _potRadius;
        StudioProp _trayProp;
        Bounds _trayBounds;

        GameObject _root;
        RectTransform _rootRT;
        ResultMarks _marks;
        Image _dropZone;
        /// <summary>
        /// Center of the drop zone in root UI coordinates; together with _ax and _by it defines the
        /// ellipse that InDropZone tests.
        /// </summary>
        Vector2 _center;
        float _areaSize = AreaSize;
        /// <summary>
        /// Cauldron renderers disabled by HideAboveMouth; Dispose re-enables them.
        /// </summary>
        readonly List<Renderer> _hiddenAbove = new List<Renderer>();
        float _ax = 100f, _by = 100f;   // Ellipsin yarýçaplarý
        Text _info;
        Text _message;
        HudBar _clock;

        Text _hoverLabel;
        TrayItem _hover;
        /// <summary>
        /// One entry per ingredient; entries stay in the list after being dropped and are skipped
        /// through InPot.
        /// </summary>
        readonly List<TrayItem> _tray = new List<TrayItem>();
        /// <summary>
        /// One strip slot and one text mark per entry of _order, indexed by order position, so
        /// _next is also the next slot to fill.
        /// </summary>
        readonly List<Image> _stripSlots = new List<Image>();
        readonly List<Text> _stripMarks = new List<Text>();

        /// <summary>
        /// Active falling ingredients and splash droplets; both lists are updated backwards each
        /// Tick and entries removed when done.
        /// </summary>
        readonly List<Faller> _fallers = new List<Faller>();
        readonly List<Drop> _drops = new List<Drop>();

        /// <summary>
        /// The required sequence. TryAdd compares definitions by reference against _order[_next].
        /// </summary>
        readonly List<CauldronStepDef> _order;
        float _timeLeft = TimeLimit;
        /// <summary>
        /// Largest gap in seconds between two correct drops (or since the start) that still earns
        /// the full point.
        /// </summary>
        static float GoldPace => Tier.Time(2.2f);
        /// <summary>
        /// Value of _timeLeft at the last correct drop, starting at the full limit, used to measure
        /// the gap for gold scoring.
        /// </summary>
        float _lastLeft = TimeLimit;
        /// <summary>
        /// Negative while inactive. It is set to 0.6 after the final correct drop, and Finish(true)
        /// runs once it counts below zero; while it is pending, running out of time cannot fail the
        /// step.
        /// </summary>
        float _endDelay = -1f;
        bool _running, _finished, _success;
        int _next, _mistakes;
        float _score;
        /// <summary>
        /// _messageT is the remaining display time of _message; _shakeT is the remaining drop-zone
        /// shake time.
        /// </summary>
        float _messageT;
        float _shakeT;

        TrayItem _drag;
        /// <summary>
        /// Item the demo is currently carrying; kept so it can be put back home when the demo
        /// switches items or ends.
        /// </summary>
        TrayItem _ghostItem;
        /// <summary>
        /// Mouse position in _rootRT local UI coordinates, refreshed at the start of each Tick.
        /// </summary>
        Vector2 _mouse;

        static float TimeLimit => Easy.F(Tier.Time(12f), 120f);

        public CauldronAssembleStep(List<CauldronStepDef> order, Studio studio, CauldronScene scene, Sprite cauldron2D)
        {
            // A null order becomes an empty list, which gives no tray items, no strip slots and
            // zero MaxPoints.
            _order = order ?? new List<CauldronStepDef>();
            _studio = studio;
            _scene = scene;
            _cauldron2D = cauldron2D;
        }

        /// <summary>
        /// Vertical position of the progress strip, 22 units below the bottom edge of the play
        /// area.
        /// </summary>
        float StripY => -_areaSize / 2f - 22f;

        /// <summary>
        /// Demo animation. Every 2.3 seconds it takes the next item still on the tray, cycling
        /// through them by cycle index. It first moves the hand in from a (40,-40) offset until the
        /// 0.5 mark, then carries the item toward the drop point until 1.6, and then rests the hand
        /// on the drop point with the item back home. For example, at sub = 1.05 the value of pour
        /// is 0.5.
        /// </summary>
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;
            const float Period = 2.3f;
            int cycle = Mathf.FloorToInt(t / Period);
            float sub = GhostHand.Loop(t, Period);
            List<TrayItem> left = _tray.FindAll(x => !x.InPot);
            // Nothing is left to demonstrate once every item is in the pot.
            if (left.Count == 0) return;

            TrayItem item = left[cycle % left.Count];
            // When the cycle moves to another item, the previous one is first put back home so it
            // is not left halfway to the pot.
            if (item != _ghostItem)
            {
                RestoreGhostItem();
                _ghostItem = item;
            }
            // Start point of the hand: the 3D item's home center projected to UI, or the 2D icon's
            // home position.
            Vector2 rect = _tray3D && item.Prop != null ? _studio.WorldToUI(item.HomeCenter) : item.Home;
            Vector2 drop = _center;
            Vector2 p;
            bool holding = false;
            float pour = 0f;
            if (sub < 0.5f)
            {
                // The offset shrinks linearly to zero, so at sub 0.25 the hand is at rect plus
                // (20,-20).
                p = rect + new Vector2(40f, -40f) * (1f - sub / 0.5f);
            }
            else if (sub < 1.6f)
            {
                holding = true;
                // pour runs from 0 to 1 over the 1.1 second carry phase.
                pour = (sub - 0.5f) / 1.1f;
                p = GhostHand.Ease(rect, drop, pour);
            }
            else
            {
                p = drop;
                pour = 1f;
            }
            if (_tray3D && item.Prop != null)
            {
                // The 3D item is aimed 0.9 pot radii above the mouth and moved with smoothstep
                // easing, pour²(3−2·pour); for example, pour 0.25 gives 0.15625 of the way.
                Vector3 mouth = new Vector3(_mouth.x, _mouth.y + _potRadius * 0.9f, _mouth.z);
                SetCenter(item.Prop, holding
                    ? Vector3.Lerp(item.HomeCenter, mouth, pour * pour * (3f - 2f * pour))
                    : item.HomeCenter);
            }
            else if (item.Rect != null)
            {
                // Outside the carry phase the 2D icon sits at home, so the phase wrap-around snaps
                // it back.
                item.Rect.anchoredPosition = holding ? p : item.Home;
            }
            hand.Set(_rootRT, p, holding);
        }

        /// <summary>
        /// Clears _ghostItem first. It then returns the item to its 3D home center or 2D home
        /// position, unless the item has already gone into the pot.
        /// </summary>
        void RestoreGhostItem()
        {
            TrayItem item = _ghostItem;
            _ghostItem = null;
            if (item == null || item.InPot) return;
            if (_tray3D && item.Prop != null) { SetCenter(item.Prop, item.HomeCenter); return; }
            if (item.Rect != null) item.Rect.anchoredPosition = item.Home;
        }

        public void GhostEnd()
        {
            RestoreGhostItem();
        }

        /// <summary>
        /// Creates the UI root and the scene. The tray is laid out from a Fisher–Yates shuffled
        /// copy of the order, so placement is random while _order keeps the required sequence.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("CauldronAssembleStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRT = (RectTransform)_root.transform;

            List<CauldronStepDef> shuffled = new List<CauldronStepDef>(_order);
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                CauldronStepDef tmp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = tmp;
            }

            _use3D = _studio != null && _scene != null;
            if (_use3D)
            {
                _scene.SetVisible(true);
                _mouth = _scene.MouthCenter;
                // The radius is clamped so that the later divisions and offsets based on it stay
                // non-zero.
                _potRadius = Mathf.Max(0.05f, _scene.MouthRadius);
                // If the 3D tray cannot be built, SetupTray has already removed its props, and the
                // 2D tray is built further below while the pot stays 3D.
                _tray3D = SetupTray(shuffled);
                _areaSize = _tray3D ? AreaSize3DTray : AreaSize;
                _studio.SetArea(new Vector2(_areaSize, _areaSize), new Vector2(0f, AreaY));
                _studio.SetShot(_tray3D ? MakeTrayShot() : MakePotShot(), CameraBlend);
                _studio.Show();
                // HideAboveMouth and UpdateEllipse both use _mouth and _potRadius, which are set
                // just above.
                HideAboveMouth();
                UpdateEllipse();
            }
            else
            {
                // Kamera verilmedi: eski 2D çukuru tekrar kullanýlýyor.
                Image cauldron = UIFactory.CreateIcon(_root.transform, _cauldron2D, new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
                cauldron.raycastTarget = false;
                _center = new Vector2(0f, AreaY);
                // Both radii of the 2D zone are 380 × 0.5 × 0.6 = 114 UI units.
                _ax = _by = AreaSize * 0.5f * 0.6f;
            }

            // The disc is drawn at the same scaled size InDropZone accepts; for example, radii of
            // 114 give a 307.8 unit disc.
            GameObject zoneObj = UIFactory.CreateImage(_root.transform, new Color(1f, 1f, 1f, 0.08f),
                new Vector2(_ax * 2f * DropZoneScale, _by * 2f * DropZoneScale), _center);
            _dropZone = zoneObj.GetComponent<Image>();
            _dropZone.sprite = DiscSprite;
            _dropZone.raycastTarget = false;

            if (_tray3D)
            {
                // The tray label is placed above the far edge of the 3D tray, projected from world
                // to UI.
                Vector2 tp = _studio.WorldToUI(new Vector3(_trayBounds.center.x, _trayBounds.max.y, _trayBounds.max.z));
                UIFactory.CreateText(_root.transform, L.T("cauldronassemble.prepared_ingredients"),
                    16, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.85f), tp + new Vector2(0f, 22f),
                    new Vector2(240f, 24f));
            }
            else Build2DTray(shuffled);

            // Total strip width for n 38-unit icons with 12-unit gaps; for example, 4 steps give 4
            // × 50 − 12 = 188, and the first slot center is at −94 + 19 = −75.
            float stripWidth = _order.Count * (StripIcon + 12f) - 12f;
            for (int i = 0; i < _order.Count; i++)
            {
                float x = -stripWidth / 2f + StripIcon / 2f + i * (StripIcon + 12f);
                GameObject frame = UIFactory.CreateImage(_root.transform, new Color(0f, 0f, 0f, 0.45f),
                    new Vector2(44f, 44f), new Vector2(x, StripY));
                UIFactory.StyleSlot(frame);
                Image slot = UIFactory.CreateIcon(_root.transform, null, new Vector2(StripIcon, StripIcon), new Vector2(x, StripY));
                _stripSlots.Add(slot);
                _stripMarks.Add(UIFactory.CreateText(_root.transform, "", 16, TextAnchor.MiddleCenter,
                    new Color(1f, 1f, 1f, 0.6f), new Vector2(x, StripY), new Vector2(48f, 24f)));
            }

            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, StripY - 33f), new Vector2(480f, 30f));
            _clock = new HudBar(_root.transform, new Vector2(0f, AreaY + _areaSize / 2f + 18f), 300f, 12f,
                HudBar.GoodFill).AddClock();
            _message = UIFactory.CreateText(_root.transform, "", 22, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, AreaY + _areaSize / 2f - 20f), new Vector2(480f, 30f));
            _message.fontStyle = FontStyle.Bold;

            EnsureHoverLabel();
            UpdateInfo();
        }

        /// <summary>
        /// Lays icons out in rows of up to three columns, each row centered on TrayX, 80 units
        /// apart horizontally and 78 apart vertically. For example, with 5 items the first row sits
        /// at TrayX −80, 0 and +80, and the second row has two items at TrayX −40 and +40.
        /// </summary>
        void Build2DTray(List<CauldronStepDef> shuffled)
        {
            GameObject panel = UIFactory.CreateImage(_root.transform, new Color(0.42f, 0.30f, 0.18f, 0.85f),
                new Vector2(280f, 190f), new Vector2(TrayX, TrayY));
            UIFactory.AddOutline(panel, UIFactory.BorderColor);
            UIFactory.CreateText(_root.transform, L.T("cauldronassemble.prepared_ingredients"), 16, TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.8f), new Vector2(TrayX, TrayY + 80f), new Vector2(260f, 24f));
            int cols = Mathf.Min(3, Mathf.Max(1, shuffled.Count));
            for (int i = 0; i < shuffled.Count; i++)
            {
                int row = i / cols;
                int col = i % cols;
                int rowCount = Mathf.Min(cols, shuffled.Count - row * cols);
                float x = TrayX + (col - (rowCount - 1) * 0.5f) * (IconSize + 16f);
                float y = TrayY + 30f - row * (IconSize + 14f);
                Image icon = UIFactory.CreateIcon(_root.transform, shuffled[i].Icon, new Vector2(IconSize, IconSize), new Vector2(x, y));
                // An ingredient without an icon still gets a visible tinted square.
                if (shuffled[i].Icon == null)
                {
                    icon.color = new Color(0.8f, 0.6f, 0.3f, 1f);
                }
                _tray.Add(new TrayItem { Def = shuffled[i], Rect = (RectTransform)icon.transform, Home = new Vector2(x, y) });
            }
        }

        /// <summary>
        /// Builds the 3D tray. It lays the tray prefab flat, scales it, turns its long side along
        /// z, and sets it beside the pot. It then places one scaled model per ingredient in one or
        /// two columns. Any failure removes every prop added so far and clears _tray, so Build
        /// falls back to the 2D tray.
        /// </summary>
        bool SetupTray(List<CauldronStepDef> shuffled)
        {
            GameObject prefab = FindTrayPrefab();
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Servis tepsisi bulunamadı, tepsi 2D olacak");
                return false;
            }

            float length = _potRadius * TrayLengthFactor;
            // The tray is spawned two units above the mouth and only afterwards moved to its final
            // place by SetBottomCenter.
            _trayProp = _studio.AddPrefab(prefab, _studio.ToLocal(_mouth + Vector3.up * 2f), Quaternion.identity, "ServingTray");
            if (_trayProp == null) return false;
            if (!LayFlatAndFit(_trayProp, length)) return RemoveTrayAndFail();
            Bounds tb = _trayProp.GetBounds();
            // Turns the tray 90° about the vertical axis when it is wider in x than in z, so its
            // long side runs along z.
            if (tb.size.x > tb.size.z)
            {
                _trayProp.Root.transform.rotation = Quaternion.Euler(0f, 90f, 0f) * _trayProp.Root.transform.rotation;
            }
            tb = _trayProp.GetBounds();
            // The tray is set left of the pot by the ring span, plus half the tray width, plus 0.2
            // radius, with its bottom 0.8 radius above the mouth. For example, radius 0.5 and
            // width 1.5 give an x offset of −1.6 and a lift of 0.4.
            Vector3 point = _mouth + new Vector3(-(_potRadius * RingOuter + tb.size.x * 0.5f + _potRadius * 0.2f),
                -_potRadius * 0.1f + _potRadius * TrayLift, 0f);
            SetBottomCenter(_trayProp, point);
            _trayBounds = _trayProp.GetBounds();
            Log.Info("[ChefsKiss] Servis tepsisi stüdyoya kondu: " + prefab.name);

            int total = shuffled.Count;
            // Example: 5 ingredients give 2 columns and 3 rows, so each cell is half the tray
            // width and a third of its depth.
            int cols = total <= TrayMaxRows ? 1 : 2;
            int rows = Mathf.CeilToInt(total / (float)cols);
            float cell = _trayBounds.size.x / cols;
            float rowH = _trayBounds.size.z / rows;
            // Ingredients rest at 40% of the tray's height, measured from its bottom.
            float packTop = _trayBounds.min.y + _trayBounds.size.y * 0.4f;
            for (int i = 0; i < total; i++)
            {
                CauldronStepDef def = shuffled[i];
                // A step without an ingredient object has no model, so the whole 3D tray is
                // abandoned.
                if (def.Ingredient == null) return RemoveTrayAndFail();
                int row = i / cols;
                int col = i % cols;
                int inRow = Mathf.Min(cols, total - row * cols);
                float x = _trayBounds.center.x + (col - (inRow - 1) * 0.5f) * cell;
                // Rows are filled from the far (max z) edge toward the near edge.
                float z = _trayBounds.max.z - (row + 0.5f) * rowH;
                StudioProp prop = _studio.AddPrefab(CauldronRecipes.GetModelPrefab(def),
                    _studio.ToLocal(new Vector3(x, packTop + 1f, z)), Quaternion.identity, "TrayItem");
                // Each model is fitted to the smaller cell side × 0.7 × its SizeBoost.
                if (prop == null || !LayFlatAndFit(prop, Mathf.Min(cell, rowH) * ItemFill * SizeBoost(def)))
                {
                    if (prop != null) _studio.RemoveProp(prop);
                    return RemoveTrayAndFail();
                }
                SetBottomCenter(prop, new Vector3(x, packTop, z));
                // HomeCenter is recorded after placement, and BaseScale is kept so that hover
                // scaling and TryAdd can restore the fitted size.
                _tray.Add(new TrayItem { Def = def, Prop = prop, HomeCenter = prop.GetBounds().center,
                    BaseScale = prop.Root.transform.localScale });
            }
            return true;
        }

        /// <summary>
        /// Returns a size multiplier keyed by the ingredient prefab's name; unknown or missing
        /// ingredients get 1.
        /// </summary>
        static float SizeBoost(CauldronStepDef def)
        {
            if (def == null || def.Ingredient == null) return 1f;
            string key = def.Ingredient.gameObject.name;
            if (key == "Carrot") return CarrotBoost;
            if (key == "Barley") return BarleyBoost;
            return 1f;
        }

        /// <summary>
        /// Always returns false, so that callers can write return RemoveTrayAndFail(); it also
        /// empties _tray.
        /// </summary>
        bool RemoveTrayAndFail()
        {
            foreach (TrayItem item in _tray)
            {
                if (item.Prop != null) _studio.RemoveProp(item.Prop);
            }
            _tray.Clear();
            _studio.RemoveProp(_trayProp);
            _trayProp = null;
            return false;
        }

        /// <summary>Sýrasýyla Feaster, sonra "Tray" geçen prefablar.</summary>
        static GameObject FindTrayPrefab()
        {
            if (ZNetScene.instance == null) return null;
            GameObject found = ZNetScene.instance.GetPrefab("Feaster");
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab("Feaster");
            if (found != null) return found;

            // If the first lookups find nothing, the first prefab whose name contains both "tray"
            // and "serving" wins at once; otherwise the first name containing "tray" is used, and
            // null if none does.
            GameObject candidate = null;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                string low = prefab.name.ToLowerInvariant();
                if (!low.Contains("tray")) continue;
                if (low.Contains("serving")) return prefab;
                if (candidate == null) candidate = prefab;
            }
            return candidate;
        }

        /// <summary>
        /// Turns the prop so its thinnest dimension points up: rolling 90° about z when x is
        /// thinnest, or pitching 90° about x when z is thinnest. It then scales it so its larger
        /// horizontal extent equals size, with the factor clamped to 0.02–50. For example, bounds
        /// (0.2, 1, 0.5) are rolled to about (1, 0.2, 0.5), and a size of 0.7 then gives a factor
        /// of 0.7. Empty bounds return false with nothing changed.
        /// </summary>
        static bool LayFlatAndFit(StudioProp prop, float size)
        {
            Transform tr = prop.Root.transform;
            Bounds b = prop.GetBounds();
            if (b.size == Vector3.zero) return false;
            if (b.size.x < b.size.y && b.size.x <= b.size.z)
            {
                tr.rotation = Quaternion.Euler(0f, 0f, 90f) * tr.rotation;
            }
            else if (b.size.z < b.size.y && b.size.z < b.size.x)
            {
                tr.rotation = Quaternion.Euler(90f, 0f, 0f) * tr.rotation;
            }

            b = prop.GetBounds();
            float large = Mathf.Clamp(size / Mathf.Max(0.005f, Mathf.Max(b.size.x, b.size.z)), 0.02f, 50f);
            tr.localScale = tr.localScale * large;
            return true;
        }

        /// <summary>
        /// Moves the prop so that the bottom center of its bounds lands on point.
        /// </summary>
        static void SetBottomCenter(StudioProp prop, Vector3 point)
        {
            Bounds b = prop.GetBounds();
            prop.Root.transform.position += new Vector3(point.x - b.center.x, point.y - b.min.y, point.z - b.center.z);
        }

        // Merkezin noktaya gelmesini saðla, tabaný deðil
        static void SetCenter(StudioProp prop, Vector3 point)
        {
            Bounds b = prop.GetBounds();
            prop.Root.transform.position += point - b.center;
        }

        /// <summary>
        /// Starts the timer and drag handling. Before this call Tick still animates, but the
        /// countdown and input do not run.
        /// </summary>
        public void Begin()
        {
            _running = true;
            ShowMessage(L.T("cauldronassemble.throw_them_order_prepared"), Color.white, 1.5f);
        }

        /// <summary>
        /// Frames the pot ring with margin: a half span of radius × 1.5 × 1.25.
        /// </summary>
        StudioShot MakePotShot()
        {
            float halfSpan = _potRadius * RingOuter * ViewMargin;
            return ShotAt(_mouth, halfSpan);
        }

        /// <summary>
        /// Frames a box that encloses the tray bounds and the square around the pot ring, with 10%
        /// extra, centered at mouth height.
        /// </summary>
        StudioShot MakeTrayShot()
        {
            Bounds box = _trayBounds;
            box.Encapsulate(_mouth + new Vector3(_potRadius * RingOuter, 0f, _potRadius * RingOuter));
            box.Encapsulate(_mouth - new Vector3(_potRadius * RingOuter, 0f, _potRadius * RingOuter));
            float halfSpan = Mathf.Max(box.extents.x, box.extents.z) * 1.1f;
            return ShotAt(new Vector3(box.center.x, _mouth.y, box.center.z), halfSpan);
        }

        /// <summary>
        /// Pulls the camera back along its pitched view direction by halfSpan / tan 15°, about 3.73
        /// × halfSpan, so a half span of 1 gives a distance of 3.73. The backdrop is placed six pot
        /// radii beyond the target.
        /// </summary>
        StudioShot ShotAt(Vector3 center, float halfSpan)
        {
            const float VirtualFov = 15f;
            float back = halfSpan / Mathf.Tan(VirtualFov * Mathf.Deg2Rad);
            Quaternion rotation = Quaternion.Euler(CameraPitch, 0f, 0f);
            return new StudioShot
            {
                Position = center - rotation * Vector3.forward * back,
                Rotation = rotation,
                Fov = Studio.DefaultFov,
                BackdropDistance = back + _potRadius * 6f
            };
        }

        /// <summary>
        /// Projects four points on the mouth rim to UI to get the drop ellipse center and radii,
        /// each at least 5 units.
        /// </summary>
        void UpdateEllipse()
        {
            Vector2 left = _studio.WorldToUI(_mouth - Vector3.right * _potRadius);
            Vector2 right = _studio.WorldToUI(_mouth + Vector3.right * _potRadius);
            Vector2 down = _studio.WorldToUI(_mouth - Vector3.forward * _potRadius);
            Vector2 up = _studio.WorldToUI(_mouth + Vector3.forward * _potRadius);
            _center = new Vector2((left.x + right.x) * 0.5f, (down.y + up.y) * 0.5f);
            _ax = Mathf.Max(5f, Mathf.Abs(right.x - left.x) * 0.5f);
            _by = Mathf.Max(5f, Mathf.Abs(up.y - down.y) * 0.5f);
        }

        /// <summary>
        /// Disables every enabled, non-particle cauldron renderer whose lowest point is more than
        /// 0.1 radius above the mouth, recording each one for Dispose.
        /// </summary>
        void HideAboveMouth()
        {
            if (_scene.Cauldron == null || _scene.Cauldron.Root == null) return;
            Renderer[] all = _scene.Cauldron.Root.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in all)
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                bool rim = r.bounds.min.y > _mouth.y + _potRadius * 0.1f;
                if (rim)
                {
                    r.enabled = false;
                    _hiddenAbove.Add(r);
                }
            }
        }

        /// <summary>
        /// Per-frame order: mouse mapping, animations, then the timer and drag handling (only while
        /// running), then drop-zone visuals and the HUD. Animations keep playing after Finish.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_root == null) return;

            // The null camera argument maps screen coordinates as for a screen-space overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, Input.mousePosition, null, out _mouse);

            UpdateFallers(deltaTime);
            UpdateDrops(deltaTime);
            UpdateTrayMotion(deltaTime);
            UpdateHover(deltaTime);

            if (_messageT > 0f)
            {
                _messageT -= deltaTime;
                // After Finish the last message stays on screen.
                if (_messageT <= 0f && !_finished) _message.text = "";
            }

            if (_running && !_finished)
            {
                _timeLeft -= deltaTime;
                HandleDrag(deltaTime);

                if (_endDelay >= 0f)
                {
                    _endDelay -= deltaTime;
                    if (_endDelay < 0f) Finish(true);
                }
                else if (_timeLeft <= 0f)
                {
                    _timeLeft = 0f;
                    Finish(false);
                }
            }

            // Bölge sürüklerken yeþil, yoksa sönük kalýyor; sarsýlýnca da titriyor.
            bool over = _drag != null && InDropZone(_mouse);
            _dropZone.color = over ? new Color(0.45f, 0.95f, 0.4f, 0.25f) : new Color(1f, 1f, 1f, _drag != null ? 0.12f : 0.06f);
            // While shaking, the zone is offset sideways by sin(_shakeT × 70) × 5 UI units.
            _dropZone.rectTransform.anchoredPosition = _center + new Vector2(_shakeT > 0f ? Mathf.Sin(_shakeT * 70f) * 5f : 0f, 0f);
            _shakeT = Mathf.Max(0f, _shakeT - deltaTime);

            UpdateInfo();
        }

        /// <summary>
        /// Creates the hover label once; later calls do nothing.
        /// </summary>
        void EnsureHoverLabel()
        {
            if (_hoverLabel != null || _root == null) return;
            _hoverLabel = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.LowerCenter,
                Color.white, Vector2.zero, new Vector2(320f, 30f));
            _hoverLabel.fontStyle = FontStyle.Bold;
            UIFactory.AddOutline(_hoverLabel.gameObject, new Color(0f, 0f, 0f, 0.9f));
            _hoverLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses the ingredient's localized item name when there is one, and otherwise the step's
        /// label.
        /// </summary>
        static string ItemName(TrayItem it)
        {
            if (it.Def.Ingredient != null)
            {
                return Localization.instance.Localize(it.Def.Ingredient.m_itemData.m_shared.m_name);
            }
            return it.Def.Label;
        }

        /// <summary>
        /// The hovered item is the dragged one, or else the nearest item under the mouse; nothing
        /// is hovered after Finish. HoverK eases toward 1.35 or 1 by 1 − exp(−14·dt), about 0.208
        /// per frame at 60 fps. 3D props are rescaled and re-centered so they grow about their
        /// center, and 2D icons are scaled except the one being dragged.
        /// </summary>
        void UpdateHover(float dt)
        {
            _hover = !_finished ? (_drag ?? FindItemUnderMouse()) : null;

            foreach (TrayItem item in _tray)
            {
                if (item.InPot) continue;
                float k = item == _hover ? CauldronAssembleStep.HoverScale : 1f;
                item.HoverK = Mathf.Lerp(item.HoverK, k, 1f - Mathf.Exp(-dt * CauldronAssembleStep.HoverSpeed));
                if (_tray3D)
                {
                    if (item.Prop == null || item.Prop.Root == null) continue;
                    Vector3 c = item.Prop.GetBounds().center;
                    item.Prop.Root.transform.localScale = item.BaseScale * item.HoverK;
                    SetCenter(item.Prop, c);
                }
                else if (item != _drag && item.Rect != null)
                {
                    item.Rect.localScale = Vector3.one * item.HoverK;
                }
            }

            if (_hoverLabel == null) return;
            if (_hover == null)
            {
                _hoverLabel.gameObject.SetActive(false);
                return;
            }
            Vector2 at;
            if (_tray3D && _hover.Prop != null)
            {
                Bounds b = _hover.Prop.GetBounds();
                at = _studio.WorldToUI(new Vector3(b.center.x, b.max.y, b.center.z));
            }
            else if (_hover.Rect != null)
            {
                // In 2D the label sits above the top edge of the scaled icon, and 29 more units
                // are added below.
                at = _hover.Rect.anchoredPosition + new Vector2(0f, (CauldronAssembleStep.IconSize * _hover.HoverK) / 2f);
            }
            else
            {
                _hoverLabel.gameObject.SetActive(false);
                return;
            }
            _hoverLabel.text = ItemName(_hover);
            _hoverLabel.rectTransform.anchoredPosition = at + new Vector2(0f, 29f);
            // Moving the label to last sibling draws it above the icons and effects.
            _hoverLabel.transform.SetAsLastSibling();
            _hoverLabel.gameObject.SetActive(true);
        }

        /// <summary>
        /// A press picks the item under the mouse. A 3D item eases toward the mouse's point on the
        /// drag plane at rate 25, while a 2D icon snaps to the mouse at 1.1 scale. On release the
        /// mouse position, not the item's, is tested against the drop zone. Outside it, a 3D item
        /// is flagged to return, and a 2D icon is pulled home each frame by UpdateTrayMotion.
        /// </summary>
        void HandleDrag(float dt)
        {
            if (_drag == null && Input.GetMouseButtonDown(0)) _drag = PickItem();

            if (_drag != null)
            {
                if (_tray3D)
                {
                    if (MouseOnPlane(_mouth.y + _potRadius * DragLift, out Vector3 mousePoint))
                    {
                        Vector3 cur = _drag.Prop.GetBounds().center;
                        SetCenter(_drag.Prop, Vector3.Lerp(cur, mousePoint, 1f - Mathf.Exp(-dt * 25f)));
                    }
                }
                else
                {
                    _drag.Rect.anchoredPosition = _mouse;
                    _drag.Rect.localScale = Vector3.one * 1.1f;
                }

                if (!Input.GetMouseButton(0))
                {
                    TrayItem dragged = _drag;
                    _drag = null;
                    if (dragged.Rect != null) dragged.Rect.localScale = Vector3.one;

                    if (InDropZone(_mouse))
                    {
                        TryAdd(dragged, _mouse);
                    }
                    else if (_tray3D)
                    {
                        dragged.Returning = true;
                        dragged.ReturnT = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Clears any return motion so the picked item stays under the player's control, and brings
        /// a 2D icon to the front.
        /// </summary>
        TrayItem PickItem()
        {
            TrayItem item = FindItemUnderMouse();
            if (item != null)
            {
                item.Returning = false;
                item.ReturnT = 0f;
                if (item.Rect != null) item.Rect.SetAsLastSibling();
            }
            return item;
        }

        /// <summary>
        /// Picks the nearest item whose hit circle contains the mouse. For 3D props the radius is
        /// 1.1 × the projected x half-extent, at least 28; for 2D icons it is 38.4 units.
        /// </summary>
        TrayItem FindItemUnderMouse()
        {
            TrayItem best = null;
            float bestDist = float.MaxValue;
            foreach (TrayItem item in _tray)
            {
                if (item.InPot) continue;
                Vector2 pos;
                float hitRadius;
                if (_tray3D)
                {
                    if (item.Prop == null) continue;
                    Bounds b = item.Prop.GetBounds();
                    pos = _studio.WorldToUI(b.center);
                    Vector2 edge = _studio.WorldToUI(b.center + Vector3.right * b.extents.x);
                    hitRadius = Mathf.Max(28f, Vector2.Distance(pos, edge) * 1.1f);
                }
                else
                {
                    pos = item.Rect.anchoredPosition;
                    hitRadius = CauldronAssembleStep.IconSize * 0.6f;
                }
                float dist = Vector2.Distance(_mouse, pos);
                if (dist <= hitRadius && dist < bestDist)
                {
                    bestDist = dist;
                    best = item;
                }
            }
            return best;
        }

        /// <summary>
        /// Converts the UI mouse into viewport coordinates of the square studio area, for example
        /// mouse (95, 0) with area 380 gives (0.75, 0.5). It then intersects the view ray with the
        /// horizontal plane at planeY, and returns false for near-parallel rays or planes behind
        /// the camera.
        /// </summary>
        bool MouseOnPlane(float planeY, out Vector3 point)
        {
            point = Vector3.zero;
            Vector2 vp = (_mouse - new Vector2(0f, AreaY)) / _areaSize + new Vector2(0.5f, 0.5f);
            Ray ray = _studio.ViewportRay(vp);
            if (Mathf.Abs(ray.direction.y) < 0.001f) return false;
            float dist = (planeY - ray.origin.y) / ray.direction.y;
            if (dist <= 0f) return false;
            point = ray.origin + ray.direction * dist;
            return true;
        }

        /// <summary>
        /// Normalized ellipse test; for example, with _ax = 100 the x radius is 135, so a point 135
        /// units right of center is exactly on the edge and still counts.
        /// </summary>
        bool InDropZone(Vector2 p)
        {
            float nx = (p.x - _center.x) / (_ax * DropZoneScale);
            float ny = (p.y - _center.y) / (_by * DropZoneScale);
            return nx * nx + ny * ny <= 1f;
        }

        /// <summary>
        /// A correct drop marks the item as in the pot, restores its base scale, fills the strip
        /// slot, advances _next and starts the fall. It scores 1 when the gap since the last
        /// correct drop is within GoldPace, and 0.6 otherwise. A wrong drop counts a mistake,
        /// shakes the item and the zone, and sends a 3D item home.
        /// </summary>
        void TryAdd(TrayItem it, Vector2 dropPos)
        {
            if (_next < _order.Count && _order[_next] == it.Def)
            {
                it.InPot = true;
                if (it.Rect != null) it.Rect.gameObject.SetActive(false);
                if (it.Prop != null && it.Prop.Root != null) it.Prop.Root.transform.localScale = it.BaseScale;
                it.HoverK = 1f;

                Image slot = _stripSlots[_next];
                slot.sprite = it.Def.Icon;
                slot.color = Color.white;
                slot.preserveAspect = true;
                _stripMarks[_next].text = "";
                _next++;

                StartFall(it, dropPos);
                Sfx.Play(SfxKind.Swish, 0.7f, 0.08f);

                // Since _lastLeft starts at the full limit, the first drop is timed from the start
                // of the countdown.
                bool gold = _lastLeft - _timeLeft <= GoldPace;
                _score += gold ? 1f : 0.6f;
                if (gold) Juice.Golden(_root.transform, dropPos, it.Def.Icon);
                else Juice.Good(_root.transform, dropPos, it.Def.Icon);
                _lastLeft = _timeLeft;

                if (_next >= _order.Count)
                {
                    // Finishing waits 0.6 seconds so the last fall and its effects can begin
                    // before the step reports completion.
                    _endDelay = 0.6f;
                }
            }
            else
            {
                _mistakes++;
                it.Shake = 0.4f;
                it.Returning = _tray3D;
                it.ReturnT = 0f;
                _shakeT = 0.3f;
                Sfx.Play(SfxKind.Miss);
                ShowMessage(L.T("cauldronassemble.wrong_order"), new Color(1f, 0.45f, 0.4f), 0.9f);

                if (_mistakes >= MaxMistakes) Finish(false);
            }
        }

        /// <summary>
        /// 2D icons are eased toward Home each frame, plus a sideways sway of sin(Shake × 60) × 6
        /// units while shaking. Returning 3D items are eased toward HomeCenter and snapped there
        /// once within 0.05 radius with the shake over, or after 0.8 seconds.
        /// </summary>
        void UpdateTrayMotion(float dt)
        {
            foreach (TrayItem item in _tray)
            {
                if (item.InPot || item == _drag) continue;
                item.Shake = Mathf.Max(0f, item.Shake - dt);
                float sway = item.Shake > 0f ? Mathf.Sin(item.Shake * 60f) : 0f;
                if (_tray3D)
                {
                    if (item.Returning && item.Prop != null)
                    {
                        item.ReturnT += dt;
                        Vector3 c = item.Prop.GetBounds().center;
                        Vector3 aim = item.HomeCenter + Vector3.right * sway * _potRadius * 0.05f;
                        Vector3 next = Vector3.Lerp(c, aim, 1f - Mathf.Exp(-dt * ReturnSpeed));
                        SetCenter(item.Prop, next);
                        if (Vector3.Distance(next, item.HomeCenter) < _potRadius * 0.05f && item.Shake <= 0f
                            || item.ReturnT > 0.8f)
                        {
                            SetCenter(item.Prop, item.HomeCenter);
                            item.Returning = false;
                            item.ReturnT = 0f;
                        }
                    }
                    // 3D items that are not returning are left where they are.
                    continue;
                }
                Vector2 target = item.Home + new Vector2(sway * 6f, 0f);
                item.Rect.anchoredPosition = Vector2.Lerp(item.Rect.anchoredPosition, target, 1f - Mathf.Exp(-dt * 14f));
            }
        }

        /// <summary>
        /// Three fall paths. A 3D tray prop is handed to the faller, and it.Prop is cleared so
        /// hover and Dispose no longer touch it through the tray. With a 3D pot but a 2D tray, a
        /// new model is spawned at the mouse point 1.2 radii above the mouth and sized to 0.8
        /// radius × min(1.5, boost) over its largest extent; for example, radius 0.5, boost 1.6 and
        /// extent 0.4 give a factor of 1.5. Otherwise a 2D icon moves to the zone center. 3D paths
        /// aim 0.3 radius below the mouth.
        /// </summary>
        void StartFall(TrayItem it, Vector2 dropPos)
        {
            Faller f = new Faller();
            f.BurstIcon = it.Def.Icon ?? (it.Def.Ingredient != null ? UIFactory.GetItemIcon(it.Def.Ingredient) : null);
            Vector3 mouthPoint = _mouth + Vector3.down * _potRadius * 0.3f;
            if (_tray3D && it.Prop != null)
            {
                f.Prop = it.Prop;
                it.Prop = null;
                f.From = f.Prop.GetBounds().center;
                f.To = mouthPoint;
                f.Rot0 = f.Prop.Root.transform.rotation;
                f.Scale0 = f.Prop.Root.transform.localScale;
                _fallers.Add(f);
                return;
            }
            if (_use3D && it.Def.Ingredient != null)
            {
                Vector3 top = _mouth + Vector3.up * _potRadius * 1.2f;
                if (!MouseOnPlane(_mouth.y + _potRadius * 1.2f, out Vector3 startAt))
                    startAt = top;
                f.Prop = _studio.AddPrefab(CauldronRecipes.GetModelPrefab(it.Def), _studio.ToLocal(startAt), Quaternion.identity, "Falling");
                if (f.Prop != null)
                {
                    Bounds p1 = f.Prop.GetBounds();
                    float big = Mathf.Max(p1.size.x, Mathf.Max(p1.size.y, p1.size.z));
                    float shrink = Mathf.Clamp((_potRadius * 0.8f * Mathf.Min(1.5f, SizeBoost(it.Def))) / Mathf.Max(0.01f, big), 0.05f, 30f);
                    f.Prop.Root.transform.localScale = f.Prop.Root.transform.localScale * shrink;
                    f.From = startAt;
                    f.To = mouthPoint;
                    f.Rot0 = f.Prop.Root.transform.rotation;
                    f.Scale0 = f.Prop.Root.transform.localScale;
                    _fallers.Add(f);
                    return;
                }
            }

            Image icon = UIFactory.CreateIcon(_root.transform, it.Def.Icon, new Vector2(CauldronAssembleStep.IconSize, CauldronAssembleStep.IconSize), dropPos);
            f.Icon = (RectTransform)icon.transform;
            f.From2 = dropPos;
            f.To2 = _center;
            _fallers.Add(f);
        }

        /// <summary>
        /// Iterates backwards so RemoveAt is safe. Progress p runs 0–1 over FallTime. The model
        /// moves linearly in x and z and turns up to 200° pitch and 90° yaw while shrinking to 60%;
        /// a 2D icon shrinks to 30%. At p = 1 the visual is removed, and a splash, icon burst and
        /// sound play.
        /// </summary>
        void UpdateFallers(float dt)
        {
            for (int i = _fallers.Count - 1; i >= 0; i--)
            {
                Faller f = _fallers[i];
                f.T += dt;
                float p = Mathf.Clamp01(f.T / CauldronAssembleStep.FallTime);
                if (f.Prop != null && f.Prop.Root != null)
                {
                    Vector3 pos = Vector3.Lerp(f.From, f.To, p);
                    pos.y = Mathf.Lerp(f.From.y, f.To.y, p * p);    // Önce yavaþ, aðýza yaklaþýnca hýzlanýyor.
                    Transform t3 = f.Prop.Root.transform;
                    t3.rotation = Quaternion.Euler(p * 200f, p * 90f, 0f) * f.Rot0;
                    t3.localScale = f.Scale0 * Mathf.Lerp(1f, 0.6f, p);
                    SetCenter(f.Prop, pos);
                }
                else if (f.Icon != null)
                {
                    f.Icon.anchoredPosition = Vector2.Lerp(f.From2, f.To2, p);
                    f.Icon.localScale = Vector3.one * Mathf.Lerp(1f, 0.3f, p);
                }

                if (p >= 1f)
                {
                    if (f.Prop != null) _studio.RemoveProp(f.Prop);
                    if (f.Icon != null) Object.Destroy(f.Icon.gameObject);
                    // In any 3D pot view the splash is placed at the projected mouth, and in 2D at
                    // the zone center.
                    Vector2 at = _use3D ? _studio.WorldToUI(_mouth) : _center;
                    Splash(at);
                    IconBurst.Spawn(_root.transform, at, f.BurstIcon, count: 12, power: 1f);
                    Sfx.PlayDrop(1f);
                    _fallers.RemoveAt(i);
                }
            }
        }

        // Suya düþen su damlacýðý
        void Splash(Vector2 at)
        {
            // Spawns 14 droplets of 6–10 units, launched at 20°–160° (mostly upward) at 90–180
            // units per second, each living 0.4–0.6 seconds.
            for (int k = 0; k < 14; k++)
            {
                GameObject obj = UIFactory.CreateImage(_root.transform, CauldronAssembleStep.SplashColor,
                    Vector2.one * Random.Range(6f, 10f), at);
                Image img = obj.GetComponent<Image>();
                img.sprite = DiscSprite;
                img.raycastTarget = false;
                float a = Random.Range(20f, 160f) * Mathf.Deg2Rad;
                float speed = Random.Range(90f, 180f);
                float life = Random.Range(0.4f, 0.6f);
                _drops.Add(new Drop
                {
                    Rect = (RectTransform)obj.transform,
                    Img = img,
                    Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * speed,
                    Life = life,
                    MaxLife = life
                });
            }
        }

        /// <summary>
        /// Applies a gravity of 420 units/s² and fades the alpha as life/maxLife × 1.5, clamped:
        /// fully opaque for the first third of the life, then fading, for example 0.75 at half
        /// life. Droplets whose rect has been destroyed are dropped from the list.
        /// </summary>
        void UpdateDrops(float dt)
        {
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                Drop d = _drops[i];
                d.Life -= dt;
                if (d.Life <= 0f || d.Rect == null)
                {
                    if (d.Rect != null) Object.Destroy(d.Rect.gameObject);
                    _drops.RemoveAt(i);
                    continue;
                }
                d.Vel.y -= 420f * dt;
                d.Rect.anchoredPosition += d.Vel * dt;
                Color c = d.Img.color;
                c.a = Mathf.Clamp01(d.Life / d.MaxLife * 1.5f);
                d.Img.color = c;
            }
        }

        static readonly Color SplashColor = new Color(0.78f, 0.58f, 0.22f, 1f);

        /// <summary>
        /// Tick clears the text once the given seconds have passed, unless the step has finished.
        /// </summary>
        void ShowMessage(string text, Color color, float seconds)
        {
            _message.text = text;
            _message.color = color;
            _messageT = seconds;
        }

        /// <summary>
        /// Updates the clock bar from the remaining time fraction. If result marks are enabled,
        /// they are created once at the info text position, which is then moved down 30 units, and
        /// the text is left empty; otherwise the info line shows steps added, mistakes against the
        /// limit, and seconds left.
        /// </summary>
        void UpdateInfo()
        {
            if (_clock != null) _clock.Set(Mathf.Clamp01(_timeLeft / Mathf.Max(0.01f, TimeLimit)));
            if (_info == null) return;
            if (_finished)
            {
                _info.text = "";
                return;
            }
            if (ResultMarks.Enabled && _order.Count > 0)
            {
                if (_marks == null)
                {
                    RectTransform txt = _info.rectTransform;
                    _marks = new ResultMarks(_root.transform, txt.anchoredPosition, _order.Count, 1, true);
                    txt.anchoredPosition += new Vector2(0f, -30f);
                }
                _marks.Sync(_next, 0, 0, _mistakes);
                _marks.Tick(Time.deltaTime);
                _info.text = "";
                return;
            }
            // The mistake count turns red as soon as any mistake has been made.
            string mistakeText = _mistakes > 0
                ? "<color=#FF8080>" + _mistakes + " / " + MaxMistakes + "</color>"
                : "<color=#FFFFFF>" + _mistakes + " / " + MaxMistakes + "</color>";
            _info.text = L.T("hud.added", _next + " / " + _order.Count)
                + "    " + L.T("hud.mistakes", mistakeText)
                + "    " + L.T("hud.time", L.T("hud.seconds", Mathf.Max(0f, _timeLeft).ToString("0.0")));
        }

        /// <summary>
        /// Runs at most once. It releases any drag (a 3D item is sent home) and fills the remaining
        /// strip slots with the icons still required, at 40% alpha.
        /// </summary>
        void Finish(bool success)
        {
            if (_finished) return;
            _finished = true;
            _running = false;
            _success = success;
            if (_drag != null)
            {
                if (_drag.Rect != null) _drag.Rect.localScale = Vector3.one;
                if (_tray3D) _drag.Returning = true;
                _drag = null;
            }
            for (int i = _next; i < _order.Count; i++)
            {
                _stripSlots[i].sprite = _order[i].Icon;
                _stripSlots[i].color = new Color(1f, 1f, 1f, 0.4f);
                _stripSlots[i].preserveAspect = true;
                _stripMarks[i].text = "";
            }
        }

        public bool IsFinished { get { return _finished; } }
        /// <summary>
        /// Succeeded is false until the step has finished.
        /// </summary>
        public bool Succeeded { get { return _finished && _success; } }
        public float Points { get { return _score; } }
        /// <summary>
        /// Equal to the number of steps, since each correct drop gives at most one point.
        /// </summary>
        public float MaxPoints { get { return _order.Count; } }

        /// <summary>
        /// Re-enables the hidden cauldron renderers and removes faller, tray-item and tray props
        /// from the studio. Destroying the root also destroys the UI objects created under it,
        /// including leftover droplets and falling icons.
        /// </summary>
        public void Dispose()
        {
            foreach (Renderer r in _hiddenAbove)
            {
                if (r != null) r.enabled = true;
            }
            _hiddenAbove.Clear();
            if (_studio != null)
            {
                foreach (Faller f in _fallers) if (f.Prop != null) _studio.RemoveProp(f.Prop);
                foreach (TrayItem item in _tray) if (item.Prop != null) _studio.RemoveProp(item.Prop);
                _studio.RemoveProp(_trayProp);
            }
            _fallers.Clear();
            _tray.Clear();
            _drops.Clear();
            _trayProp = null;
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>
        /// Shared across instances and built on first use: a 64×64 white texture with alpha =
        /// clamp(32 − distance to center), which gives a disc with a one-pixel soft edge; a pixel
        /// center at distance 31.5 gets alpha 0.5.
        /// </summary>
        static Sprite _discSprite;
        static Sprite DiscSprite
        {
            get
            {
                if (_discSprite != null) return _discSprite;
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                float c = 32f;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(c - d)));
                    }
                }
                tex.Apply();
                _discSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                return _discSprite;
            }
        }

        /// <summary>
        /// Rect and Home are used for 2D icons, and Prop, HomeCenter and BaseScale for 3D models.
        /// HoverK is the current hover scale factor, and Returning and ReturnT drive the 3D return
        /// ease.
        /// </summary>
        class TrayItem
        {
            public CauldronStepDef Def;
            public bool InPot;
            public float Shake;
            public RectTransform Rect;
            public Vector2 Home;
            public StudioProp Prop;
            public Vector3 HomeCenter;
            public Vector3 BaseScale;
            public bool Returning;
            public float ReturnT;
            public float HoverK = 1f;
        }

        /// <summary>
        /// A 3D faller uses Prop, From, To, Rot0 and Scale0, and a 2D faller uses Icon, From2 and
        /// To2; T is the elapsed time, and BurstIcon is shown when it lands.
        /// </summary>
        class Faller
        {
            public StudioProp Prop;
            public RectTransform Icon;
            public Vector3 From, To;
            public Vector2 From2, To2;
            public float T;
            public Quaternion Rot0;
            public Vector3 Scale0;
            public Sprite BurstIcon;
        }

        /// <summary>
        /// A splash droplet with a velocity in UI units per second and its remaining and starting
        /// life, used for the fade.
        /// </summary>
        class Drop
        {
            public RectTransform Rect;
            public Image Img;
            public Vector2 Vel;
            public float Life, MaxLife;
        }
    }
}
