// Stand-in for the Unity engine: legacy input, key codes, time, screen, cursor and the scene handle, all set by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's key codes, with Unity's numbers (the mod casts letters and digits from their char codes).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static partial class Input
    {
        /// <summary>Host: keys and mouse buttons (Mouse0 left, Mouse1 right, Mouse2 middle) held down now.</summary>
        public static readonly HashSet<KeyCode> Held = new();
        /// <summary>Host: keys and buttons pressed this frame (they count as held too); the host clears it each frame.</summary>
        public static readonly HashSet<KeyCode> Down = new();
        /// <summary>Host: pixels from the bottom-left corner of the screen.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>Host: the text typed this frame.</summary>
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    /// <summary>Host: advances these each frame.</summary>
    public static partial class Time
    {
        public static int frameCount { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
    }

    /// <summary>Host: 1920 x 1080 unless set.</summary>
    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    /// <summary>Starts locked and hidden, as in play; the mod frees it for menus.</summary>
    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The scene an object lives in; the stand-ins have no assets outside a scene.</summary>
    public partial struct Scene
    {
        readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }
}
