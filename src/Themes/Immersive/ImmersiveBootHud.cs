/*
 * Hooks the Immersive boot line into the game's lifecycle. Install registers a tick and a teardown
 * with ModuleTickRegistry, subscribes to theme changes and patches HUDManager.Start. At each HUD
 * start under the Immersive theme, the stock SystemsOnline strip is found and bound through the
 * one static driver. An ImmersiveBootRelay added to that strip forwards its OnEnable and OnDisable
 * to the driver. All state is static, at most one relay exists at a time, and the relay is dropped
 * when the theme leaves Immersive or the module tears down.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Component placed on the stock strip; it forwards its enable and disable only while it is
    /// bound.
    /// </summary>
    internal sealed class ImmersiveBootRelay : MonoBehaviour
    {
        private bool _bound;

        internal static ImmersiveBootRelay Attach(GameObject stockObject)
        {
            ImmersiveBootRelay relay = stockObject.AddComponent<ImmersiveBootRelay>();
            // When the object is active, Unity runs OnEnable inside AddComponent, before this
            // line, so attaching never reports an activation.
            relay._bound = true;
            return relay;
        }

        /// <summary>
        /// Cleared before the component is destroyed, so the OnDisable that Unity runs on
        /// destruction stays silent.
        /// </summary>
        internal void Unbind()
        {
            _bound = false;
        }

        private void OnEnable()
        {
            if (!_bound)
            {
                return;
            }

            ImmersiveBootHud.OnStockEnabled();
        }

        private void OnDisable()
        {
            if (!_bound)
            {
                return;
            }

            ImmersiveBootHud.OnStockDisabled();
        }
    }

    // Binds the Immersive boot line to the stock boot strip at every HUD start
    // and follows the strip's enable and disable through a relay component.
    internal static class ImmersiveBootHud
    {
        /// <summary>
        /// The single driver behind every hook here. Its presenter logs info lines itself, and the
        /// driver logs the first fault as a warning.
        /// </summary>
        private static readonly ImmersiveBootDriver Driver =
            new ImmersiveBootDriver(
                new ImmersiveBootLinePresenter(
                    // Drawn only while the Immersive theme is active and its
                    // frame draws.
                    () => ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Active is ImmersiveThemePackage
                          && ImmersiveFrame.Draws,
                    () => LoadingScreenHud.Drawing,
                    VisorFrameBootLine.Open,
                    "ZENRIRIX UI",
                    "1.0.3",
                    line => UiPlugin.Log?.LogInfo(line)),
                line => UiPlugin.Log?.LogWarning(line));

        /// <summary>
        /// Kept in a field so the += in Install and the -= in Uninstall use one delegate instance.
        /// </summary>
        private static readonly Action ThemeChangedHandler = OnThemeChanged;

        private static ImmersiveBootRelay _relay;
        private static bool _installed;
        /// <summary>
        /// Never reset, so the missing-strip warning appears once per process, even across
        /// reinstalls.
        /// </summary>
        private static bool _missingLogged;

        internal static void Install(Harmony harmony)
        {
            // A repeated Install does nothing until Uninstall clears the flag.
            if (_installed)
            {
                return;
            }

            _installed = true;
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, "ImmersiveBootLine", Uninstall);
            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "ImmersiveBootLine", Tick);
            HudThemePackages.Changed += ThemeChangedHandler;
            // With no Harmony instance the tick, teardown and theme hook stay installed, but the
            // HUD-start patch is skipped.
            if (harmony == null)
            {
                return;
            }

            try
            {
                harmony.PatchAll(typeof(ImmersiveBootHudStartPatch));
            }
            catch (Exception error)
            {
                // Without the HUD-start patch the frame has no turn-on.
                UiPlugin.Log?.LogWarning(
                    "[SYVADEX] ImmersiveBootHudStartPatch was not applied ("
                    + error.GetType().Name + ": " + error.Message
                    + "); the frame has no turn-on and vanilla's boot line stays.");
            }
        }

        // The loading screen was shown: the boot line ends.
        internal static void End()
        {
            Driver.LoadingShown();
        }

        // Every HUD start: arm the turn-on, then bind the stock boot strip
        // fresh.
        internal static void OnHudStart(HUDManager hud)
        {
            try
            {
                // Armed on every HUD start, before the theme check, so it happens even when the
                // theme is not Immersive.
                VisorTurnOn.Arm(Time.time);
                Transform found = null;
                // Under any other theme, found stays null, so the Bind below releases a binding
                // left from an earlier HUD.
                if (HudThemePackages.Active is ImmersiveThemePackage)
                {
                    Transform hudContainer = hud != null && hud.HUDContainer != null
                        ? hud.HUDContainer.transform : null;
                    // The path is relative to HUDContainer's transform; a missing container or
                    // child both give null.
                    found = hudContainer != null ? hudContainer.Find("BottomMiddle/SystemsOnline") : null;
                    if (found == null && !_missingLogged)
                    {
                        _missingLogged = true;
                        UiPlugin.Log?.LogWarning(
                            "[SYVADEX] Immersive boot line: HUDContainer/BottomMiddle/SystemsOnline"
                            + " was not found; vanilla's boot line is left as it is.");
                    }
                }

                // Runs even when nothing was found, so a stale binding from the previous HUD does
                // not survive.
                Bind(found);
                if (found != null)
                {
                    UiPlugin.Log?.LogInfo(
                        "[SYVADEX] Immersive boot line bound at the HUD start, "
                        + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s (Time.time).");
                }
            }
            catch (Exception error)
            {
                // Any fault in this handler ends the line through the driver, which logs only the
                // first one.
                Driver.Fail(error);
            }
        }

        // The stock boot strip became active.
        internal static void OnStockEnabled()
        {
            Driver.Activated(Time.time);
        }

        // The stock boot strip was disabled.
        internal static void OnStockDisabled()
        {
            Driver.Deactivated();
        }

        /// <summary>
        /// The relay is replaced only when the driver reports a changed binding (or a fault);
        /// otherwise the current relay stays.
        /// </summary>
        private static void Bind(Transform stock)
        {
            if (!Driver.Bind(stock))
            {
                return;
            }

            DropRelay();
            if (stock != null)
            {
                _relay = ImmersiveBootRelay.Attach(stock.gameObject);
            }
        }

        private static void DropRelay()
        {
            // The field is cleared first, so _relay never points at a relay that is being
            // destroyed.
            ImmersiveBootRelay old = _relay;
            _relay = null;
            if (old == null)
            {
                return;
            }

            // Unbind comes before Destroy so the relay's OnDisable, fired during destruction, does
            // not report the strip as disabled.
            old.Unbind();
            UnityEngine.Object.Destroy(old);
        }

        private static void Tick()
        {
            Driver.Step(Time.time);
        }

        private static void Uninstall()
        {
            if (!_installed)
            {
                return;
            }

            // Clearing the flag lets a later Install run again.
            _installed = false;
            HudThemePackages.Changed -= ThemeChangedHandler;
            try
            {
                Bind(null);
            }
            catch (Exception error)
            {
                Driver.Fail(error);
            }
            finally
            {
                // In finally, so the turn-on resets even when unbinding throws.
                VisorTurnOn.Reset();
            }
        }

        // The chosen theme changed: the turn-on restarts, and the binding goes
        // when the new theme is not Immersive.
        private static void OnThemeChanged()
        {
            try
            {
                VisorTurnOn.ThemeChanged();
                Driver.ThemeChanged();
                // While the theme stays Immersive, the binding and relay are kept.
                if (!(HudThemePackages.Active is ImmersiveThemePackage))
                {
                    Bind(null);
                }
            }
            catch (Exception error)
            {
                Driver.Fail(error);
            }
        }

    }

    /// <summary>
    /// The postfix runs after every HUDManager.Start and passes that HUD to OnHudStart.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class ImmersiveBootHudStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            ImmersiveBootHud.OnHudStart(__instance);
        }
    }
}
