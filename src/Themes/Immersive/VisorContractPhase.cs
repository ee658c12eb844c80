namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The contract card's phase. Hidden until the card is first bound or played in.
/// </summary>
internal enum VisorContractPhase
{
    Hidden,
    Printing,
    Rest,
    Empty
}
