namespace SYVADEX
{
    /// <summary>
    /// Turns the physical inventory length and the count Upgrades reports into the slot count
    /// this frame draws.
    ///
    /// <para>
    /// Clamped to what is allocated: a count above the inventory cannot be drawn. Without an
    /// Upgrades count every physical slot is unlocked.
    /// </para>
    /// </summary>
    internal static class HotbarSlotCounts
    {
        /// <summary>
        /// With 4 physical slots, Upgrades 6 gives 4 unlocked, -1 gives 0, and no count gives 4.
        /// </summary>
        internal static void Resolve(int physicalLength, int? upgradesUnlocked, out int physical, out int unlocked)
        {
            // A negative length is treated as zero slots.
            physical = physicalLength > 0 ? physicalLength : 0;
            if (!upgradesUnlocked.HasValue)
            {
                unlocked = physical;
                return;
            }
            int u = upgradesUnlocked.Value;
            unlocked = u < 0 ? 0 : (u > physical ? physical : u);
        }
    }
}
