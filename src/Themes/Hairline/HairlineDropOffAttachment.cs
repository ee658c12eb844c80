/*
 * Hides the renderers under each drop-off card's item anchor and holds a hide-only claim on the
 * root while attached. On a NotificationShow cue for a card in range, it hides that card's
 * renderers again and posts the card's item to the pickup rows. Dispose runs once, restoring the
 * renderers' forceRenderingOff state and releasing the claim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

/// <summary>The drop-off cards in Hairline: the item holograms are hidden while
/// attached, and a card's show cue posts its item as a pickup row.</summary>
internal sealed class HairlineDropOffAttachment : HudSurfaceAttachment {
    /// <summary>
    /// One static claim renderer with an always-true predicate is shared by every attachment.
    /// </summary>
    private static readonly HudHideOnlyRenderer ConsumerClaim = new(() => true);

    private readonly IScrapCollectedThemeHost _host;
    private readonly HudSurfaceAttachment? _claim;
    /// <summary>
    /// Hides renderers through forceRenderingOff; Restore in Dispose hands back what was hidden.
    /// </summary>
    private readonly VisorForcedOff<Renderer> _holograms = new(part => part != null, p => p.forceRenderingOff,
        (p, off) => p.forceRenderingOff = off);
    /// <summary>
    /// Reused buffer that GetComponentsInChildren refills on each call, avoiding a new array per
    /// hide.
    /// </summary>
    private readonly List<Renderer> _scratch = new(16);
    private bool _disposed;

    internal HairlineDropOffAttachment(IScrapCollectedThemeHost host, Transform root) {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // A failure partway disposes what was already claimed or hidden, then rethrows.
        try {
            _claim = ((HudSurfaceRenderer)ConsumerClaim).Attach(root);
            for (var card = 0; card < host.CardCount; card++) HideHologram(card);
        } catch {
            Dispose();
            throw;
        }
    }

    public override float Play(HudMotionCue cue) {
        var card = _host.CueCard;
        // The unsigned cast rejects negative and too-large indices in one test: -1 becomes a huge
        // value. The returned duration is always 0.
        if (_disposed || cue != HudMotionCue.NotificationShow || (uint)card >= (uint)_host.CardCount) return 0f;
        // Hiding again covers renderers added under the anchor since attach.
        HideHologram(card);
        var item = _host.GetCardItem(card);
        if (item != null) {
            var i = item.Value;
            var row = HudPickupRowItem.From(i.ItemName, true, i.ScrapValue, i.TwoHanded, i.IsBody, i.BodyPlayerName);
            PickupRowsHud.Post(row);
        }
        return 0f;
    }

    public override void Refresh() {
        if (!_disposed) _claim?.Refresh();
    }

    public override void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _holograms.Restore();
        _claim?.Dispose();
    }

    private void HideHologram(int card) {
        var anchor = _host.GetCardItemAnchor(card);
        if (anchor == null) return;
        anchor.GetComponentsInChildren(true, _scratch);
        _holograms.Hide(_scratch);
    }
}

/// <summary>
/// A root without a scrap theme host throws ArgumentException instead of returning null.
/// </summary>
internal sealed class HairlineDropOffRenderer : HudSurfaceRenderer {
    public override HudSurfaceAttachment? Attach(Transform root) => new HairlineDropOffAttachment(
        ScrapCollectedHud.FindThemeHost(root) ?? throw new ArgumentException("Not the scrap cards view.", nameof(root)), root);
}
