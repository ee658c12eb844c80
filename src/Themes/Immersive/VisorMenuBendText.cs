/*
 * Hooks a TMP text's pre-render callback. On each render it saves a flat copy of the glyph
 * vertices and first UVs, then rewrites the live mesh with bent quads. Rebend reapplies the bend
 * outside a render, and Restore puts the text back by marking it dirty, uploading the flat copy or
 * forcing a mesh rebuild. VisorMenuBendTextCounts picks each path. _complete means the saved copy
 * finished; _needsRegen means an exception left no usable copy.
 */
namespace SYVADEX.Themes.Immersive;

using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Bends TMP's glyph quads in place as the text is about to render.
internal sealed class VisorMenuBendText
{
    /// <summary>
    /// Only vertex positions and first UVs are rewritten, so only those are uploaded.
    /// </summary>
    const TMP_VertexDataUpdateFlags Upload = TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Uv0;

    readonly VisorMenuBend _bend;
    readonly VisorMenuBendRecord _record;
    readonly TMP_Text _text;
    readonly Action<TMP_TextInfo> _onPreRender;
    readonly VisorMenuBendTextCounts _counts = new();
    /// <summary>
    /// Flat copies indexed by TMP mesh. They start with one empty slot and only grow in Reserve.
    /// </summary>
    Vector3[][] _vertices = { null };
    Vector2[][] _uvs = { null };
    bool _complete;
    bool _needsRegen;
    bool _hooked;

    internal VisorMenuBendText(VisorMenuBend bend, VisorMenuBendRecord record, TMP_Text text)
    {
        _bend = bend;
        _record = record;
        _text = text;
        _onPreRender = OnPreRender;
        var info = text.textInfo;
        if (info != null && info.meshInfo != null)
        {
            // Buffers are sized up front when the text already has mesh data, capping the material
            // count at the length of meshInfo.
            Reserve(info, Math.Min(info.materialCount, info.meshInfo.Length));
        }
        text.OnPreRenderText += _onPreRender;
        _hooked = true;
    }

    internal void Unhook()
    {
        if (!_hooked)
        {
            return;
        }
        _hooked = false;
        // ReferenceEquals bypasses Unity's overloaded null, so the handler is removed even from a
        // text whose object was destroyed.
        if (!ReferenceEquals(_text, null))
        {
            _text.OnPreRenderText -= _onPreRender;
        }
    }

    void OnPreRender(TMP_TextInfo info)
    {
        using (VisorMenuBendMarkers.TextHook.Auto())
        {
            // Off the bend or on another canvas, the text renders flat and the saved copy no
            // longer counts as complete.
            if (!_bend.Bent || _text.canvas != _bend.Canvas)
            {
                _record.Flat();
                _complete = false;
                return;
            }
            var scopes = _bend.Scopes;
            scopes.EnterText();
            try
            {
                // The flat copy is taken before bending, so Rebend and Restore have the unbent
                // glyphs to work from.
                CopyFlat(info);
                _record.ChainStale = true;
                BendInPlace(info);
            }
            catch (Exception ex)
            {
                // A finished copy is written back over the half-bent mesh. A failure during the
                // copy leaves nothing to trust, so _needsRegen is set for Restore to weigh.
                if (_complete)
                {
                    CopyBack(info);
                }
                else
                {
                    _needsRegen = true;
                }
                _bend.Fault("text hook: " + ex.Message);
            }
            finally { scopes.ExitText(); }
        }
    }

    internal void Rebend()
    {
        var meshes = new TmpMeshes(_text.textInfo);
        switch (_counts.Rebend(ref meshes, _complete))
        {
            // Any result other than the two copy cases only refreshes the record's stamp and
            // leaves the vertices untouched.
            default:
                _record.Stamp(_bend.ToPx(_record.Transform), _bend.ClipOf(_record), _bend.MapVersion);
                return;
            case VisorMenuTextRebend.CopyFlat:
                CopyFlat(_text.textInfo);
                break;
            case VisorMenuTextRebend.CopyBack:
                CopyBack(_text.textInfo);
                break;
        }
        BendInPlace(_text.textInfo);
        // Pushes the rewritten arrays to the text's meshes without redoing the layout.
        _text.UpdateVertexData(Upload);
    }

    internal void Restore()
    {
        if (_text == null)
        {
            return;
        }
        var meshes = new TmpMeshes(_text.textInfo);
        switch (_counts.Restore(ref meshes, _record.Bent, _needsRegen, _text.isActiveAndEnabled, _hooked, _complete))
        {
            case VisorMenuTextRestore.MarkDirty:
                _text.havePropertiesChanged = true;
                break;
            case VisorMenuTextRestore.Upload:
                CopyBack(_text.textInfo);
                _text.UpdateVertexData(Upload);
                break;
            case VisorMenuTextRestore.Regenerate:
                _text.ForceMeshUpdate();
                break;
        }
        // Whichever path was taken, the record ends flat and both flags are cleared.
        _record.Flat();
        _complete = false;
        _needsRegen = false;
    }

    void CopyFlat(TMP_TextInfo info)
    {
        // Held false during copying, so an exception partway through leaves the copy marked
        // incomplete.
        _complete = false;
        var meshes = info.materialCount;
        Reserve(info, meshes);
        for (var m = 0; m < meshes; m++)
        {
            var mesh = info.meshInfo[m];
            var count = mesh.vertexCount;
            Array.Copy(mesh.vertices, _vertices[m], count);
            Array.Copy(mesh.uvs0, _uvs[m], count);
        }
        var copied = new TmpMeshes(info);
        _counts.TookFlat(ref copied);
        _complete = true;
    }

    void CopyBack(TMP_TextInfo info)
    {
        // Bounded by the meshes and vertex counts of the last flat copy and by what each mesh
        // holds now, so a mesh that has shrunk is not written past its count.
        var meshes = Math.Min(_counts.FlatMeshes, info.materialCount);
        for (var m = 0; m < meshes; m++)
        {
            var mesh = info.meshInfo[m];
            var count = Math.Min(_counts.Flat(m), mesh.vertexCount);
            Array.Copy(_vertices[m], mesh.vertices, count);
            Array.Copy(_uvs[m], mesh.uvs0, count);
        }
    }

    void BendInPlace(TMP_TextInfo info)
    {
        var bent = _bend.ToPx(_record.Transform);
        var inverse = bent.inverse;
        var clip = _bend.ClipOf(_record);
        var map = _bend.Drawn;
        var meshes = Math.Min(_counts.FlatMeshes, info.materialCount);
        for (var m = 0; m < meshes; m++)
        {
            var mesh = info.meshInfo[m];
            var vertices = mesh.vertices;
            var uvs0 = mesh.uvs0;
            var count = _counts.Flat(m);
            // Glyphs are quads in bottom-left, top-left, top-right, bottom-right order. A trailing
            // partial quad is skipped, so 10 vertices give two quads.
            for (var i = 0; i + 3 < count; i += 4)
            {
                var bottomLeft = bent.MultiplyPoint3x4(vertices[i]);
                var topLeft = bent.MultiplyPoint3x4(vertices[i + 1]);
                var topRight = bent.MultiplyPoint3x4(vertices[i + 2]);
                var bottomRight = bent.MultiplyPoint3x4(vertices[i + 3]);
                var glyph = new VisorMenuGlyph
                {
                    BottomLeft = bottomLeft, TopLeft = topLeft, TopRight = topRight, BottomRight = bottomRight,
                    UvBottomLeft = uvs0[i], UvTopLeft = uvs0[i + 1],
                    UvTopRight = uvs0[i + 2], UvBottomRight = uvs0[i + 3],
                };
                VisorMenuBendGlyph.Apply(ref glyph, in clip, in map, out _, out _);
                // Only the bent x and y are taken; each corner keeps its depth in pixel space
                // before being mapped back to local space.
                vertices[i] = inverse.MultiplyPoint3x4(new Vector3(glyph.BottomLeft.x, glyph.BottomLeft.y, bottomLeft.z));
                vertices[i + 1] = inverse.MultiplyPoint3x4(new Vector3(glyph.TopLeft.x, glyph.TopLeft.y, topLeft.z));
                vertices[i + 2] = inverse.MultiplyPoint3x4(new Vector3(glyph.TopRight.x, glyph.TopRight.y, topRight.z));
                vertices[i + 3] = inverse.MultiplyPoint3x4(new Vector3(glyph.BottomRight.x, glyph.BottomRight.y, bottomRight.z));
                uvs0[i] = glyph.UvBottomLeft;
                uvs0[i + 1] = glyph.UvTopLeft;
                uvs0[i + 2] = glyph.UvTopRight;
                uvs0[i + 3] = glyph.UvBottomRight;
            }
        }
        _record.Stamp(bent, in clip, _bend.MapVersion);
        _bend.Drew();
    }

    /// <summary>
    /// Only grows. The outer arrays widen to the mesh count, and a per-mesh buffer shorter than
    /// that mesh's vertex array is replaced without copying its contents.
    /// </summary>
    void Reserve(TMP_TextInfo info, int meshes)
    {
        if (_vertices.Length < meshes)
        {
            Array.Resize(ref _vertices, meshes);
            Array.Resize(ref _uvs, meshes);
        }
        _counts.Reserve(meshes);
        for (var m = 0; m < meshes; m++)
        {
            var vertices = info.meshInfo[m].vertices;
            var length = vertices != null ? vertices.Length : 0;
            if (_vertices[m] == null || _vertices[m].Length < length)
            {
                _vertices[m] = new Vector3[length];
                _uvs[m] = new Vector2[length];
            }
        }
    }

    readonly struct TmpMeshes : IVisorMenuTextMeshes
    {
        readonly TMP_TextInfo _info;
        internal TmpMeshes(TMP_TextInfo info) => _info = info;

        /// <summary>
        /// Reports no meshes when the text info or its meshInfo is missing.
        /// </summary>
        public int MeshCount => _info != null && _info.meshInfo != null ? _info.materialCount : 0;
        public int VertexCount(int mesh) => _info.meshInfo[mesh].vertexCount;
    }
}
