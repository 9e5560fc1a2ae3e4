/*
 * Builds decor objects from Unity primitives under a hidden, persistent template root, then
 * dresses them with cached lit materials, colliders, nav obstacles, point lights and 3D audio.
 * Callers start an object with NewRoot and add pieces with Box, Rod or Prim, which drop the
 * primitive's collider unless asked to keep it. They may then call Combine to merge pieces that
 * share a material and MeshColliders to give named meshes collision. Materials are cached by
 * string key, so the first call for a key fixes its colour and settings until that material is
 * destroyed. The lit shader is looked up once and reused.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// The 3D side of zenrolix: helpers for building decor objects out of primitives, cached materials,
/// combining meshes per material, simple collision, nav obstacles, point lights and positional audio.
/// </summary>
internal static class Models
{
    /// <summary>
    /// Templates are children of this hidden root. The root is inactive and DontDestroyOnLoad, so the
    /// templates are neither visible nor destroyed on a scene change.
    /// </summary>
    private static GameObject _root;

    public const float WallHeight = 2.4f;
    public const float WallThick = 0.25f;

    public static Transform Root
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed root as null, so a root
            // removed elsewhere is simply rebuilt here.
            if (_root == null)
            {
                _root = new GameObject(Kit.Prefix + "Templates");
                // The root is deactivated before any child is attached, so every template under it
                // stays hidden through the inactive parent whatever its own active flag says.
                _root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }
    }

    // Materials are cached by key and built on the best lit shader available, with metallic,
    // smoothness and optional emission set per surface.
    private static readonly Dictionary<string, Material> Mats = new();
    private static Shader _litShader;

    /// <summary>
    /// Each access goes through Mat, so only the first call for a key builds the material; changing
    /// the colour or numbers here has no effect while a material is already cached under that key.
    /// </summary>
    internal static Material Concrete => Mat("concrete", new Color(0.58f, 0.58f, 0.56f), 0f, 0.12f);
    internal static Material Mortar => Mat("mortar", new Color(0.42f, 0.42f, 0.41f), 0f, 0.05f);
    internal static Material SteelDark => Mat("steel_dark", new Color(0.20f, 0.21f, 0.23f), 0.8f, 0.45f);
    internal static Material SteelLight => Mat("steel_light", new Color(0.55f, 0.57f, 0.60f), 0.85f, 0.55f);
    internal static Material Housing => Mat("housing", new Color(0.86f, 0.86f, 0.84f), 0.1f, 0.5f);
    internal static Material BlackPlastic => Mat("black", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.6f);
    /// <summary>
    /// Emission components above 1 are HDR intensities, so these surfaces glow brighter than their
    /// base colour.
    /// </summary>
    internal static Material LedRed => Mat("led_red", new Color(1.0f, 0.1f, 0.1f), smoothness: 0.8f, emission: new Color(4f, 0.2f, 0.2f));
    internal static Material LensWarm => Mat("lens_warm", new Color(1f, 0.96f, 0.85f), smoothness: 0.9f, emission: new Color(3f, 2.8f, 2.3f));
    internal static Material Chain => Mat("chain", new Color(0.52f, 0.54f, 0.57f), 0.7f, 0.4f);
    internal static Material Burlap => Mat("burlap", new Color(0.62f, 0.55f, 0.40f), 0f, 0.05f);
    internal static Material Hazard => Mat("hazard", new Color(0.95f, 0.75f, 0.1f), 0f, 0.3f);

    /// <summary>Best lit shader actually present.</summary>
    internal static Shader Lit() => LitShader();

    /// <summary>Plain flat-coloured square icon with a darker border, for products with no art.</summary>
    public static Sprite FallbackIcon(Color color)
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var clear = new Color(0, 0, 0, 0);
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // Pixels 7 to 56 on each axis are inside, leaving a 7-pixel transparent margin; the
            // border is the 4-pixel band 7–10 and 53–56.
            bool inside = x > 6 && x < 57 && y > 6 && y < 57;
            bool border = inside && (x < 11 || x > 52 || y < 11 || y > 52);
            // Multiplying a Color by 0.55 also scales its alpha, so an opaque colour gives a
            // border at 0.55 alpha.
            tex.SetPixel(x, y, !inside ? clear : border ? color * 0.55f : color);
        }
        // SetPixel only changes the CPU copy; Apply uploads it, and without it the sprite would
        // show stale texture data.
        tex.Apply();
        // Both texture and sprite are flagged so that unloading unused assets does not free them
        // while the icon is still in use.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    /// <summary>
    /// Lookup order is URP Lit, URP Simple Lit, the shader of any loaded material whose name
    /// contains "Lit", then Standard; if all of them fail the field stays null and the next call
    /// searches again.
    /// </summary>
    private static Shader LitShader()
    {
        if (_litShader != null) return _litShader;
        _litShader = Shader.Find("Universal Render Pipeline/Lit");
        if (_litShader == null) _litShader = Shader.Find("Universal Render Pipeline/Simple Lit");
        if (_litShader == null)
        {
            // Scanning loaded materials finds a shader that is in use even when Shader.Find cannot
            // locate it by name.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _litShader = m.shader; break; }
            }
        }
        if (_litShader == null) _litShader = Shader.Find("Standard");
        return _litShader;
    }

    public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
    {
        // A cached material may have been destroyed; rebuild it in that case.
        if (Mats.TryGetValue(key, out var cached) && cached != null) return cached;
        var m = new Material(LitShader())
        {
            name = Kit.Prefix + key,
            color = color
        };
        // URP shaders read _BaseColor while Standard reads the main colour set above, and URP uses
        // _Smoothness where Standard uses _Glossiness, so whichever properties exist are set.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (emission != null)
        {
            // Emission only renders with the _EMISSION keyword enabled; setting the colour alone
            // is not enough.
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Assigning by key also replaces a destroyed entry that TryGetValue found.
        Mats[key] = m;
        return m;
    }

    internal static GameObject NewRoot(string name)
    {
        var go = new GameObject(name);
        // Parenting without keeping world position puts the new object under the inactive,
        // persistent root, so it is hidden and survives scene loads.
        go.transform.SetParent(Root, false);
        return go;
    }

    internal static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, Vector3? euler = null, bool keepCollider = false)
    {
        var go = GameObject.CreatePrimitive(type);
        // Parenting with worldPositionStays false makes pos, euler and scale local to parent; a
        // null euler gives no rotation.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = euler != null ? Quaternion.Euler(euler.Value) : Quaternion.identity;
        go.transform.localScale = scale;
        var r = go.GetComponent<MeshRenderer>();
        if (r != null) r.sharedMaterial = mat;
        if (!keepCollider)
        {
            // Visual-only pieces keep no collider.
            var c = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider at once instead of at frame end, so nothing
            // later in the same frame still finds it.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }
        return go;
    }

    internal static GameObject Box(Transform p, Vector3 pos, Vector3 size, Material m, Vector3? euler = null)
    { return Prim(PrimitiveType.Cube, p, pos, size, m, euler); }

    internal static GameObject Rod(Transform p, Vector3 pos, float radius, float height, Material m, Vector3? euler = null)
    {
        // Unity's Cylinder is height 2 when scale 1, so halve the target height
        return Prim(PrimitiveType.Cylinder, p, pos, new Vector3(radius * 2f, height * 0.5f, radius * 2f), m, euler);
    }

    internal static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
    {
        var c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
    }

    // Adds a carving nav obstacle so NPCs path around the object.
    internal static void NavBlock(GameObject go, Vector3 center, Vector3 size)
    {
        AddNavObstacle(go, center, size);
    }

    private static void AddNavObstacle(GameObject go, Vector3 center, Vector3 size)
    {
        try
        {
            // Any exception while adding the obstacle is swallowed, leaving the object without
            // one.
            var n = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            n.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            n.center = center;
            n.size = size;
            // Carving cuts the box out of the navmesh instead of only steering agents locally.
            n.carving = true;
        }
        catch
        {
        }
    }

    /// <summary>One mesh per material under the root. Nothing is combined if any mesh is not readable.</summary>
    public static void Combine(Transform root)
    {
        // Pieces are grouped by material instance ID, and mats keeps that material for the merged
        // object.
        var groups = new Dictionary<int, List<MeshFilter>>();
        var mats = new Dictionary<int, Material>();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.transform == root || mf.sharedMesh == null) continue;
            // One unreadable mesh stops the method during the grouping pass, before anything is
            // built or destroyed, so nothing is half-combined.
            if (!mf.sharedMesh.isReadable) return;
            var r = mf.GetComponent<MeshRenderer>();
            if (r == null || r.sharedMaterial == null) continue;
            var id = r.sharedMaterial.GetInstanceID();
            if (!groups.TryGetValue(id, out var list)) { list = groups[id] = new List<MeshFilter>(); mats[id] = r.sharedMaterial; }
            list.Add(mf);
        }
        // Multiplying each piece's world matrix by the root's world-to-local matrix gives its
        // placement relative to root, which matches the merged object sitting at root's local
        // origin.
        Matrix4x4 toRoot = root.worldToLocalMatrix;
        foreach (var kv in groups)
        {
            if (kv.Value.Count < 2) continue;    // single pieces stay as they are
            var insts = new Il2CppStructArray<CombineInstance>(kv.Value.Count);
            for (int i = 0; i < kv.Value.Count; i++)
            {
                insts[i] = new CombineInstance
                {
                    mesh = kv.Value[i].sharedMesh,
                    transform = toRoot * kv.Value[i].transform.localToWorldMatrix
                };
            }
            var mesh = new Mesh { name = "HTF_Combined" };
            // 32-bit indices let a merged mesh exceed 65,535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.CombineMeshes(insts, true, true);
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var go = new GameObject("Combined_" + mats[kv.Key].name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mats[kv.Key];
            // This destroys each merged piece's whole GameObject, together with any children and
            // components it carries.
            foreach (var mf in kv.Value) UnityEngine.Object.DestroyImmediate(mf.gameObject);
        }
    }

    internal static void MeshColliders(GameObject root, params string[] prefixes)
    {
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            foreach (var p in prefixes)
            {
                // The match is ordinal and case-sensitive; the break gives each mesh at most one
                // collider even when several prefixes match.
                if (!mf.name.StartsWith(p, StringComparison.Ordinal)) continue;
                var mc = mf.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                break;
            }
        }
    }

    internal static Light AddPointLight(Transform parent, string name, Vector3 local, float range, float intensity, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = range;
        l.intensity = intensity;
        l.color = color;
        l.shadows = LightShadows.None;   // shadows off to save FPS
        return l;
    }

    internal static AudioSource AddAudio(Transform parent, string name, Vector3 local, AudioClip clip, bool loop, bool playOnAwake, float volume, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.loop = loop;
        a.playOnAwake = playOnAwake;
        a.spatialBlend = 1f;
        // With linear rolloff the sound is at full volume within 1.5 units and silent at
        // maxDistance.
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 1.5f;
        a.maxDistance = maxDistance;
        // The requested volume is halved, so 0.8 plays at 0.4.
        a.volume = volume * 0.5f;
        return a;
    }
}
