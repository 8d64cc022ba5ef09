/*
 * Builds and caches per-item display prefabs. It clones the equipment prefab the game ships, puts
 * bundled meshes and a retextured copy of the base material on the clone's renderers, and places
 * each mesh from the model definition. GetOrBuild is the only entry point: it sends armour to
 * ArmorBuilder and weapons to Build, caches each successful result under its item and body type,
 * and turns any failure into null. Every clone lives under one inactive holder object. ForgetAll
 * drops the cached references, and InvalidateAll also destroys the clones so the next call
 * rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armory.Core;
using ProjectM;
using ProjectM.Hybrid;
using UnityEngine;

namespace Armory.Client;

/// <summary>
/// Builds the player's visible weapon out of our bundled assets.
///
/// We start from a prefab the game already ships and leave every component on it as it is. We only
/// swap the mesh(es) and materials on the renderer(s) underneath, and give it a material of our own
/// carrying the bundled textures.
/// </summary>
internal static class ModelFactory
{
    /// <summary>
    /// Keyed by item hash and body-type flag. Only non-null builds are stored, so a failed build is
    /// tried again on every later call.
    /// </summary>
    private static readonly Dictionary<(int Guid, bool Female), HybridEquipmentComponent> Cache = new();

    private static GameObject _holder;

    public static HybridEquipmentComponent GetOrBuild(LoadedWeapon weapon, HybridEquipmentComponent basePrefab, bool female = false)
    {
        // Weapons ignore the flag when building, but each flag value still gets its own cache
        // entry and its own clone.
        if (Cache.TryGetValue((weapon.GuidHash, female), out var cached) && cached is not null) return cached;

        // Clones under the holder before this build; any past them come from this build.
        var before = _holder is null ? 0 : _holder.transform.childCount;
        try
        {
            var built = weapon.IsArmor ? ArmorBuilder.Build(weapon, basePrefab, female, Holder()) : Build(weapon, basePrefab);
            if (built is not null) Cache[(weapon.GuidHash, female)] = built;
            return built;
        }
        catch (Exception exception)
        {
            // A bad model must never take the base weapon down with it: keep the base prefab attached.
            Plugin.Logger.LogError($"{weapon.Key}: building model failed, keeping base model: {exception}");
            // Returning null, rather than a half-built clone, tells the caller to keep the base
            // prefab. The half-built clone is destroyed so a retry leaves none behind.
            if (_holder is not null)
                for (var i = _holder.transform.childCount - 1; i >= before; i--) UnityEngine.Object.Destroy(_holder.transform.GetChild(i).gameObject);
            return null;
        }
    }

    /// <summary>The zone's component list was replaced: drop the references we still hold to the old ones.</summary>
    public static void ForgetAll() => Cache.Clear();

    /// <summary>The config was reloaded: rebuild from disk next time instead of serving what we baked last time.</summary>
    public static void InvalidateAll()
    {
        // Clones are destroyed before the cache is cleared so none are left orphaned under the
        // holder.
        foreach (var built in Cache.Values)
            if (built is not null) UnityEngine.Object.Destroy(built.gameObject);

        Cache.Clear();
    }

    private static GameObject Holder()
    {
        if (_holder is not null) return _holder;

        // Created once and kept for the session. Being inactive, it keeps every clone parented to
        // it inactive in the hierarchy, so the cloned components never run while they are
        // templates.
        _holder = new GameObject("ArmoryPrefabs");
        _holder.SetActive(false);
        _holder.hideFlags = HideFlags.HideAndDontSave;
        // Lets the holder and its cached clones survive scene loads.
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        return _holder;
    }

    private static HybridEquipmentComponent Build(LoadedWeapon weapon, HybridEquipmentComponent basePrefab)
    {
        var definition = weapon.Definition.Model;

        // The bundle's mesh list and pack.json's part list share an index: mesh i is drawn with part i's
        // materials and sits at part i's offset. A single-mesh model keeps the old one-entry form.
        var meshes = definition.Meshes is { Count: > 0 } named ? named : new List<string> { definition.Mesh };
        var parts = definition.Parts ?? new List<ModelPart>();
        var count = Math.Max(meshes.Count, parts.Count);
        var resolved = new List<Mesh>();

        for (var i = 0; i < count; i++)
        {
            // A part's own mesh name wins; otherwise the mesh list index is clamped. For example,
            // with Meshes [a, b] and three parts where part 2 names no mesh, i = 2 reads
            // meshes[min(2, 1)] and gets b.
            var meshName = i < parts.Count && !string.IsNullOrEmpty(parts[i].Mesh) ? parts[i].Mesh : meshes[Math.Min(i, meshes.Count - 1)];
            var loaded = ClientAssets.Mesh(weapon, meshName);
            if (loaded is null)
            {
                Plugin.Logger.LogError($"{weapon.Key}: mesh '{meshName}' not found in bundle");
                // Every mesh is checked before anything is cloned, so a missing mesh leaves
                // nothing to clean up.
                return null;
            }

            resolved.Add(loaded);
        }

        var holder = Holder();
        var clone = UnityEngine.Object.Instantiate(basePrefab.gameObject, holder.transform, false);
        clone.name = "Armory_" + weapon.PrefabName;

        // Every mesh or skinned mesh renderer under the clone.
        var renderers = clone.GetComponentsInChildren<Renderer>(true).Where(r => r.TryCast<MeshRenderer>() is not null || r.TryCast<SkinnedMeshRenderer>() is not null).ToList();
        // The first renderer's material is the template for the single material that all renderers
        // share.
        if (renderers.Count == 0 || renderers[0].sharedMaterial is null)
        {
            Plugin.Logger.LogError($"{weapon.Key}: base weapon has no mesh renderer/material to reuse");
            UnityEngine.Object.Destroy(clone);
            return null;
        }

        var material = BuildMaterial(weapon, renderers[0].sharedMaterial);
        var kinds = new List<string>();

        for (var i = 0; i < renderers.Count; i++)
        {
            var renderer = renderers[i];
            // Renderers are paired with meshes by index. Extra renderers reuse the last mesh, and
            // meshes beyond the renderer count go unused.
            var mesh = resolved[Math.Min(i, resolved.Count - 1)];
            // Renderers past the part list have no part, so they use the model-level offset,
            // rotation and scale. ToVector turns a missing or malformed vector into zero.
            var part = i < parts.Count ? parts[i] : null;

            var offset = ToVector(part?.Offset ?? definition.Offset, Vector3.zero);
            var rotation = Quaternion.Euler(ToVector(part?.Rotation ?? definition.Rotation, Vector3.zero));
            var scale = part?.Scale ?? definition.Scale;

            renderer.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(new[] { material });
            // Renames the renderer's object after the mesh it now shows.
            renderer.gameObject.name = mesh.name + "_GEO";

            if (renderer.TryCast<SkinnedMeshRenderer>() is { } skinned)
            {
                // Pinning a skinned weapon to its own bone, skinned at the bind pose: the geometry lands
                // where a static mesh at (offset, rotation, scale) would, and the renderer keeps its skeleton.
                skinned.sharedMesh = SkinToFirstBone(mesh, skinned.sharedMesh, offset, rotation, scale);
                kinds.Add("skinned");
                continue;
            }

            // A static weapon: point the renderer at our mesh and reset the transforms above it, but only
            // up to the nearest attachment point on the way up, which stays as the base prefab set it.
            var filter = renderer.GetComponent<MeshFilter>();
            // A MeshRenderer with no MeshFilter keeps the new material but shows no new mesh and
            // adds no entry to kinds.
            if (filter is not null)
            {
                filter.sharedMesh = mesh;

                var geo = filter.transform;
                var anchor = AttachmentRoot(geo, clone.transform);
                // Transforms from the geometry up to the anchor are reset (the geometry's own is
                // set below); the anchor keeps its own transform. For clone/Attach/Pivot/Geo, where
                // Attach carries the marker, Pivot is reset and Attach is left alone. Where the
                // geometry itself carries the marker, nothing above it is reset.
                for (var parent = geo; parent is not null && parent != anchor; parent = parent.parent)
                {
                    parent.localPosition = Vector3.zero;
                    parent.localRotation = Quaternion.identity;
                    parent.localScale = Vector3.one;
                }

                // The part's placement goes on the geometry itself, after its parents are neutral,
                // so it is measured from the anchor.
                geo.localPosition = offset;
                geo.localRotation = rotation;
                geo.localScale = Vector3.one * scale;

                kinds.Add("static");
            }
        }

        // This check comes after the clone has been changed, so a failure here destroys the
        // modified clone as well.
        var component = clone.GetComponent<HybridEquipmentComponent>();
        if (component is null)
        {
            Plugin.Logger.LogError($"{weapon.Key}: cloned prefab lost its HybridEquipmentComponent");
            UnityEngine.Object.Destroy(clone);
            return null;
        }

        Plugin.Debug($"{weapon.Key}: model built from {string.Join(", ", resolved.Select(m => $"'{m.name}' ({m.vertexCount} verts)"))} " +
                     $"on {renderers.Count} renderer(s) [{string.Join(", ", kinds)}], {clone.GetComponentsInChildren<Component>(true).Length} components cloned from base");

        return component;
    }

    /// <summary>
    /// The nearest ancestor of the geometry (below the clone's root) that carries an attachment marker,
    /// or the root itself when there is none.
    /// </summary>
    private static Transform AttachmentRoot(Transform geo, Transform root)
    {
        // The search starts at the geometry itself and stops before the root, so a marker on the
        // root is never returned as the anchor.
        for (var current = geo; current is not null && current != root; current = current.parent)
            if (current.GetComponent<HybridEquipmentAttachment>() is not null) return current;

        return root;
    }

    /// <summary>
    /// Bakes a single-bone skin for a weapon: the mesh geometry is transformed by (offset, rotation, scale)
    /// and bound to bone 0 with its full weight, using the base mesh's first bind pose.
    /// </summary>
    private static Mesh SkinToFirstBone(Mesh mesh, Mesh baseMesh, Vector3 offset, Quaternion rotation, float scale)
    {
        // The copy is what gets changed, so the bundled mesh asset stays untouched for other
        // builds.
        var copy = UnityEngine.Object.Instantiate(mesh);
        copy.name = mesh.name;

        // The same mapping the static path applies, written out as a matrix: scale the local axes,
        // rotate, then translate. Normals are rotation-only.
        var transform = Matrix4x4.TRS(offset, rotation, Vector3.one * scale);

        // These getters hand back copies, so the changes are assigned back afterwards.
        var vertices = copy.vertices;
        var normals = copy.normals;

        // MultiplyPoint3x4 applies scale, then rotation, then translation. With scale 2, rotation
        // (0, 90, 0) and offset (0, 1, 0), the vertex (1, 0, 0) becomes (2, 0, 0), then (0, 0,
        // -2), then (0, 1, -2).
        for (var i = 0; i < vertices.Length; i++) vertices[i] = transform.MultiplyPoint3x4(vertices[i]);
        // Uniform scale does not change a direction, so rotating the normals is enough. A mesh
        // with no normals skips this loop.
        for (var i = 0; i < normals.Length; i++) normals[i] = rotation * normals[i];

        copy.vertices = vertices;
        copy.normals = normals;
        // Tangents are rebuilt from the moved vertices and rotated normals.
        copy.RecalculateTangents();

        var weights = new BoneWeight[vertices.Length];
        // Every vertex is fully bound to bone 0, so the whole weapon follows that one bone.
        for (var i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
        copy.boneWeights = weights;

        var bindposes = baseMesh.bindposes;
        // A single bind pose is enough because only bone 0 is referenced. A base mesh with no bind
        // poses falls back to identity.
        copy.bindposes = new[] { bindposes.Length > 0 ? bindposes[0] : Matrix4x4.identity };
        // Bounds are recomputed because the vertices have moved.
        copy.RecalculateBounds();

        return copy;
    }

    /// <summary>
    /// The base weapon's material with our albedo/normal/mask/emission in and everything else left alone.
    /// </summary>
    internal static Material BuildMaterial(LoadedWeapon weapon, Material baseMaterial)
    {
        var definition = weapon.Definition.Model;
        // Copying the base material leaves the base prefab's shared material unchanged.
        var material = new Material(baseMaterial) { name = "Armory_" + weapon.PrefabName };

        SetTexture(material, "_BaseColorMap", ClientAssets.Texture(weapon, definition.Albedo), weapon, definition.Albedo);
        SetTexture(material, "_NormalMap", ClientAssets.Texture(weapon, definition.Normal), weapon, definition.Normal);
        SetTexture(material, "_MaskMap", ClientAssets.Texture(weapon, definition.Mask), weapon, definition.Mask);

        // _BaseColor is the multiplier over the albedo map: reset it to white so the bundled art
        // is drawn as it ships.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        // Both colour properties are set because a shader may expose either name.
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);

        // The emissive map is only sampled with the _EMISSIVE_COLOR_MAP keyword enabled. Bundles without
        // an emission map get it off again, with the emission cleared to black.
        var emission = ClientAssets.Texture(weapon, definition.Emission);
        // The map is used only when the texture loaded and the shader has the slot. Every other
        // case goes to the clearing branch.
        if (emission is not null && material.HasProperty("_EmissiveColorMap"))
        {
            material.SetTexture("_EmissiveColorMap", emission);
            material.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }
        else
        {
            if (material.HasProperty("_EmissiveColorMap")) material.SetTexture("_EmissiveColorMap", Texture2D.blackTexture);
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
            if (material.HasProperty("_EmissiveColorLDR")) material.SetColor("_EmissiveColorLDR", Color.black);
        }

        var emissionColor = definition.EmissionColor;
        // This runs after the clearing branch, so an explicit colour of exactly four floats
        // overrides the black even when there is no emission map.
        if (emissionColor is { Length: 4 } && material.HasProperty("_EmissiveColor"))
            material.SetColor("_EmissiveColor", new Color(emissionColor[0], emissionColor[1], emissionColor[2], emissionColor[3]));

        return material;
    }

    private static void SetTexture(Material material, string property, Texture2D texture, LoadedWeapon weapon, string name)
    {
        // A null name means the channel is not configured, so nothing is logged.
        if (name == null) return; // channel not used by this model

        if (texture is null)
        {
            // A configured name that the bundle lacks leaves the stock map in place.
            Plugin.Logger.LogWarning($"{weapon.Key}: texture '{name}' not found in bundle");
            return;
        }

        // A shader without the property skips the texture without a warning.
        if (material.HasProperty(property)) material.SetTexture(property, texture);
    }

    private static Vector3 ToVector(float[] values, Vector3 fallback)
        => values is { Length: 3 } ? new Vector3(values[0], values[1], values[2]) : fallback;
}
