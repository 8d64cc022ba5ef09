/*
 * Calls a method of the game's managed data dictionary through the IL2CPP runtime directly, with
 * the key and value handed over as native object pointers.
 */
using System;
using Il2CppInterop.Runtime;
using ProjectM;


namespace Armory.Core
{
    public static partial class WeaponInstaller
    {
        /// <summary>
        /// Invokes methodName on the dictionary with the key and, when valuePointer is not zero, the
        /// value ("set_Item"); without it only the key is passed ("ContainsKey"). Returns the method's
        /// bool result, false for a void method.
        /// </summary>
        private static unsafe bool InvokeWithKey(Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> map, string methodName, PrefabLookupKey key, IntPtr valuePointer)
        {
            bool withValue = valuePointer != IntPtr.Zero;
            IntPtr method = IL2CPP.GetIl2CppMethod(IL2CPP.il2cpp_object_get_class(map.Pointer), false, methodName,
                withValue ? "System.Void" : "System.Boolean", withValue ? new[] { "TKey", "TValue" } : new[] { "TKey" });
            void** args = stackalloc void*[2];
            args[0] = (void*)key.Pointer;
            args[1] = (void*)valuePointer;
            IntPtr exception = IntPtr.Zero;
            IntPtr result = IL2CPP.il2cpp_runtime_invoke(method, map.Pointer, args, ref exception);
            if (exception != IntPtr.Zero)
            {
                throw new Il2CppException(exception);
            }

            return result != IntPtr.Zero && *(bool*)IL2CPP.il2cpp_object_unbox(result);
        }
    }
}
