using BepInEx;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// The fixed asset names a HUD theme package (<see cref="HudTheme"/>) is checked against.
    /// </summary>
    internal static class UiThemeAssetCatalog
    {
        /// <summary>Address of the shared theme manifest.</summary>
        internal const string ManifestAddress = "assets/syvadex/themes/shared/manifest.txt";

        /// <summary>
        /// Sprites a package for the given theme must carry. Only Hairline requires any;
        /// every other theme requires none.
        /// </summary>
        internal static IReadOnlyList<string> RequiredSprites(HudTheme theme)
        {
            if (theme == HudTheme.Hairline)
            {
                return HairlineSprites;
            }
            return NoSprites;
        }

        private static readonly string[] HairlineSprites =
        {
            "frame-panel",
            "frame-strip",
            "frame-slot",
            "frame-slot-selected",
            "bracket-corner",
            "meter-track",
            "meter-fill"
        };

        /// <summary>
        /// Every theme other than Hairline gets this same shared empty array. The IReadOnlyList
        /// return type offers callers no way to add to it.
        /// </summary>
        private static readonly string[] NoSprites = new string[0];
    }
}
