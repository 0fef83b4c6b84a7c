using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Avatar.Impostors;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace SyroNor;

public static class Visibility
{
    public static float Show(Avatar a)
    {
        // A result of 0 means nothing was changed. Restore skips any value of 0 or less, so
        // calling it after a failed Show does nothing.
        if (a == null || !Compat.TryGet<float>(a, "_visibilityRangeSqr", out var saved)) return 0f;
        // The field holds a squared distance, so 1e9 allows a range of about 31,623 units (the
        // square root of 1e9).
        Compat.Set(a, "_visibilityRangeSqr", 1e9f);
        // Lift the cull range, then show the body and wake Animation/animator.
        Refresh(a);
        return saved;
    }

    // The game re-culls on its own; re-apply visibility whenever it has been undone.
    public static void Enforce(Avatar a)
    {
        if (a == null) return;
        var body = Body(a);
        var impostor = Impostor(a);
        // Refresh only when the figure is culled, its body is inactive, or its impostor is active
        // again.
        if (a.IsCulled || (body != null && !body.gameObject.activeSelf) ||
            (impostor != null && impostor.gameObject.activeSelf))
            Refresh(a);
    }

    // Body visibility and AvatarImpostor visibility are different things:
    // showing the rigged body means activating it, disabling the impostor
    // and waking Animation/Animator.
    private static void Refresh(Avatar a)
    {
        Compat.Call(a, "UpdateAnimationActive");
        var body = Body(a);
        if (body != null && !body.gameObject.activeSelf) body.gameObject.SetActive(true);
        var impostor = Impostor(a);
        if (impostor != null && impostor.gameObject.activeSelf) impostor.Disable();
        if (a.Animation != null) Compat.Call(a.Animation, "RefreshAnimatorActive");
    }

    // Puts back the cull range saved by Show. Best-effort.
    public static void Restore(Avatar a, float savedVisibility)
    {
        if (a == null || savedVisibility <= 0f) return;
        try
        {
            Compat.Set(a, "_visibilityRangeSqr", savedVisibility);
        }
        catch { }
    }

    private static Transform Body(Avatar a) => Compat.TryGet<Transform>(a, "BodyContainer", out var b) ? b : null;
    private static AvatarImpostor Impostor(Avatar a) => Compat.TryGet<AvatarImpostor>(a, "_impostor", out var i) ? i : null;
}
