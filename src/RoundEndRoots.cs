/*
 * Maps a HUDManager to the transforms of its round-end animators. Each one is null when the HUD or
 * the animator is missing. Penalty resolves a child of the report root.
 */
using TMPro;

namespace SYVADEX;

// Final-report anchors resolved from the vanilla HUD hierarchy.
internal static class RoundEndRoots
{
    private const string PenaltyName = "Penalty";

    internal static UnityEngine.Transform Report(HUDManager hud)
        => hud != null && hud.endgameStatsAnimator != null
            ? hud.endgameStatsAnimator.transform
            : null;

    internal static UnityEngine.Transform LevelUp(HUDManager hud)
        => hud != null && hud.playerLevelBoxAnimator != null
            ? hud.playerLevelBoxAnimator.transform
            : null;

    internal static UnityEngine.Transform Penalty(HUDManager hud)
    {
        UnityEngine.Transform report = Report(hud);
        if (report == null)
            return null;
        TMP_Text penaltyValue = hud.statsUIElements?.penaltyTotal;
        if (penaltyValue != null)
        {
            // Climbs from the penalty total text to the ancestor directly under the report root.
            // If the text is not under that root, the lookup falls back to the child named
            // Penalty.
            for (UnityEngine.Transform node = penaltyValue.transform;
                node != null;
                node = node.parent)
            {
                if (ReferenceEquals(node.parent, report))
                    return node;
            }
        }
        return report.Find(PenaltyName);
    }

    internal static UnityEngine.Transform ProfitQuota(HUDManager hud)
        => hud != null && hud.reachedProfitQuotaAnimator != null
            ? hud.reachedProfitQuotaAnimator.transform
            : null;

    internal static UnityEngine.Transform GameOver(HUDManager hud)
        => hud != null && hud.playersFiredAnimator != null
            ? hud.playersFiredAnimator.transform
            : null;
}
