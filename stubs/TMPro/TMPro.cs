// Stand-in for the TextMeshPro text components: they only hold their text and its settings.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextOverflowModes { Overflow }
    public class TMP_FontAsset : Object { }
    public class TMP_Text : Behaviour
    {
        /// <summary>
        /// A plain field here, while TextMeshPro's text property also marks the text for re-layout.
        /// </summary>
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize, fontSizeMin, fontSizeMax;
        public Color color;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing, enableWordWrapping;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
    public class TextMeshPro : TMP_Text { }
}
