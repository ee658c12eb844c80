namespace SYVADEX
{
    /// <summary>
    /// A consumer keeps the layout version its last measurement settled on, and acts only
    /// once <see cref="HudScale.Version"/> has moved past it.
    /// </summary>
    internal struct HudScaleWatch
    {
        private int _measuredAt;

        /// <summary>
        /// A fresh watch matches version 0, so it turns stale only after the first published write.
        /// </summary>
        internal bool Stale { get { return HudScale.Version != _measuredAt; } }

        internal void Measured() { _measuredAt = HudScale.Version; }
    }
}
