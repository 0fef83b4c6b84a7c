// Stand-in for the mod loader (MelonLoader): the host's side, which finds and creates the mod, for running the mod outside the game.
using System;
using System.Reflection;
using MelonLoader;

namespace StubHost
{
    public static class Loader
    {
        /// <summary>
        /// Finds the assembly's [assembly: MelonInfo], creates the mod class it names and gives it
        /// a logger with the attribute's name. The caller then calls OnInitializeMelon and the rest.
        /// </summary>
        public static MelonMod Load(Assembly asm)
        {
            if (asm == null) throw new ArgumentNullException(nameof(asm));
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(asm.GetName().Name + " has no [assembly: MelonInfo] attribute.");
            if (info.SystemType == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException("[assembly: MelonInfo] of " + asm.GetName().Name + " does not name a MelonMod.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.Default = new MelonLogger.Instance(info.Name);
            System.IO.Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
            return mod;
        }
    }
}
