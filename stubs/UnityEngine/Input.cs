// Stand-in for the Unity engine (UnityEngine): legacy Input and KeyCode, fed by the host (StubHost.Engine), for running the mod outside the game.
namespace UnityEngine
{
    /// <summary>Unity's key codes (same values), the ones the mod names plus the digit rows it counts through.</summary>
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        E = 101,
        G = 103,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260,
        Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        F4 = 285,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StubHost.Engine.KeyDown(key);

        public static bool GetMouseButton(int button) => StubHost.Engine.MouseHeld(button);

        public static bool GetMouseButtonDown(int button) => StubHost.Engine.MouseDown(button);

        public static bool GetMouseButtonUp(int button) => StubHost.Engine.MouseUp(button);

        /// <summary>"Mouse X" / "Mouse Y": this frame's mouse movement in pixels times 0.1 (Unity's default sensitivity).</summary>
        public static float GetAxis(string axisName)
        {
            Vector2 d = StubHost.Engine.MouseDelta;
            switch (axisName)
            {
                case "Mouse X": return d.x * 0.1f;
                case "Mouse Y": return d.y * 0.1f;
                default: throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        /// <summary>This frame's wheel scroll in notches (y, positive away from the user).</summary>
        public static Vector2 mouseScrollDelta => new Vector2(0f, StubHost.Engine.ScrollThisFrame);

        /// <summary>Pixels from the bottom-left corner of the screen, as in Unity.</summary>
        public static Vector3 mousePosition => StubHost.Engine.MousePosition;
    }
}
