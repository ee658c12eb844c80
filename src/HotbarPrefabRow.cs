/*
 * Copies one frame of a hotbar view model onto a view: the resolved slot count first, then each
 * slot's sprite and selection, then the hands-full flag.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    /// <summary>
    /// Replays one frame's normalised hotbar arrays through an
    /// <see cref="IHudHotbarView"/>, one SetSlot per slot.
    /// </summary>
    internal static class HotbarPrefabRow
    {
        internal static void Replay(IHudHotbarView view, HotbarViewModel<UnityEngine.Sprite> vm, int? upgradesUnlocked)
        {
            HotbarSlotCounts.Resolve(vm.SlotCount, upgradesUnlocked,
                out _, out int effective);
            view.SetSlotCount(effective);
            // The view is told the full effective count, but at most eight slots are replayed, so
            // with ten effective, slots 8 and 9 get no SetSlot.
            int slotCount = Math.Min(effective, 8);
            for (int index = 0; index < slotCount; index++)
            {
                HotbarSlotView<UnityEngine.Sprite> slot = vm.GetSlot(index);
                view.SetSlot(index, slot.Sprite, slot.Selected);
            }
            view.SetHandsFull(vm.HandsFullShown);
        }
    }
}
