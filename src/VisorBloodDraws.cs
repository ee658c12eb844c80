using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace SYVADEX
{
    // Draw helpers shared by the canvas and the overlay: clear, paint and composite, each
    // drawn as a full-screen procedural triangle into a RenderTexture.
    internal static class VisorBloodDraws
    {
        internal static readonly string[] CanvasNames = { "_VisorBloodCanvasA", "_VisorBloodCanvasB" };

        internal const int PaintPass = 0;
        /// <summary>
        /// Both are pass 0 because each pass is drawn with its own material.
        /// </summary>
        internal const int CompositePass = 0;
        /// <summary>
        /// Half floats per channel, so values below 0 or above 1 survive in the canvas.
        /// </summary>
        internal const GraphicsFormat CanvasFormat = GraphicsFormat.R16G16B16A16_SFloat;

        /// <summary>
        /// The cleared texel packed into RGBA as thickness, age, bead, share.
        /// </summary>
        private static readonly Color ClearedColour = new Color(
            VisorBloodTexel.Cleared.Thickness, VisorBloodTexel.Cleared.Age,
            VisorBloodTexel.Cleared.Bead, VisorBloodTexel.Cleared.Share);

        // Resets the whole canvas to the cleared texel; depth is left alone.
        internal static void ClearCanvas(CommandBuffer cmd, RenderTexture canvas)
        {
            // A depth slice of -1 binds all slices.
            cmd.SetRenderTarget(canvas, 0, CubemapFace.Unknown, -1);
            cmd.ClearRenderTarget(false, true, ClearedColour);
        }

        // Paint pass: the previous canvas, the rain heights and the paint uniforms in; the next
        // canvas out.
        internal static void DrawPaint(CommandBuffer cmd, Material paint, MaterialPropertyBlock block,
            Texture previous, RenderTexture next, Texture rainHeight, VisorBloodUniforms uniforms)
        {
            // One draw cannot read and write the same RenderTexture reliably on GPUs, so previous
            // and next should be the two canvases of CanvasNames in turn.
            block.SetTexture(VisorBloodUniforms.Ids.Canvas, previous);
            block.SetTexture(VisorBloodUniforms.Ids.RainHeight, rainHeight);
            uniforms.BindPaint(block);
            DrawFullScreen(cmd, paint, next, block, PaintPass);
        }

        internal static void BindComposite(MaterialPropertyBlock block, Texture source, Vector4 sourceScale,
            Texture canvas, Texture rimMask, VisorBloodUniforms uniforms)
        {
            block.SetTexture(VisorBloodUniforms.Ids.Source, source);
            block.SetVector(VisorBloodUniforms.Ids.SourceScale, sourceScale);
            block.SetTexture(VisorBloodUniforms.Ids.Canvas, canvas);
            block.SetTexture(VisorBloodUniforms.Ids.RimMask, rimMask);
            uniforms.BindComposite(block);
        }

        internal static void DrawComposite(CommandBuffer cmd, Material composite, MaterialPropertyBlock block,
            Texture source, Texture canvas, Texture rimMask, RenderTexture target, VisorBloodUniforms uniforms)
        {
            // The source is read at the unit scale.
            BindComposite(block, source, UnitScale, canvas, rimMask, uniforms);
            DrawFullScreen(cmd, composite, target, block, CompositePass);
        }

        // Every point of the destination written once, so neither target is cleared.
        internal static void DrawFullScreen(CommandBuffer cmd, Material material, RenderTexture target,
            MaterialPropertyBlock block, int pass)
        {
            cmd.SetRenderTarget(target, 0, CubemapFace.Unknown, -1);
            // Three vertices with no mesh bound: the shader builds the triangle from the vertex
            // index.
            cmd.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3, 1, block);
        }

        private static readonly Vector4 UnitScale = new Vector4(1f, 1f, 0f, 0f);
    }
}
