/*
 * Stand-in for Unity's object model: UnityEngine.Object (Instantiate, Destroy, DontDestroyOnLoad),
 * GameObject, Component, Transform, MonoBehaviour and Application. A GameObject holds
 * its components (its Transform first); Transforms form the hierarchy. Instantiate deep-clones a
 * hierarchy and its components, pointing references to objects inside the original at their
 * clones while shared assets (meshes, materials, textures) stay shared. The host drives frames
 * through MonoBehaviour.RunUpdates.
 */
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public static class Application
    {
        /// <summary>The product name of the running build; set by the host.</summary>
        public static string productName { get; internal set; } = "Game";
    }

    /// <summary>Base of everything Unity can reference: game objects, components and assets.</summary>
    public class Object : Il2CppSystem.Object
    {
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>True once Destroy was called on it.</summary>
        internal bool Destroyed { get; private set; }

        /// <summary>A copy of the asset (mesh and so on), named like Unity names clones.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A deep copy of the hierarchy under parent; its root is named "name(Clone)".</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(GameObject Source, GameObject Copy)>();
            var root = CloneTree(original, map, pairs);
            root.name = original.name + "(Clone)";
            // Every caller passes worldPositionStays false: the local values are taken as local to the new parent.
            root.transform.SetParent(parent, false);

            // Components first exist on every clone, then their fields are copied, so references
            // between any two of them can be pointed at the clones.
            foreach (var (source, copy) in pairs)
                foreach (var component in source.Components.Skip(1))
                {
                    var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                    copy.Attach(clone);
                    map[component] = clone;
                }
            foreach (var (source, copy) in pairs)
                for (int i = 1; i < source.Components.Count; i++)
                    CopyFields(source.Components[i], copy.Components[i], map);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(GameObject, GameObject)> pairs)
        {
            var copy = new GameObject(source.name) { hideFlags = source.hideFlags };
            copy.SetActive(source.activeSelf);
            var from = source.transform;
            var to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            pairs.Add((source, copy));
            for (int i = 0; i < from.childCount; i++)
                CloneTree(from.GetChild(i).gameObject, map, pairs).transform.SetParent(to, false);
            return copy;
        }

        /// <summary>Copies the fields a component type declares below Component, remapping references.</summary>
        private static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(source);
                    if (value is Object reference && map.TryGetValue(reference, out var mapped))
                        value = mapped;
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var items = (Array)array.Clone();
                        for (int i = 0; i < items.Length; i++)
                            if (items.GetValue(i) is Object item && map.TryGetValue(item, out var mappedItem)) items.SetValue(mappedItem, i);
                        value = items;
                    }
                    field.SetValue(copy, value);
                }
        }

        /// <summary>A copy of an asset; only assets that Unity can copy override it.</summary>
        internal virtual Object CloneAsset() => throw new NotSupportedException($"Instantiate of a {GetType().Name}");

        /// <summary>Destroys a game object (with its children and components) or an asset.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.Destroyed = true;
            if (obj is not GameObject gameObject) return;
            gameObject.transform.SetParent(null, false);
            foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
            {
                component.Destroyed = true;
                component.gameObject.Destroyed = true;
                if (component is MonoBehaviour child) MonoBehaviour.Live.Remove(child);
            }
        }

        /// <summary>Keeps the object across scene loads; the stand-in never unloads its one scene.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>An error line as Unity's log shows it through BepInEx.</summary>
        internal static void LogError(string message) => Console.WriteLine($"[Error  : Unity Log] {message}");
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _activeSelf;

        /// <summary>Active itself and every parent active.</summary>
        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.Live.Add(behaviour);
        }

        /// <summary>The first component of type T on this object, or null.</summary>
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>Components of type T on this object and all its descendants, depth first.</summary>
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            void Collect(GameObject gameObject)
            {
                if (!includeInactive && !gameObject.activeInHierarchy) return;
                found.AddRange(gameObject.Components.OfType<T>());
                foreach (var child in gameObject.transform.Children) Collect(child.gameObject);
            }
            Collect(this);
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        /// <summary>A component is named after its game object.</summary>
        public override string name
        {
            get => Owner?.name;
            set => Owner.name = value;
        }

        public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            Owner.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>Position, rotation and scale of a game object, and its place in the hierarchy.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>Moves this transform under parent (null: a root), keeping its world place or its local values.</summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = localToWorldMatrix;
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) SetWorldMatrix(world);
        }

        /// <summary>Sets the local values so that the world matrix becomes world (decomposed into T, R, S).</summary>
        internal void SetWorldMatrix(Matrix4x4 world)
        {
            var local = parent is null ? world : parent.worldToLocalMatrix * world;
            var numeric = new System.Numerics.Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    numeric[c, r] = local[r, c];
            System.Numerics.Matrix4x4.Decompose(numeric, out var scale, out var rotation, out var translation);
            localPosition = new Vector3(translation.X, translation.Y, translation.Z);
            localRotation = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
            localScale = new Vector3(scale.X, scale.Y, scale.Z);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent is null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    /// <summary>A script component; the host calls each live one's Update every frame.</summary>
    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new();
        private static readonly Dictionary<System.Type, MethodInfo> UpdateMethods = new();

        /// <summary>
        /// One frame of script updates: Update() of every live behaviour whose game object is
        /// active in the hierarchy. An exception is logged and the frame goes on.
        /// </summary>
        internal static void RunUpdates()
        {
            foreach (var behaviour in Live.ToList())
            {
                if (behaviour.Destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                var update = FindUpdate(behaviour.GetType());
                try
                {
                    update?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    LogError(e.InnerException?.ToString());
                }
            }
        }

        private static MethodInfo FindUpdate(System.Type type)
        {
            if (UpdateMethods.TryGetValue(type, out var method)) return method;
            for (var t = type; method is null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            return UpdateMethods[type] = method;
        }
    }
}
