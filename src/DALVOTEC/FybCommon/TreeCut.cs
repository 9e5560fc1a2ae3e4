using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Clears trees out of registered spheres of ground: the renderers and colliders of every
    /// scene object whose name mentions a tree and whose position lies in a clearing. Everything
    /// switched off is switched back on when its clearing goes.
    /// </summary>
    internal static class TreeCut
    {
        /// Clearings by key: a centre and a radius each.
        private static readonly Dictionary<string, (Vector3 Centre, float Radius)> Clearings = new();
        /// <summary>
        /// What each clearing switched off; only what was on when cut, so a restore never turns on
        /// one that was already off.
        /// </summary>
        private static readonly Dictionary<string, (List<Renderer> Renderers, List<Collider> Colliders)> Hidden = new();
        private static float _next;

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            Clearings[key] = (centre, radius);
        }

        public static void Remove(string key)
        {
            if (key == null) return;
            Clearings.Remove(key);
            Restore(key);
        }

        public static void Update()
        {
            if (Clearings.Count == 0) return;
            if (Time.unscaledTime < _next) return;
            // Checked at most once a second on unscaled time, so a paused game still clears.
            _next = Time.unscaledTime + 1f;
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<GameObject>();
                if (all == null) return;
                foreach (var go in all)
                {
                    if (go == null || go.name.IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var p = go.transform.position;
                    foreach (var kv in Clearings)
                    {
                        if ((p - kv.Value.Centre).sqrMagnitude > kv.Value.Radius * kv.Value.Radius) continue;
                        if (!Hidden.TryGetValue(kv.Key, out var h)) Hidden[kv.Key] = h = (new(), new());
                        foreach (var r in go.GetComponentsInChildren<Renderer>()) if (r != null && r.enabled) { r.enabled = false; h.Renderers.Add(r); }
                        foreach (var c in go.GetComponentsInChildren<Collider>()) if (c != null && c.enabled) { c.enabled = false; h.Colliders.Add(c); }
                        break;
                    }
                }
            }
            catch { }
        }

        private static void Restore(string key)
        {
            if (!Hidden.Remove(key, out var h)) return;
            foreach (var r in h.Renderers) { try { if (r != null) r.enabled = true; } catch { } }
            foreach (var c in h.Colliders) { try { if (c != null) c.enabled = true; } catch { } }
        }

        /// World changed: everything cut comes back and the clearings are dropped.
        public static void Reset()
        {
            foreach (var key in new List<string>(Hidden.Keys)) Restore(key);
            Clearings.Clear();
        }
    }
}
