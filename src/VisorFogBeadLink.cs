using System;

namespace SYVADEX
{
    /// Holds the bead rate and fog fronts that the last painted fog frame published.
    internal static class VisorFogBeadLink
    {
        private static float _rate;
        private static float _arriveFront;
        private static float _clearFront;
        private static bool _steamSource;
        private static bool _mirrored;

        internal static bool Live { get; private set; }

        /// <summary>
        /// Reads 0 while not live, even though Publish stored a rate.
        /// </summary>
        internal static float Rate => Live ? _rate : 0f;

        internal static void Publish(bool live, float rate, float arriveFront, float clearFront, bool steamSource, bool mirrored)
        {
            Live = live;
            // Rate is capped at 5 per second, the arrive front at 1.5 and the clear front at 1.35.
            // NaN, zero and negative values become 0.
            _rate = ClampTo(rate, VisorFogBeadModel.BeadsPerSecond);
            _arriveFront = ClampTo(arriveFront, 1.5f);
            _clearFront = ClampTo(clearFront, 1.35f);
            _steamSource = steamSource;
            _mirrored = mirrored;
        }

        internal static void Clear()
        {
            Live = false;
            _rate = 0f;
            _arriveFront = 0f;
            _clearFront = 0f;
            _steamSource = false;
            _mirrored = false;
        }

        /// The bead spawn weight at (u, v) for the last published fog frame, 0 when nothing
        /// live has been published.
        internal static float SpawnWeight(float u, float v)
        {
            if (!Live)
            {
                return 0f;
            }
            return VisorFogBeadModel.SpawnWeight(u, v, _arriveFront, _clearFront, _steamSource, _mirrored);
        }

        private static float ClampTo(float value, float max)
        {
            // !(value > 0) also maps NaN to 0.
            if (!(value > 0f))
            {
                return 0f;
            }
            return Math.Min(value, max);
        }
    }
}
