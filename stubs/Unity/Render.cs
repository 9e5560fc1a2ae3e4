// Stand-in for the Unity engine: meshes, renderers, materials, shaders, textures, sprites, cameras, lights.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Meshes keep vertices, normals, UVs and per-submesh triangles in plain arrays. Shaders,
    /// materials, textures and sprites only store what they are given, and nothing is ever drawn.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { RGBA32 = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public partial struct Color
    {
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
        public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));
    }

    public partial class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        List<int[]> _sub = new() { new int[0] };
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public Il2CppStructArray<Vector3> vertices { get => _v; set => _v = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get => _n; set => _n = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value.ToArray(); }
        public int subMeshCount
        {
            get => _sub.Count;
            set { while (_sub.Count < value) _sub.Add(new int[0]); if (value < _sub.Count) _sub.RemoveRange(value, _sub.Count - value); }
        }
        /// <summary>
        /// Bounds stay as they were, unlike Unity, whose SetTriangles recalculates them by default.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> tris, int submesh) => _sub[submesh] = tris.ToArray();
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void CombineMeshes(Il2CppStructArray<CombineInstance> items, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var subs = new List<int[]>();
            foreach (var ci in items)
            {
                var m = ci.mesh; if (m == null) continue;
                var t = useMatrices ? ci.transform : Matrix4x4.identity;
                int b = v.Count;
                v.AddRange(m._v.Select(t.MultiplyPoint3x4));
                n.AddRange(m._n.Select(x => t.MultiplyVector(x).normalized));
                uv.AddRange(m._uv);
                // Only submesh 0 of each source mesh is taken, unlike Unity, which uses the
                // submesh each CombineInstance names.
                subs.Add(m._sub[0].Select(i => i + b).ToArray());
            }
            _v = v.ToArray(); _n = n.ToArray(); _uv = uv.ToArray();
            _sub = mergeSubMeshes ? new() { subs.SelectMany(s => s).ToArray() } : subs;
        }

        // Unit cube and a cylinder of radius 0.5 and height 2, as CreatePrimitive makes them.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var tris = new List<int>();
            if (type == PrimitiveType.Cylinder)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i * MathF.PI / 8;
                    v.Add(new Vector3(0.5f * MathF.Cos(a), -1, 0.5f * MathF.Sin(a))); v.Add(new Vector3(0.5f * MathF.Cos(a), 1, 0.5f * MathF.Sin(a)));
                    int j = (i + 1) % 16 * 2;
                    tris.AddRange(new[] { i * 2, i * 2 + 1, j, j, i * 2 + 1, j + 1 });
                }
            }
            else
            {
                for (int k = 0; k < 8; k++) v.Add(new Vector3((k & 1) - 0.5f, (k >> 1 & 1) - 0.5f, (k >> 2 & 1) - 0.5f));
                tris.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            }
            // Every type but Cylinder gets the 8-corner cube. Its normals point diagonally
            // outward, the cylinder has no caps, and all UVs are zero, unlike Unity's primitives.
            m._v = v.ToArray(); m._n = v.Select(p => p.normalized).ToArray(); m._uv = new Vector2[v.Count];
            m._sub[0] = tris.ToArray();
            m.RecalculateBounds();
            return m;
        }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        Material[] _mats = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set => _mats = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => _mats; set => _mats = value.ToArray(); }
        /// <summary>World-space box around the mesh (from its MeshFilter) as placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = mesh.bounds, wb = new(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int k = 0; k < 8; k++)
                    wb.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((k & 1) * 2 - 1, (k >> 1 & 1) * 2 - 1, (k >> 2 & 1) * 2 - 1))));
                return wb;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every primitive gets a BoxCollider, unlike Unity, which uses sphere, capsule and
            // mesh colliders for the other shapes.
            var c = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Cylinder) c.size = new Vector3(1, 2, 1);
            return go;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new();
        public static Shader Find(string name)
        {
            // Any name yields a shader, cached on first request, unlike Unity, which returns null
            // for an unknown name.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Holds its shader, properties and keywords; nothing is drawn.</summary>
    public partial class Material : Object
    {
        internal readonly Dictionary<string, object> Props = new();
        internal readonly HashSet<string> Keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get => Props.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => Props["_Color"] = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// True for any name once a shader is set, unlike Unity, which checks the shader's own
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => shader != null;
        public void SetColor(string name, Color c) => Props[name] = c;
        public void SetFloat(string name, float f) => Props[name] = f;
        public void EnableKeyword(string k) => Keywords.Add(k);
    }

    public partial class Texture : Object { }

    public partial class Texture2D : Texture
    {
        internal Color[] Pixels;
        internal readonly int width, height;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; Pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = c; }
        public void SetPixels32(Il2CppStructArray<Color32> px) { for (int i = 0; i < px.Length && i < Pixels.Length; i++) Pixels[i] = px[i]; }
        public void Apply() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static partial class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture) { }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera, on an active object, tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10;
        public float intensity { get; set; } = 1;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public partial class ScriptableObject : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList = new(0);
    }

    public partial class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; } = new();
    }

    public partial class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}
