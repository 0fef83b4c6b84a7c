using UnityEngine;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppRootMotion.FinalIK;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace SyroNor
{
    /// <summary>
    /// Makes a character kneel and fold their hands, by driving their body IK directly.
    /// </summary>
    public class PrayerPose
    {
        readonly Avatar avatar;
        readonly AvatarIKController controller;
        readonly BipedIK ik;
        readonly MelonLoader.MelonLogger.Instance log;
        readonly bool ikWasOn;

        readonly float thigh, shin;                     // leg segment lengths, to size the pose

        // Throwaway marker points for the IK solvers. Movable anchors only - they are never parented.
        readonly Transform tPelvis, tFootL, tFootR, tHandL, tHandR, tKneeL, tKneeR, tLook, tSpine;

        bool overBowl;
        Transform savedSpineTarget;

        // The directions along this body's hand that mean "fingers" and "thumb", as hand-local unit vectors,
        // read off the live body when the pose is built. See PrayerHandRotation for why.
        readonly bool knowHands;
        readonly Vector3 fingersL, thumbL, fingersR, thumbR;

        /// <summary>
        /// Markers are unparented world-space points. End destroys them.
        /// </summary>
        static Transform Marker(string name)
        {
            var go = new GameObject("SyroNor_" + name);
            return go.transform;
        }

        Transform savedPelvisTarget;
        float     savedPelvisWeight, savedPelvisRotWeight;
        SavedLimb leftHandSaved, rightHandSaved, leftFootSaved, rightFootSaved;
        Transform savedLookTarget;
        bool      savedRotateBody;
        float     savedSpineWeight, savedAimWeight, savedLookWeight;
        bool      broken, ended;

        public PrayerPose(Avatar a, Vector3 knees, Vector3 forward, MelonLoader.MelonLogger.Instance logger)
        {
            avatar = a;
            log = logger;
            // An early return leaves ik null, which turns every public method into a no-op.
            if (avatar == null) return;

            controller = avatar.GetComponentInChildren<AvatarIKController>(true);
            if (controller == null || controller.BodyIK == null)
            {
                log.Warning("Praying pose: no IK found on the avatar.");
                return;
            }
            ik = controller.BodyIK;
            ikWasOn = ik.enabled;

            var b = ik.references;
            // Only the left leg is measured; the right is taken to match.
            thigh = Vector3.Distance(b.leftThigh.position, b.leftCalf.position);
            shin = Vector3.Distance(b.leftCalf.position, b.leftFoot.position);

            tPelvis = Marker("Pelvis");
            tFootL = Marker("FootL"); tFootR = Marker("FootR");
            tHandL = Marker("HandL"); tHandR = Marker("HandR");
            tKneeL = Marker("KneeL"); tKneeR = Marker("KneeR");
            tLook = Marker("Look");
            tSpine = Marker("Spine");

            // A single & runs both calls, so both hands' axes are always assigned. knowHands is
            // true only when both hands succeed.
            knowHands = HandDirections(b.leftHand, "LeftHandIndex1", "LeftHandThumb1", out fingersL, out thumbL)
                      & HandDirections(b.rightHand, "RightHandIndex1", "RightHandThumb1", out fingersR, out thumbR);
            // Markers are placed before any solver is pointed at them, so the first IK pass never
            // pulls towards the world origin.
            PlaceTargets(knees, forward);

            // Everything IK does to this body is put back exactly as it was.
            var s = ik.solvers;
            savedPelvisTarget = s.pelvis.target;
            savedPelvisWeight = s.pelvis.positionWeight;
            savedPelvisRotWeight = s.pelvis.rotationWeight;
            leftHandSaved = new SavedLimb(s.leftHand);
            rightHandSaved = new SavedLimb(s.rightHand);
            leftFootSaved = new SavedLimb(s.leftFoot);
            rightFootSaved = new SavedLimb(s.rightFoot);
            savedSpineWeight = s.spine.IKPositionWeight;
            // Each weight is saved before it is zeroed, so End can put it back.
            s.spine.IKPositionWeight = 0f;       // a kneeling person is not turning about
            savedAimWeight = s.aim.IKPositionWeight;
            s.aim.IKPositionWeight = 0f;
            savedLookWeight = s.lookAt.IKPositionWeight;
            s.lookAt.IKPositionWeight = 0f;

            // The pelvis sets where the bend at the waist is; it is pinned by position only.
            s.pelvis.target = tPelvis;
            s.pelvis.positionWeight = 1f;
            // With rotation at zero, the pelvis keeps its animated orientation.
            s.pelvis.rotationWeight = 0f;

            SetLimb(s.leftFoot, tFootL); SetLimb(s.rightFoot, tFootR);
            SetLimb(s.leftHand, tHandL); SetLimb(s.rightHand, tHandR);

            // Position says where the hand is; rotation says how the wrist is twisted about
            // its own axis. Both hands follow their marker's rotation when the hand axes are known.
            if (knowHands) { s.leftHand.IKRotationWeight = 1f; s.rightHand.IKRotationWeight = 1f; }

            s.rightFoot.SetBendPlaneToCurrent();
            s.leftFoot.SetBendPlaneToCurrent();
            controller.OverrideLegBendTargets(tKneeL, tKneeR);
            controller.SetIKActive(true);

            // The gaze goes to our own look marker, without turning the body.
            if (avatar.LookController != null)
            {
                savedLookTarget = avatar.LookController.ForceLookTarget;
                savedRotateBody = avatar.LookController.ForceLookRotateBody;
                avatar.LookController.ForceLookTarget = tLook;
                // Only the eyes and head follow tLook; the body stays facing forward.
                avatar.LookController.ForceLookRotateBody = false;
            }

            log.Msg($"Praying pose ready (thigh {thigh:F2} m, shin {shin:F2} m).");
        }

        static Transform FindChild(Transform t, string suffix)
        {
            // A suffix match accepts names carrying a rig prefix. The search is depth-first and
            // includes the start bone itself.
            if (t.name.EndsWith(suffix)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindChild(t.GetChild(i), suffix);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Where the hand points its fingers, and where it puts its thumb, as unit vectors in the
        /// hand's own space. The thumb is made perpendicular to the fingers: "thumb" on the real
        /// hand is not exactly at right angles to them, and only the remainder is useful as a
        /// second axis.
        /// </summary>
        static bool HandDirections(Transform hand, string fingerName, string thumbName,
            out Vector3 fingers, out Vector3 thumbDir)
        {
            fingers = Vector3.up;
            thumbDir = Vector3.right;
            if (hand == null) return false;
            var fig = FindChild(hand, fingerName);
            var th = FindChild(hand, thumbName);
            if (fig == null || th == null) return false;

            fingers = hand.InverseTransformDirection(fig.position - hand.position).normalized;
            var t = hand.InverseTransformDirection(th.position - hand.position);
            thumbDir = (t - Vector3.Project(t, fingers)).normalized;
            // normalized gives a zero vector when the input is nearly zero, such as a thumb lying
            // along the fingers. This test rejects that case.
            return fingers.sqrMagnitude > 0.5f && thumbDir.sqrMagnitude > 0.5f;
        }

        /// <summary>
        /// A rotation that turns a hand with the given fingers and thumb directions into the prayer
        /// pose for <paramref name="forward"/>: the fingers run up and a little forward, with the
        /// thumb pointing back towards the body.
        /// Built by mapping the hand's own two axes onto the two we want, rather than by adding
        /// rotations up, because the hand's own axes differ for each hand and for each mesh.
        /// </summary>
        static Quaternion PrayerHandRotation(Vector3 fingersLocal, Vector3 thumbLocal, Vector3 forward)
        {
            // Mostly up, tilted a little forward, so the fingertips clear the chest.
            var fingersWant = (Vector3.up * 0.95f + forward * 0.3f).normalized;
            var thumbWant = (-forward);
            // fingersWant leans forward, so -forward has a part along it. Removing that part keeps
            // thumbWant exactly at right angles, which LookRotation needs to honour both axes.
            thumbWant = (thumbWant - Vector3.Project(thumbWant, fingersWant)).normalized;
            // The inverse maps the hand-local fingers axis to +Z and the thumb axis to +Y; the
            // outer LookRotation then carries +Z to fingersWant and +Y to thumbWant. The product
            // sends this hand's own axes straight to the wanted ones, whatever the mesh.
            return Quaternion.LookRotation(fingersWant, thumbWant)
                 * Quaternion.Inverse(Quaternion.LookRotation(fingersLocal, thumbLocal));
        }

        static void SetLimb(IKSolverTrigonometric s, Transform target)
        {
            s.target = target;
            s.IKPositionWeight = 1f;
            s.IKRotationWeight = 0f;
        }

        /// <summary>
        /// Switch to the pose bent over the bowl: the spine is drawn towards its own target, and
        /// PlaceTargets moves the hands to the rim and the gaze down towards the bowl.
        /// </summary>
        public void SetOverBowl()
        {
            // Repeat calls are ignored, so savedSpineTarget keeps the original target.
            if (ik == null || overBowl) return;
            overBowl = true;
            var s = ik.solvers;
            savedSpineTarget = s.spine.target;
            s.spine.target = tSpine;
            // The spine is drawn most of the way to tSpine, not fully.
            s.spine.IKPositionWeight = 0.85f;
        }

        /// <summary>
        /// Like PrayerHandRotation, but with the fingers pointing forward and down over the rim,
        /// and the thumb along <paramref name="thumbWorld"/>, which is mirrored for each hand.
        /// </summary>
        static Quaternion RimHandRotation(Vector3 fingersLocal, Vector3 thumbLocal,
            Vector3 forward, Vector3 thumbWorld)
        {
            var fingersWant = (forward * 0.9f - Vector3.up * 0.35f).normalized;   // forward and down over the bowl
            thumbWorld = (thumbWorld - Vector3.Project(thumbWorld, fingersWant)).normalized;
            return Quaternion.LookRotation(fingersWant, thumbWorld)
                 * Quaternion.Inverse(Quaternion.LookRotation(fingersLocal, thumbLocal));
        }

        void PlaceTargets(Vector3 knees, Vector3 forward)
        {
            // With forward (0,0,1), side is (1,0,0), to the body's right. If forward is vertical,
            // side comes out zero and both feet and hands collapse onto the centre line.
            var side = Vector3.Cross(Vector3.up, forward).normalized;

            // Feet behind the knees, slightly apart.
            var feetBase = knees - side * 0.11f + Vector3.up * 0.06f;
            var feetBase2 = knees + side * 0.11f + Vector3.up * 0.06f;

            // The thigh stands upright above the knee. For example, a thigh of 0.45 puts the
            // pelvis 0.55 m up and 0.03 m back.
            tPelvis.position = knees + Vector3.up * (thigh + 0.10f) - forward * 0.03f;
            // The shin lies almost flat behind the knee. For example, a shin of 0.42 puts the foot
            // 0.40 m back. The 0.95 keeps it just inside reach.
            tFootL.position = feetBase - forward * (shin * 0.95f) + Vector3.up * 0.04f;
            tFootR.position = feetBase2 - forward * (shin * 0.95f) + Vector3.up * 0.04f;
            // Bend targets far ahead make both knees fold forwards.
            tKneeL.position = feetBase + forward * 1.0f;
            tKneeR.position = feetBase2 + forward * 1.0f;

            // Hands together at the chest.
            var chest = tPelvis.position + Vector3.up * 0.36f + forward * 0.24f;
            tHandL.position = chest - side * 0.045f;
            tHandR.position = chest + side * 0.045f;
            if (knowHands)
            {
                tHandL.rotation = PrayerHandRotation(fingersL, thumbL, forward);
                tHandR.rotation = PrayerHandRotation(fingersR, thumbR, forward);
            }

            tLook.position = knees + forward * 1.6f + Vector3.up * 0.4f;

            // Written after the prayer values so it overrides them. Every call recomputes
            // everything, so leaving this branch needs no undo.
            if (overBowl)
            {
                // Out on either side of the bowl and reaching to its rim.
                tHandL.position = knees + forward * 0.36f + Vector3.up * 0.44f - side * 0.17f;
                tHandR.position = knees + forward * 0.36f + Vector3.up * 0.44f + side * 0.17f;
                if (knowHands)
                {
                    tHandL.rotation = RimHandRotation(fingersL, thumbL, forward, side);
                    // The side vectors are mirrored, so both thumbs point inwards towards each
                    // other across the rim.
                    tHandR.rotation = RimHandRotation(fingersR, thumbR, forward, -side);
                }
                tSpine.position = knees + forward * 0.42f + Vector3.up * 0.82f;
                tLook.position = knees + forward * 0.6f + Vector3.up * 0.3f;
            }
        }

        public void Update(Vector3 knees, Vector3 forward)
        {
            if (avatar == null || ik == null || broken) return;
            PlaceTargets(knees, forward);

            var hip = avatar.HipBone != null ? avatar.HipBone.position : Vector3.zero;
            // A missing hip bone reads as the origin and so usually trips the 5 m check.
            if (float.IsNaN(hip.x) || float.IsNaN(hip.y) || Vector3.Distance(hip, knees) > 5f)
            {
                broken = true;
                log.Warning($"Praying pose aborted - hip bone ended up at {hip} (knees at {knees}).");
                End();
            }
        }

        public void End()
        {
            // Guards against a second call, for example an abort in Update followed by the
            // caller's own End.
            if (ended || avatar == null || ik == null) return;
            ended = true;

            var s = ik.solvers;
            s.pelvis.target = savedPelvisTarget;
            s.pelvis.positionWeight = savedPelvisWeight;
            s.pelvis.rotationWeight = savedPelvisRotWeight;
            leftHandSaved.Restore(s.leftHand);
            rightHandSaved.Restore(s.rightHand);
            leftFootSaved.Restore(s.leftFoot);
            rightFootSaved.Restore(s.rightFoot);
            s.spine.IKPositionWeight = savedSpineWeight;
            // Only SetOverBowl replaces the spine target. The spine weight is always restored
            // because the constructor zeroed it.
            if (overBowl) s.spine.target = savedSpineTarget;
            s.aim.IKPositionWeight = savedAimWeight;
            s.lookAt.IKPositionWeight = savedLookWeight;
            controller.ResetLegBendTargets();
            // IK is left on or off as it was found.
            controller.SetIKActive(ikWasOn);
            if (avatar.LookController != null)
            {
                avatar.LookController.ForceLookTarget = savedLookTarget;
                avatar.LookController.ForceLookRotateBody = savedRotateBody;
            }

            foreach (var t in new[] { tPelvis, tFootL, tFootR, tHandL, tHandR, tKneeL, tKneeR, tLook, tSpine })
                if (t != null) Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Holds a trigonometric solver's target and both weights, for End to restore exactly.
        /// </summary>
        class SavedLimb
        {
            readonly Transform target;
            readonly float weight, rotWeight;
            public SavedLimb(IKSolverTrigonometric s) { target = s.target; weight = s.IKPositionWeight; rotWeight = s.IKRotationWeight; }
            public void Restore(IKSolverTrigonometric s) { s.target = target; s.IKPositionWeight = weight; s.IKRotationWeight = rotWeight; }
        }
    }
}
