/*
 * Enum of death-screen arming levels: nothing, the cue only, or the cue plus the screen.
 */
namespace SYVADEX;

internal enum DeathScreenArm
{
    None,
    Cue,
    CueAndScreen
}
