using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One camera position of a tour: a still, or a clip of frames taken gap seconds apart.
    // follow puts the camera on a person; with aimOnly it stays at pos and look.y is the height
    // looked at above the person.
    internal class TourShot
    {
        public string name;
        public Vector3 pos;
        public Vector3 look;
        public Transform follow;
        public bool aimOnly;
        public bool clip;
        public bool big;
        public bool audio;
        public int frames = ClipFrames;
        public float gap = ClipFrameGap;
    }
}
