/*
 * Harmony postfixes keep a prompt overlay in step with the game's HUD. For each control-tip
 * change, the new state is recorded first, then the critical fallback is observed, and only then
 * is the overlay redrawn with Apply, so Apply always sees current data. When the HUD starts, the
 * critical prompt is cleared and the new HUD is recorded before the first Apply. Hover-tip changes
 * only redraw, and the local player's LateUpdate drives a per-frame Tick.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using GameNetcodeStuff;
using System.Linq;
using Unity.Netcode;
using BepInEx.Configuration;
using ZENRIRIXCompany.Experience.UITheme;
namespace SYVADEX
{
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class ZenririxPromptStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            // Clearing comes before RecordNewHud so a critical prompt left from an earlier HUD is
            // not drawn on this one.
            HudCriticalPrompt.Clear();
            ZenririxPromptOverlay.RecordNewHud(__instance);
            ZenririxPromptOverlay.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(HUDManager), "ChangeControlTip")]
    internal static class ZenririxPromptSinglePatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance, int toolTipNumber, bool clearAllOther)
        {
            ZenririxPromptOverlay.RecordControlTip(__instance, toolTipNumber, clearAllOther);
            // The flag is true only for tip slot 0 with all other tips cleared; for example, (0,
            // true) gives true, while (2, true) or (0, false) give false.
            ZenririxPromptOverlay.ObserveCriticalFallback(__instance, toolTipNumber == 0 && clearAllOther);
            ZenririxPromptOverlay.Apply(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ZenririxPromptMultiplePatch
    {
        /// <summary>
        /// The attributes sit on the methods so one class can patch two HUD methods.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "ChangeControlTipMultiple")]
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance, string[] allLines, bool holdingItem)
        {
            ZenririxPromptOverlay.RecordControlTipMultiple(__instance, allLines, holdingItem);
            // Multi-line updates never count as the critical case, so the flag is always false
            // here.
            ZenririxPromptOverlay.ObserveCriticalFallback(__instance, false);
            ZenririxPromptOverlay.Apply(__instance);
        }

        [HarmonyPatch(typeof(HUDManager), "ClearControlTips")]
        [HarmonyPostfix]
        private static void ClearPostfix(HUDManager __instance)
        {
            ZenririxPromptOverlay.RecordControlTipsCleared();
            ZenririxPromptOverlay.ObserveCriticalFallback(__instance, false);
            ZenririxPromptOverlay.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
    internal static class ZenririxPromptCursorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Nothing is recorded here; the overlay is only redrawn after the hover tip and
            // interact trigger have been set.
            ZenririxPromptOverlay.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    internal static class ZenririxPromptTickPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __instance)
        {
            // LateUpdate runs for every player, so without this check Tick would run once per
            // player each frame. If there is no network manager, the comparison is against null
            // and the method returns.
            if (__instance == null || __instance != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            ZenririxPromptOverlay.Tick();
        }
    }
}
