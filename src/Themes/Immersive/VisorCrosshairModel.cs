/*
 * Builds the crosshair's strokes for each frame into a VisorFrameStrokes buffer. Reticle draws the
 * weapon, target and centre-mark segments that the frame carries, plus an optional hit burst. Rest
 * rebuilds the same shapes at their rest radius and passes them through Bar with no buffer, which
 * only measures how far right they reach. Cursor takes that reach and HoldRadius, draws the disc
 * and the hold ring, and places the tip past whichever reaches furthest; the Tip helpers derive
 * label and key positions and levels from that tip. Reticle and Cursor each clear the buffer
 * first, and InkBox reads back whatever was laid.
 */
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    // the crosshair's shape (reticle, hit burst, cursor disc, hold ring) as stroke lists.
    // args in, stroke list and scalars out.
    internal static class VisorCrosshairModel
    {
        private const float PipSpan = 0.01f;
        /// <summary>
        /// points per full circle; Circle uses all of them, and Arc uses the same density per turn.
        /// </summary>
        private const int CirclePoints = 64;
        private const double FullTurn = 2 * System.Math.PI;
        /// <summary>
        /// CircleSin[i] and CircleCos[i] hold sin and cos of i/64 of a turn; at point 16 (a quarter
        /// turn) sin is 1 and cos is 0, which Circle lays at three o'clock.
        /// </summary>
        private static readonly float[] CircleSin;
        private static readonly float[] CircleCos;

        /// <summary>
        /// fills both tables once, so Circle does no trigonometry per frame.
        /// </summary>
        static VisorCrosshairModel()
        {
            CircleSin = new float[CirclePoints];
            CircleCos = new float[CirclePoints];
            for (int point = 0; point < CirclePoints; point++)
            {
                double angle = FullTurn * point / CirclePoints;
                CircleSin[point] = (float) System.Math.Sin(angle);
                CircleCos[point] = (float) System.Math.Cos(angle);
            }
        }

        // lays the frame's segments as strokes, weapon, target and centre mark each at its own
        // level, then the hit burst.
        internal static void Reticle(VisorFrameStrokes strokes, in VisorPictureView view, float unitX, float unitY, in ReticleFrame frame)
        {
            // each call replaces whatever the buffer held.
            strokes.Clear();
            float fade = Clamp01(frame.Fade);
            ReticleSegment[] segments = frame.Segments;
            // frame.Segments is read as weapon segments first, then target, then centre mark, with
            // negative counts taken as zero; with 4 weapon, 2 target, 1 mark and only 6 segments,
            // drawn is min(7, 6) = 6 and the mark is dropped.
            int shown = System.Math.Max(frame.WeaponCount, 0);
            int all = shown + System.Math.Max(frame.TargetCount, 0);
            // a null segment array draws none of the frame, though the hit burst below can still
            // draw.
            int drawn = segments == null ? 0 : System.Math.Min(all + System.Math.Max(frame.MarkCount, 0), segments.Length);
            float weaponLevel = System.Math.Min(1f, 0.85f * frame.WeaponShare);
            // a disabled target is dimmed to 40% of its share, so a TargetShare of 1 gives 0.4;
            // both levels are capped at 1.
            float targetLevel = System.Math.Min(1f, (frame.TargetDisabled ? 0.4f : 1f) * frame.TargetShare);
            for (int index = 0; index < drawn; index++)
            {
                ReticleSegment segment = segments[index];
                // centre marks use a fixed 0.85; the group level is clamped so a negative share
                // gives 0, then it is scaled by the fade and the segment's own opacity.
                float level = Clamp01(index < shown ? weaponLevel : index < all ? targetLevel : 0.85f) * fade * Clamp01(segment.Opacity);
                Bar(strokes, view, unitX, unitY, segment.X, segment.Y, segment.Width, segment.Height, segment.RotationDegrees, 2f, level, ImmersiveStyle.Frame);
            }

            // the hit burst, scaled about the centre.
            if (frame.HitStrength > 0f)
            {
                // the hit bars' position, size and stroke (2.6 at scale 1) all scale by HitScale;
                // only the strength is clamped.
                float scale = frame.HitScale;
                float hitLevel = Clamp01(frame.HitStrength) * fade;
                for (int index = 0; index < ReticleGeometry.HitBars.Length; index++)
                {
                    ReticleSegment bar = ReticleGeometry.HitBars[index];
                    Bar(strokes, view, unitX, unitY, bar.X * scale, bar.Y * scale, bar.Width * scale, bar.Height * scale, bar.RotationDegrees, 2.6f * scale, hitLevel, VisorCrosshairTable.HitColour);
                }
            }
        }

        // the envelope of the crosshair at rest: how far right its segments reach and the
        // weapon's radius, both in pixels.
        internal static void Rest(in VisorPictureView view, float unitX, float unitY, in ReticleFrame frame, ReticleSegment[] scratch, out float reach, out float weaponRadius)
        {
            // the segments are rebuilt into scratch at rest rather than read from frame.Segments,
            // then read back up to the counts the builders return.
            bool weapon = frame.WeaponCount > 0;
            bool target = frame.TargetCount > 0;
            int weaponCount = weapon ? ReticleGeometry.BuildWeapon(frame.WeaponShape, frame.RestRadius, scratch, 0, target) : 0;
            // target segments go right after the weapon's; 1000f is passed instead of RestRadius
            // when no weapon segment was built.
            int segmentCount = weaponCount + (target ? ReticleGeometry.BuildTarget(frame.TargetShape, 1f, weaponCount > 0 ? frame.RestRadius : 1000f, scratch, weaponCount) : 0);
            int count = segmentCount + (frame.MarkCount > 0 ? ReticleGeometry.BuildCentreMark(scratch, segmentCount) : 0);
            // starting at the centre keeps reach at or above zero when GainX is positive.
            float furthest = view.CentreX;
            for (int index = 0; index < count; index++)
            {
                ReticleSegment segment = scratch[index];
                // a null buffer makes Bar measure only.
                furthest = System.Math.Max(furthest, Bar(null, view, unitX, unitY, segment.X, segment.Y, segment.Width, segment.Height, segment.RotationDegrees, 2f, 0f, default));
            }

            // view units to pixels; with the furthest point 10 right of centre and GainX 2, reach
            // is 20. Cursor divides by GainX again.
            reach = (furthest - view.CentreX) * view.GainX;
            weaponRadius = weapon ? frame.RestRadius * unitX * view.GainX : 0f;
        }

        // the radius of the hold ring: just inside the weapon radius, clamped to 12..23.
        internal static float HoldRadius(float weaponRadius)
        {
            // also catches NaN. Otherwise the ring sits 5 inside the weapon: 20 gives 15, 30 gives
            // 25 and clamps to 23, 15 gives 10 and clamps to 12.
            if (!(weaponRadius > 0f))
            {
                return 23f;
            }

            return System.Math.Max(12f, System.Math.Min(23f, weaponRadius - 5f));
        }

        // the cursor disc (none while hidden, dimmer while disabled) and the hold ring; the
        // tip sits to the right of whatever reaches furthest.
        internal static void Cursor(VisorFrameStrokes strokes, in VisorPictureView view, PromptCursorState cursor, float hold, float weaponRadius, float reticleReach, out float tipX, out float aimY)
        {
            strokes.Clear();
            // a negative or NaN reach counts as zero.
            float reach = reticleReach > 0f ? reticleReach : 0f;

            if (cursor != PromptCursorState.Hidden)
            {
                float level = cursor == PromptCursorState.Disabled ? 0.4f : 0.85f;
                // radius 17 with stroke 2, so the disc's outer edge is at 18, the reach set below.
                Circle(strokes, view, 17f, 2f, level, true);
                reach = System.Math.Max(reach, 18f);
            }

            // the hold ring: a faint full circle with the fill traced clockwise from twelve o'clock.
            if (hold > 0f)
            {
                // the faint 0.28 ring is drawn first, then the fill arc on top of it at the same
                // radius.
                float baseRadius = HoldRadius(weaponRadius);
                Circle(strokes, view, baseRadius, 1.6f, 0.28f, false);
                Arc(strokes, view, baseRadius, hold);
                reach = System.Math.Max(reach, baseRadius + 1f);
            }

            // the tip sits 14 pixels past the reach, converted back to view units; a reach of 23
            // with GainX 2 puts it 18.5 right of centre.
            tipX = view.CentreX + (reach + 14f) / view.GainX;
            aimY = view.CentreY;
        }

        internal static float TipBaseline(float aimY)
        {
            // moves the baseline half a cap down from the aim line, so capitals sit centred on it.
            return aimY + VisorCrosshairTable.TipLabel.Cap / 2f;
        }

        internal static float TipKeyLeft(in VisorPictureView view, float tipX, float labelWidth)
        {
            // with no label the key starts at the tip; otherwise it starts after the label plus a
            // 9-pixel gap in view units.
            return labelWidth > 0f ? tipX + labelWidth + 9f / view.GainX : tipX;
        }

        internal static float TipKeyLine(float aimY, bool pill)
        {
            // both shapes give cap minus inset = 12, so the line sits about 6.09 below aimY either
            // way.
            float cap = pill ? 15f : 19f;
            float inset = pill ? 3f : 7f;
            return aimY + (cap - inset) * 1.0152284f / 2f;
        }

        internal static float TipLabelLevel(PromptCursorState cursor)
        {
            // a disabled cursor dims the label to 55% of its table level.
            return VisorCrosshairTable.TipLabel.Level * (cursor == PromptCursorState.Disabled ? 0.55f : 1f);
        }

        internal static float TipKeyLevel(PromptCursorState cursor)
        {
            return 1f * (cursor == PromptCursorState.Disabled ? 0.9f : 1f);
        }

        /// <summary>
        /// unions every laid point padded by half its strip's width.
        /// </summary>
        internal static bool InkBox(VisorFrameStrokes strokes, out float left, out float top, out float right, out float bottom)
        {
            left = top = float.MaxValue;
            right = bottom = float.MinValue;
            for (int index = 0; index < strokes.Strips.Count; index++)
            {
                VisorFrameStrokes.Strip strip = strokes.Strips[index];
                float half = strip.Width / 2f;
                for (int point = strip.First; point < strip.First + strip.Count; point++)
                {
                    Vector3 position = strokes.Points[point];
                    left = System.Math.Min(left, position.x - half);
                    top = System.Math.Min(top, position.y - half);
                    right = System.Math.Max(right, position.x + half);
                    bottom = System.Math.Max(bottom, position.y + half);
                }
            }

            // with no strips the extremes are replaced by zeros and false is returned.
            if (strokes.Strips.Count == 0)
            {
                left = top = right = bottom = 0f;
                return false;
            }

            return true;
        }

        // one bar in canvas units, y up, laid into pixels through unitX/unitY. returns the
        // rightmost point the bar reaches, stroke included.
        private static float Bar(VisorFrameStrokes strokes, in VisorPictureView view, float unitX, float unitY, float x, float y, float width, float height, float degrees, float stroke, float level, Color32 colour)
        {
            // a bar runs along its longer side; a taller-than-wide bar is turned a further 90°, so
            // half is always half the long side.
            bool square = width == height;
            bool horizontal = width >= height;
            double radians = (degrees + (horizontal ? 0d : 90d)) * System.Math.PI / 180d;
            float half = (horizontal ? width : height) / 2f;
            float dx = (float) System.Math.Cos(radians) * half;
            float dy = (float) System.Math.Sin(radians) * half;
            float ax = view.CentreX + (x - dx) * unitX;
            // y is subtracted because canvas y points up while the view's points down.
            float ay = view.CentreY - (y - dy) * unitY;
            float bx = view.CentreX + (x + dx) * unitX;
            float by = view.CentreY - (y + dy) * unitY;
            float length = (float) System.Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // a zero-length or NaN bar draws nothing and returns the centre, so it adds nothing to
            // a reach.
            if (!(length > 0f))
            {
                return view.CentreX;
            }

            float ux = (bx - ax) / length;
            float uy = (by - ay) / length;
            float mx = (ax + bx) / 2f;
            float my = (ay + by) / 2f;

            // a square is one stroke as wide as its own length; otherwise the strip is pulled
            // in by half the stroke at each end, never shorter than a tiny stub.
            float strip = square ? length : stroke;
            // length 10 and stroke 2 give inset 4: the two points sit 8 apart and the stroke's
            // half width at each end brings the bar back to 10.
            float inset = square ? 0.005f : System.Math.Max(0.005f, (length - strip) / 2f);
            if (strokes != null)
            {
                strokes.Begin();
                strokes.Point(mx - ux * inset, my - uy * inset, level);
                strokes.Point(mx + ux * inset, my + uy * inset, level);
                strokes.End(strip, false, colour, 0f, true);
            }

            // the rightmost x is the midpoint plus the axis' horizontal share of half the bar,
            // plus the stroke's half width across it; a horizontal bar gives mx + inset + strip/2,
            // a vertical one mx + strip/2.
            return mx + System.Math.Abs(ux) * (inset + strip / 2f) + System.Math.Abs(uy) * strip / 2f;
        }

        // a closed ring clockwise from twelve o'clock; halo asks for the dark outline.
        private static void Circle(VisorFrameStrokes strokes, in VisorPictureView view, float radius, float stroke, float level, bool halo)
        {
            // the radius is in pixels; dividing by each axis' gain gives the view-unit radii.
            float rx = radius / view.GainX;
            float ry = radius / view.GainY;
            strokes.Begin();
            for (int point = 0; point < CirclePoints; point++)
            {
                // x follows sin and y minus cos, so point 0 is at twelve o'clock and points
                // advance clockwise on a y-down view.
                strokes.Point(view.CentreX + rx * CircleSin[point], view.CentreY - ry * CircleCos[point], level);
            }

            strokes.End(stroke, true, ImmersiveStyle.Frame, 0f, halo);
        }

        // the hold's fill as an arc clockwise from twelve o'clock.
        private static void Arc(VisorFrameStrokes strokes, in VisorPictureView view, float radius, float fill)
        {
            // a full hold is the whole circle.
            if (fill >= 1f)
            {
                Circle(strokes, view, radius, 2f, 1f, true);
                return;
            }

            // sweep is the fill fraction of a full turn; a fill of 0.25 sweeps a quarter turn.
            double rx = radius / view.GainX;
            double ry = radius / view.GainY;
            double sweep = fill * FullTurn;

            // too short to show.
            if (sweep * (rx + ry) / 2d <= 2d)
            {
                return;
            }

            // pull both ends in by about a pixel so the round caps stay inside the sweep.
            double cosine = System.Math.Cos(sweep);
            double sine = System.Math.Sin(sweep);
            // the path's speed at angle a is sqrt((rx·cos a)² + (ry·sin a)²), so one unit of
            // length there is 1 over that speed; at angle 0 it is 1/rx.
            double start = 1d / rx;
            double end = sweep - 1d / System.Math.Sqrt(rx * cosine * rx * cosine + ry * sine * ry * sine);
            // a sweep too short to keep anything after both pull-ins draws nothing.
            if (!(end > start))
            {
                return;
            }

            // points grow with the span at 64 per turn plus one, at least 2; half a turn gives 33.
            int points = System.Math.Max(2, (int) System.Math.Ceiling((end - start) / FullTurn * CirclePoints) + 1);
            strokes.Begin();
            for (int point = 0; point < points; point++)
            {
                double angle = start + (end - start) * point / (points - 1);
                strokes.Point((float) (view.CentreX + rx * System.Math.Sin(angle)), (float) (view.CentreY - ry * System.Math.Cos(angle)), 1f);
            }

            // an open strip, unlike the closed ring from Circle.
            strokes.End(2f, false, ImmersiveStyle.Frame, 0f, true);
        }

        private static float Clamp01(float value)
        {
            // NaN fails both comparisons and comes out as 0.
            return value > 0f ? (value > 1f ? 1f : value) : 0f;
        }
    }
}
