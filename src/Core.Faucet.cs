using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A tap with its running-water stream, shown while Time.time is before activeUntil.
    internal class Faucet
    {
        public Transform root;
        public GameObject stream;
        public Transform water;
        public Transform splash;
        public AudioSource sound;
        public float len;
        public float activeUntil;
    }
}
