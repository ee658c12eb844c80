using System;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Puts the player menu onto the glass: the canvas scaler at constant pixel size with one canvas
/// unit to one frame unit (the vertical gain), the whole panel kept on screen, a centred panel moved
/// onto the glass origin, and a panel that reflows its width widened with the glass's horizontal
/// spread and narrowed by the side rows' pulls. Every write goes through the ledger, which puts the
/// stock values back.
/// </summary>
internal sealed class VisorPlayerMenuPlacement
{
    /// <summary>
    /// CanvasScaler.ScaleMode.ConstantPixelSize.
    /// </summary>
    private const int ConstantPixelSize = 0;

    /// <summary>
    /// Moves and scale changes this small or smaller are not written.
    /// </summary>
    private const float Step = 0.01f;
    private const float ScaleStep = 0.0001f;

    private readonly HudStockRestoreLedger _ledger;
    private readonly IVisorPlayerMenuTargets _targets;
    private readonly bool _centred;
    private readonly bool _reflows;
    private float _stockWidth = float.NaN;

    internal VisorPlayerMenuPlacement(HudStockRestoreLedger ledger, IVisorPlayerMenuTargets targets, bool centred, bool reflows)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        _centred = centred;
        _reflows = reflows;
    }

    /// <summary>
    /// A reflowing panel spans its stock width in frame units: perX / perY canvas units each, less
    /// the largest pull on either side, so it keeps clear of the rows pulled in. True when the width
    /// was written.
    /// </summary>
    internal bool UpdateWidth(float perX, float perY, float[] pulls)
    {
        if (!_reflows || !_targets.PanelAlive || !(perX > 0f) || !(perY > 0f)) return false;
        if (float.IsNaN(_stockWidth)) _stockWidth = _targets.Width;
        float inset = 0f;
        for (int i = 0; pulls != null && i < pulls.Length; i++) inset = Math.Max(inset, Math.Abs(pulls[i]));
        float width = Math.Max(0f, (_stockWidth - 2f * inset) * perX / perY);
        if (Math.Abs(_targets.Width - width) <= Step) return false;
        return _ledger.Apply(_targets.Panel, "Width", () => _targets.Width, value => _targets.Width = value,
            stock => width, () => _targets.PanelAlive);
    }

    /// <summary>
    /// Scales the canvas so a canvas unit spans perY pixels, or less when the panel (its width
    /// times its own scale) would pass the screen's width; a centred panel then sits on the glass
    /// origin. True when anything was written.
    /// </summary>
    internal bool Update(float originX, float originY, float perX, float perY, float panelWidth,
        float pixelsWidth, float pixelsHeight, float localScale)
    {
        if (!_targets.ScalerAlive || !_targets.PanelAlive || !(perY > 0f) || !(pixelsWidth > 0f)) return false;
        float scale = perY;
        float wide = panelWidth * localScale;
        if (wide > 0f && wide * scale > pixelsWidth) scale = pixelsWidth / wide;
        bool moved = false;
        if (_targets.ScaleMode != ConstantPixelSize)
            moved |= _ledger.Apply(_targets.Scaler, "ScaleMode", () => _targets.ScaleMode,
                value => _targets.ScaleMode = value, stock => ConstantPixelSize, () => _targets.ScalerAlive);
        if (Math.Abs(_targets.ScaleFactor - scale) > ScaleStep)
            moved |= _ledger.Apply(_targets.Scaler, "ScaleFactor", () => _targets.ScaleFactor,
                value => _targets.ScaleFactor = value, stock => scale, () => _targets.ScalerAlive);
        if (!_centred) return moved;
        // Anchored at the canvas centre: the origin's offset from the screen's centre, in canvas
        // units.
        var place = new VisorMenuPoint((originX - pixelsWidth / 2f) / scale, (originY - pixelsHeight / 2f) / scale);
        VisorMenuPoint at = _targets.Position;
        if (Math.Abs(at.X - place.X) > Step || Math.Abs(at.Y - place.Y) > Step)
            moved |= _ledger.Apply(_targets.Panel, "Position", () => _targets.Position,
                value => _targets.Position = value, stock => place, () => _targets.PanelAlive);
        return moved;
    }
}
