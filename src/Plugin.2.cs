/*
 * Boots the plugin. It binds the config entries and loads asset bundles and weapon packs into
 * shared static holders. It can also log a data dump. Then it applies every Harmony patch in the
 * assembly unless the plugin is disabled. The chat commands read Registry and Library. ReloadPacks
 * rebuilds the registry in place, so commands can call it again later. Logger and the config
 * entries stay unset until Load runs.
 */
using System;
using System.IO;
using System.Linq;
using Armory.Assets;
using Armory.Commands;
using Armory.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyX = HarmonyLib.Harmony;

namespace Armory {
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("gg.deca.VampireCommandFramework")]
    public class Plugin : BasePlugin {
        public static ManualLogSource Logger { get; private set; } = null!;
        public static ConfigEntry<bool> Enabled { get; private set; } = null!;
        public static ConfigEntry<bool> VerboseLogging { get; private set; } = null!;
        public static ConfigEntry<string> PacksPath { get; private set; } = null!;

        /// <summary>
        /// Always the default folder under the BepInEx config path; it does not read PacksPath.
        /// </summary>
        public static string PacksDirectory => Path.Combine(Paths.ConfigPath, "Armory", "packs");
        public static WeaponRegistry Registry { get; } = new();
        public static AssetLibrary Library { get; } = new();

        public override void Load() {
            Logger = base.Log;
            Enabled = Config.Bind("General", "Enabled", true, "Master switch");
            VerboseLogging = Config.Bind("General", "VerboseLogging", false, "Log every installed/skipped weapon");
            PacksPath = Config.Bind("Paths", "PacksPath", "",
                "Optional pack file or folder path. Empty means BepInEx\\config\\Armory\\packs.");

            // Load asset bundles and pack values first: even when the patches cannot
            // be applied (network servers), the weapons are visible and the reason
            // shows up in .armory list and .armory validate.
            Library.Load(Logger);
            // ReloadPacks reads VerboseLogging, so it must come after the Bind calls above.
            ReloadPacks();
            CaptureDataDump();
            // This runs before the Enabled check, so the default packs folder exists even when the
            // plugin is disabled.
            Directory.CreateDirectory(PacksDirectory);

            if (!Enabled.Value) {
                Logger.LogWarning("Armory is disabled in the config, nothing patched.");
                return;
            }
            try {
                var harmony = new HarmonyX(MyPluginInfo.PLUGIN_GUID);
                harmony.PatchAll(typeof(Plugin).Assembly);
                int count = harmony.GetPatchedMethods().Count();
                Logger.LogInfo($"Armory {MyPluginInfo.PLUGIN_VERSION}: {count} patch(es) applied.");
            } catch (Exception ex) {
                Logger.LogError($"Patching Armory failed: {ex}");
            }
        }

        public override bool Unload() {
            // Removes the chat commands this assembly registered; returning true reports the
            // unload as allowed.
            VampireCommandFramework.CommandRegistry.UnregisterAssembly();
            return true;
        }

        public static void ReloadPacks() {
            var packs = PackLoader.LoadAll(VerboseLogging.Value ? Logger : null);
            Registry.Replace(packs);
            // The weapon total counts distinct prefab hashes, so weapons dropped as duplicates in
            // Replace are not included.
            Logger.LogInfo($"Loaded {packs.Count} pack(s), {Registry.Count} weapon(s) total.");
        }

        private static void CaptureDataDump() {
            if (!Core.DataDump.WantsDump()) return;
            // The capture is queued to the main thread and any exception is only logged, so a
            // failed dump never stops loading.
            Events.OnMainThread(() => {
                try { Logger.LogInfo(Core.DataDump.Capture()); } catch (Exception ex) { Logger.LogError($"Armory data dump failed: {ex}"); }
            });
        }
    }
}
