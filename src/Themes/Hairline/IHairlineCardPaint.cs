using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Paints the contract card's state, as HairlineContractCardReader drives it.
/// </summary>
internal interface IHairlineCardPaint
{
    void Paint(HudContractCardState state, bool rest);

    void Hide();

    void Dispose();
}
