// Stand-in for the game (Il2CppScheduleOne.AvatarFramework.Animation): avatar animation, seats, gaze and body IK, for running the mod outside the game.
using Il2CppRootMotion.FinalIK;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    /// <summary>Drives a character's animator: walking motion and sitting.</summary>
    public class AvatarAnimation : MonoBehaviour
    {
        /// <summary>The seat sat on, or null when standing.</summary>
        public AvatarSeat CurrentSeat { get; private set; }
        /// <summary>The local walking motion last set.</summary>
        public Vector3 Motion { get; private set; }

        /// <summary>
        /// Sits the character on the seat (null stands up), blending over the given seconds. The
        /// stand-in sets the animator's sitting flag and the seat's occupant; it does not move the
        /// body.
        /// </summary>
        public void SetSeat(AvatarSeat seat, Transform sittingPointOverride, float lerpTime)
        {
            Avatar avatar = Owner();
            if (CurrentSeat != null && CurrentSeat.Occupant == avatar) CurrentSeat.Occupant = null;
            CurrentSeat = seat;
            if (seat != null) seat.Occupant = avatar;
            Animator animator = avatar != null ? avatar.GetComponentInChildren<Animator>(true) : GetComponentInChildren<Animator>(true);
            if (animator != null) animator.SetBool(AvatarAnimationId.SITTING, seat != null);
        }

        /// <summary>Sets the local walking motion (metres per second along each axis).</summary>
        public void SetMotion(Vector3 motion, bool crouched)
        {
            Motion = motion;
        }

        /// <summary>Runs the animator unless the figure is culled.</summary>
        public void RefreshAnimatorActive()
        {
            Avatar avatar = Owner();
            Animator animator = avatar != null ? avatar.GetComponentInChildren<Animator>(true) : GetComponentInChildren<Animator>(true);
            if (animator != null) animator.enabled = avatar == null || !avatar.IsCulled;
        }

        // The avatar this animation belongs to: on this object or above it.
        private Avatar Owner()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Avatar avatar = t.GetComponent<Avatar>();
                if (avatar != null) return avatar;
            }
            return null;
        }
    }

    /// <summary>Animator parameter names of the avatar controller.</summary>
    public static class AvatarAnimationId
    {
        public const string SITTING = "Sitting";
    }

    /// <summary>A place a character can sit: where the hips go and where to stand to sit down.</summary>
    public class AvatarSeat : MonoBehaviour
    {
        public Transform SittingPoint;
        public Transform AccessPoint;

        /// <summary>The avatar sitting here, or null.</summary>
        public Avatar Occupant { get; internal set; }

        public bool IsOccupied => Occupant != null;
    }

    /// <summary>Where a character looks, and whether the body turns with the gaze.</summary>
    public class AvatarLookController : MonoBehaviour
    {
        /// <summary>A point that overrides everything else the character would look at.</summary>
        public Transform ForceLookTarget;
        public bool ForceLookRotateBody;
        /// <summary>The head-and-spine aim solver that turns the gaze.</summary>
        public AimIK Aim;
    }

    /// <summary>The full-body IK of a character.</summary>
    public class AvatarIKController : MonoBehaviour
    {
        public BipedIK BodyIK;

        /// <summary>The knee targets set by OverrideLegBendTargets, or null.</summary>
        public Transform LeftLegBendTarget { get; private set; }
        public Transform RightLegBendTarget { get; private set; }

        /// <summary>Bends the legs toward the two points instead of the default knee direction.</summary>
        public void OverrideLegBendTargets(Transform leftTarget, Transform rightTarget)
        {
            LeftLegBendTarget = leftTarget;
            RightLegBendTarget = rightTarget;
        }

        public void ResetLegBendTargets()
        {
            LeftLegBendTarget = null;
            RightLegBendTarget = null;
        }

        /// <summary>Switches the body IK on or off.</summary>
        public void SetIKActive(bool active)
        {
            if (BodyIK != null) BodyIK.enabled = active;
        }
    }

    /// <summary>The mod names this type only in a using alias; it has no members.</summary>
    public static class Animation
    {
    }
}
