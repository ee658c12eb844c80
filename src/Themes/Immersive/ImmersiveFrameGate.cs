namespace SYVADEX.Themes.Immersive
{
    /// <summary> The glass's drawing gate, pure: every live condition the per-frame read sees, so it can be checked without the host or a live player behind it. </summary>
    internal static class ImmersiveFrameGate
    {
        /// <summary> True when the glass draws this frame. </summary>
        internal static bool Draws(bool themeActive, bool helmetImmersion, bool stagesAvailable, bool passEnabled,
            bool hasLocalPlayer, bool alive, bool controlled, bool pictureUnmirrored)
        {
            // All eight inputs must hold. The caller passes pictureUnmirrored as the negation of
            // flipCamera.
            return themeActive && helmetImmersion && stagesAvailable && passEnabled
                && hasLocalPlayer && alive && controlled && pictureUnmirrored;
        }
    }
}
