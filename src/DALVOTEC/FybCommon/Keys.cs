using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Key reading through the legacy input reader, falling back to the Input System once
    /// the legacy reader throws.
    /// </summary>
    internal static class Keys
    {
        /// While set, Down and Held read nothing.
        public static bool Suppressed;

        /// AppDomain data key holding the frame a text box last had focus; it is shared
        /// across assemblies.
        private const string TextBoxKey = "EldeLio.TextBoxFrame";
        /// <summary>
        /// Only ever set to true, so after the first throw every read (keys, mouse and typed text)
        /// uses the Input System for the rest of the session.
        /// </summary>
        private static bool _legacyBroken;

        public static KeyCode Parse(string? name, KeyCode fallback)
            => !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name!.Trim(), true, out KeyCode k) ? k : fallback;

        /// Down-edge and held, gated by Suppressed and by a recently focused text box.
        public static bool Down(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawDown(key);
        public static bool Held(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawHeld(key);

        /// A TextBox signals focus while it holds it.
        public static void MarkTextBox()
        {
            try { AppDomain.CurrentDomain.SetData(TextBoxKey, Time.frameCount); } catch { }
        }

        private static bool TextBoxElsewhere()
        {
            try
            {
                // With no mark ever set there is nothing to gate on.
                if (!(AppDomain.CurrentDomain.GetData(TextBoxKey) is int f)) return false;
                // Covers the marking frame and the two after it. Marked on frame 100, keys are
                // blocked on frames 100 to 102 and read again on 103.
                return Time.frameCount - f <= 2;
            }
            catch { return false; }
        }

        /// Ungated, for the TextBox itself. Ordinary code calls Down/Held.
        public static bool RawDown(KeyCode key)
        {
            // One exception here switches this and every other reader to the fallback.
            if (!_legacyBroken) { try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; } }
            var kb = Keyboard.current;
            // With no keyboard, or a key that has no Input System equivalent, the key reads as not
            // pressed.
            var c = Control(key);
            return kb != null && c != null && c.wasPressedThisFrame;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken) { try { return Input.GetKey(key); } catch { _legacyBroken = true; } }
            var kb = Keyboard.current;
            var c = Control(key);
            return kb != null && c != null && c.isPressed;
        }

        /// 0 = left, anything else = right.
        public static bool MouseDown(int button)
        {
            // Shares the same switch as the key readers: a legacy mouse failure also moves key
            // reads to the fallback.
            if (!_legacyBroken) { try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; } }
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
            }
            catch { return false; }
        }

        /// Text typed this frame, as the legacy string gives. Without the legacy reader:
        /// letters, digits, space, hyphen, apostrophe, period and backspace.
        public static string Typed(bool shift)
        {
            if (!_legacyBroken) { try { return Input.inputString ?? ""; } catch { _legacyBroken = true; } }
            var s = new StringBuilder();
            for (char c = 'a'; c <= 'z'; c++)
                if (RawDown(KeyCode.A + (c - 'a'))) s.Append(shift ? char.ToUpperInvariant(c) : c);
            for (int i = 0; i <= 9; i++)
                if (RawDown(KeyCode.Alpha0 + i)) s.Append((char)(shift ? ")!@#$%^&*("[i] : '0' + i));
            if (RawDown(KeyCode.Space)) s.Append(' ');
            if (RawDown(KeyCode.Minus)) s.Append('-');
            if (RawDown(KeyCode.Quote)) s.Append('\'');
            if (RawDown(KeyCode.Period)) s.Append('.');
            // Backspace is reported as '\b', the same form the legacy string uses.
            if (RawDown(KeyCode.Backspace)) s.Append('\b');
            return s.ToString();
        }

        private static KeyControl? Control(KeyCode key)
        {
            try
            {
                var kb = Keyboard.current;
                if (kb == null) return null;
                // KeyCode and Key name some keys differently; these are the ones this
                // mod reads.
                string n = key.ToString();
                // "Alpha1" becomes "Digit1", "Return" becomes "Enter", and "Keypad5" becomes
                // "Numpad5".
                if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
                else if (n == "Return") n = "Enter";
                else if (n == "KeypadEnter") n = "NumpadEnter";
                else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
                // A name that Key does not have gives null rather than some other key.
                return Enum.TryParse(n, true, out Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
