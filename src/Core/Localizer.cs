/*
 * Writes each registered item's name, and its description when one exists, into the game's
 * localized string table in the current language. The keys are hashed from pack id, item id and
 * field. Registered items are kept so that ReapplyAll can write them again after a language
 * change, or once the table exists.
 */
using Stunlock.Localization;

namespace Armory.Core;

public static class Localizer
{
    private static readonly List<LoadedWeapon> Registered = new();

    /// <summary>
    /// The key depends only on pack id, item id and field, so it is the same on every run.
    /// </summary>
    public static LocalizationKey Key(LoadedWeapon weapon, string field)
    {
        var (a, b, c, d) = GuidHasher.LocalizationGuid(weapon.Pack.Manifest.Id, weapon.Definition.Id, field);
        return new LocalizationKey(new Stunlock.Core.AssetGuid(a, b, c, d));
    }

    public static void Register(LoadedWeapon weapon)
    {
        // A weapon is listed only once, so ReapplyAll writes it once, but Apply still runs on
        // every call to Register.
        if (!Registered.Contains(weapon))
        {
            Registered.Add(weapon);
        }
        Apply(weapon);
    }

    /// <summary>Call after a language switch to write the strings in the new language.</summary>
    public static void ReapplyAll()
    {
        foreach (var weapon in Registered)
        {
            Apply(weapon);
        }
    }

    private static void Apply(LoadedWeapon weapon)
    {
        var table = Stunlock.Localization.Localization._LocalizedStrings;
        // If the table does not exist yet, nothing is written, but the weapon stays registered and
        // a later ReapplyAll writes it.
        if (table == null)
        {
            return; // game not initialized yet
        }

        var lang = CurrentLanguageCode();
        table[Key(weapon, "name").Key] = weapon.DisplayName(lang);
        var description = weapon.Description(lang);
        // A null description leaves any existing description entry untouched.
        if (description != null)
        {
            table[Key(weapon, "description").Key] = description;
        }
    }

    /// <summary>
    /// Localization.CurrentLanguage is an English display name ("German").
    /// Pack language files use codes ("de"). Unknown two-letter names pass
    /// through; other unknown names fall back to "en".
    /// </summary>
    private static string CurrentLanguageCode()
    {
        var current = Stunlock.Localization.Localization.CurrentLanguage ?? "English";
        // Matching ignores case. "German" gives "de", "EN" gives "en" through the two-letter
        // fallback, and a longer unknown name gives "en".
        return current.ToLowerInvariant() switch
        {
            "german" or "deutsch" => "de",
            "french" => "fr",
            "spanish" or "spanish (spain)" or "latin american spanish" => "es",
            "italian" => "it",
            "portuguese" or "brazilian portuguese" => "pt",
            "russian" => "ru",
            "polish" => "pl",
            "turkish" => "tr",
            "hungarian" => "hu",
            "japanese" => "ja",
            "korean" => "ko",
            "simplified chinese" or "chinese simplified" => "zh",
            "traditional chinese" or "chinese traditional" => "zh-tw",
            "ukrainian" => "uk",
            "thai" => "th",
            "vietnamese" => "vi",
            "czech" => "cs",
            _ => current.Length == 2 ? current.ToLowerInvariant() : "en",
        };
    }
}
