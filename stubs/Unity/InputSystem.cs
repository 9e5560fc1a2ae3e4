// Stand-in for Unity's Input System package: keyboard and mouse reading the same host state as the legacy Input.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public partial class Keyboard
    {
        /// <summary>
        /// Always present here; in the Input System it is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (_keys.TryGetValue(key, out var c)) return c;
                // The Input System's names mapped back to the legacy key codes.
                string n = key.ToString();
                if (n.StartsWith("Digit")) n = "Alpha" + n.Substring(5);
                else if (n == "Enter") n = "Return";
                else if (n.StartsWith("Numpad")) n = "Keypad" + n.Substring(6);
                else if (n.EndsWith("Ctrl")) n = n.Replace("Ctrl", "Control");
                else if (n == "Backquote") n = "BackQuote";
                else if (n == "NumLock") n = "Numlock";
                return _keys[key] = new KeyControl(Enum.TryParse(n, out KeyCode k) ? k : KeyCode.None);
            }
        }
    }

    public partial class Mouse
    {
        /// <summary>
        /// Likewise never null here, unlike the Input System when no mouse is attached.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        readonly KeyCode _code;
        internal ButtonControl(KeyCode code) { _code = code; }
        public bool isPressed => _code != KeyCode.None && Input.GetKey(_code);
        public bool wasPressedThisFrame => _code != KeyCode.None && Input.GetKeyDown(_code);
    }

    public partial class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode code) : base(code) { }
    }

    public partial class Vector2Control
    {
        public Vector2 ReadValue() { var p = Input.mousePosition; return new Vector2(p.x, p.y); }
    }
}
