/*
 * Decides when a world's game data is ready enough to install the pack weapons, and performs that
 * install. Several game hooks and EnsureAllWorlds call TryInstall repeatedly. It returns false and
 * waits while the PrefabCollectionSystem is missing, while its prefab map is empty, or while a
 * base prefab has no entity, with a 120 s per-world timeout on that last wait. Once ready, it
 * installs with the client decorator or, for the server world, without it, followed by the
 * requested data dumps. Note logs each trigger and world pair only once.
 */
using System;
using System.Collections.Generic;
using Armory.Client;
using Armory.Core;
using BepInEx.Logging;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace Armory.Patches;

/// <summary>
/// Runs WeaponInstaller for a world once its game data is loaded.
///
/// Each trigger and its world is noted once, in Verbose mode, so a missing
/// install can be diagnosed without rebuilding.
/// </summary>
public static class InstallTriggers
{
    /// <summary>Triggers already noted, keyed by world and trigger, with the time first seen.</summary>
    public static readonly Dictionary<string, string> TriggerLog = new();

    public static void Note(string world, string what)
    {
        // For example, "Server:OnUserConnected" is logged the first time only; later calls with
        // that key return early.
        string key = $"{world}:{what}";
        // The check and the insert happen under one lock, so two threads cannot both log the same
        // key.
        lock (TriggerLog)
        {
            if (TriggerLog.ContainsKey(key)) return;
            TriggerLog[key] = DateTime.Now.ToString("HH:mm:ss");
        }
        Plugin.Debug($"[{world}] trigger: {what}");
    }

    /// <summary>
    /// Safety net: TryInstall waits while a base prefab has no entity
    /// (see WeaponInstaller.FirstBaseWithoutEntity). Once a world has waited
    /// this long, the install goes ahead anyway.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(120);
    private static readonly Dictionary<string, DateTime> FirstWait = new();

    private static bool WaitedTooLong(string world)
    {
        // The clock starts on a world's first wait. For example, a first wait at 10:00:00 returns
        // false until 10:02:00 and true from then on, logging the warning each time it returns
        // true.
        if (!FirstWait.TryGetValue(world, out var first)) FirstWait[world] = first = DateTime.Now;
        if (DateTime.Now - first < MaxWait) return false;
        Plugin.Logger.LogWarning($"[{world}] base prefabs still without entities after " +
            $"{MaxWait.TotalSeconds:0} s, installing anyway");
        return true;
    }

    /// <summary>Installs the weapons in every world that has not been set up yet.</summary>
    public static void EnsureAllWorlds(string trigger)
    {
        foreach (World world in World.s_AllWorlds)
        {
            // Skips null, uncreated and already installed worlds, so repeated calls only touch
            // worlds that are still pending.
            if (world == null || !world.IsCreated || WeaponInstaller.IsInstalled(world)) continue;
            // A failure in one world is logged and does not stop the loop over the remaining
            // worlds.
            try
            {
                TryInstall(world, trigger);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[{world.Name}] install via {trigger} failed: {ex}");
            }
        }
    }

    public static bool TryInstall(World world, string trigger)
    {
        // True means installed, now or earlier; false tells the caller to retry on a later
        // trigger.
        if (WeaponInstaller.IsInstalled(world)) return true;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (prefabs == null)
        {
            Note(world.Name, trigger + " (no PrefabCollectionSystem yet)");
            return false;
        }
        var map = prefabs._PrefabLookupMap.GuidToEntityMap;
        if (map.Count() == 0)
        {
            // The trigger is too early for this world.
            Note(world.Name, trigger + " (prefab map still empty)");
            return false;
        }
        // Wait while a base prefab has no entity yet; the timeout above
        // installs regardless.
        string missing = WeaponInstaller.FirstBaseWithoutEntity(world, Plugin.Registry);
        // A missing base prefab delays the install only until WaitedTooLong passes its timeout.
        if (missing != null && !WaitedTooLong(world.Name))
        {
            Note(world.Name, $"{trigger} (prefab map filled, but base '{missing}' has no entity yet: waiting)");
            return false;
        }

        Plugin.Logger.LogInfo($"[{world.Name}] Game data initialized ({trigger}), installing Armory weapons");

        // InstallAll still runs with no packs loaded, but skips the server dumps and the client
        // asset loading.
        if (Plugin.Registry.Count == 0)
        {
            WeaponInstaller.InstallAll(world, Plugin.Registry, null);
            return true;
        }

        // Every world not named Server, such as a client world, takes the client branch.
        if (Side.IsServerWorld(world))
        {
            WeaponInstaller.InstallAll(world, Plugin.Registry, null);
            // Requested data dumps run after the server install.
            DataDump.RunIfRequested(world);
            DataDump.RunComponentsIfRequested(world);
        }
        else
        {
            // The client loads the pack assets and decorates the item data with them.
            ClientAssets.EnsureLoaded(Plugin.Registry);
            WeaponInstaller.InstallAll(world, Plugin.Registry, ClientAssets.DecorateItemData);
        }
        return true;
    }
}
