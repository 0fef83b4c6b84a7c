using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A swinging door in the club: yaws of the hinge, open and closed, where it is and where it goes.
    internal class ClubDoor
    {
        public Transform hinge;
        public Collider leaf;
        public float open;
        public float closed;
        public float cur;
        public float target;
        // Who is behind it.
        public ClubPerson user;
    }
}
