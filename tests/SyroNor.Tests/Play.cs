using System;
using System.IO;
using Example;

// Runs the start (example/) with a script of player actions and returns what it printed.
static class Play
{
    public static string Script(params string[] lines) => Steps(null, lines);

    // A step is a script line, or a host action or check (Action) run between the lines; the
    // UserData folder can be filled before boot.
    public static string Steps(Action<string> userData, params object[] steps)
    {
        var old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            string dir = Directory.CreateTempSubdirectory("syronor").FullName;
            MelonLoader.Utils.MelonEnvironment.UserDataDirectory = dir;
            userData?.Invoke(dir);
            Start.Boot();
            foreach (var s in steps)
                if (s is Action a) a(); else Start.Run((string)s);
        }
        finally { Console.SetOut(old); }
        return output.ToString();
    }
}
