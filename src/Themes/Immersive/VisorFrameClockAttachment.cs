/*
 * Draws the HUD clock (time text plus a sun or ship-leaving icon) and a compass strip of ticks,
 * heading letters and baseline rails, each in its own CanvasGroup so the two fade separately. The
 * public setters only store state until the base class reports Built; after that each setter
 * redraws just the parts that depend on what it changed. Clock placement feeds the strip's StartX,
 * the ship-leaving pulse bounds and the reported box, so PlaceClock runs whenever the time text's
 * width changes. ReportBox keeps the ink and light overlays matched to whatever is currently
 * drawn.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameHudMotionCue = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using IHudClockView = ZENRIRIXCompany.Experience.UITheme.IHudClockView;

namespace SYVADEX.Themes.Immersive;

internal sealed class VisorFrameClockAttachment : VisorFrameAttachment, IHudClockView, IVisorInkUser
{
    private const int LetterSlots = 3;
    /// <summary>
    /// Channel index passed to VisorHudLight.Pulse for the rising edge of the ship-leaving cue.
    /// </summary>
    private const int ShipLeavingChannel = 0;
    /// <summary>
    /// Padding added around the drawn box when it is handed to the light as a covered region.
    /// </summary>
    private const float RegionMargin = 8f;
    /// <summary>
    /// Padding around the clock bounds for the ship-leaving pulse.
    /// </summary>
    private const float PulseMargin = 3f;

    private VisorFrameInk _baselineGlow;
    private VisorFrameInk _glow;
    private VisorFrameInk _baselineInk;
    private VisorFrameInk _ink;
    private VisorFrameInk _timeGlow;
    private VisorFrameLabel _time;
    private VisorFrameSprite _icon;
    private VisorHudLight _light;
    private VisorInk _visorInk;
    private VisorFrameClock _clock;
    private bool _compassShown;
    private CanvasGroup _stripGroup;
    private CanvasGroup _clockGroup;
    private bool _stripShows;
    private bool _clockShows;
    private bool _shipLeaving;
    private HudCueEdge _leavingEdge;
    private VisorHudPulseGate _leavingGate;
    /// <summary>
    /// Heading, start X and shown state (-1 before any draw) from the last strip rebuild; DrawStrip
    /// compares against these to skip redundant rebuilds.
    /// </summary>
    private float _drawnHeading;
    private float _drawnStart;
    private int _drawnShown;
    private bool _timeBandShown;
    /// <summary>
    /// Scratch buffer that VisorFrameCompassModel.Marks fills on every strip rebuild.
    /// </summary>
    private readonly VisorFrameMark[] _marks = new VisorFrameMark[22];
    private readonly VisorFrameStrokes _baseline = new VisorFrameStrokes();
    private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
    private readonly VisorFrameStrokes _timeBand = new VisorFrameStrokes();

    /// <summary>
    /// Only three letter labels exist, so further letter marks in one rebuild still get ticks but
    /// no text.
    /// </summary>
    private readonly VisorFrameLabel[] _letters = new VisorFrameLabel[LetterSlots];

    private string _text = string.Empty;
    private float _heading = float.NaN;
    private bool _visible = true;
    private float _alpha = 1f;
    private float _compassAlpha = 1f;

    internal VisorFrameClockAttachment()
        : base("VisorFrameClock")
    {
    }

    public void SetVisible(bool animatorVisible)
    {
        _visible = animatorVisible;
        ShowClock();
        ApplyGroupAlpha();
    }

    public void SetAlpha(float alpha)
    {
        _alpha = alpha;
        ApplyGroupAlpha();
    }

    public void SetCompassAlpha(float alpha)
    {
        _compassAlpha = alpha;
        ApplyGroupAlpha();
    }

    public void SetTime(string text)
    {
        // A null text becomes empty, and the clock is re-laid out only when the label reports a
        // change, since PlaceClock also rebuilds the strip and the box.
        _text = text ?? string.Empty;
        if (Built && _time.SetText(_text))
            PlaceClock();
    }

    public void SetShipLeaving(bool shown)
    {
        _shipLeaving = shown;
        // The edge is stepped even before Build so it is already up to date once building happens;
        // a positive step is what counts as the cue starting.
        var started = _leavingEdge.Step(shown) > 0;
        if (!Built) return;

        DrawIcon();
        // The pulse fires only on the starting edge, and only while the clock is visible and a
        // light is attached.
        if (started && _visible && _light != null)
        {
            VisorFrameCompassModel.ClockBounds(in _clock, PulseMargin,
                out var left, out var top, out var right, out var bottom);
            _light.Pulse(this, ShipLeavingChannel, 0, left, top, right, bottom, ref _leavingGate);
        }
    }

    public void SetHeading(float uv)
    {
        // The whole heading update is timed under cost part 2.
        var cost = VisorFrameCost.Begin();

        VisorHudLight.Follow();
        // uv is a fraction of a full turn, so 0.25 becomes 90 degrees.
        _heading = VisorFrameCompassModel.HeadingOf(uv);
        if (Built)
        {
            FollowGlow();
            DrawIcon();
            DrawStrip();
        }

        VisorFrameCost.End(2, cost);
    }

    internal void SetCompassShown(bool shown)
    {
        // Repeating the current value does nothing, which avoids an alpha pass and a strip check.
        if (shown == _compassShown) return;
        _compassShown = shown;
        ApplyGroupAlpha();
        if (Built) DrawStrip();
    }

    public override float Play(GameHudMotionCue cue)
    {
        // Open and Return show the clock and Close hides it; any other cue leaves visibility as it
        // is, and every cue reports 0.
        if (cue == GameHudMotionCue.Open || cue == GameHudMotionCue.Return)
            SetVisible(true);
        else if (cue == GameHudMotionCue.Close)
            SetVisible(false);
        return 0f;
    }

    public override void UseLight(VisorHudLight light)
    {
        _light = light;
        if (!Built) return;

        // Ink, baseline and icon share the light's material, which is null when the light is
        // removed.
        var m = light != null ? light.GraphicMaterial : null;
        _baselineInk.material = m;
        _ink.material = m;
        _icon.material = m;
        _time.UseLight(light);
        for (var i = 0; i < LetterSlots; i++)
            _letters[i].UseLight(light);

        ReportBox();
    }

    // ---------------------------------------------------------------- build

    protected override void Build(RectTransform root)
    {
        var font = Font();

        var strip = Hairline.HairlineChrome.CreateRect(root, "Strip");
        var clockRect = Hairline.HairlineChrome.CreateRect(root, "Clock");
        _stripGroup = strip.gameObject.AddComponent<CanvasGroup>();
        _clockGroup = clockRect.gameObject.AddComponent<CanvasGroup>();

        _baselineGlow = VisorFrameInk.Create(strip, "BaselineGlow", _baseline, true);
        _glow = VisorFrameInk.Create(strip, "Glow", _strokes, true);
        _baselineInk = VisorFrameInk.Create(strip, "BaselineInk", _baseline, false);
        _ink = VisorFrameInk.Create(strip, "Ink", _strokes, false);
        // All four strip inks, and the time glow below, are charged to cost part 3.
        _baselineGlow.CostPart = _glow.CostPart = _baselineInk.CostPart = _ink.CostPart = 3;
        _timeGlow = VisorFrameInk.Create(clockRect, "TimeGlow", _timeBand, true);
        _timeGlow.CostPart = 3;
        _icon = VisorFrameSprite.Create(clockRect, "Icon", true, false);
        _icon.color = VisorFrameInk.ColourAt(ImmersiveStyle.Frame, 0.92f);

        for (var i = 0; i < LetterSlots; i++)
        {
            _letters[i] = new VisorFrameLabel(strip, "Letter", font, 21f, 1f,
                TextAlignmentOptions.Baseline, ImmersiveStyle.Frame, false, 0f, true);
            // Letters start hidden; DrawStrip shows only the ones it fills.
            _letters[i].Show(false);
        }

        _time = new VisorFrameLabel(clockRect, "Time", font, 23f, 0.92f,
            TextAlignmentOptions.BaselineRight, ImmersiveStyle.Frame, false, 0f, true);
        _time.SetText(_text);
        // Marks the band as drawn so that ShowClock redraws it when the label starts out hidden.
        _timeBandShown = true;

        // NaN and -1 never match the cache, so the first DrawStrip always rebuilds, including the
        // baseline.
        _drawnHeading = _drawnStart = float.NaN;
        _drawnShown = -1;
        PlaceClock();
        DrawIcon();
        ShowClock();
        ApplyGroupAlpha();
    }

    private void PlaceClock()
    {
        var width = _time.Measure();
        _clock = VisorFrameLayout.PlaceClock(width);

        // Right-aligned at the clock's right edge with the baseline one font size (23) below
        // TextTop, tilted by the clock's slope.
        _time.Place(_clock.Right, _clock.TextTop + 23f, _clock.Slope, -width / 2f, 0f);
        _icon.Place(_clock.SunX, _clock.SunY);

        DrawTimeBand();
        DrawStrip();
        ReportBox();
    }

    private void DrawTimeBand()
    {
        _timeBand.Clear();
        _time.AddBand(_timeBand);
        _timeGlow.SetVerticesDirty();
    }

    private void DrawIcon()
    {
        var manager = HUDManager.Instance;
        Sprite sprite = null;
        if (manager != null)
        {
            var leaving = manager.shipLeavingEarlyIcon;
            var clock = manager.clockIcon;
            // Uses the ship-leaving sprite while that cue is on and the sprite exists, otherwise
            // the clock sprite, otherwise none; the icon is counter-rotated by the slope.
            sprite = _shipLeaving && leaving != null && leaving.sprite != null
                ? leaving.sprite
                : clock != null ? clock.sprite : null;
        }

        _icon.Set(sprite, VisorFrameCompassModel.SunBox, -_clock.Slope);
    }

    private void ShowClock()
    {
        if (!Built) return;
        _time.Show(_visible);

        var showIcon = _visible;
        if (_icon.enabled != showIcon) _icon.enabled = showIcon;
        // The time band is rebuilt only when visibility actually flips.
        if (_timeBandShown != _visible)
        {
            _timeBandShown = _visible;
            DrawTimeBand();
        }
    }

    private void ApplyGroupAlpha()
    {
        var stripAlpha = VisorFrameCompassModel.StripAlpha(_compassShown, _compassAlpha);
        var clockAlpha = VisorFrameCompassModel.ClockAlpha(_visible, _alpha);
        // The group carries whichever is shown at all, and each part carries its own alpha over the
        // group's.
        var group = VisorFrameCompassModel.GroupAlpha(_visible, _alpha, stripAlpha);
        // Compares against the previous pass so ReportBox runs only when a part starts or stops
        // showing.
        var changed = (stripAlpha > 0f) != _stripShows || (clockAlpha > 0f) != _clockShows;
        _stripShows = stripAlpha > 0f;
        _clockShows = clockAlpha > 0f;

        SetGroupAlpha(group);
        if (Built)
        {
            // Each part gets its alpha divided by the group's; with strip 0.5 and clock 1 the
            // group is 1, the strip 0.5 and the clock 1, and each product equals that part's own
            // alpha.
            SetPartAlpha(_stripGroup, VisorFrameCompassModel.Share(stripAlpha, group));
            SetPartAlpha(_clockGroup, VisorFrameCompassModel.Share(clockAlpha, group));
        }

        if (changed) ReportBox();
    }

    private static void SetPartAlpha(CanvasGroup group, float alpha)
    {
        if (group.alpha != alpha) group.alpha = alpha;
    }

    private void DrawStrip()
    {
        var shown = _compassShown ? 1 : 0;
        var shownChanged = shown != _drawnShown;
        // Skips the rebuild when the shown state and start X match the last draw and either the
        // compass is hidden or the heading is unchanged.
        if (!shownChanged && _clock.StartX == _drawnStart &&
            (!_compassShown || _heading == _drawnHeading))
            return;
        _drawnShown = shown;
        _drawnStart = _clock.StartX;
        _drawnHeading = _heading;
        VisorFrameCost.StripRebuilt();

        // The baseline belongs to the shown state, not the heading.
        if (shownChanged) DrawBaseline();

        _strokes.Clear();
        // Returns 0 when the compass is hidden, which leaves the strokes empty.
        var markCount = VisorFrameCompassModel.Marks(_compassShown, _heading, _clock.StartX, _marks);

        var letter = 0;
        for (var i = 0; i < markCount; i++)
        {
            var mark = _marks[i];
            var minor = mark.Kind == VisorFrameMarkKind.Minor;
            // Minor ticks are 6 tall at 0.72 opacity and the others are 11 tall at 0.8, both
            // scaled by the mark's fade.
            _strokes.AddTick(mark.X, mark.BaseY,
                minor ? 6f : 11f,
                (minor ? 0.72f : 0.8f) * mark.Fade,
                4.2f, ImmersiveStyle.Frame);

            // Letter labels are filled in mark order, so once the three slots are used, later
            // letter marks get a tick only.
            if (mark.Kind == VisorFrameMarkKind.Letter && letter < LetterSlots)
            {
                var label = _letters[letter++];
                label.SetText(VisorFrameLayout.LetterOf(mark.Heading));
                label.SetLevel(1f * mark.Fade);
                label.Place(mark.X,
                    mark.BaseY + 16f + 21f,
                    mark.Slope, 0f, 0f);
                label.Show(true);
                label.AddBand(_strokes);
            }
        }

        // Hides any slots not used in this rebuild so letters from an earlier heading do not stay
        // on screen.
        for (; letter < LetterSlots; letter++) _letters[letter].Show(false);

        _glow.SetVerticesDirty();
        _ink.SetVerticesDirty();
    }

    private void DrawBaseline()
    {
        _baseline.Clear();
        if (_compassShown)
        {
            // Main rail on the compass baseline at full level and width 4.2; the second rail runs
            // 45.845 lower at 55 percent level and width 2.31.
            DrawRail(0f, 1f, 4.2f);
            DrawRail(45.845f, 0.55f, 2.31f);

            // 1280 is the midpoint of the 653 to 1907 rail span.
            var mid = 1280f;
            var vertex = VisorFrameLayout.CompassBaseY(mid) + 45.845f;
            var shoulder = vertex + 0.5f;
            // The tip sits 7.75 above the lower rail and the shoulders sit 7.25 to either side,
            // just below it, which makes a filled and outlined caret pointing up at the centre.
            var drop = vertex - 7.75f;
            var half = 7.25f;

            _baseline.BeginFill(VisorFrameInk.ColourAt(ImmersiveStyle.Frame, 1f),
                true);
            _baseline.FillColumn(mid - half, shoulder, shoulder);
            _baseline.FillColumn(mid, drop, shoulder);
            _baseline.FillColumn(mid + half, shoulder, shoulder);
            _baseline.EndFill();
            _baseline.Begin();
            _baseline.Point(mid - half, shoulder, 1f);
            _baseline.Point(mid, drop, 1f);
            _baseline.Point(mid + half, shoulder, 1f);
            _baseline.End(1f, true, ImmersiveStyle.Frame, 0f, true);
        }

        _baselineGlow.SetVerticesDirty();
        _baselineInk.SetVerticesDirty();
    }

    private void DrawRail(float gap, float share, float width)
    {
        var margin = 50.16f;
        // With a 50.16 margin the inner anchors are 703.16 and 1856.84, and rim samples are kept
        // only strictly between them so the points stay in order.
        var packLeft = 653f + margin;
        var packRight = 1907f - margin;

        _baseline.Begin();

        void Point(float x) => RailPoint(x, gap, share);

        Point(653f);
        Point(packLeft);
        for (var i = 0; i < 64; i++)
        {
            var x = VisorFrameRim.SampleX(i);
            if (x > packLeft && x < packRight) Point(x);
        }

        Point(packRight);
        Point(1907f);
        _baseline.End(width, false, ImmersiveStyle.Frame, 0f, true);
    }

    private void RailPoint(float x, float gap, float share)
    {
        // Each point follows the baseline curve offset by gap, and its level is the strip level at
        // x scaled by share.
        _baseline.Point(x, VisorFrameLayout.CompassBaseY(x) + gap,
            VisorFrameLayout.StripLevel(x) * share);
    }

    private void FollowGlow()
    {
        var glow = VisorHudLight.Glow;
        var cap = VisorHudLight.GlowCap;
        // Each ink is marked dirty only when SetGlow reports that its glow changed.
        if (_baselineGlow.SetGlow(glow, cap)) _baselineGlow.SetVerticesDirty();
        if (_glow.SetGlow(glow, cap)) _glow.SetVerticesDirty();
        if (_timeGlow.SetGlow(glow, cap)) _timeGlow.SetVerticesDirty();
    }

    private void ReportBox()
    {
        if (!Built)
        {
            _visorInk?.Clear(this);
            return;
        }

        // Reports only while the attachment shows and at least one part has positive alpha;
        // otherwise both overlays are cleared.
        if (Shows && VisorFrameCompassModel.DrawnBounds(_stripShows, _clockShows, in _clock, 0f,
                out var left, out var top, out var right, out var bottom))
        {
            _visorInk?.Report(this, left, top, right, bottom);
            // The light's covered region is the ink box widened by RegionMargin on every side.
            _light?.Cover(this,
                left - RegionMargin, top - RegionMargin,
                right + RegionMargin, bottom + RegionMargin,
                VisorHudScanLook.TopLine, false);
        }
        else
        {
            _visorInk?.Clear(this);
            _light?.Uncover(this);
        }
    }

    public void UseInk(VisorInk ink)
    {
        // Switching to another ink first clears this attachment's box from the old one so it does
        // not keep a stale region.
        if (!ReferenceEquals(ink, _visorInk)) _visorInk?.Clear(this);
        _visorInk = ink;
        ReportBox();
    }

    protected override void ShowsChanged() { ReportBox(); }
}
