/*
 * Puts the visor's prompt column on top of the hairline control-tips renderer. It claims that
 * renderer for the stock root, passes line text through to it, keeps its cursor hidden, and draws
 * the column itself. SetRows and SetCursor record rows and cursor state, and flag a redraw only
 * when something differs from what is held. Draw lays the rows into the column and the crosshair's
 * tip, then repaints text slots, key pictures and the ink/light box when flagged or when the
 * column's version moved. After Build, a late Driver calls Tick every frame to hold the hairline
 * Lines group, draw, and step the group alpha. ReleaseOtherStock stops that hold and hands the
 * group back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    /// Treatment-2 executor of the visor's lower-left prompt column.
    internal sealed partial class VisorFrameControlTipsAttachment : VisorFrameAttachment,
        IHudControlTipsView, IVisorTipRows, IVisorInkUser
    {
        /// <summary>
        /// Upper bound on held rows; SetRows clamps the incoming count to this and to the array
        /// length.
        /// </summary>
        private const int LineCount = 12;
        private const string SheetName = "hud-sprites";  // the Unity pictograms

        private readonly HairlineControlTipsRenderer _hairline;
        private readonly VisorTextWidth _measure;
        private readonly VisorCrosshairCursor _crosshair;
        private IHudControlTipsView _view;      // the claimed renderer, owned by its own attachment
        private Transform _instance;            // its instance root: the source of the cursor art
        private CanvasGroup _lines;             // the hairline stack behind the column — hidden, not killed
        private RectTransform _root;
        private TMP_FontAsset _font;
        private VisorTipSheetGraphic _pictures;
        private VisorHudLight _light;
        private VisorInk _visorInk;
        private int _count;
        private float _entrance;
        private float _idle;
        private float _quiet;
        private PromptCursorState _cursorState;
        private bool _cursorShown;
        private bool _sheet;                    // drive SetSheet(): a sheet identity this frame
        /// <summary>
        /// Set by Build, by a row change in SetRows and by a cursor flip in SetCursor; Draw clears
        /// it once it repaints.
        /// </summary>
        private bool _due;
        private int _pass;                      // settle-time and tick draws share no text stream
        private bool _released;
        private readonly VisorTipColumn _column = new VisorTipColumn();
        private readonly ControlTipIdle _idleRow = new ControlTipIdle();
        private readonly ControlTipRow[] _rows = new ControlTipRow[LineCount];
        private readonly List<TextSlot> _slots = new List<TextSlot>(24);
        private readonly List<TextSlot> _rulers = new List<TextSlot>(2);
        private string _ellipsis = "...";
        private int _drawnVersion = -1;         // column version last drawn — repaint on its heartbeat

        internal VisorFrameControlTipsAttachment(HairlineControlTipsRenderer hairline, VisorCrosshairReach reach)
            : base("VisorFrameControlTips")
        {
            _hairline = hairline;
            // The method group becomes one delegate here, which Draw hands to the column and the
            // crosshair for text measuring.
            _measure = Measure;
            _crosshair = new VisorCrosshairCursor(reach);
        }

        /// True once the hairline overlay's claim ran — the renderer's binding mirror.
        internal bool Bound => _view != null;

        public void SetLine(int index, string text, float alpha, bool active) { _view?.SetLine(index, text, alpha, active); }  // the hairline executor owns it

        public void SetRows(ControlTipRow[] rows, int count, float entrance, float idle, float quiet,
            PromptCursorState cursor)
        {
            _entrance = entrance; _idle = idle; _quiet = quiet; _cursorState = cursor;
            // Example: a 20-entry array with count 15 gives min(15, min(20, 12)) = 12; a null
            // array or a negative count gives 0.
            count = rows == null ? 0 : System.Math.Max(0, System.Math.Min(count, System.Math.Min(rows.Length, LineCount)));
            // Only the first count entries are compared, so a shorter list with a matching prefix
            // still differs through _count.
            if (count == _count && SameRows(rows, count)) return;   // steady state: the overlay re-drives every frame
            for (int i = 0; i < count; i++) _rows[i] = rows[i];
            _count = count;
            _due = true;
        }

        public void SetCursor(bool visible, Vector2 point, float hold, string text)
        {
            // The claimed renderer is always told its cursor is hidden, whatever the caller asks;
            // the crosshair takes its place.
            _view?.SetCursor(false, point, 0f, string.Empty);   // suppress the hairline stock chrome
            _crosshair.Set(_cursorState, hold);
            // A blank or whitespace-only caption counts as no cursor, so a leading cursor row
            // stays in the column.
            bool shown = visible && !string.IsNullOrWhiteSpace(text);
            if (shown != _cursorShown) { _cursorShown = shown; _due = true; }
            Draw();
            // A zero delta refreshes the group alpha without advancing the idle fade.
            WriteAlpha(0f);
        }

        public int LineRows(int index) { return _view == null ? 0 : _view.LineRows(index); }  // the stock text's shown rows

        public override void Refresh() { base.Refresh(); HoldLines(); }

        public override void UseLight(VisorHudLight light)
        {
            _light = light;
            _crosshair.UseLight(light);
            // Before Build there are no pictures or slots to relight, so only the crosshair takes
            // the light and is dropped.
            if (!Built) { _crosshair.Drop(); return; }
            _pictures.UseLight(light);
            for (int i = 0; i < _slots.Count; i++) _slots[i].Label.UseLight(light);
            ReportBox();
        }

        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            // If the returned attachment is not a control-tips view, _view stays null: SetLine
            // does nothing and LineRows returns 0.
            HudSurfaceAttachment held = _hairline.Attach(stockRoot);
            _view = held as IHudControlTipsView;
            if (_view != null)
            {
                RectTransform stock = HairlineControlTipsRenderer.PromptCursor;
                // HoldLines searches this parent for its "Lines" child.
                _instance = stock != null ? stock.parent : null;    // stable past every stock kill
                HoldLines();
                _view.SetCursor(false, Vector2.zero, 0f, string.Empty);
            }
            return held;
        }

        protected override void Build(RectTransform root)
        {
            _root = root;
            _font = Font();
            // The single-glyph ellipsis is used only when the font has that character.
            _ellipsis = _font != null && _font.HasCharacter('…', true, true) ? "…" : "...";
            // Stops ancestor canvas groups from fading or blocking the column, so only
            // SetGroupAlpha decides its alpha.
            Group.ignoreParentGroups = true;
            _slots.Clear();
            _rulers.Clear();
            UiThemeBundle.TryGetSprite(HudTheme.Hairline, SheetName, out Sprite sheet);
            _pictures = VisorTipSheetGraphic.Create(root, "Pictures", sheet, VisorTipColumn.PictureTint);
            _crosshair.Build(_font, sheet);
            // From here on, Tick runs every LateUpdate for as long as the root lives.
            root.gameObject.AddComponent<Driver>().Owner = this;
            _due = true;
            _column.Reset();
            _idleRow.Clear();
            // -1 together with _due makes the first Draw repaint whatever version the reset column
            // reports.
            _drawnVersion = -1;
            Draw();
            WriteAlpha(0f);
        }

        protected override void ReleaseOtherStock()
        {
            // Keeps a later Refresh or claim from catching the Lines group again once it has been
            // handed back.
            _released = true;
            _crosshair.Drop();
            CanvasGroup lines = _lines;
            _lines = null;
            if (lines != null) HudSuppressionRegistry.Release(lines, "SYVADEX.ImmersiveControlTips");
        }

        private void Tick()
        {
            VisorHudLight.Follow();
            VisorTipLinesHold.Keep(_lines);
            Draw();
            _crosshair.Draw();
            // Unscaled time lets the idle fade keep stepping while the game's time scale is zero.
            WriteAlpha(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Lays the rows into the column and repaints when they, the cursor or the column changed:
        /// each row's label and key caption into a text slot of this pass, the key pictures, and the
        /// ink and light box. A leading cursor row goes to the crosshair's tip while the cursor
        /// shows, and the column takes the rest.
        /// </summary>
        private void Draw()
        {
            if (!Built) return;
            _sheet = _pictures.HasSheet;
            // Example: cursor shown and three rows with row 0 marked Cursor gives first = 1; the
            // column gets rows 1–2 and the crosshair's tip gets row 0.
            bool tip = _cursorShown && _count > 0 && _rows[0].Cursor;
            int first = tip ? 1 : 0;
            // Layout runs on every Draw; a changed result shows up only as a new column version,
            // which the check below compares.
            _column.Set(_rows, first, _count - first, _measure, _ellipsis, _sheet);
            _crosshair.SetTip(_rows, tip, _measure, _ellipsis, _sheet);
            if (!_due && _column.Version == _drawnVersion) return;
            _due = false;
            _drawnVersion = _column.Version;
            // A fresh pass number marks which slots this repaint wrote, both for reuse in SlotFor
            // and for hiding below.
            _pass++;
            for (int i = 0; i < _column.Count; i++)
            {
                ref readonly VisorTipRow row = ref _column.Row(i);
                if (row.Label.Text.Length > 0) Write(in row.Label);
                if (row.HasPicture && row.Picture.Text.Text.Length > 0) Write(in row.Picture.Text);
            }
            // Slots this pass did not write are hidden, not removed.
            for (int i = 0; i < _slots.Count; i++) if (_slots[i].Pass != _pass) _slots[i].Label.Show(false);
            _pictures.Draw(_column);
            ReportBox();
        }

        private void Write(in VisorTipText text)
        {
            // A slot is keyed by cap and alignment, so labels of one style reuse the same objects
            // across passes.
            TextSlot slot = SlotFor(text.Cap, text.Align);
            slot.Pass = _pass;
            VisorFrameLabel label = slot.Label;
            label.SetText(text.Text);
            label.SetSpacing(text.Spacing);
            label.SetLevel(text.Level);
            label.Place(text.X, text.Y, text.Slope, 0f, 0f);
            label.Show(true);
        }

        private TextSlot SlotFor(float cap, VisorAlign align)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                TextSlot candidate = _slots[i];
                // A slot already written this pass is skipped. Example: two labels of one cap and
                // alignment in a pass take two slots, and a new one is created only when none is
                // free.
                if (candidate.Pass != _pass && candidate.Cap == cap && candidate.Align == align) return candidate;
            }
            TextSlot slot = new TextSlot(Label("Text", cap, align), cap, align);
            slot.Label.UseLight(_light);
            _slots.Add(slot);
            return slot;
        }

        private float Measure(string text, in VisorText style)
        {
            // Measuring uses separate hidden rulers, one per cap, so it never disturbs text drawn
            // in the current pass.
            VisorFrameLabel ruler = RulerFor(style.Cap);
            ruler.SetSpacing(style.Spacing);
            ruler.SetText(text);
            return ruler.Measure();
        }

        private VisorFrameLabel RulerFor(float cap)
        {
            for (int i = 0; i < _rulers.Count; i++) if (_rulers[i].Cap == cap) return _rulers[i].Label;
            TextSlot slot = new TextSlot(Label("Ruler", cap, VisorAlign.Left), cap, VisorAlign.Left);
            slot.Label.Show(false);
            _rulers.Add(slot);
            return slot.Label;
        }

        private VisorFrameLabel Label(string name, float cap, VisorAlign align)
        {
            return VisorPaint.Label(_root, _font, new VisorText { Text = name, Cap = cap, Align = align, Colour = ImmersiveStyle.Frame });
        }

        private void ReportBox()
        {
            // Not built means nothing to report, so any earlier ink box is withdrawn.
            if (!Built) { _visorInk?.Clear(this); return; }
            if (_visorInk != null)
            {
                // Ink is reported only while the attachment shows and the column has ink; the
                // light cover below follows the column bounds whether or not it shows.
                if (Shows && _column.Ink(out float l, out float t, out float r, out float b)) _visorInk.Report(this, l, t, r, b);
                else _visorInk.Clear(this);
            }
            if (_light != null)
            {
                _column.Bounds(out float l, out float t, out float r, out float b);
                _light.Cover(this, l, t, r, b, false);
            }
        }

        public void UseInk(VisorInk ink)
        {
            // Switching to a different ink clears this attachment's box from the old one first.
            if (!ReferenceEquals(ink, _visorInk)) _visorInk?.Clear(this);
            _visorInk = ink;
            ReportBox();
        }

        protected override void ShowsChanged() { ReportBox(); }

        private void WriteAlpha(float delta)
        {
            float layer = ZenririxPromptOverlay.TipsLayerAlpha();
            // The idle row advances by the frame delta with the quiet time, the overlay's
            // tips-layer alpha and the drawn row count.
            _idleRow.Step(delta, _quiet, layer, _column.Count);
            SetGroupAlpha(VisorTipColumn.GroupAlpha(layer, _entrance, _idle, _idleRow));
        }

        /// Catches the hairline stack the moment its Lines instance lands: the effect timeline reveals
        /// the group once and never again, so the prime from settle time goes stale.
        private void HoldLines()
        {
            // Once released, the group belongs to the suppression registry and is left alone.
            if (_released) return;
            if (_lines == null)
            {
                Transform child = _instance != null ? _instance.Find("Lines") : null;
                // No Lines child yet: the next Refresh or claim tries again.
                if (child == null) return;
                CanvasGroup group = child.GetComponent<CanvasGroup>();
                // A Lines child without a CanvasGroup gets one, so the hold always has a group to
                // act on.
                _lines = group != null ? group : child.gameObject.AddComponent<CanvasGroup>();
            }
            VisorTipLinesHold.Keep(_lines);
        }

        private bool SameRows(ControlTipRow[] rows, int count)
        {
            for (int i = 0; i < count; i++)
            {
                ref ControlTipRow incoming = ref rows[i];
                ref ControlTipRow held = ref _rows[i];
                // Rows match only when Hold, Pad, Cursor and the three strings all match.
                if (incoming.Hold != held.Hold || incoming.Pad != held.Pad || incoming.Cursor != held.Cursor
                    || !Same(incoming.Label, held.Label) || !Same(incoming.Token, held.Token) || !Same(incoming.Path, held.Path)) return false;
            }
            return true;
        }

        /// <summary>
        /// Two nulls count as the same; otherwise strings compare ordinally, with the reference
        /// check as a shortcut.
        /// </summary>
        private static bool Same(string a, string b) { return ReferenceEquals(a, b) || string.Equals(a, b, System.StringComparison.Ordinal); }

        /// <summary>
        /// Pass holds the number of the last Draw pass that wrote this slot.
        /// </summary>
        private sealed class TextSlot
        {
            internal readonly VisorFrameLabel Label;
            internal readonly float Cap;
            internal readonly VisorAlign Align;
            internal int Pass;
            internal TextSlot(VisorFrameLabel label, float cap, VisorAlign align)
            { Label = label; Cap = cap; Align = align; }
        }

        /// <summary>
        /// A high execution order makes this LateUpdate run after scripts left at the default
        /// order.
        /// </summary>
        [DefaultExecutionOrder(10000)]
        private sealed class Driver : MonoBehaviour
        {
            internal VisorFrameControlTipsAttachment Owner;
            private void LateUpdate() { Owner?.Tick(); }   // past the lobby's stock-chrome keep in Update
        }
    }
}
