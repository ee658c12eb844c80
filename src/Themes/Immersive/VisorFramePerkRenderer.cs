/*
 * Registers the perk status strip surface and opens a perk attachment for each root that is
 * classified as the perk status root and has a known perk icon under its Icons child.
 * HasLiveAttachment reports whether any opened attachment is still live.
 */
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
	[ImmersiveSurface(HudSurface.PerkStatusStrip)]
	internal sealed class VisorFramePerkRenderer : VisorFrameRenderer
	{
		readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

		internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

		public override HudSurfaceAttachment Attach(UnityEngine.Transform root)
		{
			// Classified by the root's own name.
			var icons = root != null && HairlineUpgradesHudLook.ClassifyRoot(root.name) == HairlineUpgradesHudRoot.PerkStatus ? VisorFramePerkAttachment.IconsOf(root) : null;
			// Roots with another name class, or with no perk icons under them, get no attachment
			// and return null.
			return icons != null ? VisorFrameAttachment.Open(new VisorFramePerkAttachment(icons), root, _attachments) : null;
		}
	}
}
