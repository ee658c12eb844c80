namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The frame's side rows that the visor warp pulls toward the screen edge. Values 0 to 5 index
/// VisorFrameFit's table (the same order); None is in no row and is never pulled.
/// </summary>
internal enum VisorFrameGroup
{
    None = -1,
    Chat,
    Radar,
    Vitals,
    MoonCard,
    ContractCard,
    ControlTips
}
