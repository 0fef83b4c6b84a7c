using System.Linq;
using StubHost;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// Nightclub jobs 8-11, played through the start.
public class NightclubTests
{
    static readonly string[] Enter = { "time 2200", "goto Nightclub", "look", "use KONTROLLVERLUST", "wait 1" };

    static string[] With(params string[] more) => Enter.Concat(more).ToArray();

    static AudioSource Source(string name) =>
        Object.FindObjectsOfType<AudioSource>().First(a => a.gameObject.name == name);

    [Fact]
    public void AWaiterLeavingHisPlaceEasesOffItInsteadOfJumping()
    {
        // About 70 s in, a waiter gets up from the toilet seat: the body eases off it over 0.6 s.
        Play.Script(With("wait 68"));
        var looks = Object.FindObjectsOfType<Transform>()
            .Where(t => t.name == "CharacterLook" && t.parent != null && t.parent.name == "ClubPerson_waiter").ToArray();
        Assert.NotEmpty(looks);
        var last = looks.Select(l => l.localPosition).ToArray();
        float jump = 0f;
        for (int f = 0; f < 6 * 30; f++)
        {
            Example.Start.Frame();
            for (int i = 0; i < looks.Length; i++)
            {
                jump = Mathf.Max(jump, Vector3.Distance(looks[i].localPosition, last[i]));
                last[i] = looks[i].localPosition;
            }
        }
        Assert.True(jump < 0.2f, $"a waiter's body jumped {jump} m in one frame");
    }

    [Fact]
    public void EnteringTheClubBuildsTheCrowd()
    {
        string log = Play.Script(With("look"));
        Assert.Contains("  prompt: Enter KONTROLLVERLUST", log);
        Assert.Matches(@"Nightclub: [1-9]\d* people inside \(looks copied from [1-9]\d* different NPCs\)", log);
        Assert.Contains("Nightclub: the bouncer looks like Bruce.", log);
        // A shirt the game knows only through the newer avatar objects joins the wardrobe.
        Assert.Contains("Wardrobe: found through the newer avatar objects: Flannel Shirt (layer)", log);
        Assert.Contains("Nightclub: interior built", log);
        Assert.Contains("Player entered: Nightclub.", log);
        Assert.Contains("  prompt: Leave the club", log);
    }

    [Fact]
    public void OutsideTheClubAtNightHasSignsQueueAndBass()
    {
        string log = Play.Script("time 2200", "goto Nightclub", "wait 1");
        Assert.Contains("Nightclub: neon signs at x=-43.55 / -60.45, 7 people in the queue.", log);
        Assert.Contains("Nightclub: the game's music \"nightclub_music_muffled\" at the building is replaced by the club's.", log);
        var bass = Source("ClubBass");
        Assert.True(bass.isPlaying);
        Assert.StartsWith("Kontrollverlust_", bass.clip.name);
    }

    [Fact]
    public void MusicPlaysARenderedTrackAndTurnsHardAfterHalfPastMidnight()
    {
        Play.Steps(null, With("wait 1").Cast<object>().Append((System.Action)(() =>
        {
            var music = Source("ClubMusic");
            Assert.True(music.isPlaying);
            Assert.Equal("Kontrollverlust_A", music.clip.name);
            Assert.True(music.timeSamples > 32000);   // over a second of the track has played
        })).Concat(new object[] { "key F9", "time 0100", "use KONTROLLVERLUST", "wait 1" }).ToArray());
        Assert.Equal("Kontrollverlust_E", Source("ClubMusic").clip.name);   // back in after 0:30: the hour's track

        Play.Script("time 0100", "goto Nightclub", "use KONTROLLVERLUST", "wait 1");
        Assert.Equal("Kontrollverlust_E", Source("ClubMusic").clip.name);   // the first hard track
    }

    [Fact]
    public void MusicIsMuffledInTheBackCorner()
    {
        // Club-local x > 3, z < 5 is a back corner: cutoff eases down to 900 Hz, volume to 0.32.
        Play.Script(With("at -1696 301 -1498", "wait 1.5"));
        var music = Source("ClubMusic");
        Assert.Equal(900f, music.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.Equal(0.32f, music.volume, 2);
    }

    [Fact]
    public void CoatCheckCharges2Dollars()
    {
        string log = Play.Script(With("at -1703 301 -1497.5", "look", "use Check your coat", "state", "look", "use Get your coat back", "state"));
        Assert.Contains("  prompt: Check your coat ($2)", log);
        Assert.Contains("cash $498 |", log);
        Assert.Matches(@"prompt: Get your coat back \(ticket #\d+\)", log);
        Assert.DoesNotContain("cash $496", log);   // getting it back is free
    }

    [Fact]
    public void CoatCheckRefusedWithoutTwoDollars()
    {
        string log = Play.Script(With("cash 1", "at -1703 301 -1497.5", "use Check your coat", "state", "look"));
        Assert.Contains("cash $1 |", log);
        Assert.DoesNotContain("Get your coat back", log);
    }

    [Fact]
    public void BarOrderOffers16DrinksChargesAndServes()
    {
        string log = Play.Script(With("at -1709.5 301 -1489", "use Order a drink", "screen", "click 1.", "wait 4", "state", "look"));
        Assert.Contains("screen: Label: Bar: \"What are you having?\"", log);
        Assert.Contains("screen: Button: 16.  ", log);
        Assert.DoesNotContain("screen: Button: 17.  ", log);
        Assert.Contains("screen: Button: 1.  Strobe Shot   -   $5", log);
        Assert.Contains("cash $495 |", log);
        Assert.Contains("  prompt: Take drink", log);
    }

    [Fact]
    public void GOnTheDanceFloorDances()
    {
        string log = Play.Script(With("at -1702 300.1 -1489", "key G", "wait 1", "screen"));
        Assert.Contains("Player dances (", log);
        Assert.Contains("screen: Label: LMB - next dance    G - stop", log);
    }

    [Fact]
    public void FogMachinesBurstAfterEntering()
    {
        // Emission is off: only a burst (8-15 s after entering) puts fog out.
        Play.Script(With());
        var fog = Object.FindObjectsOfType<ParticleSystem>().Where(p => p.gameObject.name == "FogLow").ToArray();
        Assert.NotEmpty(fog);
        Assert.All(fog, p => Assert.True(p.isPlaying));
        Assert.All(fog, p => Assert.Equal(0L, Media.Emitted(p)));
        Example.Start.Wait(16f);
        Assert.All(fog, p => Assert.True(Media.Emitted(p) > 0));
        Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.gameObject.name == "FogJet");
    }

    static bool InCigarette(Transform t)
    {
        for (; t != null; t = t.parent) if (t.name == "SyroNor_Cigarette") return true;
        return false;
    }

    [Fact]
    public void BumACigaretteAndSmokeIt()
    {
        string log = Play.Script(With("at -1691.35 301 -1485.8", "look", "use smoke to spare", "wait 1.5"));
        Assert.Contains("  prompt: Got a smoke to spare?", log);
        var paper = Object.FindObjectsOfType<Transform>().Single(t => t.name == "PaperPivot" && InCigarette(t));
        Assert.Equal(1f, paper.localScale.z);
        Example.Start.Run("mouse 1");   // right click: one 3.6 s puff burns a quarter of the paper
        Example.Start.Wait(3.8f);
        Assert.Equal(Mathf.Lerp(0.18f, 1f, 0.75f), paper.localScale.z, 3);
    }

    [Fact]
    public void SellToAClubberOnTheDealScreen()
    {
        string log = Play.Script(With("give meth 3", "at -1692.4 301 -1485.3", "look", "use Sell meth", "offer meth 1 60", "state"));
        Assert.Contains("  prompt: Sell meth", log);
        Assert.Contains("Nightclub: sold meth to Frank for $60 (your price $70)", log);
        Assert.Contains("cash $560 | bank $0 | 22:00 Monday (day 0) | inventory: meth x 2", log);
    }

    [Fact]
    public void FlickAshAddsAshToTheTray()
    {
        string log = Play.Script(With("at -1690.7 300.5 -1482.5", "look"));
        Assert.Contains("  prompt: Flick ash", log);
        int before = Object.FindObjectsOfType<Transform>().Count(t => t.name == "Ash");
        Example.Start.Run("use Flick ash");
        Example.Start.Wait(0.1f);
        Assert.Equal(before + 3, Object.FindObjectsOfType<Transform>().Count(t => t.name == "Ash"));
    }

    [Fact]
    public void LateGuestsLookHighAndAt4TheClubCloses()
    {
        string log = Play.Script("time 0300", "goto Nightclub", "use KONTROLLVERLUST", "wait 1", "time 0405", "wait 3.5", "screen");
        Assert.Matches(@"Nightclub: \w+ looks high on (Marijuana|Cocaine|Methamphetamine|Shrooms)", log);
        Assert.Contains("Nightclub: closing time - the guests go home", log);
        Assert.DoesNotContain("closing time", log.Substring(0, log.IndexOf("> time 0405")));
    }

    [Fact]
    public void OverFiveMinutesTheMusicBreaksDropsAndSpeaksTheQueueComesInAndACustomerBegs()
    {
        string log = Play.Script("time 0020", "give meth 1", "goto Nightclub", "use KONTROLLVERLUST", "wait 318", "use Sell", "offer meth 1 60");
        Assert.Contains("Nightclub: QUIET bars - the dancers pause", log);
        Assert.Contains("Nightclub: the kick is back - dancing again", log);
        Assert.Contains("Nightclub: vocal - ", log);
        Assert.Contains("Nightclub: DROP - track ", log);
        Assert.Matches(@"Nightclub: \w+ came in from the queue\.", log);
        // The seated guests (sofas, bar stools, ramp edge, the sleeper) find their seats under them.
        Assert.DoesNotContain("had no seat under them", log);
        // After five minutes a guest who can buy runs up to beg; selling opens the deal screen.
        Assert.Matches(@"Nightclub: \w+ runs up to the player to beg", log);
        Assert.Contains("(game) success chance shown", log);
    }

    // Runs one script line in the town already booted and returns what it printed.
    static string Run(string line)
    {
        var old = System.Console.Out;
        var output = new System.IO.StringWriter();
        System.Console.SetOut(output);
        try { Example.Start.Run(line); }
        finally { System.Console.SetOut(old); }
        return output.ToString();
    }

    [Fact]
    public void SomeAltAndRaveClubbersComeAsPunksInCombatBoots()
    {
        string log = Play.Script(With());
        Assert.Matches(@"Nightclub: punk look \((mohawk|neon hair)\): .*Combat Boots", log);
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Garment_CombatBoots" && t.gameObject.activeInHierarchy);
    }

    [Fact]
    public void SmokersTalkInSpeechBubblesOnlyWhileFacingThem()
    {
        // Where the smokers who talk are in sight (the others' bodies are solid and hide a speaker).
        string log = Play.Script(With("at -1692 300 -1485.4", "wait 6", "screen"));
        // A bubble near the speaker is drawn at full size, 500x76.
        Assert.Matches(@"screen: Label: [^\n]+ \[\d+,\d+ 500x76\]", log.Substring(log.LastIndexOf("> screen")));
        Assert.DoesNotMatch(@"500x76", Run("turn 180") + Run("screen"));   // turned round
    }

    [Fact]
    public void LightShowSwingsTheMovingHeadsAndSwitchesLasersOnAfterEightBars()
    {
        Play.Script(With());
        var heads = Object.FindObjectsOfType<Transform>().Where(t => t.name == "MovingHead").ToArray();
        Transform lasers = Object.FindObjectsOfType<Transform>().Single(t => t.name == "LaserBox").parent.Find("Lasers");   // inactive
        Assert.NotEmpty(heads);
        var before = heads.Select(h => h.localRotation).ToArray();
        Assert.False(lasers.gameObject.activeSelf);   // bars 0-7 of 16: no lasers
        Example.Start.Wait(13f);                      // 150 bpm: bar 8 starts 12.8 s into the track
        Assert.All(heads.Zip(before), p => Assert.NotEqual(p.Second, p.First.localRotation));
        Assert.True(lasers.gameObject.activeSelf);
        Transform pivot = lasers.GetComponentsInChildren<Transform>().First(t => t.name == "LaserPivot");
        Quaternion aim = pivot.localRotation;
        Example.Start.Wait(0.3f);
        Assert.NotEqual(aim, pivot.localRotation);
    }

    [Fact]
    public void AManWalksToTheUrinalAndTheSkaterIsCheered()
    {
        Play.Script(With());
        var people = Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("ClubPerson_")).ToArray();
        // The urinals stand at club-local x 10.35, z 2.45 or 3.4; nobody is there at first.
        bool AtUrinal(Transform p) => Mathf.Abs(p.localPosition.x - 10.35f) < 0.3f
            && (Mathf.Abs(p.localPosition.z - 2.45f) < 0.3f || Mathf.Abs(p.localPosition.z - 3.4f) < 0.3f);
        Assert.DoesNotContain(people, AtUrinal);
        string log = "";
        bool urinalUsed = false;
        // Up to 150 s, until both were seen (a cheer needs a third landed trick attempt).
        for (int s = 0; s < 150 && !(urinalUsed && log.Contains("cheers the skater")); s++)
        {
            log += Run("wait 1");
            urinalUsed |= people.Any(AtUrinal);
        }
        Assert.True(urinalUsed);   // the first visit comes 15-25 s after entering
        // Every third trick attempt that lands, a watcher or ramp sitter cheers the skater on.
        Assert.Matches(@"Nightclub: \w+ \((watcher|rampsitter)\) cheers the skater: "".+"" \(attempt \d+\)", log);
    }

    [Fact]
    public void TheCrowdRunsOnTheGameClipsFromTheStartAt23()
    {
        // In a process of its own, as a player starts it: the mod tests clip sampling once per
        // process, so in this test process only the first club entry would log it.
        string dir = Directory.CreateTempSubdirectory("syronor").FullName;
        var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Example.exe" : "Example"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
        info.Environment["SYRONOR_USERDATA"] = dir;
        using var start = System.Diagnostics.Process.Start(info);
        start.StandardInput.Write("time 2300\ngoto Nightclub\nuse Enter\nwait 1\n");
        start.StandardInput.Close();
        string log = start.StandardOutput.ReadToEnd();
        start.WaitForExit();
        Assert.Contains("Nightclub: game animations on the people: yes", log);
    }
}
