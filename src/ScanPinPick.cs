namespace SYVADEX
{
    // Picks the one pin candidate: the most valuable visible scrap node.
    internal struct ScanPinPick
    {
        /// <summary>
        /// Stored plus one so the default struct means no pick, and Best then reads -1.
        /// </summary>
        private int _bestPlusOne;
        private int _bestValue;

        internal int Best => _bestPlusOne - 1;
        internal int BestValue => _bestPlusOne == 0 ? 0 : _bestValue;

        // Offers one node: hidden or non-scrap nodes, and every node while
        // held, never take the slot; among scrap only a greater value does.
        internal void Offer(int index, bool visible, ScanLabelClass nodeClass, int value, bool held)
        {
            // A negative index would read back as no pick, so it is turned away here.
            if (index < 0 || !visible || held || nodeClass != ScanLabelClass.Scrap)
            {
                return;
            }
            // Strictly greater: first wins ties.
            if (_bestPlusOne == 0 || value > _bestValue)
            {
                _bestPlusOne = index + 1;
                _bestValue = value;
            }
        }

        internal void Reset()
        {
            _bestPlusOne = 0;
            _bestValue = 0;
        }
    }
}
