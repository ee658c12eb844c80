/*
 * Enum of Hairline ammo widget parts, with Unknown first.
 */
namespace SYVADEX.Themes.Hairline;

internal enum HairlineAmmoPart
{
    Unknown,
    Plate,
    TitleStrip,
    Rule,
    Header,
    Rounds,
    RevBar
}
