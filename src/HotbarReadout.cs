using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// The one claim on the hotbar readout slot: its view and the renderer that owns it. The
    /// newest claim wins, and a release clears only the releasing view's own claim.
    /// </summary>
    internal static class HotbarReadout
    {
        private static IHotbarReadoutView _view;
        private static object _renderer;

        /// <summary>
        /// The newest claim replaces any earlier one without a check.
        /// </summary>
        internal static void Claim(IHotbarReadoutView view, object renderer)
        {
            _view = view;
            _renderer = renderer;
        }

        internal static void Release(IHotbarReadoutView view)
        {
            // Clear only this theme's claim, so two themes sharing the surface never strip
            // each other's.
            if (_view == null || !ReferenceEquals(_view, view))
            {
                return;
            }

            _view = null;
            _renderer = null;
        }

        /// <summary>
        /// Unlike Release, this clears any claim whatever its view.
        /// </summary>
        internal static void Reset()
        {
            _view = null;
            _renderer = null;
        }

        /// <summary>
        /// Whether the provider's readout owns the hotbar: its feed bound, the utility slot not
        /// fed, a claimed view that draws the readout, and the claiming renderer being the
        /// hotbar's current renderer on a surface this plugin owns.
        /// </summary>
        internal static bool Owns(bool feedBound, bool utilityFed)
        {
            IHotbarReadoutView view = _view;
            object renderer = _renderer;
            // Read through locals so every test uses the same pair. A claim whose renderer is no
            // longer the hotbar's current renderer does not own it.
            return feedBound && !utilityFed && view != null && renderer != null
                   && view.DrawsReadout
                   && ReferenceEquals(HudThemePackages.RendererFor(HudSurface.Hotbar), renderer)
                   && HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Hotbar);
        }
    }
}
