// Stand-in for TextMeshPro, which can't run here: text components that keep their settings and
// measure text roughly (0.55 em a character, 1.2 em a line), wrapping at a width. Nothing is
// drawn.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static string Keyword_Underlay = "UNDERLAY_ON";
        public static int ID_UnderlayColor = 1;
        public static int ID_UnderlayOffsetX = 2;
        public static int ID_UnderlayOffsetY = 3;
        public static int ID_UnderlayDilate = 4;
        public static int ID_UnderlaySoftness = 5;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float Advance = 0.55f, LineHeight = 1.2f;
        private string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public Material fontSharedMaterial;

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        // The text as it reads on screen: tags gone when rich text is on, the case style applied.
        public string shownText => Shown(value);

        public Vector2 GetPreferredValues(string s) => Measure(Shown(s), float.PositiveInfinity);
        public Vector2 GetPreferredValues(string s, float width, float height) => Measure(Shown(s), width > 0f ? width : float.PositiveInfinity);
        public float preferredHeight => Measure(shownText, enableWordWrapping ? rectTransform.rect.width : float.PositiveInfinity).y;
        public void UpdateMeshPadding() { }

        private string Shown(string s)
        {
            s ??= "";
            // Everything between < and > is removed here, whether it is a known tag or not.
            // TextMeshPro removes only the tags it recognises and shows any other as written.
            if (richText) s = Regex.Replace(s, "<[^<>]*>", "");
            // Only UpperCase changes the text here; TextMeshPro also applies LowerCase and
            // SmallCaps.
            if ((fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            return s;
        }

        private Vector2 Measure(string s, float width)
        {
            if (s.Length == 0) return Vector2.zero;
            List<string> lines = Wrap(s, width);
            return new Vector2(lines.Max(l => l.Length) * Advance * fontSize, lines.Count * LineHeight * fontSize);
        }

        // Greedy by words; a word wider than the line is broken between characters.
        private List<string> Wrap(string s, float width)
        {
            int room = float.IsPositiveInfinity(width) ? int.MaxValue : System.Math.Max(1, (int)(width / (Advance * fontSize) + 0.01f));
            var lines = new List<string>();
            foreach (string para in s.Split('\n'))
            {
                string line = "";
                foreach (string w in para.Split(' '))
                {
                    string word = w;
                    string joined = line.Length == 0 ? word : line + " " + word;
                    if (joined.Length <= room) { line = joined; continue; }
                    if (line.Length > 0) lines.Add(line);
                    while (word.Length > room) { lines.Add(word.Substring(0, room)); word = word.Substring(room); }
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
