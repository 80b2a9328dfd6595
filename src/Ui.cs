using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoxInfo
{
    // The one screen-overlay canvas every card, label and panel of the plug-in draws on, the
    // game's own font for their text, and one line of a card.
    internal static class Ui
    {
        private static GameObject root;
        private static TMP_FontAsset font;
        private static float fontSearchAt;

        /// <summary>
        /// Made on first use and kept across scenes. Its scaler matches a 1920×1080 reference by
        /// height, like the notifications' canvas, so every size is in 1080p units.
        /// </summary>
        internal static Transform Canvas
        {
            get
            {
                if (root == null)
                {
                    root = new GameObject("BoxInfo Canvas");
                    Object.DontDestroyOnLoad(root);
                    var canvas = root.AddComponent<UnityEngine.Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Under the notifications, which sort at 1000.
                    canvas.sortingOrder = 900;
                    var scaler = root.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    scaler.matchWidthOrHeight = 1f;
                }
                return root.transform;
            }
        }

        /// <summary>
        /// The canvas is 1080 units high, so its width follows the screen's shape: 1920 at 16:9.
        /// </summary>
        internal static float CanvasWidth => 1080f * Screen.width / Mathf.Max(1, Screen.height);

        /// <summary>
        /// The font the game's own UI text uses, once the game has loaded it; null before. Looked
        /// for at most once a second until found.
        /// </summary>
        internal static TMP_FontAsset Font
        {
            get
            {
                if (font != null || Time.unscaledTime < fontSearchAt) return font;
                fontSearchAt = Time.unscaledTime + 1f;
                foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    // The plug-in's own texts are skipped: they only ever carry this font.
                    if (t == null || t.font == null || t.transform.root.name.StartsWith("BoxInfo")) continue;
                    font = t.font;
                    break;
                }
                return font;
            }
        }

        /// <summary>
        /// One line of a card. Lines are centred unless told otherwise.
        /// </summary>
        internal readonly struct Line
        {
            public readonly string Text;
            public readonly float Size;
            public readonly Color Color;
            public readonly bool Bold;
            public readonly bool Centred;

            public Line(string text, float size, Color color, bool bold = false, bool centred = true)
            {
                Text = text;
                Size = size;
                Color = color;
                Bold = bold;
                Centred = centred;
            }
        }
    }
}
