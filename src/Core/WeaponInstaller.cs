/*
 * Builds custom item prefabs by cloning an equippable base prefab, then registers each clone in
 * every lookup the world consults: the prefab GUID map, the spawnable-name map, converted asset
 * data, conversion states, the item hash map and the managed item data dictionary. InstallAll
 * walks the registry and calls TryInstall once per weapon. TryInstall creates or reuses the
 * entity, caches it per world, applies level, durability, value, stat and ability overrides, and
 * then hands off to the coating and recipe installers. ReRegister uses the same cache to restore
 * map entries that went missing, and SelfCheck reports where each item can be found. All static
 * state is keyed by world name, so each world is tracked separately.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using EntityComponentType = Unity.Entities.ComponentType;


namespace Armory.Core
{
    /// <summary>
    /// Creates the item prefabs: clone the base equipment prefab, override its stats
    /// with the definition's values and register it under its GUID so every command resolving
    /// an item GUID can find it through PrefabCollectionSystem and GameDataSystem.
    /// </summary>
    public static partial class WeaponInstaller
    {
        /// <summary>
        /// Names of worlds where InstallAll got through its loop, whether or not any weapon
        /// succeeded; IsInstalled reads only this set.
        /// </summary>
        private static readonly HashSet<string> InstalledWorlds = new HashSet<string>();
        /// <summary>
        /// Cache of created or reused item entities keyed by (world name, weapon GUID hash).
        /// TryInstall fills it and nothing here removes entries, so a cached entity may no longer
        /// exist; readers check em.Exists before using it.
        /// </summary>
        private static readonly Dictionary<(string World, int Guid), Entity> Entities = new Dictionary<(string, int), Entity>();
        /// <summary>
        /// Maps definition slot names to the index compared with ReplaceAbilityOnSlotBuff.Slot. The
        /// default comparer is case-sensitive, so "Q" does not match, and ApplyAbilities skips any
        /// slot name that is not listed here.
        /// </summary>
        private static readonly Dictionary<string, int> SlotIndex = new Dictionary<string, int>
        {
            ["primary"] = 0,
            ["q"] = 1,
            ["e"] = 4,
        };
        /// <summary>
        /// Holds "world:guid" keys so SelfCheck dumps each item's component list only once per
        /// world.
        /// </summary>
        private static readonly HashSet<string> ComponentsLogged = new HashSet<string>();


        /// <summary>
        /// Consults only the cache, so a true result does not prove that the entity still exists.
        /// </summary>
        public static bool TryGetEntity(World world, LoadedWeapon weapon, out Entity entity)
        {
            return Entities.TryGetValue((world.Name, weapon.GuidHash), out entity);
        }


        public static bool IsInstalled(World world) => InstalledWorlds.Contains(world.Name);


        /// <summary>
        /// Name of the first base prefab that has a guid but no entity in this world,
        /// or null when every base resolves.
        /// </summary>
        public static string FirstBaseWithoutEntity(World world, WeaponRegistry registry)
        {
            // Null is returned both when every base resolves and when the world has no
            // PrefabCollectionSystem.
            PrefabCollectionSystem pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs == null)
            {
                return null;
            }

            PrefabLookupMap lookup = pcs._PrefabLookupMap;

            foreach (LoadedWeapon weapon in registry.Weapons)
            {
                // Weapons with an empty base name, or a base name the lookup does not know, are
                // skipped. Only the case "GUID known but no entity yet" is reported.
                string name = weapon.Definition.Base;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                PrefabGUID baseGuid = default;

                if (!lookup.TryGetPrefabGuidWithName(name, ref baseGuid, false))
                {
                    continue;
                }

                // A GUID with no entity means this world has not received that base item's entity
                // yet, so the first such name is returned right away.
                if (!lookup.TryGetValue(baseGuid, out _))
                {
                    return name;
                }
            }

            return null;
        }


        /// <summary>
        /// Installs all weapons into one world. Must run after that world's
        /// PrefabCollectionSystem received the base game item entities.
        /// </summary>
        public static void InstallAll(World world, WeaponRegistry registry, Func<LoadedWeapon, ManagedItemData, ManagedItemData> decorateItemData = null)
        {
            // Both systems are needed: PrefabCollectionSystem for prefab and asset maps,
            // GameDataSystem for the item hash map and managed item data.
            PrefabCollectionSystem pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            GameDataSystem gds = world.GetExistingSystemManaged<GameDataSystem>();
            if (pcs == null || gds == null)
            {
                Plugin.Logger.LogError($"[{world.Name}] PrefabCollectionSystem or GameDataSystem missing, cannot install weapons");
                return;
            }

            // Counts only weapons whose TryInstall returned true; skipped, failed and throwing
            // weapons are left out.
            int installed = 0;

            foreach (LoadedWeapon weapon in registry.Weapons)
            {
                // Any problem recorded on the pack skips every weapon from that pack, not just the
                // faulty definition.
                if (weapon.Pack.Problems.Count > 0)
                {
                    Plugin.Logger.LogWarning($"[{world.Name}] Skipping {weapon.Key}: pack has {weapon.Pack.Problems.Count} problem(s), run .armory validate");
                    continue;
                }

                // Exceptions are caught per weapon, so one failing definition does not stop the
                // rest from installing.
                try
                {
                    if (TryInstall(world, pcs, gds, weapon, decorateItemData, out string error))
                    {
                        installed++;
                    }
                    else
                    {
                        Plugin.Logger.LogError($"[{world.Name}] {weapon.Key}: {error}");
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Logger.LogError($"[{world.Name}] {weapon.Key}: {exception}");
                }
            }

            // The world is marked installed even when some or all weapons failed.
            InstalledWorlds.Add(world.Name);
            // registry.Count is the total including skipped and failed weapons. For example, 5 of
            // 7 means two did not install.
            Plugin.Logger.LogInfo($"[{world.Name}] Installed {installed}/{registry.Count} weapon(s)");
        }


        /// <summary>
        /// Validates the base, then creates or reuses the clone, registers it and applies the
        /// definition's values. Base problems and GUID collisions return false before any entity or
        /// map is touched. Past that point it always returns true: coating and recipe failures are
        /// only logged, and exceptions propagate to InstallAll.
        /// </summary>
        public static bool TryInstall(World world, PrefabCollectionSystem pcs, GameDataSystem gds, LoadedWeapon weapon, Func<LoadedWeapon, ManagedItemData, ManagedItemData> decorateItemData, out string error)
        {
            EntityManager em = world.EntityManager;
            PrefabLookupMap lookup = pcs._PrefabLookupMap;
            PrefabGUID baseGuid = default;

            // The definition names its base by prefab name; the lookup turns that name into the
            // base GUID and then the entity.
            if (!lookup.TryGetPrefabGuidWithName(weapon.Definition.Base, ref baseGuid, false))
            {
                error = $"base prefab '{weapon.Definition.Base}' does not exist";
                return false;
            }

            if (!lookup.TryGetValue(baseGuid, out Entity baseEntity))
            {
                error = $"base prefab '{weapon.Definition.Base}' has no entity";
                return false;
            }

            // Only equippable bases are accepted because ApplyAbilities later reads EquippableData
            // from the clone.
            if (!em.HasComponent<EquippableData>(baseEntity))
            {
                error = $"base prefab '{weapon.Definition.Base}' is not equippable";

                return false;
            }

            EquipmentType baseType = em.GetComponentData<EquippableData>(baseEntity).EquipmentType;

            // Armor accepts any equippable type except Weapon, MagicSource and the two raw values
            // listed; a weapon needs exactly Weapon. For example, an armor definition on a sword
            // base fails here with the type in the error.
            bool compatible = weapon.IsArmor
                ? baseType is not (EquipmentType.Weapon or EquipmentType.MagicSource or (EquipmentType)10 or (EquipmentType)11)
                : baseType == EquipmentType.Weapon;

            if (!compatible)
            {
                error = $"base prefab '{weapon.Definition.Base}' is {baseType}, expected {(weapon.IsArmor ? "an armor piece" : "a weapon")}";

                return false;
            }

            PrefabGUID guid = new PrefabGUID(weapon.GuidHash);
            // Stored so that SelfCheck can tell hits on the base from hits on the clone in
            // received prefab references.
            weapon.BaseGuidHash = baseGuid._Value;

            Entity entity;

            // An existing entry for our GUID means an earlier install in this world; that entity
            // is kept and the registration block is skipped, but values are applied again below.
            NativeParallelHashMap<PrefabGUID, Entity> guidMap = lookup.GuidToEntityMap;

            // An already installed prefab entity is reused across reinstalls.
            if (guidMap.TryGetValue(guid, out Entity installed))
            {
                entity = installed;
            }
            else
            {
                // A non-empty name for the GUID without an entity means a game prefab already owns
                // it, so the install stops here rather than overwrite it.
                if (lookup.TryGetName(guid, out string usedBy) && !string.IsNullOrEmpty(usedBy))
                {
                    error = $"GUID {weapon.GuidHash} is already used by game prefab '{usedBy}'; rename the weapon id";

                    return false;
                }

                // Instantiate copies every component of the base. The Prefab tag keeps the clone
                // out of default entity queries so it acts as a template, and the copied
                // PrefabGUID is overwritten with ours.
                entity = em.Instantiate(baseEntity);
                em.AddComponent<Prefab>(entity);
                em.SetComponentData(entity, guid);

                NativeParallelHashMap<PrefabGUID, Entity> guidEntities = pcs._PrefabGuidToEntityMap;

                // TryAdd followed by the indexer is an upsert: it inserts the entry, or replaces
                // it if the key already exists. The maps below use the same pattern.
                if (!guidEntities.TryAdd(guid, entity))
                {
                    guidEntities[guid] = entity;
                }

                // Lets anything that resolves items by spawnable name find the clone under its
                // prefab name.
                pcs._SpawnableNameToPrefabGuidDictionary[weapon.PrefabName] = guid;

                // Prefab collection metadata: a converted prefab data entry keyed by our guid,
                // copied from the base item.
                NativeParallelHashMap<PrefabGUID, ConvertedAssetData> dataLookup = pcs._PrefabDataLookup;

                // Asset data is written only when the base has an entry. The entry is copied from
                // the base, so the other fields match the base item.
                if (dataLookup.TryGetValue(baseGuid, out ConvertedAssetData assetData))
                {
                    (int a, int b, int c, int d) = GuidHasher.LocalizationGuid(weapon.Pack.Manifest.Id, weapon.Definition.Id, "asset");
                    // The four parts come from GuidHasher.LocalizationGuid over the pack id, the
                    // definition id and the "asset" tag, so each weapon's asset GUID is separate
                    // from its base's.
                    assetData.AssetGuid = new AssetGuid(a, b, c, d);
                    // Renamed to the weapon's prefab name so the asset entry does not carry the
                    // base item's name.
                    assetData.AssetName = new Unity.Collections.FixedString128Bytes(weapon.PrefabName);

                    if (!dataLookup.TryAdd(guid, assetData))
                    {
                        dataLookup[guid] = assetData;
                    }
                }

                NativeParallelHashMap<PrefabGUID, AssetConversionState> conversionStates = pcs._ConversionStateLookup;

                // The GUID gets the same fixed conversion state on insert and on overwrite;
                // SelfCheck reads it back through GetConversionState.
                if (!conversionStates.TryAdd(guid, AssetConversionState.Converted))
                {
                    conversionStates[guid] = AssetConversionState.Converted;
                }

                // Self-registration: ItemData and name map.
                if (em.HasComponent<ItemData>(entity))
                {
                    // The clone inherited the base's ItemData, so ItemTypeGUID and Entity still
                    // point at the base until they are reset to the clone here, before the copy
                    // goes into the item hash map.
                    ItemData itemData = em.GetComponentData<ItemData>(entity);
                    itemData.ItemTypeGUID = guid;
                    itemData.Entity = entity;
                    em.SetComponentData(entity, itemData);

                    NativeParallelHashMap<PrefabGUID, ItemData> itemMap = gds.ItemHashLookupMap;

                    if (!itemMap.TryAdd(guid, itemData))
                    {
                        itemMap[guid] = itemData;
                    }
                }
            }

            // Written for new and reused entities before values are applied, so the entity stays
            // cached even if a later step throws.
            Entities[(world.Name, weapon.GuidHash)] = entity;

            // Runs on every install, including reuse; the stats buffer is rebuilt from the base
            // each time, so reinstalling does not stack modifiers.
            ApplyValues(em, lookup, entity, baseEntity, weapon);

            // The item hash map copy was stored before the values were applied, so it is
            // refreshed from the entity and carries overrides such as SilverValue.
            if (em.HasComponent<ItemData>(entity) && gds.ItemHashLookupMap.ContainsKey(guid))
            {
                gds.ItemHashLookupMap[guid] = em.GetComponentData<ItemData>(entity);
            }

            // Managed item data is rewritten on every install, so name, icon and description
            // changes show up after a reinstall.
            RegisterItemData(gds, baseGuid, guid, weapon, decorateItemData);

            // Coating and recipe failures are logged but leave the weapon counted as installed.
            if (!CoatingInstaller.TryInstall(world, lookup, entity, weapon, out string coatingError))
            {
                Plugin.Logger.LogError($"[{world.Name}] {weapon.Key}: coating not installed: {coatingError}");
            }

            if (!RecipeInstaller.TryInstall(world, pcs, gds, weapon, out string recipeError))
            {
                Plugin.Logger.LogError($"[{world.Name}] {weapon.Key}: recipe not installed: {recipeError}");
            }

            // Set even when the coating or recipe step failed.
            weapon.Installed = true;

            error = "";

            return true;
        }


        /// <summary>
        /// Each override applies only when the definition sets it and the clone has the matching
        /// component; a missing component is skipped without a warning.
        /// </summary>
        private static void ApplyValues(EntityManager em, PrefabLookupMap lookup, Entity entity, Entity baseEntity, LoadedWeapon weapon)
        {
            WeaponDefinition def = weapon.Definition;

            if (def.Level.HasValue)
            {
                float level = def.Level.Value;

                // The same level goes to WeaponLevelSource or ArmorLevelSource, whichever the
                // clone carries.
                if (em.HasComponent<WeaponLevelSource>(entity))
                {
                    WeaponLevelSource source = em.GetComponentData<WeaponLevelSource>(entity);
                    source.Level = level;
                    em.SetComponentData(entity, source);
                }
            }

            if (def.Level.HasValue)
            {
                float level = def.Level.Value;

                if (em.HasComponent<ArmorLevelSource>(entity))
                {
                    ArmorLevelSource source = em.GetComponentData<ArmorLevelSource>(entity);
                    source.Level = level;
                    em.SetComponentData(entity, source);
                }
            }

            // Maximum and current durability are both set, so a definition value of 500 gives new
            // items 500/500.
            if (def.Durability.HasValue)
            {
                float durability = def.Durability.Value;

                if (em.HasComponent<Durability>(entity))
                {
                    Durability value = em.GetComponentData<Durability>(entity);
                    value.MaxDurability = durability;
                    value.Value = durability;
                    em.SetComponentData(entity, value);
                }
            }

            if (def.SilverValue.HasValue)
            {
                float silver = def.SilverValue.Value;

                // Written to the entity's ItemData; TryInstall then copies it into the item hash
                // map.
                if (em.HasComponent<ItemData>(entity))
                {
                    ItemData itemData = em.GetComponentData<ItemData>(entity);
                    itemData.SilverValue = silver;
                    em.SetComponentData(entity, itemData);
                }
            }

            // The buffer is cleared and refilled with the base modifiers not being replaced, then
            // the definition's stats, with ids from one counter. For example, with 3 base
            // modifiers, one of a replaced type, and 2 valid stats, the buffer ends with 4
            // entries.
            if (def.Stats != null && def.Stats.Count > 0)
            {
                if (!em.HasComponent<ModifyUnitStatBuff_DOTS>(entity))
                {
                    em.AddBuffer<ModifyUnitStatBuff_DOTS>(entity);
                }

                DynamicBuffer<ModifyUnitStatBuff_DOTS> buffer = em.GetBuffer<ModifyUnitStatBuff_DOTS>(entity);
                buffer.Clear();
                int id = 0;

                // First pass: collects only stat types that are marked Replace and parse. A
                // Replace entry with an unknown stat name removes nothing from the base.
                HashSet<UnitStatType> replace = new HashSet<UnitStatType>();

                foreach (StatDefinition stat in def.Stats)
                {
                    // The parse ignores case, so "physicalpower" and "PhysicalPower" select the
                    // same stat type.
                    if (stat.Replace && Enum.TryParse(stat.Stat, true, out UnitStatType replaced))
                    {
                        replace.Add(replaced);
                    }
                }

                // Keep the base item's own stat modifiers, except the ones the definition
                // replaces.
                if (em.HasComponent<ModifyUnitStatBuff_DOTS>(baseEntity))
                {
                    // Reads from the base entity, never the clone, so every reinstall starts again
                    // from the base's modifiers.
                    DynamicBuffer<ModifyUnitStatBuff_DOTS> baseStats = em.GetBuffer<ModifyUnitStatBuff_DOTS>(baseEntity);

                    for (int i = 0; i < baseStats.Length; i++)
                    {
                        // A replaced type drops every base modifier of that type, not just the
                        // first.
                        if (replace.Contains(baseStats[i].StatType))
                        {
                            continue;
                        }

                        ModifyUnitStatBuff_DOTS copy = baseStats[i];
                        // Each copy gets a new id from the shared counter, so copies and
                        // definition stats get sequential ids.
                        copy.Id = ModificationId.NewId(id++);
                        buffer.Add(copy);
                    }
                }

                foreach (StatDefinition stat in def.Stats)
                {
                    // Unknown stat names are skipped with a warning and do not advance the id
                    // counter.
                    if (!Enum.TryParse(stat.Stat, true, out UnitStatType statType))
                    {
                        Plugin.Logger.LogWarning($"{weapon.Key}: unknown stat '{stat.Stat}'");
                        continue;
                    }

                    // An empty or unparsable mode falls back to Add instead of dropping the stat.
                    if (!Enum.TryParse(stat.Mode, true, out ModificationType mode))
                    {
                        mode = ModificationType.Add;
                    }

                    // Multiply scales the whole stat, so a small factor shrinks it instead
                    // of adding a bonus.
                    if (mode == ModificationType.Multiply && stat.Value < 0.5f)
                    {
                        Plugin.Logger.LogWarning($"{weapon.Key}: {stat.Stat} Multiply {stat.Value} multiplies the stat by {stat.Value} (use 1.05 for +5 %)");
                    }

                    // Modifier, cap type and priority are fixed for every definition stat; only
                    // type, mode and value come from the definition.
                    buffer.Add(new ModifyUnitStatBuff_DOTS
                    {
                        StatType = statType,
                        ModificationType = mode,
                        Value = stat.Value,
                        Modifier = 1f,
                        AttributeCapType = (AttributeCapType)(-1),
                        Priority = 0,
                        Id = ModificationId.NewId(id++),
                    });
                }
            }

            if (def.Abilities != null && def.Abilities.Count > 0)
            {
                ApplyAbilities(em, lookup, entity, weapon, def.Abilities);
            }
        }


        /// <summary>
        /// Finds the entity that holds the ReplaceAbilityOnSlotBuff buffer, either the item itself
        /// or a per-weapon clone of its equip buff, and writes the slot overrides into that buffer.
        /// </summary>
        private static void ApplyAbilities(EntityManager em, PrefabLookupMap lookup, Entity item, LoadedWeapon weapon, Dictionary<string, string> abilities)
        {
            Entity target = item;

            // When the item has no buffer, the equip buff named by EquippableData.BuffGuid is
            // used; if that has none either, no abilities change.
            if (!em.HasComponent<ReplaceAbilityOnSlotBuff>(target))
            {
                EquippableData equippable = em.GetComponentData<EquippableData>(item);

                if (!lookup.TryGetValue(equippable.BuffGuid, out Entity buffEntity) || !em.HasComponent<ReplaceAbilityOnSlotBuff>(buffEntity))
                {
                    Plugin.Logger.LogWarning($"{weapon.Key}: no ReplaceAbilityOnSlotBuff buffer found on item or equip buff, abilities not applied");
                    return;
                }

                // Reuse the cloned equip buff across reinstalls; the base buff entity
                // itself is left untouched.
                PrefabGUID guid = new PrefabGUID(GuidHasher.WeaponGuid(weapon.Pack.Manifest.Id, weapon.Definition.Id + "#buff"));
                NativeParallelHashMap<PrefabGUID, Entity> guidMap = lookup.GuidToEntityMap;

                // On reuse, the earlier buff clone is edited in place. Entries for slots the
                // definition no longer lists are kept, because only the listed slots are
                // rewritten.
                if (guidMap.TryGetValue(guid, out Entity installed))
                {
                    target = installed;
                }
                else
                {
                    target = em.Instantiate(buffEntity);
                    em.AddComponent<Prefab>(target);
                    em.SetComponentData(target, guid);

                    guidMap.TryAdd(guid, target);

                    // The clone's EquippableData is pointed at the new buff, so the base item's
                    // buff and its entries stay unchanged.
                    equippable.BuffGuid = guid;
                    em.SetComponentData(item, equippable);
                }
            }

            DynamicBuffer<ReplaceAbilityOnSlotBuff> replacements = em.GetBuffer<ReplaceAbilityOnSlotBuff>(target);

            foreach ((string slot, string ability) in abilities)
            {
                // Only slot names in SlotIndex count; others are skipped without a warning.
                if (!SlotIndex.TryGetValue(slot, out int slotIndex))
                {
                    continue;
                }

                PrefabGUID abilityGuid = default;

                // Abilities are resolved by prefab name, like bases; an unknown name logs a
                // warning and skips only that slot.
                if (!lookup.TryGetPrefabGuidWithName(ability, ref abilityGuid, false))
                {
                    Plugin.Logger.LogWarning($"{weapon.Key}: ability prefab '{ability}' not found");
                    continue;
                }

                bool overridden = false;

                // Every existing entry for the slot is rewritten, not just the first.
                for (int i = 0; i < replacements.Length; i++)
                {
                    ReplaceAbilityOnSlotBuff buff = replacements[i];

                    if (buff.Slot != slotIndex)
                    {
                        continue;
                    }

                    buff.NewGroupId = abilityGuid;
                    replacements[i] = buff;
                    overridden = true;
                }

                // With no entry for the slot, a new one is copied from the first entry (or default
                // when the buffer is empty), then gets the slot, the group and a fixed raw Target
                // value. For example, adding "q" to a buffer with slots 0 and 4 copies the slot-0
                // entry and sets Slot to 1.
                if (!overridden)
                {
                    ReplaceAbilityOnSlotBuff buff = replacements.Length > 0 ? replacements[0] : default;
                    buff.Slot = slotIndex;
                    buff.NewGroupId = abilityGuid;
                    buff.Target = (ReplaceAbilityTarget)1;
                    replacements.Add(buff);
                }
            }
        }


        /// <summary>
        /// Re-adds installed items to the prefab map, the item map and the managed item
        /// data where their entry went missing. Returns the number of entries restored.
        /// </summary>
        public static int ReRegister(World world, WeaponRegistry registry, Func<LoadedWeapon, ManagedItemData, ManagedItemData> decorateItemData)
        {
            PrefabCollectionSystem pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            GameDataSystem gds = world.GetExistingSystemManaged<GameDataSystem>();

            if (pcs == null || gds == null)
            {
                return 0;
            }

            EntityManager em = world.EntityManager;
            int fixedCount = 0;

            foreach (LoadedWeapon weapon in registry.Weapons)
            {
                // Skips weapons never installed in this world and weapons whose cached entity was
                // destroyed.
                if (!TryGetEntity(world, weapon, out Entity entity) || !em.Exists(entity))
                {
                    continue;
                }

                PrefabGUID guid = new PrefabGUID(weapon.GuidHash);

                // Same map TryInstall writes new entities to, so a missing key means the entry was
                // dropped after install.
                NativeParallelHashMap<PrefabGUID, Entity> guidMap = pcs._PrefabGuidToEntityMap;

                if (!guidMap.ContainsKey(guid))
                {
                    guidMap.TryAdd(guid, entity);
                    // Each map is counted on its own, so one weapon can add up to 3 to the result.
                    fixedCount++;
                }

                NativeParallelHashMap<PrefabGUID, ItemData> itemMap = gds.ItemHashLookupMap;

                if (em.HasComponent<ItemData>(entity) && !itemMap.ContainsKey(guid))
                {
                    // Restored from the entity's current ItemData, so overrides such as
                    // SilverValue are included.
                    itemMap.TryAdd(guid, em.GetComponentData<ItemData>(entity));
                    fixedCount++;
                }

                ManagedDataRegistry managedRegistry = gds.ManagedDataRegistry;
                // Presence is checked by scanning the whole managed dictionary for this GUID and
                // type name.
                bool managedPresent = managedRegistry != null && CountManagedEntries(managedRegistry._DataLookupMap, guid) > 0;

                if (managedRegistry != null && !managedPresent)
                {
                    PrefabGUID baseGuid = default;

                    // The base GUID is looked up again because RegisterItemData copies the icon
                    // and description from the base's entry. If the base name no longer resolves,
                    // nothing is restored or counted.
                    if (pcs._PrefabLookupMap.TryGetPrefabGuidWithName(weapon.Definition.Base, ref baseGuid, false))
                    {
                        RegisterItemData(gds, baseGuid, guid, weapon, decorateItemData);
                        // Counted whenever RegisterItemData is called, whether or not its write
                        // became visible.
                        fixedCount++;
                    }
                }
            }

            return fixedCount;
        }


        /// <summary>
        /// Debug snapshot of our items in every registration location.
        /// </summary>
        public static string SelfCheck(World world, WeaponRegistry registry)
        {
            PrefabCollectionSystem pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            GameDataSystem gds = world.GetExistingSystemManaged<GameDataSystem>();

            if (pcs == null || gds == null)
            {
                return "no systems";
            }

            EntityManager em = world.EntityManager;
            PrefabLookupMap lookup = pcs._PrefabLookupMap;
            var parts = new List<string>();
            // Formats a GUID as "name(value)" when the lookup knows it, otherwise as the bare
            // number.
            string NameOf(int g)
            {
                return lookup.TryGetName(new PrefabGUID(g), out string name) ? $"{name}({g})" : g.ToString();
            }

            foreach (LoadedWeapon weapon in registry.Weapons)
            {
                PrefabGUID guid = new PrefabGUID(weapon.GuidHash);

                bool hasEntity = TryGetEntity(world, weapon, out Entity entity) && em.Exists(entity);

                ManagedDataRegistry managedRegistry = gds.ManagedDataRegistry;
                // -1 marks a missing managed registry, distinct from 0 entries for the GUID.
                int managedEntries = managedRegistry != null ? CountManagedEntries(managedRegistry._DataLookupMap, guid) : -1;

                NativeParallelHashMap<PrefabGUID, ConvertedAssetData> dataLookup = pcs._PrefabDataLookup;
                // Only the first part of the asset GUID is shown, as eight hex digits, enough to
                // tell entries apart in the log.
                string asset = dataLookup.TryGetValue(guid, out ConvertedAssetData data) ? $"{data.AssetGuid._a:x8}" : "-";
                string name = lookup.TryGetName(guid, out string n) ? n : "-";

                NativeParallelHashMap<PrefabGUID, ItemData> itemMap = gds.ItemHashLookupMap;
                string item = itemMap.TryGetValue(guid, out ItemData itemData)
                    ? $"itemMap=(type {itemData.ItemTypeGUID._Value}, entity {itemData.Entity.Index})"
                    : "itemMap=missing";

                // One segment per weapon covering every registration location; the stats count
                // appears only when the cached entity exists and has the buffer.
                parts.Add($"{weapon.Key} guid={weapon.GuidHash}: entity={hasEntity} guidMap={pcs._PrefabGuidToEntityMap.ContainsKey(guid)} {item} managedItemData={managedEntries} asset={asset} name={name} state={lookup.GetConversionState(guid)}" + (hasEntity && em.HasComponent<ModifyUnitStatBuff_DOTS>(entity) ? $" stats={em.GetBuffer<ModifyUnitStatBuff_DOTS>(entity).Length}" : ""));
            }

            // Any exception in the diagnostics below becomes a single "query failed" part, and the
            // per-weapon segments above are kept.
            try
            {
                // Dump the component sets of our items and their bases once per world.
                // Debug level only.
                foreach (LoadedWeapon weapon in registry.Weapons)
                {
                    if (!TryGetEntity(world, weapon, out Entity entity) || !em.Exists(entity))
                    {
                        continue;
                    }

                    // HashSet.Add returns false for a key already seen, so each item's components
                    // are logged once per world.
                    if (ComponentsLogged.Add(world.Name + ":" + weapon.GuidHash))
                    {
                        Plugin.Debug($"[{world.Name}] components of {weapon.Key}: {ComponentList(em, entity)}");

                        PrefabGUID baseGuid = default;

                        if (lookup.TryGetPrefabGuidWithName(weapon.Definition.Base, ref baseGuid, false) && lookup.TryGetValue(baseGuid, out Entity baseEntity))
                        {
                            Plugin.Debug($"[{world.Name}] components of base {weapon.Definition.Base}: {ComponentList(em, baseEntity)}");
                        }
                    }
                }

                // Where our items sit in the item map, which prefab references were
                // received, and a sample of live weapon entities.
                NativeArray<PrefabGUID> liveKeys = gds.ItemHashLookupMap.GetKeyArray(Allocator.Temp);
                // The item map keys are sorted by value so that BinarySearch can show where each
                // weapon's GUID sits among them.
                List<int> sorted = new List<int>(liveKeys.Length);

                for (int i = 0; i < liveKeys.Length; i++)
                {
                    sorted.Add(liveKeys[i]._Value);
                }

                liveKeys.Dispose();
                sorted.Sort();

                foreach (LoadedWeapon weapon in registry.Weapons)
                {
                    int at = sorted.BinarySearch(weapon.GuidHash);
                    // A negative result is the bitwise complement of the insertion point. With
                    // keys [10, 20, 30], GUID 25 gives ~2, so the neighbours are 20 and 30; GUID
                    // 20 gives 1, so the neighbours are 10 and 30.
                    int ins = at >= 0 ? at : ~at;
                    string before = ins - 1 >= 0 ? NameOf(sorted[ins - 1]) : "-";
                    string after = (ins + (at >= 0 ? 1 : 0)) < sorted.Count ? NameOf(sorted[ins + (at >= 0 ? 1 : 0)]) : "-";

                    parts.Add($"{weapon.Key} in itemMap={at >= 0} ({sorted.Count} items), neighbours: {before} < {weapon.GuidHash} < {after}");
                }

                CopySnapshotsToEntitiesSystem copy = world.GetExistingSystemManaged<CopySnapshotsToEntitiesSystem>();
                // When the world has no CopySnapshotsToEntitiesSystem, this part is left out of
                // the report.
                if (copy != null)
                {
                    NativeList<PrefabGUID> received = copy._ReceivedPrefabReferences;
                    var ours = new List<string>();

                    for (int i = 0; i < received.Length; i++)
                    {
                        int g = received[i]._Value;

                        // Checks every weapon for each received reference, so a base shared by two
                        // weapons adds two "base" entries.
                        foreach (LoadedWeapon weapon in registry.Weapons)
                        {
                            if (g == weapon.GuidHash || g == weapon.BaseGuidHash)
                            {
                                ours.Add(g == weapon.GuidHash ? "ours" : "base");
                            }
                        }
                    }

                    parts.Add($"received prefab references: {received.Length}, ours/base hits: {string.Join(",", ours)}");
                }

                // Default queries exclude Prefab-tagged entities, so this lists live item
                // instances, not the clones made by TryInstall.
                EntityQuery query = em.CreateEntityQuery(
                    EntityComponentType.ReadOnly<ItemData>(),
                    EntityComponentType.ReadOnly<EquippableData>(),
                    EntityComponentType.ReadOnly<Durability>());

                NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
                var lines = new List<string>();

                // Stops after 12 lines; entities without a PrefabGUID are skipped and do not count
                // toward the limit.
                for (int i = 0; i < entities.Length && lines.Count < 12; i++)
                {
                    Entity e = entities[i];

                    if (!em.HasComponent<PrefabGUID>(e))
                    {
                        continue;
                    }

                    var guid = em.GetComponentData<PrefabGUID>(e);
                    var durability = em.GetComponentData<Durability>(e);
                    int itemType = em.GetComponentData<ItemData>(e).ItemTypeGUID._Value;
                    lines.Add($"{e.Index}:{(lookup.TryGetName(guid, out string prefabName) ? prefabName : "?")}({guid._Value}, type {itemType}, dur {durability.Value:0}/{durability.MaxDurability:0})");
                }

                entities.Dispose();
                query.Dispose();
                parts.Add($"live weapon entities ({lines.Count}): " + string.Join(", ", lines));
            }
            catch (Exception exception)
            {
                parts.Add("live weapon entities: query failed: " + exception.Message);
            }

            // Segments are joined with " | " into a single line for the command output.
            return string.Join(" | ", parts);
        }


        /// <summary>
        /// Builds a ManagedItemData for the new GUID, with the base's icon and description, a
        /// localized name key and an optional caller decoration. It writes the data into the
        /// managed data dictionary and then registers localization; it returns at once when there
        /// is no managed registry.
        /// </summary>
        private static void RegisterItemData(GameDataSystem gds, PrefabGUID baseGuid, PrefabGUID guid, LoadedWeapon weapon, Func<LoadedWeapon, ManagedItemData, ManagedItemData> decorate)
        {
            ManagedDataRegistry registry = gds.ManagedDataRegistry;

            if (registry == null)
            {
                return;
            }

            Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> map = registry._DataLookupMap;

            PrefabLookupKey template = null;
            ManagedItemData baseData = null;

            Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object>.Enumerator entries = map.GetEnumerator();

            // Linear scan over the dictionary; the first key matching the base GUID and type name
            // is used as the template.
            while (entries.MoveNext())
            {
                PrefabLookupKey entryKey = entries.Current.Key;

                // Keys are compared by GUID value and component type name, not by key object
                // equality.
                if (entryKey.PrefabGUID._Value == baseGuid._Value && entryKey.ComponentType?.Name == nameof(ManagedItemData))
                {
                    template = entryKey;
                    baseData = entries.Current.Value?.TryCast<ManagedItemData>();
                    break;
                }
            }

            // The warning appears only on the client; on the server a missing base entry just
            // leaves icon and description empty.
            if (template == null && Side.IsClient)
            {
                Plugin.Logger.LogWarning($"{weapon.Key}: base item '{weapon.Definition.Base}' has no ManagedItemData entry ({map.Count} entries scanned)");
            }

            ManagedItemData data = new ManagedItemData
            {
                Icon = baseData?.Icon,
                Name = Localizer.Key(weapon, "name"),
            };

            if (baseData != null)
            {
                data.Description = baseData.Description;
            }

            // Lets the caller replace the display data.
            data = decorate?.Invoke(weapon, data) ?? data;

            // The base entry's ComponentType object is reused when found, so the new key carries
            // the same type object as existing entries.
            Il2CppSystem.Type componentType = template?.ComponentType ?? Il2CppType.Of<ManagedItemData>();

            var key = new PrefabLookupKey();
            key.PrefabGUID = guid;
            key.ComponentType = componentType;


            // Write the native dictionary first and fall back to reflection; which path
            // worked is logged.
            int count = 0;
            string method = "native set_Item";

            try
            {
                // Success is judged by counting visible entries afterward, not by the absence of
                // an exception.
                InvokeWithKey(map, "set_Item", key, data.Pointer);
                count = CountManagedEntries(map, guid);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning($"{weapon.Key}: native write failed: {exception.Message}");
            }

            // Reflection is tried only when the native call left no visible entry for the GUID.
            if (count == 0)
            {
                try
                {
                    map.GetIl2CppType().GetMethod("set_Item").Invoke(map, new Il2CppReferenceArray<Il2CppSystem.Object>(new Il2CppSystem.Object[] { key, data }));
                    count = CountManagedEntries(map, guid);
                    method = "reflection";
                }
                catch (Exception exception)
                {
                    Plugin.Logger.LogWarning($"{weapon.Key}: reflection write failed: {exception.Message}");
                }
            }

            bool containsKey = false;

            try
            {
                // The ContainsKey result is used only in the log lines below.
                containsKey = InvokeWithKey(map, "ContainsKey", key, IntPtr.Zero);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning($"{weapon.Key}: native ContainsKey failed: {exception.Message}");
            }

            if (count == 0)
            {
                Plugin.Logger.LogWarning($"{weapon.Key}: ManagedItemData write not visible ({map.Count} entries, native ContainsKey={containsKey})");
            }
            else
            {
                Plugin.Debug($"[{(Side.IsClient ? "client" : "server")}] {weapon.Key}: ManagedItemData registered via {method} (entries={count}, native ContainsKey={containsKey}, key type {(template != null ? "from base entry" : "Il2CppType.Of")}, icon {data.Icon?.name ?? "none"}, description {(baseData != null ? "from base" : "none")})");
            }

            // Runs whenever a managed registry exists, even when the item data write was not
            // visible.
            Localizer.Register(weapon);
        }


        /// <summary>
        /// Component type names of an entity, sorted, for crash diagnostics.
        /// </summary>
        internal static string ComponentList(EntityManager em, Entity entity)
        {
            // The temporary array is disposed before sorting. Types without a managed type fall
            // back to ToString, and the ordinal sort keeps the output stable. The result looks
            // like "3: A, B, C".
            NativeArray<EntityComponentType> types = em.GetComponentTypes(entity, Allocator.Temp);
            var names = new List<string>(types.Length);

            for (int i = 0; i < types.Length; i++)
            {
                Il2CppSystem.Type managed = types[i].GetManagedType();
                names.Add(managed != null ? managed.Name : types[i].ToString());
            }

            types.Dispose();
            names.Sort(StringComparer.Ordinal);

            return $"{names.Count}: " + string.Join(", ", names);
        }


        /// <summary>
        /// Enumerates the whole dictionary and counts keys with this GUID and the ManagedItemData
        /// type name; 0 means no entry. The count exceeds one only when several distinct keys match
        /// the same GUID and type name.
        /// </summary>
        public static int CountManagedEntries(Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> map, PrefabGUID guid)
        {
            int count = 0;
            Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object>.Enumerator e = map.GetEnumerator();
            while (e.MoveNext())
            {
                PrefabLookupKey key = e.Current.Key;

                if (key.PrefabGUID._Value == guid._Value && key.ComponentType?.Name == nameof(ManagedItemData))
                {
                    count++;
                }
            }

            return count;
        }
    }
}
