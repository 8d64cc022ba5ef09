/*
 * The rules the server jobs rest on: pack checks, GUID hashing and collisions and ambiguous ids
 * (in-process, on the mod's own classes), and stat replacement and recipe setup errors (through
 * the stand-in server).
 */
using Armory.Core;
using BepInEx.Logging;

namespace Armory.Tests;

/// <summary>
/// Splits its checks in two: pack validation, GUID hashing and id lookup call PackLoader,
/// GuidHasher and WeaponRegistry directly, while stat and recipe behaviour is read from the output
/// of a full host run through GameFolder.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// One logger serves every PackLoader built here; the assertions read problems from
    /// LoadedPack.Problems or host output, never from this log.
    /// </summary>
    private static readonly ManualLogSource Log = new("RuleTests");

    [Fact]
    public void PackChecksReportEveryProblemAndSkipBadIds()
    {
        // The folder is named bad-pack, which differs from the manifest id 'Bad', so the
        // folder-name rule fires; no lang folder is written, so the en.json checks fail too.
        string dir = Path.Combine(Directory.CreateTempSubdirectory("armory-pack-").FullName, "bad-pack");
        Directory.CreateDirectory(dir);
        // One manifest carries many faults at once: format 2, an uppercase id, empty base, mesh
        // and albedo, a two-number offset, zero scale, a blank coating, slot 'Q', a tech unlock
        // without techs, zero craft time and amount, a repeated id, a dotted id, and armor with
        // abilities and a coating. The // comment and trailing commas must parse, or none of these
        // checks would run.
        File.WriteAllText(Path.Combine(dir, "pack.json"), """
            { "format": 2, "id": "Bad", // comments and trailing commas are accepted
              "weapons": [
                { "id": "x", "base": "", "model": { "albedo": "", "parts": [ { "mesh": "" } ], "offset": [1, 2], "scale": 0 },
                  "coating": " ", "abilities": { "Q": "AB" },
                  "recipe": { "unlock": "tech", "craftTime": 0, "requirements": [ { "item": "", "amount": 0 } ] } },
                { "id": "x", "base": "b" },
                { "id": "Not.Valid", "base": "b" },
              ],
              "armor": [ { "id": "y", "base": "b", "abilities": {}, "coating": "Solar" } ] }
            """);

        // LoadOne records problems on the returned pack instead of stopping at the first one,
        // which is what lets a single call yield the whole list below.
        LoadedPack pack = new PackLoader(Log).LoadOne(dir, Path.Combine(dir, "pack.json"));

        // Order is not checked and Problems may hold more entries; each string must only appear
        // verbatim.
        string[] expected =
        {
            "Unsupported format 2 (expected 1)", "Pack id 'Bad' is invalid (lowercase letters, digits, '.', '-')",
            "Folder name 'bad-pack' must equal pack id 'Bad'", "lang/en.json is missing (used as fallback)",
            "x: 'base' is required", "x: model.mesh is required", "x: model.albedo is required", "x: a model needs a 'bundle'",
            "x: model.offset needs 3 numbers", "x: model.scale must be > 0", "x: 'icon' is required",
            "x: unknown ability slot 'Q' (primary, q, e)", "x: 'coating' is empty", "x: recipe.unlock 'tech' needs recipe.techs",
            "x: recipe.craftTime must be > 0", "x: recipe requirement without 'item'", "x: recipe requirement '' needs amount > 0",
            "x: lang/en.json lacks 'x.name'", "Weapon id 'x' is duplicated", "Weapon id 'Not.Valid' is invalid",
            "y: armor cannot have 'abilities'", "y: armor cannot have a 'coating'", "y: 'model' is required",
        };
        foreach (string problem in expected) Assert.Contains(problem, pack.Problems);
        // The first 'x' is kept despite its many faults, while the repeated 'x' and the invalid
        // 'Not.Valid' are dropped, so only x and y remain.
        Assert.Equal(new[] { "x", "y" }, pack.Weapons.Select(w => w.Definition.Id));
        // Armor lands in the same Weapons list and is told apart by IsArmor; index 1 is 'y' from
        // the armor array.
        Assert.True(pack.Weapons[1].IsArmor);
    }

    [Fact]
    public void GuidsAreStableNegativeHashesAndCollisionsAreReported()
    {
        // A fixed number pins the hash, so a pack and weapon id give the same GUID in every run.
        Assert.Equal(-185798669, GuidHasher.WeaponGuid("demo", "flame-sword"));
        // Text after '#' is part of the hash input, so a derived entry gets a GUID of its own.
        Assert.NotEqual(GuidHasher.WeaponGuid("demo", "flame-sword"), GuidHasher.WeaponGuid("demo", "flame-sword#buff"));
        // Each of 500 generated ids must hash below zero and to something other than int.MinValue.
        Assert.All(Enumerable.Range(0, 500).Select(i => GuidHasher.WeaponGuid("p", "w" + i)), g => Assert.True(g < 0 && g != int.MinValue));
        // The field name is hashed too, so one item's name and description keys differ.
        Assert.NotEqual(GuidHasher.LocalizationGuid("demo", "crown", "name"), GuidHasher.LocalizationGuid("demo", "crown", "description"));

        // Two folders with the same pack id give the same item GUIDs.
        string root = Directory.CreateTempSubdirectory("armory-packs-").FullName;
        // Both copies keep pack id 'demo' although their folders differ, so each weapon hashes
        // identically in both.
        GameFolder.CopyDemoPack(Path.Combine(root, "demo"));
        GameFolder.CopyDemoPack(Path.Combine(root, "demo-copy"));
        List<LoadedPack> packs = new PackLoader(Log, requireBundle: false).LoadAll(root);

        // The indexing relies on the 'demo' folder loading before 'demo-copy': the collision is
        // charged only to the later pack, while the shared pack id is reported on the first.
        Assert.DoesNotContain(packs[0].Problems, problem => problem.StartsWith("GUID collision"));
        Assert.Contains("GUID collision between demo:flame-sword and demo:flame-sword; rename one weapon id", packs[1].Problems);
        Assert.Contains("Pack id 'demo' is used by more than one folder", packs[0].Problems);
    }

    [Fact]
    public void AnIdInTwoPacksNeedsItsPackName()
    {
        string root = Directory.CreateTempSubdirectory("armory-packs-").FullName;
        GameFolder.CopyDemoPack(Path.Combine(root, "demo"));
        GameFolder.CopyDemoPack(Path.Combine(root, "other"));
        string manifest = Path.Combine(root, "other", "pack.json");
        // Only the manifest id changes, so every item id now exists in two packs.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"id\": \"demo\"", "\"id\": \"other\""));
        var registry = new WeaponRegistry();

        registry.Replace(new PackLoader(Log).LoadAll(root));

        // Eight entries means both packs' four items are kept, under separate keys.
        Assert.Equal(8, registry.Count);
        // A bare id found in two packs resolves to neither of them.
        Assert.False(registry.TryGetByKey("crown", out _));
        // The pack-qualified key ignores case: 'OTHER:Crown' finds the crown of pack 'other'.
        Assert.True(registry.TryGetByKey("OTHER:Crown", out LoadedWeapon crown));
        Assert.Equal("other", crown.Pack.Manifest.Id);
    }

    [Fact]
    public void StatsReplaceOnlyTheirOwnTypeAndOddValuesAreReported()
    {
        using var game = new GameFolder();
        // The first weapon's stats become a replace of PhysicalPower, an unknown stat, a lowercase
        // name in Multiply mode below 1, and an unknown mode.
        game.EditPack(pack => pack["weapons"][0]["stats"] = System.Text.Json.Nodes.JsonNode.Parse("""
            [ { "stat": "PhysicalPower", "value": 25, "replace": true }, { "stat": "Bogus", "value": 1, "replace": true },
              { "stat": "maxhealth", "value": 0.2, "mode": "Multiply" }, { "stat": "SpellPower", "value": 3, "mode": "odd" } ]
            """));

        // The first dump argument is a regular expression and the second names the file, here
        // dump-clones.md, which Row reads below.
        string output = game.Run(false, ".armory dump ^- clones");

        Assert.Contains("demo:flame-sword: unknown stat 'Bogus'", output);
        // A multiplier below 1 is kept and only warned about, since 0.2 shrinks the stat to a
        // fifth.
        Assert.Contains("demo:flame-sword: maxhealth Multiply 0.2 multiplies the stat by 0.2 (use 1.05 for +5 %)", output);
        // The row is picked by its "| 30 | 1500 |" columns; PrimaryAttackSpeed +0.1 survives
        // because replace only drops its own stat, 'maxhealth' shows as MaxHealth, and the unknown
        // mode 'odd' ends up as a plain +3.
        Assert.Contains("| PrimaryAttackSpeed +0.1, PhysicalPower +25, MaxHealth Multiply 0.2, SpellPower +3 |", ServerJobTests.Row(game, "dump-clones.md", "| 30 | 1500 |"));
    }

    [Fact]
    public void RecipeSetupErrorsLeaveTheItemInstalled()
    {
        using var game = new GameFolder();
        game.EditPack(pack =>
        {
            // Item_Ingredient_Plank exists in the game but as an item, so it fails as a base
            // recipe.
            pack["weapons"][0]["recipe"]["baseRecipe"] = "Item_Ingredient_Plank";
            pack["weapons"][1]["recipe"]["techs"][0] = "Tech_Nope";
            // An ingredient naming no known item, with no amount given.
            pack["armor"][0]["recipe"]["requirements"] = System.Text.Json.Nodes.JsonNode.Parse("""[ { "item": "Nope" } ]""");
        });

        // No steps: the startup output alone carries the install messages.
        string output = game.Run(false);

        Assert.Contains("[Server] demo:flame-sword: recipe not installed: recipe.baseRecipe 'Item_Ingredient_Plank' is not a recipe", output);
        Assert.Contains("[Server] demo:war-axe: recipe not installed: recipe tech 'Tech_Nope' not found", output);
        Assert.Contains("[Server] demo:plate-chest: recipe not installed: recipe ingredient 'Nope' not found", output);
        // All four items still install: a recipe error costs only the recipe.
        Assert.Contains("[Server] Installed 4/4 weapon(s)", output);
    }
}
