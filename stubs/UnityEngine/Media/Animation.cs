// Stand-in for the Unity engine (UnityEngine): Animator with humanoid bone lookup, controller states and parameters, clips, avatars and human poses, for running the mod outside the game. Nothing is animated by itself; a sampled clip sets its bones' rotations.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }

        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>
    /// The rig description of a model. A human avatar names, for each human bone, the transform
    /// that plays it (by default the bone's own name, e.g. "LeftUpperArm").
    /// </summary>
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> boneNames = new Dictionary<HumanBodyBones, string>();

        internal Avatar() { }

        public bool isHuman { get; internal set; }

        internal float humanScale = 1f;

        internal string BoneName(HumanBodyBones bone) => boneNames.TryGetValue(bone, out string n) ? n : bone.ToString();
    }

    /// <summary>
    /// One animated transform of a clip: its local rotation at key times (seconds, rising). Between
    /// keys it turns by slerp; before the first and after the last key it holds that key.
    /// </summary>
    internal sealed class RotationCurve
    {
        internal string transformName;
        internal float[] times;
        internal Quaternion[] rotations;

        internal Quaternion Evaluate(float time)
        {
            int last = times.Length - 1;
            if (time <= times[0]) return rotations[0];
            if (time >= times[last]) return rotations[last];
            int k = 0;
            while (times[k + 1] < time) k++;
            float span = times[k + 1] - times[k];
            return span > 0f ? Quaternion.Slerp(rotations[k], rotations[k + 1], (time - times[k]) / span) : rotations[k + 1];
        }
    }

    /// <summary>An animation: a name, a length and the rotation curves of the transforms it moves.</summary>
    public sealed class AnimationClip : Object
    {
        internal float clipLength;
        internal Vector3 rootSpeed;
        internal bool looping;
        internal readonly List<RotationCurve> curves = new List<RotationCurve>();

        internal AnimationClip() { }

        /// <summary>Length in seconds.</summary>
        public float length => clipLength;

        /// <summary>How fast the clip's root moves, in metres per second of a rig of human scale 1.</summary>
        public Vector3 averageSpeed => rootSpeed;

        /// <summary>
        /// Puts the GameObject in the pose at this time: each curve sets the local rotation of the
        /// transform of its name at or under go. A looping clip wraps the time into its length, any
        /// other clip clamps it to [0, length]. Transforms the clip has no curve for stay as they are.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            if (curves.Count == 0) return;
            float t = clipLength <= 0f ? 0f : looping ? Mathf.Repeat(time, clipLength) : Mathf.Clamp(time, 0f, clipLength);
            var byName = new Dictionary<string, Transform>();
            Collect(go.transform, byName);
            foreach (RotationCurve c in curves)
                if (byName.TryGetValue(c.transformName, out Transform bone)) bone.localRotation = c.Evaluate(t);
        }

        /// <summary>The transforms at and under root by name, the first of a name in depth-first order.</summary>
        static void Collect(Transform root, Dictionary<string, Transform> byName)
        {
            byName.TryAdd(root.name, root);
            for (int i = 0; i < root.childCount; i++) Collect(root.GetChild(i), byName);
        }
    }

    /// <summary>The controller an Animator runs: its clips, layers (each with a first state) and parameters, as the host set them up.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] clips = new AnimationClip[0];
        internal string[] layerNames = { "Base Layer" };
        internal string[] defaultStates = { "" };
        internal AnimatorControllerParameter[] parameterList = new AnimatorControllerParameter[0];
        /// <summary>The first layer's transitions: while a bool is true the layer goes to its state; when it turns false, back to the first state.</summary>
        internal (string parameter, string state)[] boolStates = new (string, string)[0];

        internal RuntimeAnimatorController() { }

        public Il2CppReferenceArray<AnimationClip> animationClips => clips;

        /// <summary>The states that play a clip of another name (a state plays the clip of its own name otherwise).</summary>
        internal (string state, string clip)[] stateClips = new (string, string)[0];

        /// <summary>The clip a state plays, or null.</summary>
        internal AnimationClip StateClip(string state)
        {
            foreach (var (s, c) in stateClips) if (s == state) state = c;
            foreach (AnimationClip c in clips)
                if (c != null && c.name == state && c.length > 0f) return c;
            return null;
        }

        internal float StateLength(string state) => StateClip(state)?.length ?? 1f;
    }

    /// <summary>Where one layer of an Animator is: the state and how far through it (1 = one full play).</summary>
    public struct AnimatorStateInfo
    {
        internal string layer;
        internal string state;
        internal float time;

        public bool IsName(string name) => state != null && (name == state || name == layer + "." + state);

        public float normalizedTime => time;

        public int shortNameHash => Animator.StringToHash(state ?? "");
    }

    /// <summary>
    /// Runs a controller on a (usually humanoid) rig. It keeps the parameters it is given and the
    /// state each layer is in (the controller's first state, or what Play chose); Update moves the
    /// state time on. Human bones are the transforms the host set, else the ones under the
    /// Animator named as its avatar says.
    /// </summary>
    public class Animator : Behaviour
    {
        internal static readonly List<Animator> live = new List<Animator>();

        Transform[] bones = new Transform[(int)HumanBodyBones.LastBone];
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, bool> bools = new Dictionary<string, bool>();
        HashSet<string> triggers = new HashSet<string>();
        string[] states = new string[0];
        float[] stateTimes = new float[0];
        RuntimeAnimatorController controller;

        public Animator() { live.Add(this); }

        public Avatar avatar { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; ResetStates(); }
        }

        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>The rig's size against Unity's standard human (hips 1 m up = 1).</summary>
        public float humanScale => isHuman ? avatar.humanScale : 1f;

        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        public AnimatorCullingMode cullingMode { get; set; }

        public int layerCount => controller != null ? controller.layerNames.Length : 0;

        public string GetLayerName(int layerIndex) => controller.layerNames[layerIndex];

        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : layerIndex < layerCount ? 1f : 0f;

        public AnimatorControllerParameter[] parameters => controller != null ? (AnimatorControllerParameter[])controller.parameterList.Clone() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name)
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        // ---- bones ----

        /// <summary>The transform of a human bone, or null for a non-human rig or a bone it lacks.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            int i = (int)humanBoneId;
            if (i < 0 || i >= bones.Length) throw new IndexOutOfRangeException("GetBoneTransform: invalid human bone " + humanBoneId);
            Transform t = bones[i];
            if (t != null && t.IsChildOf(transform)) return t;
            t = FindUnder(transform, avatar.BoneName(humanBoneId));
            bones[i] = t;
            return t;
        }

        internal void SetBone(HumanBodyBones bone, Transform t) => bones[(int)bone] = t;

        static Transform FindUnder(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindUnder(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // ---- parameters ----

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetBool(string name, bool value) => bools[name] = value;

        public void SetTrigger(string name) => triggers.Add(name);

        public void ResetTrigger(string name) => triggers.Remove(name);

        // ---- states ----

        void ResetStates()
        {
            int n = layerCount;
            states = new string[n];
            stateTimes = new float[n];
            for (int i = 0; i < n; i++) states[i] = controller.defaultStates[i];
        }

        /// <summary>Jumps to a state; a layer of -1 means the first layer. With no time given the time starts at 0.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (controller == null) return;
            int l = layer < 0 ? 0 : layer;
            if (l >= states.Length) return;
            states[l] = stateName;
            stateTimes[l] = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        /// <summary>There is no blending between states here: a state change is immediate.</summary>
        public bool IsInTransition(int layerIndex) => false;

        // The controller's bool transitions on the first layer: from the first state into the state
        // of a bool that is true, and out of a bool's state back to the first state once it is false.
        void FollowBools()
        {
            if (states.Length == 0) return;
            foreach (var (parameter, state) in controller.boolStates)
            {
                bool on = bools.TryGetValue(parameter, out bool b) && b;
                if (on && states[0] == controller.defaultStates[0]) { Play(state, 0); return; }
                if (!on && states[0] == state) { Play(controller.defaultStates[0], 0); return; }
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= states.Length) return default;
            return new AnimatorStateInfo { layer = controller.layerNames[layerIndex], state = states[layerIndex], time = stateTimes[layerIndex] };
        }

        /// <summary>Moves every layer's state time on by deltaTime (times speed), then poses the rig with the first layer's clip at its time.</summary>
        public void Update(float deltaTime)
        {
            if (controller == null) return;
            FollowBools();
            for (int i = 0; i < states.Length; i++)
                stateTimes[i] += deltaTime * speed / controller.StateLength(states[i]);
            if (states.Length > 0) controller.StateClip(states[0])?.SampleAnimation(gameObject, stateTimes[0] * controller.StateLength(states[0]));
        }

        protected override Component CloneComponent()
        {
            var a = (Animator)base.CloneComponent();
            a.bones = (Transform[])bones.Clone();
            a.floats = new Dictionary<string, float>(floats);
            a.bools = new Dictionary<string, bool>(bools);
            a.triggers = new HashSet<string>(triggers);
            a.states = (string[])states.Clone();
            a.stateTimes = (float[])stateTimes.Clone();
            live.Add(a);
            return a;
        }
    }

    /// <summary>A human pose in muscle space: the body's place and one value per muscle.</summary>
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    /// <summary>
    /// Reads and writes the human pose of a rig. The pose is kept per rig root (every handler on
    /// the same root shares it): what SetHumanPose wrote is what GetHumanPose reads; a rig never
    /// set reads all muscles 0 with the body at the origin, unturned.
    /// </summary>
    public class HumanPoseHandler
    {
        sealed class Held
        {
            public Vector3 position;
            public Quaternion rotation = Quaternion.identity;
            public readonly float[] muscles = new float[HumanTrait.MuscleCount];
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Transform, Held> poses = new System.Runtime.CompilerServices.ConditionalWeakTable<Transform, Held>();

        readonly Held held;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null || !avatar.isHuman) throw new ArgumentException("HumanPoseHandler: the avatar is not a valid human avatar.");
            if (root == null) throw new ArgumentNullException(nameof(root));
            held = poses.GetValue(root, _ => new Held());
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != held.muscles.Length) humanPose.muscles = new float[held.muscles.Length];
            Array.Copy(held.muscles, humanPose.muscles, held.muscles.Length);
            humanPose.bodyPosition = held.position;
            humanPose.bodyRotation = held.rotation;
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles != null) Array.Copy(humanPose.muscles, held.muscles, Math.Min(humanPose.muscles.Length, held.muscles.Length));
            held.position = humanPose.bodyPosition;
            held.rotation = humanPose.bodyRotation;
        }
    }

    public static class HumanTrait
    {
        public const int MuscleCount = 95;

        static string[] names;

        /// <summary>The 95 muscle names, in muscle order.</summary>
        public static string[] MuscleName
        {
            get
            {
                if (names == null) names = BuildNames();
                return (string[])names.Clone();
            }
        }

        static string[] BuildNames()
        {
            var n = new List<string>
            {
                "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right",
                "Chest Front-Back", "Chest Left-Right", "Chest Twist Left-Right",
                "UpperChest Front-Back", "UpperChest Left-Right", "UpperChest Twist Left-Right",
                "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right",
                "Head Nod Down-Up", "Head Tilt Left-Right", "Head Turn Left-Right",
                "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out",
                "Jaw Close", "Jaw Left-Right",
            };
            foreach (string side in new[] { "Left", "Right" })
                n.AddRange(new[]
                {
                    side + " Upper Leg Front-Back", side + " Upper Leg In-Out", side + " Upper Leg Twist In-Out",
                    side + " Lower Leg Stretch", side + " Lower Leg Twist In-Out",
                    side + " Foot Up-Down", side + " Foot Twist In-Out", side + " Toes Up-Down",
                });
            foreach (string side in new[] { "Left", "Right" })
                n.AddRange(new[]
                {
                    side + " Shoulder Down-Up", side + " Shoulder Front-Back",
                    side + " Arm Down-Up", side + " Arm Front-Back", side + " Arm Twist In-Out",
                    side + " Forearm Stretch", side + " Forearm Twist In-Out",
                    side + " Hand Down-Up", side + " Hand In-Out",
                });
            foreach (string side in new[] { "Left", "Right" })
                foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                {
                    string f = side + "Hand." + finger + ".";
                    n.Add(f + "1 Stretched");
                    n.Add(f + "Spread");
                    n.Add(f + "2 Stretched");
                    n.Add(f + "3 Stretched");
                }
            return n.ToArray();
        }
    }
}
