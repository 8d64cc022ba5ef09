/*
 * Gives cloned weapon prefabs a permanent coating and keeps items of those prefabs coated.
 * TryInstall resolves the pack's coating name to a coating item prefab, checks that the weapon can
 * be coated, applies the coating and records it per world and weapon guid hash in Coatings. Sync
 * reads that record, at most every 5 s per world, and reapplies the coating to live items of those
 * prefabs whose coating guid is zero. Apply is shared by both paths. Sync restores only what
 * TryInstall has recorded, so TryInstall must run first for a world.
 */
using System;
using BepInEx.Logging;
using ProjectM;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using System.Collections.Generic;
using Stunlock.Localization;
using System.Linq;

namespace Armory.Core;

/// <summary>
/// Gives a cloned weapon prefab a permanent coating: Coatable gets the coating
/// item's guid and a far-future expire time, and WeaponCoatingActiveTag is added.
///
/// Sync puts the coating back, at most every 5 s, on items of our weapon
/// prefabs whose coating has been cleared.
/// </summary>
public static class CoatingInstaller
{
    /// <summary>Far-future expire time: a coating that never runs out.</summary>
    public const double PermanentExpireTime = 1e9;

    /// <summary>The game names coating items Item_Vampire_Coating_Solar,
    /// Item_Vampire_Coating_Unholy and so on; packs can name the short part.</summary>
    public static string ResolveName(string coating) =>
        coating.StartsWith("Item_", StringComparison.Ordinal) ? coating : "Item_Vampire_Coating_" + coating;

    /// <summary>
    /// Applies the pack's coating to a cloned weapon prefab. Empty coating is
    /// a no op. The name has to resolve to a weapon coating item (its prefab
    /// has WeaponCoating.WeaponCoating with the buff to switch on); anything
    /// else is reported rather than coated with nothing.
    /// </summary>
    public static bool TryInstall(World world, PrefabLookupMap lookup, Entity weaponPrefab,
        LoadedWeapon weapon, out string error)
    {
        error = "";
        var coating = weapon.Definition.Coating;
        // A null or empty coating counts as success with no error, and nothing is recorded for
        // Sync.
        if (coating == null || coating.Length == 0) return true;
        var em = world.EntityManager;

        string name = ResolveName(coating);
        PrefabGUID guid = default;
        // Fails if the resolved name is unknown, if its guid has no entity, or if that entity
        // lacks WeaponCoating; each case gives the same error.
        if (!lookup.TryGetPrefabGuidWithName(name, ref guid, false)
            || !lookup.TryGetValue(guid, out Entity source)
            || !em.HasComponent<WeaponCoating>(source))
        {
            error = $"coating '{coating}' ({name}) is not a weapon coating item";
            return false;
        }
        // Checked after the coating item, so a bad coating name is reported before a weapon that
        // cannot be coated.
        if (!em.HasComponent<Coatable>(weaponPrefab))
        {
            error = "base weapon cannot be coated";
            return false;
        }

        Apply(em, weaponPrefab, guid);
        // Keyed by world name and weapon guid hash; installing again in the same world overwrites
        // the entry.
        Coatings[(world.Name, weapon.GuidHash)] = guid;
        var buff = em.GetComponentData<WeaponCoating>(source).BuffId;
        // The buff is logged by name when the lookup knows it, otherwise as its raw guid value.
        Plugin.Debug($"[{world.Name}] {weapon.Key}: permanent coating {name} (buff {(lookup.TryGetName(buff, out var n) ? n : buff._Value.ToString())})");
        return true;
    }

    /// <summary>Sets Coatable to the coating guid with a far-future expire time,
    /// then adds WeaponCoatingActiveTag if it is missing.</summary>
    private static void Apply(EntityManager em, Entity item, PrefabGUID coatingGuid)
    {
        // Coatable is a struct, so it is read, changed and written back with SetComponentData.
        var coatable = em.GetComponentData<Coatable>(item);
        coatable.CoatingGuid = coatingGuid;
        coatable.CoatingExpireTime = PermanentExpireTime;
        em.SetComponentData(item, coatable);

        if (!em.HasComponent<WeaponCoatingActiveTag>(item))
            em.AddComponent<WeaponCoatingActiveTag>(item);
    }

    // Installed coatings per world and weapon prefab; Sync restores them on
    // items that have lost theirs.
    private static readonly Dictionary<(string World, int GuidHash), PrefabGUID> Coatings = new();

    private static readonly Dictionary<string, DateTime> NextSync = new();

    public static void Sync(World world)
    {
        var now = DateTime.Now;
        // Throttling: for example, a call at t=0 runs, a call at t=3 returns at once, and a call
        // at t=5 runs again.
        if (NextSync.TryGetValue(world.Name, out var due) && now < due) return;
        // Due is moved forward before any work, so even a call with nothing to restore waits
        // another 5 s.
        NextSync[world.Name] = now.AddSeconds(5);
        var prefabsForWorld = Coatings.Where(kv => kv.Key.World == world.Name)
            .ToDictionary(kv => kv.Key.GuidHash, kv => kv.Value);
        if (prefabsForWorld.Count == 0) return;

        var em = world.EntityManager;
        // Matches every entity with both Coatable and PrefabGUID; the loop then picks out those of
        // our weapon prefabs.
        var query = em.CreateEntityQuery(ComponentType.ReadWrite<Coatable>(), ComponentType.ReadOnly<PrefabGUID>());
        var items = query.ToEntityArray(Allocator.Temp);
        int restored = 0;
        for (int i = 0; i < items.Length; i++)
        {
            // Skips items whose prefab has no recorded coating in this world, and items whose guid
            // PackRemover reports as removed.
            if (!prefabsForWorld.TryGetValue(em.GetComponentData<PrefabGUID>(items[i])._Value,
                    out var coating) || PackRemover.IsRemovedGuid(em.GetComponentData<PrefabGUID>(items[i])._Value)) continue;
            // Any nonzero coating guid, including a different coating, is left alone; only a
            // cleared coating is restored.
            if (em.GetComponentData<Coatable>(items[i]).CoatingGuid._Value != 0) continue; // a coating is applied
            Apply(em, items[i], coating);
            restored++;
        }
        // The Temp array and the query are disposed before returning, after the loop.
        items.Dispose();
        query.Dispose();
        if (restored > 0)
            Plugin.Logger.LogInfo($"[{world.Name}] coating restored on {restored} item(s)");
    }
}
