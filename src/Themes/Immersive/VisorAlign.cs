namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Where a label's x sits on its text: the left end, the centre or the right end.
/// </summary>
internal enum VisorAlign
{
    Left,
    Centre,
    Right
}
