using System;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One picture for the F12 flag camera: from the player's view, or from pos/rot/fov.
    internal class FlagJob
    {
        public bool followPlayer;
        public Vector3 pos;
        public Quaternion rot;
        public float fov;
        // Gets the JPG bytes.
        public Action<byte[]> done;
        // Gets the raw RGB24 bytes instead; done is then not called.
        public Action<byte[]> rawDone;
    }
}
