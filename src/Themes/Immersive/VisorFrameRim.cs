namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// The visor's rim as sampled height curves in the visor frame's own
    /// coordinates (2560x1440): the brow's lower edge and the chin's upper
    /// edge, 64 samples across. Outside each measured run the position is
    /// clamped to its first or last sample.
    /// Values are the visor frame, top-left origin, y down.
    /// </summary>
    internal static class VisorFrameRim
    {
        /// <summary>
        /// All positions and heights below are in these units, whatever the screen size.
        /// </summary>
        internal const float FrameWidth = 2560f;
        internal const float FrameHeight = 1440f;
        internal const int Samples = 64;
        // First and last samples of each measured run.
        internal const int ChinFirst = 17, ChinLast = 46;
        internal const int BrowFirst = 10, BrowLast = 54;
        /// <summary>
        /// Half-width of the slope's difference; within this distance of a run's end, the slope
        /// mixes in the clamped, flat part.
        /// </summary>
        private const double SlopeStep = 2.0;

        /// <summary>
        /// Centre of a sample: index 0 is at x = 20, index 63 at x = 2540.
        /// </summary>
        internal static float SampleX(int index) => (index + 0.5f) / Samples * FrameWidth;
        internal static float BrowY(float x) => (float)BrowAt(x);
        internal static float ChinY(float x) => (float)ChinAt(x);

        // Central difference over the sampled curve.
        internal static float BrowSlope(float x)
            => (float)((BrowAt(x + SlopeStep) - BrowAt(x - SlopeStep)) / (2 * SlopeStep));
        internal static float ChinSlope(float x)
            => (float)((ChinAt(x + SlopeStep) - ChinAt(x - SlopeStep)) / (2 * SlopeStep));

        /// <summary>
        /// Brow fractions are measured down from the top; chin fractions are measured up from the
        /// bottom, hence the subtraction. For example, chin sample 30 (0.09511) gives y ≈ 1303.
        /// </summary>
        private static double BrowAt(double x) => Value(Brow, BrowFirst, BrowLast, x) * FrameHeight;
        private static double ChinAt(double x) => FrameHeight - Value(Chin, ChinFirst, ChinLast, x) * FrameHeight;

        // Linear interpolation between neighbouring samples, taken at their
        // own centres.
        private static double Value(float[] table, int first, int last, double x)
        {
            // Fractional sample index: x = 1280 gives k = 31.5, halfway between samples 31 and 32.
            double k = x / FrameWidth * Samples - 0.5;
            // Written as !(k > first) so that a NaN x also clamps to the first sample; the zero
            // entries outside each run are never read.
            if (!(k > first)) k = first; else if (k > last) k = last;
            int i0 = (int)k;
            // At the last sample, i1 stays on it, so no read goes past the run.
            int i1 = i0 < last ? i0 + 1 : last;
            return table[i0] + (table[i1] - table[i0]) * (k - i0);
        }

        private static readonly float[] Brow = {
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
            0.02691f, 0.02990f, 0.03311f, 0.03652f, 0.03997f, 0.04351f, 0.04746f, 0.05093f, 0.05438f, 0.05780f,
            0.06100f, 0.06428f, 0.06805f, 0.07148f, 0.07476f, 0.07810f, 0.08082f, 0.08184f, 0.08249f, 0.08327f,
            0.08334f, 0.08379f, 0.08464f, 0.08472f, 0.08484f, 0.08578f, 0.08515f, 0.08247f, 0.07917f, 0.07590f,
            0.07262f, 0.06938f, 0.06573f, 0.06227f, 0.05902f, 0.05579f, 0.05252f, 0.04928f, 0.04583f, 0.04278f,
            0.04087f, 0.03904f, 0.03729f, 0.03554f, 0.03394f, 0f, 0f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f
        };

        private static readonly float[] Chin = {
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.01375f, 0.01820f, 0.02549f,
            0.03452f, 0.04415f, 0.05368f, 0.06212f, 0.06972f, 0.07670f, 0.08241f, 0.08720f, 0.09076f, 0.09320f,
            0.09511f, 0.09506f, 0.09443f, 0.09327f, 0.08989f, 0.08594f, 0.08106f, 0.07506f, 0.06883f, 0.06285f,
            0.05646f, 0.04957f, 0.04253f, 0.03520f, 0.02735f, 0.01992f, 0.01557f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f
        };
    }
}
