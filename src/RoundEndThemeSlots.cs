using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// The vanilla round-end page mapped onto the round-end surfaces: the report, the XP,
/// the fines and the new quota, with the fired screen sharing the quota surface.
///
/// The page moves in order: a report is filled, then the XP is revealed, then any fine,
/// then the new quota, then a possible fired screen. Each vanilla transition cues its own
/// surface synchronously: a binding cues Running, and the next stage cues the previous
/// surface's ExitRoundEnd. A report handed to stock unbinds the report, XP and fines.
/// </summary>
internal sealed class RoundEndThemeSlots
{
    private readonly Func<HudSurface, bool> _ownsSurface;
    private readonly HudRoundEndVanillaSource _source;
    private Transform _reportRoot;
    private Transform _xpRoot;
    private bool _stockReport;

    internal RoundEndThemeSlots(Func<HudSurface, bool> ownsSurface, HudRoundEndVanillaSource source)
    {
        _ownsSurface = ownsSurface ?? throw new ArgumentNullException(nameof(ownsSurface));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        SetSource(source);
    }

    internal HudSurfaceSlot Report { get; } = new HudSurfaceSlot(HudSurface.RoundEndReport);
    internal HudSurfaceSlot Xp { get; } = new HudSurfaceSlot(HudSurface.RoundEndXp);
    internal HudSurfaceSlot Fines { get; } = new HudSurfaceSlot(HudSurface.RoundEndPenalty);
    internal HudSurfaceSlot Quota { get; } = new HudSurfaceSlot(HudSurface.RoundEndQuota);
    /// <summary>
    /// The fired screen shares the quota surface but has its own slot, so binding it leaves the
    /// quota's binding alone.
    /// </summary>
    internal HudSurfaceSlot Fired { get; } = new HudSurfaceSlot(HudSurface.RoundEndQuota);

    /// <summary>
    /// EndOfGameClientRpc: the round is ending, so the stock hand-off no longer holds.
    /// </summary>
    internal void OnRoundEnding()
    {
        _stockReport = false;
    }

    /// <summary>
    /// FillEndGameStats. Re-reads whether the report is handed to stock; if it is, the
    /// report slots unbind. Otherwise the report and level-up roots are bound where the
    /// plugin owns their surfaces and cue Running.
    /// </summary>
    internal void OnReportFilled(Transform endgameRoot, Transform levelUpRoot, bool ran)
    {
        if (!ran)
        {
            // Even a skipped fill re-reads the hand-off, so a flag left over from an earlier round
            // cannot hold. A skipped fill only ever unbinds; it never binds.
            _stockReport = _source.HandsReportToStock;
            if (_stockReport)
            {
                HandReportToStock();
            }

            return;
        }

        _stockReport = _source.HandsReportToStock;
        if (_stockReport)
        {
            HandReportToStock();
            return;
        }

        // A null root keeps the previous root and binding.
        if (endgameRoot != null)
        {
            // The root is remembered even when the surface is not owned, so OnOwnershipChanged can
            // bind it once ownership arrives.
            _reportRoot = endgameRoot;
            if (BindOwned(Report, endgameRoot))
            {
                Report.Refresh();
                HudSurfaceSlotMotion.PlayCue(Report, HudMotionCue.Running);
            }
        }

        if (levelUpRoot != null)
        {
            _xpRoot = levelUpRoot;
            if (BindOwned(Xp, levelUpRoot))
            {
                HudSurfaceSlotMotion.PlayCue(Xp, HudMotionCue.Running);
            }
        }
    }

    /// <summary>
    /// SetPlayerLevel, the XP reveal. Cues the report's exit, then binds and cues the
    /// level-up root unless it is already the bound one.
    /// </summary>
    internal void OnLevelSet(Transform levelUpRoot, bool ran)
    {
        // The stock hand-off stops the XP and fines seams only; the quota and fired seams still
        // cue.
        if (!ran || _stockReport)
        {
            return;
        }

        HudSurfaceSlotMotion.PlayCue(Report, HudMotionCue.ExitRoundEnd);
        if (levelUpRoot == null)
        {
            return;
        }

        _xpRoot = levelUpRoot;
        // Already bound by the report fill, which cued Running then; a second bind would cue it
        // twice.
        if (ReferenceEquals(Xp.Root, levelUpRoot))
        {
            return;
        }

        if (BindOwned(Xp, levelUpRoot))
        {
            HudSurfaceSlotMotion.PlayCue(Xp, HudMotionCue.Running);
        }
    }

    /// <summary>
    /// ApplyPenalty. Cues the XP's exit, then binds and cues the penalty root.
    /// </summary>
    internal void OnPenaltyApplied(Transform penaltyRoot, bool ran)
    {
        if (!ran || _stockReport)
        {
            return;
        }

        HudSurfaceSlotMotion.PlayCue(Xp, HudMotionCue.ExitRoundEnd);
        if (penaltyRoot == null)
        {
            return;
        }

        // Fines, quota and fired bind without an ownership check; only report and XP go through
        // BindOwned.
        Fines.Bind(penaltyRoot);
        HudSurfaceSlotMotion.PlayCue(Fines, HudMotionCue.Running);
    }

    /// <summary>
    /// DisplayDaysLeft, the quota's entrance. Cues the fines' exit, binds the quota root,
    /// marks the quota urgent at one day or fewer, and cues it. A negative daysLeft cues
    /// nothing.
    /// </summary>
    internal void OnDaysLeftShown(Transform quotaRoot, int daysLeft, bool ran)
    {
        // A negative daysLeft also skips the fines' exit cue.
        if (!ran || daysLeft < 0)
        {
            return;
        }

        HudSurfaceSlotMotion.PlayCue(Fines, HudMotionCue.ExitRoundEnd);
        if (quotaRoot == null)
        {
            return;
        }

        Quota.Bind(quotaRoot);

        if (Quota.Attachment is IHudQuotaBannersView banners)
        {
            // Urgent at 1 or 0 days; 2 days is not urgent.
            banners.SetUrgent(daysLeft <= 1);
        }

        Quota.Refresh();
        HudSurfaceSlotMotion.PlayCue(Quota, HudMotionCue.Running);
    }

    /// <summary>
    /// DisplayNewDeadline. Rebinds and refreshes the quota, then cues its exit.
    /// </summary>
    internal void OnNewDeadline(Transform quotaRoot, bool ran)
    {
        if (!ran || quotaRoot == null)
        {
            return;
        }

        // Rebound and refreshed before the exit, so the exit plays on the current root with the
        // new deadline's values.
        Quota.Bind(quotaRoot);
        Quota.Refresh();
        HudSurfaceSlotMotion.PlayCue(Quota, HudMotionCue.ExitRoundEnd);
    }

    /// <summary>
    /// ShowPlayersFiredScreen, in either direction: showing binds and cues the fired
    /// screen, clearing cues its exit.
    /// </summary>
    internal void OnFiredScreen(Transform firedRoot, bool show, bool ran)
    {
        if (!ran)
        {
            return;
        }

        if (!show)
        {
            HudSurfaceSlotMotion.PlayCue(Fired, HudMotionCue.ExitRoundEnd);
            return;
        }

        if (firedRoot == null)
        {
            return;
        }

        Fired.Bind(firedRoot);
        Fired.Refresh();
        HudSurfaceSlotMotion.PlayCue(Fired, HudMotionCue.Running);
    }

    internal void Sync()
    {
        // Sync and ownership changes can only switch into the stock hand-off. It is cleared only
        // by the report fill, the round ending or Unbind.
        if (!_stockReport && _source.HandsReportToStock)
        {
            _stockReport = true;
            HandReportToStock();
        }

        Report.SyncIfChanged();
        Xp.SyncIfChanged();
        Fines.SyncIfChanged();
        Quota.SyncIfChanged();
        Fired.SyncIfChanged();
    }

    internal void OnOwnershipChanged()
    {
        if (!_stockReport && _source.HandsReportToStock)
        {
            _stockReport = true;
            HandReportToStock();
        }

        // The remembered roots survive a loss of ownership, so regaining it binds them again.
        _reportRoot = Rebind(Report, _reportRoot);
        _xpRoot = Rebind(Xp, _xpRoot);
    }

    internal void Unbind()
    {
        _reportRoot = null;
        _xpRoot = null;
        _stockReport = false;
        Report.Unbind();
        Xp.Unbind();
        Fines.Unbind();
        Quota.Unbind();
        Fired.Unbind();
        // The source is detached after every slot is unbound.
        SetSource(null);
    }

    private void SetSource(IHudRoundEndSource source)
    {
        Report.SetSource(source);
        Xp.SetSource(source);
        Fines.SetSource(source);
        Fired.SetSource(source);
        // Quota: no source.
    }

    private void HandReportToStock()
    {
        _reportRoot = null;
        _xpRoot = null;
        Report.Unbind();
        Xp.Unbind();
        Fines.Unbind();
    }

    private bool BindOwned(HudSurfaceSlot slot, Transform root)
    {
        // An unowned surface unbinds the slot, so an earlier binding does not keep playing.
        if (!_ownsSurface(slot.Surface))
        {
            slot.Unbind();
            return false;
        }

        slot.Bind(root);
        return true;
    }

    private Transform Rebind(HudSurfaceSlot slot, Transform root)
    {
        // Unity's overloaded equality turns a destroyed Transform into a real null here, so the
        // remembered root is dropped along with it.
        var live = root != null ? root : null;
        slot.Bind(live != null && _ownsSurface(slot.Surface) ? live : null);
        return live;
    }
}
