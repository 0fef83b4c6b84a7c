using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using StubHost;
using UnityEngine;

namespace Example;

/// <summary>
/// The start: does what the loader and the game do around the mod. It loads SyroNor.dll's class
/// named by [assembly: MelonInfo], calls OnInitializeMelon, loads scene "Main" (the stand-in game
/// sets up its town), then runs frames of 1/30 s while it reads player actions, one a line:
///   wait S | time HHMM | day NAME | cash N | give ID N | goto NAME | at X Y Z | look | use TEXT
///   key NAME | mouse B [S] | aim X Y | click TEXT | offer ID N PRICE | save | screen | state
///   deal NAME PAY | npc NAME enter BUILDING | npc NAME leave | scene NAME | turn DEG [PITCH]
/// '#' starts a comment.
/// </summary>
public static class Start
{
    public const float Dt = 1f / 30f;
    public static MelonMod Mod { get; private set; }

    public static int Main(string[] args)
    {
        TextReader script = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        Boot();
        string line;
        while ((line = script.ReadLine()) != null) Run(line);
        return 0;
    }

    public static void Boot()
    {
        Engine.Reset();
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SyroNor.dll"));
        Mod = Loader.Load(asm);
        Mod.OnInitializeMelon();
        LoadScene("Main");
    }

    /// <summary>The loader loads a scene: the game sets it up, then the mod's OnSceneWasLoaded and a frame.</summary>
    public static void LoadScene(string name)
    {
        Game.LoadScene(name);
        Mod.OnSceneWasLoaded(name == "Main" ? 1 : 0, name);
        Frame();
    }

    public static void Frame()
    {
        Engine.Frame(Dt);
        Media.Advance(Dt);
        Mod.OnUpdate();
        Mod.OnLateUpdate();
        Engine.BeginGui();
        Mod.OnGUI();
        Engine.EndGui();
    }

    public static void Wait(float seconds)
    {
        for (float t = 0f; t < seconds; t += Dt) Frame();
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public static void Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        string rest = string.Join(" ", w.Skip(1));
        Console.WriteLine("> " + line.Trim());
        switch (w[0])
        {
            case "wait": Wait(F(w[1])); break;
            case "time": Game.SetTime(int.Parse(w[1])); Frame(); break;
            case "day": Game.SetDay(w[1]); Frame(); break;
            case "cash": Game.SetCash(F(w[1])); Frame(); break;
            case "give": Game.Give(w[1], int.Parse(w[2])); Frame(); break;
            case "goto": Game.GoToDoor(rest); Frame(); break;
            case "at": Game.Teleport(new Vector3(F(w[1]), F(w[2]), F(w[3]))); Frame(); break;
            case "look":
                foreach (var p in Game.Prompts()) Console.WriteLine("  prompt: " + p);
                break;
            case "use":
                if (!Game.Use(rest)) Console.WriteLine("  no prompt in reach with \"" + rest + "\"");
                Frame();
                break;
            case "key": Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); Frame(); break;
            case "mouse":
                Engine.HoldMouse(int.Parse(w[1]), w.Length > 2 ? F(w[2]) : Dt);
                Wait(w.Length > 2 ? F(w[2]) + Dt : 2 * Dt);
                break;
            case "aim": Engine.SetMouse(new Vector2(F(w[1]), F(w[2]))); Frame(); break;
            case "click":
                Engine.QueueClick(rest);
                Frame();
                if (Engine.UnmatchedClick != null) Console.WriteLine("  no button with \"" + rest + "\"");
                break;
            case "offer": Game.Offer(w[1], int.Parse(w[2]), F(w[3])); Frame(); break;
            case "save": Game.Save(); Frame(); break;
            case "screen":
                foreach (var s in Engine.Drawn) Console.WriteLine("  screen: " + s);
                break;
            case "state": Console.WriteLine("  " + Game.State()); break;
            case "deal": Game.Deal(w[1], F(w[2])); Frame(); break;
            case "npc": Game.MoveNpc(w[1], w[2] == "enter" ? string.Join(" ", w.Skip(3)) : null); Frame(); break;
            case "scene": LoadScene(w[1]); break;
            case "turn": Game.Turn(F(w[1]), w.Length > 2 ? F(w[2]) : 0f); Frame(); break;
            default: Console.WriteLine("  unknown command: " + w[0]); break;
        }
    }
}
