/*
 * Indexes every weapon from the loaded packs by prefab hash and by a case-insensitive key, and
 * keeps the pack list for listing and fingerprinting. Replace clears and refills both maps in one
 * pass, so lookups always reflect the latest pack set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Armory.Core;

// All loaded weapons, looked up by prefab hash or by key; rebuilt on reload.
public sealed class WeaponRegistry {
    private readonly Dictionary<int, LoadedWeapon> _byGuid = new();
    private readonly Dictionary<string, LoadedWeapon> _byKey = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<LoadedPack> Packs { get; private set; } = Array.Empty<LoadedPack>();
    public IEnumerable<LoadedWeapon> Weapons => _byGuid.Values;
    public int Count => _byGuid.Count;

    public void Replace(List<LoadedPack> packs) {
        _byGuid.Clear();
        _byKey.Clear();
        Packs = packs;
        // Weapons are walked in pack order. When two share a hash, the earlier one keeps the slot
        // and the later one is skipped entirely, keys included.
        foreach (var w in packs.SelectMany(p => p.Weapons)) {
            if (_byGuid.ContainsKey(w.GuidHash)) continue;
            _byGuid[w.GuidHash] = w;
            _byKey[w.Key] = w;
            // Unqualified lookup returns null while ambiguous between packs.
            _byKey[w.Definition.Id] = _byKey.ContainsKey(w.Definition.Id) ? null! : w;
        }
    }

    public bool TryGetByGuid(int guidHash, out LoadedWeapon weapon) => _byGuid.TryGetValue(guidHash, out weapon!);

    public bool TryGetByKey(string key, out LoadedWeapon weapon) {
        // A null entry marks an ambiguous id, so it reports not found just like a missing key.
        if (_byKey.TryGetValue(key, out var w) && w != null) { weapon = w; return true; }
        weapon = null!;
        return false;
    }

    // Fingerprint of the loaded packs and their weapon ids.
    public string Fingerprint() {
        // Ordinal sorting makes the result independent of load order, e.g.
        // a@1[axe,sword];b@2[bow]. It covers every pack weapon, including ones skipped as
        // duplicate hashes.
        var parts = Packs.OrderBy(p => p.Manifest.Id, StringComparer.Ordinal)
            .Select(p => p.Manifest.Id + "@" + p.Manifest.Version + "[" +
                string.Join(",", p.Weapons.Select(w => w.Definition.Id).OrderBy(x => x, StringComparer.Ordinal)) + "]");
        var joined = string.Join(";", parts);
        // FNV-1a over the UTF-8 bytes, written as lowercase hex padded to eight digits.
        return GuidHasher.Fnv1a(Encoding.UTF8.GetBytes(joined)).ToString("x8");
    }
}
