using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// The edge-detection mask's band formula, in status-sheet px.
    internal static class VisorFrameEdge
    {
        internal const int IconCopies = 8;
        private const float Feather = 0.5f;

        /// The outline's flat colour.
        internal static Color OutlineColour { get { return new Color(0f, 0f, 0f, 0.75789475f); } }

        /// <summary>
        /// A 3 px stroke gives 1.5 + 2.2 = 3.7 px.
        /// </summary>
        internal static float HalfWidth(float strokeWidth) { return strokeWidth * 0.5f + 2.2f; }

        internal static float Strength(float level)
        {
            // Clamped to 0..1, and full at 0.35: a level of 0.175 gives 0.5, and 0.7 gives 1.
            float x = level / 0.35f;   // linear in the level knob
            return x > 0f ? (x > 1f ? 1f : x) : 0f;
        }
        /// The mask feathers half a pixel to either side of its inner/outer bands, then draws clear.
        internal static void Band(float halfWidth, out float inner, out float outer)
        {
            // The inner band never goes below 0: a half-width of 0.3 gives inner 0 and outer 0.8.
            inner = System.Math.Max(halfWidth - Feather, 0f);
            outer = halfWidth + Feather;
        }
        /// The drawn lines' edge-light alpha: the stock byte, linear in the level knob.
        internal static float Alpha(float level) { return 0.72f * Strength(level); }
        /// A glyph detection tick: the linear darkening over the curve's own zero is strength·weight,
        /// clipping like the tints.
        internal static Color32 TickColour(float weight, float level)
        {
            // Weight is in byte alpha units, and +0.5 rounds: strength 1 and weight 200 give alpha
            // 200.
            return new Color32(0, 0, 0, (byte)(Strength(level) * weight + 0.5f));
        }
        /// The uncut text band's scale-invariant half-width; the cut half begins at this width less the
        /// payload glyphs' own half-advance.
        internal static float TextWidth(float cap) { return System.Math.Min(2.2f, 0.14326647f * cap); }
        /// Spacing additions have two payments: the cut half's collider and the glass copy's right bend.
        internal static float TextFit(float cap, float heavy, float padding, float clear = 0f)
        { return System.Math.Max(0f, System.Math.Min(TextWidth(cap), System.Math.Min(0.96f * padding, padding - clear) - heavy)); }

        /// The outline spread in dilation steps.
        internal static float Outline(float width, float edgePerDilate) { return width / (2f * edgePerDilate); }

        /// One of the icon's ring copies, offset evenly around a circle; past the ring, the icon itself.
        internal static void IconCopy(int copy, Color32 tint, out float x, out float y, out Color32 colour)
        {
            // Any copy index from IconCopies on gives the icon itself, untinted black and
            // unshifted.
            if (copy >= IconCopies)
            {
                x = y = 0f;
                colour = tint;
                return;
            }
            // Eight copies at 45° steps on a 2.2 px ring: copy 2 sits at (0, 2.2).
            double angle = copy * (System.Math.PI / 4d);
            x = (float)(2.2f * System.Math.Cos(angle));
            y = (float)(2.2f * System.Math.Sin(angle));
            colour = new Color32(0, 0, 0, 184);
        }

        internal static readonly Color32 Black = new Color32(0, 0, 0, 255);
    }
}
