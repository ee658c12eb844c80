namespace SYVADEX
{
    // Decides when a held scan press becomes a pin: the key must stay down for
    // PinHoldSeconds after the press is armed. A quick tap never arms a pin.
    // Pure state machine (the caller reads the key), no game types.
    internal sealed class ScanPinHold
    {
        internal const float PinHoldSeconds = 0.5f;

        internal bool Armed { get; private set; }

        private float _armedAt;

        // A new scan press begins: the hold clock starts now.
        internal void Arm(float now)
        {
            Armed = true;
            _armedAt = now;
        }

        // The press no longer counts: no pin.
        internal void Cancel()
        {
            Armed = false;
        }

        // One frame of the hold clock. Returns true on exactly the frame the
        // press has been held long enough.
        internal bool Tick(bool enabled, bool held, float now)
        {
            // Turning the setting off mid-hold drops the arm, so turning it back on never fires a
            // stale press.
            if (!enabled)
            {
                Armed = false;
                return false;
            }
            if (!Armed)
            {
                return false;
            }
            if (!held)
            {
                Armed = false;
                return false;
            }
            // A hold of exactly PinHoldSeconds counts: armed at 2.0, a held frame at 2.5 fires.
            if (now - _armedAt >= PinHoldSeconds)
            {
                // Disarms before returning true, so one press fires once and another pin needs a
                // new Arm.
                Armed = false;
                return true;
            }
            return false;
        }
    }
}
