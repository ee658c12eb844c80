/*
 * Harmony postfixes on the local player's inventory calls tell HotbarRenderer which kind of change
 * happened last: a switch, a grab, a drop, a place or a destroy. Calls on any other
 * PlayerControllerB instance are filtered out by HotbarRenderer.IsLocalPlayer before notifying. A
 * separate postfix on HUDManager.Start passes the HUD instance to HotbarRenderer.Ensure.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Tells the hotbar renderer which call last changed the local player's inventory.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot", new Type[] { typeof(int), typeof(GrabbableObject) })]
    internal static class HotbarSwitchToItemSlotPatch
    {
        // Priority.Last makes Harmony run this postfix after higher-priority postfixes on the same
        // method, so the notification follows their changes to the inventory.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __instance, GrabbableObject fillSlotWithItem)
        {
            // This runs for every player instance, before and independent of the local-player
            // check below.
            VanillaUiThemePolish.ApplyHotbarAfterSlotChange();
            if (HotbarRenderer.IsLocalPlayer(__instance))
            {
                // A non-null fillSlotWithItem means the switch put an item into the slot, so it
                // counts as a grab. Otherwise it is a plain switch, which HotbarSelectCues treats
                // the same way when detecting selection changes.
                HotbarRenderer.NotifyWriter(fillSlotWithItem != null ? HotbarWriter.Grab : HotbarWriter.Switch);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld",
        new Type[] { typeof(bool), typeof(bool), typeof(Vector3), typeof(GrabbableObject), typeof(int) })]
    internal static class HotbarSetObjectAsNoLongerHeldPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __instance)
        {
            if (HotbarRenderer.IsLocalPlayer(__instance))
            {
                // Reported as Drop, one of the two writers for which HotbarViewModel starts a
                // pulse on a slot that was emptied.
                HotbarRenderer.NotifyWriter(HotbarWriter.Drop);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlaceGrabbableObject",
        new Type[] { typeof(Transform), typeof(Vector3), typeof(bool), typeof(GrabbableObject) })]
    internal static class HotbarPlaceGrabbableObjectPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __instance)
        {
            if (HotbarRenderer.IsLocalPlayer(__instance))
            {
                HotbarRenderer.NotifyWriter(HotbarWriter.Place);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DestroyItemInSlot", new Type[] { typeof(int) })]
    internal static class HotbarDestroyItemInSlotPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __instance)
        {
            if (HotbarRenderer.IsLocalPlayer(__instance))
            {
                // Destroy does not start a pulse in HotbarViewModel, even when the slot ends up
                // empty.
                HotbarRenderer.NotifyWriter(HotbarWriter.Destroy);
            }
        }
    }

    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class HotbarHudStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HUDManager __instance)
        {
            // Runs after the HUD's own Start, so the renderer is set up against a started
            // HUDManager.
            HotbarRenderer.Ensure(__instance);
        }
    }
}
