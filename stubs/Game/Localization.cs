/*
 * Stand-in for the game's localization (Stunlock.Localization): the string table keyed by asset
 * GUID that the game fills with its own texts in the current language. The texts themselves come
 * from the stand-in's game data (English and German).
 */
using Stunlock.Core;

namespace Stunlock.Localization
{
    /// <summary>Points at one text of the string table.</summary>
    public struct LocalizationKey
    {
        public LocalizationKey(AssetGuid key) => Key = key;

        public AssetGuid Key { get; }
    }

    public static class Localization
    {
        /// <summary>The texts of the current language; null until the game loads its strings.</summary>
        public static Il2CppSystem.Collections.Generic.Dictionary<AssetGuid, string> _LocalizedStrings;

        /// <summary>The language's English display name, e.g. "German".</summary>
        public static string CurrentLanguage;

        /// <summary>
        /// Switches the language: the table is refilled with the game's own texts in that language
        /// (English when the game has none in it), so any other entry is gone afterwards.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LoadLocalization(string language)
        {
            CurrentLanguage = language;
            bool german = string.Equals(language, "German", StringComparison.OrdinalIgnoreCase);
            var table = _LocalizedStrings ?? new Il2CppSystem.Collections.Generic.Dictionary<AssetGuid, string>();
            table.Clear();
            foreach (var (key, english, germanText) in ProjectM.GameData.Texts())
            {
                table[key] = german && germanText != null ? germanText : english;
            }
            _LocalizedStrings = table;
        }

        /// <summary>The text the game shows for a key, or null when the table has none.</summary>
        internal static string Text(LocalizationKey key) =>
            _LocalizedStrings != null && _LocalizedStrings.TryGetValue(key.Key, out var text) ? text : null;
    }
}
