using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>Stock quota-banner reading — the composite alpha of the banner's
/// whole chain, and whether one of its own rectangles currently shows.</summary>
internal static class VisorQuotaStock
{
    /// <summary>
    /// Ancestors run nearest first. Alphas multiply, and the product stops at the first group
    /// ignoring its parents; 0.5 under 0.4 gives 0.2.
    /// </summary>
    internal static float Alpha(Transform root, CanvasGroup[] ancestors)
    {
        if (root == null || !root.gameObject.activeInHierarchy) return 0f;
        float alpha = 1f;
        for (int i = 0; i < ancestors.Length; i++)
        {
            CanvasGroup group = ancestors[i];
            if (group == null || !group.enabled) continue;
            alpha *= group.alpha;
            if (group.ignoreParentGroups) break;
        }
        return alpha;
    }
    internal static bool Visible(RectTransform rect)
    {
        // A collapsed rect of zero height counts as hidden.
        return rect.gameObject.activeInHierarchy && rect.rect.height > 0f;
    }
}
