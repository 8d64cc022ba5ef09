using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;

namespace Armory.Core;

public sealed class PackLoader
{
    /// <summary>
    /// A pack id has 2 to 64 characters, starts with a lowercase letter or digit, and continues
    /// with lowercase letters, digits, '.' or '-'. For example "my-pack.v2" passes and "a" is too
    /// short.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9.-]{1,63}$", RegexOptions.Compiled);
    /// <summary>
    /// An item id has 1 to 64 characters and allows '_' but not '.'.
    /// </summary>
    private static readonly Regex WeaponIdPattern = new("^[a-z0-9][a-z0-9_-]{0,63}$", RegexOptions.Compiled);

    /// <summary>
    /// Shared by the manifest and the language files: comments and trailing commas are accepted,
    /// and property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ManualLogSource _log;

    /// <summary>False skips the check that the bundle file exists.</summary>
    private readonly bool _requireBundle;

    public PackLoader(ManualLogSource log, bool requireBundle = true)
    {
        _log = log;
        _requireBundle = requireBundle;
    }

    /// <summary>
    /// Reads and validates every pack folder. Folders that fail to parse are
    /// skipped and reported; the rest still load.
    /// </summary>
    public List<LoadedPack> LoadAll(string packsRoot)
    {
        var packs = new List<LoadedPack>();
        // A missing root is created and an empty list is returned, so a first run loads nothing
        // and raises no error.
        if (!Directory.Exists(packsRoot))
        {
            Directory.CreateDirectory(packsRoot);
            _log.LogInfo($"Created pack directory {packsRoot}");
            return packs;
        }

        // Ordinal name order fixes which of two colliding items is seen first, so the same item
        // keeps its GUID on every machine.
        foreach (var dir in Directory.GetDirectories(packsRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            var manifestPath = Path.Combine(dir, "pack.json");
            if (!File.Exists(manifestPath))
            {
                _log.LogWarning($"Skipping {Path.GetFileName(dir)}: no pack.json");
                continue;
            }

            var pack = LoadOne(dir, manifestPath);
            if (pack != null)
            {
                packs.Add(pack);
            }
        }

        // Weapon GUIDs are hashes; detect collisions instead of assuming none
        var claimed = new Dictionary<int, LoadedWeapon>();
        foreach (var weapon in packs.SelectMany(p => p.Weapons))
        {
            // A later item with an already claimed hash gets a problem on its own pack but stays
            // in that pack's Weapons list, and the first claimant is unaffected. Two folders with
            // the same pack id and item id always trigger this, because the hash comes from those
            // two ids.
            if (claimed.TryGetValue(weapon.GuidHash, out var other))
            {
                weapon.Pack.Problems.Add($"GUID collision between {weapon.Key} and {other.Key}; rename one weapon id");
                continue;
            }
            claimed[weapon.GuidHash] = weapon;
        }

        // Duplicate pack ids across folders would collide everywhere else
        foreach (var dup in packs.GroupBy(p => p.Manifest.Id).Where(g => g.Count() > 1))
        {
            foreach (var pack in dup)
            {
                pack.Problems.Add($"Pack id '{dup.Key}' is used by more than one folder");
            }
        }

        return packs;
    }

    public LoadedPack? LoadOne(string dir, string manifestPath)
    {
        PackManifest? manifest;
        // Any read or parse failure drops the folder with an error, and nothing is thrown to
        // LoadAll.
        try
        {
            manifest = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(manifestPath), JsonOptions);
        }
        catch (Exception ex)
        {
            _log.LogError($"{Path.GetFileName(dir)}/pack.json is not valid JSON: {ex.Message}");
            return null;
        }
        if (manifest == null)
        {
            _log.LogError($"{Path.GetFileName(dir)}/pack.json is empty");
            return null;
        }

        // Languages are loaded first because the en check and the per-item name check read them.
        var pack = new LoadedPack { Directory = dir, Manifest = manifest, Languages = LoadLanguages(dir) };

        if (manifest.Format != 1)
        {
            pack.Problems.Add($"Unsupported format {manifest.Format} (expected 1)");
        }
        if (!IdPattern.IsMatch(manifest.Id))
        {
            pack.Problems.Add($"Pack id '{manifest.Id}' is invalid (lowercase letters, digits, '.', '-')");
        }
        // The comparison is case-sensitive, so a folder named "MyPack" never matches, because a
        // valid id must be lowercase.
        if (manifest.Id != Path.GetFileName(dir))
        {
            pack.Problems.Add($"Folder name '{Path.GetFileName(dir)}' must equal pack id '{manifest.Id}'");
        }
        // Skipped when no bundle is named or when requireBundle is false. The path is relative to
        // the pack folder.
        if (_requireBundle && manifest.Bundle != null && !File.Exists(Path.Combine(dir, manifest.Bundle)))
        {
            pack.Problems.Add($"Bundle file '{manifest.Bundle}' not found");
        }
        if (!pack.Languages.ContainsKey("en"))
        {
            pack.Problems.Add("lang/en.json is missing (used as fallback)");
        }
        if (manifest.Weapons.Count == 0 && manifest.Armor.Count == 0)
        {
            pack.Problems.Add("No weapons or armor defined");
        }

        // One set spans weapons and armour, so a weapon and an armour piece in the same pack
        // cannot share an id, which would give them the same GUID.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (definition, isArmor) in manifest.Weapons.Select(d => (d, false))
            .Concat(manifest.Armor.Select(d => (d, true))))
        {
            // These armour checks run before the id checks, so they still report on an armour
            // entry that is skipped later.
            if (isArmor && definition.Abilities != null)
            {
                pack.Problems.Add($"{definition.Id}: armor cannot have 'abilities'");
            }
            if (isArmor && definition.Coating != null)
            {
                pack.Problems.Add($"{definition.Id}: armor cannot have a 'coating'");
            }
            // An invalid or repeated id skips the remaining checks, and the item is not added. For
            // a repeated id, the first entry is kept.
            if (!WeaponIdPattern.IsMatch(definition.Id))
            {
                pack.Problems.Add($"Weapon id '{definition.Id}' is invalid");
                continue;
            }
            if (!seenIds.Add(definition.Id))
            {
                pack.Problems.Add($"Weapon id '{definition.Id}' is duplicated");
                continue;
            }
            if (string.IsNullOrWhiteSpace(definition.Base))
            {
                pack.Problems.Add($"{definition.Id}: 'base' is required");
            }
            if (definition.Model == null)
            {
                pack.Problems.Add($"{definition.Id}: 'model' is required");
            }
            else
            {
                // A model is a single 'mesh' or an ordered 'meshes' list.
                // Either satisfies the required model, as do the detailed 'parts'.
                if (string.IsNullOrWhiteSpace(definition.Model.Mesh)
                    && (definition.Model.Meshes == null || definition.Model.Meshes.Count == 0)
                    && (definition.Model.Parts == null || definition.Model.Parts.Count == 0
                        || definition.Model.Parts.Any(part => string.IsNullOrWhiteSpace(part.Mesh))))
                {
                    // Reached when Mesh is blank, Meshes is null or empty, and Parts is null,
                    // empty or has a part without a mesh. For example, Parts [{mesh "a"}, {mesh
                    // ""}] with no Mesh is reported.
                    pack.Problems.Add($"{definition.Id}: model.mesh is required");
                }
                if (string.IsNullOrWhiteSpace(definition.Model.Albedo))
                {
                    pack.Problems.Add($"{definition.Id}: model.albedo is required");
                }
                // A model needs a bundle even when requireBundle is false, because that flag only
                // skips the file check.
                if (manifest.Bundle == null)
                {
                    pack.Problems.Add($"{definition.Id}: a model needs a 'bundle'");
                }
                // Omitted vectors pass. A vector that is given must have exactly 3 numbers, or 4
                // for the emission colour.
                CheckVector(pack, definition.Id, "model.offset", definition.Model.Offset, 3);
                CheckVector(pack, definition.Id, "model.rotation", definition.Model.Rotation, 3);
                CheckVector(pack, definition.Id, "model.emissionColor", definition.Model.EmissionColor, 4);
                if (definition.Model.Scale <= 0f)
                {
                    pack.Problems.Add($"{definition.Id}: model.scale must be > 0");
                }
            }
            if (string.IsNullOrWhiteSpace(definition.Icon))
            {
                pack.Problems.Add($"{definition.Id}: 'icon' is required");
            }
            if (definition.Stats != null)
            {
                foreach (var stat in definition.Stats)
                {
                    if (string.IsNullOrWhiteSpace(stat.Stat))
                    {
                        pack.Problems.Add($"{definition.Id}: stat without 'stat' name");
                    }
                }
            }
            if (definition.Abilities != null)
            {
                foreach (var slot in definition.Abilities.Keys)
                {
                    // Slot names must match exactly, so "Q" or "Primary" is reported.
                    if (slot is not ("primary" or "q" or "e"))
                    {
                        pack.Problems.Add($"{definition.Id}: unknown ability slot '{slot}' (primary, q, e)");
                    }
                }
            }
            // Null means no coating, while a present but blank string is reported.
            if (definition.Coating != null && string.IsNullOrWhiteSpace(definition.Coating))
            {
                pack.Problems.Add($"{definition.Id}: 'coating' is empty");
            }
            if (definition.Recipe != null)
            {
                // The comparison is case-sensitive, and an explicit JSON null also fails it.
                if (definition.Recipe.Unlock is not ("base" or "always" or "tech"))
                {
                    pack.Problems.Add($"{definition.Id}: recipe.unlock must be 'base', 'always' or 'tech'");
                }
                if (definition.Recipe.Unlock == "tech")
                {
                    if (definition.Recipe.Techs == null || definition.Recipe.Techs.Count == 0)
                    {
                        pack.Problems.Add($"{definition.Id}: recipe.unlock 'tech' needs recipe.techs");
                    }
                }
                // The pattern is false for null, so an omitted craft time passes, while 0 or a
                // negative value is reported.
                if (definition.Recipe.CraftTime is <= 0f)
                {
                    pack.Problems.Add($"{definition.Id}: recipe.craftTime must be > 0");
                }
                if (definition.Recipe.Requirements != null)
                {
                    if (definition.Recipe.Requirements.Count == 0)
                    {
                        pack.Problems.Add($"{definition.Id}: recipe.requirements is empty");
                    }
                    foreach (var ingredient in definition.Recipe.Requirements)
                    {
                        if (string.IsNullOrWhiteSpace(ingredient.Item))
                        {
                            pack.Problems.Add($"{definition.Id}: recipe requirement without 'item'");
                        }
                        // Each ingredient is checked on its own, so one with no item and an amount
                        // of 0 adds two problems.
                        if (ingredient.Amount <= 0)
                        {
                            pack.Problems.Add($"{definition.Id}: recipe requirement '{ingredient.Item}' needs amount > 0");
                        }
                    }
                }
            }
            // Only the English name is required here; other languages and descriptions are not
            // checked.
            if (pack.Localize("en", $"{definition.Id}.name") == null)
            {
                pack.Problems.Add($"{definition.Id}: lang/en.json lacks '{definition.Id}.name'");
            }

            // Items are added even when the checks above found problems, so Problems, not the
            // Weapons list, shows which items failed.
            pack.Weapons.Add(new LoadedWeapon
            {
                Pack = pack,
                Definition = definition,
                GuidHash = GuidHasher.WeaponGuid(manifest.Id, definition.Id),
                IsArmor = isArmor,
            });
        }

        foreach (var problem in pack.Problems)
        {
            _log.LogWarning($"[{manifest.Id}] {problem}");
        }
        // Weapons and armour share one list, so the counts split it by IsArmor.
        _log.LogInfo($"Pack {manifest.Id} {manifest.Version}: {pack.Weapons.Count(w => !w.IsArmor)} weapon(s), {pack.Weapons.Count(w => w.IsArmor)} armor piece(s), {pack.Problems.Count} problem(s)");
        return pack;
    }

    private static void CheckVector(LoadedPack pack, string id, string field, float[]? value, int length)
    {
        if (value != null && value.Length != length)
        {
            pack.Problems.Add($"{id}: {field} needs {length} numbers");
        }
    }

    private Dictionary<string, Dictionary<string, string>> LoadLanguages(string dir)
    {
        // Keys ignore case and are lowercased anyway, so "lang/DE.json" is stored under "de". A
        // missing lang folder gives an empty map.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var langDir = Path.Combine(dir, "lang");
        if (!Directory.Exists(langDir))
        {
            return result;
        }
        foreach (var file in Directory.GetFiles(langDir, "*.json"))
        {
            try
            {
                // Each file must be one flat object of string values. A file that fails to parse
                // is skipped with a warning while the other files still load, and a file holding
                // null is dropped without a message.
                var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file), JsonOptions);
                if (strings != null)
                {
                    result[Path.GetFileNameWithoutExtension(file).ToLowerInvariant()] = strings;
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning($"{Path.GetFileName(dir)}/lang/{Path.GetFileName(file)}: {ex.Message}");
            }
        }
        return result;
    }
}
