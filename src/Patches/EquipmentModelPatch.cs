/*
 * Client: hooks the game's choice of the equipment prefab shown for an equipped item. A pack item
 * shows the model ModelFactory builds on the base item's prefab (the base prefab stays when the
 * build fails); a game prefab with skinned renderers teaches SkeletonCache its bind poses; every
 * shown prefab is offered to ReferenceExport.
 */
using Armory.Client;
using HarmonyLib;
using ProjectM.Hybrid;
using Stunlock.Core;
using UnityEngine;

namespace Armory.Patches;

[HarmonyPatch(typeof(HybridModelSystem), nameof(HybridModelSystem.GetEquipmentPrefab))]
static class EquipmentModelPatch
{
    [HarmonyPostfix]
    private static void Postfix(PrefabGUID itemType, bool female, ref HybridEquipmentComponent __result)
    {
        if (__result is null) return;
        if (Plugin.Registry.TryGetByGuid(itemType._Value, out var weapon))
        {
            if (ModelFactory.GetOrBuild(weapon, __result, female) is { } built) __result = built;
        }
        else if (__result.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
        {
            SkeletonCache.Learn(__result.gameObject, female);
        }
        ReferenceExport.MaybeExport(__result);
    }
}
