using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework.Animation;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace SyroNor;

public partial class Core
{
    /// <summary>
    /// Takes over the right arm of the avatar's body IK: the hand goes to <see cref="target"/>
    /// (position and rotation) with the elbow bent toward <see cref="elbow"/>. End puts back
    /// everything it changed.
    /// </summary>
    internal class DrinkArmPose
    {
        // Unparented world-space markers the caller moves each frame.
        public readonly Transform target;
        public readonly Transform elbow;

        readonly AvatarIKController controller;
        readonly BipedIK ik;
        readonly bool ikWasOn;
        readonly Transform savedTarget, savedBendGoal;
        readonly float savedWeight, savedRotWeight, savedBendWeight;
        readonly IKSolverLimb.BendModifier savedBendModifier;
        bool ended;

        // False when the avatar has no body IK; every method is then a no-op.
        public bool Ok => ik != null && !ended;

        public DrinkArmPose(Avatar avatar)
        {
            if (avatar == null) return;
            controller = avatar.GetComponentInChildren<AvatarIKController>(true);
            if (controller == null || controller.BodyIK == null) return;
            ik = controller.BodyIK;
            ikWasOn = ik.enabled;

            target = new GameObject("SyroNor_DrinkHand").transform;
            elbow = new GameObject("SyroNor_DrinkElbow").transform;
            // Both start at the hand, so nothing is pulled toward the world origin before the
            // caller places them.
            Transform hand = ik.references.rightHand;
            if (hand != null) { target.position = hand.position; target.rotation = hand.rotation; elbow.position = hand.position; }

            var s = ik.solvers.rightHand;
            savedTarget = s.target;
            savedWeight = s.IKPositionWeight;
            savedRotWeight = s.IKRotationWeight;
            savedBendGoal = s.bendGoal;
            savedBendModifier = s.bendModifier;
            savedBendWeight = s.bendModifierWeight;

            s.target = target;
            s.bendGoal = elbow;
            s.bendModifier = IKSolverLimb.BendModifier.Goal;
            s.bendModifierWeight = 1f;
            // The weights rise only through SetWeight and SetRotationWeight.
            s.IKPositionWeight = 0f;
            s.IKRotationWeight = 0f;
            controller.SetIKActive(true);
        }

        public void SetWeight(float w)
        {
            if (Ok) ik.solvers.rightHand.IKPositionWeight = Mathf.Clamp01(w);
        }

        public void SetRotationWeight(float w)
        {
            if (Ok) ik.solvers.rightHand.IKRotationWeight = Mathf.Clamp01(w);
        }

        public void End()
        {
            if (ik == null || ended) return;
            ended = true;
            var s = ik.solvers.rightHand;
            s.target = savedTarget;
            s.IKPositionWeight = savedWeight;
            s.IKRotationWeight = savedRotWeight;
            s.bendGoal = savedBendGoal;
            s.bendModifier = savedBendModifier;
            s.bendModifierWeight = savedBendWeight;
            // IK is left on or off as it was found.
            if (controller != null) controller.SetIKActive(ikWasOn);
            if (target != null) Object.Destroy(target.gameObject);
            if (elbow != null) Object.Destroy(elbow.gameObject);
        }
    }
}
