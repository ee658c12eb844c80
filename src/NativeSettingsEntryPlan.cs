/*
 * Holds one settings entry's planned layout: its entry box, its enclosing frame box and a growth
 * amount, stored unchanged in a readonly struct.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal readonly struct NativeSettingsEntryPlan
    {
        internal readonly LayoutBox Entry;
        internal readonly LayoutBox Frame;
        internal readonly float Growth;

        internal NativeSettingsEntryPlan(LayoutBox entry, LayoutBox frame, float growth)
        {
            Entry = entry;
            Frame = frame;
            Growth = growth;
        }
    }
}
