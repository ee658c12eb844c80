using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// The visor warp's row-authored pulls at the playfield: each side row moves rigidly toward the
    /// screen edge, held within its clear room to the neighbouring row and inside the inset guards.
    internal static class VisorFrameFit
    {
        /// <summary>
        /// Must equal Table's length; VisorFrameGroup values index Table directly, 0 to 5.
        /// </summary>
        internal const int Groups = 6;
        private const float SpineX = -46.2f;            // the outer-left row rooting spine
        private const float CrossHaloLeft = 48.63f;     // sprite 2.13
        private const float CrossInkLeft = 60.13f;      // sprite 3.13, solid
        internal const float Margin = 8f;               // inset guard from the frame band edges
        internal const float InkTop = 17.3f;            // the plane's reading band, top
        internal const float InkBottom = 1416.7f;       // and bottom — outside both the edge dilation lies
        private readonly struct Side
        {
            internal readonly bool Left;                          // anchored at the min-x boundary
            internal readonly float Edge, Room;                   // occlusion edge; clear width to the neighbouring row
            internal readonly HudSurface Neighbour;
            internal Side(bool left, float edge, float room, HudSurface neighbour)
            { Left = left; Edge = edge; Room = room; Neighbour = neighbour; }
        }
        /// <summary>
        /// Row order must follow VisorFrameGroup, since lookups cast the group to an index.
        /// </summary>
        private static readonly Side[] Table =
        {
            new Side(true, -57.7f, 123.5f, HudSurface.Vitals),   // primary-status: the top reference
            new Side(true, 17.333334f, 153.9f, HudSurface.Clock),
            new Side(true, CrossHaloLeft, 53.2f, HudSurface.ControlTips),
            new Side(true, 40, 831.7f, HudSurface.Hotbar),        // Hotbar: the rooted bottom row
            new Side(false, 2606.3f, 141.3f, HudSurface.ControlTips),   // central readout
            new Side(false, 2595.1f, 106.8f, HudSurface.Clock),   // central timer, its own gap to the east block
        };
        internal static bool IsLeft(VisorFrameGroup group) { return Table[(int)group].Left; }
        internal static float Edge(VisorFrameGroup group) { return Table[(int)group].Edge; }
        internal static float Room(VisorFrameGroup group) { return Table[(int)group].Room; }
        internal static HudSurface Neighbour(VisorFrameGroup group) { return Table[(int)group].Neighbour; }
        /// The largest scale <= 1 under which every side's own containment fits the frame band, with
        /// side pulls re-derived for the scale.
        internal static void Solve(float left, float right, float top, float bottom, out float factor, float[] pulls)
        {
            // The scale origin; Unfit must be given the same x, or the pulls stop matching the
            // fitted frame.
            const double centreX = 1278.2933f, centreY = 721.7066f;
            double a = 1d;
            for (int i = 0; i < Groups; i++)
            {
                Side side = Table[i];
                // Each side limits the scale so the row's far reach (edge plus room, less the
                // margin) stays inside the frame edge.
                a = System.Math.Min(a, side.Left
                    ? Largest(left - centreX, side.Edge + side.Room - Margin - centreX)
                    : Largest(centreX - right, centreX - (side.Edge - side.Room + Margin)));
            }
            // The reading band's top and bottom, plus the margin, must also fit.
            a = System.Math.Min(a, Largest(top - centreY, InkTop - Margin - centreY));
            a = System.Math.Min(a, Largest(centreY - bottom, centreY - (InkBottom + Margin)));
            factor = (float)a;
            // The frame's edges mapped back into unscaled page space, where the table's edges
            // live.
            float cLeft = Unfit(left, (float)centreX, factor), cRight = Unfit(right, (float)centreX, factor);
            for (int i = 0; i < Groups; i++)
            {
                // Left pulls are between 0 and Room, right pulls between -Room and 0. With cLeft =
                // 0, row 0 pulls 0 + 8 + 57.7 = 65.7, which is under its 123.5 room.
                Side side = Table[i];
                // Each side's own containment: the pull never opens the gap it just closed — a screen
                // narrower than a row's width jams both sides into their inset guards instead.
                pulls[i] = side.Left
                    ? System.Math.Min(System.Math.Max(0f, cLeft + Margin - side.Edge), side.Room)
                    : System.Math.Max(System.Math.Min(0f, cRight - Margin - side.Edge), -side.Room);
            }
        }
        /// Inverts the page's scale-about-origin.
        internal static float Unfit(float frame, float origin, float factor)
        {
            // Factor 1 leaves the frame as is. With origin 1278.2933, frame 0 and factor 0.5, the
            // result is -1278.2933.
            return factor == 1f ? frame : origin + (frame - origin) / factor;
        }
        private static double Largest(double reach, double limit)
        {
            // A limit of zero or more sets no bound. With left = 100, row 0 gives -1178.2933 /
            // -1220.4933, about 0.965.
            return limit < 0d ? reach / limit : double.PositiveInfinity;
        }
    }
}
