using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Immersive;
using ZENRIRIXCompany.Experience.UITheme;
using UI = UnityEngine.UI;

namespace SYVADEX;

// Owner: the `Clock` element, appended as the final element in the shared HUD layout.
internal static class ClockRenderer
{
    private static HUDManager _hud;
    private static CanvasGroup _group;
    private static TMP_Text _number;
    private static UI.Image _icon;
    private static UI.Image _stockFrame;
    private static Color _numberStock;
    private static Color _iconStock;
    private static Color _frameStock;
    private static bool _frameEnabled;
    /// <summary>
    /// Holds number, icon and frame in that order; the frame may be null.
    /// </summary>
    private static object[] _handback;
    private static ClockRendererTicker _ticker;
    private static bool _initialized;
    private static bool _engaged;
    private static HudCueEdge _introEdge;

    private static readonly HudSurfaceSlot ThemeSlot = new HudSurfaceSlot(HudSurface.Clock);
    private static IHudClockView _prefabView;
    private static GameObject _prefabCompass;
    private static CanvasGroup _prefabGroup;
    private static bool _quotaVisible;
    // Whether the clock prefab has been revealed since the current view was bound.
    private static bool _prefabWasVisible;
    private static float _intendedAlpha;
    private static float _heading;
    private static string _timeSource;
    private static string _timeText;
    private static bool _shipLeaving;

    internal static bool ProtectsStockTransform(Transform target)
    {
        // The check reads as target null, or neither themed nor replaced by a third-party mod. So
        // stock transforms are protected only while a theme owns the Clock or another mod has
        // replaced it.
        if (target == null || !ThemeSlot.IsThemed && HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Clock).Kind != HudSurfaceOwnerKind.Mod)
        {
            return false;
        }
        HUDManager host = HUDManager.Instance;
        HUDManager hud = host != null ? host : _hud;
        CanvasGroup group = hud != null && hud.Clock != null ? hud.Clock.canvasGroup : _group;
        return (group != null && target.IsChildOf(group.transform))
            || (_stockFrame != null && target == _stockFrame.transform)
            || (hud != null && hud.shipLeavingEarlyIcon != null && target == hud.shipLeavingEarlyIcon.transform);
    }

    internal static void Initialize()
    {
        // Subscriptions are added once; a repeat call does nothing until Shutdown clears the flag.
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        HudSurfaceOwnership.OwnershipChanged += OnChanged;
        UiCoverageSettings.SettingsChanged += OnChanged;
        HudThemePackages.Changed += OnChanged;
    }

    internal static void Shutdown()
    {
        // Shutdown detaches and resets alpha memory even if Initialize never ran.
        if (_initialized)
        {
            HudSurfaceOwnership.OwnershipChanged -= OnChanged;
            UiCoverageSettings.SettingsChanged -= OnChanged;
            HudThemePackages.Changed -= OnChanged;
            _initialized = false;
        }
        Detach();
        VanillaHudElementAlpha.Reset();
    }

    // A stale ticker, alpha memory, or icon hold cannot survive a lobby boundary.
    internal static void ResetForSession()
    {
        Detach();
        VanillaHudElementAlpha.Reset();
    }

    internal static void Attach(HUDManager hud)
    {
        if (hud == null)
        {
            return;
        }
        // Re-attaching the same HUD while a ticker still lives only re-evaluates. Re-capturing the
        // stock colours here could record themed colours as stock.
        if (_hud == hud && _ticker != null)
        {
            Evaluate();
            return;
        }
        // The previous HUD is detached first so its stock state is handed back before new stock
        // colours are captured.
        Detach();
        // Without all four stock parts the renderer stays detached.
        if (hud.Clock == null || hud.Clock.canvasGroup == null || hud.clockNumber == null || hud.clockIcon == null)
        {
            return;
        }

        _hud = hud;
        _group = hud.Clock.canvasGroup;
        _number = hud.clockNumber;
        _icon = hud.clockIcon;
        // Retained from the HUD set so an uninstalled pack can hand its frame back.
        // The nearest ancestor drawn with the stock dialogue-box sprite is the framed panel.
        Transform indicator = _number.transform.parent;
        Transform parent = hud.HUDContainer != null ? hud.HUDContainer.transform : _group.transform.parent;
        // The walk stops before the HUD container, or before the group's parent. If no framed
        // ancestor is found, the frame colour falls back to white and the frame counts as
        // disabled.
        while (indicator != null && indicator != parent)
        {
            UI.Image image = indicator.GetComponent<UI.Image>();
            if (image != null && image.sprite != null && image.sprite.name == "DialogueBoxSimple" && image.type == UI.Image.Type.Sliced)
            {
                _stockFrame = image;
                break;
            }
            indicator = indicator.parent;
        }
        _numberStock = VanillaUiThemePolish.StockColorOf(_number);
        _iconStock = VanillaUiThemePolish.StockColorOf(_icon);
        _frameStock = _stockFrame != null ? VanillaUiThemePolish.StockColorOf(_stockFrame) : Color.white;
        _frameEnabled = _stockFrame != null && _stockFrame.enabled;
        _handback = new object[] { _number, _icon, _stockFrame };
        // HudOpacity is stripped from the live target, so the intended alpha is held without the
        // opacity scaling.
        _intendedAlpha = VanillaHudElementAlpha.Intended(hud.Clock, HudOpacity.Remove(hud.Clock, hud.Clock.targetAlpha));

        Transform mover = hud.HUDContainer != null ? hud.HUDContainer.transform : _group.transform;
        GameObject host = new GameObject("SYVADEX_ClockTicker");
        // Parenting under the HUD keeps the ticker's LateUpdate running every frame. It is
        // destroyed only through Detach.
        host.transform.SetParent(mover, false);
        _ticker = host.AddComponent<ClockRendererTicker>();
        Evaluate();
    }

    internal static void Evaluate()
    {
        if (_hud == null || _group == null)
        {
            if (_engaged)
            {
                Detach();
            }
            return;
        }
        if (!StatusTextCoverageGate.ClockChromeActive)
        {
            Disengage();
            return;
        }
        if (!_engaged)
        {
            _engaged = true;
            // Already visible on Engage is a settled precondition, not an introduction the player watched appear.
            _introEdge = default;
            _introEdge.Step(_hud.Clock.targetAlpha > 0f);
        }
        SyncThemeSlot();
        // The order matters: read the game state, refresh the slot, then push the state to the
        // view.
        if (_prefabView != null)
        {
            ReadPrefabState();
            ThemeSlot.Refresh();
            ApplyPrefabState();
        }
    }

    // Catches show and hide. While a ship intro phase drives targetAlpha, the stock clock never toggles visibility, so nothing fires.
    internal static void OnClockVisibleSet(HUDManager hud, bool visible)
    {
        if (hud != _hud)
        {
            return;
        }
        // Evaluate runs first so that the engaged state and the bound view reflect the current
        // settings before the edge is tested.
        Evaluate();
        // The day clock owns the single introduction share, including its icon-only ship-intro states.
        if (_engaged && _introEdge.Step(visible) > 0 && _prefabView == null)
        {
            HudSurfaceSlotMotion.PlayCue(ThemeSlot, HudMotionCue.Introduced);
        }
    }

    // Every alpha write, including the opaque writes the round-end end-step issues on later ticks, so readiness never strands the Clock or the carried compass hidden.
    internal static void OnClockAlphaSet(HUDManager hud, float alpha)
    {
        if (hud != _hud)
        {
            return;
        }
        // The alpha is recorded even without a view, so a prefab bound later starts from the
        // latest write.
        _intendedAlpha = alpha;
        if (_prefabView == null)
        {
            return;
        }
        ThemeSlot.Refresh();
        ApplyPrefabState();
    }

    internal static void OnQuotaVisibleSet(HUDManager hud, bool visible)
    {
        if (hud != _hud)
        {
            return;
        }
        _quotaVisible = visible;
        if (visible)
        {
            // A revealed quota panel is proof the clock prefab was shown.
            _prefabWasVisible = true;
        }
        ApplyPrefabState();
    }

    private static void SyncThemeSlot()
    {
        HudSurfaceRenderer renderer = HudThemePackages.RendererFor(HudSurface.Clock);
        bool prefabRoot = renderer is HudClockPrefabRenderer || renderer is VisorFrameRenderer;
        // Prefab renderers bind the whole canvas group. Other renderers bind the stock frame, then
        // the number's parent, and otherwise nothing.
        Transform root = prefabRoot ? _group.transform : _stockFrame != null ? _stockFrame.transform : _number != null ? _number.transform.parent : null;
        bool changed = !ReferenceEquals(ThemeSlot.Root, root) || !ReferenceEquals(ThemeSlot.Renderer, renderer);
        // Moving onto the prefab root before a view exists re-reads the intended alpha, so a stale dim cannot leak into the prefab.
        if (changed && prefabRoot && _prefabView == null)
        {
            _intendedAlpha = VanillaHudElementAlpha.Intended(_hud.Clock, HudOpacity.Remove(_hud.Clock, _hud.Clock.targetAlpha));
        }
        // Only a renderer rebind changes the surface's declared colours; get-back restored stock otherwise and no-op pinned the themed baseline.
        if (changed && renderer != null && !ThemeSlot.IsThemed)
        {
            RestoreStock();
        }
        ThemeSlot.Bind(root);
        // A different renderer forces a full sync; the same renderer syncs only on change.
        if (!ReferenceEquals(ThemeSlot.Renderer, renderer))
        {
            ThemeSlot.Sync();
        }
        else
        {
            ThemeSlot.SyncIfChanged();
        }
        IHudClockView view = ThemeSlot.Attachment as IHudClockView;
        // The same view keeps its cached compass, group and reveal state. Only a new view reseeds
        // them below.
        if (ReferenceEquals(view, _prefabView))
        {
            return;
        }
        _prefabView = view;
        _prefabCompass = null;
        _prefabGroup = null;
        if (view == null)
        {
            return;
        }
        // The immersive overlay owns its full face and folds the compass inside, so the Clock's compass dock must not paint as well.
        if (view is VisorFrameClockAttachment frame)
        {
            _prefabGroup = frame.Group;
        }
        else
        {
            // The Clock prefab is the last HUD prefab child; its compass dock and canvas group come from there.
            Transform prefabParent = GameplayHudHost.PrefabParent(HudSurface.Clock);
            // If the prefab parent has no children, the compass and group both stay null and the
            // compass toggle below is skipped.
            Transform prefab = prefabParent != null && prefabParent.childCount > 0 ? prefabParent.GetChild(prefabParent.childCount - 1) : null;
            Transform dock = prefab != null ? prefab.Find("Container/Compass") : null;
            _prefabCompass = dock != null ? dock.gameObject : null;
            _prefabGroup = prefab != null ? prefab.GetComponent<CanvasGroup>() : null;
        }
        // A new view starts from the quota panel's current state, so it is not hidden if the panel
        // is already open.
        _quotaVisible = _hud.quotaAnimator != null && _hud.quotaAnimator.GetBool("visible");
        _prefabWasVisible = _quotaVisible;
    }

    private static void ReadPrefabState()
    {
        string source = _number != null ? _number.text : null;
        // Reformatting happens only when the stock text changes, compared ordinally. A null source
        // never differs from the initial null, so _timeText stays null and SetTime receives an
        // empty string.
        if (!string.Equals(source, _timeSource, System.StringComparison.Ordinal))
        {
            _timeSource = source;
            _timeText = HairlineClockFormat.OneLine(source);
        }
        // Without the transpiled per-round writer, quotaAnimator's visible bool is the poll fallback that keeps the day-quota panel in sync.
        if (!ClockQuotaVisibleWriterPatch.Installed)
        {
            Animator animator = _hud.quotaAnimator;
            // An inactive or disabled animator is not read; the last known value is kept.
            if (animator != null && animator.isActiveAndEnabled)
            {
                _quotaVisible = animator.GetBool("visible");
                if (_quotaVisible)
                {
                    _prefabWasVisible = true;
                }
            }
        }
        _shipLeaving = _hud.shipLeavingEarlyIcon != null && _hud.shipLeavingEarlyIcon.enabled;
        GameNetworkManager network = GameNetworkManager.Instance;
        if (network != null && network.localPlayerController != null)
        {
            // Yaw in degrees is mapped to turns, so 90° becomes 0.25. Without a local player the
            // last heading is kept.
            _heading = network.localPlayerController.transform.eulerAngles.y / 360f;
        }
    }

    private static void ApplyPrefabState()
    {
        IHudClockView view = ThemeSlot.Attachment as IHudClockView;
        if (view == null)
        {
            return;
        }
        bool richFace = view is VisorFrameClockAttachment;
        // The rich face always carries the compass at 1. Other prefabs use the recorded vanilla
        // target once revealed, and 0 before that.
        float snappedTarget = richFace ? 1f : _prefabWasVisible ? VanillaClockTarget() : 0f;
        // Carried readiness rides the Clock target.
        view.SetCompassAlpha(HudIdleFade.CarriedCompass(_hud, snappedTarget));
        // Until the prefab has been revealed, its face stays at alpha 0 instead of the intended alpha.
        view.SetAlpha(_prefabWasVisible ? HudOpacity.Apply(_intendedAlpha) : 0f);
        view.SetVisible(_quotaVisible);
        view.SetTime(_timeText ?? string.Empty);
        view.SetShipLeaving(_shipLeaving);
        view.SetHeading(_heading);
        bool compassShown = !UiCoverageSettings.HidesCompass;
        // The prefab's compass dock follows the compass coverage setting.
        if (_prefabCompass != null && _prefabCompass.activeSelf != compassShown)
        {
            _prefabCompass.SetActive(compassShown);
        }
        if (!richFace)
        {
            return;
        }
        // VisorFrame's own setter: the strip depends on whether the ship has landed and on the compass setting.
        ((VisorFrameClockAttachment)view).SetCompassShown(VisorFrameCompassModel.StripShown(Landed(), !compassShown));
    }

    // The recorded vanilla target for the Clock, or the intended alpha when none was recorded.
    private static float VanillaClockTarget()
    {
        // When the Clock has a recorded target of 0.6, that value wins over any intended alpha.
        return VanillaHudElementAlpha.RecordedTargets.TryGetValue(_hud.Clock, out float recorded) ? recorded : _intendedAlpha;
    }

    private static bool Landed()
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && VisorFrameCompassModel.Landed(round.shipDoorsEnabled, round.shipIsLeaving, round.inShipPhase);
    }

    // Hand every Clock colour back, and the frame's enabled state with them.
    private static void RestoreStock()
    {
        VanillaUiThemePolish.RestoreStockColor(_number, _numberStock);
        VanillaUiThemePolish.RestoreStockColor(_icon, _iconStock);
        VanillaUiThemePolish.RestoreStockColor(_stockFrame, _frameStock);
        if (_stockFrame != null)
        {
            _stockFrame.enabled = _frameEnabled;
        }
    }

    internal static CanvasGroup OpacityGroup
    {
        // Null whenever no prefab view is bound, including before Attach.
        get => _prefabView != null ? _prefabGroup : null;
    }

    private static void Disengage()
    {
        // Unbinding and clearing always happen, but the handback runs only on the
        // engaged-to-disengaged edge. Evaluate calls this every LateUpdate while chrome is
        // inactive, so stock colours are not restored repeatedly.
        ThemeSlot.Unbind();
        _prefabView = null;
        _prefabCompass = null;
        _prefabGroup = null;
        // Every pack redraws a fresh declaration next round, so the remembered reveal must never reach it.
        _prefabWasVisible = false;
        if (!_engaged)
        {
            return;
        }
        _engaged = false;
        StockHudHandback.HandBack(_handback, RestoreStock);
    }

    private static void Detach()
    {
        Disengage();
        if (_ticker != null)
        {
            Object.Destroy(_ticker.gameObject);
        }
        _ticker = null;
        _hud = null;
        _group = null;
        _number = null;
        _icon = null;
        _stockFrame = null;
        _handback = null;
        _quotaVisible = false;
        _intendedAlpha = _heading = 0f;
        _timeText = null;
        _timeSource = null;
        _shipLeaving = false;
    }

    private static void OnChanged()
    {
        Evaluate();
    }
}

internal sealed class ClockRendererTicker : MonoBehaviour
{
    private void LateUpdate()
    {
        ClockRenderer.Evaluate();
    }
}

[HarmonyPatch(typeof(HUDManager), "Start")]
internal static class ClockRendererHudStartPatch
{
    [HarmonyPrefix]
    private static void Prefix(HUDManager __instance)
    {
        // Initial alphas are captured before Start runs; attaching waits until Start has finished.
        VanillaHudElementAlpha.CaptureInitial(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        ClockRenderer.Attach(__instance);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClock))]
internal static class ClockRendererSetClockPatch
{
    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        // The text is rewritten before Evaluate, so ReadPrefabState formats the rewritten time.
        ClockFormatRewriter.Apply(__instance);
        ClockRenderer.Evaluate();
        HudIdleFade.ObserveClock(__instance);
    }
}

internal static class ClockFormatRewriter
{
    private static readonly ClockTextRewrite Rewrite = new ClockTextRewrite();

    internal static void Apply(HUDManager hud)
    {
        ClockFormat format = ClockFormatSettings.Effective;
        // Even under Vanilla, the text still passes through the rewrite while Rewrite reports
        // Pending.
        if (format == ClockFormat.TwelveHour && !Rewrite.Pending)
        {
            return;
        }
        TMP_Text number = hud != null ? hud.clockNumber : null;
        if (number == null)
        {
            return;
        }
        string before = number.text;
        string after = Rewrite.Next(before, format);
        // A null result from Next leaves the text as it is, and an identical string is not written
        // back.
        if (after != null && !string.Equals(after, before, System.StringComparison.Ordinal))
        {
            number.text = after;
        }
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockVisible))]
internal static class ClockRendererSetClockVisiblePatch
{
    [HarmonyPrefix]
    private static void Prefix(ref bool visible)
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        visible = ClockVisibilitySettings.Resolve(visible, network != null ? network.localPlayerController : null);
    }

    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance, bool visible)
    {
        ClockRenderer.OnClockVisibleSet(__instance, visible);
    }
}

// The clock prefab's cue inputs as pure data.
internal readonly struct ClockFrame
{
    internal bool Visible { get; }
    // 0..1 across the day bar.
    internal float Progress { get; }
    // Set at or past 16:00.
    internal bool Warning { get; }
    internal bool Leaving { get; }

    internal ClockFrame(bool visible, float progress, bool warning, bool leaving)
    {
        Visible = visible;
        Progress = progress;
        Warning = warning;
        Leaving = leaving;
    }
}

// Pure Clock read: visibility, the day bar's progress, warning and leaving state.
internal static class ClockViewModel
{
    // Where the bar starts and how long it runs in in-game minutes, and the 16:00 warning mark.
    private const float BarStartMinutes = 100f;
    private const float BarLengthMinutes = 980f;
    private const float WarningMinutes = (16f - 6f) * 60f;

    // Map the stock clock normalized-time bool and day length into the prefab's own time-bar math.
    internal static ClockFrame Sample(float normalizedTimeOfDay, float numberOfHours, bool clockVisible, bool leavingIconVisible, bool ownsClock)
    {
        // Any guard failure returns default, which means not visible, progress 0, no warning and
        // not leaving.
        if (!ownsClock || !clockVisible || numberOfHours <= 0f
            || float.IsNaN(normalizedTimeOfDay) || float.IsNaN(numberOfHours)
            || float.IsInfinity(normalizedTimeOfDay) || float.IsInfinity(numberOfHours))
        {
            return default;
        }
        // The day is hidden in normalizedTimeOfDay; recover in-game minutes from that and numberOfHours.
        float minutes = normalizedTimeOfDay * (60f * numberOfHours);
        float progress = System.Math.Max(0f, System.Math.Min(1f, (minutes - BarStartMinutes) / BarLengthMinutes));
        return new ClockFrame(
            visible: true,
            progress: progress,
            warning: minutes >= WarningMinutes,
            leaving: leavingIconVisible);
    }
}

// Config-owned host for the HUD clock's two outside-facility visibility modes.
internal static class ClockVisibilitySettings
{
    internal const string ConfigSection = "Elements";

    internal static ConfigEntry<ClockOutsideMode> Outside { get; private set; }
    internal static ConfigEntry<bool> InsideFacility { get; private set; }

    internal static void BindConfig(ConfigFile config)
    {
        // The config is bound once. A null config leaves both entries null, which Resolve reads as
        // hidden.
        if (Outside != null || config == null)
        {
            return;
        }
        Outside = config.Bind(
            ConfigSection,
            "Clock Outside",
            ClockOutsideMode.Vanilla,
            "Vanilla keeps the game's clock visibility outside the facility. Always also shows it in the ship while the day clock runs. Follows the spectated player when dead; yields to a third-party clock owner.");
        InsideFacility = config.Bind(
            ConfigSection,
            "Clock Inside Facility",
            true,
            "Show the clock inside the facility while the day clock runs; on by default. Follows the spectated player when dead; yields to a third-party clock owner.");
    }

    // The game visibility argument after the two overrides: never below vanilla, never over a third party's clock.
    internal static bool Resolve(bool visible, PlayerControllerB localPlayer)
    {
        // Resolve only ever widens visibility. A true argument passes through unchanged. A false
        // one stays false with no local player, or when a third-party mod has replaced the Clock.
        if (visible || localPlayer == null || HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Clock).Kind == HudSurfaceOwnerKind.Mod)
        {
            return visible;
        }
        // A dead player is judged by where the spectated player stands, not by their own body.
        PlayerControllerB subject = localPlayer.isPlayerDead && localPlayer.spectatedPlayerScript != null ? localPlayer.spectatedPlayerScript : localPlayer;
        if (!subject.isInsideFactory)
        {
            // Unbound config makes Outside null, which compares unequal to Always, so the result
            // is hidden.
            return Outside?.Value == ClockOutsideMode.Always;
        }
        return InsideFacility?.Value ?? false;
    }
}

// Redirects the quotaAnimator's "visible" bool writes in StartOfRound's door-opening and end-of-game coroutines.
[HarmonyPatch]
internal static class ClockQuotaVisibleWriterPatch
{
    private const int WriterCount = 2;

    private static readonly System.Collections.Generic.HashSet<System.Reflection.MethodBase> Hooked = new System.Collections.Generic.HashSet<System.Reflection.MethodBase>();
    private static readonly System.Collections.Generic.HashSet<System.Reflection.MethodBase> Warned = new System.Collections.Generic.HashSet<System.Reflection.MethodBase>();
    /// <summary>
    /// True only when both StartOfRound writers were redirected. If either coroutine drifts or is
    /// missing, ReadPrefabState falls back to polling the quota animator every frame.
    /// </summary>
    internal static bool Installed => Hooked.Count == WriterCount;

    internal static void NotInstalled()
    {
        // Clearing the hooked set makes Installed false, which turns the per-frame poll back on.
        Hooked.Clear();
    }

    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        System.Reflection.MethodInfo opening = AccessTools.Method(typeof(StartOfRound), "openingDoorsSequence");
        System.Reflection.MethodInfo ending = AccessTools.Method(typeof(StartOfRound), "EndOfGame");
        System.Reflection.MethodInfo waitForOpening = opening != null ? AccessTools.EnumeratorMoveNext(opening) : null;
        System.Reflection.MethodInfo endingStep = ending != null ? AccessTools.EnumeratorMoveNext(ending) : null;
        // Only the writers that were found are yielded. Installed can then never reach
        // WriterCount, so polling stays on.
        if (waitForOpening == null || endingStep == null)
        {
            UiPlugin.Log?.LogWarning(
                "ZENRIRIX HUD: a quota visibility writer is missing from StartOfRound; " +
                "the Clock prefab reads quotaAnimator's visible bool each frame instead.");
        }
        if (waitForOpening != null)
        {
            yield return waitForOpening;
        }
        if (endingStep != null)
        {
            yield return endingStep;
        }
    }

    [HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        System.Reflection.MethodInfo setBool = AccessTools.Method(typeof(Animator), nameof(Animator.SetBool), new[] { typeof(string), typeof(bool) });
        System.Reflection.MethodInfo forward = AccessTools.Method(typeof(ClockQuotaVisibleWriterPatch), nameof(SetBool));
        System.Collections.Generic.List<CodeInstruction> result = new System.Collections.Generic.List<CodeInstruction>(instructions);
        bool redirected = false;
        foreach (CodeInstruction instruction in result)
        {
            if (instruction.Calls(setBool))
            {
                // Animator.SetBool(string, bool) is an instance call; static call with the animator as arg0 keeps the stack balance.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = forward;
                redirected = true;
            }
        }
        if (redirected)
        {
            Hooked.Add(__originalMethod);
        }
        else
        {
            // Stock drifted from the read assumption. Drop the seat so Installed reports the degraded state, and name it once.
            // Keyed by MethodBase: each of the two can drift independently.
            Hooked.Remove(__originalMethod);
            if (Warned.Add(__originalMethod))
            {
                UiPlugin.Log?.LogWarning(
                    $"ZENRIRIX HUD: {__originalMethod} sets no Animator bool; " +
                    "the Clock prefab reads quotaAnimator's visible bool each frame instead.");
            }
        }
        return result;
    }

    // Stands in for Animator.SetBool(string, bool) and reports the quota panel's visibility changes.
    private static void SetBool(Animator animator, string name, bool value)
    {
        // Forward first, so the animator already holds the new value when the listeners below read
        // it.
        animator.SetBool(name, value);
        HUDManager hud = HUDManager.Instance;
        // Only the HUD's quota animator writing "visible" notifies anyone. Every other SetBool in
        // these coroutines is forwarded untouched.
        if (hud != null && animator == hud.quotaAnimator && name == "visible")
        {
            ClockRenderer.OnQuotaVisibleSet(hud, value);
            // Reveal re-labels the companion; the round-end hide must not slam the shared idle hold after readiness restored it.
            HudHideHolds.OnQuotaVisibleSet(value);
        }
    }
}

// Pins a shown compass carrier's targetAlpha to a fixed value, remembering the element's own intent for release.
internal static class CompassAlwaysTarget
{
    internal static void Enforce(HUDElement element, float always, ref bool overridden, ref float found)
    {
        float target = element.targetAlpha;
        // Only a target of exactly 0 counts as hidden. It leaves overridden and found untouched.
        if (target == 0f)
        {
            // A hidden element keeps its zero target.
            return;
        }
        if (!overridden)
        {
            // The first enforcing write remembers what the element wanted.
            found = HudOpacity.Remove(element, target);
            overridden = true;
        }
        float applied = HudOpacity.Apply(element, always);
        // The target is written only when it differs, so repeated enforcement does not rewrite an
        // equal value.
        if (target != applied)
        {
            element.targetAlpha = applied;
        }
    }

    internal static void Release(HUDElement element, float found)
    {
        // The remembered intent is re-scaled through HudOpacity for the element on release.
        element.targetAlpha = HudOpacity.Apply(element, found);
    }
}
