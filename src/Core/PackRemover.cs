/*
 * Run first turns the given packs into lookup tables: item guid to base guid and prefab, the pack
 * buff guids, coating buff ids, and installed recipe to base recipe. It then walks live entities,
 * inventory buffers, equipment components and recipe buffers, and counts every match into a
 * Report. With apply false nothing in the world or in the static sets changes, so the same pass
 * works as a dry run. The static sets let other code ask whether a pack or guid has been removed.
 */
using ProjectM;
using ProjectM.Shared;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace Armory.Core;

// Removing a pack from the save. Its items are turned back into their base
// items, the buffs they owned are destroyed, inventory and equipment slots
// point to the base items again and the recipes of the pack are taken out of
// recipe books and workstations.
public static class PackRemover
{
    // Packs and item guids removed in this session.
    private static readonly HashSet<string> RemovedPacks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only when Run applies, and only with guids whose base was found; nothing here clears
    /// either set.
    /// </summary>
    private static readonly HashSet<int> RemovedGuids = new();

    /// <summary>
    /// Matched by pack id, ignoring case through the set's comparer.
    /// </summary>
    public static bool IsRemoved(LoadedWeapon weapon) => RemovedPacks.Contains(weapon.Pack.Manifest.Id);
    public static bool IsRemovedGuid(int guid) => RemovedGuids.Contains(guid);

    /// <summary>
    /// Dry run and applied run take the same path, so their counts match.
    /// </summary>
    public static Report Run(World world, IReadOnlyCollection<LoadedPack> packs, bool apply)
    {
        var report = new Report();
        var em = world.EntityManager;
        var prefabMap = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var packIds = packs.Select(p => p.Manifest.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new Dictionary<int, (PrefabGUID baseGuid, Entity basePrefab)>();
        var buffGuids = new HashSet<int>();
        var coatingBuffs = new HashSet<int>();

        foreach (var weapon in packs.SelectMany(p => p.Weapons))
        {
            PrefabGUID baseGuid = default;
            // Both the name lookup and the prefab lookup must succeed. Otherwise the weapon is
            // skipped, and its items, buff and coating stay untouched.
            if (!prefabMap.TryGetPrefabGuidWithName(weapon.Definition.Base, ref baseGuid, false)
                || !prefabMap.TryGetValue(baseGuid, out var basePrefab))
            {
                report.Problems.Add(weapon.Key + ": base '" + weapon.Definition.Base + "' not found, its items stay");
                continue;
            }
            items[weapon.GuidHash] = (baseGuid, basePrefab);
            // The buff guid is derived from the pack id and "<definition id>#buff".
            buffGuids.Add(GuidHasher.WeaponGuid(weapon.Pack.Manifest.Id, weapon.Definition.Id + "#buff"));
            PrefabGUID coatingGuid = default;
            // Recorded only when the coating name is non-empty, resolves to a prefab and that
            // prefab has WeaponCoating. Its BuffId later finds coating buffs active on characters.
            if (weapon.Definition.Coating is { Length: > 0 } coating
                && prefabMap.TryGetPrefabGuidWithName(CoatingInstaller.ResolveName(coating), ref coatingGuid, false)
                && prefabMap.TryGetValue(coatingGuid, out var coatingPrefab)
                && em.HasComponent<WeaponCoating>(coatingPrefab))
                coatingBuffs.Add(em.GetComponentData<WeaponCoating>(coatingPrefab).BuffId._Value);
        }

        // Filtered by pack id, not by the items table, so recipes of a weapon whose base was
        // missing are still removed. ToDictionary throws if two entries share a recipe guid.
        var recipes = RecipeInstaller.InstalledIn(world)
            .Where(r => packIds.Contains(r.Weapon.Pack.Manifest.Id))
            .ToDictionary(r => r.Recipe._Value, r => r.BaseRecipe);

        if (apply)
        {
            // Marked before any entity is changed, and only when applying.
            foreach (var id in packIds) RemovedPacks.Add(id);
            foreach (var guid in items.Keys) RemovedGuids.Add(guid);
        }

        // Item and buff entities of the removed packs.
        var query = em.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>());
        var entities = query.ToEntityArray(Allocator.Temp);
        var buffs = new List<Entity>();
        for (var i = 0; i < entities.Length; i++)
        {
            var e = entities[i];
            var guid = em.GetComponentData<PrefabGUID>(e)._Value;
            // entities is a snapshot array, so structural changes made by ConvertItem do not
            // change what this loop walks.
            if (items.TryGetValue(guid, out var where))
            {
                report.Items++;
                if (em.HasComponent<Coatable>(e))
                {
                    var instance = em.GetComponentData<Coatable>(e).CoatingBuffInstance;
                    // The instance is saved before ConvertItem clears CoatingBuffInstance;
                    // otherwise it could no longer be found.
                    if (instance != Entity.Null && em.Exists(instance)) { report.Buffs++; buffs.Add(instance); }
                }
                if (apply) ConvertItem(em, e, where.baseGuid, where.basePrefab);
            }
            else if (buffGuids.Contains(guid))
            {
                report.Buffs++;
                if (apply) buffs.Add(e);
            }
        }
        entities.Dispose();
        query.Dispose();
        // Destroyed only after the scan is done, and only when applying. The Exists check skips
        // entries that are already gone.
        foreach (var e in buffs)
            if (apply && em.Exists(e)) DestroyUtility.Destroy(em, e, DestroyDebugReason.None, null, 0);

        // Inventory slots holding one of the items.
        ForEachBuffer<InventoryBuffer>(em, (_, buffer) =>
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                var slot = buffer[i];
                if (items.TryGetValue(slot.ItemType._Value, out var where))
                {
                    report.Slots++;
                    if (apply) { slot.ItemType = where.baseGuid; buffer[i] = slot; }
                }
            }
        });

        // Equipped items.
        var equipped = em.CreateEntityQuery(ComponentType.ReadWrite<Equipment>());
        var characters = equipped.ToEntityArray(Allocator.Temp);
        for (var i = 0; i < characters.Length; i++)
        {
            var equipment = em.GetComponentData<Equipment>(characters[i]);
            // Set by the local Fix whenever any of the nine slots held a pack item.
            var changed = false;
            equipment.ArmorHeadgearSlot = Fix(equipment.ArmorHeadgearSlot);
            equipment.ArmorChestSlot = Fix(equipment.ArmorChestSlot);
            equipment.WeaponSlot = Fix(equipment.WeaponSlot);
            equipment.GrimoireSlot = Fix(equipment.GrimoireSlot);
            equipment.ArmorFootgearSlot = Fix(equipment.ArmorFootgearSlot);
            equipment.ArmorLegsSlot = Fix(equipment.ArmorLegsSlot);
            equipment.CloakSlot = Fix(equipment.CloakSlot);
            equipment.ArmorGlovesSlot = Fix(equipment.ArmorGlovesSlot);
            equipment.BagSlot = Fix(equipment.BagSlot);
            // In a dry run Fix changes only this local copy, so the component stays as it was.
            if (apply && changed) em.SetComponentData(characters[i], equipment);
            // Coating buffs are looked for only on characters that had a pack item equipped; in a
            // dry run they are counted as well.
            if (changed && coatingBuffs.Count > 0 && em.HasComponent<BuffBuffer>(characters[i]))
            {
                var active = em.GetBuffer<BuffBuffer>(characters[i]);
                var stale = new List<Entity>();
                for (var b = 0; b < active.Length; b++)
                    if (coatingBuffs.Contains(active[b].PrefabGuid._Value) && em.Exists(active[b].Entity) && !buffs.Contains(active[b].Entity)) stale.Add(active[b].Entity);
                report.Buffs += stale.Count;
                if (apply) foreach (var e in stale) DestroyUtility.Destroy(em, e, DestroyDebugReason.None, null, 0);
            }

            // A slot whose guid is not in items comes back unchanged. Otherwise only SlotId is
            // swapped to the base guid and the slot is counted.
            EquipmentSlot Fix(EquipmentSlot slot)
            {
                if (!items.TryGetValue(slot.SlotId._Value, out var where)) return slot;
                report.Equipped++;
                changed = true;
                slot.SlotId = where.baseGuid;
                return slot;
            }
        }
        characters.Dispose();
        equipped.Dispose();

        // Recipe book and workstation entries of the pack are removed, queued
        // crafts switch to the base recipe.
        if (recipes.Count > 0)
        {
            ForEachBuffer<ProgressionBookRecipeElement>(em, (_, buffer) =>
            {
                // Walks backwards so RemoveAt does not skip anything: removing index 3 of 5 moves
                // the old index 4 to 3, which has already been checked.
                for (var i = buffer.Length - 1; i >= 0; i--)
                    if (recipes.ContainsKey(buffer[i].Recipe._Value))
                    { report.BookEntries++; if (apply) buffer.RemoveAt(i); }
            });
            // Unlocked-recipe entries are counted into BookEntries too.
            ForEachBuffer<UnlockedRecipeElement>(em, (_, buffer) =>
            {
                for (var i = buffer.Length - 1; i >= 0; i--)
                    if (recipes.ContainsKey(buffer[i].UnlockedRecipe._Value))
                    { report.BookEntries++; if (apply) buffer.RemoveAt(i); }
            });
            ForEachBuffer<WorkstationRecipesBuffer>(em, (_, buffer) =>
            {
                for (var i = buffer.Length - 1; i >= 0; i--)
                    if (recipes.ContainsKey(buffer[i].RecipeGuid._Value))
                    { report.StationEntries++; if (apply) buffer.RemoveAt(i); }
            });
            // Queued crafts are kept and only pointed at the base recipe, so a forward loop is
            // enough.
            ForEachBuffer<QueuedWorkstationCraftAction>(em, (_, buffer) =>
            {
                for (var i = 0; i < buffer.Length; i++)
                {
                    var action = buffer[i];
                    if (recipes.TryGetValue(action.RecipeGuid._Value, out var baseRecipe))
                    {
                        report.QueuedCrafts++;
                        if (apply) { action.RecipeGuid = baseRecipe; buffer[i] = action; }
                    }
                }
            });
        }
        return report;
    }

    /// <summary>
    /// Works on a snapshot of the matching entities and hands each one's buffer to action; both
    /// temporary allocations are freed afterwards.
    /// </summary>
    private static void ForEachBuffer<T>(EntityManager em, Action<Entity, DynamicBuffer<T>> action) where T : unmanaged
    {
        var query = em.CreateEntityQuery(ComponentType.ReadWrite<T>());
        var entities = query.ToEntityArray(Allocator.Temp);
        for (var i = 0; i < entities.Length; i++) action(entities[i], em.GetBuffer<T>(entities[i]));
        entities.Dispose();
        query.Dispose();
    }

    // Turns an item entity into its base item, keeping how worn it was.
    private static void ConvertItem(EntityManager em, Entity item, PrefabGUID baseGuid, Entity basePrefab)
    {
        em.SetComponentData(item, baseGuid);
        Copy<ItemData>(em, basePrefab, item);
        Copy<EquippableData>(em, basePrefab, item);
        Copy<HybridEquipment>(em, basePrefab, item);
        Copy<WeaponLevelSource>(em, basePrefab, item);
        Copy<ArmorLevelSource>(em, basePrefab, item);

        if (em.HasComponent<Durability>(item) && em.HasComponent<Durability>(basePrefab))
        {
            var current = em.GetComponentData<Durability>(item);
            var durability = em.GetComponentData<Durability>(basePrefab);
            // Keeps the worn share: 50 of 200 is 0.25, so a base with max 400 gets 100. An item
            // max of 0 counts as full, and the clamp keeps the share between 0 and 1.
            var fraction = current.MaxDurability > 0f ? Math.Clamp(current.Value / current.MaxDurability, 0f, 1f) : 1f;
            durability.Value = durability.MaxDurability * fraction;
            durability.IsBroken = current.IsBroken;
            em.SetComponentData(item, durability);
        }

        if (em.HasComponent<ModifyUnitStatBuff_DOTS>(item) && em.HasComponent<ModifyUnitStatBuff_DOTS>(basePrefab))
        {
            // The item's stat modifiers are replaced by exactly the base prefab's entries.
            var stats = em.GetBuffer<ModifyUnitStatBuff_DOTS>(item);
            var baseStats = em.GetBuffer<ModifyUnitStatBuff_DOTS>(basePrefab);
            stats.Clear();
            for (var i = 0; i < baseStats.Length; i++) stats.Add(baseStats[i]);
        }

        if (em.HasComponent<Coatable>(item))
        {
            var coatable = em.GetComponentData<Coatable>(item);
            // A base without Coatable gives default values, which clears the coating guid and
            // expiry time.
            var baseCoatable = em.HasComponent<Coatable>(basePrefab) ? em.GetComponentData<Coatable>(basePrefab) : default;
            coatable.CoatingGuid = baseCoatable.CoatingGuid;
            coatable.CoatingExpireTime = baseCoatable.CoatingExpireTime;
            // Cleared because Run destroys the old coating buff instance.
            coatable.CoatingBuffInstance = Entity.Null;
            em.SetComponentData(item, coatable);
            // The active tag is removed only when the base prefab lacks it.
            if (!em.HasComponent<WeaponCoatingActiveTag>(basePrefab) && em.HasComponent<WeaponCoatingActiveTag>(item))
                em.RemoveComponent<WeaponCoatingActiveTag>(item);
        }
    }

    private static void Copy<T>(EntityManager em, Entity from, Entity to) where T : unmanaged
    {
        // Does nothing unless both entities have T.
        if (em.HasComponent<T>(from) && em.HasComponent<T>(to))
            em.SetComponentData(to, em.GetComponentData<T>(from));
    }

    /// <summary>
    /// Counts are filled in both dry and applied runs. Problems lists packs whose base item could
    /// not be resolved.
    /// </summary>
    public sealed class Report
    {
        public int Items, Slots, Equipped, Buffs, BookEntries, StationEntries, QueuedCrafts;
        public List<string> Problems = [];

        public override string ToString() =>
            $"{Items} item(s) turned into their base item, {Slots} inventory slot(s), " +
            $"{Equipped} equipment slot(s), {Buffs} buff(s) removed, " +
            $"{BookEntries} recipe book entr(y/ies), {StationEntries} station recipe(s), " +
            $"{QueuedCrafts} queued craft(s) switched to the base recipe" +
            (Problems.Count > 0 ? "; problems: " + string.Join("; ", Problems) : "");
    }
}
