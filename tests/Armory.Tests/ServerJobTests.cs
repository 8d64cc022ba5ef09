/*
 * The server jobs, one test each, run as the README runs them: the built plug-in loaded by the
 * stand-in dedicated server, with chat commands and game events on standard input.
 */
using System.Text.Json.Nodes;

namespace Armory.Tests;

/// <summary>
/// Each test builds a GameFolder with the demo pack, whose four items (flame-sword, war-axe, crown,
/// plate-chest) the assertions name, feeds chat commands and '!' host commands to Run, and checks
/// the printed text or files written into the plug-in folder.
/// </summary>
public class ServerJobTests
{
    [Fact]
    public void LoadWritesTheConfigAndReadsLegacyPackFolders()
    {
        using var game = new GameFolder();
        // BepInEx/plugins, the parent of the Armory folder; legacy pack folders sit directly
        // beneath it.
        string plugins = Path.GetDirectoryName(game.PluginDir);
        // A legacy copy of demo loses to the one in packs/; a legacy pack of its own loads.
        GameFolder.CopyDemoPack(Path.Combine(plugins, "Old", "demo"));
        // EditPack joins the id onto packs/, so '../../Old/demo' reaches plugins/Old/demo; version
        // 9.9.9 marks that copy so its absence from the list proves packs/demo won.
        game.EditPack(pack => pack["version"] = "9.9.9", Path.Combine("..", "..", "Old", "demo"));
        GameFolder.CopyDemoPack(Path.Combine(plugins, "extra"));
        // The second legacy copy is given id 'extra' to match its folder name.
        game.EditPack(pack => pack["id"] = "extra", Path.Combine("..", "..", "extra"));

        string output = game.Run(false, ".armory list");

        // Eight items from two packs: packs/demo plus the legacy 'extra'; the legacy demo adds
        // nothing.
        Assert.Contains("Armory 0.2.1 loaded: 8 weapon(s) from 2 pack(s), fingerprint ", output);
        Assert.Contains("(demo 1.0.0)", output);
        Assert.DoesNotContain("(demo 9.9.9)", output);
        Assert.Contains("[Server] Installed 8/8 weapon(s)", output);
        // The config file is created with defaults on load, although the test wrote none.
        string config = File.ReadAllText(game.ConfigFile);
        Assert.Contains("VerboseLogging = false", config);
        Assert.Contains("ModelHotReload = false", config);
        Assert.Contains("Enabled = true", config);
    }

    [Fact]
    public void DisabledPluginPatchesNothing()
    {
        using var game = new GameFolder();
        // Written before Run, so the plug-in reads Enabled = false when it starts.
        game.WriteConfig("[General]\nEnabled = false\n");

        string output = game.Run(false, ".armory list");

        Assert.Contains("Armory is disabled in the config, nothing patched.", output);
        Assert.DoesNotContain("Installed", output);
        // With the plug-in off its commands are never registered, so the command framework itself
        // answers.
        Assert.Contains("[vcf] Command not found", output);
    }

    [Fact]
    public void ProblemsAreListedAndTheirPackIsNotInstalled()
    {
        using var game = new GameFolder();
        // A second copy under packs/broken, renamed to 'broken' below so folder and id agree.
        GameFolder.CopyDemoPack(game.PackDir("broken"));
        game.EditPack(pack =>
        {
            pack["id"] = "broken";
            pack["weapons"][0]["model"]["scale"] = 0;
            pack["weapons"][0]["abilities"]["Q"] = "AB_Sword_Primary_Group";
        }, "broken");

        // Only 'broken' is validated, then everything is listed.
        string output = game.Run(false, ".armory validate broken", ".armory list");

        // Problems are already logged as warnings at load time, prefixed with the pack id.
        Assert.Contains("[Warning:    Armory] [broken] flame-sword: model.scale must be > 0", output);
        Assert.Contains("broken: 2 problem(s)\n  - flame-sword: model.scale must be > 0\n  - flame-sword: unknown ability slot 'Q' (primary, q, e)", output);
        // The slice between the two '> ' command echoes checks that validating one pack says
        // nothing about demo.
        Assert.DoesNotContain("demo: ", output.Split("> .armory validate broken")[1].Split("> .armory list")[0]);
        Assert.Contains("Skipping broken:war-axe: pack has 2 problem(s), run .armory validate", output);
        // 4/8: the broken pack's four items are skipped and only demo's install.
        Assert.Contains("[Server] Installed 4/8 weapon(s)", output);
        // The list flags the faulty pack in red rich text.
        Assert.Contains("(broken 1.0.0) <color=#f66>2 problem(s)</color>", output);
    }

    [Fact]
    public void InstallClonesTheBaseWithThePacksValues()
    {
        using var game = new GameFolder();

        // '!connect' has a user join, so status can show the connect hook as reached.
        string output = game.Run(false, "!connect", ".armory dump ^- clones", ".armory dump ^Item_Weapon_Sword base", ".armory status");

        // The "| 30 | 1500 |" columns pick the flame sword; 1500 is the first weapon's durability,
        // as ReloadAppliesChangedValues shows when it changes it to 2222.
        string sword = Row(game, "dump-clones.md", "| 30 | 1500 |");
        Assert.Contains("| PrimaryAttackSpeed +0.1, PhysicalPower +25, PrimaryAttackSpeed Multiply 1.1 |", sword);
        // Slots 1 and 4 differ from the base row below, so the pack's abilities went to the clone
        // alone.
        Assert.Contains("0: AB_Sword_Primary_Group<br>1: AB_Axe_XStrike_Group<br>4: AB_Sword_Whirlwind_Group", sword);
        // The base sword and its equip buff are untouched.
        Assert.Contains("1: AB_Sword_Whirlwind_Group<br>4: AB_Sword_Shockwave_Group", Row(game, "dump-base.md", "| Item_Weapon_Sword_T02_Iron |"));
        // The leather chest base has no entity yet at this point, so that item waits rather than
        // failing.
        Assert.Contains("(prefab map filled, but base 'Item_Chest_T02_Leather' has no entity yet: waiting)", output);
        Assert.Contains("Server:ServerBootstrapSystem.OnUserConnected reached", output);
    }

    [Fact]
    public void ListShowsPacksAndItems()
    {
        using var game = new GameFolder();

        string output = game.Run(false, ".armory list");

        // The list shows the pack's display name, id and version, then each item's id, name and
        // base.
        Assert.Contains("<b>Demo Pack</b> (demo 1.0.0)\n  flame-sword: Flame Sword (base Item_Weapon_Sword_T02_Iron)\n  war-axe: War Axe (base Item_Weapon_Axe_T02_Iron)", output);
        Assert.DoesNotContain("not installed", output);
    }

    [Fact]
    public void GiveAddsPackItemsAndRefusesMistakes()
    {
        using var game = new GameFolder();

        // After the sword and axe take two slots, eleven crowns would need 13 of 12 slots, so that
        // add fails and leaves 2/12; an amount of 0 still gives the sword.
        string output = game.Run(false, ".armory give flame-sword 0", ".armory give demo:war-axe", ".armory give nope",
            ".armory give crown 11", "!inventory");

        Assert.Contains("Gave Flame Sword (demo:flame-sword).", output);
        Assert.Contains("Gave War Axe (demo:war-axe).", output);
        Assert.Contains("[error] Unknown weapon 'nope'. Use .armory list.", output);
        Assert.Contains("[error] Could not add demo:crown (inventory full?)", output);
        Assert.Contains("inventory: 2/12 slot(s) used", output);
    }

    [Fact]
    public void GiveItemAddsGameItems()
    {
        using var game = new GameFolder();

        // giveitem takes a game prefab name and a count; the three planks stack into slot 0.
        string output = game.Run(false, ".armory giveitem Item_Ingredient_Plank 3", ".armory giveitem Nope", "!inventory");

        Assert.Contains("Gave 3× Item_Ingredient_Plank.", output);
        Assert.Contains("[error] Prefab 'Nope' not found.", output);
        Assert.Contains("slot 0: Plank x3", output);
    }

    [Fact]
    public void UnlockAddsTheRecipeOnce()
    {
        using var game = new GameFolder();

        // A second unlock is answered as already known; the crown's pack entry has no recipe.
        string output = game.Run(false, ".armory unlock war-axe", ".armory unlock war-axe", ".armory unlock crown");

        Assert.Contains("Recipe for War Axe unlocked.", output);
        Assert.Contains("You already know the recipe for War Axe.", output);
        Assert.Contains("[error] demo:crown has no recipe in its pack.", output);
    }

    [Fact]
    public void MaterialsGivesTheInstalledRecipesIngredients()
    {
        using var game = new GameFolder();

        // The amounts come from the installed recipe: 12 iron ingots and 2 planks.
        string output = game.Run(false, ".armory materials flame-sword", "!inventory");

        Assert.Contains("Gave the ingredients for Flame Sword.", output);
        Assert.Contains("slot 0: Iron Ingot x12", output);
        Assert.Contains("slot 1: Plank x2", output);
    }

    [Fact]
    public void TestKitUnlocksResearchAndGivesTheAnvilAndRecipeCost()
    {
        using var game = new GameFolder();

        // The final unlock proves the research unlocked by testkit already carries the war axe
        // recipe.
        string output = game.Run(false, ".armory testkit war-axe", "!inventory", ".armory unlock war-axe");

        Assert.Contains("Unlocked all research and V Bloods. Gave the Anvil's building cost and the ingredients for War Axe.", output);
        Assert.Contains("slot 0: Stone x24", output);
        Assert.Contains("slot 1: Iron Ingot x16", output);
        Assert.Contains("slot 2: Plank x6", output);
        // The tech that research unlocked carries the pack recipe.
        Assert.Contains("You already know the recipe for War Axe.", output);
    }

    [Fact]
    public void DumpWritesATableOfMatchingPrefabs()
    {
        using var game = new GameFolder();

        // '( bad' is not a valid regular expression, so the dump reports an error instead of
        // writing a file.
        string output = game.Run(false, ".armory dump ^Item_Weapon_Axe axe", ".armory dump ( bad");

        Assert.Contains("Written to dump-axe.md.", output);
        // Rows list each recipe's ingredients with amounts and its craft time.
        Assert.Contains("Recipe_Weapon_Axe_T02_Iron: 8× Item_Ingredient_Mineral_IronBar, 6× Item_Ingredient_Plank (30s)", Row(game, "dump-axe.md", "| Item_Weapon_Axe_T02_Iron |"));
        Assert.Contains("[error] Dump failed: Invalid pattern '('", output);
    }

    [Fact]
    public void UninstallCountsThenTurnsItemsBackIntoTheirBase()
    {
        using var game = new GameFolder();

        // Without 'confirm' uninstall is a dry run; 'all confirm' performs it, and a second dry
        // run then finds nothing left. The sword is equipped and the axe stays in the inventory,
        // giving one slot of each kind.
        string output = game.Run(false, ".armory give flame-sword", ".armory give war-axe", "!equip Item_Weapon_Armory_demo_flame_sword",
            ".armory unlock war-axe", ".armory uninstall demo", ".armory uninstall nope", ".armory uninstall all confirm", ".armory uninstall demo", "!inventory", ".armory give war-axe");

        // The equip buff clone and the coating buff, each counted once; the book holds the unlocked war axe recipe too.
        Assert.Contains("Dry run for demo: 2 item(s) turned into their base item, 1 inventory slot(s), 1 equipment slot(s), 2 buff(s) removed, 4 recipe book entr(y/ies), 3 station recipe(s)", output);
        Assert.Contains("[error] Unknown pack 'nope'. Use .armory list.", output);
        Assert.Contains("Done for demo: 2 item(s) turned into their base item, 1 inventory slot(s), 1 equipment slot(s), 2 buff(s) removed, 4 recipe book entr(y/ies), 3 station recipe(s)", output);
        Assert.Contains("Dry run for demo: 0 item(s) turned into their base item, 0 inventory slot(s), 0 equipment slot(s), 0 buff(s) removed, 0 recipe book entr(y/ies), 0 station recipe(s)", output);
        // Converted items keep their slot and take the base's name and description, with no
        // coating.
        Assert.Contains("slot 1: Iron Axe x1 | desc: A heavy iron axe that cleaves armour and wood alike. | icon: none | coating: none", output);
        Assert.Contains("equipped Weapon: Iron Sword x1 | desc: A reliable iron sword, balanced for quick strikes. | icon: none | coating: none | prefab: Item_Weapon_Sword_T02_Iron", output);
        // Taking the part after the !inventory echo keeps buffs printed earlier out of the check.
        Assert.Contains("buffs: none", output.Split("> !inventory")[1]);
        // The uninstalled pack stays blocked until the server restarts without it.
        Assert.Contains("[error] demo was uninstalled, restart the server without it.", output);
    }

    [Fact]
    public void ValidateRereadsAllPacks()
    {
        using var game = new GameFolder();

        // The action runs after startup has been handled, so only validate, which rereads
        // pack.json from disk, sees format 2; 'nope' names no pack.
        string output = game.Run(false, () => game.EditPack(pack => pack["format"] = 2), ".armory validate", ".armory validate nope");

        Assert.Contains("demo: 1 problem(s)\n  - Unsupported format 2 (expected 1)", output);
        Assert.Contains("No packs found in " + Path.Combine(game.PluginDir, "packs"), output);
    }

    [Fact]
    public void ReloadAppliesChangedValues()
    {
        using var game = new GameFolder();

        // The durability changes on disk after startup; reload must carry it into the installed
        // clone.
        string output = game.Run(false, () => game.EditPack(pack => pack["weapons"][0]["durability"] = 2222),
            ".armory reload", ".armory dump ^- clones");

        Assert.Contains("Reloaded 4 weapon(s).", output);
        // The flame sword row now reads 2222 in the durability column where it read 1500.
        Assert.Contains("| 30 | 2222 |", File.ReadAllText(Path.Combine(game.PluginDir, "dump-clones.md")));
    }

    [Fact]
    public void StatusShowsTriggersAndInstallState()
    {
        using var game = new GameFolder();

        string output = game.Run(false, ".armory status");

        // The status header is followed by the prefab system's trigger state.
        Assert.Contains("Armory 0.2.1, 4 weapon(s), server world installed\nPrefabCollectionSystem: ", output);
        Assert.Contains("GameDataInitialized=True", output);
        Assert.Contains("Server:PrefabCollectionSystem.GameDataInitialized", output);
        Assert.Contains("demo:crown: installed", output);
    }

    [Fact]
    public void DumpFilesAreWrittenAtInstall()
    {
        using var game = new GameFolder();
        // Written before Run so install picks them up: '#' lines are comments, the others are
        // patterns, and outputs carry the '-Server' suffix.
        File.WriteAllText(Path.Combine(game.PluginDir, "dump.txt"), "# swords\n^Item_Weapon_Sword\n");
        File.WriteAllText(Path.Combine(game.PluginDir, "components.txt"), "^Buff_Coating\n");

        // The output is not needed; only the written files are checked.
        game.Run(false);

        Assert.Contains("| Item_Weapon_Sword_T02_Iron |", File.ReadAllText(Path.Combine(game.PluginDir, "dump-Server.md")));
        string components = File.ReadAllText(Path.Combine(game.PluginDir, "components-Server.md"));
        Assert.Contains("## Buff_Coating_Solar", components);
        Assert.Contains("- LifeTime 600s", components);
    }

    [Fact]
    public void CoatingIsPermanentAndComesBack()
    {
        using var game = new GameFolder();

        // '!uncoat' strips the coating and '!wait 6' lets time pass before the second inventory.
        string output = game.Run(false, ".armory give flame-sword", "!uncoat", "!inventory", "!wait 6", "!inventory");

        // Piece 1 runs from the first inventory to the second and so holds the restore message
        // printed during the wait; piece 2 holds the second inventory.
        string[] inventories = output.Split("> !inventory");
        Assert.Contains("slot 0: Flame Sword x1 | desc: A reliable iron sword, balanced for quick strikes. | icon: none | coating: none", inventories[1]);
        Assert.Contains("[Server] coating restored on 1 item(s)", inventories[1]);
        Assert.Contains("coating: Item_Vampire_Coating_Solar", inventories[2]);
    }

    [Fact]
    public void RecipesReachStationsAndBooksByTheirUnlockRule()
    {
        using var game = new GameFolder();

        // Each uninstall is a dry run, taken before and after testkit unlocks research.
        string output = game.Run(false, ".armory uninstall demo", ".armory testkit war-axe", "!wait 6", ".armory uninstall demo", ".armory dump ^- clones");

        // dryRuns[1] follows the first dry run, dryRuns[2] the second.
        string[] dryRuns = output.Split("Dry run for demo:");
        // Flame sword (base: the book knows the sword recipe) on the live forge and in the book.
        Assert.Contains("2 recipe book entr(y/ies), 3 station recipe(s)", dryRuns[1]);
        // The war axe (tech) joins once its tech is unlocked.
        Assert.Contains("4 recipe book entr(y/ies), 3 station recipe(s)", dryRuns[2]);
        // The "| 900 |" column picks the chest armor's row.
        string chest = Row(game, "dump-clones.md", "| 900 |");
        // The chest is always unlocked and goes to the forge.
        Assert.Contains("12× Item_Ingredient_Leather (20s, always unlocked) | TM_WorkStation_Forge |", chest);
    }

    [Fact]
    public void ItemsAreRegisteredAgainAfterTheItemTableIsRebuilt()
    {
        using var game = new GameFolder();

        // '!registeritems' rebuilds the item table; give must still find the pack item.
        string output = game.Run(false, "!registeritems", ".armory give flame-sword");

        Assert.Contains("Gave Flame Sword (demo:flame-sword).", output);
    }

    [Fact]
    public void NamesFollowTheGamesLanguage()
    {
        using var game = new GameFolder();

        // The crown still reads Iron Crown after switching to German, in line with en.json serving
        // as fallback.
        string output = game.Run(false, ".armory give flame-sword", ".armory give crown", "!inventory", "!language German", "!inventory");

        string[] inventories = output.Split("> !inventory");
        Assert.Contains("slot 0: Flame Sword x1", inventories[1]);
        Assert.Contains("slot 0: Flammenschwert x1", inventories[2]);
        Assert.Contains("slot 1: Iron Crown x1", inventories[2]);
    }

    [Fact]
    public void VerboseLoggingRunsTheSelfCheck()
    {
        using var game = new GameFolder();
        // VerboseLogging sits in the [Debug] section and is off by default, as the config test
        // shows.
        game.WriteConfig("[Debug]\nVerboseLogging = true\n");

        // Two ticks give the self-check time to run and print.
        string output = game.Run(false, "!tick 2");

        // Hashed in-process with the plug-in's own GuidHasher, so the expected line matches its
        // output.
        int guid = Armory.Core.GuidHasher.WeaponGuid("demo", "flame-sword");
        Assert.Contains($"[Server] self-check: demo:flame-sword guid={guid}: entity=True guidMap=True itemMap=(type {guid}", output);
    }

    /// <summary>The first table row of a dump file that contains the text.</summary>
    internal static string Row(GameFolder game, string file, string text) =>
        File.ReadLines(Path.Combine(game.PluginDir, file)).First(line => line.Contains(text));
}
