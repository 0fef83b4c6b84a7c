// Stand-in for the game (Il2CppScheduleOne.DevUtilities): the singleton bases of the game's managers, for running the mod outside the game.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>
    /// Holds the one live instance of T. The first T made while none is alive becomes the instance
    /// (the game does this in Awake); a destroyed instance no longer exists.
    /// </summary>
    internal static class SingletonSlot<T> where T : MonoBehaviour
    {
        static T instance;

        internal static void Offer(T candidate)
        {
            if (instance == null) instance = candidate;
        }

        internal static T Instance => instance == null ? null : instance;

        internal static bool Exists => instance != null;
    }

    /// <summary>Base of the local player's components (movement, camera, inventory...).</summary>
    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        protected PlayerSingleton() { SingletonSlot<T>.Offer((T)this); }

        public static T Instance => SingletonSlot<T>.Instance;

        public static bool InstanceExists => SingletonSlot<T>.Exists;
    }

    /// <summary>Base of the networked managers (money, time...). There is no network here.</summary>
    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        protected NetworkSingleton() { SingletonSlot<T>.Offer((T)this); }

        public static T Instance => SingletonSlot<T>.Instance;

        public static bool InstanceExists => SingletonSlot<T>.Exists;
    }

    /// <summary>Base of the local managers (HUD, save and load...).</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        protected Singleton() { SingletonSlot<T>.Offer((T)this); }

        public static T Instance => SingletonSlot<T>.Instance;

        public static bool InstanceExists => SingletonSlot<T>.Exists;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>Named by the mod in a using static directive; it takes nothing from it.</summary>
    public static class Staircase
    {
    }
}
