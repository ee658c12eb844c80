namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The stock scaler and panel the player menu placement moves, without engine types.
/// </summary>
internal interface IVisorPlayerMenuTargets
{
    object Scaler { get; }
    object Panel { get; }
    bool ScalerAlive { get; }
    bool PanelAlive { get; }
    int ScaleMode { get; set; }
    float ScaleFactor { get; set; }
    VisorMenuPoint Position { get; set; }
    float Width { get; set; }
}
