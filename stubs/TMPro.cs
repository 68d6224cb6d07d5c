// Stand-in for the Unity engine: the TextMeshPro text component and its font asset placeholder.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        /// The alpha of color.
        public float alpha
        {
            get
            {
                return color.a;
            }
            set
            {
                Color current = color;
                current.a = value;
                color = current;
            }
        }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// Placeholder asset that carries a name.
    public class TMP_FontAsset : Object
    {
        public TMP_FontAsset(string name) => this.name = name;
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public enum TextOverflowModes
    {
        Overflow
    }
}
