/*
 * Builds and runs a two-panel recipe menu in Unity UI: a left panel with tabbed pages and a craft
 * bar, and a right panel for the selected dish. Create builds the panels, restores or picks a
 * selection and registers the menu with MenuWalk. The owning window then calls Place once the
 * canvas is known and Tick every frame, and ends with Destroy. The selection index and the raw
 * quantity are shared by the list, the side panel, the quantity bar and the key handling. Select,
 * SetQuantity and tab switches rebuild the side panel and pages from scratch through Refill rather
 * than editing them in place. Crafting and cancelling go out through the OnCraft and OnCancel
 * callbacks, and the menu stays open after either one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// The recipe menu every station window opens, laid out like the game's crafting panel: a
    /// header, tabs, a scrolling list of dishes, a side panel with the selected dish's
    /// requirements and food stats, a quantity selector and the craft button. A station can add
    /// one extra tab (the cauldron's Menu), and the Mastery tab lets the player pick the biome
    /// perks while mastery is on.
    /// </summary>
    public class CraftingMenu
    {
        /// <summary>
        /// Layout sizes in canvas units, measured from the centre of the menu panel. A page is 516
        /// wide (MenuW less 24) and sits 24 below the centre, leaving room above it for the header
        /// and the tab bar.
        /// </summary>
        private const float MenuW = 540f, MenuH = 660f, SideW = 320f;
        private const float PageW = MenuW - 24f, PageH = 460f, PageY = -24f;
        private const float RowH = 56f, MenuRowH = 58f, SlotSize = 50f, SlotPitch = 56f;
        /// <summary>
        /// Number of slot boxes handed to a station's fillRow callback on each refresh.
        /// </summary>
        private const int MenuSlots = 5;
        /// <summary>
        /// The first press of a held arrow waits this long before it starts repeating.
        /// </summary>
        private const float FirstRepeat = 0.35f;
        /// <summary>
        /// Text colour for disabled rows, inactive tab labels and locked tiers.
        /// </summary>
        private static readonly Color Dim = new Color(0.6f, 0.55f, 0.5f);
        /// <summary>
        /// Colour for warnings, and for requirement counts the player cannot cover.
        /// </summary>
        private static readonly Color Bad = new Color(1f, 0.42f, 0.36f);
        private static readonly Color Soft = new Color(0.85f, 0.8f, 0.7f);
        /// <summary>
        /// The translucent highlight drawn behind the selected row.
        /// </summary>
        private static readonly Color Pick = new Color(1f, 0.63f, 0.24f, 0.32f);

        /// <summary>
        /// Invoked with the selected entry, and only if that entry is Enabled; the menu does not
        /// close itself.
        /// </summary>
        public Action<CraftingMenuEntry> OnCraft;
        public Action OnCancel;
        public GameObject Root { get; private set; }
        /// <summary>
        /// Off: the quantity starts at the selected row's MaxBatch (as many as fit); on: at 1.
        /// </summary>
        public bool QuantityStartsAtOne;

        /// <summary>
        /// True while a menu is open in gamepad mode; the pad cursor bridge then leaves the
        /// navigation to the menu unless the safety lock is up.
        /// </summary>
        public static bool PadNavActive { get { return Pad.Mode && MenuWalk.AnyMenuOpen; } }

        /// <summary>
        /// The caller's own list, kept as given (or a new empty list for null); every index in this
        /// class refers to it.
        /// </summary>
        private List<CraftingMenuEntry> _entries;
        /// <summary>
        /// One highlight per list row, at the same index as its entry.
        /// </summary>
        private readonly List<Image> _marks = new List<Image>();
        /// <summary>
        /// -1 means nothing is selected, which happens only when the entry list is empty.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// 0 means the row's default quantity, so QuantityStartsAtOne set after Create still counts.
        /// </summary>
        private int _qty;
        /// <summary>
        /// Time in seconds until the next repeated move of a held arrow; -1 means no direction is
        /// held.
        /// </summary>
        private float _repeat = -1f;
        /// <summary>
        /// Once set, every public entry point and callback returns early, so late UI events do
        /// nothing.
        /// </summary>
        private bool _destroyed;
        private string _craftLabel;

        private RectTransform _menuRT, _sideRT, _side, _listView, _listContent, _tabBar;
        private GameObject _bottom;
        private Text _qtyText;
        private Button _minus, _plus, _craft, _add;
        private readonly List<Button> _tabButtons = new List<Button>();
        private readonly List<RectTransform> _pages = new List<RectTransform>();
        /// <summary>
        /// Index into _pages and _tabButtons of the page on show; 0 is always the recipe list.
        /// </summary>
        private int _tab;

        /// <summary>
        /// The station tab's page, its replaceable content box, the strip under the list that holds
        /// the menu row, and that strip's replaceable content.
        /// </summary>
        private RectTransform _extraPage, _extraFill, _rowHolder, _rowFill;
        private Action<RectTransform> _fillPage;
        private Action<RectTransform, List<RectTransform>> _fillRow;
        private Action<CraftingMenuEntry> _onAdd;

        private RectTransform _masteryPage, _masteryFill;
        private Text _perkInfo;
        /// <summary>
        /// The biome open on the Mastery tab. It survives rebuilds and falls back to the first
        /// shown biome when it is not in the list.
        /// </summary>
        private Biome _biome;

        /// <summary>
        /// Null when nothing is selected or the index is out of range, so callers check it instead
        /// of indexing _entries.
        /// </summary>
        private CraftingMenuEntry Selected { get { return _selected >= 0 && _selected < _entries.Count ? _entries[_selected] : null; } }

        /// <summary>
        /// The quantity actually used, between 1 and the row's MaxBatch (treated as at least 1).
        /// With MaxBatch 7: a stored 0 gives 7 (or 1 with QuantityStartsAtOne), a stored 3 gives 3,
        /// and a stored 9 gives 7.
        /// </summary>
        public int Quantity
        {
            get
            {
                var e = Selected;
                int max = e != null ? Mathf.Max(1, e.MaxBatch) : 1;
                int q = _qty > 0 ? _qty : (QuantityStartsAtOne ? 1 : max);
                return Mathf.Clamp(q, 1, max);
            }
        }

        /// <summary>
        /// Builds the UI under parent and selects a row, but does not position the panels; Place
        /// must follow.
        /// </summary>
        public static CraftingMenu Create(Transform parent, string title, string subtitle, string craftLabel,
            List<CraftingMenuEntry> entries, Sprite icon = null, int stationLevel = 0)
        {
            var m = new CraftingMenu();
            m._entries = entries ?? new List<CraftingMenuEntry>();
            m._craftLabel = craftLabel;
            // A station level is shown only when the caller gave no subtitle of its own.
            if (string.IsNullOrEmpty(subtitle) && stationLevel > 0) subtitle = L.T("craftmenu.level", stationLevel);
            m.Build(parent, title, subtitle, icon);
            // Reopened after a dish: the same dish is selected again; otherwise the first one
            // that can be made.
            string want = MenuReturn.TakeSelect();
            int pick = -1;
            // First pass: the row whose Result object has the name MenuReturn handed back, if any.
            for (int i = 0; i < m._entries.Count && pick < 0; i++)
            {
                var r = m._entries[i].Result;
                if (want != null && r != null && r.gameObject.name == want) pick = i;
            }
            // Second pass: the first enabled row.
            for (int i = 0; i < m._entries.Count && pick < 0; i++) if (m._entries[i].Enabled) pick = i;
            // If no row is enabled, row 0 is used; with an empty list -1 is passed, which leaves
            // nothing selected.
            m.Select(pick < 0 && m._entries.Count > 0 ? 0 : pick);
            MenuWalk.Register(m);
            return m;
        }

        /// <summary>
        /// Moves the menu and side panels to the crafting panel's spot, then redraws the side
        /// panel, the quantity bar and the scroll position against the final layout.
        /// </summary>
        public void Place(RectTransform canvas)
        {
            if (_destroyed) return;
            UIFactory.PlaceAtCraftingPanel(canvas, _menuRT, _sideRT);
            BuildSide();
            UpdateQuantity();
            ScrollTo(_selected);
        }

        /// <summary>
        /// Can be called more than once; only the first call unregisters the menu and removes its
        /// objects.
        /// </summary>
        public void Destroy()
        {
            if (_destroyed) return;
            _destroyed = true;
            MenuWalk.Unregister(this);
            // Hidden first because Unity destroys the object only at the end of the frame.
            if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
        }

        // ---------- building ----------

        private void Build(Transform parent, string title, string subtitle, Sprite icon)
        {
            // A full-stretch root under parent, so the panel positions below are offsets from the
            // centre of parent.
            Root = new GameObject("CookingQTE_CraftingMenu", typeof(RectTransform));
            Root.transform.SetParent(parent, false);
            var rt = (RectTransform)Root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;

            var menu = UIFactory.CreateImage(Root.transform, UIFactory.PanelColor, new Vector2(MenuW, MenuH), Vector2.zero);
            menu.name = "Menu";
            UIFactory.StyleVanillaPanel(menu);
            _menuRT = (RectTransform)menu.transform;
            float top = MenuH / 2f;
            float left = -MenuW / 2f;
            if (icon != null) UIFactory.CreateIcon(_menuRT, icon, new Vector2(52f, 52f), new Vector2(left + 42f, top - 42f));
            // The title box is 400 wide and centred at x 8, so its left edge sits 78 in from the
            // panel's left edge, just past the icon.
            UIFactory.CreateText(_menuRT, title ?? "", 26, TextAnchor.MiddleLeft, UIFactory.ValheimOrange,
                new Vector2(left + 78f + (MenuW - 140f) / 2f, top - 30f), new Vector2(MenuW - 140f, 34f));
            if (!string.IsNullOrEmpty(subtitle))
                UIFactory.CreateText(_menuRT, subtitle, 17, TextAnchor.MiddleLeft, Soft,
                    new Vector2(left + 78f + (MenuW - 140f) / 2f, top - 60f), new Vector2(MenuW - 140f, 24f));
            TextButton(_menuRT, "X", new Vector2(MenuW / 2f - 28f, top - 28f), new Vector2(36f, 36f), 20)
                .onClick.AddListener(Cancel);

            _tabBar = Box(_menuRT, "Tabs", new Vector2(PageW, 36f), new Vector2(0f, top - 100f));
            var recipes = Box(_menuRT, "RecipePage", new Vector2(PageW, PageH), new Vector2(0f, PageY));
            // The recipe page is always tab 0. Mastery is appended after it, and AddMenuTab later
            // inserts the station tab at 1.
            AddTab(L.T("craftmenu.recipes"), recipes, _pages.Count);
            BuildList(recipes);
            if (Mastery.Enabled)
            {
                _masteryPage = Box(_menuRT, "MasteryPage", new Vector2(PageW, PageH), new Vector2(0f, PageY));
                AddTab(L.T("craftmenu.mastery"), _masteryPage, _pages.Count);
            }
            BuildBottom();

            var side = UIFactory.CreateImage(Root.transform, UIFactory.PanelColor, new Vector2(SideW, MenuH), new Vector2(MenuW / 2f + 12f + SideW / 2f, 0f));
            side.name = "Side";
            UIFactory.StyleVanillaPanel(side);
            _sideRT = (RectTransform)side.transform;
            // Called while _tab is still 0, so no sound plays; this hides every page but the
            // recipe list.
            ShowTab(0);
        }

        private void BuildList(RectTransform page)
        {
            // RectMask2D clips the rows to the view, and ScrollRect scrolls the content only
            // vertically, clamped, without inertia.
            var view = new GameObject("RecipeView", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(page, false);
            _listView = (RectTransform)view.transform;
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            var content = new GameObject("RecipeRows", typeof(RectTransform));
            content.transform.SetParent(_listView, false);
            _listContent = (RectTransform)content.transform;
            // Content is anchored and pivoted at its top edge, so a positive anchoredPosition.y
            // scrolls the list down; ScrollTo relies on this.
            _listContent.anchorMin = _listContent.anchorMax = new Vector2(0.5f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);
            var scroll = view.GetComponent<ScrollRect>();
            scroll.content = _listContent;
            scroll.viewport = _listView;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 30f;
            SizeList(PageH);

            float w = PageW - 10f;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Row centres run down from the top in steps of RowH: row 0 at -31, row 1 at -87,
                // row 2 at -143.
                Button b = UIFactory.CreateListRow(_listContent, e.Name ?? "", new Vector2(w - 8f, RowH - 4f), e.Icon);
                var row = (RectTransform)b.transform;
                row.anchorMin = row.anchorMax = new Vector2(0.5f, 1f);
                row.anchoredPosition = new Vector2(0f, -3f - i * RowH - RowH / 2f);
                var mark = UIFactory.CreateImage(row, Pick, row.sizeDelta, Vector2.zero).GetComponent<Image>();
                mark.raycastTarget = false;
                mark.transform.SetAsFirstSibling();
                mark.gameObject.SetActive(false);
                _marks.Add(mark);
                // A warning takes the note's place on the row, drawn in Bad instead of Soft.
                string sub = !string.IsNullOrEmpty(e.Warning) ? e.Warning : e.Note;
                foreach (Text t in row.GetComponentsInChildren<Text>())
                {
                    t.fontSize = 19;
                    if (!e.Enabled) t.color = Dim;
                    // A row with a note keeps its name in the upper half and the note below it.
                    if (!string.IsNullOrEmpty(sub)) t.rectTransform.offsetMin = new Vector2(t.rectTransform.offsetMin.x, 20f);
                    // The name's right edge is pulled in by 130 to leave room for the difficulty
                    // text on the right.
                    t.rectTransform.offsetMax = new Vector2(-130f, 0f);
                }
                float textX = -(w - 8f) / 2f + 60f;
                if (e.Amount > 1)
                    UIFactory.CreateText(row, "x" + e.Amount, 13, TextAnchor.LowerRight, Color.white,
                        new Vector2(-(w - 8f) / 2f + 30f, -8f), new Vector2(40f, 36f));
                if (!string.IsNullOrEmpty(sub))
                    UIFactory.CreateText(row, sub, 13, TextAnchor.MiddleLeft, !string.IsNullOrEmpty(e.Warning) ? Bad : Soft,
                        new Vector2(textX + (w - 200f) / 2f, -12f), new Vector2(w - 200f, 20f));
                if (!string.IsNullOrEmpty(e.Difficulty))
                    UIFactory.CreateText(row, e.Difficulty, 14, TextAnchor.MiddleRight, Soft,
                        new Vector2((w - 8f) / 2f - 68f, 0f), new Vector2(120f, RowH - 4f));
                // A copy per pass; the lambda would otherwise capture the single loop variable and
                // every row would select the last index.
                int idx = i;
                b.onClick.AddListener(() => Select(idx));
            }
            if (_entries.Count == 0)
                UIFactory.CreateText(_listView, L.Game("$msg_nocookitems"), 17, TextAnchor.MiddleCenter, Dim, Vector2.zero, new Vector2(PageW, 40f));
        }

        /// <summary>
        /// The list fills the page, less the menu row when a station added one.
        /// </summary>
        private void SizeList(float height)
        {
            // The view is kept top-aligned in the page. At full height it is centred; for the 394
            // high list under a menu row it moves up by (460 - 394) / 2 = 33.
            _listView.sizeDelta = new Vector2(PageW - 10f, height);
            _listView.anchoredPosition = new Vector2(0f, (PageH - height) / 2f);
            // Content is at least as tall as the view. Ten rows need 10 * 56 + 6 = 566, which
            // leaves 106 units of scroll in a 460 view.
            _listContent.sizeDelta = new Vector2(PageW - 10f, Mathf.Max(height, _entries.Count * RowH + 6f));
        }

        private void BuildBottom()
        {
            // The bar is centred 38 above the bottom edge of the menu panel, at y -292.
            float y = -MenuH / 2f + 38f;
            float left = -MenuW / 2f;
            var bar = Box(_menuRT, "Bottom", new Vector2(MenuW, 56f), new Vector2(0f, y));
            _bottom = bar.gameObject;
            // The minus and plus buttons go through Quantity, so they step from the displayed
            // value, never from a stored 0.
            _minus = TextButton(bar, "-", new Vector2(left + 40f, 0f), new Vector2(40f, 40f), 24);
            _minus.onClick.AddListener(() => SetQuantity(Quantity - 1));
            _qtyText = UIFactory.CreateText(bar, "x1", 22, TextAnchor.MiddleCenter, Color.white, new Vector2(left + 90f, 0f), new Vector2(56f, 40f));
            _plus = TextButton(bar, "+", new Vector2(left + 140f, 0f), new Vector2(40f, 40f), 24);
            _plus.onClick.AddListener(() => SetQuantity(Quantity + 1));
            _craft = TextButton(bar, _craftLabel ?? "", new Vector2(MenuW / 2f - 100f, 0f), new Vector2(176f, 46f), 22);
            _craft.onClick.AddListener(Craft);
        }

        /// <summary>
        /// Inserting at index keeps _tabButtons and _pages parallel; all buttons are then re-laid
        /// out left to right, 158 apart.
        /// </summary>
        private void AddTab(string label, RectTransform page, int index)
        {
            var b = TextButton(_tabBar, label, Vector2.zero, new Vector2(150f, 34f), 18);
            _tabButtons.Insert(index, b);
            _pages.Insert(index, page);
            // The index is looked up at click time, so a button still opens its own page after a
            // later insert shifts it.
            b.onClick.AddListener(() => ShowTab(_tabButtons.IndexOf(b)));
            for (int i = 0; i < _tabButtons.Count; i++)
                ((RectTransform)_tabButtons[i].transform).anchoredPosition = new Vector2(-PageW / 2f + 77f + i * 158f, 0f);
        }

        /// <summary>
        /// Out-of-range indices are ignored. The Mastery and station pages are rebuilt each time
        /// they are shown.
        /// </summary>
        private void ShowTab(int i)
        {
            if (i < 0 || i >= _pages.Count) return;
            if (i != _tab) Sfx.Play(SfxKind.Pop, 0.25f, 0.08f);
            _tab = i;
            for (int k = 0; k < _pages.Count; k++)
            {
                _pages[k].gameObject.SetActive(k == i);
                foreach (Text t in _tabButtons[k].GetComponentsInChildren<Text>())
                    t.color = k == i ? UIFactory.ValheimOrange : Dim;
            }
            // The side panel and the craft bar belong to the recipe list.
            _bottom.SetActive(i == 0);
            _sideRT.gameObject.SetActive(i == 0);
            if (_pages[i] == _masteryPage) BuildMastery();
            if (_pages[i] == _extraPage) RefreshExtraTab();
        }

        // ---------- selection, quantity, craft ----------

        private void Select(int i)
        {
            // Clamps only from above; -1 stays -1 and clears every highlight.
            if (i >= _entries.Count) i = _entries.Count - 1;
            // Choosing a different row resets the stored quantity to the new row's default.
            if (i != _selected) _qty = 0;
            _selected = i;
            for (int k = 0; k < _marks.Count; k++) _marks[k].gameObject.SetActive(k == i);
            BuildSide();
            UpdateQuantity();
            ScrollTo(i);
        }

        /// <summary>
        /// No-op without a selection. The side panel is rebuilt only when the effective quantity
        /// changes, because the requirement counts shown there scale with it.
        /// </summary>
        private void SetQuantity(int q)
        {
            var e = Selected;
            if (e == null) return;
            int before = Quantity;
            _qty = Mathf.Clamp(q, 1, Mathf.Max(1, e.MaxBatch));
            if (Quantity != before) { Sfx.Play(SfxKind.Pop, 0.3f, 0.08f); BuildSide(); }
            UpdateQuantity();
        }

        /// <summary>
        /// Also runs every frame from Tick. The text is set only when it differs, and the buttons
        /// follow the current entry: craft needs an Enabled row, add needs any row.
        /// </summary>
        private void UpdateQuantity()
        {
            if (_qtyText == null) return;
            var e = Selected;
            int q = Quantity, max = e != null ? Mathf.Max(1, e.MaxBatch) : 1;
            string s = "x" + q;
            if (_qtyText.text != s) _qtyText.text = s;
            _minus.interactable = q > 1;
            _plus.interactable = q < max;
            _craft.interactable = e != null && e.Enabled;
            if (_add != null) _add.interactable = e != null;
        }

        /// <summary>
        /// A disabled row plays a miss sound and shows the game's missing-requirement message
        /// instead of calling OnCraft.
        /// </summary>
        private void Craft()
        {
            var e = Selected;
            if (e == null || _destroyed) return;
            if (!e.Enabled)
            {
                Sfx.Play(SfxKind.Miss, 0.5f, 0.08f);
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            Sfx.Play(SfxKind.Pop, 0.45f, 0.08f);
            if (OnCraft != null) OnCraft(e);
        }

        /// <summary>
        /// MenuReturn is told about the cancel before OnCancel runs.
        /// </summary>
        private void Cancel()
        {
            if (_destroyed) return;
            MenuReturn.NoteCancel();
            if (OnCancel != null) OnCancel();
        }

        /// <summary>
        /// Scrolls the list just enough to show row i.
        /// </summary>
        private void ScrollTo(int i)
        {
            // Rows span from 3 + i * 56 down. Row 9 in a 460 view from 0 covers 507..563, so y
            // becomes 563 - 460 = 103; the result is clamped to content height minus view.
            if (i < 0 || _listContent == null) return;
            float view = _listView.sizeDelta.y;
            float y = _listContent.anchoredPosition.y;
            float top = 3f + i * RowH, bottom = top + RowH;
            if (top < y) y = top;
            if (bottom > y + view) y = bottom - view;
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, _listContent.sizeDelta.y - view));
            _listContent.anchoredPosition = new Vector2(0f, y);
        }

        // ---------- side panel ----------

        private void BuildSide()
        {
            // The old content is replaced even when nothing is selected, so an empty list leaves
            // the side panel blank.
            _side = Refill(_side, _sideRT, "SideContent", new Vector2(SideW, MenuH));
            var e = Selected;
            if (e == null) return;
            float w = SideW - 28f;
            // y is the running vertical cursor, starting 52 below the top and moving down as each
            // element is placed.
            float y = MenuH / 2f - 52f;
            UIFactory.CreateIcon(_side, e.Icon, new Vector2(72f, 72f), new Vector2(0f, y));
            y -= 58f;
            UIFactory.CreateText(_side, (e.Name ?? "") + (e.Amount > 1 ? " x" + e.Amount : ""), 22, TextAnchor.MiddleCenter,
                UIFactory.ValheimOrange, new Vector2(0f, y), new Vector2(w, 30f));
            y -= 28f;
            if (!string.IsNullOrEmpty(e.Difficulty)) { Line(e.Difficulty, 15, Soft, TextAnchor.MiddleCenter, ref y); }
            if (!string.IsNullOrEmpty(e.Note)) Line(e.Note, 14, Soft, TextAnchor.MiddleCenter, ref y);
            if (!string.IsNullOrEmpty(e.Warning)) Line(e.Warning, 14, Bad, TextAnchor.MiddleCenter, ref y);

            y -= 8f;
            Line(L.T("craftmenu.requirements"), 17, UIFactory.ValheimOrange, TextAnchor.MiddleLeft, ref y);
            int q = Quantity;
            // Each requirement takes 42 units of height. Entries with no item are skipped.
            foreach (var r in e.Requirements)
            {
                if (r.Item == null) continue;
                y -= 20f;
                UIFactory.CreateIcon(_side, UIFactory.GetItemIcon(r.Item), new Vector2(34f, 34f), new Vector2(-w / 2f + 17f, y));
                UIFactory.CreateText(_side, L.Game(r.Item.m_itemData.m_shared.m_name), 16, TextAnchor.MiddleLeft, Color.white,
                    new Vector2(-w / 2f + 44f + (w - 130f) / 2f, y), new Vector2(w - 130f, 30f));
                // Counts scale with the chosen quantity: a need of 3 at x4 shows have/12. It is
                // red when short unless Easy.NoCost is on.
                int need = r.Need * q;
                UIFactory.CreateText(_side, r.Have + "/" + need, 16, TextAnchor.MiddleRight, r.Have >= need || Easy.NoCost ? Color.white : Bad,
                    new Vector2(w / 2f - 40f, y), new Vector2(80f, 30f));
                y -= 22f;
            }

            var stats = e.StatsItem;
            if (stats == null) return;
            var sh = stats.m_itemData.m_shared;
            // The food block is drawn only when the stats item gives health, stamina or eitr.
            if (sh.m_food <= 0f && sh.m_foodStamina <= 0f && sh.m_foodEitr <= 0f) return;
            y -= 12f;
            Line(L.T("craftmenu.food"), 17, UIFactory.ValheimOrange, TextAnchor.MiddleLeft, ref y);
            if (sh.m_food > 0f) Line(L.T("craftmenu.health", Mathf.RoundToInt(sh.m_food)), 15, new Color(1f, 0.55f, 0.5f), TextAnchor.MiddleLeft, ref y);
            if (sh.m_foodStamina > 0f) Line(L.T("craftmenu.stamina", Mathf.RoundToInt(sh.m_foodStamina)), 15, new Color(1f, 0.85f, 0.45f), TextAnchor.MiddleLeft, ref y);
            if (sh.m_foodEitr > 0f) Line(L.T("craftmenu.eitr", Mathf.RoundToInt(sh.m_foodEitr)), 15, new Color(0.65f, 0.6f, 1f), TextAnchor.MiddleLeft, ref y);
            // Burn time is shown in whole minutes: 1800 seconds shows as 30.
            if (sh.m_foodBurnTime > 0f) Line(L.T("craftmenu.duration", Mathf.RoundToInt(sh.m_foodBurnTime / 60f)), 15, Soft, TextAnchor.MiddleLeft, ref y);
            // The "0.#" format gives at most one decimal: 2.5 stays 2.5 and 3 shows as 3.
            if (sh.m_foodRegen > 0f) Line(L.T("craftmenu.healing", sh.m_foodRegen.ToString("0.#")), 15, Soft, TextAnchor.MiddleLeft, ref y);
        }

        /// <summary>
        /// Places one centred-width line of text on the side panel and moves the cursor down by the
        /// font size plus 9, so a size-15 line uses 24 units.
        /// </summary>
        private void Line(string text, int size, Color color, TextAnchor anchor, ref float y)
        {
            y -= size + 5f;
            UIFactory.CreateText(_side, text, size, anchor, color, new Vector2(0f, y), new Vector2(SideW - 28f, size + 8f));
            y -= 4f;
        }

        // ---------- the station's extra tab ----------

        public void AddMenuTab(string tabLabel, Action<RectTransform> fillPage, Action<RectTransform, List<RectTransform>> fillRow,
            Action<CraftingMenuEntry> onAdd, string addLabel)
        {
            // A menu gets at most one station tab; later calls, and calls after Destroy, do
            // nothing.
            if (_destroyed || _extraPage != null) return;
            _fillPage = fillPage;
            _fillRow = fillRow;
            _onAdd = onAdd;
            _extraPage = Box(_menuRT, "ExtraPage", new Vector2(PageW, PageH), new Vector2(0f, PageY));
            // Inserted at index 1, directly after the recipe list, which pushes Mastery to index
            // 2.
            AddTab(tabLabel, _extraPage, 1);
            if (fillRow != null)
            {
                // The list shrinks by the row height plus an 8 gap, and the strip is placed along
                // the bottom of the recipe page, centred at y -201.
                SizeList(PageH - MenuRowH - 8f);
                _rowHolder = Box(_pages[0], "MenuRow", new Vector2(PageW - 10f, MenuRowH), new Vector2(0f, -PageH / 2f + MenuRowH / 2f));
            }
            if (onAdd != null && !string.IsNullOrEmpty(addLabel))
            {
                // The add button sits centred in the bottom bar, between the quantity controls and
                // the craft button, and passes the selected entry to onAdd.
                _add = TextButton(_bottom.transform, addLabel, new Vector2(0f, 0f), new Vector2(150f, 46f), 18);
                _add.onClick.AddListener(() => { var e = Selected; if (e != null && _onAdd != null) _onAdd(e); });
            }
            // Reapplies page visibility so that the new page, which is created visible, is hidden
            // unless it is the current tab.
            ShowTab(_tab);
            RefreshExtraTab();
        }

        /// <summary>
        /// Rebuilds the station page and the menu row through the station's callbacks; it can be
        /// called again whenever the station's contents change.
        /// </summary>
        public void RefreshExtraTab()
        {
            if (_destroyed || _extraPage == null) return;
            if (_fillPage != null)
            {
                _extraFill = Refill(_extraFill, _extraPage, "Page", new Vector2(PageW, PageH));
                _fillPage(_extraFill);
            }
            if (_fillRow != null && _rowHolder != null)
            {
                _rowFill = Refill(_rowFill, _rowHolder, "Row", _rowHolder.sizeDelta);
                var slots = new List<RectTransform>();
                // Slots are SlotPitch apart, starting 1.5 pitches plus 4 in from the strip's left
                // edge: x -165, -109, -53, 3 and 59.
                float x0 = -_rowHolder.sizeDelta.x / 2f + SlotPitch * 1.5f + 4f;
                for (int i = 0; i < MenuSlots; i++)
                    slots.Add(Box(_rowFill, "Slot" + i, new Vector2(SlotSize, SlotSize), new Vector2(x0 + i * SlotPitch, 0f)));
                _fillRow(_rowFill, slots);
            }
        }

        // ---------- mastery tab ----------

        /// <summary>
        /// Every tracked biome that is revealed (or all with UstalikHepsiAcik) on the left; the
        /// chosen biome's Chef's Kiss count, each tier's need and the options of its tiers on the
        /// right, the unlocked ones as buttons.
        /// </summary>
        private void BuildMastery()
        {
            // The page is rebuilt from scratch on every call: when the tab is shown, when a biome
            // is clicked and after a perk is chosen.
            _masteryFill = Refill(_masteryFill, _masteryPage, "Mastery", new Vector2(PageW, PageH));
            const float infoH = 62f, listW = 170f;
            float top = PageH / 2f, left = -PageW / 2f;
            // The info box along the bottom of the page shows a hint until a perk button is
            // hovered.
            _perkInfo = UIFactory.CreateText(_masteryFill, L.T("craftmenu.mastery_hint"), 14, TextAnchor.MiddleCenter, Soft,
                new Vector2(0f, -top + infoH / 2f), new Vector2(PageW - 20f, infoH));
            _perkInfo.horizontalOverflow = HorizontalWrapMode.Wrap;

            bool all = Plugin.MasteryShowAll != null && Plugin.MasteryShowAll.Value;
            var shown = new List<Biome>();
            foreach (Biome b in Mastery.Tracked) if (all || Mastery.Revealed(b)) shown.Add(b);
            if (shown.Count == 0)
            {
                UIFactory.CreateText(_masteryFill, L.T("craftmenu.no_mastery"), 16, TextAnchor.MiddleCenter, Dim, Vector2.zero, new Vector2(PageW, 40f));
                return;
            }
            // The kept biome is used only if it is still in the list; otherwise the first shown
            // biome takes its place.
            if (!shown.Contains(_biome)) _biome = shown[0];
            for (int i = 0; i < shown.Count; i++)
            {
                Biome b = shown[i];
                var bb = TextButton(_masteryFill, Biomes.Name(b), new Vector2(left + 8f + listW / 2f, top - 26f - i * 46f), new Vector2(listW, 40f), 16);
                foreach (Text t in bb.GetComponentsInChildren<Text>()) t.color = b == _biome ? UIFactory.ValheimOrange : Color.white;
                // b is declared inside the loop body, so each button captures its own biome.
                bb.onClick.AddListener(() => { _biome = b; BuildMastery(); });
            }

            Biome biome = _biome;
            int count = Mastery.Count(biome);
            // The right-hand column is 322 wide, centred at x 89, beside the 170 wide biome list.
            float w = PageW - listW - 24f, x = left + listW + 16f + w / 2f;
            var sig = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Mastery.SignatureItem(biome) ?? "") : null;
            UIFactory.CreateIcon(_masteryFill, UIFactory.GetItemIcon(sig != null ? sig.GetComponent<ItemDrop>() : null), new Vector2(34f, 34f),
                new Vector2(x - w / 2f + 17f, top - 24f));
            UIFactory.CreateText(_masteryFill, Biomes.Name(biome) + "  " + L.T("craftmenu.kiss_count", count), 18, TextAnchor.MiddleLeft, UIFactory.ValheimOrange,
                new Vector2(x + 22f, top - 24f), new Vector2(w - 44f, 34f));
            float y = top - 62f;
            for (int t = 1; t <= Mastery.TierCount(biome); t++)
            {
                // tier is a copy of t for the lambdas below, since every closure would otherwise
                // see the loop variable's final value.
                int tier = t, need = Mastery.Need(biome, t);
                bool open = Mastery.Unlocked(biome, t);
                Perk chosen = Mastery.Chosen(biome, t);
                // The progress is capped at the need: 12 kisses against a need of 10 shows 10/10.
                UIFactory.CreateText(_masteryFill, L.T("craftmenu.tier", t, Mathf.Min(count, need), need), 15, TextAnchor.MiddleLeft,
                    open ? Color.white : Dim, new Vector2(x, y), new Vector2(w, 24f));
                Perk[] opts = Mastery.Options(biome, t);
                for (int k = 0; opts != null && k < opts.Length; k++)
                {
                    Perk p = opts[k];
                    // Options go in two columns of half the column width, at x - w/4 and x + w/4;
                    // each tier row takes 84 units.
                    var btn = UIFactory.CreateButton(_masteryFill, Mastery.PerkName(p), new Vector2(x - w / 4f + k * w / 2f, y - 36f),
                        new Vector2(w / 2f - 6f, 40f), Mastery.PerkSprite(p));
                    foreach (Text tx in btn.GetComponentsInChildren<Text>())
                    {
                        tx.fontSize = 15;
                        tx.color = p == chosen ? UIFactory.ValheimOrange : open ? Color.white : Dim;
                        if (p == chosen) tx.fontStyle = FontStyle.Bold;
                    }
                    if (p == chosen) UIFactory.AddOutline(btn.gameObject, UIFactory.ValheimOrange);
                    // Locked tiers still show their options, but the buttons cannot be pressed.
                    btn.interactable = open;
                    btn.gameObject.AddComponent<HoverHandler>().OnEnter = () => { if (_perkInfo != null) _perkInfo.text = PerkInfo(biome, tier, p); };
                    btn.onClick.AddListener(() => ChoosePerk(biome, tier, p));
                }
                y -= 84f;
            }
        }

        /// <summary>
        /// Builds the hover text: the perk name in orange rich text, its state (chosen, can be
        /// chosen or locked), then its description for the biome.
        /// </summary>
        private static string PerkInfo(Biome b, int tier, Perk p)
        {
            string state = Mastery.Chosen(b, tier) == p ? L.T("craftmenu.chosen")
                : Mastery.Unlocked(b, tier) ? L.T("craftmenu.click_to_choose") : L.T("craftmenu.locked");
            return "<color=#FFA13C>" + Mastery.PerkName(p) + "</color> (" + state + ")\n" + Mastery.PerkDesc(p, b);
        }

        private void ChoosePerk(Biome b, int tier, Perk p)
        {
            // Checks the lock again, so a locked tier plays a miss sound and changes nothing.
            if (!Mastery.Unlocked(b, tier)) { Sfx.Play(SfxKind.Miss, 0.4f, 0.08f); return; }
            Mastery.Choose(b, tier, p);
            Sfx.Play(SfxKind.Ding, 0.5f, 0.08f);
            // The page is rebuilt first so the new choice is highlighted, and the info text is
            // then set again on the new page.
            BuildMastery();
            if (_perkInfo != null) _perkInfo.text = PerkInfo(b, tier, p);
        }

        // ---------- per frame ----------

        /// <summary>
        /// Arrow keys move the selection (held: repeating) and change the quantity, Enter crafts.
        /// In gamepad mode without the safety lock the D-pad does the same, A crafts and LB/RB
        /// switch tabs. The cancel key is the owning window's.
        /// </summary>
        public void Tick()
        {
            // Nothing runs while the menu is hidden, including the gamepad shortcuts.
            if (_destroyed || Root == null || !Root.activeInHierarchy) return;
            bool pad = PadNavActive && !Safety.Locked;
            if (pad && _pages.Count > 1)
            {
                // LB and RB wrap around: with three pages, LB on tab 0 goes to tab 2. The frame
                // ends there, so the same press is not also used on the new page.
                if (Pad.Down(Pad.B.LB)) { ShowTab((_tab + _pages.Count - 1) % _pages.Count); return; }
                if (Pad.Down(Pad.B.RB)) { ShowTab((_tab + 1) % _pages.Count); return; }
            }
            // Selection, quantity and craft keys work only on the recipe list.
            if (_tab != 0) return;
            UpdateQuantity();
            // Up wins when both directions are held.
            int dir = Input.GetKey(KeyCode.UpArrow) || (pad && Pad.Held(Pad.B.Up)) ? -1
                : Input.GetKey(KeyCode.DownArrow) || (pad && Pad.Held(Pad.B.Down)) ? 1 : 0;
            // A fresh press moves at once and waits 0.35 seconds; after that it moves every
            // Pad.ScrollRepeatSeconds. Unscaled time keeps the repeat running when the game's time
            // scale is changed.
            if (dir == 0) _repeat = -1f;
            else if (_repeat < 0f) { Move(dir); _repeat = FirstRepeat; }
            else if ((_repeat -= Time.unscaledDeltaTime) <= 0f) { Move(dir); _repeat = Pad.ScrollRepeatSeconds; }
            // Quantity and craft respond only on the frame a key goes down, so holding them does
            // not repeat.
            if (Input.GetKeyDown(KeyCode.LeftArrow) || (pad && Pad.Down(Pad.B.Left))) SetQuantity(Quantity - 1);
            if (Input.GetKeyDown(KeyCode.RightArrow) || (pad && Pad.Down(Pad.B.Right))) SetQuantity(Quantity + 1);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || (pad && Pad.Down(Pad.B.A))) Craft();
        }

        /// <summary>
        /// Stops at either end instead of wrapping. No sound plays when the selection cannot move.
        /// </summary>
        private void Move(int dir)
        {
            if (_entries.Count == 0) return;
            int i = Mathf.Clamp(_selected + dir, 0, _entries.Count - 1);
            if (i == _selected) return;
            Select(i);
            Sfx.Play(SfxKind.Pop, 0.2f, 0.08f);
        }

        // ---------- helpers ----------

        private static RectTransform Box(Transform parent, string name, Vector2 size, Vector2 pos)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Replaces a content box with a fresh one, hiding the old at once since its destroy
        /// lands only at the end of the frame.
        /// </summary>
        private static RectTransform Refill(RectTransform old, Transform parent, string name, Vector2 size)
        {
            if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            return Box(parent, name, size, Vector2.zero);
        }

        /// <summary>
        /// Creates a button with no icon, centres its label and stretches the label over the whole
        /// button.
        /// </summary>
        private static Button TextButton(Transform parent, string label, Vector2 pos, Vector2 size, int fontSize)
        {
            var b = UIFactory.CreateButton(parent, label, pos, size, null);
            foreach (Text t in b.GetComponentsInChildren<Text>())
            {
                t.alignment = TextAnchor.MiddleCenter;
                t.fontSize = fontSize;
                t.rectTransform.offsetMin = Vector2.zero;
                t.rectTransform.offsetMax = Vector2.zero;
            }
            return b;
        }
    }
}
