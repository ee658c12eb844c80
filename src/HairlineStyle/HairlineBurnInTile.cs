/*
 * Builds burn-in vitals tiles for the Hairline style. The constructor works out a font and a faint
 * "ghost" colour once from a 1920×1080 reference layout, and each Spawn call reuses them for a new
 * VitalsTile under the same parent. SpawnRaw makes the two-line import record that Spawn hands to
 * VitalsTile.Import before the tile is built.
 */
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.HairlineStyle;

internal sealed unsafe class HairlineBurnInTile
{
    private readonly Transform _parent;
    private readonly TMP_FontAsset _font;
    private readonly float _pixelsPerUnit;
    private readonly Color _stockGhost;

    internal HairlineBurnInTile(Transform parent, float pixelsPerUnit)
    {
        _parent = parent;
        _pixelsPerUnit = pixelsPerUnit;
        // Layout is always measured against a fixed 1920×1080 reference, not the live screen, so
        // the font chosen here does not change with the player's resolution.
        HandSplit pair = GlassMetrics.Pair(1920, 1080, true, MonitorGeometry.DisplayGap());
        int playfieldWidth = GlassMetrics.BaseSizedAtNarrowest(GlassMetrics.ScreenWidth(1920, 1080), pair.BaseWidth);
        // The first argument is the playfield width as a fraction of 1920. A NaN playfield scale
        // is passed as 0 so a NaN never reaches the profile.
        ResolutionProfile profile = new ResolutionProfile((float)playfieldWidth / 1920f,
            float.IsNaN(HudStyle.PlayfieldScale) ? 0f : HudStyle.PlayfieldScale);
        float maxWidthPixels = hairlineVitals.TileWidthPixels(profile.Uniform);
        // Tile width is converted from pixels to units before the font lookup, so the font depends
        // on both the width and _pixelsPerUnit.
        _font = HudTypography.VitalsAt(maxWidthPixels / pixelsPerUnit, profile.Uniform).Font;
        // A fixed green tint whose alpha comes from VitalsTile.Ghost.
        _stockGhost = new Color(0.55f, 0.95f, 0.55f, VitalsTile.Ghost);
    }

    /// <summary>
    /// Uses the default pixels-per-unit value of 181.46.
    /// </summary>
    internal HairlineBurnInTile(Transform parent)
        : this(parent, 181.46f)
    {
    }

    internal VitalsTile Spawn(string readout)
    {
        // The top argument is 1 when the stock vitals readout has wrapping turned off and 2
        // otherwise. The same value goes to both the import record and the tile.
        int top = hairlineVitals.StockVitalsReadout.TextWrappingModes == TextWrappingModes.NoWrap
            ? 1
            : 2;
        VitalsTile.Import(SpawnRaw(readout, top));
        return new VitalsTile(_parent, readout, _font, _pixelsPerUnit, _stockGhost, top);
    }

    /// <summary>
    /// Public entry that always uses a top value of 1, whatever the stock readout's wrapping mode.
    /// </summary>
    internal static VitalsTile.Imported SpawnRaw(string readout)
    {
        return SpawnRaw(readout, 1);
    }

    private static VitalsTile.Imported SpawnRaw(string readout, int top)
    {
        // The record's lines are the readout followed by a fixed sample speed line. The other
        // fields are null and 0.
        return new VitalsTile.Imported(new[] { readout, "SPEED 12.3 m/s" }, null, 0, top);
    }
}
