using System.IO;
using Example;

// Runs the start (example/) with a script of player actions and returns what it printed.
static class Play
{
    public static string Script(params string[] lines)
    {
        var old = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try
        {
            MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Directory.CreateTempSubdirectory("syronor").FullName;
            Start.Boot();
            foreach (var line in lines) Start.Run(line);
        }
        finally { System.Console.SetOut(old); }
        return output.ToString();
    }
}
