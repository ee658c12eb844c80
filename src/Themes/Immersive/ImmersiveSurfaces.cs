/*
 * Holds the shared registry, which scans this assembly for renderers only once the immersive frame
 * first reports that it draws.
 */
using System.Reflection;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    internal static class ImmersiveSurfaces
    {
        internal static readonly ImmersiveSurfaceRegistry Live = ImmersiveSurfaceRegistry.Scan(
            () => ImmersiveFrame.Draws,
            typeof(SYVADEX.Themes.Immersive.ImmersiveSurfaces).Assembly);
    }
}
