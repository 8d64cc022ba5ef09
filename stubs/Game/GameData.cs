/*
 * Stand-in for the game's data (the prefabs the game converts into every world, its texts and the
 * saved player): builds them into a world's entities the way the game delivers them, in stages
 * that the world's PrefabCollectionSystem asks for (stage 2: every name and most prefab entities,
 * stage 3: the chest and headgear items). GUIDs are fixed positive numbers.
 */
using ProjectM.Network;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;

namespace ProjectM
{
    internal sealed class GameData
    {
        /// <summary>Every game prefab: 1xxx items, 2xxx buffs, 3xxx ability groups, 4xxx recipes, 5xxx stations, 6xxx techs, 7xxx V Bloods.</summary>
        private static readonly Dictionary<string, int> Guids = new()
        {
            ["Item_Weapon_Sword_T02_Iron"] = 1001,
            ["Item_Weapon_Axe_T02_Iron"] = 1002,
            ["Item_Chest_T02_Leather"] = 1003,
            ["Item_Headgear_T02_Hood"] = 1004,
            ["Item_Vampire_Coating_Solar"] = 1005,
            ["Item_Ingredient_Mineral_IronBar"] = 1101,
            ["Item_Ingredient_Plank"] = 1102,
            ["Item_Ingredient_Leather"] = 1103,
            ["Item_Ingredient_Stone"] = 1104,
            ["EquipBuff_Weapon_Sword_Base"] = 2001,
            ["EquipBuff_Weapon_Axe_Base"] = 2002,
            ["EquipBuff_Chest_Base"] = 2003,
            ["EquipBuff_Headgear_Base"] = 2004,
            ["Buff_Coating_Solar"] = 2005,
            ["AB_Sword_Primary_Group"] = 3001,
            ["AB_Sword_Whirlwind_Group"] = 3002,
            ["AB_Sword_Shockwave_Group"] = 3003,
            ["AB_Axe_Primary_Group"] = 3011,
            ["AB_Axe_XStrike_Group"] = 3012,
            ["AB_Axe_Frenzy_Group"] = 3013,
            ["Recipe_Weapon_Sword_T02_Iron"] = 4001,
            ["Recipe_Weapon_Axe_T02_Iron"] = 4002,
            ["Recipe_Chest_T02_Leather"] = 4003,
            ["Recipe_Headgear_T02_Hood"] = 4004,
            ["Recipe_Coating_Solar"] = 4005,
            ["TM_WorkStation_Forge"] = 5001,
            ["TM_CraftingStation_Anvil"] = 5002,
            ["Tech_Collection_Weapons_Iron"] = 6001,
            ["Tech_Collection_Armor_Leather"] = 6002,
            ["CHAR_Bandit_Foreman_VBlood"] = 7001,
        };

        /// <summary>Item names and descriptions: English, German.</summary>
        private static readonly (string Item, string En, string De, string DescEn, string DescDe)[] ItemTexts =
        {
            ("Item_Weapon_Sword_T02_Iron", "Iron Sword", "Eisenschwert", "A reliable iron sword, balanced for quick strikes.", "Ein verlässliches Eisenschwert, ausgewogen für schnelle Hiebe."),
            ("Item_Weapon_Axe_T02_Iron", "Iron Axe", "Eisenaxt", "A heavy iron axe that cleaves armour and wood alike.", "Eine schwere Eisenaxt, die Rüstung und Holz gleichermaßen spaltet."),
            ("Item_Chest_T02_Leather", "Leather Tunic", "Ledertunika", "Light leather armour for a vampire on the move.", "Leichte Lederrüstung für einen Vampir auf Reisen."),
            ("Item_Headgear_T02_Hood", "Leather Hood", "Lederkapuze", "A hood that keeps the worst of the sun off your face.", "Eine Kapuze, die das Schlimmste der Sonne vom Gesicht fernhält."),
            ("Item_Vampire_Coating_Solar", "Solar Coating", "Sonnenbeschichtung", "Coats a weapon with burning sunlight for a while.", "Überzieht eine Waffe eine Weile mit brennendem Sonnenlicht."),
            ("Item_Ingredient_Mineral_IronBar", "Iron Ingot", "Eisenbarren", "Smelted iron for weapons and tools.", "Geschmolzenes Eisen für Waffen und Werkzeuge."),
            ("Item_Ingredient_Plank", "Plank", "Brett", "Sawn wood for building and crafting.", "Gesägtes Holz zum Bauen und Herstellen."),
            ("Item_Ingredient_Leather", "Leather", "Leder", "Tanned hide, used for armour.", "Gegerbte Haut für Rüstungen."),
            ("Item_Ingredient_Stone", "Stone", "Stein", "Rough stone for building.", "Grober Stein zum Bauen."),
        };

        /// <summary>Items whose entities arrive last (stage 3).</summary>
        private static readonly string[] LateItems = { "Item_Chest_T02_Leather", "Item_Headgear_T02_Hood" };

        internal static PrefabGUID Guid(string name) => new(Guids[name]);

        internal static AssetGuid NameKey(PrefabGUID item) => new(item._Value, 1, 0, 0);
        internal static AssetGuid DescriptionKey(PrefabGUID item) => new(item._Value, 2, 0, 0);

        /// <summary>The game's own strings: key, English, German.</summary>
        internal static IEnumerable<(AssetGuid Key, string English, string German)> Texts()
        {
            foreach (var t in ItemTexts)
            {
                yield return (NameKey(Guid(t.Item)), t.En, t.De);
                yield return (DescriptionKey(Guid(t.Item)), t.DescEn, t.DescDe);
            }
        }

        private readonly World _world;
        private readonly PrefabCollectionSystem _pcs;
        private EntityManager Em => _world.EntityManager;

        /// <summary>The game's own item prefabs that have arrived in this world.</summary>
        internal readonly List<PrefabGUID> Items = new();

        internal GameData(World world, PrefabCollectionSystem pcs)
        {
            _world = world;
            _pcs = pcs;
        }

        private bool IsServer => _world.Name == "Server";

        /// <summary>Delivers one stage of the game data into the world.</summary>
        internal void Receive(int stage)
        {
            if (stage == 2)
            {
                foreach (var (name, value) in Guids)
                {
                    _pcs._SpawnableNameToPrefabGuidDictionary[name] = new PrefabGUID(value);
                    _pcs._PrefabLookupMap.GuidToName[new PrefabGUID(value)] = name;
                }
                foreach (var name in LateItems) _pcs._ConversionStateLookup[Guid(name)] = AssetConversionState.Loading;
                BuildPrefabs();
                BuildItemData();
                if (IsServer) BuildSave();
            }
            else if (stage == 3)
            {
                Armor("Item_Chest_T02_Leather", EquipmentType.Chest, "EquipBuff_Chest_Base", "EQP_Chest_Leather", 24, (UnitStatType.MaxHealth, ModificationType.Add, 40));
                Armor("Item_Headgear_T02_Hood", EquipmentType.Headgear, "EquipBuff_Headgear_Base", "EQP_Headgear_Hood", 16, (UnitStatType.MaxHealth, ModificationType.Add, 20), (UnitStatType.MovementSpeed, ModificationType.Multiply, 1.02f));
            }
        }

        /// <summary>A prefab entity with its GUID, asset data and conversion state.</summary>
        private Entity Prefab(string name)
        {
            var guid = Guid(name);
            var e = Em.CreateEntity(ComponentType.ReadWrite<Prefab>());
            Em.AddComponentData(e, guid);
            _pcs._PrefabGuidToEntityMap[guid] = e;
            _pcs._PrefabDataLookup[guid] = new ConvertedAssetData { AssetGuid = new AssetGuid(guid._Value, 0, 0, 0), AssetName = name };
            _pcs._ConversionStateLookup[guid] = AssetConversionState.Converted;
            return e;
        }

        private void BuildPrefabs()
        {
            foreach (var name in Guids.Keys.Where(n => n.StartsWith("AB_"))) Prefab(name);

            EquipBuff("EquipBuff_Weapon_Sword_Base", (0, "AB_Sword_Primary_Group"), (1, "AB_Sword_Whirlwind_Group"), (4, "AB_Sword_Shockwave_Group"));
            EquipBuff("EquipBuff_Weapon_Axe_Base", (0, "AB_Axe_Primary_Group"), (1, "AB_Axe_XStrike_Group"), (4, "AB_Axe_Frenzy_Group"));
            EquipBuff("EquipBuff_Chest_Base");
            EquipBuff("EquipBuff_Headgear_Base");
            var coatingBuff = EquipBuff("Buff_Coating_Solar");
            Em.AddComponentData(coatingBuff, new LifeTime { Duration = 600, EndAction = LifeTimeEndAction.Destroy });

            Weapon("Item_Weapon_Sword_T02_Iron", WeaponType.Sword, "EquipBuff_Weapon_Sword_Base", "EQP_Sword_Iron",
                (UnitStatType.PhysicalPower, ModificationType.Add, 12), (UnitStatType.PhysicalPower, ModificationType.Multiply, 1.05f), (UnitStatType.PrimaryAttackSpeed, ModificationType.Add, 0.1f));
            Weapon("Item_Weapon_Axe_T02_Iron", WeaponType.Axes, "EquipBuff_Weapon_Axe_Base", "EQP_Axe_Iron",
                (UnitStatType.PhysicalPower, ModificationType.Add, 11), (UnitStatType.PhysicalCriticalStrikeChance, ModificationType.Add, 0.05f));
            var coating = Item("Item_Vampire_Coating_Solar", 10, 15);
            Em.AddComponentData(coating, new WeaponCoating.WeaponCoating { BuffId = Guid("Buff_Coating_Solar"), ExpireDuration = 600 });
            Item("Item_Ingredient_Mineral_IronBar", 100, 2);
            Item("Item_Ingredient_Plank", 100, 1);
            Item("Item_Ingredient_Leather", 100, 1);
            Item("Item_Ingredient_Stone", 500, 0.2f);

            Recipe("Recipe_Weapon_Sword_T02_Iron", "Item_Weapon_Sword_T02_Iron", 30, ("Item_Ingredient_Mineral_IronBar", 8), ("Item_Ingredient_Plank", 4));
            Recipe("Recipe_Weapon_Axe_T02_Iron", "Item_Weapon_Axe_T02_Iron", 30, ("Item_Ingredient_Mineral_IronBar", 8), ("Item_Ingredient_Plank", 6));
            Recipe("Recipe_Chest_T02_Leather", "Item_Chest_T02_Leather", 20, ("Item_Ingredient_Leather", 12));
            Recipe("Recipe_Headgear_T02_Hood", "Item_Headgear_T02_Hood", 15, ("Item_Ingredient_Leather", 8));
            Recipe("Recipe_Coating_Solar", "Item_Vampire_Coating_Solar", 10, ("Item_Ingredient_Stone", 10), ("Item_Ingredient_Leather", 2));

            var forge = Prefab("TM_WorkStation_Forge");
            var recipes = Em.AddBuffer<WorkstationRecipesBuffer>(forge);
            foreach (var name in Guids.Keys.Where(n => n.StartsWith("Recipe_"))) recipes.Add(new WorkstationRecipesBuffer { RecipeGuid = Guid(name) });
            Em.AddBuffer<QueuedWorkstationCraftAction>(forge);

            var anvil = Prefab("TM_CraftingStation_Anvil");
            var cost = Em.AddBuffer<BlueprintRequirementBuffer>(anvil);
            cost.Add(new BlueprintRequirementBuffer { PrefabGUID = Guid("Item_Ingredient_Stone"), Amount = 24 });
            cost.Add(new BlueprintRequirementBuffer { PrefabGUID = Guid("Item_Ingredient_Mineral_IronBar"), Amount = 8 });

            Tech("Tech_Collection_Weapons_Iron", "Recipe_Weapon_Axe_T02_Iron", "Recipe_Coating_Solar");
            Tech("Tech_Collection_Armor_Leather", "Recipe_Chest_T02_Leather", "Recipe_Headgear_T02_Hood");
            var vblood = Prefab("CHAR_Bandit_Foreman_VBlood");
            Em.AddBuffer<VBloodUnlockTechBuffer>(vblood).Add(new VBloodUnlockTechBuffer { Guid = Guid("Tech_Collection_Armor_Leather") });
        }

        private Entity EquipBuff(string name, params (int Slot, string Group)[] abilities)
        {
            var e = Prefab(name);
            Em.AddComponentData(e, new EntityOwner());
            if (abilities.Length == 0) return e;
            var slots = Em.AddBuffer<ReplaceAbilityOnSlotBuff>(e);
            foreach (var (slot, group) in abilities)
            {
                slots.Add(new ReplaceAbilityOnSlotBuff { Slot = slot, NewGroupId = Guid(group), Target = ReplaceAbilityTarget.BuffOwner });
            }
            return e;
        }

        private Entity Item(string name, int maxAmount, float silver)
        {
            var e = Prefab(name);
            Em.AddComponentData(e, new ItemData { ItemTypeGUID = Guid(name), Entity = e, SilverValue = silver, MaxAmount = maxAmount });
            Items.Add(Guid(name));
            return e;
        }

        private Entity Equippable(string name, EquipmentType type, WeaponType weaponType, string buff, string model, float durability, float silver, (UnitStatType, ModificationType, float)[] stats)
        {
            var e = Item(name, 1, silver);
            Em.AddComponentData(e, new EquippableData { EquipmentType = type, WeaponType = weaponType, BuffGuid = Guid(buff) });
            Em.AddComponentData(e, new Durability { Value = durability, MaxDurability = durability });
            Em.AddComponentData(e, new HybridEquipment { PrefabName = model });
            var modifiers = Em.AddBuffer<ModifyUnitStatBuff_DOTS>(e);
            foreach (var (stat, mode, value) in stats)
            {
                modifiers.Add(new ModifyUnitStatBuff_DOTS
                {
                    StatType = stat,
                    ModificationType = mode,
                    AttributeCapType = AttributeCapType.SoftCapped,
                    Value = value,
                    Modifier = 1,
                    Id = ModificationId.NewId(modifiers.Length),
                });
            }
            return e;
        }

        private void Weapon(string name, WeaponType weaponType, string buff, string model, params (UnitStatType, ModificationType, float)[] stats)
        {
            var e = Equippable(name, EquipmentType.Weapon, weaponType, buff, model, 1000, 60, stats);
            Em.AddComponentData(e, new WeaponLevelSource { Level = 18 });
            Em.AddComponentData(e, new Coatable());
        }

        private void Armor(string name, EquipmentType type, string buff, string model, float silver, params (UnitStatType, ModificationType, float)[] stats)
        {
            var e = Equippable(name, type, WeaponType.None, buff, model, 600, silver, stats);
            Em.AddComponentData(e, new ArmorLevelSource { Level = 16 });
        }

        private void Recipe(string name, string output, float duration, params (string Item, int Amount)[] requirements)
        {
            var e = Prefab(name);
            var data = new RecipeData { Guid = Guid(name), Entity = e, CraftDuration = duration };
            Em.AddComponentData(e, data);
            Em.AddBuffer<RecipeOutputBuffer>(e).Add(new RecipeOutputBuffer { Guid = Guid(output), Amount = 1 });
            var needs = Em.AddBuffer<RecipeRequirementBuffer>(e);
            foreach (var (item, amount) in requirements) needs.Add(new RecipeRequirementBuffer { Guid = Guid(item), Amount = amount });
            var gds = _world.GetExistingSystemManaged<GameDataSystem>();
            gds.RecipeHashLookupMap[data.Guid] = data;
            gds._OriginalRecipeDurations[data.Guid] = duration;
        }

        private void Tech(string name, params string[] recipes)
        {
            var unlocks = Em.AddBuffer<TechUnlockRecipeBuffer>(Prefab(name));
            foreach (var recipe in recipes) unlocks.Add(new TechUnlockRecipeBuffer { Guid = Guid(recipe) });
        }

        /// <summary>Display data of every item; icons are client-side only.</summary>
        private void BuildItemData()
        {
            var registry = _world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            foreach (var t in ItemTexts)
            {
                var guid = Guid(t.Item);
                registry._DataLookupMap[new PrefabLookupKey { PrefabGUID = guid, ComponentType = Il2CppInterop.Runtime.Il2CppType.Of<ManagedItemData>() }] = new ManagedItemData
                {
                    Name = new LocalizationKey(NameKey(guid)),
                    Description = new LocalizationKey(DescriptionKey(guid)),
                    Icon = IsServer ? null : StandIn.EquipmentPrefabs.Icon("Icon_" + t.Item.Substring("Item_".Length)),
                };
            }
        }

        /// <summary>The saved server state: a live forge and the admin player.</summary>
        private void BuildSave()
        {
            var em = Em;
            em.Instantiate(_pcs._PrefabGuidToEntityMap[Guid("TM_WorkStation_Forge")]);

            var book = em.CreateEntity();
            em.AddBuffer<ProgressionBookRecipeElement>(book).Add(new ProgressionBookRecipeElement { Recipe = Guid("Recipe_Weapon_Sword_T02_Iron") });
            em.AddBuffer<UnlockedRecipeElement>(book).Add(new UnlockedRecipeElement { UnlockedRecipe = Guid("Recipe_Weapon_Sword_T02_Iron"), UserHasRequiredContentFlags = true });
            em.AddBuffer<ProgressionBookTechElement>(book);
            em.AddBuffer<UnlockedVBlood>(book);

            var character = em.CreateEntity();
            var inventory = em.AddBuffer<InventoryBuffer>(character);
            for (int i = 0; i < 12; i++) inventory.Add(default);
            em.AddComponentData(character, new Equipment());
            em.AddBuffer<BuffBuffer>(character);

            var user = em.CreateEntity();
            em.AddComponentData(user, new User { CharacterName = "Admin", IsAdmin = true, LocalCharacter = character });
            em.AddComponentData(user, new ProgressionMapper { ProgressionEntity = book });
            var bootstrap = _world.GetExistingSystemManaged<ServerBootstrapSystem>();
            if (bootstrap != null) bootstrap.Connections[1] = user;
        }
    }
}
