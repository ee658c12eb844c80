/*
 * Arms only for the local, owned, living player; the screen plays only when armed and the player
 * ended up dead.
 */
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class DeathScreenTrigger
    {
        internal static bool Arms(bool isLocal, bool isOwner, bool isDead)
        {
            return isLocal && isOwner && !isDead;
        }

        internal static bool Plays(bool armed, bool isDeadAfter)
        {
            return armed && isDeadAfter;
        }
    }
}
