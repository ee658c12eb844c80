using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

// A numeric readout for the weight meter: the meter still sets the game's float("weight") animator value,
// while the counter text shows the current value in the player's chosen unit
// (105 lb per unit of carryWeight above 1, rounded). Prefix is an exact no-op for Off - the game text.
[HarmonyPatch(typeof(HUDManager), "UpdateWeightCounter")]
internal static class WeightUnitReadout
{
    private static bool _installed;
    private static Cache _cache;
    private static ReadyRefresh _readyRefresh;

    internal static bool TryFormat(WeightUnit unit, float carryWeight, out int pounds, out string text)
    {
        // A fresh cache on each call, so this neither reads nor changes the shared _cache that
        // Prefix uses.
        var cache = default(Cache);
        return cache.TryFormat(unit, carryWeight, out pounds, out text);
    }

    internal static void Install(Harmony harmony)
    {
        if (_installed || harmony == null) return;
        try { harmony.PatchAll(typeof(WeightUnitReadout)); }
        catch (Exception ex)
        {
            UiPlugin.Log?.LogWarning($"[SYVADEX] Weight unit patch was not applied ({ex.Message}); the game's weight text is unchanged.");
            return;
        }
        // This is set only after patching succeeds. On failure nothing is registered and Prefix
        // passes through.
        _installed = true;
        ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, nameof(WeightUnitReadout), Uninstall);
        PlayerHudSettings.WeightUnitEntry.SettingChanged += OnUnitChanged;
        // Checked every frame: the readout is refreshed once per HUD and local player as soon as both are ready.
        ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, nameof(WeightUnitReadout), RefreshWhenReady);
        // Called once now so a HUD that is already up does not wait for the first tick.
        RefreshWhenReady();
    }

    private static void Uninstall()
    {
        if (!_installed) return;
        // Cleared before the refresh below, so the still-patched Prefix returns true and
        // UpdateWeightCounter runs the game's own code, which puts the stock text back. If this
        // ran after RefreshWeight, the readout would be rewritten instead.
        _installed = false;  // Harmony patches are not removed on disable (by design); and an orphan must be no-op
        PlayerHudSettings.WeightUnitEntry.SettingChanged -= OnUnitChanged;
        _cache = default;
        // With Off the game text is already showing, so no repaint is needed.
        if (PlayerHudSettings.WeightUnitEntry.Value != WeightUnit.Auto) RefreshWeight();
        // This is reset after RefreshWeight has recorded the pair, so a later Install refreshes
        // once again.
        _readyRefresh = default;
    }

    private static void RefreshWhenReady()
    {
        if (!_installed) return;
        var unit = PlayerHudSettings.WeightUnitEntry.Value;
        if (unit == WeightUnit.Auto) return;   // the game's own text, nothing to refresh
        if (!TryGetReadyHud(out var hud, out var player))
        {
            // Clearing the record here means a HUD or player that comes back counts as new and is
            // refreshed.
            _readyRefresh = default;   // not ready yet - the tick retries next frame
            return;
        }
        if (_readyRefresh.ShouldRefresh(unit, hud, player)) hud.UpdateWeightCounter();
    }

    private static void OnUnitChanged(object sender, EventArgs args)
        => RefreshWeight();

    private static void RefreshWeight()
    {
        if (!TryGetReadyHud(out var hud, out var player))
        {
            _readyRefresh = default;
            return;
        }
        // The result is ignored. The call records this pair so the tick does not refresh it a
        // second time. With Off it clears the record instead.
        _readyRefresh.ShouldRefresh(PlayerHudSettings.WeightUnitEntry.Value, hud, player);
        // This also runs for Off, where Prefix lets the original run and restore the game text.
        hud.UpdateWeightCounter();
    }

    private static bool TryGetReadyHud(out HUDManager hud, out PlayerControllerB player)
    {
        hud = HUDManager.Instance;
        var controller = GameNetworkManager.Instance;
        player = controller != null ? controller.localPlayerController : null;
        return hud != null && hud.weightCounter != null && hud.weightCounterAnimator != null && player != null;
    }

    // Runs for every UpdateWeightCounter call; for a chosen unit it writes the counter itself and skips the original,
    // so the game's text does not overwrite the readout.
    private static bool Prefix(HUDManager __instance)
    {
        if (!_installed) return true;
        var unit = PlayerHudSettings.WeightUnitEntry.Value;
        if (unit == WeightUnit.Auto) return true;
        var controller = GameNetworkManager.Instance;
        if (controller == null || controller.localPlayerController == null
            || __instance == null || __instance.weightCounter == null)
            return true;   // not ready - the original (and its null handling) runs as before
        if (!_cache.TryFormat(unit, controller.localPlayerController.carryWeight,
                              out var pounds, out var text))
            return true;
        if (__instance.weightCounter.text != text)
            __instance.weightCounter.text = text;
        // The animator stays on the pound scale.
        __instance.weightCounterAnimator.SetFloat("weight", pounds / 130f);
        return false;
    }

    // Keeps the last formatted text so it is rebuilt only when the unit or the pound value changes.
    internal struct Cache
    {
        private bool _hasValue;
        private WeightUnit _unit;
        private int _pounds;
        private string _text;

        internal bool TryFormat(WeightUnit unit, float carryWeight, out int pounds, out string text)
        {
            pounds = 0;
            text = null;
            // Off and any other unit return false, so Prefix falls back to the original.
            if (unit != WeightUnit.Pounds && unit != WeightUnit.Kilograms) return false;
            // Example: a carryWeight of 1.2 gives 0.2 × 105 = 21 lb. Any weight of 1 or less gives
            // 0, and the clamp caps the result at 100 × 105 = 10500.
            pounds = Mathf.RoundToInt(Mathf.Clamp(carryWeight - 1f, 0f, 100f)
                                      * 105f);
            // _hasValue is needed because the default fields could equal a real unit at 0 pounds,
            // which would return a null text.
            if (!_hasValue || _unit != unit || _pounds != pounds)
            {
                // Kilograms come from the already rounded pounds, so the value is rounded twice:
                // 21 lb × 0.45359236 = 9.53, which shows as "10 kg".
                _text = unit == WeightUnit.Pounds ? $"{pounds} lb"
                    : $"{Mathf.RoundToInt(pounds * 0.45359236f)} kg";
                _unit = unit;
                _pounds = pounds;
                _hasValue = true;
            }
            text = _text;
            return true;
        }
    }

    // Remembers the HUD and player last refreshed, so a ready refresh happens once per pair.
    internal struct ReadyRefresh
    {
        private object _hud;
        private object _player;

        internal bool ShouldRefresh(WeightUnit unit, object hud, object player)
        {
            if (unit == WeightUnit.Auto || hud == null || player == null)
            {
                _hud = null;
                _player = null;
                return false;
            }
            // Both sides are typed as object, so this compares references. A new HUD or player
            // instance always counts as a new pair.
            if (_hud == hud && _player == player) return false;
            _hud = hud;
            _player = player;
            return true;
        }
    }
}

// The HUD microphone indicator: a push-to-talk or walkie press lights it, otherwise it lights while the
// local voice is speaking and its amplitude clears the threshold.
internal static class HudMicLight
{
    internal const float SpeechAmplitude = 0.005f;

    /// <summary>
    /// Mic enabled and not muted gate every case, push-to-talk included. Speech needs an amplitude
    /// strictly above 0.005, so exactly 0.005 stays unlit.
    /// </summary>
    internal static bool Lit(bool micEnabled, bool muted, bool pushToTalk, bool walkie, bool speaking,
                             float amplitude)
        => micEnabled && !muted && (pushToTalk || walkie || (speaking && amplitude > SpeechAmplitude));
}

// Pure message text for the native settings page's step-aside notice and the coordination section's explanations, kept
// out of the Unity-dependent panel class.
internal static class ModStepAsideHelp
{
    internal static string Theme(string text, NativeSettingsRegistry registry)
    {
        // The checks run in this order, so VR outranks the Confirm hint, and the Confirm hint
        // outranks the off reasons.
        if (LcvrSession.InVr)
            return "Hairline and Immersive are off in VR (LethalCompanyVR); the HUD uses Vanilla. Your choice is kept.";
        if (registry.ConfirmTurnsOnVisor())
            return "Immersive needs Show visor and Helmet immersion on; Confirm turns them on.";
        switch (NativeSettingsAvailability.ImmersiveOffReason())
        {
            case "row":
                return "Immersive needs Helmet immersion on; until then it shows the Vanilla HUD.";
            case "Show visor":
                return "Immersive needs Show visor on; until then it shows the Vanilla HUD.";
            case "ImmersiveVisor":
                return "Immersive is off while ImmersiveVisor is installed; it shows the Vanilla HUD.";
            case "Visor effects":
                return "Immersive needs the visor effects, which could not start; until then the HUD is Vanilla.";
            default:
                // Unknown or null reasons keep the caller's text.
                return text;
        }
    }

    internal static string Preset(string text)
    {
        if (!HudKnownOwnerRegistration.PresetTintSuspendedByLethalHud) return text;
        return $"Off while {DisplayName("LethalHUD")} is installed; it colors the HUD itself.";
    }

    internal static string ChatMinimal(string text)
    {
        var owner = OwnerName(HudSurface.Chat);
        // An owning mod takes precedence over the Immersive explanation.
        if (owner != null) return $"Minimal is off while {owner} runs the chat.";
        if (FrameDrawsChat) return "Under Immersive the chat keeps its own levels: Follow HUD, Vanilla and Fade when idle leave it; Hide when idle and Minimal hide it at rest.";
        return text;
    }

    internal static string ChatIdleOpacity(string text)
        => FrameDrawsChat
            ? "Under Immersive the chat keeps its own levels; this opacity does not dim it."
            : text;

    internal static string Clock(string text)
    {
        var owner = OwnerName(HudSurface.Clock);
        return owner != null ? $"Off while {owner} runs the clock." : text;
    }

    internal static string Feedback(string text)
    {
        bool weightClaimed = HudKnownOwnerRegistration.IsStockPartForeign(StockPart.Weight);
        string weightOwner = weightClaimed
            ? DisplayName(HudKnownOwnerRegistration.StockPartOwnerOf(StockPart.Weight)) : null;
        // When the scan may fade there is nothing to report. Otherwise the Scan surface owner is
        // preferred over the stock ScanFade part owner. If neither gives a name, DisplayName(null)
        // returns null and the scan is not mentioned.
        string scanOwner = StockScanTintGate.MayFade
            ? null
            : OwnerName(HudSurface.Scan) ?? DisplayName(HudKnownOwnerRegistration.StockPartOwnerOf(StockPart.ScanFade));
        if (weightOwner == null && scanOwner == null) return text;
        if (scanOwner == null)
            return $"Weight pulse is off while {weightOwner} is installed.";
        if (weightOwner == null)
            return $"Pulse on pickup; scan fade is off while {scanOwner} is installed.";
        // When both parts have the same owner, one combined sentence is used.
        if (weightOwner == scanOwner)
            return $"Weight pulse and scan fade are off while {weightOwner} is installed.";
        return $"Weight pulse is off while {weightOwner} is installed; scan fade is off while {scanOwner} is installed.";
    }

    /// <summary>
    /// Unknown ids, and null, are returned as they are.
    /// </summary>
    internal static string DisplayName(string guid) => guid switch
    {
        "LethalHUD" => "LethalHUD",
        HudKnownOwnerRegistration.NiceChatGuid => "NiceChat",
        ClockOwnership.BetterClockGuid => "LCBetterClock",
        ClockOwnership.GeneralImprovementsGuid => "GeneralImprovements",
        ScanKnownOwnerRegistration.ScanTweaksGuid => "ScanTweaks",
        ScanKnownOwnerRegistration.BetterItemScanGuid => "BetterItemScan",
        HudKnownOwnerRegistration.PlayerHudTweaksGuid => "PlayerHUDTweaks",
        _ => guid
    };

    private static bool FrameDrawsChat
        => HudThemePackages.Active?.Theme == HudTheme.Immersive
            && HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Chat);

    private static string OwnerName(HudSurface surface)
    {
        var owner = HudSurfaceOwnership.ThirdPartyOwnerOf(surface);
        // Only challenger-token owners are named. Any other kind gives null, so the caller keeps
        // its own wording.
        return owner.Kind == HudSurfaceOwnerKind.Mod ? DisplayName(owner.OwnerId) : null;
    }
}

// The native settings page: one bordered column per settings group and a help line, recolored on theme changes.
internal sealed class NativeHudSettingsPanel : MonoBehaviour
{
    internal RectTransform Root;
    internal Transform KeybindsPanel;
    internal Transform ConfirmPanel;
    internal Button EntryButton;
    internal CanvasGroup EntryGroup;
    internal readonly List<NativeSettingsRectPose> Placed = new List<NativeSettingsRectPose>();
    internal Button EntryTemplate;
    internal Image BoxFrame;
    internal GameObject Page;
    internal RectTransform Backdrop;
    internal RectTransform Viewport;
    internal RectTransform Content;
    internal ScrollRect Scroll;
    internal RectMask2D Mask;
    internal Scrollbar Scrollbar;
    internal NativeSettingsViewportSnap ViewportSnap;
    internal NativeSettingsScrollbarSnap ScrollbarSnap;
    internal NativeHudSettingsPageCloser PageCloser;
    internal TMP_Dropdown DropdownTemplate;
    internal float DropdownWidth;
    internal TMP_Text LabelTemplate;
    internal TMP_Text HeaderTemplate;
    internal Image FrameTemplate;
    internal Selectable FirstControl;
    internal TMP_Text HelpLine;
    internal readonly List<NativeHudSettingsRow> Rows = new List<NativeHudSettingsRow>();
    internal readonly List<NativeHudSettingsColumn> Columns = new List<NativeHudSettingsColumn>();
    internal NativeHudSettingsRow HoveredRow;
    internal bool Ready;
    private bool _subscribed;

    private void OnEnable()
    {
        // The flag guards against adding the handler twice when the page is re-enabled.
        if (!_subscribed) { UiTheme.ThemeChanged += OnThemeChanged; _subscribed = true; }
        // This runs only once the page has been built.
        if (Ready) NativeHudColorSettings.OnSettingsOpened(this);
        // The theme is reapplied on every enable because the handler is detached while disabled,
        // and theme changes during that time are missed.
        ApplyTheme();
    }

    // Without unsubscribing here the handler would live as long as the theme event.
    private void OnDisable()
    {
        if (!_subscribed) return;
        UiTheme.ThemeChanged -= OnThemeChanged;
        _subscribed = false;
    }

    internal void ApplyTheme()
    {
        foreach (var col in Columns)
        {
            if (col.Header != null) col.Header.color = UiTheme.Accent;
            if (col.BorderLines != null)
            {
                var border = UiTheme.White;
                // Border lines use the theme white at 0.88 alpha. Like c below, this is a local
                // Color, so the shared theme value keeps its alpha.
                border.a = 0.88f;
                foreach (var line in col.BorderLines)
                    if (line != null) line.color = border;
            }
        }
        foreach (var row in Rows)
        {
            var c = UiTheme.White;
            // Example: an alpha of 1 becomes 0.45.
            if (!row.Active) c.a *= 0.45f;     // inactive rows are greyed
            if (row.Label != null) row.Label.color = c;
            if (row.Dropdown != null && row.Dropdown.captionText != null) row.Dropdown.captionText.color = c;
            if (row.ValueLabel != null) row.ValueLabel.color = c;
            if (row.Background != null) row.Background.color = UiTheme.Dim;
            if (row.Fill != null) row.Fill.color = UiTheme.Accent;
            if (row.Handle != null) row.Handle.color = UiTheme.White;
        }
        if (HelpLine != null) HelpLine.color = UiTheme.White;
    }

    private void OnThemeChanged(HudColorPreset preset) => ApplyTheme();
}

// Closes the page whenever this component is enabled while the page is active.
internal sealed class NativeHudSettingsPageCloser : MonoBehaviour
{
    internal GameObject Page;

    private void OnEnable()
    {
        if (Page != null && Page.activeSelf) Page.SetActive(false);
    }
}

// One settings group rendered as a bordered column: its frame, border lines and header.
internal sealed class NativeHudSettingsColumn
{
    internal RectTransform Frame;
    internal Image[] BorderLines;
    internal TMP_Text Header;
}

internal sealed class NativeHudSettingsRow
{
    internal string Id;
    internal HudSettingsControl Descriptor;
    internal TMP_Text Label;
    internal TMP_Text ValueLabel;      // the slider's self-drawn readout; dropdown/toggle own theirs
    internal TMP_Dropdown Dropdown;
    internal Toggle Toggle;
    internal Slider Slider;
    internal Selectable Control;
    internal Image Background;
    internal Image Fill;
    internal Image Handle;
    internal string Description => Descriptor == null ? string.Empty : Descriptor.Description;
    internal bool Shown = true;        // passes the visibility predicate
    internal bool Active = true;       // false: shown greyed
}

// A rect's pose at the time the page scaled it, restorable verbatim on Close.
internal readonly struct NativeSettingsRectPose
{
    internal readonly RectTransform Rect;
    private readonly Vector2 _position;
    private readonly Vector2 _size;
    internal NativeSettingsRectPose(RectTransform rect)
    {
        Rect = rect;
        _position = rect.anchoredPosition;
        _size = rect.sizeDelta;
    }

    internal void Restore()
    {
        // Unity's null check is also true for a destroyed rect, so a rect removed since capture is
        // skipped.
        if (Rect == null) return;
        Rect.anchoredPosition = _position;
        Rect.sizeDelta = _size;
    }
}
