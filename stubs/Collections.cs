/*
 * Stand-in for Unity's Collections package: native containers as plain managed structs over
 * shared storage (a copy of the struct sees the same entries, as with the real containers),
 * fixed strings, and the unsafe allocator helpers.
 */
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        Persistent = 4,
    }

    public struct NativeArray<T> : IEnumerable<T>, IDisposable
    {
        private T[] _items;

        public NativeArray(T[] items) => _items = items;

        public int Length => _items?.Length ?? 0;

        /// <summary>
        /// Get only in this stub; Unity's NativeArray indexer can also set elements.
        /// </summary>
        public T this[int index] => _items[index];

        public void Dispose() => _items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeList<T>
    {
        private List<T> _items;

        public NativeList() => _items = new List<T>();

        public int Length => _items?.Count ?? 0;

        public T this[int index] => _items[index];

        public void Add(T value) => _items.Add(value);
    }

    /// <summary>A hash map; copies of the struct share one table.</summary>
    public struct NativeParallelHashMap<TKey, TValue>
    {
        private Dictionary<TKey, TValue> _table;

        public NativeParallelHashMap(int capacity) => _table = new Dictionary<TKey, TValue>(capacity);

        public TValue this[TKey key]
        {
            get => _table.TryGetValue(key, out var value) ? value : throw new ArgumentException($"Key {key} not found");
            set => _table[key] = value;
        }

        public int Count() => _table.Count;
        public bool ContainsKey(TKey key) => _table.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _table.TryGetValue(key, out value);
        public bool TryAdd(TKey key, TValue value) => _table.TryAdd(key, value);
        public void Clear() => _table.Clear();

        /// <summary>
        /// The allocator is ignored in this stub; in Unity it sets how the returned key array is
        /// allocated.
        /// </summary>
        public NativeArray<TKey> GetKeyArray(Allocator allocator) => new(_table.Keys.ToArray());
    }

    /// <summary>A UTF-8 string stored inline, up to 125 bytes.</summary>
    public unsafe struct FixedString128Bytes
    {
        private ushort _length;
        private fixed byte _bytes[126];

        public FixedString128Bytes(string value)
        {
            fixed (byte* bytes = _bytes) _length = FixedText.Write(value, bytes, 125);
        }

        public static implicit operator FixedString128Bytes(string value) => new(value);

        public override string ToString()
        {
            fixed (byte* bytes = _bytes) return System.Text.Encoding.UTF8.GetString(bytes, _length);
        }
    }

    internal static unsafe class FixedText
    {
        public static ushort Write(string value, byte* target, int capacity)
        {
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(value ?? "");
            if (utf8.Length > capacity) throw new ArgumentException($"'{value}' is longer than {capacity} bytes");
            for (int i = 0; i < utf8.Length; i++) target[i] = utf8[i];
            return (ushort)utf8.Length;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        /// <summary>
        /// The allocator is ignored, so Temp memory lasts until Free is called; Unity reclaims Temp
        /// allocations at the end of the frame.
        /// </summary>
        public static void* Malloc(long size, int alignment, Allocator allocator) => NativeMemory.AlignedAlloc((nuint)size, (nuint)alignment);
        public static void Free(void* memory, Allocator allocator) => NativeMemory.AlignedFree(memory);
        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);
    }
}
