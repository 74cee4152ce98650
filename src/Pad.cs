using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CookingQTE
{
    // Gamepad support, read through ZInput, with the legacy Unity axes and the new Input
    // System as fallbacks. A controller's inputs are mapped onto the keys the mod already
    // uses, and prompts are relabelled for whichever device was used last.
    internal static class Pad
    {
        internal enum B { A, B, X, Y, LB, RB, Back, LT, RT, Up, Down, Left, Right, Count }

        // Cursor speed in pixels per second at 1080p.
        private const float CursorSpeed1080 = 1000f;
        // Time between steps when a D-pad button is HELD rather than flicked.
        private const float ScrollRepeat = 0.14f;

        private static float _lx, _ly, _rx, _ry;
        // A stick pushed past the threshold counts as a D-pad press. Release has hysteresis
        // so a stick resting on the threshold does not buzz.
        private static bool _flickU, _flickD, _flickL, _flickR;
        private static bool _reported;

        private static readonly bool[] _held = new bool[(int)B.Count];
        private static readonly bool[] _prev = new bool[(int)B.Count];
        private static int _frame = -1;

        private static float StickDead => Plugin.PadDeadzone != null ? Plugin.PadDeadzone.Value : 0.25f;
        private static float FlickOn => Plugin.PadStickPush != null ? Plugin.PadStickPush.Value : 0.6f;
        /// <summary>
        /// Release point sits 0.25 below the press point but never inside the deadzone; with
        /// defaults, on at 0.6 and off at 0.35.
        /// </summary>
        private static float FlickOff => Mathf.Max(StickDead, FlickOn - 0.25f);
        private static float TriggerOn => Plugin.PadTriggerPress != null ? Plugin.PadTriggerPress.Value : 0.5f;

        // ---------------- telling devices apart ----------------

        // True while the controller was the last device used.
        public static bool Mode { get; private set; }

        // ---------------- raw readings ----------------

        private static readonly HashSet<string> _bad = new HashSet<string>();

        // ZInput button names, tried in order.
        private static readonly string[] NA = { "JoyButtonA", "JoyJump" };
        private static readonly string[] NB = { "JoyButtonB", "JoyDodge" };
        private static readonly string[] NX = { "JoyButtonX", "JoyUse" };
        private static readonly string[] NY = { "JoyButtonY", "JoyInventory" };
        private static readonly string[] NLB = { "JoyLBumper", "JoyTabLeft" };
        private static readonly string[] NRB = { "JoyRBumper", "JoyTabRight" };
        private static readonly string[] NBack = { "JoyBack", "JoyMap" };
        private static readonly string[] NUp = { "JoyDPadUp" };
        private static readonly string[] NDown = { "JoyDPadDown" };
        private static readonly string[] NLeft = { "JoyDPadLeft" };
        private static readonly string[] NRight = { "JoyDPadRight" };

        // ZInput's own getters, found by reflection.
        private static MethodInfo _mLX, _mLY, _mRX, _mRY, _mLT, _mRT, _mButton;
        private static string _srcReport = "";
        private static bool _reflected;
        // Set while Btn polls the ZInput buttons.
        internal static bool Reading;

        private static Type _gpType;
        private static PropertyInfo _gpCurrent;
        private static bool _gpFailed;

        private static void Reflect()
        {
            // Runs once per session even when it throws, so a failed lookup is not retried every
            // frame.
            if (_reflected) return;
            _reflected = true;
            try
            {
                Type z = typeof(ZInput);
                BindingFlags F = BindingFlags.Public | BindingFlags.Static;
                _mLX = Find(z, "GetJoyLeftStickX", F);
                _mLY = Find(z, "GetJoyLeftStickY", F);
                _mRX = Find(z, "GetJoyRightStickX", F);
                _mRY = Find(z, "GetJoyRightStickY", F);
                _mLT = Find(z, "GetJoyLTrigger", F);
                _mRT = Find(z, "GetJoyRTrigger", F);
                foreach (MethodInfo m in z.GetMethods(F))
                {
                    if (m.Name != "GetButton" || m.ReturnType != typeof(bool)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) { _mButton = m; break; }
                }
                if (_mButton != null)
                {
                    // If the signature does not bind as a delegate, _dButton stays null and
                    // buttons fall back to KeyCodes and the Input System.
                    try { _dButton = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), _mButton); } catch { }
                }

                _dLX = Fast(_mLX); _dLY = Fast(_mLY);
                _dRX = Fast(_mRX); _dRY = Fast(_mRY);
                _dLT = Fast(_mLT); _dRT = Fast(_mRT);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[ChefsKiss] Gamepad: ZInput okunamadı, eski giriş denenecek: {e.Message}"); }

            // Built once and logged on the first pad input, listing which sources were found.
            _srcReport = $"InputSystem=" + (Type.GetType("UnityEngine.InputSystem.Gamepad, Unity.InputSystem") != null) +
                         $" ZInput sol çubuk={(_mLX != null && _mLY != null)} sağ çubuk={(_mRX != null && _mRY != null)} tetik={(_mLT != null && _mRT != null)} düğme={(_mButton != null)}";
        }

        // ZInput axis getters take either no arguments or a single bool flag, which is passed
        // as false. Each is read through a cached delegate rather than MethodInfo.Invoke.
        private static Func<float> _dLX, _dLY, _dRX, _dRY, _dLT, _dRT;

        private static Func<float> Fast(MethodInfo m)
        {
            if (m == null) return null;
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0) return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), m);
                if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                {
                    Func<bool, float> f = (Func<bool, float>)Delegate.CreateDelegate(typeof(Func<bool, float>), m);
                    return () => f(false);
                }
            }
            catch { }
            return null;
        }

        private static MethodInfo Find(Type t, string name, BindingFlags fl)
        {
            foreach (MethodInfo m in t.GetMethods(fl))
            {
                if (m.Name != name || m.ReturnType != typeof(float)) continue;
                return m;
            }
            return null;
        }

        private static float Call(ref Func<float> d, ref MethodInfo m, string legacyAxis)
        {
            if (d != null)
            {
                try { return d(); }
                catch { d = null; m = null; }
            }
            if (m != null)
            {
                try
                {
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType == typeof(bool) ? (object)false
                                : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                    return Convert.ToSingle(m.Invoke(null, args));
                }
                catch { m = null; }
            }
            return Legacy(legacyAxis);
        }

        private static float Legacy(string axis)
        {
            // An axis name Unity rejects is remembered and read as zero afterwards.
            if (string.IsNullOrEmpty(axis) || _bad.Contains(axis)) return 0f;
            try { return Input.GetAxisRaw(axis); }
            catch { _bad.Add(axis); return 0f; }
        }

        // A name that throws once is never asked for again; each button is logged the first
        // time it reads.
        private static System.Func<string, bool> _dButton;
        private static readonly HashSet<string> _seen = new HashSet<string>();

        private static bool Btn(string[] znames, KeyCode legacy, object gp, string gpControl, string gpSub, string id)
        {
            bool v = false;
            string how = null;
            if (_dButton != null && znames != null)
            {
                for (int i = 0; i < znames.Length; i++)
                {
                    string n = znames[i];
                    if (_bad.Contains(n)) continue;
                    // Set around each ZInput call so code hooked into ZInput can tell the poll
                    // apart from the game's own reads.
                    Reading = true;
                    try
                    {
                        // Stops at the first name that reads true; names after it are not polled
                        // this frame.
                        if (_dButton(n)) { v = true; if (id != null && !_seen.Contains(id)) how = "ZInput:" + n; break; }
                        continue;
                    }
                    catch (Exception e)
                    {
                        // A name that throws is skipped for the rest of the session, which also
                        // silences repeats of this log line.
                        _bad.Add(n);
                        Jotunn.Logger.LogInfo($"[ChefsKiss] Gamepad: ZInput adı kullanılamadı: {n} ({e.GetType().Name})");
                    }
                    finally { Reading = false; }
                }
            }
            if (!v && legacy != KeyCode.None)
            {
                try { if (Input.GetKey(legacy)) { v = true; if (id != null && !_seen.Contains(id)) how = "eski:" + legacy; } }
                catch { }
            }
            // The Input System is only tried when gp was fetched, which happens only while a
            // ZInput getter is missing.
            if (!v && gp != null && gpControl != null && GpPressed(gp, gpControl, gpSub))
            { v = true; how = "InputSystem:" + gpControl; }
            if (v && id != null && _seen.Add(id))
                Jotunn.Logger.LogInfo($"[ChefsKiss] Gamepad düğmesi {id} okundu ({how})");
            return v;
        }

        // ---------------- the new Input System, where it is loaded ----------------
        // Every piece is optional: a missing class leaves the other readings in use untouched.
        private static object GpCurrent()
        {
            if (_gpFailed) return null;
            try
            {
                if (_gpType == null)
                {
                    _gpType = Type.GetType("UnityEngine.InputSystem.Gamepad, Unity.InputSystem");
                    if (_gpType == null) { _gpFailed = true; return null; }
                    _gpCurrent = _gpType.GetProperty("current", BindingFlags.Static | BindingFlags.Public);
                    if (_gpCurrent == null) { _gpFailed = true; return null; }
                }
                return _gpCurrent.GetValue(null, null);
            }
            catch { _gpFailed = true; return null; }
        }
        private static readonly Dictionary<string, PropertyInfo> _gpProps = new Dictionary<string, PropertyInfo>();

        private static object Prop(object o, string name)
        {
            if (o == null) return null;
            try
            {
                Type t = o.GetType();
                PropertyInfo p;
                string ck = t.FullName + "." + name;
                // Lookups are cached per type and name, including misses stored as null.
                if (!_gpProps.TryGetValue(ck, out p)) _gpProps[ck] = p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                return p != null ? p.GetValue(o, null) : null;
            }
            catch { return null; }
        }

        private static bool GpPressed(object gp, string control, string sub = null)
        {
            try
            {
                object c = Prop(gp, control);
                if (sub != null) c = Prop(c, sub);
                object b = Prop(c, "isPressed");
                return b is bool && (bool)b;
            }
            catch { return false; }
        }
        private static float GpTrigger(object gp, string control)
        {
            try
            {
                object c = Prop(gp, control);
                if (c == null) return 0f;
                MethodInfo m = c.GetType().GetMethod("ReadValue", Type.EmptyTypes);
                return m != null ? Convert.ToSingle(m.Invoke(c, null)) : 0f;
            }
            catch { return 0f; }
        }
        private static Vector2 GpStick(object gp, string control)
        {
            try
            {
                object c = Prop(gp, control);
                if (c == null) return Vector2.zero;
                MethodInfo m = c.GetType().GetMethod("ReadValue", Type.EmptyTypes);
                if (m == null) return Vector2.zero;
                object v = m.Invoke(c, null);
                return v is Vector2 ? (Vector2)v : Vector2.zero;
            }
            catch { return Vector2.zero; }
        }

        // Whether a controller is attached, rechecked every ConnectedCheckEvery seconds.
        private const float ConnectedCheckEvery = 2f;
        private static bool _connected;
        private static float _connT = -10f;

        private static bool Connected()
        {
            float now = Time.unscaledTime;
            // Joystick names are polled at most every two seconds; _connT starts at -10 so the
            // first call checks at once.
            if (now - _connT < ConnectedCheckEvery) return _connected;
            _connT = now;
            bool found = false;
            try
            {
                foreach (string n in Input.GetJoystickNames())
                    if (!string.IsNullOrEmpty(n)) { found = true; break; }
            }
            catch { found = true; }
            if (!found && GpCurrent() != null) found = true;
            _connected = found;
            return found;
        }

        // ---------------- frame update ----------------

        private static bool _off;
        public static void Tick()
        {
            // Every query calls Tick, so this guard makes the poll run once per frame; it also
            // keeps _prev one frame behind _held, which Down and Up depend on.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            // Live on/off: when off, every cached reading is cleared too, so a button held the
            // instant the gamepad was switched off cannot linger.
            if (Plugin.PadEnabled != null && !Plugin.PadEnabled.Value)
            {
                // Clearing happens only on the first frame off; later frames return at once.
                if (_off) return; _off = true;
                Array.Clear(_prev, 0, _prev.Length); Array.Clear(_held, 0, _held.Length);
                _lx = _ly = _rx = _ry = 0f; Mode = false; return;
            }
            _off = false;

            Reflect();
            // Copied before anything can return early, so a disconnect in this frame still shows
            // as an Up edge for buttons held last frame.
            Array.Copy(_held, _prev, _held.Length);

            if (!Connected())
            {
                Array.Clear(_held, 0, _held.Length);
                _lx = _ly = _rx = _ry = 0f;
                _flickU = _flickL = _flickD = _flickR = false; Mode = false;
                return;
            }

            _lx = Call(ref _dLX, ref _mLX, "JoyAxis 1");
            _ly = Call(ref _dLY, ref _mLY, "JoyAxis 2");
            _rx = Call(ref _dRX, ref _mRX, "JoyAxis 4");
            _ry = Call(ref _dRY, ref _mRY, "JoyAxis 5");
            float lt = Call(ref _dLT, ref _mLT, "JoyAxis 9");
            float rt = Call(ref _dRT, ref _mRT, "JoyAxis 10");

            // The new Input System is consulted only when ZInput lacks a getter; the larger
            // reading wins.
            object gp = (_dButton == null || _dLX == null) ? GpCurrent() : null;
            if (gp != null)
            {
                Vector2 ls = GpStick(gp, "leftStick"), rs = GpStick(gp, "rightStick");
                if (Mathf.Abs(ls.x) > Mathf.Abs(_lx)) _lx = ls.x;
                // The Input System reports stick up as positive y while ZInput's axes treat down
                // as positive, so the y values are negated to match; up flicks read -_ly for the
                // same reason.
                if (Mathf.Abs(ls.y) > Mathf.Abs(_ly)) _ly = -ls.y;
                if (Mathf.Abs(rs.x) > Mathf.Abs(_rx)) _rx = rs.x;
                if (Mathf.Abs(rs.y) > Mathf.Abs(_ry)) _ry = -rs.y;
                lt = Mathf.Max(lt, GpTrigger(gp, "leftTrigger"));
                rt = Mathf.Max(rt, GpTrigger(gp, "rightTrigger"));
            }

            _flickU = Flick(_flickU, -_ly);
            _flickD = Flick(_flickD, _ly);
            _flickL = Flick(_flickL, -_lx);
            _flickR = Flick(_flickR, _lx);

            _held[(int)B.A] = Btn(NA, KeyCode.JoystickButton0, gp, "buttonSouth", null, "A");
            _held[(int)B.B] = Btn(NB, KeyCode.JoystickButton1, gp, "buttonEast", null, "B");
            _held[(int)B.X] = Btn(NX, KeyCode.JoystickButton2, gp, "buttonWest", null, "X");
            _held[(int)B.Y] = Btn(NY, KeyCode.JoystickButton3, gp, "buttonNorth", null, "Y");
            _held[(int)B.LB] = Btn(NLB, KeyCode.JoystickButton4, gp, "leftShoulder", null, "LB");
            _held[(int)B.RB] = Btn(NRB, KeyCode.JoystickButton5, gp, "rightShoulder", null, "RB");
            _held[(int)B.Back] = Btn(NBack, KeyCode.JoystickButton6, gp, "selectButton", null, "Back");
            _held[(int)B.LT] = lt > TriggerOn;
            _held[(int)B.RT] = rt > TriggerOn;

            // The D-pad counts as pressed from a stick flick, a button, or legacy axes 7 and 8.
            float dpadX = Legacy("JoyAxis 7"), dpadY = Legacy("JoyAxis 8");
            // The legacy D-pad axes count past 0.5 in either direction; positive y is up here,
            // unlike the sticks.
            _held[(int)B.Up] = _flickU || Btn(NUp, KeyCode.None, gp, "dpad", "up", "DPadUp") || dpadY > 0.5f;
            _held[(int)B.Down] = _flickD || Btn(NDown, KeyCode.None, gp, "dpad", "down", "DPadDown") || dpadY < -0.5f;
            _held[(int)B.Left] = _flickL || Btn(NLeft, KeyCode.None, gp, "dpad", "left", "DPadLeft") || dpadX < -0.5f;
            _held[(int)B.Right] = _flickR || Btn(NRight, KeyCode.None, gp, "dpad", "right", "DPadRight") || dpadX > 0.5f;

            bool stickActive = StickLen(_lx, _ly) > StickDead || StickLen(_rx, _ry) > StickDead;
            bool any = stickActive;
            for (int i = 0; i < _held.Length && !any; i++) if (_held[i]) any = true;
            // A key press with no controller input puts pad mode away.
            if (!any && Input.anyKeyDown)
                Mode = false;

            if (any) { Mode = true; if (!_reported) { _reported = true; Jotunn.Logger.LogInfo($"[ChefsKiss] Gamepad girişi algılandı. {_srcReport}"); } }
        }

        // Pressed above FlickOn, released below FlickOff, so a stick resting at its own
        // threshold does not chatter.
        private static bool Flick(bool on, float v) { return on ? v > FlickOff : v > FlickOn; }
        private static float StickLen(float x, float y) { return Mathf.Sqrt(x * x + y * y); }

        public static void SetMouseMode() { Mode = false; }

        // ---------------- state queries ----------------

        public static bool Held(B b) { Tick(); return _held[(int)b]; }
        public static bool Down(B b) { Tick(); return _held[(int)b] && !_prev[(int)b]; }
        public static bool Up(B b) { Tick(); return !_held[(int)b] && _prev[(int)b]; }

        // The right stick drives the cursor; the left stick joins in when asked.
        public static Vector2 CursorStick(bool useLeft)
        {
            Tick();
            Vector2 s = new Vector2(_rx, _ry);
            if (useLeft) s += new Vector2(_lx, _ly);
            // Right and left sticks together can exceed length 1; they are capped so the combined
            // push is never faster than one stick at full tilt.
            if (s.magnitude > 1f) s.Normalize();
            float len = s.magnitude;
            if (len < StickDead) return Vector2.zero;
            // Rescales the live range past the deadzone to 0..1 and squares it for fine control
            // near centre; with a 0.25 deadzone, a stick at 0.625 gives g = 0.5 and a speed factor
            // of 0.25.
            float g = (len - StickDead) / (1f - StickDead);
            return (s / len) * (g * g);
        }

        // Pixels per second at this resolution, including the player's cursor-speed setting.
        public static float CursorPxPerSec => CursorSpeed1080 * (Screen.height / 1080f) * (Plugin.PadCursorSpeed != null ? Plugin.PadCursorSpeed.Value : 1f);

        // How long a held menu-navigation button waits between steps.
        public static float ScrollRepeatSeconds => ScrollRepeat;

        // The configured menu button.
        public static bool MenuButtonHeld()
        {
            if (Plugin.PadEnabled != null && !Plugin.PadEnabled.Value) return false;
            Tick();
            // An unset config reads as 0 and falls to the default case, LB.
            switch (Plugin.PadMenuButton != null ? Plugin.PadMenuButton.Value : PadButton.LB)
            {
                case PadButton.RB: return _held[(int)B.RB];
                case PadButton.LT: return _held[(int)B.LT];
                case PadButton.RT: return _held[(int)B.RT];
                case PadButton.Back: return _held[(int)B.Back];
                case PadButton.X: return _held[(int)B.X];
                case PadButton.Y: return _held[(int)B.Y];
                default: return _held[(int)B.LB];
            }
        }
        public static string MenuButtonLabel
        {
            get
            {
                switch (Plugin.PadMenuButton != null ? Plugin.PadMenuButton.Value : PadButton.LB)
                {
                    case PadButton.RB: return "RB";
                    case PadButton.LT: return "LT";
                    case PadButton.RT: return "RT";
                    case PadButton.Back: return "Back";
                    case PadButton.X: return "X";
                    case PadButton.Y: return "Y";
                    default: return "LB";
                }
            }
        }

        // Keyboard-key → pad-button mapping.
        private static bool Map(KeyCode k, out B b)
        {
            switch (k)
            {
                case KeyCode.Space: b = B.A; return true;
                // Two keyboard keys can share a pad button, so either key's check reports the same
                // button.
                case KeyCode.K: case KeyCode.Q: b = B.LB; return true;
                case KeyCode.E: case KeyCode.L: b = B.RB; return true;
                case KeyCode.F: case KeyCode.N: b = B.Y; return true;
                case KeyCode.W: case KeyCode.UpArrow: b = B.Up; return true;
                case KeyCode.S: case KeyCode.DownArrow: b = B.Down; return true;
                case KeyCode.A: case KeyCode.LeftArrow: b = B.Left; return true;
                case KeyCode.D: case KeyCode.RightArrow: b = B.Right; return true;
                case KeyCode.Escape: b = B.B; return true;
                default:
                    // The configured cancel key is also mapped to the pad's B.
                    if (Plugin.CancelKey != null && k == Plugin.CancelKey.Value)
                    { b = B.B; return true; }
                    // b has to be assigned for the out parameter; the false return means it is
                    // ignored.
                    b = B.A;
                    return false;
            }
        }

        // ---------------- keyboard-code helpers ----------------

        private static bool PadOn => Plugin.PadEnabled == null || Plugin.PadEnabled.Value;

        // Input.GetKey and Pad.Held, whichever fires — unless the gamepad switch is off, in which
        // case only the keyboard reads.
        public static bool Key(KeyCode k) { if (Input.GetKey(k)) return true; B b; return PadOn && Map(k, out b) && Held(b); }
        public static bool KeyDown(KeyCode k) { if (Input.GetKeyDown(k)) return true; B b; return PadOn && Map(k, out b) && Down(b); }

        // The prompt to show, re-worded for the device in use.
        public static string Label(string keyboardLabel, string padLabel) { return (Mode && PadOn) ? padLabel : keyboardLabel; }

        // A single keycap mapped to its pad equivalent.
        public static string Cap(string key)
        {
            if (!Mode || !PadOn) return key;
            switch (key) { case "Q": return "LB"; case "E": return "RB"; case "W": return "^"; case "A": return "<"; case "S": return "v"; case "D": return ">"; default: return key; }
        }

        public static string Relabel(string s)
        {
            // Strings without '[' cannot hold any of the replaced tags and are returned unchanged.
            if (!Mode || !PadOn || string.IsNullOrEmpty(s) || s.IndexOf('[') < 0) return s;
            return s.Replace("[Left Click]", "[A]").Replace("[Sol Tık]", "[A]")
                    .Replace("[Right Click]", "[X]").Replace("[Sağ Tık]", "[X]")
                    .Replace("[Space]", "[A]").Replace("[Boşluk]", "[A]");
        }
    }

    // -------------------------------------------------------------------------
    // Moves the real mouse while one of the mod's windows is up: the cursor follows the
    // stick, A/RT press the left button, X/LT the right one, D-pad up/down scroll the wheel,
    // and a real mouse takes the cursor back.
    // -------------------------------------------------------------------------
    [DefaultExecutionOrder(-200)]
    internal class PadBridge : MonoBehaviour
    {
        /// <summary>
        /// Flag values for mouse_event: left down and up, right down and up, wheel.
        /// </summary>
        private const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800;

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint dx, uint dy, int data, UIntPtr extra);
        private struct POINT { public int X, Y; }
        // Switched off when user32 is absent or fails.
        private bool _nativeBroken, _warned;

        private bool _lDown, _rDown;
        private bool _wasOpen, _armed;
        private int _moveFrame = -100;
        private Vector2 _pos;
        private bool _hasPos;
        private float _scrollT;

        // The controller only drives the cursor while one of the mod's windows is showing.
        internal static bool Driving;
        // PadGuard patches, installed once on the first update.
        private static bool _guard;

        public static void Install(GameObject host)
        {
            if (host.GetComponent<PadBridge>() == null) host.AddComponent<PadBridge>();
            if (host.GetComponent<PadCursorShow>() == null) host.AddComponent<PadCursorShow>();
        }

        internal static bool WindowOpen
        {
            get
            {
                return Safety.Locked || MenuWalk.AnyMenuOpen || GambleUI.IsOpen;
            }
        }

        private void Update()
        {
            // Re-checked every frame. When the gamepad is switched off any press already held
            // is released first.
            if (Plugin.PadEnabled != null && !Plugin.PadEnabled.Value) { if (Driving || _wasOpen) { ReleaseButtons(); Driving = false; _wasOpen = false; _hasPos = false; } return; }

            // The guard is tried once only, even if patching throws, so a failure logs a single
            // warning.
            if (!_guard) { _guard = true; try { PadGuard.Patch(new HarmonyLib.Harmony("Garravia.ChefsKiss.padguard")); } catch (Exception e) { Jotunn.Logger.LogWarning($"[ChefsKiss] Gamepad koruması kurulamadı: {e.Message}"); } }

            Pad.Tick();
            bool open = WindowOpen && Pad.Mode && !_nativeBroken && Application.isFocused && (Plugin.PadEnabled == null || Plugin.PadEnabled.Value);
            // The crafting menu runs its own pad navigation unless the safety lock is up.
            if (open && CraftingMenu.PadNavActive && !Safety.Locked) open = false;
            Driving = open;
            if (!open)
            { ReleaseButtons(); _wasOpen = false; _hasPos = false; return; }

            if (!_wasOpen)
            {
                _wasOpen = true;          // a press held while the window was closed must not
                _armed = false;           // press the game behind it
                _hasPos = false;
            }

            Vector2 mouse = Input.mousePosition;
            // The left stick adds to cursor movement only when MenuWalk is not handling navigation
            // with it.
            Vector2 v = Pad.CursorStick(useLeft: !MenuWalk.Active);
            bool moving = v.sqrMagnitude > 0.0001f;
            bool active = moving || Pad.Held(Pad.B.A) || Pad.Held(Pad.B.RT) || Pad.Held(Pad.B.X) || Pad.Held(Pad.B.LT);
            if (moving)
                _moveFrame = Time.frameCount;

            if (!_hasPos)
            {
                _pos = mouse;
                _hasPos = true;
            }
            else if (!moving)
            {
                // A quiet pad and a cursor that drifted away mean a real mouse moved: drop back
                // to mouse mode instead of fighting it.
                if (!active && Time.frameCount - _moveFrame > 3 && Vector2.Distance(mouse, _pos) > 6f)
                {
                    Pad.SetMouseMode();
                    ReleaseButtons();
                    // Clearing _wasOpen makes the next pad use re-enter as a fresh open, so a held
                    // button must be released again before it clicks.
                    _hasPos = false;
                    _wasOpen = false;
                    return;
                }
                _pos = mouse;
            }

            // A button already being held when the window opened must be let go first, or it
            // would drag or click whatever UI happened to be underneath the cursor.
            if (!_armed && !Pad.Held(Pad.B.A) && !Pad.Held(Pad.B.RT) && !Pad.Held(Pad.B.X) && !Pad.Held(Pad.B.LT))
                _armed = true;

            if (moving)
            {
                float px = Pad.CursorPxPerSec * Time.unscaledDeltaTime;
                // Optional inverted vertical axis.
                bool inv = Plugin.PadCursorInvertY != null && Plugin.PadCursorInvertY.Value;
                Vector2 d = new Vector2(v.x * px, (inv ? v.y : -v.y) * px);
                // Kept 2 pixels inside the screen edge.
                Vector2 target = new Vector2(Mathf.Clamp(_pos.x + d.x, 2f, Screen.width - 2f),
                                             Mathf.Clamp(_pos.y + d.y, 2f, Screen.height - 2f));
                // Relative move from the current OS cursor position (see MoveCursorBy).
                MoveCursorBy(Mathf.RoundToInt(target.x - _pos.x), Mathf.RoundToInt(target.y - _pos.y));
                // A native failure during the move stops the frame, releasing any held button
                // before returning.
                if (_nativeBroken) { ReleaseButtons(); return; }
            }

            bool wantL = _armed && (Pad.Held(Pad.B.A) || Pad.Held(Pad.B.RT));
            bool wantR = _armed && (Pad.Held(Pad.B.X) || Pad.Held(Pad.B.LT));
            Click(wantL, ref _lDown, LeftDown, LeftUp);
            Click(wantR, ref _rDown, RightDown, RightUp);

            // D-pad up/down scrolls lists while a menu window is open — a held button repeats.
            if (_armed && (Pad.Held(Pad.B.Up) || Pad.Held(Pad.B.Down)) && MenuWalk.AnyMenuOpen)
            {
                _scrollT -= Time.unscaledDeltaTime;
                // _scrollT is zero on the first press, so the first step fires at once and repeats
                // follow every ScrollRepeatSeconds.
                if (_scrollT <= 0f)
                {
                    _scrollT = Pad.ScrollRepeatSeconds;
                    bool up = Pad.Held(Pad.B.Up);
                    // One wheel step is 120 units, positive for up.
                    Native(() => mouse_event(Wheel, 0u, 0u, up ? 120 : -120, UIntPtr.Zero));
                }
            }
            else _scrollT = 0f;
        }

        private void MoveCursorBy(int dx, int dy)
        {
            if (dx == 0 && dy == 0) return;
            Native(() =>
            {
                POINT pt;
                if (!GetCursorPos(out pt)) return;
                // Screen y grows downward in user32 but upward in Unity, so dy is subtracted; the
                // move is relative to where the OS cursor actually is, which keeps a small drift
                // from the real mouse from being undone.
                SetCursorPos(pt.X + dx, pt.Y - dy);
            });
            // _pos tracks the intended position in Unity coordinates; the drift check in Update
            // compares it against Input.mousePosition to spot a real mouse.
            _pos += new Vector2(dx, dy);
        }
        // Only the change of state is sent, so a held button stays held.
        private void Click(bool want, ref bool down, uint downFlag, uint upFlag)
        {
            // Down and up are each sent once on a change of state, so a held pad button gives one
            // long press rather than repeated clicks.
            if (want && !down) { down = true; Native(() => mouse_event(downFlag, 0u, 0u, 0, UIntPtr.Zero)); }
            else if (!want && down) { down = false; Native(() => mouse_event(upFlag, 0u, 0u, 0, UIntPtr.Zero)); }
        }

        private void ReleaseButtons()
        {
            if (_lDown) { _lDown = false; Native(() => mouse_event(LeftUp, 0u, 0u, 0, UIntPtr.Zero)); }
            if (_rDown) { _rDown = false; Native(() => mouse_event(RightUp, 0u, 0u, 0, UIntPtr.Zero)); }
        }

        private void OnDisable() { ReleaseButtons(); }
        /// <summary>
        /// A button held down when the game loses focus would otherwise stay pressed in whatever
        /// window gets it.
        /// </summary>
        private void OnApplicationFocus(bool focus) { if (!focus) ReleaseButtons(); }

        private void Native(Action a)
        {
            if (_nativeBroken) return;
            try { a(); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException
                                      || e is MissingMethodException || e is NotSupportedException)
            {
                _nativeBroken = true;
                if (!_warned) { _warned = true; Jotunn.Logger.LogWarning($"[ChefsKiss] Gamepad imleci bu sistemde kurulamadı (user32 yok): {e.Message}"); }
            }
            catch (Exception e)
            {
                // Unknown failure: stop trying so a logging storm cannot repeat every frame.
                _nativeBroken = true;
                Jotunn.Logger.LogWarning($"[ChefsKiss] Gamepad imleci hata verdi, kapatıldı: {e}");
            }
        }
    }
}
