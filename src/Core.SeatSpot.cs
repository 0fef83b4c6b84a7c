using System.Collections.Generic;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A place the player can sit: a row along the seat's local x, within range of its centre.
    internal class SeatSpot
    {
        public Transform seat;
        public float range;
        public float hipHeight;
        // Stand-up spots in the seat's local space.
        public Vector3[] exits;
        // Switched off while sat on.
        public readonly List<Collider> colliders = new List<Collider>();
        // Heights of the seat surface and its front edge over the seat; NaN when not known.
        public float surfaceUp = float.NaN;
        public float edgeUp = float.NaN;
    }
}
