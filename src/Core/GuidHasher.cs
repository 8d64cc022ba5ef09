/*
 * Derives fixed ids from pack and item ids by running 32-bit FNV-1a over UTF-8 text. It yields one
 * negative int per item and four ints per localized field.
 */
using System.Text;

namespace Armory.Core;

/// <summary>
/// Deterministic GUIDs: never change for a given pack/weapon, stable across
/// restarts and machines. FNV-1a over UTF-8.
/// </summary>
public static class GuidHasher
{
    private const uint FnvOffset = 0x811C9DC5;
    private const uint FnvPrime = 0x01000193;

    /// <summary>Sets the high bit, so the GUID is always negative.</summary>
    public static int WeaponGuid(string packId, string weaponId)
    {
        var hash = Fnv1a(Encoding.UTF8.GetBytes(packId + ":" + weaponId));
        // OR-ing in the high bit makes the value negative. If only the high bit is left set, the
        // result is int.MinValue, which is swapped for 0x80000001, so int.MinValue is never
        // returned.
        var id = unchecked((int)hash) | unchecked((int)0x80000000);
        return id == unchecked((int)0x80000000) ? unchecked((int)0x80000001) : id;
    }

    /// <summary>A localization key is a 16 byte AssetGuid; we derive all four ints.</summary>
    public static (int A, int B, int C, int D) LocalizationGuid(string packId, string weaponId, string field)
    {
        var first = Fnv1a(Encoding.UTF8.GetBytes($"{packId}:{weaponId}:{field}"));
        var a = unchecked((int)first);
        // B, C and D hash the decimal text of A's hash followed by "#1", "#2" or "#3". All four
        // therefore depend only on A, and two inputs that share A get the same key.
        var b = unchecked((int)Fnv1a(Encoding.UTF8.GetBytes($"{first}#1")));
        var c = unchecked((int)Fnv1a(Encoding.UTF8.GetBytes($"{first}#2")));
        var d = unchecked((int)Fnv1a(Encoding.UTF8.GetBytes($"{first}#3")));
        return (a, b, c, d);
    }

    public static uint Fnv1a(ReadOnlySpan<byte> data)
    {
        var hash = FnvOffset;
        foreach (var b in data)
        {
            hash ^= b;
            hash *= FnvPrime;
        }
        return hash;
    }
}
