namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What a text rebend does with its meshes: copy the bent ones back, copy the flat ones, or stamp fresh.
/// </summary>
internal enum VisorMenuTextRebend
{
    CopyBack,
    CopyFlat,
    Stamp
}
