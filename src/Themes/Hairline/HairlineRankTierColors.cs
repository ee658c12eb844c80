using UnityEngine;

namespace SYVADEX.Themes.Hairline;

// The per-tier panel colors of the rank ladder; tiers past the last reuse
// the last color.
internal static class HairlineRankTierColors
{
    private static readonly Color[] Tiers = new Color[]
    {
        new Color32(160, 160, 160, 255), HairlineStyle.Ink,
        new Color32(0, 178, 255, 255), new Color32(163, 92, 255, 255), HairlineStyle.Accent,
    };

    internal static Color? Of(int tier)
    {
        // Negative tiers get no color. With five entries, tier 4 and every tier above it use
        // Accent.
        if (tier < 0)
            return null;

        return Tiers[tier < Tiers.Length ? tier : Tiers.Length - 1];
    }
}
