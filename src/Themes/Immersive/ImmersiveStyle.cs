using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The visor's inks: the frame ink everything prints in, the warning ink, the menu plate and the
/// selection accent. Alpha is carried by the level each caller gives, so the inks are opaque but
/// the plate.
/// </summary>
internal static class ImmersiveStyle
{
    /// <summary>The frame ink: a pale amber.</summary>
    internal static readonly Color32 Frame = new Color32(255, 196, 120, 255);

    /// <summary>The warning ink: red.</summary>
    internal static readonly Color32 Warning = new Color32(255, 64, 48, 255);

    /// <summary>The menu plate: near black, slightly see-through.</summary>
    internal static readonly Color32 Plate = new Color32(20, 20, 20, 230);

    /// <summary>The selection accent: blue.</summary>
    internal static readonly Color32 Accent = new Color32(64, 160, 255, 255);
}
