/*
 * Runs once per frame after Load added it. Every frame it gives each world that is not installed
 * yet another install try, and keeps the installed server world's coatings and recipes in sync.
 * On the client with ModelHotReload on it also looks at the packs' pack.json files every 2 s and,
 * when one changed, re-reads the packs and drops the built models so the next equip rebuilds them.
 */
using Armory.Core;
using Armory.Patches;
using UnityEngine;
using World = Unity.Entities.World;

namespace Armory.Client;

public class ArmoryTicker : MonoBehaviour
{
    /// <summary>Last write time of each pack.json seen, by path.</summary>
    private readonly Dictionary<string, DateTime> _packFiles = new();
    private DateTime _nextPackCheck;

    private void Update()
    {
        InstallTriggers.EnsureAllWorlds("ArmoryTicker");

        foreach (World world in World.s_AllWorlds)
        {
            if (world == null || !world.IsCreated || !Side.IsServerWorld(world) || !WeaponInstaller.IsInstalled(world)) continue;
            CoatingInstaller.Sync(world);
            RecipeInstaller.Sync(world);
        }

        if (!Side.IsClient || !Plugin.ModelHotReload || DateTime.Now < _nextPackCheck) return;
        _nextPackCheck = DateTime.Now.AddSeconds(2);
        if (!PackFilesChanged()) return;
        Plugin.ReloadPacks();
        ModelFactory.InvalidateAll();
        Plugin.Logger.LogInfo("pack.json changed: packs re-read, models rebuild on the next equip");
    }

    /// <summary>
    /// True when a loaded pack's pack.json has another write time than last seen. The first look at
    /// a file only records it.
    /// </summary>
    private bool PackFilesChanged()
    {
        bool changed = false;
        foreach (LoadedPack pack in Plugin.Registry.Packs)
        {
            string path = Path.Combine(pack.Directory, "pack.json");
            DateTime written = File.GetLastWriteTimeUtc(path);
            if (_packFiles.TryGetValue(path, out DateTime seen) && seen != written) changed = true;
            _packFiles[path] = written;
        }
        return changed;
    }
}
