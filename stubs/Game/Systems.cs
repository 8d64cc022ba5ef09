/*
 * Stand-in for the game's ECS systems (ProjectM): the prefab collection and game data systems that
 * receive the game data over the first frames, the server's bootstrap, script mapper (inventory),
 * debug events (unlocks) and snapshot systems, and the client's equipment model picker. The methods
 * the mod patches with Harmony are real, non-inlined methods.
 */
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Localization;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    /// <summary>
    /// The prefab tables of a world. Copies share the tables; GuidToEntityMap is the collection
    /// system's _PrefabGuidToEntityMap and the names are its _SpawnableNameToPrefabGuidDictionary.
    /// </summary>
    public struct PrefabLookupMap
    {
        public NativeParallelHashMap<PrefabGUID, Entity> GuidToEntityMap;
        internal Il2CppSystem.Collections.Generic.Dictionary<string, PrefabGUID> NameToGuid;
        /// <summary>Names of the game's own prefabs.</summary>
        internal Dictionary<PrefabGUID, string> GuidToName;
        internal NativeParallelHashMap<PrefabGUID, AssetConversionState> ConversionStates;

        public bool TryGetPrefabGuidWithName(string name, ref PrefabGUID guid, bool logError)
        {
            if (name != null && NameToGuid.TryGetValue(name, out var found))
            {
                guid = found;
                return true;
            }
            return false;
        }

        public bool TryGetValue(PrefabGUID guid, out Entity entity) => GuidToEntityMap.TryGetValue(guid, out entity);

        public bool TryGetName(PrefabGUID guid, out string name) => GuidToName.TryGetValue(guid, out name);

        public AssetConversionState GetConversionState(PrefabGUID guid) =>
            ConversionStates.TryGetValue(guid, out var state) ? state : AssetConversionState.NotConverted;
    }

    /// <summary>
    /// Holds every prefab of the world. The game data arrives over the first frames: frame 1
    /// nothing, frame 2 every name and most entities (not yet the chest and headgear items; the
    /// game loads its strings), frame 3 the rest, then GameDataInitialized.
    /// </summary>
    public class PrefabCollectionSystem : SystemBase
    {
        public PrefabLookupMap _PrefabLookupMap;
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap;
        public Il2CppSystem.Collections.Generic.Dictionary<string, PrefabGUID> _SpawnableNameToPrefabGuidDictionary;
        public NativeParallelHashMap<PrefabGUID, ConvertedAssetData> _PrefabDataLookup;
        public NativeParallelHashMap<PrefabGUID, AssetConversionState> _ConversionStateLookup;
        public bool GameDataInitialized;

        /// <summary>The builder of this world's game data.</summary>
        internal GameData Data { get; private set; }

        private int _frame;

        protected override void OnCreate()
        {
            _PrefabGuidToEntityMap = new NativeParallelHashMap<PrefabGUID, Entity>(256);
            _SpawnableNameToPrefabGuidDictionary = new Il2CppSystem.Collections.Generic.Dictionary<string, PrefabGUID>();
            _PrefabDataLookup = new NativeParallelHashMap<PrefabGUID, ConvertedAssetData>(256);
            _ConversionStateLookup = new NativeParallelHashMap<PrefabGUID, AssetConversionState>(256);
            _PrefabLookupMap = new PrefabLookupMap
            {
                GuidToEntityMap = _PrefabGuidToEntityMap,
                NameToGuid = _SpawnableNameToPrefabGuidDictionary,
                GuidToName = new Dictionary<PrefabGUID, string>(),
                ConversionStates = _ConversionStateLookup,
            };
            Data = new GameData(World, this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            _frame++;
            if (_frame == 2)
            {
                Data.Receive(2);
                if (Localization._LocalizedStrings == null) Localization.LoadLocalization("English");
            }
            else if (_frame == 3)
            {
                Data.Receive(3);
                GameDataInitialized = true;
            }
        }
    }

    /// <summary>The game's item and recipe tables and the managed (display) data per prefab.</summary>
    public class GameDataSystem : SystemBase
    {
        public NativeParallelHashMap<PrefabGUID, ItemData> ItemHashLookupMap = new(256);
        public NativeParallelHashMap<PrefabGUID, RecipeData> RecipeHashLookupMap = new(64);
        public NativeParallelHashMap<PrefabGUID, float> _OriginalRecipeDurations = new(64);
        public ManagedDataRegistry ManagedDataRegistry = new();

        protected override void OnUpdate() { }

        /// <summary>Rebuilds the item table from the game's own item prefabs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterItems()
        {
            ItemHashLookupMap.Clear();
            var pcs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            var em = EntityManager;
            foreach (var guid in pcs.Data.Items)
            {
                if (pcs._PrefabGuidToEntityMap.TryGetValue(guid, out var entity) && em.Exists(entity))
                {
                    ItemHashLookupMap.TryAdd(guid, em.GetComponentData<ItemData>(entity));
                }
            }
        }
    }

    /// <summary>Initialized once the world's prefab collection has all its data; registers the items then.</summary>
    public class GameDataManager : SystemBase
    {
        public bool GameDataInitialized;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            if (GameDataInitialized) return;
            var pcs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs == null || !pcs.GameDataInitialized) return;
            World.GetExistingSystemManaged<GameDataSystem>()?.RegisterItems();
            GameDataInitialized = true;
        }
    }

    /// <summary>Accepts users on the server.</summary>
    public class ServerBootstrapSystem : SystemBase
    {
        /// <summary>User entities by connection id.</summary>
        internal readonly Dictionary<int, Entity> Connections = new();

        protected override void OnUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(NetConnectionId netConnectionId)
        {
            if (!Connections.TryGetValue(netConnectionId.Id, out var userEntity) || !EntityManager.Exists(userEntity)) return;
            var user = EntityManager.GetComponentData<User>(userEntity);
            user.IsConnected = true;
            EntityManager.SetComponentData(userEntity, user);
        }
    }

    /// <summary>Result of adding items to an inventory.</summary>
    public struct AddItemResponse
    {
        public bool Success;
    }

    /// <summary>Admin and debug events: unlocking research and V Bloods for a user.</summary>
    public class DebugEventsSystem : SystemBase
    {
        protected override void OnUpdate() { }

        /// <summary>Every research tech (a tech that no V Blood carrier unlocks), with its recipes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnlockAllResearch(FromCharacter fromCharacter)
        {
            if (!ProgressionUtility.TryGetProgressionEntity(EntityManager, fromCharacter.User, out var book)) return;
            var em = EntityManager;
            var vbloodTechs = new HashSet<PrefabGUID>();
            var techs = new List<(PrefabGUID, Entity)>();
            foreach (var (guid, entity) in Prefabs())
            {
                if (em.HasComponent<VBloodUnlockTechBuffer>(entity))
                {
                    var unlocks = em.GetBuffer<VBloodUnlockTechBuffer>(entity);
                    for (int i = 0; i < unlocks.Length; i++) vbloodTechs.Add(unlocks[i].Guid);
                }
                if (em.HasComponent<TechUnlockRecipeBuffer>(entity)) techs.Add((guid, entity));
            }
            foreach (var (guid, entity) in techs)
            {
                if (!vbloodTechs.Contains(guid)) UnlockTech(book, guid, entity);
            }
        }

        /// <summary>Every V Blood carrier: marked as unlocked, and its techs with their recipes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnlockAllVBloods(FromCharacter fromCharacter)
        {
            if (!ProgressionUtility.TryGetProgressionEntity(EntityManager, fromCharacter.User, out var book)) return;
            var em = EntityManager;
            var map = World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap;
            foreach (var (guid, entity) in Prefabs())
            {
                if (!em.HasComponent<VBloodUnlockTechBuffer>(entity)) continue;
                var known = em.GetBuffer<UnlockedVBlood>(book);
                if (!Contains(known, v => v.VBlood == guid)) known.Add(new UnlockedVBlood { VBlood = guid });
                var unlocks = em.GetBuffer<VBloodUnlockTechBuffer>(entity);
                for (int i = 0; i < unlocks.Length; i++)
                {
                    if (map.TryGetValue(unlocks[i].Guid, out var tech) && em.Exists(tech)) UnlockTech(book, unlocks[i].Guid, tech);
                }
            }
        }

        private List<(PrefabGUID, Entity)> Prefabs()
        {
            var map = World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap;
            var result = new List<(PrefabGUID, Entity)>();
            foreach (var guid in map.GetKeyArray(Allocator.Temp))
            {
                if (map.TryGetValue(guid, out var entity) && EntityManager.Exists(entity)) result.Add((guid, entity));
            }
            return result;
        }

        /// <summary>The tech and the recipes its buffer lists now go into the book, where missing.</summary>
        private void UnlockTech(Entity book, PrefabGUID techGuid, Entity tech)
        {
            var em = EntityManager;
            var techs = em.GetBuffer<ProgressionBookTechElement>(book);
            if (!Contains(techs, t => t.Tech == techGuid)) techs.Add(new ProgressionBookTechElement { Tech = techGuid });
            var recipes = em.GetBuffer<TechUnlockRecipeBuffer>(tech);
            var known = em.GetBuffer<ProgressionBookRecipeElement>(book);
            var unlocked = em.GetBuffer<UnlockedRecipeElement>(book);
            for (int i = 0; i < recipes.Length; i++)
            {
                var recipe = recipes[i].Guid;
                if (!Contains(known, r => r.Recipe == recipe)) known.Add(new ProgressionBookRecipeElement { Recipe = recipe });
                if (!Contains(unlocked, r => r.UnlockedRecipe == recipe))
                    unlocked.Add(new UnlockedRecipeElement { UnlockedRecipe = recipe, UserHasRequiredContentFlags = true });
            }
        }

        private static bool Contains<T>(DynamicBuffer<T> buffer, Func<T, bool> match)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                if (match(buffer[i])) return true;
            }
            return false;
        }
    }

    /// <summary>Snapshots received from the server (client world): the prefabs of the items it learnt about.</summary>
    public class CopySnapshotsToEntitiesSystem : SystemBase
    {
        public NativeList<PrefabGUID> _ReceivedPrefabReferences;
        private readonly HashSet<Entity> _received = new();

        protected override void OnCreate() => _ReceivedPrefabReferences = new NativeList<PrefabGUID>();

        /// <summary>Each live item entity of the server, once.</summary>
        protected override void OnUpdate()
        {
            var server = World.s_AllWorlds.FirstOrDefault(w => w.Name == "Server" && w.IsCreated);
            if (server == null) return;
            var em = server.EntityManager;
            var query = em.CreateEntityQuery(ComponentType.ReadOnly<ItemData>(), ComponentType.ReadOnly<PrefabGUID>());
            foreach (var item in query.ToEntityArray(Allocator.Temp))
            {
                if (_received.Add(item)) _ReceivedPrefabReferences.Add(em.GetComponentData<PrefabGUID>(item));
            }
        }
    }

    /// <summary>Finds a user's progression (research and recipe book) entity.</summary>
    public static class ProgressionUtility
    {
        public static bool TryGetProgressionEntity(EntityManager entityManager, Entity userEntity, out Entity progressionEntity)
        {
            progressionEntity = Entity.Null;
            if (!entityManager.HasComponent<ProgressionMapper>(userEntity)) return false;
            progressionEntity = entityManager.GetComponentData<ProgressionMapper>(userEntity).ProgressionEntity;
            return entityManager.Exists(progressionEntity);
        }
    }
}

namespace ProjectM.Scripting
{
    /// <summary>Gives server scripts the game manager.</summary>
    public class ServerScriptMapper : SystemBase
    {
        protected override void OnUpdate() { }

        public ServerGameManager GetServerGameManager() => new(World);
    }

    /// <summary>Server-side game actions.</summary>
    public struct ServerGameManager
    {
        private readonly World _world;

        internal ServerGameManager(World world) => _world = world;

        /// <summary>
        /// Puts the items into the character's inventory: onto its own stacks first when the item
        /// stacks, then into the first free slots; an equippable item becomes a live entity per slot.
        /// Fails without changing anything when the guid is not in the item table or room is short.
        /// </summary>
        public AddItemResponse TryAddInventoryItem(Entity character, PrefabGUID itemType, int amount)
        {
            var em = _world.EntityManager;
            // Items are known by the game's item table, whose entries point at their prefabs.
            var gds = _world.GetExistingSystemManaged<GameDataSystem>();
            if (amount < 1 || gds == null || !em.HasComponent<InventoryBuffer>(character)
                || !gds.ItemHashLookupMap.TryGetValue(itemType, out var item) || !em.Exists(item.Entity))
            {
                return default;
            }

            var prefab = item.Entity;
            int max = Math.Max(1, item.MaxAmount);
            var inventory = em.GetBuffer<InventoryBuffer>(character);
            var plan = new List<(int Slot, int Add)>();
            int left = amount;
            for (int i = 0; i < inventory.Length && left > 0 && max > 1; i++)
            {
                if (inventory[i].Amount > 0 && inventory[i].ItemType == itemType && inventory[i].Amount < max)
                {
                    int add = Math.Min(left, max - inventory[i].Amount);
                    plan.Add((i, add));
                    left -= add;
                }
            }
            for (int i = 0; i < inventory.Length && left > 0; i++)
            {
                if (inventory[i].Amount <= 0)
                {
                    int add = Math.Min(left, max);
                    plan.Add((i, add));
                    left -= add;
                }
            }
            if (left > 0) return default;

            bool equippable = em.HasComponent<EquippableData>(prefab);
            foreach (var (slot, add) in plan)
            {
                var entry = inventory[slot];
                if (entry.Amount <= 0)
                {
                    entry = new InventoryBuffer { ItemType = itemType, ItemEntity = equippable ? em.Instantiate(prefab) : Entity.Null };
                }
                entry.Amount += add;
                inventory[slot] = entry;
            }
            return new AddItemResponse { Success = true };
        }
    }
}

namespace ProjectM.Hybrid
{
    /// <summary>Client: picks the equipment prefab (model) shown for an equipped item.</summary>
    public class HybridModelSystem : SystemBase
    {
        protected override void OnUpdate() { }

        /// <summary>The prefab named by the item prefab's HybridEquipment in this world, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HybridEquipmentComponent GetEquipmentPrefab(PrefabGUID itemType, bool female)
        {
            var em = EntityManager;
            var pcs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs == null || !pcs._PrefabLookupMap.TryGetValue(itemType, out var item) || !em.HasComponent<HybridEquipment>(item))
            {
                return null;
            }
            string name = em.GetComponentData<HybridEquipment>(item).PrefabName.ToString();
            return name.Length == 0 ? null : StandIn.EquipmentPrefabs.Get(name, female);
        }
    }
}
