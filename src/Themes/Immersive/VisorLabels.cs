/*
 * Layout tables and small state models for an immersive HUD theme. VisorScanTable turns a label's
 * kind, side, width and step into text baselines, boxes and leader-line endpoints. The tips,
 * battery and chat-corner types hold constants, node lookup and one shared limit.
 * VisorBootLineModel prints a name and a version glyph by glyph along a curved baseline fitted by
 * VisorLoadingTextModel.Fit. VisorChatModel parses a newline-separated chat log into at most four
 * pooled rows. SetLog, SetTyping, SetTyped and Step set targets and interpolate them, and each
 * change bumps Version so a renderer can tell when to redraw.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Pure geometry for scan labels, in pixels relative to the marker. A positive step shifts all
    /// text up by StepPx per step, so NameBaseline(true, 2) is -3 - 4*2 = -11.
    /// </summary>
    internal static class VisorScanTable
    {
        internal const string ScrapPart = "scan-ring";
        internal const string LocationPart = "scan-diamond";
        internal const string EnemyPart = "warning-triangle";
        internal const float ScrapPartLevel = 0.9f;
        internal const float LocationPartLevel = 0.9f;
        internal const float EnemyPartLevel = 1f;
        internal const float EnemyMarkerDrop = 8.125f;
        internal const float NameCap = 13f;
        internal const float NameSpacing = 1.5f;
        internal const float NameLevelOverValue = 0.92f;
        internal const float NameLevelAlone = 1f;
        internal const float ValueCap = 16f;
        internal const float ValueLevel = 1f;
        internal const float SubLevel = 0.92f;
        internal const float NameBaselineTwoLines = -3f;
        internal const float ValueBaseline = 17f;
        internal const float NameBaselineAlone = 5f;
        internal const float SideOffset = 20f;
        internal const float BoxGrow = 4f;
        internal const float StepPx = 4f;
        internal const int MaxStep = 63;
        internal const float LeaderFromX = 13f;
        internal const float LeaderFromY = -6f;
        internal const float LeaderEndGap = 5f;
        internal const float LeaderWidth = 1.6f;
        internal const float LeaderLevel = 0.5f;
        internal const float InkClear = 8f;
        internal const float InkSway = 4f;
        internal const float AwayHold = 0.1f;
        internal const float HoldSeconds = 0.35f;
        internal const float HoldSpare = 8f;
        internal const float MoveSpeed = 240f;
        internal const float LabelFade = 0.12f;
        internal const float NodeFadeIn = 0.12f;
        internal const float NodeFadeOut = 0.23f;
        internal const float SweepSeconds = 0.6f;
        internal const float SweepFromRadius = 339f;
        internal const float SweepWidth = 1.6f;
        internal const float SweepLevel = 0.6f;
        internal const float ScreenHalfHeight = 720f;
        internal const bool LightOverScan = true;
        internal const float MarkerReach = 28f;
        internal const float LightPad = 4f;
        internal const float LightSlack = 48f;
        internal const float LightSnap = 32f;
        internal const int LightMovesPerFrame = 3;

        /// <summary>
        /// Any kind other than Scrap or Enemy falls through to the location part. PartLevel follows
        /// the same three-way choice.
        /// </summary>
        internal static string PartName(ScanLabelClass kind) =>
            kind == ScanLabelClass.Scrap ? ScrapPart : kind == ScanLabelClass.Enemy ? EnemyPart : LocationPart;

        internal static float PartLevel(ScanLabelClass kind) =>
            kind == ScanLabelClass.Scrap ? ScrapPartLevel : kind == ScanLabelClass.Enemy ? EnemyPartLevel : LocationPartLevel;

        /// <summary>
        /// Only enemy markers are dropped, by 8.125 px; every other kind stays at 0.
        /// </summary>
        internal static float PartDrop(ScanLabelClass kind) => kind == ScanLabelClass.Enemy ? EnemyMarkerDrop : 0f;

        internal static Color32 NameColour(ScanLabelClass kind) => kind == ScanLabelClass.Enemy ? ImmersiveStyle.Warning : ImmersiveStyle.Frame;

        internal static float NameLevel(bool overValue) => overValue ? NameLevelOverValue : NameLevelAlone;

        /// <summary>
        /// Scrap labels are always two lines (name over value), even with empty subtext. Other
        /// kinds get a second line only when the subtext has non-whitespace characters.
        /// </summary>
        internal static bool TwoLines(ScanLabelClass kind, string subtext) =>
            kind == ScanLabelClass.Scrap || !string.IsNullOrWhiteSpace(subtext);

        internal static float NameBaseline(bool twoLines, float step) => (twoLines ? NameBaselineTwoLines : NameBaselineAlone) - StepPx * step;

        internal static float ValueBaselineAt(float step) => ValueBaseline - StepPx * step;

        /// <summary>
        /// A side of zero or less places the text to the left so that it ends SideOffset px before
        /// the origin: width 100 starts at -120. A positive side starts at +20.
        /// </summary>
        internal static float TextStart(int side, float width) => side <= 0 ? -SideOffset - width : SideOffset;

        /// <summary>
        /// The top is the name baseline raised by the cap height. The bottom is the value baseline
        /// for two lines, else the one-line name baseline. For side 1, width 50, two lines, step 0
        /// this gives left 20, right 70, top -16, bottom 17; one line gives top -8, bottom 5.
        /// </summary>
        internal static void TextBox(
            int side,
            float width,
            bool twoLines,
            float step,
            out float left,
            out float top,
            out float right,
            out float bottom)
        {
            left = TextStart(side, width);
            right = left + width;
            top = NameBaseline(twoLines, step) - NameCap;
            bottom = twoLines ? ValueBaselineAt(step) : NameBaseline(false, step);
        }

        /// <summary>
        /// Grows the text box by BoxGrow on every side, so the two-line example above becomes 16,
        /// -20, 74, 21.
        /// </summary>
        internal static void LabelBox(
            int side,
            float width,
            bool twoLines,
            float step,
            out float left,
            out float top,
            out float right,
            out float bottom)
        {
            TextBox(side, width, twoLines, step, out left, out top, out right, out bottom);
            left -= BoxGrow;
            top -= BoxGrow;
            right += BoxGrow;
            bottom += BoxGrow;
        }

        /// <summary>
        /// A leader is drawn only once the label has been stepped away from its resting position.
        /// </summary>
        internal static bool HasLeader(float step) => step > 0f;

        /// <summary>
        /// TextBox is called with width 0 only for its vertical extent. The line runs from (±13,
        /// -6) near the marker to 5 px short of the text column (±15), ending at the text box's
        /// vertical middle. For two lines on the right at step 0 that is (15, 0.5); at step 1 it is
        /// (15, -3.5).
        /// </summary>
        internal static void Leader(int side, bool twoLines, float step, out float fromX, out float fromY, out float toX, out float toY)
        {
            TextBox(side, 0f, twoLines, step, out _, out float top, out _, out float bottom);
            fromX = side > 0 ? LeaderFromX : -LeaderFromX;
            fromY = LeaderFromY;
            toX = side > 0 ? SideOffset - LeaderEndGap : -SideOffset + LeaderEndGap;
            toY = (top + bottom) / 2f;
        }

        /// <summary>
        /// Distance from screen centre to a corner when the screen is treated as 720 half-height
        /// units tall. Aspect 16/9 gives a half-width of 1280 and sqrt(1280² + 720²) ≈ 1468.6.
        /// </summary>
        internal static float HalfDiagonal(float aspect) =>
            MathF.Sqrt((ScreenHalfHeight * aspect) * (ScreenHalfHeight * aspect) + ScreenHalfHeight * ScreenHalfHeight);

        /// <summary>
        /// A null or empty header gives an empty name; SubText also treats whitespace-only input as
        /// empty.
        /// </summary>
        internal static string NameText(string header) => string.IsNullOrEmpty(header) ? string.Empty : header.ToUpperInvariant();

        internal static string SubText(string subtext) => string.IsNullOrWhiteSpace(subtext) ? string.Empty : subtext.ToUpperInvariant();

        /// <summary>
        /// Invariant culture keeps the digits independent of the player's locale, e.g. 1234 gives
        /// "$1234".
        /// </summary>
        internal static string ValueText(int scrapValue) => "$" + scrapValue.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Only a count of exactly 1 takes the singular: 1 gives "TOTAL · 1 ITEM", while 0 and 2
        /// give "ITEMS".
        /// </summary>
        internal static string TotalWords(int items) =>
            "TOTAL · " + items.ToString(CultureInfo.InvariantCulture) + (items == 1 ? " ITEM" : " ITEMS");
    }

    /// <summary>
    /// Fixed layout values for the control tips sheet, plus one text style per element kind:
    /// labels, keys, rings, triggers and sticks.
    /// </summary>
    internal static class VisorTipsTable
    {
        internal const int MaxRows = 12;
        internal const float LineAnchorX = 2592f;
        internal const float BottomBaseline = 1329.271f;
        internal const float RowPitch = 49.438f;
        internal const float BottomSlope = 0.142695f;
        internal const float SlopeStep = 0.0115515f;
        internal const float RightEdge = 2592.1f;
        internal const float RowPitchAtEdge = 49.439156f;
        internal const float CapHeight = 37.8f;
        internal const float SpriteLift = 1f;
        internal const float CapAbove = 19f;
        internal const float CapBelow = 7f;
        internal const float PillAbove = 15f;
        internal const float PillBelow = 3f;
        internal const float CapDesign = 26f;
        internal const float MarginDesign = 8f;
        internal const float KeyTextMaxWidth = 148.44f;
        internal const float TexelPx = 0.5423f;
        internal const int MarginTexels = 16;
        internal const float CapWidth = 28.2f;
        internal const float MouseWidth = 20.61f;
        internal const float KeyPadding = 15.18f;
        internal const float TriggerPadding = 19.52f;
        internal const float LabelGap = 15.18f;
        internal const float LabelMaxWidth = 314f;
        internal const string HoldSuffix = "(HOLD)";
        internal const float BumperTextLift = 0.5f;
        internal const float StickTextLift = 2.2f;
        internal const float CoverMargin = 3f;
        internal const float SheetInkAlpha = 0.95f;
        internal static readonly bool FollowsEntranceFade = true;
        internal static readonly bool FollowsIdleFade = true;
        internal const float PictureLevel = 1f;

        /// <summary>
        /// Text alpha is the element's level scaled by the sheet ink alpha, so a label at 0.74 ends
        /// at 0.703.
        /// </summary>
        internal static float TextFinalAlpha(float level) => level * SheetInkAlpha;

        /// <summary>
        /// Labels are right-aligned and dimmed to 0.74; the key, ring, trigger and stick styles are
        /// centred at full level.
        /// </summary>
        internal static readonly VisorText Label = new()
        {
            Cap = 12.7f,
            Spacing = 1.627f,
            Level = 0.74f,
            Align = VisorAlign.Right,
        };

        internal static readonly VisorText Key = new()
        {
            Cap = 12.7f,
            Spacing = 0.542f,
            Level = 1f,
            Align = VisorAlign.Centre,
        };

        internal static readonly VisorText Ring = new() { Cap = 12.7f, Spacing = 0f, Level = 1f, Align = VisorAlign.Centre };

        internal static readonly VisorText Trigger = new()
        {
            Cap = 11.68f,
            Spacing = 0.542f,
            Level = 1f,
            Align = VisorAlign.Centre,
        };

        internal static readonly VisorText Stick = new()
        {
            Cap = 7.62f,
            Spacing = 0f,
            Level = 1f,
            Align = VisorAlign.Centre,
        };
    }

    /// <summary>
    /// The constants are indices into Names, and Count is the number of battery nodes.
    /// </summary>
    internal static class VisorBatteryStock
    {
        internal const int Icon = 0;
        internal const int Meter = 1;
        internal const int Gauge = 2;
        internal const int Count = 3;

        internal const string GaugePath = "BatteriesOff";

        internal static readonly string[] Names = { "BatteryIcon", "BatteryMeter", "BatteriesOff" };

        /// <summary>
        /// The icon and meter are returned as given. The gauge is looked up by path under the
        /// corner transform, so a null corner or an index outside 0..2 yields null.
        /// </summary>
        internal static Transform Find(int node, Transform icon, Transform meter, Transform corner) =>
            node switch
            {
                Icon => icon,
                Meter => meter,
                Gauge => corner != null ? corner.Find(GaugePath) : null,
                _ => null,
            };
    }

    /// <summary>
    /// Prints a name then a version over PrintSeconds, centred on x 1280, on a quadratic baseline.
    /// The constructor precomputes every prefix of both strings, so per-frame reads of the printed
    /// text do not build substrings.
    /// </summary>
    internal sealed class VisorBootLineModel
    {
        internal const float CaretScale = 1.2189405f;
        internal const float CaretWiden = 0.3126154f;
        internal const float CaretReach = 33.088f;

        private const float StartAdvance = 0.86f;
        private const float WordGap = 24.295012f;
        private const float CentreX = 1280f;
        private const float LineMidY = 107.25f;
        private const float PrintSeconds = 0.35f;
        private const float FadeFrom = 1.08f;
        private const float FadeSeconds = 0.24f;
        private const float DoneSeconds = 1.32f;
        private const float CaretOffset = 8.64f;
        private const float GlyphCap = 26f;
        private const float GlyphSpacing = 2.603037f;

        private readonly string _name;
        private readonly string _version;
        private readonly string[] _namePrefixes;
        private readonly string[] _versionPrefixes;
        private readonly int _total;
        private float _advance;

        /// <summary>
        /// Null inputs become empty strings, so lengths and prefix tables are valid. _total is the
        /// glyph count shared by both words, and the initial layout uses StartAdvance.
        /// </summary>
        internal VisorBootLineModel(string name, string version)
        {
            _name = name ?? string.Empty;
            _version = version ?? string.Empty;
            _namePrefixes = Prepare(_name);
            _versionPrefixes = Prepare(_version);
            _total = _name.Length + _version.Length;
            SetAdvance(StartAdvance);
        }

        internal string Name => _name;
        internal string Version => _version;
        internal float NameX { get; private set; }
        internal float VersionX { get; private set; }
        internal float Left { get; private set; }
        internal float Right { get; private set; }
        internal float MidX { get; private set; }
        internal float MidY { get; private set; }
        internal float Slope { get; private set; }
        internal float Bend { get; private set; }

        /// <summary>
        /// Lays out both words from a per-glyph advance expressed as a fraction of the cap height.
        /// A 4-glyph name at 0.86 is 4*0.86*26 + 3*2.603 ≈ 97.25 px wide. The whole line is centred
        /// on CentreX, and the baseline curve is refitted to the new span, so any later BaselineY
        /// or Caret call uses this layout.
        /// </summary>
        internal void SetAdvance(float advancePerCap)
        {
            float nameWidth = Width(_name.Length, advancePerCap);
            float width = nameWidth + WordGap + Width(_version.Length, advancePerCap);
            Left = CentreX - width / 2f;
            Right = Left + width;
            NameX = Left;
            VersionX = Left + nameWidth + WordGap;
            VisorLoadingTextModel.Fit(
                Left,
                Right,
                LineMidY,
                out float midX,
                out float midY,
                out float slope,
                out float bend);
            MidX = midX;
            MidY = midY;
            Slope = slope;
            Bend = bend;
            _advance = advancePerCap;
        }

        /// <summary>
        /// Quadratic about MidX: y = MidY + Slope*u + Bend*u², with u the offset from MidX.
        /// </summary>
        internal float BaselineY(float x)
        {
            float u = x - MidX;
            return MidY + Slope * u + Bend * u * u;
        }

        /// <summary>
        /// Glyphs printed at t seconds, rounded. With 10 glyphs, t = 0.1 gives 10*0.286 ≈ 2.86,
        /// which rounds to 3. Negative t prints nothing and t ≥ 0.35 prints everything.
        /// </summary>
        internal int Printed(float t) => t < 0f
            ? 0
            : Mathf.RoundToInt(_total * Mathf.Clamp01(t / PrintSeconds));

        /// <summary>
        /// Splits the printed count between the words: a 4-glyph name with 6 printed gives 4 and 2.
        /// Both results stay within the prefix tables' 0..length range.
        /// </summary>
        internal int NameCount(float t) => Mathf.Min(Printed(t), _name.Length);
        internal int VersionCount(float t) => Mathf.Max(0, Printed(t) - _name.Length);
        internal string NamePrefix(int count) => _namePrefixes[count];
        internal string VersionPrefix(int count) => _versionPrefixes[count];

        /// <summary>
        /// Full level until 1.08 s, then a linear fade to zero at 1.32 s, the same moment Done
        /// turns true; negative t is invisible.
        /// </summary>
        internal static float Level(float t) => t < 0f
            ? 0f
            : 1f - Mathf.Clamp01((t - FadeFrom) / FadeSeconds);

        internal static bool Done(float t) => t >= DoneSeconds;

        /// <summary>
        /// The caret is shown only while printing is under way, with at least one glyph and t below
        /// PrintSeconds. It sits CaretOffset past the last printed glyph and stays after the name
        /// until the first version glyph appears. Shear is the baseline's derivative at x, so the
        /// caret tilts with the curve.
        /// </summary>
        internal bool Caret(float t, out float x, out float y, out float shear)
        {
            x = y = shear = 0f;
            int printed = Printed(t);
            if (printed <= 0 || t >= PrintSeconds)
            {
                return false;
            }

            float glyphs = printed <= _name.Length
                ? NameX + Width(printed, _advance)
                : VersionX + Width(printed - _name.Length, _advance);
            x = glyphs + CaretOffset;
            y = BaselineY(x);
            shear = Slope + 2f * Bend * (x - MidX);
            return true;
        }

        /// <summary>
        /// Each glyph is advance*cap wide, plus fixed spacing between glyphs; a count of zero or
        /// less is zero width.
        /// </summary>
        private static float Width(int count, float advancePerCap) => count > 0
            ? count * advancePerCap * GlyphCap
                + (count - 1) * GlyphSpacing
            : 0f;

        /// <summary>
        /// Entry i is the first i characters, so the table has length+1 entries and entry 0 is
        /// empty.
        /// </summary>
        private static string[] Prepare(string text)
        {
            string[] prefixes = new string[text.Length + 1];
            for (int i = 0; i < prefixes.Length; i++)
            {
                prefixes[i] = text.Substring(0, i);
            }
            return prefixes;
        }
    }

    /// <summary>
    /// One static limit shared by every caller. NaN means nothing is held, and Release restores
    /// NaN.
    /// </summary>
    internal static class VisorChatCorner
    {
        internal static float Limit { get; private set; } = float.NaN;

        internal static void Hold(float limit) => Limit = limit;

        internal static void Release() => Limit = float.NaN;
    }

    /// <summary>
    /// One pooled chat row. Each From/To pair is interpolated by VisorChatModel.Apply into RowsUp
    /// and the three levels. Place is the target height in rows above the bottom. Revision changes
    /// whenever the row's content is replaced or re-cut.
    /// </summary>
    internal sealed class VisorChatRow
    {
        internal readonly int Slot;
        internal bool Active;
        internal int Revision;
        internal string Name;
        internal string ShownName;
        internal string Text;
        internal string Shown;
        internal float TextX;
        internal float RowsUp;
        internal float NameLevel;
        internal float TextLevel;
        internal float MarkerLevel;
        internal float Slope;
        internal float Place;
        internal float PlaceFrom;
        internal float NameFrom;
        internal float NameTo;
        internal float TextFrom;
        internal float TextTo;
        internal float MarkerFrom;
        internal float MarkerTo;

        internal VisorChatRow(int slot) => Slot = slot;
    }

    /// <summary>
    /// Animated chat stack: a parsed log becomes up to MaxRows rows stacked upward from the bottom,
    /// with an optional typing line. A single new trailing entry slides in while the oldest can
    /// slide out; any other change rebuilds instantly.
    /// </summary>
    internal sealed class VisorChatModel
    {
        internal const int MaxRows = 4;
        internal const int NameGlyphs = 12;
        internal const float TextStart = -32.6f;
        internal const float RowPitch = 31f;
        internal const float NameCap = 13f;
        internal const float NameSpacing = 1.56f;
        internal const bool NameHeavy = true;
        internal const float TextCap = 14f;
        internal const float NameGap = 14.6f;
        internal const float CaretGap = 4.2f;
        internal const float UnderlineReach = 72.8f;
        internal const float UnderlineAuthoredEnd = 156.55f;
        internal const float UnderlineCut = 140.33f;
        internal const float UnderlineHold = -46.7f;
        internal const float SpineCut = 1248.76f;
        internal const float SpineHold = 1347.09f;
        internal const float UnderlineLean = -0.14838953f;
        internal const float RowLimit = 760f;
        internal const float StepSeconds = 0.18f;
        internal const float FadeSeconds = 0.15f;
        internal const float FreshSeconds = 4f;
        internal const float DimSeconds = 0.5f;
        internal const float RestName = 0.36f;
        internal const float RestText = 0.30f;
        internal const float SpineRest = 0.30f;
        internal const float FreshName = 1f;
        internal const float FreshText = 0.95f;
        internal const float MarkerLit = 1f;
        internal const float OlderName = 0.40f;
        internal const float OlderText = 0.34f;
        internal const float SpineLit = 0.50f;
        internal const float TypingName = 0.55f;
        internal const float TypingText = 0.50f;
        internal const float TypingLineLit = 0.60f;

        internal const float SpineBottomY = 1347.6469f;
        private const float DownScale = 0.9846f;
        private const float DownOffset = 12.5f;
        private const float BottomLine = 1150f;
        private const float Eye = 720f;
        private const float LineSpan = 579.12f;
        private const float WingHeight = 232.769f;
        private const float WingSlope = 0.19362f;
        private const float SpineBaseline = 1337.57f;
        private const float SpineDesignPx = 1.43955f;
        private const float SpineAbove = 16f;
        private const float SpineStretchPitch = 44.63f;
        private const float SpineAuthoredTop = 4f;

        /// <summary>
        /// One slot more than can be shown, so a departing row keeps animating while a full set of
        /// four is displayed. _shown is ordered oldest first, and the three string arrays are
        /// scratch space for Parse.
        /// </summary>
        private readonly VisorChatRow[] _pool = new VisorChatRow[MaxRows + 1];
        private readonly VisorChatRow[] _shown = new VisorChatRow[MaxRows];
        private readonly string[] _raw = new string[MaxRows];
        private readonly string[] _names = new string[MaxRows];
        private readonly string[] _texts = new string[MaxRows];
        private readonly VisorText _style;
        private VisorTextWidth _measure;
        private string _ellipsis = "…";
        private string _log;
        private bool _typing;
        private string _typedSource = string.Empty;
        private bool _active;
        private float _t0;
        private float _levelSeconds;
        private bool _eased;
        private float _freshAt;
        private bool _dimmed;
        private VisorChatRow _fresh;
        private VisorChatRow _leaving;
        private float _spineFrom;
        private float _spineTo;
        private float _spineTopFrom;
        private float _spineTopTo;
        private int _typedCaret;
        private float _typedWidth;
        private float _caretLeft;
        private const float UnderlineRows = -0.22580644f;

        /// <summary>
        /// Pool rows get slot numbers equal to their pool index.
        /// </summary>
        internal VisorChatModel()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = new VisorChatRow(i);
            }

            _style = new VisorText { Kind = VisorTextKind.Fixed, Cap = TextCap, Align = VisorAlign.Left, Level = 1f };
            TypedShown = string.Empty;
        }

        internal static int Slots => MaxRows + 1;

        internal VisorChatRow Row(int slot) => _pool[slot];
        internal VisorChatRow Shown(int index) => _shown[index];
        internal int Version { get; private set; }
        internal int Count { get; private set; }
        internal bool Moving => _active;
        internal bool Typing => _typing;
        internal VisorChatRow Fresh => _fresh;
        internal VisorChatRow Leaving => _leaving;

        /// <summary>
        /// Baseline height in screen pixels for a row rowsUp rows above the bottom at horizontal
        /// offset x. At rowsUp 0, x 0 this is (1137.5 + 0.7425*232.769)/0.9846 ≈ 1330.8; one row up
        /// gives about 1286.7, so the effective pitch is about 44 px rather than RowPitch.
        /// </summary>
        internal static float BaselineY(float rowsUp, float x)
        {
            float height = WingHeight - WingSlope * x;
            float lift = -RowPitch * rowsUp;
            float toBottom = (430f + lift) / LineSpan;
            return (BottomLine - DownOffset + lift + toBottom * height) / DownScale;
        }

        /// <summary>
        /// The x-derivative of BaselineY, so text drawn with this slope follows the slanted row.
        /// </summary>
        internal static float Slope(float rowsUp) =>
            -WingSlope * ((430f - RowPitch * rowsUp) / LineSpan) / DownScale;

        /// <summary>
        /// How many rows the stack must rise for its foot to clear a limit above SpineBottomY. A
        /// limit of 1258.39 gives about 2 rows; limits at or below the foot give 0.
        /// </summary>
        internal static float LiftRows(float limit) =>
            limit < SpineBottomY ? (SpineBottomY - limit) / 44.626053f : 0f;

        /// <summary>
        /// No lift is applied while the moon card is showing.
        /// </summary>
        internal static float LiftTarget(float limit, bool moonCardShowing) => moonCardShowing ? 0f : LiftRows(limit);

        internal float Lift { get; private set; }
        internal float Y(float rowsUp, float x) => BaselineY(rowsUp + Lift, x);
        internal float TypedSlope => Slope(Lift);
        /// <summary>
        /// These convert the current Lift into offsets for the spine and underline. UnderlineLift
        /// is how far the underline baseline at x 0 moved relative to no lift.
        /// </summary>
        internal float SpineLift => -Lift * RowPitch * SpineDesignPx;
        internal float SpineFootY => SpineBottomY + SpineLift;
        internal float UnderlineLift => BaselineY(UnderlineRows + Lift, 0f) - BaselineY(UnderlineRows, 0f);
        internal float UnderlineLeanNow => Slope(UnderlineRows + Lift);

        /// <summary>
        /// A changed lift re-slopes every active row, including a departing one, and bumps Version;
        /// an unchanged value does nothing.
        /// </summary>
        internal void SetLift(float rows)
        {
            if (rows == Lift)
            {
                return;
            }

            Lift = rows;
            for (int i = 0; i < _pool.Length; i++)
            {
                VisorChatRow row = _pool[i];
                if (row.Active)
                {
                    row.Slope = Slope(row.Place + rows);
                }
            }

            Version++;
        }

        /// <summary>
        /// Shears each vertex vertically by lean times its x. Adding the negative of a line's slope
        /// flattens that line.
        /// </summary>
        internal static void Unlean(UnityEngine.Vector3[] vertices, float lean)
        {
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i].y += lean * vertices[i].x;
            }
        }

        internal float SpineTop { get; private set; }
        internal float SpineLevel { get; private set; }
        internal bool SpineShown => SpineLevel > 0f;
        internal float SpineHookY => SpineBaseline + SpineDesignPx * (-31f * (SpineTop + Lift) - SpineAbove);
        internal float SpineDelta => SpineStretchPitch * (SpineAuthoredTop - SpineTop);
        internal string TypedShown { get; private set; }
        internal float CaretX => TextStart + _caretLeft + CaretGap;
        internal float CaretY => BaselineY(0f + Lift, CaretX);
        internal float UnderlineEnd => TextStart + _typedWidth + UnderlineReach;
        internal float UnderlineDelta => UnderlineEnd - UnderlineAuthoredEnd;
        internal float UnderlineLevel => _typing ? TypingLineLit : 0f;
        internal float TypedLevel => _typing ? 1f : 0f;

        /// <summary>
        /// A new measure changes widths, so every active row's shown name is re-cut and its
        /// Revision bumped. Clearing _typedSource makes the next SetTyped remeasure even an
        /// unchanged string.
        /// </summary>
        internal void SetMeasure(VisorTextWidth measure, string ellipsis)
        {
            _measure = measure;
            _ellipsis = ellipsis ?? string.Empty;
            for (int i = 0; i < _pool.Length; i++)
            {
                VisorChatRow row = _pool[i];
                if (row.Active)
                {
                    row.ShownName = CutName(row.Name);
                    row.Revision++;
                }
            }

            _typedSource = null;
            Version++;
        }

        /// <summary>
        /// An identical log string, or a parse that matches the shown rows exactly, changes
        /// nothing. Arrival needs one new entry at the end, with either no row leaving or, at four
        /// shown, the oldest dropped. For shown A,B,C,D and log B,C,D,E: entries 4, leave 1, and
        /// Matches compares B,C,D, so E animates in. The first log and any other change go through
        /// Rewrite with no animation.
        /// </summary>
        internal void SetLog(string log, float now)
        {
            if (string.Equals(log, _log, StringComparison.Ordinal))
            {
                return;
            }

            bool first = _log == null;
            _log = log;
            int entries = Parse(log);
            if (entries == Count && Matches(0, entries, 0))
            {
                return;
            }

            int leave = Count - (entries - 1);
            if (!first && entries >= 1 && (leave == 0 || (leave == 1 && Count == MaxRows))
                && Matches(0, entries - 1, leave))
            {
                Arrive(entries, leave, now);
            }
            else
            {
                Rewrite(entries);
            }
        }

        /// <summary>
        /// Rebase first, so a toggle during a running animation continues from the current values.
        /// Retarget then pushes every row up one while composing, and levels change linearly over
        /// FadeSeconds.
        /// </summary>
        internal void SetTyping(bool composing, float now)
        {
            if (composing == _typing)
            {
                return;
            }

            Rebase();
            _typing = composing;
            Retarget();
            Begin(now, FadeSeconds, eased: false);
        }

        /// <summary>
        /// Returns whether anything visible changed and relies on the measure set by SetMeasure.
        /// The typed text is cut to RowLimit. A caret past the cut point sits at the end of the
        /// shown text; otherwise its x is the measured width of the prefix before it.
        /// </summary>
        internal bool SetTyped(string text, int caret)
        {
            text ??= string.Empty;
            caret = UnityEngine.Mathf.Clamp(caret, 0, text.Length);
            bool same = string.Equals(text, _typedSource, StringComparison.Ordinal);
            if (same && caret == _typedCaret)
            {
                return false;
            }

            if (!same)
            {
                _typedSource = text;
                TypedShown = VisorTopRightModel.Cut(text, RowLimit, in _style, _measure, _ellipsis);
                _typedWidth = TypedShown.Length == 0 ? 0f : _measure(TypedShown, in _style);
            }

            _typedCaret = caret;
            int cut = Math.Min(caret, TypedShown.Length);
            _caretLeft = cut == 0 ? 0f
                : cut >= TypedShown.Length ? _typedWidth
                : _measure(TypedShown.Substring(0, cut), in _style);
            Version++;
            return true;
        }

        /// <summary>
        /// With a name, the text starts after the name width plus NameGap and loses that much room.
        /// For a 60 px name, textX is -32.6 + 74.6 = 42 and room is 760 - 74.6 = 685.4.
        /// </summary>
        internal void Shape(VisorChatRow row, float nameWidth)
        {
            float textX = TextStart;
            float room = RowLimit;
            if (row.ShownName != null)
            {
                textX += nameWidth + NameGap;
                room -= nameWidth + NameGap;
            }

            row.TextX = textX;
            row.Shown = VisorTopRightModel.Cut(row.Text, room, in _style, _measure, _ellipsis);
            Version++;
        }

        /// <summary>
        /// After FreshSeconds the fresh row dims. The dim animation is timed from the moment it was
        /// due, not from now, so a late frame lands part way through. Position eases over
        /// StepSeconds, and levels use their own duration. The animation ends after the longer of
        /// the two, frees the departing row, and drops the fresh row once dimmed. Returns true
        /// while anything moved.
        /// </summary>
        internal bool Step(float now)
        {
            bool changed = false;
            if (_fresh != null && !_dimmed && now - _freshAt >= FreshSeconds)
            {
                float dimAt = _freshAt + FreshSeconds;
                Rebase();
                _dimmed = true;
                Retarget();
                Begin(dimAt, DimSeconds, eased: true);
                changed = true;
            }

            if (!_active)
            {
                return changed;
            }

            float elapsed = now - _t0;
            float level = _eased
                ? Ease(elapsed / _levelSeconds)
                : Mathf.Clamp01(elapsed / _levelSeconds);
            Apply(Ease(elapsed / StepSeconds), level);
            if (elapsed >= Math.Max(StepSeconds, _levelSeconds))
            {
                _active = false;
                ReleaseLeaving();
                if (_dimmed)
                {
                    _fresh = null;
                }
            }

            return true;
        }

        /// <summary>
        /// A null name stays null. A 14-character name becomes its first 11 characters plus the
        /// ellipsis.
        /// </summary>
        private string CutName(string name) =>
            name is { Length: > NameGlyphs } ? name.Substring(0, NameGlyphs - 1) + _ellipsis : name;

        /// <summary>
        /// Compares length shown rows, starting at shownFrom, against the parsed entries starting
        /// at from, by exact name and text.
        /// </summary>
        private bool Matches(int from, int length, int shownFrom)
        {
            for (int i = 0; i < length; i++)
            {
                VisorChatRow row = _shown[shownFrom + i];
                if (!string.Equals(row.Name, _names[from + i], StringComparison.Ordinal)
                    || !string.Equals(row.Text, _texts[from + i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Expects a coloured sender, then "&lt;/color&gt;: &lt;color=…&gt;", then the coloured
        /// speech. If any marker is missing, name stays null and text is the whole entry passed
        /// through StripTags. Surrounding single quotes are removed from the speech, and an empty
        /// sender gives a null name.
        /// </summary>
        internal static void Split(string entry, out string name, out string text)
        {
            name = null;
            text = VisorContractText.StripTags(entry) ?? string.Empty;
            if (string.IsNullOrEmpty(entry) || !entry.StartsWith("<color=", StringComparison.Ordinal))
            {
                return;
            }

            int tag = entry.IndexOf('>') + 1;
            if (tag == 0)
            {
                return;
            }
            int colon = entry.IndexOf("</color>: <color=", tag, StringComparison.Ordinal);
            if (colon < 0)
            {
                return;
            }
            int wording = entry.IndexOf('>', colon + "</color>: <color=".Length) + 1;
            if (wording == 0)
            {
                return;
            }
            string speech = entry.Substring(wording);
            if (speech.EndsWith("'</color>", StringComparison.Ordinal))
            {
                speech = speech.Substring(0, speech.Length - "</color>".Length - 1);
            }
            else if (speech.EndsWith("</color>", StringComparison.Ordinal))
            {
                speech = speech.Substring(0, speech.Length - "</color>".Length);
            }
            if (speech.StartsWith("'", StringComparison.Ordinal))
            {
                speech = speech.Substring(1);
            }

            string sender = VisorContractText.StripTags(entry.Substring(tag, colon - tag));
            name = string.IsNullOrEmpty(sender) ? null : sender.ToUpperInvariant();
            text = VisorContractText.StripTags(speech) ?? string.Empty;
        }

        /// <summary>
        /// Splits on '\n' and skips empty lines. When a fifth line arrives, the array shifts down,
        /// so only the last MaxRows lines remain: "a\nb\n\nc" gives a, b, c, and six lines keep the
        /// last four. Scanning until start passes the length counts a final line with no trailing
        /// newline.
        /// </summary>
        private int Parse(string log)
        {
            int count = 0;
            if (!string.IsNullOrEmpty(log))
            {
                int start = 0;
                while (start <= log.Length)
                {
                    int end = log.IndexOf('\n', start);
                    if (end < 0)
                    {
                        end = log.Length;
                    }
                    if (end > start)
                    {
                        if (count == MaxRows)
                        {
                            Array.Copy(_raw, 1, _raw, 0, MaxRows - 1);
                            count--;
                        }
                        _raw[count++] = log.Substring(start, end - start);
                    }
                    start = end + 1;
                }
            }
            for (int i = 0; i < count; i++)
            {
                Split(_raw[i], out _names[i], out _texts[i]);
                _raw[i] = null;
            }
            return count;
        }

        /// <summary>
        /// Reuses the first inactive pool row. The shown calls keep at most four rows active when
        /// Take runs, so a free row exists. The shown text is the full text until Shape cuts it.
        /// </summary>
        private VisorChatRow Take(string name, string text)
        {
            VisorChatRow row = null;
            for (int i = 0; i < _pool.Length && row == null; i++)
            {
                VisorChatRow candidate = _pool[i];
                row = candidate.Active ? null : candidate;
            }

            row.Active = true;
            row.Revision++;
            row.Name = name;
            row.ShownName = CutName(name);
            row.Text = text;
            row.Shown = text;
            row.TextX = TextStart;
            return row;
        }

        /// <summary>
        /// The oldest row, if leaving, is removed and the rest shift down in _shown. The new row
        /// joins at the bottom as fresh. It starts one row below its target and invisible. The
        /// departing row rises one row from where it currently is and fades to zero. Its slope is
        /// set here because Retarget only handles shown rows.
        /// </summary>
        private void Arrive(int entries, int leave, float now)
        {
            Rebase();
            VisorChatRow departing = null;
            if (leave > 0)
            {
                ReleaseLeaving();
                departing = _shown[0];
                Array.Copy(_shown, 1, _shown, 0, Count - 1);
                _shown[--Count] = null;
            }
            VisorChatRow row = Take(_names[entries - 1], _texts[entries - 1]);
            _shown[Count++] = row;
            _fresh = row;
            _freshAt = now;
            _dimmed = false;
            Retarget();
            row.PlaceFrom = row.Place - 1f;
            row.NameFrom = row.TextFrom = row.MarkerFrom = 0f;
            if (departing != null)
            {
                _leaving = departing;
                departing.Place = departing.PlaceFrom + 1f;
                departing.Slope = Slope(departing.Place + Lift);
                departing.NameTo = departing.TextTo = departing.MarkerTo = 0f;
            }

            Begin(now, FadeSeconds, eased: false);
        }

        /// <summary>
        /// Drops all rows, including a departing one, and rebuilds them at rest. Settle and
        /// Apply(1, 1) put every value at its target with no animation.
        /// </summary>
        private void Rewrite(int entries)
        {
            ReleaseLeaving();
            for (int i = 0; i < Count; i++)
            {
                _shown[i].Active = false;
                _shown[i] = null;
            }
            Count = 0;
            _fresh = null;
            for (int i = 0; i < entries; i++)
            {
                _shown[Count++] = Take(_names[i], _texts[i]);
            }

            Retarget();
            Settle();
            Apply(1f, 1f);
        }

        /// <summary>
        /// Writes the start values at once, so the first drawn frame of an animation is its
        /// starting state.
        /// </summary>
        private void Begin(float start, float levelSeconds, bool eased)
        {
            _t0 = start;
            _levelSeconds = levelSeconds;
            _eased = eased;
            _active = true;
            Apply(0f, 0f);
        }

        /// <summary>
        /// Copies every target into its From value and ends any running animation, so a later Apply
        /// at any fraction gives the same result.
        /// </summary>
        private void Settle()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                VisorChatRow row = _pool[i];
                if (row.Active)
                {
                    row.PlaceFrom = row.Place;
                    row.NameFrom = row.NameTo;
                    row.TextFrom = row.TextTo;
                    row.MarkerFrom = row.MarkerTo;
                }
            }

            _spineFrom = _spineTo;
            _spineTopFrom = _spineTopTo;
            _active = false;
            ReleaseLeaving();
        }

        /// <summary>
        /// Captures the current interpolated values as the next start, so a new animation begins
        /// where the interrupted one stood.
        /// </summary>
        private void Rebase()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                VisorChatRow row = _pool[i];
                if (row.Active)
                {
                    row.PlaceFrom = row.RowsUp;
                    row.NameFrom = row.NameLevel;
                    row.TextFrom = row.TextLevel;
                    row.MarkerFrom = row.MarkerLevel;
                }
            }
            _spineFrom = SpineLevel;
            _spineTopFrom = SpineTop;
        }

        private void ReleaseLeaving()
        {
            if (_leaving != null)
            {
                _leaving.Active = false;
                _leaving = null;
            }
        }

        /// <summary>
        /// Places rows oldest highest. Three rows give places 2, 1, 0 normally and 3, 2, 1 while
        /// typing, which leaves the bottom row for input. The fresh row is fully lit; the others
        /// take typing, lit-older or rest levels in that priority. A spine that is not currently
        /// visible takes its new height at once instead of stretching from a stale one.
        /// </summary>
        private void Retarget()
        {
            float push = _typing ? 1f : 0f;
            for (int i = 0; i < Count; i++)
            {
                VisorChatRow row = _shown[i];
                row.Place = push + (Count - 1 - i);
                row.Slope = Slope(row.Place + Lift);
                if (IsFresh(row))
                {
                    row.NameTo = FreshName;
                    row.TextTo = FreshText;
                    row.MarkerTo = MarkerLit;
                }
                else
                {
                    row.NameTo = _typing ? TypingName : Lit ? OlderName : RestName;
                    row.TextTo = _typing ? TypingText : Lit ? OlderText : RestText;
                    row.MarkerTo = 0f;
                }
            }

            int towers = Count + (_typing ? 1 : 0);
            if (towers > 0)
            {
                _spineTopTo = towers - 1;
            }
            _spineTo = towers == 0 ? 0f : _typing || Lit ? SpineLit : SpineRest;
            if (!(_spineFrom > 0f))
            {
                _spineTopFrom = _spineTopTo;
            }
        }

        private bool IsFresh(VisorChatRow row) => Lit && ReferenceEquals(row, _fresh);
        private bool Lit => _fresh != null && !_dimmed;

        /// <summary>
        /// s drives positions and the spine height, and a drives every level; both run from 0 at
        /// the start to 1 at the target.
        /// </summary>
        private void Apply(float s, float a)
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                VisorChatRow row = _pool[i];
                if (row.Active)
                {
                    row.RowsUp = row.PlaceFrom + (row.Place - row.PlaceFrom) * s;
                    row.NameLevel = Mathf.Lerp(row.NameFrom, row.NameTo, a);
                    row.TextLevel = Mathf.Lerp(row.TextFrom, row.TextTo, a);
                    row.MarkerLevel = Mathf.Lerp(row.MarkerFrom, row.MarkerTo, a);
                }
            }
            SpineTop = _spineTopFrom + (_spineTopTo - _spineTopFrom) * s;
            SpineLevel = Mathf.Lerp(_spineFrom, _spineTo, a);
            Version++;
        }

        /// <summary>
        /// Cubic ease-out, 1 - (1 - x)³, with input clamped to 0..1: 0.5 gives 0.875.
        /// </summary>
        private static float Ease(float x)
        {
            float u = 1f - Mathf.Clamp01(x);
            return 1f - u * u * u;
        }
    }
}
