using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    ///  One boot line's take: the glass view drawn over the stock `SystemsOnline` object.
    /// 
    ///  The line follows that object: bound to it as the HUD rebinds, drawn when it is brought up, and ended when stock switches it off, when the frame's draw stops, when Loading's text shows, or once it has faded. An ending taken while the view stands waits one tick; every ending releases the stock leaves hidden while it was on, and a new bind starts a new take. Reasons come out once each.
    /// </summary>
    internal sealed class ImmersiveBootLinePresenter
    {
        /// <summary>
        /// draws, loadingShown and open are required and throw ArgumentNullException when null.
        /// info may be null, and then nothing is logged. The model is built once here and serves
        /// every bind that follows.
        /// </summary>
        internal ImmersiveBootLinePresenter(Func<bool> draws, Func<bool> loadingShown, Func<Transform, IVisorBootLineView> open,
            string name, string version, Action<string> info)
        {
            _draws = draws ?? throw new ArgumentNullException("draws");
            _loadingShown = loadingShown ?? throw new ArgumentNullException("loadingShown");
            _open = open ?? throw new ArgumentNullException("open");
            _info = info;
            _model = new VisorBootLineModel(name, version);
        }

        /// <summary> A boot-line view is built and showing for the bound object. </summary>
        internal bool Drawn { get { return _view != null; } }

        /// <summary> The model the view steps through. </summary>
        internal VisorBootLineModel Model { get { return _model; } }

        /// <summary> Follow the object the live HUD brings up: rebound only when it is a new one, ending any line of the previous bind; returns whether the follow is new. The bind is not an activation. </summary>
        internal bool Bind(Transform systemsOnline)
        {
            // A null argument never counts as the same object. Binding null ends any line, returns
            // true, and leaves TryDraw to report that nothing is bound.
            if (_bound != null && ReferenceEquals(_bound, systemsOnline))
            {
                return false;
            }

            // End sets _ended, so the reset has to come after it. Swapping the two lines would
            // block the new bind from ever drawing.
            End("rebind");
            _ended = false;
            _bound = systemsOnline;
            return true;
        }

        /// <summary> The bound object was brought up: the take's draw check, once per bind. When nothing is drawn, the reason comes out once. </summary>
        internal void Activated(float now)
        {
            if (_view != null)
            {
                return;
            }

            // One draw attempt per bind. Once the take has ended, failed or been switched off,
            // later activations of the same object draw nothing.
            string failure = _ended ? "the line already ended for this bind" : TryDraw(now);
            if (failure == null)
            {
                Log("drawn at " + Seconds(now) + " s (Time.time).");
            }
            else
            {
                // Marking the take ended keeps later activations in this bind from retrying, so
                // the failure reason is logged only once.
                _ended = true;
                Log("not drawn: " + failure + ".");
            }
        }

        /// <summary>
        ///  Per frame: ends the view first when an ending was taken while it stood (the one-frame handoff), otherwise ends it when the frame's draw stops or Loading's text shows, and otherwise steps the view at the time since the activation, ending it once it has faded.
        /// </summary>
        internal void Tick(float now)
        {
            if (_view == null)
            {
                return;
            }

            // The pending end is handled before the draw and loading checks. This keeps the first
            // reason taken as the one reported, and a hidden view is never stepped again.
            if (_pendingEnd != null)
            {
                End(_pendingEnd);
                return;
            }

            if (!_draws())
            {
                End("frame stopped");
                return;
            }

            if (_loadingShown())
            {
                End("loading shown");
                return;
            }

            // t counts from the activation that built the view. _lastT keeps the last stepped
            // value for the end log.
            float t = now - _activatedAt;
            _lastT = t;
            _view.Step(_model, t);
            // The view is stepped at t before the fade check, so the final faded step is applied
            // before the view is disposed in the same tick.
            if (VisorBootLineModel.Done(t))
            {
                End("faded");
            }
        }

        /// <summary> The bound object was switched off: the view hides now and ends at the next tick. </summary>
        internal void Deactivated()
        {
            EndAtNextTick("stock off");
        }

        /// <summary> An ending reason taken while the view stands: no part destroyed, the view ends at `Tick`'s top and its leaf hold releases in the same frame; the first reason taken is the one reported, and a pending end never supersedes it. </summary>
        internal void EndAtNextTick(string reason)
        {
            // _ended is set even when no view stands. A switch-off before the first activation
            // therefore keeps this bind from drawing.
            _ended = true;
            if (_view == null || _pendingEnd != null)
            {
                return;
            }

            _pendingEnd = reason;
            // Hide only drops the alpha. The parts and the stock-leaf hold stay until Tick's top
            // calls End.
            _view.Hide();
        }

        /// <summary> Theme transition: ends at once when the frame no longer draws. </summary>
        internal void ThemeChanged()
        {
            // A theme change under a frame that still draws leaves the line running.
            if (_view != null && !_draws())
            {
                End("theme changed");
            }
        }

        /// <summary> Ends the line: the view is disposed and the stock leaves it hid come back. </summary>
        internal void End(string reason)
        {
            _ended = true;
            // The fields are cleared before anything is disposed. The presenter then reads as
            // ended even if a Dispose throws.
            IVisorBootLineView view = _view;
            VisorStockLeaves hold = _hold;
            _view = null;
            _hold = null;
            _pendingEnd = null;
            // An End with no view, such as a rebind before any draw, logs nothing.
            if (view != null)
            {
                Log("ended (" + reason + "); last step " + Seconds(_lastT) + " s after the activation.");
            }

            try
            {
                if (view != null)
                {
                    view.Dispose();
                }
            }
            finally
            {
                // In finally, so the stock leaves come back even when the view's Dispose throws.
                if (hold != null)
                {
                    hold.Dispose();
                }
            }
        }

        /// <summary> Builds the view once, for the take's first activation; returns the reason it drew nothing, or null when it drew. </summary>
        private string TryDraw(float now)
        {
            // The checks run in this order, and only the first one that fails is reported.
            if (_bound == null)
            {
                return "no SystemsOnline object is bound";
            }

            if (!_draws())
            {
                return "the theme is not Immersive or the frame does not draw";
            }

            if (_loadingShown())
            {
                return "the loading text is shown";
            }

            Transform textObject = _bound.Find(TextName);
            TMP_Text text = textObject != null ? textObject.GetComponent<TMP_Text>() : null;
            if (text == null)
            {
                return "the stock text " + TextName + " is missing";
            }

            // Only the exact, case-sensitive stock text qualifies. Any other text leaves the stock
            // line as it is.
            if (!string.Equals(text.text, StockText, StringComparison.Ordinal))
            {
                return "the stock text reads \"" + text.text + "\", not \"SYSTEMS ONLINE\"";
            }

            IVisorBootLineView view = _open(_bound);
            if (view == null)
            {
                return "the glass view could not be built (no glass plane or no caret part)";
            }

            _view = view;
            // The hold is taken only after a view is built, so a failed build never hides stock
            // leaves.
            _hold = new VisorStockLeaves(_bound, Leaves);
            _activatedAt = now;
            _lastT = 0f;
            // The first step is at t = 0, so the start state stands before the next Tick.
            view.Step(_model, 0f);
            return null;
        }

        private void Log(string text)
        {
            if (_info != null)
            {
                _info(LogPrefix + text);
            }
        }

        /// <summary>
        /// The invariant culture keeps the log format fixed whatever the locale: 1.5 prints as
        /// "1.50".
        /// </summary>
        private static string Seconds(float seconds) { return seconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// This is also the first entry of Leaves, so the leaf whose text is checked is one of
        /// those hidden while the line stands.
        /// </summary>
        private const string TextName = "TipLeft1";
        private const string StockText = "SYSTEMS ONLINE";
        private const string LogPrefix = "[SYVADEX] Immersive boot line ";

        /// <summary> The stock leaves the boot line replaces: the nameplate's words leaf and the caret image under the same object. </summary>
        private static readonly string[] Leaves = { "TipLeft1", "Image (1)" };

        private readonly Func<bool> _draws;
        private readonly Func<bool> _loadingShown;
        private readonly Func<Transform, IVisorBootLineView> _open;
        private readonly Action<string> _info;
        private readonly VisorBootLineModel _model;

        private Transform _bound;
        private bool _ended;
        private IVisorBootLineView _view;
        private VisorStockLeaves _hold;
        private string _pendingEnd;
        private float _activatedAt;
        private float _lastT;
    }

    /// <summary> The boot line: the two words over the window they replace, their pose group, and the caret under them. </summary>
    internal sealed class VisorFrameBootLine : VisorFrameAttachment, IVisorBootLineView, IDisposable
    {
        const float CoverMargin = 8f;
        const float FontSize = 26f;
        const float NameLevel = 0.92f;
        const float VersionLevel = 0.6f;
        const float FaceAdvance = 0.86f;
        const float CharacterSpacing = 2.603037f;
        const float CaretWidthScale = 0.3126154f;
        const float CaretScale = 1.2189405f;
        const float CaretRightOffset = 8.64f;
        const float CaretInkRight = 33.088f;

        VisorBootLineModel _model;
        float _t;
        RectTransform _root;

        VisorFrameLabel _nameLabel;
        VisorFrameLabel _versionLabel;

        VisorFrameMeshPair _caret;
        readonly VisorMeshGroup _caretGroup;
        readonly float _caretLevel;
        readonly VisorFrameBounds _caretInk;

        VisorHudLight _light;
        VisorFrameBounds _cover;
        int _nameShown;
        int _versionShown;
        bool _laid;

        VisorFrameBootLine(VisorMeshPart caret)
            : base("VisorFrameBootLine")
        {
            _caretGroup = new VisorMeshGroup(new[] { caret });
            _caretLevel = caret.Level;
            _caretInk = VisorFrameBounds.Of(caret, 1); // whole ink once: every step reads the same quad

            // the plate width at its fixed scale
            _caretGroup.Reshape(0, 0f, (_caretInk.Right - _caretInk.Left) * CaretWidthScale, VisorMeshAxis.X, float.NaN, float.NaN);
        }

        /// <summary> The frame's boot-line view for the bound object. </summary>
        internal static IVisorBootLineView Open(Transform stockRoot)
        {
            // With no caret part, Open returns null, and the presenter reports that the glass view
            // could not be built.
            VisorMeshPart caret = ImmersiveThemePackage.Part("moon-card-caret");
            return caret == null
                ? null
                : Open(new VisorFrameBootLine(caret), stockRoot, Views) as IVisorBootLineView;
        }

        public void Step(VisorBootLineModel model, float t)
        {
            // A different model instance forces a fresh lay, because positions and the cover come
            // from the model.
            if (!ReferenceEquals(_model, model))
            {
                _model = model;
                _laid = false;
            }

            _t = t;
            // The group alpha is set before the Built check, so the fade level applies even before
            // the parts exist. Build reads the stored _t later.
            SetGroupAlpha(VisorBootLineModel.Level(t));
            if (!Built || _caret == null)
            {
                return;
            }

            if (!_laid)
            {
                Lay();
            }

            Draw(t);
        }

        /// <summary> Hides the whole line at once: the group's alpha goes to zero. </summary>
        public void Hide()
        {
            // Nothing steps after this. The presenter's Tick ends a pending view before it would
            // step again and restore the alpha through Level(t).
            SetGroupAlpha(0f);
        }

        public override void UseLight(VisorHudLight light)
        {
            _light = light;
            // Before a build, the part references are dropped and the line is marked unlaid. Step
            // then draws nothing until Build makes new parts.
            if (!Built)
            {
                _nameLabel = null;
                _versionLabel = null;
                _caret = null;
                _laid = false;
            }
            else if (_caret != null)
            {
                _nameLabel.UseLight(light);
                _versionLabel.UseLight(light);
                _caret.UseLight(light);
                CoverLight();
            }
        }

        /// <summary> Nothing to claim from stock. </summary>
        protected override ZENRIRIXCompany.Experience.UITheme.HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            return null;
        }

        protected override void Build(RectTransform root)
        {
            _root = root;
            TMP_FontAsset font = Font();

            _nameLabel = Label(root, "Name", font, NameLevel);
            _versionLabel = Label(root, "Version", font, VersionLevel);

            _caret = VisorFrameMeshPair.Create(root, "Caret", _caretGroup);
            SetPairLevel(_caret, 0f);

            // Setting -1 forces the next Draw to set both labels, including the hidden state for a
            // count of 0.
            _nameShown = _versionShown = -1;
            _laid = false;
            // With no model yet, laying waits for the first Step.
            if (_model == null)
            {
                return;
            }

            Lay();
            Draw(_t);
        }

        void Lay()
        {
            VisorBootLineModel model = _model;

            // The advance goes to the model before the word positions are read from it.
            model.SetAdvance(VisorFontRuler.AdvancePerCap(_root, Font(),
                FontSize, FaceAdvance, false));

            PlaceLabel(_nameLabel, model, model.NameX);
            PlaceLabel(_versionLabel, model, model.VersionX);
            _nameShown = _versionShown = -1; // the word text again on the next draw

            // The cover: the words' line-height boxes and the caret's extent, with a margin all round.
            float low = Mathf.Min(model.MidY, Mathf.Min(model.BaselineY(model.Left), model.BaselineY(model.Right)));
            float high = Mathf.Max(model.MidY, Mathf.Max(model.BaselineY(model.Left), model.BaselineY(model.Right)));
            // Example cover: the right edge is Right + 8.64 + 33.088 + 8 = Right + 49.728, and the
            // second edge is low minus 26 + 8 = low − 34.
            _cover = new VisorFrameBounds(
                model.Left - CoverMargin,
                low - FontSize - CoverMargin,
                model.Right + CaretRightOffset + CaretInkRight + CoverMargin,
                high + CoverMargin);

            _laid = true;
            // This comes after _laid is set, because CoverLight does nothing until the line is
            // laid.
            CoverLight();
        }

        void Draw(float t)
        {
            VisorBootLineModel model = _model;

            int name = model.NameCount(t);
            // The label text is touched only when the shown count changes, not on every frame.
            if (name != _nameShown)
            {
                _nameShown = name;
                // A count of 0 hides the label without setting an empty text.
                if (name > 0)
                {
                    _nameLabel.SetText(model.NamePrefix(name));
                }

                _nameLabel.Show(name > 0);
            }

            int version = model.VersionCount(t);
            if (version != _versionShown)
            {
                _versionShown = version;
                if (version > 0)
                {
                    _versionLabel.SetText(model.VersionPrefix(version));
                }

                _versionLabel.Show(version > 0);
            }

            float x, y, slope;
            bool visible = model.Caret(t, out x, out y, out slope);
            if (visible)
            {
                // The scaled ink corner lands on (x, y), and the y offset also follows the slope.
                // Example: ink Left 10, Bottom 4, slope 0.1 gives offsets of −12.19 and −6.09.
                _caret.Place(
                    x - CaretScale * _caretInk.Left,
                    y - CaretScale * (_caretInk.Bottom + slope * _caretInk.Left),
                    slope,
                    CaretScale);
            }

            // A hidden caret is held at level 0 rather than disabled.
            SetPairLevel(_caret, visible ? _caretLevel : 0f);
        }

        void CoverLight()
        {
            if (_light != null && Built && _laid)
            {
                _light.Cover(this, _cover.Left, _cover.Top, _cover.Right, _cover.Bottom, false);
            }
        }

        /// <summary> One word's anchor: at `x` on the model's middle line, along the model's slope and bend. </summary>
        static void PlaceLabel(VisorFrameLabel label, VisorBootLineModel model, float x)
        {
            label.Place(x, model.MidY, model.Slope, model.MidX - x, model.Bend);
        }

        static VisorFrameLabel Label(RectTransform root, string name, TMP_FontAsset font, float level)
        {
            VisorFrameLabel label = new VisorFrameLabel(root, name, font, FontSize, level,
                TextAlignmentOptions.BaselineLeft, ImmersiveStyle.Frame, true, 0f, false);
            label.SetSpacing(CharacterSpacing);
            label.Show(false);
            return label;
        }

        static void SetPairLevel(VisorFrameMeshPair pair, float level)
        {
            // Vertices are re-dirtied only when the group reports that the level changed.
            if (pair.Group.SetLevel(0, level))
            {
                pair.Under.SetVerticesDirty();
                pair.Light.SetVerticesDirty();
            }
        }

        /// <summary> The view list handed to `VisorFrameAttachment.Open`; reused. </summary>
        static readonly List<VisorFrameAttachment> Views = new List<VisorFrameAttachment>(1);
    }
}
