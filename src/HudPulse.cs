/*
 * Gives HUD pickups and scans brief feedback. The weight counter and the new-scrap box get a scale
 * pulse, with a color flash where the theme allows it, and scan markers fade in through a
 * CanvasGroup. HudFeedbackCurve holds the timing constants and math. HudPulseState and
 * ScanFadeState keep each object's state, and the MonoBehaviour drivers feed them the live scale,
 * color or alpha each frame and write back what they return. The Harmony patches on HUDManager
 * hand each stock call to HudFeedback, and the drivers check HudFeedbackSettings.Enabled every
 * frame, so switching the setting off stops a pulse mid-flight.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX;

internal static class HudFeedbackSettings
{
    internal const string ConfigSection = "Elements";

    internal static ConfigEntry<bool> PickupAndScanFeedback { get; private set; }

    /// <summary>
    /// Reads false until BindConfig has run, so feedback stays off when no config was bound.
    /// </summary>
    internal static bool Enabled => PickupAndScanFeedback != null && PickupAndScanFeedback.Value;

    internal static void BindConfig(ConfigFile config)
    {
        // Binds only once; a second call or a null config leaves the existing entry as it is.
        if (PickupAndScanFeedback != null || config == null)
            return;
        PickupAndScanFeedback = config.Bind(ConfigSection, "Pickup And Scan Feedback", true,
            "Briefly pulses the weight counter and the new-scrap box when you pick up scrap, and fades scan markers in.");
    }
}

/// Curves and gates for HUD pickup/scan feedback. Pure math and policy.
internal static class HudFeedbackCurve
{
    internal const float WeightCooldown = 0.18f;
    internal const float WeightBump = 0.08f;
    internal const float WeightDuration = 0.22f;
    /// <summary>
    /// Scrap at or above this value counts as high-value for the bump and the flash: 80 gets the
    /// 0.10 bump and the accent, 79 gets 0.06 and white.
    /// </summary>
    internal const int HighValueScrap = 80;
    internal const float HighValueBump = 0.10f;
    internal const float LowValueBump = 0.06f;
    internal const float ScrapValueDuration = 0.26f;
    internal const float ContainerBumpFactor = 0.45f;
    internal const float ContainerDuration = 0.24f;
    internal const float ScanFadeDuration = 0.18f;
    /// <summary>
    /// How far toward the flash color the pulse goes at its peak: at wave 1 the color sits 35% of
    /// the way from base to flash.
    /// </summary>
    internal const float FlashStrength = 0.35f;

    /// <summary>
    /// The gap is compared with WeightCooldown: now 1.00 and last 0.85 give 0.15, below 0.18, so
    /// the cooldown has not elapsed.
    /// </summary>
    internal static bool CooldownElapsed(float now, float last)
        => (now - last) >= WeightCooldown;

    internal static bool WritesFlashColor(bool themeAllowsFlash, bool carriesVertexInk)
        => themeAllowsFlash && !carriesVertexInk;

    internal static PulseColorStep ColorStep(bool themeAllowsFlash, bool carriesVertexInk, bool colorWritten)
    {
        // Vertex ink is checked first, so a hooked graphic never gets a color change, even when
        // the theme allows a flash.
        if (carriesVertexInk)
            return PulseColorStep.None;
        if (themeAllowsFlash)
            return PulseColorStep.Write;
        // Without theme permission, a color this pulse already wrote is put back to base;
        // otherwise nothing is touched.
        return colorWritten ? PulseColorStep.RetireToBase : PulseColorStep.None;
    }

    /// 0 at the start, 1 when the duration is spent; non-positive durations resolve immediately.
    internal static float Progress(float elapsed, float duration)
        => duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;

    /// 0 → 1 → 0 over the pulse.
    internal static float Wave(float progress)
        => Mathf.Sin(Mathf.PI * progress);

    /// Scrap worth a real recovery earns the larger bump; filler gets the small one.
    internal static float ScrapBump(int scrapValue)
        => scrapValue >= HighValueScrap ? HighValueBump : LowValueBump;

    /// Accent flash for valuable scrap; the plain color for cheap filler.
    internal static Color ScrapFlash(int scrapValue, Color accent, Color white)
        => scrapValue >= HighValueScrap ? accent : white;

    /// Scan markers fade in along a smoothstep; no fade falls back to the base alpha.
    internal static float ScanAlpha(bool enabled, float elapsed, float baseAlpha)
    {
        if (!enabled)
            return baseAlpha;
        float c = Progress(elapsed, ScanFadeDuration);
        // Smoothstep 3c² - 2c³ of the clamped progress: elapsed 0.09 of 0.18 gives c = 0.5, which
        // gives half the base alpha.
        return baseAlpha * (c * c * (3f - 2f * c));
    }

    /// The pulse only starts when the stock call actually wrote a new box.
    internal static bool ScrapBoxWritten(int nextBoxIndexBefore, int nextBoxIndexAfter)
        => nextBoxIndexBefore != nextBoxIndexAfter;

    /// <summary>
    /// Componentwise and unclamped, and alpha is blended along with the other channels.
    /// </summary>
    internal static Color LerpColor(Color from, Color to, float t)
        => new Color(
            from.r + (to.r - from.r) * t,
            from.g + (to.g - from.g) * t,
            from.b + (to.b - from.b) * t,
            from.a + (to.a - from.a) * t);
}

/// Pure state for one scan-node element's marker fade-in; the driver is plumbing around it.
internal struct ScanFadeState
{
    private float _start;

    internal bool Fading { get; private set; }

    /// <summary>
    /// Restarts the clock on every enable. When fading is allowed, alpha starts at 0 and true tells
    /// the caller to write it; otherwise any running fade ends at the base alpha.
    /// </summary>
    internal bool Enable(bool mayFade, float now, float baseAlpha, out float alpha)
    {
        _start = now;
        if (mayFade)
        {
            Fading = true;
            alpha = 0f;
            return true;
        }
        return End(baseAlpha, out alpha);
    }

    internal bool Tick(bool mayFade, float now, float baseAlpha, out float alpha)
    {
        if (!Fading)
        {
            alpha = baseAlpha;
            return false;
        }
        float elapsed = now - _start;
        alpha = HudFeedbackCurve.ScanAlpha(mayFade, elapsed, baseAlpha);
        // If fading stops being allowed mid-fade, ScanAlpha has just returned the base alpha, so
        // this frame lands on base and the fade ends.
        if (!mayFade || elapsed >= HudFeedbackCurve.ScanFadeDuration)
            Fading = false;
        // Returns true on the final frame as well, so the caller writes it; Progress clamps to 1
        // there, which gives exactly the base alpha.
        return true;
    }

    internal bool End(float baseAlpha, out float alpha)
    {
        alpha = baseAlpha;
        if (!Fading)
            return false;
        Fading = false;
        return true;
    }
}

/// Pure state for one pulse. The driver is Unity plumbing around it; the decisions that
/// could make a pulse land on the wrong target all live here.
internal struct HudPulseState
{
    private Vector3 _baseScale;
    private Color _baseColor;
    private Vector3 _lastScale;
    private Color _lastColor;
    private Color _flash;
    private float _bump;
    private float _duration;
    private float _start;
    private bool _active;

    internal bool Active => _active;

    /// Adopts the object's current scale and color as the base the pulse restores onto.
    internal void Begin(Vector3 scale, Color color, float bump, float duration, Color flash, float now)
    {
        // A restart during a running pulse keeps the base it restores to and adopts only changes
        // made by others. Without this, the bumped scale would become the new base.
        if (_active)
            Adopt(scale, color);
        else
        {
            // A fresh pulse takes the object's current scale and color as its base.
            _baseScale = _lastScale = scale;
            _baseColor = _lastColor = color;
        }
        _bump = bump;
        _duration = duration;
        _flash = flash;
        _start = now;
        _active = true;
    }

    /// False once the pulse is spent.
    internal bool Step(Vector3 scale, Color color, float now,
        out Vector3 outScale, out Color outColor)
    {
        if (!_active)
        {
            outScale = scale;
            outColor = color;
            return false;
        }
        // If another writer changed scale or color since this pulse's last output, that value
        // becomes the new base before the wave is applied.
        Adopt(scale, color);
        float progress = HudFeedbackCurve.Progress(now - _start, _duration);
        // At the end the exact base values are returned, so no float residue from the wave is left
        // behind.
        if (progress >= 1f)
        {
            _active = false;
            outScale = _lastScale = _baseScale;
            outColor = _lastColor = _baseColor;
            return false;
        }
        float w = HudFeedbackCurve.Wave(progress);
        // With bump 0.08 at progress 0.5 the wave is 1, giving scale × 1.08 and a color 35% of the
        // way toward the flash.
        outScale = _lastScale = _baseScale * (1f + (w * _bump));
        outColor = _lastColor = HudFeedbackCurve.LerpColor(_baseColor, _flash,
            w * HudFeedbackCurve.FlashStrength);
        return true;
    }

    /// Disable mid-pulse must still restore the vanilla scale and color.
    internal bool Cancel(Vector3 scale, Color color, out Vector3 outScale, out Color outColor)
    {
        if (!_active)
        {
            outScale = scale;
            outColor = color;
            return false;
        }
        Adopt(scale, color);
        _active = false;
        outScale = _lastScale = _baseScale;
        outColor = _lastColor = _baseColor;
        return true;
    }

    /// <summary>
    /// Adopts any outside color change first, then hands back the base color. It returns true only
    /// when the graphic currently shows something else, so the caller writes only then.
    /// </summary>
    internal bool RetireColor(Color color, out Color outColor)
    {
        Adopt(_lastScale, color);
        _lastColor = _baseColor;
        outColor = _baseColor;
        return color != _baseColor;
    }

    /// <summary>
    /// Values equal to the last output count as this pulse's own; anything else came from outside
    /// and replaces the base.
    /// </summary>
    private void Adopt(Vector3 scale, Color color)
    {
        if (scale != _lastScale)
            _baseScale = _lastScale = scale;
        if (color != _lastColor)
            _baseColor = _lastColor = color;
    }
}

/// Drives one pulse on a HUD object: scale always, and the flash color only where the theme
/// allows it and the graphic carries no vertex ink.
internal sealed class HudPulseDriver : MonoBehaviour
{
    /// <summary>
    /// Set only around the AddComponent call in Play, which is when Awake runs on an active object.
    /// StockInkCopyGuard.Acts is given this flag and _original to decide whether the component
    /// acts.
    /// </summary>
    private static bool _attaching;
    private bool _original;
    private RectTransform _rect;
    private Graphic _graphic;
    private bool _colorWritten;
    private HudPulseState _state;

    internal static void Play(GameObject target, float scaleBump, float duration, Color flashColor)
    {
        if (target == null)
            return;
        var driver = target.GetComponent<HudPulseDriver>();
        if (driver == null)
        {
            _attaching = true;
            try
            {
                driver = target.AddComponent<HudPulseDriver>();
            }
            finally
            {
                // The finally block resets the flag even if AddComponent throws.
                _attaching = false;
            }
            driver._original = true;
            // Registers only newly created drivers; later Play calls on the same object reuse that
            // driver and restart it.
            HudFeedback.Register(driver);
        }
        driver.Restart(scaleBump, duration, flashColor);
    }

    private void Awake()
    {
        if (!Acts)
            Destroy(this);
    }

    private bool Acts => StockInkCopyGuard.Acts(_attaching, _original);

    private void Resolve()
    {
        if (_rect == null)
            _rect = GetComponent<RectTransform>();
        if (_graphic == null)
            _graphic = GetComponent<Graphic>();
    }

    private void Restart(float scaleBump, float duration, Color flashColor)
    {
        if (!Acts)
            return;
        Resolve();
        // Unscaled time, so the pulse timing ignores Time.timeScale.
        _state.Begin(Scale, Color, scaleBump, duration, flashColor, Time.unscaledTime);
        // Enabling turns Update on, and Update disables the component again once the pulse is
        // spent.
        enabled = true;
    }

    internal void Stop()
    {
        if (!Acts)
            return;
        Resolve();
        // A flash color the theme no longer allows is retired before the cancel restores the base
        // values.
        RetireFlash(HudFeedback.MayFlashColor);
        if (_state.Cancel(Scale, Color, out var scale, out var color))
            Write(scale, color);
        enabled = false;
    }

    internal void RetireColorIfBlocked()
    {
        if (Acts)
            RetireFlash(HudFeedback.MayFlashColor);
    }

    internal void RetireFlashBeforeInk(Graphic graphic)
    {
        if (Acts && ReferenceEquals(_graphic, graphic))
            RetireFlash(false);
    }

    private void RetireFlash(bool themeAllowsFlash)
    {
        if (!_colorWritten || _graphic == null)
            return;
        var step = HudFeedbackCurve.ColorStep(themeAllowsFlash, StockRoleTextInk.IsHooked(_graphic), true);
        if (step == PulseColorStep.None)
        {
            // With vertex ink hooked, the color is left to the ink and only the written flag
            // clears.
            _colorWritten = false;
            return;
        }
        if (step == PulseColorStep.RetireToBase)
        {
            _colorWritten = false;
            if (_state.RetireColor(_graphic.color, out var color))
                _graphic.color = color;
        }
    }

    private Vector3 Scale => _rect != null ? _rect.localScale : transform.localScale;

    private Color Color => _graphic != null ? _graphic.color : Color.white;

    private void Update()
    {
        if (!Acts)
            return;
        if (!_state.Active)
        {
            enabled = false;
            return;
        }
        // Switching the setting off mid-pulse cancels the pulse and restores the base scale and
        // color.
        if (!HudFeedbackSettings.Enabled)
        {
            Stop();
            return;
        }
        RetireFlash(HudFeedback.MayFlashColor);
        // On the last step, Step returns false with the base values, and Write still applies them
        // before the component stays disabled.
        if (!_state.Step(Scale, Color, Time.unscaledTime, out var scale, out var color))
            enabled = false;
        Write(scale, color);
    }

    private void Write(Vector3 scale, Color color)
    {
        if (_rect != null)
            _rect.localScale = scale;
        else
            transform.localScale = scale;
        if (_graphic == null)
            return;
        // Scale is always written, but color only where the theme allows a flash and no vertex ink
        // is hooked.
        if (!HudFeedbackCurve.WritesFlashColor(HudFeedback.MayFlashColor, StockRoleTextInk.IsHooked(_graphic)))
            return;
        _graphic.color = color;
        // The flag stays true only while the pulse runs; the final base write leaves it false, so
        // nothing is retired afterwards.
        _colorWritten = _state.Active;
    }
}

/// Fades a scan-node element in through its own CanvasGroup, leaving the root graphic alone.
internal sealed class ScanNodeFadeDriver : MonoBehaviour
{
    private static bool _attaching;
    private bool _original;
    private CanvasGroup _group;
    private ScanFadeState _fade;
    /// <summary>
    /// Stays at 1 when the group had to be added or its alpha was effectively zero at Awake.
    /// </summary>
    private float _baseAlpha = 1f;

    internal static void Attach(GameObject element)
    {
        _attaching = true;
        ScanNodeFadeDriver driver;
        try
        {
            driver = element.AddComponent<ScanNodeFadeDriver>();
        }
        finally
        {
            _attaching = false;
        }
        driver._original = true;
    }

    private bool Acts => StockInkCopyGuard.Acts(_attaching, _original);

    private void Awake()
    {
        if (!Acts)
        {
            Destroy(this);
            return;
        }
        _group = GetComponent<CanvasGroup>();
        if (_group == null)
        {
            // A freshly added group keeps the base alpha at 1.
            _group = gameObject.AddComponent<CanvasGroup>();
            return;
        }
        // An alpha at or below 0.001 is not taken as the base, so a node hidden at attach time
        // still fades up to full.
        if (_group.alpha > 0.001f)
            _baseAlpha = _group.alpha;
    }

    private void OnEnable()
    {
        // Each activation restarts the fade from 0 when fading is allowed at that moment.
        if (Acts && _group != null && _fade.Enable(MayFade(), Time.unscaledTime, _baseAlpha, out var alpha))
            _group.alpha = alpha;
    }

    private void OnDisable()
    {
        // Ends any running fade at the base alpha, so a node is never left partly transparent
        // while inactive.
        Stop();
    }

    private void LateUpdate()
    {
        if (Acts && _group != null && _fade.Tick(MayFade(), Time.unscaledTime, _baseAlpha, out var alpha))
            _group.alpha = alpha;
    }

    internal void Stop()
    {
        if (Acts && _group != null && _fade.End(_baseAlpha, out var alpha))
            _group.alpha = alpha;
    }

    private static bool MayFade()
    {
        // Evaluated every frame, so turning the setting off or concealing the scan stops a running
        // fade.
        if (!HudFeedbackSettings.Enabled || !StockScanTintGate.MayFade)
            return false;
        return !ScanStockConcealer.Conceals(HUDManager.Instance);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class HudFeedbackPatches
{
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(HUDManager), "UpdateWeightCounter")]
    private static void UpdateWeightCounterPostfix(HUDManager __instance)
    {
        HudFeedback.PulseWeightCounter(__instance);
    }

    /// Prefix runs on the pre-pickup list entry.
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    private static void DisplayNewScrapFoundPrefix(HUDManager __instance, int ___nextBoxIndex, out ScrapPopupState __state)
    {
        // Captures the head item's scrap value (-1 when the list is empty) and the box index
        // before the stock call. The postfix compares that index with the one after the call to
        // see whether a box was written.
        var items = __instance != null ? __instance.itemsToBeDisplayed : null;
        GrabbableObject head = items != null && items.Count > 0 ? items[0] : null;
        __state = new ScrapPopupState(head != null ? head.scrapValue : -1, ___nextBoxIndex);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    private static void DisplayNewScrapFoundPostfix(HUDManager __instance, ScrapPopupState __state,
        int ___nextBoxIndex, int ___bottomBoxIndex)
    {
        HudFeedback.PulseScrapDisplay(__instance, __state, ___nextBoxIndex, ___bottomBoxIndex);
    }

    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
    private static void UpdateScanNodesPostfix(HUDManager __instance)
    {
        HudFeedback.EnsureScanFadeDrivers(__instance);
    }
}
