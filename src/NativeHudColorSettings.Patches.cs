/*
 * Hooks the game's menus and settings with Harmony so the HUD colour settings follow them: after
 * the pause menu starts or the main menu wakes, the settings are injected into it, and after the
 * game saves, discards or resets its settings, the same action runs on them. Changes to the game's
 * "not applied" text flag reach the ledger first.
 */
using HarmonyLib;

namespace SYVADEX;

[HarmonyPatch(typeof(QuickMenuManager), "Start")]
internal static class NativeHudColorQuickMenuPatch
{
    [HarmonyPostfix]
    private static void Postfix(QuickMenuManager __instance)
    {
        NativeHudColorSettings.Inject(__instance);
    }
}

[HarmonyPatch(typeof(MenuManager), "Awake")]
internal static class NativeHudColorMainMenuPatch
{
    [HarmonyPostfix]
    private static void Postfix(MenuManager __instance)
    {
        NativeHudColorSettings.Inject(__instance);
    }
}

[HarmonyPatch(typeof(IngamePlayerSettings), "SaveChangedSettings")]
internal static class NativeHudColorSavePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        NativeHudColorSettings.Save();
    }
}

[HarmonyPatch(typeof(IngamePlayerSettings), "DiscardChangedSettings")]
internal static class NativeHudColorDiscardPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        NativeHudColorSettings.Discard();
    }
}

[HarmonyPatch(typeof(IngamePlayerSettings), "ResetSettingsToDefault")]
internal static class NativeHudColorResetPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        NativeHudColorSettings.Reset();
    }
}

/// <summary>
/// The bool type array picks the overload taking one bool parameter.
/// </summary>
[HarmonyPatch(typeof(IngamePlayerSettings), "SetChangesNotAppliedTextVisible", new[] { typeof(bool) })]
internal static class NativeHudColorMarkPatch
{
    // Harmony fills visible by parameter name, and a void prefix always lets the original run
    // afterwards.
    [HarmonyPrefix]
    private static void Prefix(bool visible)
    {
        NativeHudColorSettings.Ledger.OnStockMark(visible);
    }
}
