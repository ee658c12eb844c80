namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The graphic list a bend settles against: listing, adopting and checking its pieces.
/// </summary>
internal interface IVisorMenuBendSettleHost
{
    bool Bending { get; }
    int ListGraphics();
    bool IsAt(int index, VisorMenuBendPiece piece);
    int IdAt(int index);
    VisorMenuBendPiece Adopt(int index);
    bool Destroyed(VisorMenuBendPiece piece);
    bool ActiveAndEnabled(VisorMenuBendPiece piece);
    bool HasMoved(VisorMenuBendPiece piece);
    bool MatrixMoved(VisorMenuBendPiece piece);
    bool ClipMoved(VisorMenuBendPiece piece);
    void Remesh(VisorMenuBendPiece piece);
    bool NativeSet(VisorMenuBendPiece piece);
    void NativeFix(VisorMenuBendPiece piece);
}
