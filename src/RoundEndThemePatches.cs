using System;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// Round-end animation cues driven by vanilla's own round-end methods. Every HUD seam is a
/// lowest-priority postfix that passes on whether vanilla ran, so a skipped report,
/// deadline or fired screen cues nothing. The report's dismissal is the ship-leave, the
/// host's reset or a disconnect. A failure at any seam is logged once and never reaches
/// vanilla's page.
/// </summary>
internal static class RoundEndThemePatches
{
    /// <summary>
    /// Patching is keyed to the Harmony instance, so calling Install again with the same instance
    /// never stacks a second set of postfixes.
    /// </summary>
    private static Harmony _patchedBy;
    private static bool _subscribed;
    private static RoundEndThemeSlots _slots;
    private static HudRoundEndVanillaSource _source;
    /// <summary>
    /// One bit per FaultSite that has already logged.
    /// </summary>
    private static FaultSite _faultsLogged;

    /// <summary>
    /// Patches the round-end transitions once per Harmony instance and subscribes to the
    /// registry's change events exactly once. Safe to call again after a teardown cleared
    /// the slots.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (harmony != null && !ReferenceEquals(_patchedBy, harmony))
        {
            _patchedBy = harmony;
            TryPatch(harmony, typeof(RoundEndThemeFillEndGameStatsPatch));
            TryPatch(harmony, typeof(RoundEndThemeSetPlayerLevelPatch));
            TryPatch(harmony, typeof(RoundEndThemeApplyPenaltyPatch));
            TryPatch(harmony, typeof(RoundEndThemeDisplayDaysLeftPatch));
            TryPatch(harmony, typeof(RoundEndThemeDisplayNewDeadlinePatch));
            TryPatch(harmony, typeof(RoundEndThemeShowPlayersFiredScreenPatch));
            TryPatch(harmony, typeof(RoundEndThemeEndOfGameClientRpcPatch));
            TryPatch(harmony, typeof(RoundEndThemeShipLeavePatch));
            TryPatch(harmony, typeof(RoundEndThemeResetShipPatch));
            TryPatch(harmony, typeof(RoundEndThemeDisconnectPatch));
        }

        // Subscribing is tracked apart from patching. Teardown resets it, so the next Install
        // builds fresh slots and a fresh source while the patches stay.
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        _source = new HudRoundEndVanillaSource();
        _slots = new RoundEndThemeSlots(HudSurfaceOwnership.IsOwnedBySyvaDex, _source);
        HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
        HudThemePackages.Changed += OnThemePackagesChanged;
    }

    /// <summary>
    /// Ends the session's transitions, unbinds the cue targets and unsubscribes. The
    /// patches stay in place so the next session can reopen the slots cleanly.
    /// </summary>
    internal static void Teardown()
    {
        if (_subscribed)
        {
            HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
            HudThemePackages.Changed -= OnThemePackagesChanged;
            _subscribed = false;
        }

        // The fields are cleared before Unbind and Clear run, so any seam reached from here on
        // finds no slots and returns.
        RoundEndThemeSlots slots = _slots;
        HudRoundEndVanillaSource source = _source;
        _slots = null;
        _source = null;
        slots?.Unbind();
        source?.Clear();
    }

    /// <summary>
    /// The EndOfGameClientRpc seam: clears the stock hand-off and ends the immersive
    /// round-end page.
    /// </summary>
    internal static void OnRoundEnding()
    {
        try
        {
            // The immersive page ends even when no slots exist, before Install or after Teardown.
            _slots?.OnRoundEnding();
            VisorFrameRoundEndPage.EndRound();
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Ending, e);
        }
    }

    /// <summary>
    /// The round's dismissal seam, run by ShipLeave, ResetShip and Disconnect. Tells the
    /// immersive package the round is over and ends the quota's and the page's reveals.
    /// </summary>
    internal static void OnRoundOver()
    {
        try
        {
            ImmersiveThemePackage.OnRoundOver();
            (_slots?.Quota.Attachment as IVisorRoundEndLife)?.EndRound();
            VisorFrameRoundEndPage.EndRound();
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Over, e);
        }
    }

    internal static void OnReportFilled(HUDManager hud, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            // Runs whether or not vanilla filled the report, so the immersive package starts its
            // report every round.
            ImmersiveThemePackage.OnReportStart(UiThemeState.RequestedHudTheme == HudTheme.Immersive,
                                                ImmersiveFrame.Draws);
            // Vanilla's values are read only when its fill ran, so the source never holds numbers
            // vanilla did not produce this round.
            if (ran)
            {
                VisorFrameRoundEndPage.OnReportFilled();
                _source.ReadReport(hud);
            }

            // Called even when vanilla skipped, because the slots still re-read the stock hand-off
            // in that case.
            slots.OnReportFilled(RoundEndRoots.Report(hud),
                                 RoundEndRoots.LevelUp(hud),
                                 ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Report, e);
        }
    }

    internal static void OnLevelSet(HUDManager hud, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            slots.OnLevelSet(RoundEndRoots.LevelUp(hud), ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Level, e);
        }
    }

    internal static void OnPenaltyApplied(HUDManager hud, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            if (ran)
            {
                _source.ReadFines(hud);
            }

            slots.OnPenaltyApplied(RoundEndRoots.Penalty(hud), ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Penalty, e);
        }
    }

    internal static void OnDaysLeftShown(HUDManager hud, int daysLeft, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            slots.OnDaysLeftShown(RoundEndRoots.ProfitQuota(hud), daysLeft, ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.DaysLeft, e);
        }
    }

    internal static void OnNewDeadline(HUDManager hud, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            slots.OnNewDeadline(RoundEndRoots.ProfitQuota(hud), ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.NewDeadline, e);
        }
    }

    internal static void OnFiredScreen(HUDManager hud, bool show, bool ran)
    {
        RoundEndThemeSlots slots = _slots;
        if (slots == null)
        {
            return;
        }

        try
        {
            // Only a shown fired screen has values to read; clearing it reads nothing.
            if (ran && show)
            {
                _source.ReadFired(hud);
            }

            slots.OnFiredScreen(RoundEndRoots.GameOver(hud), show, ran);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Fired, e);
        }
    }

    /// <summary>
    /// Applies one patch class. A failure is logged and only means the animation is not
    /// played; vanilla's page is untouched.
    /// </summary>
    private static void TryPatch(Harmony harmony, Type patch)
    {
        try
        {
            harmony.PatchAll(patch);
        }
        catch (Exception e)
        {
            UiPlugin.Log?.LogWarning("[SYVADEX] Round-end theme patch " + patch.Name +
                " was not applied: " + e.Message);
        }
    }

    private static void LogFaultOnce(FaultSite site, Exception e)
    {
        // Each site logs only its first failure, and later ones there are dropped. Other sites
        // keep their own bit and still log once.
        if ((_faultsLogged & site) != 0)
        {
            return;
        }

        _faultsLogged |= site;
        UiPlugin.Log?.LogWarning("[SYVADEX] Round-end theme " + site +
            " failed; vanilla's page is unaffected and further failures there are not reported: " + e);
    }

    private static void OnOwnershipChanged()
    {
        try
        {
            _slots?.OnOwnershipChanged();
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Ownership, e);
        }
    }

    private static void OnThemePackagesChanged()
    {
        try
        {
            _slots?.Sync();
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Theme, e);
        }

        // Runs even when the sync above failed.
        try
        {
            VanillaUiThemePolish.ReleaseHeldRoundEndColors();
        }
        catch (Exception e)
        {
            // This shares the Theme bit with the sync above, so if the sync already logged, a
            // failure here is not reported.
            LogFaultOnce(FaultSite.Theme, e);
        }
    }

    /// <summary>
    /// Every site is a distinct bit so one field can record all logged sites.
    /// </summary>
    [Flags]
    private enum FaultSite
    {
        None = 0,
        Report = 1 << 0,
        Level = 1 << 1,
        Penalty = 1 << 2,
        DaysLeft = 1 << 3,
        NewDeadline = 1 << 4,
        Fired = 1 << 5,
        Theme = 1 << 6,
        Ownership = 1 << 7,
        Ending = 1 << 8,
        Over = 1 << 9
    }
}

/// <summary>
/// Vanilla's report fill. Lowest priority, so every other mod may act on it first.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
internal static class RoundEndThemeFillEndGameStatsPatch
{
    /// <summary>
    /// A postfix still runs when a prefix skipped the original, and __runOriginal reports whether
    /// it ran. Priority.Last reads that flag after every other patch has had its say.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        RoundEndThemePatches.OnReportFilled(__instance, __runOriginal);
    }
}

/// <summary>
/// The XP reveal after the report.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetPlayerLevel))]
internal static class RoundEndThemeSetPlayerLevelPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        RoundEndThemePatches.OnLevelSet(__instance, __runOriginal);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty))]
internal static class RoundEndThemeApplyPenaltyPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        RoundEndThemePatches.OnPenaltyApplied(__instance, __runOriginal);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayDaysLeft))]
internal static class RoundEndThemeDisplayDaysLeftPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, int daysLeft, bool __runOriginal)
    {
        RoundEndThemePatches.OnDaysLeftShown(__instance, daysLeft, __runOriginal);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayNewDeadline))]
internal static class RoundEndThemeDisplayNewDeadlinePatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        RoundEndThemePatches.OnNewDeadline(__instance, __runOriginal);
    }
}

/// <summary>
/// Both directions of the fired screen: show and clear.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ShowPlayersFiredScreen))]
internal static class RoundEndThemeShowPlayersFiredScreenPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool show, bool __runOriginal)
    {
        RoundEndThemePatches.OnFiredScreen(__instance, show, __runOriginal);
    }
}

/// <summary>
/// The round ending, observed before vanilla's own Client RPC body runs.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
internal static class RoundEndThemeEndOfGameClientRpcPatch
{
    /// <summary>
    /// A prefix at first priority, so the hand-off is cleared before other prefixes on the RPC run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        RoundEndThemePatches.OnRoundEnding();
    }
}

/// <summary>
/// The report's vanilla dismissal when the ship leaves.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class RoundEndThemeShipLeavePatch
{
    /// <summary>
    /// These dismissal postfixes ignore whether vanilla ran, so the round still ends when ShipLeave
    /// itself was skipped.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix()
    {
        RoundEndThemePatches.OnRoundOver();
    }
}

/// <summary>
/// The ship's reset, which also ends the round.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
internal static class RoundEndThemeResetShipPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        RoundEndThemePatches.OnRoundOver();
    }
}

/// <summary>
/// A disconnect can skip both seams above, so it ends the round too.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
internal static class RoundEndThemeDisconnectPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        RoundEndThemePatches.OnRoundOver();
    }
}
