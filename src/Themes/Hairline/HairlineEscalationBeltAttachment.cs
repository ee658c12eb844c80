/*
 * Restyles a contract card's escalation belt and can dock it into a shared dock node. Attach
 * fetches the theme font, finds eight named parts under the root, rethemes the label, and joins
 * HairlineBeltDocks only when the parent is ContractCard. _ledger holds the theme changes undone
 * on restore, while _dockLedger holds docking changes (anchors, disabled chrome, viewport inset)
 * undone when the placement hands the belt back. Refresh reapplies both, picks up parts that
 * appeared later and recomputes the dock layout; the cached applied values skip work when nothing
 * moved.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.Fonts;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

internal sealed class HairlineEscalationBeltAttachment :
    HudAttachmentBase, IHairlineBeltDockable<Transform>, IHairlineDockNodes<Transform> {
    /// <summary>
    /// Chooses the component type searched for: Graphic for Chrome, TextMeshProUGUI for Label,
    /// RectTransform for Viewport.
    /// </summary>
    private enum PartKind { Chrome, Label, Viewport }

    /// <summary>
    /// Found is cached once non-null. Hidden marks chrome already disabled through the dock ledger
    /// and is reset on hand-back.
    /// </summary>
    private sealed class Part(string path, PartKind kind) {
        internal readonly string Path = path;
        internal readonly PartKind Kind = kind;
        internal Component? Found;
        internal bool Hidden;
    }

    private const string AnchorMinKey = "anchorMin";
    private const string AnchorMaxKey = "anchorMax";

    private readonly RectTransform _root;
    private readonly HairlineBeltPlacement<Transform> _placement;
    private readonly HudStockRestoreLedger _ledger = new();
    private readonly HudStockRestoreLedger _dockLedger = new();

    /// <summary>
    /// Must match the index of the TickerViewport entry in _parts, the last of eight.
    /// </summary>
    private const int ViewportPart = 7;
    private readonly Part[] _parts =
    [
        new("BeltBacking", PartKind.Chrome),
        new("BeltLeft", PartKind.Chrome),
        new("BeltTop", PartKind.Chrome),
        new("BeltRight", PartKind.Chrome),
        new("BeltBottom", PartKind.Chrome),
        new("WarningMarker", PartKind.Chrome),
        new("TickerViewport/BeltLabel", PartKind.Label),
        new("TickerViewport", PartKind.Viewport),
    ];

    private TMP_FontAsset? _font;
    private Material? _labelMaterial;
    private Transform? _card;
    private RectTransform? _glyph;
    private bool _glyphLooked;

    /// <summary>
    /// NaN never compares equal, so the first check after a reset always applies.
    /// </summary>
    private float _appliedGlyphX = float.NaN;
    private float _appliedGlyphWidth = float.NaN;
    /// <summary>
    /// Passed by ref to WarnLedgerFailures so the count carries between calls.
    /// </summary>
    private int _dockFailuresReported;

    // The anchor pair last applied while docked; re-applied only on a change.
    private Vector2 _appliedAnchorMin = new(float.NaN, float.NaN);
    private Vector2 _appliedAnchorMax = new(float.NaN, float.NaN);
    /// <summary>
    /// Makes the missing-part warning fire only after the first resolve.
    /// </summary>
    private bool _missingChecked;
    private int _failuresReported;

    private HairlineEscalationBeltAttachment(RectTransform root) {
        _root = root;
        // The attachment is its own node adapter, and HandBackDockLayout is what the placement
        // calls when it returns the belt.
        _placement = new(this, root, HandBackDockLayout);
        OnRestore(RestoreStock);
        OnRestore(LeaveDocks);
    }

    internal static HairlineEscalationBeltAttachment Attach(RectTransform root) {
        var attachment = new HairlineEscalationBeltAttachment(root);
        try {
            // The font must be set before ResolveParts, because TrackLabel reads it.
            attachment._font = HairlineContractChrome.ThemeFont();
            attachment.ResolveParts();
            attachment.JoinDocks();
            attachment.ReportLedgerFailures();
        } catch {
            attachment.Dispose();
            throw;
        }
        return attachment;
    }

    public override void Refresh() {
        if (IsDisposed || _root == null) return;
        // Reapplies what the ledger already tracks, then looks only for parts still missing.
        _ledger.ReapplyAll();
        ResolveParts();
        // The dock ledger and dock layout only matter while a dock is held.
        if (_placement.Dock != null) {
            _dockLedger.ReapplyAll();
            UpdateDock();
        }
        ReportLedgerFailures();
    }

    private void LeaveDocks() {
        HairlineBeltDocks.Shared.Leave(this);
        ((IHairlineBeltDockable<Transform>)this).Undock();
    }

    private void RestoreStock() {
        _ledger.RestoreAll();

        // Released only after the ledger has put back the label's own font settings.
        var old = _labelMaterial;
        _labelMaterial = null;
        if (old != null) VanillaFonts.ReleaseUnderlaid(old);

        ReportLedgerFailures();
    }

    private void ResolveParts() {
        foreach (var part in _parts) {
            // Found parts stay cached, so only missing ones are searched again.
            if (part.Found != null) continue;
            Component? found = part.Kind switch {
                PartKind.Label => HairlineContractChrome.Find<TextMeshProUGUI>(_root, part.Path),
                PartKind.Viewport => HairlineContractChrome.Find<RectTransform>(_root, part.Path),
                _ => HairlineContractChrome.Find<Graphic>(_root, part.Path),
            };
            if (found == null) continue;
            part.Found = found;
            // A label is tracked once, when it is first found.
            if (part.Kind == PartKind.Label) TrackLabel((TextMeshProUGUI)found);
        }

        // Parts found later do not withdraw the earlier warning.
        if (_missingChecked) return;
        _missingChecked = true;
        WarnMissingParts();
    }

    private void TrackLabel(TextMeshProUGUI label) {
        // One underlaid material is acquired per attachment, and only when a theme font exists.
        if (_font != null && _labelMaterial == null)
            _labelMaterial = VanillaFonts.AcquireUnderlaid(_font.material, VanillaFonts.HudClockMaterial());
        HairlineContractChrome.TrackFont(_ledger, label, _font, _labelMaterial);
        // Recomputes padding for the new font and material.
        label.UpdateMeshPadding();
        HairlineContractChrome.TrackOverrideColorTags(_ledger, label);
        HairlineContractChrome.TrackTint(_ledger, label);
    }

    private void WarnMissingParts() {
        StringBuilder? missing = null;
        foreach (var part in _parts) {
            if (part.Found != null) continue;
            // Joins the missing paths with commas, for example "BeltLeft, WarningMarker".
            missing = missing == null ? new StringBuilder() : missing.Append(", ");
            missing.Append(part.Path);
        }
        if (missing != null)
            UiPlugin.Log?.LogWarning(
                $"[SYVADEX] Hairline escalation belt found no {missing} under AlertBelt; those keep Contracted's own look.");
    }

    // Docking needs the ContractCard parent; any other parent is reported and left alone.
    private void JoinDocks() {
        var parent = _root.parent;
        // Any parent other than ContractCard, including none, is only logged.
        if (parent == null || parent.name != "ContractCard") {
            var where = parent != null ? parent.name : "nothing";
            UiPlugin.Log?.LogWarning(
                $"[SYVADEX] Hairline escalation belt is under {where}, not ContractCard; it stays where Contracted places it.");
            return;
        }
        _card = parent;
        HairlineBeltDocks.Shared.Join(this);
    }

    Transform? IHairlineBeltDockable<Transform>.Card => _card;

    void IHairlineBeltDockable<Transform>.DockInto(Transform dock) {
        // A failed move changes nothing.
        if (IsDisposed || _root == null || !_placement.MoveInto(dock)) return;
        UpdateDock();
    }

    void IHairlineBeltDockable<Transform>.Undock() {
        if (!_placement.Return()) return;
        HairlineContractChrome.WarnLedgerFailures(_dockLedger, ref _dockFailuresReported, "escalation belt dock");
    }

    /// <summary>
    /// Undoes every docking change and clears the caches, so the next dock recomputes anchors,
    /// glyph and inset and disables the chrome again.
    /// </summary>
    private void HandBackDockLayout() {
        _dockLedger.RestoreAll();
        _appliedAnchorMin = _appliedAnchorMax = new(float.NaN, float.NaN);
        _glyph = null;
        _glyphLooked = false;
        _appliedGlyphX = _appliedGlyphWidth = float.NaN;
        for (var i = 0; i < _parts.Length; i++) _parts[i].Hidden = false;
    }

    // Insets the viewport from the dock's glyph, re-applied only when the glyph moves or resizes.
    private void UpdateViewportInset(RectTransform dock) {
        // The glyph is searched once per dock; a miss is not retried until hand-back.
        if (!_glyphLooked) {
            _glyphLooked = true;
            _glyph = dock.Find("Glyph") as RectTransform;
        }
        var viewport = _parts[ViewportPart].Found as RectTransform;
        if (_glyph == null || viewport == null) return;
        var x = _glyph.anchoredPosition.x;
        // Width includes the x scale, with Abs so a mirrored glyph still gives a positive width.
        var width = _glyph.rect.width * Mathf.Abs(_glyph.localScale.x);
        if (x == _appliedGlyphX && width == _appliedGlyphWidth) return;
        _appliedGlyphX = x;
        _appliedGlyphWidth = width;
        TrackViewportInset(viewport, x, width);
    }

    private void TrackViewportInset(RectTransform viewport, float glyphX, float glyphWidth) {
        HairlineContractLook.TrackBeltLabelInset(_dockLedger, viewport, () => viewport.offsetMin,
            v => viewport.offsetMin = v, () => viewport != null, glyphX, glyphWidth);
    }

    // Re-applied on change only, so the anchors are not dirtied every refresh.
    private void UpdateDock() {
        // Also stops when the dock is destroyed, since Unity's null check covers that.
        if (_placement.Dock is not RectTransform dock || dock == null) return;
        // Anchors are applied only when both axes yield a result.
        if (HairlineContractLook.DockFillAnchors(_root.offsetMin.x, _root.offsetMax.x, dock.rect.width,
                out var minX, out var maxX) &&
            HairlineContractLook.DockFillAnchors(_root.offsetMin.y, _root.offsetMax.y, dock.rect.height,
                out var minY, out var maxY)) {
            var anchorMin = new Vector2(minX, minY);
            var anchorMax = new Vector2(maxX, maxY);
            if (anchorMin != _appliedAnchorMin || anchorMax != _appliedAnchorMax) {
                _appliedAnchorMin = anchorMin;
                _appliedAnchorMax = anchorMax;
                // The local copy is what the ledger lambdas capture.
                var root = _root;
                _dockLedger.Apply(root, AnchorMinKey, () => root.anchorMin, v => root.anchorMin = v,
                    _ => anchorMin, () => root != null);
                _dockLedger.Apply(root, AnchorMaxKey, () => root.anchorMax, v => root.anchorMax = v,
                    _ => anchorMax, () => root != null);
            }
        }
        for (var i = 0; i < _parts.Length; i++) {
            var part = _parts[i];
            // Only chrome is disabled; the label and viewport stay visible in the dock.
            if (part.Kind != PartKind.Chrome || part.Hidden || part.Found == null) continue;
            part.Hidden = true;
            // Tracked in the dock ledger, so hand-back re-enables them.
            HairlineContractChrome.TrackDisabled(_dockLedger, (Graphic)part.Found);
        }
        UpdateViewportInset(dock);
        HairlineContractChrome.WarnLedgerFailures(_dockLedger, ref _dockFailuresReported, "escalation belt dock");
    }

    /// <summary>
    /// These adapter methods let the placement move and inspect plain Transforms.
    /// </summary>
    Transform? IHairlineDockNodes<Transform>.ParentOf(Transform node) => node.parent;

    int IHairlineDockNodes<Transform>.SiblingIndexOf(Transform node) => node.GetSiblingIndex();

    int IHairlineDockNodes<Transform>.ChildCountOf(Transform node) => node.childCount;

    bool IHairlineDockNodes<Transform>.Alive(Transform node) => node != null;

    /// <summary>
    /// worldPositionStays is false, so the belt keeps its local layout in the new parent.
    /// </summary>
    void IHairlineDockNodes<Transform>.SetParent(Transform node, Transform parent) => node.SetParent(parent, false);

    void IHairlineDockNodes<Transform>.SetSiblingIndex(Transform node, int index) => node.SetSiblingIndex(index);

    private void ReportLedgerFailures() => HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "escalation belt");
}
