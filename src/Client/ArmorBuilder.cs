/*
 * Fits a mod model's mesh into a clone of a stock equipment prefab and returns the clone's
 * HybridEquipmentComponent. Build picks the mesh for the body type and clones the prefab under the
 * holder. If the clone has a skinned renderer, Remap reskins the mesh onto it. If not, BuildStatic
 * bakes the mesh onto the piece's static attachment. Both paths pair each model bone's rest
 * position with the game skeleton's, fit an affine map with FitAffine and Solve, apply it with
 * Transform, and collapse every material slot into one material that AdaptMaterial neutralizes.
 * Any failure after cloning destroys the clone and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armory.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.Hybrid;
using UnityEngine;

namespace Armory.Client;

/// <summary>
/// Builds a weapon's armor model on a copy of a game armor piece. A skinned base gets the
/// model's mesh with its bones remapped onto the base renderer's bones. The mesh is also moved
/// into the game's mesh space by an affine fit over the bones both skeletons share. A base
/// without a skinned renderer gets the mesh baked in place on its static attachment.
/// </summary>
internal static class ArmorBuilder
{
    // Attachment target bone to the skeleton joint a static base piece follows.
    private static readonly Dictionary<int, string> AttachmentJoints = new() {
        [1] = "Head_JNT",
        [2] = "Left_Wrist_JNT",
        [3] = "Right_Wrist_JNT",
        [4] = "Left_Ankle_JNT",
        [5] = "Right_Ankle_JNT",
        [6] = "Weapon01_JNT",
        [7] = "Weapon02_JNT",
        [11] = "Chest_JNT",
        [12] = "Neck01_JNT",
        [13] = "Gut_JNT",
        [14] = "Pelvis_JNT",
        [15] = "Left_Hip_JNT",
        [16] = "Left_Knee_JNT",
        [17] = "Right_Hip_JNT",
        [18] = "Right_Knee_JNT",
        [19] = "Left_Shoulder_JNT",
        [20] = "Left_Elbow_JNT",
        [21] = "Right_Shoulder_JNT",
        [22] = "Right_Elbow_JNT",
    };

    /// <summary>
    /// Weapon keys whose full shader property dump has already been logged. HashSet.Add returning
    /// false stops AdaptMaterial before a second dump, and nothing in this class removes entries.
    /// </summary>
    private static readonly HashSet<string> DumpedShaders = new();

    /// <summary>
    /// Texture properties that are swapped for Unity's built-in black texture. A property the
    /// shader lacks, or one with no texture bound, is left alone.
    /// </summary>
    private static readonly string[] CustomizationMasks = { "_CustomizationMask", "_ColorMask", "_CloakColorMask" };

    /// <summary>
    /// Float properties and the value each is forced to. A property is rewritten only when the
    /// shader has it and its current value differs by more than 0.0001, so an already-neutral
    /// material logs nothing for it.
    /// </summary>
    private static readonly (string Name, float Value)[] NeutralFloats = {
        ("_NormalScale", 1f),
        ("_Metallic", 1f),
        ("Vector1_87530378", 1f),
        ("_UvSpeed", 0f),
        ("_DitherAlpha", 1f),
        ("_DissolveHeightMultiplier", 0f),
        ("_HideableVisibility", 1f),
        ("_UseDeformation", 0f),
        ("_UseInSideColorVariation", 0f),
        ("_UseOutSideColorVariation", 0f),
    };

    /// <summary>
    /// Vector properties reset the same way, compared with Unity's Vector4 equality operator, which
    /// treats nearly equal vectors as equal.
    /// </summary>
    private static readonly (string Name, Vector4 Value)[] NeutralVectors = {
        ("_Tiling", new Vector4(1f, 1f, 0f, 0f)),
        ("_UvOffset", Vector4.zero),
        ("_UvSpeedDirection", Vector4.zero),
    };

    /// <summary>
    /// The three tint colors go to white with zero alpha; the blink and dissolve colors go to
    /// transparent black. Colors are compared with Unity's Color equality operator.
    /// </summary>
    private static readonly (string Name, Color Value)[] NeutralColors = {
        ("_BlinkColor", new Color(0f, 0f, 0f, 0f)),
        ("_DissolveColor", new Color(0f, 0f, 0f, 0f)),
        ("_SkinColor", new Color(1f, 1f, 1f, 0f)),
        ("_HairColor", new Color(1f, 1f, 1f, 0f)),
        ("_ExtraColor", new Color(1f, 1f, 1f, 0f)),
    };

    /// <summary>
    /// Lets Substitute ask for a bone's game bind pose through Remap's local GamePose without
    /// seeing Remap's arrays.
    /// </summary>
    private delegate bool PoseLookup(string bone, out Matrix4x4 pose);

    /// <summary>
    /// The caller owns the returned clone, which is parented to holder. Null comes back when the
    /// mesh or its bone names are missing, when the base offers nothing to reuse, or when the clone
    /// lacks the component.
    /// </summary>
    public static HybridEquipmentComponent Build(LoadedWeapon weapon, HybridEquipmentComponent basePrefab, bool female, GameObject holder)
    {
        ModelDefinition model = weapon.Definition.Model;
        // Only a non-empty FemaleMesh replaces the shared Mesh name; male bodies always use Mesh.
        string meshName = female && !string.IsNullOrEmpty(model.FemaleMesh) ? model.FemaleMesh : model.Mesh;
        Mesh mesh = ClientAssets.Mesh(weapon, meshName);
        string[] meshBones = ClientAssets.SkinBones(weapon, meshName);
        // Both lookups must succeed, because the bone names drive remapping and the fit. A
        // rejection here happens before anything is cloned.
        if (mesh is null || meshBones == null) {
            Plugin.Logger.LogError(
                $"{weapon.Key}: skinned mesh '{meshName}' not found in bundle " +
                $"(mesh {(mesh is not null ? "ok" : "missing")}, bones {(meshBones != null ? "ok" : "missing")})");
            return null;
        }

        // With worldPositionStays false, the prefab's local transform is kept relative to the
        // holder.
        GameObject container = UnityEngine.Object.Instantiate(basePrefab.gameObject, holder.transform, false);
        // For example, prefab name "Sword" on a female body gives "Armory_Sword_F".
        container.name = "Armory_" + weapon.PrefabName + (female ? "_F" : "_M");

        // The game's own piece is reused as a container: its largest skinned renderer takes the
        // model's mesh, remapped onto that renderer's bones, and the other renderers are hidden.
        List<SkinnedMeshRenderer> skinned = container.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToList();
        // includeInactive is true, so disabled renderers count too. With none at all, BuildStatic
        // owns the clone from here and destroys it if it fails.
        if (skinned.Count == 0) {
            return BuildStatic(weapon, container, mesh, meshBones, meshName, female);
        }

        // Only the first renderer found is checked; a null material on it rejects the base and
        // destroys the clone.
        if (skinned[0].sharedMaterial is null) {
            Plugin.Logger.LogError($"{weapon.Key}: base armor has no skinned renderer to reuse");
            UnityEngine.Object.Destroy(container);
            return null;
        }

        // Renderers without a mesh count as zero vertices. OrderByDescending is stable, so on a
        // tie the first renderer found wins; for example, 1200 verts beats 800.
        SkinnedMeshRenderer target = skinned.OrderByDescending(r => r.sharedMesh is null ? 0 : r.sharedMesh.vertexCount).First();
        // Remap returns a new mesh; the renderer's old mesh is only unreferenced, not edited.
        var (remapped, unmapped, substituted) = Remap(mesh, meshBones, target, female);
        target.sharedMesh = remapped;

        Material source = target.sharedMaterial;
        Material material = ModelFactory.BuildMaterial(weapon, source);
        // AdaptMaterial edits the material BuildMaterial returned, not the base renderer's source
        // material.
        AdaptMaterial(weapon, material);
        // The old slot count is read before replacement, only for the log line.
        int sourceSlots = target.sharedMaterials.Length;
        target.sharedMaterials = new[] { material };
        // The bounds come from the remapped mesh, which Remap recalculated after moving it, so
        // culling follows the moved geometry.
        target.localBounds = remapped.bounds;
        target.gameObject.name = meshName + "_GEO";

        // Other renderers are disabled rather than destroyed, so their objects stay in the
        // hierarchy.
        foreach (SkinnedMeshRenderer other in skinned) {
            if (other != target) {
                other.enabled = false;
            }
        }

        // The component must sit on the clone's root; without it the clone is destroyed.
        HybridEquipmentComponent component = container.GetComponent<HybridEquipmentComponent>();
        if (component is null) {
            UnityEngine.Object.Destroy(container);
            return null;
        }

        Plugin.Debug(
            $"{weapon.Key}: armor model built from '{meshName}' ({mesh.vertexCount} verts, {meshBones.Length} bones) for the {(female ? "female" : "male")} body " +
            $"on '{target.name}' ({target.bones.Length} bones, {sourceSlots} material slot(s) → 1), {skinned.Count - 1} other renderer(s) hidden" +
            (substituted.Count > 0 ? "; substitute bones: " + string.Join(", ", substituted) : "") +
            (unmapped.Count > 0 ? "; bones without a match, mapped to the root: " + string.Join(", ", unmapped) : ""));
        return component;
    }

    /// <summary>
    /// The base piece has no skinned renderer to borrow, so its largest static mesh takes the
    /// model. The mesh is baked in place: moved into the game's mesh space by the bone fit, onto
    /// the attachment joint's bind pose, and back through the attachment offset into the mesh
    /// filter's local space. Its skinning is dropped and every other mesh renderer is hidden.
    /// </summary>
    private static HybridEquipmentComponent BuildStatic(LoadedWeapon weapon, GameObject root, Mesh mesh, string[] meshBones, string meshName, bool female)
    {
        // The first attachment found wins. A filter counts only when it has a mesh and a
        // MeshRenderer on the same object.
        ProjectM.HybridEquipmentAttachment attachment = root.GetComponentsInChildren<ProjectM.HybridEquipmentAttachment>(true).FirstOrDefault();
        List<MeshFilter> filters = root.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh is not null && f.GetComponent<MeshRenderer>() is not null).ToList();
        if (attachment is null || filters.Count == 0) {
            Plugin.Logger.LogError($"{weapon.Key}: base piece has neither a skinned renderer nor a static attachment with a mesh");
            UnityEngine.Object.Destroy(root);
            return null;
        }

        // The attachment's TargetBone is cast to int to key AttachmentJoints. A value not in the
        // table, or a joint SkeletonCache has no pose for, rejects the base.
        int bone = (int)attachment.TargetBone;
        if (!AttachmentJoints.TryGetValue(bone, out string joint) || !SkeletonCache.TryGet(female, joint, out Matrix4x4 boneMatrix)) {
            Plugin.Logger.LogError($"{weapon.Key}: static base follows {attachment.TargetBone}, no bind pose for it ({(female ? "female" : "male")} skeleton, {SkeletonCache.Count(female)} bones known)");
            UnityEngine.Object.Destroy(root);
            return null;
        }

        // Of several filters, the one with the most vertices is taken as the body.
        MeshFilter body = filters.OrderByDescending(f => f.sharedMesh.vertexCount).First();
        MeshRenderer bodyRenderer = body.GetComponent<MeshRenderer>();
        // The model's own bind poses give its bone rest positions in its mesh space.
        Matrix4x4[] poses = mesh.bindposes.ToArray();
        var targets = new List<(Vector3 Local, Vector3 World)>();
        // The loop stops at the shorter of the bone-name list and the bind-pose array.
        for (int i = 0; i < meshBones.Length && i < poses.Length; i++) {
            if (SkeletonCache.TryGet(female, meshBones[i], out Matrix4x4 pose)) {
                // Column 3 of an inverted bind pose is the bone's rest position in mesh space.
                // Local is where the model puts the bone, and World is where the game skeleton
                // puts it.
                targets.Add((poses[i].inverse.GetColumn(3), pose.inverse.GetColumn(3)));
            }
        }
        // The fit needs at least four pairs whose positions do not all lie on one plane; otherwise
        // the system is singular and the piece is rejected.
        if (FitAffine(targets) is not { } fit) {
            Plugin.Logger.LogError($"{weapon.Key}: too few known bones ({targets.Count}) to place '{meshName}'");
            UnityEngine.Object.Destroy(root);
            return null;
        }

        // Unity's Quaternion.Euler reads the rotation offset in degrees; scale is left at one.
        Matrix4x4 offset = Matrix4x4.TRS(attachment.LocalTranslationOffset, Quaternion.Euler(attachment.LocalRotationOffset), Vector3.one);
        Matrix4x4 objectToMesh = attachment.transform.worldToLocalMatrix * body.transform.localToWorldMatrix;
        // Matrices apply right to left. A point goes from model mesh space to game mesh space
        // (fit), then into the joint's space (bind pose), then into attachment space (inverse
        // offset), and finally into the filter's local space (inverse of objectToMesh).
        Matrix4x4 placement = objectToMesh.inverse * offset.inverse * boneMatrix * fit.Matrix;

        // The mesh is cloned so the bundle's mesh stays unchanged.
        Mesh clone = UnityEngine.Object.Instantiate(mesh);
        clone.name = mesh.name;
        Transform(clone, placement);
        // Emptying the weights and bind poses turns the clone into a plain static mesh. Bounds are
        // recomputed only after the move.
        clone.boneWeights = new BoneWeight[0];
        clone.bindposes = new Matrix4x4[0];
        clone.RecalculateBounds();
        body.sharedMesh = clone;

        Material material = ModelFactory.BuildMaterial(weapon, bodyRenderer.sharedMaterial);
        AdaptMaterial(weapon, material);
        int sourceSlots = bodyRenderer.sharedMaterials.Length;
        bodyRenderer.sharedMaterials = new[] { material };
        body.gameObject.name = meshName + "_GEO";

        // Every MeshRenderer except the body's is hidden and counted for the log, including ones
        // not attached to the chosen filters.
        int hidden = 0;
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true)) {
            if (renderer != bodyRenderer) {
                renderer.enabled = false;
                hidden++;
            }
        }

        // As in Build, the component must sit on the root or the clone is destroyed.
        HybridEquipmentComponent component = root.GetComponent<HybridEquipmentComponent>();
        if (component is null) {
            UnityEngine.Object.Destroy(root);
            return null;
        }

        Plugin.Debug($"{weapon.Key}: static armor model built from '{meshName}' ({mesh.vertexCount} verts) on {attachment.TargetBone} ({joint}), " +
            $"offset {attachment.LocalTranslationOffset} / {attachment.LocalRotationOffset}, mesh space fit from {targets.Count} bones " +
            $"(rms {fit.Rms:0.0000}), {sourceSlots} material slot(s) → 1, {hidden} other renderer(s) hidden");
        return component;
    }

    /// <summary>
    /// Clears the base material's customization masks and resets its effect and tint settings to
    /// neutral values; the first time per weapon, all shader properties are logged.
    /// </summary>
    private static void AdaptMaterial(LoadedWeapon weapon, Material material)
    {
        // The shader is kept for the log lines and for the property dump.
        Shader shader = material.shader;
        var cleared = new List<string>();
        foreach (string mask in CustomizationMasks) {
            // Only masks that exist and have a texture bound are cleared and listed.
            if (material.HasProperty(mask) && material.GetTexture(mask) is not null) {
                material.SetTexture(mask, Texture2D.blackTexture);
                cleared.Add(mask);
            }
        }
        if (cleared.Count > 0) {
            Plugin.Debug($"{weapon.Key}: armor material '{shader.name}', customization masks cleared: {string.Join(", ", cleared)}");
        }

        var reset = new List<string>();
        foreach (var (name, value) in NeutralFloats) {
            // For example, _Metallic at 0.35 differs by 0.65, so it is logged as "_Metallic
            // 0.35→1" and set. A value of 0.99995 is within tolerance and left alone.
            if (material.HasProperty(name) && Math.Abs(material.GetFloat(name) - value) > 0.0001f) {
                reset.Add($"{name} {material.GetFloat(name):0.###}→{value}");
                material.SetFloat(name, value);
            }
        }
        foreach (var (name, value) in NeutralVectors) {
            if (material.HasProperty(name) && material.GetVector(name) != value) {
                reset.Add($"{name} {material.GetVector(name)}→{value}");
                material.SetVector(name, value);
            }
        }
        foreach (var (name, value) in NeutralColors) {
            if (material.HasProperty(name) && material.GetColor(name) != value) {
                reset.Add($"{name} {material.GetColor(name)}→{value}");
                material.SetColor(name, value);
            }
        }
        // Keywords and resets are logged on every call; the full dump below runs once per weapon
        // key.
        Plugin.Debug(
            $"{weapon.Key}: armor material from '{material.name}', keywords {string.Join(" ", (string[])material.shaderKeywords)}" +
            (reset.Count > 0 ? "; reset: " + string.Join(", ", reset) : "; nothing to reset"));

        // Add returns false when the key is already present, which ends the call here.
        if (!DumpedShaders.Add(weapon.Key)) {
            return;
        }

        var properties = new List<string>();
        // Properties are listed in shader order and read after the resets, so the dump shows the
        // adapted values.
        for (int i = 0; i < shader.GetPropertyCount(); i++) {
            string name = shader.GetPropertyName(i);
            UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
            string value;
            switch (type) {
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    Texture texture = material.GetTexture(name);
                    value = "tex " + (texture is null ? "none" : texture.name);
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    Color color = material.GetColor(name);
                    value = $"color ({color.r:0.##} {color.g:0.##} {color.b:0.##} {color.a:0.##})";
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    Vector4 vector = material.GetVector(name);
                    value = $"vec ({vector.x:0.##} {vector.y:0.##} {vector.z:0.##} {vector.w:0.##})";
                    break;
                // Remaining types, such as float and range, are read with GetFloat and labelled
                // with their type name.
                default:
                    value = $"{type} {material.GetFloat(name):0.###}";
                    break;
            }
            properties.Add(name + ": " + value);
        }
        Plugin.Debug($"{weapon.Key}: armor shader '{shader.name}' properties (as Armory set them): {string.Join("; ", properties)}; " +
            $"keywords: {string.Join(" ", (string[])material.shaderKeywords)}");
    }

    /// <summary>
    /// Copies the mesh with its bone indices moved onto the target renderer's bones (by name, by
    /// a substitute, or else the root), the target's bind poses, and its geometry moved into the
    /// game's mesh space. Returns the mesh, the bones without a match and the substitutions.
    /// </summary>
    private static (Mesh Mesh, List<string> Unmapped, List<string> Substituted) Remap(Mesh mesh, string[] meshBones, SkinnedMeshRenderer target, bool female)
    {
        // Maps ordinal bone names to their index. TryAdd keeps the first index when two target
        // bones share a name.
        var targetIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        Il2CppReferenceArray<Transform> targetBones = target.bones;
        for (int i = 0; i < targetBones.Length; i++) {
            if (targetBones[i] is not null) {
                targetIndex.TryAdd(targetBones[i].name, i);
            }
        }
        // Mesh bones that get no match fall back to the root bone's index if it is listed, else to
        // index 0.
        int rootIndex = target.rootBone is not null && targetIndex.TryGetValue(target.rootBone.name, out int found) ? found : 0;

        Matrix4x4[] basePoses = null;
        // A failed read is logged at debug level, and basePoses stays null so every bone falls
        // back to SkeletonCache.
        try {
            basePoses = target.sharedMesh is not null ? target.sharedMesh.bindposes : null;
        } catch (Exception ex) {
            Plugin.Debug(target.name + ": base bind poses not readable (" + ex.Message + "), using the skeleton table");
        }

        var poses = new Matrix4x4[targetBones.Length];
        var known = new bool[targetBones.Length];
        var missing = new List<string>();
        // Each target bone takes its pose from one of three places, in order. First the base
        // mesh's bind pose at the same index, then the cached pose by name, and otherwise
        // identity. Identity bones stay marked unknown, so GamePose and the nearest-bone search
        // skip them.
        for (int i = 0; i < poses.Length; i++) {
            string name = targetBones[i] is null ? "" : targetBones[i].name;
            if (basePoses != null && i < basePoses.Length) {
                poses[i] = basePoses[i];
                known[i] = true;
            } else if (SkeletonCache.TryGet(female, name, out Matrix4x4 pose)) {
                poses[i] = pose;
                known[i] = true;
            } else {
                poses[i] = Matrix4x4.identity;
                missing.Add(name);
            }
        }
        if (missing.Count > 0) {
            // The warning names at most eight missing bones.
            Plugin.Logger.LogWarning($"{target.name}: no bind pose for {missing.Count} base bone(s) ({string.Join(", ", missing.Take(8))}); " +
                $"wear a game chest piece once so Armory learns the {(female ? "female" : "male")} skeleton");
        }

        var unmapped = new List<string>();
        var substituted = new List<string>();
        var map = new int[meshBones.Length];
        // Each model bone index is mapped in order: exact name, then a substitute, then the root.
        // Every bone is logged as either substituted or unmapped.
        for (int i = 0; i < meshBones.Length; i++) {
            if (targetIndex.TryGetValue(meshBones[i], out int index)) {
                map[i] = index;
            } else {
                int substitute = Substitute(meshBones[i], targetBones, known, poses, GamePose);
                if (substitute >= 0) {
                    map[i] = substitute;
                    substituted.Add(meshBones[i] + "→" + targetBones[substitute].name);
                } else {
                    map[i] = rootIndex;
                    unmapped.Add(meshBones[i]);
                }
            }
        }

        // The bundle mesh is cloned, so only the copy gets new weights, poses and geometry.
        Mesh remapped = UnityEngine.Object.Instantiate(mesh);
        remapped.name = mesh.name;
        Il2CppStructArray<BoneWeight> weights = remapped.boneWeights;
        // Only the four bone indices of each weight pass through map; the weights themselves are
        // unchanged.
        for (int i = 0; i < weights.Length; i++) {
            BoneWeight weight = weights[i];
            weight.boneIndex0 = map[weight.boneIndex0];
            weight.boneIndex1 = map[weight.boneIndex1];
            weight.boneIndex2 = map[weight.boneIndex2];
            weight.boneIndex3 = map[weight.boneIndex3];
            weights[i] = weight;
        }
        remapped.boneWeights = weights;
        // The target's bind poses replace the model's, which is why the geometry must then be
        // moved into the game's mesh space.
        remapped.bindposes = poses;

        // Poses are read from the original mesh, because the copy's bind poses were just replaced.
        Matrix4x4[] sourcePoses = mesh.bindposes.ToArray();
        var pairs = new List<(Vector3 Local, Vector3 World)>();
        for (int i = 0; i < meshBones.Length && i < sourcePoses.Length; i++) {
            // GamePose prefers the target's own known pose, so the fit aligns the mesh to the same
            // poses it is now skinned with.
            if (GamePose(meshBones[i], out Matrix4x4 gamePose)) {
                pairs.Add((sourcePoses[i].inverse.GetColumn(3), gamePose.inverse.GetColumn(3)));
            }
        }
        if (FitAffine(pairs) is { } fit) {
            Plugin.Debug($"{mesh.name}: mesh space → game mesh space from {pairs.Count} bones, rms error {fit.Rms:0.0000}, " +
                $"rows ({Row(fit.Matrix, 0)}) ({Row(fit.Matrix, 1)}) ({Row(fit.Matrix, 2)})");
            Transform(remapped, fit.Matrix);
        } else {
            // Without a fit the geometry stays in the model's space but is still skinned with the
            // target's poses.
            Plugin.Logger.LogWarning($"{mesh.name}: too few shared bones ({pairs.Count}) to match the game's mesh space; mesh used as is");
        }
        remapped.RecalculateBounds();
        return (remapped, unmapped, substituted);

        // This local function reads targetIndex, known, poses and female from Remap and is passed
        // to Substitute as a PoseLookup.
        bool GamePose(string bone, out Matrix4x4 pose)
        {
            if (targetIndex.TryGetValue(bone, out int index) && known[index]) {
                pose = poses[index];
                return true;
            }
            return SkeletonCache.TryGet(female, bone, out pose);
        }
    }

    /// <summary>
    /// A target bone for a mesh bone the target lacks: the first target bone named after its stem
    /// (the name without "_JNT"), else the known target bone whose rest position is nearest to the
    /// bone's game pose, else -1.
    /// </summary>
    private static int Substitute(string bone, Il2CppReferenceArray<Transform> targetBones, bool[] known, Matrix4x4[] poses, PoseLookup gamePose)
    {
        // For example, "Cape_JNT" gives the stem "Cape". That matches "Cape_02_JNT" and
        // "Cape_01_JNT", and the ordinal sort picks "Cape_01_JNT".
        string stem = bone.EndsWith("_JNT", StringComparison.Ordinal) ? bone.Substring(0, bone.Length - 4) : bone;
        List<int> named = Enumerable.Range(0, targetBones.Length)
            .Where(i => targetBones[i] is not null && targetBones[i].name.StartsWith(stem + "_", StringComparison.Ordinal))
            .OrderBy(i => targetBones[i].name, StringComparer.Ordinal)
            .ToList();
        if (named.Count > 0) {
            return named[0];
        }

        // A bone with no game pose cannot be placed, so -1 sends it to the root in Remap.
        if (!gamePose(bone, out Matrix4x4 pose)) {
            return -1;
        }
        Vector3 position = pose.inverse.GetColumn(3);
        int nearest = -1;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < targetBones.Length; i++) {
            if (known[i] && targetBones[i] is not null) {
                // Squared distance is enough for ranking. The strict comparison keeps the lowest
                // index on a tie.
                float distance = ((Vector3)poses[i].inverse.GetColumn(3) - position).sqrMagnitude;
                if (distance < nearestDistance) {
                    nearestDistance = distance;
                    nearest = i;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Shows row r as the three linear coefficients and, after the bar, the translation, for the
    /// fit log.
    /// </summary>
    private static string Row(Matrix4x4 m, int r) => $"{m[r, 0]:0.###} {m[r, 1]:0.###} {m[r, 2]:0.###} | {m[r, 3]:0.###}";

    /// <summary>
    /// Least-squares affine map from the first point of each pair to the second, with its rms
    /// error; null with fewer than four pairs or a singular system.
    /// </summary>
    private static (Matrix4x4 Matrix, float Rms)? FitAffine(List<(Vector3 Local, Vector3 World)> points)
    {
        // Each output axis has four unknowns (x, y and z coefficients plus translation), so four
        // points is the minimum.
        if (points.Count < 4) {
            return null;
        }

        // Builds the normal equations, with h the homogeneous point (x, y, z, 1). The single 4x4
        // matrix sums h·hᵀ, and the three right-hand sides sum h times the world x, y or z.
        var normal = new double[4, 4];
        var rhs = new double[3, 4];
        foreach (var (local, world) in points) {
            double[] h = { local.x, local.y, local.z, 1d };
            for (int row = 0; row < 4; row++) {
                for (int col = 0; col < 4; col++) {
                    normal[row, col] += h[row] * h[col];
                }
                rhs[0, row] += h[row] * world.x;
                rhs[1, row] += h[row] * world.y;
                rhs[2, row] += h[row] * world.z;
            }
        }

        // Only rows 0 to 2 are solved. Row 3 keeps identity's (0, 0, 0, 1), so the result stays
        // affine.
        Matrix4x4 fit = Matrix4x4.identity;
        for (int axis = 0; axis < 3; axis++) {
            // Each solution is one row of the map, and one singular axis rejects the whole fit.
            double[] solution = Solve(normal, new[] { rhs[axis, 0], rhs[axis, 1], rhs[axis, 2], rhs[axis, 3] });
            if (solution == null) {
                return null;
            }
            for (int col = 0; col < 4; col++) {
                fit[axis, col] = (float)solution[col];
            }
        }

        // The rms error is the root of the mean squared residual. For example, four points each
        // off by 0.01 give 0.0004 / 4 = 0.0001, and a root of 0.01.
        double sum = 0d;
        foreach (var (local, world) in points) {
            sum += (fit.MultiplyPoint3x4(local) - world).sqrMagnitude;
        }
        return (fit, (float)Math.Sqrt(sum / points.Count));
    }

    // Gauss-Jordan elimination with partial pivoting; null when the matrix is singular.
    private static double[] Solve(double[,] matrix, double[] rhs)
    {
        int n = rhs.Length;
        // The inputs are cloned so the shared normal matrix is intact for the next axis.
        var a = (double[,])matrix.Clone();
        var x = (double[])rhs.Clone();
        for (int col = 0; col < n; col++) {
            int pivot = col;
            for (int row = col + 1; row < n; row++) {
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) {
                    pivot = row;
                }
            }
            // The largest remaining pivot is below 1e-12, so the matrix is treated as singular.
            if (Math.Abs(a[pivot, col]) < 1e-12) {
                return null;
            }
            for (int k = 0; k < n; k++) {
                (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
            }
            (x[col], x[pivot]) = (x[pivot], x[col]);

            // Eliminates above and below the pivot, leaving a diagonal matrix; the loop after it
            // divides by that diagonal.
            for (int row = 0; row < n; row++) {
                if (row != col) {
                    double factor = a[row, col] / a[col, col];
                    for (int k = 0; k < n; k++) {
                        a[row, k] -= factor * a[col, k];
                    }
                    x[row] -= factor * x[col];
                }
            }
        }
        for (int i = 0; i < n; i++) {
            x[i] /= a[i, i];
        }
        return x;
    }

    /// <summary>
    /// Applies the matrix to the mesh's vertices, normals and tangents; a mirroring matrix also
    /// flips the tangent sign and the triangle winding.
    /// </summary>
    private static void Transform(Mesh mesh, Matrix4x4 matrix)
    {
        // Normals use the inverse transpose so they stay perpendicular to the surface under
        // non-uniform scale or shear.
        Matrix4x4 normalMatrix = matrix.inverse.transpose;
        // A negative determinant means the map mirrors the mesh.
        float handedness = matrix.determinant < 0f ? -1f : 1f;

        Il2CppStructArray<Vector3> vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++) {
            vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
        }
        // Unity's mesh arrays are copies, so each edited array must be assigned back.
        mesh.vertices = vertices;

        Il2CppStructArray<Vector3> normals = mesh.normals;
        // Meshes without normals or tangents skip those steps.
        if (normals.Length > 0) {
            for (int i = 0; i < normals.Length; i++) {
                normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
            }
            mesh.normals = normals;
        }

        Il2CppStructArray<Vector4> tangents = mesh.tangents;
        if (tangents.Length > 0) {
            for (int i = 0; i < tangents.Length; i++) {
                Vector4 tangent = tangents[i];
                Vector3 direction = matrix.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
                // Tangent directions use the matrix itself. The w sign flips under mirroring so
                // the bitangent keeps its side.
                tangents[i] = new Vector4(direction.x, direction.y, direction.z, tangent.w * handedness);
            }
            mesh.tangents = tangents;
        }

        if (handedness < 0f) {
            for (int s = 0; s < mesh.subMeshCount; s++) {
                Il2CppStructArray<int> triangles = mesh.GetTriangles(s);
                for (int j = 0; j < triangles.Length; j += 3) {
                    (triangles[j + 1], triangles[j + 2]) = (triangles[j + 2], triangles[j + 1]);
                }
                mesh.SetTriangles(triangles, s);
            }
        }
    }
}
