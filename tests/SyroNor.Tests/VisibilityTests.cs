/*
 * Checks Visibility against a stub avatar set far from the camera. Show must lift it out of
 * culling, swap the impostor for the body and return the old squared range for Restore. Enforce
 * must redo that swap after the game culls again.
 */
using Il2CppScheduleOne.Avatar.Impostors;
using SyroNor;
using Compat = SyroNor.Il2CppCompat;
using UnityEngine;
using Xunit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

public class VisibilityTests
{
    /// <summary>
    /// Resets the stub engine so no objects carry over, then puts the camera 500 m from an avatar
    /// whose body is hidden beside a registered impostor, so the avatar starts culled.
    /// </summary>
    static Avatar FarAvatar(out GameObject body, out GameObject impostor)
    {
        StubHost.Engine.Reset();
        var cam = new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.transform.position = new Vector3(0f, 0f, 500f);
        var a = new GameObject("Npc").AddComponent<Avatar>();
        body = new GameObject("Body");
        body.transform.SetParent(a.transform, false);
        body.SetActive(false);
        impostor = new GameObject("Impostor");
        impostor.transform.SetParent(a.transform, false);
        a.BodyContainer = body.transform;
        a._impostor = impostor.AddComponent<AvatarImpostor>();
        return a;
    }

    [Fact]
    public void ShowLiftsTheCullRangeAndShowsTheBodyThenRestorePutsItBack()
    {
        var a = FarAvatar(out var body, out var impostor);
        Assert.True(a.IsCulled);
        float saved = Visibility.Show(a);
        // The saved squared range 2500 is 50 m, which the avatar 500 m away exceeds.
        Assert.Equal(2500f, saved);
        Assert.False(a.IsCulled);
        Assert.True(body.activeSelf);
        Assert.False(impostor.activeSelf);
        Visibility.Restore(a, saved);
        Assert.Equal(2500f, Compat.Get<float>(a, "_visibilityRangeSqr"));
    }

    [Fact]
    public void EnforceRefreshesWhenTheGameCulledTheBodyAgain()
    {
        var a = FarAvatar(out var body, out var impostor);
        Visibility.Show(a);
        // Hiding the body and showing the impostor acts as the game culling the avatar again after
        // Show.
        body.SetActive(false);
        impostor.SetActive(true);
        Visibility.Enforce(a);
        Assert.True(body.activeSelf);
        Assert.False(impostor.activeSelf);
    }

    [Fact]
    public void NothingShownMeansNothingToRestore()
    {
        var a = FarAvatar(out _, out _);
        Assert.Equal(0f, Visibility.Show(null));
        Visibility.Restore(a, 0f);
        Assert.True(a.IsCulled);
    }
}
