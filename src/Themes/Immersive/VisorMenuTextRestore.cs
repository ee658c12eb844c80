namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What putting a text back flat takes: nothing, an upload, a dirty mark, or a regenerate.
/// </summary>
internal enum VisorMenuTextRestore
{
    Nothing,
    Upload,
    MarkDirty,
    Regenerate
}
