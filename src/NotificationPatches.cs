/*
 * Postfixes on HUDManager's tip, global-notification, status-effect and Start methods forward each
 * event to NotificationRenderer. Every one runs at Priority.Last, after other postfixes.
 */
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayTip),
    new System.Type[] {
        typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(string)
    })]
internal static class NotificationDisplayTipPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, string headerText,
        string bodyText, bool isWarning, bool __runOriginal)
    {
        // The tip is forwarded together with __runOriginal, so the renderer also sees tips whose
        // original was skipped. Vanilla tip polish is reapplied unless the notification queue gate
        // is active.
        NotificationRenderer.OnTip(headerText, bodyText, isWarning, __runOriginal);
        if (!StatusTextCoverageGate.NotificationQueueActive)
            VanillaUiThemePolish.ApplyTipsNow(__instance);
    }
}

[HarmonyPatch]
internal static class NotificationDisplayGlobalNotificationPatch
{
    internal static readonly System.Reflection.MethodInfo Target =
        AccessTools.Method(typeof(HUDManager), nameof(HUDManager.DisplayGlobalNotification),
            new System.Type[] { typeof(string) });

    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase TargetMethod() => Target;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(string displayText, bool __runOriginal)
    {
        // Global and status texts are forwarded only when the original method actually ran.
        if (__runOriginal)
            NotificationRenderer.OnGlobal(displayText);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayStatusEffect),
    new System.Type[] { typeof(string) })]
internal static class NotificationDisplayStatusEffectPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(string statusEffect, bool __runOriginal)
    {
        if (__runOriginal)
            NotificationRenderer.OnStatus(statusEffect);
    }
}

[HarmonyPatch(typeof(HUDManager), "Start")]
internal static class NotificationHudStartPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance)
    {
        NotificationRenderer.Ensure(__instance);
    }
}
