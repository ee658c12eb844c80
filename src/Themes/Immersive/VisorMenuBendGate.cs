namespace SYVADEX.Themes.Immersive;

// Whether the mesh bend applies to a menu at this scale. Every scale is allowed.
internal static class VisorMenuBendGate
{
    /// <summary>
    /// Returns true for every input, zero and NaN included.
    /// </summary>
    internal static bool Allows(float menuScale)
    {
        return true;
    }
}
