/*
 * Stand-in for Unity's Entities package (ECS): worlds, entities with struct components, tags and
 * dynamic buffers, queries and managed systems. Components are kept per entity by type;
 * GetComponentData hands out a copy, GetBuffer a live view, queries leave out Prefab-tagged
 * entities, and Instantiate deep-copies an entity without its Prefab tag.
 */
using Unity.Collections;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>Tag of a prefab entity: a template that queries leave out.</summary>
    public struct Prefab { }

    public struct ComponentType
    {
        public System.Type Type;

        /// <summary>
        /// Both give the same value in this stub, holding only the type; in Unity they differ in
        /// access mode, read-only versus read-write.
        /// </summary>
        public static ComponentType ReadOnly<T>() => new() { Type = typeof(T) };
        public static ComponentType ReadWrite<T>() => new() { Type = typeof(T) };

        public Il2CppSystem.Type GetManagedType() => Il2CppSystem.Type.From(Type);
        public override string ToString() => Type?.Name ?? "None";
    }

    /// <summary>A buffer's element list; Clone gives the copy an instantiated entity gets.</summary>
    internal interface IBufferStore
    {
        IBufferStore Clone();
    }

    internal sealed class BufferStore<T> : List<T>, IBufferStore
    {
        public BufferStore() { }
        private BufferStore(IEnumerable<T> items) : base(items) { }
        public IBufferStore Clone() => new BufferStore<T>(this);
    }

    /// <summary>A live view of an entity's buffer: writes change the entity.</summary>
    public struct DynamicBuffer<T>
    {
        private readonly List<T> _items;

        internal DynamicBuffer(List<T> items) => _items = items;

        public bool IsCreated => _items != null;
        public int Length => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Add(T element)
        {
            _items.Add(element);
            return _items.Count - 1;
        }

        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
    }

    /// <summary>The entities of one world and their components.</summary>
    internal sealed class EntityStore
    {
        public readonly Dictionary<int, (int Version, Dictionary<System.Type, object> Components)> Entities = new();
        public int NextIndex = 1;
    }

    public struct EntityManager
    {
        private readonly EntityStore _store;

        internal EntityManager(EntityStore store) => _store = store;

        private Dictionary<System.Type, object> Components(Entity entity) =>
            _store.Entities.TryGetValue(entity.Index, out var e) && e.Version == entity.Version
                ? e.Components
                : throw new ArgumentException($"{entity} does not exist");

        public bool Exists(Entity entity) =>
            entity.Index != 0 && _store.Entities.TryGetValue(entity.Index, out var e) && e.Version == entity.Version;

        public Entity CreateEntity(params ComponentType[] types)
        {
            var entity = new Entity { Index = _store.NextIndex++, Version = 1 };
            var components = new Dictionary<System.Type, object>();
            _store.Entities[entity.Index] = (1, components);
            foreach (var type in types) components[type.Type] = NewComponent(type.Type);
            return entity;
        }

        private static object NewComponent(System.Type type) =>
            typeof(IBufferElementData).IsAssignableFrom(type)
                ? Activator.CreateInstance(typeof(BufferStore<>).MakeGenericType(type))
                : Activator.CreateInstance(type);

        public void DestroyEntity(Entity entity)
        {
            if (Exists(entity)) _store.Entities.Remove(entity.Index);
        }

        /// <summary>True for components, tags and buffers alike.</summary>
        public bool HasComponent<T>(Entity entity) => Exists(entity) && Components(entity).ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) =>
            Components(entity).TryGetValue(typeof(T), out var value) && value is T component
                ? component
                : throw new ArgumentException($"{entity} has no {typeof(T).Name}");

        public void SetComponentData<T>(Entity entity, T component)
        {
            var components = Components(entity);
            if (!components.ContainsKey(typeof(T))) throw new ArgumentException($"{entity} has no {typeof(T).Name}");
            components[typeof(T)] = component;
        }

        public bool AddComponent<T>(Entity entity)
        {
            var components = Components(entity);
            if (components.ContainsKey(typeof(T))) return false;
            components[typeof(T)] = NewComponent(typeof(T));
            return true;
        }

        public void AddComponentData<T>(Entity entity, T component) => Components(entity)[typeof(T)] = component;

        public bool RemoveComponent<T>(Entity entity) => Components(entity).Remove(typeof(T));

        public DynamicBuffer<T> AddBuffer<T>(Entity entity)
        {
            var buffer = new BufferStore<T>();
            Components(entity)[typeof(T)] = buffer;
            return new DynamicBuffer<T>(buffer);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) =>
            Components(entity).TryGetValue(typeof(T), out var value) && value is List<T> list
                ? new DynamicBuffer<T>(list)
                : throw new ArgumentException($"{entity} has no buffer of {typeof(T).Name}");

        /// <summary>A deep copy of the entity, buffers included, without its Prefab tag.</summary>
        public Entity Instantiate(Entity source)
        {
            var entity = CreateEntity();
            var components = Components(entity);
            foreach (var (type, value) in Components(source))
            {
                if (type == typeof(Prefab)) continue;
                components[type] = value is IBufferStore buffer ? buffer.Clone() : value;
            }
            return entity;
        }

        public NativeArray<ComponentType> GetComponentTypes(Entity entity, Allocator allocator) =>
            new(Components(entity).Keys.Select(t => new ComponentType { Type = t }).ToArray());

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(_store, types);
    }

    /// <summary>Marks a struct as a buffer element rather than a component.</summary>
    public interface IBufferElementData { }

    /// <summary>The entities having every listed component, prefabs left out.</summary>
    public sealed class EntityQuery : IDisposable
    {
        private readonly EntityStore _store;
        private readonly ComponentType[] _types;

        internal EntityQuery(EntityStore store, ComponentType[] types)
        {
            _store = store;
            _types = types;
        }

        /// <summary>
        /// Entities come back sorted by index in this stub; Unity returns them in chunk order,
        /// which need not match index order.
        /// </summary>
        public NativeArray<Entity> ToEntityArray(Allocator allocator) =>
            new(_store.Entities
                .Where(e => !e.Value.Components.ContainsKey(typeof(Prefab)) && _types.All(t => e.Value.Components.ContainsKey(t.Type)))
                .OrderBy(e => e.Key)
                .Select(e => new Entity { Index = e.Key, Version = e.Value.Version })
                .ToArray());

        public void Dispose() { }
    }

    public class World
    {
        public static readonly List<World> s_AllWorlds = new();

        private readonly EntityStore _store = new();
        private readonly List<ComponentSystemBase> _systems = new();

        public World(string name)
        {
            Name = name;
            s_AllWorlds.Add(this);
        }

        public string Name { get; }
        /// <summary>
        /// Always true in this stub; in Unity it turns false once the world is disposed.
        /// </summary>
        public bool IsCreated => true;
        public EntityManager EntityManager => new(_store);

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.OfType<T>().FirstOrDefault();

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            var system = new T();
            system.World = this;
            _systems.Add(system);
            system.Create();
            return system;
        }

        /// <summary>One frame: every system's update, in creation order; an exception is logged and the next system goes on.</summary>
        public void Update()
        {
            foreach (var system in _systems.ToList())
            {
                try
                {
                    system.Update();
                }
                catch (Exception e)
                {
                    UnityEngine.Object.LogError(e.ToString());
                }
            }
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;

        internal void Create() => OnCreate();

        /// <summary>
        /// Calls OnUpdate every time in this stub; in Unity a system is skipped while it is
        /// disabled or while its required queries are empty.
        /// </summary>
        public void Update() => OnUpdate();

        protected virtual void OnCreate() { }
        protected abstract void OnUpdate();
    }

    public abstract class SystemBase : ComponentSystemBase { }
}
