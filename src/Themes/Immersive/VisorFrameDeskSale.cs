/*
 * Draws the desk-sale receipt on visor glass from a receipt model instead of the stock row and
 * total setters, which are empty here. The renderer opens one attachment per root and tracks them
 * for HasLiveAttachment. SetReceipt hands the receipt's snapshot and total text to
 * VisorDeskReceiptModel and redraws; SetVisible and Play drive the model's show/hide alpha against
 * Time.time. Build creates the glow and ink stroke layers and every label at its glass position,
 * then paints once. Draw copies the model's texts, levels and row visibility into the labels,
 * redraws the rules only when their lower y changes, and reports a light box.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// Treatment-2 executor of the desk-sale surface: rows, totals and the shared reveal/hide/reset
    /// model.
    [ImmersiveSurface(HudSurface.DeskSale)]
    internal sealed class VisorFrameDeskSaleRenderer : VisorFrameRenderer
    {
        /// <summary>
        /// HasLiveAttachment asks this list whether any opened attachment is still live.
        /// </summary>
        private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

        internal override bool HasLiveAttachment { get { return VisorFrameAttachment.AnyLive(_attachments); } }
        public override HudSurfaceAttachment Attach(Transform root)
        {
            return VisorFrameAttachment.Open(new VisorFrameDeskSaleAttachment(), root, _attachments);
        }
    }

    internal sealed class VisorFrameDeskSaleAttachment : VisorFrameAttachment, IHudDeskSaleView, IVisorDeskSaleView
    {
        /// <summary>
        /// Eight label sets are built; Draw shows row i only while i is below the model's RowCount.
        /// </summary>
        private const int Rows = 8;

        private DeskSaleReceipt _receipt;
        private VisorHudLight _light;
        private VisorFrameInk _glow;
        private VisorFrameInk _ink;
        private VisorFrameLabel _paycheck;
        private VisorFrameLabel _sold;
        private VisorFrameLabel _more;
        private VisorFrameLabel _totalLabel;
        private VisorFrameLabel _total;
        private readonly VisorDeskReceiptModel _model = new VisorDeskReceiptModel();
        private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
        private readonly VisorFrameLabel[] _names = new VisorFrameLabel[Rows];       // the row's name box
        private readonly VisorFrameLabel[] _counts = new VisorFrameLabel[Rows];      // and its count run, right edge below
        private readonly VisorFrameLabel[] _values = new VisorFrameLabel[Rows];      // the row's credited cash
        private readonly VisorFrameLabel[] _uncredited = new VisorFrameLabel[Rows];  // or the row's no-credit note
        /// <summary>
        /// NaN means no rules drawn; float.Equals treats two NaNs as equal, so a second no-receipt
        /// draw is skipped.
        /// </summary>
        private float _rulesAt = float.NaN;                                          // the last y the rules drew at

        internal VisorFrameDeskSaleAttachment() : base("VisorFrameDeskSale") { }

        /// Live field objects — False before Build and the overlay's object bin; the reset maps repeat
        /// into one draw, and markup-bearing singletons do not take their full write.
        private bool Drawn { get { return Built && _total != null; } }

        public void SetReceipt(DeskSaleReceipt receipt)
        {
            // Only a different receipt object is read; the same object passed again leaves the
            // model unchanged.
            if (ReferenceEquals(receipt, _receipt)) return;   // the overlay re-drives every frame
            _receipt = receipt;
            _model.Set(receipt != null ? receipt.Snapshot : null, receipt != null ? receipt.TotalValueText : null);
            SetGroupAlpha(_model.Alpha(Time.time));
            Draw();
        }
        public void SetVisible(bool visible)
        {
            // No alpha work when the model reports the visibility did not change.
            if (!_model.SetVisible(visible)) return;
            VisorHudLight.Follow();   // a reveal landing in the reveal window: its gate-time ink must caust now
            SetGroupAlpha(_model.Alpha(Time.time));
        }
        public override float Play(HudMotionCue cue)
        {
            // Returns whatever the model's Show or Hide returns; every other cue gives 0.
            if (cue == HudMotionCue.Reveal) return _model.Show(Time.time);
            if (cue == HudMotionCue.Hide) return _model.Hide(Time.time);
            return 0f;
        }
        public void SetHeading(string text) { }
        public void SetRows(ReadOnlySpan<HudDeskSaleRow> rows) { }
        public void SetScroll(float fraction) { }                    // the receipt never scrolls
        public void SetScrollHint(string text) { }
        public void SetTotal(string label, string value) { }
        public override void UseLight(VisorHudLight light)
        {
            // Unbuilt: the light and every label reference are dropped so none points at objects
            // from an earlier build.
            if (!Built) { _light = null; ForgetObjects(); return; }
            _light = light;
            if (!Drawn) return;
            _paycheck.UseLight(light);
            _sold.UseLight(light);
            for (int i = 0; i < Rows; i++)
            {
                _names[i].UseLight(light);
                _counts[i].UseLight(light);
                _values[i].UseLight(light);
                _uncredited[i].UseLight(light);
            }
            _more.UseLight(light);
            _totalLabel.UseLight(light);
            _total.UseLight(light);
            // Only the ink layer's material follows the light; the glow layer keeps its own.
            _ink.material = light != null ? light.GraphicMaterial : null;   // a rebuild drops the kit's stock override
            CoverLight();
        }
        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot) { return null; }   // the stock leaves run on their own timelines
        protected override void Build(RectTransform root)
        {
            TMP_FontAsset font = Font();
            root.gameObject.AddComponent<Canvas>();   // own sort, above everything the overlay painted earlier
            _glow = VisorFrameInk.Create(root, "RulesGlow", _strokes, true);
            _ink = VisorFrameInk.Create(root, "RulesInk", _strokes, false);
            _strokes.Clear();
            _rulesAt = float.NaN;   // force the first rule draw into the new strokes
            // The model gets the font's advance at the same cap as the total value, and the
            // single-glyph ellipsis only when the font has it.
            _model.SetFont(VisorFontRuler.AdvancePerCap(root, font, 25.391022f, 0.86f, false), font != null && font.HasCharacter('…', true, true) ? "…" : "...");
            _paycheck = Label(root, "Paycheck", font, 12.695511f, 0.60f, TextAlignmentOptions.BaselineLeft, 5.4229937f, false);
            _paycheck.SetText("PAYCHECK");
            VisorFrameGlassBend.Place(_paycheck, 1670.1736f, 291.99673f);
            _sold = Label(root, "Sold", font, 12.695511f, 0.60f, TextAlignmentOptions.BaselineRight, 3.253796f, false);
            VisorFrameGlassBend.Place(_sold, 2169.0889f, 291.99673f);
            for (int i = 0; i < Rows; i++)
            {
                float y = VisorDeskReceiptModel.RowY(i);
                _names[i] = Label(root, "Name" + i, font, 13.711152f, 0.9f, TextAlignmentOptions.BaselineLeft, 1.0845987f, false);
                VisorFrameGlassBend.Place(_names[i], 1670.1736f, y);
                // Counts are left unplaced here because Draw positions them at the model's
                // CountRight for each row.
                _counts[i] = Label(root, "Count" + i, font, 12.695511f, 0.60f, TextAlignmentOptions.BaselineRight, 0f, false);
                _values[i] = Label(root, "Value" + i, font, 16.250254f, 1f, TextAlignmentOptions.BaselineRight, 0f, true);
                VisorFrameGlassBend.Place(_values[i], 2169.0889f, y);
                _uncredited[i] = Label(root, "NotCredited" + i, font, 12.695511f, 0.45f, TextAlignmentOptions.BaselineRight, 3.253796f, false);
                // Value and no-credit note share one position; Draw shows at most one of them per
                // row.
                VisorFrameGlassBend.Place(_uncredited[i], 2169.0889f, y);
            }
            _more = Label(root, "More", font, 12.695511f, 0.60f, TextAlignmentOptions.BaselineLeft, 3.253796f, false);
            VisorFrameGlassBend.Place(_more, 1670.1736f, VisorDeskReceiptModel.MoreY);
            _totalLabel = Label(root, "TotalLabel", font, 12.695511f, 0.60f, TextAlignmentOptions.BaselineLeft, 5.4229937f, false);
            _totalLabel.SetText("TOTAL");
            _total = Label(root, "Total", font, 25.391022f, 1f, TextAlignmentOptions.BaselineRight, 2.1691973f, false);
            SetGroupAlpha(_model.Alpha(Time.time));
            Draw();   // a no-receipt rebuild tears the stock off-screen without a play: paint the idle empty state now
        }
        private static VisorFrameLabel Label(RectTransform root, string name, TMP_FontAsset font, float cap, float level,
            TextAlignmentOptions alignment, float spacing, bool heavy = false)
        {
            VisorFrameLabel label = new VisorFrameLabel(root, name, font, cap, level, alignment, ImmersiveStyle.Frame, heavy, 0f, false);
            label.SetSpacing(spacing);
            return label;
        }
        private void Draw()
        {
            if (!Drawn) return;
            bool receipt = _model.HasReceipt;
            _paycheck.Show(receipt);
            _sold.SetText(_model.Sold);
            _sold.Show(receipt);
            for (int i = 0; i < Rows; i++)
            {
                // Texts and levels are written for all eight rows, but only rows below RowCount
                // are shown.
                bool shown = i < _model.RowCount;
                bool credited = _model.Credited(i);
                _names[i].SetText(_model.Name(i));
                _names[i].SetLevel(_model.NameLevel(i));
                _counts[i].SetText(_model.Count(i));
                _counts[i].SetLevel(_model.CountLevel(i));
                VisorFrameGlassBend.Place(_counts[i], _model.CountRight(i), VisorDeskReceiptModel.RowY(i));
                (credited ? _values[i] : _uncredited[i]).SetText(_model.Value(i));   // the stock prints exactly one of the two per row
                _names[i].Show(shown);
                _counts[i].Show(shown);
                _values[i].Show(shown && credited);
                _uncredited[i].Show(shown && !credited);
            }
            _more.SetText(_model.More);
            // The overflow line shows only when the model's More text is non-empty.
            _more.Show(_model.More.Length > 0);
            // The total's label and value are placed on every draw because their y comes from the
            // model.
            VisorFrameGlassBend.Place(_totalLabel, 1670.1736f, _model.TotalY);
            _totalLabel.Show(receipt);
            _total.SetText(_model.Total);
            VisorFrameGlassBend.Place(_total, 2169.0889f, _model.TotalValueY);
            _total.Show(receipt);
            DrawRules(receipt);
            CoverLight();
        }
        private void DrawRules(bool receipt)
        {
            // Example: when the receipt is removed, lower becomes NaN and no longer equals the
            // last rule y, so the strokes are cleared, nothing is ruled, and both layers repaint
            // empty.
            float lower = receipt ? _model.LowerRuleY : float.NaN;
            if (lower.Equals(_rulesAt)) return;   // the rules are stock-position ink: only glass or a total move redraws them
            _rulesAt = lower;
            _strokes.Clear();
            if (receipt)
            {
                // Both rules run between the same left and right column xs used by the labels.
                Rule(VisorDeskReceiptModel.UpperRuleY);
                Rule(lower);
            }
            // Glow and ink both draw from the one shared stroke list; marking them dirty makes
            // both rebuild from it.
            _glow.SetVerticesDirty();
            _ink.SetVerticesDirty();
        }
        private void Rule(float y) { VisorFrameGlassBend.Rule(_strokes, 1670.1736f, 2169.0889f, y, 0.5f, 1.679f, ImmersiveStyle.Frame); }
        private void CoverLight()
        {
            if (_light == null) return;
            if (!_model.HasReceipt) { _light.Cover(this, 0f, 0f, 0f, 0f, false); return; }   // an empty stock box catches nearly no light
            // The wrap's left band visibly caustics the far-left lines: the ellipse rim is the
            // ambient's boundary there, so the pad reaches past its feather.
            _light.Cover(this, _model.BoxLeft - 14.5f, _model.BoxTop - 14.5f,
                _model.BoxRight + 14.5f, _model.BoxBottom + 14.5f, false);
        }
        private void ForgetObjects()
        {
            // Only references are cleared here; the objects themselves are not destroyed.
            _glow = null;
            _ink = null;
            _paycheck = _sold = _more = _totalLabel = _total = null;
            Array.Clear(_names, 0, Rows);
            Array.Clear(_counts, 0, Rows);
            Array.Clear(_values, 0, Rows);
            Array.Clear(_uncredited, 0, Rows);
        }
    }
}
