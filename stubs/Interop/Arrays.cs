// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime.InteropTypes.Arrays): engine-side arrays, for running the mod outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// An array held on the engine side. It keeps its own copy of the elements: converting from
    /// or to a managed array copies, as the real interop layer does.
    /// </summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] items;

        protected Il2CppArrayBase(T[] arr)
        {
            items = arr == null ? System.Array.Empty<T>() : (T[])arr.Clone();
        }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> arr) => arr == null ? null : (T[])arr.items.Clone();
    }

    /// <summary>An engine-side array of value types (vertices, bytes, indices...).</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] arr) : base(arr) { }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    /// <summary>An engine-side array of object references (materials, components...).</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] arr) : base(arr) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}
