/*
 * Two Harmony postfixes pass the game's HUD manager to VanillaUiThemePolish: one after its Start
 * has run, one after it has filled the end-of-game stats. The polish therefore works on the
 * finished state.
 */
using HarmonyLib;

namespace SYVADEX;

[HarmonyPatch(typeof(HUDManager), "Start")]
internal static class VanillaUiThemeHudStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        VanillaUiThemePolish.ApplyNow(__instance);
    }
}

[HarmonyPatch(typeof(HUDManager), "FillEndGameStats")]
internal static class VanillaUiThemePerformanceReportPatch
{
    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        VanillaUiThemePolish.ApplyPerformanceReportNow(__instance);
    }
}
