// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime, Il2CppSystem): engine-side delegates and their conversion, for running the mod outside the game.
using System;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the engine-side delegate type T (Il2CppSystem.Action, Func...).</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppObjectBase
        {
            if (@delegate == null) return null;
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, new object[] { @delegate }, null);
        }
    }
}

namespace Il2CppSystem
{
    /// <summary>Engine-side Action; made by DelegateSupport.ConvertDelegate, called by the game with Invoke.</summary>
    public sealed class Action : Il2CppObjectBase
    {
        private readonly System.Action target;

        internal Action(System.Delegate d)
        {
            target = d as System.Action ?? (() => d.DynamicInvoke());
        }

        public void Invoke() => target();
    }

    public sealed class Action<T1, T2> : Il2CppObjectBase
    {
        private readonly System.Action<T1, T2> target;

        internal Action(System.Delegate d)
        {
            target = d as System.Action<T1, T2> ?? ((a, b) => d.DynamicInvoke(a, b));
        }

        public void Invoke(T1 arg1, T2 arg2) => target(arg1, arg2);
    }

    public sealed class Func<T1, T2, TResult> : Il2CppObjectBase
    {
        private readonly System.Func<T1, T2, TResult> target;

        internal Func(System.Delegate d)
        {
            target = d as System.Func<T1, T2, TResult> ?? ((a, b) => (TResult)d.DynamicInvoke(a, b));
        }

        public TResult Invoke(T1 arg1, T2 arg2) => target(arg1, arg2);
    }
}
