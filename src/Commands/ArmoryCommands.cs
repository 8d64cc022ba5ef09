/*
 * Chat commands under the armory group for listing, installing, giving, unlocking, dumping and
 * removing pack weapons. Each command resolves a weapon or pack through the shared
 * Plugin.Registry, finds the world named Server and hands off to installer, recipe and remover
 * helpers. A missing world, unknown id or failed step becomes a chat error by throwing ctx.Error.
 * Commands that show or change install state trigger installation first, so weapons are installed
 * on demand. Validate and Reload rebuild the shared registry, which changes what every later
 * command resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Armory.Core;
using Armory.Patches;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;
using VampireCommandFramework;
using World = Unity.Entities.World;

namespace Armory.Commands;

[CommandGroup("armory")]
public class ArmoryCommands {
    /// <summary>
    /// The empty check comes first so nothing is installed when no weapons are loaded.
    /// EnsureInstalled then runs so the not-installed marks reflect the world. Weapons come from
    /// each pack, so duplicates skipped by the registry still appear here.
    /// </summary>
    [Command("list", description: "Lists all Armory weapons")]
    public void List(ChatCommandContext ctx) {
        if (Plugin.Registry.Count == 0) { ctx.Reply("No Armory weapons loaded."); return; }
        EnsureInstalled();
        var sb = new StringBuilder();
        foreach (var pack in Plugin.Registry.Packs) {
            sb.Append($"<b>{pack.Manifest.Name}</b> ({pack.Manifest.Id} {pack.Manifest.Version})");
            if (pack.Problems.Count > 0) sb.Append($" <color=#f66>{pack.Problems.Count} problem(s)</color>");
            sb.Append('\n');
            foreach (var w in pack.Weapons)
                sb.Append($"  {w.Definition.Id}: {w.DisplayName("en")} (base {w.Definition.Base})" +
                          $"{(w.Installed ? "" : " <color=#fa0>not installed</color>")}\n");
        }
        // TrimEnd drops the trailing newline left by the last weapon line.
        ctx.Reply(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Checks run in order: registry lookup, removal state, world, then install on demand.
    /// </summary>
    [Command("give", description: "Gives an Armory weapon: .armory give <id|pack:id> [amount]", adminOnly: true)]
    public void Give(ChatCommandContext ctx, string id, int amount = 1) {
        if (!Plugin.Registry.TryGetByKey(id, out var weapon))
            throw ctx.Error($"Unknown weapon '{id}'. Use .armory list.");
        if (PackRemover.IsRemoved(weapon))
            throw ctx.Error($"{weapon.Pack.Manifest.Id} was uninstalled, restart the server without it.");
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        if (!weapon.Installed) {
            // Installed is read again after TryInstall, because a successful install run does not
            // prove that this weapon made it in.
            if (!InstallTriggers.TryInstall(world, "command") || !weapon.Installed)
                throw ctx.Error($"{weapon.Key} is not installed on this server, check the log (.armory status).");
        }
        var manager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        var entity = ctx.Event.SenderCharacterEntity;
        // Amounts below one are raised to one, so 0 or -5 gives a single weapon.
        if (!manager.TryAddInventoryItem(entity, new PrefabGUID(weapon.GuidHash), Math.Max(1, amount)).Success)
            throw ctx.Error($"Could not add {weapon.Key} (inventory full?)");
        ctx.Reply($"Gave {weapon.DisplayName("en")} ({weapon.Key}).");
    }

    /// <summary>
    /// Only weapons whose pack defines a recipe can be unlocked. UnlockFor returns false when the
    /// recipe was already known, and that is replied as a plain message, not an error.
    /// </summary>
    [Command("unlock", description: "Adds an Armory weapon's recipe to your recipe book: .armory unlock <id|pack:id>", adminOnly: true)]
    public void Unlock(ChatCommandContext ctx, string id) {
        if (!Plugin.Registry.TryGetByKey(id, out var weapon))
            throw ctx.Error($"Unknown weapon '{id}'. Use .armory list.");
        if (weapon.Definition.Recipe == null)
            throw ctx.Error($"{weapon.Key} has no recipe in its pack.");
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        if (!ProgressionUtility.TryGetProgressionEntity(world.EntityManager, ctx.Event.SenderUserEntity, out var progression))
            throw ctx.Error("Your progression entity was not found.");
        var added = RecipeInstaller.UnlockFor(world, progression, weapon);
        ctx.Reply(added
            ? $"Recipe for {weapon.DisplayName("en")} unlocked."
            : $"You already know the recipe for {weapon.DisplayName("en")}.");
    }

    /// <summary>
    /// Ingredients come from the recipe installed in the world, not from the pack definition, so an
    /// empty list means no installed recipe.
    /// </summary>
    [Command("materials", description: "Gives the ingredients of an Armory weapon's recipe: .armory materials <id|pack:id>", adminOnly: true)]
    public void Materials(ChatCommandContext ctx, string id) {
        if (!Plugin.Registry.TryGetByKey(id, out var weapon))
            throw ctx.Error($"Unknown weapon '{id}'. Use .armory list.");
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        var ingredients = RecipeInstaller.Ingredients(world, weapon);
        if (ingredients.Count == 0) throw ctx.Error($"{weapon.Key} has no recipe installed.");
        var manager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        var missing = new List<string>();
        // Each stack is added on its own and failures are collected, so a full inventory yields a
        // partial gift, with the missing items listed by prefab hash.
        foreach (var (mat, amount) in ingredients) {
            if (!manager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, mat, amount).Success)
                missing.Add(mat.GuidHash.ToString());
        }
        ctx.Reply(missing.Count == 0
            ? $"Gave the ingredients for {weapon.DisplayName("en")}."
            : $"Inventory full, missing: {string.Join(", ", missing)}");
    }

    // Test helper: unlocks all research, all V Blood abilities, gives the Anvil's
    // building cost and the ingredients of a recipe.
    [Command("testkit", description: "Test helper: unlocks all research and V Bloods for you, gives the Anvil's building cost and a weapon's recipe ingredients: .armory testkit <id|pack:id>", adminOnly: true)]
    public void TestKit(ChatCommandContext ctx, string id) {
        if (!Plugin.Registry.TryGetByKey(id, out var weapon))
            throw ctx.Error($"Unknown weapon '{id}'. Use .armory list.");
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        // The unlocks go through the game's debug event system, acting as the sender's user and
        // character.
        var debug = world.GetExistingSystemManaged<DebugEventsSystem>();
        if (debug == null) throw ctx.Error("DebugEventsSystem not found");
        var from = new FromCharacter { User = ctx.Event.SenderUserEntity, Character = ctx.Event.SenderCharacterEntity };
        debug.UnlockAllResearch(from);
        debug.UnlockAllVBloods(from);
        var manager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        var em = world.EntityManager;
        var map = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var stacks = new List<(PrefabGUID, int)>();
        // If the anvil prefab name, its entity or its requirement buffer is not found, its
        // building cost is silently skipped and only the recipe ingredients are given.
        PrefabGUID anvilCard = default;
        if (map.TryGetPrefabGuidWithName("TM_CraftingStation_Anvil", ref anvilCard, false)
            && map.TryGetValue(anvilCard, out var anvil) && em.HasComponent<BlueprintRequirementBuffer>(anvil)) {
            var buffer = em.GetBuffer<BlueprintRequirementBuffer>(anvil);
            for (int i = 0; i < buffer.Length; i++) stacks.Add((buffer[i].PrefabGUID, buffer[i].Amount));
        }
        stacks.AddRange(RecipeInstaller.Ingredients(world, weapon));
        var missing = new List<string>();
        // Unlike give, amounts are not clamped here. Failed stacks are named through the prefab
        // map when possible, otherwise by hash.
        foreach (var (mat, amount) in stacks) {
            var result = manager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, mat, amount);
            if (!result.Success)
                missing.Add($"{amount}× {(map.TryGetName(mat, out var name) ? name : mat.GuidHash.ToString())}");
        }
        Plugin.Logger.LogInfo($"[{world.Name}] testkit for user {ctx.Event.User.CharacterName}: " +
            $"research and V Bloods unlocked, {stacks.Count} item stack(s) given");
        ctx.Reply(
            $"Unlocked all research and V Bloods. Gave the Anvil's building cost and the ingredients for {weapon.DisplayName("en")}." +
            (missing.Count > 0 ? $" Inventory full, missing: {string.Join(", ", missing)}" : ""));
    }

    /// <summary>
    /// The file name is built from the name argument. The reply shows only the file name, and any
    /// exception becomes a chat error carrying its message.
    /// </summary>
    [Command("dump", description: "Writes a table of game prefabs whose name matches a regex to plugins/Armory/dump-<name>.md: .armory dump <regex> [name]", adminOnly: true)]
    public void Dump(ChatCommandContext ctx, string pattern, string name = "command") {
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        try {
            var path = DataDump.Write(world, new[] { pattern }, "dump-" + name + ".md");
            ctx.Reply($"Written to {System.IO.Path.GetFileName(path)}.");
        } catch (Exception e) { throw ctx.Error($"Dump failed: {e.Message}"); }
    }

    /// <summary>
    /// The amount is clamped to at least one for both the add and the reply, so the two agree.
    /// </summary>
    [Command("giveitem", description: "Gives any game item by prefab name: .armory giveitem <prefab> [amount]", adminOnly: true)]
    public void GiveItem(ChatCommandContext ctx, string prefab, int amount = 1) {
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        var map = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        PrefabGUID guid = default;
        if (!map.TryGetPrefabGuidWithName(prefab, ref guid, false))
            throw ctx.Error($"Prefab '{prefab}' not found.");
        var manager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        if (!manager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, guid, Math.Max(1, amount)).Success)
            throw ctx.Error($"Could not add {prefab} (inventory full or not an item).");
        ctx.Reply($"Gave {Math.Max(1, amount)}× {prefab}.");
    }

    /// <summary>
    /// Matches one pack id case-insensitively, or every pack when given all. Any argument other
    /// than the word confirm, in any case, runs only a dry count.
    /// </summary>
    [Command("uninstall", description: "Before removing a pack: turns its items into their base items and removes its recipes, so the save loads without it. Without 'confirm' it only counts: .armory uninstall <pack-id|all> [confirm]", adminOnly: true)]
    public void Uninstall(ChatCommandContext ctx, string packId, string confirm = "") {
        var packs = Plugin.Registry.Packs.Where(p => packId.Equals("all", StringComparison.OrdinalIgnoreCase) ||
            p.Manifest.Id.Equals(packId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (packs.Count == 0) throw ctx.Error($"Unknown pack '{packId}'. Use .armory list.");
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        // Installation is triggered first, as in list, so the run sees the current install state.
        EnsureInstalled();
        bool apply = confirm.Equals("confirm", StringComparison.OrdinalIgnoreCase);
        var names = string.Join(", ", packs.Select(p => p.Manifest.Id));
        PackRemover.Report report;
        // On failure the full exception goes to the log and the sender is told not to remove the
        // pack.
        try { report = PackRemover.Run(world, packs, apply); }
        catch (Exception e) {
            Plugin.Logger.LogError($"[{world.Name}] uninstall {names} failed: {e}");
            throw ctx.Error("Uninstall failed, see the server log. Do not remove the pack yet.");
        }
        // Both dry and applied runs are logged with the sender's character name and the report.
        Plugin.Logger.LogInfo($"[{world.Name}] uninstall {names} ({(apply ? "applied" : "dry run")}) by {ctx.Event.User.CharacterName}: {report}");
        if (!apply) {
            ctx.Reply($"Dry run for {names}: {report}.\n" +
                $"Run <b>.armory uninstall {packId} confirm</b> to apply it. This cannot be undone.");
            return;
        }
        ctx.Reply($"Done for {names}: {report}.\n" +
            "Now let the server save (or wait for the autosave), shut it down, then remove the pack " +
            "from the server and all clients. Players should re-equip converted items.");
    }

    /// <summary>
    /// Rebuilds the shared registry before reporting, so every later command sees the re-read
    /// packs, but nothing is installed into the world. A packId that matches no pack also ends in
    /// the no-packs message.
    /// </summary>
    [Command("validate", description: "Re-reads all packs and reports problems: .armory validate [pack-id]", adminOnly: true)]
    public void Validate(ChatCommandContext ctx, string packId = null!) {
        Plugin.ReloadPacks();
        var sb = new StringBuilder();
        foreach (var pack in Plugin.Registry.Packs) {
            if (packId != null && !string.Equals(pack.Manifest.Id, packId, StringComparison.OrdinalIgnoreCase)) continue;
            sb.Append($"{pack.Manifest.Id}: {(pack.Problems.Count == 0 ? "<color=#6f6>ok</color>" : pack.Problems.Count + " problem(s)")}\n");
            foreach (var p in pack.Problems) sb.Append("  - ").Append(p).Append('\n');
        }
        if (sb.Length == 0) sb.Append("No packs found in ").Append(Plugin.PacksDirectory);
        ctx.Reply(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Weapons whose pack has problems are skipped and reported as failed. The rest go through
    /// TryInstall again so the re-read values are applied. The loop covers only Registry.Weapons,
    /// which holds one weapon per prefab hash.
    /// </summary>
    [Command("reload", description: "Re-reads pack values (stats, level, abilities, names) and applies them to installed weapons", adminOnly: true)]
    public void Reload(ChatCommandContext ctx) {
        var world = ServerWorld() ?? throw ctx.Error("Server world not found");
        Plugin.ReloadPacks();
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var gameData = world.GetExistingSystemManaged<GameDataSystem>();
        int ok = 0;
        var failed = new List<string>();
        foreach (var weapon in Plugin.Registry.Weapons) {
            if (weapon.Pack.Problems.Count > 0) { failed.Add(weapon.Key + " (pack problems)"); continue; }
            if (WeaponInstaller.TryInstall(world, prefabs, gameData, weapon, null, out var reason)) ok++;
            else failed.Add(weapon.Key + " (" + reason + ")");
        }
        ctx.Reply($"Reloaded {ok} weapon(s)." + (failed.Count > 0 ? " Failed: " + string.Join(", ", failed) : ""));
    }

    /// <summary>
    /// Works without a server world, reporting it as missing and skipping the system lines.
    /// </summary>
    [Command("status", description: "Shows which install triggers were reached and what is installed", adminOnly: true)]
    public void Status(ChatCommandContext ctx) {
        var world = ServerWorld();
        var sb = new StringBuilder();
        sb.Append($"Armory {MyPluginInfo.PLUGIN_VERSION}, {Plugin.Registry.Count} weapon(s), server world {(world == null ? "missing" : WeaponInstaller.IsInstalled(world) ? "installed" : "not installed")}\n");
        if (world != null) {
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            sb.Append($"PrefabCollectionSystem: {(prefabs == null ? "missing" : $"{prefabs._PrefabLookupMap.GuidToEntityMap.Count()} prefabs, GameDataInitialized={prefabs.GameDataInitialized}")}\n");
            var gameData = world.GetExistingSystemManaged<GameDataManager>();
            sb.Append($"GameDataManager: {(gameData == null ? "missing" : $"GameDataInitialized={gameData.GameDataInitialized}")}\n");
        }
        // TriggerLog is shared with InstallTriggers and locked while it is read. Entries print in
        // ascending order of their recorded time.
        lock (InstallTriggers.TriggerLog) {
            if (InstallTriggers.TriggerLog.Count == 0) sb.Append("No trigger reached yet.\n");
            foreach (var (trigger, time) in InstallTriggers.TriggerLog.OrderBy(k => k.Value))
                sb.Append($"{time} {trigger}\n");
        }
        foreach (var weapon in Plugin.Registry.Weapons)
            sb.Append($"{weapon.Key}: {(weapon.Installed ? "installed" : "not installed")}\n");
        ctx.Reply(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Does nothing without a server world or when already installed. The TryInstall result is
    /// ignored, so callers must read Installed themselves.
    /// </summary>
    private static void EnsureInstalled() {
        var world = ServerWorld();
        if (world != null && !WeaponInstaller.IsInstalled(world)) InstallTriggers.TryInstall(world, "command");
    }

    /// <summary>
    /// Scans all worlds for the one named Server and returns null when none exists; callers turn
    /// that into a chat error or a missing note.
    /// </summary>
    private static World? ServerWorld() {
        foreach (var w in World.s_AllWorlds) if (w.Name == "Server") return w;
        return null;
    }
}
