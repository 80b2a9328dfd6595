using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoxInfo
{
    // A dark box on the shared canvas holding lines one under another, sized to them: the box
    // card, the question, the messages, the tracker and the panel's tooltip.
    internal class UiCard
    {
        private const float PadX = 16f, PadY = 10f, Gap = 4f, Edge = 2f;
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.62f);

        private readonly GameObject go;
        private readonly CanvasGroup group;
        private readonly List<TextMeshProUGUI> texts = new List<TextMeshProUGUI>();
        private readonly List<Image> edges = new List<Image>();

        internal float Width { get; private set; }
        internal float Height { get; private set; }
        internal RectTransform Panel { get; }

        /// <summary>
        /// The anchor is a point of the canvas and the pivot a point of the card; Place puts the
        /// one at an offset from the other.
        /// </summary>
        internal UiCard(string name, Vector2 anchor, Vector2 pivot)
        {
            go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(Ui.Canvas, false);
            Panel = (RectTransform)go.transform;
            Panel.anchorMin = Panel.anchorMax = anchor;
            Panel.pivot = pivot;
            Image back = go.AddComponent<Image>();
            back.color = Back;
            back.raycastTarget = false;
            group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            go.SetActive(false);
        }

        internal bool Visible
        {
            get => go.activeSelf;
            set { if (go.activeSelf != value) go.SetActive(value); }
        }

        internal float Alpha
        {
            get => group.alpha;
            set => group.alpha = value;
        }

        internal void Place(float x, float y) => Panel.anchoredPosition = new Vector2(x, y);

        /// <summary>
        /// The card takes the width of its longest line, between minWidth and maxWidth; longer
        /// lines wrap. Empty lines take no room. A border colour draws a thin frame.
        /// </summary>
        internal void Set(IList<Ui.Line> lines, float maxWidth, float minWidth = 0f, Color? border = null)
        {
            TMP_FontAsset font = Ui.Font;
            float inner = Mathf.Max(1f, maxWidth - PadX * 2f), w = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                TextMeshProUGUI t = TextAt(i);
                Ui.Line line = lines[i];
                if (font != null && t.font != font) t.font = font;
                t.text = line.Text ?? "";
                t.fontSize = line.Size;
                t.color = line.Color;
                t.fontStyle = line.Bold ? FontStyles.Bold : FontStyles.Normal;
                t.alignment = line.Centred ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
                w = Mathf.Max(w, Mathf.Min(t.GetPreferredValues(t.text).x, inner));
            }
            // Rounded up with a unit to spare, so a line measured at its width doesn't wrap.
            w = Mathf.Max(Mathf.Ceil(w) + 1f, minWidth - PadX * 2f);

            float y = -PadY;
            for (int i = 0; i < texts.Count; i++)
            {
                TextMeshProUGUI t = texts[i];
                bool shown = i < lines.Count && t.text.Length > 0;
                if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                if (!shown) continue;
                float h = t.GetPreferredValues(t.text, w, 0f).y;
                t.rectTransform.anchoredPosition = new Vector2(PadX, y);
                t.rectTransform.sizeDelta = new Vector2(w, h);
                y -= h + Gap;
            }
            Width = w + PadX * 2f;
            Height = Mathf.Max(-y - Gap, 0f) + PadY;
            Panel.sizeDelta = new Vector2(Width, Height);
            Border(border);
        }

        private TextMeshProUGUI TextAt(int i)
        {
            while (texts.Count <= i)
            {
                var line = new GameObject("Line", typeof(RectTransform));
                line.transform.SetParent(go.transform, false);
                var rt = (RectTransform)line.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                TextMeshProUGUI t = line.AddComponent<TextMeshProUGUI>();
                t.raycastTarget = false;
                t.richText = false;
                t.enableWordWrapping = true;
                t.overflowMode = TextOverflowModes.Overflow;
                texts.Add(t);
            }
            return texts[i];
        }

        // Four thin strips along the sides, made the first time a border is asked for.
        private void Border(Color? color)
        {
            if (color == null && edges.Count == 0) return;
            if (edges.Count == 0)
            {
                Vector2[] lo = { new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
                Vector2[] hi = { new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                for (int i = 0; i < 4; i++)
                {
                    var strip = new GameObject("Edge", typeof(RectTransform));
                    strip.transform.SetParent(go.transform, false);
                    var rt = (RectTransform)strip.transform;
                    rt.anchorMin = lo[i];
                    rt.anchorMax = hi[i];
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = i < 2 ? new Vector2(0f, Edge) : new Vector2(Edge, 0f);
                    Image img = strip.AddComponent<Image>();
                    img.raycastTarget = false;
                    edges.Add(img);
                }
            }
            foreach (Image e in edges)
            {
                e.gameObject.SetActive(color != null);
                if (color != null) e.color = color.Value;
            }
        }
    }
}
