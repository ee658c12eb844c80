using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Idle fade for the control tips. After the configured delay of quiet the weight ramps toward
/// 1 over the fade time, and <see cref="Effective" /> lerps each tip's intended alpha toward the
/// resting opacity by that weight. Nothing here writes a group alpha.
/// </summary>
internal sealed class ControlTipIdle
{
    /// <summary>How faded the tips rest: the resting opacity, or zero for Hide.</summary>
    internal float Rest { get; private set; }

    /// <summary>
    /// 0 shows the intended alpha and 1 the resting alpha. It moves by at most delta / fade per
    /// step.
    /// </summary>
    internal float Weight { get; private set; }

    private float _idleFor;

    /// <summary>The effective idle mode for the control tips.</summary>
    internal static HudIdleMode Mode {
        get => Resolve(HudIdleFadeSettings.ControlTips?.Value ?? HudIdleMode.Follow,
            HudIdleFadeSettings.Enabled?.Value ?? false,
            ControlTipsVisibility.Pinned);
    }

    /// <summary>
    /// A pin owns the tips outright, and the master switch sits above every mode: with either
    /// off the tips are never dimmed, regardless of what the mode says.
    /// </summary>
    internal static HudIdleMode Resolve(HudIdleMode mode, bool master, bool pinned) {
        // The pin and the master switch are checked first, so they override any mode.
        if (pinned || !master) return HudIdleMode.Never;
        if (mode == HudIdleMode.Follow) return HudIdleMode.Fade;
        // Unknown modes are treated as Never.
        return mode is HudIdleMode.Fade or HudIdleMode.Hide ? mode : HudIdleMode.Never;
    }

    internal void Step(float delta, float quiet, float layer, int lines) {
        HudIdleMode mode = Mode;
        // With no layer alpha or no lines the state resets fully, so the fade restarts from the
        // full delay.
        if (mode == HudIdleMode.Never || layer <= 0f || lines <= 0) {
            Clear();
            return;
        }
        float delay = HudIdleFadeSettings.DelaySeconds?.Value ?? 0f;
        float fade = HudIdleFadeSettings.FadeSeconds?.Value ?? 0f;
        Rest = mode == HudIdleMode.Hide ? 0f : HudIdleFadeSettings.RestingOpacity?.Value ?? 0f;

        // A negative delta is treated as zero.
        delta = delta > 0f ? delta : 0f;
        float dwell = _idleFor;
        float progress = delta;
        // Only the part of delta past the delay advances the weight on the crossing step. For
        // example, delay 2, idle 1.9 and delta 0.3 give progress 0.1.
        if (dwell < delay) {
            dwell += delta;
            if (dwell >= delay) {
                progress = dwell - delay;
                dwell = delay;
            }
        }
        float quietFor = quiet > 0f ? quiet : 0f;
        // Idle time is capped at the reported quiet time. A fresh input drops it below the delay,
        // so the target returns to 0 and the tips fade back in.
        if (dwell > quietFor) {
            dwell = quietFor;
            progress = delta;
        }
        _idleFor = dwell;

        float target = dwell >= delay ? 1f : 0f;
        float weight = Weight;
        if (weight == target) return;
        // A zero fade time snaps in one step.
        float step = fade > 0f ? progress / fade : 1f;
        Weight = target > weight ? Math.Min(target, weight + step) : Math.Max(target, weight - step);
    }

    /// <summary>The alpha a tip should show: its intended alpha lerped onto the resting
    /// opacity by the current weight, never brighter than the intended alpha.</summary>
    internal float Effective(float intended) {
        float weight = Weight;
        if (weight <= 0f) return intended;
        // The resting value never exceeds the intended alpha. For example, intended 1, Rest 0.3
        // and weight 0.5 give 0.65.
        float resting = intended < Rest ? intended : Rest;
        return weight >= 1f ? resting : intended + (resting - intended) * weight;
    }

    internal void Wake() => _idleFor = 0f;

    internal void Clear() {
        _idleFor = 0f;
        Weight = 0f;
    }
}
