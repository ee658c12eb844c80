/*
 * Enum of the ammo display kinds in the Hairline theme.
 */
namespace SYVADEX.Themes.Hairline;

internal enum HairlineAmmoKind
{
    None,
    Magazine,
    Rev,
    Tank
}
