using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Whether a transform lies on the round-end page that a theme package renders. A report,
/// XP or penalty renderer covers the report root; a quota renderer covers the quota root,
/// except the MetQuota subtree, and the fired-screen root. At most MaxDepth ancestors are
/// walked.
/// </summary>
internal static class RoundEndThemeCoverage
{
    private const int MaxDepth = 10;
    private const string MetQuotaName = "MetQuota";

    private static HUDManager _hud;
    private static Transform _report;
    private static Transform _quota;
    private static Transform _metQuota;
    private static Transform _fired;

    internal static bool Protects(Transform target)
    {
        bool report = HudThemePackages.RendererFor(HudSurface.RoundEndReport) != null ||
                      HudThemePackages.RendererFor(HudSurface.RoundEndXp) != null ||
                      HudThemePackages.RendererFor(HudSurface.RoundEndPenalty) != null;
        bool quota = HudThemePackages.RendererFor(HudSurface.RoundEndQuota) != null;

        if ((!report && !quota) || target is null)
        {
            return false;
        }

        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return false;
        }

        // Roots are cached per HUDManager instance, so a new HUD re-resolves them and the same HUD
        // never walks the hierarchy again.
        if (!ReferenceEquals(hud, _hud))
        {
            Resolve(hud);
        }

        // A root is nulled when no renderer covers it; ancestor is never null inside the loop, so
        // a null root can never match.
        Transform reportRoot = report ? _report : null;
        Transform quotaRoot = quota ? _quota : null;
        Transform fired = quota ? _fired : null;
        // Holds the transform walked just before the current ancestor, so reaching the quota root
        // tells which direct child the path came through.
        Transform below = null;

        Transform ancestor = target;
        // Checks the target plus up to MaxDepth ancestors, eleven transforms in all.
        for (int depth = 0; ancestor is not null && depth <= MaxDepth; ancestor = ancestor.parent, depth++)
        {
            if (ReferenceEquals(ancestor, reportRoot) ||
                ReferenceEquals(ancestor, fired))
            {
                return true;
            }

            if (ReferenceEquals(ancestor, quotaRoot))
            {
                // The quota root itself is covered (below is null); anything under its MetQuota
                // child is not.
                return below is null || !ReferenceEquals(below, _metQuota);
            }

            below = ancestor;
        }

        return false;
    }

    private static void Resolve(HUDManager hud)
    {
        _hud = hud;
        _report = RoundEndRoots.Report(hud);
        _quota = RoundEndRoots.ProfitQuota(hud);
        _metQuota = _quota != null ? _quota.Find(MetQuotaName) : null;
        _fired = RoundEndRoots.GameOver(hud);
    }
}
