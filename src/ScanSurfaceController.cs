/*
 * Switches the scan HUD between stock display and an overlay according to HudSurfaceOwnership. On
 * each stock update OnUpdateScanNodes asks who owns the scan surface. When the ExperienceTheme
 * kind owns it, the controller binds the stock HUD, conceals the stock roots and mirrors them into
 * a ScanViewModel; otherwise it deactivates and reports whether stock or another owner draws.
 * LateTick then syncs visibility, keeps concealment matched to the slots the overlay draws,
 * mirrors the total and presents the model. Ownership changes, overlay destruction and Shutdown
 * all go through Deactivate, which hands stock back.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

// <summary>
// One body on <see cref="HudSurface.Scan"/>. While the template owns the surface, the stock
// scan elements are concealed and mirrored into the overlay. Any other owner gets stock back.
// Ownership is asked on every update and on every change.
// </summary>
internal sealed class ScanSurfaceController
{
    private readonly IScanOverlay _overlay;
    /// <summary>
    /// RestoreStock is wrapped in a delegate once here and reused for every hand-back.
    /// </summary>
    private readonly Action _requestStockTint;
    private readonly Action _restoreStock;
    private readonly ScanViewModel _model = new();

    /// <summary>
    /// _roots holds the scan elements and then, when found, the total's branch, with _concealers
    /// running parallel to it; _handedBack holds the elements and then the total text.
    /// _elementCount separates element roots from the total branch, and _concealedSlots counts the
    /// leading elements concealed.
    /// </summary>
    private HUDManager _stockHud;
    private Transform[] _roots = NoRoots;
    private ScanStockConcealer[] _concealers = NoConcealers;
    private object[] _handedBack;
    private int _elementCount;
    private int _concealedSlots;
    private bool _active;
    private bool _subscribed;
    /// <summary>
    /// Set by a mirror pass in OnUpdateScanNodes and cleared by LateTick, so LateTick knows whether
    /// a mirror ran since its last call.
    /// </summary>
    private bool _mirroredThisFrame;

    internal ScanSurfaceController(IScanOverlay overlay, Action requestStockTint)
    {
        _overlay = overlay;
        _requestStockTint = requestStockTint;
        _restoreStock = RestoreStock;
    }

    internal void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
    }

    internal void OnNodeAssigned(HUDManager hud, ScanNodeProperties node)
    {
        // Events for another HUD, or arriving while inactive, are dropped.
        if (_active && ReferenceEquals(hud, _model.Hud))
        {
            _model.OnNodeAssigned(node);
        }
    }

    internal void OnScanPinged(HUDManager hud, float? pingBefore, float pingAfter)
    {
        if (_active && ReferenceEquals(hud, _model.Hud) && ScanPingGate.Accepted(pingBefore, pingAfter))
        {
            _overlay.PlayWave();
        }
    }

    internal ScanSurfaceRole OnUpdateScanNodes(HUDManager hud)
    {
        var owner = HudSurfaceOwnership.OwnerOf(HudSurface.Scan).Kind;
        if (owner != HudSurfaceOwnerKind.ExperienceTheme)
        {
            Deactivate();
            // None means nobody claims the surface, so stock draws; any other owner means this
            // controller yields to it.
            return owner == HudSurfaceOwnerKind.None ? ScanSurfaceRole.Stock : ScanSurfaceRole.Yielded;
        }

        // A null HUD or a failed Show leaves stock in place for this update.
        if (!Activate(hud))
        {
            return ScanSurfaceRole.Stock;
        }

        _model.Mirror();
        _mirroredThisFrame = true;
        return ScanSurfaceRole.Rendered;
    }

    internal void LateTick()
    {
        if (!_active)
        {
            return;
        }

        if (_model.Hud == null)
        {
            Deactivate();
            return;
        }

        // Without a mirror pass, slots still drop out when stock deactivated their elements.
        if (!_mirroredThisFrame)
        {
            _model.SyncVisibility();
        }

        _mirroredThisFrame = false;
        var drawn = _overlay.DrawnSlotCount;
        // When the overlay draws more or fewer slots than are concealed, the difference is
        // concealed or revealed.
        if (drawn != _concealedSlots)
        {
            FollowDrawnSlots(drawn);
        }

        _model.MirrorTotal();
        _overlay.Present(_model);
    }

    internal void OnOverlayDestroyed()
    {
        Deactivate();
    }

    internal void Shutdown()
    {
        if (_subscribed)
        {
            _subscribed = false;
            HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
        }

        Deactivate();
        UnbindStock();
        _overlay.Destroy();
    }

    private bool Activate(HUDManager hud)
    {
        // Already active on this HUD, so nothing is rebuilt and the update costs only the
        // ownership check and the mirror.
        if (_active && ReferenceEquals(hud, _model.Hud))
        {
            return true;
        }

        // Switching HUDs tears the old activation down first.
        Deactivate();
        if (hud == null || !_overlay.Show(hud))
        {
            return false;
        }

        // Stock binding survives Deactivate, so reactivating on the same HUD reuses the arrays;
        // only a new HUD rebuilds them.
        if (!ReferenceEquals(hud, _stockHud))
        {
            BindStock(hud);
        }

        _model.Bind(hud);
        Conceal();
        ScanNodeLabelOverrides.AttachReader(this);
        _active = true;
        return true;
    }

    private void Deactivate()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        _mirroredThisFrame = false;
        _overlay.Hide();
        ScanNodeLabelOverrides.DetachReader(this);
        // With tinting allowed, the reveal goes to StockHudHandback with RestoreStock, which
        // reveals and then requests the stock tint; otherwise stock is revealed at once.
        if (StockScanTintGate.MayTint)
        {
            StockHudHandback.HandBack(_handedBack, _restoreStock);
        }
        else
        {
            Reveal();
        }

        _model.Clear();
    }

    private void RestoreStock()
    {
        Reveal();
        _requestStockTint?.Invoke();
    }

    private void Conceal()
    {
        _concealedSlots = _overlay.DrawnSlotCount;
        for (var i = 0; i < _roots.Length; i++)
        {
            // The total branch, at indexes from _elementCount on, is always concealed, elements
            // only below the drawn count. Example: 4 elements, a total branch and 2 drawn slots
            // conceal roots 0, 1 and 4.
            if (i >= _elementCount || i < _concealedSlots)
            {
                _concealers[i] = ScanStockConcealer.Attach(_roots[i]);
            }
        }
    }

    // Conceals the element slots the overlay draws and reveals the rest.
    private void FollowDrawnSlots(int drawn)
    {
        _concealedSlots = drawn;
        for (var i = 0; i < _elementCount; i++)
        {
            var watch = _concealers[i];
            if (i < drawn)
            {
                if (watch == null)
                {
                    _concealers[i] = ScanStockConcealer.Attach(_roots[i]);
                }
            }
            else if (watch is not null)
            {
                _concealers[i] = null;
                if (watch != null)
                {
                    watch.Detach();
                }
            }
        }
    }

    private void Reveal()
    {
        for (var i = 0; i < _concealers.Length; i++)
        {
            var watch = _concealers[i];
            _concealers[i] = null;
            if (watch != null)
            {
                watch.Detach();
            }
        }
    }

    private void BindStock(HUDManager hud)
    {
        UnbindStock();
        // A HUD without elements still binds, with only the total.
        var scanElements = hud.scanElements ?? new RectTransform[0];
        var total = hud.totalValueText;
        var totalBranch = TotalBranch(scanElements, total);
        var rootCount = scanElements.Length + (totalBranch != null ? 1 : 0);
        _roots = new Transform[rootCount];
        Array.Copy(scanElements, _roots, scanElements.Length);
        if (totalBranch != null)
        {
            _roots[rootCount - 1] = totalBranch;
        }

        _concealers = new ScanStockConcealer[rootCount];
        _elementCount = scanElements.Length;
        // Always one longer than the element array; the last entry is the total text, which may be
        // null.
        _handedBack = new object[scanElements.Length + 1];
        Array.Copy(scanElements, _handedBack, scanElements.Length);
        _handedBack[scanElements.Length] = total;
        _stockHud = hud;
    }

    private void UnbindStock()
    {
        if (_stockHud is null)
        {
            return;
        }

        _roots = NoRoots;
        _concealers = NoConcealers;
        _handedBack = null;
        _elementCount = 0;
        _stockHud = null;
    }

    // The branch of the total that sits directly under the elements' shared parent, or
    // the total's own parent when there is none.
    private static Transform TotalBranch(RectTransform[] elements, TMPro.TMP_Text total)
    {
        if (total == null)
        {
            return null;
        }

        Transform shared = null;
        for (var i = 0; i < elements.Length && shared == null; i++)
        {
            if (elements[i] != null)
            {
                shared = elements[i].parent;
            }
        }

        var totalTransform = total.transform;
        if (shared != null)
        {
            // Example: elements under P and the total at P/Box/Label give Box, the ancestor whose
            // parent is P.
            for (var branch = totalTransform; branch != null; branch = branch.parent)
            {
                if (branch.parent == shared)
                {
                    return branch;
                }
            }
        }

        // Reached when no element is non-null or no ancestor of the total sits directly under the
        // shared parent.
        return totalTransform.parent;
    }

    private void OnOwnershipChanged()
    {
        // Ownership changes take effect at once instead of waiting for the next update.
        if (_active && HudSurfaceOwnership.OwnerOf(HudSurface.Scan).Kind != HudSurfaceOwnerKind.ExperienceTheme)
        {
            Deactivate();
        }
    }

    private static readonly Transform[] NoRoots = new Transform[0];
    private static readonly ScanStockConcealer[] NoConcealers = new ScanStockConcealer[0];
}
