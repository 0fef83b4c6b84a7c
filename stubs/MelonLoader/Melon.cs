// Stand-in for the mod loader (MelonLoader): mod base classes, logger, coroutines, user-data folder and the MelonInfo attribute, for running the mod outside the game.
using System;
using System.Collections;
using System.IO;

namespace MelonLoader
{
    /// <summary>Names the mod class of an assembly; the loader finds the mod by it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Base of every melon. The host calls the lifecycle methods.</summary>
    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        /// <summary>Log lines of the static methods carry the name of the loaded mod.</summary>
        internal static Instance Default = new Instance(null);

        public static void Msg(string txt) => Default.Msg(txt);
        public static void Warning(string txt) => Default.Warning(txt);
        public static void Error(string txt) => Default.Error(txt);

        /// <summary>A named logger: prints "[Name] text" to standard output.</summary>
        public class Instance
        {
            private readonly string name;

            public Instance(string name)
            {
                this.name = name;
            }

            public void Msg(string txt) => Write(null, txt);
            public void Warning(string txt) => Write("Warning", txt);
            public void Error(string txt) => Write("Error", txt);

            private void Write(string level, string txt)
            {
                string line = string.IsNullOrEmpty(name) ? "" : "[" + name + "] ";
                if (level != null) line += "[" + level + "] ";
                Console.Out.WriteLine(line + txt);
            }
        }
    }

    public static class MelonCoroutines
    {
        /// <summary>Runs the routine on the frame loop of the engine stand-in.</summary>
        public static object Start(IEnumerator routine) => StubHost.Engine.StartCoroutine(routine);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string userData;

        /// <summary>
        /// The user-data folder: set by the host, else the environment variable SYRONOR_USERDATA,
        /// else "UserData" under the current directory.
        /// </summary>
        public static string UserDataDirectory
        {
            get
            {
                if (userData != null) return userData;
                string env = Environment.GetEnvironmentVariable("SYRONOR_USERDATA");
                return string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), "UserData") : env;
            }
            set => userData = value;
        }
    }
}
