// Stand-in for TextMesh Pro (Il2CppTMPro, TMPro): text components and font assets that keep what they are given, for running the mod outside the game. Nothing is drawn.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
    }

    /// <summary>A font for TextMesh Pro text.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>TextMesh Pro's project settings; the host may give a default font.</summary>
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    /// <summary>Base of TextMesh Pro text: the text and how it is laid out.</summary>
    public class TMP_Text : MonoBehaviour
    {
        RectTransform rect;

        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public Color color { get; set; } = Color.white;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public bool richText { get; set; } = true;

        /// <summary>The text's rectangle (made on first use, next to the Transform).</summary>
        public RectTransform rectTransform
        {
            get
            {
                if (rect == null && gameObject != null) rect = GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
                return rect;
            }
        }
    }

    /// <summary>Text shown in the 3D world.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}

// The mod imports TMPro without using a type from it.
namespace TMPro { internal static class NamespaceAnchor { } }
