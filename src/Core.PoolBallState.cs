using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A ball of the pool trick shot, simulated in 2D on the felt (x, z of the table).
    internal class PoolBallState
    {
        public Vector2 p;
        public Vector2 v;
        public Transform t;
        public bool cue;
        public bool potted;
    }
}
