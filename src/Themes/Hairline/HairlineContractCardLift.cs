using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;
using TMPro;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Adjusts the real contract card's CanvasGroups and puts the tracked ones back on release.
/// </summary>
internal sealed class HairlineContractCardLift : IHairlineCardLift
{
    private readonly HudStockRestoreLedger _ledger = new HudStockRestoreLedger();
    private int _failuresReported;

    private HairlineContractCardLift()
    {
    }

    /// <summary>
    /// Lets the card's instance group follow its parents and tracks the contract HUD group.
    /// </summary>
    internal static HairlineContractCardLift Attach(
        Transform card, Transform dock)
    {
        HairlineContractCardLift lift = new();

        CanvasGroup? group = InstanceGroup(card, dock);
        // This is set directly, not through the ledger, so Release leaves it as it is.
        if (group != null) group.ignoreParentGroups = false;
        else UiPlugin.Log?.LogWarning("[SYVADEX] Hairline contract card found no prefab root CanvasGroup; the card ignores " +
                "Contracted's fade.");

        CanvasGroup? hud = HairlineContractLook.ContractHudGroup(card);
        if (hud != null)
        {
            // The alive check keeps the ledger from touching a group that has been destroyed.
            HairlineContractLook.TrackIgnoreParentGroups(lift._ledger, hud,
                () => hud.ignoreParentGroups, value => hud.ignoreParentGroups = value, () => hud != null);
        }
        else
        {
            UiPlugin.Log?.LogWarning("[SYVADEX] Hairline contract card found no ZENRIRIX_ContractHud CanvasGroup above " +
                "ContractCard; the card keeps the vanilla HUD's alpha.");
        }

        // Ledger failures from the attach step are reported right away.
        lift.ReportFailures();
        return lift;
    }

    public void Reapply()
    {
        _ledger.ReapplyAll();
        ReportFailures();
    }

    public void Release()
    {
        _ledger.RestoreAll();
        ReportFailures();
    }

    // The prefab-root instance group: the card's child on the way up from the dock.
    private static CanvasGroup? InstanceGroup(Transform card, Transform dock)
    {
        // Walks up from the dock and stops at the card's direct child that contains it. Returns
        // null if the dock is not under the card.
        for (Transform walk = dock; walk != null; walk = walk.parent)
        {
            if (walk.parent == card) return walk.GetComponent<CanvasGroup>();
        }

        return null;
    }

    /// <summary>
    /// The count is passed by ref, so the running total carries across Attach, Reapply and Release.
    /// </summary>
    private void ReportFailures() => HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "contract card");
}
