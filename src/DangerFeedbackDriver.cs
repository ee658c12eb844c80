using GameNetcodeStuff;
using HarmonyLib;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX
{
    /// <summary>
    /// Installs the damage-source patches and registers the danger-feedback tick and teardown.
    /// </summary>
    internal static class DangerFeedbackDriver
    {
        private static bool _installed;
        private static bool _wasEnabled;

        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
            // _wasEnabled starts false, so a session disabled from the start never calls
            // DestroyInstance.
            _wasEnabled = false;
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, nameof(DangerFeedbackDriver), Uninstall);

            // A null harmony skips every patch, including the local-hit hook, while the tick is
            // still registered.
            if (harmony != null)
            {
                DamageSourcePatches.Apply(harmony);
            }

            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, nameof(DangerFeedbackDriver), Drive);
        }

        private static void Uninstall()
        {
            // Clearing _installed lets a later Install register and patch again.
            _installed = false;
            _wasEnabled = false;
        }

        /// <summary>
        /// The registered tick body. Gates the whole group on master enabled: when it turns off,
        /// any live instances are destroyed once so disabled-at-startup creates no overlay and a
        /// mid-session disable removes one; per-tick updates only run while enabled.
        /// </summary>
        private static void Drive()
        {
            if (!DangerHudSettings.Enabled)
            {
                if (_wasEnabled)
                {
                    _wasEnabled = false;
                    PlayerDangerHud.DestroyInstance();
                    DirectionalDamageHud.DestroyInstance();
                }

                return;
            }

            // This is set on every enabled tick. Only a change from enabled to disabled destroys
            // the HUDs.
            _wasEnabled = true;

            // Live lookup every cycle, so a scene transition drops the old local player.
            var network = GameNetworkManager.Instance;
            // Only GameNetworkManager's local player is used here. A null player skips the update
            // for this tick.
            var localPlayer = network != null ? network.localPlayerController : null;
            if (localPlayer != null)
            {
                PlayerDangerHud.UpdatePlayerState(localPlayer);
            }
        }
    }
}
