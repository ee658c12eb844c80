namespace SYVADEX;

/// <summary>
/// The hold clock. Re-arms on every restart and on composing's lapse edge, so the hold runs eight
/// seconds from whichever came last.
/// </summary>
internal struct ChatMinimalClock
{
    internal const float HoldSeconds = 8f;

    private bool _armed;
    private bool _composing;
    private float _last;

    internal void Restart(float now)
    {
        _armed = true;
        _last = now;
    }

    internal bool Visible(float now, bool composing)
    {
        // Composing keeps chat visible indefinitely. The hold starts only when composing stops.
        if (composing) { _composing = true; return true; }
        if (_composing) { _composing = false; Restart(now); }
        // A clock never armed stays hidden. At exactly eight seconds the hold has already ended.
        return _armed && now - _last < HoldSeconds;
    }

    internal void Reset()
    {
        _armed = false;
        _composing = false;
        _last = 0f;
    }
}
