/*
 * Harmony postfixes on opening and closing the quick menu force a visibility publish after the
 * game's own menu code runs, so the pause gate is announced immediately.
 */
using HarmonyLib;

namespace SYVADEX;

[HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
internal static class GameplayUiPauseOpenPatch
{
    [HarmonyPostfix]
    private static void Postfix() => GameplayUiVisibility.PublishCurrentState(true);
}

[HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
internal static class GameplayUiPauseClosePatch
{
    [HarmonyPostfix]
    private static void Postfix() => GameplayUiVisibility.PublishCurrentState(true);
}
