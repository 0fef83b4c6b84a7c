using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One of the bartender's arms, pulled toward target by weight (0 = pure animation).
    internal class ArmIK
    {
        public Transform upper, lower, hand;
        // 1 for the right arm, -1 for the left.
        public float side;
        public Quaternion restUpper, restLower, restHand;
        public Vector3 target;
        public float weight;
        // What the solve wrote last, to tell whether the animator posed the arm since.
        public bool written;
        public Quaternion lastUpper, lastLower;
    }
}
