// Stand-in for UnityEngine (engine): Input, keys, mouse buttons and axes set by the host; down/up edges last one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _hostKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _previous = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        static Vector3 _hostMouse;
        static Vector2 _hostScroll;
        static string[] _joysticks = new string[0];

        public static Vector3 mousePosition { get; private set; }

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool anyKeyDown
        {
            get
            {
                foreach (var k in _held)
                    if (!_previous.Contains(k)) return true;
                return false;
            }
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _held.Contains(key) && !_previous.Contains(key);

        public static bool GetKeyUp(KeyCode key) => !_held.Contains(key) && _previous.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// This stub returns the raw value with no smoothing, unlike Unity, where GetAxis on
        /// keyboard axes moves gradually toward the target using the axis sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        /// <summary>
        /// An axis name the host never set gives 0 in this stub, unlike Unity, which throws an
        /// ArgumentException for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) => _axes.TryGetValue(axisName, out float v) ? v : 0f;

        public static string[] GetJoystickNames() => (string[])_joysticks.Clone();

        // The pads plugged in, kept until changed.
        public static void HostSetJoystickNames(params string[] names) => _joysticks = names ?? new string[0];

        public static void HostSetKey(KeyCode key, bool down)
        {
            if (down) _hostKeys.Add(key);
            else _hostKeys.Remove(key);
        }

        public static void HostSetMouseButton(int button, bool down) => HostSetKey(KeyCode.Mouse0 + button, down);

        public static void HostSetMousePosition(Vector3 p) => _hostMouse = p;

        // The wheel turn for the next frame only.
        public static void HostSetScroll(Vector2 delta) => _hostScroll = delta;

        public static void HostSetAxis(string name, float value) => _axes[name] = Mathf.Clamp(value, -1f, 1f);

        // Start of a frame: what was held last frame becomes the previous state, the host's current state the held one.
        internal static void BeginFrame()
        {
            _previous.Clear();
            _previous.UnionWith(_held);
            _held.Clear();
            _held.UnionWith(_hostKeys);
            mousePosition = _hostMouse;
            mouseScrollDelta = _hostScroll;
            _hostScroll = Vector2.zero;
        }

        internal static void ResetState()
        {
            _hostKeys.Clear();
            _held.Clear();
            _previous.Clear();
            _axes.Clear();
            _hostMouse = mousePosition = Vector3.zero;
            _hostScroll = mouseScrollDelta = Vector2.zero;
            _joysticks = new string[0];
        }
    }
}
