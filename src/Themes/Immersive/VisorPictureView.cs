using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Geometry of the artwork's own projection: a centre, a gain per axis and the screen's
    /// aspect. Pure numbers, so a headless run settles it.
    /// </summary>
    internal readonly struct VisorPictureView
    {
        internal readonly float CentreX, CentreY, GainX, GainY, Aspect;

        internal VisorPictureView(float centreX, float centreY, float gainX, float gainY, float aspect)
        {
            CentreX = centreX; CentreY = centreY; GainX = gainX; GainY = gainY; Aspect = aspect;
        }

        /// <summary>
        /// Frame corners 0, 1 and 3 give width and height, and corners 0 and 2 give the centre. A
        /// 1280 × 720 frame on a 16:9 screen gives both gains 2. The view is written even when
        /// false marks a degenerate shape, and both arrays need four entries.
        /// </summary>
        internal static bool Of(Vector2[] frame, Vector2[] screen, out VisorPictureView view)
        {
            float width = frame[3].x - frame[0].x;
            float height = frame[0].y - frame[1].y;
            float aspect = (screen[3].x - screen[0].x) / (screen[1].y - screen[0].y);
            view = new VisorPictureView((frame[0].x + frame[2].x) / 2f, (frame[0].y + frame[2].y) / 2f,
                1440f * aspect / width, 1440f / height, aspect);
            return width > 0f && height > 0f && aspect > 0f && !float.IsInfinity(aspect);
        }
    }
}
