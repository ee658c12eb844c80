using System;
using System.Linq;
using System.Text;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The contract card skin's stock node names and paths, the belt-label and
/// dock arithmetic, and the ink mapping for its tints. Engine walk in
/// <see cref="HairlineContractChrome"/>'s companion
/// <see cref="HairlineContractCardRenderer"/>.
/// </summary>
internal static class HairlineContractLook
{
    /// <summary>Root name of the stock card.</summary>
    internal const string CardRoot = "ContractCard";

    /// <summary>The ZENRIRIX-owned hierarchy above the card that carries the
    /// Contract HUD's CanvasGroup.</summary>
    internal const string ContractHudRoot = "ZENRIRIX_ContractHud";

    /// <summary>The card's border frame.</summary>
    internal const string BorderFrame = "BorderFrame";

    /// <summary>The card's title line.</summary>
    internal const string TitleText = "TitleText";

    /// <summary>The objective block.</summary>
    internal const string ObjectiveText = "ObjectiveText";

    /// <summary>The objective check box column.</summary>
    internal const string ObjectiveCheckboxes = "ObjectiveCheckboxes";

    /// <summary>The contract icon.</summary>
    internal const string ContractIcon = "ContractIcon";

    /// <summary>The alert belt.</summary>
    internal const string AlertBelt = "AlertBelt";

    /// <summary>The battery-failure objective row.</summary>
    internal const string BatteryFailureRow = "BatteryFailureRow";

    /// <summary>The battery row's objective text.</summary>
    internal const string BatteryFailureObjective = "BatteryFailureObjective";

    /// <summary>The battery row's marker glyph.</summary>
    internal const string BatteryFailureMarker = "BatteryFailureMarker";

    /// <summary>The divider beneath the battery row.</summary>
    internal const string ObjectiveDivider = "ObjectiveDivider";

    /// <summary>The secondary objective section.</summary>
    internal const string SideObjectiveSection = "SideObjectiveSection";

    /// <summary>The secondary objective slot.</summary>
    internal const string SideObjectiveText = "SideObjectiveText";

    /// <summary>Its check box element.</summary>
    internal const string SideObjectiveCheckbox = "SideObjectiveCheckbox";

    /// <summary>The side slot's divider.</summary>
    internal const string SideObjectiveDivider = "SideObjectiveDivider";

    /// <summary>The crashed-ship section.</summary>
    internal const string CrashedShipSection = "CrashedShipSection";

    /// <summary>The crashed-ship slot.</summary>
    internal const string CrashedShipText = "CrashedShipText";

    /// <summary>Its check box element.</summary>
    internal const string CrashedShipCheckbox = "CrashedShipCheckbox";

    /// <summary>The crashed-ship slot's divider.</summary>
    internal const string CrashedShipDivider = "CrashedShipDivider";

    /// <summary>The alert belt's backing.</summary>
    internal const string BeltBacking = "BeltBacking";

    /// <summary>One of the belt's border segments.</summary>
    internal const string BeltLeft = "BeltLeft";

    /// <summary>Belt segment, see <see cref="BeltLeft"/>.</summary>
    internal const string BeltTop = "BeltTop";

    /// <summary>Belt segment, see <see cref="BeltLeft"/>.</summary>
    internal const string BeltRight = "BeltRight";

    /// <summary>Belt segment, see <see cref="BeltLeft"/>.</summary>
    internal const string BeltBottom = "BeltBottom";

    /// <summary>The ticker's clipping mask.</summary>
    internal const string TickerViewport = "TickerViewport";

    /// <summary>The ticker's own label inside the viewport.</summary>
    internal const string BeltLabel = "BeltLabel";

    /// <summary>The belt's warning marker.</summary>
    internal const string WarningMarker = "WarningMarker";

    /// <summary>
    /// Paths are relative to the card instance for Transform.Find, joining the node names declared
    /// above with '/'.
    /// </summary>
    internal const string ObjectiveCheckboxesPath = "ObjectiveText/ObjectiveCheckboxes";
    internal const string BatteryFailureObjectivePath = "BatteryFailureRow/BatteryFailureObjective";
    internal const string BatteryFailureMarkerPath = "BatteryFailureRow/BatteryFailureObjective/BatteryFailureMarker";
    internal const string ObjectiveDividerPath = "BatteryFailureRow/ObjectiveDivider";
    internal const string SideObjectiveTextPath = "SideObjectiveSection/SideObjectiveText";
    internal const string SideObjectiveCheckboxPath = "SideObjectiveSection/SideObjectiveText/SideObjectiveCheckbox";
    internal const string SideObjectiveDividerPath = "SideObjectiveSection/SideObjectiveDivider";
    internal const string CrashedShipTextPath = "CrashedShipSection/CrashedShipText";
    internal const string CrashedShipDividerPath = "CrashedShipSection/CrashedShipDivider";
    internal const string BeltLabelPath = "AlertBelt/TickerViewport/BeltLabel";

    /// <summary>Rule strokes at 85% text alpha: visibly quieter than text,
    /// legibly the one idiom.</summary>
    internal const float RuleAlpha = 0.85f;

    /// <summary>One 8-bit step, the tolerance for a palette match.</summary>
    private const float TintMatch = 1f / 255f;

    /// <summary>
    /// This is the byte form of TintMatch: channels may differ by one step, so 0x7F matches 0x80.
    /// </summary>
    private const int TintMatch32 = 1;

    /// <summary>
    /// Only these two casings open a tag; "&lt;Color=#" passes through untouched.
    /// </summary>
    private const string ColorTagOpen = "<color=#";
    private const string ColorTagOpenUpper = "<COLOR=#";
    /// <summary>
    /// Digits are uppercase, so rewritten tags always carry uppercase digits.
    /// </summary>
    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>The intro's clip reveal, seconds.</summary>
    internal const float WipeSeconds = 0.3f;

    /// <summary>The intro's hold, seconds.</summary>
    internal const float HoldSeconds = 0.65f;

    /// <summary>The intro's rise, seconds.</summary>
    internal const float FlightSeconds = 1.2f;

    /// <summary>The intro's total on-screen span.</summary>
    internal const float IntroTotalSeconds = WipeSeconds + HoldSeconds + FlightSeconds;

    /// <summary>The belt's glyph child.</summary>
    internal const string BeltGlyph = "Glyph";

    /// <summary>
    /// The ticker viewport's offsetMin key in the belt's ledger: the label
    /// inset written past the docked glyph. Only the left edge moves.
    /// </summary>
    internal const string OffsetMinKey = "offsetMin";

    /// <summary>
    /// The gap between the docked glyph and the label block.
    /// </summary>
    internal const float BeltLabelGapPx = 8f;

    /// <summary>
    /// The card's docked display scale.
    /// </summary>
    internal const float CardDockedScale = 0.75f;

    /// <summary>
    /// The ignoreParentGroups value the ledger writes.
    /// </summary>
    internal const bool IgnoreParentGroups = true;

    /// <summary>
    /// The ignoreParentGroups key in the ledger.
    /// </summary>
    internal const string IgnoreParentGroupsKey = "ignoreParentGroups";

    /// <summary>
    /// The CanvasGroup on the nearest ancestor of the card named
    /// <see cref="ContractHudRoot"/>, or null when there is none.
    /// </summary>
    internal static CanvasGroup ContractHudGroup(Transform card)
    {
        // The walk starts at the parent, so the card itself never matches. A null card returns
        // null.
        for (Transform cursor = card != null ? card.parent : null;
             cursor != null;
             cursor = cursor.parent)
        {
            if (cursor.name != ContractHudRoot)
            {
                continue;
            }

            // The nearest match ends the walk even when it has no CanvasGroup, giving null rather
            // than searching higher.
            return cursor.GetComponent<CanvasGroup>();
        }

        return null;
    }

    /// <summary>
    /// Maps a stock ink to its card ink by palette role — warning, danger,
    /// dim, else text — keeping the stock alpha.
    /// </summary>
    internal static Color MapTint(Color stock, UiPalette palette, HairlineContractInks inks)
    {
        // Roles are tried in the order warning, danger, dim. A stock colour within one step of two
        // roles takes the earlier one.
        Color tint = SameRgb(stock, palette.Warning)
            ? inks.Warning
            : SameRgb(stock, palette.Danger)
                ? inks.Danger
                : SameRgb(stock, palette.Dim)
                    ? inks.Dim
                    : inks.Text;

        // Only the stock alpha survives: ink alpha 1 with stock alpha 0.5 gives 0.5.
        tint.a *= stock.a;
        return tint;
    }

    /// <summary>
    /// Recolours every <c>#RRGGBB</c> or <c>#RRGGBBAA</c> colour tag through
    /// the palette mapping, always writing eight digits; a tag the mapping
    /// leaves unchanged survives untouched.
    /// Returns the input unchanged (same instance) when nothing changed, so
    /// the no-op case allocates nothing per frame.
    /// </summary>
    internal static string RewriteColorTags(
        string text,
        UiPalette palette,
        HairlineContractInks inks,
        StringBuilder scratch)
    {
        if (text == null)
        {
            return null;
        }

        // copiedTo 0 means nothing has been rewritten yet. After any rewrite it is at least 14, so
        // it never reads 0 again.
        int copiedTo = 0;
        int index = text.IndexOf('<');
        while (index >= 0)
        {
            int open = index + ColorTagOpen.Length;
            // open only matters after a matched opener. Otherwise digits is 0 and the branch is
            // skipped.
            int digits = IsColorTagOpen(text, index) ? CountHexDigits(text, open) : 0;
            int close = open + digits;
            // Only 6 or 8 digits count. The short "<color=#FFF>" form and over-long runs are left
            // alone.
            if (digits == 6 || digits == 8)
            {
                // The '>' must follow the digits directly, so "<color=#FF0000 >" is not touched.
                if (close < text.Length && text[close] == '>')
                {
                    // A 6-digit tag is read with alpha 255.
                    Color32 tag =
                        new Color32(
                            ReadHexByte(text, open),
                            ReadHexByte(text, open + 2),
                            ReadHexByte(text, open + 4),
                            digits == 8 ? ReadHexByte(text, open + 6) : (byte)255);
                    Color32 mapped = MapTint32(tag, palette, inks);
                    // Colours are compared as bytes, so a tag the mapping leaves alone keeps its
                    // original case and digit count.
                    if (mapped.r != tag.r || mapped.g != tag.g || mapped.b != tag.b || mapped.a != tag.a)
                    {
                        if (copiedTo == 0)
                        {
                            // The scratch builder is cleared only on the first rewrite, so the
                            // no-op path never touches it.
                            scratch.Clear();
                        }

                        // Copies up to and including '#', then writes eight new digits. The old
                        // digits are skipped, and '>' goes out with the next chunk. For example,
                        // "<color=#FF0000>" becomes "<color=#", eight mapped digits, then ">".
                        scratch.Append(text, copiedTo, open - copiedTo);
                        AppendHexByte(scratch, mapped.r);
                        AppendHexByte(scratch, mapped.g);
                        AppendHexByte(scratch, mapped.b);
                        AppendHexByte(scratch, mapped.a);
                        copiedTo = close;
                    }

                    // Scanning resumes past the '>', whether or not the tag was rewritten.
                    index = text.IndexOf('<', close + 1);
                    continue;
                }
            }

            // Not a colour tag, or a malformed one: resume at the next '<'.
            index = text.IndexOf('<', index + 1);
        }

        if (copiedTo == 0)
        {
            return text;
        }

        // Appends the tail after the last rewritten tag.
        scratch.Append(text, copiedTo, text.Length - copiedTo);
        // scratch is reused across calls, so overlapping callers must not share it. The result is
        // a new string.
        return scratch.ToString();
    }

    /// <summary>
    /// <see cref="MapTint"/> for an 8-bit tag colour.
    /// </summary>
    private static Color32 MapTint32(Color32 tag, UiPalette palette, HairlineContractInks inks)
    {
        // Palette colours are rounded to bytes first, so they match at the tag's own precision.
        Color tint = SameRgb32(tag, ToColor32(palette.Warning))
            ? inks.Warning
            : SameRgb32(tag, ToColor32(palette.Danger))
                ? inks.Danger
                : SameRgb32(tag, ToColor32(palette.Dim))
                    ? inks.Dim
                    : inks.Text;
        // Tag alpha 128 with ink alpha 1 gives about 0.502, which rounds back to 128.
        tint.a = tag.a / 255f * tint.a;
        return ToColor32(tint);
    }

    private static Color32 ToColor32(Color color)
    {
        return new Color32(ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));
    }

    /// <summary>
    /// The ledger's adoption rule for tints: while the live colour still
    /// carries the written hue, the stock hue returns at the live alpha;
    /// a colour someone else changed is kept.
    /// </summary>
    internal static Color AdoptTint(Color stock, Color current, Color written)
    {
        // The comparison is exact: any rgb change made by another writer since the write keeps the
        // live colour.
        if (current.r == written.r && current.g == written.g && current.b == written.b)
        {
            // Stock rgb comes back at the live alpha, so a fade applied over the themed colour
            // carries into the restore.
            return UiPalette.WithAlpha(stock, current.a);
        }

        return current;
    }

    private static bool SameRgb(Color a, Color b)
    {
        // The tolerance is inclusive: a difference of exactly one step still matches.
        return MathF.Abs(a.r - b.r) <= TintMatch
            && MathF.Abs(a.g - b.g) <= TintMatch
            && MathF.Abs(a.b - b.b) <= TintMatch;
    }

    private static bool SameRgb32(Color32 a, Color32 b)
    {
        return Math.Abs(a.r - b.r) <= TintMatch32
            && Math.Abs(a.g - b.g) <= TintMatch32
            && Math.Abs(a.b - b.b) <= TintMatch32;
    }

    private static byte ToByte(float value)
    {
        // Values are clamped, then rounded: 0.5 gives 127.5, which rounds to 128, and values above
        // 1 give 255.
        return (byte)MathF.Round(Clamp01(value) * 255f);
    }

    private static bool IsColorTagOpen(string text, int open)
    {
        // Compares the eight characters at the '<' against each casing.
        return string.CompareOrdinal(text, open, ColorTagOpen, 0, ColorTagOpen.Length) == 0
            || string.CompareOrdinal(text, open, ColorTagOpenUpper, 0, ColorTagOpenUpper.Length) == 0;
    }

    /// <summary>
    /// Counts hex digits from <paramref name="start"/>, stopping after nine
    /// so an over-long run never reads as a valid tag.
    /// </summary>
    private static int CountHexDigits(string text, int start)
    {
        int end = start;
        // The count may reach nine, so a run of ten hex digits reads as nine and is rejected
        // instead of yielding its first eight.
        while (end < text.Length && end - start <= 8 && HexValue(text[end]) >= 0)
        {
            end++;
        }

        return end - start;
    }

    private static byte ReadHexByte(string text, int start)
    {
        // The caller guarantees two hex digits at start; a non-hex -1 here would corrupt the byte.
        return (byte)((HexValue(text[start]) << 4) | HexValue(text[start + 1]));
    }

    private static int HexValue(char c)
    {
        if (c >= '0' && c <= '9')
        {
            return c - '0';
        }

        if (c >= 'a' && c <= 'f')
        {
            return c - 'a' + 10;
        }

        if (c >= 'A' && c <= 'F')
        {
            return c - 'A' + 10;
        }

        // -1 marks a non-hex character and ends CountHexDigits.
        return -1;
    }

    private static void AppendHexByte(StringBuilder builder, byte value)
    {
        // The high nibble goes first: 0xAB appends 'A' then 'B'.
        builder.Append(HexDigits[value >> 4]).Append(HexDigits[value & 15]);
    }

    /// <summary>
    /// The anchors that reproduce a pair of edge offsets inside a dock of
    /// the given size; false, with zero anchors, for an empty dock.
    /// </summary>
    internal static bool DockFillAnchors(
        float offsetMin,
        float offsetMax,
        float dockSize,
        out float anchorMin,
        out float anchorMax)
    {
        // The negated test also rejects NaN.
        if (!(dockSize > 0f))
        {
            anchorMin = 0f;
            anchorMax = 0f;
            return false;
        }

        // For example, dock 200 with offsetMin -20 gives anchorMin 0.1, and offsetMax 20 gives
        // anchorMax 0.9.
        anchorMin = -offsetMin / dockSize;
        anchorMax = 1f - (offsetMax / dockSize);
        return true;
    }

    /// <summary>
    /// The belt label's left inset past the docked glyph, or the stock inset
    /// when there is no glyph width.
    /// </summary>
    internal static float BeltLabelInset(float glyphX, float glyphWidth, float stockX)
    {
        // A zero, negative or NaN width keeps the stock inset.
        if (!(glyphWidth > 0f))
        {
            return stockX;
        }

        // The gap is scaled by 4/3, so 8 becomes about 10.67. A glyph at x 4 with width 16 gives
        // an inset near 30.67.
        return glyphX + glyphWidth + (BeltLabelGapPx * (4f / 3f));
    }

    /// <summary>
    /// Records the ticker viewport's left inset moved past the docked glyph,
    /// restorable.
    /// </summary>
    internal static bool TrackBeltLabelInset(
        HudStockRestoreLedger ledger,
        object viewport,
        Func<Vector2> read,
        Action<Vector2> write,
        Func<bool> alive,
        float glyphX,
        float glyphWidth)
    {
        // Only x moves; y keeps its stock value.
        return ledger.Apply(
            viewport,
            OffsetMinKey,
            read,
            write,
            stock => new Vector2(BeltLabelInset(glyphX, glyphWidth, stock.x), stock.y),
            alive);
    }

    /// <summary>
    /// Records ignoreParentGroups turned on, restorable.
    /// </summary>
    internal static bool TrackIgnoreParentGroups(
        HudStockRestoreLedger ledger,
        object group,
        Func<bool> read,
        Action<bool> write,
        Func<bool> alive)
    {
        return ledger.Apply(
            group,
            IgnoreParentGroupsKey,
            read,
            write,
            _ => true,
            alive);
    }

    /// <summary>One white ink for every role.</summary>
    internal static HairlineContractInks WhiteInks(Color white)
    {
        // The rule is white too, not the RuleAlpha-scaled default from the four-ink constructor.
        return new HairlineContractInks(white, white, white, white, white);
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : (value > 1f ? 1f : value);
    }

    /// <summary>
    /// The fixed stock component names under the contract card instance.
    /// </summary>
    internal static readonly string[] StockNames =
    {
        CardRoot,
        ContractHudRoot,
        BorderFrame,
        TitleText,
        ObjectiveText,
        ObjectiveCheckboxes,
        ContractIcon,
        AlertBelt,
        BatteryFailureRow,
        BatteryFailureObjective,
        BatteryFailureMarker,
        ObjectiveDivider,
        SideObjectiveSection,
        SideObjectiveText,
        SideObjectiveCheckbox,
        SideObjectiveDivider,
        CrashedShipSection,
        CrashedShipText,
        CrashedShipCheckbox,
        CrashedShipDivider,
        BeltBacking,
        BeltLeft,
        BeltTop,
        BeltRight,
        BeltBottom,
        TickerViewport,
        BeltLabel,
        WarningMarker,
    };

    /// <summary>
    /// Stock visual paths, everything except the belt.
    /// </summary>
    internal static readonly string[] StockVisualPaths =
    {
        TitleText,
        ObjectiveText,
        ContractIcon,
        BorderFrame,
        BatteryFailureObjectivePath,
        ObjectiveDividerPath,
        SideObjectiveTextPath,
        SideObjectiveDividerPath,
        CrashedShipTextPath,
        CrashedShipDividerPath,
    };

    /// <summary>
    /// The stock visual paths followed by the belt's parts.
    /// </summary>
    internal static readonly string[] StockVisualAndBeltPaths =
        StockVisualPaths.Concat(new[]
        {
            "AlertBelt/BeltBacking",
            "AlertBelt/BeltLeft",
            "AlertBelt/BeltTop",
            "AlertBelt/BeltRight",
            "AlertBelt/BeltBottom",
            "AlertBelt/WarningMarker",
            "AlertBelt/TickerViewport/BeltLabel",
        }).ToArray();
}
