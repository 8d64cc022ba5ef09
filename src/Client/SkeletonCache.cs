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
}
