// Stand-in for the Unity engine (UnityEngine): canvases and UI rectangles, for running the mod outside the game. Nothing is drawn.
namespace UnityEngine
{
    /// <summary>A screen-space UI root; only whether it is shown.</summary>
    public sealed class Canvas : Behaviour
    {
    }

    /// <summary>
    /// The rectangle of a UI element (its size). Here it is a component next to the element's
    /// Transform rather than the Transform itself.
    /// </summary>
    public sealed class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
