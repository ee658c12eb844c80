using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    /// <summary>
    /// The player menu in the hairline language: every known part and text of the mounted menu is
    /// repainted with HairlinePlayerMenuLook's inks, alphas, font, casing and spacing, and cards and
    /// actions wear bracket marks inked by their selection. Every repaint is given back on restore.
    /// </summary>
    internal sealed class HairlinePlayerMenuAttachment : HudAttachmentBase
    {
        private const string FontStyleKey = "fontStyle";

        /// <summary>A card or action and its bracket marks, re-inked on every pass.</summary>
        private sealed class Marked
        {
            internal Transform Node;
            internal PlayerMenuCard Card;
            internal Selectable Action;
            internal Image[] Marks;
        }

        private readonly RectTransform _root;
        private readonly HudStockRestoreLedger _ledger = new();
        /// <summary>Each part is tracked in the ledger once, however many passes see it.</summary>
        private readonly HashSet<Component> _tracked = new();
        /// <summary>The stock colour of every painted graphic, as the ledger last read it.</summary>
        private readonly Dictionary<Graphic, Color> _stock = new();
        private readonly List<Marked> _marked = new();
        private PlayerMenuPalette _palette;
        private TMP_FontAsset _font;
        private int _failuresReported;

        private HairlinePlayerMenuAttachment(RectTransform root)
        {
            _root = root;
            OnRestore(RestoreStock);
            UpgradesThemeCoverage.Register(root);
        }

        internal static HairlinePlayerMenuAttachment Attach(RectTransform root)
        {
            var attachment = new HairlinePlayerMenuAttachment(root);
            try
            {
                attachment._font = HairlineStyle.Font(null);
                attachment.Pass();
            }
            catch
            {
                attachment.Dispose();
                throw;
            }
            return attachment;
        }

        public override void Refresh()
        {
            if (IsDisposed || _root == null) return;
            Pass();
        }

        /// <summary>
        /// The palette is read first, so the tone tests follow a theme change; stock values are
        /// re-read by the reapply before the walk styles new objects and the marks are re-inked.
        /// </summary>
        private void Pass()
        {
            _palette = ReadPalette();
            _ledger.ReapplyAll();
            Walk(_root, _root.name, false);
            InkMarks();
            HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "player menu");
        }

        private void Walk(Transform parent, string parentName, bool sectionPanel)
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                var name = child.name;
                var part = sectionPanel
                    ? PlayerMenuParts.ClassifySectionChild(name, parentName)
                    : PlayerMenuParts.Classify(name, parentName);
                // The theme's own chrome and everything under it is never styled.
                if (part == PlayerMenuPart.Skip) continue;
                if (part == PlayerMenuPart.CloneArt) part = PlayerMenuParts.Classify(name, parentName);
                Style(child, name, parentName, part);
                Walk(child, name, PlayerMenuParts.IsSectionPanel(name, parentName));
            }
        }

        private void Style(Transform node, string name, string parentName, PlayerMenuPart part)
        {
            var text = node.GetComponent<TMP_Text>();
            if (text != null)
            {
                // Icon glyph texts keep their stock look.
                if (!PlayerMenuParts.IsIconText(name) && Untracked(text)) Letter(text, name, parentName);
                return;
            }

            var graphic = node.GetComponent<Graphic>();
            if (!Untracked(graphic)) return;
            switch (part)
            {
                case PlayerMenuPart.Overlay: Paint(graphic, _ => Black(HairlinePlayerMenuLook.OverlayAlpha)); break;
                case PlayerMenuPart.Plate:
                case PlayerMenuPart.Section:
                case PlayerMenuPart.Header:
                case PlayerMenuPart.Footer: Paint(graphic, _ => Black(HairlinePlayerMenuLook.PlateAlpha)); break;
                case PlayerMenuPart.Backing:
                case PlayerMenuPart.Tab: Paint(graphic, _ => Black(HairlinePlayerMenuLook.BackingAlpha)); break;
                // The stock art and borders give way to the hairline marks.
                case PlayerMenuPart.Texture:
                case PlayerMenuPart.StockBorder: Paint(graphic, _ => Color.clear); break;
                case PlayerMenuPart.Track:
                case PlayerMenuPart.ScrollTrack: Paint(graphic, _ => Ink(HairlineUpgradesInk.Ink, HairlinePlayerMenuLook.TrackAlpha)); break;
                case PlayerMenuPart.ScrollHandle: Paint(graphic, _ => Ink(HairlineUpgradesInk.Ink, HairlinePlayerMenuLook.HandleAlpha)); break;
                case PlayerMenuPart.Rule:
                    Paint(graphic, _ => PlayerMenuParts.TierLineOf(name) == PlayerMenuLine.None
                        ? HairlineUpgradesHudChrome.InkColor(HairlineUpgradesInk.InkDim)
                        : Ink(HairlineUpgradesInk.Ink, HairlinePlayerMenuLook.TierRuleAlpha));
                    break;
                case PlayerMenuPart.Underline:
                case PlayerMenuPart.Marker:
                case PlayerMenuPart.Meter:
                case PlayerMenuPart.FocusRing:
                case PlayerMenuPart.RowOutline: Paint(graphic, _ => HairlineUpgradesHudChrome.InkColor(HairlineUpgradesInk.Accent)); break;
                case PlayerMenuPart.Glyph:
                case PlayerMenuPart.HintGlyph:
                case PlayerMenuPart.Pip:
                case PlayerMenuPart.PipOutline:
                case PlayerMenuPart.MarkerOutline:
                    Paint(graphic, stock => Stock(stock, HairlinePlayerMenuLook.GlyphInk(ToneOf(stock))));
                    break;
                // Fills keep their role: danger and accent tones show, the rest sinks into the plate.
                case PlayerMenuPart.Fill:
                    Paint(graphic, stock => ToneOf(stock) switch
                    {
                        PlayerMenuTone.Danger => Stock(stock, HairlineUpgradesInk.Danger),
                        PlayerMenuTone.Accent or PlayerMenuTone.Highlight => Stock(stock, HairlineUpgradesInk.Accent),
                        _ => Black(HairlinePlayerMenuLook.BackingAlpha)
                    });
                    break;
                case PlayerMenuPart.Card:
                    Paint(graphic, _ => Black(HairlinePlayerMenuLook.BackingAlpha));
                    Mark(node, PlayerMenuParts.CardOf(name), null, HairlinePlayerMenuLook.CardBracketArmPx);
                    break;
                case PlayerMenuPart.Action:
                    Paint(graphic, _ => Black(HairlinePlayerMenuLook.BackingAlpha));
                    Mark(node, PlayerMenuCard.None, node.GetComponent<Selectable>(), HairlinePlayerMenuLook.ActionBracketArmPx);
                    break;
            }
        }

        /// <summary>Font, ink by role and tone, themed casing, and the role's spacing fitted to the box.</summary>
        private void Letter(TMP_Text text, string name, string parentName)
        {
            var role = PlayerMenuParts.ClassifyText(name, parentName);
            HairlineUpgradesHudChrome.TrackFont(_ledger, text, _font, null);
            Paint(text, stock =>
            {
                var tone = ToneOf(stock);
                var ink = PlayerMenuParts.IsPriceText(name) ? HairlinePlayerMenuLook.PriceInk(tone, false)
                    : role == PlayerMenuText.Metric ? HairlinePlayerMenuLook.MetricInk(false, tone)
                    : HairlinePlayerMenuLook.TextInk(role, tone, false);
                return Stock(stock, ink);
            });
            HairlineContractChrome.TrackOverrideColorTags(_ledger, text);
            _ledger.Apply(text, FontStyleKey, () => text.fontStyle, value => text.fontStyle = value,
                stock => (FontStyles)HairlinePlayerMenuLook.ThemedFontStyle(role, (int)stock), () => text != null);
            // Paragraphs keep their stock spacing (NaN).
            if (float.IsNaN(HairlinePlayerMenuLook.Spacing(role))) return;
            var floor = HairlinePlayerMenuLook.FitFloor(name, parentName);
            _ledger.Apply(text, "characterSpacing", () => text.characterSpacing, value => text.characterSpacing = value,
                stock => HairlinePlayerMenuLook.FitSpacing(role, PlayerMenuTextFit.Measure(text, role, text.fontSize,
                    HairlinePlayerMenuLook.Spacing(role), floor, out _, HairlinePlayerMenuLook.FitOverflow)),
                () => text != null);
        }

        /// <summary>Paints through the ledger and keeps the stock colour it reads for the tone tests.</summary>
        private void Paint(Graphic graphic, Func<Color, Color> themed) =>
            HairlineUpgradesHudChrome.TrackColor(_ledger, graphic, stock =>
            {
                _stock[graphic] = stock;
                return themed(stock);
            });

        /// <summary>Adds bracket marks under a card or action once; InkMarks colours them.</summary>
        private void Mark(Transform node, PlayerMenuCard card, Selectable action, float armPx)
        {
            if (!(node is RectTransform rect)) return;
            var pixel = HairlineChrome.LocalPer1080Px(rect);
            // The holder's name starts with the chrome prefix, so the walk skips it.
            var holder = Own(HairlineChrome.CreateRect(rect, HairlinePlayerMenuLook.Brackets));
            var marks = HairlineChrome.CreateBrackets(holder, armPx * pixel, HairlineStyle.StrokePx * pixel, HairlineStyle.InkDim, false);
            _marked.Add(new Marked { Node = node, Card = card, Action = action, Marks = marks });
        }

        /// <summary>A card takes the accent while selected, an action dims while it cannot be used.</summary>
        private void InkMarks()
        {
            for (var i = _marked.Count - 1; i >= 0; i--)
            {
                var marked = _marked[i];
                if (marked.Node == null) { _marked.RemoveAt(i); continue; }
                var ink = marked.Card == PlayerMenuCard.None
                    ? HairlinePlayerMenuLook.ActionInk(marked.Action == null || marked.Action.interactable)
                    : HairlinePlayerMenuLook.CardInk(CardSelected(marked.Node, marked.Card));
                var colour = HairlineUpgradesHudChrome.InkColor(ink);
                foreach (var mark in marked.Marks)
                    if (mark != null && mark.color != colour) mark.color = colour;
            }
        }

        /// <summary>The card's selection cue, read at its stock colour when the theme has painted it.</summary>
        private bool CardSelected(Transform card, PlayerMenuCard kind)
        {
            var cueName = PlayerMenuParts.SelectionCue(kind);
            var cue = cueName != null ? HairlineUpgradesHudChrome.Child<Graphic>(card, cueName) : null;
            if (cue == null) return false;
            var colour = _stock.TryGetValue(cue, out var stock) ? stock : cue.color;
            return PlayerMenuParts.IsCardSelected(kind, cue.gameObject.activeInHierarchy, ToneOf(colour));
        }

        /// <summary>The ink's colour with the stock alpha kept as a factor.</summary>
        private static Color Stock(Color stock, HairlineUpgradesInk ink)
        {
            var colour = HairlineUpgradesHudChrome.InkColor(ink);
            colour.a = HairlinePlayerMenuLook.InkAlpha(stock.a, colour.a);
            return colour;
        }

        private static Color Ink(HairlineUpgradesInk ink, float alpha)
        {
            var colour = HairlineUpgradesHudChrome.InkColor(ink);
            colour.a = alpha;
            return colour;
        }

        private static Color Black(float alpha) => new(0f, 0f, 0f, alpha);

        private static PlayerMenuPalette ReadPalette()
        {
            var p = UiTheme.Palette;
            return new PlayerMenuPalette(Rgb(p.Accent), Rgb(p.Dim), Rgb(p.Muted), Rgb(p.Warning), Rgb(p.Danger));
        }

        private static PlayerMenuRgb Rgb(Color color) => new(color.r, color.g, color.b);

        private PlayerMenuTone ToneOf(Color color) => _palette.Tone(Rgb(color));

        /// <summary>False for a null part or one already seen; the Add records the part.</summary>
        private bool Untracked(Component part) => part != null && _tracked.Add(part);

        private void RestoreStock()
        {
            _ledger.RestoreAll();
            _marked.Clear();
            HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "player menu");
        }

        protected override void OnDisposed() => UpgradesThemeCoverage.Unregister(_root);
    }
}
