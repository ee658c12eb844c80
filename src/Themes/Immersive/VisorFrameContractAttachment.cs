/*
 * Draws a themed contract card in place of a stock card, typing out its title and objective lines
 * over time. BindSource subscribes to one contract source; each change runs Read, which copies the
 * current card into the shared model and resets the cached prefix counts of changed texts, then
 * Take, which redraws the timer, the lines and the current phase. Build copies the theme parts
 * once, creates the meshes, ink layers and labels, and adds a Driver whose LateUpdate runs Tick.
 * Every drawing step waits until Build has created the timer label. Play restarts the intro clock
 * and the typing ticks on the hint-complete cue.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorFrameContractAttachment
        : VisorFrameAttachment, IVisorInkUser
    {
        /// <summary>
        /// The handler is stored once, so the delegate removed on unbind or release is the one that
        /// was added.
        /// </summary>
        internal VisorFrameContractAttachment() : base("VisorFrameContract")
        { _onChanged = OnSourceChanged; }

        public override void BindSource(IHudSurfaceSource source)
        {
            // After ReleaseOtherStock nothing is subscribed again and the model is not re-read.
            if (_released) { return; }
            // Re-binding the same source must not subscribe a second time.
            var next = source as IHudContractCardSource;
            if (!ReferenceEquals(next, _source))
            {
                if (_source != null) { _source.Changed -= _onChanged; }
                _source = next;
                if (_source != null) { _source.Changed += _onChanged; }
            }
            // The changed-field mask is read before _model.Bind and passed to Take, which does
            // nothing until the card is drawn.
            var fields = Read();
            _model.Bind();
            Take(fields);
        }

        public override void Refresh()
        {
            base.Refresh();
            // Refresh goes through the change path, so it redraws only when a field or the phase
            // actually differs.
            OnSourceChanged();
        }

        public override float Play(HudMotionCue cue)
        {
            // Other cues return a zero duration with no effect.
            if (cue != HudMotionCue.HintComplete) { return 0f; }
            _model.Intro();
            // Unscaled time keeps the print moving while game time is paused or scaled; Step
            // samples the model at now minus this value.
            _introAt = Time.unscaledTime;
            _ticks.Reset();
            DrawPhase();
            return 0f;
        }

        public override void UseLight(VisorHudLight light)
        {
            // When there is nothing built, stale object references are dropped so that Drawn reads
            // false.
            if (!Built)
            {
                ForgetObjects();
                return;
            }
            if (!Drawn) { return; }
            for (var i = 0; i < _texts.Length; i++) { _texts[i].UseLight(light); }
            _timer.UseLight(light);
            _line.UseLight(light);
            _start.UseLight(light);
            _end.UseLight(light);
            for (var i = 0; i < _boxes.Length; i++) { _boxes[i].UseLight(light); }
            _titleCaret.UseLight(light);
            _lineCaret.UseLight(light);
            // A null light also clears the spine ink material.
            _spineInk.material = light != null ? light.GraphicMaterial : null;
            if (light != null)
            {
                // Registers the same fixed rectangle that ReportBox reports to the ink.
                light.Cover(this, 2056.3242f, 17.3f, 2606.3f, 232f, VisorHudScanLook.TopLine, false);
            }
            FollowGlow();
        }

        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            // The stock card and its canvas groups are kept so SourceAlpha can mirror the stock
            // card's visibility.
            _card = stockRoot;
            _modeGroup = stockRoot.GetComponent<CanvasGroup>();
            _hudGroup = HairlineContractLook.ContractHudGroup(stockRoot);
            return new VisorStockLeaves(stockRoot,
                HairlineContractLook.StockVisualAndBeltPaths);
        }

        protected override void Build(RectTransform root)
        {
            // Parts are copied only once; if any theme part is missing, Build stops before the
            // timer exists, so Drawn stays false and a later Build tries again.
            if (_lineGroup == null && !CopyParts()) { return; }
            var font = Font();
            // The ellipsis check is passed to every model Set call in Read.
            _fontHasEllipsis = VisorTopLineFont.Draws(font, '…');
            root.gameObject.AddComponent<Canvas>();
            _line = VisorFrameMeshPair.Create(root, "Line", _lineGroup);
            _start = VisorFrameMeshPair.Create(root, "StartTick", _startGroup);
            _end = VisorFrameMeshPair.Create(root, "EndTick", _endGroup);
            _spineGlow = VisorFrameInk.Create(root, "SpineGlow", _spine, glow: true);
            _bandGlow = VisorFrameInk.Create(root, "TextGlow", _bands, glow: true);
            _spineInk = VisorFrameInk.Create(root, "SpineInk", _spine, glow: false);
            _spineGlow.CostPart = _bandGlow.CostPart = _spineInk.CostPart = 4;
            for (var i = 0; i < _boxes.Length; i++)
            {
                _boxes[i] = VisorFrameMeshPair.Create(root, "Box" + i, _boxGroups[i]);
            }
            _titleCaret = VisorFrameMeshPair.Create(root, "TitleCaret", _titleCaretGroup);
            _lineCaret = VisorFrameMeshPair.Create(root, "LineCaret", _lineCaretGroup);
            // The measured advance goes to the model before any label text is set.
            _model.SetAdvance(MeasureAdvance(root, font));
            _texts[0] = Label(root, "Title", font, 18.282f,
                0.96f, TextAlignmentOptions.BaselineLeft);
            _texts[0].SetSpacing(2.711f);
            // Texts 1 to 6 are the printed lines, each sized by CapOf(i), while text 0 holds the
            // title.
            for (var i = 0; i < PrintedTexts - 1; i++)
            {
                _texts[1 + i] = Label(root, "Line" + i, font, VisorContractCardModel.CapOf(i),
                    0.64f, TextAlignmentOptions.BaselineLeft);
            }
            _timer = Label(root, "Timer", font, 27.422f,
                1f, TextAlignmentOptions.BaselineRight);
            VisorContractCardModel.TitleAnchor(out var tx, out var ty);
            _texts[0].Place(tx, ty, -0.117051624f, 0f, 0f);
            VisorContractCardModel.TimerAnchor(out tx, out ty);
            _timer.Place(tx, ty, -0.117051624f, 0f, 0f);
            // A value of -1 marks every text and the spine as not drawn yet, so the first
            // ShowPrefix and DrawSpine calls do their work for any non-negative count or mask.
            for (var i = 0; i < _shown.Length; i++) { _shown[i] = -1; }
            _spineMarks = -1;
            // Starting as shown makes the first frame that hides the timer actually call
            // Show(false).
            _timerShown = true;
            _bandsDirty = true;
            _line.Light.transform.SetAsLastSibling(); // meshes above their plates
            _start.Light.transform.SetAsLastSibling();
            _end.Light.transform.SetAsLastSibling();
            _spineInk.transform.SetAsLastSibling();
            for (var i = 0; i < _boxes.Length; i++)
            { _boxes[i].Light.transform.SetAsLastSibling(); }
            _titleCaret.Light.transform.SetAsLastSibling();
            _lineCaret.Light.transform.SetAsLastSibling();
            // Tick then runs every LateUpdate for as long as the root object exists.
            root.gameObject.AddComponent<Driver>().Owner = this;
            SetGroupAlpha(SourceAlpha());
            // The model is read again here because the change events before this point were
            // ignored while nothing was drawn.
            Read();
            _timer.SetText(_model.Timer);
            DrawLines();
            FollowGlow();
            // If the intro is already printing, the ticks are aligned with the characters printed
            // so far.
            if (_model.Phase == VisorContractPhase.Printing)
            {
                var at = _model.At(Time.unscaledTime - _introAt);
                _ticks.Follow(PrintCount(at));
            }
            DrawPhase();
        }

        protected override void ReleaseOtherStock()
        {
            // Unsubscribing here together with the _released flag stops both BindSource and
            // OnSourceChanged from touching the model afterwards.
            _released = true;
            if (_source == null) { return; }
            _source.Changed -= _onChanged;
            _source = null;
        }

        private bool CopyParts()
        {
            var line = ImmersiveThemePackage.Part("contract-line");
            var start = ImmersiveThemePackage.Part("contract-start-tick");
            var end = ImmersiveThemePackage.Part("contract-end-tick");
            var box = ImmersiveThemePackage.Part("contract-box-open");
            var done = ImmersiveThemePackage.Part("contract-box-done");
            var fail = ImmersiveThemePackage.Part("contract-box-failed");
            var titleCaret = ImmersiveThemePackage.Part("contract-caret-title");
            var goalCaret = ImmersiveThemePackage.Part("contract-caret-goal");
            // All eight parts are required; returning here leaves _lineGroup null, so the next
            // Build calls this again.
            if (line == null || start == null || end == null || box == null
                || done == null || fail == null || titleCaret == null || goalCaret == null)
            { return false; }
            // The line fill part is rebuilt under its own name and set to level 0.72.
            _lineGroup = new VisorMeshGroup(new VisorMeshPart(
                LineFill, line.Positions, line.Colours, line.Channel1, line.Triangles));
            _lineGroup.SetLevel(0, 0.72f);
            _lineGroup.Place(0f, -22f, 0f, 1f);
            _startGroup = new VisorMeshGroup(start);
            _startGroup.Place(0f, -22f, 0f, 1f);
            _endGroup = new VisorMeshGroup(end);
            _endGroup.Place(0f, -22f, 0f, 1f);
            // Each box group holds the open, done and failed parts in that order, matching
            // OpenBox, DoneBox and FailedBox.
            for (var i = 0; i < _boxGroups.Length; i++)
            { _boxGroups[i] = new VisorMeshGroup(box, done, fail); }
            _titleCaretGroup = new VisorMeshGroup(titleCaret);
            _lineCaretGroup = new VisorMeshGroup(goalCaret);
            return true;
        }

        /// <summary>
        /// The advance is measured at the timer label's cap size.
        /// </summary>
        private static float MeasureAdvance(RectTransform root, TMP_FontAsset font)
        {
            return VisorFontRuler.AdvancePerCap(root, font,
                27.422f, 0.86f, true);
        }

        private static VisorFrameLabel Label(RectTransform root, string name,
            TMP_FontAsset font, float cap, float level, TextAlignmentOptions alignment)
        {
            return new VisorFrameLabel(root, name, font, cap, level, alignment,
                ImmersiveStyle.Frame, false, 0f, true);
        }

        /// <summary>
        /// Alpha is mirrored even before drawing so the overlay fades with the stock card, while
        /// glow and printing wait for Drawn.
        /// </summary>
        private void Tick()
        {
            VisorHudLight.Follow();
            SetGroupAlpha(SourceAlpha());
            if (!Drawn) { return; }
            FollowGlow();
            if (_model.Phase == VisorContractPhase.Printing) { Step(); }
        }

        private void OnSourceChanged()
        {
            if (_released) { return; }
            // The phase is captured before Read because the model's Set can change it.
            var before = _model.Phase;
            var changed = Read();
            // A phase change with no field change must still be drawn.
            if (changed != VisorContractFields.None || _model.Phase != before)
            { Take(changed); }
        }

        private VisorContractFields Read()
        {
            var card = _source?.Current;
            // A missing card sets the model with null and zero values, which clears the card.
            var changed = card == null
                ? _model.Set(null, null, null, null, 0, 0, null, false, default(HudCheckRow), null, null, _fontHasEllipsis)
                : _model.Set(card.Title, card.Objectives, card.Goal, card.GoalContext,
                    card.MarksDone, card.MarksTotal, card.Timer, card.HasSide,
                    card.Side, card.Fault, card.BeltText, _fontHasEllipsis);
            // Forgetting a text clears its cached count so ShowPrefix sets the new string even if
            // its printed count has not changed.
            if ((changed & VisorContractFields.Title) != 0) { Forget(0); }
            for (var i = 0; i < PrintedTexts - 1; i++)
            {
                if ((changed & VisorContractCardModel.LineField(i)) != 0) { Forget(1 + i); }
            }
            return changed;
        }

        private void Forget(int text) { _shown[text] = -1; }

        private void Take(VisorContractFields changed)
        {
            if (!Drawn) { return; }
            // Band geometry comes from the visible texts, so a new timer string marks the bands
            // dirty.
            if ((changed & VisorContractFields.Timer) != 0)
            { _timer.SetText(_model.Timer); _bandsDirty = true; }
            // Any change other than title or timer lays the lines out again; title changes reach
            // the screen through Forget and DrawPhase.
            if ((changed & ~(VisorContractFields.Title | VisorContractFields.Timer)) != 0)
            { DrawLines(); }
            DrawPhase();
        }

        private void DrawPhase()
        {
            if (!Drawn) { return; }
            // Outside Printing, the frame at zero elapsed time is drawn and the ticks follow its
            // printed count.
            if (_model.Phase == VisorContractPhase.Printing) { Step(); }
            else
            {
                var frame = _model.At(0f);
                DrawFrame(frame);
                _ticks.Follow(PrintCount(frame));
            }
            ReportBox();
        }

        public void UseInk(VisorInk ink)
        {
            // Switching to a different ink clears this card's box from the old one first.
            if (!ReferenceEquals(ink, _visorInk)) { _visorInk?.Clear(this); }
            _visorInk = ink;
            ReportBox();
        }

        protected override void ShowsChanged() { ReportBox(); }

        private void ReportBox()
        {
            if (_visorInk == null) { return; }
            // The box is reported only while drawn, shown and not Hidden; otherwise it is cleared.
            if (Drawn && Shows && _model.Phase != VisorContractPhase.Hidden)
            {
                _visorInk.Report(this, 2056.3242f, 17.3f, 2606.3f, 232f);
            }
            else { _visorInk.Clear(this); }
        }

        private void Step()
        {
            var frame = _model.At(Time.unscaledTime - _introAt);
            DrawFrame(frame);
            _ticks.Step(HudThemeAudio.Out, Time.unscaledTime, PrintCount(frame),
                VisorTypingTicks.Heard(Shows, GameplayUiVisibility.IsVisible,
                    HudDropoutCues.Silent),
                UnityEngine.Random.value);
            // Settle is called on every step once the sampled frame reports itself settled.
            if (frame.Settled) { _model.Settle(); }
        }

        private static int PrintCount(in VisorContractFrame frame)
        {
            // Title characters and printed line characters form one count, e.g. 5 title characters
            // and 12 line characters give 17.
            return frame.TitleChars + frame.Printed;
        }

        private void DrawFrame(in VisorContractFrame frame)
        {
            const float state = 0.72f;
            _line.SetValue(frame.LineShare);
            // The start tick shows at the constant level whenever the phase is not Hidden; the end
            // tick waits for the frame's flag.
            SetPairLevel(_start, _model.Phase != VisorContractPhase.Hidden ? state : 0f);
            SetPairLevel(_end, frame.EndTick ? state : 0f);
            ShowPrefix(0, frame.TitleChars);
            for (var i = 0; i < PrintedTexts - 1; i++)
            {
                ShowPrefix(1 + i, _model.CharsOf(i, frame.Printed));
            }
            var timer = frame.Timer && _model.Timer.Length > 0;
            if (timer != _timerShown)
            { _timerShown = timer; _timer.Show(timer); _bandsDirty = true; }
            // Bit i of the mask is set when mark i shows; six marks are checked, so bits 4 and 5
            // affect the spine though only four boxes exist.
            var bullets = 0;
            for (var i = 0; i < 6; i++)
            {
                if (_model.MarkShown(i, frame)) { bullets |= 1 << i; }
            }
            for (var i = 0; i < _boxes.Length; i++)
            {
                var mark = _model.Mark(i);
                var level = (bullets & (1 << i)) != 0
                    ? VisorContractCardModel.BoxLevel(mark) : 0f;
                // Exactly one box part shows; the open box serves current and upcoming.
                var useBox = mark == VisorContractMark.Current
                    || mark == VisorContractMark.Upcoming;
                var group = _boxes[i].Group;
                // SetLevel reports whether a level changed, and the results are ORed so each box
                // is redrawn at most once.
                var changed = group.SetLevel(OpenBox, useBox ? level : 0f);
                changed |= group.SetLevel(DoneBox,
                    mark == VisorContractMark.Done ? level : 0f);
                changed |= group.SetLevel(FailedBox,
                    mark == VisorContractMark.Failed ? level : 0f);
                Redraw(_boxes[i], changed);
            }
            // The spine is rebuilt only when the mask differs; DrawLines sets _spineMarks to -1 to
            // force a rebuild.
            if (bullets != _spineMarks) { DrawSpine(bullets); }
            ShowCaret(_titleCaret, frame.TitleCaret, frame.TitleCaretX, frame.TitleCaretY,
                1f);
            ShowCaret(_lineCaret, frame.LineCaret, frame.LineCaretX, frame.LineCaretY,
                0.9f);
            if (_bandsDirty) { DrawBands(); }
        }

        private void DrawSpine(int marks)
        {
            _spineMarks = marks;
            _spine.Clear();
            var x = 2074.2441f;
            // The rail skips each shown bullet's break.
            var cursor = VisorContractCardModel.SpineTop;
            for (var i = 0; i < 6; i++)
            {
                if ((marks & (1 << i)) == 0) { continue; }
                _model.SpineBreak(i, out var top, out var bottom);
                if (top > cursor)
                { _spine.Line(x, cursor, x, top, 0.72f, 3.675f, ImmersiveStyle.Frame); }
                cursor = bottom;
                // A Branch mark also adds a thinner stroke between its two branch points.
                if (_model.Mark(i) == VisorContractMark.Branch)
                {
                    _model.Branch(i, out var ax, out var ay, out var bx, out var by);
                    _spine.Line(ax, ay, bx, by, 0.5f,
                        2.94f, ImmersiveStyle.Frame);
                }
            }
            _spineGlow.SetVerticesDirty();
            _spineInk.SetVerticesDirty();
        }

        private void DrawBands()
        {
            // The bands are rebuilt from every label and the timer, then the glow ink is marked
            // for regeneration.
            _bandsDirty = false;
            _bands.Clear();
            for (var i = 0; i < _texts.Length; i++)
            { _texts[i].AddBand(_bands); }
            _timer.AddBand(_bands);
            _bandGlow.SetVerticesDirty();
        }

        private void DrawLines()
        {
            // All six lines are placed and coloured by their mark, and only the first four get a
            // box.
            for (var i = 0; i < PrintedTexts - 1; i++)
            {
                var mark = _model.Mark(i);
                var label = _texts[1 + i];
                _model.LineAnchor(i, out var x, out var y);
                label.Place(x, y, -0.117051624f, 0f, 0f);
                label.SetColour(VisorContractCardModel.InkOf(mark));
                label.SetLevel(VisorContractCardModel.TextLevel(mark));
                if (i < _boxes.Length)
                {
                    _model.BoxOrigin(i, out var bx, out var by);
                    _boxes[i].Place(bx, by, 0f, VisorContractCardModel.BoxOf(i) / 11.84f);
                }
            }
            // A new layout invalidates both the spine and the bands.
            _spineMarks = -1;
            _bandsDirty = true;
        }

        private void ShowPrefix(int text, int count)
        {
            // An unchanged count returns early, so per-frame calls cost nothing until a character
            // is added.
            if (count == _shown[text]) { return; }
            _shown[text] = count;
            _bandsDirty = true;
            var label = _texts[text];
            if (count > 0)
            { label.SetText(text == 0 ? _model.Title : _model.Text(text - 1), count); }
            label.Show(count > 0);
        }

        private void FollowGlow()
        {
            var glow = VisorHudLight.Glow;
            var cap = VisorHudLight.GlowCap;
            _line.SetGlow(glow, cap);
            _start.SetGlow(glow, cap);
            _end.SetGlow(glow, cap);
            for (var i = 0; i < _boxes.Length; i++)
            { _boxes[i].SetGlow(glow, cap); }
            _titleCaret.SetGlow(glow, cap);
            _lineCaret.SetGlow(glow, cap);
            // The ink layers are regenerated only when SetGlow reports a change.
            if (_spineGlow.SetGlow(glow, cap)) { _spineGlow.SetVerticesDirty(); }
            if (_bandGlow.SetGlow(glow, cap)) { _bandGlow.SetVerticesDirty(); }
        }

        private float SourceAlpha()
        {
            var card = _card;
            // A missing or inactive card gives 0; otherwise the two group alphas multiply, and a
            // missing group counts as 1, e.g. 0.5 × 0.8 = 0.4.
            if (card == null || !card.gameObject.activeInHierarchy) { return 0f; }
            var alpha = _modeGroup != null ? _modeGroup.alpha : 1f;
            return _hudGroup != null ? alpha * _hudGroup.alpha : alpha;
        }

        private void ForgetObjects()
        {
            _line = _start = _end = _titleCaret = _lineCaret = null;
            _spineGlow = _bandGlow = _spineInk = null;
            _timer = null;
            Array.Clear(_boxes, 0, _boxes.Length);
            Array.Clear(_texts, 0, _texts.Length);
        }

        private static void ShowCaret(VisorFrameMeshPair caret, bool shown,
            float x, float y, float level)
        {
            // A hidden caret keeps its last position and is only dropped to level 0.
            if (shown)
            { caret.Place(x, y, -0.117051624f, 1f); }
            SetPairLevel(caret, shown ? level : 0f);
        }

        private static void SetPairLevel(VisorFrameMeshPair pair, float level)
        { Redraw(pair, pair.Group.SetLevel(0, level)); }

        private static void Redraw(VisorFrameMeshPair pair, bool changed)
        {
            if (!changed) { return; }
            pair.Under.SetVerticesDirty();
            pair.Light.SetVerticesDirty();
        }

        private sealed class Driver : MonoBehaviour
        {
            internal VisorFrameContractAttachment Owner;
            /// <summary>
            /// Tick runs only when an owner has been assigned.
            /// </summary>
            private void LateUpdate() { Owner?.Tick(); }
        }

        private const int TitleText = 0;
        private const int PrintedTexts = 7;
        private const int Boxes = 4;
        private const int OpenBox = 0;
        private const int DoneBox = 1;
        private const int FailedBox = 2;
        private const string LineFill = "contract-line-fill";

        private readonly VisorContractCardModel _model = new VisorContractCardModel();
        private readonly VisorFrameLabel[] _texts = new VisorFrameLabel[PrintedTexts];
        /// <summary>
        /// Printed prefix count last applied to each text, or -1 when it must be set again.
        /// </summary>
        private readonly int[] _shown = new int[PrintedTexts];
        private readonly VisorTypingTicks _ticks = new VisorTypingTicks(contractCard: true);
        private readonly VisorMeshGroup[] _boxGroups = new VisorMeshGroup[Boxes];
        private readonly VisorFrameMeshPair[] _boxes = new VisorFrameMeshPair[Boxes];
        private readonly VisorFrameStrokes _spine = new VisorFrameStrokes();
        private readonly VisorFrameStrokes _bands = new VisorFrameStrokes();
        private readonly Action _onChanged;
        private IHudContractCardSource _source;
        private bool _released;
        private Transform _card;
        private CanvasGroup _modeGroup;
        private CanvasGroup _hudGroup;
        private bool _fontHasEllipsis;
        private VisorMeshGroup _lineGroup;
        private VisorMeshGroup _startGroup;
        private VisorMeshGroup _endGroup;
        private VisorMeshGroup _titleCaretGroup;
        private VisorMeshGroup _lineCaretGroup;
        private VisorFrameMeshPair _line;
        private VisorFrameMeshPair _start;
        private VisorFrameMeshPair _end;
        private VisorFrameMeshPair _titleCaret;
        private VisorFrameMeshPair _lineCaret;
        private VisorFrameInk _spineGlow;
        private VisorFrameInk _bandGlow;
        private VisorFrameInk _spineInk;
        private VisorFrameLabel _timer;
        private VisorInk _visorInk;
        private bool _timerShown;
        private bool _bandsDirty;
        /// <summary>
        /// Bullet mask the spine was last drawn for; -1 forces a redraw.
        /// </summary>
        private int _spineMarks = -1;
        private float _introAt;
        /// <summary>
        /// Drawn needs Build to have reached the timer label; ForgetObjects makes it false by
        /// clearing _timer.
        /// </summary>
        private bool Drawn { get { return Built && _timer != null; } }
    }
}
