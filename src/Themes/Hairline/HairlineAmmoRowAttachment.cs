using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The ammo row in the hairline language: the ammo counter and the throwable widget keep their
/// stock parts, repainted in the theme's plate, inks and font, and the row wears one opening and
/// one closing corner mark across its visible slices. Every repaint is given back on restore.
/// </summary>
internal sealed class HairlineAmmoRowAttachment : HudAttachmentBase
{
    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 BottomRight = new(1f, 0f);

    private readonly RectTransform _root;
    /// <summary>ResolveParts runs on every Refresh; a part is tracked in the ledger once.</summary>
    private readonly HashSet<Component> _tracked = new();
    private readonly HudStockRestoreLedger _ledger = new();
    private readonly RectTransform[] _slices = new RectTransform[2];
    /// <summary>Per slice, indexed by HairlineAmmoSlice: its opening and closing marks.</summary>
    private readonly GameObject[] _opening = new GameObject[2];
    private readonly GameObject[] _closing = new GameObject[2];
    private TMP_FontAsset _font;
    private int _failuresReported;

    private HairlineAmmoRowAttachment(RectTransform root)
    {
        _root = root;
        OnRestore(RestoreStock);
        OnRestore(RemoveMarks);
        UpgradesThemeCoverage.Register(root);
    }

    internal static HairlineAmmoRowAttachment Attach(RectTransform root)
    {
        var attachment = new HairlineAmmoRowAttachment(root);
        try
        {
            attachment._font = HairlineStyle.Font();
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
        ResolveParts();
        ReportLedgerFailures();
    }

    private void ResolveParts()
    {
        var ammo = _root.Find(HairlineUpgradesHudLook.AmmoCounter) as RectTransform;
        var throwable = _root.Find(HairlineUpgradesHudLook.ThrowableWidget) as RectTransform;
        if (ammo != null)
            for (var i = 0; i < ammo.childCount; i++) ResolveAmmoChild(ammo.GetChild(i));
        if (throwable != null)
            for (var i = 0; i < throwable.childCount; i++) ResolveThrowableChild(throwable.GetChild(i));
        PlaceMarks(ammo, throwable);
    }

    private void ResolveAmmoChild(Transform child)
    {
        switch (HairlineUpgradesHudLook.ClassifyAmmoChild(child.name))
        {
            case HairlineAmmoPart.Plate:
                Paint(child.GetComponent<Graphic>(), HairlineUpgradesInk.Plate);
                break;
            // The stock title strip gives way to the corner marks.
            case HairlineAmmoPart.TitleStrip:
                var strip = child.GetComponent<Graphic>();
                if (Untracked(strip)) HairlineContractChrome.TrackDisabled(_ledger, strip);
                break;
            // The ammo counter's Rule takes the same accent as the throwable widget's.
            case HairlineAmmoPart.Rule:
                Paint(child.GetComponent<Graphic>(), HairlineUpgradesInk.Accent);
                break;
            case HairlineAmmoPart.Header:
                Letter(child.GetComponent<TMP_Text>(), HairlineUpgradesInk.InkDim, 0f);
                break;
            case HairlineAmmoPart.Rounds:
                Letter(child.GetComponent<TMP_Text>(), HairlineUpgradesInk.Ink, 0f);
                break;
            // A meter's fill wears the accent, as the theme's own meters do.
            case HairlineAmmoPart.RevBar:
                Paint(HairlineUpgradesHudChrome.Child<Graphic>(child, HairlineUpgradesHudLook.AmmoRevFill),
                    HairlineUpgradesInk.Accent);
                break;
        }
    }

    private void ResolveThrowableChild(Transform child)
    {
        var part = HairlineUpgradesHudLook.ClassifyThrowableChild(child.name);
        if (part == HairlineThrowablePart.Plate)
        {
            Paint(child.GetComponent<Graphic>(), HairlineUpgradesInk.Plate);
            return;
        }
        if (!HairlineUpgradesHudLook.TryThrowableInk(part, out var ink)) return;
        var text = child.GetComponent<TMP_Text>();
        if (text != null)
        {
            HairlineUpgradesHudLook.TryThrowableTypeSize(part, out var size);
            Letter(text, ink, size);
        }
        else Paint(child.GetComponent<Graphic>(), ink);
    }

    private void Paint(Graphic graphic, HairlineUpgradesInk ink)
    {
        if (Untracked(graphic)) HairlineUpgradesHudChrome.TrackColor(_ledger, graphic, HairlineUpgradesHudChrome.InkColor(ink));
    }

    /// <summary>A size of 0 keeps the stock size.</summary>
    private void Letter(TMP_Text text, HairlineUpgradesInk ink, float size)
    {
        if (!Untracked(text)) return;
        HairlineUpgradesHudChrome.TrackFont(_ledger, text, _font, null);
        HairlineUpgradesHudChrome.TrackColor(_ledger, text, HairlineUpgradesHudChrome.InkColor(ink));
        HairlineContractChrome.TrackOverrideColorTags(_ledger, text);
        HairlineUpgradesHudChrome.TrackUpperCase(_ledger, text);
        if (size <= 0f) return;
        HairlineUpgradesHudChrome.TrackAutoSizeOff(_ledger, text);
        HairlineUpgradesHudChrome.TrackFontSize(_ledger, text, size);
    }

    /// <summary>
    /// The opening mark sits top-left on the slice HairlineAmmoLook.OpeningMarkSlice picks and the
    /// closing mark bottom-right on the one ClosingMarkSlice picks, so a lone slice carries both.
    /// </summary>
    private void PlaceMarks(RectTransform ammo, RectTransform throwable)
    {
        var throwableShown = throwable != null && throwable.gameObject.activeSelf;
        var ammoShown = ammo != null && ammo.gameObject.activeSelf;
        var opening = HairlineAmmoLook.OpeningMarkSlice(throwableShown);
        var closing = HairlineAmmoLook.ClosingMarkSlice(ammoShown);
        Slice(HairlineAmmoSlice.Throwable, throwable, HairlineUpgradesHudLook.ThrowableMarks);
        Slice(HairlineAmmoSlice.Ammo, ammo, HairlineUpgradesHudLook.AmmoPartChrome);
        for (var i = 0; i < _slices.Length; i++)
        {
            SetActive(_opening[i], (int)opening == i);
            SetActive(_closing[i], (int)closing == i);
        }
    }

    /// <summary>Builds a slice's marks once, and again when the slice or its chrome is replaced.</summary>
    private void Slice(HairlineAmmoSlice slice, RectTransform host, string name)
    {
        var i = (int)slice;
        if (host == null || (host == _slices[i] && _opening[i] != null)) return;
        if (_opening[i] != null) HairlineContractChrome.DestroyDetached(_opening[i].transform.parent);
        _slices[i] = host;
        var marks = HairlineChrome.CreateRect(host, name);
        _opening[i] = HairlineUpgradesHudChrome.CreateCornerMark(marks, name + "Opening", TopLeft,
            HairlineAmmoLook.CornerArmPx, HairlineAmmoLook.CornerStrokePx, HairlineStyle.Ink).gameObject;
        _closing[i] = HairlineUpgradesHudChrome.CreateCornerMark(marks, name + "Closing", BottomRight,
            HairlineAmmoLook.CornerArmPx, HairlineAmmoLook.CornerStrokePx, HairlineStyle.Ink).gameObject;
    }

    private static void SetActive(GameObject mark, bool active)
    {
        if (mark != null && mark.activeSelf != active) mark.SetActive(active);
    }

    /// <summary>False for a null part or one already seen; the Add records the part.</summary>
    private bool Untracked(Component part) => part != null && _tracked.Add(part);

    private void RemoveMarks()
    {
        for (var i = 0; i < _opening.Length; i++)
        {
            if (_opening[i] != null) HairlineContractChrome.DestroyDetached(_opening[i].transform.parent);
            _opening[i] = _closing[i] = null;
        }
    }

    private void RestoreStock()
    {
        _ledger.RestoreAll();
        ReportLedgerFailures();
    }

    protected override void OnDisposed() => UpgradesThemeCoverage.Unregister(_root);

    private void ReportLedgerFailures() =>
        HairlineContractChrome.WarnLedgerFailures(_ledger, ref _failuresReported, "ammo row");
}
