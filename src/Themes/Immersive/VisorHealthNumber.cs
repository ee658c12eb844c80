using System.Globalization;
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The health figure set beside the stripe, in the column the two-place
/// figure used. A third place tightens the gaps between the characters so
/// the figure keeps clear of the stripe's art.
/// </summary>
internal static class VisorHealthNumber
{
    /// <summary>
    /// Where the figure's right edge is, in the visor plane's own units.
    /// </summary>
    internal const float Right = 147.4f;

    /// <summary>The figure's cap height.</summary>
    internal const float Cap = 27.4f;

    /// <summary>The number from which the figure has three places.</summary>
    internal const int ThreeDigitFrom = 100;

    /// <summary>The largest number there is to show.</summary>
    internal const int MaxNumber = 999;

    /// <summary>Gaps between the three places.</summary>
    const int ThreeDigitGaps = 2;

    /// <summary>The baseline the figure reads from, where its right edge is.</summary>
    internal static float Baseline => VisorVitalsTexts.TrackY(Right) + 9.143f;

    /// <summary>The baseline's slope, along the brow line.</summary>
    internal static float Slope => VisorLine.Brow(0f).Slope(Right);

    /// <summary>Two character widths at the cap height, and one unit more.</summary>
    internal static float Gap => 2f * VisorFrameEdge.TextWidth(Cap) + 1f;

    /// <summary>The baseline at the given horizontal position.</summary>
    internal static float BaselineAt(float x)
    {
        // A straight line through the baseline at Right, with the brow's slope there.
        return Baseline + Slope * (x - Right);
    }

    /// <summary>Where the ink's top edge is when the figure is this wide.</summary>
    internal static float Top(float width)
    {
        // Y runs down, so the top lies Cap above the baseline at the figure's left edge.
        return BaselineAt(Right - width) - Cap;
    }

    /// <summary>
    /// The right edge of the art's own ink left of the column and above the
    /// baseline -- what the figure has to stay clear of.
    /// </summary>
    internal static float CrossRight(VisorMeshPart part)
    {
        float baseline = Baseline;
        // With no qualifying vertex this stays at negative infinity, and Spacing then gives 0.
        float worst = float.NegativeInfinity;
        for (int i = 0; i < part.Positions.Length; i++)
        {
            // The part's Y is flipped and moved up by 22 into the figure's frame.
            float x = part.Positions[i].x;
            float atY = -part.Positions[i].y + -22f;
            // Only band 1 ink left of the column and above the baseline counts.
            if (part.BandOf(i) != 1 || x >= Right || atY >= baseline)
            {
                continue;
            }
            if (x > worst)
            {
                worst = x;
            }
        }
        return worst;
    }

    /// <summary>
    /// How far each gap closes, to fit <paramref name="width"/> of ink between
    /// the cross and the column's right edge.
    /// </summary>
    internal static float Spacing(float width, float crossRight)
    {
        // With crossRight 100, Gap 30 and width 60, room is 100 + 30 − 87.4 = 42.6, so each of the
        // two gaps closes by 21.3. With no room, the gaps stay as they are.
        float room = crossRight + Gap - (Right - width);
        return room > 0f ? -room / ThreeDigitGaps : 0f;
    }

    // Caches, sized to what they are allowed to reach and no more.
    static readonly string[] Texts = new string[MaxNumber + 1];

    /// <summary>The figure's text, cached.</summary>
    internal static string Text(int number)
    {
        // The number must lie in 0..MaxNumber, or the array index throws. Each text is built once
        // and reused after.
        return Texts[number] ?? (Texts[number] = number.ToString(CultureInfo.InvariantCulture));
    }
}
