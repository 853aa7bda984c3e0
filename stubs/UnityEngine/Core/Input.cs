// Stand-in for the Unity engine (see README.md): Input, fed by EngineHost one frame at a time.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _previous = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>();
        private static Vector2 _mouseDelta;
        private static Vector2 _nextMouseDelta;
        private static float _scroll;
        private static float _nextScroll;

        public static Vector3 mousePosition { get; internal set; }

        public static Vector2 mouseScrollDelta
        {
            get { return new Vector2(0f, _scroll); }
        }

        public static bool GetKey(KeyCode key)
        {
            return _held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return _held.Contains(key) && !_previous.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return !_held.Contains(key) && _previous.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return GetKeyUp(KeyCode.Mouse0 + button);
        }

        public static float GetAxis(string axisName)
        {
            // Same as GetAxisRaw in this stub, so the keyboard axes jump straight between -1, 0
            // and 1. Unity's GetAxis smooths them over time by the axis sensitivity and gravity.
            return GetAxisRaw(axisName);
        }

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X":
                    return _mouseDelta.x;
                case "Mouse Y":
                    return _mouseDelta.y;
                case "Mouse ScrollWheel":
                    return _scroll * 0.1f;
                case "Jump":
                    return GetKey(KeyCode.Space) ? 1f : 0f;
                default:
                    // Only the six axes above exist here, fixed in code. A name outside them
                    // throws UnityException, where Unity reads the axes from the Input Manager and
                    // throws ArgumentException for one it does not know.
                    throw new UnityException("Input Axis " + axisName + " is not setup.");
            }
        }

        private static float Pair(KeyCode a, KeyCode b)
        {
            return GetKey(a) || GetKey(b) ? 1f : 0f;
        }

        internal static void Feed(IEnumerable<KeyCode> held, Vector2 mouseDelta, float scroll)
        {
            _next = new HashSet<KeyCode>(held);
            _nextMouseDelta = mouseDelta;
            _nextScroll = scroll;
        }

        /// <summary>Moves the fed input into the frame that starts now; what was not fed again is released.</summary>
        internal static void NextFrame()
        {
            _previous = _held;
            _held = _next;
            _mouseDelta = _nextMouseDelta;
            _scroll = _nextScroll;
            _next = new HashSet<KeyCode>();
            _nextMouseDelta = Vector2.zero;
            _nextScroll = 0f;
        }

        internal static void Reset()
        {
            _held.Clear();
            _previous.Clear();
            _next.Clear();
            _mouseDelta = _nextMouseDelta = Vector2.zero;
            _scroll = _nextScroll = 0f;
            mousePosition = Vector3.zero;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
