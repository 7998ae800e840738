// Stand-in for TextMeshPro's UI text: the text, font and layout settings the plug-in sets, and a
// one-line textInfo with its descender. Nothing is drawn; a host reads the text back.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, Left = 257 }
    public enum TextOverflowModes { Overflow, Ellipsis }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }

    public sealed class TMP_FontAsset : Object { }

    public struct TMP_LineInfo { public float descender; }

    public sealed class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo;
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        /// <summary>One line, its descender a fifth of the rect's height above the rect's bottom.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                Rect r = rectTransform.rect;
                return new TMP_TextInfo { lineCount = string.IsNullOrEmpty(text) ? 0 : 1, lineInfo = new[] { new TMP_LineInfo { descender = r.yMin + r.height / 5 } } };
            }
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Behaviour { }
}
