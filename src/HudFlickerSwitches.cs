namespace SYVADEX;

/// <summary>
/// The switches the flicker implementation chooses by.
/// </summary>
internal static class HudFlickerSwitches
{
    /// <summary>
    /// Whether stock's fear volume runs at all. This mod's own dips on the
    /// helmet do not depend on it.
    /// </summary>
    internal static bool StockFear => HelmetSettings.Immersion;
}
