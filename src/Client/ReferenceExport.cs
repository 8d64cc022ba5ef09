/*
 * Dumps equipment prefabs whose GameObject names match a regex in export.txt as glTF files.
 * MaybeExport loads the patterns once, records each name in Done and calls Write inside a try so
 * that a failure is only logged. Write walks the transform tree depth-first, turns every readable
 * skinned mesh and its bind poses into byte arrays and packs them through Buffer, which keeps
 * views and accessors in step. It then emits one node per transform, mirrored across X, and writes
 * the .bin before the .gltf that names it.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Hybrid;
using Unity.Entities;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
namespace Armory.Client;

/// <summary>
/// Diagnostic: writes a candidate equipment prefab's mesh + skeleton as a
/// glTF (.gltf+.bin) into the "export" folder of the plugin directory, for
/// eyeballing outside the game.
/// </summary>
internal static class ReferenceExport
{
    // Prefab GameObject names already attempted this session, so that
    // re-equipping a prefab doesn't rewrite the same files.
    private static readonly HashSet<string> Done = new();

    // export.txt lists one .NET regex per line; a prefab is dumped if its
    // GameObject name matches any of them. Missing/empty file = no dumps, so
    // normal play isn't slowed by mesh re-reads. Loaded once, lazily.
    private static List<Regex>? _patterns;

    public static void MaybeExport(HybridEquipmentComponent prefab)
    {
        // Nothing clears _patterns, so edits to export.txt are only read on the first call of a
        // session.
        _patterns ??= LoadPatterns();

        var name = prefab.gameObject.name;
        // An empty pattern list returns before any regex runs or any name is recorded.
        if (_patterns.Count == 0 || Done.Contains(name) ||
            !_patterns.Any(p => p.IsMatch(name)))
            return;
        // The name is recorded before the try, so a prefab whose export throws is not tried again
        // this session.
        Done.Add(name);
        try
        {
            var dir = Path.Combine(Plugin.PluginDirectory, "export");
            Directory.CreateDirectory(dir);
            var summary = Write(prefab.transform, dir, name);
            Plugin.Logger.LogInfo($"reference export {name}: {summary}");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"reference export {name} failed: {e.Message}"); }
    }

    private static List<Regex> LoadPatterns()
    {
        var path = Path.Combine(Plugin.PluginDirectory, "export.txt");
        if (!File.Exists(path)) return new();
        // Each line is trimmed, and blank lines and lines starting with '#' are skipped, so
        // comment lines can sit between patterns.
        return File.ReadAllLines(path)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .Select(l => new Regex(l))
            .ToList();
    }

    /// <summary>Writes root's readable skinned meshes, their skins and the
    /// transform hierarchy as one glTF document with one binary. Nothing is
    /// written when no mesh could be exported.</summary>
    private static string Write(Transform root, string dir, string name)
    {
        var transforms = new List<Transform>();
        void Collect(Transform t) { transforms.Add(t); for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i)); }
        // Pre-order traversal puts root at index 0, which the scene's nodes [0] and every skin's
        // skeleton 0 rely on.
        Collect(root);
        var index = new Dictionary<IntPtr, int>();
        for (int i = 0; i < transforms.Count; i++) index[transforms[i].Pointer] = i;
        // A null bone, or one outside root's hierarchy, maps to node 0 (the root) rather than
        // failing.
        int Idx(Transform? t) => t != null && index.TryGetValue(t.Pointer, out var i) ? i : 0;

        var buf = new Buffer();
        var meshes = new List<string>();
        var skins = new List<string>();
        var exported = new Dictionary<int, (int mesh, int skin)>(); // transform idx → gltf mesh/skin idx
        var notes = new List<string>();

        // Passing true also includes renderers on inactive children.
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = smr.sharedMesh;
            if (mesh == null) continue;
            if (!mesh.isReadable) { notes.Add($"{mesh.name}: not readable at runtime, skipped"); continue; }

            var verts = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            var weights = mesh.boneWeights;
            // Unity (left-handed) → glTF (right-handed): negate X of positions
            // and normals, flip V, swap triangle winding.
            var pos = new byte[verts.Length * 12];
            var nrm = new byte[verts.Length * 12];
            var uv = new byte[verts.Length * 8];
            var joints = new byte[verts.Length * 8];
            var wts = new byte[verts.Length * 16];
            // Bounds start inverted so that the first vertex sets both; they are taken after the X
            // negation, to match what is written.
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            for (int i = 0; i < verts.Length; i++)
            {
                var p = new Vector3(-verts[i].x, verts[i].y, verts[i].z);
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                Floats(pos, i * 12, p.x, p.y, p.z);
                // Attribute arrays shorter than vertices leave zero bytes, so a mesh without bone
                // weights gets joint 0 with weight 0.
                if (i < normals.Length) Floats(nrm, i * 12, -normals[i].x, normals[i].y, normals[i].z);
                if (i < uvs.Length) Floats(uv, i * 8, uvs[i].x, 1f - uvs[i].y);
                if (i < weights.Length)
                {
                    var w = weights[i];
                    var ji = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    for (int k = 0; k < 4; k++) BitConverter.GetBytes((ushort)ji[k]).CopyTo(joints, i * 8 + k * 2);
                    Floats(wts, i * 16, w.weight0, w.weight1, w.weight2, w.weight3);
                }
            }
            var tris = mesh.triangles;
            var idx = new byte[tris.Length * 4];
            // Writing indices i, i+2, i+1 reverses the winding, so triangle (0,1,2) is stored as
            // (0,2,1).
            for (int i = 0; i < tris.Length; i += 3)
            {
                BitConverter.GetBytes((uint)tris[i]).CopyTo(idx, i * 4);
                BitConverter.GetBytes((uint)tris[i + 2]).CopyTo(idx, (i + 1) * 4);
                BitConverter.GetBytes((uint)tris[i + 1]).CopyTo(idx, (i + 2) * 4);
            }

            var posMin = $",\"min\":[{F(min.x)},{F(min.y)},{F(min.z)}],\"max\":[{F(max.x)},{F(max.y)},{F(max.z)}]";
            int aPos = buf.Add(pos, "VEC3", 5126, verts.Length, posMin, 34962);
            int aNrm = buf.Add(nrm, "VEC3", 5126, verts.Length, null, 34962);
            int aUv = buf.Add(uv, "VEC2", 5126, verts.Length, null, 34962);
            int aJoints = buf.Add(joints, "VEC4", 5123, verts.Length, null, 34962);
            int aWeights = buf.Add(wts, "VEC4", 5126, verts.Length, null, 34962);
            // count is the number of indices, three per triangle, not the number of triangles.
            int aIdx = buf.Add(idx, "SCALAR", 5125, tris.Length, null, 34963);
            meshes.Add($"{{\"name\":\"{mesh.name}\",\"primitives\":[{{\"attributes\":{{\"POSITION\":{aPos},\"NORMAL\":{aNrm},\"TEXCOORD_0\":{aUv},\"JOINTS_0\":{aJoints},\"WEIGHTS_0\":{aWeights}}},\"indices\":{aIdx}}}]}}");

            var bones = smr.bones;
            // Each inverse bind matrix takes 64 bytes, and a bone without a matching bindpose gets
            // identity.
            var ibm = new byte[bones.Length * 64];
            var bindposes = mesh.bindposes;
            for (int i = 0; i < bones.Length; i++)
            {
                var m = MirrorX(i < bindposes.Length ? bindposes[i] : Matrix4x4.identity);
                // Bytes go in column-major order (c*4+r), as glTF expects, while Unity's indexer
                // is [row, column].
                for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++)
                    BitConverter.GetBytes(m[r, c]).CopyTo(ibm, i * 64 + (c * 4 + r) * 4);
            }
            int aIbm = buf.Add(ibm, "MAT4", 5126, bones.Length);
            int skinIdx = skins.Count;
            skins.Add($"{{\"inverseBindMatrices\":{aIbm},\"joints\":[{string.Join(",", bones.Select(Idx))}],\"skeleton\":0}}");
            // Keyed by the renderer's own node index, so that node later gets its mesh and skin.
            exported[Idx(smr.transform)] = (meshes.Count - 1, skinIdx);
            notes.Add($"{mesh.name}: {verts.Length} verts, {tris.Length / 3} tris, {bones.Length} bones");
        }

        // No files are written here; the notes say why, or "no skinned meshes" if none were found.
        if (meshes.Count == 0) return string.Join("; ", notes.DefaultIfEmpty("no skinned meshes"));

        // Every transform's local TRS in glTF's convention: translation
        // x-flipped, rotation (x, -y, -z, w), scale unchanged.
        var nodes = new List<string>();
        for (int ni = 0; ni < transforms.Count; ni++)
        {
            var t = transforms[ni];
            var lp = t.localPosition; var lq = t.localRotation; var ls = t.localScale;
            // The indexer cannot miss, because Collect already visited every child.
            var kids = Enumerable.Range(0, t.childCount).Select(c => index[t.GetChild(c).Pointer]).ToList();
            // Negating y and z of the quaternion is the same X mirror applied to rotations.
            var sb = new StringBuilder($"{{\"name\":\"{t.name}\",\"translation\":[{F(-lp.x)},{F(lp.y)},{F(lp.z)}],\"rotation\":[{F(lq.x)},{F(-lq.y)},{F(-lq.z)},{F(lq.w)}],\"scale\":[{F(ls.x)},{F(ls.y)},{F(ls.z)}]");
            if (kids.Count > 0) sb.Append($",\"children\":[{string.Join(",", kids)}]");
            if (exported.TryGetValue(ni, out var ex)) sb.Append($",\"mesh\":{ex.mesh},\"skin\":{ex.skin}");
            nodes.Add(sb.Append('}').ToString());
        }

        var binName = name + ".bin";
        // The .bin is written first, and the .gltf refers to it by relative file name, so both
        // must stay in one folder.
        File.WriteAllBytes(Path.Combine(dir, binName), buf.Bin.ToArray());
        var json =
            "{\"asset\":{\"version\":\"2.0\",\"generator\":\"Armory reference export\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],"
            + $"\"nodes\":[{string.Join(",", nodes)}],\"meshes\":[{string.Join(",", meshes)}],\"skins\":[{string.Join(",", skins)}],"
            + $"\"accessors\":[{string.Join(",", buf.Accessors)}],\"bufferViews\":[{string.Join(",", buf.Views)}],"
            + $"\"buffers\":[{{\"uri\":\"{binName}\",\"byteLength\":{buf.Bin.Length}}}]}}";
        File.WriteAllText(Path.Combine(dir, name + ".gltf"), json);
        return string.Join("; ", notes) + " → export/" + name + ".gltf";
    }

    /// <summary>
    /// Conjugating by the X flip, which is its own inverse, negates each element where exactly one
    /// of row and column is 0: m[0,1], m[0,3] and m[1,0] change sign, while m[0,0] and m[1,1] do
    /// not.
    /// </summary>
    private static Matrix4x4 MirrorX(Matrix4x4 m)
    {
        var flip = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        return flip * m * flip;
    }

    /// <summary>
    /// One growing binary plus parallel view and accessor lists; each Add appends one of each, so
    /// accessor n always uses view n.
    /// </summary>
    private sealed class Buffer
    {
        public readonly MemoryStream Bin = new();
        public readonly List<string> Views = new();
        public readonly List<string> Accessors = new();
        public int Add(byte[] data, string type, int componentType, int count, string? minMax = null, int? target = null)
        {
            while (Bin.Length % 4 != 0) Bin.WriteByte(0);
            var offset = Bin.Length;
            Bin.Write(data, 0, data.Length);
            // target is left out when null, as for inverse bind matrices.
            Views.Add($"{{\"buffer\":0,\"byteOffset\":{offset},\"byteLength\":{data.Length}{(target is { } t ? $",\"target\":{t}" : "")}}}");
            Accessors.Add($"{{\"bufferView\":{Views.Count - 1},\"componentType\":{componentType},\"count\":{count},\"type\":\"{type}\"{minMax}}}");
            return Accessors.Count - 1;
        }
    }

    private static void Floats(byte[] target, int offset, params float[] values)
    {
        // Each value takes 4 bytes, one after another from offset, so the caller must size target
        // for all of them.
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(target, offset + i * 4);
    }

    /// <summary>
    /// "R" keeps the full float value, and the invariant culture always gives '.' as the decimal
    /// separator, which JSON needs.
    /// </summary>
    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
}
