/*
 * Installs, tears down and resets the desk-sale and scrap-collected HUD parts together; the
 * finally blocks still run the scrap part when the desk-sale part throws.
 */
using HarmonyLib;

namespace SYVADEX
{
    internal static class DeskSaleSurfaces
    {
        internal static void Install(Harmony harmony)
        {
            DeskSaleHud.Install(harmony);
            ScrapCollectedHud.Install(harmony);
        }

        internal static void Teardown()
        {
            try { DeskSaleHud.Teardown(); }
            finally { ScrapCollectedHud.Teardown(); }
        }

        internal static void ResetRound()
        {
            try { DeskSaleHud.ResetRound(); }
            finally { ScrapCollectedHud.ResetRound(); }
        }
    }
}
