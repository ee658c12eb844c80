/*
 * Themes one token strip in place and can give every change back. Attach builds the attachment,
 * loads the theme font, builds the chrome, then themes the root plate and the classified children
 * through a restore ledger. If any step throws, it disposes the half-built attachment and
 * rethrows. Refresh first reapplies everything already recorded. It rebuilds the chrome only when
 * the canvas pixel scale changed, and it themes only children that no earlier pass has seen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    /// <summary>
    /// One mounted gain token strip in the hairline language: a dark plate whose corners wear the
    /// theme's bracket marks, a dim rule with ticks, and the counter in the theme's font and ink.
    /// Every repaint is given back on restore.
    /// </summary>
    internal sealed class HairlineTokenStripAttachment : HudAttachmentBase
    {
        private readonly RectTransform _root;
        /// <summary>
        /// Components already handed to the ledger; ReapplyAll keeps those themed, so ResolveParts
        /// records only newcomers.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Component> _tracked = new();
        private readonly HudStockRestoreLedger _ledger = new();
        private TMP_FontAsset _font;
        private RectTransform _chrome;
        /// <summary>
        /// NaN never equals any value, so the first BuildChrome always builds.
        /// </summary>
        private float _appliedPixel = float.NaN;
        /// <summary>
        /// Passed by ref to WarnLedgerFailures, which keeps its count of failures already reported
        /// here.
        /// </summary>
        private int _failuresReported;

        private HairlineTokenStripAttachment(RectTransform root)
        {
            _root = root;
            // Restore hooks are registered before anything is recorded or built.
            OnRestore(RestoreStock);
            OnRestore(RemoveChrome);
            // Balanced by Unregister in OnDisposed.
            UpgradesThemeCoverage.Register(root);
        }

        internal static HairlineTokenStripAttachment Attach(RectTransform root)
        {
            HairlineTokenStripAttachment attachment = new HairlineTokenStripAttachment(root);
            try
            {
                attachment._font = HairlineStyle.Font();
                attachment.BuildChrome();
                attachment.ResolveParts();
                attachment.ReportLedgerFailures();
            }
            catch
            {
                // Any partial ledger records and chrome are left to disposal, and the original
                // exception is rethrown unchanged.
                attachment.Dispose();
                throw;
            }
            return attachment;
        }

        public override void Refresh()
        {
            if (IsDisposed || _root == null) return;
            _ledger.ReapplyAll();
            BuildChrome();
            ResolveParts();
            ReportLedgerFailures();
        }

        private void BuildChrome()
        {
            float pixel = HairlineChrome.CanvasPer1080Px(_root);
            // Skips the rebuild when the scale is unchanged and the chrome still exists; a scale
            // change gives a full rebuild.
            if (pixel == _appliedPixel && _chrome != null) return;
            _appliedPixel = pixel;
            // The old chrome goes before its replacement is created, so two copies never coexist.
            HairlineContractChrome.DestroyDetached(_chrome);
            _chrome = HairlineChrome.CreateRect(_root, "HairlineTokenStripChrome");
            // As first sibling it draws behind the strip's stock children.
            _chrome.SetAsFirstSibling();
            // Sizes are per-1080 pixels: at pixel 2 the stroke is 3, the bracket arms 20 and the
            // rule inset 24.
            float stroke = 1.5f * pixel;
            HairlineChrome.CreateBrackets(_chrome, 10f * pixel, stroke,
                HairlineStyle.Ink, true);
            Color ink = HairlineUpgradesHudChrome.InkColor(HairlineUpgradesInk.InkDim);
            float rule = 12f * pixel;
            // Stretched along the bottom edge and lifted 7 px plus half a stroke; a width delta of
            // −2 × rule makes it 24 scaled px shorter than the plate.
            Image top = HairlineChrome.CreateLine(_chrome, "HairlineTokenStripChromeRule", ink,
                Vector2.zero, new Vector2(1f, 0f),
                new Vector2(0f, 7f * pixel + stroke * 0.5f),
                new Vector2(-2f * rule, stroke));
            float[] fractions = HairlineUpgradesHudLook.TokenRuleTickFractions;
            Vector2 span = new Vector2(stroke, 6f * pixel);
            for (int i = 0; i < fractions.Length; i++)
            {
                // Each tick is anchored at its fraction along the rule, centred vertically, one
                // stroke wide and 6 px tall.
                Vector2 anchor = new Vector2(fractions[i], 0.5f);
                HairlineChrome.CreateLine(top.rectTransform,
                    "HairlineTokenStripChromeTick" + i, ink, anchor, anchor, Vector2.zero, span);
            }
        }

        private void ResolveParts()
        {
            Image back = _root.GetComponent<Image>();
            if (Untracked(back))
                HairlineUpgradesHudChrome.TrackColor(_ledger, back,
                    HairlineUpgradesHudChrome.InkColor(HairlineUpgradesInk.Plate));
            for (int i = 0; i < _root.childCount; i++)
            {
                Transform element = _root.GetChild(i);
                // Children are classified by name only; any that are neither Frame nor Counter
                // stay stock.
                switch (HairlineUpgradesHudLook.ClassifyTokenStripChild(element.name))
                {
                    case HairlineTokenStripPart.Frame:
                        Graphic frame = element.GetComponent<Graphic>();
                        if (Untracked(frame))
                            HairlineContractChrome.TrackDisabled(_ledger, frame);
                        break;
                    case HairlineTokenStripPart.Counter:
                        TMP_Text text = element.GetComponent<TMP_Text>();
                        if (Untracked(text))
                        {
                            // A null material makes TrackFont use the font's own material; a null
                            // font records nothing.
                            HairlineContractChrome.TrackFont(_ledger, text, _font, null);
                            HairlineUpgradesHudChrome.TrackColor(_ledger, text, HairlineStyle.Ink);
                            HairlineContractChrome.TrackOverrideColorTags(_ledger, text);
                            // Adds only the upper-case bit; the counter's other stock styles
                            // remain.
                            HairlineUpgradesHudChrome.TrackUpperCase(_ledger, text);
                            HairlineUpgradesHudChrome.TrackSpacing(_ledger, text,
                                HairlinePlayerMenuLook.LabelSpacing);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Null never counts as untracked; HashSet.Add returns false for a component seen before,
        /// so each part is themed once.
        /// </summary>
        private bool Untracked(Component part) => part != null && _tracked.Add(part);

        private void RemoveChrome()
        {
            HairlineContractChrome.DestroyDetached(_chrome);
            _chrome = null;
        }

        private void RestoreStock()
        {
            // Restores first, then reports, so failures during restore are also warned about.
            _ledger.RestoreAll();
            ReportLedgerFailures();
        }

        protected override void OnDisposed() => UpgradesThemeCoverage.Unregister(_root);

        private void ReportLedgerFailures() =>
            HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "token strip");
    }

    /// <summary>The token strip's hairline surface renderer.</summary>
    internal sealed class HairlineTokenStripRenderer : HudSurfaceRenderer
    {
        public override HudSurfaceAttachment Attach(Transform root)
        {
            // Both the RectTransform type and a TokenStrip classification of the root name are
            // required; either failing throws.
            if (!(root is RectTransform rect) ||
                HairlineUpgradesHudLook.ClassifyRoot(root.name) != HairlineUpgradesHudRoot.TokenStrip)
                throw new System.ArgumentException(
                    "The token strip root must be the RectTransform ZENRIRIX_TokensGrantedExtension.",
                    nameof(root));
            return HairlineTokenStripAttachment.Attach(rect);
        }
    }
}
