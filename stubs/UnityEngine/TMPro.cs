// Stand-in for the engine's TextMesh Pro text (namespace TMPro): a text component holding its text
// and display settings.
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Left = 513 }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 18f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool richText { get; set; } = true;
    }
}
