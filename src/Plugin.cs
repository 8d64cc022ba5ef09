/*
 * Loads weapon packs at startup, patches the game with Harmony, adds the self-check ticker and
 * registers chat commands when VampireCommandFramework is present. Load reads the config, sets the
 * plugin and pack folders and fills the shared Registry through ReloadPacks before any patch is
 * applied. ReloadPacks reads the packs folder first, then scans the other plugin folders and keeps
 * only packs whose id is not loaded yet. Side tells server and client apart by the product name,
 * and tells worlds apart by the world name.
 */
using System;
using System.IO;
using System.Linq;
using Armory.Core;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Unity.Entities;
using HarmonyLib;

namespace Armory;

[BepInPlugin("Armory", MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("gg.deca.VampireCommandFramework", BepInDependency.DependencyFlags.SoftDependency)]
public partial class Plugin : BasePlugin
{
    public static Plugin? Instance { get; private set; } = null!;
    public static ManualLogSource Logger { get; private set; } = null!;
    /// <summary>
    /// Created once and never reassigned; ReloadPacks replaces its contents, so code holding this
    /// reference sees the new packs.
    /// </summary>
    public static WeaponRegistry Registry { get; } = new();
    public static string PluginDirectory { get; private set; } = "";
    public static string PacksDirectory { get; private set; } = "";

    /// <summary>Diagnostic log off by default: self-check loop, item table, model details.</summary>
    public static bool Verbose { get; private set; }
    /// <summary>Client-only: re-reads pack.json while the game is running.</summary>
    public static bool ModelHotReload { get; private set; }

    private HarmonyLib.Harmony? _harmony;

    /// <summary>Debug-level line: hidden in the log unless Verbose is on.</summary>
    public static void Debug(string message)
    {
        // With Verbose on, debug lines are raised to info level so they show in the default log.
        if (Verbose) Logger.LogInfo(message);
        else Logger.LogDebug(message);
    }

    public override void Load()
    {
        Instance = this;
        Logger = Log;

        // Both settings are read once here, so a change in the config file takes effect only on
        // the next load.
        Verbose = Config.Bind("Debug", "VerboseLogging", false,
            "Write diagnostic details to the log: install self-check, item table state, model, material and skeleton details. Turn on when reporting a bug.").Value;
        ModelHotReload = Config.Bind("PackAuthoring", "ModelHotReload", false,
            "Client: re-read pack.json every 2 s when it changes and apply the model values (offset, rotation, scale, textures). Re-equip the item to see the change. For pack authors.").Value;
        Enabled = Config.Bind("General", "Enabled", true, "Master switch");
        PluginDirectory = Path.Combine(Paths.PluginPath, "Armory");
        PacksDirectory = Path.Combine(PluginDirectory, "packs");
        // Packs are loaded before Harmony patches are applied, so the registry is already filled
        // when the first install trigger fires.
        ReloadPacks();

        if (!Enabled.Value)
        {
            Logger.LogWarning("Armory is disabled in the config, nothing patched.");
            return;
        }

        _harmony = new HarmonyLib.Harmony("Armory");
        // PatchAll applies every HarmonyPatch class in this assembly, including the install
        // triggers and data patches.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        if (Side.IsServer) Logger.LogInfo("Armory running on the server");
        if (Side.IsClient) Logger.LogInfo("Armory running on the client");

        try
        {
            // If the ticker cannot be added, only a warning is logged and the rest of Load still
            // runs.
            AddComponent<Client.ArmoryTicker>();
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Self-check ticker not available: {ex.Message}");
        }
        // VampireCommandFramework is a soft dependency, so its types are touched only after
        // confirming that the plugin is loaded.
        if (IsVcfLoaded())
        {
            VampireCommandFramework.CommandRegistry.RegisterAll();
        }
        else Logger.LogWarning("VampireCommandFramework not found, chat commands disabled");

        Logger.LogInfo($"Armory {MyPluginInfo.PLUGIN_VERSION} loaded: {Registry.Count} weapon(s) " +
            $"from {Registry.Packs.Count} pack(s), fingerprint {Registry.Fingerprint()}");
    }

    public override bool Unload()
    {
        if (IsVcfLoaded())
            VampireCommandFramework.CommandRegistry.UnregisterAssembly();
        // The null check covers the case where Load never reached the point of creating the
        // Harmony instance.
        _harmony?.UnpatchSelf();
        return true;
    }

    /// <summary>Loads packs from packs/ and from legacy Plugins pack folders.</summary>
    public static void ReloadPacks()
    {
        var loader = new PackLoader(Logger, Side.IsClient);
        var packs = loader.LoadAll(PacksDirectory);

        // Legacy location: packs dropped into Plugins/.
        foreach (string dir in Directory.GetDirectories(Paths.PluginPath))
        {
            // The plugin's own folder is skipped because its packs subfolder has already been read
            // by LoadAll above.
            if (Path.GetFileName(dir).Equals("Armory", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (string pack in EnumeratePackDirs(dir))
            {
                var loaded = loader.LoadOne(pack, Path.Combine(pack, "pack.json"));
                // First copy of an id wins: a pack in packs/ beats a legacy copy with the same id,
                // and among legacy folders the first one enumerated wins.
                if (loaded != null && packs.All(p => p.Manifest.Id != loaded.Manifest.Id)) packs.Add(loaded);
            }
        }
        // The registry is replaced once with the complete list, not pack by pack.
        Registry.Replace(packs);
    }

    // A Plugins folder may itself be a pack, or hold pack folders one level down.
    private static System.Collections.Generic.IEnumerable<string> EnumeratePackDirs(string pluginDir)
    {
        // For example, Plugins/Foo/pack.json yields Foo and Plugins/Foo/Bar/pack.json yields
        // Foo/Bar; both can be yielded, and deeper folders are not searched.
        if (File.Exists(Path.Combine(pluginDir, "pack.json"))) yield return pluginDir;
        foreach (string sub in Directory.GetDirectories(pluginDir))
            if (File.Exists(Path.Combine(sub, "pack.json"))) yield return sub;
    }

    private static bool IsVcfLoaded() =>
        IL2CPPChainloader.Instance.Plugins.ContainsKey("gg.deca.VampireCommandFramework");
}

public static class Side
{
    /// <summary>
    /// Filled on first read of IsServer and reused afterwards.
    /// </summary>
    private static bool? _isServer;

    /// <summary>True on the dedicated server process, false on the game client.</summary>
    public static bool IsServer => _isServer ??=
        UnityEngine.Application.productName.Contains("Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike IsServer, this tells worlds apart inside one process, by the world's name alone.
    /// </summary>
    public static bool IsServerWorld(World world) => world.Name == "Server";
    public static bool IsClient => !IsServer;
}
