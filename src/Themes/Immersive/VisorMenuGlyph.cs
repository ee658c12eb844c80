using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// One text glyph quad as the bend reads and writes it: its four corners and their UVs.
/// </summary>
internal struct VisorMenuGlyph
{
    internal Vector2 BottomLeft, TopLeft, TopRight, BottomRight;
    internal Vector2 UvBottomLeft, UvTopLeft, UvTopRight, UvBottomRight;
}
