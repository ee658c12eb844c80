using System;

namespace SYVADEX
{
    internal static class SrgbCurve
    {
        // IEC 61966-2-1 piecewise constants for converting between the sRGB
        // display curve and linear-light.
        private const double LinearBreak = 0.04045;
        /// <summary>
        /// This equals LinearBreak divided by 12.92, so both pieces meet at the break.
        /// </summary>
        private const double DisplayBreak = 0.0031308049535603713;

        /// <summary>
        /// For example, 0.5 gives ((0.5 + 0.055) / 1.055)^2.4, which is about 0.214.
        /// </summary>
        internal static double Linear(double display) =>
            display <= LinearBreak ? display / 12.92 : Math.Pow((display + 0.055) / 1.055, 2.4);

        internal static double Display(double linear) =>
            linear <= DisplayBreak ? linear * 12.92 : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055;
    }
}
