/*
 * Turns a weapon's ammo state into the layout and text of a HUD counter slice, with no Unity
 * calls. Parts takes the kind (magazine, REV or TANK meter, or none) and the magazine, size,
 * reserve and prompt length, and returns positions for the label, number, size, reserve, prompt,
 * ruler and dashes. The Write helpers fill a caller's char buffer with digits and colour tags and
 * return the used length. IsLow, IsShot and LitDashes share the rules that decide when the number
 * turns accent-coloured and how many dashes are lit.
 */
namespace SYVADEX.Themes.Hairline;

using System;

internal static class HairlineAmmoLook
{
    internal const float SliceWidthPx = 174f;
    internal const float SliceHeightPx = 42f;
    /// <summary>
    /// The view anchors every part at the slice's bottom-right corner, so these x values are
    /// negative offsets leftward from that edge; content spans 168 px to 8 px left of it.
    /// </summary>
    internal const float ContentLeftPx = -168f;
    internal const float ContentRightPx = -8f;
    internal const float AdvanceEm = 0.6f;
    internal const float TopBaselinePx = 19f;
    internal const float ReserveBaselinePx = 3f;
    internal const float LabelSizePx = 12f;
    internal const float NumberSizePx = 26f;
    internal const float SizeTextSizePx = 14f;
    internal const float ReserveSizePx = 14f;
    internal const float PromptSizePx = 14f;
    internal const float NumberGapPx = 2f;
    /// <summary>
    /// Numbers are padded to at least three places, so the counter keeps its width from 0 to 999.
    /// </summary>
    internal const int MinPlaces = 3;
    internal const int PercentChars = 4;
    internal const string AmmoLabel = "AMMO";
    internal const string RevLabel = "REV";
    internal const string TankLabel = "TANK";

    internal const float RulerEndPx = -48f;
    internal const float RulerReserveGapPx = 6f;
    internal const float RulerBottomPx = 3f;
    internal const float RulerLinePx = 1f;
    internal const float TickWidthPx = 1f;
    internal const float TickHeightPx = 9f;

    internal const float DashBottomPx = 6f;
    internal const float DashHeightPx = 5f;
    /// <summary>
    /// A magazine draws one dash per round up to MaxDashes; meters and magazines of unknown size
    /// draw FixedDashes; above SpacedDashesMax the gap tightens.
    /// </summary>
    internal const int MaxDashes = 30;
    internal const int FixedDashes = 10;
    internal const int SpacedDashesMax = 20;
    internal const float DashGapPx = 2f;
    internal const float DenseDashGapPx = 1.5f;

    internal const float CornerArmPx = 8f;
    internal const float CornerStrokePx = 1.5f;
    internal const float ShadowAlpha = 0.8f;
    internal const float ShadowOffsetPx = 1f;
    internal const float GhostAlpha = 0.220f;
    internal const float DimAlpha = 0.55f;
    internal const float UnlitDashAlpha = 0.30f;

    internal const float LowFadeSeconds = 0.2f;
    internal const float FlashSeconds = 0.15f;

    internal const float ReferenceHeightPx = 1080f;
    /// <summary>
    /// TextMeshPro rich-text colour tags wrap the padding zeros and the reserve's plus sign;
    /// MaxTextChars must hold these tags plus the digits.
    /// </summary>
    internal const string GhostOpen = "<color=#FCFCFC38>";
    internal const string DimOpen = "<color=#FCFCFC8C>";
    internal const string ColorClose = "</color>";
    internal const int MaxTextChars = 64;

    internal static bool IsMeter(HairlineAmmoKind kind) => kind is HairlineAmmoKind.Rev or HairlineAmmoKind.Tank;

    internal static string? Label(HairlineAmmoKind kind) => kind switch
    {
        HairlineAmmoKind.Magazine => AmmoLabel,
        HairlineAmmoKind.Rev => RevLabel,
        HairlineAmmoKind.Tank => TankLabel,
        _ => null,
    };

    /// <summary>
    /// Low means at most a quarter of the magazine remains but not zero; the long product avoids
    /// overflow. With size 30, magazine 7 gives 28 ≤ 30 (low) and magazine 8 gives 32 (not low).
    /// </summary>
    internal static bool IsLow(HairlineAmmoKind kind, int magazine, int size) =>
        kind == HairlineAmmoKind.Magazine && size > 0 && magazine > 0 && magazine * 4L <= size;

    internal static bool IsEmpty(HairlineAmmoKind kind, int magazine) =>
        kind == HairlineAmmoKind.Magazine && magazine <= 0;

    /// <summary>
    /// A shot is a drop in the magazine count of the same weapon between two magazine samples; a
    /// weapon switch or a rise is not a shot.
    /// </summary>
    internal static bool IsShot(
        bool hasPrevious,
        HairlineAmmoKind previousKind,
        int previousWeapon,
        int previousMagazine,
        HairlineAmmoKind kind,
        int weapon,
        int magazine) =>
        hasPrevious &&
        previousKind == HairlineAmmoKind.Magazine &&
        kind == HairlineAmmoKind.Magazine &&
        previousWeapon == weapon &&
        magazine < previousMagazine;

    /// <summary>
    /// When both slices are shown the opening mark goes on the throwable slice and the closing mark
    /// on the ammo slice; when only one is shown, both marks land on it.
    /// </summary>
    internal static HairlineAmmoSlice OpeningMarkSlice(bool throwableShown) =>
        throwableShown ? HairlineAmmoSlice.Throwable : HairlineAmmoSlice.Ammo;

    internal static HairlineAmmoSlice ClosingMarkSlice(bool ammoShown) =>
        ammoShown ? HairlineAmmoSlice.Ammo : HairlineAmmoSlice.Throwable;

    internal static float Advance(float size) => size * AdvanceEm;

    /// <summary>
    /// Counts decimal digits by dividing by FixedDashes (10): 0 and 9 give 1, 1000 gives 4.
    /// Negative values give 1.
    /// </summary>
    internal static int Digits(int value)
    {
        int digits = 1;
        while (value >= FixedDashes)
        {
            value /= FixedDashes;
            digits++;
        }

        return digits;
    }

    /// <summary>
    /// Digits padded to MinPlaces: 7 gives 3 places, 1234 gives 4.
    /// </summary>
    internal static int Places(int value) => Math.Max(MinPlaces, Digits(value));

    /// <summary>
    /// A slash plus the digits, or nothing when the size is unknown (zero or less): size 30 gives
    /// "/30", 3 chars.
    /// </summary>
    internal static int SizeChars(int size) => size <= 0 ? 0 : 1 + Digits(size);

    /// <summary>
    /// A plus sign plus the padded places: reserve 45 gives "+045", 4 chars.
    /// </summary>
    internal static int ReserveChars(int reserve) => 1 + Places(reserve);

    /// <summary>
    /// Meters always reserve four chars, room for a padded percent such as "100%".
    /// </summary>
    internal static int NumberChars(HairlineAmmoKind kind, int magazine) =>
        kind == HairlineAmmoKind.Magazine ? Places(magazine) : IsMeter(kind) ? PercentChars : 0;

    /// <summary>
    /// Right-aligned reserve text grows leftward: reserve 45 takes 4 × 8.4 = 33.6 px, so it starts
    /// at −41.6.
    /// </summary>
    internal static float ReserveLeftPx(int reserve) =>
        ContentRightPx - ReserveChars(reserve) * Advance(ReserveSizePx);

    /// <summary>
    /// The ruler on a magazine stops at RulerEndPx unless the reserve needs more than three digits;
    /// then it stops 6 px short of the reserve text. Reserve 1234 gives 5 × 8.4 = 42, left edge
    /// −50, ruler end −56.
    /// </summary>
    internal static float RulerRightPx(HairlineAmmoKind kind, int reserve)
    {
        if (kind != HairlineAmmoKind.Magazine)
            return ContentRightPx;

        return Digits(reserve) > MinPlaces
            ? ReserveLeftPx(reserve) - RulerReserveGapPx
            : RulerEndPx;
    }

    /// <summary>
    /// A magazine of size 45 draws 30 dashes; a magazine of size 0 and any meter draw 10; no kind
    /// draws none.
    /// </summary>
    internal static int DashCount(HairlineAmmoKind kind, int size)
    {
        if (kind == HairlineAmmoKind.None)
            return 0;

        return kind == HairlineAmmoKind.Magazine && size > 0
            ? Math.Min(size, MaxDashes)
            : FixedDashes;
    }

    internal static float DashGap(int count) => count > SpacedDashesMax ? DenseDashGapPx : DashGapPx;

    /// <summary>
    /// Magazines only. Above MaxDashes the count is scaled to 30 and rounded up, so any round left
    /// keeps at least one dash lit: 1 of 100 gives (30 + 99) / 100 = 1, 50 of 100 gives 15.
    /// Otherwise one dash per round, capped by the dash count, so 25 rounds with unknown size light
    /// all 10.
    /// </summary>
    internal static int LitDashes(HairlineAmmoKind kind, int magazine, int size)
    {
        if (kind != HairlineAmmoKind.Magazine || magazine <= 0)
            return 0;

        int lit = size > MaxDashes
            ? checked((int)(((long)magazine * MaxDashes + size - 1) / size))
            : magazine;

        return Math.Min(lit, DashCount(kind, size));
    }

    internal static HairlineAmmoParts Parts(
        HairlineAmmoKind kind,
        int magazine,
        int size,
        int reserve,
        int promptLength)
    {
        bool shown = kind != HairlineAmmoKind.None;
        bool magazineKind = kind == HairlineAmmoKind.Magazine;
        bool prompt = IsMeter(kind) && promptLength > 0;
        string? label = Label(kind);
        // Each label glyph gets the 7.2 px advance plus 1.2 px: "AMMO" spans 33.6 px, from −168 to
        // −134.4.
        float labelAdvance = Advance(LabelSizePx) + 1.2f;
        float labelWidth = (label?.Length ?? 0) * labelAdvance;

        float sizeWidth = magazineKind ? SizeChars(size) * Advance(SizeTextSizePx) : 0f;
        // With a known size the number ends just left of the size text: size 30 gives a 25.2 px
        // "/30" and the number's right edge at −8 − 25.2 − 2 = −35.2.
        float sizeRight = magazineKind && size > 0
            ? ContentRightPx - sizeWidth - NumberGapPx
            : ContentRightPx;
        float numberWidth = NumberChars(kind, magazine) * Advance(NumberSizePx);
        float promptWidth = promptLength * Advance(PromptSizePx);
        float reserveLeft = ReserveLeftPx(reserve);
        float rulerRight = RulerRightPx(kind, reserve);
        float labelSize = LabelSizePx;

        var label_ = new HairlineAmmoText(
            shown,
            ContentLeftPx,
            ContentLeftPx + labelWidth,
            TopBaselinePx,
            LabelSizePx);

        // On a meter with a prompt the prompt takes the number's place at the right end of the top
        // line.
        var number = new HairlineAmmoText(
            shown && !prompt,
            sizeRight - numberWidth,
            sizeRight,
            TopBaselinePx,
            NumberSizePx);

        var size_ = new HairlineAmmoText(
            magazineKind && size > 0,
            ContentRightPx - sizeWidth,
            ContentRightPx,
            TopBaselinePx,
            SizeTextSizePx);

        // The reserve sits on the lower baseline, under the number and the size.
        var reserve_ = new HairlineAmmoText(
            magazineKind,
            reserveLeft,
            ContentRightPx,
            ReserveBaselinePx,
            ReserveSizePx);

        var promptPart = new HairlineAmmoText(
            prompt,
            ContentRightPx - promptWidth,
            ContentRightPx,
            TopBaselinePx,
            PromptSizePx);

        float gap = DashGap(DashCount(kind, size));
        // Two pixels are kept off the ruler length. A magazine whose reserve has three digits or
        // fewer gives −48 + 168 − 2 = 118 px; a meter gives 158 px.
        float span = rulerRight - ContentLeftPx - 2f;
        int dashCount = DashCount(kind, size);
        // Dashes share the span after the gaps: 30 dashes in 118 px with 1.5 px gaps are (118 −
        // 43.5) / 30 ≈ 2.48 px wide; 10 meter dashes in 158 px with 2 px gaps are 14 px wide.
        float dashWidth = dashCount > 0 ? (span - gap * (dashCount - 1)) / dashCount : 0f;

        return new HairlineAmmoParts(
            label_,
            number,
            size_,
            reserve_,
            promptPart,
            new HairlineAmmoBox(ContentLeftPx, rulerRight, RulerBottomPx, 4f),
            new HairlineAmmoBox(
                ContentLeftPx,
                ContentLeftPx + TickWidthPx,
                RulerBottomPx,
                labelSize),
            new HairlineAmmoBox(
                rulerRight - RulerLinePx,
                rulerRight,
                RulerBottomPx,
                labelSize),
            DashCount(kind, size),
            IsMeter(kind) || size > 0,
            span,
            dashWidth,
            gap);
    }

    /// <summary>
    /// Converts a 1080-high reference pixel to screen pixels: 26 px on a 1440-high screen is 34.67.
    /// </summary>
    internal static float ScreenPx(float px, float screenHeight) => px * screenHeight / ReferenceHeightPx;

    /// <summary>
    /// Each writer starts at index 0 and returns the used length, so one buffer can be reused for
    /// every text.
    /// </summary>
    internal static int WriteNumber(char[] buffer, int value) => WriteGhosted(buffer, 0, value);

    /// <summary>
    /// Percents are padded like counts: 5 gives two ghosted zeros, then "5%".
    /// </summary>
    internal static int WritePercent(char[] buffer, int percent)
    {
        int start = WriteGhosted(buffer, 0, percent);
        buffer[start++] = '%';
        return start;
    }

    /// <summary>
    /// Only the digits are written, with no ghosted padding; a negative size is written as "/0".
    /// </summary>
    internal static int WriteSize(char[] buffer, int size)
    {
        buffer[0] = '/';
        return WriteDigits(buffer, 1, Math.Max(0, size));
    }

    /// <summary>
    /// Writes the dimmed "+", then the padded reserve: 45 gives the plus tag, then a ghosted "0",
    /// then "45".
    /// </summary>
    internal static int WriteReserve(char[] buffer, int reserve)
    {
        int start = Append(buffer, 0, DimOpen);
        buffer[start++] = '+';
        start = Append(buffer, start, ColorClose);
        return WriteGhosted(buffer, start, reserve);
    }

    /// <summary>
    /// Negatives are written as 0. Only the padding zeros are wrapped in the ghost tag: 7 gives
    /// ghost "00" then "7"; 1234 needs no padding and gets no tag.
    /// </summary>
    private static int WriteGhosted(char[] buffer, int start, int value)
    {
        value = Math.Max(0, value);
        int leading = Places(value) - Digits(value);
        int cursor = start;
        if (leading > 0)
        {
            cursor = Append(buffer, cursor, GhostOpen);
            for (int index = 0; index < leading; index++)
                buffer[cursor++] = '0';

            cursor = Append(buffer, cursor, ColorClose);
        }

        return WriteDigits(buffer, cursor, value);
    }

    /// <summary>
    /// Fills digits right to left from the end, so no reversal is needed: 305 writes 5, 0, 3 into
    /// the last, middle and first slot.
    /// </summary>
    private static int WriteDigits(char[] buffer, int start, int value)
    {
        int end = start + Digits(value);
        for (int index = end - 1; index >= start; index--)
        {
            buffer[index] = (char)('0' + value % FixedDashes);
            value /= FixedDashes;
        }

        return end;
    }

    /// <summary>
    /// String.CopyTo throws ArgumentOutOfRangeException if the buffer is too short, so callers rely
    /// on MaxTextChars.
    /// </summary>
    private static int Append(char[] buffer, int start, string text)
    {
        text.CopyTo(0, buffer, start, text.Length);
        return start + text.Length;
    }
}
