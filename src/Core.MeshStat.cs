using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // One mesh of the loaded world in the mesh stats dump.
    internal class MeshStat
    {
        public int tris, verts, subs;
        public Vector3 size, scaled;
        public string mesh, obj;
        // Largest texture side in pixels, 0 without a texture; texHigh when it is _BaseMap.
        public int tex;
        public bool texHigh;
        // The mesh is listed once, from its first renderer.
        public int uses = 1;
    }
}
