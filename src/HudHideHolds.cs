using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Hud;

namespace SYVADEX;

/// <summary>
/// Holds the hidden-gameplay state behind the station and transit hides: the terminal hold, the
/// turret focus hold, the ship transit window and the manual hide key. All of them drive the
/// shared <see cref="GameplayUiVisibility"/> pass, and a session boundary releases every hold.
/// </summary>
internal static class HudHideHolds
{
    private static GameplayHudHost _quotaHost;
    private static CanvasGroup _quotaGroup;
    /// <summary>
    /// Fed back into the next key read, so the busy state carries across ticks.
    /// </summary>
    private static bool _manualBusy;

    private const string PluginGuid = "com.zenririx.ui";
    private const int TeardownOrder = 450;
    private const int TickOrder = 400;

    // Reflection validates the enum by exact name before reading the field, so the field name and
    // the enumerator name stay together here.
    private const string RpcStageFieldName = "__rpc_exec_stage";
    private const string RpcExecuteMemberName = "Execute";

    internal static readonly HudTerminalHold TerminalHold = new HudTerminalHold();
    internal static readonly HudShipTransitWindow TransitWindow = new HudShipTransitWindow();
    internal static readonly HudTurretFocusHold TurretHold = new HudTurretFocusHold();
    internal static readonly HudManualHideHold ManualHold =
        new HudManualHideHold("SYVADEX.ManualHide");

    private static bool _installed;

    // Whether the ship transit patches applied; without them the transit hide never begins.
    private static bool _transitHooked;

    // Bound once from NetworkBehaviour's private execution guard. Null means the game's private
    // mechanism changed and the check passes rather than guessing.
    private static AccessTools.FieldRef<NetworkBehaviour, int> _rpcStage;
    /// <summary>
    /// The numeric value of the Execute enumerator; it means something only once _rpcStage is
    /// bound.
    /// </summary>
    private static int _rpcExecute;
    /// <summary>
    /// Set before the first attempt, so a failed bind is never retried.
    /// </summary>
    private static bool _rpcStageResolved;

    private static float Seconds => HudIdleFadeSettings.TransitionSeconds;

    internal static void Install(HarmonyLib.Harmony harmony)
    {
        // A second Install before Uninstall does nothing, so handlers are never subscribed twice.
        if (_installed)
            return;
        _installed = true;
        // Teardown unsubscribes everything, so a remount does not keep the old subscriptions beside the new ones.
        ModuleTickRegistry.RegisterTeardown(PluginGuid, TeardownOrder, "HudHideHolds", Uninstall);
        StationHudHideSignal.Changed += OnStationHudHideChanged;
        if (HudVisibilitySettings.HideHudDuringTransitAndReport != null)
            HudVisibilitySettings.HideHudDuringTransitAndReport.SettingChanged += OnTransitSettingChanged;
        TurretFocusSignal.Changed += OnTurretFocusChanged;
        if (harmony != null)
        {
            TryPatch(harmony, typeof(HudTerminalHoldPatches),
                "the terminal hold releases on the next frame after a quit or a death, and so does the Hide HUD key's");
            // Only the transit patch result is kept, because it gates OnLandingCommitted and
            // OnTakeoff. Other failures only log.
            _transitHooked = TryPatch(harmony, typeof(HudShipTransitPatches),
                "[Hide HUD] During Landing, Takeoff And Report hides nothing for the landing or the takeoff and the theme's loading cover never arms");
            TryPatch(harmony, typeof(HudLandingSequencePatch),
                "a landing hold on a moon without a clock ends when the ship has landed");
            TryPatch(harmony, typeof(HudDropoutAudioPatch),
                "the HUD's sounds keep playing while the insanity HUD dropout hides the HUD");
        }

        ModuleTickRegistry.RegisterTick(PluginGuid, TickOrder, "HudHideHolds", Tick);
    }

    private static void Uninstall()
    {
        if (!_installed)
            return;
        _installed = false;
        StationHudHideSignal.Changed -= OnStationHudHideChanged;
        if (HudVisibilitySettings.HideHudDuringTransitAndReport != null)
            HudVisibilitySettings.HideHudDuringTransitAndReport.SettingChanged -= OnTransitSettingChanged;
        HudVisibilitySettings.UnbindHotkey();
        TurretFocusSignal.Changed -= OnTurretFocusChanged;
        // Disconnect must not leave manual or station intents alive across a game boundary.
        ResetForSession();
        ManualHold.Teardown();
    }

    /// <summary>
    /// Scratch array shared across calls. TurnOn fills it and clears it, so it holds no transforms
    /// between calls and TurnOn is not reentrant.
    /// </summary>
    private static readonly Transform[] ManualRoots = new Transform[3];

    private static void Tick()
    {
        // The manual hide is pumped on every tick, before the early return below.
        TickManualHide();
        bool transit = TransitWindow.HidesGameplayLayers;
        bool station = StationHudHideSignal.HideAtStations;
        // A turret hold that is held or fading in is still observed after the station hide turns
        // off, so it can finish releasing.
        bool wantTurret = (station && TurretFocusSignal.IsFocused) || TurretHold.Held || TurretHold.FadingIn;
        // With nothing held or wanted, the HUD lookup is skipped.
        if (!transit && !wantTurret && !TerminalHold.Held && !station)
            return;
        var round = StartOfRound.Instance;
        if (HUDManager.Instance == null || round == null)
        {
            // Session loss clears held timer and listener state rather than waiting for HUD absence.
            if (transit || TerminalHold.Held || TurretHold.Held || TurretHold.FadingIn)
                ResetForSession();
            return;
        }
        ObserveTerminal();
        if (wantTurret)
            ObserveTurret();
        if (!transit)
            return;
        // Ended is false here, so the landing can settle only on shipHasLanded. Until then the
        // hide is reasserted on every tick.
        if (TransitWindow.LandingStep(round.shipHasLanded, false, Seconds))
            GameplayUiVisibility.SetShipTransit(false, true);
        else
            TransitWindow.Reassert(Seconds);
    }

    private static void ObserveTerminal()
    {
        // The hold is derived from the local player's own state, so a remote terminal use never
        // drives another client's HUD.
        var manager = GameNetworkManager.Instance;
        // A missing manager or player counts as not being in the terminal.
        var body = manager != null ? manager.localPlayerController : null;
        TerminalHold.Observe(HUDManager.Instance, body != null && body.inTerminalMenu,
            StationHudHideSignal.HideAtStations, Seconds);
    }

    /// The player may have just left the terminal: observe the truth again while a hold is up.
    internal static void OnTerminalMaybeLeft()
    {
        if (TerminalHold.Held)
            ObserveTerminal();
    }

    private static void TickManualHide()
    {
        var key = HudVisibilitySettings.HideHudKey;
        if (key == Key.None && !ManualHold.On)
        {
            // With no key bound and no hide on, nothing can be busy.
            _manualBusy = false;
            ManualHold.Pump();
            return;
        }
        // Last tick's busy flag is passed in.
        var facts = HudManualHideKey.Read(key, _manualBusy);
        // A replaced HUD object must not keep an intent that belonged to the old one.
        facts.HudReplaced = ManualHold.Replaced(HUDManager.Instance);
        _manualBusy = HudManualHide.Busy(facts);
        switch (HudManualHide.Step(ManualHold.On, facts))
        {
            case HudManualHideStep.TurnOn: TurnManualHideOn(); break;
            case HudManualHideStep.TurnOff:
                // Turning off fades over ManualFadeSeconds, while Release drops the hide at once.
                ManualHold.Release(ManualFadeSeconds);
                GameplayUiVisibility.SetManualHide(false, false, true);
                break;
            case HudManualHideStep.Release: ReleaseManualHide(true); break;
            case HudManualHideStep.Keep:
                ManualHold.Reassert(QuotaGroup(), ManualFadeSeconds);
                break;
        }
        ManualHold.Pump();
    }

    private static void TurnManualHideOn()
    {
        TurnOn(ManualHold, ManualFadeSeconds);
        GameplayUiVisibility.SetManualHide(true, false, true);
    }

    /// Hands the hold the HUD's parts: the player screen texture, the HUD container, the scan
    /// elements' container, the cursor icon's parent and the special graphics.
    internal static void TurnOn(HudManualHideHold hold, float fadeSeconds)
    {
        // HUDManager.Instance must exist here, because its fields are read without a null check.
        var hud = HUDManager.Instance;
        var playerTexture = hud.playerScreenTexture != null ? hud.playerScreenTexture.transform : null;
        var hudContainer = hud.HUDContainer != null ? hud.HUDContainer.transform : null;
        var scan = hud.scanElements;
        // The scan container is the first scan element's parent, or null when there are no scan
        // elements.
        ManualRoots[0] = scan != null && scan.Length > 0 && scan[0] != null
            ? scan[0].parent : null;
        var player = HudManualHideKey.LocalPlayer();
        ManualRoots[1] = player != null && player.cursorIcon != null
            ? player.cursorIcon.transform.parent : null;
        ManualRoots[2] = hudContainer != null ? hudContainer.Find("SpecialHUDGraphics") : null;
        hold.TurnOn(hud, QuotaGroup(), ManualRoots, playerTexture, hudContainer, fadeSeconds);
        // Anything the hold keeps from the array must be copied before this clear.
        System.Array.Clear(ManualRoots, 0, ManualRoots.Length);
    }

    /// The quota element's CanvasGroup on the gameplay HUD host. Resolved on demand and flushed
    /// when the host identity changes.
    internal static CanvasGroup QuotaGroup()
    {
        var host = GameplayHudHost.Instance;
        if (host == null)
        {
            _quotaHost = null;
            _quotaGroup = null;
            return null;
        }
        // A null group is cached too, and it is not looked up again until the host object changes.
        if (!ReferenceEquals(host, _quotaHost))
        {
            var quotaRoot = GameplayHudHost.PrefabParent(HudSurface.Quota);
            _quotaGroup = quotaRoot != null ? quotaRoot.GetComponent<CanvasGroup>() : null;
            _quotaHost = GameplayHudHost.Instance;
        }
        return _quotaGroup;
    }

    /// Only the local player's own death counts: it may release the manual hide and ends the
    /// insanity HUD dropout.
    internal static void OnPlayerKilled(PlayerControllerB player)
    {
        // Requires both the local player object and isPlayerDead, so a kill call on a living local
        // player releases nothing.
        var local = player != null && player == HudManualHideKey.LocalPlayer() && player.isPlayerDead;
        if (HudManualHide.KillReleases(ManualHold.On, local, local))
            ReleaseManualHide(true);
        if (local)
            HudDropout.End();
    }

    /// Takes the manual hide off the shared pass at once.
    private static void ReleaseManualHide(bool publish)
    {
        // Zero seconds, so the hold drops without a fade.
        if (ManualHold.On)
            ManualHold.Release(NoTransitionWindow);
        GameplayUiVisibility.SetManualHide(false, true, publish);
    }

    // ---- Turret focus ----

    private static void ObserveTurret()
    {
        var host = GameplayHudHost.Instance;
        TurretHold.Observe(HUDManager.Instance, TurretFocusSignal.IsFocused,
            StationHudHideSignal.HideAtStations, FocusFadeSeconds, host != null ? host.transform : null);
    }

    private static void OnTurretFocusChanged(bool focused)
    {
        // A focus change re-evaluates at once instead of waiting for the next tick.
        ObserveTurret();
    }

    /// While the turret hold drives an element's group, the hand-back alpha registered for it (or
    /// the vanilla shown alpha); otherwise the group's current alpha.
    internal static float MirroredStockAlpha(HUDElement element)
    {
        // When not driven by the turret hold, this is the group's current alpha, or 1 when the
        // element or its group is missing.
        if (!DrivenByTurret(element, out var panel))
            return panel != null ? panel.alpha : 1f;
        return HudSuppressionRegistry.TryGetHandBackAlpha(panel, out float alpha)
            ? alpha
            : VanillaHudElementAlpha.Shown(element, 1f);
    }

    private static bool DrivenByTurret(HUDElement element, out CanvasGroup group)
    {
        group = element?.canvasGroup;
        return (TurretHold.Held || TurretHold.FadingIn) && TurretHold.Drives(group);
    }

    private const float NoTransitionWindow = 0f;
    private const float ManualFadeSeconds = 0.15f;
    private const float FocusFadeSeconds = 0.18f;

    /// The ship began its landing line: the transit hide begins when the setting asks for it.
    internal static void OnLandingCommitted()
    {
        // Without the transit patches no transit hide begins, whatever the setting says.
        if (_transitHooked && TransitWindow.BeginLanding(HUDManager.Instance,
                HudVisibilitySettings.HidesHudDuringTransitAndReport, Seconds))
            GameplayUiVisibility.SetShipTransit(true, true);
    }

    /// Takeoff: the transit hide begins when the setting asks for it.
    internal static void OnTakeoff()
    {
        if (_transitHooked && TransitWindow.BeginTakeoff(HUDManager.Instance,
                HudVisibilitySettings.HidesHudDuringTransitAndReport, Seconds))
            GameplayUiVisibility.SetShipTransit(true, true);
    }

    /// The quota text's visibility changed: the transit window may settle on it.
    internal static void OnQuotaVisibleSet(bool visible)
    {
        if (TransitWindow.QuotaVisibleSet(visible, Seconds))
            GameplayUiVisibility.SetShipTransit(false, true);
    }

    /// A step of the landing sequence: during a landing, the hold may settle once the ship has landed
    /// or the sequence ended.
    internal static void OnLandingSequenceStep(bool ended)
    {
        if (TransitWindow.Phase != HudShipTransitPhase.Landing)
            return;
        var round = StartOfRound.Instance;
        if (TransitWindow.LandingStep(round != null && round.shipHasLanded, ended, Seconds))
            GameplayUiVisibility.SetShipTransit(false, true);
    }

    /// Any ship launch: the manual hide releases, and the transit window hears of the orbit.
    internal static void OnOrbit()
    {
        // Publishes nothing, and the transit settle below is unpublished as well.
        ReleaseManualHide(false);
        if (TransitWindow.Orbit(Seconds))
            GameplayUiVisibility.SetShipTransit(false, false);
    }

    internal static void ResetTransit()
    {
        TransitWindow.Reset();
        GameplayUiVisibility.SetShipTransit(false, false);
        ReleaseManualHide(false);
    }

    /// A session boundary frees every hold outright, so none survives the round or connection
    /// that owned it.
    internal static void ResetForSession()
    {
        // ResetTransit also releases the manual hide, so a session reset clears all four holds.
        TerminalHold.Reset();
        TurretHold.Reset();
        ResetTransit();
    }

    /// The hide-at-stations signal changed: re-evaluate both station holds at once.
    private static void OnStationHudHideChanged(bool hide)
    {
        // The terminal is re-observed only while a HUD exists, and the turret only while focused
        // or still held.
        if (HUDManager.Instance != null)
            ObserveTerminal();
        if (TurretFocusSignal.IsFocused || TurretHold.Held)
            ObserveTurret();
    }

    private static void OnTransitSettingChanged(object sender, System.EventArgs args)
    {
        // Turning the setting off parks the window; turning it back on shows nothing until the
        // next ship transit.
        if (!HudVisibilitySettings.HidesHudDuringTransitAndReport
            && TransitWindow.Disable(Seconds))
            GameplayUiVisibility.SetShipTransit(false, true);
    }


    // ---- Execution guard ----

    /// True while the behaviour's RPC wrapper is in its Execute stage, and also when the guard
    /// field could not be bound or no behaviour is given.
    internal static bool IsRpcExecuting(NetworkBehaviour behaviour)
    {
        if (!_rpcStageResolved)
            ResolveRpcStage();
        // With the guard bound, a behaviour whose stage reads Execute returns true and any other
        // stage returns false.
        return _rpcStage == null || behaviour == null || _rpcStage(behaviour) == _rpcExecute;
    }

    private static void ResolveRpcStage()
    {
        _rpcStageResolved = true;
        try
        {
            var field = AccessTools.Field(typeof(NetworkBehaviour), RpcStageFieldName);
            var stageType = field != null ? field.FieldType : null;
            // The int check matters because the FieldRef reads the field as an int, so any other
            // underlying type would be misread.
            if (stageType == null || !stageType.IsEnum || System.Enum.GetUnderlyingType(stageType) != typeof(int)
                || !System.Enum.IsDefined(stageType, RpcExecuteMemberName))
            {
                UiPlugin.Log?.LogWarning("[SYVADEX] NetworkBehaviour." + RpcStageFieldName
                    + " not found; the landing hold starts on every non-host landing call.");
                return;
            }

            // The numeric value is taken from the enum by name rather than assumed from the
            // enumerator's position.
            _rpcExecute = System.Convert.ToInt32(System.Enum.Parse(stageType, RpcExecuteMemberName),
                System.Globalization.CultureInfo.InvariantCulture);
            _rpcStage = AccessTools.FieldRefAccess<NetworkBehaviour, int>(field);
        }
        catch (System.Exception error)
        {
            // A throw after _rpcExecute was set still leaves the guard null, so the check passes.
            _rpcStage = null;
            UiPlugin.Log?.LogWarning("[SYVADEX] Could not bind NetworkBehaviour." + RpcStageFieldName
                + "; the landing hold starts on every non-host landing call. " + error.Message);
        }
    }

    /// Applies one patch class; a failure is logged with what degrades and does not stop the others.
    private static bool TryPatch(HarmonyLib.Harmony harmony, System.Type patch, string degraded)
    {
        try
        {
            // PatchAll with a type applies only that class's patches.
            harmony.PatchAll(patch);
            return true;
        }
        catch (System.Exception error)
        {
            UiPlugin.Log?.LogWarning("[SYVADEX] " + patch.Name + " was not applied (" + error.GetType().Name
                + ": " + error.Message + "); " + degraded + ".");
            return false;
        }
    }
}

/// Next-frame checks for leaving the terminal: after a quit, and after a death (which also
/// reaches the local player's death handling).
[HarmonyLib.HarmonyPatch]
internal static class HudTerminalHoldPatches
{
    [HarmonyLib.HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
    [HarmonyLib.HarmonyPostfix]
    private static void PostQuitTerminal()
    {
        HudHideHolds.OnTerminalMaybeLeft();
    }

    [HarmonyLib.HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB),
        nameof(GameNetcodeStuff.PlayerControllerB.KillPlayer))]
    [HarmonyLib.HarmonyPostfix]
    private static void PostKillPlayer(GameNetcodeStuff.PlayerControllerB __instance)
    {
        HudHideHolds.OnTerminalMaybeLeft();
        // OnPlayerKilled acts only for the local player once they are dead.
        HudHideHolds.OnPlayerKilled(__instance);
    }
}
