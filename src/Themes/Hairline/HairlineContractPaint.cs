using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// A row's tint and alpha.
/// </summary>
internal readonly struct HairlineRowLook
{
    internal HairlineRowLook(Color tint, float alpha)
    {
        Tint = tint;
        Alpha = alpha;
    }

    /// <summary>The row's solid glyph/text colour.</summary>
    internal readonly Color Tint;

    /// <summary>The row's alpha.</summary>
    internal readonly float Alpha;
}

/// <summary>
/// Paints the contract card's objective rows and header through the
/// injected canvas: rest looks from each row's check state, a short beat
/// when a rendered objective turns contained, and a header that turns to
/// the fault colour while any objective is enhanced. Only changes are
/// written.
/// </summary>
internal sealed class HairlineContractPaint : IHairlineCardPaint, IDisposable
{
    /// <summary>The beat's hold on the accent, seconds.</summary>
    internal const float BeatHoldSeconds = 0.3f;

    /// <summary>The beat's fade back to rest, seconds.</summary>
    internal const float BeatDimSeconds = 0.3f;

    /// <summary>Rows the animator paints: up to four objectives, then the
    /// optional side-mission row beneath them (index 4).</summary>
    internal const int RowCount = 5;

    /// <summary>
    /// Objectives past the fourth are never painted; slot 4 belongs to the side row.
    /// </summary>
    private const int ObjectiveCount = 4;

    /// <summary>The failure read's colour.</summary>
    internal static readonly Color Fault = new Color32(0xd0, 0x26, 0x1b, 0xff);

    private readonly IHairlineCardCanvas _canvas;
    private readonly Func<float> _clock;
    private readonly Row[] _rows = new Row[RowCount];
    private bool _headerWritten;
    private Color _tag;
    private Color _glyph;
    private bool _listening;
    private bool _disposed;

    internal HairlineContractPaint(IHairlineCardCanvas canvas, Func<float> clock)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Advance runs only while the canvas is listening, which Listen switches on and off.
        _canvas.Bind(Advance);
    }

    /// <summary>
    /// The rest look for a row's check state: a contained row reads at the
    /// dim ink's alpha, an enhanced row in the fault colour, anything else
    /// plain ink.
    /// </summary>
    internal static HairlineRowLook Rest(HudCheckState state)
    {
        switch (state)
        {
            case HudCheckState.Contained:
                // A contained row keeps the full ink rgb and borrows only the dim ink's alpha.
                return new HairlineRowLook(HairlineStyle.Ink, HairlineStyle.InkDim.a);
            case HudCheckState.Enhanced:
                return new HairlineRowLook(Fault, 1f);
            default:
                return new HairlineRowLook(HairlineStyle.Ink, 1f);
        }
    }

    /// <summary>The beat's look at <paramref name="seconds"/> since its
    /// objective entered the Contained state: accent held for
    /// <see cref="BeatHoldSeconds"/>, linear to rest over
    /// <see cref="BeatDimSeconds"/>.</summary>
    internal static HairlineRowLook Beat(float seconds)
    {
        if (seconds < BeatHoldSeconds)
        {
            return new HairlineRowLook(HairlineStyle.Accent, 1f);
        }

        // WriteRow calls this only before hold plus dim (0.6 s), so progress stays below 1. At
        // 0.45 s it is 0.5.
        float progress = (seconds - BeatHoldSeconds) / BeatDimSeconds;
        return new HairlineRowLook(
            Color.Lerp(HairlineStyle.Accent, HairlineStyle.Ink, progress),
            Mathf.Lerp(1f, HairlineStyle.InkDim.a, progress));
    }

    /// <summary>
    /// Redraws from a card state: writes only what changed since the last
    /// write, and holds one subscription while any beat is in flight.
    /// </summary>
    public void Paint(HudContractCardState state, bool rest)
    {
        if (_disposed)
        {
            return;
        }

        float now = _clock();
        // A null state paints every slot as unrendered.
        IReadOnlyList<HudCheckRow> objectives = state?.Objectives;
        bool anyFault = false;
        for (int i = 0; i < RowCount; i++)
        {
            HudCheckRow row;
            bool rendered;
            if (i < ObjectiveCount)
            {
                rendered = objectives != null && i < objectives.Count;
                row = rendered ? objectives[i] : default;
                // Only the four objective slots feed the header fault; the side row never does.
                anyFault |= row.State == HudCheckState.Enhanced;
            }
            else
            {
                rendered = state != null && state.HasSide;
                row = rendered ? state.Side : default;
            }

            ref Row entry = ref _rows[i];
            // A beat starts only when a row rendered on the previous paint changes from Normal to
            // Contained. A row that first appears already contained rests. Once begun, a beat
            // continues while the row stays contained, and rest cancels it.
            bool beating =
                !rest &&
                rendered &&
                row.State == HudCheckState.Contained &&
                (entry.Beating ||
                    (entry.Rendered && entry.State == HudCheckState.Normal));
            if (beating && !entry.Beating)
            {
                // The start time is set only when the beat begins, so repaints mid-beat do not
                // restart the timer.
                entry.StartedAt = now;
            }

            entry.Beating = beating;
            entry.Rendered = rendered;
            entry.State = row.State;
            // WriteRow may end the beat once it has run its course.
            WriteRow(i, ref entry, now);
        }

        WriteHeader(anyFault);
        // The listener is held only while some row is mid-beat.
        Listen(AnyBeating());
    }

    /// <summary>
    /// Hide-path redraw: every row back to its rest, listener off.
    /// </summary>
    public void Hide()
    {
        if (_disposed)
        {
            return;
        }

        float now = _clock();
        for (int i = 0; i < RowCount; i++)
        {
            ref Row entry = ref _rows[i];
            entry.Beating = false;
            // Clearing Rendered keeps a row that returns already contained from beating. Its State
            // is kept.
            entry.Rendered = false;
            WriteRow(i, ref entry, now);
        }

        Listen(false);
    }

    /// <summary>
    /// Settles every in-flight beat to its rest through one last write and
    /// releases the beat listener.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        float now = _clock();
        for (int i = 0; i < RowCount; i++)
        {
            // Only beating rows need a write; the others already show their rest look.
            if (_rows[i].Beating)
            {
                _rows[i].Beating = false;
                WriteRow(i, ref _rows[i], now);
            }
        }

        // The flag is set after the settling writes. From here on, Paint, Hide and Advance do
        // nothing.
        _disposed = true;
        Listen(false);
    }

    /// <summary>
    /// Advances every beating row to its clock-derived look, then settles
    /// itself off the listener once no beat remains.
    /// </summary>
    private void Advance()
    {
        if (_disposed)
        {
            // A tick that arrives after disposal still drops the listener.
            Listen(false);
            return;
        }

        float now = _clock();
        for (int i = 0; i < RowCount; i++)
        {
            if (_rows[i].Beating)
            {
                WriteRow(i, ref _rows[i], now);
            }
        }

        Listen(AnyBeating());
    }

    /// <summary>
    /// Writes a row only where its look changed since the last write.
    /// </summary>
    private void WriteRow(int index, ref Row row, float now)
    {
        HairlineRowLook look;
        float elapsed = now - row.StartedAt;
        // Past 0.6 s the beat ends here and the row falls back to its rest look.
        if (row.Beating && elapsed < BeatHoldSeconds + BeatDimSeconds)
        {
            look = Beat(elapsed);
        }
        else
        {
            row.Beating = false;
            look = Rest(row.State);
        }

        // Written is false until the first write, so the first look is always sent, even if it
        // equals the zeroed cache.
        if (row.Written && Same(row.Tint, look.Tint) && row.Alpha == look.Alpha)
        {
            return;
        }

        row.Written = true;
        row.Tint = look.Tint;
        row.Alpha = look.Alpha;
        _canvas.WriteRow(index, look.Tint, look.Alpha);
    }

    /// <summary>
    /// Writes the header tag and glyph as one pair: the fault colour with an
    /// ink glyph on a failure, ink with a black glyph otherwise.
    /// </summary>
    private void WriteHeader(bool failed)
    {
        Color tag = failed ? Fault : HairlineStyle.Ink;
        Color glyph = failed ? HairlineStyle.Ink : Color.black;
        // The header pair follows the same first-write rule.
        if (_headerWritten && Same(_tag, tag) && Same(_glyph, glyph))
        {
            return;
        }

        _headerWritten = true;
        _tag = tag;
        _glyph = glyph;
        _canvas.WriteHeader(tag, glyph);
    }

    /// <summary>
    /// True while any row is mid-beat.
    /// </summary>
    private bool AnyBeating()
    {
        for (int i = 0; i < RowCount; i++)
        {
            if (_rows[i].Beating)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Toggles the beat listener, idempotently.
    /// </summary>
    private void Listen(bool on)
    {
        // The toggle is idempotent, so the canvas sees only real on/off transitions.
        if (on == _listening)
        {
            return;
        }

        _listening = on;
        _canvas.ListenToBeat(on);
    }

    private static bool Same(Color a, Color b)
    {
        // The comparison is exact, so any difference in look causes a write.
        return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
    }

    private struct Row
    {
        /// <summary>The row was rendered on the last paint.</summary>
        internal bool Rendered;
        /// <summary>Last observed check state.</summary>
        internal HudCheckState State;
        /// <summary>A beat is in flight.</summary>
        internal bool Beating;
        /// <summary>The beat's timing origin, on the injected clock.</summary>
        internal float StartedAt;
        /// <summary>The row has been written at least once.</summary>
        internal bool Written;
        /// <summary>Last written solid-glyph colour.</summary>
        internal Color Tint;
        /// <summary>Last written glyph alpha.</summary>
        internal float Alpha;
    }
}
