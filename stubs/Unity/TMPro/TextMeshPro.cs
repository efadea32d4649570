// Stand-in for TextMesh Pro's TMPro text components: TMP_Text, TextMeshProUGUI, TextMeshPro and TextAlignmentOptions hold their values; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        MidlineLeft
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Material fontSharedMaterial { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
