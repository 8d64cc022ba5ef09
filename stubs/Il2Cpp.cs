/*
 * Stand-in for Il2CppInterop (the bridge BepInEx's IL2CPP loader puts between managed mods and
 * the game's IL2CPP runtime) and for the Il2CppSystem types (the game's own mscorlib) that the mod
 * uses. Objects are plain managed objects; a "native pointer" is a GC handle, so the IL2CPP entry
 * points resolve classes, methods and objects from it and invoke them through reflection.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every object that lives on the IL2CPP side.</summary>
    public class Il2CppObjectBase
    {
        private IntPtr _pointer;

        /// <summary>The object's native pointer (a GC handle on the stand-in), made on first use.</summary>
        public IntPtr Pointer => _pointer != IntPtr.Zero ? _pointer : (_pointer = IL2CPP.ToPointer(this));

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: a fixed-length array whose elements are read and written in place.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) => Items = items ?? Array.Empty<T>();

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }

        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The IL2CPP type of a managed type.</summary>
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }

    /// <summary>An exception thrown on the IL2CPP side, handed over as a pointer.</summary>
    public sealed class Il2CppException : Exception
    {
        public Il2CppException(IntPtr exception) : base((IL2CPP.FromPointer(exception) as Exception)?.Message ?? "IL2CPP exception") { }
    }

    /// <summary>
    /// The IL2CPP runtime's entry points. Pointers are GC handles: an object's, a class's (its
    /// System.Type) or a method's (its MethodInfo).
    /// </summary>
    public static unsafe class IL2CPP
    {
        internal static IntPtr ToPointer(object value) => value == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(value));

        internal static object FromPointer(IntPtr pointer) => pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target;

        public static IntPtr il2cpp_object_get_class(IntPtr obj) => ToPointer(FromPointer(obj).GetType());

        /// <summary>A method of the class by name and parameter count.</summary>
        public static IntPtr GetIl2CppMethod(IntPtr clazz, bool isGeneric, string methodName, string returnTypeName, params string[] argTypes)
        {
            var type = (System.Type)FromPointer(clazz);
            var method = type.GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == argTypes.Length)
                ?? throw new MissingMethodException(type.Name, methodName);
            return ToPointer(method);
        }

        /// <summary>
        /// Calls the method on obj. Each parameter is an object pointer for reference types, or a
        /// pointer to the value for value types. The result is a boxed object pointer, or zero for void.
        /// </summary>
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            var info = (System.Reflection.MethodInfo)FromPointer(method);
            var parameters = info.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                args[i] = type.IsValueType ? Marshal.PtrToStructure((IntPtr)param[i], type) : FromPointer((IntPtr)param[i]);
            }
            try
            {
                var result = info.Invoke(FromPointer(obj), args);
                return info.ReturnType == typeof(void) ? IntPtr.Zero : ToPointer(result);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                exc = ToPointer(e.InnerException);
                return IntPtr.Zero;
            }
        }

        /// <summary>Address of a boxed value's data.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => GCHandle.Alloc(FromPointer(obj), GCHandleType.Pinned).AddrOfPinnedObject();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed classes with the IL2CPP runtime; on the stand-in every class already is one. Kept for the namespace the mod imports.</summary>
    public static class ClassInjector
    {
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Version information of the IL2CPP runtime the game was built with. Kept for the namespace the mod imports.</summary>
    public static class UnityVersionHandler
    {
    }
}

namespace Il2CppSystem
{
    /// <summary>System.Object of the game's runtime.</summary>
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
    }

    /// <summary>System.Type of the game's runtime, one instance per managed type.</summary>
    public sealed class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Known = new();
        private readonly System.Type _type;

        private Type(System.Type type) => _type = type;

        public static Type From(System.Type type)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(type, out var wrapped)) Known[type] = wrapped = new Type(type);
                return wrapped;
            }
        }

        public string Name => _type.Name;

        public Reflection.MethodInfo GetMethod(string name) =>
            _type.GetMethod(name) is { } method ? new Reflection.MethodInfo(method) : null;
    }
}

namespace Il2CppSystem.Reflection
{
    public sealed class MethodInfo : Il2CppSystem.Object
    {
        private readonly System.Reflection.MethodInfo _method;

        internal MethodInfo(System.Reflection.MethodInfo method) => _method = method;

        public Il2CppSystem.Object Invoke(Il2CppSystem.Object obj, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object> parameters) =>
            _method.Invoke(obj, parameters?.Select(p => (object)p).ToArray()) as Il2CppSystem.Object;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Dictionary of the game's runtime.</summary>
    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _entries = new();

        public int Count => _entries.Count;

        public TValue this[TKey key]
        {
            get => _entries[key];
            set => _entries[key] = value;
        }

        public bool ContainsKey(TKey key) => _entries.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _entries.TryGetValue(key, out value);
        public void Clear() => _entries.Clear();

        public Enumerator GetEnumerator() => new(_entries.ToList());

        public sealed class Enumerator
        {
            private readonly List<KeyValuePair<TKey, TValue>> _snapshot;
            private int _index = -1;

            internal Enumerator(List<KeyValuePair<TKey, TValue>> snapshot) => _snapshot = snapshot;

            public KeyValuePair<TKey, TValue> Current => _snapshot[_index];
            public bool MoveNext() => ++_index < _snapshot.Count;
        }
    }
}
