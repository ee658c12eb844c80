namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The parts of the contract card a Set changed. Each line has its own bit above these, 4 &lt;&lt; line
/// (see VisorContractCardModel.LineField).
/// </summary>
[System.Flags]
internal enum VisorContractFields
{
    None = 0,
    Title = 1,
    Timer = 2
}
