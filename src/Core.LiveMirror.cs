using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A mirror: the glass quad and the camera that renders its reflection into rt.
    internal class LiveMirror
    {
        public Transform quad;
        public Camera cam;
        public RenderTexture rt;
    }
}
