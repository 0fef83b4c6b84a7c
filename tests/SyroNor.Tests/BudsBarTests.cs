/*
 * Runs the mod's Bud's Bar features through text scripts of host commands such as time, cash,
 * goto, use, key, wait, screen and state, then checks the log that Play.Script or Play.Steps
 * returns. Most tests build on the shared AtTheBar opening through Run, which sets the clock and
 * cash first and then appends the test's own steps. The log echoes each command as "> command", so
 * After, IndexOf, LastIndexOf and Split cut it at those markers to check what showed before or
 * after a given step. Tests that need saved progress pass Progress to Play.Steps, which also
 * accepts Action delegates that run between commands to inspect engine objects directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

// Bud's Bar through the start: drinks, bottles, darts, last call.
public class BudsBarTests
{
    // Inside the bar, standing at the counter in front of Bud (bar root at -1600, 300, -1500).
    static readonly string[] AtTheBar = { "goto Bud's Bar", "use Bud", "wait 1", "at -1599 301.1 -1495.7" };

    /// <summary>
    /// The time is a four-digit clock string such as "1400". Clock and cash come before AtTheBar,
    /// so both are set before the player enters the bar.
    /// </summary>
    static string Run(string time, string cash, params string[] more)
    {
        var lines = new System.Collections.Generic.List<string> { "time " + time, "cash " + cash };
        lines.AddRange(AtTheBar);
        lines.AddRange(more);
        return Play.Script(lines.ToArray());
    }

    /// <summary>
    /// Uses the last occurrence, so with several "&gt; screen" steps only the final screen's output
    /// remains; if the marker is missing, LastIndexOf returns -1 and Substring throws, which fails
    /// the test.
    /// </summary>
    static string After(string log, string marker) => log.Substring(log.LastIndexOf(marker));

    // One drink per prep kind: 1 beer (PourBeer), 4 shaker (ShakeCocktail), 2 bottle (PourFromBottle).
    [Theory]
    [InlineData("Alpha1", "1.  A Cold One   -   $5", "cash $95")]
    [InlineData("Alpha4", "4.  Fuck It! Martini   -   $12", "cash $88")]
    [InlineData("Alpha2", "2.  Whisky for Alcoholics Who Pretend Dry Whisky Is Tasty   -   $8", "cash $92")]
    public void BudMakesAndServesEachKindOfDrink(string key, string menuRow, string cashAfter)
    {
        string log = Run("1400", "100", "use Talk to Bud", "screen", "key " + key, "state", "look", "wait 16", "look");
        Assert.Contains("screen: Button: " + menuRow, log);
        Assert.Contains(cashAfter, log);
        // served covers only the second look, after the 16-second wait.
        string served = After(log, "> look");
        // The cut ends at the wait, so it includes the first look: no Take drink prompt may appear
        // while the drink is still being made.
        Assert.DoesNotContain("prompt: Take drink", log.Substring(0, log.LastIndexOf("> wait 16")));
        Assert.Contains("prompt: Bud is busy [not usable]", log.Substring(log.IndexOf("> key")));
        Assert.Contains("prompt: Take drink", served);
        Assert.Contains("prompt: Talk to Bud", served);
    }

    [Fact]
    public void HappyHourHalvesDrinkPricesRoundedUp()
    {
        // 18:30 is happy hour, so the $5 beer is halved to 2.5 and rounded up to $3, which takes
        // cash from $100 to $97.
        string log = Run("1830", "100", "use Talk to Bud", "screen", "key Alpha1", "state");
        Assert.Contains("screen: Button: 1.  A Cold One   -   $3 (happy hour)", log);
        Assert.Contains("cash $97", log);
    }

    [Fact]
    public void NoCashNoDrink()
    {
        // With $2, the $5 row is disabled; the later "at" and "turn -90" steps move to the spot
        // the comment below places by the toilet.
        string log = Run("1400", "2", "turn 90", "use Talk to Bud", "screen", "key Alpha1", "wait 0.5", "screen", "look", "state",
            "at -1598 300 -1499.2", "turn -90", "wait 0.5", "screen");
        Assert.Contains("screen: Button (disabled): 1.  A Cold One   -   $5", log);
        // The trailing space keeps this from matching a longer amount such as "cash $20".
        Assert.Contains("cash $2 ", log);
        Assert.DoesNotContain("Bud is busy", log);
        // Facing Bud, his refusal shows: his "Talk to Bud" box does not hide him. From the toilet
        // the wall hides it.
        Assert.Contains("screen: Label: Bud: \"No cash, no drink.", log.Substring(log.IndexOf("> key Alpha1")));
        Assert.DoesNotContain("Bud: ", After(log, "> screen"));
    }

    [Fact]
    public void BuysTodaysDealBottleForCash()
    {
        // $1000 minus the $595 deal price leaves $405.
        string log = Run("1400", "1000", "look", "use Buy Ol' Man", "state");
        Assert.Contains("prompt: Buy Ol' Man Jimmy's - $595 (TODAY'S DEAL)", log);
        Assert.Contains("[SyroNor] Bought Ol' Man Jimmy's for $595.", log);
        Assert.Contains("cash $405", log);
        Assert.Contains("inventory: oldmanjimmys x 1", log);
    }

    [Fact]
    public void BottleRefusedWithoutEnoughCash()
    {
        string log = Run("1400", "100", "look", "use Ol' Man", "state");
        Assert.Contains("prompt: Ol' Man Jimmy's: $595 - not enough cash [not usable]", log);
        Assert.DoesNotContain("Bought", log);
        Assert.Contains("cash $100 ", log);
        Assert.Contains("inventory: empty", log);
    }

    [Fact]
    public void DartsTakesTheBetAndPlaysThreeDartsEach()
    {
        // Three mouse presses at screen centre throw the three darts, each followed by a wait; the
        // last, longer wait lets the round finish before the final screen.
        string log = Run("1400", "1000", "at -1599 301.1 -1494.5", "use Play darts", "screen", "click Bet $10", "state",
            "aim 960 540", "mouse 0", "wait 2", "mouse 0", "wait 2", "mouse 0", "wait 12", "screen");
        Assert.Contains("screen: Button: Bet $10", log);
        Assert.Contains("cash $990", log);
        string end = After(log, "> screen");
        // Matches a total followed by three comma-separated parts in parentheses without fixing
        // their values, since the throws vary.
        Assert.Matches(new Regex(@"screen: Label: You: \d+   \([^,()]+, [^,()]+, [^,()]+\)"), end);
        Assert.Contains("screen: Button: Again ($10)", end);
        // Any of the three outcomes passes, because the scores are not fixed.
        Assert.True(end.Contains("You win $20!") || end.Contains("A tie - bet returned.") || end.Contains(" wins."));
    }

    [Fact]
    public void LastCallThenClosingTime()
    {
        // At 01:40 nothing is announced; moving the clock to 01:46 and then 02:01, with a wait
        // after each, must log last call and then closing time, written without the leading zero.
        string log = Run("0140", "0", "wait 1", "time 0146", "wait 1", "time 0201", "wait 1");
        Assert.DoesNotContain("last call at 140", log);
        Assert.Contains("[SyroNor] Bud's Bar: last call at 146", log);
        Assert.Contains("[SyroNor] Bud's Bar: closing time at 201", log);
    }

    // Nine paid drinks stamp the loyalty card; the tenth is free and clears the card.
    [Fact]
    public void TenthDrinkIsOnTheHouse()
    {
        var lines = new System.Collections.Generic.List<string>();
        // Thirteen rounds of ordering drink 9, each followed by a 15-second wait.
        for (int i = 0; i < 13; i++) lines.AddRange(new[] { "use Talk to Bud", "screen", "key Alpha9", "state", "wait 15" });
        // Splitting on the order command gives a leading chunk for the setup, then one chunk per
        // order, so turns[i] for i of 1 or more holds the i-th order.
        string[] turns = Run("1400", "100", lines.ToArray()).Split("> use Talk to Bud");
        int free = System.Array.FindIndex(turns, t => t.Contains("next drink FREE!"));
        // An index above 9 means at least nine orders came before the free one.
        Assert.True(free > 9, "no free drink offered");
        Assert.Contains("screen: Button: 9.  Just a Cola (Designated Driver)   -   FREE", turns[free]);
        // Nine paid drinks take $100 down to $73, so each costs $3; the free order leaves cash at
        // $73, and the next order after it costs $3 again ($70) with the card shown empty.
        Assert.Contains("cash $73 ", turns[free - 1]);
        Assert.Contains("cash $73 ", turns[free]);
        Assert.Contains("\u25a1 \u25a1 \u25a1 \u25a1 \u25a1 \u25a1 \u25a1 \u25a1 \u25a1 \u25a1  (10th drink free)", turns[free + 1]);
        Assert.Contains("cash $70 ", turns[free + 1]);
    }

    // A stool sitter orders on his own and Bud takes it up: nobody else orders, yet Bud answers him.
    [Fact]
    public void StoolRegularOrdersFromBud()
    {
        // Turning 90 degrees faces the stools, and 70 rounds of 3 seconds give 210 seconds for a
        // regular to order on his own.
        var lines = new System.Collections.Generic.List<string> { "turn 90" };
        for (int i = 0; i < 70; i++) lines.AddRange(new[] { "wait 3", "screen" });
        // With no cash the player cannot order, so any "Another one" reply must be to a stool
        // sitter.
        string log = Run("1400", "0", lines.ToArray());
        Assert.Contains("screen: Label: Bud: \"Another one, ", log);
    }

    // Bud's first job (6 Cuke for $50), the note on the bar (2 Flu Medicine for $45), a $10 rumour.
    [Fact]
    public void BudsFirstJobDailyRequestAndRumour()
    {
        // The items are handed over first; the cash then moves $100 to $150 for the Cuke job, to
        // $195 for the flu medicine, and to $185 after the $10 rumour.
        string log = Run("1400", "100", "give cuke 6", "give flumedicine 2",
            "use Talk to Bud", "click Need a hand", "use Talk to Bud", "screen", "click Give 6 Cuke", "state",
            "use Talk to Bud", "click Give 2 x Flu", "state", "turn 90", "use Talk to Bud", "click Heard anything", "state",
            "wait 0.5", "screen", "wait 1", "use Talk to Bud", "screen");
        Assert.Contains("screen: Label: 1/5  Fridge Run: Bring Bud 6 cans of Cuke ($50)", log);
        Assert.Contains("cash $150 | bank $0 | 14:00 Monday (day 0) | inventory: flumedicine x 2", log);
        Assert.Contains("cash $195 | bank $0 | 14:00 Monday (day 0) | inventory: empty", log);
        Assert.Contains("cash $185 ", log);
        // Only the screen between the two waits is checked, right after the rumour was bought.
        Assert.Contains("screen: Label: Bud: \"", After(log, "> wait 0.5").Split("> wait 1")[0]);   // the rumour, on show
        string end = After(log, "> screen");
        Assert.Contains("screen: Label: 2/5  Good for Business:", end);
        // On the last screen the second job is listed, the daily request is done and rumours are
        // off for the hour.
        Assert.Contains("screen: Label: Done for today. Come back tomorrow.", end);
        Assert.Contains("screen: Button (disabled): Rumors: nothing new this hour", end);
    }

    [Fact]
    public void PoolTrickShotTakesTheBetAndCountsThreeShots()
    {
        string log = Run("1400", "100", "at -1600.95 301.1 -1494", "use Play pool", "click Bet $10", "state",
            "aim 960 540", "mouse 0 1", "wait 8", "screen", "mouse 0 1", "wait 8", "mouse 0 1", "wait 10", "screen");
        Assert.Contains("cash $90 ", log);
        // Taken after the first shot; the potted count is left open because it varies.
        Assert.Matches(new Regex(@"screen: Label: Shots left: 2    Potted: \d/2    Bet: \$10"), log);
        string end = After(log, "> screen");
        Assert.Matches(new Regex(@"screen: Label: Potted \d of 3"), end);
        Assert.Contains("screen: Button: Again ($10)", end);
    }

    // Five days of visits make a regular: bottles 10% off, stacking with the daily deal's 15%.
    [Fact]
    public void FifthVisitDayMakesARegularWithCheaperBottles()
    {
        // Five visit days in a row, each entering the bar, waiting, pressing F9 and waiting again,
        // before the final visit to the counter.
        var lines = new System.Collections.Generic.List<string> { "time 1400", "cash 1000" };
        foreach (var d in new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday" })
            lines.AddRange(new[] { "day " + d, "goto Bud's Bar", "use Bud", "wait 1", "key F9", "wait 1" });
        lines.AddRange(AtTheBar);
        lines.AddRange(new[] { "look", "use Talk to Bud", "screen" });
        string log = Play.Script(lines.ToArray());
        // A base of $700 fits both prices shown: $630 is 10% off for a regular, and $595 earlier
        // is 15% off as the day's deal.
        Assert.Contains("prompt: Buy Ol' Man Jimmy's - $630 (Bud's price)", log);
        Assert.Contains("prompt: Buy Chateau La Peepee - $803 (TODAY'S DEAL)", log);
        Assert.Contains("screen: Label: Regular: bottles 10% cheaper", log);
    }

    /// <summary>
    /// Parses the amount from the last "| cash $N |" match in the log; ^1 indexes from the end, and
    /// no match throws.
    /// </summary>
    static int LastCash(string log) =>
        int.Parse(Regex.Matches(log, @"\| cash \$(\d+) \|")[^1].Groups[1].Value);

    // A finished song on karaoke night (Friday from 8 PM) pays $10 plus tips; any other night, nothing.
    [Theory]
    [InlineData("Friday", "2030", true)]
    [InlineData("Monday", "1400", false)]
    public void KaraokeSongPaysOnlyOnKaraokeNight(string day, string time, bool paid)
    {
        // The 40-second wait lets the chosen song finish before the state is read.
        string log = Play.Script("day " + day, "time " + time, "cash 100", "goto Bud's Bar", "use Bud", "wait 1",
            "at -1598.5 301.1 -1493", "use Pick up the mic", "screen", "click 1.", "wait 40", "state");
        Assert.Contains("screen: Label: Meldanix Karaoke - pick a song", log);
        Assert.Contains("screen: Button: 1.  <b>Like a Rolling Joint</b>", log);
        // On a paid night cash must reach at least $110 ($10 plus tips that vary); otherwise it
        // stays exactly $100.
        if (paid) Assert.True(LastCash(log) >= 110, "cash " + LastCash(log));
        else Assert.Equal(100, LastCash(log));
    }

    // The jukebox lists the game's songs; a pick costs $1 and plays; the playing one can't be paid for again.
    [Fact]
    public void JukeboxPlaysAPickedSongForADollar()
    {
        // A pick costs $1, taking cash from $100 to $99.
        string log = Run("1400", "100", "at -1598.5 301.1 -1493", "use Choose a song", "screen", "click Neon", "state", "wait 2", "screen");
        Assert.Contains("[SyroNor] Bud's Bar jukebox: 2 songs.", log);
        Assert.Contains("screen: Button: Neon Highway - Kara Volt", log);
        Assert.Contains("cash $99 ", log);
        string end = After(log, "> screen");
        Assert.Contains("screen: Label: Now playing: Neon Highway - Kara Volt", end);
        // The disabled row with the play mark is the song now playing.
        Assert.Contains("screen: Button (disabled): \u25b6  Neon Highway - Kara Volt", end);
    }

    // A beer (mug, five sips): each right-click sip lowers the liquid a fifth, and the alcohol
    // flushes the player's skin red.
    [Fact]
    public void SipsLowerTheHeldBeerAndFlushTheSkin()
    {
        // Assigned from inside an Action, because the glass only exists once the drink has been
        // served.
        Transform level = null;
        var steps = new System.Collections.Generic.List<object> { "time 1400", "cash 100" };
        steps.AddRange(AtTheBar);
        steps.AddRange(new object[] { "use Talk to Bud", "key Alpha1", "wait 16",
            (Action)(() => level = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "DrinkZone").parent.Find("Level")),
            "use Take drink", "mouse 1", "wait 3",
            (Action)(() => Assert.Equal(0.8f, level.localScale.y, 3)),
            "mouse 1", "wait 3",
            (Action)(() => Assert.Equal(0.6f, level.localScale.y, 3)),
            (Action)(() =>
            {
                var c = Il2CppScheduleOne.PlayerScripts.Player.Local.Avatar.Effects.SkinColorSmoother;
                // A red flush: green drops below 90% of its default while red stays at or above
                // its default.
                Assert.True(c.Value.g < c.Default.g * 0.9f && c.Value.r >= c.Default.r, "skin " + c.Value);
            }) });
        // Null means no save setup before the steps run.
        Play.Steps(null, steps.ToArray());
    }

    /// <summary>
    /// Returns a callback that Play.Steps calls with a directory; it writes the given key=value
    /// lines to SyroNor/SaveGame_1.txt there.
    /// </summary>
    static Action<string> Progress(params string[] values) => dir =>
    {
        Directory.CreateDirectory(Path.Combine(dir, "SyroNor"));
        File.WriteAllLines(Path.Combine(dir, "SyroNor", "SaveGame_1.txt"), values);
    };

    // After Bud's five jobs (bud.quest=7) the register takes cash; a day later 92% lands in the bank.
    [Fact]
    public void RegisterLaundersCashIntoTheBankADayLater()
    {
        var steps = new System.Collections.Generic.List<object> { "time 1400", "cash 1000" };
        steps.AddRange(AtTheBar);
        steps.AddRange(new object[] { "use Launder cash", "click Launder it", "wait 0.1", "state", "screen",
            "day Tuesday", "time 1401", "wait 3", "screen", "state" });
        string log = Play.Steps(Progress("bud.quest=7"), steps.ToArray());
        Assert.Contains("[SyroNor] Laundering $1000 through Bud's Bar.", log);
        Assert.Contains("cash $0 ", log);
        // The text between the first and last "> screen" markers, which is the first screen's
        // output.
        string put = log.Substring(log.IndexOf("> screen"), log.LastIndexOf("> screen") - log.IndexOf("> screen"));
        // 92% of $1000 is $920.
        Assert.Contains("screen: Label: \u2022 $1,000  ->  $920 online in 24h 00m", put);
        Assert.Contains("screen: Label: Nothing in the register right now.", After(log, "> screen"));
        Assert.Contains("| bank $920 |", log);
    }

    // Before the jobs are done the register is only Bud's.
    [Fact]
    public void RegisterRefusesBeforeBudsJobsAreDone()
    {
        string log = Play.Steps(Progress("bud.quest=5"), "time 1400", "goto Bud's Bar", "use Bud", "wait 1", "at -1599 301.1 -1495.7", "look");
        Assert.Contains("prompt: Bud: \"Register's for paying customers.\" [not usable]", log);
        Assert.DoesNotContain("prompt: Launder cash", log);
    }

    // The game completes a $120 deal with Ray, who sits in the bar: Bud pays 25% on top (40% in
    // happy hour), and the deal counts toward Bud's second job.
    [Theory]
    [InlineData("1400", "cash $30 ")]
    [InlineData("1830", "cash $48 ")]
    public void DealWithABarCustomerPaysBudsBonus(string time, string cashAfter)
    {
        string file = null;
        // The save path is kept so the test can read the file after the "save" step.
        string log = Play.Steps(dir => { Progress("bud.quest=2")(dir); file = Path.Combine(dir, "SyroNor", "SaveGame_1.txt"); },
            "time " + time, "cash 0", "goto Bud's Bar", "use Bud", "wait 3", "deal Ray 120", "state", "save");
        // 25% of the $120 deal is $30; in happy hour 40% is $48.
        Assert.Contains(cashAfter, log);
        // Substring(6) drops "cash $" from the expected text, so "cash $30 " becomes "30".
        Assert.Contains("(game) notification: Bud's Bar | +$" + cashAfter.Substring(6).Trim() + " bar bonus - Ray paid extra", log);
        Assert.Contains("bud.deals=1", File.ReadAllLines(file));
    }

    // Ray and Keith on their stools react to a picked song; with the start's fixed seed, six seconds
    // in, the first pick earns a tip (seen from the door side, where their bubbles are in view).
    [Fact]
    public void JukeboxCrowdReactsAndTips()
    {
        string log = Play.Script("time 1400", "cash 100", "goto Bud's Bar", "use Bud", "wait 6",
            "at -1598.5 301.1 -1493", "use Choose a song", "click Neon", "at -1600 301.1 -1499.5", "wait 0.1", "screen", "state");
        // Only a one-digit tip matches.
        var tip = Regex.Match(log, @"screen: Label: (Ray|Keith): ""Good taste! Here's \$(\d)\.""");
        Assert.True(tip.Success, "no tip");
        // $99 after paying for the song, plus the tip.
        Assert.Contains("cash $" + (99 + int.Parse(tip.Groups[2].Value)) + " ", log);
    }
}
