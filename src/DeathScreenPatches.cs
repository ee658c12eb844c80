/*
 * Wraps PlayerControllerB.KillPlayer: the prefix arms the death screen and carries the result in
 * __state, the postfix plays the cue and either starts the screen or drops the staging, and the
 * finalizer drops the staging if KillPlayer threw. Errors inside these hooks stop the presenter
 * rather than reaching the game.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace SYVADEX
{
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class DeathScreenPatches
    {
        private static bool _finalizerWarned;

        /// <summary>
        /// Last priority orders this prefix after other prefixes on KillPlayer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(
            PlayerControllerB __instance,
            CauseOfDeath causeOfDeath,
            out DeathScreenArm __state)
        {
            // Defaults to None so an exception from Arm leaves nothing armed.
            __state = DeathScreenArm.None;
            try
            {
                __state = DeathScreenHud.Arm(__instance, (int)causeOfDeath);
            }
            catch (Exception e)
            {
                DeathScreenHud.Fault(e);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, DeathScreenArm __state)
        {
            try
            {
                var isDeadAfter = __instance.isPlayerDead;
                DeathScreenHud.Cue(__state, isDeadAfter);
                // Only CueAndScreen staged items, so only it needs the staging dropped when the
                // player survives.
                var armed = __state == DeathScreenArm.CueAndScreen;
                if (DeathScreenTrigger.Plays(armed, isDeadAfter))
                {
                    DeathScreenHud.Died(__instance);
                }
                else if (armed)
                {
                    DeathScreenHud.Unconfirmed();
                }
            }
            catch (Exception e)
            {
                DeathScreenHud.Fault(e);
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, DeathScreenArm __state)
        {
            try
            {
                if (__state == DeathScreenArm.CueAndScreen && __exception != null)
                {
                    DeathScreenHud.Unconfirmed();
                }
            }
            catch (Exception e)
            {
                if (!_finalizerWarned)
                {
                    _finalizerWarned = true;
                    UiPlugin.Log?.LogWarning(
                        "[SYVADEX] Death screen could not drop the staging after a failed KillPlayer: "
                        + e.Message);
                }
            }

            // Returning the original exception lets Harmony rethrow it unchanged; the one-time
            // flag keeps repeated failures from flooding the log.
            return __exception;
        }
    }
}
