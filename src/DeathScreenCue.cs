/*
 * Plays the death sound only for an armed death that left the player dead while a Hairline or
 * Immersive theme is active, returning whether the output reported playing; Stop silences the
 * death voice.
 */
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class DeathScreenCue
    {
        internal static bool Themed(HudTheme active)
        {
            return active == HudTheme.Hairline || active == HudTheme.Immersive;
        }

        internal static bool Play(
            IHudSoundOut output,
            DeathScreenArm arm,
            bool isDeadAfter,
            HudTheme active)
        {
            return (arm != DeathScreenArm.None & isDeadAfter)
                && Themed(active)
                && output.Play(HudVoice.Death, HudSound.DeathCue, false);
        }

        internal static void Stop(IHudSoundOut output)
        {
            output.Stop(HudVoice.Death);
        }
    }
}
