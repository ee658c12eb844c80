using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A pointer whose screen position a press swaps for its flat one and back.
/// </summary>
internal interface IVisorMenuBendPointer
{
    Vector2 Position { get; set; }
    Vector2 Flat(Vector2 screen);
}
