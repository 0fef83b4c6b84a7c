using System;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// Jobs 3 (church) and 7 (toilets), played through the start.
public class ChurchAndToiletTests
{
    static readonly string[] IntoChurch = { "time 1200", "goto Church", "use Church", "wait 0.5" };
    static readonly string[] IntoBar = { "time 1400", "goto Bud's Bar", "use Bud", "wait 0.5" };
    const string AtBarToilet = "at -1598 300 -1499.2";

    // What the start printed for the n-th (0-based) command line equal to cmd, up to the next command.
    static string After(string log, string cmd, int n = 0)
    {
        var blocks = log.Split("\n> ");
        return blocks.Where(b => b.Split('\n')[0].Trim() == cmd).ElementAt(n);
    }

    static string[] Script(string[] start, params string[] more) => start.Concat(more).ToArray();

    [Fact]
    public void ChurchPraysAtAltarAndChapelSitsOnAPewAndSpraysTheChapelPainting()
    {
        string log = Play.Script(Script(IntoChurch,
            "at -1500 301 -1488", "look", "use Pray", "wait 0.5", "screen", "key Space", "wait 2", "screen",
            "at -1506 301 -1489.4", "look", "use Pray", "wait 0.5", "screen", "key E", "wait 2", "screen",
            "at -1501.9 300 -1493.5", "use Sit", "wait 1", "state", "look", "key Space", "wait 0.5", "state",
            "at -1502.35 301 -1493.5", "use Sit", "wait 1", "key Space", "wait 0.5", "state",
            "at -1506 301 -1489.4", "give spraypaint 2", "look", "key Alpha1", "look", "use Paint graffiti", "wait 0.5", "screen",
            "aim 960 540", "mouse 0 0.5", "click Done", "wait 0.2", "state"));
        // Altar: kneels, prayer text stays while kneeling, Space stands and the text goes.
        Assert.Contains("  prompt: Pray", After(log, "look", 0));
        Assert.Contains("Player is praying.", After(log, "use Pray", 0));
        Assert.Contains("screen: Label: ✝  ", After(log, "screen", 0));
        Assert.DoesNotContain("✝", After(log, "screen", 1));
        // Chapel: the same with E, and a chapel text.
        Assert.Contains("Player is praying.", After(log, "use Pray", 1));
        Assert.Contains("screen: Label: ✝  ", After(log, "screen", 2));
        Assert.NotEqual(After(log, "screen", 0), After(log, "screen", 2));
        Assert.DoesNotContain("✝", After(log, "screen", 3));
        // Pew: seated on the pew's line (z 6.02 inside), the capsule on the floor under the seat,
        // prompts off while seated; Space puts the player on the floor at the nearer pew end, the
        // free one on the aisle; from the middle too, past the seat.
        Assert.Contains("at (-1501.9, 300, -1493.98) eyes 1.65 m up", After(log, "state", 0));
        Assert.Contains("Sit [not usable]", After(log, "look", 2));
        Assert.Contains("at (-1500.45, 300, -1493.98) eyes 1.65 m up", After(log, "state", 1));
        Assert.Contains("at (-1500.35, 300, -1493.98) eyes 1.65 m up", After(log, "state", 2));
        // Chapel painting: hidden without the can in hand, sprayed with it; the can is used up.
        Assert.DoesNotContain("graffiti", After(log, "look", 3));
        Assert.DoesNotContain("spray paint", After(log, "look", 3));
        Assert.Contains("  prompt: Paint graffiti", After(log, "look", 4));
        Assert.Contains("screen: Button: Done", After(log, "screen", 4));
        Assert.Contains("inventory: spraypaint x 1", After(log, "state", 3));
    }

    [Fact]
    public void ChurchVisitorKneelsAtTheAltarWithHisPrayerOnScreen()
    {
        // Harold is in the church by the game's schedule; he is seated and goes to pray.
        string log = Play.Script(Script(IntoChurch, "wait 28", "screen", "at -1500 301 -1488", "look"));
        Assert.Contains("Praying pose ready", After(log, "wait 28"));
        Assert.Contains("screen: Label: ✝ Harold: \"", After(log, "screen"));
        // He kneels at the altar, so the player can't take it.
        Assert.Contains("  prompt: Harold is praying here [not usable]", After(log, "look"));
    }

    [Fact]
    public void BarToiletDoorThrowUpWashHandsAndGraffiti()
    {
        string log = Play.Script(Script(IntoBar, AtBarToilet,
            "look", "use Close door", "wait 1", "look", "use Open door", "wait 1", "look",
            "use Throw up", "wait 0.5", "screen", "look", "key Space", "wait 2", "screen",
            AtBarToilet, "use Wash hands", "wait 0.5", "look", "wait 5", "look",
            "give spraypaint 1", "key Alpha1", "use Paint graffiti", "wait 0.3", "aim 960 540", "mouse 0 0.5", "click Done", "wait 0.2", "state"));
        Assert.Contains("  prompt: Close door", After(log, "look", 0));
        Assert.Contains("  prompt: Open door", After(log, "look", 1));
        Assert.DoesNotContain("Close door", After(log, "look", 1));
        Assert.Contains("  prompt: Close door", After(log, "look", 2));
        // Throw up: kneels at the bowl, the text is on screen, the bowl is taken until Space.
        Assert.Contains("Player is praying.", After(log, "use Throw up"));
        Assert.Contains("screen: Label: ✝  ", After(log, "screen", 0));
        Assert.Contains("  prompt: Occupied [not usable]", After(log, "look", 3));
        Assert.DoesNotContain("✝", After(log, "screen", 1));
        // Wash hands: the wash starts, its prompt is gone while washing and back after it.
        Assert.Contains("Player washes hands.", After(log, "use Wash hands"));
        Assert.DoesNotContain("Wash hands", After(log, "look", 4));
        Assert.Contains("  prompt: Wash hands", After(log, "look", 5));
        // Graffiti on the toilet wall uses up the can.
        Assert.Contains("inventory: empty", After(log, "state"));
    }

    [Fact]
    public void ClubStallDoorClosesAndThePlayerThrowsUpInTheStall()
    {
        string log = Play.Script("time 2100", "goto Nightclub", "use Enter", "wait 1", "at -1692.4 300 -1497.6",
            "look", "use Close door", "wait 1", "look", "use Throw up", "wait 0.5", "screen");
        Assert.Contains("Player entered: Nightclub.", log);
        Assert.Contains("  prompt: Throw up", After(log, "look", 0));
        Assert.Contains("  prompt: Open door", After(log, "look", 1));
        Assert.Contains("Player is praying.", After(log, "use Throw up"));
        Assert.Contains("screen: Label: ✝  ", After(log, "screen"));
    }

    [Fact]
    public void TheBarToiletCanvasRefusesWithoutSprayPaintInHand()
    {
        // The can in the inventory but not in hand is not enough; nothing is painted or used.
        string log = Play.Script(Script(IntoBar, AtBarToilet, "give spraypaint 1", "look", "use spray paint", "wait 0.3", "screen", "state"));
        Assert.Contains("  prompt: You need spray paint in your hand [not usable]", After(log, "look"));
        Assert.DoesNotContain("Spray paint", After(log, "screen"));
        Assert.Contains("inventory: spraypaint x 1", After(log, "state"));
    }

    [Fact]
    public void OnAPewETogglesFirstPersonAtTheEyes()
    {
        // No `look` before `key E`: a hover in the last 0.25 s keeps E from toggling the view.
        Play.Script(Script(IntoChurch, "at -1502.35 301 -1493.5", "use Sit", "wait 1", "key E", "wait 0.3"));
        Transform cam = PlayerSingleton<PlayerCamera>.Instance.transform;
        Vector3 eyes = Player.Local.Avatar.Eyes.transform.position;
        Transform head = Player.Local.Avatar.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
        // First person: the camera sits 0.06 m ahead of the eyes, at the head well above the seat,
        // and the own body is hidden.
        Assert.True(Vector3.Distance(cam.position, eyes) < 0.1f);
        Assert.True(Vector3.Distance(cam.position, head.position) < 0.2f && cam.position.y > 301f);
        Assert.False(Player.Local.ThirdPersonMeshesVisible);
        Example.Start.Run("key E");
        Example.Start.Wait(0.3f);
        // Back to the orbit camera, away from the head, and the body is shown again.
        Assert.True(Vector3.Distance(cam.position, Player.Local.Avatar.Eyes.transform.position) > 0.3f);
        Assert.True(Player.Local.ThirdPersonMeshesVisible);
    }

    [Fact]
    public void WashingHandsRunsTheTapWithItsSoundUntilTheWashEnds()
    {
        // From a metre away the player first steps up to the basin: 0.55 m from it, where he stood.
        string log = Play.Script(Script(IntoBar, "at -1598.2 300 -1499.58", "use Wash hands", "wait 0.5", "state"));
        Assert.Contains("at (-1597.73, 300, -1499.58)", log);
        var taps = Object.FindObjectsOfType<Transform>().Where(t => t.name == "RunningWater").ToArray();
        var running = taps.Where(t => t.Find("Stream").gameObject.activeSelf).ToArray();
        Assert.Single(running);
        Assert.True(running[0].GetComponent<AudioSource>().isPlaying);
        Example.Start.Wait(5f);   // the wash lasts 4.5 s and keeps the tap on while it lasts
        Assert.False(running[0].Find("Stream").gameObject.activeSelf);
        Assert.False(running[0].GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void TheBarToiletMirrorCameraRendersFromThePlayersReflection()
    {
        Play.Script(Script(IntoBar, AtBarToilet));
        Transform glass = Object.FindObjectsOfType<Transform>().Single(t => t.name == "ToiletMirrorGlass");
        Camera mirror = Object.FindObjectsOfType<Camera>().Single(c => c.name == "ToiletMirrorCamera");
        Transform eye = Camera.main.transform;
        // Face the mirror (the camera looks level): turn by the angle to the glass, round and up.
        Vector3 to = glass.position - eye.position, flat = new Vector3(to.x, 0f, to.z);
        float yaw = Vector3.SignedAngle(new Vector3(eye.forward.x, 0f, eye.forward.z), flat, Vector3.up);
        float pitch = Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg;
        Example.Start.Run(FormattableString.Invariant($"turn {yaw} {pitch}"));
        Assert.True(mirror.enabled);
        // The mirror camera stands at the eye reflected in the glass plane, looking out of it.
        Vector3 n = -glass.forward;
        Vector3 reflected = eye.position - 2f * Vector3.Dot(eye.position - glass.position, n) * n;
        Assert.True(Vector3.Distance(reflected, mirror.transform.position) < 0.01f);
        // Turned away, the mirror stops rendering.
        Example.Start.Run("turn 180");
        Assert.False(mirror.enabled);
    }
}
