// Stand-in for the Unity engine (UnityEngine.SceneManagement, UnityEngine.Resources): the active scene and resources registered by the host, for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene; the default value is no scene (as for project assets).</summary>
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }

        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        /// <summary>The scene the host loaded last (StubHost.Engine.SetActiveScene).</summary>
        public static Scene GetActiveScene() => new Scene(StubHost.Engine.ActiveSceneName ?? "");
    }
}

namespace UnityEngine
{
    /// <summary>Assets the host registered under a path (StubHost.Engine.AddResource).</summary>
    public static class Resources
    {
        internal static readonly List<KeyValuePair<string, Object>> entries = new List<KeyValuePair<string, Object>>();

        static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/').ToLowerInvariant();

        public static T Load<T>(string path) where T : Object
        {
            string p = Norm(path);
            foreach (var e in entries)
                if (e.Key == p && e.Value is T t && t) return t;
            return null;
        }

        /// <summary>Every registered asset of type T at or under the path.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string p = Norm(path);
            var list = new List<T>();
            foreach (var e in entries)
                if ((p.Length == 0 || e.Key == p || e.Key.StartsWith(p + "/", StringComparison.Ordinal)) && e.Value is T t && t) list.Add(t);
            return list.ToArray();
        }

        /// <summary>Every live object of type T: scene objects (active or not) and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true, true);

        internal static void Add(string path, Object asset)
        {
            entries.Add(new KeyValuePair<string, Object>(Norm(path), asset));
        }
    }
}
