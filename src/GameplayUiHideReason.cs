/*
 * Enum naming each reason the gameplay UI can be hidden, with None first.
 */
namespace SYVADEX;

internal enum GameplayUiHideReason
{
    None,
    Scene,
    HideHud,
    Terminal,
    Pause,
    CompetingModal,
    RoundEnd,
    ManualHide,
    InsanityDropout,
    ShipTransit
}
