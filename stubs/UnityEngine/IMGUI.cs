// Stand-in for the Unity engine (UnityEngine): IMGUI that records what is drawn and answers a click the host queued, for running the mod outside the game.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public static GUIStyle none => new GUIStyle();

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }

        /// <summary>
        /// Gives a new instance on each read, unlike Unity's one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f) } };
    }

    /// <summary>
    /// Immediate-mode GUI. Nothing is drawn: each call is written down (kind, text, rectangle) for the
    /// host to read (StubHost.Engine.Drawn), and the one button the host asked to click returns true.
    /// </summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        internal static string queuedClick;
        internal static string unmatchedClick;
        static string clickThisPass;
        static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => defaultSkin ??= new GUISkin();
            set => defaultSkin = value;
        }

        public static void Label(Rect position, string text) => Record("Label", position, text);

        /// <summary>
        /// Ignores the style and writes down only the kind, text and rectangle, whereas Unity lays
        /// out and draws the text with that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);

        public static void Box(Rect position, string text) => Record("Box", position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);

        /// <summary>
        /// Returns true only for the first enabled button in a pass whose text contains the click
        /// the host queued, unlike Unity, where a mouse click decides. The style argument is
        /// ignored.
        /// </summary>
        static bool DoButton(Rect position, string text)
        {
            Record(enabled ? "Button" : "Button (disabled)", position, text);
            if (!enabled || clickThisPass == null || text == null || !text.Contains(clickThisPass)) return false;
            clickThisPass = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        /// <summary>Written down only when the texture has a name (plain fills are not).</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image != null) Record("Texture", position, image.name);
        }

        /// <summary>
        /// Always returns value unchanged, unlike Unity, which returns the value the user dragged
        /// the slider to.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("Slider", position, value.ToString("0.##", CultureInfo.InvariantCulture) + " (" +
                leftValue.ToString("0.##", CultureInfo.InvariantCulture) + " to " + rightValue.ToString("0.##", CultureInfo.InvariantCulture) + ")");
            return value;
        }

        /// <summary>
        /// Returns scrollPosition unchanged and clips nothing, unlike Unity, where the view scrolls
        /// and is clipped to position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView() { }

        static void Record(string kind, Rect r, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            drawn.Add(kind + ": " + text + string.Format(CultureInfo.InvariantCulture, "  [{0:0},{1:0} {2:0}x{3:0}]", r.x, r.y, r.width, r.height));
        }

        internal static void BeginPass()
        {
            drawn.Clear();
            clickThisPass = queuedClick;
            queuedClick = null;
            unmatchedClick = null;
        }

        internal static void EndPass()
        {
            unmatchedClick = clickThisPass;
            clickThisPass = null;
            color = Color.white;
            enabled = true;
        }

        internal static void ResetState()
        {
            drawn.Clear();
            queuedClick = unmatchedClick = clickThisPass = null;
            color = Color.white;
            enabled = true;
            defaultSkin = null;
        }
    }
}
