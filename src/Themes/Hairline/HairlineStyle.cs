using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Hairline's shared colours, sizes, sprite role names and bundle lookups.
/// </summary>
internal static class HairlineStyle
{
	/// <summary>
	/// Head row opacity.
	/// </summary>
	internal const float HeadAlpha = 0.85f;

	/// <summary>
	/// Frame stroke width in screen pixels.
	/// </summary>
	internal const float StrokePx = 1.5f;

	/// <summary>
	/// Sprite rasterize detail (pixelsPerUnitMultiplier).
	/// </summary>
	internal const float SpritePixelsPerUnitMultiplier = 2f;

	/// <summary>
	/// Sprite role names, passed to Sprite(name) for lookup in the Hairline atlas.
	/// </summary>
	internal const string FramePanel = "frame-panel";

	internal const string FrameStrip = "frame-strip";

	internal const string FrameSlot = "frame-slot";

	internal const string FrameSlotSelected = "frame-slot-selected";

	internal const string BracketCorner = "bracket-corner";

	internal const string MeterTrack = "meter-track";

	internal const string MeterFill = "meter-fill";

	/// <summary>The bundle's font asset, falling back to the prefab's own live font.</summary>
	internal static TMP_FontAsset Font(TMP_FontAsset fallback = null)
	{
		// The bundle font is used only when found and still alive in Unity. Otherwise the caller's
		// fallback is returned, and that may be null.
		return UiThemeBundle.TryGetFont(HudTheme.Hairline, out TMP_FontAsset font) && font != null ? font : fallback;
	}

	/// <summary>The role sprite from the Hairline atlas, or <c>null</c> when unavailable.</summary>
	internal static Sprite Sprite(string name)
	{
		// The Unity null check also turns a destroyed bundle sprite into null.
		return UiThemeBundle.TryGetSprite(HudTheme.Hairline, name, out Sprite sprite) && sprite != null ? sprite : null;
	}

	/// <summary>Primary ink: #FCFCFC, full alpha.</summary>
	internal static readonly Color Ink = new Color32((byte)252, (byte)252, (byte)252, (byte)255);

	/// <summary>Secondary tick / track ink: the primary ink at 0.55 alpha.</summary>
	internal static readonly Color InkDim = new(Ink.r, Ink.g, Ink.b, 0.55f);

	/// <summary>Hover/selection accent: #FC7200, full alpha.</summary>
	internal static readonly Color Accent = new Color32((byte)252, (byte)114, (byte)0, (byte)255);

	/// <summary>Danger (HP-low etc.): #DE0206, full alpha.</summary>
	internal static readonly Color Danger = new Color32((byte)222, (byte)2, (byte)6, (byte)255);
}
