namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Which vertices of a filled part stand: all (None), the filled share, or the rest.
/// </summary>
internal enum VisorMeshFill
{
    None,
    Fill,
    Rest
}
