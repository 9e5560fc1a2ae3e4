/*
 * Hides the rain while the camera is inside any registered shelter, and undoes it on leaving.
 * Update polls at most every 0.2 seconds of unscaled time, tests the player camera's position (or
 * the main camera's) against each shelter predicate, and calls Hide or Restore only when the
 * inside/outside state changes. Hide disables the rain renderers and the matching renderer
 * features and records each one it turned off. Restore turns back on exactly those recorded
 * objects. Reset restores everything, then forgets the shelters and the scan so the next world
 * starts fresh.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using UnityEngine.Rendering.Universal;
using Il2CppSteamworks;
using HoldTheFort;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Hides the rain while the camera is inside a registered shelter: the rain renderers
    /// and any active renderer feature whose name mentions rain. Everything hidden is
    /// restored when the camera leaves.
    /// </summary>
    internal static class RainCover
    {
        /// Shelters by key; each predicate answers whether a point is inside it.
        private static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new();

        /// <summary>
        /// Renderers under every RainController, found once on the first Hide and deduplicated by
        /// instance ID; kept until Reset.
        /// </summary>
        private static readonly List<Renderer> Rain = new();
        /// <summary>
        /// Only renderers that were enabled when hidden, so Restore never switches on one that was
        /// already off.
        /// </summary>
        private static readonly List<Renderer> Hidden = new();
        private static readonly List<ScriptableRendererFeature> HiddenFeatures = new();
        private static bool _scanned;
        private static bool _inside;
        /// <summary>
        /// Unscaled time of the next check, so a paused or slowed game still updates.
        /// </summary>
        private static float _next;

        public static void Add(string key, Func<Vector3, bool> inside)
        {
            if (key == null || inside == null) return;
            try { Shelters[key] = inside; } catch { }
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            try { Shelters.Remove(key); } catch { }
        }

        public static void Update()
        {
            // With no shelters left but the camera still marked inside, one more pass runs so the
            // state flips to outside and Restore runs.
            if (Shelters.Count == 0 && !_inside) return;
            if (Time.unscaledTime < _next) return;
            // A check at 10.0 s means the next one happens no earlier than 10.2 s.
            _next = Time.unscaledTime + 0.2f;
            Vector3 cam;
            try
            {
                var pc = PlayerSingleton<PlayerCamera>.Instance;
                var t = pc != null && pc.Camera != null ? pc.Camera.transform : (Camera.main != null ? Camera.main.transform : null);
                if (t == null) return;
                cam = t.position;
            }
            catch { return; }
            bool inside = false;
            foreach (var kv in Shelters)
            {
                // A predicate that throws counts as not inside; the first one that matches ends
                // the search.
                try { if (kv.Value(cam)) { inside = true; break; } } catch { }
            }
            // Hide and Restore run only on transitions, so the hidden lists are never filled
            // twice.
            if (inside == _inside) return;
            _inside = inside;
            if (inside) Hide(); else Restore();
        }

        private static void Hide()
        {
            try
            {
                if (!_scanned)
                {
                    // Set before scanning, so a scan that fails partway is not retried on later
                    // entries.
                    _scanned = true;
                    var seen = new HashSet<int>();
                    var rcs = UnityEngine.Object.FindObjectsOfType<RainController>();
                    if (rcs != null) foreach (var rc in rcs)
                    {
                        var rs = rc.GetComponentsInChildren<Renderer>(true);
                        if (rs == null) continue;
                        foreach (var r in rs) if (r != null && seen.Add(r.GetInstanceID())) Rain.Add(r);
                    }
                }
                foreach (var r in Rain) if (r != null && r.enabled) { r.enabled = false; Hidden.Add(r); }
                // Renderer features of the active pipeline whose name or type mentions rain.
                var rp = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
                Il2CppReferenceArray<ScriptableRendererData>? rds = rp != null ? rp.m_RendererDataList : null;
                if (rds != null) for (int i = 0; i < rds.Length; i++)
                {
                    var rd = rds[i];
                    if (rd == null || rd.rendererFeatures == null) continue;
                    foreach (var f in rd.rendererFeatures)
                    {
                        if (f == null || !f.isActive) continue;
                        // The asset name and the IL2CPP type name are joined and searched
                        // case-insensitively, so a feature named "RainDrops" matches.
                        if ((f.name + " " + f.GetIl2CppType().Name).IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        f.SetActive(false);
                        HiddenFeatures.Add(f);
                    }
                }
            }
            catch { }
        }

        private static void Restore()
        {
            try
            {
                foreach (var r in Hidden) if (r != null) r.enabled = true;
                Hidden.Clear();
                // Each feature has its own try, so one that fails does not stop the rest from
                // being re-enabled.
                foreach (var f in HiddenFeatures) { try { if (f != null) f.SetActive(true); } catch { } }
                HiddenFeatures.Clear();
            }
            catch { }
        }

        /// World changed: next one rescans and trusts nothing from the last.
        public static void Reset()
        {
            // Restore runs before the lists are cleared, so nothing hidden in the old world stays
            // switched off.
            Restore();
            _inside = false;
            _scanned = false;
            Rain.Clear();
            Shelters.Clear();
        }
    }
}
