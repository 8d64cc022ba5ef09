/*
 * Builds crafting recipes for pack weapons by cloning an existing game recipe prefab and rewriting
 * its output, ingredients, craft time and unlock flag. The clone is registered in the prefab
 * collection maps and in the game data recipe lookups. TryInstall does this for one weapon in one
 * world. It also patches station and tech unlock buffers on the prefabs it scans, and records an
 * Installed entry keyed by world name and weapon guid hash. ReRegister later refreshes only the
 * game data lookups from the clones' stored RecipeData. Sync, throttled per world, copies recipes
 * onto live stations and into recipe books, while UnlockFor and Ingredients read the same entries,
 * so they only see weapons whose install succeeded in that world.
 */
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace Armory.Core;

/// <summary>
/// Crafting recipes for weapon packs: each pack weapon with a <c>recipe</c> section gets a recipe prefab
/// cloned from a game recipe (the definition's <c>baseRecipe</c>, else one that already produces the vanilla
/// base weapon) and pointed at the new item. The clone is registered in the prefab collection and the game's
/// recipe lookups, offered at crafting stations, and unlocked through the base recipe, techs or always.
/// </summary>
public static class RecipeInstaller
{
    /// <summary>
    /// Installed recipes keyed by world name and the pack weapon's guid hash, so one weapon has a
    /// separate entry per world; installing again under the same key replaces the entry.
    /// </summary>
    private static readonly Dictionary<(string World, int Guid), Installed> ByWorld = [];
    /// <summary>
    /// Per world name, the earliest local time at which Sync may do work again.
    /// </summary>
    private static readonly Dictionary<string, DateTime> NextSync = [];

    /// <summary>The recipes installed in the given world.</summary>
    public static IEnumerable<Installed> InstalledIn(World world) =>
        ByWorld.Where(kv => kv.Key.World == world.Name).Select(kv => kv.Value);

    /// <summary>
    /// What TryInstall recorded for one weapon in one world; the sets hold raw PrefabGUID values so
    /// Sync can test a station's or book entry's guid directly.
    /// </summary>
    public sealed class Installed
    {
        public LoadedWeapon Weapon = null!;
        public PrefabGUID Recipe, BaseRecipe;
        /// <summary>
        /// Station prefab guids the recipe is offered at: the definition's named stations, else
        /// every station prefab whose recipe list holds the base recipe.
        /// </summary>
        public HashSet<int> Stations = [];
        /// <summary>
        /// Recipe guids whose presence in a recipe book unlocks this one; only ever the base
        /// recipe, and only with unlock "base".
        /// </summary>
        public HashSet<int> UnlockedWithRecipes = [];
        /// <summary>
        /// Tech guids that unlock this recipe when found in a book's tech list; filled only with
        /// unlock "tech".
        /// </summary>
        public HashSet<int> UnlockedWithTechs = [];
    }

    /// <summary>Prefab name of the pack weapon's recipe, e.g. Recipe_Weapon_Sword_Awakened; the clone registers it as a spawnable name.</summary>
    public static string RecipeName(LoadedWeapon w) => w.PrefabName.Replace("Item_", "Recipe_");

    /// <summary>
    /// The recipe's guid, hashed from the pack manifest id and the definition id with a "#recipe"
    /// suffix, which keeps the hash input apart from the plain definition id.
    /// </summary>
    public static int RecipeGuid(LoadedWeapon w) => GuidHasher.WeaponGuid(w.Pack.Manifest.Id, w.Definition.Id + "#recipe");

    /// <summary>Clone the base weapon's recipe for the pack weapon; the clone lives in `world`'s prefab collection.</summary>
    public static bool TryInstall(World world, PrefabCollectionSystem pcs, GameDataSystem gds, LoadedWeapon weapon, out string error)
    {
        error = "";
        RecipeDefinition? def = weapon.Definition.Recipe;
        // A weapon without a recipe section counts as success but stores no Installed entry, so
        // UnlockFor later throws for it and Ingredients returns an empty list.
        if (def == null)
        {
            return true;
        }

        EntityManager em = world.EntityManager;
        var lookup = pcs._PrefabLookupMap;

        var baseGuid = new PrefabGUID(weapon.BaseGuidHash);
        // the recipe whose clone becomes the new one: the definition's, else the first game recipe producing the base weapon
        PrefabGUID baseRecipe = default;
        Entity baseEntity;
        // An explicit baseRecipe must resolve by name to an existing prefab that carries
        // RecipeData; the search by output is then skipped.
        if (def.BaseRecipe is { Length: > 0 } baseName)
        {
            if (!lookup.TryGetPrefabGuidWithName(baseName, ref baseRecipe, false)
                || !lookup.TryGetValue(baseRecipe, out baseEntity)
                || !em.HasComponent<RecipeData>(baseEntity))
            {
                error = $"recipe.baseRecipe '{baseName}' is not a recipe";
                return false;
            }
        }
        else if (!FindRecipeFor(em, pcs, baseGuid, out baseRecipe, out baseEntity))
        {
            // FindRecipeFor found no recipe yielding the base weapon, so the pack has to name one
            // itself.
            error = $"no game recipe produces '{weapon.Definition.Base}', set recipe.baseRecipe";
            return false;
        }

        // ingredients, hashes resolved now so a typo fails the pack instead of the clone
        List<(PrefabGUID, int)> ingredients = [];
        // Listed requirements replace the base cost entirely, and an unknown item name fails the
        // install before any entity is created.
        if (def.Requirements != null)
        {
            foreach (RecipeIngredient ingredient in def.Requirements)
            {
                PrefabGUID g = default;
                if (!lookup.TryGetPrefabGuidWithName(ingredient.Item, ref g, false))
                {
                    error = $"recipe ingredient '{ingredient.Item}' not found";
                    return false;
                }
                ingredients.Add((g, ingredient.Amount));
            }
        }
        else
        {
            // Read from the base entity rather than the clone, because a reused clone's buffer
            // already holds the earlier install's ingredients.
            DynamicBuffer<RecipeRequirementBuffer> fromBase = em.GetBuffer<RecipeRequirementBuffer>(baseEntity);
            for (int i = 0; i < fromBase.Length; i++)
            {
                ingredients.Add((fromBase[i].Guid, fromBase[i].Amount));
            }
        }

        PrefabGUID recipeGuid = new(RecipeGuid(weapon));
        NativeParallelHashMap<PrefabGUID, Entity> prefabs = lookup.GuidToEntityMap;
        // A clone already in the lookup map under this guid is reused, so installing again
        // rewrites that entity instead of making another; only a new clone is registered in the
        // collection maps below.
        if (!prefabs.TryGetValue(recipeGuid, out Entity entity))
        {
            entity = em.Instantiate(baseEntity);
            // Instantiate in Unity Entities drops the Prefab tag from the copy, so it is added
            // back to keep the clone a prefab rather than a live entity.
            em.AddComponent<Prefab>(entity);
            // Replaces the PrefabGUID copied from the base, so the clone is identified by its own
            // guid.
            em.SetComponentData(entity, recipeGuid);

            var guidToEntity = pcs._PrefabGuidToEntityMap;
            // TryAdd followed by the indexer is an upsert: the entry ends up set whether or not
            // the key was present; the same pattern is used below and in RegisterLookup.
            if (!guidToEntity.TryAdd(recipeGuid, entity))
            {
                guidToEntity[recipeGuid] = entity;
            }

            // Makes the clone findable by the name from RecipeName.
            pcs._SpawnableNameToPrefabGuidDictionary[RecipeName(weapon)] = recipeGuid;
            // The base recipe's asset data is copied under a new asset guid and name, derived from
            // the pack id, the definition id and a "recipe-asset" tag; if the base has no entry,
            // the clone gets none.
            if (pcs._PrefabDataLookup.TryGetValue(baseRecipe, out ConvertedAssetData data))
            {
                (int g0, int g1, int g2, int g3) = GuidHasher.LocalizationGuid(weapon.Pack.Manifest.Id, weapon.Definition.Id, "recipe-asset");
                data.AssetGuid = new AssetGuid(g0, g1, g2, g3);
                data.AssetName = new FixedString128Bytes(RecipeName(weapon));
                if (!pcs._PrefabDataLookup.TryAdd(recipeGuid, data))
                {
                    pcs._PrefabDataLookup[recipeGuid] = data;
                }
            }

            // The clone is recorded as Converted in the conversion state lookup, whether or not it
            // had an entry.
            if (!pcs._ConversionStateLookup.TryAdd(recipeGuid, AssetConversionState.Converted))
            {
                pcs._ConversionStateLookup[recipeGuid] = AssetConversionState.Converted;
            }
        }

        // Everything from here runs for new and reused clones alike, so a reinstall applies
        // changed cost, time and unlock settings.
        RecipeData recipeData = em.GetComponentData<RecipeData>(entity);
        // Guid and Entity are pointed at the clone, because RecipeData copied by Instantiate still
        // names the base recipe.
        recipeData.Guid = recipeGuid;
        recipeData.Entity = entity;
        // Without craftTime the duration stays as copied: the base recipe's on a new clone, the
        // earlier value on a reused one.
        if (def.CraftTime is { } time)
        {
            recipeData.CraftDuration = time;
        }

        // Any unlock value other than "always" clears the flag, including "base" and "tech".
        recipeData.AlwaysUnlocked = def.Unlock == "always";
        em.SetComponentData(entity, recipeData);

        DynamicBuffer<RecipeOutputBuffer> outputs = em.GetBuffer<RecipeOutputBuffer>(entity);
        // The amount comes from the output entry for the base weapon, so a base output of 2 swords
        // gives 2 pack weapons. The last matching entry wins, and 1 is used when none matches, as
        // on a reused clone whose output is already the pack weapon.
        int amount = 1;
        for (int i = 0; i < outputs.Length; i++)
        {
            if (outputs[i].Guid._Value == baseGuid._Value)
            {
                amount = outputs[i].Amount;
            }
        }
        outputs.Clear();
        outputs.Add(new RecipeOutputBuffer { Guid = new PrefabGUID(weapon.GuidHash), Amount = amount });

        DynamicBuffer<RecipeRequirementBuffer> requirements = em.GetBuffer<RecipeRequirementBuffer>(entity);
        // The first existing element is a template, so any fields besides Guid and Amount keep the
        // base's values; an empty buffer gives a default element.
        RecipeRequirementBuffer shell = requirements.Length > 0 ? requirements[0] : default;
        requirements.Clear();
        foreach ((PrefabGUID item, int itemAmount) in ingredients)
        {
            RecipeRequirementBuffer element = shell;
            element.Guid = item;
            element.Amount = itemAmount;
            requirements.Add(element);
        }

        // The game data lookups receive the final RecipeData here, and ReRegister repeats this
        // step later for the same clone.
        RegisterLookup(gds, recipeGuid, recipeData);
        Installed installed = new()
        {
            Weapon = weapon,
            Recipe = recipeGuid,
            BaseRecipe = baseRecipe
        };
        List<string> stationNames = [];
        // A station name that doesn't resolve fails the install after the clone and its lookups
        // have been written; no Installed entry is stored.
        if (def.Stations != null && def.Stations.Count > 0)
        {
            foreach (string name in def.Stations)
            {
                PrefabGUID g = default;
                if (!lookup.TryGetPrefabGuidWithName(name, ref g, false))
                {
                    error = $"recipe station '{name}' not found";
                    return false;
                }

                installed.Stations.Add(g._Value);
            }
        }

        List<PrefabGUID> techs = [];
        // With unlock "tech", every listed tech must resolve; the techs are kept in
        // UnlockedWithTechs for the scan below and for Sync.
        if (def.Unlock == "tech")
        {
            foreach (string name in def.Techs)
            {
                PrefabGUID g = default;
                if (!lookup.TryGetPrefabGuidWithName(name, ref g, false))
                {
                    error = $"recipe tech '{name}' not found";
                    return false;
                }

                techs.Add(g);
                installed.UnlockedWithTechs.Add(g._Value);
            }
        }
        else if (def.Unlock == "base")
        {
            // With unlock "base", a book that knows the base recipe also learns this one in Sync.
            installed.UnlockedWithRecipes.Add(baseRecipe._Value);
        }

        // A single pass over all prefabs patches both station recipe lists and tech unlock lists.
        ScanPrefabs(em, pcs, (guid, e) =>
        {
            if (em.HasComponent<WorkstationRecipesBuffer>(e))
            {
                DynamicBuffer<WorkstationRecipesBuffer> buffer = em.GetBuffer<WorkstationRecipesBuffer>(e);
                bool hasRecipe = false;
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i].RecipeGuid._Value == baseRecipe._Value)
                    {
                        hasRecipe = true;
                    }
                }

                // Without named stations, every station offering the base recipe is chosen; with
                // named stations, only those are patched.
                if (def.Stations is not { Count: > 0 } && hasRecipe)
                {
                    installed.Stations.Add(guid._Value);
                }

                if (installed.Stations.Contains(guid._Value))
                {
                    // AddStationRecipe skips a station that already lists the recipe, so repeated
                    // installs add no duplicate.
                    AddStationRecipe(buffer, recipeGuid);
                    stationNames.Add(lookup.TryGetName(guid, out string name) ? name : guid._Value.ToString());
                }
            }

            if (em.HasComponent<TechUnlockRecipeBuffer>(e))
            {
                DynamicBuffer<TechUnlockRecipeBuffer> buffer = em.GetBuffer<TechUnlockRecipeBuffer>(e);
                bool hasRecipe = false;
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i].Guid._Value == baseRecipe._Value)
                    {
                        hasRecipe = true;
                    }
                }

                // A tech gets the recipe when unlock is "base" and the tech already unlocks the
                // base recipe, or when it is one of the listed techs; with "always", tech buffers
                // are never touched.
                if ((def.Unlock == "base" && hasRecipe) || installed.UnlockedWithTechs.Contains(guid._Value))
                {
                    bool present = false;
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i].Guid._Value == recipeGuid._Value)
                        {
                            present = true;
                        }
                    }

                    if (!present)
                    {
                        // The presence check above keeps a repeated install from adding the recipe
                        // twice to the same tech.
                        buffer.Add(new TechUnlockRecipeBuffer { Guid = recipeGuid });
                    }

                    if (def.Unlock == "base")
                    {
                        // Techs found through the base recipe are collected only for the log line
                        // below.
                        techs.Add(guid);
                    }
                }
            }
        });

        // Stored only on success, under the same key that Sync, UnlockFor and Ingredients use.
        ByWorld[(world.Name, weapon.GuidHash)] = installed;
        Plugin.Debug($"[{world.Name}] {weapon.Key}: recipe {RecipeName(weapon)} ({recipeGuid._Value}) cloned from {Name(baseRecipe)}: {string.Join(", ", ingredients.Select(r => $"{r.Item2}× {Name(r.Item1)}"))}, {recipeData.CraftDuration:0}s, " +
                    $"stations [{string.Join(", ", stationNames)}], unlock {def.Unlock}" + (techs.Count > 0 ? $" via [{string.Join(", ", techs.Select(Name))}]" : ""));
        // Stations stay empty when no names were given and no station offers the base recipe.
        if (installed.Stations.Count == 0)
        {
            Plugin.Logger.LogWarning($"[{world.Name}] {weapon.Key}: recipe is offered at no station");
        }

        return true;

        // Log helper: the prefab's name when the lookup knows it, else the raw guid value.
        string Name(PrefabGUID g) => lookup.TryGetName(g, out string name) ? name : g._Value.ToString();
    }

    /// <summary>Refresh the recipe data lookups of the installed recipes; the clones stay in the prefab collection, so their buffers and unlocks still stand.</summary>
    public static void ReRegister(World world, GameDataSystem gds)
    {
        EntityManager em = world.EntityManager;
        foreach ((var key, Installed installed) in ByWorld)
        {
            if (key.World != world.Name)
            {
                continue;
            }

            // A recipe whose clone is missing from the lookup map is skipped; what gets registered
            // is the RecipeData now on the clone, not a stored copy.
            if (world.GetExistingSystemManaged<PrefabCollectionSystem>() is { } pcs
                && pcs._PrefabLookupMap.GuidToEntityMap.TryGetValue(installed.Recipe, out Entity clone))
            {
                RegisterLookup(gds, installed.Recipe, em.GetComponentData<RecipeData>(clone));
            }
        }
    }

    private static void RegisterLookup(GameDataSystem gds, PrefabGUID recipeGuid, RecipeData data)
    {
        // Both the recipe map and the original durations are upserted, so both hold the duration
        // from the given RecipeData.
        var recipes = gds.RecipeHashLookupMap;
        if (!recipes.TryAdd(recipeGuid, data))
        {
            recipes[recipeGuid] = data;
        }
        var durations = gds._OriginalRecipeDurations;
        if (!durations.TryAdd(recipeGuid, data.CraftDuration))
        {
            durations[recipeGuid] = data.CraftDuration;
        }
    }

    /// <summary>Put each installed weapon's recipe on its live stations and into the recipe books that know its base recipe or one of its techs; runs at most every 5 seconds per world.</summary>
    public static void Sync(World world)
    {
        DateTime now = DateTime.Now;
        // A call at time t sets the next allowed time to t plus 5 seconds, and calls before then
        // return at once.
        if (NextSync.TryGetValue(world.Name, out DateTime wait) && now < wait)
        {
            return;
        }

        // The next time is set before any work, so even a run that finds nothing to do waits five
        // seconds.
        NextSync[world.Name] = now.AddSeconds(5);

        // Weapons that PackRemover reports as removed are left out here, although their entries
        // stay in ByWorld.
        List<Installed> installed = ByWorld.Where(kv => kv.Key.World == world.Name && !PackRemover.IsRemoved(kv.Value.Weapon)).Select(kv => kv.Value).ToList();
        if (installed.Count == 0)
        {
            return;
        }

        EntityManager em = world.EntityManager;
        // Entity queries leave out Prefab-tagged entities by default, so this reaches the live
        // stations, matched by their PrefabGUID against each Installed.Stations.
        EntityQuery stationQuery = em.CreateEntityQuery(ComponentType.ReadWrite<WorkstationRecipesBuffer>(), ComponentType.ReadOnly<PrefabGUID>());
        Unity.Collections.NativeArray<Entity> stations = stationQuery.ToEntityArray(Allocator.Temp);
        int added = 0;
        for (int i = 0; i < stations.Length; i++)
        {
            int prefab = em.GetComponentData<PrefabGUID>(stations[i])._Value;
            foreach (Installed w in installed)
            {
                if (w.Stations.Contains(prefab) && AddStationRecipe(em.GetBuffer<WorkstationRecipesBuffer>(stations[i]), w.Recipe))
                {
                    added++;
                }
            }
        }

        // The Temp arrays and queries are disposed on every run.
        stations.Dispose();
        stationQuery.Dispose();

        EntityQuery bookQuery = em.CreateEntityQuery(ComponentType.ReadWrite<ProgressionBookRecipeElement>());
        Unity.Collections.NativeArray<Entity> books = bookQuery.ToEntityArray(Allocator.Temp);
        int unlocked = 0;
        for (int i = 0; i < books.Length; i++)
        {
            DynamicBuffer<ProgressionBookRecipeElement> recipes = em.GetBuffer<ProgressionBookRecipeElement>(books[i]);
            // A book without tech elements gets a default buffer whose IsCreated is false, which
            // the tech check below tests.
            DynamicBuffer<ProgressionBookTechElement> techs = em.HasComponent<ProgressionBookTechElement>(books[i])
                ? em.GetBuffer<ProgressionBookTechElement>(books[i])
                : default;
            foreach (Installed w in installed)
            {
                bool have = false, already = false;
                // One pass over the book finds whether it already has this recipe and whether it
                // holds a recipe that unlocks it.
                for (int j = 0; j < recipes.Length; j++)
                {
                    int recipe = recipes[j].Recipe._Value;
                    if (recipe == w.Recipe._Value)
                    {
                        already = true;
                    }

                    if (w.UnlockedWithRecipes.Contains(recipe))
                    {
                        have = true;
                    }
                }

                // Techs are only searched when no unlocking recipe was found and the weapon has
                // unlock techs.
                if (!have && w.UnlockedWithTechs.Count > 0 && techs.IsCreated)
                {
                    for (int j = 0; j < techs.Length; j++)
                    {
                        if (w.UnlockedWithTechs.Contains(techs[j].Tech._Value))
                        {
                            have = true;
                        }
                    }
                }

                if (have && !already)
                {
                    recipes.Add(new ProgressionBookRecipeElement { Recipe = w.Recipe });
                    // The new unlocked entry copies the content flag from the base recipe's entry,
                    // so a base entry with false gives false; with no base entry the flag stays
                    // true.
                    if (em.HasComponent<UnlockedRecipeElement>(books[i]))
                    {
                        DynamicBuffer<UnlockedRecipeElement> unlockedRecipes = em.GetBuffer<UnlockedRecipeElement>(books[i]);
                        bool flags = true, present = false;
                        for (int j = 0; j < unlockedRecipes.Length; j++)
                        {
                            if (unlockedRecipes[j].UnlockedRecipe._Value == w.BaseRecipe._Value)
                            {
                                flags = unlockedRecipes[j].UserHasRequiredContentFlags;
                            }
                            if (unlockedRecipes[j].UnlockedRecipe._Value == w.Recipe._Value)
                            {
                                present = true;
                            }
                        }
                        if (!present)
                        {
                            unlockedRecipes.Add(new UnlockedRecipeElement { UnlockedRecipe = w.Recipe, UserHasRequiredContentFlags = flags });
                        }
                    }
                    // Counts each recipe added to a book, so one book that gains two recipes adds
                    // 2.
                    unlocked++;
                }
            }
        }

        books.Dispose();
        bookQuery.Dispose();
        if (added + unlocked > 0)
        {
            Plugin.Logger.LogInfo($"[{world.Name}] recipes: added to {added} station(s) and {unlocked} recipe book(s)");
        }
    }

    /// <summary>Learn one weapon's recipe; false when the progression already knows it.</summary>
    public static bool UnlockFor(World world, Entity progression, LoadedWeapon weapon)
    {
        // Throws rather than returning false, because false already means the recipe was known;
        // callers pass only weapons with a recipe installed in this world.
        if (!ByWorld.TryGetValue((world.Name, weapon.GuidHash), out Installed? installed))
        {
            throw new InvalidOperationException(weapon.Key + " has no recipe in " + world.Name);
        }

        EntityManager em = world.EntityManager;
        // The progression entity must carry a ProgressionBookRecipeElement buffer.
        DynamicBuffer<ProgressionBookRecipeElement> recipes = em.GetBuffer<ProgressionBookRecipeElement>(progression);
        for (int i = 0; i < recipes.Length; i++)
        {
            if (recipes[i].Recipe._Value == installed.Recipe._Value)
            {
                return false;
            }
        }

        recipes.Add(new ProgressionBookRecipeElement { Recipe = installed.Recipe });
        if (em.HasComponent<UnlockedRecipeElement>(progression))
        {
            // Unlike Sync, the content flag is always true here, and the unlocked list is not
            // checked for an existing entry.
            em.GetBuffer<UnlockedRecipeElement>(progression).Add(new UnlockedRecipeElement { UnlockedRecipe = installed.Recipe, UserHasRequiredContentFlags = true });
        }

        return true;
    }

    /// <summary>What the installed recipe costs, by ingredient prefab guid and amount; empty when there is none.</summary>
    public static List<(PrefabGUID, int)> Ingredients(World world, LoadedWeapon weapon)
    {
        List<(PrefabGUID, int)> result = [];
        // The clone's live requirement buffer is read, so the result shows what TryInstall wrote,
        // whether listed in the definition or copied from the base.
        if (!ByWorld.TryGetValue((world.Name, weapon.GuidHash), out Installed? installed)
            || !world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.GuidToEntityMap.TryGetValue(installed.Recipe, out Entity recipe))
        {
            return result;
        }

        DynamicBuffer<RecipeRequirementBuffer> requirements = world.EntityManager.GetBuffer<RecipeRequirementBuffer>(recipe);
        for (int i = 0; i < requirements.Length; i++)
        {
            result.Add((requirements[i].Guid, requirements[i].Amount));
        }

        return result;
    }

    /// <summary>Add the recipe to a station's buffer; false when it is already there.</summary>
    private static bool AddStationRecipe(DynamicBuffer<WorkstationRecipesBuffer> buffer, PrefabGUID recipe)
    {
        // A linear scan by guid value; the recipe is appended only when no entry matches.
        for (int i = 0; i < buffer.Length; i++)
        {
            if (buffer[i].RecipeGuid._Value == recipe._Value)
            {
                return false;
            }
        }

        buffer.Add(new WorkstationRecipesBuffer { RecipeGuid = recipe });
        return true;
    }

    /// <summary>The game recipe producing the item with the fewest outputs.</summary>
    private static bool FindRecipeFor(EntityManager em, PrefabCollectionSystem pcs, PrefabGUID item, out PrefabGUID recipe, out Entity entity)
    {
        PrefabGUID foundGuid = default;
        Entity found = Entity.Null;
        // Starting at int.MaxValue makes the first match win. A later recipe replaces it only with
        // strictly fewer outputs, so ties keep the one visited first: outputs of 3, then 1, then 1
        // pick the second.
        int foundOutputs = int.MaxValue;
        ScanPrefabs(em, pcs, (guid, e) =>
        {
            if (!em.HasComponent<RecipeData>(e) || !em.HasComponent<RecipeOutputBuffer>(e))
            {
                return;
            }

            DynamicBuffer<RecipeOutputBuffer> outputs = em.GetBuffer<RecipeOutputBuffer>(e);
            for (int i = 0; i < outputs.Length; i++)
            {
                if (outputs[i].Guid._Value == item._Value && outputs.Length < foundOutputs)
                {
                    foundGuid = guid;
                    found = e;
                    foundOutputs = outputs.Length;
                }
            }
        });

        recipe = foundGuid;
        entity = found;
        return found != Entity.Null;
    }

    /// <summary>Visit every existing prefab entity of the collection.</summary>
    private static void ScanPrefabs(EntityManager em, PrefabCollectionSystem pcs, Action<PrefabGUID, Entity> visit)
    {
        var guidToEntity = pcs._PrefabGuidToEntityMap;
        // Keys are copied to a Temp array and each is looked up again, skipping guids whose entity
        // no longer exists.
        Unity.Collections.NativeArray<PrefabGUID> guids = guidToEntity.GetKeyArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < guids.Length; i++)
            {
                if (guidToEntity.TryGetValue(guids[i], out Entity e) && em.Exists(e))
                {
                    visit(guids[i], e);
                }
            }
        }
        finally
        {
            // The key array is disposed even when the visitor throws.
            guids.Dispose();
        }
    }
}
