using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The command-net minimap in the hairline language: the stock frame, grid and corner pieces are
/// hidden, and a dark disc with range rings and a ticked dial is drawn behind the radar, inset to
/// the radar's size. Every repaint is given back on restore.
/// </summary>
internal sealed class HairlineMinimapAttachment : HudAttachmentBase
{
    private readonly RectTransform _root;
    /// <summary>ResolveParts runs on every Refresh; a part is tracked in the ledger once.</summary>
    private readonly HashSet<Component> _tracked = new();
    private readonly HudStockRestoreLedger _ledger = new();
    private TMP_FontAsset _font;
    private RectTransform _chrome;
    private HairlineMinimapDialGraphic _panel;
    private HairlineMinimapDialGraphic _grid;
    private HairlineMinimapDialGraphic _dial;
    private int _failuresReported;

    private HairlineMinimapAttachment(RectTransform root)
    {
        _root = root;
        OnRestore(RestoreStock);
        OnRestore(RemoveChrome);
        UpgradesThemeCoverage.Register(root);
    }

    internal static HairlineMinimapAttachment Attach(RectTransform root)
    {
        var attachment = new HairlineMinimapAttachment(root);
        try
        {
            attachment._font = HairlineStyle.Font();
            attachment.BuildChrome();
            attachment.ResolveParts();
            attachment.ReportLedgerFailures();
        }
        catch
        {
            attachment.Dispose();
            throw;
        }
        return attachment;
    }

    public override void Refresh()
    {
        if (IsDisposed || _root == null) return;
        _ledger.ReapplyAll();
        BuildChrome();
        ResolveParts();
        ReportLedgerFailures();
    }

    /// <summary>
    /// Built once, and again if destroyed; each refresh re-fits the shapes to the radar's inset and
    /// the canvas scale, and the graphics rebuild only when a value moves.
    /// </summary>
    private void BuildChrome()
    {
        if (_chrome == null)
        {
            _chrome = HairlineChrome.CreateRect(_root, HairlineUpgradesHudLook.MinimapChrome);
            // Unity UI draws in sibling order, so the chrome sits behind the radar.
            _chrome.SetAsFirstSibling();
            _panel = Shape(HairlineUpgradesHudLook.MinimapPanel, HairlineUpgradesInk.Plate);
            _grid = Shape(HairlineUpgradesHudLook.MinimapGrid, HairlineUpgradesInk.Grid);
            _dial = Shape(HairlineUpgradesHudLook.MinimapDial, HairlineUpgradesInk.InkDim);
        }

        var pixel = HairlineChrome.LocalPer1080Px(_root);
        var radar = _root.Find(HairlineUpgradesHudLook.MinimapRadar) as RectTransform;
        var size = _root.rect.size;
        var inset = radar != null ? HairlineUpgradesHudLook.MapInset(size.x, size.y, radar.rect.width, radar.rect.height) : 0f;
        var feather = HairlineUpgradesHudLook.FeatherPx * pixel;
        var stroke = HairlineUpgradesHudLook.GridStrokePx * pixel;
        _panel.Configure(HairlineDialShape.Disc, inset, 0f, feather, pixel);
        _grid.Configure(HairlineDialShape.RangeRings, inset, stroke, feather, pixel);
        _dial.Configure(HairlineDialShape.Dial, inset, HairlineStyle.StrokePx * pixel, feather, pixel);
    }

    private HairlineMinimapDialGraphic Shape(string name, HairlineUpgradesInk ink)
    {
        var graphic = HairlineChrome.CreateRect(_chrome, name).gameObject.AddComponent<HairlineMinimapDialGraphic>();
        graphic.raycastTarget = false;
        graphic.color = HairlineUpgradesHudChrome.InkColor(ink);
        return graphic;
    }

    private void ResolveParts()
    {
        for (var i = 0; i < _root.childCount; i++)
        {
            var child = _root.GetChild(i);
            switch (HairlineUpgradesHudLook.ClassifyMinimapChild(child.name))
            {
                // The stock frame, grid and corner pieces give way to the dial.
                case HairlineMinimapPart.StockChrome:
                    var piece = child.GetComponent<Graphic>();
                    if (Untracked(piece)) HairlineContractChrome.TrackDisabled(_ledger, piece);
                    break;
                case HairlineMinimapPart.BootLine:
                    var text = child.GetComponent<TMP_Text>();
                    if (!Untracked(text)) break;
                    HairlineUpgradesHudChrome.TrackFont(_ledger, text, _font, null);
                    HairlineUpgradesHudChrome.TrackColor(_ledger, text, HairlineStyle.InkDim);
                    HairlineContractChrome.TrackOverrideColorTags(_ledger, text);
                    HairlineUpgradesHudChrome.TrackUpperCase(_ledger, text);
                    HairlineUpgradesHudChrome.TrackSpacing(_ledger, text, HairlineUpgradesHudLook.LabelSpacing);
                    break;
            }
        }
    }

    /// <summary>False for a null part or one already seen; the Add records the part.</summary>
    private bool Untracked(Component part) => part != null && _tracked.Add(part);

    private void RemoveChrome()
    {
        HairlineContractChrome.DestroyDetached(_chrome);
        _chrome = null;
    }

    private void RestoreStock()
    {
        _ledger.RestoreAll();
        ReportLedgerFailures();
    }

    protected override void OnDisposed() => UpgradesThemeCoverage.Unregister(_root);

    private void ReportLedgerFailures() =>
        HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "minimap");
}
