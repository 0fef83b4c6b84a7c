using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A clip's bones matched to one rig.
    internal class MxBinding
    {
        public Transform root;
        // Parallel to the clip's names; null where the rig has no such bone.
        public Transform[] bones;
        public Quaternion[] targetRest;
        // Index of the Hips in bones, -1 when none was bound.
        public int hips = -1;
        public Vector3 hipsRest;
        // Bones kept above the floor, each with its own clearance.
        public Transform[] ground;
        public float[] groundOff;
    }
}
