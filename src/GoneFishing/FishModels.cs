/*
 * Wraps embedded glTF models in named GameObjects and measures them. Load parents the loaded model
 * under the wrapper as "Model" and converts each material's color to gamma space once per process.
 * Fish uses Load and LocalBounds to seat that child on the ground and fit a box collider. Plain
 * makes an active copy of a template with its colliders removed and shadows off.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using DALVOTEC.ZenroLix;

namespace GoneFishing
{
    internal static class FishModels
    {
        /// <summary>
        /// Holds the instance IDs of materials already converted and is never cleared, so a
        /// material reached again by a later load is not converted a second time.
        /// </summary>
        static readonly HashSet<int> Fixed = new HashSet<int>();

        /// An embedded model under a wrapper object; with `box` set, the wrapper
        /// gets a BoxCollider sized from the mesh bounds.
        public static GameObject Load(string name, string file, Vector3? box = null)
        {
            var go = new GameObject(name);
            var model = GltfLoader.LoadEmbedded(file, go.transform);
            model.name = "Model";
            // Convert each shared material's color to gamma space, once per material.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || !Fixed.Add(m.GetInstanceID())) continue;
                    var c = m.color.gamma; m.color = c;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                }

            if (box.HasValue)
            {
                var b = LocalBounds(go);
                var bc = go.AddComponent<BoxCollider>();
                // The 0.05 floor on each axis keeps a flat model from getting a zero-thickness
                // collider.
                bc.center = b.center; bc.size = Vector3.Max(b.size, new Vector3(0.05f, 0.05f, 0.05f));
            }
            return go;
        }

        /// A catch's model seated on the ground, with a box collider over it.
        public static GameObject Fish(Catch c)
        {
            var go = Load("gf_" + c.Name.Replace(" ", ""), c.Model);
            var t = go.transform.Find("Model");
            var b = LocalBounds(go);
            // Raising the model by -min.y puts its lowest point at y = 0; bounds from -0.2 to 0.3
            // become 0 to 0.5, and the bounds are then measured again for the collider.
            if (t != null) t.localPosition += new Vector3(0f, -b.min.y, 0f);
            b = LocalBounds(go);
            var bc = go.AddComponent<BoxCollider>();
            bc.center = b.center;
            bc.size = Vector3.Max(b.size, new Vector3(0.05f, 0.05f, 0.05f));
            return go;
        }

        /// Axis-aligned bounds of every mesh in `go`, expressed in `go`'s own
        /// local space.
        public static Bounds LocalBounds(GameObject go)
        {
            bool any = false;
            Bounds bounds = default;
            var worldToLocal = go.transform.worldToLocalMatrix;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                // Maps mesh space to world space, then world space to the wrapper's space, so the
                // wrapper's own transform drops out of the result.
                var m = worldToLocal * mf.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of i choose max over min for x, y and z, so the eight values
                // cover every corner; i = 5 gives (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    var p = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the bounds so the origin is not wrongly included;
                    // with no meshes the default zero-size box at the origin is returned.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        /// An active copy with no colliders and no shadows.
        public static GameObject Plain(GameObject template, string name)
        {
            var go = Object.Instantiate(template);
            go.name = name;
            // Activated explicitly so the copy shows even when the template is kept inactive.
            go.SetActive(true);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            return go;
        }
    }
}
