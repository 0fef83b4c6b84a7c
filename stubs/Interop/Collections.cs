// Stand-in for the IL2CPP interop layer (Il2CppSystem.Collections.Generic): the engine-side list, for running the mod outside the game.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Engine-side list: a plain list of what was added.</summary>
    public class List<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
