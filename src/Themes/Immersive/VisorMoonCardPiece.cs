namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The moon card's text pieces. The values index VisorMoonCardModel's arrays and give the typing
/// order: every piece before SecurityLabel prints in the first phase.
/// </summary>
internal enum VisorMoonCardPiece
{
    Landing,
    Number,
    Name,
    WeatherLabel,
    WeatherValue,
    ConditionsLabel,
    ConditionsValue,
    ConditionsValue2,
    HazardLabel,
    HazardValue,
    SecurityLabel,
    SecurityValue
}
