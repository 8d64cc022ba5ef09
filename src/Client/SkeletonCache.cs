/*
 * Holds per-bone matrices for the female and male skeletons in name-keyed dictionaries and
 * converts matrices to and from the flat 16-value rows used in the JSON files.
 */
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;
namespace Armory.Client;

/// <summary>
/// Per-bone bind-pose matrices for the female and male skeletons, kept in a
/// JSON file per gender. Each matrix is stored as its 16 values in row-major
/// order.
/// </summary>
internal static class SkeletonCache
{
    private static bool _loaded;

    private static string FileName(bool female) => female ? "skeleton-female.json" : "skeleton-male.json";

    private static string FilePath(bool female) => Path.Combine(Plugin.PluginDirectory, FileName(female));

    /// <summary>
    /// Looks beside the plugin assembly and falls back to the plugin directory when no directory
    /// can be taken from its location.
    /// </summary>
    private static string ShippedPath(bool female) =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Plugin.PluginDirectory, FileName(female));

    /// <summary>
    /// v must hold at least 16 values; v[r*4+c] fills row r and column c, so v[1] lands in m[0,1],
    /// and ToRows reverses this exactly.
    /// </summary>
    internal static Matrix4x4 FromRows(float[] v)
    {
        var m = default(Matrix4x4);
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = v[r * 4 + c];
        return m;
    }

    private static float[] ToRows(Matrix4x4 m)
    {
        var v = new float[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                v[r * 4 + c] = m[r, c];
        return v;
    }

    /// <summary>
    /// Keys compare by exact ordinal bone name, so names that differ only in case stay separate.
    /// </summary>
    private static readonly Dictionary<string, Matrix4x4>[] Poses =
    {
        new Dictionary<string, Matrix4x4>(StringComparer.Ordinal),
        new Dictionary<string, Matrix4x4>(StringComparer.Ordinal),
    };

    private static readonly HashSet<string> Seen = new(StringComparer.Ordinal);

    private static Dictionary<string, Matrix4x4> For(bool female) => Poses[female ? 1 : 0];

    internal static bool TryGet(bool female, string bone, out Matrix4x4 pose)
    {
        EnsureLoaded();
        return For(female).TryGetValue(bone, out pose);
    }

    internal static int Count(bool female)
    {
        EnsureLoaded();
        return For(female).Count;
    }

    /// <summary>
    /// Records the bind pose of every bone of the prefab's skinned renderers, once per prefab and
    /// body, and saves the skeleton file when a pose is new or changed.
    /// </summary>
    internal static void Learn(GameObject prefab, bool female)
    {
        EnsureLoaded();
        if (!Seen.Add((female ? "female:" : "male:") + prefab.name)) return;
        var poses = For(female);
        int learned = 0;
        foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer.sharedMesh is null) continue;
            var bones = renderer.bones;
            var bindposes = renderer.sharedMesh.bindposes;
            for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
            {
                if (bones[i] is null || poses.TryGetValue(bones[i].name, out var known) && known.Equals(bindposes[i])) continue;
                poses[bones[i].name] = bindposes[i];
                learned++;
            }
        }
        if (learned == 0) return;
        Directory.CreateDirectory(Plugin.PluginDirectory);
        File.WriteAllText(FilePath(female), JsonSerializer.Serialize(poses.ToDictionary(p => p.Key, p => ToRows(p.Value)),
            new JsonSerializerOptions { WriteIndented = true }));
        Plugin.Debug($"{prefab.name}: learned {learned} bone(s) of the {(female ? "female" : "male")} skeleton, {poses.Count} known, saved to {FileName(female)}");
    }

    /// <summary>Reads both skeleton files once: the plugin folder's, else the one shipped beside the assembly.</summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        foreach (bool female in new[] { false, true })
        {
            string path = File.Exists(FilePath(female)) ? FilePath(female) : ShippedPath(female);
            if (!File.Exists(path)) continue;
            try
            {
                var rows = JsonSerializer.Deserialize<Dictionary<string, float[]>>(File.ReadAllText(path));
                foreach (var (bone, values) in rows) For(female)[bone] = FromRows(values);
                Plugin.Debug($"{rows.Count} bone(s) of the {(female ? "female" : "male")} skeleton read from {path}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"{path} not readable, skeleton not loaded: {ex.Message}");
            }
        }
    }
}
