/*
 * Small read-only value types that carry round-end drawing data: rules with a horizontal span, Y,
 * level and width; points with a level; strips given by a first index, a count, a width and a
 * closed flag; and marks sized big or not, with an X, a foot Y and a height.
 */
namespace SYVADEX.Themes.Immersive;

internal readonly struct VisorRoundEndRule {
    internal readonly float X0, X1, Y, Level, Width;
    internal VisorRoundEndRule(float x0, float x1, float y, float level, float width) {
        X0 = x0; X1 = x1; Y = y; Level = level; Width = width;
    }
}

internal readonly struct VisorRoundEndPoint {
    internal readonly float X, Y, Level;
    internal VisorRoundEndPoint(float x, float y, float level) { X = x; Y = y; Level = level; }
}

internal readonly struct VisorRoundEndStrip {
    internal readonly int First, Count; internal readonly float Width; internal readonly bool Closed;
    internal VisorRoundEndStrip(int first, int count, float width, bool closed) {
        First = first; Count = count; Width = width; Closed = closed;
    }
}

internal readonly struct VisorRoundEndMark {
    internal readonly bool Big;
    internal readonly float X, FootY, Height;
    internal VisorRoundEndMark(bool big, float x, float footY, float height) {
        Big = big; X = x; FootY = footY; Height = height;
    }
}
