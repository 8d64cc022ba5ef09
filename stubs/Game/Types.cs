/*
 * Stand-in for the game's data types (ProjectM / Stunlock assemblies): GUIDs, the ECS components and
 * buffers that the mod reads and writes, and the managed item data. Fields carry the names the
 * game uses; only those that the mod or the stand-in touch are declared.
 */
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public int _Value;

        public PrefabGUID(int value) => _Value = value;

        public int GuidHash => _Value;

        public bool Equals(PrefabGUID other) => _Value == other._Value;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => _Value;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a._Value == b._Value;
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => a._Value != b._Value;
        public override string ToString() => $"PrefabGuid({_Value})";
    }

    /// <summary>A 16-byte asset id.</summary>
    public struct AssetGuid : IEquatable<AssetGuid>
    {
        public int _a, _b, _c, _d;

        public AssetGuid(int a, int b, int c, int d)
        {
            _a = a;
            _b = b;
            _c = c;
            _d = d;
        }

        public bool Equals(AssetGuid other) => _a == other._a && _b == other._b && _c == other._c && _d == other._d;
        public override bool Equals(object obj) => obj is AssetGuid other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_a, _b, _c, _d);
        public override string ToString() => $"{_a:x8}{_b:x8}{_c:x8}{_d:x8}";
    }
}

namespace Stunlock.Network
{
    public struct NetConnectionId
    {
        public int Id;
    }
}

namespace ProjectM.Network
{
    public struct User
    {
        public FixedString128Bytes CharacterName;
        public bool IsAdmin;
        public bool IsConnected;
        public Entity LocalCharacter;
    }

    /// <summary>Who an event comes from: the user entity and its character.</summary>
    public struct FromCharacter
    {
        public Entity User;
        public Entity Character;
    }
}

namespace ProjectM.Shared
{
    public enum DestroyDebugReason
    {
        None,
    }

    public static class DestroyUtility
    {
        public static void Destroy(EntityManager entityManager, Entity entity, DestroyDebugReason reason = DestroyDebugReason.None, string extraInfo = null, int extraInfo2 = 0) =>
            entityManager.DestroyEntity(entity);
    }
}

namespace ProjectM.WeaponCoating
{
    /// <summary>On a coating item: the buff its coating switches on.</summary>
    public struct WeaponCoating
    {
        public PrefabGUID BuffId;
        public float ExpireDuration;
    }

    public struct StoredWeaponCoating
    {
        public PrefabGUID CoatingId;
    }

    /// <summary>On a weapon that takes a coating: the coating on it and its live buff.</summary>
    public struct Coatable
    {
        public PrefabGUID CoatingGuid;
        public double CoatingExpireTime;
        public Entity CoatingBuffInstance;
    }

    public struct WeaponCoatingActiveTag { }
}

namespace ProjectM
{
    public enum EquipmentType
    {
        Headgear = 0,
        Chest = 1,
        Weapon = 2,
        MagicSource = 3,
        Footgear = 4,
        Legs = 5,
        Cloak = 6,
        Gloves = 7,
        Bag = 8,
        Grimoire = 9,
    }

    public enum WeaponType
    {
        None = 0,
        Sword = 1,
        Axes = 2,
    }

    public enum UnitStatType
    {
        PhysicalPower = 0,
        SpellPower = 1,
        MaxHealth = 2,
        MovementSpeed = 3,
        PrimaryAttackSpeed = 4,
        PhysicalCriticalStrikeChance = 5,
        PhysicalCriticalStrikeDamage = 6,
        ResourceYield = 7,
    }

    public enum ModificationType
    {
        Set = 0,
        Multiply = 1,
        MultiplyBaseAdd = 2,
        Add = 3,
    }

    public enum AttributeCapType
    {
        SoftCapped = 1,
    }

    public enum ReplaceAbilityTarget
    {
        BuffOwner = 1,
    }

    public enum AssetConversionState
    {
        NotConverted = 0,
        Loading = 2,
        Converted = 4,
    }

    public enum LifeTimeEndAction
    {
        Destroy = 1,
    }

    public struct ModificationId
    {
        public int Id;
        public static ModificationId NewId(int id) => new() { Id = id };
    }

    public struct EquippableData
    {
        public EquipmentType EquipmentType;
        public WeaponType WeaponType;
        /// <summary>The buff that equipping the item starts.</summary>
        public PrefabGUID BuffGuid;
    }

    public struct ItemData
    {
        public PrefabGUID ItemTypeGUID;
        public Entity Entity;
        public float SilverValue;
        public int MaxAmount;
    }

    public struct WeaponLevelSource
    {
        public float Level;
    }

    public struct ArmorLevelSource
    {
        public float Level;
    }

    public struct Durability
    {
        public float Value;
        public float MaxDurability;
        public bool IsBroken;
    }

    /// <summary>On an equipment item: the name of the equipment prefab that shows it on a character.</summary>
    public struct HybridEquipment
    {
        public FixedString128Bytes PrefabName;
    }

    public struct LifeTime
    {
        public float Duration;
        public LifeTimeEndAction EndAction;
    }

    public struct ModifyMovementSpeedBuff
    {
        public float MoveSpeed;
    }

    /// <summary>On a buff: whose buff it is.</summary>
    public struct EntityOwner
    {
        public Entity Owner;
    }

    public struct ConvertedAssetData
    {
        public AssetGuid AssetGuid;
        public FixedString128Bytes AssetName;
    }

    public struct RecipeData
    {
        public PrefabGUID Guid;
        public Entity Entity;
        public float CraftDuration;
        public bool AlwaysUnlocked;
    }

    public struct EquipmentSlot
    {
        public PrefabGUID SlotId;
        public Entity SlotEntity;
    }

    public struct Equipment
    {
        public EquipmentSlot ArmorHeadgearSlot;
        public EquipmentSlot ArmorChestSlot;
        public EquipmentSlot WeaponSlot;
        public EquipmentSlot GrimoireSlot;
        public EquipmentSlot ArmorFootgearSlot;
        public EquipmentSlot ArmorLegsSlot;
        public EquipmentSlot CloakSlot;
        public EquipmentSlot ArmorGlovesSlot;
        public EquipmentSlot BagSlot;
    }

    public struct ModifyUnitStatBuff_DOTS : IBufferElementData
    {
        public UnitStatType StatType;
        public ModificationType ModificationType;
        public AttributeCapType AttributeCapType;
        public float Value;
        public float Modifier;
        public int Priority;
        public ModificationId Id;
    }

    public struct ReplaceAbilityOnSlotBuff : IBufferElementData
    {
        public int Slot;
        public PrefabGUID NewGroupId;
        public ReplaceAbilityTarget Target;
    }

    public struct ApplyBuffOnGameplayEvent : IBufferElementData
    {
        public int BuffTarget;
        public PrefabGUID Buff0, Buff1, Buff2, Buff3;
    }

    public struct RecipeOutputBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
        public int Amount;
    }

    public struct RecipeRequirementBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
        public int Amount;
    }

    public struct WorkstationRecipesBuffer : IBufferElementData
    {
        public PrefabGUID RecipeGuid;
    }

    public struct QueuedWorkstationCraftAction : IBufferElementData
    {
        public PrefabGUID RecipeGuid;
    }

    public struct TechUnlockRecipeBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
    }

    public struct VBloodUnlockTechBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
    }

    public struct ProgressionBookRecipeElement : IBufferElementData
    {
        public PrefabGUID Recipe;
    }

    public struct ProgressionBookTechElement : IBufferElementData
    {
        public PrefabGUID Tech;
    }

    public struct UnlockedRecipeElement : IBufferElementData
    {
        public PrefabGUID UnlockedRecipe;
        public bool UserHasRequiredContentFlags;
    }

    public struct UnlockedVBlood : IBufferElementData
    {
        public PrefabGUID VBlood;
    }

    public struct BlueprintRequirementBuffer : IBufferElementData
    {
        public PrefabGUID PrefabGUID;
        public int Amount;
    }

    public struct InventoryBuffer : IBufferElementData
    {
        public PrefabGUID ItemType;
        public int Amount;
        public Entity ItemEntity;
    }

    public struct BuffBuffer : IBufferElementData
    {
        public PrefabGUID PrefabGuid;
        public Entity Entity;
    }

    /// <summary>Key of the managed data registry: a prefab and the kind of data.</summary>
    public sealed class PrefabLookupKey : Il2CppSystem.Object, IEquatable<PrefabLookupKey>
    {
        public PrefabGUID PrefabGUID;
        public Il2CppSystem.Type ComponentType;

        public bool Equals(PrefabLookupKey other) => other is not null && PrefabGUID == other.PrefabGUID && ComponentType == other.ComponentType;
        public override bool Equals(object obj) => Equals(obj as PrefabLookupKey);
        public override int GetHashCode() => PrefabGUID._Value;
    }

    /// <summary>What the game shows for an item: name, description and icon.</summary>
    public sealed class ManagedItemData : Il2CppSystem.Object
    {
        public Stunlock.Localization.LocalizationKey Name;
        public Stunlock.Localization.LocalizationKey Description;
        public UnityEngine.Sprite Icon;
    }

    /// <summary>Managed (non-ECS) data per prefab, such as item display data.</summary>
    public sealed class ManagedDataRegistry
    {
        public readonly Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> _DataLookupMap = new();

        public T GetOrDefault<T>(PrefabGUID guid) where T : Il2CppSystem.Object =>
            _DataLookupMap.TryGetValue(new PrefabLookupKey { PrefabGUID = guid, ComponentType = Il2CppInterop.Runtime.Il2CppType.Of<T>() }, out var data) ? data as T : null;
    }
}
