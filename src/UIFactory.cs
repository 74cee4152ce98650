/*
 * Builds and styles Unity UI elements so the mod's panels look like the game's own inventory
 * screen. LoadStyle caches a font and the panel, button and slot looks from InventoryGui into
 * static fields. The Style and Create methods call it, directly or through DefaultFont, and fall
 * back to flat colours and outlines when a sprite was not found. CreateListRow builds on
 * CreateButton, which builds on CreateImage, CreateIcon and CreateText. PlaceAtCraftingPanel puts
 * a menu and an optional side panel beside the crafting panel, kept inside the canvas.
 * HoverHandler passes pointer enter and exit on to delegates.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Everything here is static, so the cached style is shared by every caller for as long as the
    /// process runs.
    /// </summary>
    public static class UIFactory
    {
        private const bool UseGameSlotSprite = false;

        public static readonly Color PanelColor = new Color(0.07f, 0.06f, 0.05f, 0.85f);
        public static readonly Color BorderColor = new Color(0.35f, 0.3f, 0.22f, 0.9f);
        public static readonly Color ValheimOrange = new Color(1.0f, 0.631f, 0.235f, 1f);
        /// <summary>
        /// Normal, selected and disabled tint of rows made by CreateListRow.
        /// </summary>
        public static readonly Color RowColor = new Color(0f, 0f, 0f, 0.35f);

        // İlerleme çubuğu
        public static readonly Color TrackFill = new Color(0.06f, 0.05f, 0.04f, 0.92f);
        /// <summary>
        /// Outline colour that StyleTrack draws around a progress track.
        /// </summary>
        public static readonly Color Bronze = new Color(0.62f, 0.47f, 0.26f, 1f);
        public static readonly Color SlotBorder = new Color(0.45f, 0.36f, 0.22f, 0.95f);

        // Oyunun kendi slot görseli ve biçemi
        private static Sprite _slotSprite;
        /// <summary>
        /// These defaults stay in place when the inventory slot prefab has no sprite.
        /// </summary>
        private static Image.Type _slotType = Image.Type.Sliced;
        private static float _slotPPU = 1f;
        private static Color _slotColor = Color.white;
        // Oyunun kendi panel görseli ve biçemi
        private static Sprite _panelSprite;
        private static Image.Type _panelType = Image.Type.Sliced;
        private static float _panelPPU = 1f;
        private static Color _panelColor = Color.white;
        // Oyunun kendi düğme görseli ve biçemi
        private static Sprite _buttonSprite;
        private static Image.Type _buttonType = Image.Type.Sliced;
        private static float _buttonPPU = 1f;
        /// <summary>
        /// Set whenever the craft button exists, even if its Image has no sprite. StyleButton
        /// copies the transition, colours and sprite state only when this is true.
        /// </summary>
        private static bool _hasButtonColors;
        private static ColorBlock _buttonColors;
        private static Selectable.Transition _buttonTransition = Selectable.Transition.ColorTint;
        private static SpriteState _buttonSprites;
        private static Font _font;
        private static Font _legacyFont;
        /// <summary>
        /// Becomes true only once a font has been found, so LoadStyle keeps retrying on every call
        /// until then.
        /// </summary>
        private static bool _styleLoaded;

        /// <summary>Oyunun kendi yazı tipi, o da yoksa gömülü LegacyRuntime.</summary>
        public static Font DefaultFont
        {
            get
            {
                // The font is looked up lazily on first use. If no game font is found, the
                // built-in LegacyRuntime font is loaded once and kept in _legacyFont.
                LoadStyle();
                if (_font != null) return _font;
                if (_legacyFont == null) _legacyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return _legacyFont;
            }
        }

        /// <summary>
        /// Oyunun kendi yazı tipini ve arayüz görsellerini (panel, düğme, slot kutucuğu) okur.
        /// Envanter arayüzünden alınamayan görseller adlarına göre yüklü kaynaklardan aranır.
        /// </summary>
        public static void LoadStyle()
        {
            // Sprites found by an earlier attempt that ended without a font stay cached, but a
            // later attempt overwrites them.
            if (_styleLoaded) return;
            try
            {
                foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (f == null) continue;
                    // An exact name match wins and ends the scan.
                    if (f.name == "AveriaSerifLibre-Bold") { _font = f; break; }
                    // The first name containing "Averia" is only a fallback, so the scan goes on
                    // in case the exact match comes later.
                    if (_font == null && f.name.Contains("Averia")) _font = f;
                }
                // Falls back to a font read by reflection from Jotunn's GUIManager.
                if (_font == null) _font = JotunnFont();

                var invGui = InventoryGui.instance;
                if (invGui != null && invGui.m_craftButton != null)
                {
                    var img = invGui.m_craftButton.GetComponent<Image>();
                    if (img != null && img.sprite != null)
                    {
                        _buttonSprite = img.sprite;
                        _buttonType = img.type;
                        _buttonPPU = img.pixelsPerUnitMultiplier;
                    }
                    // The colours and transition are copied even when the button's Image had no
                    // sprite.
                    _buttonColors = invGui.m_craftButton.colors;
                    _hasButtonColors = true;
                    _buttonTransition = invGui.m_craftButton.transition;
                    _buttonSprites = invGui.m_craftButton.spriteState;
                }

                if (invGui != null && invGui.m_playerGrid != null && invGui.m_playerGrid.m_elementPrefab != null)
                {
                    var slotImg = invGui.m_playerGrid.m_elementPrefab.GetComponent<Image>();
                    if (slotImg != null && slotImg.sprite != null)
                    {
                        _slotSprite = slotImg.sprite;
                        _slotType = slotImg.type;
                        _slotPPU = slotImg.pixelsPerUnitMultiplier;
                        _slotColor = slotImg.color;
                    }
                }

                // The panel look is taken from the crafting panel's background image, as chosen by
                // FindBackground.
                if (invGui != null && invGui.m_crafting != null)
                {
                    var bgImg = FindBackground(invGui.m_crafting);
                    if (bgImg != null)
                    {
                        _panelSprite = bgImg.sprite;
                        _panelType = bgImg.type;
                        _panelPPU = bgImg.pixelsPerUnitMultiplier;
                        _panelColor = bgImg.color;
                    }
                }

                // Envanter arayüzünden alınamayan görseller adlarına göre yüklü görsellerden aranır.
                if (_panelSprite == null || _buttonSprite == null)
                {
                    // Only sprites that are still missing are filled in by name. Sprites found
                    // this way keep the default type, pixels-per-unit and colour (Sliced, 1,
                    // white).
                    foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        if (s == null) continue;
                        if (_panelSprite == null && s.name == "woodpanel_trophys") _panelSprite = s;
                        if (_buttonSprite == null && s.name == "button") _buttonSprite = s;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure only logs a warning. Anything cached before the exception stays
                // cached.
                Jotunn.Logger.LogWarning($"[ChefsKiss] Oyunun arayüz görselleri okunamadı: {ex.Message}");
            }
            // Success depends only on the font; missing sprites do not stop the style from
            // counting as loaded.
            _styleLoaded = _font != null;
            if (_styleLoaded)
                Log.Info($"[ChefsKiss] Arayüz görünümü: yazı {_font.name}, panel {(_panelSprite != null ? _panelSprite.name : "yok")}, düğme {(_buttonSprite != null ? _buttonSprite.name : "yok")}, kutucuk {(_slotSprite != null ? _slotSprite.name : "yok")}");
        }

        /// <summary>Jotunn GUIManager üzerindeki yazı tipi (yansıma ile okunur).</summary>
        private static Font JotunnFont()
        {
            try
            {
                var guiMgr = Jotunn.Managers.GUIManager.Instance;
                if (guiMgr == null) return null;
                var t = guiMgr.GetType();
                // Tries a property first, then a field, with the same name. Any exception or a
                // missing member gives null.
                var pi = t.GetProperty("AveriaSerifBold");
                if (pi != null) return pi.GetValue(guiMgr, null) as Font;
                var fi = t.GetField("AveriaSerifBold");
                if (fi != null) return fi.GetValue(guiMgr) as Font;
            }
            catch { }
            return null;
        }

        /// <summary>Panelin gerçek arka planı: kökündeki görsel, yoksa panelin en az %60'ını kaplayan en geniş çocuk görsel.</summary>
        private static Image FindBackground(RectTransform panel)
        {
            // A sprite on the panel's own root Image is used as the background without checking
            // any children.
            var root = panel.GetComponent<Image>();
            if (root != null && root.sprite != null) return root;
            Image best = null;
            float bestArea = 0f;
            // The floor of 1 keeps the 60% threshold meaningful when the panel rect has zero size.
            float panelArea = Mathf.Max(1f, panel.rect.width * panel.rect.height);
            foreach (var img in panel.GetComponentsInChildren<Image>(true))
            {
                if (img == null || img.sprite == null) continue;
                var r = img.rectTransform.rect;
                float area = r.width * r.height;
                // A child must be strictly larger than the best so far and cover at least 60% of
                // the panel. Example: a 400x600 panel needs an area of at least 144000, so a
                // 380x580 child (220400) is accepted and a 300x300 child (90000) is skipped. On a
                // tie, the first one found is kept.
                if (area <= bestArea || area < panelArea * 0.6f) continue;
                best = img;
                bestArea = area;
            }
            return best;
        }

        /// <summary>Bir paneli oyunun kendi panel görseliyle boyar; görsel yoksa StylePanel kullanılır.</summary>
        public static void StyleVanillaPanel(GameObject go)
        {
            LoadStyle();
            if (go == null) return;
            var img = go.GetComponent<Image>();
            if (img == null) return;
            // Without a panel sprite, StylePanel only raises the alpha, because it also stops when
            // there is no sprite.
            if (_panelSprite == null) { StylePanel(go); return; }
            img.sprite = _panelSprite;
            img.type = _panelType;
            img.pixelsPerUnitMultiplier = _panelPPU;
            // Alpha is raised to at least 0.85: a cached alpha of 0.6 becomes 0.85, while 1 stays
            // 1.
            img.color = new Color(_panelColor.r, _panelColor.g, _panelColor.b, Mathf.Max(0.85f, _panelColor.a));
        }

        /// <summary>Paneli en az 0.9 saydamlığa getirir ve en alta oyunun panel görseliyle bir çerçeve ekler.</summary>
        public static void StylePanel(GameObject go)
        {
            LoadStyle();
            if (go == null) return;
            var img = go.GetComponent<Image>();
            if (img == null) return;
            var c = img.color;
            // Only raises alpha. A colour that is already at 0.9 or above is left as it is.
            if (c.a < 0.9f) img.color = new Color(c.r, c.g, c.b, 0.9f);
            if (_panelSprite == null) return;
            // Oyunun kendi panel görseli, panelin ilk çocuğu olarak tüm alanı kaplar.
            var frameGo = new GameObject("Frame", typeof(RectTransform));
            // Each call adds another Frame child.
            frameGo.transform.SetParent(go.transform, false);
            // As the first sibling, the frame is drawn behind the panel's other children.
            frameGo.transform.SetAsFirstSibling();
            var frame = frameGo.AddComponent<Image>();
            frame.sprite = _panelSprite;
            frame.type = _panelType;
            frame.pixelsPerUnitMultiplier = _panelPPU;
            frame.color = new Color(_panelColor.r, _panelColor.g, _panelColor.b, Mathf.Max(0.85f, _panelColor.a));
            // Keeps the frame from taking pointer events meant for the controls above it.
            frame.raycastTarget = false;
            var fr = (RectTransform)frameGo.transform;
            // Zero anchors and offsets stretch the frame over the whole panel.
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            // Elle eklenmiş kenarlıklar kaldırılır.
            foreach (var o in go.GetComponents<Outline>()) Object.Destroy(o);
        }

        /// <summary>İlerleme çubuğu izi: koyu dolgu, bronz kenarlık ve gölge.</summary>
        public static void StyleTrack(GameObject go)
        {
            if (go == null) return;
            var img = go.GetComponent<Image>();
            if (img != null) img.color = TrackFill;
            // In Unity UI, Outline derives from Shadow, so this also removes existing outlines.
            // Destroy takes effect at the end of the frame.
            foreach (var s in go.GetComponents<Shadow>()) Object.Destroy(s);
            var outline = go.AddComponent<Outline>();
            outline.effectColor = Bronze;
            // The outline is offset 1.5 units on each axis, and the shadow below is offset 3 units
            // down and to the right.
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(3f, -3f);
        }

        /// <summary>Slot kutusu: yarı saydam koyu dolgu ve ince kenarlık.</summary>
        public static void StyleSlot(GameObject go)
        {
            LoadStyle();
            if (go == null) return;
            var img = go.GetComponent<Image>();
            if (img == null) return;
            // Clears old shadows and outlines so that repeated calls do not stack borders.
            foreach (var s in go.GetComponents<Shadow>()) Object.Destroy(s);
            // The slot always gets a fixed half-transparent black fill; the cached slot sprite is
            // not applied here.
            img.color = new Color(0f, 0f, 0f, 0.5f);
            var outline = go.AddComponent<Outline>();
            outline.effectColor = SlotBorder;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>Buton: oyunun kendi düğme görseli ve renk geçişleri; etiketler turuncu.</summary>
        public static void StyleButton(Button btn)
        {
            LoadStyle();
            if (btn == null) return;
            var img = btn.GetComponent<Image>();
            if (_buttonSprite != null && img != null)
            {
                img.sprite = _buttonSprite;
                img.type = _buttonType;
                img.pixelsPerUnitMultiplier = _buttonPPU;
                // White shows the sprite untinted, leaving tinting to the copied colour
                // transition.
                img.color = Color.white;
                // The sprite supplies its own border, so outlines added earlier are removed.
                foreach (var o in btn.GetComponents<Outline>()) Object.Destroy(o);
            }
            if (_hasButtonColors)
            {
                btn.transition = _buttonTransition;
                btn.colors = _buttonColors;
                btn.spriteState = _buttonSprites;
            }
            // Only active Text children are coloured, because GetComponentsInChildren without true
            // skips inactive ones.
            foreach (var lbl in btn.GetComponentsInChildren<Text>()) lbl.color = ValheimOrange;
        }

        /// <summary>Düz, tıklanabilir liste satırı: koyu zemin, üzerine gelince ve basınca turuncu renk geçişi.</summary>
        public static Button CreateListRow(Transform parent, string label, Vector2 size, Sprite icon)
        {
            // valheimStyle is false so StyleButton does not replace the colour block set below.
            // The row is created at position zero.
            var btn = CreateButton(parent, label, Vector2.zero, size, icon, false);
            // With a white image, ColorTint shows the ColorBlock colours exactly, so a normal row
            // looks like RowColor.
            btn.GetComponent<Image>().color = Color.white;
            foreach (var o in btn.GetComponents<Outline>()) Object.Destroy(o);
            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = RowColor;
            colors.highlightedColor = new Color(ValheimOrange.r, ValheimOrange.g, ValheimOrange.b, 0.3f);
            colors.pressedColor = new Color(ValheimOrange.r, ValheimOrange.g, ValheimOrange.b, 0.45f);
            // Selected uses the normal colour so a row does not stay orange after it is clicked.
            colors.selectedColor = RowColor;
            colors.disabledColor = RowColor;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            btn.transition = Selectable.Transition.ColorTint;
            btn.colors = colors;
            return btn;
        }

        /// <summary>Menüyü üretim panelinin sol üst köşesine, yan paneli menünün sağına yerleştirir; ikisi de tuvalin içinde tutulur.</summary>
        public static void PlaceAtCraftingPanel(RectTransform canvasRT, RectTransform menu, RectTransform side)
        {
            if (canvasRT == null || menu == null) return;
            var nr = CraftingPanelTracker.GetNormalizedOrDefault();
            var cr = canvasRT.rect;
            // Turns the normalized crafting-panel rect into canvas coordinates, 5% of the canvas
            // height below its top. Example: a 1920x1080 canvas with xMin -960 and yMin -540, nr.x
            // 0.1 and nr.yMax 0.9 gives an anchor of (-768, 378).
            var anchor = new Vector2(cr.xMin + nr.x * cr.width, cr.yMin + (nr.yMax - 0.05f) * cr.height);
            var ms = menu.sizeDelta;
            // Menünün sol üst köşesi bağlantı noktasına gelir.
            var center = anchor + new Vector2(ms.x * 0.5f, -ms.y * 0.5f);
            // ClampInside measures from the canvas centre, so the menu is expected to be anchored
            // at the centre. Example: a 400x500 menu at the anchor above gets the centre (-568,
            // 128).
            menu.anchoredPosition = ClampInside(canvasRT, center, ms);
            if (side != null)
            {
                var ss = side.sizeDelta;
                var m = menu.anchoredPosition;
                // The side panel sits 12 units to the right of the menu, and their top edges line
                // up. It uses the menu's already clamped position.
                var scenter = new Vector2(m.x + ms.x * 0.5f + 12f + ss.x * 0.5f, m.y + ms.y * 0.5f - ss.y * 0.5f);
                side.anchoredPosition = ClampInside(canvasRT, scenter, ss);
            }
        }

        private static Vector2 ClampInside(RectTransform canvasRT, Vector2 center, Vector2 size)
        {
            var half = canvasRT.rect.size * 0.5f;
            // Keeps the whole rect 10 units inside the canvas edges on each axis.
            float x = Mathf.Clamp(center.x, -half.x + size.x * 0.5f + 10f, half.x - size.x * 0.5f - 10f);
            float y = Mathf.Clamp(center.y, -half.y + size.y * 0.5f + 10f, half.y - size.y * 0.5f - 10f);
            return new Vector2(x, y);
        }

        public static GameObject CreateImage(Transform parent, Color color, Vector2 size, Vector2 pos)
        {
            var go = new GameObject("Image", typeof(RectTransform));
            // Passing false keeps the local values, so sizeDelta and anchoredPosition are in the
            // parent's space.
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return go;
        }

        /// <summary>Eşya veya parça ikonu: sprite verilmezse şeffaf kutu.</summary>
        public static Image CreateIcon(Transform parent, Sprite sprite, Vector2 size, Vector2 pos)
        {
            var img = CreateImage(parent, Color.white, size, pos).GetComponent<Image>();
            // Icons do not take pointer events, so clicks reach the button underneath.
            img.raycastTarget = false;
            if (sprite != null) { img.sprite = sprite; img.preserveAspect = true; }
            else img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        /// <summary>DefaultFont yazı tipinde, gölgeli metin.</summary>
        public static Text CreateText(Transform parent, string text, int fontSize, TextAnchor anchor, Color color, Vector2 pos, Vector2 size)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var txt = go.AddComponent<Text>();
            txt.font = DefaultFont;
            txt.fontSize = fontSize;
            txt.alignment = anchor;
            txt.color = color;
            txt.text = text;
            txt.supportRichText = true;
            // Text does not take pointer events, so it does not block the button it labels.
            txt.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            // Okunaklılık için koyu gölge
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return txt;
        }

        /// <summary>Bir arka planın üzerine ince bir dış çizgi ekler.</summary>
        public static void AddOutline(GameObject go, Color color)
        {
            // A 2-unit offset makes a thicker border than the 1.5-unit outlines used for tracks
            // and slots.
            var outline = go.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(2f, -2f);
        }

        /// <summary>Valheim tarzı buton: koyu zemin + ince kenarlık + istenirse öğe simgesi.
        /// valheimStyle=false iken StyleButton uygulanmaz.</summary>
        public static Button CreateButton(Transform parent, string label, Vector2 pos, Vector2 size, Sprite icon = null, bool valheimStyle = true)
        {
            // The dark fill and outline are what stays when StyleButton has no game sprite to
            // apply.
            var go = CreateImage(parent, new Color(0.22f, 0.2f, 0.18f, 0.95f), size, pos);
            AddOutline(go, BorderColor);
            var btn = go.AddComponent<Button>();
            // The background Image is the graphic that the button's colour transition tints.
            btn.targetGraphic = go.GetComponent<Image>();

            float textLeft = 12f;
            if (icon != null)
            {
                // The square icon is 12 units shorter than the button and sits 8 units from its
                // left edge. Example: for a size of (300, 50), ip is 38, the icon x is -123 and
                // the label starts at 58.
                float ip = size.y - 12f;
                CreateIcon(go.transform, icon, new Vector2(ip, ip), new Vector2(-size.x / 2f + ip / 2f + 8f, 0f));
                textLeft = ip + 20f;
            }

            // The label is stretched over the whole button, with a left inset of textLeft and a
            // right padding of 8.
            var text = CreateText(go.transform, label, 20, TextAnchor.MiddleLeft, Color.white, Vector2.zero, Vector2.zero);
            var trt = (RectTransform)text.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(textLeft, 0);
            trt.offsetMax = new Vector2(-8, 0);
            if (valheimStyle) StyleButton(btn);
            return btn;
        }

        /// <summary>Bir eşyanın oyun simgesi, bulunamazsa null.</summary>
        public static Sprite GetItemIcon(ItemDrop item)
        {
            if (item == null) return null;
            var icons = item.m_itemData.m_shared.m_icons;
            // Returns the first icon in the shared item data, or null if there are none.
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>Bir parçanın oyun simgesi, bulunamazsa null.</summary>
        public static Sprite GetPieceIcon(string prefabName)
        {
            // Returns null until the scene's prefab registry exists.
            if (ZNetScene.instance == null) return null;
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            var piece = prefab.GetComponent<Piece>();
            return piece != null ? piece.m_icon : null;
        }
    }

    /// <summary>Bir düğmenin üzerine gelindiğinde (fare giriş/çıkış) callback'leri çağırır.</summary>
    public class HoverHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Both delegates may be left null; an event with no delegate set does nothing.
        /// </summary>
        public System.Action OnEnter;
        public System.Action OnExit;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { OnEnter?.Invoke(); }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { OnExit?.Invoke(); }
    }
}
