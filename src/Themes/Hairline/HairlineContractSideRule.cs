using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The side-objective marker's line: a dim ink rule beside the side row's
/// label, with a drop shadow.
/// </summary>
internal static class HairlineContractSideRule
{
    /// <summary>
    /// The card instance's name for the line, kept clear of the stock row's
    /// "Label".
    /// </summary>
    internal const string Name = "HairlineSideRule";

    /// <summary>
    /// Line length before scaling.
    /// </summary>
    private const float LengthPx = 60f;

    /// <summary>The line's drop below the row's top, before scaling.</summary>
    private const float CentreDropPx = 3.75f;

    /// <summary>The rule's shadow alpha.</summary>
    private const float ShadowAlpha = 0.8f;

    /// <summary>
    /// Creates the card instance's dim ink rule beside its side row's label,
    /// or returns the existing one. Null while the instance has no side row
    /// or the row has no label.
    /// </summary>
    internal static Image Attach(Transform instanceRoot)
    {
        Transform sideRow = instanceRoot != null
            ? instanceRoot.Find("Rows/Side")
            : null;
        // The pattern test also rejects a missing label.
        if (sideRow == null || !(sideRow.Find("Label") is RectTransform glyph))
        {
            return null;
        }

        // A second Attach on the same instance returns the existing rule instead of adding
        // another.
        Transform existing = sideRow.Find(Name);
        if (existing != null)
        {
            return existing.GetComponent<Image>();
        }

        // Sizes scale by 4/3: length 60 becomes 80, drop 3.75 becomes 5, thickness 1.5 becomes 2,
        // and the shadow offset is about 1.33.
        float scale = 4f / 3f;
        float length = LengthPx * scale;
        // The rule is anchored at the row's top-left. Its x is the label's anchored x plus half
        // the length, which is 40 at this scale.
        Image rule = HairlineChrome.CreateLine(
            sideRow, Name, HairlineStyle.InkDim,
            new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(glyph.anchoredPosition.x + (length * 0.5f), -CentreDropPx * scale),
            new Vector2(length, 1.5f * scale));
        // One scaled step behind and below.
        Shadow shadow = rule.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, ShadowAlpha);
        shadow.effectDistance = new Vector2(scale, -scale);
        return rule;
    }
}
