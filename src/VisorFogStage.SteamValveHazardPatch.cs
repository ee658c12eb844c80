/*
 * Harmony postfix on every SteamValveHazard.Update that keeps one reading per frame: the burst,
 * unrepaired valve nearest the local player, and where it is. The first valve recorded in a new
 * frame overwrites the previous frame's result. Later valves in the same frame replace it only
 * when they are closer. The fog stage reads the result through NearestSteamDistance and
 * TryGetNearestSteamPosition. A reading counts for the frame it was taken in and the next one, so
 * a reader that runs before this frame's valves update still sees last frame's valve. ClearSteam
 * makes the reading stale.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Reads active steam valves while world objects update, before the player has rendered the frame.
    /// </summary>
    [HarmonyPatch(typeof(SteamValveHazard), "Update")]
    internal static class VisorFogSteamValvePatch
    {
        private static Vector3 _nearestPosition;
        private static float _nearest = float.PositiveInfinity;
        /// <summary>
        /// Frame of the last recorded valve. Starting at int.MinValue makes both readers treat the
        /// reading as stale until some valve records.
        /// </summary>
        private static int _frame = int.MinValue;

        // Nearest burst-valve distance to the local player from this or the previous frame; infinity without a recent reading.
        internal static float NearestSteamDistance()
        {
            if (_frame < Time.frameCount - 1)
                return float.PositiveInfinity;
            return _nearest;
        }

        internal static bool TryGetNearestSteamPosition(out Vector3 position)
        {
            // Uses the same freshness window as NearestSteamDistance: this frame or the previous
            // one. Outside it the position is zero and the call returns false.
            if (_frame >= Time.frameCount - 1)
            {
                position = _nearestPosition;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        internal static void ClearSteam()
        {
            _nearest = float.PositiveInfinity;
            _nearestPosition = Vector3.zero;
            _frame = int.MinValue;
        }

        [HarmonyPostfix]
        private static void Postfix(SteamValveHazard __instance)
        {
            RecordSteamValve(__instance);
        }

        private static void RecordSteamValve(SteamValveHazard valve)
        {
            if (!VisorFogSettings.Enabled || valve == null)
                return;
            // Only valves that have burst, are not repaired and still have both their fog animator
            // and valve audio count. The audio source's position stands for the valve's position.
            if (!valve.valveHasBurst || valve.valveHasBeenRepaired
                || valve.fogAnimator == null || valve.valveAudio == null)
                return;

            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB local = network != null ? network.localPlayerController : null;
            if (local == null)
                return;

            Vector3 position = valve.valveAudio.transform.position;
            float distance = Vector3.Distance(local.transform.position, position);
            int frame = Time.frameCount;
            // The first valve seen in a new frame starts a fresh minimum, so a valve that stopped
            // venting drops out once other valves record again. Example: valves at 4 m and then 2
            // m in one frame leave 2 m.
            if (frame != _frame)
            {
                _frame = frame;
                _nearest = distance;
                _nearestPosition = position;
                return;
            }
            if (distance < _nearest)
            {
                _nearest = distance;
                _nearestPosition = position;
            }
        }
    }
}
