/*
 * Builds the hotbar's per-frame state from an IHotbarSource snapshot in a single Refresh call,
 * which readers then query through GetSlot, Utility and the alpha and text properties. State
 * carries across refreshes: each slot's previous occupancy and pulse start time, the row and
 * utility fade levels, the previous clock value and whether each row was drawn. Those values drive
 * the short pulse on a slot that a drop or place emptied, and the fade of a row whose last icon
 * appears or disappears. Derived strings are cached and rebuilt only when their inputs change.
 */
using System;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// What the hotbar draws this frame: per-slot views, the utility slot, the hands-full text,
    /// and the row fades. Independent of the renderer so it can be driven by any source.
    /// </summary>
    internal sealed class HotbarViewModel<TSprite> where TSprite : class
    {
        public const int VanillaSlotCount = 4;
        /// <summary>
        /// A SelectedSlot equal to this value selects the utility slot, so no row slot is marked
        /// selected.
        /// </summary>
        public const int UtilitySlotIndex = 50;
        public const float PulseSeconds = 0.3f;
        /// <summary>
        /// Time a full 0 to 1 fade takes, measured on the same clock as the now argument.
        /// </summary>
        public const float EmptyFadeSeconds = 0.35f;

        /// <summary>
        /// Indexed only when the slot count is exactly 4, so i stays within 0 to 3.
        /// </summary>
        private static readonly string[] KeyLabels = new string[] { "1", "2", "3", "4" };

        /// <summary>
        /// Starts at four entries and grows to fit larger counts. It never shrinks, so _slotCount,
        /// not the array length, bounds the valid entries.
        /// </summary>
        private SlotState[] _slots = new SlotState[VanillaSlotCount];
        private SlotState _utility;
        private int _slotCount;
        /// <summary>
        /// False until the first Refresh, so the first frame snaps both fades instead of easing.
        /// </summary>
        private bool _refreshed;
        private float _previousNow;
        private float _rowFade;
        private float _utilityFade;
        private string _handsFullSource;
        private bool _handsFullUpper;
        private string _utilityKeySource;
        private bool _utilityKeyBare;
        private string _utilityKeyLabel;

        public bool HotbarDrawn { get; private set; }

        public bool UtilityDrawn { get; private set; }

        public int SlotCount
        {
            get { return _slotCount; }
        }

        public int SelectedIndex { get; private set; }

        public HotbarSlotView<TSprite> Utility
        {
            get { return _utility.View; }
        }

        public bool KeyNumbersShown
        {
            get { return _slotCount == VanillaSlotCount; }
        }

        public bool HandsFullShown { get; private set; }

        public string HandsFullText { get; private set; }

        public float RowAlpha { get; private set; }

        public float UtilityAlpha { get; private set; }

        public HotbarSlotView<TSprite> GetSlot(int index)
        {
            // The unsigned cast rejects both negative indexes and indexes at or past the count in
            // one comparison. An out-of-range index gets a default (empty) view.
            if ((uint)index >= (uint)_slotCount)
            {
                return default(HotbarSlotView<TSprite>);
            }
            return _slots[index].View;
        }

        public void Refresh(IHotbarSource<TSprite> source, HotbarWriter writer, bool hotbarOwned, bool utilityOwned,
            HotbarContentStyle rowStyle, HotbarContentStyle utilityStyle, float now)
        {
            int count = source.SlotCount;
            // A negative count from the source is treated as zero slots.
            if (count < 0)
            {
                count = 0;
            }
            if (count > _slots.Length)
            {
                SlotState[] grown = new SlotState[count];
                // Only the first _slotCount entries are copied, carrying their occupancy and pulse
                // state into the larger array.
                Array.Copy(_slots, grown, _slotCount);
                _slots = grown;
            }
            else if (count < _slotCount)
            {
                // Dropped entries are wiped, so if the count grows again they start empty with no
                // pulse. For example, going from 6 slots to 4 clears indexes 4 and 5.
                Array.Clear(_slots, count, _slotCount - count);
            }

            bool keyNumbers = count == VanillaSlotCount;
            int selected = source.SelectedSlot;
            // Only a drop or a place empties a slot in a way that deserves a pulse.
            bool removal = writer == HotbarWriter.Drop || writer == HotbarWriter.Place;
            bool anyIcon = false;

            for (int i = 0; i < count; i++)
            {
                ref SlotState slot = ref _slots[i];
                // Read before the overwrite below. A drop or place that turns an occupied slot
                // empty starts that slot's pulse.
                bool wasOccupied = slot.View.Occupied;
                bool shown = source.IsSlotIconShown(i);
                anyIcon |= shown;
                slot.View.Occupied = shown;
                slot.View.Sprite = shown ? source.GetSlotSprite(i) : null;
                slot.View.IconColor = shown ? source.GetSlotIconColor(i) : default(Color);
                slot.View.Selected = i == selected && selected != UtilitySlotIndex;
                slot.View.KeyLabel = keyNumbers ? KeyLabels[i] : null;
                slot.View.Pulse = AdvancePulse(ref slot, hotbarOwned, removal && wasOccupied && !shown, now);
            }
            _slotCount = count;
            // Set to -1 when the selection is out of range or is the utility slot.
            SelectedIndex = (uint)selected < (uint)count && selected != UtilitySlotIndex ? selected : -1;

            bool utilityWasOccupied = _utility.View.Occupied;
            bool utilityShown = source.IsUtilityIconShown;
            _utility.View.Occupied = utilityShown;
            _utility.View.Sprite = utilityShown ? source.UtilitySprite : null;
            _utility.View.IconColor = utilityShown ? source.UtilityIconColor : default(Color);
            _utility.View.Selected = selected == UtilitySlotIndex;
            _utility.View.KeyLabel = UtilityKeyLabel(source.UtilityKeyText, utilityStyle.BareKeyLabel);
            _utility.View.Pulse = AdvancePulse(ref _utility, utilityOwned,
                removal && utilityWasOccupied && !utilityShown, now);

            // Fades only travel while the row stays drawn; a row that just appeared snaps.
            float fadeStep = _refreshed && now > _previousNow ? (now - _previousNow) / EmptyFadeSeconds : 0f;
            // With refreshes 0.07 apart, fadeStep is 0.07 / 0.35 = 0.2, so the row fades from 1 to
            // 0 over five refreshes after its last icon leaves. A clock that did not advance gives
            // a step of 0.
            float rowTarget = anyIcon ? 1f : 0f;
            // The fade snaps to its target on the first refresh, while the row is unowned, or when
            // it was not drawn on the previous refresh.
            _rowFade = _refreshed && hotbarOwned && HotbarDrawn
                ? MoveTowards(_rowFade, rowTarget, fadeStep)
                : rowTarget;
            float utilityTarget = utilityShown ? 1f : 0f;
            _utilityFade = _refreshed && utilityOwned && UtilityDrawn
                ? MoveTowards(_utilityFade, utilityTarget, fadeStep)
                : utilityTarget;

            HandsFullShown = hotbarOwned && source.IsHandsFull;
            string handsFull = source.HandsFullText;
            bool upper = rowStyle.UpperCase;
            // ToUpperInvariant builds a new string, so the text is rebuilt only when the source
            // text or the case flag changes. Null text stays null.
            if (upper != _handsFullUpper || !string.Equals(handsFull, _handsFullSource, StringComparison.Ordinal))
            {
                _handsFullSource = handsFull;
                _handsFullUpper = upper;
                HandsFullText = handsFull != null && upper ? handsFull.ToUpperInvariant() : handsFull;
            }

            // For example, an InventoryAlpha of 1, a fade of 0.5 and an opacity of 0.8 give 0.4.
            // An unowned row is always 0.
            RowAlpha = hotbarOwned ? source.InventoryAlpha * _rowFade * rowStyle.Opacity : 0f;
            UtilityAlpha = utilityOwned ? _utilityFade * utilityStyle.Opacity : 0f;
            // Stored last, so the next Refresh can tell whether each row was drawn on this one.
            HotbarDrawn = hotbarOwned;
            UtilityDrawn = utilityOwned;
            _previousNow = now;
            _refreshed = true;
        }

        /// <summary>
        /// Cached like the hands-full text: BareKey runs only when the label or the bare flag
        /// changes.
        /// </summary>
        private string UtilityKeyLabel(string source, bool bare)
        {
            if (bare != _utilityKeyBare || !string.Equals(source, _utilityKeySource, StringComparison.Ordinal))
            {
                _utilityKeySource = source;
                _utilityKeyBare = bare;
                _utilityKeyLabel = bare ? HotbarContentStyle.BareKey(source) : source;
            }
            return _utilityKeyLabel;
        }

        /// <summary>
        /// Losing ownership cancels a pulse. A new start resets the start time, even in the middle
        /// of a pulse. For example, a pulse started at 10.0 returns 1 - 0.15 / 0.3 = 0.5 at 10.15,
        /// then ends and returns 0 from 10.3 onward.
        /// </summary>
        private static float AdvancePulse(ref SlotState slot, bool owned, bool start, float now)
        {
            if (!owned)
            {
                slot.Pulsing = false;
                return 0f;
            }
            if (start)
            {
                slot.Pulsing = true;
                slot.PulseStart = now;
            }
            if (!slot.Pulsing)
            {
                return 0f;
            }
            if (now >= slot.PulseStart + PulseSeconds)
            {
                slot.Pulsing = false;
                return 0f;
            }
            return Mathf.Clamp(1f - (now - slot.PulseStart) / PulseSeconds, 0f, 1f);
        }

        /// <summary>
        /// Steps toward target without overshooting. For example, 0.9 toward 1 with a step of 0.2
        /// returns exactly 1.
        /// </summary>
        private static float MoveTowards(float current, float target, float maxDelta)
        {
            if (current < target)
            {
                return current + maxDelta >= target ? target : current + maxDelta;
            }
            return current - maxDelta <= target ? target : current - maxDelta;
        }

        private struct SlotState
        {
            public HotbarSlotView<TSprite> View;
            public bool Pulsing;
            public float PulseStart;
        }
    }
}
