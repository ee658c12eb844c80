/*
 * Drives a moon card that types itself out after a Target cue and fades out over a quarter second
 * after an Untarget cue. The text setters feed VisorMoonCardModel. Once the card is drawn, any
 * change rebuilds the per-piece prefix tables (Prepare) and places the labels again (Lay). Build
 * or Show creates two rects, each with its own Canvas: Lines holds the globe, leader and bolt, and
 * Print holds twelve labels and the caret. Each frame SetLayerAlpha fades the group and calls Step
 * with the time since Show, until printing has ended. EndCard destroys the objects and drops the
 * copied mesh parts, so the next showing copies them again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Component = UnityEngine.Component;
using Behaviour = UnityEngine.Behaviour;
using Color32 = UnityEngine.Color32;
using Color = UnityEngine.Color;
using HudMotionCue = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using HudSurfaceAttachment = ZENRIRIXCompany.Experience.UITheme.HudSurfaceAttachment;
using IHudPlanetCardView = ZENRIRIXCompany.Experience.UITheme.IHudPlanetCardView;

namespace SYVADEX.Themes.Immersive;

/// <summary>LoadingScreenPresenter's moon card, inside the visor'd ship
/// plane. Nothing stock sits under it. Globe, rim, leader and weather bolt
/// are one mesh each; the lines stand still while the characters print on:
/// the leader's dots are a fill that grows, the globe turns under its fixed
/// rim, and the caret is a mesh of its own at the printed text's end.</summary>
internal sealed class VisorFramePlanetCardAttachment
    : VisorFrameAttachment, IHudPlanetCardView, IVisorMoonCardView, IVisorInkUser
{
    /// <summary>
    /// Part name given to the leader's copy in CopyParts.
    /// </summary>
    private const string LeaderFill = "moon-card-leader-fill";
    private const VisorMoonCardPiece RulerPiece = VisorMoonCardPiece.Number;
    /// <summary>
    /// The card's box (left, top, right, bottom), handed to the light's cover and to the visor
    /// ink's report.
    /// </summary>
    private const float CardL = 40f;
    private const float CardT = 470f;
    private const float CardR = 1270f;
    private const float CardB = 891f;

    private RectTransform _root;
    private VisorHudLight _light;
    private VisorInk _visorInk;
    private bool _showing;
    private float _shownAt;
    /// <summary>
    /// NaN while the card is not fading out; set once by the Untarget cue and cleared again by Show
    /// and EndCard.
    /// </summary>
    private float _hiddenAt = float.NaN;
    /// <summary>
    /// Typing ticks. Show resets them. Step calls Step on them with an audibility check only while
    /// printing; BuildCard and the later frames call Follow to match the printed count.
    /// </summary>
    private readonly VisorTypingTicks _ticks = new VisorTypingTicks(false);

    private VisorMeshPart _globePart;
    private VisorMeshPart _rimPart;
    private VisorMeshGroup _leaderGroup;
    private VisorMeshGroup _boltGroup;
    private VisorMeshGroup _caretGroup;
    /// <summary>
    /// The bolt's and caret's own part levels, put back whenever each is shown; a level of zero
    /// hides them.
    /// </summary>
    private float _boltLevel;
    private float _caretLevel;
    /// <summary>
    /// Vertical extent of the caret mesh, used to stretch the caret to the height the model asks
    /// for.
    /// </summary>
    private VisorFrameBounds _caretInk;

    private RectTransform _lines;
    private RectTransform _print;
    private VisorFrameGlobeMount _globe;
    private VisorFrameMeshPair _leader;
    private VisorFrameMeshPair _bolt;
    private VisorFrameMeshPair _caret;
    /// <summary>
    /// Advance per cap at the number's cap height, measured on each build and passed to the model
    /// for X positions.
    /// </summary>
    private float _advancePerCap;
    /// <summary>
    /// Last printed count Step acted on; -1 forces the next Step to repaint the labels and the
    /// bolt.
    /// </summary>
    private int _printed;
    /// <summary>
    /// True once Step has run at or past PrintEnd; SetLayerAlpha stops stepping then, until Lay
    /// clears it.
    /// </summary>
    private bool _settled;

    private readonly VisorMoonCardModel _model = new VisorMoonCardModel();
    /// <summary>
    /// These three arrays are indexed by VisorMoonCardPiece value, since every loop casts its index
    /// to a piece: the labels, each piece's prefix table, and how many characters each piece
    /// currently shows (-1 when unknown).
    /// </summary>
    private readonly VisorFrameLabel[] _labels = new VisorFrameLabel[12];
    private readonly string[][] _prefixes = new string[12][];
    private readonly int[] _shown = new int[12];

    internal VisorFramePlanetCardAttachment() : base("VisorFramePlanetCard")
    {
    }

    /// <summary>Built and carrying its meshes.</summary>
    private bool Drawn
    {
        get
        {
            // Built alone is not enough, because BuildCard can return early without a plane or
            // parts. The caret is created last in BuildCard, so a non-null caret means the whole
            // card exists.
            return Built && _caret != null;
        }
    }
    public void SetHeader(string label, string name)
    {
        // Only the name reaches the model; the label argument is ignored here, as it is in
        // SetRisk.
        Changed(_model.SetHeader(name));
    }
    public void SetSummary(string text)
    {
        Changed(_model.SetSummary(text));
    }
    public void SetSecurity(string text)
    {
        Changed(_model.SetSecurity(text));
    }
    public void SetRisk(string label, string value)
    {
        Changed(_model.SetRisk(value));
    }
    public override float Play(HudMotionCue cue)
    {
        if (cue == HudMotionCue.Target)
        {
            Show();
            // Returns the model's print end as this cue's duration.
            return _model.PrintEnd;
        }
        if (cue == HudMotionCue.Untarget)
        {
            if (!_showing) return 0f;
            // A repeated Untarget keeps the first timestamp, so the fade is not restarted; 0.25 is
            // the same window SetLayerAlpha checks.
            if (float.IsNaN(_hiddenAt)) _hiddenAt = Time.time;
            return 0.25f;
        }
        return 0f;
    }
    public void SetLayerAlpha(float alpha)
    {
        VisorHudLight.Follow();
        if (!_showing)
        {
            SetGroupAlpha(0f);
            return;
        }
        float now = Time.time;
        float fade = 1f;
        // While fading out, the card is torn down once 0.25 s have passed. Before that, for
        // example when held is 0.1 s, the alpha is scaled by FadeOut(0.1).
        if (!float.IsNaN(_hiddenAt))
        {
            float held = now - _hiddenAt;
            if (held >= 0.25f)
            {
                EndCard();
                SetGroupAlpha(0f);
                return;
            }
            fade = VisorMoonCardModel.FadeOut(held);
        }
        // Built but not drawn means BuildCard gave up, so the group stays at zero alpha.
        SetGroupAlpha(Built && !Drawn ? 0f : alpha * fade);
        if (!_settled && Drawn) Step(now - _shownAt);
    }
    /// <param name="light">The light the strokes and labels draw under.
    /// Null puts the plain frame ink back on.</param>
    public override void UseLight(VisorHudLight light)
    {
        if (!Built)
        {
            /* Not built: the meshes went with the root, so the binding must
             * not name the old light — the next Build reads this to decide
             * what the fresh card starts under. */
            _light = null;
            _root = null;
            ForgetObjects();
            return;
        }
        _light = light;
        if (Drawn) LightCard(light);
    }
    protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
    {
        /* Nothing stock under this card to claim. */
        return null;
    }
    protected override void Build(RectTransform root)
    {
        _root = root;
        // The frame's own alpha, not the parent chain's.
        Group.ignoreParentGroups = true;
        if (!_showing)
        {
            /* Not shown yet: alpha zero now; Show builds the card. */
            SetGroupAlpha(0f);
            return;
        }
        BuildCard();
    }
    private void Show()
    {
        // Weather words come from the current level at the moment of showing; with no round or no
        // level the weather is empty.
        StartOfRound round = StartOfRound.Instance;
        SelectableLevel level = round != null ? round.currentLevel : null;
        _model.SetWeather(level != null ? LoadingScreenPresenter.WeatherWords(level.currentWeather) : string.Empty);
        // Any card from an earlier showing is destroyed first, so each Target builds afresh and
        // printing starts again at time zero.
        DropObjects();
        _showing = true;
        _ticks.Reset();
        _shownAt = Time.time;
        _hiddenAt = float.NaN;
        // When the frame is not built yet, Build calls BuildCard later, because _showing is now
        // set.
        if (Built) BuildCard();
    }
    private void Changed(bool changed)
    {
        // Before the card is drawn, the model only keeps the new text; BuildCard prepares and lays
        // it out when it runs.
        if (!changed || !Drawn) return;
        Prepare();
        Lay();
    }
    // ——— the card ———

    private void BuildCard()
    {
        RectTransform plane = ImmersiveFrame.Plane;
        // Parts are copied once per showing, because EndCard nulls _globePart. Without a plane, or
        // with any part missing, nothing is created and Drawn stays false.
        if (plane == null || _globePart == null && !CopyParts()) return;
        TMPro.TMP_FontAsset font = Font();
        /* Three dots where the font lacks '…'. */
        _model.SetEllipsis(font != null && font.HasCharacter('…', true, true) ? "…" : "...");

        _lines = SYVADEX.Themes.Hairline.HairlineChrome.CreateRect(_root, "Lines");
        _lines.gameObject.AddComponent<Canvas>();
        _leader = VisorFrameMeshPair.Create(_lines, "Leader", _leaderGroup);
        _bolt = VisorFrameMeshPair.Create(_lines, "Bolt", _boltGroup);
        _globe = VisorFrameGlobeMount.Create(_lines, _globePart, _rimPart, plane.localScale);
        // The leader and bolt light layers move to the end of Lines, so they draw after the globe
        // that was created after them.
        _leader.Light.transform.SetAsLastSibling();
        _bolt.Light.transform.SetAsLastSibling();

        _print = SYVADEX.Themes.Hairline.HairlineChrome.CreateRect(_root, "Print");
        _print.gameObject.AddComponent<Canvas>();
        _advancePerCap = MeasureAdvance(font);
        _model.SetAdvance(_advancePerCap);

        // One label per piece, with its cap, level, colour and spacing taken from the model.
        for (int i = 0; i < _labels.Length; i++)
        {
            VisorMoonCardPiece piece = (VisorMoonCardPiece)i;
            _labels[i] = new VisorFrameLabel(
                _print, piece.ToString(), font, VisorMoonCardModel.Cap(piece),
                _model.Level(piece), TMPro.TextAlignmentOptions.BaselineLeft,
                Colour(piece), false, 0f, false);
            _labels[i].SetSpacing(VisorMoonCardModel.Spacing(piece));
        }
        // The caret is created after the labels, and creating it is what makes the card Drawn.
        _caret = VisorFrameMeshPair.Create(_print, "Caret", _caretGroup);

        Prepare();
        Lay();
        if (_light != null) LightCard(_light);
        // Matching the ticks to the count already printed means a card built partway through its
        // time has no catching up to do for characters already out.
        _ticks.Follow(_model.Printed(Time.time - _shownAt));
        Step(Time.time - _shownAt);
        ReportBox();
    }
    private bool CopyParts()
    {
        VisorMeshPart globe = ImmersiveThemePackage.Part("moon-card-globe");
        VisorMeshPart rim = ImmersiveThemePackage.Part("moon-card-globe-rim");
        VisorMeshPart leader = ImmersiveThemePackage.Part("moon-card-leader");
        VisorMeshPart bolt = ImmersiveThemePackage.Part("moon-card-weather-bolt");
        VisorMeshPart caret = ImmersiveThemePackage.Part("moon-card-caret");
        // All five parts must exist; otherwise nothing is kept and BuildCard returns.
        if (globe == null || rim == null || leader == null || bolt == null || caret == null) return false;
        /* The leader gets its own part under its fill name, sharing the
         * asset's arrays. Single-part groups, so a group's level is its
         * part's own. */
        _globePart = globe;
        _rimPart = rim;
        _leaderGroup = new VisorMeshGroup(new[] { new VisorMeshPart(
            LeaderFill, leader.Positions, leader.Colours, leader.Channel1, leader.Triangles) });
        _boltGroup = new VisorMeshGroup(new[] { bolt });
        _caretGroup = new VisorMeshGroup(new[] { caret });
        _boltLevel = bolt.Level;
        _caretLevel = caret.Level;
        _caretInk = VisorFrameBounds.Of(caret, 1);
        return true;
    }
    private float MeasureAdvance(TMPro.TMP_FontAsset font)
    {
        /* The advance per cap at the number's own cap height. */
        return VisorFontRuler.AdvancePerCap(_print, font,
            VisorMoonCardModel.Cap(VisorMoonCardPiece.Number), 0.86f, false);
    }
    private void Prepare()
    {
        for (int i = 0; i < _prefixes.Length; i++)
        {
            string text = _model.Text((VisorMoonCardPiece)i);
            string[] built = _prefixes[i];
            // A table is rebuilt only when its last entry, the full text, differs. For example
            // "ABC" gives "", "A", "AB" and "ABC", so entry k holds the first k characters.
            if (built == null || !string.Equals(built[built.Length - 1], text, StringComparison.Ordinal))
            {
                built = new string[text.Length + 1];
                for (int k = 0; k < built.Length; k++) built[k] = text.Substring(0, k);
                _prefixes[i] = built;
            }
        }
    }
    /// <summary>Position, slope, colour and level of every piece. Clears the
    /// shown counts, so the printed state repaints too.</summary>
    private void Lay()
    {
        for (int i = 0; i < _labels.Length; i++)
        {
            VisorMoonCardPiece piece = (VisorMoonCardPiece)i;
            float x = _model.X(piece, _advancePerCap);
            VisorFrameLabel label = _labels[i];
            label.Place(x, _model.BaselineY(piece, x), _model.Slope(piece), 0f, 0f);
            label.SetColour(Colour(piece));
            label.SetLevel(_model.Level(piece));
            // -1 matches no count, so the next ShowPrefix applies text and visibility again.
            _shown[i] = -1;
        }
        _printed = -1;
        _settled = false;
    }
    /// <summary>One frame: the globe and the leader, then the characters and
    /// the bolt when the printed count changed, then the caret.</summary>
    private void Step(float t)
    {
        _globe.SetRimLevel(VisorMoonCardModel.RimLevel(t));
        _globe.SetWireLevel(VisorMoonCardModel.WireLevel(t));
        _globe.Turn(VisorMoonCardModel.TurnDegrees(t));
        _leader.SetValue(VisorMoonCardModel.LeaderValue(t));

        int printed = _model.Printed(t);
        // While printing, the ticks step with the check on whether they can be heard; after print
        // end, Follow only keeps up with the count.
        if (t < _model.PrintEnd)
        {
            _ticks.Step(HudThemeAudio.Out, Time.unscaledTime, printed,
                VisorTypingTicks.Heard(Shows, GameplayUiVisibility.IsVisibleIgnoringShipTransit,
                    HudDropoutCues.Silent), 0f);
        }
        else
        {
            _ticks.Follow(printed);
        }
        // Labels and the bolt are touched only when the printed count moves.
        if (printed != _printed)
        {
            _printed = printed;
            for (int i = 0; i < _labels.Length; i++) ShowPrefix(i, _model.Shown((VisorMoonCardPiece)i, printed));
            SetPairLevel(_bolt, _model.BoltShown(printed) ? _boltLevel : 0f);
        }
        float caretX;
        float caretTop;
        float caretHeight;
        bool standing = _model.Caret(t, _advancePerCap, out caretX, out caretTop, out caretHeight);
        if (standing)
        {
            // The caret is stretched along Y by (height - 1) times its ink height. A height of 1
            // adds nothing; a height of 2 adds one ink height.
            Redraw(_caret, _caret.Group.Reshape(0, 0f,
                (caretHeight - 1f) * (_caretInk.Top - _caretInk.Bottom),
                VisorMeshAxis.Y, _caretInk.Top, _caretInk.Bottom));
            _caret.Place(caretX, caretTop, 0f, 1f);
        }
        SetPairLevel(_caret, standing ? _caretLevel : 0f);
        _settled = t >= _model.PrintEnd;
    }
    private void ShowPrefix(int piece, int count)
    {
        // An unchanged count does nothing; a count of zero hides the label without touching its
        // text.
        if (count == _shown[piece]) return;
        _shown[piece] = count;
        VisorFrameLabel label = _labels[piece];
        if (count > 0) label.SetText(_prefixes[piece][count]);
        label.Show(count > 0);
    }
    private void LightCard(VisorHudLight light)
    {
        for (int i = 0; i < _labels.Length; i++) _labels[i].UseLight(light);
        _globe.UseLight(light);
        _leader.UseLight(light);
        _bolt.UseLight(light);
        _caret.UseLight(light);
        // With a light, the card's box is covered; a null light skips the cover call.
        if (light != null) light.Cover(this, CardL, CardT, CardR, CardB, false);
    }
    /// <summary>Reports the card's box to the visor ink while the card is
    /// <see cref="Drawn"/> and shown; clears it otherwise.</summary>
    private void ReportBox()
    {
        if (_visorInk == null) return;
        if (Drawn && Shows) _visorInk.Report(this, CardL, CardT, CardR, CardB);
        else _visorInk.Clear(this);
    }
    /// <summary>Rebinding clears the box from the old ink.</summary>
    public void UseInk(VisorInk ink)
    {
        // Rebinding to the same ink does not clear the box first.
        if (!ReferenceEquals(ink, _visorInk)) _visorInk?.Clear(this);
        _visorInk = ink;
        ReportBox();
    }
    protected override void ShowsChanged()
    {
        ReportBox();
    }
    private void EndCard()
    {
        // Runs after the fade ends: objects are destroyed, and the mesh parts and prefix tables
        // are dropped so the next showing rebuilds them.
        DropObjects();
        _showing = false;
        _hiddenAt = float.NaN;
        _globePart = _rimPart = null;
        _leaderGroup = _boltGroup = _caretGroup = null;
        Array.Clear(_prefixes, 0, _prefixes.Length);
    }
    private void DropObjects()
    {
        // _lines is created first in BuildCard, so null means nothing was built and there is
        // nothing to destroy.
        if (_lines == null) return;
        Object.DestroyImmediate(_lines.gameObject);
        if (_print != null) Object.DestroyImmediate(_print.gameObject);
        // A zero box clears the light's cover for this card.
        if (_light != null) _light.Cover(this, 0f, 0f, 0f, 0f, false);
        ForgetObjects();
        // The fields are forgotten before this call, so Drawn is false and the ink's box is
        // cleared.
        ReportBox();
    }
    private void ForgetObjects()
    {
        // Only forgets references; UseLight calls this directly when the root has already gone
        // along with its children.
        _lines = _print = null;
        _globe = null;
        _leader = _bolt = _caret = null;
        Array.Clear(_labels, 0, _labels.Length);
    }
    /// <summary>Warning pieces in the warning ink, the rest in the frame's.</summary>
    private Color32 Colour(VisorMoonCardPiece piece)
    {
        return _model.Warning(piece) ? ImmersiveStyle.Warning : ImmersiveStyle.Frame;
    }
    private static void SetPairLevel(VisorFrameMeshPair pair, float level)
    {
        Redraw(pair, pair.Group.SetLevel(0, level));
    }
    private static void Redraw(VisorFrameMeshPair pair, bool changed)
    {
        // Both layers are marked dirty only when the group reports a change.
        if (!changed) return;
        pair.Under.SetVerticesDirty();
        pair.Light.SetVerticesDirty();
    }
}
