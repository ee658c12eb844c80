/*
 * Replaces the game HUD's tip, global-notification and status-effect panels with card lanes that
 * this component builds and paints itself. Install applies one Harmony patch class per lane and
 * subscribes to ownership and theme-package events. Ensure mounts a single instance per HUD and
 * host, kept in the static _instance that every static entry point reads. The patched writers feed
 * OnTip, OnGlobal and OnStatus into a NotificationIntake whose queue is ticked and painted from
 * LateUpdate while the renderer is Engaged. Stock panels are hidden through reference-counted
 * claims registered under one holder id, and a bound theme prefab (IHudNotificationView) replaces
 * the own lanes by replaying the same queue.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIX.Compatibility;

namespace SYVADEX;

/// <summary>
/// The Notifications panel.
///
/// Three lanes of our own cards: tips, global notifications and status effects. The stock
/// panels are suppressed while this renderer owns them. The status lane mirrors the stock
/// PlayerInfo opacity; the tip and global lanes stay opaque.
///
/// A DisplayTip that escapes its CanTipDisplay check is handed to the stock panel and the Tips
/// lane is left owning nothing.
/// </summary>
internal sealed class NotificationRenderer : MonoBehaviour
{
    /// <summary>Holder id under which this renderer owns its stock-panel CanvasGroups.</summary>
    internal const string SuppressionHolder = "syvadex-notifications";

    /// <summary>
    /// Root GameObject created under the centre alert layer; it carries the RectTransform and
    /// CanvasGroup that Initialize reads back.
    /// </summary>
    private const string ObjectName = "ZENRIRIX_NotificationRenderer";
    /// <summary>
    /// The status lane is parented to the edge alert layer, not to the renderer root, so it is
    /// tracked in _statusLaneObject and destroyed separately.
    /// </summary>
    private const string StatusLaneName = "ZENRIRIX_NotificationStatusLane";

    /// <summary>
    /// Tip and global lanes hang from the screen centre with a bottom-left pivot, so their origins
    /// are offsets from the centre; the status lane uses TopLeft for both anchor and pivot.
    /// </summary>
    private static readonly Vector2 CentreAnchor = new(0.5f, 0.5f);
    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 BottomLeft = Vector2.zero;

    // Offsets are px at the 1920x1080 reference along the 2D HUD's top-left Y-down axis
    // (UITheme.md). These reproduce the stock panel positions that the corner map tracks.
    private static readonly Vector2 TipOrigin = new(203f, -259f);
    /// <summary>
    /// Each lane height equals its stacked cards plus gaps: tips 106+4+32+4+32 = 178, globals
    /// 24*3+4*2 = 80, statuses 71+2+16+2+16 = 107.
    /// </summary>
    private static readonly Vector2 TipSize = new(614f, 178f);
    private static readonly Vector2 GlobalOrigin = new(-280f, -304f);
    private static readonly Vector2 GlobalSize = new(580f, 80f);
    private static readonly Vector2 StatusOrigin = new(397f, -156f);
    private static readonly Vector2 StatusSize = new(378f, 107f);

    /// <summary>
    /// Layout of the newest tip card; its body rect runs from 38 px below the top to 6 px above the
    /// bottom, leaving 106-38-6 = 62 px for wrapped text that auto-sizes between 11 and 17.
    /// </summary>
    private static readonly CardLayout TipExpanded = CardLayout.Expanded(
        height: 106f, padding: 10f, headerTop: 6f, headerHeight: 28f, headerFont: 22f,
        bodyTop: 38f, bodyBottom: 6f, bodyFont: 17f, bodyMinFont: 11f);

    /// <summary>
    /// Line layouts have no body: the header row spans the whole card height and HeaderTop stays 0.
    /// </summary>
    private static readonly CardLayout TipStrip = CardLayout.Line(height: 32f, padding: 10f, font: 18f);
    private static readonly CardLayout GlobalRow = CardLayout.Line(height: 24f, padding: 10f, font: 18f);

    private static readonly CardLayout StatusExpanded = CardLayout.Expanded(
        height: 71f, padding: 8f, headerTop: 4f, headerHeight: 24f, headerFont: 20f,
        bodyTop: 30f, bodyBottom: 4f, bodyFont: 15f, bodyMinFont: 10f);

    private static readonly CardLayout StatusStrip = CardLayout.Line(height: 16f, padding: 8f, font: 12f);

    /// <summary>
    /// Vertical space between stacked cards; AddStack adds it after every card's height.
    /// </summary>
    private const float TipGap = 4f;
    private const float GlobalGap = 4f;
    private const float StatusGap = 2f;
    private const float BadgeWidth = 44f; // Room for the +N overflow label.
    private const float BadgeGap = 4f;
    /// <summary>
    /// UpdateLayout re-places the lanes only when the canvas scale ratio moves by more than this,
    /// or when the layout was flagged dirty.
    /// </summary>
    private const float RatioEpsilon = 0.0005f;

    /// <summary>Drops the queued notifications and hides the cards at a session boundary.</summary>
    internal static void ResetForSession()
    {
        // Before Initialize has created the intake there is nothing to reset.
        NotificationRenderer renderer = _instance;
        if (renderer == null || renderer._intake == null)
        {
            return;
        }
        renderer._intake.ResetSession();
        renderer.HideCards();
        // A connect may recreate the prefab the previous context never healed back from.
        renderer._prefab.Replay(
            renderer._theme.Slot.Attachment as IHudNotificationView,
            renderer._intake.Queue, renderer.PlayerInfoTarget());
    }

    /// <summary>
    /// Time source handed to the NotificationQueue created in Initialize; it reads Time.time.
    /// </summary>
    private static readonly System.Func<float> Clock = ReadClock;

    /// <summary>
    /// Parent lookup passed to NotificationSubtree.Contains when OwnsTransform walks upward from a
    /// transform.
    /// </summary>
    private static readonly Func<Transform, Transform> ParentOf = t => t.parent;

    /// <summary>
    /// Index 0 stays null; PaintBadge clamps the overflow to 16, so an overflow of 20 shows "+16".
    /// </summary>
    private static readonly string[] OverflowLabels = BuildOverflowLabels();

    /// <summary>
    /// The one live renderer; EnsureRenderer replaces it, and StandDown, OnDestroy and Teardown
    /// clear it.
    /// </summary>
    private static NotificationRenderer _instance;

    /// <summary>
    /// Install applies the patches once per Harmony instance; a repeat call with the same instance
    /// goes straight to the subscription check.
    /// </summary>
    private static Harmony _patchedBy;
    /// <summary>
    /// Keeps Install from subscribing the static handlers twice; Teardown clears it after
    /// unsubscribing.
    /// </summary>
    private static bool _subscribed;

    // Per lane, not per panel. The tip lane only goes live when both the CanTipDisplay gate and
    // the DisplayTip writer are patched; otherwise Tips stay native.
    private static bool _tipLaneLive;
    /// <summary>
    /// The global lane needs its target method resolved and patched; the status lane needs only its
    /// patch applied.
    /// </summary>
    private static bool _globalLaneLive;
    private static bool _statusLaneLive;
    /// <summary>
    /// Limits the HUDElement-group warning to one log line.
    /// </summary>
    private static bool _hudElementGroupWarned;
    /// <summary>
    /// Bit set of fault sites already reported by LogFaultOnce.
    /// </summary>
    private static FaultSite _faultsLogged;

    /// <summary>
    /// Set when a claim is released after its CanvasGroup was destroyed; the next Apply then
    /// rebuilds this holder's registry entries through PurgeDeadClaims.
    /// </summary>
    private bool _deadClaimReleased;

    internal static void Install(Harmony harmony)
    {
        // A null Harmony skips patching but still lets the event subscription below happen.
        if (harmony != null && _patchedBy != harmony)
        {
            _patchedBy = harmony;

            // Failing here keeps the stock panels.
            TryPatch(harmony, typeof(NotificationHudStartPatch));

            // A null Target means the method was not resolved, so the gate patch is not attempted
            // and the Tips lane cannot go live.
            bool tipGate = NotificationCanTipDisplayPatch.Target != null;
            if (tipGate)
            {
                tipGate = TryPatch(harmony, typeof(NotificationCanTipDisplayPatch));
            }
            else
            {
                WarnMissingTarget("CanTipDisplay(bool, bool, string)", "Tips");
            }
            // DisplayTip is patched whether or not the gate is; the lane goes live only when both
            // succeed.
            bool tip = TryPatch(harmony, typeof(NotificationDisplayTipPatch));
            _tipLaneLive = tipGate && tip;

            bool global = NotificationDisplayGlobalNotificationPatch.Target != null;
            if (global)
            {
                global = TryPatch(harmony, typeof(NotificationDisplayGlobalNotificationPatch));
            }
            else
            {
                WarnMissingTarget("DisplayGlobalNotification(string)", "Announcements");
            }
            _globalLaneLive = global;

            _statusLaneLive = TryPatch(harmony, typeof(NotificationDisplayStatusEffectPatch));
        }
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
        HudThemePackages.Changed += OnThemePackagesChanged;
    }

    /// <summary>Called from UiPlugin.OnDestroy so a Reload Plugins cannot leak components.</summary>
    internal static void Teardown()
    {
        // Handlers are removed first so that no ownership or theme event can remount a renderer
        // during the teardown below.
        if (_subscribed)
        {
            HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
            HudThemePackages.Changed -= OnThemePackagesChanged;
            _subscribed = false;
        }

        NotificationRenderer renderer = _instance;
        _instance = null;
        if (renderer != null)
        {
            // immediate false defers destruction of added CanvasGroups to Unity's end-of-frame
            // Destroy.
            renderer.StandDown(immediate: false);
        }
        // Released again here so claims under the holder are dropped even when no instance was
        // mounted.
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
    }

    /// <summary>Restyle the stock notifications and mount the renderer, if it is not already up.</summary>
    internal static void Ensure(HUDManager hud)
    {
        // Exceptions are swallowed so a failing mount leaves the HUD start path running; only the
        // first is logged.
        try
        {
            EnsureRenderer(hud);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.HudStart, e);
        }
    }

    /// <summary>
    /// True when the transform sits under the renderer root or under the separately parented status
    /// lane.
    /// </summary>
    internal static bool OwnsTransform(Transform transform)
    {
        NotificationRenderer renderer = _instance;
        if (renderer == null || transform == null)
        {
            return false;
        }
        GameObject statusLane = renderer._statusLaneObject;
        Transform statusRoot = statusLane != null ? statusLane.transform : null;
        return NotificationSubtree.Contains(transform, renderer.transform, statusRoot, ParentOf);
    }

    /// <summary>
    /// Non-null only while Paint is mirroring PlayerInfo onto the own status lane, which stops once
    /// a theme prefab draws the notifications.
    /// </summary>
    internal static CanvasGroup MirroredStatusLaneGroup
    {
        get
        {
            NotificationRenderer renderer = _instance;
            if (renderer == null || renderer._statusLane == null || !renderer._statusMirrored)
            {
                return null;
            }
            return renderer._statusLane.Group;
        }
    }

    /// <summary>
    /// When a theme prefab is bound, this is the CanvasGroup on its child named "Statuses";
    /// otherwise, or if that child is absent, null.
    /// </summary>
    internal static CanvasGroup OpacityStatusLane
    {
        get
        {
            NotificationRenderer renderer = _instance;
            if (renderer == null || !renderer._prefab.Bound)
            {
                return null;
            }
            Transform prefab = GameplayHudHost.PrefabInstance(HudSurface.Notifications);
            Transform statuses = prefab != null ? prefab.Find("Statuses") : null;
            if (statuses == null)
            {
                return null;
            }
            return statuses.GetComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Forwards each CanTipDisplay outcome to the intake, which pairs it with the DisplayTip call
    /// that follows.
    /// </summary>
    internal static void ObserveTipPolicy(bool accepted)
    {
        NotificationRenderer renderer = _instance;
        if (renderer != null && renderer._intake != null)
        {
            renderer._intake.ObserveTipPolicy(accepted);
        }
    }

    internal static void OnTip(string header, string body, bool isWarning, bool originalRan)
    {
        NotificationRenderer renderer = _instance;
        if (renderer == null || renderer._intake == null)
        {
            return;
        }
        try
        {
            NotificationIntake<GameObject> intake = renderer._intake;
            // If OnTip raises the unobserved count, a DisplayTip arrived without a matching
            // CanTipDisplay observation; the tip lane is then switched off until Install runs with
            // a different Harmony instance.
            int unobserved = intake.UnobservedTipCount;
            intake.OnTip(header, body, isWarning, originalRan);
            if (intake.UnobservedTipCount != unobserved && _tipLaneLive)
            {
                _tipLaneLive = false;
                intake.TipLaneLive = false;
                // Logged only on the transition, because _tipLaneLive is already false on later
                // unobserved tips.
                UiPlugin.Log?.LogWarning("[SYVADEX] HUDManager.DisplayTip ran without its CanTipDisplay " +
                    "check being observed; Tips stay on the stock panel while SYVADEX owns Notifications.");
            }
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Writer, e);
        }
    }

    /// <summary>
    /// Global notifications enter the intake's queue; Paint shows them on the next engaged frame.
    /// </summary>
    internal static void OnGlobal(string text)
    {
        NotificationRenderer renderer = _instance;
        if (renderer == null || renderer._intake == null)
        {
            return;
        }
        try
        {
            renderer._intake.OnGlobal(text);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Writer, e);
        }
    }

    /// <summary>
    /// Status-effect texts take the same path as globals into the status lane.
    /// </summary>
    internal static void OnStatus(string text)
    {
        NotificationRenderer renderer = _instance;
        if (renderer == null || renderer._intake == null)
        {
            return;
        }
        try
        {
            renderer._intake.OnStatus(text);
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Writer, e);
        }
    }

    private static void EnsureRenderer(HUDManager hud)
    {
        if (hud == null)
        {
            return;
        }

        // The shared HUD surface that holds the centre and edge alert layers.
        GameplayHudHost host = GameplayHudHost.Ensure(hud);
        // Both alert layers are required: the root and its lanes go under the centre layer and the
        // status lane under the edge layer.
        if (host == null || host.CenterAlertLayer == null || host.EdgeAlertLayer == null)
        {
            return;
        }

        NotificationRenderer existing = _instance;
        if (existing != null)
        {
            // A new HUD invalidates everything this instance captured: the CanvasGroups it
            // claimed are about to be destroyed with the previous canvas.
            if (existing._host == host && existing._hud == hud)
            {
                existing.Apply();
                return;
            }
            // immediate true destroys the old instance's added CanvasGroups now rather than at the
            // end of the frame.
            existing.StandDown(immediate: true);
        }

        GameObject kept = new(ObjectName, typeof(RectTransform), typeof(CanvasGroup));
        kept.transform.SetParent(host.CenterAlertLayer, false);
        // Initialize runs right after AddComponent, so LateUpdate finds _intake already set.
        _instance = kept.AddComponent<NotificationRenderer>();
        _instance.Initialize(host, hud);
    }

    /// <summary>
    /// Returns false and logs the exception message instead of throwing, so one failing patch
    /// leaves the other lanes to be patched.
    /// </summary>
    private static bool TryPatch(Harmony harmony, Type patch)
    {
        try
        {
            harmony.PatchAll(patch);
            return true;
        }
        catch (Exception e)
        {
            UiPlugin.Log?.LogWarning($"[SYVADEX] Notification patch {patch.Name} was not applied: {e.Message}");
            return false;
        }
    }

    private static void WarnMissingTarget(string method, string lane)
    {
        UiPlugin.Log?.LogWarning($"[SYVADEX] HUDManager.{method} was not found; {lane} stay on " +
            "the stock panel while SYVADEX owns Notifications.");
    }

    /// <summary>
    /// Left unsuppressed rather than fought over: HUDManager lerps every HUDElement group each
    /// frame, so a claim on one would be undone.
    /// </summary>
    private static void WarnHudElementGroupOnce(GameObject target)
    {
        if (_hudElementGroupWarned)
        {
            return;
        }
        _hudElementGroupWarned = true;
        UiPlugin.Log?.LogWarning($"[SYVADEX] Notification renderer left '{target.name}' " +
            "unsuppressed: its CanvasGroup is a vanilla HUDElement group, which HUDManager lerps " +
            "every frame.");
    }

    [Flags]
    private enum FaultSite
    {
        HudStart = 1 << 0,
        Writer = 1 << 1,
        Ownership = 1 << 2,
        Frame = 1 << 4,
        Theme = 1 << 5,
    }

    /// <summary>
    /// Each FaultSite bit is logged the first time only; later failures at that site are dropped
    /// silently.
    /// </summary>
    private static void LogFaultOnce(FaultSite site, Exception e)
    {
        if ((_faultsLogged & site) != 0)
        {
            return;
        }
        _faultsLogged |= site;
        UiPlugin.Log?.LogWarning(
            $"[SYVADEX] Notification renderer {site} refresh threw; further failures there are " +
            $"not reported: {e}");
    }

    /// <summary>
    /// Raised when HUD surface ownership changes; refreshes an engaged renderer or mounts one if
    /// coverage is active.
    /// </summary>
    private static void OnOwnershipChanged()
    {
        try
        {
            NotificationRenderer renderer = _instance;
            if (renderer != null)
            {
                // Dropping ownership hands the claimed panels back in this frame rather than on
                // some later unrelated event.
                if (renderer.Engaged)
                {
                    renderer.Apply();
                }
                return;
            }

            // Coverage is on but the renderer is not mounted yet.
            HUDManager hud = HUDManager.Instance;
            // Mounting needs a live HUDManager and the notification queue coverage switched on.
            if (hud != null && StatusTextCoverageGate.NotificationQueueActive)
            {
                EnsureRenderer(hud);
            }
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Ownership, e);
        }
    }

    /// <summary>
    /// A package change may swap the theme attachment, so the binding is synced before Apply
    /// decides between prefab replay and own lanes.
    /// </summary>
    private static void OnThemePackagesChanged()
    {
        try
        {
            NotificationRenderer renderer = _instance;
            if (renderer == null)
            {
                return;
            }
            renderer._theme.SyncIfBound();
            if (renderer.Engaged)
            {
                renderer.Apply();
            }
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Theme, e);
        }
    }

    private static float ReadClock()
    {
        return Time.time;
    }

    /// <summary>
    /// Builds "+1" to "+16" once so the per-frame badge never formats a string.
    /// </summary>
    private static string[] BuildOverflowLabels()
    {
        string[] labels = new string[17];
        for (int i = 1; i < labels.Length; i++)
        {
            labels[i] = "+" + i;
        }
        return labels;
    }

    /// <summary>
    /// One entry per claimed stock panel, each with a reference count; FindClaim matches targets by
    /// reference.
    /// </summary>
    private readonly List<StockClaim> _stockClaims = new(3);
    /// <summary>
    /// CanvasGroups this renderer added and no longer needs; destroyed in LateUpdate or at shutdown
    /// unless some holder suppresses them again.
    /// </summary>
    private readonly List<CanvasGroup> _doomedGroups = new(3);
    private readonly List<Graphic> _graphicBuffer = new(8);
    private readonly List<Graphic> _handBackGraphics = new(8);
    /// <summary>
    /// Reallocated only when the graphic count changes, and cleared after each hand-back so it
    /// holds no references between calls.
    /// </summary>
    private object[] _handBackScope = Array.Empty<object>();
    private readonly NotificationThemeBinding _theme =
        new(HudSurface.Notifications);
    private readonly NotificationPrefabReplay _prefab = new(0.25f);
    /// <summary>
    /// Passed by reference to HudOpacity while the status lane mirrors PlayerInfo.
    /// </summary>
    private float _statusFactor = 1f;
    /// <summary>
    /// Compared with queue.Version to skip card repaints; -1 forces the first Paint to repaint.
    /// </summary>
    private int _paintedVersion = -1;
    private bool _repaint = true;
    /// <summary>
    /// Set by GameplayHudHost.LayoutChanged so the next UpdateLayout re-places lanes even if the
    /// ratio is unchanged.
    /// </summary>
    private bool _layoutDirty = true;
    private float _ratio = 1f;
    private GameplayHudHost _host;
    private HUDManager _hud;
    private Canvas _canvas;
    private NotificationIntake<GameObject> _intake;
    private LaneView _tipLane;
    private LaneView _globalLane;
    private LaneView _statusLane;
    private GameObject _statusLaneObject;
    /// <summary>
    /// True between BeginMirroring and EndMirroring, so each is called once per transition.
    /// </summary>
    private bool _statusMirrored;
    /// <summary>
    /// False after a prefab unbinds, forcing RestyleBare before the own lanes paint again.
    /// </summary>
    private bool _styledBare;
    /// <summary>
    /// Cards still visible keep the renderer Engaged, so they keep fading and ticking after
    /// coverage and ownership end.
    /// </summary>
    private bool _anyShown;

    private bool Engaged
    {
        // LateUpdate runs Apply only while this holds; a null intake means Initialize has not run
        // or shutdown has begun.
        get { return _intake != null && (StatusTextCoverageGate.NotificationQueueActive || _intake.Owned || _anyShown); }
    }

    private GameObject TipPanel
    {
        // Null while the lane is not live, so the theme binding never touches a stock panel this
        // renderer does not own.
        get { return _tipLaneLive ? ObjectOf(_hud.tipsPanelAnimator) : null; }
    }

    private GameObject GlobalPanel
    {
        get { return _globalLaneLive ? ObjectOf(_hud.globalNotificationAnimator) : null; }
    }

    private GameObject StatusPanel
    {
        get { return _statusLaneLive ? ObjectOf(_hud.statusEffectAnimator) : null; }
    }

    private void Initialize(GameplayHudHost host, HUDManager hud)
    {
        _host = host;
        _hud = hud;
        // Captured for UpdateLayout, which reads the reference scale ratio from this canvas.
        _canvas = host.SourceCanvas;

        RectTransform root = GetComponent<RectTransform>();
        VanillaHudCanvasHost.Stretch(root);

        // The root's own group never takes input or blocks raycasts.
        CanvasGroup ownGroup = GetComponent<CanvasGroup>();
        ownGroup.interactable = false;
        ownGroup.blocksRaycasts = false;

        // The claim callbacks let the intake hide, release and hand back stock panels without
        // knowing about CanvasGroups.
        _intake = new NotificationIntake<GameObject>(new NotificationQueue(NotificationDurations.Vanilla, Clock),
            new NotificationStockClaims<GameObject>(SuppressStock, ReleaseStock, HandBackStock));
        _intake.TipLaneLive = _tipLaneLive;

        // Lanes must exist before Apply paints them; LayoutChanged is subscribed before the first
        // Apply so no layout change is missed.
        Build(root, host.EdgeAlertLayer, hud);
        GameplayHudHost.LayoutChanged += OnLayoutChanged;
        Apply();
    }

    private void LateUpdate()
    {
        if (_intake == null)
        {
            return;
        }
        // Doomed groups are destroyed every frame, even when not engaged, so a released panel does
        // not keep the added component.
        if (_doomedGroups.Count > 0)
        {
            DestroyDoomedGroups(immediate: true);
        }
        if (!Engaged)
        {
            return;
        }
        try
        {
            Apply();
        }
        catch (Exception e)
        {
            LogFaultOnce(FaultSite.Frame, e);
        }
    }

    private void OnDestroy()
    {
        // If a newer instance already took _instance, the holder's registry claims belong to it
        // and must not be released here.
        bool superseded = _instance != null && _instance != this;
        if (_instance == this)
        {
            _instance = null;
        }
        GameplayHudHost.LayoutChanged -= OnLayoutChanged;
        _theme.Release();
        ShutdownIntake(immediate: false);
        if (!superseded)
        {
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }
        // The status lane is not a child of this object, so it would outlive it otherwise.
        DestroyStatusLane();
    }

    private void StandDown(bool immediate)
    {
        // Cleared first so static entry points stop routing to an instance that is going away.
        if (_instance == this)
        {
            _instance = null;
        }
        GameplayHudHost.LayoutChanged -= OnLayoutChanged;
        _theme.Release();
        ShutdownIntake(immediate);
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        // The registry was just cleared for the holder, so a pending purge has nothing left to
        // rebuild.
        _deadClaimReleased = false;
        // Disabled at once so LateUpdate does not run again before the deferred Destroy takes
        // effect.
        enabled = false;
        DestroyStatusLane();
        Destroy(gameObject);
    }

    private void ShutdownIntake(bool immediate)
    {
        if (_intake != null)
        {
            _intake.Shutdown();
        }
        DestroyDoomedGroups(immediate);
    }

    /// <summary>
    /// The field is cleared before destroying so a second call does nothing.
    /// </summary>
    private void DestroyStatusLane()
    {
        GameObject lane = _statusLaneObject;
        _statusLaneObject = null;
        if (lane != null)
        {
            Destroy(lane);
        }
    }

    private void OnLayoutChanged()
    {
        _layoutDirty = true;
    }

    /// <summary>
    /// Order matters: the theme binding runs first and may change claims, dead claims are purged,
    /// suppression is reasserted, and the queue is ticked before Paint reads it.
    /// </summary>
    private void Apply()
    {
        if (_hud == null)
        {
            return;
        }

        bool coverageOn = StatusTextCoverageGate.NotificationQueueActive;
        _theme.Apply(coverageOn, transform, _intake,
            TipPanel, GlobalPanel, StatusPanel);
        if (_deadClaimReleased)
        {
            PurgeDeadClaims();
        }
        ReassertSuppression();
        _intake.Queue.Tick();
        Paint();
    }

    /// <summary>
    /// Claims are reference-counted per target: a second claim on the same panel only bumps the
    /// count.
    /// </summary>
    private void SuppressStock(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        int index = FindClaim(target);
        if (index >= 0)
        {
            _stockClaims[index].Count++;
            return;
        }

        CanvasGroup group = target.GetComponent<CanvasGroup>();
        bool created;
        if (group != null)
        {
            // HUDManager lerps every HUDElement group each frame, so a suppression there would be
            // undone; the panel is left visible.
            if (IsHudElementGroup(group))
            {
                // HUDManager lerps every HUDElement group each frame, so a claim on one would
                // be undone.
                WarnHudElementGroupOnce(target);
                return;
            }
            // A group still queued for destruction was added by this renderer earlier; taking it
            // back out of the list keeps it alive and marks it as ours.
            created = _doomedGroups.Remove(group);
        }
        else
        {
            group = target.AddComponent<CanvasGroup>();
            created = true;
        }
        HudSuppressionRegistry.Suppress(group, SuppressionHolder);
        _stockClaims.Add(new StockClaim(target, group, created));
    }

    /// <summary>
    /// Unknown targets are ignored, so an unmatched release is harmless.
    /// </summary>
    private void ReleaseStock(GameObject target)
    {
        int index = FindClaim(target);
        if (index < 0)
        {
            return;
        }
        StockClaim claim = _stockClaims[index];
        // The claim stays in force until its count reaches zero; a count of 2 needs two releases.
        if (--claim.Count > 0)
        {
            return;
        }
        _stockClaims.RemoveAt(index);

        CanvasGroup group = claim.Group;
        if (group == null)
        {
            // Its panel was destroyed mid-delivery; PurgeDeadClaims rebuilds the registry's
            // view of this holder on the next Apply.
            _deadClaimReleased = true;
            return;
        }
        HudSuppressionRegistry.Release(group, SuppressionHolder);
        // Only groups this renderer added, and that no other holder still suppresses, are queued
        // for destruction.
        if (claim.Added && !HudSuppressionRegistry.IsSuppressed(group))
        {
            _doomedGroups.Add(group);
        }
    }

    /// <summary>
    /// Re-suppresses any claimed group whose alpha was written back by someone else.
    /// </summary>
    private void ReassertSuppression()
    {
        // Any non-zero alpha on a claimed group means another writer restored it, so suppression
        // is applied again each Apply.
        for (int i = 0; i < _stockClaims.Count; i++)
        {
            CanvasGroup group = _stockClaims[i].Group;
            if (group != null && group.alpha != 0f)
            {
                HudSuppressionRegistry.Suppress(group, SuppressionHolder);
            }
        }
    }

    /// <summary>
    /// The registry is cleared for this holder and rebuilt from the claims whose groups still
    /// exist, dropping the destroyed ones.
    /// </summary>
    private void PurgeDeadClaims()
    {
        _deadClaimReleased = false;
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        for (int i = 0; i < _stockClaims.Count; i++)
        {
            CanvasGroup group = _stockClaims[i].Group;
            if (group != null)
            {
                HudSuppressionRegistry.Suppress(group, SuppressionHolder);
            }
        }
    }

    /// <summary>
    /// Gathers every Graphic, inactive ones included, under the handed-back panels into one object
    /// array and passes it with the restore action to StockHudHandback.
    /// </summary>
    private void HandBackStock(object[] handedBack, Action restore)
    {
        _handBackGraphics.Clear();
        for (int i = 0; i < handedBack.Length; i++)
        {
            GameObject target = handedBack[i] as GameObject;
            if (target == null)
            {
                continue;
            }
            // GetComponentsInChildren fills the shared buffer, replacing its previous contents on
            // each target.
            target.GetComponentsInChildren(true, _graphicBuffer);
            for (int g = 0; g < _graphicBuffer.Count; g++)
            {
                _handBackGraphics.Add(_graphicBuffer[g]);
            }
        }
        _graphicBuffer.Clear();

        int count = _handBackGraphics.Count;
        if (_handBackScope.Length != count)
        {
            _handBackScope = new object[count];
        }
        for (int i = 0; i < count; i++)
        {
            _handBackScope[i] = _handBackGraphics[i];
        }
        _handBackGraphics.Clear();

        try
        {
            StockHudHandback.HandBack(_handBackScope, restore);
        }
        finally
        {
            Array.Clear(_handBackScope, 0, _handBackScope.Length);
        }
    }

    /// <summary>
    /// Groups suppressed again by some holder are skipped, but the list is cleared either way, so
    /// skipped groups are no longer tracked.
    /// </summary>
    private void DestroyDoomedGroups(bool immediate)
    {
        for (int i = 0; i < _doomedGroups.Count; i++)
        {
            CanvasGroup group = _doomedGroups[i];
            if (group == null || HudSuppressionRegistry.IsSuppressed(group))
            {
                continue;
            }
            if (immediate)
            {
                DestroyImmediate(group);
            }
            else
            {
                Destroy(group);
            }
        }
        _doomedGroups.Clear();
    }

    private int FindClaim(GameObject target)
    {
        for (int i = 0; i < _stockClaims.Count; i++)
        {
            if (ReferenceEquals(_stockClaims[i].Target, target))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Compares by reference against every HUDElement's canvasGroup on the current HUD; no HUD or
    /// no elements means false.
    /// </summary>
    private bool IsHudElementGroup(CanvasGroup group)
    {
        HUDElement[] elements = _hud != null ? _hud.HUDElements : null;
        if (elements == null)
        {
            return false;
        }
        for (int i = 0; i < elements.Length; i++)
        {
            HUDElement element = elements[i];
            if (element != null && ReferenceEquals(element.canvasGroup, group))
            {
                return true;
            }
        }
        return false;
    }

    private static GameObject ObjectOf(Component component)
    {
        return component != null ? component.gameObject : null;
    }

    private void Paint()
    {
        NotificationQueue queue = _intake.Queue;
        IHudNotificationView hudView = _theme.Slot.Attachment as IHudNotificationView;
        // A theme attachment implementing IHudNotificationView takes over all three lanes.
        if (hudView != null)
        {
            // A theme prefab draws the notifications; our own lanes stay hidden.
            HideLane(_tipLane);
            HideLane(_globalLane);
            HideLane(_statusLane);
            if (_statusMirrored)
            {
                _statusMirrored = false;
                // Mirroring ends when the prefab takes over so the own status lane's group is no
                // longer tied to PlayerInfo.
                HudOpacity.EndMirroring(_hud != null ? _hud.PlayerInfo : null, ref _statusFactor);
            }
            // The prefab reports whether anything is still shown, which keeps the renderer
            // Engaged.
            _anyShown = _prefab.Replay(hudView, queue, PlayerInfoTarget());
            return;
        }
        // The prefab was bound on an earlier frame but the theme no longer provides one: replaying
        // null unbinds it, and the own lanes are restyled and fully repainted.
        if (_prefab.Bound)
        {
            _prefab.Replay(null, queue, 1f);
            _styledBare = false;
            _repaint = true;
        }
        if (!_styledBare)
        {
            RestyleBare();
        }

        UpdateLayout();
        // Cards repaint their text only when forced or when the queue changed; alpha is still set
        // every frame.
        bool repaint = _repaint || queue.Version != _paintedVersion;
        _repaint = false;
        _paintedVersion = queue.Version;
        float now = queue.Now;

        // The tip and global lanes stay fully opaque; only the status lane mirrors PlayerInfo.
        bool shown = PaintLane(_globalLane, queue, now, repaint);
        shown |= PaintLane(_tipLane, queue, now, repaint);
        shown |= PaintLane(_statusLane, queue, now, repaint);
        _anyShown = shown;

        SetAlpha(_tipLane.Group, 1f);
        SetAlpha(_globalLane.Group, 1f);
        // Mirroring starts on the first own-lane Paint and again after each prefab period.
        if (!_statusMirrored)
        {
            _statusMirrored = true;
            HudOpacity.BeginMirroring(_statusLane.Group, _hud.PlayerInfo, ref _statusFactor);
        }
        SetAlpha(_statusLane.Group, PlayerInfoAlpha());
    }

    /// <summary>
    /// Cards below the visible count are hidden; with 2 visible and 3 cards, cards 0 and 1 show and
    /// card 2 hides.
    /// </summary>
    private bool PaintLane(LaneView lane, NotificationQueue queue, float now, bool repaint)
    {
        NotificationLane id = lane.Lane;
        int visible = queue.VisibleCount(id);
        lane.SetShown(visible > 0);

        CardView[] cards = lane.Cards;
        for (int i = 0; i < cards.Length; i++)
        {
            CardView card = cards[i];
            if (i >= visible)
            {
                card.SetShown(false);
                continue;
            }
            NotificationEntry entry = queue.GetVisible(id, i);
            if (repaint)
            {
                // Only the newest card carries the overflow count; the others pass 0.
                card.Paint(entry, i == 0 ? queue.Overflow(id) : 0);
            }
            card.SetShown(true);
            // Alpha comes from the theme rules with the entry's timing, so cards fade even on
            // frames without a repaint.
            card.SetAlpha(NotificationThemeRules.Alpha(id, entry, now, 0f, 0f));
        }
        return visible > 0;
    }

    /// <summary>
    /// The statuses lane's alpha, mirrored from the stock PlayerInfo element.
    /// </summary>
    private float PlayerInfoAlpha()
    {
        // Read back each Paint and written with SetAlpha, which yields to any other suppression
        // holder.
        return HudHideHolds.MirroredStockAlpha(_hud.PlayerInfo);
    }

    /// <summary>
    /// Target opacity handed to the prefab replay: the intended PlayerInfo alpha passed through
    /// HudOpacity.
    /// </summary>
    private float PlayerInfoTarget()
    {
        return HudOpacity.Apply(VanillaHudElementAlpha.Intended(_hud != null ? _hud.PlayerInfo : null, 1f));
    }

    /// <summary>
    /// Restyles every card and forces the next PaintLane pass to repaint.
    /// </summary>
    private void RestyleBare()
    {
        _styledBare = true;
        _tipLane.RestyleBare();
        _globalLane.RestyleBare();
        _statusLane.RestyleBare();
        _repaint = true;
    }

    private void UpdateLayout()
    {
        // Lanes are scaled and their origins multiplied by this ratio; at 0.5 the tip lane is
        // scaled by 0.5 and placed at (101.5, -129.5).
        float ratio = VanillaHudCanvasHost.ReferenceScaleRatio(_canvas);
        if (!_layoutDirty && Mathf.Abs(ratio - _ratio) <= RatioEpsilon)
        {
            return;
        }
        _layoutDirty = false;
        _ratio = ratio;
        _tipLane.Place(ratio);
        _globalLane.Place(ratio);
        _statusLane.Place(ratio);
        // The theme slot is refreshed after the lanes move so it follows the new placement.
        _theme.Slot.Refresh();
    }

    private void HideCards()
    {
        HideLane(_tipLane);
        HideLane(_globalLane);
        HideLane(_statusLane);
        _anyShown = false;
        // The next Paint repaints every card, since hidden cards may hold stale text.
        _repaint = true;
    }

    private static void HideLane(LaneView lane)
    {
        // Null-safe because Paint, ResetForSession and HideCards may run with a lane not built.
        if (lane == null)
        {
            return;
        }
        for (int i = 0; i < lane.Cards.Length; i++)
        {
            lane.Cards[i].SetShown(false);
        }
        lane.SetShown(false);
    }

    // Another holder's suppression wins until it releases.
    private static void SetAlpha(CanvasGroup group, float alpha)
    {
        // Also skips redundant writes when the alpha is already equal.
        if (group.alpha == alpha || HudSuppressionRegistry.IsSuppressed(group))
        {
            return;
        }
        group.alpha = alpha;
    }

    private void Build(RectTransform root, RectTransform edgeLayer, HUDManager hud)
    {
        // Fonts are taken from the matching stock text where it has one, otherwise from this
        // fallback.
        TMP_FontAsset fallback = FallbackFont(hud);

        _globalLane = CreateLane(root, "GlobalLane", NotificationLane.Global,
            CentreAnchor, BottomLeft, GlobalOrigin, GlobalSize);
        TMP_FontAsset globalFont = FontOf(hud.globalNotificationText, fallback);
        AddStack(_globalLane, GlobalRow, GlobalRow, GlobalGap, fromBottom: true, globalFont, globalFont);

        _tipLane = CreateLane(root, "TipLane", NotificationLane.Tip,
            CentreAnchor, BottomLeft, TipOrigin, TipSize);
        AddStack(_tipLane, TipExpanded, TipStrip, TipGap, fromBottom: true,
            FontOf(hud.tipsPanelHeader, fallback), FontOf(hud.tipsPanelBody, fallback));

        // The status lane goes under the edge layer so it keeps the stock top-left position.
        _statusLane = CreateLane(edgeLayer, StatusLaneName, NotificationLane.Status,
            TopLeft, TopLeft, StatusOrigin, StatusSize);
        _statusLaneObject = _statusLane.Rect.gameObject;
        TMP_FontAsset statusFont = FontOf(hud.statusEffectText, fallback);
        AddStack(_statusLane, StatusExpanded, StatusStrip, StatusGap, fromBottom: false,
            statusFont, statusFont);

        // Every lane and card starts hidden; the first Paint shows what the queue holds.
        HideCards();
    }

    private static LaneView CreateLane(Transform parent, string name, NotificationLane lane,
                                       Vector2 anchor, Vector2 pivot, Vector2 origin, Vector2 size)
    {
        RectTransform rect = CreateRect(parent, name);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        // LaneView adds the lane's CanvasGroup; Place later sets scale and position from the
        // origin.
        return new LaneView(lane, rect, origin);
    }

    // Tip and global lanes grow upwards from their bottom edge; the status lane grows downwards
    // from its top edge (newest nearest the anchor either way).
    private static void AddStack(LaneView lane, CardLayout newest, CardLayout older, float gap,
                                 bool fromBottom, TMP_FontAsset headerFont, TMP_FontAsset bodyFont)
    {
        // Offsets stack card heights and gaps: for tips the cards sit at 0, 110 and 146 px from
        // the bottom edge.
        float offset = 0f;
        for (int i = 0; i < lane.Cards.Length; i++)
        {
            CardLayout layout = i == 0 ? newest : older;
            lane.Cards[i] = new CardView(lane.Rect, lane.Lane, layout, fromBottom, offset,
                headerFont, bodyFont, badge: i == 0);
            offset += layout.Height + gap;
        }
    }

    private static TMP_FontAsset FontOf(TMP_Text stock, TMP_FontAsset fallback)
    {
        // A stock text with no font also falls back.
        return stock != null && stock.font != null ? stock.font : fallback;
    }

    private static TMP_FontAsset FallbackFont(HUDManager hud)
    {
        // Clock number first, then weight counter; the result may be null, in which case
        // CreateText keeps its default font.
        if (hud.clockNumber != null && hud.clockNumber.font != null)
        {
            return hud.clockNumber.font;
        }
        return hud.weightCounter != null ? hud.weightCounter.font : null;
    }

    /// <summary>
    /// New rects start centred; callers then set their own anchors.
    /// </summary>
    private static RectTransform CreateRect(Transform parent, string name)
    {
        GameObject target = new(name, typeof(RectTransform));
        target.transform.SetParent(parent, false);
        RectTransform rect = target.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        return rect;
    }

    /// <summary>
    /// Wrapping text auto-sizes within the limits RestyleBare sets; non-wrapping text is held to
    /// one line, and both end in an ellipsis on overflow.
    /// </summary>
    private static TextMeshProUGUI CreateText(Transform parent, string name, TMP_FontAsset font,
                                              TextAlignmentOptions alignment, bool wrap)
    {
        GameObject target = CreateRect(parent, name).gameObject;
        TextMeshProUGUI text = target.AddComponent<TextMeshProUGUI>();
        text.text = string.Empty;
        text.alignment = alignment;
        text.enableWordWrapping = wrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        if (wrap)
        {
            text.enableAutoSizing = true;
        }
        else
        {
            text.maxVisibleLines = 1;
        }
        text.raycastTarget = false;
        if (font != null)
        {
            text.font = font;
        }
        return text;
    }

    /// <summary>
    /// Card and lane groups never take input or block raycasts.
    /// </summary>
    private static CanvasGroup AddGroup(GameObject target)
    {
        CanvasGroup group = target.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;
        return group;
    }

    /// <summary>
    /// Fills the parent minus the given insets; the body rect uses it to sit between padding,
    /// bodyTop and bodyBottom.
    /// </summary>
    private static void Stretch(RectTransform rect, float left, float bottom, float right, float top)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Pins a row of the given height `top` below the parent's top; the tip header with top 6 and
    /// height 28 gets offsets -34 and -6.
    /// </summary>
    private static void SetRow(RectTransform rect, float left, float right, float top, float height)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1f);
        rect.offsetMin = new Vector2(left, -(top + height));
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Plain layout record; Line leaves HeaderTop 0 and HasBody false, Expanded sets HasBody so the
    /// card gets a body text.
    /// </summary>
    private sealed class CardLayout
    {
        internal float Height;
        internal float Padding;
        internal float HeaderTop;
        internal float HeaderHeight;
        internal float HeaderFont;
        internal bool HasBody;
        internal float BodyTop;
        internal float BodyBottom;
        internal float BodyFont;
        internal float BodyMinFont;

        internal static CardLayout Line(float height, float padding, float font)
        {
            return new CardLayout
            {
                Height = height,
                Padding = padding,
                HeaderHeight = height,
                HeaderFont = font,
            };
        }

        internal static CardLayout Expanded(float height, float padding, float headerTop,
                                            float headerHeight, float headerFont, float bodyTop,
                                            float bodyBottom, float bodyFont, float bodyMinFont)
        {
            return new CardLayout
            {
                Height = height,
                Padding = padding,
                HeaderTop = headerTop,
                HeaderHeight = headerHeight,
                HeaderFont = headerFont,
                HasBody = true,
                BodyTop = bodyTop,
                BodyBottom = bodyBottom,
                BodyFont = bodyFont,
                BodyMinFont = bodyMinFont,
            };
        }
    }

    /// <summary>
    /// One lane rect with its CanvasGroup and a fixed stack of three cards filled by AddStack.
    /// </summary>
    private sealed class LaneView
    {
        internal readonly NotificationLane Lane;
        internal readonly RectTransform Rect;
        internal readonly CanvasGroup Group;
        private readonly Vector2 _origin;
        internal readonly CardView[] Cards = new CardView[3];
        /// <summary>
        /// Starts true to match the active GameObject, so the first SetShown(false) in HideCards
        /// really deactivates it.
        /// </summary>
        private bool _shown = true;

        internal LaneView(NotificationLane lane, RectTransform rect, Vector2 origin)
        {
            Lane = lane;
            Rect = rect;
            _origin = origin;
            Group = AddGroup(rect.gameObject);
        }

        internal void Place(float ratio)
        {
            // Scaling the lane rect scales every card inside it, so card sizes stay in reference
            // pixels.
            Rect.localScale = new Vector3(ratio, ratio, 1f);
            Rect.anchoredPosition = _origin * ratio;
        }

        internal void RestyleBare()
        {
            for (int i = 0; i < Cards.Length; i++)
            {
                Cards[i].RestyleBare();
            }
        }

        // Inactive lanes cost nothing.
        internal void SetShown(bool shown)
        {
            if (shown == _shown)
            {
                return;
            }
            _shown = shown;
            Rect.gameObject.SetActive(shown);
        }
    }

    /// <summary>
    /// One card: header row, optional wrapped body and, on the newest card, an overflow badge.
    /// </summary>
    private sealed class CardView
    {
        private readonly RectTransform _rect;
        private readonly GameObject _object;
        private readonly CanvasGroup _group;
        private readonly CardLayout _layout;
        private readonly TextMeshProUGUI _header;
        private readonly TextMeshProUGUI _body;
        private readonly TextMeshProUGUI _badge;
        private readonly GameObject _badgeObject;
        private readonly NotificationLane _lane;
        private string _bodySource;
        private string _badgeLabel;
        private bool _badgeShown;
        // The inputs of the last header line; it is rebuilt only when they change.
        private string _lineHeader;
        private string _lineBody;
        private NotificationTier _lineTier;
        private bool _shown = true;
        /// <summary>
        /// Starts true so the first Paint writes all texts.
        /// </summary>
        private bool _dirty = true;

        internal CardView(RectTransform lane, NotificationLane laneId, CardLayout layout,
                          bool fromBottom, float offset, TMP_FontAsset headerFont,
                          TMP_FontAsset bodyFont, bool badge)
        {
            _lane = laneId;
            _layout = layout;
            _rect = CreateRect(lane, "Card");
            // Edge 0 pins the card to the lane's bottom, 1 to its top; the sign of the offset
            // follows so cards grow away from that edge.
            float edge = fromBottom ? 0f : 1f;
            _rect.anchorMin = new Vector2(0f, edge);
            _rect.anchorMax = new Vector2(1f, edge);
            _rect.pivot = new Vector2(0.5f, edge);
            _rect.anchoredPosition = new Vector2(0f, fromBottom ? offset : -offset);
            _rect.sizeDelta = new Vector2(0f, layout.Height);
            _object = _rect.gameObject;
            _group = AddGroup(_object);

            _header = CreateText(_rect, "Header", headerFont, TextAlignmentOptions.MidlineLeft,
                wrap: false);
            SetRow(_header.rectTransform, layout.Padding, layout.Padding, layout.HeaderTop,
                layout.HeaderHeight);

            if (layout.HasBody)
            {
                // Single-line layouts carry no body and paint one row.
                _body = CreateText(_rect, "Body", bodyFont, TextAlignmentOptions.TopLeft,
                    wrap: true);
                Stretch(_body.rectTransform, layout.Padding, layout.BodyBottom,
                    layout.Padding, layout.BodyTop);
            }

            // Only the newest card gets a badge; other cards keep _badge null and skip PaintBadge.
            if (!badge)
            {
                return;
            }

            _badge = CreateText(_rect, "Badge", headerFont, TextAlignmentOptions.MidlineRight,
                wrap: false);
            RectTransform badgeRect = _badge.rectTransform;
            badgeRect.anchorMin = Vector2.one;
            badgeRect.anchorMax = Vector2.one;
            badgeRect.pivot = Vector2.one;
            // The badge sits in the header row's top-right corner, inset by the padding.
            badgeRect.anchoredPosition = new Vector2(-layout.Padding, -layout.HeaderTop);
            badgeRect.sizeDelta = new Vector2(BadgeWidth, layout.HeaderHeight);
            _badgeObject = badgeRect.gameObject;
            // Hidden until PaintBadge sees a positive overflow.
            _badgeObject.SetActive(false);
        }

        internal void SetShown(bool shown)
        {
            if (shown == _shown)
            {
                return;
            }
            _shown = shown;
            _object.SetActive(shown);
        }

        internal void SetAlpha(float alpha)
        {
            NotificationRenderer.SetAlpha(_group, alpha);
        }

        /// <summary>
        /// Back to white text at the layout's font sizes, and a full repaint on the next Paint.
        /// </summary>
        internal void RestyleBare()
        {
            _header.color = Color.white;
            _header.fontSize = _layout.HeaderFont;
            if (_badge != null)
            {
                _badge.color = Color.white;
                _badge.fontSize = _layout.HeaderFont;
            }
            if (_body != null)
            {
                _body.color = Color.white;
                _body.fontSizeMax = _layout.BodyFont;
                _body.fontSizeMin = _layout.BodyMinFont;
                _body.fontSize = _layout.BodyFont;
            }
            _dirty = true;
        }

        /// <summary>
        /// Paints an entry; the first card of a lane also shows the overflow badge.
        /// </summary>
        internal void Paint(NotificationEntry entry, int overflow)
        {
            // Single-line cards fold the body and tier into the header line; expanded cards key
            // the header on Info and a null body, so only a new header reference rebuilds it
            // there.
            bool singleLine = _body == null;
            string body = singleLine ? entry.Body : null;
            NotificationTier tierPainted = singleLine ? entry.Tier : NotificationTier.Info;
            // Strings are compared by reference, so an equal text in a new string instance still
            // rebuilds the line.
            if (_dirty || !ReferenceEquals(entry.Header, _lineHeader)
                || !ReferenceEquals(body, _lineBody)
                || tierPainted != _lineTier)
            {
                _lineHeader = entry.Header;
                _lineBody = body;
                _lineTier = tierPainted;
                _header.text = NotificationThemeRules.HeaderLine(
                    labelled: false, _lane, !singleLine, entry.Tier,
                    entry.Header, entry.Body) ?? string.Empty;
            }
            // The body text is rewritten only when the entry's body reference changes or a restyle
            // marked the card dirty.
            if (_body != null && (_dirty || !ReferenceEquals(entry.Body, _bodySource)))
            {
                _bodySource = entry.Body;
                _body.text = entry.Body ?? string.Empty;
            }
            if (_badge != null)
            {
                PaintBadge(overflow);
            }
            _dirty = false;
        }

        private void PaintBadge(int overflow)
        {
            // Zero or negative overflow hides the badge; counts above 16 show "+16".
            string label = overflow > 0
                ? OverflowLabels[Mathf.Min(overflow, OverflowLabels.Length - 1)]
                : null;
            // Labels come from the shared array, so reference equality means the same count.
            if (ReferenceEquals(label, _badgeLabel))
            {
                return;
            }
            _badgeLabel = label;

            bool shown = label != null;
            if (shown)
            {
                _badge.text = label;
            }
            // The header rect is only resized when the badge toggles, not when its count changes.
            if (shown == _badgeShown)
            {
                return;
            }
            _badgeShown = shown;
            _badgeObject.SetActive(shown);

            // Make room in the header row for the badge.
            RectTransform headerRect = _header.rectTransform;
            // With padding 10 the header's right inset becomes 10+44+4 = 58 while the badge shows,
            // and 10 when it hides.
            float right = _layout.Padding + (shown ? BadgeWidth + BadgeGap : 0f);
            headerRect.offsetMax = new Vector2(-right, headerRect.offsetMax.y);
        }
    }

    /// <summary>
    /// One claimed stock panel: the group suppressed for it, whether this renderer added that
    /// group, and how many claims hold it.
    /// </summary>
    private sealed class StockClaim
    {
        internal readonly GameObject Target;
        internal readonly CanvasGroup Group;
        internal readonly bool Added;
        internal int Count = 1;

        internal StockClaim(GameObject target, CanvasGroup group, bool added)
        {
            Target = target;
            Group = group;
            Added = added;
        }
    }
}
