// Stand-in for Il2CppInterop, which bridges the plug-in's .NET types into the game's IL2CPP runtime
// and can't run here: registering a type only records it, and an IL2CPP array is a .NET array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) { this.items = items; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
