/*
 * Projects one round-end panel (Report, Fines or Xp) from a bound source's current state into a
 * private view, then hands that view to the page model. Bind subscribes to the source's Changed
 * event, and on Report also to Beat, then replays. Replay runs the per-panel setters with flushing
 * suppressed and ends with one Flush, so the model sees a single update per replay. Public setters
 * flush immediately when called on their own. Reveal beats pass to the model only for Report, and
 * mid-reveal beats only while the model is revealing.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// Owns one round-end page's binding projection.
internal sealed class VisorRoundEndPageFeed {
    private readonly VisorRoundEndPageModel _model;
    private readonly HudRoundEndPanel _panel;
    private readonly Func<int> _localSlot;
    private readonly Func<int, string> _stockNotes;
    private readonly Action _onChanged;
    private readonly Action<HudRoundEndBeat, int, string> _onBeat;
    private readonly HudRoundEndState _view = new();
    /// <summary>
    /// Per-row caches sized to the 50-row cap that SetRowCount enforces; int.MinValue marks a row
    /// with no recorded slot.
    /// </summary>
    private readonly int[] _rowSlots = new int[50];
    private readonly string[] _sourceNotes = new string[50];
    private readonly string[] _seenNotes = new string[50];
    private HudRoundEndFooterCell[] _cells = new HudRoundEndFooterCell[8];
    private IHudRoundEndSource? _source;
    private bool _replaying;

    internal VisorRoundEndPageFeed(VisorRoundEndPageModel model, HudRoundEndPanel panel,
        Func<int> localSlot = null, Func<int, string> stockNotes = null) {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _panel = panel;
        _localSlot = localSlot;
        _stockNotes = stockNotes;
        // Stored once so Unbind removes the same delegate instances that Bind added.
        _onChanged = Replay;
        _onBeat = PassBeat;
        Array.Fill(_rowSlots, int.MinValue);
    }

    internal HudRoundEndPanel Panel => _panel;
    internal IHudRoundEndSource? Source => _source;

    /// <summary>
    /// A stock page already showing arms late; otherwise a live report arms normally; with neither,
    /// nothing is armed.
    /// </summary>
    internal void Attached(bool stockShows, bool reportLive) {
        if (stockShows) _model.Arm(_panel, late: true);
        else if (reportLive) _model.Arm(_panel, late: false);
    }

    internal void Play(HudMotionCue cue) {
        if (cue == HudMotionCue.Arrived) {
            _model.Arm(_panel, late: false);
        }
    }

    internal void Bind(IHudRoundEndSource? source) {
        Unbind();
        _source = source;
        if (source != null) {
            source.Changed += _onChanged;
            if (_panel == HudRoundEndPanel.Report) source.Beat += _onBeat;
        }
        // A source that is no longer revealing cannot send RevealComplete, so a reveal the model
        // still runs is closed here before replaying.
        if (_panel == HudRoundEndPanel.Report && _model.Revealing &&
            source?.Current?.Revealing != true) {
            EndReveal();
        }
        Replay();
    }

    internal void Detach() {
        Unbind();
        _model.Detach(_panel);
    }

    /// <summary>
    /// Clearing the note caches makes the next replay treat every row as new, so each row takes its
    /// source note again.
    /// </summary>
    internal void Restart(bool armed) {
        if (armed) _model.Arm(_panel, late: false);
        Array.Fill(_rowSlots, int.MinValue);
        Array.Clear(_sourceNotes, 0, _sourceNotes.Length);
        Array.Clear(_seenNotes, 0, _seenNotes.Length);
        Replay();
    }

    internal void Replay() {
        HudRoundEndState state = _source?.Current;
        _replaying = true;
        switch (_panel) {
            case HudRoundEndPanel.Report:
                ReplayReport(state);
                break;
            case HudRoundEndPanel.Fines:
                SetFines(state?.FinesTitle, state?.FinesLine, state?.FinesTotal);
                break;
            case HudRoundEndPanel.Xp:
                SetXpRank(state?.RankLabel, state?.RankValue, state?.RankPromoted == true);
                // A NaN fill becomes 0 here because SetXpFill ignores NaN and would leave the
                // previous fill in place.
                SetXpFill(state != null && !float.IsNaN(state.RankFill) ? state.RankFill : 0f);
                SetXpDetail(state?.RankGain ?? 0, state?.RankNext, state?.RankRemaining ?? -1);
                SetXpLevel(state?.RankLevel ?? -1, state?.RankLevelXp ?? -1,
                    state?.RankLevelSpan ?? 0);
                break;
        }
        _replaying = false;
        Flush();
    }

    /// Copies changed stock notes onto the projected rows by slot.
    internal void MirrorNotes() {
        // Only rows whose slot NotesFor recorded (non-negative) are checked; an unrecorded row
        // keeps int.MinValue and is skipped.
        if (_panel != HudRoundEndPanel.Report || _stockNotes == null) return;
        int rows = _view.RowCount;
        IReadOnlyList<HudRoundEndRow> live = _view.Rows;
        for (int i = 0; i < rows; i++) {
            int slot = _rowSlots[i];
            if (slot < 0) continue;
            string notes = _stockNotes(slot);
            // Reference comparison against the snapshot from NotesFor means a note pushed only
            // when the stock text object changes, not on every call.
            if (notes != null && !ReferenceEquals(notes, _seenNotes[i])) {
                _seenNotes[i] = notes;
                live[i].Notes = notes;
                _model.SetRowNotes(i, notes);
            }
        }
    }

    internal void PassBeat(HudRoundEndBeat beat, int slot, string text) {
        switch (beat) {
            case HudRoundEndBeat.RewardedReveal: BeginReveal(); break;
            case HudRoundEndBeat.LeftReveal: RevealCell(slot); break;
            case HudRoundEndBeat.LeftValue: SetCellValue(slot, text); break;
            case HudRoundEndBeat.RevealComplete: EndReveal(); break;
        }
    }

    internal void SetTitle(string text) { _view.Title = text; Flush(); }
    internal void SetOutcome(string text, bool success) {
        _view.Outcome = text; _view.OutcomeSuccess = success; Flush();
    }

    internal void SetRowCount(int count) {
        // Clamped to 0..50 to match the fixed per-row arrays, e.g. 73 becomes 50 and -2 becomes 0.
        count = count < 0 ? 0 : count > 50 ? 50 : count;
        _view.EnsureRows(count); _view.RowCount = count; Flush();
    }

    internal void SetRow(int index, string name, string notes) {
        // The unsigned cast rejects negative indexes as well as those at or beyond RowCount.
        if ((uint)index >= (uint)_view.RowCount) return;
        HudRoundEndRow live = _view.Rows[index];
        HudRoundEndRow source = SourceRow(index);
        // Slot and state name come from the bound source's row at the same index, or -1 and null
        // when there is none.
        live.Slot = source?.Slot ?? -1; live.StateName = source?.StateName;
        live.Name = name; live.Notes = notes; Flush();
    }

    internal void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells) {
        int grade = -1;
        // Scanning from the end finds the last grade cell, e.g. cells [A, G1, B, G2] with G1 and
        // G2 grades give grade = 3.
        for (int i = cells.Length - 1; i >= 0; i--) {
            if (cells[i].IsGrade) { grade = i; break; }
        }

        List<HudRoundEndFooterCell> live = _view.FooterCells;
        live.Clear();
        for (int i = 0; i < cells.Length; i++) {
            HudRoundEndFooterCell cell = cells[i];
            // Only the last grade cell becomes the Report GRADE slot.
            if (i != grade) live.Add(cell.IsGrade ? new HudRoundEndFooterCell(
                cell.Label, cell.Value, cell.Qualifier, false) : cell);
        }
        _view.Grade = null;
        // With the example above, the live list is [A, G1 as non-grade, B] and G2's value becomes
        // the grade override.
        _view.GradeOverride = grade >= 0 ? cells[grade].Value : null;
        Flush();
    }

    /// <summary>
    /// Sets the flag without flushing; the change reaches the model with the next flush, such as
    /// the one that ends Replay.
    /// </summary>
    internal void SetAllDead(bool shown) => _view.AllDead = shown;

    internal void SetFines(string title, string line, string total) {
        _view.FinesTitle = title; _view.FinesLine = line; _view.FinesTotal = total; Flush();
    }

    internal void SetXpRank(string rank, string value, bool promoted) {
        _view.RankLabel = rank; _view.RankValue = value; _view.RankPromoted = promoted; Flush();
    }

    internal void SetXpFill(float fill) {
        if (float.IsNaN(fill)) return;
        // Out-of-range fills are clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0.
        _view.RankFill = fill < 0f ? 0f : fill > 1f ? 1f : fill; Flush();
    }

    internal void SetXpDetail(int gain, string next, int remaining) {
        _view.RankGain = gain; _view.RankNext = next; _view.RankRemaining = remaining; Flush();
    }

    internal void SetXpLevel(int level, int levelXp, int levelSpan) {
        _view.RankLevel = level; _view.RankLevelXp = levelXp; _view.RankLevelSpan = levelSpan;
        Flush();
    }

    internal void BeginReveal() {
        if (_panel == HudRoundEndPanel.Report) _model.Beat(HudRoundEndBeat.RewardedReveal, -1, null);
    }

    internal void RevealCell(int slot) {
        if (Follows()) _model.Beat(HudRoundEndBeat.LeftReveal, slot, null);
    }

    internal void SetCellValue(int slot, string value) {
        // A null value is sent as an empty string.
        if (Follows()) _model.Beat(HudRoundEndBeat.LeftValue, slot, value ?? string.Empty);
    }

    internal void EndReveal() {
        if (_panel == HudRoundEndPanel.Report) _model.Beat(HudRoundEndBeat.RevealComplete, -1, null);
    }

    private void ReplayReport(HudRoundEndState state) {
        // The local slot is read on every replay, so the model always gets its current value.
        if (_localSlot != null) _model.SetLocalSlot(_localSlot());
        SetTitle(state?.Title);
        SetOutcome(state?.Outcome, state?.OutcomeSuccess == true);
        int rows = state != null ? Math.Min(state.RowCount, 50) : 0;
        SetRowCount(rows);
        for (int i = 0; i < rows; i++) {
            HudRoundEndRow source = state.Rows[i];
            SetRow(i, source.Name, NotesFor(i, source));
        }

        int count = state?.FooterCells.Count ?? 0;
        string grade = state?.EffectiveGrade;
        // One extra entry is reserved when a grade exists, for the GRADE cell added after the
        // footer cells.
        int required = count + (grade != null ? 1 : 0);
        if (_cells.Length < required) {
            // The buffer grows to at least double its size, e.g. 8 entries needing 9 become 16;
            // the span below limits use to the required entries.
            _cells = new HudRoundEndFooterCell[Math.Max(required, _cells.Length * 2)];
        }
        for (int i = 0; i < count; i++) {
            HudRoundEndFooterCell cell = state.FooterCells[i];
            // Source cells are copied as non-grade so that only the appended GRADE cell can become
            // the grade slot.
            _cells[i] = new HudRoundEndFooterCell(cell.Label, cell.Value, cell.Qualifier, false);
        }
        if (grade != null) _cells[count] = new HudRoundEndFooterCell("GRADE", grade, null, true);
        SetFooterCells(_cells.AsSpan(0, required));
        SetAllDead(state?.AllDead == true);
    }

    /// Keeps the projected note while the row's slot and source note are unchanged.
    private string NotesFor(int index, HudRoundEndRow row) {
        string sourceNote = row.Notes;
        // Both the slot and the source note object must match what was recorded for this row.
        if (row.Slot == _rowSlots[index] && ReferenceEquals(sourceNote, _sourceNotes[index])) {
            return _view.Rows[index].Notes; // Preserve a native note tween.
        }
        _rowSlots[index] = row.Slot;
        _sourceNotes[index] = sourceNote;
        // Snapshots the current stock note so MirrorNotes pushes only later changes to it.
        _seenNotes[index] = _stockNotes != null && row.Slot >= 0 ? _stockNotes(row.Slot) : null;
        return sourceNote;
    }

    private HudRoundEndRow SourceRow(int index) {
        HudRoundEndState state = _source?.Current;
        return state != null && (uint)index < (uint)state.RowCount ? state.Rows[index] : null;
    }

    private void Flush() {
        // During Replay each setter's flush is skipped; Replay flushes once at the end.
        if (_replaying) return;
        switch (_panel) {
            case HudRoundEndPanel.Report: _model.SetReport(_view); break;
            case HudRoundEndPanel.Fines: _model.SetFines(_view); break;
            case HudRoundEndPanel.Xp: _model.SetXp(_view); break;
        }
    }

    /// <summary>
    /// Left-side reveal beats are forwarded only for Report while the model reports a reveal in
    /// progress.
    /// </summary>
    private bool Follows() => _panel == HudRoundEndPanel.Report && _model.Revealing;

    private void Unbind() {
        if (_source != null) {
            _source.Changed -= _onChanged;
            _source.Beat -= _onBeat;
        }
        _source = null;
    }
}
