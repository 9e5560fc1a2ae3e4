using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using System.Collections.Generic;
using UnityEngine;

namespace DALVOTEC.ZenroLix
{
    /// <summary>
    /// Something elsewhere can leave the game wrongly thinking it is in a text box (and take the keys off the camera); this is the watchdog underneath.
    /// </summary>
    internal static class StuckInput
    {
        /// <summary>Call from OnUpdate.</summary>
        public static void Update()
        {
            // Checked twice a second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;

            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                bool typingSuppressed = GameInput.IsTyping || FybCommon.Keys.Suppressed;

                // Not stuck, or a screen is really open: leave it alone.
                if (!typingSuppressed || cam == null || cam.ActiveUIElementCount != 0
                    || Cursor.lockState != CursorLockMode.Locked || Cursor.visible) { _since = -1f; return; }
                if (TextBoxInUse()) { _since = -1f; return; }

                // The first suspicious check only starts the clock. Clearing needs the state to
                // stay stuck on every check for two seconds, and any normal check resets it.
                if (_since < 0f) { _since = Time.unscaledTime; return; }
                if (Time.unscaledTime - _since < 2f) return;   // give the game a moment to finish closing a screen on its own
                _since = -1f;

                var cleared = new List<string>();
                if (typingSuppressed)
                {
                    GameInput.IsTyping = false;
                    FybCommon.Keys.Suppressed = false;
                    // A failure here is ignored so the local flags stay cleared.
                    try { if (FybCommon.FybLink.Present) FybCommon.FybLink.Suppress(false); } catch { }
                    cleared.Add("typing");
                }
                // Logged at most five times per session. Later clears happen silently.
                if (cleared.Count > 0 && ++_fixed <= 5)
                    Kit.Log?.Msg($"Input: something left the game thinking you were still typing " +
                        $"({string.Join(", ", cleared)}); cleared so you can use things again.");
            }
            catch { }
        }

        // A real, focused text box counts as being in use.
        private static bool TextBoxInUse()
        {
            try
            {
                var es = UnityEngine.EventSystems.EventSystem.current;
                var sel = es != null ? es.currentSelectedGameObject : null;
                if (sel == null) return false;
                var tmp = sel.GetComponent<Il2CppTMPro.TMP_InputField>();
                // Either a TextMeshPro field or a legacy uGUI field counts.
                if (tmp != null && tmp.isFocused) return true;
                var ui = sel.GetComponent<UnityEngine.UI.InputField>();
                if (ui != null && ui.isFocused) return true;
            }
            catch { }
            return false;
        }

        private static float _next, _since = -1f;
        private static int _fixed;
    }
}
