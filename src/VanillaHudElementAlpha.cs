/*
 * Keeps the last target alpha recorded for each stock HUD element so other code can ask what
 * opacity the game meant to show. CaptureInitial clears the table and seeds it from seven HUD
 * elements' targetAlpha, Record overwrites one entry, and Reset also clears idle-fade and
 * terminal-ping state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    internal static class VanillaHudElementAlpha
    {
        private static readonly Dictionary<HUDElement, float> Targets =
            new Dictionary<HUDElement, float>(7);

        /// <summary>
        /// An element with a recorded target gets that target passed through HudIdleFade.Effective;
        /// a null or unrecorded element gets fallback unchanged.
        /// </summary>
        internal static float Intended(HUDElement element, float fallback) =>
            element != null && Targets.TryGetValue(element, out var t) ? HudIdleFade.Effective(element, t) : fallback;

        internal static float Shown(HUDElement element, float fallback) =>
            HudOpacity.Shown(element, Targets, fallback);

        internal static void CaptureInitial(HUDManager hud)
        {
            // Clearing first drops entries keyed by a previous HUD's elements.
            Reset();
            if (hud == null) return;
            CaptureInitial(hud.Inventory);
            CaptureInitial(hud.Chat);
            CaptureInitial(hud.PlayerInfo);
            CaptureInitial(hud.Tooltips);
            CaptureInitial(hud.InstabilityCounter);
            CaptureInitial(hud.Clock);
            CaptureInitial(hud.Compass);
            HudOpacity.Started(hud);
        }

        private static void CaptureInitial(HUDElement element)
        {
            if (element != null) Record(element, element.targetAlpha);
        }

        internal static void Record(HUDElement element, float target)
        {
            if (element != null) Targets[element] = target;
        }

        internal static void Reset()
        {
            Targets.Clear();
            HudIdleFade.Reset();
            TerminalChatPing.Reset();
        }

        internal static IReadOnlyDictionary<HUDElement, float> RecordedTargets => Targets;
    }
}
