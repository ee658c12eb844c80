using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Raises the escape prompt as a critical prompt while slot0 carries it, so the control tips
/// stay visible for it. The claim is recognised from the slot's text.
/// </summary>
internal static class ControlTipCriticalFallback
{
    internal const string Owner = "cook-fallback";
    private const string EscapeText = "to escape";

    /// <summary>Ends the claim when slot0 no longer holds the escape text; begins it when a
    /// clearing write leaves the escape text in slot0.</summary>
    internal static void Observe(string slot0, bool clearingSlot0Write) {
        // Null ends the claim. A write that does not clear slot0 never begins a claim, but it does
        // leave a running claim in place while the text remains.
        if (slot0 == null || slot0.IndexOf(EscapeText, System.StringComparison.OrdinalIgnoreCase) < 0) {
            HudCriticalPrompt.End(Owner);
        } else if (clearingSlot0Write) {
            HudCriticalPrompt.Begin(Owner);
        }
    }
}
