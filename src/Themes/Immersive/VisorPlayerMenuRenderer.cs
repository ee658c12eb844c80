using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// The player menu's renderer while the frame draws: the menu is styled and placed on the
    /// glass by its attachment.
    /// </summary>
    internal sealed class VisorPlayerMenuRenderer : HudSurfaceRenderer
    {
        public override HudSurfaceAttachment Attach(Transform root)
        {
            // Any root that is not a RectTransform is refused before anything is restyled.
            if (!(root is RectTransform rect))
                throw new System.ArgumentException("The player menu root must be a RectTransform.", nameof(root));
            return VisorPlayerMenuAttachment.Attach(rect);
        }
    }
}
