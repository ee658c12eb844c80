/*
 * Each Enforce call, while the Chat idle mode does not drive chat, replaces a vanilla idle alpha
 * lying strictly between 0.05 and 0.2 with the configured Chat idle opacity passed through
 * HudOpacity.Apply. The value is written to element.targetAlpha, or to the suppression registry's
 * held target while the canvas is suppressed or fading in. The first successful write records the
 * vanilla value, and Release writes it back. _rescales remembers HudOpacity.Rescales at the last
 * write, so a later change re-applies the last raw value through Restore.
 */
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>Keeps the Chat faded-idle opacity independent of the Idle Opacity control.</summary>
internal struct ChatIdleOpacityOverride
{
    private const float VanillaIdleAlphaFloor = 0.05f;
    private const float VanillaIdleAlphaCeiling = 0.2f;

    private bool _overridden;
    private float _original;
    private float _writtenRaw;
    private int _rescales;

    private static bool IdleOwnsChat => HudIdleFadeSettings.IdleDrives(HudIdleFadeSettings.Chat?.Value ?? HudIdleMode.Follow);

    internal void Enforce(HUDElement element)
    {
        if (IdleOwnsChat) { _overridden = false; return; }
        if (element == null) return;
        // A change in HudOpacity.Rescales since the last write re-applies _writtenRaw first;
        // Restore also resyncs _rescales.
        if (_overridden && _rescales != HudOpacity.Rescales) Restore(element);

        var visible = element.canvasGroup;
        bool faded = HudSuppressionRegistry.IsFadingIn(visible, element);
        bool suppressed = faded || HudSuppressionRegistry.IsSuppressed(visible);
        var handBack = element.targetAlpha;
        // While suppressed, the comparison value is the registry's hand-back alpha; if none is
        // registered, nothing is written.
        if (suppressed && !HudSuppressionRegistry.TryGetHandBackAlpha(visible, out handBack)) return;

        var vanilla = HudOpacity.Remove(element, handBack);
        // Only values strictly between the floor and ceiling are treated as the idle fade; for
        // example 1, 0.05 or 0.2 leave the element alone.
        if (vanilla is <= VanillaIdleAlphaFloor or >= VanillaIdleAlphaCeiling) return;

        var raw = Mathf.Clamp01(UiCoverageSettings.ChatIdleOpacity?.Value ?? 0f);
        var effective = HudOpacity.Apply(element, raw);
        if (handBack == effective) return;
        if (!suppressed) element.targetAlpha = effective;
        else if (!HudSuppressionRegistry.UpdateHeldTarget(element, effective) && !faded) return;
        // _original keeps the first vanilla value of an override, not later ones, and Release
        // returns to it.
        if (!_overridden) { _original = vanilla; _overridden = true; }
        _writtenRaw = raw;
        _rescales = HudOpacity.Rescales;
    }

    private void Restore(HUDElement element)
    {
        _rescales = HudOpacity.Rescales;
        var effective = HudOpacity.Apply(element, _writtenRaw);
        // The target is rewritten only when HudOpacity.Carries accepts it as holding _writtenRaw.
        if (element.targetAlpha != effective && HudOpacity.Carries(element, element.targetAlpha, _writtenRaw, rescaled: true))
            element.targetAlpha = effective;

        var visible = element.canvasGroup;
        if (HudSuppressionRegistry.TryGetHandBackAlpha(visible, out var handBack)
            && handBack != effective
            && HudOpacity.Carries(element, handBack, _writtenRaw, rescaled: true))
            HudSuppressionRegistry.UpdateHeldTarget(element, effective);
    }

    internal void Release(HUDElement element)
    {
        if (!_overridden) return;
        _overridden = false;
        bool rescaled = _rescales != HudOpacity.Rescales;
        // Nothing is written back when idle mode now drives chat or the target no longer carries
        // _writtenRaw; rescaled tells Carries whether the scale changed since that write.
        if (!IdleOwnsChat && element != null && HudOpacity.Carries(element, element.targetAlpha, _writtenRaw, rescaled))
            element.targetAlpha = HudOpacity.Apply(element, _original);
    }
}
