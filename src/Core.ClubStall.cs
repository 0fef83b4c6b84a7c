using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A toilet stall in the club; the points are local to the interior root.
    internal class ClubStall
    {
        public ClubDoor door;
        public bool women;
        public Vector3 front;
        public Vector3 entry;
        public Vector3 inside;
        public Vector3 seat;
        public ClubPerson user;
    }
}
