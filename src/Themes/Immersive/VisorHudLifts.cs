namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What lifts an owner's light: running pulses, and the band. BandOver is the band where it
/// crosses the owner's region, the same bit as Band.
/// </summary>
[System.Flags]
internal enum VisorHudLifts
{
    None = 0,
    Pulse = 1,
    Band = 2,
    BandOver = Band
}
