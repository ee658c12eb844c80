using System;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    // Item-icon graphics are excluded. The utility target's frame attaches under its own slot index.
    internal static class HotbarThemeTargets
    {
        /// <summary>
        /// This is the mesh effect's "no slot" value, so the utility frame is never looked up as a
        /// protected slot.
        /// </summary>
        internal const int UtilitySlotIndex = -1;

        // Attaches every slot frame with its index and strips every slot icon, then handles the
        // utility slot.
        internal static void Apply<T>(T[] slotFrames, T[] slotIcons, T utilityFrame, T utilityIcon,
            Action<T, int> attach, Action<T> strip) where T : class
        {
            // Null arrays and null entries are skipped. Frames take their array position as slot
            // index, so the frame and icon arrays need not match in length.
            if (slotFrames != null)
            {
                for (var i = 0; i < slotFrames.Length; i++)
                {
                    if (slotFrames[i] != null)
                    {
                        attach(slotFrames[i], i);
                    }
                }
            }

            if (slotIcons != null)
            {
                for (var i = 0; i < slotIcons.Length; i++)
                {
                    if (slotIcons[i] != null)
                    {
                        // Icons are stripped, not attached, so item artwork keeps its own colors.
                        strip(slotIcons[i]);
                    }
                }
            }

            // Runs even when both slot arrays are null.
            ApplyUtilitySlot(utilityFrame, utilityIcon, attach, strip);
        }

        internal static void ApplyUtilitySlot<T>(T utilityFrame, T utilityIcon,
            Action<T, int> attach, Action<T> strip) where T : class
        {
            if (utilityFrame != null)
            {
                attach(utilityFrame, UtilitySlotIndex);
            }

            if (utilityIcon != null)
            {
                strip(utilityIcon);
            }
        }

        // True when the graphic is the utility icon or one of the slot icons.
        internal static bool IsItemArtwork<T>(T graphic, T[] slotIcons, T utilityIcon) where T : class
        {
            if (graphic == null)
            {
                return false;
            }

            // A reference comparison: a destroyed Unity object still matches its own reference
            // here.
            if (ReferenceEquals(graphic, utilityIcon))
            {
                return true;
            }

            if (slotIcons != null)
            {
                for (var i = 0; i < slotIcons.Length; i++)
                {
                    if (ReferenceEquals(graphic, slotIcons[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
