using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A Mixamo clip read from an anim_*.txt file: one rotation per bone per frame.
    internal class MxClip
    {
        // Local clip: d holds each bone's local rotation (the Hips in the root's frame).
        // Otherwise d holds offsets from the rest pose in the root's frame.
        public bool local;
        public float fps;
        public int frames;
        public string[] names;
        // d[bone][frame].
        public Quaternion[][] d;
        // Each bone's rest direction toward its child, where hasDir says the file gave one.
        public Vector3[] dir;
        public bool[] hasDir;
        // Hips position per frame, or null when the clip carries no root travel.
        public Vector3[] hipsP;

        // Seconds from the first frame to the last, which is where playback clamps.
        public float Length => frames > 1 && fps > 0f ? (frames - 1) / fps : 0f;
    }
}
