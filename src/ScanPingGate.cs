namespace SYVADEX;

// Decides whether a ping action was accepted by the game, from the ping
// timestamp read before and after the game's own handler ran. Pure state
// check, no game types.
internal static class ScanPingGate
{
    // True when the ping timestamp advanced across the game's handler. A
    // missing "before" reading never counts as accepted.
    internal static bool Accepted(float? before, float after)
    {
        // Equal timestamps count as rejected, so the handler must move the stamp forward for the
        // ping to count.
        return before.HasValue && after > before.Value;
    }
}
