/*
 * Grows the native PrefabGUID list behind ItemKeyLookup in place by rewriting its UnsafeList
 * header, and logs a state per world only when it changes. EnsureCapacity must be handed a pointer
 * to the live header. It swaps the buffer and capacity but leaves Length as it was.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Armory.Core;

/// <summary>
/// Keeps the ItemKeyLookup list usable: when an append would exceed its
/// capacity, the list is grown instead of failing.
///</summary>
public static class ItemKeyFix
{
    /// <summary>
    /// Keyed by world name, this holds the last state string logged for that world.
    /// </summary>
    private static readonly Dictionary<string, string> LastState = new();

    /// <summary>Logs the fix state once per world, and again only when it changes.</summary>
    private static void Report(World world, string state)
    {
        if (LastState.TryGetValue(world.Name, out var last) && last == state)
        {
            return;
        }

        LastState[world.Name] = state;
        Plugin.Debug($"[{world.Name}] ItemKeyLookup: {state}");
    }

    /// <summary>
    /// Reads the first pointer-sized field of the NativeList value, which is the address stored at
    /// its start.
    /// </summary>
    private static unsafe nint ListPointer(NativeList<PrefabGUID> list)
        => *(nint*)&list;

    /// <summary>UnsafeList&lt;T&gt; as it is laid out in memory.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UnsafeListHeader
    {
        public unsafe void* Ptr;
        public int Length;
        public int Capacity;
        public ushort AllocatorIndex;
        public ushort AllocatorVersion;
        public int Padding;
    }

    /// <summary>Grows the list so it holds at least the needed entries; only built-in allocators can be grown.</summary>
    private static unsafe void EnsureCapacity(UnsafeListHeader* list, int needed)
    {
        if (list->Capacity >= needed)
        {
            return;
        }

        // Indices up to Allocator.Persistent map straight onto the built-in Allocator enum, and
        // the cast on the next line relies on that.
        if (list->AllocatorIndex > (ushort)Allocator.Persistent)
        {
            throw new InvalidOperationException(
                $"ItemKeyLookup list uses custom allocator {list->AllocatorIndex}, cannot grow it");
        }

        var allocator = (Allocator)list->AllocatorIndex;
        // Capacity at least doubles: capacity 100 with 101 needed gives 200, and capacity 0 gives
        // exactly the needed count. Each entry takes 4 bytes, which sets the byte sizes below.
        var grown = Math.Max(needed, list->Capacity * 2);
        var newPtr = UnsafeUtility.Malloc(grown * 4, 4, allocator);
        // The first Length entries are copied before the old buffer is freed, and only then is the
        // header pointed at the new one.
        UnsafeUtility.MemCpy(newPtr, list->Ptr, list->Length * 4L);
        UnsafeUtility.Free(list->Ptr, allocator);
        list->Ptr = newPtr;
        list->Capacity = grown;
        Plugin.Debug($"ItemKeyLookup: list grown to capacity {grown} (allocator {list->AllocatorIndex})");
    }
}
