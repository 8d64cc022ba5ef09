/*
 * The client's view of the packs' asset bundles. Each pack's bundle is loaded once, on first use,
 * and its meshes, textures, sprites and skinned meshes' bone names are looked up by name.
 * DecorateItemData gives a pack item's display data the pack's icon and description.
 */
using Armory.Core;
using ProjectM;
using UnityEngine;

namespace Armory.Client;

internal static class ClientAssets
{
    /// <summary>Loaded bundles by file path; a bundle that failed to load is kept as null.</summary>
    private static readonly Dictionary<string, AssetBundle> Bundles = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureLoaded(WeaponRegistry registry)
    {
        foreach (LoadedPack pack in registry.Packs) Bundle(pack);
    }

    private static AssetBundle Bundle(LoadedPack pack)
    {
        string path = pack.BundlePath;
        if (path == null) return null;
        if (Bundles.TryGetValue(path, out AssetBundle bundle)) return bundle;

        bundle = AssetBundle.LoadFromFile(path);
        Bundles[path] = bundle;
        if (bundle is null) Plugin.Logger.LogError($"[{pack.Manifest.Id}] bundle '{pack.Manifest.Bundle}' could not be loaded");
        else Plugin.Debug($"[{pack.Manifest.Id}] bundle '{pack.Manifest.Bundle}' loaded");
        return bundle;
    }

    public static Mesh Mesh(LoadedWeapon weapon, string name) =>
        string.IsNullOrEmpty(name) ? null : Bundle(weapon.Pack)?.LoadAsset<Mesh>(name);

    public static Texture2D Texture(LoadedWeapon weapon, string name) =>
        string.IsNullOrEmpty(name) ? null : Bundle(weapon.Pack)?.LoadAsset<Texture2D>(name);

    /// <summary>Bone names of the bundle's skinned renderer that draws the mesh, in bone index order; null when none does.</summary>
    public static string[] SkinBones(LoadedWeapon weapon, string meshName)
    {
        AssetBundle bundle = Bundle(weapon.Pack);
        if (bundle is null || string.IsNullOrEmpty(meshName)) return null;
        foreach (GameObject asset in bundle.LoadAllAssets<GameObject>())
            foreach (SkinnedMeshRenderer renderer in asset.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh is not null && renderer.sharedMesh.name == meshName)
                    return renderer.bones.Select(bone => bone is null ? "" : bone.name).ToArray();
        return null;
    }

    /// <summary>The icon sprite named by the item's icon and, when the pack describes the item, the description key Localizer writes.</summary>
    public static ManagedItemData DecorateItemData(LoadedWeapon weapon, ManagedItemData data)
    {
        Sprite icon = Bundle(weapon.Pack)?.LoadAsset<Sprite>(weapon.Definition.Icon);
        if (icon is not null) data.Icon = icon;
        else Plugin.Logger.LogWarning($"{weapon.Key}: icon '{weapon.Definition.Icon}' not found in bundle, keeping the base icon");
        if (weapon.Description("en") != null) data.Description = Localizer.Key(weapon, "description");
        return data;
    }
}
