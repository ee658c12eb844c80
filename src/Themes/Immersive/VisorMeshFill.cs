namespace SYVADEX.Themes.Immersive;

/// <summary>
/// A mesh part's fill role, by its name: none, the filled share ("-fill"), or the rest ("-rest").
/// </summary>
internal enum VisorMeshFill
{
    None,
    Fill,
    Rest
}
