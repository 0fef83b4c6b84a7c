using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // The mouse, read from the engine's legacy input.
    internal static class MouseInput
    {
        // This frame's movement on the "Mouse X" and "Mouse Y" axes.
        public static Vector2 MouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

        // This frame's scroll in wheel notches, positive away from the user.
        public static float ScrollWheel() => Input.mouseScrollDelta.y;
    }
}
