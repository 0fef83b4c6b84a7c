/*
 * Boots the start through Play.Script on a fresh UserData folder, plays a short afternoon visit to
 * Bud's Bar, and checks the printed log for the load line, the door, the enter prompt, the built
 * interior and the leave prompt.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadsFindsTheDoorsAndEntersBudsBarByItsDoor()
    {
        string log = Play.Script("time 1400", "goto Bud's Bar", "look", "use Bud", "wait 1", "look");
        Assert.Contains("[SyroNor] SyroNor 0.8.4 loaded (3 buildings).", log);
        Assert.Contains("Bud's Bar: door found at", log);
        Assert.Contains("  prompt: Enter Bud's Bar", log);
        Assert.Contains("Bud's Bar: interior built", log);
        Assert.Contains("Player entered: Bud's Bar.", log);
        Assert.Contains("  prompt: Leave the bar", log);
    }
}
