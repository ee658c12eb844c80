/*
 * Recolours the stock game HUD to the active colour preset and puts the stock colours back when
 * the preset stops tinting or tinting is suspended. Static entry points (Initialize, the Apply*Now
 * calls and the theme and package change handlers) check RecoloringEnabled first. They then drive
 * a single DontDestroyOnLoad component, which tints named HUD fields at once and spreads
 * every-Graphic sweeps over frames in a coroutine. Graphic tints go through ApplyGraphic, which
 * skips surfaces claimed by other renderers or hosts and keeps a per-instance snapshot in
 * OriginalGraphicColors; outline and line-renderer colours are saved in their own dictionaries.
 * RestoreAllCapturedColors writes the saved colours back but holds round-end pages still on
 * screen, and ReleaseHeldRoundEndColors settles those later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using ZENRIRIXCompany.Experience.UITheme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX;

/// <summary>
/// The component only hosts the coroutine and the instance-level apply passes. All saved colour
/// state is static, so it outlives the component being destroyed and recreated.
/// </summary>
public sealed class VanillaUiThemePolish : MonoBehaviour
{
    /// <summary>
    /// The single live component. EnsureInstance creates it, and DestroyInstance nulls it before
    /// destroying its GameObject.
    /// </summary>
    private static VanillaUiThemePolish? _instance;
    /// <summary>
    /// Guards Initialize so the event handlers and seam callbacks are installed only once; Shutdown
    /// clears it.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// A resolved scan element is reused for this long in unscaled time, unless its child count
    /// changes. For example, an element resolved at 10.0 s is served from the cache until 15.0 s.
    /// </summary>
    private const float ScanElementCacheLifetimeSeconds = 5f;

    // Bound the path result caches so they cannot grow without limit.
    private const int PathCacheLimit = 4096;

    /// <summary>
    /// ApplyScanNow runs at most once per this many seconds of unscaled time.
    /// </summary>
    private const float ScanApplyIntervalSeconds = 0.25f;
    /// <summary>
    /// The earliest unscaled time at which ApplyScanNow may run again. Zero lets the next call
    /// through.
    /// </summary>
    private static float _nextScanApplyAt;

    /// <summary>
    /// An optional hook run first by ApplyPerformanceReportNow. When it is null, the applicator
    /// held in UiPresentationSeams is used instead.
    /// </summary>
    public static Action<HUDManager>? PerformanceReportApplicator;

    /// <summary>
    /// Subscribes to theme and package changes and installs the performance-report restyle and the
    /// handback tint callbacks. It then calls OnThemeChanged with the current preset, so the HUD
    /// matches the preset without waiting for the first change event.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        UiTheme.ThemeChanged += OnThemeChanged;
        HudThemePackages.Changed += OnThemePackagesChanged;
        ZENRIRIXCore.Modules.Hud.UiPresentationSeams.PerformanceReportRestyle = ApplyPerformanceReportNow;
        StockHudHandback.PresetTint = TintHandedBack;
        OnThemeChanged(UiTheme.CurrentPreset);
    }

    /// <summary>
    /// Only the hook removal depends on _initialized. The restore, unhook, strip and destroy steps
    /// after the if run on every call, even if Initialize never ran.
    /// </summary>
    internal static void Shutdown()
    {
        if (_initialized)
        {
            UiTheme.ThemeChanged -= OnThemeChanged;
            HudThemePackages.Changed -= OnThemePackagesChanged;
            ZENRIRIXCore.Modules.Hud.UiPresentationSeams.PerformanceReportRestyle = null;
            StockHudHandback.PresetTint = null;
            _initialized = false;
        }
        // Saved colours are written back before the vertex inks are removed and the component is
        // destroyed, so no stock graphic is left carrying a preset tint.
        RestoreAllCapturedColors();
        StockRoleTextInk.UnhookAll();
        StockRoleMeshEffect.StripAll();
        DestroyInstance();
    }

    /// <summary>
    /// Runs on every preset change. When the preset does not tint, or tinting is suspended, it does
    /// a full teardown. Otherwise it refreshes the vertex inks and reapplies the whole live UI
    /// through the component.
    /// </summary>
    private static void OnThemeChanged(HudColorPreset preset)
    {
        if (!StockTintPolicy.Tints(preset)
            || HudKnownOwnerRegistration.PresetTintSuspendedByLethalHud)
        {
            RestoreAllCapturedColors();
            StockRoleTextInk.UnhookAll();
            StockRoleMeshEffect.StripAll();
            // Once the tint is gone, the hotbar animators are stepped so the frames return to the
            // look of their current animation state.
            RefreshHotbarAnimators();
            DestroyInstance();
            // The signal translator is re-evaluated even after teardown, because
            // TrySignalTranslatorInk also weighs the installed package theme. When it declines,
            // that text's stock colour is put back.
            ApplySignalTranslatorInk(HUDManager.Instance);
            return;
        }
        StockRoleTextInk.RefreshAll();
        StockRoleMeshEffect.RefreshAll();
        EnsureInstance();
        if (_instance != null)
            _instance.ApplyAllLiveUi();
    }

    /// <summary>
    /// When recolouring is off, this doubles as a teardown, so callers can invoke it without
    /// checking first.
    /// </summary>
    internal static void EnsureInstance()
    {
        if (!RecoloringEnabled())
        {
            DestroyInstance();
            return;
        }
        if (_instance != null)
            return;

        // The host object persists across scene loads, so the component and its coroutine survive
        // level changes.
        GameObject go = new("ZENRIRIX_VanillaUiThemePolish");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<VanillaUiThemePolish>();
    }

    /// <summary>
    /// With recolouring off, only the signal translator ink is re-evaluated. The conditional is
    /// used instead of ?? because Unity's overloaded == treats a destroyed HUDManager as null,
    /// which ?? does not.
    /// </summary>
    internal static void ApplyNow(HUDManager? hud = null)
    {
        if (!RecoloringEnabled())
        {
            ApplySignalTranslatorInk(hud != null ? hud : HUDManager.Instance);
            return;
        }
        EnsureInstance();
        if (_instance == null)
            return;
        _instance.ApplyHud(hud != null ? hud : HUDManager.Instance);
    }

    /// <summary>
    /// Re-runs only the hotbar frame pass. The hud argument falls back to the live HUDManager.
    /// </summary>
    internal static void ApplyHotbarNow(HUDManager? hud = null)
    {
        if (!RecoloringEnabled())
            return;
        EnsureInstance();
        if (_instance != null)
            _instance.ApplyHotbar(hud != null ? hud : HUDManager.Instance);
    }

    /// <summary>
    /// The same hotbar pass as ApplyHotbarNow, but always against HUDManager.Instance.
    /// </summary>
    internal static void ApplyHotbarAfterSlotChange()
    {
        if (!RecoloringEnabled())
            return;
        EnsureInstance();
        if (_instance == null)
            return;
        _instance.ApplyHotbar(HUDManager.Instance);
    }

    /// <summary>
    /// Tints the tips header accent and the body dim, then runs the panel pass over the tips
    /// animator's subtree. The notification gate is checked after EnsureInstance, so the component
    /// may be created even when tips are not tinted.
    /// </summary>
    internal static void ApplyTipsNow(HUDManager hud)
    {
        if (!RecoloringEnabled() || hud == null)
            return;
        EnsureInstance();
        if (_instance == null)
            return;
        if (!NotificationTintGate.MayTintNotifications)
            return;

        ApplyText(hud.tipsPanelHeader, UiTheme.Accent);
        ApplyText(hud.tipsPanelBody, UiTheme.Dim);
        ApplyPanelRoot(hud.tipsPanelAnimator != null ? hud.tipsPanelAnimator.transform : null);
    }

    /// <summary>
    /// Throttled scan pass. A call at 3.00 s runs and sets the next slot to 3.25 s. A call at 3.10
    /// s returns at once, and one at 3.30 s runs again.
    /// </summary>
    internal static void ApplyScanNow(HUDManager hud)
    {
        if (!RecoloringEnabled())
            return;
        float now = Time.unscaledTime;
        if (now < _nextScanApplyAt)
            return;
        // The slot is taken before the component is ensured, so a call that finds no instance
        // still uses up its 0.25 s window.
        _nextScanApplyAt = now + ScanApplyIntervalSeconds;

        EnsureInstance();
        if (_instance == null)
            return;

        _instance.ApplyScanElements(hud);
    }

    /// <summary>
    /// Zeroing the gate lets the next ApplyScanNow pass the time check whatever the current time.
    /// </summary>
    internal static void RequestScanTint() => _nextScanApplyAt = 0f;

    /// <summary>
    /// Reports the colour a graphic had before tinting. With a saved snapshot,
    /// StockHudHandback.Baseline gets its stock value; without one, Baseline chooses from the
    /// current colour. A null graphic reports white.
    /// </summary>
    internal static Color StockColorOf(Graphic graphic)
    {
        if (graphic == null)
            return Color.white;
        bool hadStock = OriginalGraphicColors.TryGet(
            graphic.GetInstanceID(), graphic, out StockRoleInk.StockSnapshots<Graphic>.Snapshot snapshot);
        return StockHudHandback.Baseline(
            hadStock, hadStock ? snapshot.Stock : default, graphic.color);
    }

    /// <summary>
    /// Writes the given stock colour and also updates the saved snapshot, so a later
    /// RestoreAllCapturedColors writes this value and not an older one. Graphics under
    /// GameplayHudHost are left alone.
    /// </summary>
    internal static void RestoreStockColor(Graphic graphic, Color stock)
    {
        if (graphic == null || GameplayHudHost.OwnsTransform(graphic.transform))
            return;
        graphic.color = stock;
        if (OriginalGraphicColors.TryGet(
            graphic.GetInstanceID(), graphic, out StockRoleInk.StockSnapshots<Graphic>.Snapshot snapshot))
            snapshot.Stock = stock;
    }

    /// <summary>
    /// Like RestoreStockColor, but the on-screen colour goes through
    /// RoundEndColorOwnership.Released with the current colour. The snapshot's stock takes the new
    /// colour at the snapshot's own alpha.
    /// </summary>
    internal static void RestoreStockRgb(Graphic graphic, Color stock)
    {
        if (graphic == null || GameplayHudHost.OwnsTransform(graphic.transform))
            return;
        graphic.color = RoundEndColorOwnership.Released(stock, graphic.color);
        if (OriginalGraphicColors.TryGet(
            graphic.GetInstanceID(), graphic, out StockRoleInk.StockSnapshots<Graphic>.Snapshot snapshot))
            snapshot.Stock = RoundEndColorOwnership.AtAlpha(stock, snapshot.Stock.a);
    }

    /// <summary>
    /// Callback from StockHudHandback for the objects it hands back. It re-tints the named fields,
    /// vitals and role inks, then gives round-end page graphics the panel rules and HUD-container
    /// graphics the palette-family rules. Items that are not Graphics, or are destroyed, are
    /// skipped.
    /// </summary>
    private static void TintHandedBack(object[] handedBack)
    {
        if (!RecoloringEnabled())
        {
            return;
        }

        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        ApplyKnownTextFields(hud);
        ApplyVitalsRoles(hud);
        EnsureRoleInks(hud);
        // The hold-interaction fill is tinted here only when the prompt policy allows it for the
        // current ControlTips owner.
        if (PromptPresentationPolicy.ShouldTintStockHold(
            HudKnownOwnerRegistration.PresetTintOwnerOf(
                HudSurface.ControlTips), hud.holdInteractionFillAmount))
        {
            ApplyGraphic(hud.holdInteractionFillAmount, UiTheme.Accent);
        }
        // The three round-end roots are resolved once, before the loop, rather than per item.
        Transform report = RoundEndRoots.Report(hud);
        Transform profitQuota = RoundEndRoots.ProfitQuota(hud);
        Transform firedGate = RoundEndRoots.GameOver(hud);
        foreach (object item in handedBack)
        {
            if (item is Graphic graphic && graphic != null && IsUnderRoundEndPage(graphic.transform, report, profitQuota, firedGate))
            {
                ApplyPanelGraphic(graphic);
            }
        }

        // The palette-family pass is skipped when the HUD container is missing or lies under a
        // custom HUD path.
        Transform? hudTransform = hud.HUDContainer != null ? hud.HUDContainer.transform : null;
        if (hudTransform == null || IsEladsHudTransform(hudTransform))
        {
            return;
        }

        foreach (object item in handedBack)
        {
            if (item is Graphic graphic && graphic != null && graphic.transform.IsChildOf(hudTransform))
            {
                ApplyPaletteFamilyGraphic(graphic);
            }
        }
    }

    // True when the graphic is part of one of the round-end pages. A missing
    // page root never matches.
    private static bool IsUnderRoundEndPage(Transform? target, Transform? report, Transform? quota, Transform? fired)
    {
        // Each page is tested only when its root exists, so a missing root never matches.
        return (report != null && target.IsChildOf(report))
            || (quota != null && target.IsChildOf(quota))
            || (fired != null && target.IsChildOf(fired));
    }

    /// <summary>
    /// Runs the report applicator first; a throw is logged as a warning, so the recolour and the
    /// summary log still happen. It then tints through ApplyNow only when recolouring is enabled,
    /// and logs one info line. The line says "applied" only when recolouring is on and the stats UI
    /// exists.
    /// </summary>
    internal static void ApplyPerformanceReportNow(HUDManager hud)
    {
        Action<HUDManager>? applicator = PerformanceReportApplicator
            ?? ZENRIRIXCore.Modules.Hud.UiPresentationSeams.PerformanceReportApplicator;
        if (applicator != null)
        {
            try
            {
                applicator(hud);
            }
            catch (Exception ex)
            {
                UiPlugin.Log?.LogWarning("Performance report applicator failed: " + ex.Message);
            }
        }

        bool tinted = RecoloringEnabled();
        if (tinted)
        {
            ApplyNow(hud);
        }

        // Falls back to the live HUD so the summary can report on the stats panel even when called
        // without a HUD.
        HUDManager? host = hud != null ? hud : HUDManager.Instance;
        bool structureFound = host != null && host.statsUIElements != null;
        UiPlugin.Log?.LogInfo(
            $"[SYVADEX] Stock performance report colour-preset recolour {(tinted && structureFound ? "applied" : "skipped")}: " +
            $"statsPanel={(structureFound ? "found" : "missing")}, preset={UiTheme.CurrentPreset}, " +
            $"savedTheme={UiThemeState.RequestedHudTheme}, followedTheme={UiThemeState.CurrentHudTheme}, " +
            $"contractSeam={(applicator != null ? "installed" : "absent")}" +
            (UiThemeState.RequestedHudTheme == HudTheme.Immersive
                ? " (the Immersive round-end page draws on its own path)." : "."));
    }

    /// <summary>
    /// The full pass run on a preset change: the HUD, then every canvas that ShouldThemeCanvas
    /// accepts.
    /// </summary>
    private void ApplyAllLiveUi()
    {
        ApplyHud(HUDManager.Instance);
        ApplyThemedCanvases();
    }

    /// <summary>
    /// Recolouring needs a tinting preset and no suspension. Callers re-check it because the preset
    /// can change between frames and between coroutine steps.
    /// </summary>
    private static bool RecoloringEnabled()
        => StockTintPolicy.Tints(UiTheme.CurrentPreset)
            && !HudKnownOwnerRegistration.PresetTintSuspendedByLethalHud;

    /// <summary>
    /// _instance is nulled before Destroy, so an EnsureInstance call in the same frame builds a
    /// fresh component instead of returning the one being destroyed.
    /// </summary>
    private static void DestroyInstance()
    {
        if (_instance == null)
        {
            return;
        }

        GameObject go = _instance.gameObject;
        _instance = null;

        if (go != null)
        {
            Destroy(go);
        }
    }

    /// <summary>
    /// The named-field passes run at once in a fixed order, followed by the scan elements when the
    /// concealer allows. Any running heavy sweep is then stopped and restarted, so only one sweep
    /// works on the HUD at a time.
    /// </summary>
    private void ApplyHud(HUDManager? hud)
    {
        if (hud == null)
            return;

        ApplyKnownTextFields(hud);
        ApplyKnownGraphics(hud);
        ApplyVitalsRoles(hud);
        EnsureRoleInks(hud);
        ApplyHotbar(hud);
        ApplyStatsUi(hud.statsUIElements);
        if (ScanStockConcealer.MayPresetTint(hud))
        {
            ApplyScanElements(hud);
        }

        if (_heavyApplyRoutine != null)
            StopCoroutine(_heavyApplyRoutine);
        _heavyApplyRoutine = StartCoroutine(ApplyHudHeavyRoutine(hud));
    }

    /// <summary>
    /// Handle of the running sweep. The routine clears it on each exit path, and ApplyHud uses it
    /// to stop a sweep before starting another.
    /// </summary>
    private Coroutine? _heavyApplyRoutine;
    /// <summary>
    /// Time the sweep may spend between yields. If each graphic took 0.02 ms, about 150 would be
    /// tinted before the routine yields to the next frame.
    /// </summary>
    private const double HeavyApplyFrameBudgetMs = 3.0;

    // Every-Graphic sweeps are the heavy part. Spread them over frames and bail
    // out as soon as the preset reverts, so nothing is left mid-pass.
    private IEnumerator ApplyHudHeavyRoutine(HUDManager hud)
    {
        // Measures time since the sweep started or last resumed; it is restarted after each yield.
        var budget = Stopwatch.StartNew();
        Transform? hudTransform = hud != null && hud.HUDContainer != null ? hud.HUDContainer.transform : null;
        if (hudTransform != null && !IsEladsHudTransform(hudTransform))
        {
            // Inactive children are included, so hidden HUD parts are already tinted when they
            // appear.
            Graphic[] graphics = hudTransform.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                ApplyPaletteFamilyGraphic(graphics[i]);
                if (budget.Elapsed.TotalMilliseconds >= HeavyApplyFrameBudgetMs)
                {
                    yield return null;
                    // After each resume the preset is checked again. If it reverted mid-sweep, the
                    // routine stops so it does not tint after the restore has run.
                    if (!RecoloringEnabled())
                    {
                        _heavyApplyRoutine = null;
                        yield break;
                    }
                    budget.Restart();
                }
            }
        }

        // The first phase handled a null HUD through hudTransform. The panel phase needs the HUD's
        // fields, so it stops here.
        if (hud == null)
        {
            _heavyApplyRoutine = null;
            yield break;
        }
        // The tips gate is read once per sweep; a change after this point is only seen by the next
        // ApplyHud.
        bool tips = NotificationTintGate.MayTintNotifications;

        // Six panel roots. The tips and global notification roots are only included when
        // notifications may be tinted; null entries are skipped by ApplyPanelRoot.
        Transform?[] panelRoots =
        {
            tips && hud.tipsPanelAnimator != null ? hud.tipsPanelAnimator.transform : null,
            tips && hud.globalNotificationAnimator != null ? hud.globalNotificationAnimator.transform : null,
            hud.dialogueBoxAnimator != null ? hud.dialogueBoxAnimator.transform : null,
            hud.scanEffectAnimator != null ? hud.scanEffectAnimator.transform : null,
            hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null,
            hud.playersFiredAnimator != null ? hud.playersFiredAnimator.transform : null,
        };

        for (int i = 0; i < panelRoots.Length; i++)
        {
            ApplyPanelRoot(panelRoots[i]);
            // The budget is checked only after a whole root, so a single large root can overrun
            // the 3 ms.
            if (budget.Elapsed.TotalMilliseconds >= HeavyApplyFrameBudgetMs)
            {
                yield return null;
                if (!RecoloringEnabled())
                {
                    _heavyApplyRoutine = null;
                    yield break;
                }
                budget.Restart();
            }
        }

        if (hud != null)
        {
            // After the panel roots, the stats texts' nearby ancestors get the panel pass.
            ApplyStatsAncestors(hud.statsUIElements);
        }

        _heavyApplyRoutine = null;
    }

    /// <summary>
    /// Each named text gets accent or dim through ApplyText, which applies every exclusion, and
    /// null fields are skipped. Some fields go through ApplyRole instead: that records them as
    /// named roles, so later panel and palette sweeps leave their ink alone.
    /// </summary>
    private static void ApplyKnownTextFields(HUDManager hud)
    {
        Color accent = UiTheme.Accent;
        Color dim = UiTheme.Dim;

        // Scrap / equipment text
        ApplyText(hud.utilitySlotKeyText, dim);
        ApplyText(hud.batteryInventoryNumber, dim);
        ApplyText(hud.holdingTwoHandedItem, dim);
        // The scan total is only tinted when the scan concealer allows a preset tint on this HUD.
        if (ScanStockConcealer.MayPresetTint(hud))
        {
            ApplyText(hud.totalValueText, accent);
        }

        // Quota / profit
        ApplyText(hud.debugText, dim);
        ApplyText(hud.errorLogText, dim);
        ApplyText(hud.HUDQuotaNumerator, accent);
        ApplyText(hud.HUDQuotaDenominator, dim);

        // Planet HUD
        ApplyText(hud.loadingText, accent);
        ApplyText(hud.planetInfoHeaderText, accent);
        ApplyText(hud.planetInfoSummaryText, dim);
        ApplyText(hud.planetRiskLevelText, accent);

        // Chat / instability
        ApplyText(hud.chatText, dim);
        ApplyText(hud.typingIndicator, accent);
        ApplyText(hud.instabilityCounterNumber, accent);
        ApplyText(hud.instabilityCounterText, dim);
        // The signal translator has its own ink rule, which can depend on the installed theme
        // package.
        ApplySignalTranslatorInk(hud);

        // Notifications
        ApplyText(hud.deviceChangeText, accent);
        bool tips = NotificationTintGate.MayTintNotifications;
        if (tips)
        {
            ApplyRole(hud.statusEffectText, StockRoleInk.Element.StatusEffectText);
        }
        // Desk-sale reward texts have their own gate, separate from the tips gate.
        if (NotificationTintGate.MayTintDeskSale)
        {
            ApplyText(hud.moneyRewardsTotalText, accent);
            ApplyText(hud.moneyRewardsListText, dim);
        }
        if (tips)
        {
            ApplyText(hud.tipsPanelHeader, accent);
            ApplyText(hud.tipsPanelBody, dim);
            ApplyText(hud.globalNotificationText, accent);
        }
        ApplyText(hud.dialogeBoxHeaderText, accent);
        ApplyText(hud.dialogeBoxText, dim);

        // Advert, spectate, end-game
        ApplyText(hud.advertTopText, accent);
        ApplyText(hud.advertBottomText, dim);
        ApplyText(hud.spectatingPlayerText, accent);
        ApplyText(hud.spectatorTipText, dim);
        ApplyText(hud.holdButtonToEndGameEarlyText, accent);
        ApplyText(hud.holdButtonToEndGameEarlyVotesText, dim);

        // Clock / XP / profit quota
        if (HudKnownOwnerRegistration.PresetTintOwnerOf(ZENRIRIXCompany.Experience.UITheme.HudSurface.Clock).Kind
            == ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind.None)
        {
            // The clock number is only tinted when nobody is registered as owner of the Clock
            // surface.
            ApplyRole(hud.clockNumber, StockRoleInk.Element.ClockNumber);
        }
        ApplyText(hud.playerLevelText, accent);
        ApplyText(hud.playerLevelXPCounter, dim);
        ApplyText(hud.newProfitQuotaText, accent);
        ApplyText(hud.reachedProfitQuotaBonusText, dim);
        ApplyText(hud.profitQuotaDaysLeftText, accent);
        ApplyText(hud.profitQuotaDaysLeftText2, dim);
        ApplyText(hud.EndOfRunStatsText, dim);

        ApplyText(hud.buildModeControlTip, accent);
        // Control tip lines are tinted only when the ControlTips surface has no registered owner
        // and the array exists.
        if (HudKnownOwnerRegistration.PresetTintOwnerOf(ZENRIRIXCompany.Experience.UITheme.HudSurface.ControlTips).Kind
            == ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind.None
            && hud.controlTipLines != null)
        {
            foreach (TextMeshProUGUI line in hud.controlTipLines)
            {
                ApplyRole(line, StockRoleInk.Element.ControlTipLine);
            }
        }
    }

    /// <summary>
    /// Applies the same owner checks as the text fields. The hold fill follows ControlTips, the
    /// clock and ship-leaving icons follow Clock, and the rewards scrollbar gets a full panel-root
    /// pass.
    /// </summary>
    private static void ApplyKnownGraphics(HUDManager hud)
    {
        Color accent = UiTheme.Accent;
        Color dim = UiTheme.Dim;

        ApplyRole(hud.PTTIcon, StockRoleInk.Element.PushToTalkIcon);
        if (HudKnownOwnerRegistration.PresetTintOwnerOf(ZENRIRIXCompany.Experience.UITheme.HudSurface.ControlTips).Kind
            == ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind.None)
        {
            ApplyGraphic(hud.holdInteractionFillAmount, accent);
        }

        if (HudKnownOwnerRegistration.PresetTintOwnerOf(ZENRIRIXCompany.Experience.UITheme.HudSurface.Clock).Kind
            == ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind.None)
        {
            ApplyGraphic(hud.shipLeavingEarlyIcon, dim);
            ApplyRole(hud.clockIcon, StockRoleInk.Element.ClockIcon);
        }
        ApplyGraphic(hud.holdButtonToEndGameEarlyMeter, accent);
        ApplyGraphic(hud.playerLevelMeter, accent);

        if (hud.rewardsScrollbar != null)
        {
            ApplyPanelRoot(hud.rewardsScrollbar.transform);
        }
    }

    /// <summary>
    /// Finds the vitals through direct fields where the HUD has them and through child paths under
    /// the top-left corner otherwise. Each one is tinted as a named role.
    /// </summary>
    private static void ApplyVitalsRoles(HUDManager hud)
    {
        if (!RecoloringEnabled() || hud == null)
            return;

        Transform? corner = TopLeftCornerOf(hud);
        ApplyRole(SprintMeterOf(corner), StockRoleInk.Element.SprintMeter);
        ApplyRole(FindGraphic(corner, "Self"), StockRoleInk.Element.Self);
        // The selfRed canvas group's own Graphic is preferred; a "SelfRed" child of the corner is
        // the fallback.
        Graphic? selfRed = hud.selfRedCanvasGroup != null
            ? hud.selfRedCanvasGroup.GetComponent<Graphic>()
            : null;
        ApplyRole(selfRed != null ? selfRed : FindGraphic(corner, "SelfRed"), StockRoleInk.Element.SelfRed);
        ApplyRole(hud.batteryMeter, StockRoleInk.Element.BatteryMeter);

        // The critical injury text is looked up by a fixed child path under the HUD container. A
        // missing step yields null, which ApplyRole ignores.
        ApplyRole(FindGraphic(hud.HUDContainer != null
            ? hud.HUDContainer.transform : null, "SpecialHUDGraphics/CriticalInjury/TipLeft1"),
            StockRoleInk.Element.CriticalInjuryText);
    }

    // The PlayerInfo canvas group holds the vitals; the TopLeftCorner child of
    // the HUD container is the fallback.
    private static Transform? TopLeftCornerOf(HUDManager hud)
    {
        CanvasGroup? player = hud.PlayerInfo?.canvasGroup;
        if (player != null)
            return player.transform;
        return hud.HUDContainer != null
            ? hud.HUDContainer.transform.Find("TopLeftCorner")
            : null;
    }

    /// <summary>
    /// Prefers the local player's own sprint meter, taken from GameNetworkManager and then
    /// StartOfRound. It falls back to a "SprintMeter" child of the corner.
    /// </summary>
    private static Graphic? SprintMeterOf(Transform? corner)
    {
        PlayerControllerB? local = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (local == null && StartOfRound.Instance != null)
            local = StartOfRound.Instance.localPlayerController;
        if (local != null && local.sprintMeterUI != null)
            return local.sprintMeterUI;
        return FindGraphic(corner, "SprintMeter");
    }

    /// <summary>
    /// Transform.Find follows a slash-separated child path. A missing step, or no Graphic on the
    /// last one, returns null.
    /// </summary>
    private static Graphic? FindGraphic(Transform? parent, string path)
    {
        Transform? found = parent != null ? parent.Find(path) : null;
        return found != null ? found.GetComponent<Graphic>() : null;
    }

    /// <summary>
    /// The weight counter gets a text ink. The battery icon gets a mesh ink that is also given the
    /// battery meter image.
    /// </summary>
    private static void EnsureRoleInks(HUDManager? hud)
    {
        if (!RecoloringEnabled() || hud == null)
            return;
        EnsureTextInk(hud.weightCounter, StockRoleTextInk.Target.Weight);
        EnsureMeshInk(hud.batteryIcon, StockRoleMeshEffect.Target.BatteryIcon, hud.batteryMeter);
    }

    // The shared evaluation: a mesh ink follows the preset, the handback and the
    // exclusions, and strips when either lets go.
    private static bool EnsureMeshInk(Graphic graphic,
        StockRoleMeshEffect.Target target, Image? batteryMeter)
    {
        if (graphic == null)
            return false;
        // AttachStep combines three inputs: recolouring on, handback allowing a tint, and no
        // preset exclusion. Release strips the ink, Attach ensures it, and any other step leaves
        // things as they are.
        StockRoleInk.InkStep step = StockRoleInk.AttachStep(
            RecoloringEnabled(), StockHudHandback.MayTint(graphic), PresetExcludes(graphic));
        if (step == StockRoleInk.InkStep.Release)
            StockRoleMeshEffect.Strip(graphic);
        else if (step == StockRoleInk.InkStep.Attach)
            StockRoleMeshEffect.Ensure(graphic, target, batteryMeter);
        // True only for Attach. The scan pass uses this to learn whether every graphic now carries
        // its ink.
        return step == StockRoleInk.InkStep.Attach;
    }

    // The same evaluation for the role texts.
    private static bool EnsureTextInk(TMP_Text? text, StockRoleTextInk.Target target)
    {
        if (text == null)
            return false;
        // Same three inputs and outcomes as the mesh path, applied to the TMP text hook.
        StockRoleInk.InkStep step = StockRoleInk.AttachStep(
            RecoloringEnabled(), StockHudHandback.MayTint(text), PresetExcludes(text));
        if (step == StockRoleInk.InkStep.Release)
            StockRoleTextInk.Unhook(text);
        else if (step == StockRoleInk.InkStep.Attach)
            StockRoleTextInk.Hook(text, target);
        return step == StockRoleInk.InkStep.Attach;
    }

    /// <summary>
    /// Hotbar frames are coloured through a mesh effect, not graphic.color. HotbarThemeTargets
    /// receives the frames and icons with an attach callback and a strip callback.
    /// </summary>
    private void ApplyHotbar(HUDManager? hud)
    {
        if (hud == null)
            return;

        HotbarThemeTargets.Apply(
            hud.itemSlotIconFrames,
            hud.itemSlotIcons,
            hud.itemOnlySlotIconFrame,
            hud.itemOnlySlotIcon,
            AttachHotbarFrame,
            HotbarThemeMeshEffect.Strip);
    }

    /// <summary>
    /// A frame handed back to stock is left untouched, neither stripped nor attached. An excluded
    /// frame is stripped, and any other frame gets the effect for its slot index.
    /// </summary>
    private static void AttachHotbarFrame(Graphic frame, int slotIndex)
    {
        if (frame == null || !StockHudHandback.MayTint(frame))
        {
            return;
        }

        if (PresetExcludes(frame))
        {
            HotbarThemeMeshEffect.Strip(frame);
            return;
        }

        HotbarThemeMeshEffect.Attach(frame, slotIndex);
    }

    /// <summary>
    /// End-of-game stats texts get accent or dim, and the player-state icons are dimmed. Each
    /// element still passes ApplyGraphic's exclusions.
    /// </summary>
    private static void ApplyStatsUi(EndOfGameStatUIElements? stats)
    {
        if (stats == null)
            return;

        Color accent = UiTheme.Accent;
        Color dim = UiTheme.Dim;

        ApplyText(stats.quotaNumerator, accent);
        ApplyText(stats.quotaDenominator, dim);
        ApplyTextArray(stats.playerNamesText, accent);
        ApplyTextArray(stats.playerNotesText, dim);
        ApplyText(stats.gradeLetter, accent);
        ApplyText(stats.penaltyAddition, accent);
        ApplyText(stats.penaltyTotal, dim);
        ApplyText(stats.challengeCollectedText, dim);
        ApplyText(stats.challengeRankText, accent);

        Graphic[]? states = stats.playerStates;
        ApplyGraphicArray(states, dim);
    }

    /// <summary>
    /// Tints each non-null scan element rect, but only while the concealer allows a preset tint.
    /// </summary>
    private void ApplyScanElements(HUDManager hud)
    {
        if (hud == null || hud.scanElements == null || !ScanStockConcealer.MayPresetTint(hud))
        {
            return;
        }

        for (int i = 0; i < hud.scanElements.Length; i++)
        {
            RectTransform element = hud.scanElements[i];
            if (element != null)
            {
                ApplyScanElement(element);
            }
        }
    }

    /// <summary>
    /// Inks are attached once per cached entry. Outlines and line renderers are recoloured on every
    /// call.
    /// </summary>
    private static void ApplyScanElement(Transform root)
    {
        Color accent = UiTheme.Accent;
        ScanElementComponents? cached = ResolveScanElementComponents(root);
        if (cached == null)
        {
            return;
        }

        if (!cached.Inked)
        {
            // One failed attach keeps Inked false, so the next pass retries. Example: text inked
            // and a box released gives true then false, so the entry stays un-inked.
            bool allInked = true;
            foreach (Graphic graphic in cached.Graphics)
            {
                if (graphic is TMP_Text text)
                {
                    allInked &= EnsureTextInk(text, StockRoleTextInk.Target.ScanText);
                    continue;
                }
                if (graphic == null)
                {
                    continue;
                }
                allInked &= EnsureMeshInk(graphic, ScanMeshTargetOf(graphic), null);
            }
            cached.Inked = allInked;
        }

        foreach (Outline outline in cached.Outlines)
        {
            ApplyOutline(outline, accent);
        }

        foreach (LineRenderer line in cached.Lines)
        {
            ApplyLineRenderer(line, accent);
        }
    }

    /// <summary>
    /// The choice is an ordinal, case-sensitive name test. A child named "InnerBox" gets ScanBox,
    /// and one named "Ring" gets ScanRing.
    /// </summary>
    private static StockRoleMeshEffect.Target ScanMeshTargetOf(Graphic graphic)
        => graphic.gameObject.name.IndexOf("Box", StringComparison.Ordinal) >= 0
            ? StockRoleMeshEffect.Target.ScanBox
            : StockRoleMeshEffect.Target.ScanRing;

    /// <summary>
    /// A cache hit needs the same Transform object, because instance IDs can be reused, plus the
    /// same child count and an unexpired refresh time. A miss re-queries all three component lists,
    /// inactive children included, and starts with Inked false.
    /// </summary>
    private static ScanElementComponents? ResolveScanElementComponents(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        int id = root.GetInstanceID();
        float now = Time.unscaledTime;
        if (ScanElementComponentCache.TryGetValue(id, out ScanElementComponents? cached)
            && cached.Root == root
            && cached.ChildCount == root.childCount
            && now < cached.RefreshAt)
        {
            return cached;
        }

        // The whole cache is cleared at the limit before the new entry is stored.
        if (ScanElementComponentCache.Count >= PathCacheLimit)
        {
            ScanElementComponentCache.Clear();
        }

        ScanElementComponents resolved = new()
        {
            Root = root,
            ChildCount = root.childCount,
            RefreshAt = now + ScanElementCacheLifetimeSeconds,
            Graphics = root.GetComponentsInChildren<Graphic>(true),
            Outlines = root.GetComponentsInChildren<Outline>(true),
            Lines = root.GetComponentsInChildren<LineRenderer>(true)
        };
        ScanElementComponentCache[id] = resolved;

        return resolved;
    }

    /// <summary>
    /// Runs the panel rules over every Graphic under the root and turns every Outline accent. A
    /// root under a custom HUD path is skipped; graphics below it are checked again one by one.
    /// </summary>
    private static void ApplyPanelRoot(Transform? root)
    {
        if (root == null)
        {
            return;
        }

        if (IsEladsHudTransform(root))
        {
            return; // Never touch custom HUD subtrees
        }

        Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            ApplyPanelGraphic(graphics[i]);
        }

        Outline[] outlines = root.GetComponentsInChildren<Outline>(true);
        for (int i = 0; i < outlines.Length; i++)
        {
            ApplyOutline(outlines[i], UiTheme.Accent);
        }
    }

    /// <summary>
    /// Named roles are skipped and text becomes accent. A panel-like graphic gets the Panel colour,
    /// and other theme-family colours become accent. Anything else is left as it is.
    /// </summary>
    private static void ApplyPanelGraphic(Graphic graphic)
    {
        if (graphic == null)
        {
            return;
        }

        if (IsEladsHudTransform(graphic.transform))
        {
            return;
        }

        // A named role already has the ink ApplyRole chose; a sweep would overwrite it.
        if (NamedRoleGraphics.ContainsKey(graphic.GetInstanceID()))
        {
            return;
        }

        if (graphic is TMP_Text text)
        {
            ApplyText(text, UiTheme.Accent);
            return;
        }

        // The judgement uses the colour returned by OriginalGraphicColors.WalkColor for this
        // instance, not graphic.color read directly.
        Color panelJudged = WalkColorOf(graphic);
        if (IsLikelyPanelGraphic(graphic, panelJudged))
        {
            ApplyGraphic(graphic, UiTheme.Panel);
            return;
        }

        if (StockRoleInk.IsThemeFamily(panelJudged))
        {
            ApplyGraphic(graphic, UiTheme.Accent);
        }
    }

    /// <summary>
    /// Runs the palette-family rule over every Graphic under the root, inactive ones included.
    /// </summary>
    private static void ApplyPaletteFamiliesUnder(Transform? root)
    {
        if (root == null)
        {
            return;
        }

        if (IsEladsHudTransform(root))
        {
            return;
        }

        Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            ApplyPaletteFamilyGraphic(graphics[i]);
        }
    }

    /// <summary>
    /// Only theme-family colours are changed, and they become accent. Unlike the panel rule, no
    /// graphic gets the Panel colour here.
    /// </summary>
    private static void ApplyPaletteFamilyGraphic(Graphic graphic)
    {
        if (graphic == null)
        {
            return;
        }

        if (IsEladsHudTransform(graphic.transform))
        {
            return;
        }

        if (NamedRoleGraphics.ContainsKey(graphic.GetInstanceID()))
        {
            return;
        }

        if (graphic is TMP_Text text)
        {
            if (StockRoleInk.IsThemeFamily(WalkColorOf(text)))
            {
                ApplyText(text, UiTheme.Accent);
            }

            return;
        }

        if (StockRoleInk.IsThemeFamily(WalkColorOf(graphic)))
        {
            ApplyGraphic(graphic, UiTheme.Accent);
        }
    }

    private static void ApplyThemedCanvases()
    {
        // A scene-wide search that includes inactive canvases. It is only reached through
        // ApplyAllLiveUi, on a preset change.
        Canvas[] canvases = FindObjectsOfType<Canvas>(true);
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas canvas = canvases[i];
            if (canvas == null)
            {
                continue;
            }

            if (ShouldThemeCanvas(canvas))
            {
                // The panel pass runs last, so a panel-like graphic keeps the panel colour.
                ApplyPaletteFamiliesUnder(canvas.transform);
                ApplyPanelRoot(canvas.transform);
            }
        }
    }

    /// <summary>
    /// A canvas qualifies when its own name or its scene root's name has an owner token or "Emote".
    /// Custom HUD paths are ruled out first.
    /// </summary>
    private static bool ShouldThemeCanvas(Canvas canvas)
    {
        string name = canvas.name;
        string rootName = canvas.transform.root != null ? canvas.transform.root.name : string.Empty;

        if (IsEladsHudTransform(canvas.transform))
        {
            return false;
        }

        return ContainsUiOwner(name)
            || ContainsUiOwner(rootName)
            || name.Contains("Emote")
            || rootName.Contains("Emote");
    }

    /// <summary>
    /// An ordinal, case-sensitive substring test. "HUDContainer" matches through "HUD", but
    /// "HudRoot" matches nothing.
    /// </summary>
    private static bool ContainsUiOwner(string value)
    {
        return !string.IsNullOrEmpty(value)
            && (value.Contains("ZENRIRIX")
                || value.Contains("HUD")
                || value.Contains("Endgame")
                || value.Contains("PlayersFired"));
    }

    /// <summary>
    /// Panel-passes the surroundings of three stats texts, so their backing panels are tinted too.
    /// </summary>
    private static void ApplyStatsAncestors(EndOfGameStatUIElements? stats)
    {
        if (stats == null)
        {
            return;
        }

        ApplyAncestorPanels(stats.penaltyAddition != null ? stats.penaltyAddition.transform : null);
        ApplyAncestorPanels(stats.penaltyTotal != null ? stats.penaltyTotal.transform : null);
        ApplyAncestorPanels(stats.gradeLetter != null ? stats.gradeLetter.transform : null);
    }

    /// <summary>
    /// Covers the transform and up to four ancestors, five levels in all. Overlapping subtrees are
    /// walked again at each level.
    /// </summary>
    private static void ApplyAncestorPanels(Transform? transform)
    {
        for (int hop = 0; transform != null && hop < 5; hop++, transform = transform.parent)
        {
            ApplyPanelRoot(transform);
        }
    }

    /// <summary>
    /// Writes saved colours back, except where another owner or a still-shown round-end page claims
    /// the element. It then clears every colour map and cache and puts the held round-end entries
    /// back, recording their IDs for ReleaseHeldRoundEndColors.
    /// </summary>
    private static void RestoreAllCapturedColors()
    {
        HeldGraphicStates.Clear();
        HeldOutlineStates.Clear();
        HUDManager live = HUDManager.Instance;
        Transform? report = RoundEndRoots.Report(live);
        Transform? profitQuota = RoundEndRoots.ProfitQuota(live);
        Transform? firedGate = RoundEndRoots.GameOver(live);

        foreach (StockRoleInk.StockSnapshots<Graphic>.Snapshot state in OriginalGraphicColors.All)
        {
            if (state.Target == null || GameplayHudHost.OwnsTransform(state.Target.transform))
            {
                continue;
            }

            // A protected round-end page keeps its current colour. Hold is given that colour, and
            // the snapshot is kept for later release.
            if (RoundEndThemeCoverage.Protects(state.Target.transform))
            {
                state.Hold(state.Target.color);
                HeldGraphicStates.Add(state);
                continue;
            }

            // Elements owned by these renderers or coverages are not written. Their snapshots are
            // dropped with the clear below.
            if (ClockRenderer.ProtectsStockTransform(state.Target.transform)
                || CompassCoverage.IsThemedStrip(state.Target)
                || ScrapCollectedHud.ThemeOwnsTransform(state.Target.transform)
                || DeskSaleHud.ThemeOwnsTransform(state.Target.transform)
                || ScanOverlay.ThemeOwnsTransform(state.Target.transform)
                || SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(state.Target.transform))
            {
                continue;
            }

            // Graphics under a round-end root go through Released with the current colour; all
            // others get their stock colour back directly.
            if (IsUnderRoundEndPage(state.Target.transform, report, profitQuota, firedGate))
            {
                state.Target.color = RoundEndColorOwnership.Released(state.Stock, state.Target.color);
            }
            else
            {
                state.Target.color = state.Stock;
            }
        }

        foreach (OutlineColorState state in OriginalOutlineColors.Values)
        {
            if (state.Outline == null || GameplayHudHost.OwnsTransform(state.Outline.transform))
            {
                continue;
            }

            if (RoundEndThemeCoverage.Protects(state.Outline.transform))
            {
                // SeenAtHold is recorded only on the first hold, so a second restore keeps the
                // colour seen when the page first protected the outline.
                if (!state.Held)
                {
                    state.Held = true;
                    state.SeenAtHold = state.Outline.effectColor;
                }
                HeldOutlineStates.Add(state);
                continue;
            }

            if (ClockRenderer.ProtectsStockTransform(state.Outline.transform)
                || SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(state.Outline.transform))
            {
                continue;
            }

            if (IsUnderRoundEndPage(state.Outline.transform, report, profitQuota, firedGate))
            {
                state.Outline.effectColor = RoundEndColorOwnership.Released(state.Color, state.Outline.effectColor);
            }
            else
            {
                state.Outline.effectColor = state.Color;
            }
        }

        // Line renderers only skip GameplayHudHost; both end colours return to stock.
        foreach (LineRendererColorState state in OriginalLineRendererColors.Values)
        {
            if (state.Renderer != null && !GameplayHudHost.OwnsTransform(state.Renderer.transform))
            {
                state.Renderer.startColor = state.StartColor;
                state.Renderer.endColor = state.EndColor;
            }
        }

        OriginalGraphicColors.Clear();
        OriginalOutlineColors.Clear();
        OriginalLineRendererColors.Clear();
        EladsPathCache.Clear();
        OverlayPathCache.Clear();
        ForeignPartCache.Clear();
        ScanElementComponentCache.Clear();
        NamedRoleGraphics.Clear();

        // Held entries go back into the emptied maps under their instance IDs. Target is known to
        // be non-null from the filter above.
        HeldGraphicIds.Clear();
        for (int i = 0; i < HeldGraphicStates.Count; i++)
        {
            StockRoleInk.StockSnapshots<Graphic>.Snapshot state = HeldGraphicStates[i];
            int id = state.Target!.GetInstanceID();
            OriginalGraphicColors.Put(id, state);
            HeldGraphicIds.Add(id);
        }

        HeldGraphicStates.Clear();

        HeldOutlineIds.Clear();
        for (int i = 0; i < HeldOutlineStates.Count; i++)
        {
            OutlineColorState state = HeldOutlineStates[i];
            int id = state.Outline!.GetInstanceID();
            OriginalOutlineColors[id] = state;
            HeldOutlineIds.Add(id);
        }

        HeldOutlineStates.Clear();
    }

    /// <summary>
    /// Walks the held lists backwards so RemoveAt does not shift entries not yet visited. A page
    /// that is still protected is skipped with its ID kept, so a later call retries it.
    /// </summary>
    internal static void ReleaseHeldRoundEndColors()
    {
        bool recoloring = RecoloringEnabled();
        for (int i = HeldGraphicIds.Count - 1; i >= 0; i--)
        {
            int id = HeldGraphicIds[i];
            if (OriginalGraphicColors.TryGet(id, out StockRoleInk.StockSnapshots<Graphic>.Snapshot state)
                && state.Target != null
                && !GameplayHudHost.OwnsTransform(state.Target.transform))
            {
                if (RoundEndThemeCoverage.Protects(state.Target.transform))
                {
                    continue; // a re-shown page is protected, not restored
                }
                Color current = state.Target.color;
                // The colour is written back only when recolouring is off, the Upgrades coverage
                // does not own it, and ShouldRestoreHeld agrees given the colour seen at hold.
                if (!recoloring && !SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(state.Target.transform)
                    && RoundEndColorOwnership.ShouldRestoreHeld(current, state.SeenAtHold))
                {
                    state.Target.color = RoundEndColorOwnership.Released(state.Stock, current);
                }
            }
            if (state != null)
            {
                state.Held = false;
            }
            // Under recolouring the entry stays as the cache's saved value so
            // the handback primitives keep reporting stock colours.
            if (!recoloring)
            {
                OriginalGraphicColors.Remove(id);
            }
            HeldGraphicIds.RemoveAt(i);
        }

        // Outlines follow the same release rules as the graphics above.
        for (int i = HeldOutlineIds.Count - 1; i >= 0; i--)
        {
            int id = HeldOutlineIds[i];
            if (OriginalOutlineColors.TryGetValue(id, out OutlineColorState? state)
                && state.Outline != null
                && !GameplayHudHost.OwnsTransform(state.Outline.transform))
            {
                if (RoundEndThemeCoverage.Protects(state.Outline.transform))
                {
                    continue;
                }
                Color current = state.Outline.effectColor;
                if (!recoloring && !SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(state.Outline.transform)
                    && RoundEndColorOwnership.ShouldRestoreHeld(current, state.SeenAtHold))
                {
                    state.Outline.effectColor = RoundEndColorOwnership.Released(state.Color, current);
                }
            }
            if (state != null)
            {
                state.Held = false;
            }
            if (!recoloring)
            {
                OriginalOutlineColors.Remove(id);
            }
            HeldOutlineIds.RemoveAt(i);
        }
    }

    // Advancing the hotbar animators once puts the frames back to the current
    // phase's stock look after the preset is switched off.
    private static void RefreshHotbarAnimators()
    {
        HUDManager? hud = HUDManager.Instance;
        if (hud == null)
        {
            return;
        }

        if (hud.itemSlotIconFrames != null)
        {
            for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
            {
                Graphic? frame = hud.itemSlotIconFrames[i];
                Animator? animator = frame != null ? frame.GetComponent<Animator>() : null;
                if (animator != null && animator.isActiveAndEnabled)
                {
                    // Update(0f) re-evaluates the animator's current state without advancing time.
                    // Animators that are inactive or disabled are left alone.
                    animator.Update(0f);
                }
            }
        }

        if (hud.itemOnlySlotIconFrame != null)
        {
            Animator? animator = hud.itemOnlySlotIconFrame.GetComponent<Animator>();
            if (animator != null && animator.isActiveAndEnabled)
            {
                animator.Update(0f);
            }
        }
    }

    /// <summary>
    /// A null array is ignored; null entries reach ApplyText, which skips them.
    /// </summary>
    private static void ApplyTextArray(TextMeshProUGUI[]? texts, Color color)
    {
        if (texts == null)
        {
            return;
        }

        foreach (TextMeshProUGUI? t in texts)
        {
            ApplyText(t, color);
        }
    }

    /// <summary>
    /// A null array is ignored; null entries reach ApplyGraphic, which skips them.
    /// </summary>
    private static void ApplyGraphicArray(Graphic[]? graphics, Color color)
    {
        if (graphics == null)
        {
            return;
        }

        foreach (Graphic? g in graphics)
        {
            ApplyGraphic(g, color);
        }
    }

    /// <summary>
    /// Adds the GameplayHudHost and custom HUD path checks before the shared graphic tint.
    /// </summary>
    private static void ApplyText(TMP_Text? text, Color color)
    {
        if (text == null || GameplayHudHost.OwnsTransform(text.transform))
        {
            return;
        }

        if (IsEladsHudTransform(text.transform))
        {
            return;
        }

        ApplyGraphic(text, color);
    }

    /// <summary>
    /// Checks run in order: preset exclusions, handback permission, then vertex ink. Tint receives
    /// the current and wanted colours and returns the colour to show, with this instance's
    /// snapshot.
    /// </summary>
    private static void ApplyGraphic(Graphic? graphic, Color color)
    {
        if (graphic == null)
        {
            return;
        }

        if (PresetExcludes(graphic))
        {
            return;
        }

        if (!StockHudHandback.MayTint(graphic))
        {
            return; // handed back; the palette keeps hands off
        }

        if (CarriesVertexInk(graphic))
        {
            return;
        }

        Color before = graphic.color;
        Color next = OriginalGraphicColors.Tint(graphic.GetInstanceID(), graphic, before, color, out StockRoleInk.StockSnapshots<Graphic>.Snapshot snapshot);
        // The colour is only assigned when it differs. Written then records what is on screen in
        // either case.
        if (before != next)
        {
            graphic.color = next;
        }
        snapshot.Written = graphic.color;
    }

    // Shared early-out list for the tint path and the hotbar vertex ink.
    private static bool PresetExcludes(Graphic graphic)
    {
        // The first matching owner excludes the graphic. Besides ApplyGraphic, the ink attach
        // paths and the hotbar frame path use this list.
        if (GameplayHudHost.OwnsTransform(graphic.transform) || CompassCoverage.IsThemedStrip(graphic))
        {
            return true; // GameplayHud draws this
        }

        if (ScrapCollectedHud.ThemeOwnsTransform(graphic.transform)
            || DeskSaleHud.ThemeOwnsTransform(graphic.transform))
        {
            return true; // ScrapCollected draws its own stylised notifications
        }

        if (ScanOverlay.ThemeOwnsTransform(graphic.transform))
        {
            return true;
        }

        if (SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(graphic.transform))
        {
            return true; // the Upgrades Store's surface is the store preset's, not the HUD's
        }

        if (HairlineBootLineHud.ThemeOwnsTransform(graphic.transform))
        {
            return true;
        }

        if (ZenririxPromptOverlay.BlocksPresetTint(graphic))
        {
            return true;
        }

        // Item icons in the hotbar keep their own artwork colours.
        if (IsHotbarItemArtwork(graphic))
        {
            return true; // hotbar item icons
        }

        if (HotbarRenderer.OwnsTransform(graphic.transform))
        {
            return true;
        }

        if (NotificationRenderer.OwnsTransform(graphic.transform))
        {
            return true;
        }

        if (ClockRenderer.ProtectsStockTransform(graphic.transform))
        {
            return true;
        }

        if (IsForeignStockPart(graphic.transform))
        {
            return true; // a host has the part; not ours to paint
        }

        if (RoundEndThemeCoverage.Protects(graphic.transform))
        {
            return true;
        }

        if (IsEladsHudTransform(graphic.transform))
        {
            return true;
        }

        // Last comes the fullscreen overlay test, which covers path tokens, screen-sized rects and
        // stretched overlays with overlay-like names.
        return IsFullscreenOverlayGraphic(graphic);
    }

    /// <summary>
    /// A graphic coloured by a role mesh effect, a hooked text ink or the hotbar mesh effect keeps
    /// its graphic.color; ApplyGraphic returns early for it.
    /// </summary>
    private static bool CarriesVertexInk(Graphic graphic)
        => StockRoleMeshEffect.Carries(graphic)
            || StockRoleTextInk.IsHooked(graphic)
            || graphic.GetComponent<HotbarThemeMeshEffect>() != null;

    private static void ApplyRole(Graphic? graphic, StockRoleInk.Element element)
    {
        // The graphic is recorded as a named role before the tint, so sweeps leave it alone even
        // when ApplyGraphic excludes it. Its colour comes from NamedInk for the element and the
        // current palette.
        if (!RecoloringEnabled() || graphic == null)
            return;
        RecordNamedRole(graphic);
        UiPalette palette = UiTheme.Palette;
        ApplyGraphic(graphic, StockRoleInk.NamedInk(element, in palette));
    }

    // Destroyed entries are swept before a new role graphic is recorded.
    private static void RecordNamedRole(Graphic graphic)
    {
        // Already known IDs return at once. Destroyed entries are only swept when a new role is
        // added.
        int id = graphic.GetInstanceID();
        if (NamedRoleGraphics.ContainsKey(id))
            return;
        SweepNamedRoles();
        NamedRoleGraphics[id] = graphic;
    }

    /// <summary>
    /// TrySignalTranslatorInk decides the ink from the recolouring flag, the active package theme
    /// and the palette. On success the text becomes a named role and is tinted. Otherwise the role
    /// is forgotten and any saved stock colour is written back, and its snapshot dropped.
    /// </summary>
    private static void ApplySignalTranslatorInk(HUDManager? hud)
    {
        TMP_Text? text = hud != null ? hud.signalTranslatorText : null;
        if (text == null)
            return;

        var installed = ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Active;
        // With no package installed, the theme counts as Vanilla.
        HudTheme theme = installed?.Theme ?? HudTheme.Vanilla;
        UiPalette palette = UiTheme.Palette;

        if (StockRoleInk.TrySignalTranslatorInk(
            RecoloringEnabled(), theme, in palette, out Color ink))
        {
            RecordNamedRole(text);
            ApplyText(text, ink);
            return;
        }

        // Otherwise the ink is forgotten and the stock colour handed back.
        int id = text.GetInstanceID();
        NamedRoleGraphics.Remove(id);
        if (OriginalGraphicColors.TryGet(id, text, out StockRoleInk.StockSnapshots<Graphic>.Snapshot snap))
        {
            text.color = snap.Stock;
            OriginalGraphicColors.Remove(id);
        }
    }

    /// <summary>
    /// A package change only affects the signal translator, so only that text is re-evaluated.
    /// </summary>
    private static void OnThemePackagesChanged()
        => ApplySignalTranslatorInk(HUDManager.Instance);

    /// <summary>
    /// Dead IDs are collected first and removed afterwards, because removing from a Dictionary
    /// while enumerating it throws. Unity's == reports a destroyed Graphic as null.
    /// </summary>
    private static void SweepNamedRoles()
    {
        GoneNamedRoleIds.Clear();
        foreach (KeyValuePair<int, Graphic> entry in NamedRoleGraphics)
        {
            if (entry.Value == null)
                GoneNamedRoleIds.Add(entry.Key);
        }
        for (int i = 0; i < GoneNamedRoleIds.Count; i++)
            NamedRoleGraphics.Remove(GoneNamedRoleIds[i]);
        GoneNamedRoleIds.Clear();
    }

    /// <summary>
    /// The colour used by the panel and palette judgements, taken from the snapshot store for this
    /// instance.
    /// </summary>
    private static Color WalkColorOf(Graphic graphic)
        => OriginalGraphicColors.WalkColor(graphic.GetInstanceID(), graphic, graphic.color);

    /// <summary>
    /// Returns false when there is no HUD, so nothing is excluded as hotbar artwork before the HUD
    /// exists.
    /// </summary>
    private static bool IsHotbarItemArtwork(Graphic? graphic)
    {
        HUDManager? hud = HUDManager.Instance;
        if (hud is null)
        {
            return false;
        }

        return HotbarThemeTargets.IsItemArtwork(graphic, hud.itemSlotIcons, hud.itemOnlySlotIcon);
    }

    /// <summary>
    /// Uses a shorter exclusion list than PresetExcludes. The stock colour is captured the first
    /// time an ID is seen, or when the ID now maps to a different outline.
    /// </summary>
    private static void ApplyOutline(Outline outline, Color color)
    {
        if (outline == null
            || GameplayHudHost.OwnsTransform(outline.transform)
            || IsEladsHudTransform(outline.transform))
        {
            return;
        }

        if (IsHotbarItemArtwork(outline.GetComponent<Graphic>())
            || HotbarRenderer.OwnsTransform(outline.transform)
            || NotificationRenderer.OwnsTransform(outline.transform)
            || ClockRenderer.ProtectsStockTransform(outline.transform)
            || IsForeignStockPart(outline.transform)
            || RoundEndThemeCoverage.Protects(outline.transform)
            || SYVADEX.Themes.Shared.UpgradesThemeCoverage.ThemeOwnsTransform(outline.transform))
        {
            return;
        }

        int id = outline.GetInstanceID();
        if (!OriginalOutlineColors.TryGetValue(id, out OutlineColorState? state) || state.Outline != outline)
        {
            OriginalOutlineColors[id] = new OutlineColorState
            {
                Outline = outline,
                Color = outline.effectColor
            };
        }

        // The outline keeps its own alpha. A stock (0,0,0,0.5) with accent (1,0.6,0,1) is written
        // as (1,0.6,0,0.5).
        color.a = outline.effectColor.a;
        if (outline.effectColor != color)
        {
            outline.effectColor = color;
        }
    }

    /// <summary>
    /// Captures both stock end colours once per renderer. It then writes the tint colour to each
    /// end, keeping that end's alpha, so a fade along the line survives.
    /// </summary>
    private static void ApplyLineRenderer(LineRenderer line, Color color)
    {
        if (line == null || GameplayHudHost.OwnsTransform(line.transform))
        {
            return;
        }

        int id = line.GetInstanceID();
        if (!OriginalLineRendererColors.TryGetValue(id, out LineRendererColorState? state) || state.Renderer != line)
        {
            OriginalLineRendererColors[id] = new LineRendererColorState
            {
                Renderer = line,
                StartColor = line.startColor,
                EndColor = line.endColor
            };
        }

        Color start = color;
        start.a = line.startColor.a;
        Color end = color;
        end.a = line.endColor.a;
        line.startColor = start;
        line.endColor = end;
    }

    /// <summary>
    /// Rejects alpha 0.04 or below, text and fullscreen overlays. Any one of seven name tokens,
    /// case-sensitive, marks a panel; "Back" also matches "Background" or "Backdrop". Other
    /// graphics must measure at least 180 by 70 and carry panel ink.
    /// </summary>
    private static bool IsLikelyPanelGraphic(Graphic graphic, Color judged)
    {
        if (graphic == null || judged.a <= 0.04f || graphic is TMP_Text)
        {
            return false;
        }

        if (IsFullscreenOverlayGraphic(graphic))
        {
            return false;
        }

        string name = graphic.name;
        if (!string.IsNullOrEmpty(name)
            && (name.Contains("Panel")
                || name.Contains("Background")
                || name.Contains("Back")
                || name.Contains("BG")
                || name.Contains("Overlay")
                || name.Contains("Scrim")
                || name.Contains("Box")))
        {
            return true;
        }

        RectTransform rectTransform = graphic.rectTransform;
        if (rectTransform == null)
        {
            return false;
        }

        Rect rect = rectTransform.rect;
        // For example, a 200×60 image fails on height, while a 300×100 one goes on to the ink
        // test.
        if (rect.width < 180f || rect.height < 70f)
        {
            return false;
        }

        return StockRoleInk.IsPanelInk(judged);
    }

    /// <summary>
    /// Any of three tests marks an overlay: a path token; a rect covering at least 65% of the
    /// screen in both axes; or anchors stretched to within 0.02 of every edge plus an overlay-like
    /// name.
    /// </summary>
    private static bool IsFullscreenOverlayGraphic(Graphic graphic)
    {
        if (graphic == null || graphic is TMP_Text)
        {
            return false;
        }

        RectTransform rectTransform = graphic.rectTransform;
        if (rectTransform == null)
        {
            return false;
        }

        if (HasFullscreenOverlayPathToken(graphic.transform))
        {
            return true;
        }

        Rect rect = rectTransform.rect;
        float width = Mathf.Abs(rect.width);
        float height = Mathf.Abs(rect.height);
        // On a 1920×1080 screen this needs at least 1248 by 702 units of rect.
        if (Screen.width > 0 && Screen.height > 0
            && width >= Screen.width * 0.65f
            && height >= Screen.height * 0.65f)
        {
            return true;
        }

        Vector2 anchorMin = rectTransform.anchorMin;
        Vector2 anchorMax = rectTransform.anchorMax;
        bool stretched = anchorMin.x <= 0.02f && anchorMin.y <= 0.02f
            && anchorMax.x >= 0.98f && anchorMax.y >= 0.98f;
        if (!stretched)
        {
            return false;
        }

        string name = graphic.name;
        return name.IndexOf("Overlay", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Fade", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Vignette", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds a root-first path, such as "Canvas/Panel/Icon" for Icon under Panel under Canvas. It
    /// allocates on every call, so the path checks cache its result.
    /// </summary>
    private static string GetTransformPath(Transform? transform)
    {
        if (transform == null)
        {
            return string.Empty;
        }

        List<string> names = new();
        for (Transform? current = transform; current != null; current = current.parent)
        {
            names.Add(current.name);
        }

        names.Reverse();
        return string.Join("/", names.ToArray());
    }

    /// <summary>
    /// The answer is cached by transform instance ID and stays until the cache is cleared, even if
    /// the transform is later renamed or reparented.
    /// </summary>
    private static bool HasFullscreenOverlayPathToken(Transform? transform)
    {
        if (transform == null)
        {
            return false;
        }

        int id = transform.GetInstanceID();
        if (OverlayPathCache.TryGetValue(id, out bool cached))
        {
            return cached;
        }

        string path = GetTransformPath(transform);
        bool result = path.IndexOf("allPlayersDeadOverlay", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("Fade", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("Vignette", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("ScreenTexture", StringComparison.OrdinalIgnoreCase) >= 0;

        if (OverlayPathCache.Count >= PathCacheLimit)
        {
            OverlayPathCache.Clear();
        }

        OverlayPathCache[id] = result;
        return result;
    }

    /// <summary>
    /// Matches either of two path tokens, case-insensitively. Like the overlay test, the result is
    /// cached per transform ID until cleared.
    /// </summary>
    private static bool IsEladsHudTransform(Transform? transform)
    {
        if (transform == null)
        {
            return false;
        }

        int id = transform.GetInstanceID();
        if (EladsPathCache.TryGetValue(id, out bool cached))
        {
            return cached;
        }

        string path = GetTransformPath(transform);
        bool result = path.IndexOf("Elad", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("CustomHUD", StringComparison.OrdinalIgnoreCase) >= 0;

        if (EladsPathCache.Count >= PathCacheLimit)
        {
            EladsPathCache.Clear();
        }

        EladsPathCache[id] = result;
        return result;
    }

    /// <summary>
    /// Returns false at once when no stock part is foreign or there is no HUD. The cache is keyed
    /// only by transform, so a change in which parts are foreign is seen once the cache clears.
    /// </summary>
    private static bool IsForeignStockPart(Transform? target)
    {
        if (target == null || !HudKnownOwnerRegistration.AnyStockPartForeign)
        {
            return false;
        }

        HUDManager? hud = HUDManager.Instance;
        if (hud == null)
        {
            return false;
        }

        int id = target.GetInstanceID();
        if (ForeignPartCache.TryGetValue(id, out bool cached))
        {
            return cached;
        }

        bool result = BelongsToForeignPart(target, hud);
        if (ForeignPartCache.Count >= PathCacheLimit)
        {
            ForeignPartCache.Clear();
        }

        ForeignPartCache[id] = result;
        return result;
    }

    /// <summary>
    /// Each stock part is tested only while registered as foreign. Most are matched by subtree; the
    /// insanity and oxygen meters are matched by an ancestor name prefix.
    /// </summary>
    private static bool BelongsToForeignPart(Transform target, HUDManager hud)
    {
        if (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.Chat)
            && (IsUnder(target, hud.Chat?.canvasGroup)
                || IsUnder(target, hud.chatText)
                || IsUnder(target, hud.typingIndicator)
                || IsUnder(target, hud.chatTextField)))
        {
            return true;
        }

        if (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.Weight) && IsUnder(target, hud.weightCounter))
        {
            return true;
        }

        Transform? corner = TopLeftCornerOf(hud);
        if (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.SprintMeter)
            && (IsUnder(target, SprintMeterOf(corner)) || IsUnder(target, FindGraphic(corner, "SprintMeter"))))
        {
            return true;
        }

        if (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.SelfRed)
            && (IsUnder(target, hud.selfRedCanvasGroup) || IsUnder(target, FindGraphic(corner, "SelfRed"))))
        {
            return true;
        }

        return (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.InsanityMeter) && HasAncestorNamed(target, "InsanityMeter"))
            || (HudKnownOwnerRegistration.IsStockPartForeign(StockPart.OxygenMeter) && HasAncestorNamed(target, "OxygenMeter"));
    }

    /// <summary>
    /// Unity's IsChildOf also returns true when the target is the root itself.
    /// </summary>
    private static bool IsUnder(Transform target, Component? root)
        => root != null && target.IsChildOf(root.transform);

    /// <summary>
    /// The target counts as its own ancestor. The test is an ordinal prefix, so "OxygenMeter (1)"
    /// matches "OxygenMeter".
    /// </summary>
    private static bool HasAncestorNamed(Transform target, string name)
    {
        for (Transform? current = target; current != null; current = current.parent)
        {
            if (current.name.StartsWith(name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stock and written colours of tinted graphics, keyed by instance ID. The Graphic is passed
    /// along on lookups together with its ID.
    /// </summary>
    private static readonly StockRoleInk.StockSnapshots<Graphic> OriginalGraphicColors = new();
    /// <summary>
    /// Resolved scan element component lists, keyed by the element root's instance ID.
    /// </summary>
    private static readonly Dictionary<int, ScanElementComponents> ScanElementComponentCache = new();
    /// <summary>
    /// Stock outline effect colours, keyed by outline instance ID.
    /// </summary>
    private static readonly Dictionary<int, OutlineColorState> OriginalOutlineColors = new();
    /// <summary>
    /// Stock start and end colours per line renderer, keyed by instance ID.
    /// </summary>
    private static readonly Dictionary<int, LineRendererColorState> OriginalLineRendererColors = new();
    /// <summary>
    /// IDs of held snapshots that ReleaseHeldRoundEndColors still has to settle.
    /// </summary>
    private static readonly List<int> HeldGraphicIds = new();
    private static readonly List<int> HeldOutlineIds = new();
    /// <summary>
    /// Scratch lists used inside RestoreAllCapturedColors to carry held entries across the clear;
    /// both end empty.
    /// </summary>
    private static readonly List<StockRoleInk.StockSnapshots<Graphic>.Snapshot> HeldGraphicStates = new();
    private static readonly List<OutlineColorState> HeldOutlineStates = new();
    /// <summary>
    /// Per-transform answers of the path and foreign-part tests, each bounded by PathCacheLimit.
    /// </summary>
    private static readonly Dictionary<int, bool> EladsPathCache = new();
    private static readonly Dictionary<int, bool> OverlayPathCache = new();
    private static readonly Dictionary<int, bool> ForeignPartCache = new();
    /// <summary>
    /// Graphics tinted by role ink, which the panel and palette sweeps must skip.
    /// </summary>
    private static readonly Dictionary<int, Graphic> NamedRoleGraphics = new();
    /// <summary>
    /// Reusable buffer for SweepNamedRoles.
    /// </summary>
    private static readonly List<int> GoneNamedRoleIds = new();

    /// <summary>
    /// Color is the outline's stock effect colour, captured before the first tint.
    /// </summary>
    private sealed class OutlineColorState
    {
        internal Outline? Outline;
        internal Color Color;

        // Set when a round-end page holds this outline; the colour seen at that
        // moment is kept for the release.
        internal bool Held;
        internal Color SeenAtHold;
    }

    /// <summary>
    /// The renderer's stock colours, captured before its first tint.
    /// </summary>
    private sealed class LineRendererColorState
    {
        internal LineRenderer? Renderer;
        internal Color StartColor;
        internal Color EndColor;
    }

    /// <summary>
    /// Root and ChildCount let ResolveScanElementComponents tell a still-valid entry from a reused
    /// ID or a rebuilt element.
    /// </summary>
    private sealed class ScanElementComponents
    {
        internal Transform? Root;
        internal int ChildCount;
        internal float RefreshAt;
        internal Graphic[]? Graphics;
        internal Outline[]? Outlines;

        // Set once every graphic in the element carries its ink. Cached with the
        // rest of the element's components, so a rebuilt element starts fresh.
        internal bool Inked;
        /// <summary>
        /// The element's line renderers, inactive ones included, recoloured accent on every scan
        /// pass.
        /// </summary>
        internal LineRenderer[]? Lines;
    }
}
