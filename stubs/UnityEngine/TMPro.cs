// Stand-in for TextMeshPro (TMPro): UI text components as plain state; alpha is the colour's alpha
// and canvas the nearest Canvas up the hierarchy.
namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class TextMeshProUGUI : TMP_Text { }
}
