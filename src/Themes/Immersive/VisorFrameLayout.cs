/*
 * Holds the geometry of the visor frame on a fixed canvas centred at x 1280. A heading window of
 * ±52.5° is mapped onto an arc that spans the compass strip. BuildMarks turns a heading into 5°
 * marks that stop short of the clock, and PlaceClock places the clock at the strip's right end.
 * BuildCells spaces hotbar cells along the chin curve, shrinking them until they, their end caps
 * and their tails fit. BuildCaps and TailPoint give those caps and tails. Vertical positions come
 * from VisorFrameRim's brow and chin curves, where larger y lies lower, and results go into
 * caller-supplied arrays.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
    internal static class VisorFrameLayout
    {
        internal const float CentreX = 1280f;
        internal const float HalfWidth = 627f;
        /// <summary>
        /// The strip runs from x 653 to 1907.
        /// </summary>
        internal const float StripLeft = CentreX - HalfWidth;
        internal const float StripRight = CentreX + HalfWidth;
        /// <summary>
        /// The number of degrees of heading shown on each side of the centre.
        /// </summary>
        internal const float HeadingWindow = 52.5f;
        internal const float EndAngle = 29.5f;
        internal const float TopLineGap = 43f;
        internal const float AuthoredTopLineGap = 65f;
        internal const float TopLineShift = -22f;
        internal const float LetterRowTop = 16f;
        internal const float ClockRowTop = 15f;
        internal const float MinorTick = 6f;
        internal const float MajorTick = 11f;
        internal const float LowerRailGap = 45.845f;
        internal const float LowerRailWidth = 2.31f;
        internal const float LowerRailLevel = 0.55f;
        internal const float NotchHalfWidth = 7.25f;
        internal const float NotchHeight = 7.75f;
        internal const float NotchFoot = 0.5f;
        internal const float NotchLevel = 1f;
        internal const float NotchOutline = 1f;
        internal const float CompassLineWidth = 4.2f;
        internal const float LetterCap = 21f;
        internal const float ClockCap = 23f;
        internal const float ClockInset = 6f;
        internal const float SunGap = 26f;
        internal const float ClockClearance = 30f;
        internal const float FadeShare = 0.04f;
        internal const float LineWidth = 2.4f;
        internal const float MinorLevel = 0.72f;
        internal const float MajorLevel = 0.8f;
        internal const float LetterLevel = 1f;
        internal const float ClockLevel = 0.92f;
        internal const int MaxMarks = 22;
        internal const float CellWidth = 103f;
        internal const float CellHeight = 87f;
        internal const float Pitch = 147f;
        internal const float PitchStep = 0.015f;
        internal const float HotbarGap = 16f;
        internal const float CapOffset = 28f;
        internal const float CapTick = 12f;
        internal const float CapTailLength = 72f;
        internal const float CapGap = 25f;
        internal const float CapLevel = 0.78f;
        internal const float CellLevel = 0.72f;
        internal const float SelectedLevel = 1f;
        internal const float SelectedLine = 3.6f;
        internal const byte FrameFillAlpha = 31;
        internal const float IconBox = 0.62f;
        internal const float IconLevel = 0.78f;
        internal const float SelectedIconLevel = 0.95f;
        internal const float UtilityIconLevel = 0.8f;
        internal const float SelectedBarUnlitLevel = 0.28f;
        internal const float SelectedBarNumberLevel = 0.85f;
        internal const float BarOpenLevel = 0.3f;
        internal const int LowCharge = 20;
        internal const int OxygenLow = 25;
        internal const float OxygenLitLevel = 0.72f;
        internal const float OxygenUnlitLevel = 0.22f;
        internal const float OxygenNumberLevel = 0.65f;
        internal const string OxygenLabel = "O2";
        internal const float BottomClearance = 30f;

        /// <summary>
        /// Converts degrees to radians.
        /// </summary>
        private const double Degree = Math.PI / 180d;
        /// <summary>
        /// Marks fall on every 5° of heading.
        /// </summary>
        private const float MarkStep = 5f;
        // The lowest value the strip's tapered ends develop.
        private const float FadeFloor = 0.3f;
        private const float TailFade = 0.6f;
        private const float FitScanStep = 0.01f;
        /// <summary>
        /// 24 halvings narrow the 0.01-wide bracket found by the scan to about 6×10⁻¹⁰.
        /// </summary>
        private const int FitBisections = 24;

        // The heading window maps onto the strip's arc: its ends sit at ±EndAngle on a circle whose
        // chord is the strip.
        internal static float HeadingX(float deltaDegrees)
        {
            // The radius is about 627 / sin 29.5° ≈ 1273.4. A delta of 52.5 maps to 29.5°, giving
            // x = 1280 + 627 = 1907, while a delta of 0 maps to 1280.
            double r = HalfWidth / Math.Sin(EndAngle * Degree);
            double angle = deltaDegrees * (EndAngle / HeadingWindow) * Degree;
            return (float)(CentreX + r * Math.Sin(angle));
        }

        internal static float CompassBaseY(float x) =>
            VisorFrameRim.BrowY(x) + TopLineGap;

        internal static float CompassSlope(float x) =>
            VisorFrameRim.BrowSlope(x);

        internal static float StripLevel(float x)
        {
            // The fade zone at each end is 1254 × 0.04 = 50.16 wide.
            const float range = (StripRight - StripLeft) * FadeShare;
            // u is the distance to the nearer end divided by the fade width. Points outside the
            // strip and NaN both clamp to 0.
            double u = Math.Min(x - StripLeft, StripRight - x) / (double)range;
            if (!(u > 0d)) u = 0d;
            else if (u > 1d) u = 1d;
            // Example: 25.08 from an end gives u = 0.5, so the level is 0.8 × (0.3 + 0.7 × 0.5) =
            // 0.52. The ends sit at 0.24 and the middle at 0.8.
            return (float)(MajorLevel * (FadeFloor + (1f - FadeFloor) * u));
        }

        private static readonly string[] Letters = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        internal static string LetterOf(int heading)
        {
            // Negative headings wrap: -10 becomes 350, and 350 / 45 = 7 gives NW. Each letter
            // covers the 45° that start at its heading, so headings 0 to 44 give N.
            int octant = ((heading % 360 + 360) % 360) / 45;
            return Letters[octant];
        }

        internal static int BuildMarks(float headingDegrees, float clockStartX, VisorFrameMark[] buffer)
        {
            if (buffer == null || float.IsNaN(headingDegrees) || float.IsInfinity(headingDegrees)) return 0;
            // Brings the heading into [0, 360).
            double normalized = headingDegrees % 360d;
            if (normalized < 0) normalized += 360;
            // Example: heading 10 gives first = ceil(-8.5) = -8 and last = floor(12.5) = 12. That
            // is 21 marks for headings -40 to 60, before any are cut at the clock.
            int first = (int)Math.Ceiling((normalized - HeadingWindow) / MarkStep);
            int last = (int)Math.Floor((normalized + HeadingWindow) / MarkStep);
            int count = 0;
            for (int k = first; k <= last && count < buffer.Length; k++)
            {
                float delta = (float)(k * MarkStep - normalized);
                float x = HeadingX(delta);
                // x increases with k across the window, so once a mark passes the clock's start
                // every later mark would too.
                if (x > clockStartX) break;
                // Wraps the mark's heading, for example k = -8 gives -40, which becomes 320.
                int heading = ((k * (int)MarkStep) % 360 + 360) % 360;
                // Fade is the strip level relative to its peak, between 0.3 and 1. Multiples of
                // 45° are Cardinal, other multiples of 15° are Major, and the rest are Minor.
                buffer[count++] = new VisorFrameMark
                {
                    X = x,
                    BaseY = CompassBaseY(x),
                    Slope = CompassSlope(x),
                    Heading = heading,
                    Fade = StripLevel(x) / MajorLevel,
                    Kind = heading % 45 == 0 ? VisorFrameMarkKind.Cardinal
                        : heading % 15 == 0 ? VisorFrameMarkKind.Major : VisorFrameMarkKind.Minor,
                };
            }
            return count;
        }

        internal static VisorFrameClock PlaceClock(float textWidth)
        {
            // Lays out from the right: the text ends 6 in from the strip end, the sun sits 26 left
            // of the text, and StartX, the limit BuildMarks uses, is 30 further left.
            double right = StripRight - ClockInset;
            double textLeft = right - textWidth;
            double sunX = textLeft - SunGap;
            // Slope and height are sampled once, midway between the sun and the right edge.
            double middle = (sunX + right) / 2d;
            double slope = CompassSlope((float)middle);
            double top = CompassBaseY((float)middle) + ClockRowTop;
            // Example: width 100 gives TextLeft 1801, SunX 1775, middle 1838 and StartX 1745. The
            // text top and sun y are carried linearly from the middle with the sampled slope.
            return new VisorFrameClock
            {
                Right = (float)right,
                TextLeft = (float)textLeft,
                SunX = (float)sunX,
                StartX = (float)(sunX - ClockClearance),
                Slope = (float)slope,
                TextTop = (float)(top + slope * (textLeft + textWidth / 2d - middle)),
                SunY = (float)(top + ClockCap / 2d + slope * (sunX - middle)),
            };
        }

        // Lays the cells out at full size when they fit, else at the largest scale that does.
        internal static int BuildCells(int slotCount, VisorFrameCell[] buffer, out float scale)
        {
            scale = 1f;
            // Invalid input returns 0 cells and leaves the scale at 1.
            if (buffer == null || slotCount < 1 || slotCount > buffer.Length) return 0;
            if (Fits(slotCount, 1f, buffer)) return slotCount;

            float tooBig = 1f;
            float fits = FitScanStep;
            // Scans downward in 0.01 steps for the first scale that fits, with tooBig holding the
            // last one that failed.
            for (float s = 0.99f; s > FitScanStep; s -= FitScanStep)
            {
                if (Fits(slotCount, s, buffer))
                {
                    fits = s;
                    break;
                }
                tooBig = s;
            }

            // Bisects between the failing and fitting scales to find the largest scale that fits.
            for (int i = 0; i < FitBisections; i++)
            {
                float mid = (fits + tooBig) / 2f;
                if (Fits(slotCount, mid, buffer)) fits = mid;
                else tooBig = mid;
            }

            // Fits lays cells out as a side effect, so the buffer may hold a failing trial. It is
            // laid out again at the chosen scale.
            LayOut(slotCount, fits, buffer);
            scale = fits;
            return slotCount;
        }

        internal static void BuildCaps(VisorFrameCell[] cells, int count, float scale,
            out VisorFrameCap left, out VisorFrameCap right)
        {
            // With no cells, both caps are left at their defaults.
            if (cells == null || count < 1)
            {
                left = default;
                right = default;
                return;
            }
            // Each cap sits CapOffset (scaled) outward from the outermost cell edge.
            left = Cap(-1f, cells[0].Left - CapOffset * scale, scale);
            right = Cap(1f, cells[count - 1].Right + CapOffset * scale, scale);
        }

        internal static void TailPoint(in VisorFrameCap cap, float t, out float x, out float y, out float level)
        {
            // t is clamped to [0, 1], and NaN becomes 0.
            if (!(t > 0f)) t = 0f;
            else if (t > 1f) t = 1f;
            x = cap.X + cap.Side * CapTailLength * cap.Scale * t;
            y = VisorFrameRim.ChinY(x) - CapGap * cap.Scale;
            // The level falls from 0.78 at t = 0 to 0.18 at t = 1. For example, t = 0.25 gives
            // 0.78 - 0.6 × 0.125 = 0.705.
            level = (float)(CapLevel - TailFade * Math.Pow(t, 1.5));
        }

        private static VisorFrameCap Cap(float side, float x, float scale)
        {
            float y = VisorFrameRim.ChinY(x) - CapGap * scale;
            return new VisorFrameCap { Side = side, X = x, Y = y, TickTop = y - CapTick * scale, Scale = scale };
        }

        private static bool Fits(int count, float scale, VisorFrameCell[] cells)
        {
            // Larger y is lower, so any cell bottom or cap below 1410 fails.
            const float lowestY = 1410f;
            LayOut(count, scale, cells);
            BuildCaps(cells, count, scale, out VisorFrameCap left, out VisorFrameCap right);
            for (int i = 0; i < count; i++)
                if (cells[i].BottomLeftY > lowestY || cells[i].BottomRightY > lowestY) return false;
            if (left.Y > lowestY || right.Y > lowestY) return false;
            TailPoint(in left, 1f, out float leftEnd, out _, out _);
            TailPoint(in right, 1f, out float rightEnd, out _, out _);
            // Both tail ends must stay within the sampled chin span that AlongChin walks.
            return leftEnd >= VisorFrameRim.SampleX(17) && rightEnd <= VisorFrameRim.SampleX(46);
        }

        // Cells are spaced along the chin curve outward from the centre, each pitch a little shorter
        // than the one before.
        private static void LayOut(int count, float scale, VisorFrameCell[] cells)
        {
            double pitch = (double)Pitch * scale;
            int half = count / 2;
            bool odd = (count & 1) == 1;
            // With an odd count, the middle cell sits exactly at the centre.
            if (odd) cells[half].CentreX = CentreX;

            double rightX = CentreX;
            double leftX = CentreX;
            for (int i = 0; i < half; i++)
            {
                // For even counts the first step is half a pitch, so the two middle cells sit one
                // pitch apart across the centre. Each later step shrinks by 1.5% per index. For
                // example, 4 cells at scale 1 use steps of 73.5 and then 144.795.
                double step = odd || i > 0 ? pitch * (1d - PitchStep * i) : pitch / 2d;
                rightX = AlongChin(rightX, step, 1);
                leftX = AlongChin(leftX, step, -1);
                // With an odd count, right-hand cells start after the middle cell; with an even
                // count they start at index half.
                cells[odd ? half + 1 + i : half + i].CentreX = (float)rightX;
                cells[half - 1 - i].CentreX = (float)leftX;
            }

            double halfWidth = (double)CellWidth * scale / 2d;
            double gap = (double)HotbarGap * scale;
            for (int i = 0; i < count; i++)
            {
                double left = cells[i].CentreX - halfWidth;
                double right = cells[i].CentreX + halfWidth;
                double bottomLeft = VisorFrameRim.ChinY((float)left) - gap;
                double bottomRight = VisorFrameRim.ChinY((float)right) - gap;
                cells[i].Left = (float)left;
                cells[i].Right = (float)right;
                cells[i].BottomLeftY = (float)bottomLeft;
                cells[i].BottomRightY = (float)bottomRight;
                // The slope of the line joining the cell's two bottom corners.
                cells[i].Slope = (float)((bottomRight - bottomLeft) / (right - left));
            }
        }

        // Walks `length` along the chin curve from x, sampling it on a 40-unit grid; past the sampled
        // span the walk continues straight.
        private static double AlongChin(double x, double length, int direction)
        {
            const double grid = 40d;
            double start = VisorFrameRim.SampleX(17);
            double end = VisorFrameRim.SampleX(46);
            while (direction > 0 ? x < end : x > start)
            {
                // The next point on a 40-unit grid aligned to the span's start. From a grid point
                // it moves a full 40; for example, with start 100 and x 100 moving right, next is
                // 140.
                double next = direction > 0
                    ? start + grid * (Math.Floor((x - start) / grid) + 1d)
                    : start + grid * (Math.Ceiling((x - start) / grid) - 1d);
                double dx = Math.Abs(next - x);
                double dy = VisorFrameRim.ChinY((float)next) - VisorFrameRim.ChinY((float)x);
                double segment = Math.Sqrt(dx * dx + dy * dy);
                // Stops inside this segment, advancing x in proportion dx / segment of the
                // remaining length.
                if (segment >= length) return x + direction * length * dx / segment;
                length -= segment;
                x = next;
            }
            // Outside the sampled span, the remaining length is walked horizontally.
            return x + direction * length;
        }
    }
}
