using UnityEngine;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// Gameplay hotkeys that work even while the cursor is UN-locked.
/// Legacy Input first, new InputSystem fallback.
/// </summary>
internal static class InputUtil
{
    /// <summary>
    /// Set on the first exception from legacy Input. From then on, every query this session goes to
    /// the Input System.
    /// </summary>
    static bool _legacyBroken;

    /// <summary>True while typing in a real UI field (search boxes that clear
    /// Input.inputString) — hotkeys are blocked then.</summary>
    public static bool Suppressed;

    /// <summary>A game text box has had focus in the last frames (frame number under
    /// EldeLio.TextBoxFrame) — build hotkeys stand down so typing in a store
    /// search can't fire them.</summary>
    static bool TextBoxElsewhere()
    {
        try
        {
            var v = System.AppDomain.CurrentDomain.GetData("EldeLio.TextBoxFrame");
            // Reads a frame number another mod publishes in AppDomain data. Focus at frame 100
            // blocks hotkeys through frame 102. A missing or non-int value blocks nothing.
            return v is int f && Time.frameCount - f <= 2;
        }
        catch { return false; }
    }

    /// <summary>
    /// Matching is case-insensitive and trimmed, and blank or unparsable names give the fallback.
    /// Enum.TryParse also accepts numeric strings.
    /// </summary>
    public static KeyCode Parse(string name, KeyCode fallback)
        => !string.IsNullOrWhiteSpace(name) && System.Enum.TryParse<KeyCode>(name.Trim(), true, out var k) ? k : fallback;

    public static bool Down(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawDown(key);
    public static bool Held(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawHeld(key);

    /// <summary>
    /// The Raw variants ignore Suppressed and text-box focus.
    /// </summary>
    public static bool RawDown(KeyCode key)
    {
        if (!_legacyBroken)
            try { return UnityEngine.Input.GetKeyDown(key); }
            catch { _legacyBroken = true; }
        var c = Control(key);
        return c != null && c.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode key)
    {
        if (!_legacyBroken)
            try { return UnityEngine.Input.GetKey(key); }
            catch { _legacyBroken = true; }
        var c = Control(key);
        return c != null && c.isPressed;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
            try { return UnityEngine.Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            // Any button other than 0 reads the right button.
            return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
        }
        catch { return false; }
    }

    public static bool MouseHeld(int button)
    {
        if (!_legacyBroken)
            try { return UnityEngine.Input.GetMouseButton(button); }
            catch { _legacyBroken = true; }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            return m != null && (button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed);
        }
        catch { return false; }
    }

    static UnityEngine.InputSystem.Controls.KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return null;
            string n = key.ToString();
            // Maps KeyCode names to Input System Key names, e.g. Alpha3 to Digit3 and Keypad5 to
            // Numpad5. A key with no matching name returns null and reads as not pressed.
            if (n.StartsWith("Alpha")) n = "Digit" + n[5..];
            else if (n == "Return") n = "Enter";
            else if (n == "KeypadEnter") n = "NumpadEnter";
            else if (n.StartsWith("Keypad")) n = "Numpad" + n[6..];
            return System.Enum.TryParse<UnityEngine.InputSystem.Key>(n, true, out var k) ? kb[k] : null;
        }
        catch { return null; }
    }
}
