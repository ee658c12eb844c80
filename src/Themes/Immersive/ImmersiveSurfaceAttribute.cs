/*
 * Marks a concrete renderer class with the HUD surface it draws and, optionally, a second surface
 * it reserves without drawing; Nothing (-1) means none, and subclasses do not inherit the mark.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class ImmersiveSurfaceAttribute : Attribute
    {
        internal const HudSurface Nothing = (HudSurface)(-1);

        internal ImmersiveSurfaceAttribute(HudSurface surface)
        {
            Surface = surface;
        }

        internal HudSurface Surface { get; }

        public HudSurface Carries { get; set; } = Nothing;
    }
}
