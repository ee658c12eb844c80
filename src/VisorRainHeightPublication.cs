namespace SYVADEX
{
    /// <summary>
    /// Publication bookkeeping for the raining branch: Wetness tracks every
    /// frame the maps drew, the global publishes once and unpublishes only
    /// while it was up, and nothing unpublishes what was never up.
    /// </summary>
    internal struct VisorRainHeightPublication
    {
        /// <summary>The global is up as far as this writer is concerned.</summary>
        internal bool Published { get; private set; }
        /// <summary>Wetness this frame, clamped to 0..1; 0 when nothing drew.</summary>
        internal float Wetness { get; private set; }

        /// <summary>
        /// Records whether the height map drew this frame and the wetness to
        /// report. Returns the publication change to apply.
        /// </summary>
        internal VisorRainPublishChange Step(bool drewHeightThisFrame, float glassWetness)
        {
            if (drewHeightThisFrame)
            {
                // !(x > 0) also sends NaN and negatives to 0. 1.4 clamps to 1, and 0.3 stays 0.3.
                Wetness = !(glassWetness > 0f) ? 0f : glassWetness < 1f ? glassWetness : 1f;
                if (Published)
                {
                    return VisorRainPublishChange.None;
                }
                Published = true;
                return VisorRainPublishChange.Publish;
            }
            // A frame that drew nothing unpublishes and zeroes Wetness.
            return Clear();
        }

        /// <summary>
        /// Unpublishes once and takes Wetness back to 0 every call.
        /// </summary>
        internal VisorRainPublishChange Clear()
        {
            Wetness = 0f;
            // A fresh struct starts unpublished, so clearing it first returns None.
            if (!Published)
            {
                return VisorRainPublishChange.None;
            }
            Published = false;
            return VisorRainPublishChange.Unpublish;
        }
    }
}
