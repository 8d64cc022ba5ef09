/*
 * The client jobs (DESIGN.md 21–26), one test each, run on the stand-in local game (worlds Server
 * and Client_0): pack items in the client's item data, weapon and armour models as !equip shows
 * them, the learned skeleton files, the reference export and the model hot reload.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using Xunit;

namespace Armory.Tests;

public class ClientJobTests
{
    /// <summary>What the host printed for the (last) copy of an input line.</summary>
    private static string Answer(string output, string line)
    {
        // Finds the last echo of the line, so a repeated command yields its latest answer, and
        // ends at the next prompt. For example, with output "> a\nx\n> b\ny" and line "a", start
        // is 0 and end is 5, giving "> a\nx". The echoed line itself stays in the result. With no
        // later prompt, the answer runs to the end of the output.
        int start = output.LastIndexOf("> " + line + "\n", StringComparison.Ordinal);
        // A missing line fails here with a readable message, before the slicing below can throw on
        // a negative index.
        Assert.True(start >= 0, "no answer to " + line);
        int end = output.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..end];
    }

    [Fact]
    public void ClientItemDataGetsTheBundleIconAndThePackDescription()
    {
        using var game = new GameFolder();

        // The first item comes from the pack and the second is a plain game item. Their inventory
        // lines show which description and icon each one got.
        string output = game.Run(true, ".armory give flame-sword", ".armory giveitem Item_Weapon_Sword_T02_Iron", "!inventory");

        Assert.Contains("slot 0: Flame Sword x1 | desc: A blade that never cools. | icon: Icon_FlameSword |", output);
        Assert.Contains("slot 1: Iron Sword x1 | desc: A reliable iron sword, balanced for quick strikes. | icon: Icon_Weapon_Sword_T02_Iron |",
            output);
    }

    [Fact]
    public void WeaponModelShowsTheBundleMeshesPlacementAndTextures()
    {
        using var game = new GameFolder();
        // Adds a weapon whose model names a mesh the bundle lacks, while its albedo and icon are
        // real. This drives the error path checked at the end.
        game.EditPack(pack => pack["weapons"].AsArray().Add(JsonNode.Parse(
            """{"id":"broken","base":"Item_Weapon_Sword_T02_Iron","model":{"mesh":"NoSuchMesh","albedo":"FlameSword_Albedo"},"icon":"Icon_FlameSword"}""")));
        string lang = Path.Combine(game.PackDir("demo"), "lang", "en.json");
        // Inserts a "broken.name" entry right after the opening brace of the English language
        // file, so the new weapon gets a display name.
        File.WriteAllText(lang, File.ReadAllText(lang).Replace("{", "{ \"broken.name\": \"Broken Sword\","));

        string output = game.Run(true, ".armory give flame-sword", ".armory give war-axe", ".armory give broken",
            "!equip Item_Weapon_Armory_demo_flame_sword", "!equip Item_Weapon_Armory_demo_war_axe", "!equip Item_Weapon_Armory_demo_broken");

        // Each Answer call slices out only the lines printed for one equip, so a match can't come
        // from another item's model.
        string sword = Answer(output, "!equip Item_Weapon_Armory_demo_flame_sword");
        Assert.Contains("model: Armory_Item_Weapon_Armory_demo_flame_sword\n", sword);
        Assert.Contains("FlameSword_GEO: pos (0.00, 0.10, 0.00) rot (0.0, 90.0, 0.0) scale (1.20, 1.20, 1.20)", sword);
        // The base sword's mesh is itself the attachment, so the grip above it keeps its placement.
        Assert.Contains("  Grip: pos (0.00, 0.01, 0.02) rot (0.0, 90.0, 10.0) scale (1.00, 1.00, 1.00)", sword);
        Assert.Contains("mesh 'FlameSword' (72 verts), material 'Armory_Item_Weapon_Armory_demo_flame_sword' (_BaseColorMap FlameSword_Albedo, " +
            "_NormalMap FlameSword_Normal, _MaskMap FlameSword_Mask, _EmissiveColorMap FlameSword_Emission)", sword);
        // The axe: each part on its own renderer with its own mesh and placement, the model's albedo.
        string axe = Answer(output, "!equip Item_Weapon_Armory_demo_war_axe");
        Assert.Contains("WarAxe_Head_GEO: pos (0.00, 0.50, 0.00) rot (0.0, 0.0, 0.0)", axe);
        Assert.Contains("mesh 'WarAxe_Head' (24 verts), material 'Armory_Item_Weapon_Armory_demo_war_axe' (_BaseColorMap WarAxe_Albedo", axe);
        Assert.Contains("WarAxe_Handle_GEO: pos (0.00, 0.00, 0.00) rot (0.0, 0.0, 10.0) scale (0.90, 0.90, 0.90)", axe);
        string broken = Answer(output, "!equip Item_Weapon_Armory_demo_broken");
        // A missing mesh is logged under the pack and item id.
        Assert.Contains("[Error  :    Armory] demo:broken: mesh 'NoSuchMesh' not found in bundle", broken);
        // The item still equips, showing the base sword's game model.
        Assert.Contains("model: EQP_Sword_Iron\n", broken);
    }

    [Fact]
    public void ArmourModelIsRemappedOnSkinnedBasesAndBakedOnStaticOnes()
    {
        using var game = new GameFolder();
        game.WriteConfig("[Debug]\nVerboseLogging = true\n");

        // The plain leather chest is given so its own model can be equipped too. The plate chest
        // is then shown on the male and female bodies, and the crown is shown as a static model.
        string output = game.Run(true, ".armory give plate-chest", ".armory give crown", ".armory giveitem Item_Chest_T02_Leather",
            "!equip Item_Armor_Armory_demo_plate_chest", "!equip Item_Chest_T02_Leather",
            "!equip Item_Armor_Armory_demo_plate_chest female", "!equip Item_Armor_Armory_demo_crown");

        string male = Answer(output, "!equip Item_Armor_Armory_demo_plate_chest");
        Assert.Contains("model: Armory_Item_Armor_Armory_demo_plate_chest_M\n", male);
        Assert.Contains("PlateChest: mesh space → game mesh space from 8 bones, rms error 0.0000", male);
        Assert.Contains("substitute bones: Cape_JNT→Cape_01_JNT; bones without a match, mapped to the root: Tail_JNT", male);
        Assert.Contains("SkinnedMeshRenderer enabled, mesh 'PlateChest' (144 verts), 21 bones, root Root_JNT, " +
            "material 'Armory_Item_Armor_Armory_demo_plate_chest' (_BaseColorMap Plate_Albedo, _NormalMap Plate_Normal", male);
        // The leather chest's trim renderer remains on the remapped model but is switched off.
        Assert.Contains("SkinnedMeshRenderer disabled, mesh 'Chest_Leather_Trim' (24 verts)", male);
        string female = Answer(output, "!equip Item_Armor_Armory_demo_plate_chest female");
        Assert.Contains("model: Armory_Item_Armor_Armory_demo_plate_chest_F (female)", female);
        Assert.Contains("SkinnedMeshRenderer enabled, mesh 'PlateChest_F' (144 verts), 21 bones", female);
        string crown = Answer(output, "!equip Item_Armor_Armory_demo_crown");
        Assert.Contains("demo:crown: static armor model built from 'Crown' (72 verts) on Head (Head_JNT), " +
            "offset (0.00, 0.05, -0.01) / (-10.00, 0.00, 0.00), mesh space fit from 5 bones (rms 0.0000)", crown);
        Assert.Contains("MeshRenderer enabled, mesh 'Crown' (72 verts), material 'Armory_Item_Armor_Armory_demo_crown' " +
            "(_BaseColorMap Crown_Albedo", crown);
        // The crown's other base renderer is likewise present but disabled.
        Assert.Contains("MeshRenderer disabled, mesh 'Hood_Tassel'", crown);
    }

    [Fact]
    public void SkeletonLearnedFromAGameChestIsReadBackAtTheNextStart()
    {
        using var game = new GameFolder();
        // Two chests are given so that one can be equipped as male and one as female. That writes
        // one skeleton file per body into the plugin folder.
        game.Run(true, ".armory giveitem Item_Chest_T02_Leather", ".armory giveitem Item_Chest_T02_Leather",
            "!equip Item_Chest_T02_Leather", "!equip Item_Chest_T02_Leather female");

        // Bind poses by bone, row-major: the pelvis stands 1 m up (0.94 m on the female body), so row 1 ends in minus that.
        Dictionary<string, float[]> Skeleton(string file) =>
            JsonSerializer.Deserialize<Dictionary<string, float[]>>(File.ReadAllText(Path.Combine(game.PluginDir, file)));
        var male = Skeleton("skeleton-male.json");
        var female = Skeleton("skeleton-female.json");
        Assert.Equal(21, male.Count);
        Assert.Equal(21, female.Count);
        // With four floats per row, row 1 covers indices 4 to 7, so index 7 is its last column.
        // Precision 4 compares to four decimal places.
        Assert.Equal(-1f, male["Pelvis_JNT"][7], 4);
        Assert.Equal(-0.94f, female["Pelvis_JNT"][7], 4);

        // A second Run on the same folder is the next start. No game chest is equipped in this
        // run, so the crown's male model suffix can only come from the stored skeleton.
        string output = game.Run(true, ".armory give crown", "!equip Item_Armor_Armory_demo_crown");

        Assert.Contains("model: Armory_Item_Armor_Armory_demo_crown_M\n", output);
    }

    [Fact]
    public void ReferenceExportWritesAGltfThatLoadsBack()
    {
        using var game = new GameFolder();
        // The first line is a comment. The second line is the pattern that selects
        // EQP_Chest_Leather, the model of the leather chest equipped below.
        File.WriteAllText(Path.Combine(game.PluginDir, "export.txt"), "# chest pieces\n^EQP_Chest\n");

        string output = game.Run(true, ".armory giveitem Item_Chest_T02_Leather", "!equip Item_Chest_T02_Leather");

        Assert.Contains("reference export EQP_Chest_Leather: Chest_Leather: 144 verts, 72 tris, 21 bones; " +
            "Chest_Leather_Trim: 24 verts, 12 tris, 21 bones → export/EQP_Chest_Leather.gltf", output);
        // Loading through SharpGLTF checks that the written file parses as glTF, not just that it
        // exists.
        var model = ModelRoot.Load(Path.Combine(game.PluginDir, "export", "EQP_Chest_Leather.gltf")); // and the .bin
        var skinned = model.LogicalNodes.Where(n => n.Mesh != null)
            .Select(n => (n.Mesh.Name, n.Mesh.Primitives[0].GetVertexAccessor("POSITION").Count, n.Skin.JointsCount));
        // The sequence is compared in node order: mesh name, position count and joint count per
        // skinned node, matching the logged 144 and 24 verts on 21 bones.
        Assert.Equal(new[] { ("Chest_Leather", 144, 21), ("Chest_Leather_Trim", 24, 21) }, skinned);
        // Unity's left-handed x comes out negated: the left shoulder sits at -0.20 in the game.
        Assert.Equal(0.2f, model.LogicalNodes.Single(n => n.Name == "Left_Shoulder_JNT").LocalTransform.Translation.X, 4);
    }

    [Fact]
    public void HotReloadShowsAnEditedOffsetAndScaleAtTheNextEquip()
    {
        using var game = new GameFolder();
        // With hot reload on, the pack file is watched during the run.
        game.WriteConfig("[PackAuthoring]\nModelHotReload = true\n");
        const string equip = "!equip Item_Weapon_Armory_demo_flame_sword";

        // The Action runs between input lines. It edits the pack after the first equip has built
        // the model and before the wait.
        string output = game.Run(true, ".armory give flame-sword", ".armory give flame-sword", equip,
            (Action)(() => game.EditPack(pack =>
            {
                // Only the first weapon's model changes: its offset y goes from 0.10 to 0.3 and
                // its uniform scale from 1.20 to 2.5.
                pack["weapons"][0]["model"]["offset"] = new JsonArray(0, 0.3, 0);
                pack["weapons"][0]["model"]["scale"] = 2.5;
            })),
            "!wait 3", equip);

        // Text before the wait prompt belongs to the first equip, so the old placement is checked
        // only there.
        int wait = output.IndexOf("> !wait 3\n", StringComparison.Ordinal);
        Assert.Contains("FlameSword_GEO: pos (0.00, 0.10, 0.00) rot (0.0, 90.0, 0.0) scale (1.20, 1.20, 1.20)", output[..wait]);
        Assert.Contains("pack.json changed: packs re-read, models rebuild on the next equip", Answer(output, "!wait 3"));
        // Answer picks the last copy of the equip line, the one after the reload, which shows pos
        // y 0.30 and scale 2.50 on each axis.
        Assert.Contains("FlameSword_GEO: pos (0.00, 0.30, 0.00) rot (0.0, 90.0, 0.0) scale (2.50, 2.50, 2.50)", Answer(output, equip));
    }
}
