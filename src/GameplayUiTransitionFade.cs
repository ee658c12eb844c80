using System;

namespace SYVADEX;

/// <summary>
/// Time-based alpha fade used for the gameplay overlays. All arithmetic is in seconds, so the
/// transition is the same wall-clock length on a 30 or a 165 fps machine. The alpha is always
/// readable while a move is in flight.
/// </summary>
internal sealed class GameplayUiTransitionFade
{
    /// <summary>
    /// A step that would leave less than this lands exactly on the target, so float residue never
    /// keeps a fade running with an alpha a hair off its target.
    /// </summary>
    private const float SettleSeconds = 0.0001f;

    private float _target = 1f;

    /// <summary>Seconds left before the alpha reaches the target. 0 means the alpha is settled.</summary>
    private float _remaining;

    internal const float ManualHideSeconds = 0.15f;

    internal float Alpha { get; private set; } = 1f;

    internal bool Running => _remaining > 0f;

    /// <summary>
    /// Reasons not listed here, None included, give 0 seconds, which Retarget turns into an
    /// immediate snap.
    /// </summary>
    internal static float SecondsFor(GameplayUiHideReason reason, float transitionSeconds)
    {
        switch (reason)
        {
            case GameplayUiHideReason.Terminal:
            case GameplayUiHideReason.CompetingModal:
            case GameplayUiHideReason.RoundEnd:
            case GameplayUiHideReason.ShipTransit:
                return transitionSeconds;
            case GameplayUiHideReason.ManualHide:
                return ManualHideSeconds;
            default:
                return 0f;
        }
    }

    internal void Snap(bool visible) { Snap(visible ? 1f : 0f); }

    internal void Snap(float alpha)
    {
        _target = alpha;
        Alpha = alpha;
        _remaining = 0f;
    }

    /// <summary>Moves toward <paramref name="visible"/> over <paramref name="seconds"/>, continuing from the current alpha.</summary>
    internal void Retarget(bool visible, float seconds) { Retarget(visible ? 1f : 0f, seconds); }

    internal void Retarget(float target, float seconds)
    {
        // "!(seconds > 0)" also catches NaN, so zero, negative, NaN and infinite durations all
        // snap instead of reaching _remaining.
        if (!(seconds > 0f) || float.IsInfinity(seconds))
        {
            Snap(target);
            return;
        }

        // Re-aiming at the target already in flight keeps the running clock, so repeated publishes
        // never stretch a fade.
        if (target == _target) return;
        _target = target;
        // The full duration restarts from the current alpha. Reversing at alpha 0.5 with 0.15 s
        // covers only half the range in those 0.15 s.
        _remaining = seconds;
    }

    /// <returns>The new alpha.</returns>
    internal float Step(float deltaSeconds)
    {
        if (_remaining <= 0f) return Alpha;
        // Negative or NaN frame deltas count as no time passing.
        var delta = deltaSeconds > 0f ? deltaSeconds : 0f;
        if (delta >= _remaining - SettleSeconds) Land();
        else
        {
            // Linear: each step closes the share delta/_remaining of the gap, so alpha meets the
            // target exactly as _remaining reaches zero. Example: alpha 1, target 0, 0.15 s left
            // and a 0.05 s step give alpha 0.667 with 0.10 s left.
            Alpha += (_target - Alpha) * (delta / _remaining); _remaining -= delta;
        }
        return Alpha;
    }

    internal void Land()
    {
        Alpha = _target;
        _remaining = 0f;
    }
}

/// <summary>
/// Publication state for one gameplay-overlay presentation channel.
/// </summary>
internal sealed class GameplayUiOverlayChannel
{
    private bool _visible;
    private GameplayUiHideReason _reason;

    internal event Action<bool, float> Changed;

    internal void Seed(bool visible, GameplayUiHideReason reason)
    {
        _visible = visible;
        _reason = reason;
    }

    internal bool Publish(bool visible, GameplayUiHideReason reason, float transitionSeconds, bool force)
    {
        var changed = force || visible != _visible;
        // A hidden channel whose reason moved still notifies listeners, so a switch to a 0-second
        // reason lands a running fade at once. It still returns false, because visibility did not
        // move.
        if (!changed && (visible || reason == _reason)) return false;
        _visible = visible;
        _reason = reason;
        // The reason selects only the motion duration.
        var seconds = GameplayUiTransitionFade.SecondsFor(reason, transitionSeconds);
        Action<bool, float> listeners = Changed;
        if (listeners != null)
        {
            // This is one multicast call. A throw is logged rather than reaching the publisher,
            // and subscribers after the thrower are not called.
            try { listeners(visible, seconds); }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"[SYVADEX] Gameplay UI transition listener failed: {e.Message}"); }
        }
        // True only when forced or when visibility moved. PublishCurrentState raises its own
        // signal and events on this.
        return changed;
    }

    internal void DropListeners() => Changed = null;
}

/// <summary>Gameplay-card façade over the shared overlay channel.</summary>
internal sealed class GameplayUiCardChannel
{
    private GameplayUiHideReason _reason;
    internal GameplayUiOverlayChannel Channel { get; } = new GameplayUiOverlayChannel();

    internal void Seed(bool visible, GameplayUiHideReason reason)
    {
        _reason = WithoutShipTransit(reason);
        Channel.Seed(visible || reason == GameplayUiHideReason.ShipTransit, _reason);
    }

    internal bool Publish(bool visible, GameplayUiHideReason reason, float transitionSeconds, bool force)
    {
        _reason = WithoutShipTransit(reason, _reason);
        // Ship transit counts as visible for the card. Passing the previous reason as the fallback
        // keeps the duration of the hide before transit.
        return Channel.Publish(visible || reason == GameplayUiHideReason.ShipTransit, _reason, transitionSeconds, force);
    }

    internal void DropListeners() => Channel.DropListeners();

    /// <summary>Ship transit does not hide the card; the kept reason stands in for it.</summary>
    private static GameplayUiHideReason WithoutShipTransit(
        GameplayUiHideReason reason,
        GameplayUiHideReason kept = GameplayUiHideReason.None)
    {
        return reason == GameplayUiHideReason.ShipTransit ? kept : reason;
    }
}

/// <summary>
/// Fades one gameplay overlay's own canvas-group alpha, never a HUD element's colours. While
/// HudSuppressionRegistry holds the root this waits; while it holds the ignored parent the root
/// mirrors that parent's alpha.
/// </summary>
internal sealed class GameplayUiRootFade
{
    private readonly UnityEngine.CanvasGroup _root;
    private readonly GameplayUiOverlayChannel _channel;
    private readonly UnityEngine.CanvasGroup _ignoredParent;
    private readonly GameplayUiTransitionFade _fade = new();
    private readonly GameplayUiTransitionFade _dim = new();
    private bool _waiting;
    private bool _mirroring;

    internal GameplayUiRootFade(
        UnityEngine.CanvasGroup root,
        GameplayUiOverlayChannel channel,
        bool visible,
        UnityEngine.CanvasGroup ignoredParent = null)
    {
        _root = root;
        _channel = channel;
        _ignoredParent = ignoredParent;
        // The root never takes input or blocks raycasts, whatever its alpha.
        if (root != null) { root.interactable = false; root.blocksRaycasts = false; }
        // Snapped, not faded, so the overlay starts in its current state. Apply runs before
        // subscribing.
        _fade.Snap(visible);
        Apply();
        if (channel != null) channel.Changed += Follow;
    }

    /// <summary>The alpha left on the root: the channel's fade with the dim folded in.</summary>
    internal float Alpha => _fade.Alpha * _dim.Alpha;

    internal bool Running => _fade.Running || _dim.Running || _waiting || _mirroring;

    internal void Step(float deltaSeconds)
    {
        // Keeps stepping while the ignored parent is held, even with both fades settled, so the
        // mirrored alpha follows the parent every frame.
        if (!Running && !IgnoredParentHeld()) return;
        _fade.Step(deltaSeconds);
        _dim.Step(deltaSeconds);
        Apply();
    }

    /// <summary>Finishes both motions this frame, before anything reads the alpha.</summary>
    internal void Land()
    {
        _fade.Land();
        _dim.Land();
        Apply();
    }

    /// <summary>Fades the dim down to <paramref name="floor"/> or back up to full; 0 seconds sets it now.</summary>
    internal void SetDim(bool dimmed, float floor, float seconds)
    {
        _dim.Retarget(dimmed ? DimFloor(floor) : 1f, seconds);
        Apply();
    }

    internal void Detach()
    {
        if (_channel != null) _channel.Changed -= Follow;
    }

    private void Follow(bool visible, float seconds)
    {
        _fade.Retarget(visible, seconds);
        Apply();
    }

    private void Apply()
    {
        if (_root == null) { _waiting = false; _mirroring = false; return; }
        if (ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsSuppressed(_root)
            || ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsFadingIn(_root))
        {
            // Declared hide wins. Never write over HudSuppressionRegistry's capture or targets.
            _waiting = true;
            return;
        }

        _waiting = false;
        _mirroring = IgnoredParentHeld();
        var alpha = _mirroring ? _ignoredParent.alpha : Alpha;
        if (_root.alpha != alpha) _root.alpha = alpha;
    }

    private bool IgnoredParentHeld() =>
        _ignoredParent != null && (
            ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsSuppressed(_ignoredParent)
            || ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsFadingIn(_ignoredParent));

    private static float DimFloor(float floor)
    {
        // NaN and values at or below 0 give 0. Values at or above 1 give 1, which is no dim.
        if (!(floor > 0f)) return 0f;
        if (!(floor < 1f)) return 1f;
        return floor;
    }
}
