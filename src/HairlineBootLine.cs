using System;
using HarmonyLib;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;
using SYVADEX.Themes.Hairline;
using UnityEngine;

namespace SYVADEX;

// The Hairline HUD's boot-line guard: binds the stock SystemsOnline boot line when the HUD starts,
// follows HUD-theme changes, and hands the line back on teardown. Other Hairline surfaces consult
// ThemeOwnsTransform while a frame is owned.
internal static class HairlineBootLineHud
{
    internal const string SystemsOnlinePath = "BottomMiddle/SystemsOnline";

    /// <summary>
    /// The predicate is re-evaluated on every presenter call, so ownership follows the live HUD
    /// theme rather than the theme active when this field was created.
    /// </summary>
    private static readonly HairlineBootLinePresenter Presenter = new(
        () => UiThemeState.CurrentHudTheme == HudTheme.Hairline,
        () => global::SYVADEX.Themes.Hairline.HairlineStyle.Font(),
        "1.0.3");

    /// <summary>
    /// One cached delegate serves both the subscribe in Install and the unsubscribe in Uninstall.
    /// </summary>
    private static readonly Action ThemeChangedHandler = OnThemeChanged;

    private static bool _installed;
    private static bool _missingLogged;
    private static bool _failureLogged;
    private static bool _faultLogged;

    // Registers the module teardown, subscribes to HUD-theme package changes and applies the
    // HUDManager.Start patch. Repeated calls are ignored.
    internal static void Install(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        // Set before any work so a re-entrant or repeated call returns early. A failed patch does
        // not clear it.
        _installed = true;
        ModuleTickRegistry.RegisterTeardown(
            "com.zenririx.ui", 450, "HairlineBootLine", Uninstall);
        HudThemePackages.Changed += ThemeChangedHandler;

        // Without Harmony, the teardown and the theme subscription are still registered, but
        // nothing calls OnHudStart, so no target is ever bound.
        if (harmony == null)
        {
            return;
        }

        try
        {
            harmony.PatchAll(typeof(HairlineBootLineHudStartPatch));
        }
        catch (Exception error)
        {
            UiPlugin.Log?.LogWarning(
                $"[SYVADEX] {nameof(HairlineBootLineHudStartPatch)} was not applied " +
                $"({error.GetType().Name}: {error.Message}); the boot line keeps vanilla's text.");
        }
    }

    // The shared Hairline collision guard: true while Hairline owns the frame.
    internal static bool ThemeOwnsTransform(Transform target)
    {
        return Presenter.Owns(target);
    }

    // HUDManager.Start post-hook with the already-resolved hud. The fixed hierarchy path needs no
    // child scan at Start.
    internal static void OnHudStart(HUDManager hud)
    {
        try
        {
            var container = hud != null && hud.HUDContainer != null ? hud.HUDContainer.transform : null;
            var target = container != null ? container.Find(SystemsOnlinePath) : null;
            if (target == null)
            {
                // Binding null instead of returning early keeps the presenter from holding a
                // target from an earlier HUD.
                Presenter.Bind(null);
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    UiPlugin.Log?.LogWarning(
                        "[SYVADEX] Hairline boot line: HUDContainer/BottomMiddle/SystemsOnline was not found; " +
                        "vanilla's boot line is left as it is.");
                }

                return;
            }

            // Bind comes first so that ThemeChanged applies the current theme to the new target at
            // once, without waiting for a theme event.
            Presenter.Bind(target);
            Presenter.ThemeChanged();
            ReportLedgerFailures();
        }
        catch (Exception error)
        {
            LogFault(error);
        }
    }

    private static void Uninstall()
    {
        if (!_installed)
        {
            return;
        }

        // The flag is cleared and the handler removed before Release, so a Release fault still
        // leaves the module uninstalled and able to be installed again.
        _installed = false;
        HudThemePackages.Changed -= ThemeChangedHandler;

        try
        {
            Presenter.Release();
            ReportLedgerFailures();
        }
        catch (Exception error)
        {
            LogFault(error);
        }
    }

    private static void OnThemeChanged()
    {
        try
        {
            Presenter.ThemeChanged();
            ReportLedgerFailures();
        }
        catch (Exception error)
        {
            LogFault(error);
        }
    }

    // One warning per session when bookkeeping could not be restored or reapplied.
    private static void ReportLedgerFailures()
    {
        // The three log flags are static and never reset, not even by Uninstall. Each warning
        // appears at most once per process.
        if (_failureLogged || Presenter.LedgerFailures == 0)
        {
            return;
        }

        _failureLogged = true;
        UiPlugin.Log?.LogWarning(
            "[SYVADEX] Hairline boot line could not apply or restore a stock property; " +
            "further failures are not logged.");
    }

    // A fault is logged once per session; later faults stay silent.
    private static void LogFault(Exception error)
    {
        if (_faultLogged)
        {
            return;
        }

        _faultLogged = true;
        UiPlugin.Log?.LogWarning(
            $"[SYVADEX] Hairline boot line failed ({error.GetType().Name}: {error.Message}); " +
            "further failures are not logged.");
    }
}

[HarmonyPatch(typeof(HUDManager), "Start")]
internal static class HairlineBootLineHudStartPatch
{
    /// <summary>
    /// Runs after stock Start, when HUDContainer and its children are expected to exist.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        HairlineBootLineHud.OnHudStart(__instance);
    }
}
