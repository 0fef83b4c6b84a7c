// Stand-in for the Unity engine: the host's controls for sound and animation (frame advance, avatars, controllers, clips), for running the mod outside the game.
using System.Collections.Generic;
using UnityEngine;

namespace StubHost
{
    /// <summary>
    /// What the engine does for sound and animation around the mod, driven by the host: once per
    /// frame Advance(Time.deltaTime); and the rigs the game's characters are built with.
    /// </summary>
    public static class Media
    {
        /// <summary>
        /// Moves every playing AudioSource and every enabled, active Animator on by dt seconds
        /// (call once per frame with Time.deltaTime).
        /// </summary>
        public static void Advance(float dt)
        {
            List<AudioSource> sources = AudioSource.playingSources;
            foreach (AudioSource s in sources.ToArray())
            {
                if (s == null || !s.isPlaying) { sources.Remove(s); continue; }
                s.Advance(dt);
                if (!s.isPlaying) sources.Remove(s);
            }
            List<Animator> animators = Animator.live;
            animators.RemoveAll(a => a == null);
            foreach (Animator a in animators.ToArray())
                if (a.isActiveAndEnabled) a.Update(dt);
        }

        /// <summary>
        /// A human avatar. boneNames names the transform of each human bone; a bone not named is
        /// looked for under the Animator by its own name (e.g. "LeftUpperArm"). humanScale is the
        /// rig's size against Unity's standard human (Animator.humanScale).
        /// </summary>
        public static Avatar HumanAvatar(string name, IDictionary<HumanBodyBones, string> boneNames = null, float humanScale = 1f)
        {
            var a = new Avatar { name = name, isHuman = true, humanScale = humanScale };
            if (boneNames != null) foreach (var kv in boneNames) a.boneNames[kv.Key] = kv.Value;
            return a;
        }

        /// <summary>Sets the transform an Animator gives for a human bone (it goes along when the Animator is cloned).</summary>
        public static void SetBone(Animator animator, HumanBodyBones bone, Transform t) => animator.SetBone(bone, t);

        /// <summary>
        /// A controller with these clips, layers (names; each starts in the state given at the same
        /// index of firstStates) and parameters. Without layers it has one, "Base Layer". boolStates are
        /// the first layer's transitions: a true bool leads from the first state to its state, false back.
        /// </summary>
        public static RuntimeAnimatorController Controller(string name, AnimationClip[] clips, string[] layers = null,
            string[] firstStates = null, AnimatorControllerParameter[] parameters = null, (string parameter, string state)[] boolStates = null,
            (string state, string clip)[] stateClips = null)
        {
            var c = new RuntimeAnimatorController { name = name };
            c.clips = clips != null ? (AnimationClip[])clips.Clone() : new AnimationClip[0];
            if (layers != null && layers.Length > 0) c.layerNames = (string[])layers.Clone();
            c.defaultStates = new string[c.layerNames.Length];
            for (int i = 0; i < c.defaultStates.Length; i++)
                c.defaultStates[i] = firstStates != null && i < firstStates.Length ? firstStates[i] : "";
            if (parameters != null) c.parameterList = (AnimatorControllerParameter[])parameters.Clone();
            if (boolStates != null) c.boolStates = ((string, string)[])boolStates.Clone();
            if (stateClips != null) c.stateClips = ((string, string)[])stateClips.Clone();
            return c;
        }

        /// <summary>An animation clip with a name, a length in seconds, how fast its root moves (m/s) and whether it loops.</summary>
        public static AnimationClip Clip(string name, float length, Vector3 averageSpeed = default, bool loop = false) =>
            new AnimationClip { name = name, clipLength = length, rootSpeed = averageSpeed, looping = loop };

        /// <summary>
        /// Gives a clip a rotation curve: the local rotation of the transform of this name (at or
        /// under the sampled GameObject) at each key time, times in seconds and rising.
        /// </summary>
        public static void RotationKeys(AnimationClip clip, string transformName, float[] times, Quaternion[] localRotations)
        {
            if (times == null || localRotations == null || times.Length == 0 || times.Length != localRotations.Length)
                throw new System.ArgumentException("RotationKeys: one rotation per key time, at least one key.");
            clip.curves.Add(new RotationCurve { transformName = transformName, times = (float[])times.Clone(), rotations = (Quaternion[])localRotations.Clone() });
        }

        /// <summary>How many particles this system has emitted so far (Emit counts; nothing is simulated).</summary>
        public static long Emitted(ParticleSystem ps) => ps.emitted;
    }
}
