// Stand-in for Unity: TextMeshPro TMP_Text, TextMeshProUGUI, ITextPreprocessor. Written from the game's calls and Unity's documented behaviour.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Called on the text when it is shown (not when it is set).</summary>
    public interface ITextPreprocessor
    {
        string PreprocessText(string text);
    }

    /// <summary>
    /// Text as data. What a player would read is the text after the preprocessor with rich-text tags
    /// removed (<see cref="shownText"/>). Sizes are estimated from length and font size.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        TMP_FontAsset fontAsset;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get => fontAsset; set { fontAsset = value; if (value != null) fontSharedMaterial = value.material; } }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public VerticalAlignmentOptions verticalAlignment => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }
        public ITextPreprocessor textPreprocessor { get; set; }

        /// <summary>TMP format: {0} is the value, {0:N} the value with N decimal places.</summary>
        public void SetText(string format, float arg0)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                int close = format[i] == '{' ? format.IndexOf('}', i) : -1;
                if (close < 0) { sb.Append(format[i]); continue; }
                string spec = format.Substring(i + 1, close - i - 1);
                int colon = spec.IndexOf(':');
                int decimals = colon >= 0 && int.TryParse(spec.Substring(colon + 1), out var d) ? d : 0;
                sb.Append(arg0.ToString("F" + decimals, CultureInfo.InvariantCulture));
                i = close;
            }
            text = sb.ToString();
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>Estimate: glyphs 0.55 em wide, lines 1.2 em high, greedy word wrap within width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float glyph = size * (0.55f + characterSpacing / 100f), line = size * (1.2f + lineSpacing / 100f);
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f;
            float widest = 0f; int lines = 0;
            foreach (var paragraph in Shown(text).Split('\n'))
            {
                float w = 0f;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    float ww = word.Length * glyph, next = w > 0f ? w + glyph + ww : ww;
                    if (wrap && w > 0f && next > width) { widest = Mathf.Max(widest, w); lines++; w = ww; }
                    else w = next;
                }
                widest = Mathf.Max(widest, w);
            }
            return new Vector2(widest, lines * line);
        }

        static readonly Regex Tags = new Regex(@"</?[#a-zA-Z][^<>]*>");

        string Shown(string s)
        {
            s ??= "";
            if (textPreprocessor != null) s = textPreprocessor.PreprocessText(s);
            return Tags.Replace(s, "");
        }

        /// <summary>The text as shown: preprocessed, rich-text tags removed.</summary>
        internal string shownText => Shown(text);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
