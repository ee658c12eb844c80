/*
 * Keeps a menu graphic's fixed component references, its attached mesh effect and text handler,
 * the RectMask2D list gathered for it, and the matrix and clip it was last bent with.
 */
namespace SYVADEX.Themes.Immersive;

using UnityEngine;
using UnityEngine.UI;

// One menu graphic's slot.
internal sealed class VisorMenuBendRecord : VisorMenuBendPiece
{
    internal readonly Graphic Graphic;
    internal readonly Transform Transform;
    internal readonly CanvasRenderer Renderer;
    internal readonly MaskableGraphic Maskable;
    internal VisorMenuBendMesh Effect;
    internal VisorMenuBendText Text;
    internal bool UnderPanel;
    RectMask2D[] _masks;

    internal VisorMenuBendRecord(int id, VisorMenuBendPieceKind kind, Graphic graphic) : base(id, kind)
    {
        Graphic = graphic;
        Transform = graphic.transform;
        Renderer = graphic.canvasRenderer;
        Maskable = graphic as MaskableGraphic;
    }

    internal Matrix4x4 BentMatrix { get; private set; }
    internal VisorMenuClip BentClip { get; private set; }
    internal int MaskCount { get; private set; }

    internal RectMask2D Mask(int index) => _masks[index];
    /// <summary>
    /// Only the count is reset and the array is kept for reuse, so Mask(i) is meaningful only for i
    /// below MaskCount.
    /// </summary>
    internal void ClearMasks() => MaskCount = 0;

    internal void AddMask(RectMask2D mask)
    {
        // Starts at four slots and doubles when full, so adding a fifth mask grows the array to
        // eight.
        _masks ??= new RectMask2D[4];
        if (MaskCount == _masks.Length)
        {
            System.Array.Resize(ref _masks, MaskCount * 2);
        }
        _masks[MaskCount++] = mask;
    }

    /// <summary>
    /// The matrix and clip are recorded alongside the map version passed to the base stamp.
    /// </summary>
    internal void Stamp(Matrix4x4 matrix, in VisorMenuClip clip, int mapVersion)
    {
        BentMatrix = matrix;
        BentClip = clip;
        Stamp(mapVersion);
    }
}
