namespace SYVADEX.Themes.Immersive;

/// <summary>
/// What a bend piece is: a graphic, a text, a text's sub-mesh, or a piece left flat.
/// </summary>
internal enum VisorMenuBendPieceKind
{
    Graphic,
    Text,
    SubMesh,
    Exempt
}
