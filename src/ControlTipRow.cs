namespace SYVADEX;

/// <summary>One Controls HUD line: the display label, the glyph token, and the bindings behind them.</summary>
internal readonly struct ControlTipRow
{
    internal readonly string Label;
    internal readonly string Token;
    internal readonly string Path;
    internal readonly bool Hold;
    internal readonly bool Pad;
    internal readonly bool Cursor;

    /// <summary>
    /// Fields are readonly, so a change means a new row, as AsCursor builds one with only Cursor
    /// set.
    /// </summary>
    internal ControlTipRow(string label, string token, string path, bool hold, bool pad, bool cursor)
    {
        Label = label;
        Token = token;
        Path = path;
        Hold = hold;
        Pad = pad;
        Cursor = cursor;
    }

    /// <summary>The same row, marked as taking the cursor.</summary>
    internal ControlTipRow AsCursor() => new(Label, Token, Path, Hold, Pad, cursor: true);
}
