// Stand-in for Unity's keyboard input: the host presses keys for one frame (down and held) or holds them;
// Input answers from that state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_kept = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_kept.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Host side: these keys go down now and are released after the next frame.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) { s_down.Add(key); s_held.Add(key); }
        }

        /// <summary>Host side: a key held (true) or let go (false) until changed again.</summary>
        public static void Hold(KeyCode key, bool held)
        {
            if (held) s_kept.Add(key); else s_kept.Remove(key);
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_held.Clear();
        }
    }
}
