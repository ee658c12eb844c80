/*
 * Hooks the local player's LateUpdate so that interaction state reaches the reticle HUD every
 * frame. When a game ends, it clears the sample timer and the HUD.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX;

// Samples weapon state on a fixed cadence.
[HarmonyPatch]
internal static class CombatReticlePlayerPatch
{
    private const float WeaponSampleInterval = 0.05f;

    private static float _nextWeaponSampleTime;

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPostfix]
    private static void PostPlayerLateUpdate(PlayerControllerB __instance)
    {
        // Other players' controllers, and frames with no network manager instance, are skipped.
        if (__instance == null || __instance != GameNetworkManager.Instance?.localPlayerController)
        {
            return;
        }

        CombatReticleHud.CaptureInteractionState(__instance);
        // Unscaled time keeps the 0.05 s cadence independent of time scale. For example, a sample
        // at 1.00 holds off the next one until 1.05.
        if (Time.unscaledTime < _nextWeaponSampleTime)
        {
            return;
        }
        _nextWeaponSampleTime = Time.unscaledTime + WeaponSampleInterval;
        CombatReticleHud.UpdateWeaponState(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGame))]
    [HarmonyPostfix]
    private static void PostEndOfGame()
    {
        Reset();
    }

    internal static void Reset()
    {
        // Zeroing the time lets the next LateUpdate sample weapon state at once.
        _nextWeaponSampleTime = 0f;
        CombatReticleHud.DestroyInstance();
    }
}
