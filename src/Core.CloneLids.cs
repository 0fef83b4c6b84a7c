using System.Collections.Generic;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // The eyes of one cloned person: lids to blink, pupils to aim.
    internal class CloneLids
    {
        public Transform root;
        // Resting openness, 0 shut to 1 fully open.
        public float topOpen, bottomOpen;
        public readonly List<Transform> top = new List<Transform>();
        public readonly List<Transform> bottom = new List<Transform>();
        public readonly List<MeshRenderer> eyeballs = new List<MeshRenderer>();
        public readonly List<SkinnedMeshRenderer> pupils = new List<SkinnedMeshRenderer>();
        // Filled together, one entry per eye: index i is the same eye in each.
        public readonly List<Transform> pupilC = new List<Transform>();
        public readonly List<Transform> origins = new List<Transform>();
        public readonly List<Quaternion> pupilRest = new List<Quaternion>();
        public readonly List<Vector3> fwdLocal = new List<Vector3>();
        public readonly List<MeshRenderer> fixBall = new List<MeshRenderer>();
        public readonly List<SkinnedMeshRenderer> fixPupil = new List<SkinnedMeshRenderer>();
        // The first rests, captured by FixPupilRest; null until then.
        public List<Quaternion> capturedRest;
        public List<Vector3> capturedFwd;
        public bool restFixed;
        public int restMode;
        public float nextBlink;
        // 0 while not blinking.
        public float blinkEnd;
        public bool stoned, asleep;
        public Vector3 lookAt;
        public float lookUntil;
        public float nextSaccade;
        public Vector2 saccade;
    }
}
