/*
 * Stand-in for the game's visual equipment: the components on its equipment prefabs
 * (HybridEquipmentComponent, HybridEquipmentAttachment), the prefabs themselves (a sword whose
 * static mesh is itself the weapon attachment, a two-part axe with static meshes under one, a skinned leather chest piece on a named-joint
 * skeleton for the male and the female body, a hood on a head attachment), item icons, and a text
 * description of a prefab hierarchy for the host's output. The prefabs are built once, in code,
 * from small box meshes and a material on the game's character shader.
 */
using ProjectM;
using ProjectM.Hybrid;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectM.Hybrid
{
    /// <summary>Sits on the root of every equipment prefab.</summary>
    public class HybridEquipmentComponent : MonoBehaviour
    {
    }
}

namespace ProjectM
{
    /// <summary>Marks the part of an equipment prefab that follows a skeleton joint, with an offset.</summary>
    public class HybridEquipmentAttachment : MonoBehaviour
    {
        public AttachBone TargetBone;
        public Vector3 LocalTranslationOffset;

        /// <summary>Euler angles in degrees.</summary>
        public Vector3 LocalRotationOffset;

        /// <summary>The joint an attachment follows.</summary>
        public enum AttachBone
        {
            None = 0,
            Head = 1,
            LeftHand = 2,
            RightHand = 3,
            LeftFoot = 4,
            RightFoot = 5,
            Weapon01 = 6,
            Weapon02 = 7,
            Chest = 11,
            Neck = 12,
            Gut = 13,
            Pelvis = 14,
            LeftHip = 15,
            LeftKnee = 16,
            RightHip = 17,
            RightKnee = 18,
            LeftShoulder = 19,
            LeftElbow = 20,
            RightShoulder = 21,
            RightElbow = 22,
        }
    }
}

namespace StandIn
{
    /// <summary>The game's equipment prefabs and item icons.</summary>
    internal static class EquipmentPrefabs
    {
        private static readonly Dictionary<string, HybridEquipmentComponent> Built = new();
        private static readonly Dictionary<string, Sprite> Icons = new();

        private static readonly Shader CharacterShader = new("Stunlock/Character",
            ("_BaseColorMap", ShaderPropertyType.Texture), ("_BaseColor", ShaderPropertyType.Color),
            ("_NormalMap", ShaderPropertyType.Texture), ("_NormalScale", ShaderPropertyType.Float),
            ("_MaskMap", ShaderPropertyType.Texture), ("_Metallic", ShaderPropertyType.Float),
            ("_EmissiveColorMap", ShaderPropertyType.Texture), ("_EmissiveColor", ShaderPropertyType.Color),
            ("_Tiling", ShaderPropertyType.Vector), ("_CustomizationMask", ShaderPropertyType.Texture),
            ("_SkinColor", ShaderPropertyType.Color));

        /// <summary>Skeleton joints in bone order: name, parent index, male position (Unity space, metres).</summary>
        private static readonly (string Name, int Parent, Vector3 Position)[] Joints =
        {
            ("Root_JNT", -1, new(0f, 0f, 0f)),
            ("Pelvis_JNT", 0, new(0f, 1.0f, 0f)),
            ("Gut_JNT", 1, new(0f, 1.15f, 0.02f)),
            ("Chest_JNT", 2, new(0f, 1.35f, 0.03f)),
            ("Neck01_JNT", 3, new(0f, 1.55f, 0f)),
            ("Head_JNT", 4, new(0f, 1.65f, 0.02f)),
            ("Left_Shoulder_JNT", 3, new(-0.2f, 1.5f, 0f)),
            ("Left_Elbow_JNT", 6, new(-0.45f, 1.3f, 0.02f)),
            ("Left_Wrist_JNT", 7, new(-0.6f, 1.1f, 0.05f)),
            ("Right_Shoulder_JNT", 3, new(0.2f, 1.5f, 0f)),
            ("Right_Elbow_JNT", 9, new(0.45f, 1.3f, 0.02f)),
            ("Right_Wrist_JNT", 10, new(0.6f, 1.1f, 0.05f)),
            ("Left_Hip_JNT", 1, new(-0.1f, 0.95f, 0f)),
            ("Left_Knee_JNT", 12, new(-0.12f, 0.5f, 0.03f)),
            ("Left_Ankle_JNT", 13, new(-0.12f, 0.08f, 0f)),
            ("Right_Hip_JNT", 1, new(0.1f, 0.95f, 0f)),
            ("Right_Knee_JNT", 15, new(0.12f, 0.5f, 0.03f)),
            ("Right_Ankle_JNT", 16, new(0.12f, 0.08f, 0f)),
            ("Weapon01_JNT", 11, new(0.62f, 1.05f, 0.1f)),
            ("Cape_01_JNT", 3, new(0f, 1.45f, -0.15f)),
            ("Cape_02_JNT", 19, new(0f, 1.1f, -0.2f)),
        };

        /// <summary>The prefab's HybridEquipmentComponent (the female variant where there is one), or null for an unknown name.</summary>
        public static HybridEquipmentComponent Get(string prefabName, bool female)
        {
            string key = prefabName == "EQP_Chest_Leather" && female ? prefabName + "_F" : prefabName;
            if (Built.TryGetValue(key, out var prefab)) return prefab;
            GameObject root = prefabName switch
            {
                "EQP_Sword_Iron" => Blade(prefabName, "Sword_Iron", new Mesher()
                    .Box(new(0f, 0.55f, 0f), new(0.06f, 0.8f, 0.012f))
                    .Box(new(0f, 0.14f, 0f), new(0.22f, 0.03f, 0.04f))
                    .Box(new(0f, 0.05f, 0f), new(0.03f, 0.16f, 0.03f))),
                "EQP_Axe_Iron" => Weapon(prefabName,
                    ("Axe_Iron_Head", new Mesher().Box(new(0.08f, 0.62f, 0f), new(0.16f, 0.14f, 0.02f))),
                    ("Axe_Iron_Handle", new Mesher().Box(new(0f, 0.35f, 0f), new(0.035f, 0.7f, 0.035f)))),
                "EQP_Chest_Leather" => Chest(key, female),
                "EQP_Headgear_Hood" => Hood(prefabName),
                _ => null,
            };
            return root is null ? null : Built[key] = root.GetComponent<HybridEquipmentComponent>();
        }

        /// <summary>A game icon: a sprite named name, one per name.</summary>
        public static Sprite Icon(string name)
        {
            if (!Icons.TryGetValue(name, out var sprite))
                Icons[name] = sprite = new Sprite { name = name };
            return sprite;
        }

        /// <summary>A weapon whose parts each have their own static renderer under one attachment.</summary>
        private static GameObject Weapon(string prefabName, params (string Model, Mesher Mesher)[] parts)
        {
            var root = Root(prefabName);
            var attach = Child(root, "Attach", new(0f, 0.01f, 0.02f));
            var attachment = attach.AddComponent<HybridEquipmentAttachment>();
            attachment.TargetBone = HybridEquipmentAttachment.AttachBone.Weapon01;
            attachment.LocalTranslationOffset = new(0f, 0.02f, 0f);
            attachment.LocalRotationOffset = new(0f, 0f, -90f);
            var pivot = Child(attach, "Pivot", new(0f, -0.05f, 0f));
            pivot.transform.localRotation = Quaternion.Euler(new(0f, 90f, 10f));
            foreach (var (model, mesher) in parts)
                StaticMesh(Child(pivot, model + "_GEO", Vector3.zero), mesher.Build(model), GameMaterial(model, false));
            return root;
        }

        /// <summary>A one-piece weapon whose renderer's own object carries the attachment, under a tilted grip.</summary>
        private static GameObject Blade(string prefabName, string model, Mesher mesher)
        {
            var root = Root(prefabName);
            var grip = Child(root, "Grip", new(0f, 0.01f, 0.02f));
            grip.transform.localRotation = Quaternion.Euler(new(0f, 90f, 10f));
            var geo = Child(grip, model + "_GEO", Vector3.zero);
            geo.AddComponent<HybridEquipmentAttachment>().TargetBone = HybridEquipmentAttachment.AttachBone.Weapon01;
            StaticMesh(geo, mesher.Build(model), GameMaterial(model, false));
            return root;
        }

        private static GameObject Hood(string prefabName)
        {
            var root = Root(prefabName);
            var attach = Child(root, "Attach", Vector3.zero);
            var attachment = attach.AddComponent<HybridEquipmentAttachment>();
            attachment.TargetBone = HybridEquipmentAttachment.AttachBone.Head;
            attachment.LocalTranslationOffset = new(0f, 0.05f, -0.01f);
            attachment.LocalRotationOffset = new(-10f, 0f, 0f);
            var material = GameMaterial("Hood", false);
            StaticMesh(Child(attach, "Hood_GEO", new(0f, 0.02f, 0f)), new Mesher().Box(new(0f, 0.08f, -0.01f), new(0.26f, 0.3f, 0.28f)).Build("Hood"), material);
            StaticMesh(Child(attach, "Hood_Tassel_GEO", new(0f, -0.05f, -0.16f)), new Mesher().Box(Vector3.zero, new(0.04f, 0.12f, 0.02f)).Build("Hood_Tassel"), material);
            return root;
        }

        /// <summary>The chest piece: a joint hierarchy and two skinned renderers bound to all of it.</summary>
        private static GameObject Chest(string prefabName, bool female)
        {
            float k = female ? 0.94f : 1f;
            var root = Root(prefabName);
            var bones = new Transform[Joints.Length];
            for (int i = 0; i < Joints.Length; i++)
            {
                var (name, parent, position) = Joints[i];
                var joint = new GameObject(name).transform;
                // Placed in prefab space first, then moved under its parent keeping that place.
                joint.localPosition = position * k;
                if (name == "Head_JNT") joint.localRotation = Quaternion.Euler(new(8f, 0f, 0f));
                if (name == "Weapon01_JNT") joint.localRotation = Quaternion.Euler(new(0f, 0f, -90f));
                joint.SetParent(parent < 0 ? root.transform : bones[parent], true);
                bones[i] = joint;
            }

            string suffix = female ? "_F" : "";
            var material = GameMaterial("Chest_Leather", true);
            var body = new Mesher(k)
                .Box(new(0f, 1.12f, 0.02f), new(0.34f, 0.24f, 0.22f), 1, 2)
                .Box(new(0f, 1.38f, 0.03f), new(0.42f, 0.3f, 0.24f), 2, 3)
                .Box(new(-0.22f, 1.5f, 0f), new(0.14f, 0.1f, 0.16f), 6, 6)
                .Box(new(0.22f, 1.5f, 0f), new(0.14f, 0.1f, 0.16f), 9, 9)
                .Box(new(-0.33f, 1.4f, 0.01f), new(0.1f, 0.22f, 0.1f), 7, 6)
                .Box(new(0.33f, 1.4f, 0.01f), new(0.1f, 0.22f, 0.1f), 10, 9);
            var trim = new Mesher(k).Box(new(0f, 1.0f, 0f), new(0.38f, 0.06f, 0.24f), 1, 1);
            Skinned(root, "Chest_Leather_GEO", body.Build("Chest_Leather" + suffix), material, bones);
            Skinned(root, "Chest_Leather_Trim_GEO", trim.Build("Chest_Leather_Trim" + suffix), material, bones);
            return root;
        }

        private static void Skinned(GameObject root, string name, Mesh mesh, Material material, Transform[] bones)
        {
            var geo = Child(root, name, Vector3.zero);
            // A bind pose maps the mesh's space into its bone's: the bone's world-to-local after
            // the renderer's local-to-world.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * geo.transform.localToWorldMatrix).ToArray();
            var renderer = geo.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.localBounds = mesh.bounds;
            renderer.sharedMaterial = material;
        }

        private static void StaticMesh(GameObject geo, Mesh mesh, Material material)
        {
            geo.AddComponent<MeshFilter>().sharedMesh = mesh;
            geo.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static GameObject Root(string name)
        {
            var root = new GameObject(name);
            root.AddComponent<HybridEquipmentComponent>();
            return root;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }

        /// <summary>A material on the character shader with the model's stock textures bound.</summary>
        private static Material GameMaterial(string model, bool armor)
        {
            var material = new Material(CharacterShader) { name = model + "_MAT" };
            // Every Texture2D constructor in Unity needs a width and a height. These textures are
            // made without either and are given only a name, which is the one texture field the
            // hierarchy description prints.
            material.SetTexture("_BaseColorMap", new Texture2D { name = model + "_Albedo" });
            material.SetTexture("_NormalMap", new Texture2D { name = model + "_Normal" });
            material.SetTexture("_MaskMap", new Texture2D { name = model + "_Mask" });
            material.SetColor("_BaseColor", new Color(0.92f, 0.9f, 0.88f, 1f));
            material.SetColor("_EmissiveColor", Color.black);
            material.SetFloat("_NormalScale", 1f);
            material.SetFloat("_Metallic", armor ? 0.35f : 1f);
            material.SetVector("_Tiling", new Vector4(1f, 1f, 0f, 0f));
            material.EnableKeyword("_NORMALMAP");
            material.EnableKeyword("_MASKMAP");
            if (armor)
            {
                material.SetTexture("_CustomizationMask", new Texture2D { name = model + "_Customization" });
                material.SetColor("_SkinColor", new Color(0.8f, 0.62f, 0.5f, 1f));
                material.EnableKeyword("_CUSTOMIZATION");
            }
            return material;
        }

        /// <summary>Builds a mesh out of boxes: flat-shaded faces, a UV square each, optional two-bone weights.</summary>
        private sealed class Mesher
        {
            private readonly float _scale;
            private readonly List<Vector3> _vertices = new();
            private readonly List<Vector3> _normals = new();
            private readonly List<Vector2> _uv = new();
            private readonly List<BoneWeight> _weights = new();
            private readonly List<int> _triangles = new();
            private bool _skinned;

            public Mesher(float scale = 1f) => _scale = scale;

            /// <summary>A box; with bones, its lower half leans on lowBone and its upper half on highBone.</summary>
            public Mesher Box(Vector3 center, Vector3 size, int lowBone = -1, int highBone = -1)
            {
                _skinned |= lowBone >= 0;
                center *= _scale;
                size *= _scale * 0.5f;
                var axes = new[] { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
                float[] half = { size.x, size.y, size.z };
                for (int a = 0; a < 3; a++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        Vector3 n = axes[a] * sign, u = axes[(a + 1) % 3] * half[(a + 1) % 3], v = axes[(a + 2) % 3] * half[(a + 2) % 3];
                        Vector3 c = center + n * half[a];
                        int first = _vertices.Count;
                        var corners = new[] { c - u - v, c + u - v, c + u + v, c - u + v };
                        var uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                        for (int i = 0; i < 4; i++)
                        {
                            _vertices.Add(corners[i]);
                            _normals.Add(n);
                            _uv.Add(uvs[i]);
                            bool high = corners[i].y >= center.y;
                            _weights.Add(new BoneWeight
                            {
                                boneIndex0 = Math.Max(0, high ? highBone : lowBone),
                                boneIndex1 = Math.Max(0, high ? lowBone : highBone),
                                weight0 = lowBone == highBone ? 1f : 0.7f,
                                weight1 = lowBone == highBone ? 0f : 0.3f,
                            });
                        }
                        // Unity's front faces wind so that cross(b - a, c - a) points along the normal.
                        bool keep = Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), n) > 0f;
                        _triangles.AddRange(keep
                            ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                            : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                    }
                return this;
            }

            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name, vertices = _vertices.ToArray(), normals = _normals.ToArray(), uv = _uv.ToArray() };
                mesh.triangles = _triangles.ToArray();
                if (_skinned) mesh.boneWeights = _weights.ToArray();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>Text description of a game object hierarchy, as the host prints a shown prefab.</summary>
    internal static class Hierarchy
    {
        private static readonly string[] TextureProperties = { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap" };

        /// <summary>
        /// One line per object (indented by depth) with its local position, rotation (Euler
        /// degrees) and scale, then one "- " line per component: renderers with their state, mesh,
        /// vertex count and each material's textures; attachments with their joint and offset.
        /// </summary>
        public static string Describe(GameObject root)
        {
            var text = new System.Text.StringBuilder();
            void Walk(Transform transform, string indent)
            {
                var gameObject = transform.gameObject;
                text.Append(indent).Append(gameObject.name).Append(gameObject.activeSelf ? "" : " (inactive)")
                    .Append(": pos ").Append(transform.localPosition)
                    .Append(" rot ").Append(Euler(transform.localRotation))
                    .Append(" scale ").Append(transform.localScale).Append('\n');
                // Unity's GameObject has no Components property; its components are listed with
                // GetComponents<Component>(). This stub's GameObject exposes them as a property
                // instead.
                foreach (var component in gameObject.Components)
                {
                    string line = component switch
                    {
                        Transform or MeshFilter => null,
                        SkinnedMeshRenderer skinned => $"SkinnedMeshRenderer {State(skinned.enabled)}, {MeshText(skinned.sharedMesh)}, {skinned.bones.Length} bones, " +
                            $"root {skinned.rootBone?.name ?? "none"}, {Materials(skinned)}",
                        MeshRenderer renderer => $"MeshRenderer {State(renderer.enabled)}, {MeshText(component.GetComponent<MeshFilter>()?.sharedMesh)}, {Materials(renderer)}",
                        HybridEquipmentAttachment attachment => $"HybridEquipmentAttachment {attachment.TargetBone}, offset {attachment.LocalTranslationOffset}, " +
                            $"rotation {attachment.LocalRotationOffset}",
                        _ => component.GetType().Name,
                    };
                    if (line != null) text.Append(indent).Append("  - ").Append(line).Append('\n');
                }
                for (int i = 0; i < transform.childCount; i++) Walk(transform.GetChild(i), indent + "  ");
            }
            Walk(root.transform, "");
            return text.ToString().TrimEnd('\n');
        }

        private static string State(bool enabled) => enabled ? "enabled" : "disabled";

        private static string MeshText(Mesh mesh) => mesh is null ? "no mesh" : $"mesh '{mesh.name}' ({mesh.vertexCount} verts)";

        private static string Materials(Renderer renderer) =>
            string.Join("; ", renderer.sharedMaterials.Select(m => m is null ? "material none" :
                $"material '{m.name}' ({string.Join(", ", TextureProperties.Where(m.HasProperty).Select(p => $"{p} {m.GetTexture(p)?.name ?? "none"}"))})"));

        private static string Euler(Quaternion rotation)
        {
            var e = rotation.eulerAngles;
            static string Angle(float degrees)
            {
                float rounded = MathF.Round(degrees, 1);
                return (rounded >= 360f ? rounded - 360f : rounded + 0f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            }
            return $"({Angle(e.x)}, {Angle(e.y)}, {Angle(e.z)})";
        }
    }
}
