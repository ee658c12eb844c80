// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.HudSurfaceRenderer, the base of what a theme
// package draws a surface with. (Declared here first so the theme package registry can name it; its members
// come with the surface contract.)
namespace ZENRIRIXCompany.Experience.UITheme
{
    public abstract class HudSurfaceRenderer { }
}
