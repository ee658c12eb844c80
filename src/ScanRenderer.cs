using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SYVADEX
{
    // Runtime entry points for the scan surface: one overlay instance and one
    // controller, owned here so the patches and driver stay thin.
    internal static class ScanRenderer
    {
        private static ScanOverlay _overlay;
        private static ScanSurfaceController _controller;
        private static bool _warned;

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Install runs once. A second call returns before subscribing or patching again.
            if (_controller != null)
            {
                return;
            }
            // The controller is set before any patch goes in, so the first patched call already
            // finds it.
            ScanKnownOwnerRegistration.RegisterKnownOwners();
            _overlay = new ScanOverlay();
            _controller = new ScanSurfaceController(
                _overlay,
                VanillaUiThemePolish.RequestScanTint);
            _controller.Subscribe();

            // Unlike the two optional patch sets below, a failure here propagates to the caller.
            harmony.PatchAll(typeof(ScanRendererPatches));
            try
            {
                harmony.PatchAll(typeof(ScanPingPatches));
            }
            catch (Exception e)
            {
                // The scan wave is optional; the overlay still works without it.
                UiPlugin.Log?.LogWarning(
                    "[SYVADEX] Scan ping hook unavailable; the theme's scan wave "
                    + "will not play: " + e.Message);
            }
            try
            {
                harmony.PatchAll(typeof(ScanBestiaryPatches));
            }
            catch (Exception e)
            {
                // Optional as well: everything else still works.
                UiPlugin.Log?.LogWarning(
                    "[SYVADEX] Scan bestiary hook unavailable; Hairline "
                    + "threat tags name a creature on its first scan: " + e.Message);
            }
        }

        internal static void Shutdown()
        {
            // The field is nulled before Shutdown runs, so entry points reached during it see no
            // controller.
            ScanSurfaceController controller = _controller;
            if (controller == null)
            {
                return;
            }
            _controller = null;
            controller.Shutdown();
            _overlay = null;
        }

        internal static void OnNodeAssigned(HUDManager hud, ScanNodeProperties node)
        {
            // Read once so the check and the call use the same instance.
            ScanSurfaceController controller = _controller;
            if (controller == null)
            {
                return;
            }
            try
            {
                controller.OnNodeAssigned(hud, node);
            }
            catch (Exception e)
            {
                // Exceptions are swallowed so a failure never propagates into the game's HUD
                // method.
                WarnOnce(e);
            }
        }

        internal static void OnUpdateScanNodes(HUDManager hud)
        {
            ScanSurfaceController controller = _controller;
            if (controller == null)
            {
                return;
            }
            try
            {
                ScanSurfaceRole result = controller.OnUpdateScanNodes(hud);
                if (result == ScanSurfaceRole.Stock)
                {
                    VanillaUiThemePolish.ApplyScanNow(hud);
                }
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        // Scan ping entry: hands the controller the ping timestamp read before
        // the game's handler and the one it left behind.
        internal static void OnScanPinged(HUDManager hud, float? pingBefore)
        {
            ScanSurfaceController controller = _controller;
            if (controller == null || hud == null)
            {
                return;
            }
            try
            {
                // playerPingingScan is read after the handler, which gives the value ScanPingGate
                // compares against pingBefore.
                controller.OnScanPinged(hud, pingBefore, hud.playerPingingScan);
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        // Per-frame overlay tick from the driver.
        internal static void LateTick()
        {
            ScanSurfaceController controller = _controller;
            if (controller == null)
            {
                return;
            }
            try
            {
                controller.LateTick();
            }
            catch (Exception e)
            {
                WarnOnce(e);
            }
        }

        // The controller is told only when the overlay confirms the destroyed
        // driver was its own.
        internal static void OnOverlayDestroyed(ScanOverlayDriver driver)
        {
            ScanOverlay overlay = _overlay;
            ScanSurfaceController controller = _controller;
            // OnDriverDestroyed runs only when both are set, and the controller hears of it only
            // when that call returns true.
            if (overlay != null && controller != null && overlay.OnDriverDestroyed(driver))
            {
                controller.OnOverlayDestroyed();
            }
        }

        private static void WarnOnce(Exception e)
        {
            if (_warned)
            {
                return;
            }
            // The flag is never reset, not even by Shutdown, so only the first failure is logged.
            _warned = true;
            UiPlugin.Log?.LogWarning(
                "[SYVADEX] Scan renderer failed (further failures are not logged): " + e);
        }
    }

    // HUDManager patches: postfixes only, running last.
    [HarmonyLib.HarmonyPatch]
    internal static class ScanRendererPatches
    {
        /// <summary>
        /// Last priority, so other postfixes on this method have already run when the overlay reads
        /// the HUD.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(HUDManager), "AssignNodeToUIElement")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void AssignNodeToUIElementPostfix(
            HUDManager __instance,
            ScanNodeProperties node)
        {
            ScanRenderer.OnNodeAssigned(__instance, node);
        }

        [HarmonyLib.HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void UpdateScanNodesPostfix(
            HUDManager __instance)
        {
            ScanRenderer.OnUpdateScanNodes(__instance);
        }
    }

    // The ping action: the prefix records the ping timestamp before the game's
    // handler, the postfix reports it with the value the handler left.
    [HarmonyLib.HarmonyPatch]
    internal static class ScanPingPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(800)]
        private static void PingScanPerformedPrefix(
            HUDManager __instance,
            out float? __state)
        {
            // __state hands this reading to the matching postfix.
            __state = __instance.playerPingingScan;
        }

        [HarmonyLib.HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void PingScanPerformedPostfix(
            HUDManager __instance,
            float? __state)
        {
            ScanRenderer.OnScanPinged(__instance, __state);
        }
    }

    // Marks a creature as discovered locally on its first scan, before the
    // game's own discovery work, so its threat tag can name it right away.
    [HarmonyLib.HarmonyPatch]
    internal static class ScanBestiaryPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(HUDManager), "AttemptScanNewCreature")]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(800)] // before the game's own discovery work
        private static void AttemptScanNewCreaturePrefix(int enemyID, Terminal ___terminalScript)
        {
            // Without the terminal's list a first scan can't be told apart, so nothing is marked.
            if (___terminalScript == null || ___terminalScript.scannedEnemyIDs == null)
            {
                return;
            }
            if (!___terminalScript.scannedEnemyIDs.Contains(enemyID))
            {
                ScanBestiary.MarkDiscovered(enemyID);
            }
        }
    }
}
