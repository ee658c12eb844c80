using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    // the crosshair's fixed styles: the tip label beside the cursor and the hit burst's colour.
    internal static class VisorCrosshairTable
    {
        /// <summary>
        /// The tip reads in the tip column's label style, left-aligned from the tip point, so the
        /// column's measure and cut fit it as drawn.
        /// </summary>
        internal static readonly VisorText TipLabel = new VisorText
        {
            Cap = VisorTipsTable.Label.Cap,
            Spacing = VisorTipsTable.Label.Spacing,
            Level = VisorTipsTable.Label.Level,
            Align = VisorAlign.Left,
        };

        /// <summary>
        /// The hit burst prints in the warning ink.
        /// </summary>
        internal static readonly Color32 HitColour = ImmersiveStyle.Warning;
    }
}
