/*
 * Rewrites the UI mesh of one bent menu graphic whenever Unity rebuilds it. Bind attaches the bend
 * and the graphic's record. ModifyMesh then either marks the record flat, or, inside the bend's
 * direct scope, maps each vertex into the bend's pixel frame. It passes the vertices to the bend's
 * cutter with the record's clip and the drawn map, and writes the cutter's output back in local
 * space. A finished cut stamps the record and calls Drew; an exception goes to the bend's Fault
 * method and does not escape the rebuild.
 */
namespace SYVADEX.Themes.Immersive;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

internal sealed class VisorMenuBendMesh : BaseMeshEffect, IVisorMenuChrome
{
    /// <summary>
    /// One list shared by every instance to receive a graphic's triangle stream without allocating
    /// on each rebuild. It is cleared before and after each use.
    /// </summary>
    static readonly List<UIVertex> Stream = new(4096);
    [NonSerialized]
    VisorMenuBend _bend;
    [NonSerialized]
    VisorMenuBendRecord _record;

    internal bool Removed { get; private set; }

    internal void Bind(VisorMenuBend bend, VisorMenuBendRecord record)
    {
        _bend = bend;
        _record = record;
    }

    internal void Unbind()
    {
        _bend = null;
        _record = null;
    }

    public override void OnTransformParentChanged()
    {
        base.OnTransformParentChanged();
        // A new parent can change the transform chain the bend relies on, so the record is flagged
        // for recomputation. An unbound effect has nothing to flag.
        if (_record != null)
        {
            _record.ChainStale = true;
        }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        var bend = _bend;
        var record = _record;
        if (bend == null || record == null)
        {
            return;
        }
        // If the bend is off, the effect is inactive, or the graphic now sits on another canvas,
        // the mesh passes through untouched and the record is marked flat.
        if (!bend.Bent || !IsActive() || graphic.canvas != bend.Canvas)
        {
            record.Flat();
            return;
        }
        using (VisorMenuBendMarkers.Cut.Auto())
        {
            var scopes = bend.Scopes;
            // Entering before the try and exiting in finally keeps the direct scope balanced even
            // when the cut throws.
            scopes.EnterDirect();
            try { Cut(bend, record, vh); }
            catch (Exception ex) { bend.Fault("cutter: " + ex.Message); }
            finally { scopes.ExitDirect(); }
        }
    }

    static void Cut(VisorMenuBend bend, VisorMenuBendRecord record, VertexHelper vh)
    {
        // bent maps local space into the bend's pixel space and its inverse maps the cut vertices
        // back, so the cutter works in one frame for every graphic.
        var bent = bend.ToPx(record.Transform);
        var clip = bend.ClipOf(record);
        var cutter = bend.Cutter;
        Stream.Clear();
        vh.GetUIVertexStream(Stream);
        var count = Stream.Count;
        var input = cutter.Input(count);
        for (var i = 0; i < count; i++)
        {
            var v = Stream[i];
            var point = bent.MultiplyPoint3x4(v.position);
            input[i] = new VisorMenuVertex
            {
                Position = point,
                Color = v.color,
                Uv0 = new VisorMenuFloat4(v.uv0.x, v.uv0.y, v.uv0.z, v.uv0.w),
                Uv1 = new VisorMenuFloat4(v.uv1.x, v.uv1.y, v.uv1.z, v.uv1.w),
                Uv2 = new VisorMenuFloat4(v.uv2.x, v.uv2.y, v.uv2.z, v.uv2.w),
                Uv3 = new VisorMenuFloat4(v.uv3.x, v.uv3.y, v.uv3.z, v.uv3.w),
                Normal = v.normal,
                Tangent = new VisorMenuFloat4(v.tangent.x, v.tangent.y, v.tangent.z, v.tangent.w),
            };
        }
        Stream.Clear();
        var map = bend.Drawn;
        cutter.Cut(input, count, in clip, in map);
        var inverse = bent.inverse;
        var verts = cutter.Vertices;
        var indices = cutter.Indices;
        vh.Clear();
        for (var i = 0; i < cutter.VertexCount; i++)
        {
            var v = verts[i];
            vh.AddVert(new UIVertex
            {
                position = inverse.MultiplyPoint3x4(v.Position),
                color = v.Color,
                uv0 = new Vector4(v.Uv0.X, v.Uv0.Y, v.Uv0.Z, v.Uv0.W),
                uv1 = new Vector4(v.Uv1.X, v.Uv1.Y, v.Uv1.Z, v.Uv1.W),
                uv2 = new Vector4(v.Uv2.X, v.Uv2.Y, v.Uv2.Z, v.Uv2.W),
                uv3 = new Vector4(v.Uv3.X, v.Uv3.Y, v.Uv3.Z, v.Uv3.W),
                normal = v.Normal,
                tangent = new Vector4(v.Tangent.X, v.Tangent.Y, v.Tangent.Z, v.Tangent.W),
            });
        }
        // Indices are read in groups of three and a trailing group of one or two is dropped, so an
        // IndexCount of 7 yields two triangles.
        for (var i = 0; i + 2 < cutter.IndexCount; i += 3)
        {
            vh.AddTriangle(indices[i], indices[i + 1], indices[i + 2]);
        }
        // The stamp describes how the bend was obtained, not what the cut kept:
        // a cut that vanishes entirely is still stamped.
        record.Stamp(bent, in clip, bend.MapVersion);
        bend.Drew();
    }

    /// <summary>
    /// The effect is unbound before it is disabled, so a rebuild that reaches it before the
    /// deferred Destroy returns at the null check.
    /// </summary>
    void IVisorMenuChrome.Remove()
    {
        Removed = true;
        Unbind();
        enabled = false;
        Destroy(this);
    }
}
