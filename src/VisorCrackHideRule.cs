namespace SYVADEX;

/// <summary>
/// Pure rules for when the cracks show and when the vanilla crack sprite is hidden.
/// </summary>
internal static class VisorCrackHideRule
{
    /// <summary>Cracks show only when the visor and the cracks row are both shown.</summary>
    internal static bool CracksShown(bool showVisor, bool showCracksRow)
    {
        return showVisor && showCracksRow;
    }

    /// <summary>Whether the vanilla crack sprite is hidden: always with the row off, otherwise only
    /// while there are cracks and the stage can draw them.</summary>
    internal static bool HidesVanilla(bool rowOn, int level, bool stageAvailable)
    {
        // With the row off, the vanilla sprite is hidden whatever the level. With the row on, it
        // stays visible when there are no cracks or the stage cannot draw.
        return !rowOn || (level > 0 && stageAvailable);
    }
}
