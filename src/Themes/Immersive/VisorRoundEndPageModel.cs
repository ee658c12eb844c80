/*
 * Builds the round-end page of a visor HUD as data a renderer reads: typed text slots with
 * positions and styles, plus rules, point strips, marks and a tick row, for three panels (report,
 * fines, XP). Setters store incoming round data, compare it with what is held and raise dirty
 * flags; they do no layout themselves. Step, called each frame with the clock and the panels the
 * core wants, opens, fades and closes panels, then rebuilds only what the flags name before
 * advancing typing and stroke visibility. Readers watch Version for any change and StrokesVersion
 * for rule and strip changes.
 */
using System;
using System.Globalization;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Every label slot is an index into the parallel arrays below (_full, _printed, _x, _y, _cap,
/// _spacing, _level, _warn, _gate): the fixed slots first, then fifty crew rows of eight slots
/// each, then label and value pairs for the footer cells, whose number grows as needed.
/// </summary>
internal sealed class VisorRoundEndPageModel
{
    // The fixed label slots; the crew rows and the cells follow them.
    internal const int HeadTitle = 0;
    internal const int HeadGrade = 1;
    internal const int Outcome = 2;
    internal const int CollectedGot = 3;
    internal const int CollectedOf = 4;
    internal const int CollectedLabel = 5;
    internal const int Grade = 6;
    internal const int ColCrew = 7;
    internal const int ColStatus = 8;
    internal const int ColNotes = 9;
    internal const int ColCrewRight = 10;
    internal const int ColStatusRight = 11;
    internal const int ColNotesRight = 12;
    internal const int FinesLabel = 13;
    internal const int FinesText = 14;
    internal const int FinesShare = 15;
    internal const int FinesDue = 16;
    internal const int XpLabel = 17;
    internal const int XpLevel = 18;
    internal const int XpRank = 19;
    internal const int XpCounter = 20;
    internal const int XpGain = 21;
    internal const int TokenCount = 22;
    internal const int TokenLabel = 23;
    internal const int CrewMore = 24;
    /// <summary>
    /// Crew row r starts at Crew0 + 8r with its name, then its status, then six note slots; with
    /// fifty rows the last one ends just before CellBase.
    /// </summary>
    internal const int Crew0 = 25;
    internal const int CrewSlots = 8;
    /// <summary>
    /// Footer cell c owns CellBase + 2c for its label and the next slot for its value.
    /// </summary>
    internal const int CellBase = 425;

    /// <summary>
    /// Indices into the rule tables; RuleCount sizes them.
    /// </summary>
    internal const int HeadRule = 0;
    internal const int CrewRule = 1;
    internal const int FinesRule = 2;
    internal const int CellsRule = 3;
    internal const int RuleCount = 4;

    /// <summary>
    /// Strip indices: rings 0 to 49, one per crew row, then fifteen bar fills and fifteen bar
    /// outlines, one of each per XP bar cell.
    /// </summary>
    internal const int Ring0 = 0;
    internal const int BarFill0 = 50;
    internal const int BarOutline0 = 65;
    internal const int StripCount = 80;

    /// <summary>
    /// Mark indices: one per crew row for a warned status, then the outcome mark and the fines
    /// mark.
    /// </summary>
    internal const int RowMark0 = 0;
    internal const int OutcomeMark = 50;
    internal const int FinesMark = 51;
    internal const int MarkCount = 52;

    // The three panels the core opens and closes.
    private const int Report = 0;
    private const int Fines = 1;
    private const int Xp = 2;
    private const int Panels = 3;

    // The typing windows: the header, the collected line and grade, the
    // crew, the cells, the fines and the XP block.
    private const int Windows = 6;

    /// <summary>
    /// Size of each row's note line buffer handed to NoteLines; only six of those lines get note
    /// slots.
    /// </summary>
    private const int NotesKept = 12;
    // The ring points come first; the XP bar's points sit behind them,
    // six to a cell.
    private const int ReportPoints = 800;
    private const int BarPoints = 6;
    /// <summary>
    /// 800 ring points plus fifteen bar cells of six points each, two for the fill and four for the
    /// outline.
    /// </summary>
    private const int PointCapacity = 890;
    private const float NameOffset = 32.537964F;
    /// <summary>
    /// MeasureFoot bends nine points across each text's width: both ends and seven between.
    /// </summary>
    private const int FootSamples = 8;

    /// <summary>
    /// (425 - 25) / 8 gives 50 rows.
    /// </summary>
    private const int CrewRows = (CellBase - Crew0) / CrewSlots;
    /// <summary>
    /// Two of each row's eight slots go to the name and the status, leaving six for notes.
    /// </summary>
    private const int NoteSlots = CrewSlots - 2;
    /// <summary>
    /// One bar cell per fill strip: 65 - 50 gives 15.
    /// </summary>
    private const int BarCells = BarOutline0 - BarFill0;
    private const int CellColumns = 4;
    /// <summary>
    /// The reveal beat bit the big grade text waits for, the way a cell's texts wait for their own
    /// cell index.
    /// </summary>
    private const int GradeBeat = 5;
    private const float ContentLeft = 737.419F;
    private const float ContentRight = 1822.017F;
    private const float SecondColumnX = 1290.564F;
    private const float HeadRuleY = 397.623F;
    private const float CrewTop = 476.843F;
    private const float CrewHeadY = 434.186F;
    private const float RuleLevel = 0.5F;
    private const float RuleWidth = 1.679F;
    private const float HudBottom = 960F;
    private const float XpBarX = 937.419F;
    private const float BarTop = 672F;

    /// <summary>
    /// Per-slot style tables for the fixed slots, filled once by the static constructor through
    /// Style.
    /// </summary>
    private static readonly float[] FixedCaps = new float[Crew0];
    private static readonly float[] FixedGaps = new float[Crew0];
    private static readonly float[] FixedLevels = new float[Crew0];
    private static readonly int[] FixedWindow = new int[Crew0];
    private static readonly string[] NoText = { string.Empty };
    /// <summary>
    /// The panel of each typing window: windows 0 to 3 belong to the report, 4 to the fines, 5 to
    /// the XP block.
    /// </summary>
    private static readonly int[] WindowPanel = { 0, 0, 0, 0, 1, 2 };
    /// <summary>
    /// Seconds after its panel appears when each window starts and finishes typing; the crew
    /// window, for instance, types from 0.4 s to 1.0 s.
    /// </summary>
    private static readonly float[] WindowStart = { 0F, 0.1F, 0.4F, 1F, 0F, 0F };
    private static readonly float[] WindowEnd = { 0.2F, 0.4F, 1F, 1.3F, 0.3F, 0.4F };
    /// <summary>
    /// Per panel, the age at which its typing and rules are complete; a late-armed panel is
    /// backdated by this much so it opens fully drawn.
    /// </summary>
    private static readonly float[] SectionSeconds = { 1.3F, 0.3F, 0.4F };
    /// <summary>
    /// Left edge and right limit of each of the four cell columns; a cell's texts are cut to the
    /// gap between them.
    /// </summary>
    private static readonly float[] CellX = { 737.419F, 986.876F, 1333.948F, 1583.406F };
    private static readonly float[] CellLimit = { 965.18396F, 1252F, 1561.714F, 1822.017F };

    /// <summary>
    /// Every fixed slot from HeadTitle to CrewMore is styled here, so WindowOf and the Base helpers
    /// can read the tables for any slot below Crew0.
    /// </summary>
    static VisorRoundEndPageModel()
    {
        Style(HeadTitle, 0, 12.696F, 5.423F, 0.6F);
        Style(HeadGrade, 0, 12.696F, 5.423F, 0.6F);
        Style(Outcome, 0, 12.696F, 4.338F, 1F);
        Style(CollectedGot, 1, 25.391F, 2.169F, 1F);
        Style(CollectedOf, 1, 25.391F, 2.169F, 0.6F);
        Style(CollectedLabel, 1, 12.696F, 4.338F, 0.6F);
        Style(Grade, 1, 62.97F, 0F, 1F);
        for (int slot = ColCrew; slot <= ColNotesRight; slot++) Style(slot, 2, 12.696F, 4.338F, 0.6F);
        Style(CrewMore, 2, 12.696F, 4.338F, 0.6F);
        Style(FinesLabel, 4, 12.696F, 4.338F, 1F);
        Style(FinesText, 4, 13.711F, 1.085F, 0.95F);
        Style(FinesShare, 4, 21.328F, 2.169F, 1F);
        Style(FinesDue, 4, 21.328F, 2.169F, 1F);
        Style(XpLabel, 5, 28F, 4F, 0.75F);
        Style(XpLevel, 5, 104F, 0F, 1F);
        Style(XpRank, 5, 34F, 2F, 1F);
        Style(XpCounter, 5, 30F, 1F, 0.75F);
        Style(XpGain, 5, 30F, 0F, 1F);
        Style(TokenCount, 5, 52F, 0F, 1F);
        Style(TokenLabel, 5, 28F, 3F, 0.75F);
    }

    /// <summary>
    /// The full text of each slot; only Put and EnsureLabels write it.
    /// </summary>
    private string[] _full = Array.Empty<string>();
    /// <summary>
    /// Per slot, the prefixes of its text, entry n holding its first n characters; null until Text
    /// first needs them.
    /// </summary>
    private string[][] _prefixes = Array.Empty<string[]>();
    /// <summary>
    /// How many characters of each slot are typed; Print and PrintXp set it, Put and Count cut it
    /// back.
    /// </summary>
    private int[] _printed = Array.Empty<int>();
    private float[] _x = Array.Empty<float>();
    private float[] _y = Array.Empty<float>();
    private float[] _cap = Array.Empty<float>();
    private float[] _spacing = Array.Empty<float>();
    private float[] _level = Array.Empty<float>();
    private bool[] _warn = Array.Empty<bool>();
    /// <summary>
    /// The reveal beat a slot waits for, or -1 when it never waits.
    /// </summary>
    private int[] _gate = Array.Empty<int>();
    /// <summary>
    /// Slots in the order the report and fines windows spend their typing budget; EnsureLabels
    /// rebuilds it.
    /// </summary>
    private int[] _order = Array.Empty<int>();
    /// <summary>
    /// Character advance used to measure and cut every text; SetAdvance changes it.
    /// </summary>
    private float _advance = 0.86F;
    /// <summary>
    /// _textsDirty makes the next Step run Derive, which lays out as well; _layoutDirty alone makes
    /// it run just Lay.
    /// </summary>
    private bool _textsDirty = true;
    private bool _layoutDirty = true;

    /// <summary>
    /// Each row gets its note line buffer, the label arrays are sized for the fixed slots, the crew
    /// and four cells, and ClearData empties every text and raises every dirty flag.
    /// </summary>
    internal VisorRoundEndPageModel()
    {
        for (int i = 0; i < CrewRows; i++) _rowLines[i] = new string[NotesKept];
        EnsureLabels(CellBase + 2 * CellColumns);
        ClearData();
    }

    /// <summary>
    /// Raised whenever texts, typed counts, layout or shown flags may have changed; readers compare
    /// it to know when to redraw.
    /// </summary>
    internal int Version { get; private set; }

    // Bumped whenever the strokes change, so they are rebuilt only then.
    internal int StrokesVersion { get; private set; }

    // Calls to Step since the model was made.
    internal int Steps { get; private set; }

    internal int LabelCount => _full.Length;

    /// <summary>
    /// A panel is present from the frame it appears until its fade ends; NaN in _appeared means not
    /// shown.
    /// </summary>
    internal bool Present { get { return !float.IsNaN(_appeared[Report]) || !float.IsNaN(_appeared[Fines]) || !float.IsNaN(_appeared[Xp]); } }
    /// <summary>
    /// An armed panel keeps Step working even before it appears.
    /// </summary>
    internal bool Running { get { return _armed[Report] || _armed[Fines] || _armed[Xp] || Present; } }

    private bool _ticksShown;
    private string _title;
    private string _outcome;
    private string _grade;
    private string _finesLine;
    private string _finesTotal;
    private bool _outcomeSuccess;
    private bool _revealing;
    private int _rowCount;
    private int _cellCount;
    /// <summary>
    /// One bit per revealed beat, bits 0 to 30.
    /// </summary>
    private int _revealed;
    private int _plainCount;
    private string _rankLabel;
    private string _rankName;
    private string _rankValue;
    private int _rankGain;
    /// <summary>
    /// -1 marks an unknown level; only levels of 1 or more count as known.
    /// </summary>
    private int _rankLevel = -1;
    private int _rankLevelXp = -1;
    private int _rankLevelSpan;
    private int _tokens;
    private int _counterLength;
    private float _rankFill;
    private bool _counterXp;
    private bool _accentDue;
    /// <summary>
    /// Start times of the token line's typing and of the accent flash; NaN while stopped.
    /// </summary>
    private float _tokensAt = float.NaN;
    private float _accentAt = float.NaN;
    /// <summary>
    /// The XP counter's characters, filled by Count; Text builds a string from this buffer instead
    /// of using prefixes.
    /// </summary>
    private char[] _counter = new char[32];
    private char[] _rankChars = new char[32];
    /// <summary>
    /// The footer cell chosen as the collected count, or -1; that cell is left out of the plain
    /// cells.
    /// </summary>
    private int _collected = -1;
    private int _localSlot = -1;
    private bool _xpTextsDirty = true;
    private bool _counterDirty = true;
    private bool _barDirty = true;
    /// <summary>
    /// Per window, the characters it has to type and what is left of its typing budget during
    /// Print.
    /// </summary>
    private readonly int[] _windowTotal = new int[Windows];
    private readonly int[] _budget = new int[Windows];
    private readonly VisorRoundEndRule[] _rules = new VisorRoundEndRule[RuleCount];
    private readonly bool[] _rulePresent = new bool[RuleCount];
    private readonly bool[] _ruleShown = new bool[RuleCount];
    /// <summary>
    /// Points of all strips: ring points from 0, bar points from ReportPoints.
    /// </summary>
    private readonly VisorRoundEndPoint[] _points = new VisorRoundEndPoint[PointCapacity];
    private readonly VisorRoundEndStrip[] _strips = new VisorRoundEndStrip[StripCount];
    private readonly bool[] _stripPresent = new bool[StripCount];
    private readonly bool[] _stripShown = new bool[StripCount];
    private readonly VisorRoundEndMark[] _marks = new VisorRoundEndMark[MarkCount];
    private readonly bool[] _markPresent = new bool[MarkCount];
    private readonly bool[] _markShown = new bool[MarkCount];
    /// <summary>
    /// Per panel: armed by the core, armed late, the time it appeared, the time it began fading,
    /// and its current alpha.
    /// </summary>
    private readonly bool[] _armed = new bool[Panels];
    private readonly bool[] _late = new bool[Panels];
    private readonly float[] _appeared = { float.NaN, float.NaN, float.NaN };
    private readonly float[] _goneAt = { float.NaN, float.NaN, float.NaN };
    private readonly float[] _alpha = new float[Panels];

    // The crew as it arrived, in roster order; the shown rows index into it.
    private readonly string[] _rowName = new string[CrewRows];
    private readonly string[] _rowNotes = new string[CrewRows];
    private readonly string[] _rowState = new string[CrewRows];
    /// <summary>
    /// The slot each row belongs to, compared with the local slot to keep the local row on screen.
    /// </summary>
    private readonly int[] _rowSlot = new int[CrewRows];
    private readonly int[] _rowNoteCount = new int[CrewRows];
    private readonly string[][] _rowLines = new string[CrewRows][];
    /// <summary>
    /// Roster index of each shown row, in display order.
    /// </summary>
    private readonly int[] _shown = new int[CrewRows];
    /// <summary>
    /// One entry more than rows, holding the position of the more-rows line after the last shown
    /// row.
    /// </summary>
    private readonly float[] _rowX = new float[CrewRows + 1];
    private readonly float[] _rowY = new float[CrewRows + 1];
    /// <summary>
    /// The foot each crew ladder step reached when last tried; NaN when it was not tried.
    /// </summary>
    private readonly float[] _ladderFoot = new float[VisorRoundEndTable.CrewLadder.Length];
    private int _shownCount;
    private int _moreRows;
    private int _step;
    private float _crewBottom;
    private bool _reportOn;
    private bool _lost;
    private bool _finesOn;

    // The cells, whose count changes from one screen to the next, so their
    // labels are handed out past the fixed ones and the tables grow.
    private string[] _cellLabel = new string[8];
    private string[] _cellValue = new string[8];
    private string[] _countUp = new string[8];
    private bool[] _cellGrade = new bool[8];
    private int[] _plain = new int[8];
    private bool _cellsOn;
    private bool _ticksPresent;
    private int _ticksLit;
    /// <summary>
    /// Next free ring point; Lay resets it, so rings are rebuilt from point 0 on every layout.
    /// </summary>
    private int _pointCount;
    private float _ticksX;
    private float _ticksY;
    private float _reportBottom;

    // The screen area the shown panels cover, padded; zero when none shows.
    internal float CoverLeft { get; private set; }
    internal float CoverTop { get; private set; }
    internal float CoverRight { get; private set; }
    internal float CoverBottom { get; private set; }

    // The lowest inked point of the laid page.
    internal float Foot { get; private set; }
    internal int LadderStep { get { return _step; } }
    /// <summary>
    /// NaN for a step ChooseStep did not try in its last run.
    /// </summary>
    internal float LadderFoot(int step) { return _ladderFoot[step]; }
    internal int ShownRows { get { return _shownCount; } }
    internal int ShownRow(int index) { return _shown[index]; }
    internal int HiddenRows { get { return _moreRows; } }

    /// <summary>
    /// Reads covers armed panels still waiting to appear; Shows covers only panels that have
    /// appeared, fading ones included.
    /// </summary>
    internal bool Reads(HudRoundEndPanel panel) { return panel >= 0 && (int)panel < Panels && (_armed[(int)panel] || !float.IsNaN(_appeared[(int)panel])); }
    internal bool Shows(HudRoundEndPanel panel) { return panel >= 0 && (int)panel < Panels && !float.IsNaN(_appeared[(int)panel]); }
    internal bool Revealing { get { return _revealing; } }

    /// <summary>
    /// Out-of-range panels read as fully transparent.
    /// </summary>
    internal float BlockAlpha(HudRoundEndPanel panel)
    {
        if (panel < 0 || (int)panel >= Panels) return 0F;
        return _alpha[(int)panel];
    }

    // The panel a slot belongs to, read off its window.
    internal static HudRoundEndPanel Block(int slot)
    {
        return (HudRoundEndPanel)WindowPanel[WindowOf(slot)];
    }

    // The fines rule goes with the fines panel, the others with the report.
    internal static HudRoundEndPanel RuleBlock(int rule)
    {
        return rule == FinesRule ? HudRoundEndPanel.Fines : HudRoundEndPanel.Report;
    }

    // The bar strips go with the XP panel, the crew rings with the report.
    internal static HudRoundEndPanel StripBlock(int strip)
    {
        return strip >= BarFill0 ? HudRoundEndPanel.Xp : HudRoundEndPanel.Report;
    }

    // The fines mark goes with the fines panel, the others with the report.
    internal static HudRoundEndPanel MarkBlock(int mark)
    {
        return mark == FinesMark ? HudRoundEndPanel.Fines : HudRoundEndPanel.Report;
    }

    /// <summary>
    /// For row 2 the name is slot 41, the status 42 and the notes 43 to 48.
    /// </summary>
    internal static int CrewName(int row) { return Crew0 + row * CrewSlots; }
    internal static int CrewStatus(int row) { return CrewName(row) + 1; }
    internal static int CrewNote(int row, int line) { return CrewName(row) + 2 + line; }
    /// <summary>
    /// Cell 1's label is slot 427 and its value 428.
    /// </summary>
    internal static int CellLabel(int cell) { return CellBase + 2 * cell; }
    internal static int CellValue(int cell) { return CellBase + 2 * cell + 1; }

    internal int PlainCells { get { return _plainCount; } }

    /// <summary>
    /// Zero, negative and NaN advances are ignored; a new advance changes every measure and cut, so
    /// both text passes rerun.
    /// </summary>
    internal void SetAdvance(float advance)
    {
        if (!(advance > 0)) return;
        if (advance != _advance) _textsDirty = _xpTextsDirty = true;
        _advance = advance;
    }

    /// <summary>
    /// The local slot decides which hidden row is swapped onto the screen, so the texts are derived
    /// again.
    /// </summary>
    internal void SetLocalSlot(int slot)
    {
        if (slot == _localSlot) return;
        _localSlot = slot;
        _textsDirty = true;
    }

    /// <summary>
    /// Late counts only for a panel not yet shown; Step then backdates its appearance so it opens
    /// fully typed.
    /// </summary>
    internal void Arm(HudRoundEndPanel panel, bool late)
    {
        if (panel < 0 || (int)panel >= Panels) return;
        int i = (int)panel;
        _armed[i] = true;
        if (late && float.IsNaN(_appeared[i])) _late[i] = true;
    }

    /// <summary>
    /// Drops the panel at once, without a fade; a new layout and a version bump follow only if it
    /// was showing.
    /// </summary>
    internal void Detach(HudRoundEndPanel panel)
    {
        if (panel < 0 || (int)panel >= Panels) return;
        int i = (int)panel;
        bool was = !float.IsNaN(_appeared[i]);
        _armed[i] = _late[i] = false;
        _appeared[i] = _goneAt[i] = float.NaN;
        _alpha[i] = 0;
        if (i == Xp) StopXpClocks();
        if (!was) return;
        _layoutDirty = true;
        Version++;
    }

    /// <summary>
    /// Clears everything immediately and rebuilds the counter, the XP texts and the bar from the
    /// emptied data so the strokes go with them; the report texts stay dirty for the next Derive.
    /// </summary>
    internal void EndAtOnce()
    {
        for (int i = 0; i < Panels; i++) Detach((HudRoundEndPanel)i);
        Array.Clear(_printed, 0, _printed.Length);
        Array.Clear(_ruleShown, 0, RuleCount);
        Array.Clear(_stripShown, 0, StripCount);
        Array.Clear(_markShown, 0, MarkCount);
        _ticksShown = false;
        ClearData();
        Count();
        DeriveXp();
        LayBar();
        Version++;
        StrokesVersion++;
    }

    /// <summary>
    /// Single | operators make every Keep run, so each field is stored even after an earlier one
    /// reported a change.
    /// </summary>
    internal void SetReport(HudRoundEndState state)
    {
        bool dirty = Keep(ref _title, state?.Title) |
                     Keep(ref _outcome, state?.Outcome) |
                     Keep(ref _grade, state?.EffectiveGrade);
        bool success = state != null && state.OutcomeSuccess;
        if (success != _outcomeSuccess) { _outcomeSuccess = success; dirty = true; }
        // A null state yields no cells and no rows, so the loops below never read it.
        int cells = state?.FooterCells.Count ?? 0;
        dirty |= SetCellCount(cells);
        for (int i = 0; i < cells; i++)
        {
            HudRoundEndFooterCell cell = state.FooterCells[i];
            dirty |= Keep(ref _cellLabel[i], cell.Label) | Keep(ref _cellValue[i], cell.Value);
            if (cell.IsGrade != _cellGrade[i]) { _cellGrade[i] = cell.IsGrade; dirty = true; }
        }
        int rows = state?.RowCount ?? 0;
        // Rows past fifty are dropped, so the loop reads only the kept rows.
        dirty |= SetRowCountCore(rows);
        for (int i = 0; i < _rowCount; i++)
        {
            HudRoundEndRow row = state.Rows[i];
            dirty |= SetRowCore(i, row.Slot, row.Name, row.StateName, row.Notes);
        }
        if (dirty) _textsDirty = true;
    }

    /// <summary>
    /// Sets the row count alone; SetRow then fills rows below it and ignores indices past it.
    /// </summary>
    internal void SetRowCount(int count)
    {
        if (SetRowCountCore(count)) _textsDirty = true;
    }

    internal void SetRow(int index, int slot, string name, string stateName, string notes)
    {
        if (index < 0 || index >= _rowCount) return;
        if (SetRowCore(index, slot, name, stateName, notes)) _textsDirty = true;
    }

    internal void SetRowNotes(int index, string notes)
    {
        if (index < 0 || index >= _rowCount) return;
        if (KeepNotes(index, notes)) _textsDirty = true;
    }

    /// <summary>
    /// A null state empties both the fines line and the total.
    /// </summary>
    internal void SetFines(HudRoundEndState state)
    {
        if (Keep(ref _finesLine, state?.FinesLine) | Keep(ref _finesTotal, state?.FinesTotal)) _textsDirty = true;
    }

    /// <summary>
    /// Missing values fall back to -1 for the level and level XP and to 0 for the span, gain and
    /// fill.
    /// </summary>
    internal void SetXp(HudRoundEndState state)
    {
        int level = state?.RankLevel ?? -1;
        int levelXp = state?.RankLevelXp ?? -1;
        int span = state?.RankLevelSpan ?? 0;
        int gain = state?.RankGain ?? 0;
        // Read before Rename overwrites the name, to know whether a shown name is being replaced.
        bool wasNamed = _rankName.Length > 0;
        bool named = Rename(state?.RankLabel);
        bool leveled = level != _rankLevel;
        if (!float.IsNaN(_appeared[Xp]))
        {
            // A level change earns the accent only when the previous level was known: 3 to 4
            // flashes, unknown to 4 does not.
            if (level >= 1)
            {
                if (leveled && _rankLevel >= 1) _accentDue = true;
            }
            // Without a level, a rank name replacing a shown one gets the accent.
            else if (named && wasNamed && _rankLevel < 1) _accentDue = true;
        }
        // The level figure, rank name and gain depend on these; the counter depends on the value
        // and the level progress below.
        if (named || leveled || gain != _rankGain) _xpTextsDirty = true;
        if (Keep(ref _rankValue, state?.RankValue) || leveled || levelXp != _rankLevelXp || span != _rankLevelSpan)
            _counterDirty = true;
        _rankLevel = level;
        _rankLevelXp = levelXp;
        _rankLevelSpan = span;
        _rankGain = gain;
        float fill = state?.RankFill ?? 0;
        if (fill != _rankFill) { _rankFill = fill; _barDirty = true; }
    }

    // The rank name is drawn in capitals, so the comparison is against
    // the upper case the model will show.
    private bool Rename(string label)
    {
        // A label that changes only in letter case keeps the shown name and reports no change.
        if (!Keep(ref _rankLabel, label)) return false;
        int length = VisorRoundEndPageText.CopyUpper(_rankLabel, ref _rankChars);
        if (_rankName.AsSpan().SequenceEqual(new ReadOnlySpan<char>(_rankChars, 0, length))) return false;
        _rankName = new string(_rankChars, 0, length);
        return true;
    }

    /// <summary>
    /// Negative counts are held as zero.
    /// </summary>
    internal void SetTokens(int count)
    {
        count = Math.Max(0, count);
        if (count == _tokens) return;
        _tokens = count;
        _xpTextsDirty = true;
    }

    /// <summary>
    /// During a reveal, gated texts wait for their beat's bit, and count-up values stand in for
    /// cell values until the reveal ends.
    /// </summary>
    internal void Beat(HudRoundEndBeat beat, int slot, string text)
    {
        switch (beat)
        {
            case HudRoundEndBeat.RewardedReveal:
                // A new reveal: nothing is revealed yet and the count-ups are dropped.
                _revealing = true; _revealed = 0; Array.Clear(_countUp, 0, _countUp.Length); break;
            // Slots outside 0 to 30 are ignored, since the mask has 31 usable bits.
            case HudRoundEndBeat.LeftReveal: if (slot >= 0 && slot < 31) _revealed |= 1 << slot; break;
            case HudRoundEndBeat.LeftValue:
                // Out-of-range cells and unchanged texts return without dirtying anything.
                if (slot < 0 || slot >= _cellCount || string.Equals(_countUp[slot], text, StringComparison.Ordinal)) return;
                _countUp[slot] = text; break;
            case HudRoundEndBeat.RevealComplete: _revealing = false; Array.Clear(_countUp, 0, _countUp.Length); break;
            // A settled outcome and unknown beats change nothing.
            case HudRoundEndBeat.OutcomeSettled: return;
            default: return;
        }
        _textsDirty = true;
    }

    // Called every frame with the core's word on each panel and the clock;
    // a frame with nothing new to show is cheap.
    internal bool Step(float now, bool reportShows, bool finesShows, bool xpShows)
    {
        // Counted even on frames where nothing runs.
        Steps++;
        if (!Running) return false;

        int before = Version;
        bool alphaDirty = false;
        bool xpOpened = false;
        for (int i = 0; i < Panels; i++)
        {
            if (!_armed[i] && float.IsNaN(_appeared[i])) continue;

            // A panel is wanted only while armed and while the core says it shows; an unarmed but
            // shown panel fades out.
            bool want = _armed[i] && (i == Report ? reportShows : i == Fines ? finesShows : xpShows);
            // The XP block never shows beside the report or the fines.
            if (i == Xp && (!float.IsNaN(_appeared[Report]) || !float.IsNaN(_appeared[Fines])))
            {
                // The XP block is dropped at once, not faded; the report and fines are handled
                // earlier in this loop, so one appearing this frame already counts.
                if (!float.IsNaN(_appeared[i])) { _appeared[i] = _goneAt[i] = float.NaN; _layoutDirty = true; }
            }
            else if (want)
            {
                if (float.IsNaN(_appeared[i]))
                {
                    // Backdating by the section time makes every window and rule of the panel
                    // complete on its first frame.
                    _appeared[i] = _late[i] ? now - SectionSeconds[i] : now;
                    _late[i] = false;
                    _layoutDirty = true;
                    xpOpened |= i == Xp;
                }
                _goneAt[i] = float.NaN;
            }
            else if (!float.IsNaN(_appeared[i]))
            {
                // The first unwanted frame starts a 0.4 s fade; once it has run, the panel closes
                // and the layout is redone.
                if (float.IsNaN(_goneAt[i])) _goneAt[i] = now;
                else if (now - _goneAt[i] >= 0.4F)
                {
                    _appeared[i] = _goneAt[i] = float.NaN;
                    _layoutDirty = true;
                }
            }

            // A fade starting at 2.0 s gives, at 2.1 s, an alpha of 1 - 0.1 / 0.4 = 0.75.
            float alpha = float.IsNaN(_appeared[i]) ? 0
                : float.IsNaN(_goneAt[i]) ? 1
                : Clamp01(1 - (now - _goneAt[i]) / 0.4F);
            if (alpha != _alpha[i]) { _alpha[i] = alpha; alphaDirty = true; }
        }

        // The XP clocks run only while the block is drawn, so it always
        // opens from its beginning.
        float xp = _appeared[Xp];
        if (float.IsNaN(xp)) StopXpClocks();
        else
        {
            // The token line starts with the block when the block opened this frame, even if
            // backdated; otherwise when tokens first arrive.
            if (_tokens <= 0) _tokensAt = float.NaN;
            else if (float.IsNaN(_tokensAt)) _tokensAt = xpOpened ? xp : now;
            // A pending accent starts its flash now.
            if (_accentDue) _accentAt = now;
        }
        // Cleared every frame, so an accent raised while the block is hidden is dropped.
        _accentDue = false;

        // Nothing shown and nothing to lay: the frame is free.
        if (!Present && !_layoutDirty) return alphaDirty;
        // Derive ends by laying out through ChooseStep, so Lay runs separately only when the texts
        // are clean.
        if (_textsDirty) Derive();
        else if (_layoutDirty) Lay();
        // Count can mark the XP texts dirty, since the gain text depends on whether the counter
        // ends in XP, so it runs before DeriveXp.
        if (_counterDirty) Count();
        if (_xpTextsDirty) DeriveXp();
        if (_barDirty) LayBar();
        // Typing follows layout, so typed counts are measured against the current texts.
        Print(now);
        PrintXp(now);
        Show(now);
        // True when an alpha moved or anything bumped Version during this call; stroke changes
        // always bump Version too.
        return alphaDirty || Version != before;
    }

    internal string Text(int slot)
    {
        // The counter is built from its char buffer; other slots reuse the cached prefix for their
        // typed count, so "GRADE" with 3 typed reads "GRA".
        if (slot == XpCounter) return new string(_counter, 0, _printed[slot]);
        return (_prefixes[slot] ?? (_prefixes[slot] = Prefixes(_full[slot])))[_printed[slot]];
    }

    /// <summary>
    /// The whole text, however much of it is typed.
    /// </summary>
    internal string FullText(int slot) { return slot == XpCounter ? new string(_counter, 0, _counterLength) : _full[slot]; }
    internal int Printed(int slot) { return _printed[slot]; }
    internal char[] CounterChars { get { return _counter; } }
    internal int CounterLength { get { return _counterLength; } }
    internal float X(int slot) { return _x[slot]; }
    internal float Y(int slot) { return _y[slot]; }
    internal float Cap(int slot) { return _cap[slot]; }
    internal float Spacing(int slot) { return _spacing[slot]; }
    internal float Level(int slot) { return _level[slot]; }
    internal bool Warn(int slot) { return _warn[slot]; }

    /// <summary>
    /// Measured from the full text, so a slot's width stays fixed while it types.
    /// </summary>
    internal float Width(int slot)
    {
        return slot != XpCounter ? VisorRoundEndPageText.Width(_full[slot], Cap(slot), Spacing(slot), _advance)
            : VisorRoundEndPageText.Width(_counterLength, Cap(slot), Spacing(slot), _advance);
    }

    internal bool RuleShown(int rule) { return _ruleShown[rule]; }
    internal VisorRoundEndRule Rule(int rule) { return _rules[rule]; }
    internal bool StripShown(int strip) { return _stripShown[strip]; }
    internal VisorRoundEndStrip Strip(int strip) { return _strips[strip]; }
    internal VisorRoundEndPoint Point(int index) { return _points[index]; }
    internal bool MarkShown(int mark) { return _markShown[mark]; }
    internal VisorRoundEndMark Mark(int mark) { return _marks[mark]; }

    internal bool TicksShown { get { return _ticksShown; } }
    internal float TicksX { get { return _ticksX; } }
    internal float TicksY { get { return _ticksY; } }
    internal int TicksLit { get { return _ticksLit; } }

    /// <summary>
    /// Cell data is cleared across the whole grown table, not just the current count.
    /// </summary>
    private void ClearData()
    {
        _title = _outcome = _grade = _finesLine = _finesTotal = _rankLabel = _rankName = _rankValue = string.Empty;
        _outcomeSuccess = _revealing = false;
        _rowCount = _cellCount = _revealed = _rankGain = _tokens = 0;
        _rankLevel = _rankLevelXp = -1;
        _rankLevelSpan = 0;
        _rankFill = 0;
        _xpTextsDirty = _counterDirty = _barDirty = true;
        for (int i = 0; i < CrewRows; i++)
        {
            _rowName[i] = _rowNotes[i] = _rowState[i] = string.Empty;
            _rowSlot[i] = -1;
            _rowNoteCount[i] = 0;
            Array.Clear(_rowLines[i], 0, NotesKept);
        }
        for (int i = 0; i < _cellLabel.Length; i++)
        {
            _cellLabel[i] = _cellValue[i] = string.Empty;
            _cellGrade[i] = false;
            _countUp[i] = null;
        }
        _textsDirty = true;
    }

    private bool SetRowCountCore(int count)
    {
        // Clamped to 0 through 50.
        count = Math.Max(0, Math.Min(count, CrewRows));
        if (count == _rowCount) return false;
        _rowCount = count;
        return true;
    }

    private bool SetRowCore(int index, int slot, string name, string stateName, string notes)
    {
        // Single | operators keep every field in step even after an earlier change.
        bool dirty = Keep(ref _rowName[index], name) | Keep(ref _rowState[index], stateName) | KeepNotes(index, notes);
        if (slot != _rowSlot[index]) { _rowSlot[index] = slot; dirty = true; }
        return dirty;
    }

    private bool KeepNotes(int index, string notes)
    {
        if (!Keep(ref _rowNotes[index], notes)) return false;
        // NoteLines splits the notes into the row's line buffer and returns the line count the
        // layout uses.
        _rowNoteCount[index] = VisorRoundEndPageText.NoteLines(_rowNotes[index], _rowLines[index]);
        return true;
    }

    private bool SetCellCount(int count)
    {
        if (count == _cellCount) return false;
        if (count > _cellLabel.Length)
        {
            int kept = _cellLabel.Length;
            // Growth at least doubles: from 8, a count of 12 grows the tables to 16 and a count of
            // 20 to 20.
            int grown = Math.Max(count, kept * 2);
            Array.Resize(ref _cellLabel, grown);
            Array.Resize(ref _cellValue, grown);
            Array.Resize(ref _countUp, grown);
            Array.Resize(ref _cellGrade, grown);
            Array.Resize(ref _plain, grown);
            for (int i = kept; i < grown; i++) _cellLabel[i] = _cellValue[i] = string.Empty;
        }
        _cellCount = count;
        return true;
    }

    private void Derive()
    {
        _textsDirty = false;
        // The report shows when it has rows, cells, a grade or a title; otherwise its fixed texts
        // are emptied.
        _reportOn = _rowCount > 0 || _cellCount > 0 || _grade.Length > 0 || _title.Length > 0;
        bool on = _reportOn;

        // An empty title falls back to PERFORMANCE REPORT.
        Put(HeadTitle, on ? (_title.Length > 0 ? VisorRoundEndPageText.Upper(_title) : "PERFORMANCE REPORT") : string.Empty);
        Put(HeadGrade, on && _grade.Length > 0 ? "GRADE" : string.Empty);
        bool outcome = on && VisorRoundEndPageText.Upper(_outcome).Length > 0;
        Put(Outcome, outcome ? VisorRoundEndPageText.Upper(_outcome) : string.Empty);
        // A failed outcome is warned and, in Lay, indented behind a mark.
        _warn[Outcome] = outcome && !_outcomeSuccess;

        string delivered = string.Empty, total = string.Empty, counterLabel = string.Empty;
        // A collected value TryCollected can split shows delivered and total with lit ticks; any
        // other value shows whole in upper case with no total.
        _collected = CollectedIndex();
        int collectedCell = _collected;
        _ticksPresent = false;
        _ticksLit = 0;
        if (on && collectedCell >= 0)
        {
            // A count-up text from a running reveal wins over the final value.
            string value = _countUp[collectedCell] ?? _cellValue[collectedCell];
            if (VisorRoundEndPageText.TryCollected(value, out delivered, out total, out float t))
            {
                _ticksPresent = true;
                _ticksLit = VisorRoundEndPageText.Lit(t);
            }
            else
            {
                delivered = VisorRoundEndPageText.Upper(value);
            }
            counterLabel = "COLLECTED";
        }
        Put(CollectedGot, delivered);
        Put(CollectedOf, total);
        Put(CollectedLabel, counterLabel);
        // The collected texts wait for their cell's beat, or never wait when there is no collected
        // cell.
        _gate[CollectedGot] = _gate[CollectedOf] = _gate[CollectedLabel] = collectedCell;

        Put(Grade, on ? VisorRoundEndPageText.Upper(_grade) : string.Empty);
        _gate[Grade] = GradeBeat;

        _lost = false;
        // Dead or missing crew make the report show the fines block even without fines data.
        for (int i = 0; on && i < _rowCount; i++)
            _lost |= _rowState[i] == "dead" || _rowState[i] == "missing";
        string cost, share;
        VisorRoundEndPageText.SplitFines(_finesLine, out cost, out share);
        // Reads as (report shown and crew lost) or a fines line or a fines total.
        Put(FinesLabel, _reportOn && _lost || _finesLine.Length > 0 || _finesTotal.Length > 0 ? "FINES" : string.Empty);
        Put(FinesShare, share);
        Put(FinesDue, VisorRoundEndPageText.Due(_finesTotal));

        // The cost text gets what the share and the total leave of the line.
        float reserved = Width(FinesDue) +
            (Width(FinesShare) > 0 ? 19.523F + Width(FinesShare) : 0);
        // With the due and share texts already put, this room ends 13.015 before the share,
        // measured from the cost's left edge at 1095.336.
        Put(FinesText, VisorRoundEndPageText.Cut(cost, 13.711F, 1.085F, _advance, ContentRight - reserved - 13.015F - 1095.336F));

        _warn[FinesLabel] = _warn[FinesText] = _warn[FinesShare] = _warn[FinesDue] = true;

        // The cells are derived before the crew step is chosen, because every trial layout
        // measures its foot over the cell texts too.
        DeriveCells(on);
        ChooseStep(on ? _rowCount : 0);
        Version++;
    }

    // The loosest ladder step whose page still ends above the HUD's bottom;
    // the last step drops rows until it does.
    private void ChooseStep(int count)
    {
        // Every foot is reset, so steps not tried in this run read NaN.
        int last = VisorRoundEndTable.CrewLadder.Length - 1;
        for (int i = 0; i <= last; i++) _ladderFoot[i] = float.NaN;
        // Steps before the last are tried with all rows; the first whose foot stays within
        // HudBottom wins.
        for (int step = 0; step < last; step++) if (Try(step, count, count)) return;
        // The last step drops rows one at a time: with 10 rows, if 7 fit, 7 show and the more line
        // counts 3.
        for (int dropped = count; dropped >= 1; dropped--) if (Try(last, count, dropped)) return;
        // If no count fits, one row is shown anyway, or none when the roster is empty.
        Try(last, count, Math.Min(count, 1));
    }

    /// <summary>
    /// Each trial derives the crew texts and lays out the whole page, so the chosen step leaves its
    /// own layout in place.
    /// </summary>
    private bool Try(int step, int count, int shown)
    {
        _step = step;
        SelectRows(count, shown);
        _crewBottom = Flow(step);
        DeriveCrew();
        Lay();
        _ladderFoot[step] = Foot;
        return Foot <= HudBottom;
    }

    private void SelectRows(int count, int shown)
    {
        _shownCount = shown;
        for (int i = 0; i < shown; i++) _shown[i] = i;
        // When rows are hidden and the local row is among them, it takes the last shown place.
        if (shown > 0 && shown < count && _localSlot >= 0)
            for (int row = shown; row < count; row++) if (_rowSlot[row] == _localSlot)
            { _shown[shown - 1] = row; break; }
        _moreRows = count - shown;
    }

    // The crew rows for the step: one or two columns, each row as tall as
    // its notes need.
    private float Flow(int step)
    {
        VisorRoundEndCrewStep ladder = VisorRoundEndTable.CrewLadder[step];
        bool paired = ladder.Columns > 1;
        // Paired steps fill the left column first: five shown rows make three lines, with entries
        // 3 and 4 beside entries 0 and 1.
        int rows = paired ? (_shownCount + 1) / 2 : _shownCount;
        float y = CrewTop;
        float bottom = CrewTop;
        for (int i = 0; i < rows; i++)
        {
            _rowX[i] = ContentLeft;
            _rowY[i] = y;
            float extra = Extra(ladder, i);
            int second = rows + i;
            if (paired && second < _shownCount)
            {
                _rowX[second] = SecondColumnX;
                _rowY[second] = y;
                extra = Math.Max(extra, Extra(ladder, second));
            }
            // A line's height is the taller of its two rows.
            bottom = y + extra;
            y = bottom + ladder.Pitch;
        }
        // The more line sits one pitch below the last row and sets the bottom.
        if (_moreRows > 0) { _rowX[_shownCount] = ContentLeft; _rowY[_shownCount] = y; bottom = y; }
        return bottom;
    }

    // What one row's notes add below it, by the step's note layout.
    private float Extra(VisorRoundEndCrewStep step, int entry)
    {
        // Past the shown count there is no row, so it adds nothing.
        if (entry >= _shownCount) return 0;
        int notes = _rowNoteCount[_shown[entry]];
        switch (step.Notes)
        {
            // With three notes and a note step of 14, Beside adds 28 since the first note shares
            // the name's line, Under adds 42 and Joined 14; counts above six are capped at six.
            case VisorRoundEndNotes.Beside: return Math.Max(0, Math.Min(notes, NoteSlots) - 1) * step.NoteStep;
            case VisorRoundEndNotes.Under: return Math.Min(notes, NoteSlots) * step.NoteStep;
            case VisorRoundEndNotes.Joined: return notes > 0 ? step.NoteStep : 0;
            default: return 0;
        }
    }

    // The lowest inked point of the report and fines texts on the curved
    // glass; with nothing inked, the head rule.
    private float MeasureFoot()
    {
        float bottom = float.MinValue;
        for (int slot = 0; slot < _full.Length; slot++)
        {
            if (_full[slot].Length == 0) continue;
            // Fines texts count only while the fines block is on; the XP texts never count.
            if (!_finesOn && Block(slot) == HudRoundEndPanel.Fines) continue;
            if (Block(slot) == HudRoundEndPanel.Xp) continue;
            float x = _x[slot];
            float width = Width(slot);
            // Each text is sampled along its width because the bend moves y differently along x.
            for (int i = 0; i <= FootSamples; i++)
                bottom = Math.Max(bottom, VisorGlassBend.Y(x + width * i / (float)FootSamples, _y[slot]));
        }
        // 2.2 is added below the lowest sample.
        return bottom != float.MinValue
            ? bottom + 2.2F
            : HeadRuleY;
    }

    /// <summary>
    /// Fills every crew row's texts and styles for the current step and shown rows; rows past the
    /// shown count are emptied.
    /// </summary>
    private void DeriveCrew()
    {
        VisorRoundEndCrewStep step = VisorRoundEndTable.CrewLadder[_step];
        bool paired = step.Columns > 1;
        bool on = _shownCount > 0;
        bool counted = step.Notes == VisorRoundEndNotes.Count;
        Put(ColCrew, on ? "CREW" : string.Empty);
        Put(ColStatus, on ? "STATUS" : string.Empty);
        Put(ColNotes, on && !paired ? "NOTES" : string.Empty);
        Put(ColCrewRight, on && paired ? "CREW" : string.Empty);
        Put(ColStatusRight, on && paired ? "STATUS" : string.Empty);
        Put(ColNotesRight, string.Empty);

        // Paired columns give the name a fixed measure; a single column
        // gives it the room up to the status.
        float wide = paired ? 216.703F : step.StatusOffset - NameOffset - 13.015F;
        // In the counted note layout the note line takes the status style; other layouts use the
        // step's note cap.
        float bodyCap = counted ? 12.696F : step.NoteCap;
        float bodySpacing = counted ? 3.254F : 0F;
        float level = counted ? 0.6F : 0.8F;

        for (int row = 0; row < CrewRows; row++)
        {
            bool used = row < _shownCount;
            int entry = used ? _shown[row] : 0;
            // Names are upper-cased and cut to the name measure at their own cap and gap.
            Put(CrewName(row), used ? VisorRoundEndPageText.Cut(VisorRoundEndPageText.Upper(_rowName[entry]), 16.25F, 1.627F, _advance, wide) : string.Empty);
            string state = used ? VisorRoundEndPageText.StateWord(_rowState[entry]) : string.Empty;
            // These status words warn, take full level and get a mark instead of a ring in
            // LayCrew.
            bool wrong = state == "DECEASED" || state == "MISSING";
            Put(CrewStatus(row), state);
            _warn[CrewStatus(row)] = wrong;
            _level[CrewStatus(row)] = wrong ? 1F : 0.6F;
            int noteCount = used ? _rowNoteCount[entry] : 0;
            float name = (used ? _rowX[row] : ContentLeft) + NameOffset;
            // Beside notes get a fixed measure, running from 1258.026 to the right edge; others
            // run from the name to the second column or to the right edge.
            float room = step.Notes == VisorRoundEndNotes.Beside
                ? 563.99097F
                : (paired && name < SecondColumnX ? 1268.872F : ContentRight) - name;
            string[] lines = _rowLines[entry];
            for (int i = 0; i < NoteSlots; i++)
            {
                int slot = CrewNote(row, i);
                _cap[slot] = bodyCap;
                _spacing[slot] = bodySpacing;
                _level[slot] = level;
                string text = null;
                switch (step.Notes)
                {
                    case VisorRoundEndNotes.Beside:
                    case VisorRoundEndNotes.Under:
                        // With more notes than slots, the sixth slot counts the rest: nine notes
                        // show five lines, then More(4).
                        if (i < noteCount) text = VisorRoundEndPageText.Cut(
                            i == 5 && noteCount > NoteSlots ? VisorRoundEndPageText.More(noteCount - i) : lines[i],
                            bodyCap, bodySpacing, _advance, room);
                        break;
                    case VisorRoundEndNotes.Joined:
                        text = i == 0 ? VisorRoundEndPageText.JoinNotes(lines, noteCount, bodyCap, bodySpacing, _advance, room) : null;
                        break;
                    default:
                        // The counted layout shows only the number of notes, in the first slot.
                        text = i == 0 && noteCount > 0 ? VisorRoundEndPageText.More(noteCount) : null;
                        break;
                }
                Put(slot, text);
            }
        }
        Put(CrewMore, _moreRows > 0 ? VisorRoundEndPageText.MoreRows(_moreRows) : string.Empty);
    }

    /// <summary>
    /// Picks the plain cells, those neither grade nor collected, and puts their texts in order,
    /// four to a row; unused cell slots are emptied and ungated.
    /// </summary>
    private void DeriveCells(bool report)
    {
        _plainCount = 0;
        int plainCount = 0; for (int i = 0; report && i < _cellCount; i++) if (!_cellGrade[i] && i != _collected) _plain[plainCount++] = i;
        _plainCount = plainCount;
        // Label slots only grow, so leftover slots from a longer list are emptied below.
        EnsureLabels(CellBase + 2 * _plainCount);
        int cells = (LabelCount - CellBase) / 2;
        for (int slot = 0; slot < cells; slot++)
        {
            if (slot >= _plainCount) { Put(CellLabel(slot), string.Empty); Put(CellValue(slot), string.Empty); _warn[CellValue(slot)] = false; _gate[CellLabel(slot)] = _gate[CellValue(slot)] = -1; continue; }
            int beat = _plain[slot];
            int column = slot % CellColumns;
            string label = VisorRoundEndPageText.Upper(_cellLabel[beat]);
            string value = VisorRoundEndPageText.Upper(_countUp[beat] ?? _cellValue[beat]);
            // A CONTRACT cell with no value reads NONE.
            if (value.Length == 0 && label == "CONTRACT") value = "NONE";
            float room = CellLimit[column] - CellX[column];
            Put(CellLabel(slot), VisorRoundEndPageText.Cut(label, 12.696F, 5.423F, _advance, room));
            Put(CellValue(slot), VisorRoundEndPageText.Cut(value, 21.328F, 2.169F, _advance, room));
            // On a failed round, a cell value that repeats the outcome text is warned.
            _warn[CellValue(slot)] = !_outcomeSuccess && VisorRoundEndPageText.Repeats(value, _outcome);
            // A cell's texts wait for the beat of their original cell index, not of their plain
            // position.
            _gate[CellLabel(slot)] = _gate[CellValue(slot)] = beat;
        }
    }

    private void DeriveXp()
    {
        _xpTextsDirty = false;
        bool known = _rankLevel >= 1;
        bool earning = _tokens > 0;

        // The level figure sits left, the rank name and the counter right of
        // it; the gain and the token line are flush right.
        Put(XpLabel, known ? "RANK" : string.Empty);
        // At least two digits: level 7 shows 07.
        Put(XpLevel, known ? _rankLevel.ToString("00", CultureInfo.InvariantCulture) : string.Empty);
        Put(XpRank, VisorRoundEndPageText.Cut(_rankName, 34F, 2F, _advance, ContentRight - XpBarX));
        // The gain text depends on whether the counter ends in XP, which Count decides.
        Put(XpGain, VisorRoundEndPageText.Gain(_rankGain, _counterXp));
        Put(TokenCount, earning ? VisorRoundEndPageText.More(_tokens) : string.Empty);
        Put(TokenLabel, earning ? (_tokens == 1 ? "TOKEN GRANTED" : "TOKENS GRANTED") : string.Empty);

        Place(XpLabel, ContentLeft, 640F);
        Place(XpLevel, ContentLeft - 4F, 764F);
        Place(XpRank, XpBarX, 652F);
        Place(XpCounter, XpBarX, 735F);
        PlaceRight(XpGain, ContentRight, 735F);

        PlaceRight(TokenLabel, ContentRight, 800F);
        // The token count sits 18 left of the right-aligned token label, so the label is put
        // first.
        PlaceRight(TokenCount, ContentRight - Width(TokenLabel) - 18, 800F);
        Version++;
    }

    // The counter reads the level's progress when it is known, the rank
    // value otherwise.
    private void Count()
    {
        // The level counter is used only with a known level, a positive span and non-negative
        // level XP; otherwise the rank value shows in upper case.
        _counterDirty = false;
        _counterLength = _rankLevel >= 1 && _rankLevelSpan > 0 && _rankLevelXp >= 0
            ? VisorRoundEndPageText.LevelCounter(_rankLevelXp, _rankLevelSpan, ref _counter)
            : VisorRoundEndPageText.CopyUpper(_rankValue, ref _counter);
        // A shorter counter cuts its typed count back, as Put does for other slots.
        if (_printed[XpCounter] > _counterLength)
            _printed[XpCounter] = _counterLength;
        bool xp = VisorRoundEndPageText.EndsInXp(_counter, _counterLength);
        if (xp != _counterXp) { _counterXp = xp; _xpTextsDirty = true; }
        Version++;
    }

    /// <summary>
    /// Places the report and fines texts and rebuilds their rules, rings and marks from the current
    /// texts and crew step, then measures the foot and the cover box.
    /// </summary>
    private void Lay()
    {
        _layoutDirty = false;
        Array.Clear(_rulePresent, 0, RuleCount);
        // Only the ring strips are cleared; the bar strips belong to LayBar.
        Array.Clear(_stripPresent, Ring0, BarFill0 - Ring0);
        Array.Clear(_markPresent, 0, MarkCount);
        _pointCount = 0;

        Place(HeadTitle, ContentLeft, 291.997F);
        PlaceRight(HeadGrade, ContentRight, 291.997F);

        bool warned = _warn[Outcome];
        // A warned outcome is indented to make room for its mark.
        Place(Outcome, warned ? 769.957F : ContentLeft, 316.372F);
        SetMark(OutcomeMark, warned, false, 747.18F, 317.388F, 15.235F);

        // Next gives 0 for an empty text, so an empty total leaves no gap before the label.
        float x = ContentLeft;
        Place(CollectedGot, x, 354.966F);
        x += Next(CollectedGot, 15.184F);
        Place(CollectedOf, x, 354.966F);
        x += Next(CollectedOf, 15.184F);
        Place(CollectedLabel, x, 354.966F);
        // The tick row starts 23.861 right of the COLLECTED label.
        _ticksX = x + Width(CollectedLabel) + 23.861F;
        _ticksY = 354.966F;

        PlaceRight(Grade, ContentRight, 375.279F);
        SetRule(HeadRule, _reportOn, ContentLeft, ContentRight, HeadRuleY, RuleLevel, RuleWidth);

        float ruleY = HeadRuleY;
        // The crew rule sits 26.407 below the crew bottom; without crew, the next block follows
        // the head rule.
        if (_shownCount > 0 || _moreRows > 0) { LayCrew(); ruleY = _crewBottom + 26.407F; SetRule(CrewRule, true, ContentLeft, ContentRight, ruleY, RuleLevel, RuleWidth); }

        // Fines show when their panel has appeared, or inside the report when crew were lost.
        _finesOn = !float.IsNaN(_appeared[Fines]) || (_reportOn && _lost);
        if (_finesOn)
        {
            float y = ruleY + 44.688F;
            Place(FinesLabel, 769.957F, y);
            Place(FinesText, 1095.336F, y);
            float rightX = ContentRight - Width(FinesDue);
            Place(FinesDue, rightX, y + 2.031F);
            // The share ends 19.523 left of the due text, or flush against the edge when there is
            // no due.
            Place(FinesShare, rightX - (Width(FinesDue) > 0 ? 19.523F : 0) - Width(FinesShare), y + 2.031F);
            SetMark(FinesMark, true, true, 747.18F, y + 2.539F, 21.328F);
            ruleY = y + 26.407F;
            SetRule(FinesRule, true, ContentLeft, ContentRight, ruleY, RuleLevel, RuleWidth);
        }

        // The cells rule replaces this when cells show.
        _reportBottom = _rulePresent[CrewRule] ? _rules[CrewRule].Y : HeadRuleY;

        _cellsOn = _reportOn && _plainCount > 0;
        if (_cellsOn)
        {
            // Six plain cells make two rows; the second sits 58.907 lower, and the cells rule ends
            // 77.189 + 58.907 below the previous rule.
            int rows = (_plainCount + CellColumns - 1) / CellColumns;
            for (int i = 0; i < _plainCount; i++)
            {
                float rowY = ruleY + i / CellColumns * 58.907F;
                Place(CellLabel(i), CellX[i % CellColumns], rowY + 30.469F);
                Place(CellValue(i), CellX[i % CellColumns], rowY + 58.907F);
            }
            ruleY += 77.189F + (rows - 1) * 58.907F;
            SetRule(CellsRule, true, ContentLeft, ContentRight, ruleY, RuleLevel, RuleWidth);
            _reportBottom = ruleY;
        }

        // Measured after all placing, since it reads the positions and _finesOn.
        Foot = MeasureFoot();

        LayBox();
        Version++;
        StrokesVersion++;
    }

    // The column heads, then each shown row with its notes and its status
    // mark or ring.
    private void LayCrew()
    {
        // Heads for both columns are placed; the empty ones draw nothing.
        VisorRoundEndCrewStep step = VisorRoundEndTable.CrewLadder[_step];
        Place(ColCrew, 769.957F, CrewHeadY);
        Place(ColStatus, ContentLeft + step.StatusOffset, CrewHeadY);
        Place(ColNotes, 1258.026F, CrewHeadY);
        Place(ColCrewRight, 1323.1019F, CrewHeadY);
        Place(ColStatusRight, SecondColumnX + step.StatusOffset, CrewHeadY);
        Place(ColNotesRight, 1323.1019F, CrewHeadY);

        for (int row = 0; row < _shownCount; row++)
        {
            float x = _rowX[row];
            float y = _rowY[row];
            Place(CrewName(row), x + NameOffset, y);
            float statusX = x + step.StatusOffset;
            Place(CrewStatus(row), statusX, y);
            // Beside notes stack in their own column from the row's line; Under and Joined start
            // one note step below the name; the counted layout sets its count just right of the
            // status.
            for (int i = 0; i < NoteSlots; i++) switch (step.Notes)
            {
                case VisorRoundEndNotes.Beside: Place(CrewNote(row, i), 1258.026F, y + i * step.NoteStep); break;
                case VisorRoundEndNotes.Under:
                case VisorRoundEndNotes.Joined: Place(CrewNote(row, i), x + NameOffset, y + (i + 1) * step.NoteStep); break;
                default: Place(CrewNote(row, i), statusX + Width(CrewStatus(row)) + 10.846F, y); break;
            }
            float indicator = x + 9.760986F;
            // Warned rows get a mark, rows with any other status a ring, and rows with no status
            // neither.
            if (_warn[CrewStatus(row)]) SetMark(RowMark0 + row, true, false, indicator, y + 1.016F, 17.266F);
            else if (_full[CrewStatus(row)].Length > 0) Ring(Ring0 + row, indicator, y - 5.586F);
        }
        if (_moreRows > 0) Place(CrewMore, _rowX[_shownCount] + NameOffset, _rowY[_shownCount]);
    }

    // The XP bar: each cell filled in proportion and outlined while not full.
    private void LayBar()
    {
        _barDirty = false;
        // Fill is clamped to 0..1; at 0.5, 7.5 cells are covered: cells 0 to 6 full with no
        // outline, cell 7 half filled and outlined, cells 8 to 14 outlined only.
        float filled = Clamp01(_rankFill) * BarCells;
        for (int i = 0; i < BarCells; i++)
        {
            float x0 = XpBarX + i * 59.373196F;
            float covered = Clamp01(filled - i);
            // Each cell owns six points after the ring points: the fill in the first two, the
            // outline in the next four.
            int first = ReportPoints + i * BarPoints;
            _stripPresent[BarFill0 + i] = covered > 0;
            if (covered > 0) LitBand(BarFill0 + i, first, x0, 53.373196F * covered);
            _stripPresent[BarOutline0 + i] = covered < 1;
            if (covered < 1) SegmentOutline(BarOutline0 + i, first + 2, x0, x0 + 53.373196F);
        }
        Version++;
        StrokesVersion++;
    }

    // The filled part of a cell: a stroke as thick as the bar between two
    // points, or for a run shorter than that an upright stroke as wide as
    // the run.
    private void LitBand(int strip, int first, float x0, float width)
    {
        const float depth = 20f;
        // A run of at least 20 is drawn across, its points half the stroke width in from each end;
        // a narrower run is drawn upright with the run's width as stroke width.
        if (width >= depth)
        {
            float cy = BarTop + depth * 0.5f;
            SetPoint(first, x0 + depth * 0.5f, cy, 1);
            SetPoint(first + 1, x0 + width - depth * 0.5f, cy, 1);
            _strips[strip] = new VisorRoundEndStrip(first, 2, depth, false);
        }
        else
        {
            float cx = x0 + width * 0.5f;
            SetPoint(first, cx, BarTop + width * 0.5F, 1);
            SetPoint(first + 1, cx, BarTop + depth - width * 0.5F, 1);
            _strips[strip] = new VisorRoundEndStrip(first, 2, width, false);
        }
    }

    // One cell's outline, four points on a closed strip.
    private void SegmentOutline(int strip, int first, float x0, float x1)
    {
        // Inset by half the 1.7 stroke width, so the outline stays within the cell.
        const float inset = 0.85F;
        float top = BarTop + inset;
        float bottom = BarTop + 20F - inset;
        SetPoint(first, x0 + inset, top, 0.45F);
        SetPoint(first + 1, x1 - inset, top, 0.45F);
        SetPoint(first + 2, x1 - inset, bottom, 0.45F);
        SetPoint(first + 3, x0 + inset, bottom, 0.45F);
        _strips[strip] = new VisorRoundEndStrip(first, 4, 1.7F, true);
    }

    // The area the shown panels cover on the curved glass, padded.
    private void LayBox()
    {
        // Works out to 734.3832, slightly left of the content edge.
        float left = Math.Min(ContentLeft, 734.3832F);
        float right = ContentRight;
        float high = float.MaxValue;
        float low = float.MinValue;
        bool any = false;
        // Each panel counts only while it has appeared and has content; the XP block spans a fixed
        // 612 to 800.
        if (!float.IsNaN(_appeared[Report]) && _reportOn)
        {
            Span(left, right, 279.301F, ref high, ref low);
            Span(left, right, _reportBottom, ref high, ref low);
            any = true;
        }
        if (!float.IsNaN(_appeared[Fines]) && _finesOn)
        {
            Span(left, right, _y[FinesLabel] - 21.328F, ref high, ref low);
            Span(left, right, _rules[FinesRule].Y, ref high, ref low);
            any = true;
        }
        if (!float.IsNaN(_appeared[Xp]))
        {
            Span(left, right, 612F, ref high, ref low);
            Span(left, right, 800F, ref high, ref low);
            any = true;
        }
        // With no panel shown the cover is all zero.
        if (!any) { CoverLeft = CoverTop = CoverRight = CoverBottom = 0F; return; }
        const float outset = 14F;
        CoverLeft = left - outset;
        CoverRight = right + outset;
        CoverTop = high - outset;
        CoverBottom = low + outset;
    }

    /// <summary>
    /// Spends each window's typing budget over its slots in _order, so a slot starts typing only
    /// once the slots before it in the same window are complete.
    /// </summary>
    private void Print(float now)
    {
        Array.Clear(_windowTotal, 0, Windows);
        for (int i = 0; i < _order.Length; i++)
        {
            int slot = _order[i];
            // Held slots neither count toward their window nor type, so the rest of the window
            // keeps its normal pace.
            if (!Held(slot)) _windowTotal[WindowOf(slot)] += _full[slot].Length;
        }
        for (int window = 0; window < Windows; window++)
        {
            float appeared = _appeared[WindowPanel[window]];
            // A crew window of 200 characters, 0.7 s after the report appeared, gives (0.7 - 0.4)
            // / 0.6 = 0.5, so 100 characters are typed.
            float sweep = float.IsNaN(appeared) ? 0
                : Clamp01((now - appeared - WindowStart[window]) / (WindowEnd[window] - WindowStart[window]));
            // Midpoints round away from zero, so 2.5 characters type 3.
            _budget[window] = (int)Math.Round(_windowTotal[window] * sweep, MidpointRounding.AwayFromZero);
        }
        for (int i = 0; i < _order.Length; i++)
        {
            int slot = _order[i];
            int window = WindowOf(slot);
            int printed = 0;
            if (!Held(slot))
            {
                printed = Math.Min(_full[slot].Length, _budget[window]);
                _budget[window] -= printed;
            }
            if (printed != _printed[slot]) { _printed[slot] = printed; Version++; }
        }
    }

    // The XP texts type in order on the block's own clock, the token line
    // on its own; an accent retypes the level figure and the rank name.
    private void PrintXp(float now)
    {
        int label = _full[XpLabel].Length;
        int level = _full[XpLevel].Length;
        int name = _full[XpRank].Length;
        int gain = _full[XpGain].Length;
        int tokenCount = _full[TokenCount].Length;
        int tokenLabel = _full[TokenLabel].Length;

        // The XP texts share one 0.4 s budget, spent in order: label, level, rank, counter, gain.
        int xp = Budget(_appeared[Xp], now, 0.4F, label + level + name + _counterLength + gain);
        int tokens = Budget(_tokensAt, now, 0.3F, tokenCount + tokenLabel);
        int rank = level + name;
        // While an accent runs, level and rank are also limited by a fresh 0.25 s budget, so they
        // retype from nothing.
        if (!float.IsNaN(_accentAt))
        {
            if (now - _accentAt >= 0.25F) _accentAt = float.NaN;
            else rank = Budget(_accentAt, now, 0.25F, rank);
        }

        // With a two-digit level and an eight-letter name, halfway through an accent rank is 5:
        // both level digits show and three letters of the name.
        int levelDue = Math.Min(level, rank);
        Type(XpLabel, Take(label, ref xp));
        Type(XpLevel, Math.Min(Take(level, ref xp), levelDue));
        Type(XpRank, Math.Min(Take(name, ref xp), rank - levelDue));
        Type(XpCounter, Take(_counterLength, ref xp));
        Type(XpGain, Take(gain, ref xp));
        Type(TokenCount, Take(tokenCount, ref tokens));
        Type(TokenLabel, Take(tokenLabel, ref tokens));
    }

    /// <summary>
    /// A clock that has not started gives 0; the fraction is clamped, so after the duration the
    /// whole total is due.
    /// </summary>
    private static int Budget(float start, float now, float seconds, int total)
    {
        return float.IsNaN(start) ? 0 : (int)Math.Round(total * Clamp01((now - start) / seconds), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Takes as much of the budget as the text needs and leaves the rest for the next text.
    /// </summary>
    private static int Take(int length, ref int budget)
    {
        int printed = Math.Min(length, budget);
        budget -= printed;
        return printed;
    }

    private void Type(int slot, int printed)
    {
        if (printed == _printed[slot]) return;
        _printed[slot] = printed;
        Version++;
    }

    private void StopXpClocks()
    {
        _tokensAt = _accentAt = float.NaN;
        _accentDue = false;
    }

    /// <summary>
    /// Turns rules, strips, marks and ticks on as their panel ages or their text starts typing.
    /// </summary>
    private void Show(float now)
    {
        // A panel that has not appeared gives a NaN age, which fails every comparison, so its
        // rules stay hidden.
        float reportAge = now - _appeared[Report];
        float finesAge = now - _appeared[Fines];
        bool changed = false;
        bool strokes = false;
        bool counter = !float.IsNaN(_appeared[Xp]);
        // Rules appear at set ages: head 0.4 s, crew 1.0 s and cells 1.3 s after the report; fines
        // 0.3 s after the fines.
        Flag(_ruleShown, HeadRule, _rulePresent[HeadRule] && reportAge >= 0.4F, true, ref changed, ref strokes);
        Flag(_ruleShown, CrewRule, _rulePresent[CrewRule] && reportAge >= 1F, true, ref changed, ref strokes);
        Flag(_ruleShown, FinesRule, _rulePresent[FinesRule] && finesAge >= 0.3F, true, ref changed, ref strokes);
        Flag(_ruleShown, CellsRule, _rulePresent[CellsRule] && reportAge >= 1.3F, true, ref changed, ref strokes);
        for (int i = 0; i < CrewRows; i++)
        {
            // A row's ring or mark shows once its name has a typed character.
            bool inked = _printed[CrewName(i)] > 0;
            Flag(_stripShown, Ring0 + i, _stripPresent[Ring0 + i] && inked, true, ref changed, ref strokes);
            Flag(_markShown, RowMark0 + i, _markPresent[RowMark0 + i] && inked, false, ref changed, ref strokes);
        }
        // The bar strips show for as long as the XP block does.
        for (int i = BarFill0; i < StripCount; i++)
            Flag(_stripShown, i, _stripPresent[i] && counter, true, ref changed, ref strokes);
        Flag(_markShown, OutcomeMark, _markPresent[OutcomeMark] && _printed[Outcome] > 0, false, ref changed, ref strokes);
        Flag(_markShown, FinesMark, _markPresent[FinesMark] && _printed[FinesLabel] > 0, false, ref changed, ref strokes);
        bool ticks = _ticksPresent && _printed[CollectedLabel] > 0;
        if (ticks != _ticksShown) { _ticksShown = ticks; changed = true; }
        // Rules and strips count as strokes; marks and ticks only bump Version.
        if (strokes) StrokesVersion++;
        if (changed) Version++;
    }

    /// <summary>
    /// Sets a flag, records that something changed and whether a stroke did.
    /// </summary>
    private static void Flag(bool[] flags, int index, bool on, bool stroke, ref bool changed, ref bool strokes)
    {
        if (flags[index] == on) return;
        flags[index] = on;
        changed = true;
        strokes |= stroke;
    }


    /// <summary>
    /// Holds only during a reveal; beats outside 0 to 30, and -1, never hold.
    /// </summary>
    private bool Held(int slot)
    {
        int beat = _gate[slot];
        return _revealing && beat >= 0 && beat < 31 && (_revealed & (1 << beat)) == 0;
    }

    // The collected cell: the one labelled COLLECTED, else the first whose
    // value reads as a count.
    private int CollectedIndex()
    {
        // A COLLECTED label wins over any countable value; grade cells are skipped in both passes.
        for (int i = 0; i < _cellCount; i++)
            if (!_cellGrade[i] && VisorRoundEndPageText.Upper(_cellLabel[i]) == "COLLECTED") return i;
        for (int i = 0; i < _cellCount; i++)
            if (!_cellGrade[i] && VisorRoundEndPageText.TryCollected(_cellValue[i], out _, out _, out _)) return i;
        return -1;
    }

    // New label slots start empty and ungated, with their base style.
    private void EnsureLabels(int count)
    {
        // Labels only grow; existing slots keep their texts and styles.
        int fixedCount = _full.Length;
        if (count <= fixedCount) return;
        Array.Resize(ref _full, count);
        Array.Resize(ref _prefixes, count);
        Array.Resize(ref _cap, count);
        Array.Resize(ref _spacing, count);
        Array.Resize(ref _printed, count);
        Array.Resize(ref _x, count);
        Array.Resize(ref _y, count);
        Array.Resize(ref _level, count);
        Array.Resize(ref _warn, count);
        Array.Resize(ref _gate, count);
        for (int i = fixedCount; i < count; i++)
        {
            _full[i] = string.Empty;
            _prefixes[i] = NoText;
            _level[i] = BaseLevel(i);
            _cap[i] = BaseCap(i);
            _spacing[i] = BaseSpacing(i);
            _gate[i] = -1;
        }
        // The typing order: the header and the column heads, the crew, the
        // more line, the cells, then the fines. The XP slots type on their
        // own clock and are left out.
        int[] order = new int[count - (TokenLabel - XpLabel + 1)];
        int o = 0;
        for (int s = HeadTitle; s <= ColNotesRight; s++) order[o++] = s;
        for (int s = Crew0; s < CellBase; s++) order[o++] = s;
        order[o++] = CrewMore;
        for (int s = CellBase; s < count; s++) order[o++] = s;
        for (int s = FinesLabel; s <= FinesDue; s++) order[o++] = s;
        _order = order;
    }

    // A changed text drops its prefixes, and a printed count past its new
    // end is cut back.
    private void Put(int slot, string text)
    {
        // Null puts empty; an unchanged text keeps its prefixes and typed count.
        text = text ?? string.Empty;
        if (string.Equals(_full[slot], text, StringComparison.Ordinal)) return;
        _full[slot] = text;
        // Empty texts share NoText; others have their prefixes rebuilt lazily by Text.
        _prefixes[slot] = text.Length == 0 ? NoText : null;
        if (_printed[slot] > text.Length) _printed[slot] = text.Length;
        Version++;
    }

    /// <summary>
    /// "ABC" gives "", "A", "AB", "ABC".
    /// </summary>
    private static string[] Prefixes(string text)
    {
        string[] prefixes = new string[text.Length + 1];
        prefixes[0] = string.Empty;
        for (int i = 1; i < text.Length; i++) prefixes[i] = text.Substring(0, i);
        prefixes[text.Length] = text;
        return prefixes;
    }

    // Slots are placed by their left edge; PlaceRight takes the right edge.
    private void Place(int slot, float x, float y) { _x[slot] = x; _y[slot] = y; }
    private void PlaceRight(int slot, float right, float y) { Place(slot, right - Width(slot), y); }
    /// <summary>
    /// The width plus the gap, or nothing for an empty slot.
    /// </summary>
    private float Next(int slot, float gap) { float width = Width(slot); return width > 0 ? width + gap : 0; }

    /// <summary>
    /// The rule is stored even when not present; only the present flag decides whether it shows.
    /// </summary>
    private void SetRule(int rule, bool present, float x0, float x1, float y, float level, float width)
    {
        _rulePresent[rule] = present;
        _rules[rule] = new VisorRoundEndRule(x0, x1, y, level, width);
    }

    private void SetMark(int mark, bool present, bool big, float x, float footY, float height)
    {
        _markPresent[mark] = present;
        _marks[mark] = new VisorRoundEndMark(big, x, footY, height);
    }

    // A status ring: sixteen points on a closed outline.
    private void Ring(int strip, float cx, float cy)
    {
        // Sixteen points at radius 5.773; fifty rows of sixteen fill the 800 ring points exactly.
        BeginStrip(strip, RuleWidth, true);
        for (int i = 0; i < 16; i++)
        {
            double angle = 6.283185307179586 * i / 16d;
            AddPoint(
                cx + 5.773F * (float)Math.Cos(angle),
                cy + 5.773F * (float)Math.Sin(angle),
                0.8F);
        }
        EndStrip(strip);
    }

    private void BeginStrip(int strip, float width, bool closed)
    {
        // Opens a strip at the next free point with no points yet; EndStrip sets its count and
        // marks it present.
        _strips[strip] = new VisorRoundEndStrip(_pointCount, 0, width, closed);
    }

    private void EndStrip(int strip)
    {
        VisorRoundEndStrip open = _strips[strip];
        _strips[strip] = new VisorRoundEndStrip(open.First, _pointCount - open.First, open.Width, open.Closed);
        _stripPresent[strip] = true;
    }

    private void AddPoint(float x, float y, float level)
    {
        // Points past ReportPoints are dropped, so rings never write into the bar's points.
        if (_pointCount >= ReportPoints) return;
        SetPoint(_pointCount++, x, y, level);
    }

    // Points are bent onto the curved glass as they are stored.
    private void SetPoint(int index, float x, float y, float level)
    {
        _points[index] = new VisorRoundEndPoint(x, VisorGlassBend.Y(x, y), level);
    }

    // A line's height extent on the curved glass over an x span: both ends
    // and every path sample between them.
    private static void Span(float x0, float x1, float y, ref float high, ref float low)
    {
        // Takes the glass y at both ends, then at each rim sample strictly inside the span,
        // widening high and low; high holds the smallest y.
        float hi = VisorGlassBend.Y(x0, y), lo = VisorGlassBend.Y(x1, y);
        high = Math.Min(high, Math.Min(hi, lo));
        low = Math.Max(low, Math.Max(hi, lo));
        // First rim sample index to try; samples not past x0 are skipped.
        int joint = (int)Math.Floor(x0 / 40F - 0.5F) + 1;
        for (; ; )
        {
            float jx = VisorFrameRim.SampleX(joint);
            if (!(jx < x1)) break;
            if (jx > x0) { float jy = VisorGlassBend.Y(jx, y); high = Math.Min(high, jy); low = Math.Max(low, jy); }
            joint++;
        }
    }
    /// <summary>
    /// Crew slots type in window 2 and cell slots in window 3.
    /// </summary>
    private static int WindowOf(int slot) { return slot < Crew0 ? FixedWindow[slot] : slot < CellBase ? 2 : 3; }
    /// <summary>
    /// 0 for the name, 1 for the status, 2 for any note slot.
    /// </summary>
    private static int CrewRole(int slot) { return Math.Min((slot - Crew0) % CrewSlots, 2); }
    private static float BaseCap(int slot)
    {
        if (slot < Crew0) return FixedCaps[slot];
        // Base crew styles: names at cap 16.25, status at 12.696, notes at 13.711.
        if (slot < CellBase) return CrewRole(slot) == 0 ? 16.25F : CrewRole(slot) == 1 ? 12.696F : 13.711F;
        // Even offsets from CellBase are cell labels, odd ones values.
        return (slot - CellBase) % 2 == 0 ? 12.696F : 21.328F;
    }
    private static float BaseSpacing(int slot)
    {
        if (slot < Crew0) return FixedGaps[slot];
        if (slot < CellBase) return CrewRole(slot) == 0 ? 1.627F : CrewRole(slot) == 1 ? 3.254F : 0;
        return (slot - CellBase) % 2 == 0 ? 5.423F : 2.169F;
    }
    private static float BaseLevel(int slot)
    {
        if (slot < Crew0) return FixedLevels[slot];
        if (slot < CellBase) return CrewRole(slot) == 0 ? 0.95F : CrewRole(slot) == 1 ? 0.6F : 0.8F;
        return (slot - CellBase) % 2 == 0 ? 0.6F : 1;
    }
    /// <summary>
    /// Null counts as empty; returns whether the field changed, comparing ordinally.
    /// </summary>
    private static bool Keep(ref string field, string value)
    {
        value = value ?? string.Empty;
        if (string.Equals(field, value, StringComparison.Ordinal)) return false;
        field = value;
        return true;
    }

    /// <summary>
    /// NaN gives 0, since it fails the comparison.
    /// </summary>
    private static float Clamp01(float value) { return value > 0 ? (value > 1 ? 1 : value) : 0; }

    /// <summary>
    /// Only fixed slots below Crew0 are styled this way.
    /// </summary>
    private static void Style(int slot, int window, float cap, float gap, float level)
    {
        FixedWindow[slot] = window;
        FixedCaps[slot] = cap;
        FixedGaps[slot] = gap;
        FixedLevels[slot] = level;
    }
}
