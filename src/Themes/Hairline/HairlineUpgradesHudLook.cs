/*
 * Matches object names from the upgrades HUD and assigns Hairline styling to them. Exact ordinal
 * name comparisons classify roots and their children into parts. Lookup tables set the ink role
 * and type size of each throwable part, and small helpers compute dial ticks and the minimap inset
 * and radius. HairlineVertexInk is a UI mesh effect that recolours every vertex of a graphic with
 * one ink colour.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Every name match here is ordinal and case-sensitive.
/// </summary>
internal static class HairlineUpgradesHudLook
{
    /// <summary>
    /// Object names of the four upgrades HUD roots that ClassifyRoot recognises.
    /// </summary>
    internal const string MinimapRoot = "ZENRIRIX_CommandNetMinimap";
    internal const string AmmoRowRoot = "ZENRIRIXUpgrades_AmmoCounterHost";
    internal const string TokenStripRoot = "ZENRIRIX_TokensGrantedExtension";
    internal const string PerkStatusRoot = "ZENRIRIXPerkStatus";

    /// <summary>
    /// Names of the minimap children given their own part.
    /// </summary>
    internal const string MinimapRadar = "VanillaRadarTexture";
    internal const string MinimapTacticalMarkers = "TacticalMarkers";
    internal const string MinimapNavigationMarkers = "NavigationMarkers";
    internal const string MinimapBootLine = "BootLine";

    /// <summary>
    /// Stock minimap chrome names matched exactly.
    /// </summary>
    internal static readonly string[] MinimapStockChromeNames =
    {
        "Top", "Bottom", "Left", "Right", "GridV1", "GridV2", "GridH1", "GridH2", "CrtVignette"
    };

    /// <summary>
    /// Prefixes that count as stock chrome only when followed by one or more digits. "CornerTick3"
    /// and "Scanline12" match, while a bare "Scanline" does not.
    /// </summary>
    internal static readonly string[] MinimapStockChromePrefixes = { "CornerTick", "Scanline" };

    /// <summary>
    /// Child names inside the ammo and throwable widgets. Plate and Rule are matched by both the
    /// ammo and the throwable classifiers.
    /// </summary>
    internal const string AmmoCounter = "AmmoCounter";
    internal const string ThrowableWidget = "ThrowableWidget";
    internal const string AmmoPlate = "Plate";
    internal const string AmmoTitleStrip = "TitleStrip";
    internal const string AmmoRule = "Rule";
    internal const string AmmoHeader = "Header";
    internal const string AmmoRounds = "Rounds";
    internal const string AmmoRevBar = "RevBar";
    internal const string AmmoRevFill = "Fill";
    internal const string ThrowableIcon = "Icon";
    internal const string ThrowableLabel = "Label";
    internal const string ThrowableThrowKey = "ThrowKey";
    internal const string ThrowableCount = "Count";
    internal const string ThrowableSwapHint = "SwapHint";
    internal const string ThrowableSwapIcon = "SwapIcon";
    internal const string ThrowableSwapGlyph = "SwapGlyph";

    internal const string TokenStripCounter = "ZENRIRIX_TokensGrantedCounter";

    /// <summary>
    /// The four frame edges of the token strip. ClassifyTokenStripChild tags any of them as Frame.
    /// </summary>
    internal static readonly string[] TokenStripFrameNames = { "FrameTop", "FrameBottom", "FrameLeft", "FrameRight" };

    /// <summary>
    /// Resource paths of the two perk status icons.
    /// </summary>
    internal const string PerkStatusLoneWolf = "Icons/PerkStatus_LoneWolf";
    internal const string PerkStatusBuddySystem = "Icons/PerkStatus_BuddySystem";

    /// <summary>
    /// Names of objects the Hairline theme creates. Each one begins with ChromePrefix.
    /// </summary>
    internal const string MinimapPanel = "HairlineMinimapPanel";
    internal const string MinimapMask = "HairlineMinimapMask";
    internal const string MinimapGrid = "HairlineMinimapGrid";
    internal const string MinimapChrome = "HairlineMinimapChrome";
    internal const string MinimapDial = "HairlineMinimapDial";
    internal const string AmmoPartChrome = "HairlineAmmoPart";
    internal const string ThrowableMarks = "HairlineThrowableMarks";
    internal const string AmmoTicker = "HairlineAmmoTicker";
    internal const string TokenStripChrome = "HairlineTokenStripChrome";
    internal const string ChromePrefix = "Hairline";

    /// <summary>
    /// The nine Hairline chrome object names gathered into one array.
    /// </summary>
    internal static readonly string[] ChromeNames =
    {
        MinimapPanel, MinimapMask, MinimapGrid, MinimapChrome, MinimapDial,
        AmmoPartChrome, ThrowableMarks, AmmoTicker, TokenStripChrome
    };

    /// <summary>
    /// Two range rings, at one third and two thirds of the map radius.
    /// </summary>
    internal static readonly float[] RangeRingFractions = { 1f / 3f, 2f / 3f };

    /// <summary>
    /// Tick marks at a quarter, half and three quarters along the token rule.
    /// </summary>
    internal static readonly float[] TokenRuleTickFractions = { 0.25f, 0.5f, 0.75f };

    internal const float GridAlpha = 0.30f;
    internal const float PlateAlpha = 0.45f;

    /// <summary>
    /// Twelve ticks 30° apart make a full 360° dial.
    /// </summary>
    internal const int DialTickCount = 12;
    internal const float DialTickStepDegrees = 30f;
    /// <summary>
    /// Cardinal ticks are twice as long as minor ticks.
    /// </summary>
    internal const float CardinalTickLengthPx = 7f;
    internal const float MinorTickLengthPx = 3.5f;
    internal const float LabelSpacing = 10f;
    internal const float FeatherPx = 1f;
    internal const float GridStrokePx = 1f;

    internal const float TokenBracketArmPx = 10f;
    internal const float TokenRuleInsetPx = 12f;
    /// <summary>
    /// SwapHint reuses TokenRuleInsetPx as its type size.
    /// </summary>
    internal const float TokenRuleBottomPx = 7f;
    internal const float TokenRuleTickHeightPx = 6f;

    /// <summary>
    /// Tests the roots in a fixed order and returns None for a null name or any other name.
    /// </summary>
    internal static HairlineUpgradesHudRoot ClassifyRoot(string name)
    {
        if (Is(name, MinimapRoot)) return HairlineUpgradesHudRoot.Minimap;
        if (Is(name, AmmoRowRoot)) return HairlineUpgradesHudRoot.AmmoRow;
        if (Is(name, TokenStripRoot)) return HairlineUpgradesHudRoot.TokenStrip;
        if (Is(name, PerkStatusRoot)) return HairlineUpgradesHudRoot.PerkStatus;
        return HairlineUpgradesHudRoot.None;
    }

    internal static HairlineMinimapPart ClassifyMinimapChild(string name)
    {
        // Exact names are tested first. Null is caught before the array and prefix checks because
        // IsNumbered reads name.Length.
        if (Is(name, MinimapRadar)) return HairlineMinimapPart.Radar;
        if (Is(name, MinimapTacticalMarkers)) return HairlineMinimapPart.TacticalMarkers;
        if (Is(name, MinimapNavigationMarkers)) return HairlineMinimapPart.NavigationMarkers;
        if (Is(name, MinimapBootLine)) return HairlineMinimapPart.BootLine;
        if (name == null) return HairlineMinimapPart.Unknown;
        if (Array.IndexOf(MinimapStockChromeNames, name) >= 0) return HairlineMinimapPart.StockChrome;
        for (int i = 0; i < MinimapStockChromePrefixes.Length; i++)
            if (IsNumbered(name, MinimapStockChromePrefixes[i])) return HairlineMinimapPart.StockChrome;
        return HairlineMinimapPart.Unknown;
    }

    /// <summary>
    /// A null or unlisted name matches no case and falls through to Unknown.
    /// </summary>
    internal static HairlineAmmoPart ClassifyAmmoChild(string name)
    {
        switch (name)
        {
            case AmmoPlate: return HairlineAmmoPart.Plate;
            case AmmoTitleStrip: return HairlineAmmoPart.TitleStrip;
            case AmmoRule: return HairlineAmmoPart.Rule;
            case AmmoHeader: return HairlineAmmoPart.Header;
            case AmmoRounds: return HairlineAmmoPart.Rounds;
            case AmmoRevBar: return HairlineAmmoPart.RevBar;
        }

        return HairlineAmmoPart.Unknown;
    }

    /// <summary>
    /// Shares the Plate and Rule names with the ammo widget but maps them to throwable parts.
    /// </summary>
    internal static HairlineThrowablePart ClassifyThrowableChild(string name)
    {
        switch (name)
        {
            case AmmoPlate: return HairlineThrowablePart.Plate;
            case ThrowableIcon: return HairlineThrowablePart.Icon;
            case ThrowableLabel: return HairlineThrowablePart.Label;
            case ThrowableThrowKey: return HairlineThrowablePart.ThrowKey;
            case ThrowableCount: return HairlineThrowablePart.Count;
            case ThrowableSwapHint: return HairlineThrowablePart.SwapHint;
            case ThrowableSwapIcon: return HairlineThrowablePart.SwapIcon;
            case ThrowableSwapGlyph: return HairlineThrowablePart.SwapGlyph;
            case AmmoRule: return HairlineThrowablePart.Rule;
        }

        return HairlineThrowablePart.Unknown;
    }

    internal static HairlineTokenStripPart ClassifyTokenStripChild(string name)
    {
        if (Is(name, TokenStripCounter)) return HairlineTokenStripPart.Counter;
        // A null name, or one that is not a frame edge, is Unknown.
        if (name == null || Array.IndexOf(TokenStripFrameNames, name) < 0) return HairlineTokenStripPart.Unknown;
        return HairlineTokenStripPart.Frame;
    }

    /// <summary>
    /// Icon, Label and Count take full ink, the key and swap parts take dim ink, and Rule takes the
    /// accent. Any other part, including Plate, returns false with ink left as Ink.
    /// </summary>
    internal static bool TryThrowableInk(HairlineThrowablePart part, out HairlineUpgradesInk ink)
    {
        switch (part)
        {
            case HairlineThrowablePart.Icon:
            case HairlineThrowablePart.Label:
            case HairlineThrowablePart.Count:
                ink = HairlineUpgradesInk.Ink;
                return true;
            case HairlineThrowablePart.ThrowKey:
            case HairlineThrowablePart.SwapHint:
            case HairlineThrowablePart.SwapIcon:
            case HairlineThrowablePart.SwapGlyph:
                ink = HairlineUpgradesInk.InkDim;
                return true;
            case HairlineThrowablePart.Rule:
                ink = HairlineUpgradesInk.Accent;
                return true;
            default:
                ink = HairlineUpgradesInk.Ink;
                return false;
        }
    }

    /// <summary>
    /// Fixed sizes: ThrowKey 14, Count 16, SwapHint 12. Any other part returns false and a size of
    /// 0.
    /// </summary>
    internal static bool TryThrowableTypeSize(HairlineThrowablePart part, out float size)
    {
        switch (part)
        {
            case HairlineThrowablePart.ThrowKey:
                size = 14f;
                return true;
            case HairlineThrowablePart.Count:
                size = 16f;
                return true;
            case HairlineThrowablePart.SwapHint:
                size = TokenRuleInsetPx;
                return true;
            default:
                size = 0f;
                return false;
        }
    }

    /// <summary>
    /// With 30° steps, indices 0, 3, 6 and 9 land on 0°, 90°, 180° and 270°.
    /// </summary>
    internal static bool IsCardinalTick(int index)
    {
        return index % 3 == 0;
    }

    /// <summary>
    /// For example, index 4 gives 4 × 30 = 120°.
    /// </summary>
    internal static float DialTickAngleDegrees(int index)
    {
        return index * DialTickStepDegrees;
    }

    internal static float DialTickLengthPx(int index)
    {
        return IsCardinalTick(index) ? CardinalTickLengthPx : MinorTickLengthPx;
    }

    /// <summary>
    /// Half the gap between the root's shorter side and the radar's shorter side, clamped at 0. A
    /// 200×180 root with a 160×160 radar gives (180 − 160) × 0.5 = 10.
    /// </summary>
    internal static float MapInset(float rootWidth, float rootHeight, float radarWidth, float radarHeight)
    {
        return Math.Max(0f, (Math.Min(rootWidth, rootHeight) - Math.Min(radarWidth, radarHeight)) * 0.5f);
    }

    /// <summary>
    /// Half the shorter side minus the inset, clamped at 0. A 200×180 area with an inset of 10
    /// gives 90 − 10 = 80.
    /// </summary>
    internal static float MapRadius(float width, float height, float inset)
    {
        return Math.Max(0f, Math.Min(width, height) * 0.5f - inset);
    }

    /// <summary>
    /// string.Equals accepts a null name and returns false, because none of the expected names is
    /// null.
    /// </summary>
    private static bool Is(string name, string expected)
    {
        return string.Equals(name, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs at least one character after the prefix, and every one of them must be an ASCII digit.
    /// "Scanline1a" is rejected.
    /// </summary>
    private static bool IsNumbered(string name, string prefix)
    {
        if (name.Length <= prefix.Length || !name.StartsWith(prefix, StringComparison.Ordinal)) return false;
        for (int i = prefix.Length; i < name.Length; i++)
            if (name[i] < '0' || name[i] > '9') return false;
        return true;
    }
}

/// <summary>
/// A mesh effect that sets every vertex's RGB to the ink colour and either takes the ink alpha or
/// multiplies it into the vertex alpha.
/// </summary>
internal sealed class HairlineVertexInk : BaseMeshEffect
{
    /// <summary>
    /// Starts as opaque white.
    /// </summary>
    private Color32 _ink = new Color32(255, 255, 255, 255);
    private bool _replaces;

    internal Color Ink
    {
        get { return _ink; }
        // The colour is rounded to bytes first, so changes too small to alter any byte are ignored
        // and the mesh is not rebuilt.
        set
        {
            Color32 next = (Color32)value;
            if (next.r == _ink.r && next.g == _ink.g && next.b == _ink.b && next.a == _ink.a) return;
            _ink = next;
            // SetVerticesDirty makes the graphic rebuild its mesh, which runs ModifyMesh again
            // with the new ink.
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    internal bool ReplacesAlpha
    {
        get { return _replaces; }
        set
        {
            // Changing the mode also marks the vertices dirty. Setting the same value does
            // nothing.
            if (_replaces == value) return;
            _replaces = value;
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        // When the effect is inactive, the graphic keeps its own vertex colours.
        if (!IsActive()) return;
        UIVertex v = default(UIVertex);
        int count = vh.currentVertCount;
        for (int i = 0; i < count; i++)
        {
            vh.PopulateUIVertex(ref v, i);
            Color32 src = v.color;
            // Multiply mode uses integer arithmetic: a source alpha of 200 with an ink alpha of
            // 128 gives 200 × 128 / 255 = 100. Replace mode uses 128 whatever the source alpha is.
            byte alpha = _replaces ? _ink.a : (byte)(src.a * _ink.a / 255);
            // The source RGB is dropped entirely, so the graphic's own tint does not show through.
            v.color = new Color32(_ink.r, _ink.g, _ink.b, alpha);
            vh.SetUIVertex(v, i);
        }
    }
}
