namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Every engine call a bend life makes: the map, the frame, the patches, raycasters, masks,
/// the flat restore steps and the log.
/// </summary>
internal interface IVisorMenuBendHost
{
    int Frame { get; }
    bool RegistryRebuilding { get; }
    float MenuScale { get; }
    VisorMenuBendMapKind ReadMap();
    void Log(string line);
    void RequestAttach();
    void EnsurePatches();
    void SwapRaycasters();
    void MasksOff();
    void EndInteractions();
    void MasksOn();
    void GraphicsFlat();
    void TextsFlat();
    void RaycastersBack();
    void HooksOff();
    void ScheduleDeferredRestore();
    void Adopt();
    void Movers();
    bool NativeClean();
}
