/*
 * Gates the desk-sale shown and hide motion cues. Take returns true once per receipt, the first
 * time that receipt is both themed and visible. TakeHide then returns true once for that same
 * receipt when a hide is due. A different receipt reference resets every flag.
 */
namespace SYVADEX
{
    /// <summary>Collapsed first/every-change deposit cue gate; an old receipt expires silently.</summary>
    internal sealed class DeskSaleCueGate
    {
        private DeskSaleReceipt _seen;
        private bool _pending;
        private bool _shown;
        private bool _hidden;

        internal bool Take(DeskSaleReceipt receipt, bool themed, bool visible)
        {
            if (receipt == null) { Clear(); return false; }
            if (!ReferenceEquals(receipt, _seen)) { Clear(); _seen = receipt; _pending = true; }
            // An unthemed pass drops the pending cue instead of deferring it, so theming the same
            // receipt later does not replay it.
            if (!themed) { _pending = false; return false; }
            if (!visible || !_pending) return false;
            _pending = false;
            _shown = true;
            return true;
        }

        internal bool TakeHide(DeskSaleReceipt receipt, bool due)
        {
            if (receipt == null || !ReferenceEquals(receipt, _seen) || !_shown || _hidden || !due) return false;
            _hidden = true;
            return true;
        }

        internal void Clear() { _seen = null; _pending = false; _shown = false; _hidden = false; }
    }
}
