/*
 * Fixes the card count at three and maps an index that has already been incremented to the card of
 * the index before it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXSurface = ZENRIRIXCompany.Experience.UITheme.HudSurface;
using ZENRIRIXPackages = ZENRIRIXCompany.Experience.UITheme.HudThemePackages;
using ZENRIRIXSlot = ZENRIRIXCompany.Experience.UITheme.HudSurfaceSlot;
using ZENRIRIXOwner = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership;
using ZENRIRIXOwnerKind = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind;
using ZENRIRIXMotion = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using ZENRIRIXRegistry = ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry;

namespace SYVADEX
{
    /// <summary>Vanilla's three reusable body/item cards and the card a box index maps to.</summary>
    internal static class ScrapCollectedCards
    {
        internal const int Count = 3;

        internal static int CardFor(int incrementedNextBoxIndex)
        {
            // Adding 2 modulo 3 equals subtracting 1 for non-negative input. Example: 4 gives (4 +
            // 2) % 3 = 0, the same card as 3 % 3.
            return (incrementedNextBoxIndex + 2) % Count;
        }
    }
}
