using UnityEngine;
using DALVOTEC.FybCommon;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// The timing behind hold-to-pick-up: a bar that fills over a short hold while the player aims at a thing and
/// holds the right mouse button. Holding a weapon cancels it. Polled every frame by the caller.
/// </summary>
internal static class PickupHold
{
    private const float Seconds = 0.6f;

    private static float _start = -1f;
    private static int _lastFrame = -10;
    private static int _target;

    public static float Progress { get; private set; }

    /// <summary>
    /// The bar shows only while Held has been called within the last two frames, so it disappears
    /// when the caller stops polling.
    /// </summary>
    public static bool Showing => Progress > 0f && Time.frameCount - _lastFrame <= 2;

    /// <summary>True the frame a hold completes. Releasing or losing the aim resets it.</summary>
    public static bool Held(GameObject target)
    {
        int id = target != null ? target.GetInstanceID() : 0;
        int frame = Time.frameCount;
        // A gap of more than two frames counts as a new hold and restarts the timer.
        bool first = frame - _lastFrame > 2;
        _lastFrame = frame;
        if (id == 0 || !MouseHeld() || HoldingWeapon())
        {
            _start = -1f;
            Progress = 0f;
            _target = id;
            return false;
        }
        if (_start < 0f || id != _target || first)
        {
            _target = id;
            Progress = 0f;
            // Arm only on a fresh press, so holding down while aiming elsewhere and then moving onto the
            // object does not fire by itself.
            if (!Keys.MouseDown(1)) { _start = -1f; return false; }
            _start = Time.unscaledTime;
        }
        // Uses unscaled time, so pausing or time scale does not affect it. Example: 0.3 s held
        // gives 0.5.
        Progress = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
        if (Progress < 1f) return false;
        // After completion a fresh press is needed again, because re-arming requires a mouse-down.
        _start = -1f;
        Progress = 0f;
        return true;
    }

    private static bool MouseHeld()
    {
        // Tries legacy Input first and falls back to the Input System if that throws.
        try { return Input.GetMouseButton(1); } catch { }
        try
        {
            var m = UnityEngine.InputSystem.Mouse.current;
            return m != null && m.rightButton.isPressed;
        }
        catch { return false; }
    }

    private static bool HoldingWeapon()
    {
        try
        {
            var e = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance?.Equippable;
            if (e == null) return false;
            return e.TryCast<Il2CppScheduleOne.Equipping.Equippable_RangedWeapon>() != null
                || e.TryCast<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>() != null;
        }
        catch { return false; }
    }

    public static void Draw()
    {
        if (!Showing) return;
        float w = 220f, h = 8f;
        // The bar is 220 by 8 px, centred horizontally, 40 px below the point 68% down the screen.
        float x = Screen.width * 0.5f - w * 0.5f, y = Screen.height * 0.68f + 40f;
        FortifyApi.UiFill(new Rect(x, y, w, h), new Color(0f, 0f, 0f, 0.6f));
        FortifyApi.UiFill(new Rect(x, y, w * Progress, h), new Color(1f, 1f, 1f, 0.9f));
    }
}
