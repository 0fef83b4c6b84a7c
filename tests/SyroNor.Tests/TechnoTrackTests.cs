/*
 * Calls TechnoTrack's static methods directly, without booting the start, to check the length and
 * loudness of rendered set 0 and which sets and bars count as quiet.
 */
using SyroNor;
using Xunit;

public class TechnoTrackTests
{
    [Fact]
    public void RaveSetRendersItsBarsAtItsTempo()
    {
        float[] set = TechnoTrack.Render(0);
        // 96 bars of 4 beats at the reported tempo.
        Assert.Equal((int)(TechnoTrack.SampleRate * 60.0 / TechnoTrack.Bpm(0) * 4 * 96), set.Length);
        float peak = 0f;
        foreach (var s in set) peak = Math.Max(peak, Math.Abs(s));
        // A peak inside 0.05 to 1 means the set is neither near silent nor louder than full scale.
        Assert.InRange(peak, 0.05f, 1f);
    }

    [Fact]
    public void OnlyTheRaveSetHasQuietBars()
    {
        // Bar numbers may run past the set's 96 bars, as 32 + 96 shows, and still count as quiet.
        Assert.True(TechnoTrack.IsQuietBar(0, 32 + 96));
        Assert.False(TechnoTrack.IsQuietBar(0, 40));
        Assert.False(TechnoTrack.IsQuietBar(1, 33));
        Assert.False(TechnoTrack.IsQuietBar(5, 33));
    }
}
