/*
 * Decides, frame by frame, whether the mod's gameplay overlays may draw by checking an ordered
 * list of gates and returning the first hide reason found. It then publishes changes to the
 * overlay channels, its events and external signals. SetTerminalInUse always publishes. The other
 * setters publish only when asked; otherwise they just invalidate the two per-frame caches, one
 * with the pause-menu gate and one without it. Scene loads, session resets and the pause-menu
 * patches force a publish. Initialize subscribes to the signals and seeds the channels before any
 * publish, and Shutdown unsubscribes and drops every listener.
 */
using System;
using ZENRIRIXCore.Modules.Hud;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Decides whether the mod's gameplay overlays may draw. Terminal use, scene, vanilla HUD hide, the local pause
/// menu, external probes, round end, manual hide, ship transit and insanity dropout all gate it.
/// </summary>
public static class GameplayUiVisibility
{
    /// <summary>
    /// Matched by name only until the scene's handle is cached; after that, checks compare handles.
    /// </summary>
    private const string GameplaySceneName = "SampleSceneRelay";

    private static bool _initialized;
    /// <summary>
    /// Handle of the active scene once it has matched GameplaySceneName. The valid flag is cleared
    /// on every scene load, session reset and Shutdown, so a new scene is judged by name again.
    /// </summary>
    private static int _gameplaySceneHandle;
    private static bool _gameplaySceneHandleValid;

    private static bool _terminalInUse;
    private static bool _shipTransit;
    private static bool _manualHide;
    private static bool _insanityDropout;

    /// <summary>
    /// Accessor for HUDManager's hudHidden field, resolved at most once. The resolved flag stays
    /// set after a failed lookup, so the warning is logged only once.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<HUDManager, bool> _hudHiddenRef;
    private static bool _hudHiddenRefResolved;

    /// <summary>
    /// True only while the turret has focus and the station HUD-hide setting is on. It is kept
    /// apart from the hide reasons and announced through TurretHudHideChanged.
    /// </summary>
    private static bool _turretHidesHud;
    /// <summary>
    /// When set, this replaces UiPresentationSeams.RoundEndPresentationActiveProbe as the round-end
    /// term.
    /// </summary>
    public static Func<bool> RoundEndPresentationActiveProbe;
    public static event Action<bool> VisibilityChanged;
    public static event Action<bool> UnderPauseMenuVisibilityChanged;
    internal static event Action<bool, float> TurretHudHideChanged;

    internal static bool IsTurretHidingHud => _turretHidesHud;

    /// <summary>Optional probe: true while a competing modal overlay is showing.</summary>
    internal static Func<bool> ExternalModalActiveProbe { get; set; }

    /// <summary>
    /// Cached per frame; a cache miss also refreshes _lastHideReason.
    /// </summary>
    public static bool IsVisible => GetVisibilityThisFrame();

    /// <summary>
    /// The running gates with ship transit counted as visible.
    /// </summary>
    internal static bool IsVisibleIgnoringShipTransit
    {
        get
        {
            // Calls ComputeHideReason directly, so neither the frame cache nor _lastHideReason
            // changes.
            var reason = ComputeHideReason(true);
            return reason == GameplayUiHideReason.None || reason == GameplayUiHideReason.ShipTransit;
        }
    }

    /// <summary>
    /// IsVisible is evaluated first, so on a cache miss _lastHideReason is already current when it
    /// is compared. That reason is kept after the overlays show again, so only the !IsVisible term
    /// guards against a stale value.
    /// </summary>
    internal static bool OtherTermHides =>
        !IsVisible && _lastHideReason != GameplayUiHideReason.InsanityDropout;

    /// <summary>
    /// Gameplay-scene, pause-menu, external-modal and manual-hide admission for the Round End glass. The vanilla
    /// HUD hide and the round-end presentation are not consulted here.
    /// </summary>
    internal static bool IsVisibleForRoundEndGlass
    {
        get
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded) return false;
            // Unlike ComputeHideReason, a name match here does not cache the handle.
            if ((!_gameplaySceneHandleValid || _gameplaySceneHandle != scene.handle)
                && scene.name != GameplaySceneName)
            {
                return false;
            }

            var player = GameNetworkManager.Instance?.localPlayerController
                ?? StartOfRound.Instance?.localPlayerController;
            if (player != null && player.quickMenuManager != null
                && player.quickMenuManager.isMenuOpen)
            {
                return false;
            }

            var externalModalActive = ExternalModalActiveProbe;
            try
            {
                if (externalModalActive != null && externalModalActive()) return false;
            }
            catch
            {
                // A provider exception is not permission to hide the glass.
            }

            // Ship transit and insanity dropout are not checked for the glass.
            return !_manualHide;
        }
    }

    /// <summary>
    /// The hide reason with terminal use checked only after the other terms.
    /// </summary>
    internal static GameplayUiHideReason LoadingTextGate => ComputeHideReason(true, true);

    public static bool IsVisibleUnderPauseMenu => GetUnderPauseMenuVisibilityThisFrame();

    internal static void SetTerminalInUse(bool inUse)
    {
        // Duplicate calls are ignored. A real change always forces a publish, so listeners hear it
        // even when the visible result stays the same.
        if (_terminalInUse == inUse) return;
        _terminalInUse = inUse;
        PublishCurrentState(true);
    }

    internal static void SetShipTransit(bool active, bool publish)
    {
        if (_shipTransit == active) return;
        _shipTransit = active;
        // The caches are invalidated so that a read later in this same frame sees the new flag,
        // even when publish is false.
        _cachedVisibilityFrame = int.MinValue;
        _cachedUnderPauseMenuFrame = int.MinValue;
        if (publish) PublishCurrentState();
    }

    internal static void SetManualHide(bool active, bool immediate, bool publish)
    {
        if (_manualHide == active) return;
        _manualHide = active;
        _cachedVisibilityFrame = int.MinValue;
        _cachedUnderPauseMenuFrame = int.MinValue;
        // An immediate unhide forgets the ManualHide reason, so the fade-in is timed by None,
        // which SecondsFor maps to 0 seconds, and the fades snap. Without immediate, the fade-in
        // keeps ManualHideSeconds, 0.15 s.
        if (!active && immediate && _lastHideReason == GameplayUiHideReason.ManualHide)
            _lastHideReason = GameplayUiHideReason.None;
        if (publish) PublishCurrentState();
    }

    internal static void SetInsanityDropout(bool active, bool publish)
    {
        if (_insanityDropout == active) return;
        _insanityDropout = active;
        _cachedVisibilityFrame = int.MinValue;
        _cachedUnderPauseMenuFrame = int.MinValue;
        if (publish) PublishCurrentState();
    }

    /// <summary>
    /// Overlay drives VisibilityChanged and the visibility signal. CardOverlay counts ship transit
    /// as visible, and its publish result is not used.
    /// </summary>
    internal static readonly GameplayUiOverlayChannel Overlay = new();
    internal static readonly GameplayUiCardChannel CardOverlay = new();

    internal static void Initialize()
    {
        // Subscriptions are added only once; a second call does nothing until Shutdown clears the
        // flag.
        if (_initialized) return;
        _initialized = true;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        TerminalUseSignal.Changed += SetTerminalInUse;
        _terminalInUse = TerminalUseSignal.IsTerminalInUse;
        TurretFocusSignal.Changed += OnTurretFocusChanged;
        StationHudHideSignal.Changed += OnStationHudHideChanged;
        _turretHidesHud = TurretFocusSignal.IsFocused && StationHudHideSignal.HideAtStations;
        // This call also sets _lastHideReason, and the seeds store it, so the first later publish
        // notifies only on a real change or when forced.
        var wonderRunning = ComputeVisibility(true);
        Overlay.Seed(wonderRunning, _lastHideReason);
        CardOverlay.Seed(wonderRunning, _lastHideReason);
        _lastPublishedUnderPauseMenu = ComputeVisibility(false);
        // The live probes are handed the per-frame cached getters.
        GameplayUiVisibilitySignal.InstallLiveProbe(GetVisibilityThisFrame);
        GameplayUiVisibilitySignal.Set(wonderRunning);
        CoreUnderPauseMenu.InstallLiveProbe(GetUnderPauseMenuVisibilityThisFrame);
        CoreUnderPauseMenu.Publish(_lastPublishedUnderPauseMenu);
    }

    internal static void Shutdown()
    {
        if (!_initialized) return;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        TerminalUseSignal.Changed -= SetTerminalInUse;
        TurretFocusSignal.Changed -= OnTurretFocusChanged;
        StationHudHideSignal.Changed -= OnStationHudHideChanged;
        _initialized = false;
        _gameplaySceneHandleValid = false;
        _cachedVisibilityFrame = int.MinValue;
        _cachedUnderPauseMenuFrame = int.MinValue;
        _lastHideReason = GameplayUiHideReason.None;
        _shipTransit = false;
        _manualHide = false;
        _insanityDropout = false;
        // Listeners of all three events and of both channels are dropped, so nothing stays
        // subscribed across a later Initialize.
        VisibilityChanged = null;
        UnderPauseMenuVisibilityChanged = null;
        TurretHudHideChanged = null;
        Overlay.DropListeners();
        CardOverlay.DropListeners();
        GameplayUiVisibilitySignal.Reset();
    }

    internal static void ResetForSession()
    {
        _gameplaySceneHandleValid = false;
        _cachedVisibilityFrame = int.MinValue;
        _cachedUnderPauseMenuFrame = int.MinValue;
        _terminalInUse = false;
        _shipTransit = false;
        _manualHide = false;
        _insanityDropout = false;
        // Turret hide is cleared with 0 seconds, so its listeners drop it without a fade. The
        // forced publish then re-announces the state to every listener.
        ApplyTurretHide(false, 0f);
        PublishCurrentState(true);
    }

    /// <summary>
    /// Both signals feed the same rule, focus and station hide together, with a 0.18 s fade either
    /// way.
    /// </summary>
    private static void OnTurretFocusChanged(bool focused) =>
        ApplyTurretHide(focused && StationHudHideSignal.HideAtStations, 0.18f);

    private static void OnStationHudHideChanged(bool hide) =>
        ApplyTurretHide(hide && TurretFocusSignal.IsFocused, 0.18f);

    private static void ApplyTurretHide(bool hides, float seconds)
    {
        // Listeners hear only real changes.
        if (_turretHidesHud == hides) return;
        _turretHidesHud = hides;
        var listeners = TurretHudHideChanged;
        if (listeners == null) return;
        try { listeners(hides, seconds); }
        catch (Exception e) { UnityEngine.Debug.LogWarning($"[SYVADEX] Turret HUD hide listener failed: {e.Message}"); }
    }

    /// <summary>
    /// int.MinValue marks the cache as empty; Time.frameCount never holds that value, so the next
    /// read recomputes.
    /// </summary>
    private static int _cachedVisibilityFrame = int.MinValue;

    private static bool GetVisibilityThisFrame()
    {
        var frame = UnityEngine.Time.frameCount;
        // Repeated reads in one frame reuse the first answer, so a gate that changes mid-frame
        // without a publish or an invalidation shows up next frame.
        if (_cachedVisibilityFrame == frame) return _cachedVisibility;
        _cachedVisibility = ComputeVisibility(true);
        _cachedVisibilityFrame = frame;
        return _cachedVisibility;
    }

    private static int _cachedUnderPauseMenuFrame = int.MinValue;
    private static readonly ZENRIRIX.Compatibility.OptionalUnderPauseMenuSignal CoreUnderPauseMenu = new(
        typeof(GameplayUiVisibilitySignal),
        message => UiPlugin.Log?.LogWarning(message));

    private static bool GetUnderPauseMenuVisibilityThisFrame()
    {
        var frame = UnityEngine.Time.frameCount;
        if (_cachedUnderPauseMenuFrame == frame) return _cachedUnderPauseMenu;
        // Leaves out the pause-menu gate and does not touch _lastHideReason.
        _cachedUnderPauseMenu = ComputeVisibility(false);
        _cachedUnderPauseMenuFrame = frame;
        return _cachedUnderPauseMenu;
    }

    /// <summary>
    /// Recomputes both gates and notifies listeners whose value moved. Patches call this after the game's own state, not before.
    /// </summary>
    internal static void PublishCurrentState(bool force = false)
    {
        var frame = UnityEngine.Time.frameCount;
        // The full gate is computed first so that _lastHideReason is fresh for the channel
        // publishes below.
        var visible = ComputeVisibility(true);
        _cachedVisibility = visible;
        _cachedVisibilityFrame = frame;

        var underPause = ComputeVisibility(false);
        _cachedUnderPauseMenu = underPause;
        _cachedUnderPauseMenuFrame = frame;
        // The under-pause value is tracked separately, so it is announced even when the overlay
        // visibility is unchanged.
        if (force || underPause != _lastPublishedUnderPauseMenu)
        {
            _lastPublishedUnderPauseMenu = underPause;
            CoreUnderPauseMenu.Publish(underPause);
            RaiseListeners(UnderPauseMenuVisibilityChanged, underPause);
        }

        var seconds = HudIdleFadeSettings.TransitionSeconds;
        // The card is published first and its result is ignored; only the main overlay's result
        // decides the rest.
        CardOverlay.Publish(visible, _lastHideReason, seconds, force);
        // Overlay.Publish can notify fade listeners of a hide-to-hide reason change and still
        // return false, so the signal and VisibilityChanged fire only when visibility flips or
        // force is set. Example: the terminal closes and visible becomes true while
        // _lastHideReason is still Terminal, so listeners fade in over
        // HudIdleFadeSettings.TransitionSeconds.
        if (!Overlay.Publish(visible, _lastHideReason, seconds, force)) return;
        GameplayUiVisibilitySignal.Set(visible);
        RaiseListeners(VisibilityChanged, visible);
    }

    private static void RaiseListeners(Action<bool> handlers, bool visible)
    {
        if (handlers == null) return;
        // Each handler runs in its own try, so a throwing listener is logged and the rest still
        // run.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try { ((Action<bool>)handler)(visible); }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"[SYVADEX] Gameplay UI visibility listener failed: {e.Message}"); }
        }
    }

    private static bool _cachedVisibility;
    private static bool _lastPublishedUnderPauseMenu;
    private static bool _cachedUnderPauseMenu;
    /// <summary>
    /// The last non-None reason from a pause-respecting compute. It is kept after the overlays
    /// become visible again, so the fade-in uses the duration of the hide that ended.
    /// </summary>
    private static GameplayUiHideReason _lastHideReason;

    private static bool ComputeVisibility(bool respectPauseMenu)
    {
        var reason = ComputeHideReason(respectPauseMenu);
        if (respectPauseMenu && reason != GameplayUiHideReason.None) _lastHideReason = reason;
        return reason == GameplayUiHideReason.None;
    }

    // Terminal use comes first unless hideHudTermsLast is set, which checks it only after the other terms.
    private static GameplayUiHideReason ComputeHideReason(
        bool respectPauseMenu,
        bool hideHudTermsLast = false)
    {
        // Terminal use normally wins over every other term. With hideHudTermsLast it is checked at
        // the end instead, so LoadingTextGate reports RoundEnd while both are active.
        if (_terminalInUse && !hideHudTermsLast) return GameplayUiHideReason.Terminal;
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        if (!scene.IsValid() || !scene.isLoaded) return GameplayUiHideReason.Scene;
        // The handle is cached on the first name match, so later frames compare handles and skip
        // the string comparison.
        if (!_gameplaySceneHandleValid || _gameplaySceneHandle != scene.handle)
        {
            if (scene.name != GameplaySceneName) return GameplayUiHideReason.Scene;
            _gameplaySceneHandle = scene.handle;
            _gameplaySceneHandleValid = true;
        }

        if (IsVanillaHudHidden()) return GameplayUiHideReason.HideHud;
        // The under-pause-menu gate skips this term.
        if (respectPauseMenu)
        {
            var player = GameNetworkManager.Instance?.localPlayerController
                ?? StartOfRound.Instance?.localPlayerController;
            if (player != null && player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
                return GameplayUiHideReason.Pause;
        }
        var externalModalActive = ExternalModalActiveProbe;
        try
        {
            if (externalModalActive != null && externalModalActive()) return GameplayUiHideReason.CompetingModal;
        }
        catch
        {
            // A competing overlay probe must not kill the HUD; if it throws, treat it as inactive.
        }
        var roundEndActive = RoundEndPresentationActiveProbe
            ?? UiPresentationSeams.RoundEndPresentationActiveProbe;
        try
        {
            // A throwing round-end probe is treated as inactive.
            if (roundEndActive != null && roundEndActive()) return GameplayUiHideReason.RoundEnd;
        }
        catch { }
        if (_terminalInUse) return GameplayUiHideReason.Terminal;
        // HudManualHide.GateReason decides among manual hide, ship transit and insanity dropout.
        return HudManualHide.GateReason(_manualHide, _shipTransit, _insanityDropout);
    }

    public static bool IsVanillaHudHidden()
    {
        // With no HUDManager yet, the HUD counts as not hidden, and the accessor is resolved on
        // the first call that finds one.
        var instance = HUDManager.Instance;
        if (instance == null) return false;
        if (!_hudHiddenRefResolved)
        {
            _hudHiddenRefResolved = true;
            try
            {
                _hudHiddenRef = HarmonyLib.AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden");
            }
            catch (Exception e)
            {
                _hudHiddenRef = null;
                UnityEngine.Debug.LogWarning($"[SYVADEX] HUDManager.hudHidden is unavailable; gameplay overlays will not follow vanilla HUD hides: {e.Message}");
            }
        }
        if (_hudHiddenRef == null) return false;
        // A read that throws also counts as not hidden.
        try { return _hudHiddenRef(instance); }
        catch { return false; }
    }

    private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // A new scene must match by name again before its handle is used, and the forced publish
        // lets listeners see the scene gate at once.
        _gameplaySceneHandleValid = false;
        PublishCurrentState(true);
    }
}
