/*
 * Holds one loaded pack: its manifest, weapons, per-language string tables, collected problems and
 * directory. It resolves the bundle file against that directory and looks up texts, falling back
 * to English.
 */
using System.Text.Json.Serialization;

namespace Armory.Core;

public sealed class LoadedPack
{
    public PackManifest Manifest { get; init; } = null!;
    public List<LoadedWeapon> Weapons { get; } = [];
    /// <summary>language code -> (key -> text)</summary>
    public Dictionary<string, Dictionary<string, string>> Languages { get; init; } = null!;
    public List<string> Problems { get; } = [];
    public string Directory { get; init; } = null!;
    /// <summary>
    /// Null when the manifest names no bundle.
    /// </summary>
    public string? BundlePath => Manifest.Bundle is { } b ? Path.Combine(Directory, b) : null;

    public string? Localize(string language, string key)
    {
        // The requested language wins; "en" is the fallback, and null means neither table has the
        // key.
        if (Languages.TryGetValue(language, out var t) && t.TryGetValue(key, out var v)) return v;
        if (Languages.TryGetValue("en", out var en) && en.TryGetValue(key, out var ev)) return ev;
        return null;
    }
}
