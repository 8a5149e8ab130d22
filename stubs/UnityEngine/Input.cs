// Stand-in for UnityEngine.Input: keys held or pressed this frame, as the host sets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();

        // Stand-in hook: the host presses a key during the next frame.
        public static void Press(KeyCode key) { held.Add(key); downFrame[key] = Time.frameCount + 1; upFrame[key] = Time.frameCount + 2; }
        public static void Release(KeyCode key) { held.Remove(key); }

        public static bool GetKeyDown(KeyCode key) { return downFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
        public static bool GetKeyUp(KeyCode key) { return upFrame.TryGetValue(key, out int f) && f == Time.frameCount; }
        public static bool GetKey(KeyCode key) { return held.Contains(key) && upFrame.TryGetValue(key, out int f) && Time.frameCount < f; }
        public static bool anyKeyDown { get { foreach (int f in downFrame.Values) if (f == Time.frameCount) return true; return false; } }
        /// <summary>
        /// mousePosition is always zero, GetAxis always 0 and GetMouseButtonDown always false in
        /// this stub, whereas Unity reports the real pointer, axes and buttons.
        /// </summary>
        public static Vector3 mousePosition { get { return Vector3.zero; } }
        public static float GetAxis(string axisName) { return 0f; }
        public static bool GetMouseButtonDown(int button) { return false; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2
    }
}
