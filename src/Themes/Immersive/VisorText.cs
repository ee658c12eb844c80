using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// A label's style and wording: cap height, letter spacing, ink level and colour, and where
    /// its x sits on the text. A missing Text falls back to the kind's name.
    /// </summary>
    internal struct VisorText
    {
        internal string Text;
        internal VisorTextKind Kind;
        internal float Cap;
        internal float Spacing;
        internal float Level;
        internal VisorAlign Align;
        internal Color32 Colour;
    }
}
