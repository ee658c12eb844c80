/*
 * Links the visor blood splash to a gore signal from another plugin, found by reflection at
 * runtime, and turns each gore burst into a splash on the local player's visor. Sync is the entry
 * point. The first call that wants a subscription resolves the plugin, assembly and signal type
 * once, builds a binding and subscribes through it, and a call with false unsubscribes. Any
 * failure goes through Disable, which drops the binding and warns once per session. OnGore is the
 * listener handed to the binding: it checks the settings and the local player, asks
 * VisorBloodSplashModel whether the burst reaches the visor, passes a hit through the shared rate
 * gate and sends it to VisorBloodStage.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace SYVADEX
{
    internal static class VisorBloodSplashBridge
    {
        private const string PluginGuid = "com.zenririx.bloodfx";
        private const string AssemblyName = "ZENRIRIXBloodFX";
        private const string TypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGoreSignal";
        private const string NotSubscribed = "not subscribed to BloodFXGoreSignal: ";

        /// <summary>
        /// Set before Resolve does any work, so resolution is tried at most once. After a failed
        /// resolve _binding stays null and every later Sync(true) returns early without retrying.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Limits Disable to one warning, however many failures follow.
        /// </summary>
        private static bool _reported;
        /// <summary>
        /// Keeps the success line to the first successful subscribe, so later
        /// Sync(false)/Sync(true) cycles do not log it again.
        /// </summary>
        private static bool _bindLogged;
        /// <summary>
        /// Limits OnGore's exception warning to the first failing burst.
        /// </summary>
        private static bool _goreWarned;
        private static bool _subscribed;
        private static string _bloodVfxVersion;
        private static VisorBloodSplashBinding _binding;
        /// <summary>
        /// One gate shared across subscriptions: Unsubscribe leaves it alone, and only Shutdown and
        /// ResetRate clear its history.
        /// </summary>
        private static readonly VisorBloodSplashRateGate Gate = new VisorBloodSplashRateGate();

        internal static void Sync(bool wanted)
        {
            // Repeated calls with an unchanged wish do nothing, so a caller can pass the desired
            // state as often as it likes.
            if (wanted == _subscribed)
            {
                return;
            }

            if (!wanted)
            {
                Unsubscribe();
                return;
            }

            if (!_resolved)
            {
                Resolve();
            }

            VisorBloodSplashBinding binding = _binding;
            if (binding == null)
            {
                return;
            }

            try
            {
                // A false return is not a failure: _subscribed stays false, nothing is disabled,
                // and the next Sync(true) tries again.
                _subscribed = binding.Subscribe();
            }
            catch (Exception exc)
            {
                // A throwing Subscribe disables the bridge for good. Disable nulls _binding and
                // _resolved stays true, so no later Sync rebuilds it.
                Disable(NotSubscribed + binding.SubscribeName + " threw (" + exc.GetType().Name + ": " + exc.Message + ")");
                return;
            }

            if (!_subscribed || _bindLogged)
            {
                return;
            }

            _bindLogged = true;
            ManualLogSource log = UiPlugin.Log;
            if (log == null)
            {
                return;
            }

            // The note names the binding kind that was found: Tint passes a colour per burst,
            // GibFlag passes only the gib flag, and the fallback passes neither.
            string note;
            switch (binding.Kind)
            {
                case VisorBloodSplashBindingKind.Tint:
                    note = " (BloodVFX " + _bloodVfxVersion + ")";
                    break;
                case VisorBloodSplashBindingKind.GibFlag:
                    note = " (BloodVFX " + _bloodVfxVersion + ", no tint: every splash is the authored red)";
                    break;
                default:
                    note = " (BloodVFX " + _bloodVfxVersion + ", no gib flag or tint: gib bursts use the ordinary rule and every splash is the authored red)";
                    break;
            }
            log.LogInfo("[VisorBloodSplash] subscribed to BloodFXGoreSignal." + binding.SubscribeName + note);
        }

        internal static void Shutdown()
        {
            if (_subscribed)
            {
                Unsubscribe();
            }
            Gate.Reset();
        }

        internal static void ResetRate()
        {
            Gate.Reset();
        }

        private static void Unsubscribe()
        {
            VisorBloodSplashBinding binding = _binding;
            // Cleared before the call, so OnGore stops acting even if the unsubscribe below
            // throws.
            _subscribed = false;
            if (binding == null)
            {
                return;
            }

            try
            {
                binding.Unsubscribe();
            }
            catch (Exception exc)
            {
                Disable("BloodFXGoreSignal." + binding.UnsubscribeName + " threw (" + exc.GetType().Name + ": " + exc.Message + ")");
            }
        }

        private static void Resolve()
        {
            // Set first so that an exception thrown below still counts as resolved.
            _resolved = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info))
                {
                    Disable(NotSubscribed + "BloodVFX (" + PluginGuid + ") is not installed");
                    return;
                }

                // The version is used only in the success log note, with "unknown" if any part of
                // the metadata is missing.
                _bloodVfxVersion = (info?.Metadata?.Version?.ToString()) ?? "unknown";

                Type type = null;
                bool assemblyLoaded = false;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Matches the simple assembly name by ordinal comparison and stops at the first
                // assembly that yields the type. A matching assembly without the type lets the
                // scan go on to others of the same name.
                for (int i = 0; i < assemblies.Length && type == null; i++)
                {
                    if (string.Equals(assemblies[i].GetName().Name, AssemblyName, StringComparison.Ordinal))
                    {
                        assemblyLoaded = true;
                        type = assemblies[i].GetType(TypeName, false);
                    }
                }

                if (type == null)
                {
                    // The message tells a missing assembly apart from a loaded assembly that lacks
                    // the type.
                    Disable(NotSubscribed + "type " + TypeName + " not found in assembly " + AssemblyName + (assemblyLoaded ? string.Empty : " (assembly not loaded)"));
                    return;
                }

                // The binding is built against the found type with OnGore as the listener. Kind
                // None means no usable subscribe/unsubscribe pair was found.
                VisorBloodSplashBinding binding = new VisorBloodSplashBinding(type, OnGore);
                if (binding.Kind == VisorBloodSplashBindingKind.None)
                {
                    Disable(NotSubscribed + TypeName
                        + " has no complete SubscribeWithTint/UnsubscribeWithTint, SubscribeWithGibFlag/UnsubscribeWithGibFlag or Subscribe/Unsubscribe pair"
                        + " taking the expected listener");
                    return;
                }

                // Published only after every check passes, so Sync never sees a half-checked
                // binding.
                _binding = binding;
            }
            catch (Exception exc)
            {
                Disable(NotSubscribed + "binding threw (" + exc.GetType().Name + ": " + exc.Message + ")");
            }
        }

        private static void Disable(string why)
        {
            _binding = null;
            _subscribed = false;
            if (_reported)
            {
                return;
            }
            _reported = true;
            UiPlugin.Log?.LogWarning("[VisorBloodSplash] " + why + "; Visor Blood Splash does nothing.");
        }

        private static void OnGore(Vector3 origin, Vector3 direction, float weight, bool isGib, Color tint)
        {
            // Cheapest exits first: no subscription, the Visor Blood master toggle off, or the
            // splash toggle off.
            if (!_subscribed || !VisorBloodSettings.Enabled || !VisorBloodSplashSettings.Enabled)
            {
                return;
            }
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                GameNetcodeStuff.PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
                // No splash without a living local player who is under player control.
                if (local == null || local.isPlayerDead || !local.isPlayerControlled)
                {
                    return;
                }

                Camera cam = local.gameplayCamera;
                if (cam == null)
                {
                    return;
                }

                // Unity's viewport point has x and y from 0 to 1 across the screen and z as depth
                // along the camera; z at or below 0 is behind the camera.
                Vector3 viewportPoint = cam.WorldToViewportPoint(origin);
                VisorBloodSplash hit = VisorBloodSplashModel.Evaluate(
                    cam.transform.position, local.transform.position, viewportPoint, origin, direction, weight, isGib);
                // The gate is asked only for hits, so bursts that miss use none of the rate
                // budget.
                if (!hit.Hit || !Gate.TryAccept(Time.unscaledTime))
                {
                    return;
                }

                // Spray direction goes into camera space, and its x and y give the on-screen drift
                // of the splash. It stays zero when the direction is too short to normalise.
                bool hasDirection = direction.sqrMagnitude > VisorBloodSplashModel.DirectionEpsilonSqr;
                Vector3 local0 = hasDirection ? cam.transform.InverseTransformDirection(direction.normalized) : Vector3.zero;
                VisorBloodStage.SplashAt(hit.Viewport, hit.Distance, isGib, hasDirection, local0.x, local0.y, tint);
                // Invariant culture keeps the decimal separator the same whatever the system
                // locale.
                UiPlugin.Log?.LogDebug(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "[VisorBloodSplash] splash gib={0} distance={1:0.00}m weight={2:0.00} direction={3} camDir=({4:0.00},{5:0.00}) tint=({6:0.00},{7:0.00},{8:0.00},{9:0.00})",
                    isGib,
                    hit.Distance,
                    weight,
                    hasDirection,
                    local0.x,
                    local0.y,
                    tint.r,
                    tint.g,
                    tint.b,
                    tint.a));
            }
            catch (Exception exc)
            {
                if (_goreWarned)
                {
                    return;
                }
                _goreWarned = true;
                UiPlugin.Log?.LogWarning("[VisorBloodSplash] Visor Blood Splash skipped a gore burst (" + exc.GetType().Name + ": " + exc.Message + ").");
            }
        }
    }
}
