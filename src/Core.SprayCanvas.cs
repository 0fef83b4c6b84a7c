using System;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A wall the player paints on with the spray can; kept per id in sprayStore across rebuilds.
    internal class SprayCanvas
    {
        public string id;
        public string file;
        public int w, h;
        public Texture2D tex;
        // w * h pixels, row by row from the bottom edge.
        public Color32[] pix;
        public Transform quad;
        public float maxCameraDistance;
        public Action onStart, onEnd;

        // True while no pixel has any paint (alpha 0 everywhere).
        public bool IsEmpty
        {
            get
            {
                if (pix == null) return true;
                for (int i = 0; i < pix.Length; i++) if (pix[i].a != 0) return false;
                return true;
            }
        }
    }
}
