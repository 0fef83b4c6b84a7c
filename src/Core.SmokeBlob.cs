using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One smoke puff: a camera-facing quad with its own material.
    internal class SmokeBlob
    {
        public Transform t;
        public Material m;
        public Vector3 vel;
        public float born, life;
        public float size0, size1;
        public float alpha;
    }
}
