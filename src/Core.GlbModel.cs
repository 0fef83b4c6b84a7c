using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A model loaded from a GLB asset: its mesh, material and the mesh's bounds.
    internal class GlbModel
    {
        public Mesh mesh;
        public Material mat;
        public Bounds bounds;
    }
}
