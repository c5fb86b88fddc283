/*
 * Stand-in for TextMeshPro (TMPro), not the real package: text components that keep their text,
 * style and alignment, and measure a preferred size from the character count and font size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    [System.Flags]
    public enum TextAlignmentOptions { Left = 1, Center = 2, Right = 4, Top = 256, Middle = 512, Bottom = 1024 }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left | TextAlignmentOptions.Top;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }

        /// <summary>
        /// Half the font size per character wide, one font size tall.
        /// </summary>
        public Vector2 GetPreferredValues(string value) => new Vector2((value ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
