/*
 * Draws a translucent pointer hand with a golden press ripple, a pulsing hint label and a small
 * mouse panel over a minigame, to demonstrate a step that is waiting for the player. Each frame,
 * GhostDriver passes the pending demo its run time, the frame delta and one shared GhostHand via
 * GhostTick, then sets the hint from the demo's type name. The demo places the hand with Set or
 * SetScreen, which show it, bring it to the front and update the press animation and mouse panel.
 * Changing demo or leaving the waiting state calls Stop, which calls GhostEnd and hides
 * everything. A demo that throws is remembered and not restarted.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // El göstergesi: minigame parent'ının üstünde, yarı saydam bir el. Bekleyen adımın gösterimini canlandırır;
    // istenirse üstünde bir ipucu yazısı ve basılan fare butonunu gösteren bir fare paneli de çizer.
    public class GhostHand
    {
        private const float HintY = 300f;
        private const int HintSize = 58;

        // Basılınca el küçülür ve altın bir halka açılır.
        private const float PressScale = 0.86f;
        /// <summary>
        /// The ripple runs for 0.35 s, growing from scale 0.3 to 1.2 while fading out; at 60 fps
        /// that is about 21 frames.
        /// </summary>
        private const float RippleTime = 0.35f;
        private const float RippleSize = 46f;
        /// <summary>
        /// With at = 1.0, Click is true for t in [1.0, 1.14), which a demo sampled at 60 fps sees
        /// as about 8 pressed frames.
        /// </summary>
        public const float ClickLength = 0.14f; // Click'in true döndüğü aralığın uzunluğu

        // Ekranda sabit bir fare: basılan sol/sağ butonu gösterir.
        private const float MouseGap = 150f;
        /// <summary>
        /// UpdateMouse computes hold = clamp01((_holdT - 0.2) / 0.15): pure press gold until 0.2 s,
        /// halfway at 0.275 s, full hold white from 0.35 s.
        /// </summary>
        private const float HoldAfter = 0.2f; // kısa basışta buton basılı renginde kalır
        private const float HoldFade = 0.15f; // sonra tutma rengine geçiş süresi
        private const float MousePressDrop = 4f;
        private const float MouseW = 64f, MouseH = 96f, MouseBtnH = 36f;

        private static readonly Vector2 Size = new Vector2(62f, 66f);
        private static readonly Color IdleColor = new Color(1f, 1f, 1f, 0.8f);
        private static readonly Color PressColor = new Color(1f, 0.96f, 0.75f, 0.95f);
        /// <summary>
        /// Used when the panel is created and as the fallback in PlaceMouse when there is no
        /// visible area.
        /// </summary>
        private static readonly Vector2 MousePos = new Vector2(360f, 0f);
        private static readonly Color MouseHoldBtn = new Color(1f, 1f, 1f, 1f);
        private static readonly Color MouseBody = new Color(0.12f, 0.1f, 0.08f, 0.92f);
        private static readonly Color MouseIdleBtn = new Color(0.22f, 0.19f, 0.15f, 0.95f);
        private static readonly Color MouseUseBtn = new Color(1f, 0.84f, 0.3f, 0.45f);
        private static readonly Color MousePressBtn = new Color(1f, 0.86f, 0.32f, 1f);

        private readonly GameObject _root;
        private readonly RectTransform _rt;
        private readonly Image _img, _ripple;
        private readonly Text _hint;
        private readonly GameObject _mouse; // fare gövdesi (raycastTarget yok)
        private readonly Image _btnL, _btnR;
        private bool _right;
        private bool _wasPressed;
        /// <summary>
        /// 1 means the ripple has finished and is fully transparent; a press resets it to 0.
        /// </summary>
        private float _rippleT = 1f;
        /// <summary>
        /// Seconds the current press has lasted; a new press or a release sets it back to 0.
        /// </summary>
        private float _holdT;

        // Ayar yoksa açık sayılır.
        public static bool Enabled { get { return Plugin.GhostHandOn == null || Plugin.GhostHandOn.Value; } }

        /// <summary>
        /// Creates three siblings under parent: the root holding the ripple and the hand, the hint
        /// text and the mouse panel. All start inactive and appear only through Set, SetScreen or
        /// SetHint. The ripple is created before the hand so the hand draws over it.
        /// </summary>
        public GhostHand(Transform parent)
        {
            _root = new GameObject("CookingQTE_GhostHand", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rt = (RectTransform)_root.transform;
            _rt.sizeDelta = Vector2.zero; // kendi alanı yok; sadece bir nokta
            // Starts at alpha 0, so it is invisible until the first press.
            _ripple = PixelArt.Img(_root.transform, CauldronStirStep.RingSprite, new Color(1f, 0.85f, 0.4f, 0f), new Vector2(RippleSize, RippleSize), Vector2.zero);
            _ripple.raycastTarget = false;
            _img = PixelArt.Img(_root.transform, PixelArt.Hand, IdleColor, Size, Vector2.zero);
            _img.raycastTarget = false;
            // Eğik: fare imleci gibi.
            RectTransform rt = _img.rectTransform;
            // The pivot sits near the top-left fingertip, so the hand's position is where the tip
            // points, and the 20 degree tilt turns around that tip.
            rt.pivot = new Vector2(0.3f, 0.97f); // parmak ucu pivotta
            rt.anchoredPosition = Vector2.zero;
            rt.localRotation = Quaternion.Euler(0f, 0f, 20f);
            // Koyu zeminde ayrılsın diye ince siyah kontur.
            UIFactory.AddOutline(_img.gameObject, new Color(0f, 0f, 0f, 0.85f));
            _root.SetActive(false);
            // İpucu yazısı: minigame parent'ında.
            _hint = UIFactory.CreateText(parent, "", HintSize, TextAnchor.MiddleCenter, new Color(1f, 0.82f, 0.35f, 1f), new Vector2(0f, HintY), new Vector2(900f, 90f));
            _hint.fontStyle = FontStyle.Bold;
            _hint.raycastTarget = false;
            // Okunsun diye siyah kontur.
            UIFactory.AddOutline(_hint.gameObject, new Color(0f, 0f, 0f, 0.95f));
            _hint.gameObject.SetActive(false);
            // Fare paneli; sadece gösterim, tıklanmaz.
            _mouse = UIFactory.CreateImage(parent, MouseBody, new Vector2(MouseW, MouseH), MousePos);
            UIFactory.AddOutline(_mouse, new Color(0f, 0f, 0f, 0.9f));
            _mouse.GetComponent<Image>().raycastTarget = false;
            // Each button is 29 wide at x = ±15.5, leaving a 2-unit gap inside the 64-wide body.
            // At y = 28 with half-height 18, a button's top edge is at 46, just under the body's
            // top at 48.
            float side = 29f, centre = 28f;
            GameObject lb = UIFactory.CreateImage(_mouse.transform, MouseIdleBtn, new Vector2(side, MouseBtnH), new Vector2(-side / 2f - 1f, centre));
            GameObject rb = UIFactory.CreateImage(_mouse.transform, MouseIdleBtn, new Vector2(side, MouseBtnH), new Vector2(side / 2f + 1f, centre));
            _btnL = lb.GetComponent<Image>(); _btnR = rb.GetComponent<Image>();
            _btnL.raycastTarget = _btnR.raycastTarget = false;
            UIFactory.CreateImage(_mouse.transform, new Color(0.55f, 0.5f, 0.42f, 1f), new Vector2(5f, 12f), new Vector2(0f, centre - 2f)).GetComponent<Image>().raycastTarget = false; // bölücü
            _mouse.SetActive(false);
        }

        // "Sağ basılı" desenli oyunlar: fare paneli sağ butonu vurgulasın diye.
        public void UseRightButton(bool right) { _right = right; }

        /// <summary>
        /// Picks the used button from _right. When it is pressed, its colour blends from gold to
        /// white with hold time. When not pressed, it shows translucent gold to mark which button
        /// will be used. The other button stays idle.
        /// </summary>
        private void UpdateMouse(bool pressed)
        {
            if (_mouse == null) { return; }
            if (!_mouse.activeSelf) { _mouse.SetActive(true); }
            // Brings the panel to the front on every call, so elements the game adds later do not
            // cover it.
            _mouse.transform.SetAsLastSibling(); // fare öne alınır
            PlaceMouse(pressed);
            Image hot = _right ? _btnR : _btnL, other = _right ? _btnL : _btnR;
            float hold = Mathf.Clamp01((_holdT - HoldAfter) / HoldFade);
            Color col = Color.Lerp(MousePressBtn, MouseHoldBtn, hold);
            hot.color = pressed ? col : MouseUseBtn;
            other.color = MouseIdleBtn;
            hot.rectTransform.localScale = Vector3.one * (pressed ? 0.92f : 1f);
        }

        /// <summary>
        /// Places the panel 182 units right of the midpoint of the visible area's right edge,
        /// converted into the canvas's local space. A press moves it 4 units down, so the panel
        /// appears to dip on a click.
        /// </summary>
        private void PlaceMouse(bool pressed)
        {
            RectTransform rt = (RectTransform)_mouse.transform;
            RectTransform canvas = rt.parent as RectTransform;
            RectTransform space = StudioCamera.VisibleArea();
            Vector2 pos = MousePos; // görünür alan yoksa varsayılan
            if (space != null && canvas != null)
            {
                Vector3[] corners = new Vector3[4];
                space.GetWorldCorners(corners); // 0 bl,1 tl,2 tr,3 br
                Vector3 right = (corners[2] + corners[3]) * 0.5f;
                pos = (Vector2)canvas.InverseTransformPoint(right) + new Vector2(182f, 0f);
            }
            if (pressed) { pos.y -= MousePressDrop; }
            rt.anchoredPosition = pos;
        }

        // text null/boşsa yazı gizlenir.
        public void SetHint(string text)
        {
            if (_hint == null) { return; }
            bool show = !string.IsNullOrEmpty(text);
            // Calls SetActive only when the state changes.
            if (_hint.gameObject.activeSelf != show) { _hint.gameObject.SetActive(show); }
            if (!show) { return; }
            _hint.text = text;
            _hint.transform.SetAsLastSibling(); // yazı öne alınır
            // Scales between 0.95 and 1.05 at 5 rad/s, one pulse about every 1.26 s.
            _hint.transform.localScale = Vector3.one * (1f + 0.05f * Mathf.Sin(Time.time * 5f));
        }

        // Demo türüne göre ipucu yazısı; yoksa null.
        public static string HintFor(IGhostDemo demo)
        {
            if (demo == null) { return null; }
            // Matches on the runtime type's short name, so a namespace does not matter. Any
            // unlisted type returns null, which SetHint turns into a hidden label.
            switch (demo.GetType().Name)
            {
                case "MeatChopStep":
                case "ChopStep": return L.T("ghosthand.cut");
                case "HammerSmashStep":
                case "SqueezeStep": return L.T("ghosthand.smash");
                case "TankardHoneyStep":
                case "HoneyStep": return L.T("ghosthand.cover_surface");
                case "ConveyorStep": return L.T("ghosthand.throw_right_ingredient");
                case "CauldronAssembleStep": return L.T("ghosthand.throw_right_order");
                case "StirStep":
                case "CauldronStirStep": return L.T("ghosthand.stir");
                case "WorldStirStep": return L.T("ghosthand.stir");
                case "SkewerStep": return L.T("ghosthand.skewer");
                case "WrapStep": return L.T("ghosthand.fold_wrap");
                case "KneadStep": return L.T("ghosthand.knead");
                case "DustStep": return L.T("ghosthand.dust_flour");
                case "FishCleanStep": return L.T("ghosthand.cut_debone");
                case "PieStep": return L.T("ghosthand.place_slice");
                case "FeastArrangeStep": return L.T("ghosthand.plate");
                case "FeastSprinkleStep": return L.T("ghosthand.sprinkle_spices");
                case "FeastPourStep": return L.T("ghosthand.cover_tray");
                case "ReheatPanStep":
                case "ReheatStep":
                // These three share one key from outside the ghosthand group.
                case "BarStep": return L.T("cooking.keep_green");
                case "PeelStep": return L.T("ghosthand.peel");
                case "MushroomCleanStep": return L.T("ghosthand.clean");
                case "EggCrackStep": return L.T("ghosthand.crack");
                case "GrindStep": return L.T("ghosthand.spin_fast");
                case "StuffStep": return L.T("ghosthand.press_hold_release");
                default: return null;
            }
        }

        public bool Visible { get { return _root != null && _root.activeSelf; } }
        /// <summary>
        /// local is a point in space's own coordinates, converted to world position. If space is
        /// null, the call returns without showing the hand.
        /// </summary>
        public void Set(RectTransform space, Vector2 local, bool pressed)
        {
            if (_root == null || space == null) { return; }
            if (!_root.activeSelf) { _root.SetActive(true); }
            _root.transform.SetAsLastSibling(); // oyunun kendi öğelerinin üstünde çizilsin
            _rt.position = space.TransformPoint(local); // space'in yerel noktası dünya konumuna
            SetPressed(pressed);
            UpdateMouse(pressed);
        }

        // Eli bir ekran noktasına koyar.
        public void SetScreen(Vector2 screen, bool pressed)
        {
            if (_root == null) { return; }
            RectTransform parent = _rt.parent as RectTransform;
            if (parent == null) { return; }
            Vector2 local;
            // A null camera treats screen as an overlay-canvas point. If the conversion fails, the
            // hand keeps its previous state and position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out local)) { return; }
            if (!_root.activeSelf) { _root.SetActive(true); }
            _root.transform.SetAsLastSibling();
            _rt.anchoredPosition = local;
            SetPressed(pressed);
            UpdateMouse(pressed);
        }

        /// <summary>
        /// Must run once per frame because it uses Time.deltaTime. A rising edge restarts the
        /// ripple and the hold timer, holding adds to the timer, and the ripple advances whether
        /// pressed or not.
        /// </summary>
        private void SetPressed(bool pressed)
        {
            if (pressed && !_wasPressed) { _rippleT = 0f; _holdT = 0f; } // basma anı
            if (pressed && _wasPressed) { _holdT += Time.deltaTime; } // basılı tutma süresi birikir
            if (!pressed) { _holdT = 0f; } // bırakınca sıfırla
            _wasPressed = pressed;
            _img.color = pressed ? PressColor : IdleColor;
            _img.rectTransform.localScale = Vector3.one * (pressed ? PressScale : 1f);
            _rippleT = Mathf.Min(1f, _rippleT + Time.deltaTime / RippleTime);
            float t = _rippleT;
            // t = 0 gives scale 0.3 and alpha 0.8, t = 0.5 gives 0.75 and 0.4, and t = 1 gives 1.2
            // and 0.
            _ripple.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.2f, t);
            _ripple.color = new Color(1f, 0.85f, 0.4f, (1f - t) * 0.8f);
        }

        /// <summary>
        /// Clearing _wasPressed makes the next press count as new and replay the ripple. Clearing
        /// _right means the next demo must call UseRightButton again for the right button.
        /// </summary>
        public void Hide()
        {
            _wasPressed = false;
            _rippleT = 1f;
            if (_root != null) { _root.SetActive(false); }
            if (_hint != null) { _hint.gameObject.SetActive(false); }
            if (_mouse != null) { _mouse.SetActive(false); }
            _right = false;
        }
        public void Destroy()
        {
            // The hand and ripple are children of _root and go with it. The hint and mouse panel
            // sit under the parent, so they are destroyed separately.
            if (_root != null) { UnityEngine.Object.Destroy(_root); }
            if (_hint != null) { UnityEngine.Object.Destroy(_hint.gameObject); }
            if (_mouse != null) { UnityEngine.Object.Destroy(_mouse); }
        }

        // t, [at, at + ClickLength) aralığındaysa true.
        public static bool Click(float t, float at)
        {
            return t >= at && t < at + ClickLength;
        }

        // t'yi [0, period) içine sarar; period geçersizse 0.
        public static float Loop(float t, float period)
        {
            // The negated comparison also returns 0 for a NaN period.
            if (!(period > 0f)) { return 0f; }
            // Example: Loop(5.5, 2) = 1.5.
            return Mathf.Repeat(t, period);
        }

        // Yumuşak (smoothstep) ara değer.
        public static Vector2 Ease(Vector2 a, Vector2 b, float k)
        {
            k = Mathf.Clamp01(k);
            // Smoothstep: k = 0.5 gives exactly halfway, and k = 0.25 gives 0.15625 of the way,
            // slowing the start and end.
            return Vector2.Lerp(a, b, k * k * (3f - 2f * k));
        }
    }

    // Bekleyen demo için hayalet eli sürer; hata veren demoyu bir daha başlatmaz.
    public class GhostDriver
    {
        private GhostHand _hand;
        private IGhostDemo _demo;
        /// <summary>
        /// Seconds since the current demo started; Stop resets it.
        /// </summary>
        private float _t;
        private IGhostDemo _broken; // hata veren demo tekrar başlatılmaz

        public void Tick(Transform parent, IGhostDemo demo, bool waiting, float dt)
        {
            // The hand runs only when all of these hold: a step is waiting, there is a demo, it is
            // not the remembered failing one, and the setting allows it.
            bool now = waiting && demo != null && !ReferenceEquals(demo, _broken) && GhostHand.Enabled;
            // A different demo from last frame triggers Stop, so the old demo gets GhostEnd and
            // the new one starts from t = 0.
            if (!now || !ReferenceEquals(demo, _demo)) { Stop(); }
            if (!now) { return; }
            // The hand is built under the parent from the first active tick; later parent values
            // are ignored while it exists.
            if (_hand == null) { _hand = new GhostHand(parent); }
            _demo = demo;
            // _t increases before the call, so the first GhostTick sees t equal to dt.
            _t += dt;
            try
            {
                demo.GhostTick(_t, dt, _hand);
                _hand.SetHint(GhostHand.HintFor(demo)); // ipucu yazısı
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Hayalet el gösterimi durdu: " + e);
                // Stop still calls GhostEnd on the failing demo because _demo was already set.
                // _broken holds only one demo, so a later failure replaces it and the earlier demo
                // can run again.
                Stop(); _demo = null; _broken = demo; // bu demo bir daha denenmez
            }
        }

        public bool IsBroken(IGhostDemo demo) { return demo != null && ReferenceEquals(demo, _broken); }

        public void Stop()
        {
            // An exception from GhostEnd is logged and swallowed, so the reset and Hide below
            // still run.
            if (_demo != null) { try { _demo.GhostEnd(); } catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Hayalet el sıfırlanamadı: " + e); } }
            _demo = null;
            _t = 0f;
            if (_hand != null) { _hand.Hide(); }
        }

        public void Destroy()
        {
            // Stop runs first so the current demo gets GhostEnd before the hand's objects are
            // destroyed. A later Tick builds a new hand.
            Stop();
            if (_hand != null) { _hand.Destroy(); }
            _hand = null;
        }
    }
}
