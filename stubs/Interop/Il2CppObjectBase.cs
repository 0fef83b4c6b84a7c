// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime): the base of every engine and game object, for running the mod outside the game.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every engine and game object. Casts are plain managed casts here.</summary>
    public class Il2CppObjectBase
    {
        /// <summary>This object as a T; throws InvalidCastException when it is not one.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            throw new InvalidCastException("Can't cast object of type " + GetType().FullName + " to type " + typeof(T).FullName + ".");
        }

        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}
