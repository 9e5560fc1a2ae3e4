// Stand-in for the Unity engine: colliders and physics queries (box colliders tested as oriented boxes).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Queries test only BoxColliders, as oriented boxes. Solids filters scene colliders by enabled
    /// state, layer mask and trigger setting. Raycast and Linecast take the nearest slab-test hit
    /// from Cast, and OverlapBox and CheckBox use a separating-axis test. Every other collider type
    /// is skipped by all queries, unlike Unity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World axis-aligned bounds of the collider's shape.</summary>
        public Bounds bounds
        {
            get
            {
                // A collider without a simulated shape reports a zero-size box at its transform
                // position, unlike Unity, which bounds the collider's real shape.
                if (!(Shape() is Obb b)) return new Bounds(transform.position, Vector3.zero);
                Vector3 e = default;
                for (int i = 0; i < 3; i++) e += Abs(b.Axis(i)) * b.Half(i);
                return new Bounds(b.c, e * 2f);
            }
        }
        static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        /// <summary>The collider as an oriented box in world space; null for shapes not simulated.</summary>
        internal virtual Obb? Shape() => null;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Obb? Shape()
        {
            var t = transform;
            Quaternion r = t.rotation;
            Vector3 s = t.lossyScale;
            Vector3 h = Vector3.Scale(size, s) * 0.5f;
            return new Obb(t.position + r * Vector3.Scale(center, s), new(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)), r);
        }
    }

    /// <summary>Holds its mesh; never hit by queries here.</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>An oriented box: centre, half extents along its own axes, rotation.</summary>
    internal partial struct Obb
    {
        public Vector3 c, h, x, y, z;
        public Obb(Vector3 center, Vector3 half, Quaternion rot)
        { c = center; h = half; x = rot * Vector3.right; y = rot * Vector3.up; z = rot * Vector3.forward; }
        public Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
        public float Half(int i) => i == 0 ? h.x : i == 1 ? h.y : h.z;
        float Radius(Vector3 l) => h.x * Math.Abs(Vector3.Dot(x, l)) + h.y * Math.Abs(Vector3.Dot(y, l)) + h.z * Math.Abs(Vector3.Dot(z, l));

        /// <summary>Slab test; d is a unit direction. A ray starting inside the box does not hit it.</summary>
        public bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 n)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            n = default; dist = 0;
            Vector3 p = c - o;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = Axis(i);
                float e = Vector3.Dot(a, p), f = Vector3.Dot(a, d), hi = Half(i);
                if (Math.Abs(f) < 1e-9f) { if (Math.Abs(e) > hi) return false; continue; }
                float sg = Math.Sign(f), enter = (e - hi * sg) / f, exit = (e + hi * sg) / f;
                if (enter > near) { near = enter; n = a * -sg; }
                if (exit < far) far = exit;
                if (near > far) return false;
            }
            if (near < 0f) return false;
            dist = near;
            return true;
        }

        /// <summary>Separating axis test; boxes that only touch do not overlap.</summary>
        public bool Overlaps(Obb b)
        {
            Vector3 t = b.c - c;
            for (int i = 0; i < 15; i++)
            {
                Vector3 l = i < 3 ? Axis(i) : i < 6 ? b.Axis(i - 3) : Vector3.Cross(Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                if (l.sqrMagnitude < 1e-10f) continue;
                if (Math.Abs(Vector3.Dot(t, l)) >= Radius(l) + b.Radius(l)) return false;
            }
            return true;
        }
    }

    public static partial class Physics
    {
        /// <summary>Active (as FindObjectsOfType gives them), enabled colliders with a simulated shape, on a layer in the mask, triggers per the query.</summary>
        static IEnumerable<(Collider c, Obb b)> Solids(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled) continue;
                if (((layerMask >> (c.gameObject.layer & 31)) & 1) == 0) continue;
                // Unity's global default lets queries hit triggers, so only Ignore skips them.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.Shape() is Obb b) yield return (c, b);
            }
        }

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = dir.normalized;
            foreach (var (c, b) in Solids(layerMask, q))
                if (b.Ray(o, d, out float t, out Vector3 n) && t <= max)
                    hits.Add(new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (var h in hits) if (hit.collider == null || h.distance < hit.distance) hit = h;
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static Il2CppStructArray<RaycastHit> RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Obb(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (var (c, b) in Solids(layerMask, queryTriggerInteraction)) if (box.Overlaps(b)) found.Add(c);
            return found.ToArray();
        }
    }
}
