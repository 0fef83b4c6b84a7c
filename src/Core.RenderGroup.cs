using System;
using System.Collections.Generic;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A part of the scene the F10 render test hides for one phase.
    internal class RenderGroup
    {
        public string name;
        public readonly List<Renderer> renderers = new List<Renderer>();
        public readonly List<Light> lights = new List<Light>();
        public readonly List<Behaviour> comps = new List<Behaviour>();
        // Called with true to show, false to hide; may be null.
        public Action<bool> toggle;
    }
}
