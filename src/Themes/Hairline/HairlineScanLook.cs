using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Per-class tint for scan node tags under Hairline.
/// </summary>
internal static class HairlineScanLook
{
	/// <summary>
	/// One colour per scan class, in the scan renderer's class index order:
	/// green, blue, red.
	/// </summary>
	internal static readonly Color[] ClassColors =
	[
		new Color32(88, 255, 0, 255),
		new Color32(0, 178, 255, 255),
		new Color32(255, 10, 0, 255),
	];
}
