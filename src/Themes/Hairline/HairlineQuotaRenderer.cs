/*
 * Routes each stock root to a themed attachment. A root that is the stock players-fired animator's
 * transform gets the fired round-end prefab. Any other root is offered to the quota presenter,
 * which returns null when the root does not match.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

// The fired panel goes to the round-end prefab; every other root goes to the
// quota-banners presenter.
internal sealed class HairlineQuotaRenderer : HudSurfaceRenderer
{
    private readonly HudRoundEndPrefabRenderer _fired;
    private readonly HudQuotaBannersPrefabRenderer _banners;
    private readonly Func<Transform> _parent;

    internal HairlineQuotaRenderer(
        IHudPrefabSource roundEnd,
        IHudPrefabSource quotaBanners,
        Func<Transform> parent)
    {
        _fired = new HudRoundEndPrefabRenderer(
            roundEnd,
            HudRoundEndPanel.Fired,
            root => root,
            null,
            HairlineRoundEndStock.GameOver,
            false,
            null);
        _parent = parent;
        _banners = new HudQuotaBannersPrefabRenderer(quotaBanners, parent);
    }

    public override HudSurfaceAttachment Attach(Transform root)
    {
        var hud = HUDManager.Instance;
        return root != null && hud != null &&
               hud.playersFiredAnimator != null &&
               hud.playersFiredAnimator.transform == root
            ? _fired.Attach(root)
            : HairlineQuotaPresenter.Attach(root, hud, _banners, _parent?.Invoke());
    }
}
