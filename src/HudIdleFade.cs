using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

/// <summary>
/// Fades idle HUD elements to a resting opacity and returns them to the game's own value the
/// moment anything new happens.
/// </summary>
internal static class HudIdleFade
{
    /// <summary>
    /// Stays true after the fade is switched off while any element still carries a rewritten alpha,
    /// so Frame keeps running until those are written back to the game's value.
    /// </summary>
    internal static bool Active => _any || _pending || _staleCount > 0;

    /// <summary>
    /// Slot indices into the per-element arrays below; ElementAt and ElementCount have to agree
    /// with them.
    /// </summary>
    private const int Hotbar = 0, Vitals = 1, Clock = 2, Compass = 3, Chat = 4, ControlTips = 5;
    private const int ElementCount = 6;

    private static readonly HudIdleMode[] Modes = new HudIdleMode[ElementCount];
    /// <summary>
    /// Seconds since the element's last activity; Step never lets it go past _delay.
    /// </summary>
    private static readonly float[] IdleFor = new float[ElementCount];
    /// <summary>
    /// Fade progress from 0 to 1: 0 leaves the game's value alone, 1 sits at the resting level.
    /// </summary>
    private static readonly float[] Weight = new float[ElementCount];

    private static bool _any;
    private static bool _pinned;
    private static float _delay;
    private static float _resting;
    private static float _chatResting;
    private static float _fadeSeconds;

    // Elements whose target has to be written again; WasBlocked pushes after a block releases.
    private static readonly bool[] Dirty = new bool[ElementCount];
    private static readonly bool[] WasBlocked = new bool[ElementCount];
    private static bool _pending;
    /// <summary>
    /// Change only through SetStale, which keeps _staleCount equal to the number of set bits.
    /// </summary>
    private static readonly bool[] Stale = new bool[ElementCount];
    // Elements whose written alpha differs from the vanilla one, counted as their bits are set
    // and cleared.
    private static int _staleCount;
    private static bool _subscribed;

    private static HotbarWake _hotbar;

    private static bool _installed;
    private static AccessTools.FieldRef<HUDManager, int> _previousHoursRef;
    private static bool _previousHoursResolved;
    /// <summary>
    /// Sentinel that differs from any real hour, so the first ObserveClock after a reset wakes the
    /// clock.
    /// </summary>
    private static int _clockHour = int.MinValue;
    private static bool _shipLeaving;
    private static string[] _tipTexts;
    private static VitalsWake _vitals;

    /// <summary>
    /// Subscribes to the settings that decide the element modes and reads them.
    /// </summary>
    internal static void Initialize()
    {
        // Keeps a second Initialize from subscribing twice, which would run ReadSettings twice per
        // change.
        if (!_subscribed)
        {
            _subscribed = true;
            HudIdleFadeSettings.SettingsChanged += ReadSettings;
            UiCoverageSettings.SettingsChanged += ReadSettings;
            ControlTipsVisibility.SettingsChanged += ReadSettings;
            HudCriticalPrompt.Changed += ReadSettings;
        }
        ReadSettings();
    }

    internal static void Shutdown()
    {
        if (_subscribed)
        {
            _subscribed = false;
            HudIdleFadeSettings.SettingsChanged -= ReadSettings;
            UiCoverageSettings.SettingsChanged -= ReadSettings;
            ControlTipsVisibility.SettingsChanged -= ReadSettings;
            HudCriticalPrompt.Changed -= ReadSettings;
        }
        // Cleared before Reset so it does not mark the control tips dirty; with nothing pending or
        // stale, Active then drops to false.
        _any = false;
        _pinned = false;
        Reset();
    }

    /// <summary>
    /// Back to all-shown and all-fresh.
    /// </summary>
    internal static void Reset()
    {
        Array.Clear(IdleFor, 0, ElementCount);
        Array.Clear(Weight, 0, ElementCount);
        Array.Clear(Dirty, 0, ElementCount);
        Array.Clear(WasBlocked, 0, ElementCount);
        _pending = false;
        Array.Clear(Stale, 0, ElementCount);
        _staleCount = 0;
        _hotbar.Reset();
        // Dirty has just been cleared, so a pinned tips element is marked again so the next push
        // still writes it at full opacity.
        if (_pinned) MarkDirty(ControlTips);
        ResetDriver();
    }

    /// <summary>
    /// The opacity an element ought to have, given how long it has sat unused: the caller's
    /// value while it is busy, easing toward the resting opacity while it is idle.
    /// </summary>
    internal static float Effective(HUDElement element, float intended)
    {
        if (!_any && !_pinned) return intended;

        int slot = SlotOf(element);
        if (slot < 0) return intended;
        // Returns full opacity even when the caller asked for less.
        if (_pinned && slot == ControlTips) return 1f;    // an escape prompt overrules the rest

        float weight = Weight[slot];
        if (weight <= 0f) return intended;

        // Never raises an element already lower than the resting level.
        float resting = Resting(slot);
        // With intended 0.2 and resting 0.3, rested stays 0.2.
        float rested = intended < resting ? intended : resting;

        // At full weight that is the value itself: spelling the blend out instead subtracts and
        // multiplies the same floats and returns the resting opacity a few ULP short.
        return weight >= 1f ? rested : intended + (rested - intended) * weight;
    }

    internal static float CarriedCompass(HUDManager hud, float shown) =>
        HudOpacity.Apply(Effective(hud.Compass, shown));

    internal static float NoteWrite(HUDElement element, float alpha, bool activity = true)
    {
        // Once the fade is off, writes still pass through here until every stale bit is cleared.
        if (!_any && !_pinned && _staleCount == 0) return alpha;

        int slot = SlotOf(element);
        if (slot < 0) return alpha;

        // A write that raises an element above its resting level wakes it.
        if (activity && _any && Modes[slot] != HudIdleMode.Never && alpha > Resting(slot))
            IdleFor[slot] = 0f;

        float rewritten = Effective(element, alpha);
        SetStale(slot, rewritten != alpha);
        return rewritten;
    }

    /// <summary>
    /// Wakes an element for a change the writes above never see.
    /// </summary>
    internal static void Ping(HUDElement element)
    {
        if (!_any) return;

        int slot = SlotOf(element);
        if (slot >= 0) IdleFor[slot] = 0f;
    }

    /// <summary>
    /// Wakes the hotbar when <see cref="HotbarWake"/> reports a change on the selected slot.
    /// </summary>
    internal static void NoteHotbar(HUDElement inventory, int slot, int kind, int number, int capacity, int spare,
        bool throwShown, int throwCount, bool throwHeld)
    {
        if (_hotbar.Step(slot, kind, number, capacity, spare, throwShown, throwCount, throwHeld))
        {
            Ping(inventory);
        }
    }

    internal static void ForgetHotbar() => _hotbar.Reset();

    /// <summary>
    /// The once-per-update step while the HUD is visible.
    /// </summary>
    internal static void Tick(float deltaSeconds)
    {
        if (!_any) return;
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        // A negative delta counts as zero, so idle time never runs backwards.
        float delta = deltaSeconds > 0f ? deltaSeconds : 0f;

        // A playing planet intro wakes the element that holds it.
        Transform introToClose = PlanetCardPresenter.PlayingIntro(hud) != 0 ? hud.planetIntroAnimator.transform : null;

        for (int slot = 0; slot < ElementCount; slot++)
        {
            HUDElement element = ElementAt(hud, slot);
            // Clear also marks a partly faded element dirty, so the next push returns it to the
            // game's value.
            if (element == null || Modes[slot] == HudIdleMode.Never) { Clear(slot); continue; }

            // Another consumer holding this element hidden stops the fade; chat keeps easing back.
            if (HudIdleFade.HeldToHide(element.canvasGroup))
            {
                if (slot == Chat) CarryChat(delta);
                else Clear(slot);
                continue;
            }

            // Only a canvas group that contains the intro animator is woken by it.
            if (introToClose != null && element.canvasGroup != null && introToClose.IsChildOf(element.canvasGroup.transform))
                IdleFor[slot] = 0f;

            Step(slot, delta);
        }
    }

    /// <summary>
    /// Per-frame step while no element may fade: every element is cleared, except chat, which
    /// keeps easing back toward full opacity.
    /// </summary>
    internal static void Block(float deltaSeconds)
    {
        float delta = deltaSeconds > 0f ? deltaSeconds : 0f;
        for (int slot = 0; slot < ElementCount; slot++)
        {
            // A chat set to Never is cleared like the rest rather than eased.
            if (slot == Chat && Modes[Chat] != HudIdleMode.Never) CarryChat(delta);
            else Clear(slot);
        }
    }

    internal static void Frame(
        HUDManager hud,
        bool visible,
        float deltaSeconds,
        IReadOnlyDictionary<HUDElement, float> vanillaTargets)
    {
        // Push runs on hidden frames as well, so blocked and cleared elements still get written.
        if (!Active || hud == null) return;

        if (visible) Tick(deltaSeconds);
        else Block(deltaSeconds);

        Push(hud, vanillaTargets);
    }

    /// <summary>
    /// Writes each changed element's target from the vanilla value and the fade's weight.
    /// </summary>
    private static void Push(HUDManager hud, IReadOnlyDictionary<HUDElement, float> vanillaTargets)
    {
        // Every dirty element is handled in this pass, so the flag is dropped up front.
        _pending = false;

        for (int slot = 0; slot < ElementCount; slot++)
        {
            HUDElement element = ElementAt(hud, slot);
            CanvasGroup group = element?.canvasGroup;

            bool blocked = element == null || HudSuppressionRegistry.IsSuppressed(group) ||
                HudSuppressionRegistry.IsFadingIn(group);
            // The first unblocked frame forces a rewrite even when nothing is dirty, because
            // targetAlpha was not written while the element was blocked.
            bool thawed = WasBlocked[slot] && !blocked;
            WasBlocked[slot] = blocked;

            // Minimal chat owns its own target.
            if (slot == Chat && ChatMinimal.OwnsChatTarget)
            {
                // WasBlocked is updated above before this skip, so handing chat back does not look
                // like a thaw later.
                Dirty[slot] = false;
                continue;
            }

            if (!Dirty[slot] && !thawed) continue;

            Dirty[slot] = false;

            // An element with no recorded game target is left alone, and its dirty flag is still
            // dropped.
            if (element != null && vanillaTargets.TryGetValue(element, out float restored))
            {
                float opacity = Effective(element, restored);
                float themedOpacity = HudOpacity.Apply(element, opacity);

                bool suppressed = HudSuppressionRegistry.UpdateHeldTarget(element, themedOpacity) ||
                    HudSuppressionRegistry.IsFadingIn(group, element);

                if (!blocked) element.targetAlpha = themedOpacity;

                // A blocked element whose held target the registry did not take can only become
                // stale here, never clear, so Active stays on until a later push writes it.
                if (!blocked || suppressed) SetStale(slot, opacity != restored);
                else if (opacity != restored) SetStale(slot, true);

                // Runs even when the element was blocked.
                Landed(hud, element, opacity);
            }
        }
    }

    private static void Step(int slot, float delta)
    {
        float idleFor = IdleFor[slot];
        float delayDelta = delta;
        if (idleFor < _delay)
        {
            // With delay 4, idleFor 3.9 and delta 0.3, idleFor stops at 4 and delayDelta is 0.1.
            idleFor += delta;
            if (idleFor >= _delay)
            {
                delayDelta = idleFor - _delay;
                idleFor = _delay;
            }
        }
        IdleFor[slot] = idleFor;

        // A reset of IdleFor by a wake turns the target back to 0, and the weight eases down over
        // _fadeSeconds.
        float target = idleFor >= _delay ? 1f : 0f;
        float weight = Weight[slot];
        if (weight == target) return;

        // Only the time past the delay advances the fade on the frame the delay runs out.
        float direction = _fadeSeconds > 0f ? delayDelta / _fadeSeconds : 1f;
        float next = target > weight ? MathF.Min(target, weight + direction)
                                  : MathF.Max(target, weight - direction);
        // Unchanged weight marks nothing dirty, so a settled element costs no push.
        if (next == weight) return;

        Weight[slot] = next;
        MarkDirty(slot);
    }

    /// <summary>
    /// Eases chat back toward full opacity while it is held or blocked.
    /// </summary>
    private static void CarryChat(float delta)
    {
        float weight = Weight[Chat];
        // Only a chat woken before its delay ran out eases back; a chat already idle keeps its
        // weight.
        if (IdleFor[Chat] >= _delay || weight <= 0f) return;

        float next = _fadeSeconds > 0f ? MathF.Max(0f, weight - delta / _fadeSeconds) : 0f;
        if (next == weight) return;

        Weight[Chat] = next;
        MarkDirty(Chat);
    }

    private static void Clear(int slot)
    {
        IdleFor[slot] = 0f;
        // Repeated clears of a settled element push nothing.
        if (Weight[slot] == 0f) return;

        Weight[slot] = 0f;
        MarkDirty(slot);
    }

    private static void MarkDirty(int slot)
    {
        Dirty[slot] = true;
        _pending = true;
    }

    private static void SetStale(int slot, bool stale)
    {
        // Count changes only on a real flip, so calling this twice with the same value is
        // harmless.
        if (Stale[slot] == stale) return;
        Stale[slot] = stale;
        _staleCount += stale ? 1 : -1;
    }

    /// <summary>
    /// True while any consumer other than prefab-theme holds this group.
    /// </summary>
    internal static bool HeldToHide(CanvasGroup group)
    {
        int holders = HudSuppressionRegistry.HolderCount(group);
        if (holders == 0) return false;
        // A hold by "prefab-theme" alone does not count; two or more holders always do.
        return holders > 1 || !HudSuppressionRegistry.IsHeldBy(group, "prefab-theme");
    }

    private static float Resting(int slot) =>
        Modes[slot] == HudIdleMode.Hide ? 0f : (slot == Chat ? _chatResting : _resting);

    /// <summary>
    /// Read through HUDManager.Instance each call, so an element from a previous scene's
    /// HUDManager is never matched.
    /// </summary>
    private static int SlotOf(HUDElement element)
    {
        HUDManager hud = HUDManager.Instance;
        if (element == null || hud == null) return -1;

        for (int slot = 0; slot < ElementCount; slot++)
        {
            if (ReferenceEquals(ElementAt(hud, slot), element)) return slot;
        }
        return -1;
    }

    private static HUDElement ElementAt(HUDManager hud, int slot) => slot switch
    {
        Hotbar => hud.Inventory,
        Vitals => hud.PlayerInfo,
        Clock => hud.Clock,
        Compass => hud.Compass,
        Chat => hud.Chat,
        ControlTips => hud.Tooltips,
        _ => null,
    };

    private static void ReadSettings()
    {
        // Read before anything changes, so the WasBlocked reset below only happens on the switch
        // from inactive to active.
        bool wasActive = Active;
        bool enabled = HudIdleFadeSettings.Enabled?.Value == true;

        _delay = HudIdleFadeSettings.DelaySeconds?.Value ?? 0f;
        _resting = HudIdleFadeSettings.RestingOpacity?.Value ?? 0f;
        // Only a chat set to Fade uses Chat Idle Opacity; Follow also resolves to Fade but rests
        // at the shared resting opacity.
        _chatResting = HudIdleFadeSettings.Chat?.Value == HudIdleMode.Fade
            ? UiCoverageSettings.ChatIdleOpacity?.Value ?? 0f
            : _resting;
        _fadeSeconds = HudIdleFadeSettings.FadeSeconds?.Value ?? 0f;

        Modes[Hotbar] = Resolve(HudIdleFadeSettings.Hotbar, enabled);
        Modes[Vitals] = Resolve(HudIdleFadeSettings.Vitals, enabled);
        // The clock has no setting of its own and fades whenever the master switch is on.
        Modes[Clock] = enabled ? HudIdleMode.Fade : HudIdleMode.Never;
        Modes[Compass] = Resolve(HudIdleFadeSettings.Compass, enabled);
        Modes[Chat] = Resolve(HudIdleFadeSettings.Chat, enabled);
        bool pinned = ControlTipsVisibility.Pinned;
        // Pinned tips never fade; Effective holds them at full opacity instead.
        Modes[ControlTips] = pinned ? HudIdleMode.Never : Resolve(HudIdleFadeSettings.ControlTips, enabled);

        bool pinChanged = pinned != _pinned;
        _pinned = pinned;
        // The tips are rewritten on any pin change, since their value flips between 1 and the
        // faded one.
        if (pinChanged) MarkDirty(ControlTips);

        bool any = false;
        for (int slot = 0; slot < ElementCount; slot++)
        {
            if (Modes[slot] == HudIdleMode.Never) { Clear(slot); continue; }
            any = true;
            // A partly faded element is pushed again because its resting level may just have
            // changed.
            if (Weight[slot] > 0f) MarkDirty(slot);
        }

        // Push has not run while inactive, so WasBlocked holds an old frame's state; clearing it
        // keeps that from reading as a thaw.
        if ((any || pinChanged) && !wasActive) Array.Clear(WasBlocked, 0, ElementCount);

        _any = any;
    }

    private static HudIdleMode Resolve(ConfigEntry<HudIdleMode> entry, bool enabled)
    {
        if (!enabled) return HudIdleMode.Never;
        HudIdleMode raw = entry?.Value ?? HudIdleMode.Follow;
        if (raw == HudIdleMode.Follow) return HudIdleMode.Fade;
        // Any other mode, Minimal included, is treated as Never here.
        return raw == HudIdleMode.Fade || raw == HudIdleMode.Hide ? raw : HudIdleMode.Never;
    }

    private static void Unpin()
    {
        if (!_pinned) return;
        _pinned = false;
        MarkDirty(ControlTips);
    }

    /// <summary>
    /// Element-specific follow-up once a write lands. Only the clock needs one.
    /// </summary>
    private static void Landed(HUDManager hud, HUDElement element, float effective)
    {
        if (ReferenceEquals(element, hud.Clock))
            ClockRenderer.OnClockAlphaSet(hud, effective);
    }

    private static void ResetDriver()
    {
        _clockHour = int.MinValue;
        _shipLeaving = false;
        _tipTexts = null;
        _vitals.Reset();
    }

    // --------------------------------------------------------------- Driver

    private static void Drive()
    {
        if (!Active) return;
        Frame(HUDManager.Instance, GameplayUiVisibility.IsVisible, UnityEngine.Time.unscaledDeltaTime,
            VanillaHudElementAlpha.RecordedTargets);
    }

    private static void OnVisibilityChanged(bool visible)
    {
        // An immediate zero-delta block frame clears elements as the HUD hides rather than a tick
        // later.
        if (!visible) Frame(HUDManager.Instance, false, 0f, VanillaHudElementAlpha.RecordedTargets);
    }

    /// <summary>
    /// Wakes the clock when its displayed hour changes or the ship-leaving icon appears.
    /// </summary>
    internal static void ObserveClock(HUDManager hud)
    {
        if (!_any || hud == null) return;

        int hour = DisplayedHour(hud);
        bool leaving = hud.shipLeavingEarlyIcon != null && hud.shipLeavingEarlyIcon.enabled;
        // The ship-leaving icon wakes the clock only when it appears, not for as long as it stays
        // up.
        if (hour != _clockHour || (leaving && !_shipLeaving)) Ping(hud.Clock);
        _clockHour = hour;
        _shipLeaving = leaving;
    }

    /// <summary>
    /// Wakes the control tips when any of their lines changes text.
    /// </summary>
    internal static void ObserveControlTips(HUDManager hud)
    {
        if (!_any || hud == null) return;
        TextMeshProUGUI[] lines = hud.controlTipLines;
        if (lines == null) return;

        // A fresh array is all null, so every non-null line reads as changed once and the tips
        // wake a single time.
        if (_tipTexts == null || _tipTexts.Length != lines.Length) _tipTexts = new string[lines.Length];

        bool changed = false;
        for (int line = 0; line < lines.Length; line++)
        {
            string text = lines[line] != null ? lines[line].text : null;
            if (string.Equals(text, _tipTexts[line], StringComparison.Ordinal)) continue;
            _tipTexts[line] = text;
            changed = true;
        }
        if (changed) Ping(hud.Tooltips);
    }

    /// <summary>
    /// Wakes the vitals element when the local player's vital inputs change between frames.
    /// </summary>
    internal static void ObserveVitals(PlayerControllerB player)
    {
        if (!_any || player == null) return;
        GameNetworkManager network = GameNetworkManager.Instance;
        // Only the living local player drives the vitals.
        if (network == null || player != network.localPlayerController || player.isPlayerDead) return;
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;

        // The held battery item reads back as its instance id; zero means nothing held.
        GrabbableObject held = player.currentlyHeldObjectServer;
        bool battery = held != null && held.itemProperties != null
            && held.itemProperties.requiresBattery && held.insertedBattery != null;
        int itemId = battery ? held.GetInstanceID() : 0;
        int chargeStep = battery ? VitalsWake.ChargeStep(held.insertedBattery.charge) : 0;

        // -1 stands for no reading; a change between a reading and none still wakes the vitals.
        int oxygenPercent = -1;
        int oxygenLit = -1;
        OxygenMeterReader oxygen = OxygenMeterReader.Shared;
        if (oxygen != null && oxygen.TryRead(out float percent))
        {
            oxygenPercent = VisorFrameHotbarBars.Percent(percent);
            oxygenLit = VisorFrameHotbarBars.LitTicks(oxygenPercent);
        }

        if (_vitals.Step(player.health, player.sprintMeter, VitalsWake.Pounds(player.carryWeight), itemId, chargeStep, oxygenPercent, oxygenLit))
            Ping(hud.PlayerInfo);
    }

    /// <summary>
    /// Feeds the selected hotbar gauge into the hotbar wake.
    /// </summary>
    internal static void ObserveHotbar(int selectedSlot, in VisorHotbarGauge selected, bool throwShown, int throwCount, bool throwHeld)
    {
        if (!_any) return;

        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network != null ? network.localPlayerController : null;
        if (player == null) return;

        // A dead player carries nothing into the next comparison.
        if (player.isPlayerDead)
        {
            ForgetHotbar();
            return;
        }

        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        // Charge gauges are compared as a percentage, the other kinds by rounds.
        int number = selected.Kind == VisorHotbarGaugeKind.Charge
            ? VisorFrameHotbarBars.Percent(selected.Charge) : selected.Rounds;
        NoteHotbar(hud.Inventory, selectedSlot, WakeKind(selected.Kind), number, selected.Capacity, selected.Spare,
            throwShown, throwCount, throwHeld);
    }

    private static int WakeKind(VisorHotbarGaugeKind kind) => kind switch
    {
        VisorHotbarGaugeKind.Charge => HotbarWake.Charge,
        VisorHotbarGaugeKind.Ammo => HotbarWake.Ammo,
        VisorHotbarGaugeKind.Pull => HotbarWake.Pull,
        _ => HotbarWake.None,
    };

    /// <summary>
    /// The hour the HUD last painted, read from HUDManager's private field; falls back to the
    /// last observed hour when the field cannot be reached.
    /// </summary>
    private static int DisplayedHour(HUDManager hud)
    {
        if (!_previousHoursResolved)
        {
            // Resolved once; a failed lookup is not retried, and DisplayedHour then returns
            // _clockHour, so only the ship-leaving icon can wake the clock.
            _previousHoursResolved = true;
            try
            {
                _previousHoursRef = AccessTools.FieldRefAccess<HUDManager, int>("previousHours");
            }
            catch (Exception e)
            {
                _previousHoursRef = null;
                UiPlugin.Log?.LogWarning($"[SYVADEX] HUDManager.previousHours is unavailable; the idle clock wakes only on vanilla's own writes and the ship-leaving glyph: {e.Message}");
            }
        }
        if (_previousHoursRef == null) return _clockHour;
        return _previousHoursRef(hud);
    }

    internal static void Install(Harmony harmony)
    {
        if (_installed) return;
        _installed = true;
        // The teardown is registered before anything is hooked, so a partial install is still
        // undone.
        ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, nameof(HudIdleFade), Uninstall);

        Initialize();
        GameplayUiVisibility.VisibilityChanged += OnVisibilityChanged;

        if (harmony != null)
        {
            // Each patch class has its own try, so one failing does not stop the other.
            try { harmony.PatchAll(typeof(HudIdleFadeVitalsPatch)); }
            catch (Exception e)
            {
                UiPlugin.Log?.LogWarning($"[SYVADEX] {nameof(HudIdleFadeVitalsPatch)} was not applied ({e.GetType().Name}: {e.Message}); the vitals wake only on vanilla's own writes.");
            }
            try { harmony.PatchAll(typeof(TerminalChatPingPatches)); }
            catch (Exception e)
            {
                UiPlugin.Log?.LogWarning($"[SYVADEX] {nameof(TerminalChatPingPatches)} was not applied ({e.GetType().Name}: {e.Message}); leaving the terminal wakes the idle or Minimal chat.");
            }
        }

        ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, nameof(HudIdleFade), Drive);
    }

    private static void Uninstall()
    {
        if (!_installed) return;
        _installed = false;
        GameplayUiVisibility.VisibilityChanged -= OnVisibilityChanged;
        // Unpin and Clear(Chat) mark those elements dirty; chat is zeroed here because Block would
        // only ease it.
        Unpin();
        Clear(Chat);
        // Has to run before Shutdown, which clears _any and the dirty flags and would make this
        // frame a no-op.
        Frame(HUDManager.Instance, false, 0f, VanillaHudElementAlpha.RecordedTargets);
        Shutdown();
    }
}

/// <summary>
/// The vitals plate's input record.
/// </summary>
internal struct VitalsWake
{
    /// <summary>
    /// Carry weight above 1, scaled by 105 and clamped at 100 first: 1.2 gives 21, and anything at
    /// or below 1 gives 0.
    /// </summary>
    internal static int Pounds(float carryWeight) =>
        (int) Math.Round(Math.Clamp(carryWeight - 1f, 0f, 100f) * 105f);

    /// <summary>
    /// The battery charge in tenths.
    /// </summary>
    internal static int ChargeStep(float charge) => (int) Math.Floor(Math.Clamp(charge, 0f, 1f) * 10f);

    private bool _primed;
    private int _health;
    private int _pounds;
    private int _item;
    private int _step;
    private int _oxygenLit;

    internal void Reset() => _primed = false;

    /// <summary>
    /// Steps the compare, returning true for a real change, while the sprint meter is below full
    /// or while the oxygen reserve is low. The first read only primes.
    /// </summary>
    internal bool Step(int health, float sprintMeter, int pounds, int itemId, int chargeStep, int oxygenPercent, int oxygenLit)
    {
        // The first read after a reset only primes the comparison, but a draining sprint meter or
        // low oxygen still wakes it.
        bool changed = _primed
            && (health != _health || pounds != _pounds || itemId != _item
                || chargeStep != _step || oxygenLit != _oxygenLit);
        _primed = true;
        _health = health;
        _pounds = pounds;
        _item = itemId;
        _step = chargeStep;
        _oxygenLit = oxygenLit;
        // A sprint meter below full or oxygen under 25 percent returns true every frame and keeps
        // the vitals awake.
        return changed || sprintMeter < 1f
            || (oxygenPercent >= 0 && oxygenPercent < 25);
    }
}

/// <summary>
/// The hotbar's input record: wakes on a change to the selected slot's gauge kind, capacity,
/// spare count, number or throw state. The first read only primes.
/// </summary>
internal struct HotbarWake
{
    internal const int None = 0;
    internal const int Charge = 1;
    internal const int Ammo = 2;
    internal const int Pull = 3;
    /// <summary>
    /// Capacity that marks an ammo gauge read as a banded meter in NumberWakes.
    /// </summary>
    internal const int Meter = 100;

    private bool _primed;
    private bool _throwShown;
    private bool _throwHeld;
    private int _slot;
    private int _kind;
    private int _number;
    private int _capacity;
    private int _spare;
    private int _throwCount;

    internal void Reset() => _primed = false;

    internal bool Step(int slot, int kind, int number, int capacity, int spare, bool throwShown, int throwCount, bool throwHeld)
    {
        // A change of selected slot never wakes; it only re-primes the record for the new slot.
        bool changed = _primed && slot == _slot
            && (kind != _kind || capacity != _capacity || spare != _spare
                || NumberWakes(kind, capacity, number, _number)
                || throwShown != _throwShown || throwCount != _throwCount || throwHeld != _throwHeld);
        _primed = true;
        _slot = slot;
        _kind = kind;
        _number = number;
        _capacity = capacity;
        _spare = spare;
        _throwShown = throwShown;
        _throwCount = throwCount;
        _throwHeld = throwHeld;
        return changed;
    }

    // A charge wakes only on dropping below 20; an ammo meter wakes on a change of its tens band.
    private static bool NumberWakes(int kind, int capacity, int number, int was)
    {
        // Wakes only on crossing below 20: 21 to 19 wakes, 19 to 15 or any rise does not.
        if (kind == Charge) return number < 20 && was >= 20;
        // On a meter, 15 to 11 stays in band 2 and does not wake, while 11 to 10 drops to band 1
        // and does.
        return number != was && (kind != Ammo || capacity != Meter || Band(number) != Band(was));
    }

    /// <summary>
    /// Bands 1 to 10 as 1 and 11 to 20 as 2; 0 is its own band.
    /// </summary>
    private static int Band(int number) => (number + 9) / 10;
}

/// <summary>
/// Feeds the local player's vitals into the idle fade after each controller update.
/// </summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "LateUpdate")]
internal static class HudIdleFadeVitalsPatch
{
    [HarmonyPostfix]
    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        => HudIdleFade.ObserveVitals(__instance);
}

// Opening and leaving the terminal run inside a TerminalChatPing scope; the finalizers close it
// even when the original throws.
[HarmonyPatch]
internal static class TerminalChatPingPatches
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void PreBeginUsingTerminal() => TerminalChatPing.Enter();

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
    [HarmonyFinalizer]
    private static void FinalizeBeginUsingTerminal() => TerminalChatPing.Exit();

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void PreQuitTerminal() => TerminalChatPing.Enter();

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
    [HarmonyFinalizer]
    private static void FinalizeQuitTerminal() => TerminalChatPing.Exit();
}
