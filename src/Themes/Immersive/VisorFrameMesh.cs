using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>Draws a prebuilt stream whole, with its glow block held back while the stream's
/// glow is not shown.</summary>
internal sealed class VisorFrameMesh : MaskableGraphic
{
    private VisorMeshStream _stream;
    private List<int> _indices;

    // The stream with its glow block held back, kept beside the full one so the swap refits nothing.
    private List<int> _unlit;

    internal static VisorFrameMesh Create(Transform parent, string name, VisorMeshStream stream)
    {
        VisorFrameMesh mesh = HairlineChrome.CreateRect(parent, name).gameObject.AddComponent<VisorFrameMesh>();

        mesh.raycastTarget = false;
        mesh.maskable = false;
        mesh._stream = stream;
        // A copy of the full index list, drawn when the glow shows or the stream has no glow
        // block.
        mesh._indices = new List<int>(stream.Indices);
        // The glow block is the index range [GlowFrom, GlowTo). With 30 indices and glow 12..18,
        // the unlit list holds 24.
        if (stream.GlowTo > stream.GlowFrom)
        {
            mesh._unlit = new List<int>(stream.Indices.Length - (stream.GlowTo - stream.GlowFrom));
            for (int i = 0; i < stream.Indices.Length; i++)
            {
                if (i < stream.GlowFrom || i >= stream.GlowTo)
                {
                    mesh._unlit.Add(stream.Indices[i]);
                }
            }
        }

        return mesh;
    }

    private static readonly UIVertex Template = UIVertex.simpleVert;
    /// <summary>
    /// One vertex list shared by every instance and refilled on each populate.
    /// </summary>
    private static readonly List<UIVertex> Verts = new List<UIVertex>(1024);

    /// <summary>Resubmits the prebuilt mesh from the stream's positions and colours.</summary>
    public override void OnPopulateMesh(VertexHelper vh)
    {
        long costBeginning = VisorFrameCost.Begin();
        vh.Clear();
        if (_stream != null && _stream.Count > 0)
        {
            Verts.Clear();
            for (int i = 0; i < _stream.Count; i++)
            {
                UIVertex v = Template;
                v.position = new Vector3(_stream.X[i], _stream.Y[i], 0f);
                v.color = _stream.Colours[i];
                Verts.Add(v);
            }

            // _unlit is null when the stream has no glow block, so the full list always draws
            // then.
            vh.AddUIVertexStream(Verts, _unlit != null && !_stream.GlowShown ? _unlit : _indices);
        }

        VisorFrameCost.End(4, costBeginning);
    }
}
