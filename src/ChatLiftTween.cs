using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Eases the chat lift towards its target. Retargeting starts from the current value, so a new
/// target moves it only the remaining distance.
/// </summary>
internal sealed class ChatLiftTween
{
    private float _from;
    private float _elapsed;

    internal float Value { get; private set; }
    internal float Target { get; private set; }

    internal void Retarget(float target)
    {
        // The negated comparison also ignores a NaN target, because NaN > epsilon is false.
        if (!(System.Math.Abs(target - Target) > ChatMinimapLift.RetargetEpsilon)) return;
        // Starting from the current value keeps a mid-flight retarget continuous.
        _from = Value;
        Target = target;
        _elapsed = 0f;
    }

    /// <summary>
    /// Advances the clock and evaluates the easing; once the duration has elapsed the value snaps
    /// to the target.
    /// </summary>
    internal float Step(float deltaSeconds)
    {
        // Zero or negative deltas never rewind the clock.
        if (deltaSeconds > 0f) _elapsed += deltaSeconds;
        var progress = HudEasing.Evaluate(HudEase.StepConveyor, _elapsed / ChatMinimapLift.ChatLiftSeconds);
        // The snap lands exactly on the target whatever the easing returns at its end.
        Value = _elapsed >= ChatMinimapLift.ChatLiftSeconds ? Target : _from + (Target - _from) * progress;
        return Value;
    }

    internal void Reset()
    {
        _from = 0f;
        _elapsed = 0f;
        Value = 0f;
        Target = 0f;
    }
}
