/*
 * Writes Markdown developer reports about game prefabs whose names match user-supplied regular
 * expressions. RunIfRequested and Write pass their patterns to Build. Build snapshots every prefab
 * from PrefabCollectionSystem and builds reverse indexes: item to recipes, recipe to stations and
 * tech unlocks, and tech to unlockers. It then emits one table row per matching item.
 * RunComponentsIfRequested reads a separate pattern file and writes each match's component list
 * plus a few decoded components. Prefab names come from the lookup map and fall back to the
 * numeric GUID; Stats, Abilities and Extra format individual cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using WeaponCoating = ProjectM.WeaponCoating;

namespace Armory.Core;

// Dev tool: drop a dump.txt (one regex per line, '#' comments) in the plugin directory
// and we walk every prefab the game knows about and write every name matching a
// pattern, with links to the crafting recipes that produce it.
public static class DataDump
{
    // Does nothing unless dump.txt exists.
    public static void RunIfRequested(World world)
    {
        string file = Path.Combine(Plugin.PluginDirectory, "dump.txt");
        if (!File.Exists(file))
        {
            return;
        }

        // Lines are trimmed before the '#' test, so an indented comment line is still skipped.
        // Each surviving line becomes one regex, and a prefab is included when any one of them
        // matches.
        List<string> patterns = File.ReadAllLines(file)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .ToList();
        if (patterns.Count == 0)
        {
            // File existed but was empty: fall back to the vanilla weapon dump.
            patterns.Add("^Item_Weapon_(Sword|GreatSword)_");
        }

        // The world name is part of the file name, so running this for several worlds writes
        // separate files instead of overwriting one.
        string output = Path.Combine(Plugin.PluginDirectory, $"dump-{world.Name}.md");
        try
        {
            // Regexes are compiled inside the try, so an invalid pattern line is logged as a
            // failed dump rather than thrown to the caller.
            File.WriteAllText(output, Build(world, patterns.Select(p => new Regex(p)).ToList()));
            Plugin.Logger.LogInfo($"[{world.Name}] data dump written to {output}");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{world.Name}] data dump failed: {ex}");
        }
    }

    // components.txt counterpart to dump.txt: same regex patterns, but instead of
    // the item table it writes the full runtime component list per matching
    // prefab. The definitive way to see how any given item is actually composed.
    public static void RunComponentsIfRequested(World world)
    {
        string file = Path.Combine(Plugin.PluginDirectory, "components.txt");
        if (!File.Exists(file))
        {
            return;
        }

        // Unlike RunIfRequested, the regexes are compiled here, before the try, so an invalid
        // pattern throws out of this method. An empty or all-comment file gives no patterns and is
        // not replaced by a default, so every Any test is false and the file holds only the
        // heading.
        List<Regex> patterns = File.ReadAllLines(file)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(p => new Regex(p))
            .ToList();
        string output = Path.Combine(Plugin.PluginDirectory, $"components-{world.Name}.md");
        try
        {
            EntityManager em = world.EntityManager;
            PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabLookupMap lookup = prefabs._PrefabLookupMap;
            // Falls back to the GUID's numeric value when no name is registered or the name is
            // empty. Patterns are then matched against that number, so for an unnamed prefab with
            // value 12345, a pattern "^123" matches it.
            string Name(PrefabGUID g) => lookup.TryGetName(g, out string n) && !string.IsNullOrEmpty(n) ? n : g._Value.ToString();

            StringBuilder sb = new($"# Components ({world.Name})\n\n");
            // Keys are copied into a temporary native array that must be disposed after the loop.
            NativeArray<PrefabGUID> keys = prefabs._PrefabGuidToEntityMap.GetKeyArray(Allocator.Temp);
            List<(string Name, Entity Entity)> matches = new();
            for (int i = 0; i < keys.Length; i++)
            {
                // The name test runs first, so the map lookup happens only for prefabs that match
                // a pattern.
                if (patterns.Any(r => r.IsMatch(Name(keys[i]))) && prefabs._PrefabGuidToEntityMap.TryGetValue(keys[i], out Entity e))
                {
                    matches.Add((Name(keys[i]), e));
                }
            }
            keys.Dispose();

            // Ordinal sorting gives byte-wise, culture-independent order, so repeated dumps list
            // prefabs in the same order.
            foreach ((string name, Entity e) in matches.OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                sb.Append($"## {name}\n\n{WeaponInstaller.ComponentList(em, e)}\n\n");
                if (em.HasComponent<LifeTime>(e))
                {
                    var lt = em.GetComponentData<LifeTime>(e);
                    sb.Append($"- LifeTime {lt.Duration}s ({lt.EndAction})\n");
                }
                if (em.HasComponent<ApplyBuffOnGameplayEvent>(e))
                {
                    DynamicBuffer<ApplyBuffOnGameplayEvent> on = em.GetBuffer<ApplyBuffOnGameplayEvent>(e);
                    for (int i = 0; i < on.Length; i++)
                    {
                        // Joins the four buff GUID fields of each entry and drops any whose value
                        // is 0.
                        sb.Append($"- ApplyBuffOnGameplayEvent[{i}] target {on[i].BuffTarget}: {string.Join(", ", new[] { on[i].Buff0, on[i].Buff1, on[i].Buff2, on[i].Buff3 }.Where(g => g._Value != 0).Select(Name))}\n");
                    }
                }
                if (em.HasComponent<ModifyMovementSpeedBuff>(e))
                {
                    sb.Append($"- ModifyMovementSpeedBuff {em.GetComponentData<ModifyMovementSpeedBuff>(e).MoveSpeed}\n");
                }
                if (em.HasComponent<ModifyUnitStatBuff_DOTS>(e))
                {
                    sb.Append($"- Stats: {Stats(em, e)}\n");
                }
                sb.Append('\n');
            }
            File.WriteAllText(output, sb.ToString());
            Plugin.Logger.LogInfo($"[{world.Name}] component dump ({matches.Count} prefabs) written to {output}");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{world.Name}] component dump failed: {ex}");
        }
    }

    // Callable at any time with explicit patterns and an explicit file name.
    // Writes into the plugin directory and returns the written path.
    public static string Write(World world, IEnumerable<string> patterns, string fileName)
    {
        string output = Path.Combine(Plugin.PluginDirectory, fileName);
        // There is no try here, so a bad regex or a write error propagates to the caller. The file
        // name is combined with the plugin directory unchanged.
        File.WriteAllText(output, Build(world, patterns.Select(p => new Regex(p)).ToList()));
        Plugin.Logger.LogInfo($"[{world.Name}] data dump written to {output}");
        return output;
    }

    private static string Build(World world, List<Regex> patterns)
    {
        EntityManager em = world.EntityManager;
        PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        string Name(PrefabGUID g) => lookup.TryGetName(g, out string n) && !string.IsNullOrEmpty(n) ? n : g._Value.ToString();

        // Snapshots every (GUID, entity) pair first so that the index pass and the item pass both
        // walk the same list.
        List<(PrefabGUID Guid, Entity Entity)> all = new();
        NativeArray<PrefabGUID> keys = prefabs._PrefabGuidToEntityMap.GetKeyArray(Allocator.Temp);
        for (int i = 0; i < keys.Length; i++)
        {
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(keys[i], out Entity e))
            {
                all.Add((keys[i], e));
            }
        }
        keys.Dispose();

        // Invert the recipe data: item guid -> recipes whose RecipeOutputBuffer
        // lists it. Same trick for "which station unlocks this recipe".
        Dictionary<int, List<(PrefabGUID Guid, Entity Entity)>> recipesFor = new();
        Dictionary<int, List<string>> stationsFor = new();
        Dictionary<int, List<PrefabGUID>> unlocksFor = new();
        Dictionary<int, List<string>> unlockerNames = new();
        foreach ((PrefabGUID guid, Entity entity) in all)
        {
            // Map entries can point at entities that no longer exist; these are skipped rather
            // than queried.
            if (!em.Exists(entity))
            {
                continue;
            }

            // Only entities holding RecipeData enter recipesFor, which is why the
            // GetComponentData<RecipeData> call further down needs no HasComponent check.
            if (em.HasComponent<RecipeData>(entity) && em.HasComponent<RecipeOutputBuffer>(entity))
            {
                DynamicBuffer<RecipeOutputBuffer> outputs = em.GetBuffer<RecipeOutputBuffer>(entity);
                for (int j = 0; j < outputs.Length; j++)
                {
                    Add(recipesFor, outputs[j].Guid._Value, (guid, entity));
                }
            }

            if (em.HasComponent<WorkstationRecipesBuffer>(entity))
            {
                DynamicBuffer<WorkstationRecipesBuffer> recipes = em.GetBuffer<WorkstationRecipesBuffer>(entity);
                for (int j = 0; j < recipes.Length; j++)
                {
                    Add(stationsFor, recipes[j].RecipeGuid._Value, Name(guid));
                }
            }

            if (em.HasComponent<TechUnlockRecipeBuffer>(entity))
            {
                DynamicBuffer<TechUnlockRecipeBuffer> recipes = em.GetBuffer<TechUnlockRecipeBuffer>(entity);
                for (int j = 0; j < recipes.Length; j++)
                {
                    Add(unlocksFor, recipes[j].Guid._Value, guid);
                }
            }

            if (em.HasComponent<VBloodUnlockTechBuffer>(entity))
            {
                DynamicBuffer<VBloodUnlockTechBuffer> techs = em.GetBuffer<VBloodUnlockTechBuffer>(entity);
                for (int j = 0; j < techs.Length; j++)
                {
                    Add(unlockerNames, techs[j].Guid._Value, Name(guid));
                }
            }
        }

        // Filtering happens after the indexes are built, because recipe, station and unlocker
        // entities must be indexed even when their own names do not match.
        List<(PrefabGUID Guid, Entity Entity)> items = all
            .Where(p => patterns.Any(r => r.IsMatch(Name(p.Guid))))
            .OrderBy(p => Name(p.Guid), StringComparer.Ordinal)
            .ToList();

        StringBuilder sb = new();
        // The timestamp uses local server time.
        sb.AppendLine($"# Item dump ({world.Name}, {DateTime.Now:yyyy-MM-dd HH:mm}, {items.Count} items)");
        sb.AppendLine();
        sb.AppendLine($"Patterns: {string.Join(", ", patterns.Select(p => $"`{p}`"))}");
        sb.AppendLine();
        sb.AppendLine("| Prefab | GUID | Level | Durability | Stats (item) | Stats (equip buff) | Abilities | Recipe | Station | Unlocked by | Extra |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
        foreach ((PrefabGUID guid, Entity entity) in items)
        {
            if (!em.Exists(entity))
            {
                continue;
            }
            // "0.#" keeps at most one decimal place, so 12.34 prints as 12.3 and 90 prints as 90.
            // Durability uses "0", so 1000.6 prints as 1001.
            string level = em.HasComponent<WeaponLevelSource>(entity) ? em.GetComponentData<WeaponLevelSource>(entity).Level.ToString("0.#") : "";
            string durability = em.HasComponent<Durability>(entity) ? em.GetComponentData<Durability>(entity).MaxDurability.ToString("0") : "";
            Entity buffEntity = Entity.Null;
            if (em.HasComponent<EquippableData>(entity))
            {
                // The equip buff entity is looked up through the prefab lookup map by the GUID
                // stored in EquippableData. If the item has no EquippableData, buffEntity stays
                // Entity.Null.
                lookup.TryGetValue(em.GetComponentData<EquippableData>(entity).BuffGuid, out buffEntity);
            }
            string abilities = Abilities(em, entity, Name);
            // Ability slots are read from the item itself first. Only when the item yields none
            // are they read from its equip buff.
            if (abilities.Length == 0 && buffEntity != Entity.Null)
            {
                abilities = Abilities(em, buffEntity, Name);
            }

            List<string> recipes = new();
            List<string> stations = new();
            List<string> unlocks = new();
            // This follows the chain item → recipe → tech → unlocker. Stations and unlocks from
            // every recipe producing the item are merged into single lists.
            if (recipesFor.TryGetValue(guid._Value, out List<(PrefabGUID Guid, Entity Entity)> r))
            {
                foreach ((PrefabGUID rGuid, Entity rEntity) in r)
                {
                    RecipeData data = em.GetComponentData<RecipeData>(rEntity);
                    List<string> reqs = new();
                    if (em.HasComponent<RecipeRequirementBuffer>(rEntity))
                    {
                        DynamicBuffer<RecipeRequirementBuffer> ingredients = em.GetBuffer<RecipeRequirementBuffer>(rEntity);
                        for (int i = 0; i < ingredients.Length; i++)
                        {
                            reqs.Add($"{ingredients[i].Amount}× {Name(ingredients[i].Guid)}");
                        }
                    }
                    recipes.Add($"{Name(rGuid)}: {string.Join(", ", reqs)} ({data.CraftDuration:0}s{(data.AlwaysUnlocked ? ", always unlocked" : "")})");
                    if (stationsFor.TryGetValue(rGuid._Value, out List<string> s))
                    {
                        stations.AddRange(s);
                    }
                    if (unlocksFor.TryGetValue(rGuid._Value, out List<PrefabGUID> techs))
                    {
                        foreach (PrefabGUID u in techs)
                        {
                            // A tech that has unlockers prints as "Tech ← A, B". A tech with none
                            // prints its name alone.
                            unlocks.Add(unlockerNames.TryGetValue(u._Value, out List<string> unlockers) ? Name(u) + " ← " + string.Join(", ", unlockers) : Name(u));
                        }
                    }
                }
            }

            // "<br>" keeps several recipes or unlocks inside one Markdown cell. Stations and
            // unlocks are de-duplicated here because several recipes can share them, while recipes
            // are listed as collected.
            sb.AppendLine($"| {Name(guid)} | {guid._Value} | {level} | {durability} | {Stats(em, entity)} | {(buffEntity == Entity.Null ? "" : Stats(em, buffEntity))} | {abilities} | {string.Join("<br>", recipes)} | {string.Join(", ", stations.Distinct())} | {string.Join("<br>", unlocks.Distinct())} | {Extra(em, entity, Name)} |");
        }
        return sb.ToString();
    }

    private static string Stats(EntityManager em, Entity e)
    {
        if (!em.HasComponent<ModifyUnitStatBuff_DOTS>(e))
        {
            return "";
        }
        DynamicBuffer<ModifyUnitStatBuff_DOTS> stats = em.GetBuffer<ModifyUnitStatBuff_DOTS>(e);
        List<string> parts = new();
        for (int i = 0; i < stats.Length; i++)
        {
            ModifyUnitStatBuff_DOTS s = stats[i];
            // An Add modifier prints as "+" with no space, so a value of 0.12345 renders as
            // "<StatType> +0.123". Any other modification type prints its enum name and a space
            // before the value.
            parts.Add($"{s.StatType} {(s.ModificationType == ModificationType.Add ? "+" : s.ModificationType + " ")}{s.Value:0.###}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Gathers coating state and, for equippables, the weapon type and equip buff into one
    /// comma-separated cell. It returns an empty string when none of these components are present.
    /// </summary>
    private static string Extra(EntityManager em, Entity e, Func<PrefabGUID, string> name)
    {
        List<string> parts = new();
        if (em.HasComponent<WeaponCoating.WeaponCoating>(e))
        {
            var c = em.GetComponentData<WeaponCoating.WeaponCoating>(e);
            parts.Add($"coating buff {name(c.BuffId)}, {c.ExpireDuration:0}s");
        }
        if (em.HasComponent<WeaponCoating.StoredWeaponCoating>(e))
        {
            parts.Add("stored coating " + name(em.GetComponentData<WeaponCoating.StoredWeaponCoating>(e).CoatingId));
        }
        if (em.HasComponent<WeaponCoating.Coatable>(e))
        {
            parts.Add("coatable");
        }
        if (em.HasComponent<EquippableData>(e))
        {
            var d = em.GetComponentData<EquippableData>(e);
            parts.Add($"{d.WeaponType}, equip buff {name(d.BuffGuid)}");
        }
        return string.Join(", ", parts);
    }

    private static string Abilities(EntityManager em, Entity e, Func<PrefabGUID, string> name)
    {
        if (!em.HasComponent<ReplaceAbilityOnSlotBuff>(e))
        {
            return "";
        }
        DynamicBuffer<ReplaceAbilityOnSlotBuff> slots = em.GetBuffer<ReplaceAbilityOnSlotBuff>(e);
        List<string> parts = new();
        for (int i = 0; i < slots.Length; i++)
        {
            // Each entry prints as "slot: ability group name"; entries are separated by "<br>" so
            // they stack inside one table cell.
            parts.Add($"{slots[i].Slot}: {name(slots[i].NewGroupId)}");
        }
        return string.Join("<br>", parts);
    }

    /// <summary>
    /// Creates a list the first time a key is seen. Duplicate values are kept, which is why callers
    /// de-duplicate stations and unlocks at output time.
    /// </summary>
    private static void Add<T>(Dictionary<int, List<T>> map, int key, T value)
    {
        if (!map.TryGetValue(key, out List<T> list))
        {
            map[key] = list = new List<T>();
        }
        list.Add(value);
    }
}
