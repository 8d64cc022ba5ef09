/*
 * Ties a weapon or armour definition to the pack it was loaded from. It builds a pack-qualified
 * key, translated texts through the pack's Localize, and a prefab name made from both ids.
 */
namespace Armory.Core;

public sealed class LoadedWeapon
{
    public LoadedPack Pack { get; init; } = null!;
    public WeaponDefinition Definition { get; init; } = null!;
    public int GuidHash { get; init; }
    public bool IsArmor { get; init; }
    /// <summary>
    /// Pack id "steel" and definition id "axe" give "steel:axe".
    /// </summary>
    public string Key => Pack.Manifest.Id + ":" + Definition.Id;

    /// <summary>
    /// Localize tries the requested language and then English; if both miss, the bare definition id
    /// is shown.
    /// </summary>
    public string DisplayName(string language) =>
        Pack.Localize(language, Definition.Id + ".name") ?? Definition.Id;

    public string? Description(string language) =>
        Pack.Localize(language, Definition.Id + ".description");

    /// <summary>
    /// Pack "my-pack" and id "fire sword" on a weapon give "Item_Weapon_Armory_my_pack_fire_sword".
    /// </summary>
    public string PrefabName => (IsArmor ? "Item_Armor_Armory_" : "Item_Weapon_Armory_") + Sanitize(Pack.Manifest.Id) + "_" + Sanitize(Definition.Id);

    // The prefab in the game this item was copied from.
    public int BaseGuidHash { get; set; }

    // In the game right now.
    public bool Installed { get; set; }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_'.
    /// </summary>
    private static string Sanitize(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}
