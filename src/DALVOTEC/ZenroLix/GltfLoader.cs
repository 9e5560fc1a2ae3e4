/*
 * Turns a binary glTF (GLB) byte buffer into a Unity GameObject hierarchy. Load parses the JSON
 * chunk, builds every material once, then walks the node tree from each root node. BuildNode
 * recreates each node's transform and asks BuildMesh for its mesh. Meshes are cached per mesh
 * index, so nodes that share a mesh also share one Mesh and one material array. BuildMesh pulls
 * vertex data through ReadFloats and ReadIndices, which address the binary chunk by offsets
 * relative to the bin position computed in Load. All geometry is mirrored on Z to go from glTF's
 * right-handed space to Unity's left-handed one.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// Tiny glTF 2.0 / GLB loader: one submesh per primitive, node transforms, and an
/// approximation of the PBR hero colours using the same shared materials as the
/// primitive models.
/// </summary>
internal static class GltfLoader
{
    /// <summary>
    /// Opens the named model from the embedded resources under Kit.ModelResourcePrefix and loads it
    /// under the file name without its extension, so "crate.glb" becomes a GameObject called
    /// "crate".
    /// </summary>
    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        using var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName);
        // A missing resource comes back as null rather than throwing, so it is turned into an
        // exception here that names the file.
        if (s == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
        // Copying into a MemoryStream gives the whole file as one byte array, which every reader
        // below indexes by absolute offset.
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // The buffer must hold at least the 12-byte header plus the first chunk's 8-byte header,
        // and its first four bytes must equal the GLB magic value.
        if (glb.Length < 20 || System.BitConverter.ToUInt32(glb, 0) != 0x46546C67)
            throw new InvalidDataException("Not a GLB file");
        // Bytes 12–15 hold the JSON chunk's length, and the JSON data starts at byte 20; the chunk
        // type at bytes 16–19 is not checked.
        int jsonLen = (int)System.BitConverter.ToUInt32(glb, 12);
        string json = System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen);
        // bin points at the first byte of binary chunk data, past the JSON and past the BIN
        // chunk's own 8-byte header. With jsonLen 1000, bin is 1028, and every buffer-view offset
        // is added to it.
        int bin = 20 + jsonLen + 8;                // BIN chunk header

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var materials = BuildMaterials(root);
        var meshCache = new Dictionary<int, (Mesh, Material[])>();

        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var nodes = root.GetProperty("nodes");
        // A node listed in any node's children array is built by its parent's recursion; all other
        // nodes are roots. With node 0 having children [1, 2], only node 0 is built at the top
        // level.
        var isChild = new HashSet<int>();
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (nodes[i].TryGetProperty("children", out var c))
                foreach (var ch in c.EnumerateArray()) isChild.Add(ch.GetInt32());
        for (int i = 0; i < nodes.GetArrayLength(); i++)
            if (!isChild.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, meshCache);
        return go;
    }

    // Right-handed -> left-handed: X unchanged, Z = -Z, winding flipped.
    static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
        byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
    {
        var n = nodes[index];
        // Unnamed nodes are called "node" plus their index, for example "node3".
        string name = n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + index;
        var go = new GameObject(name);
        var t = go.transform;
        t.SetParent(parent, false);
        // Translation negates Z, and rotation negates X and Y while keeping Z and W. That is the
        // same rotation seen through the Z mirror, so child offsets and spins match the flipped
        // geometry.
        if (n.TryGetProperty("translation", out var tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
        if (n.TryGetProperty("rotation", out var rt)) t.localRotation = new Quaternion(-rt[0].GetSingle(), -rt[1].GetSingle(), rt[2].GetSingle(), rt[3].GetSingle());
        if (n.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());
        if (n.TryGetProperty("mesh", out var mi))
        {
            int mesh = mi.GetInt32();
            // The first node that uses a mesh index builds and caches it; later nodes reuse that
            // same Mesh and material array.
            if (!meshCache.TryGetValue(mesh, out var mm)) mm = meshCache[mesh] = BuildMesh(root, mesh, glb, bin, materials);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mm.Item1;
            var mr = go.AddComponent<MeshRenderer>();
            // The materials are copied into an Il2Cpp array because the renderer property takes
            // that type; submesh i is drawn with material i.
            var arr = new Il2CppReferenceArray<Material>(mm.Item2.Length);
            for (int i = 0; i < mm.Item2.Length; i++) arr[i] = mm.Item2[i];
            mr.sharedMaterials = arr;
        }
        // Children are built after this transform is set and are parented under it, so their glTF
        // local values stay relative to this node.
        if (n.TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
    }

    /// <summary>Every primitive becomes a submesh (no vertex dedup, for robustness).</summary>
    static (Mesh, Material[]) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        // All primitives are appended into shared vertex lists, and each primitive becomes its own
        // submesh with its own material.
        var prims = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int[]>();
        var mats = new List<Material>();
        foreach (var p in prims.EnumerateArray())
        {
            var attrs = p.GetProperty("attributes");
            // baseV shifts this primitive's indices past earlier vertices. If the first primitive
            // had 4 vertices, the second primitive's index 0 becomes 4.
            int baseV = verts.Count;
            var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int cnt);
            // Z is negated to match the mirrored node translation.
            for (int i = 0; i < cnt; i++) verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));
            // Missing normals default to up and missing UVs to zero for every vertex, so all three
            // lists stay the same length as verts.
            if (attrs.TryGetProperty("NORMAL", out var na))
            {
                var nrm = ReadFloats(root, na.GetInt32(), glb, bin, out _);
                for (int i = 0; i < cnt; i++) normals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
            }
            else for (int i = 0; i < cnt; i++) normals.Add(Vector3.up);
            if (attrs.TryGetProperty("TEXCOORD_0", out var uv))
            {
                var u = ReadFloats(root, uv.GetInt32(), glb, bin, out _);
                // V is flipped because the two conventions put the texture origin on opposite
                // edges; for example, 0.25 becomes 0.75.
                for (int i = 0; i < cnt; i++) uvs.Add(new Vector2(u[i * 2], 1f - u[i * 2 + 1]));
            }
            else for (int i = 0; i < cnt; i++) uvs.Add(Vector2.zero);
            int[] idx;
            // Without an index accessor, each vertex is used once, in order.
            if (p.TryGetProperty("indices", out var ia)) idx = ReadIndices(root, ia.GetInt32(), glb, bin);
            else { idx = new int[cnt]; for (int i = 0; i < cnt; i++) idx[i] = i; }
            // Mirroring reverses triangle orientation, so the last two corners are swapped while
            // rebasing. With baseV 4, the triangle (0,1,2) becomes (4,6,5).
            for (int i = 0; i + 2 < idx.Length; i += 3)      // flip winding for the mirror
            { int a = idx[i] + baseV, b = idx[i + 1] + baseV, c = idx[i + 2] + baseV; idx[i] = a; idx[i + 1] = c; idx[i + 2] = b; }
            tris.Add(idx);
            int mIdx = p.TryGetProperty("material", out var pm) ? pm.GetInt32() : -1;
            // A missing or out-of-range material index falls back to a shared gray default.
            mats.Add(mIdx >= 0 && mIdx < materials.Length ? materials[mIdx] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f));
        }
        var mesh = new Mesh { name = "HTF_" + meshIndex };
        // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
        // indices before any triangles are set.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
        mesh.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
        mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
        // subMeshCount must be set before SetTriangles writes to submesh i.
        mesh.subMeshCount = tris.Count;
        for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(tris[i]), i);
        mesh.RecalculateBounds();
        // This flag keeps the cached, shared mesh from being destroyed by unused-asset cleanup.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (mesh, mats.ToArray());
    }

    /// <summary>
    /// Defaults follow glTF: base colour white, metallic 1, roughness 1. Only factors are read, no
    /// textures.
    /// </summary>
    static Material[] BuildMaterials(JsonElement root)
    {
        if (!root.TryGetProperty("materials", out var mats)) return System.Array.Empty<Material>();
        var list = new Material[mats.GetArrayLength()];
        for (int i = 0; i < list.Length; i++)
        {
            var m = mats[i];
            string name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "mat" + i;
            var color = Color.white; float metal = 1f; float rough = 1f;
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var cf)) color = new Color(cf[0].GetSingle(), cf[1].GetSingle(), cf[2].GetSingle(), cf[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out var mf)) metal = mf.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var rf)) rough = rf.GetSingle();
            }
            Color? emis = null;
            if (m.TryGetProperty("emissiveFactor", out var ef))
            {
                float strength = 1f;
                if (m.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out var es) &&
                    es.TryGetProperty("emissiveStrength", out var ev)) strength = ev.GetSingle();
                // Capped so a mis-authored file can't white out bloom.
                var c = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                // Emission equals the factor times min(strength, 8) times 0.5. A factor of (1,
                // 0.5, 0) with strength 20 is capped to 8 and gives (4, 2, 0). Near-black results
                // leave emission off.
                if (c.maxColorComponent > 0.001f) emis = c;
            }
            // Smoothness is passed as 1 − roughness, so a roughness of 0.3 gives 0.7.
            list[i] = Models.Mat("glb_" + name, color, metal, 1f - rough, emis);
        }
        return list;
    }

    /// <summary>
    /// The start offset is bin plus the view offset plus the accessor offset, and each component is
    /// read as a 4-byte float. The stride falls back to tight packing: a VEC3 is 12 bytes, and with
    /// a byteStride of 32, element i begins at off + 32·i.
    /// </summary>
    static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        var acc = root.GetProperty("accessors")[accessor];
        count = acc.GetProperty("count").GetInt32();
        int comps = Components(acc.GetProperty("type").GetString());
        var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int off = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                 + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        int stride = bv.TryGetProperty("byteStride", out var s) ? s.GetInt32() : comps * 4; // interleaved views allowed
        var result = new float[count * comps];
        for (int i = 0; i < count; i++)
            for (int j = 0; j < comps; j++)
                result[i * comps + j] = System.BitConverter.ToSingle(glb, off + i * stride + j * 4);
        return result;
    }

    /// <summary>
    /// Indices are read tightly packed. Type 5121 reads one byte, 5123 reads two bytes, and any
    /// other type reads four bytes.
    /// </summary>
    static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        var acc = root.GetProperty("accessors")[accessor];
        int count = acc.GetProperty("count").GetInt32();
        int type = acc.GetProperty("componentType").GetInt32();
        var bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int off = bin + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
                 + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        var result = new int[count];
        for (int i = 0; i < count; i++)
            result[i] = type switch { 5121 => glb[off + i], 5123 => System.BitConverter.ToUInt16(glb, off + i * 2), _ => (int)System.BitConverter.ToUInt32(glb, off + i * 4) };
        return result;
    }

    /// <summary>
    /// Unknown type strings count as a single component.
    /// </summary>
    static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
}
