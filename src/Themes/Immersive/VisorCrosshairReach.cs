using System;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // The two radii the crosshair hands to the cursor's graph: the weapon ring's and the reach's.
    // </summary>
    internal sealed class VisorCrosshairReach
    {
        internal Single WeaponRadius;      // The weapon ring's radius.
        internal Single Reach;             // The reach's radius.

        /// <summary>
        /// Zeroes both radii, the same values Draw passes when nothing is held or no tip shows.
        /// </summary>
        internal void Clear()
        {
            WeaponRadius = 0f;
            Reach = 0f;
        }
    }
}
