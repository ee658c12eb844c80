namespace SYVADEX.Themes.Immersive
{
    // scanline rows over a vertical span: every line is four rows, a faded outer edge, the band's
    // two halves and the other faded edge, one line every period, anchored to a whole period
    internal readonly struct VisorHudLightGrid
    {
        private const float Period = 3f;

        private readonly float _firstCentre;
        private readonly float _band;
        private readonly float _edge;

        internal VisorHudLightGrid(float top, float bottom, VisorHudScanLook look)
        {
            _band = look.Band;
            _edge = look.Edge;
            float slack = _band / 2f + _edge;
            // Anchors the first line at the whole period at or below top minus one period, so it
            // always sits at least a period above top; top 10 gives floor(7 / 3) * 3 = 6.
            _firstCentre = (float)System.Math.Floor((top - Period) / Period) * Period;
            // Adds lines until the last one's lower slack reaches bottom, never fewer than one;
            // bottom 30 with slack 1 and first centre 6 gives ceil(23 / 3) + 1 = 9 lines, the last
            // at 30.
            int bands = System.Math.Max(1, (int)System.Math.Ceiling((bottom - slack - _firstCentre) / Period) + 1);
            Rows = bands * RowsPerLine;
            Start = _firstCentre - slack;
            End = _firstCentre + (bands - 1) * Period + slack;
        }

        internal const int RowsPerLine = 4;

        internal void Row(int row, out float y, out float weight)
        {
            // 0 is the edge above the band, 1 and 2 the band's halves, 3 the edge below.
            int within = row % RowsPerLine;
            float offset = within switch
            {
                2 => _band / 2,
                1 => -(_band / 2),
                _ => within == 0 ? -(_band / 2 + _edge) : _band / 2 + _edge
            };
            y = _firstCentre + (row / RowsPerLine) * Period + offset;
            weight = Weights[within];
        }

        // the outer edges are unlit, the band's two halves fully lit
        private static readonly float[] Weights = new float[] { 0f, 1f, 1f, 0f };

        // where a height falls between the first and the last row, from zero to one
        internal float Along(float y) => (y - Start) / (End - Start);

        internal int Rows { get; }
        internal float Start { get; }
        internal float End { get; }
    }
}
