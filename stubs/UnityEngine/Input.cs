// Stand-in for the engine's keyboard and mouse input: the host or a test sets which keys are held.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> s_upFrame = new Dictionary<KeyCode, int>();

        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// True as soon as SetKey holds a key, a frame before GetKey reports it; Unity's anyKey
        /// follows the keys actually held.
        /// </summary>
        public static bool anyKey => s_downFrame.Count > 0;

        /// <summary>Holds or releases a key from the next frame on. For the host example and tests.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && !s_downFrame.ContainsKey(key)) { s_downFrame[key] = Time.frameCount + 1; s_upFrame.Remove(key); }
            else if (!held && s_downFrame.Remove(key)) s_upFrame[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => s_downFrame.TryGetValue(key, out int frame) && frame <= Time.frameCount;
        public static bool GetKeyDown(KeyCode key) => s_downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_upFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }
}
