// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme HUD themes: the HudTheme names, their
// checks (HudThemes), the theme package base that a UI mod derives from (HudThemePackage) and the registry of
// packages that decides which theme is drawn (HudThemePackages).
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRIRIXCore;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public enum HudTheme
    {
        Vanilla,
        Hairline,
        Immersive,
    }

    public static class HudThemes
    {
        public static bool IsDefined(HudTheme theme) => Enum.IsDefined(typeof(HudTheme), theme);

        /// <summary>An undefined value reads as Vanilla.</summary>
        public static HudTheme Normalize(HudTheme theme) => IsDefined(theme) ? theme : HudTheme.Vanilla;
    }

    /// <summary>A HUD theme a mod offers: its name, whether it can draw now, and its renderer per surface.</summary>
    public abstract class HudThemePackage
    {
        protected HudThemePackage(HudTheme theme, string displayName)
        {
            Theme = theme;
            DisplayName = displayName;
        }

        public HudTheme Theme { get; }
        public string DisplayName { get; }

        /// <summary>Read each time the registry decides what is drawn.</summary>
        public abstract bool IsAvailable { get; }

        /// <summary>The renderer for a surface, or null where this theme leaves the surface to the game.</summary>
        public abstract HudSurfaceRenderer GetRenderer(HudSurface surface);
    }

    /// <summary>
    /// The registered theme packages, one per theme. The drawn theme is the requested one
    /// (UiThemeState.RequestedHudTheme) while its package is registered and available, otherwise Vanilla,
    /// which needs no package.
    /// </summary>
    public static class HudThemePackages
    {
        static readonly List<HudThemePackage> s_packages = new List<HudThemePackage>();
        static IReadOnlyList<HudTheme> s_available = Array.AsReadOnly(new[] { HudTheme.Vanilla });
        static HudTheme s_drawn = HudTheme.Vanilla;

        /// <summary>Raised after a package comes or goes, the requested theme moves, or renderers are refreshed.</summary>
        public static event Action Changed;

        /// <summary>The package being drawn, null while Vanilla is drawn.</summary>
        public static HudThemePackage Active => Usable(UiThemeState.RequestedHudTheme);

        /// <summary>Vanilla and every theme whose package can draw now, in HudTheme order; the same list instance while that set holds.</summary>
        public static IReadOnlyList<HudTheme> Available
        {
            get
            {
                HudTheme[] now = ((HudTheme[])Enum.GetValues(typeof(HudTheme))).Where(IsAvailable).ToArray();
                if (!now.SequenceEqual(s_available)) s_available = Array.AsReadOnly(now);
                return s_available;
            }
        }

        public static bool IsAvailable(HudTheme theme) => theme == HudTheme.Vanilla || Usable(theme) != null;

        /// <summary>The theme drawn when this one is requested.</summary>
        public static HudTheme ActiveFor(HudTheme requested) => IsAvailable(requested) ? requested : HudTheme.Vanilla;

        public static string DisplayName(HudTheme theme) => Find(theme)?.DisplayName ?? theme.ToString();

        /// <summary>The drawn package's renderer for this surface, or null.</summary>
        public static HudSurfaceRenderer RendererFor(HudSurface surface) => Active?.GetRenderer(surface);

        /// <summary>False for null, for Vanilla and for a theme that already has a package.</summary>
        public static bool Register(HudThemePackage package)
        {
            if (package == null || package.Theme == HudTheme.Vanilla || Find(package.Theme) != null) return false;
            s_packages.Add(package);
            RaiseChanged();
            return true;
        }

        public static bool Unregister(HudThemePackage package)
        {
            if (package == null || !s_packages.Remove(package)) return false;
            RaiseChanged();
            return true;
        }

        /// <summary>Tells the surfaces to ask the drawn package for their renderers again.</summary>
        public static void RefreshRenderers() => RaiseChanged();

        /// <summary>Resolves ownership, hands back slots whose renderer moved, raises Changed, then, when the drawn theme moved, the palette events.</summary>
        internal static void RaiseChanged()
        {
            HudSurfaceOwnership.Resolve();
            HudSurfaceSlot.PackagesChanged();
            CoreEvents.Raise(Changed, "HudThemePackages.Changed");
            HudTheme drawn = UiThemeState.CurrentHudTheme;
            if (drawn == s_drawn) return;
            s_drawn = drawn;
            UiThemeState.RaiseSkinChanged(drawn);
        }

        static HudThemePackage Find(HudTheme theme) => s_packages.FirstOrDefault(p => p.Theme == theme);

        // A package whose availability check throws counts as unavailable.
        static HudThemePackage Usable(HudTheme theme)
        {
            HudThemePackage package = Find(theme);
            if (package == null) return null;
            try { return package.IsAvailable ? package : null; }
            catch (Exception) { return null; }
        }
    }
}
