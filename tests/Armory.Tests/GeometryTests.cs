/*
 * The geometry rules the armour models rest on, called in-process on ArmorBuilder's private
 * methods: the affine bone fit (with its rejection of too few or flat bone sets), bone
 * substitution, and moving a mesh by a matrix, mirroring included.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;

namespace Armory.Tests;

public class GeometryTests
{
    private static readonly Type Builder = typeof(Plugin).Assembly.GetType("Armory.Client.ArmorBuilder");

    private readonly Dictionary<string, Matrix4x4> _gamePoses = new();

    private static object Call(string method, params object[] args) =>
        Builder.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>The bind pose of a bone resting at position, unrotated.</summary>
    private static Matrix4x4 PoseAt(float x, float y, float z) => Matrix4x4.TRS(new Vector3(-x, -y, -z), Quaternion.identity, Vector3.one);

    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).sqrMagnitude < 1e-8f, $"expected {expected}, got {actual}");

    private bool GamePose(string bone, out Matrix4x4 pose) => _gamePoses.TryGetValue(bone, out pose);

    [Fact]
    public void FitRecoversAnAffineMapAndRejectsTooFewOrFlatBones()
    {
        Matrix4x4 map = Matrix4x4.TRS(new Vector3(0.1f, -0.2f, 0.3f), Quaternion.Euler(new Vector3(10f, 30f, -20f)), new Vector3(1.1f, 0.9f, 1.2f));
        map[0, 1] += 0.05f; // a shear on top
        List<(Vector3, Vector3)> Pairs(params Vector3[] points) => points.Select(p => (p, map.MultiplyPoint3x4(p))).ToList();

        var fit = ((Matrix4x4 Matrix, float Rms)?)Call("FitAffine",
            Pairs(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), new(0.5f, 0.7f, -0.3f)));
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                Assert.Equal(map[r, c], fit.Value.Matrix[r, c], 4);
        Assert.Equal(0f, fit.Value.Rms, 4);

        Assert.Null(Call("FitAffine", Pairs(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0))));
        Assert.Null(Call("FitAffine", Pairs(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(1, 1, 0), new(2, 3, 0))));
        // Solve pivots past a zero on the diagonal.
        double[,] system = { { 0, 2, 0, 0 }, { 1, 0, 0, 0 }, { 0, 0, 3, 0 }, { 0, 0, 0, 4 } };
        Assert.Equal(new double[] { 5, 2, 2, 2 }, (double[])Call("Solve", system, new double[] { 4, 5, 6, 8 }));
    }

    [Fact]
    public void MissingBoneTakesANamesakeElseTheNearestKnownBone()
    {
        string[] names = { "Root_JNT", "CapeCollar_JNT", "Cape_02_JNT", "Cape_01_JNT", "Spine_JNT", "Hand_JNT" };
        Il2CppReferenceArray<Transform> bones = names.Select(n => new GameObject(n).transform).ToArray();
        bool[] known = { true, true, true, true, false, true };
        Matrix4x4[] poses = { PoseAt(0, 0, 0), PoseAt(0, 1.5f, -0.2f), PoseAt(0, 1, -0.3f), PoseAt(0, 1.4f, -0.2f),
            PoseAt(0.4f, 1.1f, 0.05f), PoseAt(0.5f, 1, 0) };
        var lookup = Delegate.CreateDelegate(Builder.GetNestedType("PoseLookup", BindingFlags.NonPublic), this,
            typeof(GeometryTests).GetMethod(nameof(GamePose), BindingFlags.NonPublic | BindingFlags.Instance));
        _gamePoses["Chest_JNT"] = PoseAt(0.4f, 1.1f, 0);
        int Substitute(string bone) => (int)Call("Substitute", bone, bones, known, poses, lookup);

        // Cape_ names win by name, lowest first; CapeCollar is no namesake.
        Assert.Equal(3, Substitute("Cape_JNT"));
        // Spine sits nearest to the chest's game pose but has no known pose; Hand is next.
        Assert.Equal(5, Substitute("Chest_JNT"));
        Assert.Equal(-1, Substitute("Tail_JNT"));
    }

    [Fact]
    public void TransformMovesTheMeshAndAMirrorFlipsTangentsAndWinding()
    {
        Mesh Triangle() => new Mesh
        {
            vertices = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) },
            normals = Enumerable.Repeat(new Vector3(1, 1, 0).normalized, 3).ToArray(),
            tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), 3).ToArray(),
            triangles = new[] { 0, 1, 2 },
        };

        Mesh stretched = Triangle();
        Call("Transform", stretched, Matrix4x4.TRS(new Vector3(0, 0, 5), Quaternion.identity, new Vector3(2, 1, 1)));
        Near(new Vector3(2, 0, 5), stretched.vertices[0]);
        Near(new Vector3(0, 0, 6), stretched.vertices[2]);
        // Normals go through the inverse transpose and stay unit length.
        Near(new Vector3(0.5f, 1, 0).normalized, stretched.normals[0]);
        Assert.Equal(new Vector4(1, 0, 0, 1), stretched.tangents[0]);
        Assert.Equal(new[] { 0, 1, 2 }, (int[])stretched.triangles);

        Mesh mirrored = Triangle();
        Call("Transform", mirrored, Matrix4x4.Scale(new Vector3(-1, 1, 1)));
        Near(new Vector3(-1, 0, 0), mirrored.vertices[0]);
        Near(new Vector3(-1, 1, 0).normalized, mirrored.normals[0]);
        Assert.Equal(new Vector4(-1, 0, 0, -1), mirrored.tangents[0]);
        Assert.Equal(new[] { 0, 2, 1 }, (int[])mirrored.triangles);
    }
}
