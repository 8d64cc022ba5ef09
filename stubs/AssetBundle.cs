/*
 * Stand-in for Unity's AssetBundle. On the stand-in a pack's bundle is a glTF 2.0 file (.gltf with
 * embedded or external buffers, or .glb), read with SharpGLTF. Its assets, found by name and type:
 * - a Mesh per glTF mesh, named after the mesh (all triangle primitives, one sub-mesh each), with
 *   normals, tangents, UVs, bone weights (JOINTS_0/WEIGHTS_0) and, when a node draws it with a
 *   skin, that skin's inverse bind matrices as bind poses;
 * - a GameObject per node that draws a mesh, named after the node: a SkinnedMeshRenderer whose
 *   bones are Transforms named after the skin's joints (rebuilt as a hierarchy under it) when the
 *   node has a skin, else a MeshFilter and a MeshRenderer;
 * - a Texture2D and a Sprite per image, both named after the image (else its file name without
 *   the extension).
 * glTF is right-handed, Unity left-handed: X is mirrored (positions, normals, tangents, node
 * translations, rotations (x, -y, -z, w), matrices conjugated by the X flip), V is flipped and the
 * triangle winding reversed: the exact reverse of the mod's reference export.
 */
using G = SharpGLTF.Schema2;
using N = System.Numerics;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    /// <summary>Full paths of the bundles loaded now; Unity refuses to load one a second time.</summary>
    private static readonly HashSet<string> Loaded = new(StringComparer.Ordinal);

    private readonly List<Object> _assets = new();

    /// <summary>The bundle in the file, or null (with an error logged) when it can't be read.</summary>
    public static AssetBundle LoadFromFile(string path)
    {
        string full = string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path);
        if (Loaded.Contains(full))
        {
            LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
            return null;
        }
        G.ModelRoot model;
        try
        {
            model = G.ModelRoot.Load(full, new G.ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip });
        }
        catch (Exception e)
        {
            LogError($"Unable to read header from archive file: {path} ({e.GetType().Name}: {e.Message})");
            return null;
        }

        var bundle = new AssetBundle { name = Path.GetFileName(full) };
        var meshes = model.LogicalMeshes.ToDictionary(m => m, ReadMesh);
        bundle._assets.AddRange(meshes.Values);
        foreach (var node in model.LogicalNodes.Where(n => n.Mesh != null)) bundle._assets.Add(ReadNode(node, meshes[node.Mesh]));
        foreach (var image in model.LogicalImages)
        {
            var content = image.Content;
            string name = !string.IsNullOrEmpty(image.Name) ? image.Name
                : !string.IsNullOrEmpty(content.SourcePath) ? Path.GetFileNameWithoutExtension(content.SourcePath)
                : "image" + image.LogicalIndex;
            bundle._assets.Add(new Texture2D { name = name });
            bundle._assets.Add(new Sprite { name = name });
        }
        Loaded.Add(full);
        return bundle;
    }

    /// <summary>The asset of type T with this name (exact case first, then any case), or null.</summary>
    public T LoadAsset<T>(string name) where T : Object =>
        _assets.OfType<T>().FirstOrDefault(a => a.name == name)
        ?? _assets.OfType<T>().FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));

    public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();

    private static Mesh ReadMesh(G.Mesh source)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<Vector4>();
        var uv = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var subMeshes = new List<int[]>();
        bool hasNormals = false, hasTangents = false, hasUv = false, hasWeights = false;
        foreach (var primitive in source.Primitives)
        {
            var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
            if (positions == null || primitive.DrawPrimitiveType is G.PrimitiveType.POINTS or G.PrimitiveType.LINES
                    or G.PrimitiveType.LINE_LOOP or G.PrimitiveType.LINE_STRIP)
                continue;
            var n = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
            var t = primitive.GetVertexAccessor("TANGENT")?.AsVector4Array();
            var tex = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
            var joints = primitive.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
            var w = primitive.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
            hasNormals |= n != null;
            hasTangents |= t != null;
            hasUv |= tex != null;
            hasWeights |= joints != null && w != null;
            int first = vertices.Count;
            for (int i = 0; i < positions.Count; i++)
            {
                vertices.Add(new Vector3(-positions[i].X, positions[i].Y, positions[i].Z));
                normals.Add(n != null ? new Vector3(-n[i].X, n[i].Y, n[i].Z) : default);
                // The mirror and the V flip each reverse the bitangent's side, so w stays.
                tangents.Add(t != null ? new Vector4(-t[i].X, t[i].Y, t[i].Z, t[i].W) : default);
                uv.Add(tex != null ? new Vector2(tex[i].X, 1f - tex[i].Y) : default);
                weights.Add(joints != null && w != null ? new BoneWeight
                {
                    boneIndex0 = (int)joints[i].X, boneIndex1 = (int)joints[i].Y, boneIndex2 = (int)joints[i].Z, boneIndex3 = (int)joints[i].W,
                    weight0 = w[i].X, weight1 = w[i].Y, weight2 = w[i].Z, weight3 = w[i].W,
                } : default);
            }
            subMeshes.Add(primitive.GetTriangleIndices().SelectMany(tri => new[] { first + tri.Item1, first + tri.Item3, first + tri.Item2 }).ToArray());
        }

        var mesh = new Mesh
        {
            name = source.Name ?? source.VisualParents.FirstOrDefault()?.Name ?? "mesh" + source.LogicalIndex,
            vertices = vertices.ToArray(),
        };
        if (hasNormals) mesh.normals = normals.ToArray();
        if (hasTangents) mesh.tangents = tangents.ToArray();
        if (hasUv) mesh.uv = uv.ToArray();
        if (hasWeights) mesh.boneWeights = weights.ToArray();
        mesh.subMeshCount = Math.Max(1, subMeshes.Count);
        for (int s = 0; s < subMeshes.Count; s++) mesh.SetTriangles(subMeshes[s], s);

        // Bind poses come from the first skin a node draws this mesh with.
        if (source.VisualParents.Select(node => node.Skin).FirstOrDefault(skin => skin != null) is { } skin)
        {
            var inverseBinds = skin.InverseBindMatrices;
            mesh.bindposes = Enumerable.Range(0, skin.JointsCount)
                .Select(i => i < inverseBinds.Count ? ToUnity(inverseBinds[i]) : Matrix4x4.identity).ToArray();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject ReadNode(G.Node node, Mesh mesh)
    {
        var gameObject = new GameObject(node.Name ?? mesh.name);
        if (node.Skin is not { } skin)
        {
            Place(gameObject.transform, node.WorldMatrix);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>();
            return gameObject;
        }

        // The joints keep their glTF hierarchy; a joint whose parent is no joint sits directly
        // under the game object, at its world place (a skinned node's own transform is unused).
        var joints = skin.Joints;
        var bones = joints.Select((joint, i) => new GameObject(joint.Name ?? "joint" + i).transform).ToArray();
        var byNode = new Dictionary<G.Node, Transform>();
        for (int i = 0; i < joints.Count; i++) byNode.TryAdd(joints[i], bones[i]);
        Transform root = null;
        for (int i = 0; i < joints.Count; i++)
        {
            if (joints[i].VisualParent is { } parent && byNode.TryGetValue(parent, out var parentBone))
            {
                bones[i].SetParent(parentBone, false);
                Place(bones[i], joints[i].LocalMatrix);
            }
            else
            {
                bones[i].SetParent(gameObject.transform, false);
                Place(bones[i], joints[i].WorldMatrix);
                root ??= bones[i];
            }
        }

        var renderer = gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = skin.Skeleton != null && byNode.TryGetValue(skin.Skeleton, out var skeleton) ? skeleton : root;
        renderer.localBounds = mesh.bounds;
        return gameObject;
    }

    /// <summary>Sets a transform's local values from a glTF matrix, mirrored into Unity's space.</summary>
    private static void Place(Transform transform, N.Matrix4x4 matrix)
    {
        N.Matrix4x4.Decompose(matrix, out var scale, out var rotation, out var translation);
        transform.localPosition = new Vector3(-translation.X, translation.Y, translation.Z);
        transform.localRotation = new Quaternion(rotation.X, -rotation.Y, -rotation.Z, rotation.W);
        transform.localScale = new Vector3(scale.X, scale.Y, scale.Z);
    }

    /// <summary>
    /// A glTF matrix (System.Numerics, row-vector layout: the transpose of the column-vector
    /// matrix) as a Unity matrix, conjugated by the X flip: F·M·F negates each element with
    /// exactly one of row and column 0.
    /// </summary>
    private static Matrix4x4 ToUnity(N.Matrix4x4 m)
    {
        var result = default(Matrix4x4);
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                result[r, c] = (r == 0) != (c == 0) ? -m[c, r] : m[c, r];
        return result;
    }
}
