/*
 * Builds the text, placement and timing for a moon reveal card that types out its lines. Setters
 * normalise incoming strings, cut them to fit before a fixed right edge and store them as twelve
 * pieces; every change goes through Put, which refreshes the glyph counts and each piece's sloped
 * baseline. Draw code then reads each piece's text, x, baseline, size and ink, and calls Printed
 * with the elapsed time to learn how many glyphs to reveal, with Shown and Caret mapping that
 * count onto pieces in piece order. Static curves give the rim, wire, turn and leader levels on
 * the same clock.
 */
using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Pure text, type and ink for the Visor moon reveal.
    /// </summary>
    internal sealed class VisorMoonCardModel
    {
        /// <summary>
        /// The per-piece tables and arrays below all hold this many entries, indexed by the piece's
        /// enum value.
        /// </summary>
        internal const int PieceCount = 12;
        internal const float GlobeX = 271.04f;
        internal const float GlobeY = 636.06f;
        internal const float GlobeRadius = 147.725f;
        internal const float GlobeTilt = 22f;
        internal const float RimRadius = 157.491f;
        /// <summary>
        /// Time constants are seconds on the reveal clock t that the level functions, Printed and
        /// Caret take.
        /// </summary>
        internal const float FadeOutSeconds = 0.25f;
        internal const float CoverLeft = 40f;
        internal const float CoverTop = 470f;
        internal const float CoverRight = 1270f;
        internal const float CoverBottom = 891f;
        internal const float RimSeconds = 0.35f;
        internal const float WireFadeStart = 0.2f;
        internal const float WireFadeEnd = 0.7f;
        internal const float TurnStartDegrees = -16f;
        internal const float TurnStart = 0.2f;
        internal const float TurnSeconds = 1.1f;
        internal const float LeaderStart = 1.3f;
        internal const float LeaderSeconds = 0.3f;
        internal const float LeaderElbow = 0.3437f;
        /// <summary>
        /// Pieces ahead of the security row print from 1.5s over 2.1s; the security row follows
        /// from 3.6s over 0.8s, so PrintEnd is 3.6 or 4.4.
        /// </summary>
        internal const float PrintStart = 1.5f;
        internal const float PrintSeconds = 2.1f;
        internal const float SecurityPrintStart = 3.6f;
        internal const float SecurityPrintSeconds = 0.8f;
        internal const float TextRight = 1240f;
        /// <summary>
        /// Name is never cut below this many glyphs, even when fewer fit before TextRight.
        /// </summary>
        internal const int MinNameGlyphs = 4;
        internal const float CaretGap = 5.4f;
        internal const float CaretRight = 20.68f;
        internal const float CaretMeshHeight = 21.33f;
        internal const float CaretMaxHeight = 22f;

        /// <summary>
        /// Baselines are stored as a y at this x plus a slope, so BaselineY can tilt every row
        /// along x.
        /// </summary>
        private const float LineOriginX = 484f;
        private const float LandingY = 564.1f;
        private const float NameRowY = 605f;
        private const float FirstInfoY = 673.1f;
        private const float InfoRowPitch = 50.5f;
        private const float ContinuationPitch = 30f;
        private const float SecurityRowGap = 55.4f;
        private const float NameX = 618.1f;
        private const float SecurityGap = 19.5f;
        private const float InkLevelStrong = 1f;
        private const float InkLevelSoft = .6f;
        private const string StormWord = "STORMY";
        private const string LandingText = "LANDING";
        private const string WeatherLabelText = "WEATHER";
        private const string ConditionsLabelText = "CONDITIONS";
        private const string HazardLabelText = "HAZARD";
        private const string ConditionsKey = "CONDITIONS:";
        private const string ActiveEnding = ": ACTIVE";
        private const string InactiveEnding = ": INACTIVE";

        /// <summary>
        /// Per-piece left x, cap height, extra gap between glyphs and ink level, in piece order; X
        /// overrides the x for some pieces.
        /// </summary>
        private static readonly float[] PieceX =
            { 620.30f, 484f, 618.10f, 488f, 687.50f, 488f, 668f, 668f, 488f, 668f, 488f, 0f };
        private static readonly float[] PieceCap =
            { 13f, 64f, 26f, 13f, 22f, 13f, 22f, 22f, 13f, 22f, 13f, 22f };
        private static readonly float[] PieceSpacing =
            { 5.42f, 0f, 6.51f, 4.34f, 2.17f, 4.34f, 2.17f, 2.17f, 4.34f, 2.17f, 4.34f, 2.17f };
        private static readonly float[] PieceLevel =
            { .6f, 1f, 1f, .6f, 1f, .6f, .92f, .92f, .6f, .92f, .6f, 1f };
        /// <summary>
        /// SlopeAt interpolates the baseline slope from these row heights; heights above or below
        /// the ends extrapolate from the nearest segment.
        /// </summary>
        private static readonly float[] SlopeY = { LandingY, NameRowY, FirstInfoY, 723.6f, 779f };
        private static readonly float[] SlopeValue = { .0272f, .0199f, .0081f, -.0014f, -.0173f };

        /// <summary>
        /// Set by SetWeather when the weather word is exactly STORMY; it moves the weather value to
        /// its own x and marks it as a warning.
        /// </summary>
        private bool _storm;
        private bool _securityActive;
        /// <summary>
        /// _first counts glyphs in the pieces ahead of SecurityLabel and _total counts all glyphs;
        /// Recount keeps both in step with _texts for Printed.
        /// </summary>
        private int _first;
        private int _total;

        private readonly string[] _texts = new string[PieceCount];
        /// <summary>
        /// Per-piece baseline y at LineOriginX and its slope, refilled by Place after each change.
        /// </summary>
        private readonly float[] _y484 = new float[PieceCount];
        private readonly float[] _slope = new float[PieceCount];
        private string _name = string.Empty;
        private string _weather = string.Empty;
        private string _conditions = string.Empty;
        private string _risk = string.Empty;
        /// <summary>
        /// Ellipsis appended by Cut and glyph advance as a fraction of cap height; both feed the
        /// fit limits, so changing either recuts every cut piece.
        /// </summary>
        private string _ellipsis = "…";
        private float _advance = .86f;

        /// <summary>
        /// Starts with only the Landing piece filled and runs Recount and Place, so every read is
        /// valid before any setter.
        /// </summary>
        internal VisorMoonCardModel()
        {
            for (int i = 0; i < PieceCount; i++) _texts[i] = string.Empty;
            _texts[0] = LandingText;
            Recount();
            Place();
        }

        /// <summary>
        /// Splits a leading run of digits followed by a space into the Number piece and uppercases
        /// the rest as the name: "12 alpha" gives "12" and "ALPHA", while "123" or "12" alone stays
        /// whole as the name. Returns true if either piece changed; the non-short-circuit | makes
        /// both puts run.
        /// </summary>
        internal bool SetHeader(string? name)
        {
            string value = (name ?? string.Empty).Trim();
            int digits = 0;
            while (digits < value.Length && value[digits] >= '0' && value[digits] <= '9') digits++;
            bool prefixed = digits > 0 && digits < value.Length && value[digits] == ' ';
            _name = (prefixed ? value.Substring(digits + 1) : value).Trim().ToUpperInvariant();
            return Put(VisorMoonCardPiece.Number, prefixed ? value.Substring(0, digits) : string.Empty) |
                PutName();
        }

        /// <summary>
        /// Keeps only the text after CONDITIONS: on the first matching summary line; the label
        /// shows only when that text is non-empty, and PutConditions may wrap it onto
        /// ConditionsValue2.
        /// </summary>
        internal bool SetSummary(string? summary)
        {
            _conditions = ConditionsOf(summary);
            return Put(VisorMoonCardPiece.ConditionsLabel, _conditions.Length > 0 ? ConditionsLabelText : string.Empty) |
                PutConditions();
        }

        /// <summary>
        /// Returns true when the storm flag, the label or the cut value changed.
        /// </summary>
        internal bool SetWeather(string? word)
        {
            _weather = (word ?? string.Empty).Trim().ToUpperInvariant();
            bool changed = false;
            bool storm = string.Equals(_weather, StormWord, StringComparison.Ordinal);
            if (_storm != storm) { _storm = storm; changed = true; }
            changed |= Put(VisorMoonCardPiece.WeatherLabel, _weather.Length > 0 ? WeatherLabelText : string.Empty);
            changed |= PutWeather();
            return changed;
        }

        internal bool SetRisk(string? value)
        {
            _risk = (value ?? string.Empty).Trim().ToUpperInvariant();
            return Put(VisorMoonCardPiece.HazardLabel, _risk.Length > 0 ? HazardLabelText : string.Empty) | PutRisk();
        }

        /// <summary>
        /// The advance moves every fit limit, so all cut pieces are rebuilt from their uncut
        /// sources.
        /// </summary>
        internal bool SetAdvance(float advancePerCap)
        {
            _advance = advancePerCap;
            return Recut();
        }

        internal bool SetEllipsis(string? ellipsis)
        {
            _ellipsis = ellipsis ?? string.Empty;
            return Recut();
        }

        /// <summary>
        /// Accepts a status ending in ": ACTIVE" or ": INACTIVE" in any case; anything else clears
        /// both security pieces and the active flag.
        /// </summary>
        internal bool SetSecurity(string? status)
        {
            string value = (status ?? string.Empty).Trim();
            bool active = value.EndsWith(ActiveEnding, StringComparison.OrdinalIgnoreCase);
            bool inactive = value.EndsWith(InactiveEnding, StringComparison.OrdinalIgnoreCase);
            string label = string.Empty;
            string word = string.Empty;
            if (active || inactive)
            {
                // Length of the bare word without the colon and space. For "Alarm: ACTIVE" (13
                // chars) it is 6, so the label is the first 6 chars "ALARM:" (colon kept, space
                // dropped) and the word is "ACTIVE".
                int endingLength = (active ? ActiveEnding : InactiveEnding).Length - 2;
                label = value.Substring(0, value.Length - endingLength - 1).ToUpperInvariant();
                word = value.Substring(value.Length - endingLength).ToUpperInvariant();
            }

            bool changed = Put(VisorMoonCardPiece.SecurityLabel, label);
            changed |= Put(VisorMoonCardPiece.SecurityValue, word);
            if (_securityActive != active) { _securityActive = active; changed = true; }
            return changed;
        }

        internal string Text(VisorMoonCardPiece piece) => _texts[(int)piece];
        internal static float Cap(VisorMoonCardPiece piece) => PieceCap[(int)piece];
        internal static float Spacing(VisorMoonCardPiece piece) => PieceSpacing[(int)piece];
        /// <summary>
        /// Only the security value's ink depends on state: full when active, soft otherwise.
        /// </summary>
        internal float Level(VisorMoonCardPiece piece) => piece == VisorMoonCardPiece.SecurityValue
            ? (_securityActive ? InkLevelStrong : InkLevelSoft)
            : PieceLevel[(int)piece];
        internal bool Warning(VisorMoonCardPiece piece) => (piece == VisorMoonCardPiece.WeatherValue && _storm) ||
            (piece == VisorMoonCardPiece.SecurityValue && _securityActive);

        /// <summary>
        /// Landing and Name shift right by ColumnShift when the number is wider than two digits;
        /// without a number the name takes the number's column; the security value sits after its
        /// label's width plus SecurityGap.
        /// </summary>
        internal float X(VisorMoonCardPiece piece, float advancePerCap)
        {
            switch (piece)
            {
                case VisorMoonCardPiece.Landing:
                    return PieceX[(int)piece] + ColumnShift(advancePerCap);
                case VisorMoonCardPiece.Name:
                    return _texts[1].Length > 0 ? NameX + ColumnShift(advancePerCap) : PieceX[(int)VisorMoonCardPiece.Number];
                case VisorMoonCardPiece.WeatherValue:
                    // Outside a storm the weather value shares the conditions value's x.
                    return _storm ? PieceX[(int)piece] : PieceX[(int)VisorMoonCardPiece.ConditionsValue];
                case VisorMoonCardPiece.SecurityValue:
                    int label = (int)VisorMoonCardPiece.SecurityLabel;
                    return PieceX[label] + Width(VisorMoonCardPiece.SecurityLabel, _texts[label].Length, advancePerCap) + SecurityGap;
                default:
                    return PieceX[(int)piece];
            }
        }

        /// <summary>
        /// Linear baseline: y at LineOriginX plus slope times the distance along x.
        /// </summary>
        internal float BaselineY(VisorMoonCardPiece piece, float x) =>
            _y484[(int)piece] + _slope[(int)piece] * (x - LineOriginX);
        internal float Slope(VisorMoonCardPiece piece) => _slope[(int)piece];
        /// <summary>
        /// Stops at the first table height at or above y484, capped at the last, and interpolates
        /// within that segment; for 673.1 it stops at i=2 and returns exactly .0081, for 564.1 it
        /// returns .0272.
        /// </summary>
        internal static float SlopeAt(float y484)
        {
            int i = 1;
            while (i < SlopeY.Length - 1 && y484 > SlopeY[i]) i++;
            return SlopeValue[i - 1] + (SlopeValue[i] - SlopeValue[i - 1]) *
                (y484 - SlopeY[i - 1]) / (SlopeY[i] - SlopeY[i - 1]);
        }

        /// <summary>
        /// GlyphLimit is how many glyphs fit before TextRight; CutLimit also reserves room for a
        /// one-character ellipsis overhang.
        /// </summary>
        internal int GlyphLimit(VisorMoonCardPiece piece) => Limit(piece, 0f);
        internal int CutLimit(VisorMoonCardPiece piece) => Limit(piece, Overhang(piece));

        /// <summary>
        /// Solves Width(n) &lt;= TextRight - overhang - X for n, which gives n &lt;= (room +
        /// spacing) / (advance * cap + spacing). Name at 618.1 with cap 26, spacing 6.51 and
        /// advance .86 gives floor(628.41 / 28.87) = 21.
        /// </summary>
        private int Limit(VisorMoonCardPiece piece, float overhang)
        {
            float spacing = PieceSpacing[(int)piece];
            int count = (int)Math.Floor((TextRight - overhang - X(piece, _advance) + spacing) / (_advance * PieceCap[(int)piece] + spacing));
            return piece == VisorMoonCardPiece.Name ? Math.Max(MinNameGlyphs, count) : count;
        }

        /// <summary>
        /// Reserves .42 of the cap height only for a single-character ellipsis; a longer ellipsis
        /// reserves nothing extra.
        /// </summary>
        private float Overhang(VisorMoonCardPiece piece) =>
            _ellipsis.Length == 1 ? .42f * PieceCap[(int)piece] : 0f;

        /// <summary>
        /// Reveal curves clamped to 0..1: the fade runs 1 to 0 over 0.25s after hiding, the rim
        /// rises over 0.35s, the wire from 0.2s to 0.7s.
        /// </summary>
        internal static float FadeOut(float sinceHide) => 1f - Mathf.Clamp01(sinceHide / FadeOutSeconds);
        internal static float RimLevel(float t) => Mathf.Clamp01(t / RimSeconds);
        internal static float WireLevel(float t) => Mathf.Clamp01((t - WireFadeStart) / (WireFadeEnd - WireFadeStart));
        /// <summary>
        /// Starts at -16 degrees and eases out to 0 between 0.2s and 1.3s; before 0.2s the clamp
        /// holds it at -16.
        /// </summary>
        internal static float TurnDegrees(float t) =>
            TurnStartDegrees * (1f - EaseOut((t - TurnStart) / TurnSeconds));
        /// <summary>
        /// Stays 0 until 1.3s, then jumps to the elbow value and rises linearly to 1 at 1.6s.
        /// </summary>
        internal static float LeaderValue(float t)
        {
            float x = Mathf.Clamp01((t - LeaderStart) / LeaderSeconds);
            return x <= 0f ? 0f : LeaderElbow + (1f - LeaderElbow) * x;
        }
        /// <summary>
        /// The reveal lasts until the security row finishes only when a security value exists.
        /// </summary>
        internal float PrintEnd => _texts[(int)VisorMoonCardPiece.SecurityValue].Length > 0 ?
            SecurityPrintStart + SecurityPrintSeconds : PrintStart + PrintSeconds;

        /// <summary>
        /// Each phase rounds its own share, so the count rises through the first pieces and then
        /// the security pieces; with _first 40 at t 2.55, (2.55 - 1.5) / 2.1 = 0.5 gives 20 glyphs.
        /// </summary>
        internal int Printed(float t) =>
            Mathf.RoundToInt(_first * Mathf.Clamp01((t - PrintStart) / PrintSeconds)) +
            Mathf.RoundToInt((_total - _first) * Mathf.Clamp01((t - SecurityPrintStart) / SecurityPrintSeconds));

        /// <summary>
        /// Subtracts the glyphs of all earlier pieces from the printed count and clamps to this
        /// piece's length, so pieces fill strictly in enum order.
        /// </summary>
        internal int Shown(VisorMoonCardPiece piece, int printed)
        {
            int offset = 0;
            for (int i = 0; i < (int)piece; i++) offset += _texts[i].Length;
            return Mathf.Clamp(printed - offset, 0, _texts[(int)piece].Length);
        }

        internal bool BoltShown(int printed) => _storm && Shown(VisorMoonCardPiece.WeatherValue, printed) > 0;

        /// <summary>
        /// Places the caret after the last printed glyph; returns false with all outputs zero
        /// before the first glyph or once PrintEnd is reached.
        /// </summary>
        internal bool Caret(float t, float advancePerCap, out float x, out float y, out float heightScale)
        {
            x = y = heightScale = 0f;
            int remaining = Printed(t);
            if (remaining <= 0 || t >= PrintEnd) return false;
            for (int i = 0; i < PieceCount; i++)
            {
                int length = _texts[i].Length;
                // Strict > keeps the caret at the end of a piece whose last glyph was just
                // printed, and skips empty pieces.
                if (remaining > length) { remaining -= length; continue; }
                VisorMoonCardPiece piece = (VisorMoonCardPiece)i;
                x = X(piece, advancePerCap) + Width(piece, remaining, advancePerCap) + CaretGap;
                // A finished piece that ends in the one-character ellipsis pushes the caret past
                // the ellipsis overhang.
                if (remaining == length && _ellipsis.Length == 1 && _texts[i][length - 1] == _ellipsis[0]) x += Overhang(piece);
                y = BaselineY(piece, x);
                // The caret mesh scales with cap height up to 22: cap 13 gives 13 / 21.33 ≈ 0.61,
                // cap 64 gives 22 / 21.33 ≈ 1.03.
                heightScale = Mathf.Min(PieceCap[i], CaretMaxHeight) / CaretMeshHeight;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each glyph advances advancePerCap times the cap, with spacing between glyphs but not
        /// after the last; zero or fewer glyphs give 0.
        /// </summary>
        private static float Width(VisorMoonCardPiece piece, int count, float advancePerCap) =>
            count <= 0 ? 0f : count * advancePerCap * PieceCap[(int)piece] + (count - 1) * PieceSpacing[(int)piece];

        /// <summary>
        /// Extra width of numbers beyond two digits: with cap 64, spacing 0 and advance .86, three
        /// digits are 165.12 wide and two 110.08, so the column moves 55.04.
        /// </summary>
        private float ColumnShift(float advancePerCap)
        {
            int count = _texts[(int)VisorMoonCardPiece.Number].Length;
            if (count <= 2) return 0f;
            return Width(VisorMoonCardPiece.Number, count, advancePerCap) -
                Width(VisorMoonCardPiece.Number, 2, advancePerCap);
        }

        private bool PutName() => Put(VisorMoonCardPiece.Name, Cut(_name, VisorMoonCardPiece.Name));
        private bool PutWeather() => Put(VisorMoonCardPiece.WeatherValue, Cut(_weather, VisorMoonCardPiece.WeatherValue));
        private bool PutRisk() => Put(VisorMoonCardPiece.HazardValue, Cut(_risk, VisorMoonCardPiece.HazardValue));
        /// <summary>
        /// Non-short-circuit | so every piece is recut even after an earlier one reports a change.
        /// </summary>
        private bool Recut() => PutName() |
            PutWeather() | PutConditions() | PutRisk();

        /// <summary>
        /// Overlong conditions break at the last space at or before the glyph limit, or hard at the
        /// limit when there is none or it is at index 0; the first line then fits by length and
        /// only the second line is cut with the ellipsis.
        /// </summary>
        private bool PutConditions()
        {
            string first = _conditions;
            string second = string.Empty;
            int limit = GlyphLimit(VisorMoonCardPiece.ConditionsValue);
            if (_conditions.Length > limit)
            {
                int split = _conditions.LastIndexOf(' ', limit);
                bool leaveSpace = split > 0;
                first = _conditions.Substring(0, leaveSpace ? split : limit).TrimEnd();
                second = Cut(_conditions.Substring(leaveSpace ? split + 1 : limit).TrimStart(), VisorMoonCardPiece.ConditionsValue2);
            }
            return Put(VisorMoonCardPiece.ConditionsValue, first) |
                Put(VisorMoonCardPiece.ConditionsValue2, second);
        }

        private static float EaseOut(float x)
        {
            float inverse = 1f - Mathf.Clamp01(x);
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Text within the limit is kept; otherwise it is shortened to CutLimit minus the ellipsis
        /// length, trailing spaces trimmed, then the ellipsis appended.
        /// </summary>
        private string Cut(string text, VisorMoonCardPiece piece)
        {
            return text.Length <= GlyphLimit(piece) ?
                text : text.Substring(0, Math.Max(0, CutLimit(piece) - _ellipsis.Length)).TrimEnd() + _ellipsis;
        }

        /// <summary>
        /// Single gate for piece changes: equal text returns false without relayout; any change
        /// recounts glyphs and replaces every baseline, since rows below move when a row appears or
        /// disappears.
        /// </summary>
        private bool Put(VisorMoonCardPiece piece, string text)
        {
            if (string.Equals(_texts[(int)piece], text, StringComparison.Ordinal)) return false;
            _texts[(int)piece] = text;
            Recount();
            Place();
            return true;
        }

        private void Recount()
        {
            _first = 0;
            _total = 0;
            for (int i = 0; i < PieceCount; i++)
            {
                _total += _texts[i].Length;
                // Pieces before SecurityLabel print in the first phase, the rest in the security
                // phase.
                if (i < (int)VisorMoonCardPiece.SecurityLabel) _first += _texts[i].Length;
            }
        }

        /// <summary>
        /// Rows stack downward from FirstInfoY, each present label pushing the next row by
        /// InfoRowPitch; amendedY tracks the last present info line so the security row lands
        /// SecurityRowGap below it. With weather, one-line conditions and hazard, rows sit at
        /// 673.1, 723.6 and 774.1 and security at 829.5.
        /// </summary>
        private void Place()
        {
            Line(VisorMoonCardPiece.Landing, LandingY);
            Row(VisorMoonCardPiece.Number, VisorMoonCardPiece.Name, NameRowY);
            float y = FirstInfoY;
            float amendedY = float.NaN;
            Row(VisorMoonCardPiece.WeatherLabel, VisorMoonCardPiece.WeatherValue, y);
            if (Has(VisorMoonCardPiece.WeatherLabel)) { amendedY = y; y += InfoRowPitch; }
            Row(VisorMoonCardPiece.ConditionsLabel, VisorMoonCardPiece.ConditionsValue, y);
            float continuationY = y + ContinuationPitch;
            // The continuation line reuses the conditions slope so both lines run parallel; it is
            // placed even when empty.
            Line(VisorMoonCardPiece.ConditionsValue2, continuationY, _slope[(int)VisorMoonCardPiece.ConditionsValue]);
            if (Has(VisorMoonCardPiece.ConditionsLabel))
            {
                amendedY = y;
                y += InfoRowPitch;
                if (Has(VisorMoonCardPiece.ConditionsValue2)) { amendedY = continuationY; y = continuationY + InfoRowPitch; }
            }
            Row(VisorMoonCardPiece.HazardLabel, VisorMoonCardPiece.HazardValue, y);
            if (Has(VisorMoonCardPiece.HazardLabel)) amendedY = y;
            // With no info rows present, the security row takes the first info row's place.
            Row(VisorMoonCardPiece.SecurityLabel, VisorMoonCardPiece.SecurityValue, float.IsNaN(amendedY) ? FirstInfoY : amendedY + SecurityRowGap);
        }

        private bool Has(VisorMoonCardPiece piece) => _texts[(int)piece].Length > 0;
        private void Line(VisorMoonCardPiece piece, float y484) => Line(piece, y484, SlopeAt(y484));
        private void Line(VisorMoonCardPiece piece, float y484, float slope)
        {
            _y484[(int)piece] = y484;
            _slope[(int)piece] = slope;
        }
        private void Row(VisorMoonCardPiece first, VisorMoonCardPiece second, float y484)
        {
            Line(first, y484);
            Line(second, y484);
        }

        /// <summary>
        /// Scans newline-separated lines, skipping leading whitespace, and returns the first line
        /// starting with CONDITIONS: in any case, trimmed and uppercased; null or no match gives
        /// empty.
        /// </summary>
        private static string ConditionsOf(string? summary)
        {
            if (summary == null) return string.Empty;
            int start = 0;
            while (start < summary.Length)
            {
                int end = summary.IndexOf('\n', start);
                if (end < 0) end = summary.Length;
                int text = start;
                while (text < end && char.IsWhiteSpace(summary[text])) text++;
                if (end - text >= ConditionsKey.Length &&
                    string.Compare(summary, text, ConditionsKey, 0, ConditionsKey.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return summary.Substring(text + ConditionsKey.Length, end - text - ConditionsKey.Length).Trim().ToUpperInvariant();
                start = end + 1;
            }
            return string.Empty;
        }
    }
}
