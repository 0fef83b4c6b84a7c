using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // The object's full path in the hierarchy, from the scene top down: "Root/Child/Object".
    private static string TreePath(Transform t) => t == null ? "" : RelativePath(null, t);
}
