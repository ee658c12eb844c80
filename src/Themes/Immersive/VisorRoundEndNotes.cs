namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Where a crew row's notes go at a ladder step: beside the name, under it, joined on one line
/// under it, or only counted.
/// </summary>
internal enum VisorRoundEndNotes
{
    Beside,
    Under,
    Joined,
    Count
}
