// Stand-in for Il2CppInterop: the base of every IL2CPP-side object, type injection, and Il2CppSystem's List.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        /// <summary>
        /// Pointers in this stub are increasing counters, not addresses of native IL2CPP objects.
        /// </summary>
        public nint Pointer { get; } = (nint)System.Threading.Interlocked.Increment(ref lastPointer);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
