namespace SYVADEX.Themes.Immersive
{
    // where a letter sits against its own baseline point: zero at the point, and nothing at all
    // while there is no lean.
    internal static class VisorLabelLean
    {
        internal static float Offset(float dx, float shear, float bend)
        {
            // Shear 0.1, bend 0.01 and dx 10 give 1 + 1 = 2.
            return shear * dx + bend * dx * dx;
        }
    }
}
