// Stand-in for Final IK (Il2CppRootMotion, Il2CppRootMotion.FinalIK): the biped IK component with its bone references and solvers, which keep their targets and weights, for running the mod outside the game. No IK is solved.
using UnityEngine;
using Il2CppRootMotion.FinalIK;

namespace Il2CppRootMotion
{
    /// <summary>The bones of a biped rig, as a BipedIK knows them (set by the host).</summary>
    public class BipedReferences
    {
        readonly BipedIK owner;

        internal BipedReferences(BipedIK owner) { this.owner = owner; }

        public Transform leftThigh { get => owner.slots[BipedIK.LeftThigh]; set => owner.slots[BipedIK.LeftThigh] = value; }

        public Transform leftCalf { get => owner.slots[BipedIK.LeftCalf]; set => owner.slots[BipedIK.LeftCalf] = value; }

        public Transform leftFoot { get => owner.slots[BipedIK.LeftFootBone]; set => owner.slots[BipedIK.LeftFootBone] = value; }

        public Transform leftHand { get => owner.slots[BipedIK.LeftHandBone]; set => owner.slots[BipedIK.LeftHandBone] = value; }

        public Transform rightHand { get => owner.slots[BipedIK.RightHandBone]; set => owner.slots[BipedIK.RightHandBone] = value; }
    }
}

namespace Il2CppRootMotion.FinalIK
{
    /// <summary>Base of every IK solver: how strongly it pulls towards its goal.</summary>
    public abstract class IKSolver
    {
        internal readonly BipedIK owner;
        internal readonly int targetSlot;

        internal IKSolver(BipedIK owner, int targetSlot)
        {
            this.owner = owner;
            this.targetSlot = targetSlot;
        }

        public float IKPositionWeight { get; set; } = 1f;

        internal Transform Target
        {
            get => owner.slots[targetSlot];
            set => owner.slots[targetSlot] = value;
        }

        internal virtual void CopyValuesFrom(IKSolver other) => IKPositionWeight = other.IKPositionWeight;
    }

    /// <summary>A solver that follows a target transform by iteration.</summary>
    public abstract class IKSolverHeuristic : IKSolver
    {
        internal IKSolverHeuristic(BipedIK owner, int targetSlot) : base(owner, targetSlot) { }

        public Transform target { get => Target; set => Target = value; }
    }

    public class IKSolverFABRIK : IKSolverHeuristic
    {
        internal IKSolverFABRIK(BipedIK owner, int targetSlot) : base(owner, targetSlot) { }
    }

    public class IKSolverAim : IKSolverHeuristic
    {
        internal IKSolverAim(BipedIK owner, int targetSlot) : base(owner, targetSlot) { }
    }

    public class IKSolverLookAt : IKSolver
    {
        internal IKSolverLookAt(BipedIK owner, int targetSlot) : base(owner, targetSlot) { }
    }

    /// <summary>A three-bone limb solver: a target for the end bone, position and rotation weights.</summary>
    public class IKSolverTrigonometric : IKSolver
    {
        internal IKSolverTrigonometric(BipedIK owner, int targetSlot) : base(owner, targetSlot) { }

        public Transform target { get => Target; set => Target = value; }

        public float IKRotationWeight { get; set; } = 1f;

        /// <summary>Takes the limb's current bend as its bend plane. The stand-in solves nothing, so there is nothing to keep.</summary>
        public void SetBendPlaneToCurrent() { }

        internal override void CopyValuesFrom(IKSolver other)
        {
            base.CopyValuesFrom(other);
            IKRotationWeight = ((IKSolverTrigonometric)other).IKRotationWeight;
        }
    }

    /// <summary>A limb solver whose elbow or knee can be bent towards a goal.</summary>
    public class IKSolverLimb : IKSolverTrigonometric
    {
        /// <summary>What the bend of the limb follows.</summary>
        public enum BendModifier
        {
            Animation = 0,
            Target = 1,
            Parent = 2,
            Arm = 3,
            Goal = 4,
        }

        readonly int goalSlot;

        internal IKSolverLimb(BipedIK owner, int targetSlot, int goalSlot) : base(owner, targetSlot) { this.goalSlot = goalSlot; }

        public Transform bendGoal { get => owner.slots[goalSlot]; set => owner.slots[goalSlot] = value; }

        public BendModifier bendModifier { get; set; } = BendModifier.Animation;

        public float bendModifierWeight { get; set; } = 1f;

        internal override void CopyValuesFrom(IKSolver other)
        {
            base.CopyValuesFrom(other);
            var o = (IKSolverLimb)other;
            bendModifier = o.bendModifier;
            bendModifierWeight = o.bendModifierWeight;
        }
    }

    /// <summary>Pins a transform (the pelvis) to a target by position and rotation weights.</summary>
    public class Constraints
    {
        readonly BipedIK owner;

        internal Constraints(BipedIK owner) { this.owner = owner; }

        public Transform target { get => owner.slots[BipedIK.PelvisTarget]; set => owner.slots[BipedIK.PelvisTarget] = value; }

        public float positionWeight { get; set; }

        public float rotationWeight { get; set; }
    }

    /// <summary>The solvers of a BipedIK: one per limb, the spine, aim, look-at and the pelvis.</summary>
    public class BipedIKSolvers
    {
        public IKSolverLimb leftFoot;
        public IKSolverLimb rightFoot;
        public IKSolverLimb leftHand;
        public IKSolverLimb rightHand;
        public IKSolverFABRIK spine;
        public IKSolverLookAt lookAt;
        public IKSolverAim aim;
        public Constraints pelvis;

        internal BipedIKSolvers(BipedIK owner)
        {
            leftFoot = new IKSolverLimb(owner, BipedIK.LeftFootTarget, BipedIK.LeftFootGoal);
            rightFoot = new IKSolverLimb(owner, BipedIK.RightFootTarget, BipedIK.RightFootGoal);
            leftHand = new IKSolverLimb(owner, BipedIK.LeftHandTarget, BipedIK.LeftHandGoal);
            rightHand = new IKSolverLimb(owner, BipedIK.RightHandTarget, BipedIK.RightHandGoal);
            spine = new IKSolverFABRIK(owner, BipedIK.SpineTarget);
            lookAt = new IKSolverLookAt(owner, BipedIK.LookAtTarget);
            aim = new IKSolverAim(owner, BipedIK.AimTarget);
            pelvis = new Constraints(owner);
        }

        internal void CopyValuesFrom(BipedIKSolvers o)
        {
            leftFoot.CopyValuesFrom(o.leftFoot);
            rightFoot.CopyValuesFrom(o.rightFoot);
            leftHand.CopyValuesFrom(o.leftHand);
            rightHand.CopyValuesFrom(o.rightHand);
            spine.CopyValuesFrom(o.spine);
            lookAt.CopyValuesFrom(o.lookAt);
            aim.CopyValuesFrom(o.aim);
            pelvis.positionWeight = o.pelvis.positionWeight;
            pelvis.rotationWeight = o.pelvis.rotationWeight;
        }
    }

    /// <summary>
    /// IK for a biped rig. It keeps the bone references, targets and weights it is given; the
    /// stand-in does not move bones. Every transform it refers to is held in one array, so a cloned
    /// rig's IK refers to the clone's bones.
    /// </summary>
    public class BipedIK : MonoBehaviour
    {
        internal const int LeftThigh = 0, LeftCalf = 1, LeftFootBone = 2, LeftHandBone = 3, RightHandBone = 4,
            LeftFootTarget = 5, RightFootTarget = 6, LeftHandTarget = 7, RightHandTarget = 8,
            SpineTarget = 9, LookAtTarget = 10, AimTarget = 11, PelvisTarget = 12,
            LeftFootGoal = 13, RightFootGoal = 14, LeftHandGoal = 15, RightHandGoal = 16, SlotCount = 17;

        internal Transform[] slots = new Transform[SlotCount];

        public BipedReferences references;

        public BipedIKSolvers solvers;

        public BipedIK()
        {
            references = new BipedReferences(this);
            solvers = new BipedIKSolvers(this);
        }

        protected override Component CloneComponent()
        {
            var c = (BipedIK)base.CloneComponent();
            c.slots = (Transform[])slots.Clone();
            c.references = new BipedReferences(c);
            c.solvers = new BipedIKSolvers(c);
            c.solvers.CopyValuesFrom(solvers);
            return c;
        }
    }

    /// <summary>Turns a chain of bones to aim at a target (only whether it is on).</summary>
    public class AimIK : MonoBehaviour
    {
    }
}
