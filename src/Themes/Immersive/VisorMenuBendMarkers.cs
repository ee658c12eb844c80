/*
 * Holds one shared Unity profiler marker per stage of the menu bend, so bend code can wrap a stage
 * in a using block with Auto() and have its time appear under a fixed name in the profiler. The
 * markers are static readonly, so each is created once and reused by every caller.
 */
namespace SYVADEX.Themes.Immersive;

using Unity.Profiling;

internal static class VisorMenuBendMarkers
{
    internal static readonly ProfilerMarker Tick = new ProfilerMarker("VisorMenuBend.Tick");
    internal static readonly ProfilerMarker Map = new ProfilerMarker("VisorMenuBend.Map");
    internal static readonly ProfilerMarker Identity = new ProfilerMarker("VisorMenuBend.Identity");
    internal static readonly ProfilerMarker Active = new ProfilerMarker("VisorMenuBend.Active");
    internal static readonly ProfilerMarker Movers = new ProfilerMarker("VisorMenuBend.Movers");
    internal static readonly ProfilerMarker Native = new ProfilerMarker("VisorMenuBend.Native");
    internal static readonly ProfilerMarker Adopt = new ProfilerMarker("VisorMenuBend.Adopt");
    internal static readonly ProfilerMarker Cut = new ProfilerMarker("VisorMenuBend.Cut");
    internal static readonly ProfilerMarker TextHook = new ProfilerMarker("VisorMenuBend.TextHook");
    internal static readonly ProfilerMarker Raycast = new ProfilerMarker("VisorMenuBend.Raycast");
    internal static readonly ProfilerMarker Patch = new ProfilerMarker("VisorMenuBend.Patch");
}
