using System;

namespace SYVADEX;

/// <summary>
/// The decision the clock text rewrite makes every frame. It keeps the last vanilla text it
/// replaced so switching back to 12-hour restores it.
/// </summary>
internal sealed class ClockTextRewrite
{
    private string _vanilla;
    private string _rewritten;

    /// <summary>True while the current text may still be our rewrite.</summary>
    internal bool Pending => _rewritten != null;

    /// <summary>
    /// Returns the text to assign, or null when no write is needed.
    /// </summary>
    internal string Next(string current, ClockFormat format)
    {
        if (format == ClockFormat.TwentyFourHour)
        {
            // The text already shows our rewrite, so no write is needed.
            if (string.Equals(current, _rewritten, StringComparison.Ordinal)) return null;
            var converted = ClockTextFormat.To24Hour(current);
            if (converted == null)
            {
                // Unparseable text clears the state, so a later switch to 12-hour cannot restore
                // stale text.
                _vanilla = _rewritten = null;
                return null;
            }
            _vanilla = current;
            _rewritten = converted;
            return converted;
        }

        if (_rewritten == null) return null;
        // Restores only if our rewrite is still showing. Text the game has replaced is left alone,
        // and the state clears either way.
        var restore = string.Equals(current, _rewritten, StringComparison.Ordinal) ? _vanilla : null;
        _vanilla = _rewritten = null;
        return restore;
    }
}
