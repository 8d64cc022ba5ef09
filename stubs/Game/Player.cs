/*
 * Stand-in for the game's player side (ProjectM): the link from a user to its progression book,
 * and what happens when a character equips an item or loses its coatings: the item goes into its
 * Equipment slot and its equip buff and coating buff start, listed in the character's BuffBuffer.
 */
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Unity.Entities;

namespace ProjectM
{
    /// <summary>On a user: its progression (research and recipe book) entity.</summary>
    public struct ProgressionMapper
    {
        public Entity ProgressionEntity;
    }

    /// <summary>A buff that has ended (its entity destroyed) leaves its owner's BuffBuffer.</summary>
    internal sealed class BuffListSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var owner in em.CreateEntityQuery(ComponentType.ReadWrite<BuffBuffer>()).ToEntityArray(Unity.Collections.Allocator.Temp))
            {
                var buffs = em.GetBuffer<BuffBuffer>(owner);
                for (int i = buffs.Length - 1; i >= 0; i--)
                {
                    if (!em.Exists(buffs[i].Entity)) buffs.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>Equipping, unequipping and uncoating on a server character.</summary>
    internal static class Equipping
    {
        /// <summary>What an equip did.</summary>
        internal sealed class Result
        {
            public EquipmentType Type;
            public PrefabGUID Previous;
            public Entity Buff, CoatingBuff;
        }

        /// <summary>The Equipment slot that takes items of a type; false for types without one.</summary>
        internal static bool TryGetSlot(Equipment equipment, EquipmentType type, out EquipmentSlot slot)
        {
            bool known = type != EquipmentType.MagicSource && Enum.IsDefined(type);
            slot = known ? SlotOf(ref equipment, type) : default;
            return known;
        }

        private static ref EquipmentSlot SlotOf(ref Equipment e, EquipmentType type)
        {
            switch (type)
            {
                case EquipmentType.Headgear: return ref e.ArmorHeadgearSlot;
                case EquipmentType.Chest: return ref e.ArmorChestSlot;
                case EquipmentType.Weapon: return ref e.WeaponSlot;
                case EquipmentType.Grimoire: return ref e.GrimoireSlot;
                case EquipmentType.Footgear: return ref e.ArmorFootgearSlot;
                case EquipmentType.Legs: return ref e.ArmorLegsSlot;
                case EquipmentType.Cloak: return ref e.CloakSlot;
                case EquipmentType.Gloves: return ref e.ArmorGlovesSlot;
                default: return ref e.BagSlot;
            }
        }

        /// <summary>Every slot of the Equipment, with its type.</summary>
        internal static IEnumerable<(EquipmentType Type, EquipmentSlot Slot)> Slots(Equipment equipment)
        {
            foreach (var type in Enum.GetValues<EquipmentType>())
            {
                if (TryGetSlot(equipment, type, out var slot)) yield return (type, slot);
            }
        }

        /// <summary>
        /// Equips the first inventory item of the prefab: the slot's earlier item goes back into
        /// the inventory slot, its buffs end; the equip buff starts, and the coating buff when the
        /// item is coated. Returns null with an error when it cannot.
        /// </summary>
        internal static Result Equip(World world, Entity character, PrefabGUID itemType, out string error)
        {
            var em = world.EntityManager;
            var inventory = em.GetBuffer<InventoryBuffer>(character);
            int index = -1;
            for (int i = 0; i < inventory.Length && index < 0; i++)
            {
                if (inventory[i].Amount > 0 && inventory[i].ItemType == itemType) index = i;
            }
            error = index < 0 ? "not in the inventory" : null;
            if (index < 0) return null;
            Entity item = inventory[index].ItemEntity;
            if (!em.HasComponent<EquippableData>(item))
            {
                error = "not equippable";
                return null;
            }
            var type = em.GetComponentData<EquippableData>(item).EquipmentType;
            var equipment = em.GetComponentData<Equipment>(character);
            if (!TryGetSlot(equipment, type, out var previous))
            {
                error = $"no equipment slot for {type}";
                return null;
            }

            if (em.Exists(previous.SlotEntity))
            {
                StopBuffs(em, character, previous.SlotEntity);
                inventory[index] = new InventoryBuffer { ItemType = previous.SlotId, Amount = 1, ItemEntity = previous.SlotEntity };
            }
            else
            {
                inventory[index] = default;
            }
            SlotOf(ref equipment, type) = new EquipmentSlot { SlotId = itemType, SlotEntity = item };
            em.SetComponentData(character, equipment);

            var result = new Result { Type = type, Previous = previous.SlotId };
            result.Buff = StartBuff(world, character, em.GetComponentData<EquippableData>(item).BuffGuid);
            if (em.HasComponent<Coatable>(item) && em.GetComponentData<Coatable>(item).CoatingGuid._Value != 0)
            {
                var coatable = em.GetComponentData<Coatable>(item);
                var map = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
                if (map.TryGetValue(coatable.CoatingGuid, out var coating) && em.HasComponent<WeaponCoating.WeaponCoating>(coating))
                {
                    result.CoatingBuff = StartBuff(world, character, em.GetComponentData<WeaponCoating.WeaponCoating>(coating).BuffId);
                    coatable.CoatingBuffInstance = result.CoatingBuff;
                    em.SetComponentData(item, coatable);
                }
            }
            return result;
        }

        /// <summary>A live copy of the buff prefab owned by the character, listed in its BuffBuffer; Null when there is no such prefab.</summary>
        private static Entity StartBuff(World world, Entity character, PrefabGUID buffGuid)
        {
            var em = world.EntityManager;
            var map = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            if (buffGuid._Value == 0 || !map.TryGetValue(buffGuid, out var prefab) || !em.Exists(prefab)) return Entity.Null;
            var buff = em.Instantiate(prefab);
            em.AddComponentData(buff, new EntityOwner { Owner = character });
            em.GetBuffer<BuffBuffer>(character).Add(new BuffBuffer { PrefabGuid = buffGuid, Entity = buff });
            return buff;
        }

        /// <summary>Ends a buff: destroyed and taken off the character's BuffBuffer.</summary>
        private static void EndBuff(EntityManager em, Entity character, Entity buff)
        {
            var buffs = em.GetBuffer<BuffBuffer>(character);
            for (int i = buffs.Length - 1; i >= 0; i--)
            {
                if (buffs[i].Entity == buff) buffs.RemoveAt(i);
            }
            em.DestroyEntity(buff);
        }

        /// <summary>Ends the item's equip buff and its coating buff.</summary>
        private static void StopBuffs(EntityManager em, Entity character, Entity item)
        {
            var buffGuid = em.HasComponent<EquippableData>(item) ? em.GetComponentData<EquippableData>(item).BuffGuid : default;
            var buffs = em.GetBuffer<BuffBuffer>(character);
            for (int i = buffs.Length - 1; i >= 0; i--)
            {
                if (buffs[i].PrefabGuid == buffGuid && em.HasComponent<EntityOwner>(buffs[i].Entity)
                    && em.GetComponentData<EntityOwner>(buffs[i].Entity).Owner == character)
                {
                    EndBuff(em, character, buffs[i].Entity);
                }
            }
            if (em.HasComponent<Coatable>(item))
            {
                var coatable = em.GetComponentData<Coatable>(item);
                if (coatable.CoatingBuffInstance != Entity.Null) EndBuff(em, character, coatable.CoatingBuffInstance);
                coatable.CoatingBuffInstance = Entity.Null;
                em.SetComponentData(item, coatable);
            }
        }

        /// <summary>
        /// Clears the coating of every item the character holds or wears (guid, expire time, live
        /// buff, active tag); returns how many items had one.
        /// </summary>
        internal static int Uncoat(World world, Entity character)
        {
            var em = world.EntityManager;
            var items = new List<Entity>();
            var inventory = em.GetBuffer<InventoryBuffer>(character);
            for (int i = 0; i < inventory.Length; i++) items.Add(inventory[i].ItemEntity);
            foreach (var (_, slot) in Slots(em.GetComponentData<Equipment>(character))) items.Add(slot.SlotEntity);

            int cleared = 0;
            foreach (var item in items)
            {
                if (!em.HasComponent<Coatable>(item)) continue;
                var coatable = em.GetComponentData<Coatable>(item);
                if (coatable.CoatingGuid._Value != 0 || em.HasComponent<WeaponCoatingActiveTag>(item)) cleared++;
                if (em.Exists(coatable.CoatingBuffInstance)) EndBuff(em, character, coatable.CoatingBuffInstance);
                em.SetComponentData(item, new Coatable());
                em.RemoveComponent<WeaponCoatingActiveTag>(item);
            }
            return cleared;
        }
    }
}
