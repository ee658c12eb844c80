/*
 * Plays a typing tick when a line's visible character count grows, at most one per MinGapSeconds.
 * The contract card picks among 13 tick sounds and never repeats the previous one back to back.
 */
namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Typing ticks for a visor line: one tick when more characters show, at most
/// one per gap. The contract card picks a tick that differs from the last one.
/// </summary>
internal sealed class VisorTypingTicks
{
    internal const float MinGapSeconds = 0.045f;

    private readonly bool _contractCard;
    private int _count;
    private float _lastAt = float.NegativeInfinity;
    /// <summary>
    /// Reset leaves this untouched, so the no-repeat rule carries across lines.
    /// </summary>
    private int _lastPick = -1;

    internal VisorTypingTicks(bool contractCard) { _contractCard = contractCard; }

    internal void Reset()
    {
        _count = 0;
        _lastAt = float.NegativeInfinity;
    }

    internal static bool Heard(bool drawn, bool hudShown, bool dropoutGone)
    {
        return drawn && hudShown && !dropoutGone;
    }

    internal void Follow(int count) { _count = count; }

    internal bool Step(IHudSoundOut sound, float now, int count, bool visible, float draw01 = 0f)
    {
        int previous = _count;
        _count = count;
        // A shrinking count means the line restarted, so the gap is cleared and the next new
        // character ticks at once.
        if (count < previous) _lastAt = float.NegativeInfinity;
        if (!visible || count <= previous || now - _lastAt < MinGapSeconds) return false;

        int pick = _contractCard ? ContractIndex(_lastPick, draw01) : -1;
        HudSound tick = _contractCard ? HudSounds.ContractTick(pick) : HudSound.MoonCardType;
        // If the sound is not played, _lastAt stays put and the next growth tries again.
        if (!sound.PlayOneShot(HudVoice.Tick, tick)) return false;
        _lastAt = now;
        _lastPick = pick;
        return true;
    }

    internal static int ContractIndex(int previous, float draw01)
    {
        int choices = previous < 0 ? 13 : 12;
        int pick = (int)(draw01 * choices);
        pick = pick < 0 ? 0 : pick >= choices ? choices - 1 : pick;
        // Skips the previous index: with previous 4, draw01 0.5 gives 12 choices and pick 6,
        // returned as 7; draw01 0.3 gives pick 3, returned as 3.
        return previous < 0 || pick < previous ? pick : pick + 1;
    }
}
