namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The axis a mesh part is shifted, stretched and cut along.
/// </summary>
internal enum VisorMeshAxis
{
    X,
    Y
}
