namespace SYVADEX
{
    /// <summary>
    /// Tells the restyled chat's fade hooks that a chat-panel opacity write came from the
    /// game's own terminal or radar-booster brightness ease rather than from a message or
    /// an input edit.
    /// </summary>
    internal static class TerminalChatPing
    {
        /// <summary>
        /// This is a counter rather than a flag, so ping coroutines that overlap do not clear each
        /// other.
        /// </summary>
        private static int _depth;

        /// <summary>Marks the start of a terminal or radar-booster chat-ping coroutine.</summary>
        internal static void Enter() => _depth++;

        /// <summary>Marks its end; unwinding never drops the count below zero.</summary>
        internal static void Exit()
        {
            // An Exit after Reset, or one without a matching Enter, leaves the count at zero.
            if (_depth > 0) _depth--;
        }

        /// <summary>Forgets an abandoned count.</summary>
        internal static void Reset() => _depth = 0;

        /// <summary>
        /// Whether a chat-window alpha write belongs to the terminal ping: inside a ping
        /// coroutine, or at the terminal while the alpha still reads below one.
        /// </summary>
        internal static bool Owns(float alpha, bool atTerminal) =>
            _depth > 0 || (atTerminal && alpha < 1f);

        /// <summary>
        /// Runs for every chat-window alpha write: passes it through <see cref="HudIdleFade"/>,
        /// and reports writes the terminal ping does not own to <see cref="ChatMinimal"/>.
        /// </summary>
        internal static float NoteChatWrite(HUDElement chat, float alpha, bool atTerminal)
        {
            // Idle fade sees the write first. ChatMinimal gets the unclamped alpha, and only for
            // writes the ping does not own.
            var vanillaOrigin = !Owns(alpha, atTerminal);
            var clamped = HudIdleFade.NoteWrite(chat, alpha, vanillaOrigin);
            if (vanillaOrigin) ChatMinimal.NoteVanillaWrite(alpha);
            return clamped;
        }
    }
}
