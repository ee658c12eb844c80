/*
 * Gives the height of the brow and chin outlines at a horizontal position on the visor, taken from
 * two 64-sample tables by linear interpolation. A screen u is turned into a frame position in
 * aspect units and then mapped onto the table width at the stock aspect, so on wider screens the
 * outer columns fall outside the tables and report no edge. Every lookup returns -1 when there is
 * no edge.
 */
namespace SYVADEX;

internal static class VisorGlassEdgeModel
{
    internal const int Samples = 64;

    internal const float StockAspect = 1.6538461f;

    internal const float PieceFloor = 0.001f;

    private static readonly float[] Brow = new float[64]
    {
        0f, 0f, 0f, 0f, 0f, 0.0028f, 0.0065f, 0.0102f, 0.0139f, 0.0178f,
        0.0204f, 0.0241f, 0.0283f, 0.0324f, 0.0361f, 0.0396f, 0.044f, 0.0472f, 0.0519f, 0.0565f,
        0.0593f, 0.0622f, 0.0655f, 0.069f, 0.0725f, 0.0759f, 0.0778f, 0.0787f, 0.0796f, 0.0796f,
        0.0808f, 0.0815f, 0.0815f, 0.0815f, 0.0815f, 0.0815f, 0.0815f, 0.0788f, 0.076f, 0.0734f,
        0.0713f, 0.0667f, 0.0639f, 0.0611f, 0.0574f, 0.0528f, 0.0503f, 0.0472f, 0.0323f, 0.0222f,
        0.0222f, 0.0222f, 0.0222f, 0.0222f, 0.0222f, 0.0222f, 0.0222f, 0.0124f, 0.0028f, 0f,
        0f, 0f, 0f, 0f
    };

    private static readonly float[] Chin = new float[64]
    {
        0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
        0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.0021f, 0.0102f, 0.0179f,
        0.0278f, 0.0372f, 0.0477f, 0.0558f, 0.0641f, 0.0709f, 0.0769f, 0.0815f, 0.0852f, 0.0874f,
        0.0908f, 0.0908f, 0.0898f, 0.0884f, 0.0843f, 0.0806f, 0.0755f, 0.0694f, 0.0639f, 0.0574f,
        0.051f, 0.0436f, 0.037f, 0.029f, 0.0211f, 0.012f, 0.0037f, 0f, 0f, 0f,
        0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
        0f, 0f, 0f, 0f
    };

    internal static float BrowSample(int index)
    {
        return Brow[index];
    }

    internal static float ChinSample(int index)
    {
        return Chin[index];
    }

    internal static float StockU(float x, float aspect)
    {
        float num = ((aspect > 0f && !float.IsInfinity(aspect)) ? aspect : StockAspect);
        return 0.5f + (x - 0.5f * num) / StockAspect;
    }

    internal static float ChinAt(float x, float aspect)
    {
        float num = StockU(x, aspect);
        if (!(num >= 0f) || !(num <= 1f))
        {
            return -1f;
        }

        // Subtracting 0.5 treats each sample as the centre of its cell, and the index is clamped
        // at both ends, so the first and last half cells hold flat.
        float num2 = num * 64f - 0.5f;
        if (num2 < 0f)
        {
            num2 = 0f;
        }
        else if (num2 > (float)(64 - 1))
        {
            num2 = 64 - 1;
        }

        int num3 = (int)num2;
        int num4 = ((num3 < 64 - 1) ? (num3 + 1) : num3);
        float num5 = num2 - (float)num3;
        float num6 = Chin[num3] + (Chin[num4] - Chin[num3]) * num5;
        if (!(num6 > 0f))
        {
            return -1f;
        }

        return num6;
    }

    internal static float BrowAt(float x, float aspect)
    {
        float num = StockU(x, aspect);
        if (!(num >= 0f) || !(num <= 1f))
        {
            return -1f;
        }

        float num2 = num * 64f - 0.5f;
        if (num2 < 0f)
        {
            num2 = 0f;
        }
        else if (num2 > (float)(64 - 1))
        {
            num2 = 64 - 1;
        }

        int num3 = (int)num2;
        int num4 = ((num3 < 64 - 1) ? (num3 + 1) : num3);
        float num5 = num2 - (float)num3;
        float num6 = Brow[num3] + (Brow[num4] - Brow[num3]) * num5;
        if (!(num6 > 0f))
        {
            return -1f;
        }

        return num6;
    }

    internal static float BrowEdgeV(float u, float aspect)
    {
        float x = FrameX(u, aspect);
        float num = BrowAt(x, aspect);
        if (!(num >= 0.001f))
        {
            return -1f;
        }

        return 1f - num;
    }

    internal static float ChinEdgeV(float u, float aspect)
    {
        float x = FrameX(u, aspect);
        float num = ChinAt(x, aspect);
        if (!(num >= 0.001f))
        {
            return -1f;
        }

        return num;
    }

    private static float FrameX(float u, float aspect)
    {
        return u * ((aspect > 0f && !float.IsInfinity(aspect)) ? aspect : StockAspect);
    }
}
