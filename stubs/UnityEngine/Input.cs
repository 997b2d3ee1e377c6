// Stand-in for the Unity engine: the input device. Keys, mouse buttons and axes are set by the device (the host's console).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Only the Jump button is known, and it reads Space. Unity reads any button set up in the
        /// Input Manager and throws for names that are not set up.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => buttonName == "Jump" && down.Contains(KeyCode.Space);
        /// <summary>
        /// An axis that was never set gives 0 here, with no smoothing, so GetAxisRaw returns the
        /// same value. Unity throws for axis names that are not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        /// <summary>The device: a key goes down (held until released).</summary>
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        /// <summary>The device: a key down for one frame.</summary>
        public static void Tap(KeyCode key) { down.Add(key); held.Add(key); tapped.Add(key); }
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        internal static void EndFrame()
        {
            down.Clear();
            foreach (var k in tapped) held.Remove(k);
            tapped.Clear();
        }
        internal static void Clear() { held.Clear(); down.Clear(); axes.Clear(); tapped.Clear(); }
    }
}
