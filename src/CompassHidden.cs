/*
 * Hides the compass under its own holder when the settings ask for it and the coverage arbiter
 * does not claim the compass, and lifts that hide otherwise. Switching to a different element
 * first releases every suppression this holder placed, so none outlives its element.
 */
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class CompassHidden
    {
        internal const string Holder = "SYVADEX.CompassHidden";

        private static HUDElement _element;

        internal static void Apply(HUDElement element)
        {
            if (_element != element)
            {
                ResetForSession();
                _element = element;
            }

            if (element == null || element.canvasGroup == null) return;

            if (UiCoverageSettings.HidesCompass
                && !UiCoverageArbiter.IsActive(UiCoverageElement.Compass))
            {
                HudSuppressionRegistry.Suppress(element.canvasGroup, Holder, element);
                return;
            }

            HudSuppressionRegistry.Release(element.canvasGroup, Holder);
        }

        internal static void ResetForSession()
        {
            HudSuppressionRegistry.ReleaseAll(Holder);
            _element = null;
        }
    }
}
