/*
 * Replaces the vanilla loading-screen text with a themed view, and detects a VR session.
 * LcvrSession probes once, by reflection, whether the VR plugin is loaded and whether it reports
 * InVR. LoadingScreenHud registers a tick and a teardown and subscribes to theme changes, then
 * forwards Arm and LoadEnded to one LoadingScreenPresenter. The presenter moves from Disarmed to
 * Armed to Showing: it binds a themed view when the vanilla text appears, mirrors status, moon,
 * weather and contract into it, and on load end plays an exit cue and holds for HideSeconds.
 * Losing ownership, a renderer change or a missing HUD hands the screen back to vanilla.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Objectives;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>LethalCompanyVR's VRSession, resolved once per session by its own GUID.</summary>
internal static class LcvrSession
{
    internal const string PluginGuid = "io.daxcess.lcvr";
    internal const string VrLine =
        "LethalCompanyVR is in VR: the Hairline and Immersive HUD themes and visor effects are off; "
        + "the saved HUD Theme is kept.";
    private const string SessionTypeName = "LCVR.Managers.VRSession";
    private static Func<string, bool> _isLoaded;
    private static Func<string, Type> _findType;
    private static Action<string> _warning;
    private static Action<string> _info;
    /// <summary>
    /// The result is latched after the first read, so the probe and its log line run once until
    /// ResetForTests clears the latch; a failed probe is cached as false.
    /// </summary>
    private static bool _resolved;
    private static bool _inVr;

    internal static bool InVr
    {
        get
        {
            if (!_resolved)
            {
                _resolved = true;
                _inVr = Resolve();
                // An injected info sink wins; otherwise the line goes to the plugin log, which may
                // be null.
                if (_inVr) ((Action)(_info != null ? (Action)(() => _info(VrLine)) : () => UiPlugin.Log?.LogInfo(VrLine)))();
            }

            return _inVr;
        }
    }

    private static bool Resolve()
    {
        try
        {
            // Delegates injected through ResetForTests take precedence over the runtime
            // Chainloader and AccessTools lookups.
            var loaded = _isLoaded != null ? _isLoaded(PluginGuid) : RuntimePluginLoaded();
            if (!loaded) return false;
            var type = _findType != null ? _findType(SessionTypeName) : RuntimeSessionType();
            var inVr = type?.GetProperty("InVR", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // Only a public static bool property with a getter is read; any other shape falls
            // through to the warning below and counts as non-VR.
            if (inVr != null && inVr.PropertyType == typeof(bool) && inVr.GetGetMethod() != null)
                return (bool)inVr.GetValue(null);
            var problem = "public static bool VRSession.InVR is unavailable";
            ((Action)(_warning != null ? (Action)(() => _warning(problem)) : () => UiPlugin.Log?.LogWarning(problem)))();
            return false;
        }
        catch (Exception error)
        {
            // Any exception, including one thrown by the property getter, is reported by its type
            // name only and treated as non-VR.
            var problem = "LethalCompanyVR VR session probe failed (" + error.GetType().Name + "); treating this session as non-VR.";
            ((Action)(_warning != null ? (Action)(() => _warning(problem)) : () => UiPlugin.Log?.LogWarning(problem)))();
            return false;
        }
    }

    private static bool RuntimePluginLoaded() => Chainloader.PluginInfos.ContainsKey(PluginGuid);

    private static Type RuntimeSessionType() => AccessTools.TypeByName(SessionTypeName);

    /// <summary>
    /// Swaps in test doubles and clears the cached result, so the next InVr read probes again.
    /// </summary>
    internal static void ResetForTests(
        Func<string, bool> isLoaded,
        Func<string, Type> findType = null,
        Action<string> warning = null,
        Action<string> info = null)
    {
        _isLoaded = isLoaded;
        _findType = findType;
        _warning = warning;
        _info = info;
        _resolved = false;
        _inVr = false;
    }
}

/// <summary>Routes vanilla loading text to the shared theme surface.</summary>
internal static class LoadingScreenHud
{
    private static readonly LoadingScreenPresenter Presenter = new(Log);
    /// <summary>
    /// Kept as a single delegate instance, so the same object is added to Changed and later removed
    /// from it.
    /// </summary>
    private static readonly Action ThemeChangedHandler = Presenter.ThemeChanged;
    private static bool _installed;
    private static bool _faultLogged;

    internal static void Install()
    {
        // A second Install call registers no further tick, teardown or handler.
        if (_installed) return;
        _installed = true;
        ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, "LoadingScreen", Uninstall);
        HudThemePackages.Changed += ThemeChangedHandler;
        ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "LoadingScreen", Tick);
    }

    private static void Uninstall()
    {
        if (!_installed) return;
        _installed = false;
        HudThemePackages.Changed -= ThemeChangedHandler;
        Presenter.Release();
    }

    internal static bool Drawing => Presenter.Drawing;

    private static void Tick()
    {
        if (!_installed) return;
        // The gate is passed only while the presenter reads it, meaning it is not idle and the
        // Immersive theme is active; otherwise a zero reason is passed.
        Presenter.Tick(HUDManager.Instance, Time.deltaTime,
            (GameplayUiHideReason)(Presenter.ReadsGate ? (int)GameplayUiVisibility.LoadingTextGate : 0));
        // The loading layer is raised on every frame in which the themed view exists.
        if (Presenter.Drawing) GameplayHudHost.RaiseLoadingLayer();
    }

    private static void Log(string line) => UiPlugin.Log?.LogInfo("[SYVADEX] " + line);

    internal static void Arm()
    {
        if (_installed) Presenter.Arm();
    }

    internal static void LoadEnded()
    {
        if (!_installed) return;
        try
        {
            // A throw here releases the presenter to vanilla instead of leaving it half-hidden,
            // and the fault is logged only once per process.
            Presenter.LoadEnded();
        }
        catch (Exception error)
        {
            Presenter.Release();
            LogFault(error);
        }
    }

    internal static void Reset() => Presenter.Release();

    private static void LogFault(Exception error)
    {
        if (_faultLogged) return;
        _faultLogged = true;
        UiPlugin.Log?.LogWarning("[SYVADEX] Loading cover stood down: " + error.Message);
    }
}

/// <summary>The loading cover's shared-surface routing.</summary>
internal sealed class LoadingScreenPresenter
{
    private enum Phase { Disarmed, Armed, Showing }

    /// <summary>The loading cover's routing state, held so a transition logs once rather than every frame.</summary>
    private enum LoadingLog
    {
        Unlogged,
        Shown,
        Hidden,
        HandedBack,
    }

    /// <summary>
    /// Hashed once; this Animator bool shows whether the vanilla screen is mid-load.
    /// </summary>
    private static readonly int IsLoadingParameter = Animator.StringToHash("IsLoading");

    /// <summary>Held past the screen's own fade, then released to the idle state.</summary>
    internal const float HideSeconds = 0.4f;
    private const string FrameNotDrawing = "frame not drawing";
    // The gate's log spells its reason with its own constant names.
    private static readonly string[] GateNames = Enum.GetNames(typeof(GameplayUiHideReason));
    private readonly Action<string> _log;
    /// <summary>
    /// Owns the binding of the themed view to the Loading surface; a non-null Root means a view is
    /// still attached.
    /// </summary>
    private readonly HudSurfaceSlot _slot = new(HudSurface.Loading);
    private Phase _phase = Phase.Disarmed;
    private LoadingLog _logged = LoadingLog.Unlogged;
    private string _loggedWhy;
    private IHudLoadingView _drawn;
    /// <summary>
    /// The same object as _drawn when that view supports layer alpha; only such views respond to
    /// the gate.
    /// </summary>
    private IVisorLoadingView _glass;
    /// <summary>
    /// Holds last tick's IsLoading value, so the Showing branch can detect its fall from true to
    /// false.
    /// </summary>
    private bool _loading;
    private float _hideLeft;
    // Level and weather are written once per presentation, not on every frame of it.
    private bool _levelWritten;
    private SelectableLevel _level;
    private int _levelId;
    private string _moon;
    private LevelWeatherType _weather;

    internal LoadingScreenPresenter(Action<string> log = null) => _log = log;

    internal bool Drawing => _drawn != null;

    /// <summary>
    /// Both conditions are needed, so a view that is still fading out or waiting for the stock
    /// screen to go idle keeps ticks running.
    /// </summary>
    internal bool Idle => _phase == Phase.Disarmed && _slot.Root == null;

    internal bool ReadsGate =>
        !Idle && HudThemePackages.Active?.Theme == HudTheme.Immersive;

    /// <summary>
    /// Reasons listed in HideHudTerm leave the loading text visible, and any other non-None reason
    /// hides it; Terminal, for example, keeps it shown.
    /// </summary>
    internal static bool Hides(GameplayUiHideReason gate) =>
        gate != GameplayUiHideReason.None && !HideHudTerm(gate);

    private static bool HideHudTerm(GameplayUiHideReason gate) =>
        gate == GameplayUiHideReason.ManualHide
        || gate == GameplayUiHideReason.Terminal
        || gate == GameplayUiHideReason.ShipTransit
        || gate == GameplayUiHideReason.InsanityDropout;

    internal void Arm()
    {
        // Arming works only from Disarmed, so a repeated Arm during a presentation does not
        // restart it. Clearing the log state lets the next transition log again.
        if (_phase != Phase.Disarmed) return;
        _phase = Phase.Armed;
        _logged = LoadingLog.Unlogged;
    }

    /// <summary>The loading finished: hold into the fade while the screen shows, stand down otherwise.</summary>
    internal void LoadEnded()
    {
        if (_phase == Phase.Showing) Hide();
        else _phase = Phase.Disarmed;
    }

    /// <summary>Back to vanilla without starting a transition.</summary>
    internal void Release()
    {
        // The hand-back line is logged only when a visor view was involved.
        if (BoundGlass) Log(LoadingLog.HandedBack, "reset");
        Drop();
        _phase = Phase.Disarmed;
    }

    private bool BoundGlass => _glass != null || _slot.Attachment is IVisorLoadingView;

    private void Drop()
    {
        _slot.Unbind();
        _drawn = null;
        _glass = null;
        _hideLeft = 0;
        _loading = false;
        // Clearing the level cache makes the next Show rewrite moon, weather and contract.
        _levelWritten = false;
        _level = null;
        _levelId = 0;
        _moon = null;
    }

    private void HandBack(string why)
    {
        // Only when the Visor was drawn.
        if (BoundGlass) Log(LoadingLog.HandedBack, why);
        Drop();
        // Dropping while Showing rearms rather than disarms, so a later tick can pick the text up
        // again once ownership or the theme returns.
        if (_phase == Phase.Showing) _phase = Phase.Armed;
    }

    /// <summary>
    /// Tells a surface held by another owner apart from an unowned one, which means the theme
    /// simply isn't drawing this frame.
    /// </summary>
    private static string NotOwned() =>
        HudSurfaceOwnership.OwnerOf(HudSurface.Loading).Kind != HudSurfaceOwnerKind.None
            ? "another owner"
            : FrameNotDrawing;

    private void Log(LoadingLog state, string why)
    {
        // A repeat of the same state and reason is suppressed, so calls made every frame log only
        // on a change.
        if (_log == null || (state == _logged && why == _loggedWhy)) return;
        _logged = state;
        _loggedWhy = why;
        _log(state switch
        {
            LoadingLog.Hidden => "Immersive loading text hidden (" + why + ").",
            LoadingLog.Shown => "Immersive loading text shown.",
            _ => "Immersive loading text handed back to vanilla (" + why + ").",
        });
    }

    internal void ThemeChanged()
    {
        // When the renderer the theme would use now differs from the one that built the attached
        // view, that view is handed back.
        if (_slot.Root != null
            && !ReferenceEquals(HudThemePackages.RendererFor(HudSurface.Loading), _slot.Renderer))
            HandBack(HudThemePackages.Active?.Theme == HudTheme.Immersive ? FrameNotDrawing : "theme changed");
    }

    internal void Tick(HUDManager hud, float deltaTime, GameplayUiHideReason gate = GameplayUiHideReason.None)
    {
        if (Idle) return;
        if (Drawing || _phase == Phase.Showing)
        {
            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Loading))
            {
                HandBack(NotOwned());
                return;
            }
        }

        // The theme check also runs every tick, not only on the Changed event.
        ThemeChanged();
        var source = hud != null ? hud.loadingText : null;
        var screen = hud != null ? hud.LoadingScreen : null;
        // Without the HUD's loading text or screen there is nothing to mirror, so everything is
        // released.
        if (source == null || screen == null)
        {
            Release();
            return;
        }

        // Counts down the exit hold started in Hide. With 0.4 seconds and 60 fps, about 24 ticks
        // pass before the visor layer goes transparent and the view is dropped; the slot stays
        // bound.
        if (_hideLeft > 0)
        {
            _hideLeft -= deltaTime;
            if (_hideLeft <= 0)
            {
                _hideLeft = 0;
                _glass?.SetLayerAlpha(0);
                _drawn = null;
                _glass = null;
            }
        }

        // The view is unbound only after the stock screen stops loading and its CanvasGroup has
        // faded out, so it is not pulled while the vanilla screen still shows.
        if (_drawn == null && _slot.Root != null && StockIdle(screen))
        {
            if (_slot.Attachment is IVisorLoadingView) Log(LoadingLog.HandedBack, "load over");
            _slot.Unbind();
        }

        if (_phase == Phase.Armed)
        {
            // If ownership is missing, the phase stays Armed and later ticks retry; a failed bind
            // releases to Disarmed instead.
            if (source.enabled && !string.IsNullOrEmpty(source.text)) Show(source, screen);
        }
        else if (_phase == Phase.Showing)
        {
            var loading = IsLoading(screen);
            // Hides when the vanilla text turns off or empty, or when IsLoading falls from true
            // last tick to false now.
            if (!source.enabled || string.IsNullOrEmpty(source.text) || (_loading && !loading)) Hide();
            else
            {
                _drawn.SetStatus(source.text);
                WriteLevel(_drawn);
                _loading = loading;
            }
        }

        // Visor layer alpha is set on every tick, 0 when hidden and 1 otherwise, even during the
        // exit hold, while the log line changes only on a transition.
        if (_glass == null) return;
        var hidden = Hides(gate);
        if (_phase == Phase.Showing) Log(hidden ? LoadingLog.Hidden : LoadingLog.Shown, hidden ? GateNames[(int)gate] : null);
        _glass.SetLayerAlpha(hidden ? 0 : 1);
    }

    private void Show(TMP_Text text, Animator screen)
    {
        if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Loading))
        {
            if (HudThemePackages.Active?.Theme == HudTheme.Immersive) Log(LoadingLog.HandedBack, NotOwned());
            return;
        }

        _slot.Bind(screen.transform);
        if (_slot.Attachment is not IHudLoadingView view)
        {
            if (HudThemePackages.Active?.Theme == HudTheme.Immersive) Log(LoadingLog.HandedBack, "bind failed");
            Release();
            return;
        }

        view.SetHint(string.Empty);   // vanilla carries no hint text
        view.SetStatus(text.text);
        // Cleared so this presentation's first WriteLevel always writes, even when the level
        // matches the previous one.
        _levelWritten = false;
        WriteLevel(view);
        view.Play(HudMotionCue.SurfaceEnter);
        _drawn = view;
        _glass = view as IVisorLoadingView;
        _hideLeft = 0;
        // Seeds the falling-edge check in Tick with the loading state at the moment of Show.
        _loading = IsLoading(screen);
        _phase = Phase.Showing;
    }

    private void Hide()
    {
        _drawn.Play(HudMotionCue.SurfaceExit);
        _hideLeft = HideSeconds;
        // Disarms at once so Idle can become true after the hold; _drawn stays set until the
        // countdown clears it.
        _phase = Phase.Disarmed;
    }

    private void WriteLevel(IHudLoadingView view)
    {
        var round = StartOfRound.Instance;
        var level = round != null ? round.currentLevel : null;
        var moon = level != null ? level.PlanetName : null;
        // -1 marks a missing level for both weather and id; WeatherWords turns that weather value
        // into CLEAR.
        var weather = level != null ? level.currentWeather : (LevelWeatherType)(-1);
        var levelId = level != null ? level.levelID : -1;
        // Skips the view writes when nothing has changed since the last write in this
        // presentation.
        if (_levelWritten && ReferenceEquals(level, _level) && levelId == _levelId && moon == _moon && weather == _weather) return;
        _levelWritten = true;
        _level = level;
        _levelId = levelId;
        _moon = moon;
        _weather = weather;
        view.SetMoon(moon ?? string.Empty);
        view.SetWeather(level != null ? WeatherWords(weather) : string.Empty);
        view.SetContract(level != null ? ContractWords(levelId) : string.Empty);
    }

    /// <summary>The LevelWeatherType constant in spaced capitals, "HEAVY STORM"; "CLEAR" with no weather.</summary>
    internal static string WeatherWords(LevelWeatherType weather)
    {
        if (weather == (LevelWeatherType)(-1)) return "CLEAR";
        var name = weather.ToString();
        var words = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space goes before an uppercase letter that follows a lowercase one, and every
            // letter is uppercased; a name such as RainyDay would become RAINY DAY.
            if (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) words.Append(' ');
            words.Append(char.ToUpperInvariant(c));
        }

        return words.ToString();
    }

    /// <summary>The moon's display name from its assignment, empty with none or "None".</summary>
    internal static string ContractWords(int levelId)
    {
        if (!MoonAssignments.TryGetByLevelId(levelId, out var assignment)) return string.Empty;
        var name = assignment.DisplayName;
        // The comparison ignores case, so none and NONE also yield an empty string.
        if (name.Length == 0 || string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return name.ToUpperInvariant();
    }

    /// <summary>
    /// An inactive or disabled Animator counts as not loading, whatever the parameter says.
    /// </summary>
    private static bool IsLoading(Animator screen) =>
        screen.isActiveAndEnabled && screen.GetBool(IsLoadingParameter);

    private static bool StockIdle(Animator screen)
    {
        if (IsLoading(screen)) return false;
        var group = screen.GetComponent<CanvasGroup>();
        // A screen without a CanvasGroup counts as idle as soon as it stops loading.
        return group == null || group.alpha <= 0;
    }
}
