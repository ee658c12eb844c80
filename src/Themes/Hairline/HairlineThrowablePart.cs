namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Unknown is the zero value and is ClassifyThrowableChild's fallback.
/// </summary>
internal enum HairlineThrowablePart
{
    Unknown,
    Plate,
    Icon,
    Label,
    ThrowKey,
    Count,
    SwapHint,
    SwapIcon,
    SwapGlyph,
    Rule
}
