/*
 * Holds the hairline player menu's look as constants and stateless functions: enum-to-ink mappings
 * for each text role, tone and state, letter spacing and font-style masks, fit floors, and
 * geometry rules for the gate label, the name line and a mark that overlaps an icon. Nothing here
 * keeps state, so callers may use any member in any order. The renderer only checks that the root
 * is a RectTransform and hands it to HairlinePlayerMenuAttachment.Attach.
 */
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    /// <summary>
    /// One vocabulary across the player menu: line weights, inks, spacing, casing and the
    /// gate arithmetic the hairline renderer applies.
    /// </summary>
    internal static class HairlinePlayerMenuLook
    {
        /// <summary>
        /// Object names for the chrome the menu adds; ChromeNames below gathers them.
        /// </summary>
        internal const string MotionHost = "HairlineMenuMotion";
        internal const string Brackets = "HairlineMenuBrackets";
        internal const string HeaderRule = "HairlineMenuHeaderRule";
        internal const string FooterRule = "HairlineMenuFooterRule";
        internal const string MetricRule = "HairlineMenuMetricRule";
        internal const string TabUnderline = "HairlineMenuTabUnderline";
        internal const string TierTopRule = "HairlineMenuTierTopRule";
        internal const string TierRail = "HairlineMenuTierRail";
        internal const string RuleLine = "HairlineMenuRuleLine";
        internal const string FocusSide = "HairlineMenuFocusSide";
        /// <summary>
        /// Holds each of the ten name constants above; a new constant is not included unless it is
        /// also added here.
        /// </summary>
        internal static readonly string[] ChromeNames = new[]
        {
            MotionHost, Brackets, HeaderRule, FooterRule, MetricRule, TabUnderline,
            TierTopRule, TierRail, RuleLine, FocusSide
        };

        /// <summary>
        /// Every line kind other than None gets the same 1.5 px stroke; None gets zero width.
        /// </summary>
        internal static float LineStrokePx(PlayerMenuLine kind) =>
            kind == PlayerMenuLine.None ? 0f : 1.5f;

        internal static HairlineUpgradesInk CardInk(bool selected) =>
            selected ? HairlineUpgradesInk.Accent : HairlineUpgradesInk.InkDim;

        internal static HairlineUpgradesInk ActionInk(bool interactable) =>
            interactable ? HairlineUpgradesInk.Ink : HairlineUpgradesInk.InkDim;

        /// <summary>
        /// One stock color answer per role: a tab wears ink only when selected; hint tones the
        /// accent- and highlight-tinted lines; action lines wear danger; everything else follows the tone.
        /// </summary>
        internal static HairlineUpgradesInk TextInk(PlayerMenuText role, PlayerMenuTone tone, bool dimmed)
        {
            switch (role)
            {
                // The tone alone decides through PlayerMenuParts.IsTabSelected; the dimmed flag
                // plays no part for tabs.
                case PlayerMenuText.Tab: return PlayerMenuParts.IsTabSelected(tone)
                    ? HairlineUpgradesInk.Ink : HairlineUpgradesInk.InkDim;
                // Only Accent and Highlight tones lift a hint to full ink; every other tone,
                // Danger included, gives MenuDim.
                case PlayerMenuText.Hint: return tone == PlayerMenuTone.Accent || tone == PlayerMenuTone.Highlight
                    ? HairlineUpgradesInk.Ink : HairlineUpgradesInk.MenuDim;
                // Danger is checked first, so a dimmed danger action still wears Danger rather
                // than InkDim.
                case PlayerMenuText.Action: return tone == PlayerMenuTone.Danger ? HairlineUpgradesInk.Danger
                    : (dimmed ? HairlineUpgradesInk.InkDim : HairlineUpgradesInk.Ink);
                // Covers every role not named above, Label and Paragraph included, and ignores the
                // dimmed flag: Danger → Danger, Dim → MenuDim, anything else → Ink.
                default: return tone == PlayerMenuTone.Danger ? HairlineUpgradesInk.Danger
                    : tone == PlayerMenuTone.Dim ? HairlineUpgradesInk.MenuDim : HairlineUpgradesInk.Ink;
            }
        }

        /// <summary>
        /// Under Accent only the count glyph takes the accent, and the rest of the price stays Ink;
        /// Dim and TitleRule give MenuDim; any other tone gives Ink.
        /// </summary>
        internal static HairlineUpgradesInk PriceInk(PlayerMenuTone tone, bool countGlyph) =>
            tone == PlayerMenuTone.Accent
                ? (countGlyph ? HairlineUpgradesInk.Accent : HairlineUpgradesInk.Ink)
                : (tone == PlayerMenuTone.Dim || tone == PlayerMenuTone.TitleRule
                    ? HairlineUpgradesInk.MenuDim : HairlineUpgradesInk.Ink);

        /// <summary>
        /// A label word is always MenuDim; a value goes through TextInk's default branch, since
        /// Label is not Tab, Hint or Action.
        /// </summary>
        internal static HairlineUpgradesInk MetricInk(bool labelWord, PlayerMenuTone tone) =>
            labelWord ? HairlineUpgradesInk.MenuDim : TextInk(PlayerMenuText.Label, tone, false);

        /// <summary>
        /// Unlike TextInk, a Dim glyph uses InkDim, not MenuDim.
        /// </summary>
        internal static HairlineUpgradesInk GlyphInk(PlayerMenuTone tone) =>
            tone == PlayerMenuTone.Danger ? HairlineUpgradesInk.Danger
            : (tone == PlayerMenuTone.Dim ? HairlineUpgradesInk.InkDim : HairlineUpgradesInk.Ink);

        /// <summary>Quieter at the role, never louder: the stock alpha survives as a factor.</summary>
        internal static float InkAlpha(float stockAlpha, float inkAlpha) => stockAlpha * inkAlpha;

        /// <summary>Every role but the paragraph is upper case.</summary>
        internal static bool IsUpperCase(PlayerMenuText role) => role != PlayerMenuText.Paragraph;

        /// <summary>The letter spacing per role; paragraphs keep their stock spacing.</summary>
        internal static float Spacing(PlayerMenuText role) => role switch
        {
            PlayerMenuText.Title => TitleSpacing,
            PlayerMenuText.Paragraph => float.NaN,
            _ => LabelSpacing
        };

        /// <summary>
        /// Alpha factors in 0..1; MenuDimAlpha is also the alpha InkColor gives MenuDim ink.
        /// </summary>
        internal const float PlateAlpha = 0.9f;
        internal const float OverlayAlpha = 0.7f;
        internal const float BackingAlpha = 0.92f;
        internal const float TrackAlpha = 0.2f;
        internal const float HandleAlpha = 0.55f;
        internal const float MenuDimAlpha = 0.75f;
        internal const float TierRuleAlpha = 0.55f;
        /// <summary>
        /// Letter spacing returned by Spacing and FitSpacing; the token strip counter uses
        /// LabelSpacing as well.
        /// </summary>
        internal const float LabelSpacing = 10f;
        internal const float TitleSpacing = 20f;
        internal const float PlateBracketArmPx = 24f;
        internal const float PlateBracketOutsetPx = 10f;
        internal const float SectionBracketArmPx = 18f;
        internal const float PreviewBracketArmPx = 18f;
        internal const float CardBracketArmPx = 14f;
        internal const float ActionBracketArmPx = 8f;
        internal const float BackingBracketArmPx = 10f;
        internal const float HeaderRuleInsetPx = 8f;
        internal const float UnderlinePx = 2f;
        internal const float UnderlineGapPx = 3f;
        internal const float UnderlineInsetPx = 6f;
        internal const float IntroSeconds = 0.25f;
        /// <summary>
        /// Single-bit style masks; ThemedFontStyle sets and clears them on an int style value.
        /// </summary>
        internal const int StyleBold = 1;
        internal const int StyleLowerCase = 8;
        internal const int StyleUpperCase = 16;
        internal const int StyleSmallCaps = 32;

        /// <summary>
        /// Fit floor sizes: 16 for node name lines and badge prices (see FitFloor), 20 for
        /// everything else.
        /// </summary>
        internal const float FitFloorSize = 20f;
        internal const bool FitOverflow = true;
        internal const float TileTextFitFloorSize = 16f;
        internal const string GateReference = "00/00";
        /// <summary>
        /// GateGapUnits is subtracted in GateSize, PlexAscentEm scales the font size in NameLift,
        /// and the two clear values are the margins NameLift and MarkShift add.
        /// </summary>
        internal const float GateGapUnits = 5f;
        internal const float GateInsetUnits = 2f;
        internal const float PlexAscentEm = 1.025f;
        internal const float NameClearUnits = 3f;
        internal const float MarkClearUnits = 1f;

        /// <summary>
        /// True only when the name is TabStrip or TreeGlass and the parent is named TreeArea.
        /// </summary>
        internal static bool IsTreeBacking(string name, string parent) =>
            (name == "TabStrip" || name == "TreeGlass") && parent == "TreeArea";

        internal static float FitFloor(string name, string parent) =>
            PlayerMenuParts.IsNodeNameLine(name, parent) || PlayerMenuParts.IsBadgePrice(name, parent)
                ? TileTextFitFloorSize : FitFloorSize;

        internal static float FitSpacing(PlayerMenuText role, PlayerMenuFit fit)
        {
            // Paragraphs return NaN, the same marker Spacing uses for keeping stock spacing.
            if (role == PlayerMenuText.Paragraph) return float.NaN;
            // Any fit mode other than None sets spacing to zero: Title gives 20 with no fit and 0
            // with any fit.
            return fit == PlayerMenuFit.None ? Spacing(role) : 0f;
        }

        /// <summary>Shrinks the stock size only when the reference width outruns the room beside the lock.</summary>
        internal static float GateSize(float stockSize, float referenceWidth, float plateWidth, float lockWidth)
        {
            // Example: plate 60, lock 11 gives room 60 − 4 − 11 − 5 = 40; a 50-wide reference then
            // scales size 24 to 24 × 40 / 50 = 19.2.
            float room = plateWidth - 4f - lockWidth - GateGapUnits;
            // The negated comparisons also return the stock size when either value is NaN, and a
            // room of zero or less never yields a zero or negative size.
            if (!(room > 0f) || !(referenceWidth > room)) return stockSize;
            return stockSize * room / referenceWidth;
        }

        /// <summary>
        /// Example: line2Top 10 and fontSize 20 give 10 + 20.5 + 3 = 33.5; with pipsTop 30 the lift
        /// is 3.5, and it is 0 whenever that sum does not pass pipsTop.
        /// </summary>
        internal static float NameLift(float line2Top, float pipsTop, float fontSize) =>
            System.Math.Max(0f, line2Top + PlexAscentEm * fontSize + NameClearUnits - pipsTop);

        /// <summary>Moves the mark out of the icon along the axis of the smaller overlap.</summary>
        internal static void MarkShift(float markLeft, float markBottom, float markRight, float markTop,
            float iconLeft, float iconBottom, float iconRight, float iconTop, out float dx, out float dy)
        {
            // Zero means no move, the result for rectangles that do not overlap.
            dx = 0f;
            dy = 0f;
            float overlapX = System.Math.Min(markRight, iconRight) - System.Math.Max(markLeft, iconLeft);
            float overlapY = System.Math.Min(markTop, iconTop) - System.Math.Max(markBottom, iconBottom);
            // Edges that only touch give an overlap of zero, which counts as clear.
            if (overlapX <= 0f || overlapY <= 0f) return;
            // The smaller overlap wins and a tie goes to x; comparing sums of edges compares
            // centres without halving. Example: mark x 0..10 and icon x 6..20 overlap by 4; with a
            // y overlap of 8, dx = −(4 + 1) = −5, which leaves the mark at −5..5, one unit clear.
            if (overlapX <= overlapY)
                dx = (markLeft + markRight < iconLeft + iconRight ? -1f : 1f) * (overlapX + MarkClearUnits);
            else
                dy = (markBottom + markTop < iconBottom + iconTop ? -1f : 1f) * (overlapY + MarkClearUnits);
        }

        /// <summary>Drops bold; upper-case roles trade lower case and small caps for upper case.</summary>
        internal static int ThemedFontStyle(PlayerMenuText role, int stock)
        {
            // Bold is cleared for every role, Paragraph included.
            int style = stock & ~StyleBold;
            // Example: stock 9 (bold | lower case) on a label becomes 16, upper case only; a
            // paragraph keeps 8.
            if (IsUpperCase(role))
                style = (style & ~(StyleLowerCase | StyleSmallCaps)) | StyleUpperCase;
            return style;
        }

        /// <summary>
        /// t01 is clamped into 0..1, so the arm grows from zero to full length over the intro.
        /// </summary>
        internal static float IntroArm(float arm, float t01) =>
            arm * (t01 < 0f ? 0f : t01 > 1f ? 1f : t01);
    }

    internal sealed class HairlinePlayerMenuRenderer : HudSurfaceRenderer
    {
        public override HudSurfaceAttachment Attach(Transform root)
        {
            // A root that is not a RectTransform throws before any attachment is created.
            if (!(root is RectTransform rect))
                throw new System.ArgumentException("The player menu root must be a RectTransform.", nameof(root));
            return HairlinePlayerMenuAttachment.Attach(rect);
        }
    }
}
