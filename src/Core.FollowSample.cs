using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One measured game frame of the follow cam; one line of telemetry.csv.
    internal class FollowSample
    {
        public float t, dt;
        public int frame;
        public Vector3 pos;
        public float yaw;
        public string role;
        public int ts;
        public int path;
        public bool walking;
        public string clip;
        public string state;
        public float stateT;
        public float hipsH;
        public Vector3 hipsLocal;
        public float speed;
        public float footSlide;
        // Set when a picture was saved on this frame.
        public bool cap;
    }
}
