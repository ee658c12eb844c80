/*
 * Enum of the UI elements checked for coverage: chat and compass.
 */
namespace SYVADEX;

internal enum UiCoverageElement
{
    Chat,
    Compass
}
