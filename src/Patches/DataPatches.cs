/*
 * Hooks the game's update and connection methods. Three of them act as install triggers and call
 * TryInstall until the world is installed; a fourth re-registers the installed items and recipes
 * whenever the game rebuilds its item table. A fifth reapplies translated texts after every
 * localization load. SelfCheck keeps per-world timing state and, in Verbose mode only, runs the
 * installer's self-check on GameDataManager updates once the world is installed.
 */
using System;
using Armory.Client;
using Armory.Core;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using Stunlock.Localization;
using Stunlock.Network;
using Unity.Entities;

namespace Armory.Patches;

/// <summary>
/// A user connecting is one more chance to install in a world that has not
/// been set up yet.
/// </summary>
[HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
static class UserConnectedPatch
{
    /// <summary>
    /// A prefix, so the install attempt happens before the game handles the connecting user.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
    {
        var world = __instance.World;
        if (world == null) return;
        InstallTriggers.Note(world.Name, "ServerBootstrapSystem.OnUserConnected reached");
        if (!WeaponInstaller.IsInstalled(world)) InstallTriggers.TryInstall(world, "OnUserConnected");
    }
}

/// <summary>
/// Installs once PrefabCollectionSystem reports its game data initialized.
/// </summary>
[HarmonyPatch(typeof(PrefabCollectionSystem), "OnUpdate")]
static class PrefabCollectionReadyPatch
{
    [HarmonyPostfix]
    private static void Postfix(PrefabCollectionSystem __instance)
    {
        var world = __instance.World;
        if (world == null) return;
        InstallTriggers.Note(world.Name, "PrefabCollectionSystem.OnUpdate reached");
        // OnUpdate runs repeatedly; the two Note calls log once each, and nothing is installed
        // until GameDataInitialized is true.
        if (!__instance.GameDataInitialized) return;
        InstallTriggers.Note(world.Name, "PrefabCollectionSystem.GameDataInitialized");
        if (!WeaponInstaller.IsInstalled(world)) InstallTriggers.TryInstall(world, "PrefabCollectionSystem");
    }
}

/// <summary>Installs once GameDataManager is initialized, then runs the self-check.</summary>
[HarmonyPatch(typeof(GameDataManager), "OnUpdate")]
static class GameDataManagerPatch
{
    [HarmonyPostfix]
    private static void Postfix(GameDataManager __instance)
    {
        var world = __instance.World;
        if (world == null) return;
        InstallTriggers.Note(world.Name, "GameDataManager.OnUpdate reached");
        if (!__instance.GameDataInitialized) return;
        InstallTriggers.Note(world.Name, "GameDataManager.GameDataInitialized");
        // Until the install succeeds, each update only tries to install; after that, every update
        // goes to SelfCheck.Tick instead.
        if (!WeaponInstaller.IsInstalled(world))
        {
            InstallTriggers.TryInstall(world, "GameDataManager");
            return;
        }
        SelfCheck.Tick(world);
    }
}

/// <summary>GameDataSystem.RegisterItems rebuilds the item table; re-register ours after.</summary>
[HarmonyPatch(typeof(GameDataSystem), nameof(GameDataSystem.RegisterItems))]
static class RegisterItemsPatch
{
    [HarmonyPostfix]
    private static void Postfix(GameDataSystem __instance)
    {
        var world = __instance.World;
        if (world == null) return;
        InstallTriggers.Note(world.Name, "GameDataSystem.RegisterItems reached");
        // A world that is not installed yet is skipped here; its item table is filled later, when
        // TryInstall performs the install.
        if (!WeaponInstaller.IsInstalled(world)) return;
        // The decorator is chosen as in TryInstall: none for the server world, DecorateItemData
        // for the other worlds.
        int restored = WeaponInstaller.ReRegister(world, Plugin.Registry,
            Side.IsServerWorld(world) ? null : ClientAssets.DecorateItemData);
        RecipeInstaller.ReRegister(world, __instance);
        Plugin.Debug($"[{world.Name}] GameDataSystem.RegisterItems ran again, re-registered {restored} table entr(y/ies)");
    }
}

/// <summary>
/// A localization reload drops our texts; they are reapplied after it.
/// </summary>
[HarmonyPatch(typeof(Localization), nameof(Localization.LoadLocalization))]
static class LocalizationReloadPatch
{
    /// <summary>
    /// Takes no arguments and runs after every LoadLocalization call, reapplying the texts for all
    /// packs.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix() => Localizer.ReapplyAll();
}

/// <summary>
/// Diagnostics, only with VerboseLogging on: re-checks an installed world every
/// 5 s for ten minutes and logs only when the result changes. An error ends the
/// checks for that world.
/// </summary>
static class SelfCheck
{
    /// <summary>
    /// Per world name: when the next check is due, when checking stops, and the last line that was
    /// logged.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (DateTime due, DateTime end, string last)> State = new();

    public static void Tick(World world)
    {
        if (!Plugin.Verbose) return;
        var now = DateTime.Now;
        // On the first call, due is now, so the check runs at once, and end is ten minutes later.
        // For example, first at 12:00:00, then about every 5 s, depending on update timing, until
        // 12:10:00.
        if (!State.TryGetValue(world.Name, out var s)) s = (now, now.AddMinutes(10), "");
        if (now < s.due || now > s.end) return;
        s.due = now.AddSeconds(5);
        try
        {
            string line = WeaponInstaller.SelfCheck(world, Plugin.Registry);
            if (line != s.last)
            {
                Plugin.Debug($"[{world.Name}] self-check: {line}");
                s.last = line;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[{world.Name}] self-check failed: {ex.Message}");
            // Setting end to now makes now > end true on every later call, which ends the checks
            // for this world.
            s.end = now; // no reason to keep going while it is broken
        }
        // The tuple is a copy, so it is written back to keep the new due, last and end values.
        State[world.Name] = s;
    }
}
