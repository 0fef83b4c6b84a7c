/*
 * Runs the mod through scripted game sessions and checks the log it prints: doors found again
 * after a scene reload, opening hours at the doors, entering and leaving, rain and HUD hidden,
 * game NPCs moving in and out, the progress file for each save, custom art from user data, and the
 * watchdog thread. Each test passes Play.Steps or Play.Script a list of commands, with Action
 * delegates placed among them, and asserts on the log text returned. Play.Steps also takes a setup
 * callback, or null, that gets a directory whose files the mod reads during the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Il2CppScheduleOne.NPCs;
using Xunit;

// Jobs 1 (scene load reset), 2 (doors) and 12 (progress file, F4, custom art, watchdog), through the start.
public class DoorsAndProgressTests
{
    /// <summary>
    /// Regex.Escape makes the text match literally, so the period in "Bud's Bar." matches only a
    /// period; matches do not overlap.
    /// </summary>
    static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    /// <summary>
    /// First throws if no NPC in the scene has that first name, so a missing character fails the
    /// test at once instead of giving null.
    /// </summary>
    static NPC Npc(string first) => UnityEngine.Object.FindObjectsOfType<NPC>().First(n => n.FirstName == first);

    [Fact]
    public void SceneLoadFindsTheDoorsAgainAndForgetsThePlayerInside()
    {
        // One entry, then a reload through Menu back to Main, F9, and a second entry, so each
        // message counted below should appear once for each load or entry, which gives 2.
        string log = Play.Steps(null, "time 1400", "goto Bud's Bar", "use Enter Bud", "wait 0.2",
            "scene Menu", "scene Main", "key F9", "time 1400", "goto Bud's Bar", "use Enter Bud", "wait 0.2", "state");
        Assert.Equal(2, Count(log, "Bud's Bar: door found at"));
        Assert.Equal(2, Count(log, "Church: door found at"));
        Assert.Equal(2, Count(log, "Nightclub: door found at"));
        Assert.Equal(2, Count(log, "Progress loaded: SaveGame_1.txt"));   // progress re-read for the new scene
        // F9 right after the load: the mod no longer counts the player as inside.
        Assert.Equal(0, Count(log, "Player left: Bud's Bar."));
        // The old interior is gone with the scene: the next entry builds it anew.
        Assert.Equal(2, Count(log, "Bud's Bar: interior built"));
        Assert.Equal(2, Count(log, "Player entered: Bud's Bar."));
        // The rain search starts anew: inside again, the town's rain is hidden at once.
        Assert.Contains("| rain hidden", log);
    }

    [Fact]
    public void DoorsShowOpeningHoursAndRefuseWhileClosed()
    {
        // The times sit on both sides of the hours: 10:00 is before the bar opens, 01:30 is after
        // midnight but before its 02:00 close, 19:00 is before the club opens, 03:00 is within the
        // club's hours, and the church still offers entry at 03:00.
        string log = Play.Steps(null, "time 1000", "goto Bud's Bar", "look", "use Closed",
            "time 0130", "look", "time 1900", "goto Nightclub", "look", "time 0300", "look", "goto Church", "look");
        Assert.Contains("  prompt: Closed (open 12:00 - 02:00) [not usable]", log);
        Assert.Contains("  prompt: Enter Bud's Bar", log);  // 01:30, open across midnight
        Assert.Contains("  prompt: Closed (open 20:00 - 04:00) [not usable]", log);
        Assert.Contains("  prompt: Enter KONTROLLVERLUST", log);
        Assert.Contains("  prompt: Enter church", log);
        // The only use is on the refused "Closed" prompt, so no entry may happen.
        Assert.DoesNotContain("Player entered", log);
    }

    [Fact]
    public void EnterLeaveByExitZoneReenterWithoutRebuildAndF9()
    {
        string log = Play.Steps(null, "time 1400", "goto Bud's Bar", "use Enter Bud", "wait 0.2", "state", "look",
            "use Leave the bar", "state", "use Enter Bud", "wait 0.2", "key F9", "state");
        // Two entries but one build: the second entry reuses the interior.
        Assert.Equal(1, Count(log, "Bud's Bar: interior built"));
        Assert.Equal(2, Count(log, "Player entered: Bud's Bar."));
        // One leave through the exit zone and one through F9 while inside.
        Assert.Equal(2, Count(log, "Player left: Bud's Bar."));
        Assert.Contains("  at (-1600, 300, -1498.9) eyes 1.65 m up", log);   // inside, at the interior's entrance, on the floor
        Assert.Contains("  prompt: Leave the bar", log);
        Assert.Equal(2, Count(log, "  at (30, 0, -1.2)"));       // back at the door, both times
    }

    [Fact]
    public void RainIsHiddenIndoorsAndBackOutside()
    {
        string log = Play.Script("time 1400", "goto Bud's Bar", "use Enter Bud", "wait 0.2", "state", "use Leave the bar", "wait 0.1", "state");
        // (?s) lets the dot span line breaks, so "rain shown" only has to come somewhere after
        // "rain hidden".
        Assert.Matches(@"(?s)rain hidden.*rain shown", log);
    }

    [Fact]
    public void GameNpcsInsideAreSeatedVisibleNewOnesComeInAndLeave()
    {
        // Set inside the Action while the player is still in the bar, and asserted after the run,
        // because the later commands move NPCs.
        bool raySeatedAndShown = false;
        string log = Play.Steps(null, "time 1400", "goto Bud's Bar", "use Enter Bud", "wait 1",
            (Action)(() =>
            {
                var ray = Npc("Ray");
                raySeatedAndShown = ray.Avatar.gameObject.activeSelf && ray.Avatar.Animation.CurrentSeat != null;
            }),
            // The game's schedules move people: Ray heads home, Frank comes in.
            "npc Ray leave", "npc Frank enter Bud's Bar", "wait 12");
        Assert.True(raySeatedAndShown);
        Assert.Matches(@"Frank.* is coming into Bud's Bar\.", log);
        Assert.Matches(@"Ray.* is leaving Bud's Bar\.", log);
        // Keith gets no leave command, so nothing may report him leaving.
        Assert.DoesNotMatch(@"Keith.* is leaving", log);
    }

    [Fact]
    public void ProgressFileIsReadPerSaveAndWrittenOnSave()
    {
        string file = null;
        string log = Play.Steps(dir =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "SyroNor"));
                file = Path.Combine(dir, "SyroNor", "SaveGame_1.txt");
                // "note=a=b" checks that a value may itself contain '='; together with the stamps
                // line this gives the 2 values expected in the log.
                File.WriteAllLines(file, new[] { "loyal.stamps=4", "note=a=b" });
            },
            (Action)(() => File.Delete(file)), "save");
        Assert.Contains("Progress loaded: SaveGame_1.txt (2 values).", log);
        // Sorted because the order in which the mod writes the lines is not checked.
        Assert.Equal(new[] { "loyal.stamps=4", "note=a=b" }, File.ReadAllLines(file).OrderBy(l => l).ToArray());
    }

    [Fact]
    public void F4TogglesRecordingModeAndHidesTheHud()
    {
        string log = Play.Script("key F4", "wait 0.1", "state", "key F4", "state");
        Assert.Contains("Recording mode (F4): ON - no game HUD, no compass", log);
        Assert.Contains("Recording mode (F4): OFF", log);
        Assert.Matches(@"(?s)HUD hidden.*HUD shown", log);
    }

    [Fact]
    public void CustomArtFromUserDataReplacesTheClubWallArt()
    {
        // A 3x2 PNG written by the engine's own encoder.
        string log = Play.Steps(dir =>
            {
                // A 3x2 size makes the "(3x2)" in the log show that the file was decoded, not just
                // found.
                var tex = new UnityEngine.Texture2D(3, 2, UnityEngine.TextureFormat.RGBA32, false);
                var art = Path.Combine(dir, "SyroNor", "CustomArt");
                Directory.CreateDirectory(art);
                File.WriteAllBytes(Path.Combine(art, "club_wall_art.png"), (byte[])UnityEngine.ImageConversion.EncodeToPNG(tex));
            },
            "time 2300", "goto Nightclub", "use Enter", "wait 0.1");
        Assert.Contains("Custom art: club_wall_art.png (3x2)", log);
    }

    [Fact]
    public void WatchdogThreadRunsAfterTheFirstFrame()
    {
        Play.Steps(null, "wait 0.1");
        // Reads the private static field "watchdog" of SyroNor.Core by reflection; if no such
        // field exists, GetField gives null and GetValue throws.
        var t = (System.Threading.Thread)typeof(SyroNor.Core).GetField("watchdog", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        // IsBackground means the thread does not keep the process alive at exit.
        Assert.True(t != null && t.IsAlive && t.IsBackground);
        Assert.Equal("SyroNor watchdog", t.Name);
    }
}
