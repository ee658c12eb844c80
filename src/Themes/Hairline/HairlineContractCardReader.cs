/*
 * Wraps a contract card attachment that must also be an IHudContractCardView and feeds it from a
 * bound contract source instead of direct calls. Binding subscribes to the source's Changed event.
 * Each bind or change reads the source's current state, replays it through the inner view's
 * setters and hands it to the optional paint. The card and the view's belt dock are offered to the
 * dock registry at construction and on each refresh. Dispose unwinds the subscription, dock, lift,
 * paint and inner attachment in that order.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Reads the contract card's state from its source and replays it through the inner card view.
/// </summary>
internal sealed class HairlineContractCardReader : HudSurfaceAttachment, IHudContractCardView
{
    private const string SetterRefused =
        "Hairline's contract card reads its data from the slot's IHudContractCardSource.";

    private const int ObjectiveRows = 4;

    private readonly HudSurfaceAttachment _inner;
    private readonly IHudContractCardView _view;
    private readonly Transform _card;
    private readonly HairlineBeltDockRegistry<Transform> _docks;
    private readonly IHairlineCardLift? _lift;
    private readonly IHairlineCardPaint? _paint;
    private readonly Func<string?, Sprite?>? _sprites;
    private IHudContractCardSource? _source;
    private string? _iconName;
    private Sprite? _icon;
    private bool _disposed;

    internal HairlineContractCardReader(HudSurfaceAttachment inner, Transform card,
        HairlineBeltDockRegistry<Transform> docks, IHairlineCardLift? lift,
        Func<string?, Sprite?>? sprites, IHairlineCardPaint? paint = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _view = inner as IHudContractCardView
            ?? throw new ArgumentException("The contract card attachment must be an IHudContractCardView.", nameof(inner));
        _card = card;
        _docks = docks ?? throw new ArgumentNullException(nameof(docks));
        _lift = lift;
        _sprites = sprites;
        _paint = paint;
        // Offer ignores a null dock and a repeat of the same dock; otherwise, belts already joined
        // for this card dock into it now.
        _docks.Offer(_card, _view.BeltDock);
    }

    public override float Play(HudMotionCue cue)
    {
        if (_disposed) return 0f;
        if (cue == HudMotionCue.Hide)
        {
            // Hide only stops the paint; every other cue passes through unchanged.
            _paint?.Hide();
            // Hide never reaches the inner attachment; the reader reports 0 for it.
            return 0f;
        }

        return _inner.Play(cue);
    }

    public override void Refresh()
    {
        if (_disposed) return;
        _inner.Refresh();
        // Runs after the inner refresh, so the lift's tracked values are written last; the
        // re-offer then moves belts if the view's dock changed and does nothing if it didn't.
        _lift?.Reapply();
        _docks.Offer(_card, _view.BeltDock);
    }

    public override void BindSource(IHudSurfaceSource? source)
    {
        if (_disposed) return;
        // A source that isn't a contract source binds as null, which unhooks the old one.
        IHudContractCardSource? typed = source as IHudContractCardSource;
        // Resubscribing only on a real change keeps one handler per source; the read below still
        // runs on every bind.
        if (!ReferenceEquals(typed, _source))
        {
            if (_source != null) _source.Changed -= OnSourceChanged;
            _source = typed;
            if (_source != null) _source.Changed += OnSourceChanged;
        }

        _inner.BindSource(source);
        // Binding reads with rest set, while change events read without it.
        Read(rest: true);
    }

    public override void Dispose()
    {
        if (_disposed) return;
        // The flag is set first; every public member checks it, so calls during or after teardown
        // do nothing.
        _disposed = true;

        _iconName = null;
        _icon = null;
        if (_source != null)
        {
            _source.Changed -= OnSourceChanged;
            _source = null;
        }

        // Nested finally blocks let each later step run even when an earlier one throws.
        try { _docks.Withdraw(_card); }
        finally
        {
            try { _lift?.Release(); }
            finally
            {
                try { _paint?.Dispose(); }
                finally { _inner.Dispose(); }
            }
        }
    }

    /// <summary>
    /// After disposal these report no dock, zero height and a height that is not provisional.
    /// </summary>
    public RectTransform? BeltDock => _disposed ? null : _view.BeltDock;
    public float PreferredHeight => _disposed ? 0f : _view.PreferredHeight;
    public bool HeightIsProvisional => !_disposed && _view.HeightIsProvisional;

    public void PlayIntro() => Play(HudMotionCue.Intro);
    public void PlayHide() => Play(HudMotionCue.Hide);

    // The card's data comes from the source, so the view's setters refuse.
    void IHudContractCardView.SetTitle(string? text, Sprite? icon) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetObjective(int index, string? text, HudCheckState state, bool active) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetSide(string? text, HudCheckState state, bool active) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetSideVisibleCharacters(int count) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetFault(string? text, bool active) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetResult(string? text, bool active) => throw new NotSupportedException(SetterRefused);
    void IHudContractCardView.SetBeltShown(bool shown) => throw new NotSupportedException(SetterRefused);

    private void OnSourceChanged() => Read(rest: false);

    private void Read(bool rest)
    {
        if (_disposed) return;
        HudContractCardState? state = _source?.Current;
        // Replays into the inner view, not this reader, whose own setters throw.
        Replay(_view, state, NamedIcon(state?.IconName));
        _paint?.Paint(state, rest);
    }

    // Resolves a named icon only when the name changes.
    private Sprite? NamedIcon(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Ordinal cache: the sprite lookup runs only when the name differs, so a null result is
        // also kept until the name changes; an empty name returns null and leaves the cache alone.
        if (!string.Equals(name, _iconName, StringComparison.Ordinal))
        {
            _iconName = name;
            _icon = _sprites?.Invoke(name);
        }

        return _icon;
    }

    /// <summary>
    /// Replays a state through the view's setters.
    /// </summary>
    internal static void Replay(IHudContractCardView view, HudContractCardState? state, Sprite? namedIcon)
    {
        // A null state replays as the shared empty state.
        if (state == null) state = Empty;
        // An icon carried by the state wins over the named one.
        view.SetTitle(state.Title, state.Icon != null ? state.Icon : namedIcon);
        IReadOnlyList<HudCheckRow> objectives = state.Objectives;
        // There are always four objective calls: with two objectives, rows 0 and 1 are shown and
        // rows 2 and 3 get default text and state with active false; objectives past four are
        // ignored.
        for (int i = 0; i < ObjectiveRows; i++)
        {
            bool shown = i < objectives.Count;
            HudCheckRow row = shown ? objectives[i] : default;
            view.SetObjective(i, row.Text, row.State, shown);
        }

        HudCheckRow side = state.HasSide ? state.Side : default;
        view.SetSide(side.Text, side.State, active: state.HasSide);
        view.SetSideVisibleCharacters(state.SideVisibleCharacters);
        view.SetFault(state.Fault, !string.IsNullOrEmpty(state.Fault));
        view.SetResult(state.Result, !string.IsNullOrEmpty(state.Result));
        // The belt counts as shown whenever the state carries non-empty belt text.
        view.SetBeltShown(!string.IsNullOrEmpty(state.BeltText));
    }

    private static readonly HudContractCardState Empty = new HudContractCardState();
}
