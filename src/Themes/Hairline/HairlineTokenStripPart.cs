namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Unknown is the zero value and is ClassifyTokenStripChild's fallback.
/// </summary>
internal enum HairlineTokenStripPart
{
    Unknown,
    Frame,
    Counter
}
