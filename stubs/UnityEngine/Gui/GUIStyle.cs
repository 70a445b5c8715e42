// Stand-in for UnityEngine's GUIStyle, GUIStyleState, GUIContent and their enums (the engine can't be had here): style values and text sizes measured from the characters.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public class GUIContent
    {
        public string text { get; set; } = "";

        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>
    /// Text size is measured without a font: each visible character is fontSize × 0.55 wide, each line fontSize × 1.25
    /// high, plus 2 px of padding left and right and 1 px top and bottom (the stand-in's own metrics).
    /// </summary>
    public class GUIStyle
    {
        internal const float CharWidth = 0.55f, LineHeight = 1.25f, PadX = 4f, PadY = 2f, DefaultFontSize = 13f;
        private static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        /// <summary>Width of the longest line and height of all lines, without wrapping.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Visible(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharPixels + PadX, lines.Length * LinePixels + PadY);
        }

        /// <summary>Height of the text in the given width, wrapped at spaces when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var lines = Visible(content?.text).Split('\n');
            int count = wordWrap ? 0 : lines.Length;
            if (wordWrap)
            {
                int perLine = Math.Max(1, (int)((width - PadX) / CharPixels));
                foreach (var l in lines) count += Wrap(l, perLine).Count;
            }
            return count * LinePixels + PadY;
        }

        internal float EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;
        private float CharPixels => EffectiveFontSize * CharWidth;
        private float LinePixels => EffectiveFontSize * LineHeight;

        /// <summary>The text as shown: rich-text tags removed when richText is on.</summary>
        internal string Visible(string text) => text == null ? "" : richText ? RichTag.Replace(text, "") : text;

        // Greedy wrap at spaces; a word longer than a line is broken.
        private static List<string> Wrap(string line, int perLine)
        {
            var result = new List<string>();
            var current = "";
            foreach (var word in line.Split(' '))
            {
                string w = word;
                string candidate = current.Length == 0 ? w : current + " " + w;
                if (candidate.Length <= perLine) { current = candidate; continue; }
                if (current.Length > 0) result.Add(current);
                while (w.Length > perLine) { result.Add(w.Substring(0, perLine)); w = w.Substring(perLine); }
                current = w;
            }
            result.Add(current);
            return result;
        }
    }
}
