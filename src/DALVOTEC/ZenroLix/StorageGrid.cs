using System;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.UI;

namespace DALVOTEC.ZenroLix
{
    /// <summary>
    /// Lays the storage menu's grid out in a given number of columns and moves the close buttons below it,
    /// then puts both back the way they were.
    /// </summary>
    internal static class StorageGrid
    {
        private static bool _changed, _btnMoved, _patched;
        private static GridLayoutGroup.Constraint _was;
        private static int _countWas;
        private static Vector2 _btnWas;

        // Restore the game's layout before the storage menu opens or closes.
        public static void Patch(Harmony h)
        {
            // Hooks are added at most once per run. A later call, even with another Harmony
            // instance, is ignored.
            if (_patched || h == null) return;
            _patched = true;
            try
            {
                var prefix = new HarmonyMethod(typeof(StorageGrid), nameof(Before));
                int n = 0;
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(StorageMenu)))
                    if (m.Name == "Open" || m.Name == "Close" || m.Name == "CloseMenu") { h.Patch(m, prefix: prefix); n++; }
                // Nothing hooked (the game renamed them, or they come from a base class this
                // doesn't look at): the screen then keeps whatever layout it ended up with.
                if (n == 0) Kit.Log?.Warning("Storage screen: nothing to hook, so its layout is put back when ours closes only.");
            }
            catch (Exception e) { Kit.Log?.Warning("Storage screen: " + e.Message); }
        }

        /// <summary>
        /// A void prefix with no parameters, so the original method always runs afterwards.
        /// </summary>
        private static void Before() { Restore(); }

        public static void Columns(StorageMenu menu, int cols, int slots)
        {
            var g = menu?.SlotGridLayout;
            if (g == null || cols < 1) return;
            // The game's values are saved only on the first change, so repeated calls don't
            // overwrite them with ours.
            if (!_changed) { _was = g.constraint; _countWas = g.constraintCount; _changed = true; }

            // For example, 20 slots in 6 columns gives 4 rows.
            int rows = Mathf.CeilToInt(slots / (float)cols);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = cols;

            var btn = menu.CloseButtonContainer;
            if (btn != null)
            {
                if (!_btnMoved) { _btnWas = btn.anchoredPosition; _btnMoved = true; }
                // Drops by one cell height plus spacing per row past the first. For example, 4
                // rows with 80-high cells and spacing 10 moves the buttons 270 down.
                btn.anchoredPosition = _btnWas - new Vector2(0f, Mathf.Max(0, rows - 1) * (g.cellSize.y + g.spacing.y));
            }
        }

        public static void Restore()
        {
            if (!_changed && !_btnMoved) return;
            try
            {
                var menu = StorageMenu.Instance;
                var g = menu != null ? menu.SlotGridLayout : null;
                if (_changed && g != null) { g.constraint = _was; g.constraintCount = _countWas; }
                var btn = menu != null ? menu.CloseButtonContainer : null;
                if (_btnMoved && btn != null) btn.anchoredPosition = _btnWas;
            }
            catch { }
            // Cleared even if the menu was gone or restoring threw, so the next Columns call
            // records fresh originals.
            _changed = false; _btnMoved = false;
        }
    }
}
