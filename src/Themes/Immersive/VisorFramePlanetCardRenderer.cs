/*
 * Registers the planet card surface. It opens a new planet card attachment for every root it is
 * given and tracks it, so HasLiveAttachment can report whether any is still live.
 */
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
	[ImmersiveSurface(HudSurface.PlanetCard)]
	internal sealed class VisorFramePlanetCardRenderer : VisorFrameRenderer
	{
		readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

		internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

		/// <summary>
		/// Each call builds a fresh attachment, and Open adds it to the shared list along with the
		/// root.
		/// </summary>
		public override HudSurfaceAttachment Attach(UnityEngine.Transform root) { return VisorFrameAttachment.Open(new VisorFramePlanetCardAttachment(), root, _attachments); }
	}
}
