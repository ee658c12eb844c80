/*
 * Drives an immersive HUD hotbar drawn on the visor frame. Callers push slot count, icons,
 * selection, hands-full state, per-slot gauges, the throwable and key names into the model, the
 * bar state and the fades. Once Build has run, each change redraws only what it touches. Redraw is
 * skipped unless the model's version has moved, and Relight repaints brightness only. After each
 * change the drawn box goes to the ink user and the region to the light. Calling UseLight while
 * the view is not built tears it down: it releases the readout claim and the per-root views.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using Object = UnityEngine.Object;
using Sprite = UnityEngine.Sprite;

namespace SYVADEX.Themes.Immersive;

internal sealed class VisorFrameHotbarAttachment : VisorFrameAttachment, IHudHotbarView, IHotbarReadoutView, IVisorInkUser
{
    /// <summary>
    /// Fixed slot capacity; every per-slot array is this size, and public index checks cast to uint
    /// so negative indexes fail the same test as too-large ones.
    /// </summary>
    private const int Slots = 8;
    /// <summary>
    /// Light pulse channels: selection pulses are keyed by the changed cell's index, while
    /// hands-full pulses always use index 0.
    /// </summary>
    private const int SelectionChannel = 0;
    private const int HandsFullChannel = 1;
    /// <summary>
    /// DrawCap samples each cap's tail at TailSteps + 1 points, from t = 0 to t = 1; Build also
    /// checks the copied bar parts at this index to decide whether marks are drawn.
    /// </summary>
    private const int TailSteps = 12;
    // The light covers a region this much wider than the drawn box.
    private const float RegionMargin = 8f;
    // The pulse region's margin around a cell or the HANDS FULL label.
    private const float PulseMargin = 3f;
    private const string SheetName = "hud-sprites";

    // The renderer the view is shown in; the readout claim keys on it.
    private readonly object _renderer;
    private VisorHudPulseGate _handsGate;
    private VisorFrameInk _glow;
    private VisorFrameInk _ink;
    private VisorFrameLabel _handsFull;
    private RectTransform _barRoot;
    private VisorMeshPart[] _barParts;
    /// <summary>
    /// Makes Build copy bar parts only once per instance, even when the copy came back null.
    /// </summary>
    private bool _barPartsCopied;
    private VisorFrameThrowable _throwable;
    /// <summary>
    /// Likewise keeps the throwable from being rebuilt or retried on later Builds.
    /// </summary>
    private bool _throwableMade;
    private Sprite _sheet;
    private string _reload;
    /// <summary>
    /// Last held weight seen from the throwable; spare label levels are recomputed only when it
    /// changes.
    /// </summary>
    private float _throwHeld;
    private VisorStockLeaves _stockBattery;
    private VisorHudLight _light;
    private VisorInk _visorInk;
    /// <summary>
    /// Vertical offset the bars add to the hands-full baseline, cached so PlaceHandsFull can skip
    /// unchanged placements.
    /// </summary>
    private float _handsShift;
    /// <summary>
    /// Model version last drawn; Build sets it to int.MinValue so its own Redraw cannot be skipped.
    /// </summary>
    private int _drawnVersion;

    private readonly VisorFrameHotbarModel _model = new();
    private readonly VisorFrameHotbarBars _bars = new();
    private readonly VisorFrameHotbarBar[] _barViews = new VisorFrameHotbarBar[Slots];
    private readonly VisorFrameLabel[] _spareLabels = new VisorFrameLabel[Slots];
    private readonly VisorFrameStrokes _strokes = new();
    private readonly Sprite[] _sprites = new Sprite[Slots];
    private readonly VisorFrameSprite[] _icons = new VisorFrameSprite[Slots];
    private readonly VisorHudPulseGate[] _cellGates = new VisorHudPulseGate[Slots];
    private readonly VisorSlotFades _fades = new();

    /// <summary>
    /// Set by Build and cleared by an unbuilt UseLight, but only when it still points to this
    /// instance.
    /// </summary>
    internal static VisorFrameHotbarAttachment Shown { get; private set; }

    internal VisorFrameHotbarAttachment(object renderer) : base("VisorFrameHotbar")
    {
        _renderer = renderer;
    }

    internal VisorFrameHotbarModel Layout => _model;
    internal float Alpha => Group != null ? Group.alpha : 0f;
    internal bool DrawsBars => VisorFrameHotbarBars.BarsDrawn(Live, _barParts != null);
    /// <summary>
    /// True only when bars are drawn and the throwable was created.
    /// </summary>
    public bool DrawsReadout => DrawsBars && _throwable != null;
    internal VisorMeshPart[] BarParts => _barParts;

    public void SetSlotCount(int unlocked)
    {
        VisorHudLight.Follow();
        _model.SetSlotCount(unlocked);
        // Before Build, the model keeps the count and Build's Redraw picks it up.
        if (Built)
        {
            Redraw();
        }
    }

    public void SetSlot(int index, Sprite icon, bool selected)
    {
        // The icon is stored even before Build, so the first Redraw can draw it.
        if ((uint)index < Slots)
        {
            _sprites[index] = icon;
        }
        int changed = _model.SetSlot(index, selected);
        if (!Built)
        {
            return;
        }
        Redraw();
        // Redraw returns early when the model version has not moved, so the icon is drawn
        // explicitly here.
        if ((uint)index < Slots)
        {
            DrawIcon(index);
        }
        // A negative result means no cell's selection changed. The pulse box is the cell grown by
        // PulseMargin. For example, Left 100, Right 200, tops 50 and 56 and bottoms 140 and 146
        // give a box from (97, 47) to (203, 149).
        if (changed >= 0 && _light != null)
        {
            VisorFrameCell cell = _model.Cell(changed);
            _model.CellTop(changed, out float lt, out float rt);
            _light.Pulse(this, SelectionChannel, changed,
                cell.Left - PulseMargin, Mathf.Min(lt, rt) - PulseMargin,
                cell.Right + PulseMargin,
                Mathf.Max(cell.BottomLeftY, cell.BottomRightY) + PulseMargin,
                ref _cellGates[changed]);
        }
    }

    public void SetHandsFull(bool full)
    {
        bool changed = _model.SetHandsFull(full);
        if (!Built)
        {
            return;
        }
        _handsFull.Show(full);
        // The label is centred on x = 1280 and stands 21 units above its baseline. With width 120
        // and baseline plus shift 600, the pulse box runs from (1217, 576) to (1343, 603).
        if (changed && _light != null)
        {
            float at = _model.HandsFullBaseline() + _handsShift;
            float half = _model.HandsWidth / 2f;
            _light.Pulse(this, HandsFullChannel, 0,
                1280f - half - PulseMargin, at - 21f - PulseMargin,
                1280f + half + PulseMargin, at + PulseMargin, ref _handsGate);
        }
    }

    internal void SetAlpha(float alpha)
    {
        SetGroupAlpha(alpha);
        // Fades advance on every alpha update; if any moved, only brightness is repainted, because
        // the geometry stands.
        if (StepFades() && Built)
        {
            Relight();
        }
    }

    internal void SetSlotGauge(int index, VisorHotbarGauge gauge, bool pocketLit)
    {
        if ((uint)index >= Slots)
        {
            return;
        }
        // The pocket fade is updated before the gauge is read out, because the readout depends on
        // whether the fades show this slot.
        bool fade = _fades.SetPocketLit(index, pocketLit);
        gauge = gauge.Readout(_fades.Shows(index));
        bool changed = _bars.Set(index, gauge);
        bool spare = _bars.SetSpare(index, gauge.Spare);
        if (!Built || !(changed || spare || fade))
        {
            return;
        }
        // The spare is redrawn on its own change; the bar is redrawn only when the gauge or the
        // fade changed.
        if (spare)
        {
            DrawSpare(index);
        }
        if (!(changed || fade))
        {
            return;
        }
        DrawBar(index);
        // A redrawn bar can move the hands-full shift and the drawn bounds, so both are refreshed
        // after it.
        PlaceHandsFull();
        ReportBox();
    }

    internal void SetThrowable(bool shown, Sprite icon, int count, bool held)
    {
        _throwable?.Set(shown, icon, count, held, Shows);
        // Without a throwable the weight is 0, so spare levels react only when a throwable exists.
        float weight = _throwable != null ? _throwable.HeldWeight : 0f;
        if (weight == _throwHeld)
        {
            return;
        }
        _throwHeld = weight;
        if (!Built)
        {
            return;
        }
        // Only spare levels depend on the held weight, so nothing else is repainted.
        for (int i = 0; i < Slots; i++)
        {
            _spareLabels[i]?.SetLevel(_bars.SpareLevel(i, weight, _fades.Lit(i)));
        }
    }

    internal void SetKeys(string reload, string throwKey)
    {
        // Stored even when unbuilt, so bars created later in DrawBar get the current reload
        // prompt.
        _reload = reload;
        _throwable?.SetKey(throwKey);
        if (!Built || _barParts == null)
        {
            return;
        }
        bool shown = false;
        int count = _model.Count;
        for (int i = 0; i < count; i++)
        {
            VisorFrameHotbarBar bar = _barViews[i];
            // Only Pull bars show the reload key, and only those whose SetKey reports a change are
            // redrawn.
            if (bar == null || _bars.Kind(i) != VisorHotbarGaugeKind.Pull ||
                !bar.SetKey(reload))
            {
                continue;
            }
            DrawBar(i);
            shown = true;
        }
        // When no bar changed, the placement and bounds stay as they were.
        if (!shown)
        {
            return;
        }
        PlaceHandsFull();
        ReportBox();
    }

    public override void Refresh()
    {
        base.Refresh();
        _stockBattery?.Refresh();
    }

    public override void UseLight(VisorHudLight light)
    {
        _light = light;
        // Unbuilt: drop all state that belongs to the old root, so a later Build starts fresh and
        // the readout and stock battery are handed back.
        if (!Built)
        {
            if (Shown == this)
            {
                Shown = null;
            }
            HotbarReadout.Release(this);
            _throwable?.Drop();
            Array.Clear(_barViews, 0, Slots);
            Array.Clear(_spareLabels, 0, Slots);
            _barRoot = null;
            HideStockBattery(false);
            return;
        }
        // A null light leaves the ink and icons with no material.
        Material material = light != null ? light.GraphicMaterial : null;
        _ink.material = material;
        for (int i = 0; i < Slots; i++)
        {
            _icons[i].material = material;
        }
        _handsFull.UseLight(light);
        for (int i = 0; i < Slots; i++)
        {
            _barViews[i]?.UseLight(light);
            _spareLabels[i]?.UseLight(light);
        }
        // Re-reports the box so the new light receives the cover region.
        ReportBox();
    }

    protected override void Build(RectTransform root)
    {
        // Glow and ink render the same stroke list; the true flag is passed only to the glow
        // layer.
        _glow = VisorFrameInk.Create(root, "Glow", _strokes, true);
        _ink = VisorFrameInk.Create(root, "Ink", _strokes, false);
        _glow.CostPart = 5;
        _ink.CostPart = 5;
        for (int i = 0; i < Slots; i++)
        {
            _icons[i] = VisorFrameSprite.Create(root, "Icon", true, true);
        }
        _handsFull = new VisorFrameLabel(root, "HandsFull", Font(), 21f,
            1f, TextAlignmentOptions.Baseline,
            ImmersiveStyle.Frame, false, 0f, false);
        _handsFull.SetText("HANDS FULL");
        // The label is measured once here; the model's HandsWidth feeds hands-full placement and
        // the pulse box.
        _model.SetHandsWidth(_handsFull.Measure());
        _handsFull.Show(_model.HandsFull);
        if (!_barPartsCopied)
        {
            _barPartsCopied = true;
            _barParts = VisorFrameHotbarBar.CopyParts();
            // Marks are drawn only when the copied parts include the entry at TailSteps.
            _bars.SetMarkDrawn(_barParts != null && _barParts[TailSteps] != null);
        }
        if (!_throwableMade)
        {
            // One failed asset load retires the feature: a throwable needs all of
            // its pieces.
            _throwableMade = true;
            VisorMeshPart moth = ImmersiveThemePackage.Part("utility-outline");
            VisorMeshPart selected = ImmersiveThemePackage.Part("utility-outline-selected");
            _throwable = _barParts != null && moth != null && selected != null
                ? new VisorFrameThrowable(moth, selected)
                : null;
        }
        UiThemeBundle.TryGetSprite(HudTheme.Immersive, SheetName, out _sheet);
        // The entry layer: its own canvas so nothing painted separately joins its batch.
        _barRoot = _barParts != null
            ? HairlineChrome.CreateRect(root, "Bars")
            : null;
        if (_barRoot != null)
        {
            // Bar views and spare labels are parented under this rect.
            _barRoot.gameObject.AddComponent<Canvas>();
        }
        // Any old views belong to a previous root, so the slots are emptied and rebuilt lazily.
        Array.Clear(_barViews, 0, Slots);
        Array.Clear(_spareLabels, 0, Slots);
        _throwable?.Build(root, _model, Font(), _sheet);
        // The stock battery display is hidden only when the hotbar draws its own entries.
        HideStockBattery(DrawsBars);
        _fades.Snap();
        // Guarantees the Redraw below runs in full, whatever the model version is.
        _drawnVersion = int.MinValue;
        Shown = this;
        Redraw();
        // Claimed last, once the view is fully built and drawn, keyed on the renderer.
        HotbarReadout.Claim(this, _renderer);
    }

    // --- Drawing ------------------------------------------------------------

    private void Redraw()
    {
        // A full redraw costs strokes, icons and bars for all slots, so it runs only when the
        // model version has moved.
        if (_model.Version == _drawnVersion)
        {
            return;
        }
        _drawnVersion = _model.Version;
        StepFades();
        DrawStrokes();
        for (int i = 0; i < Slots; i++)
        {
            DrawIcon(i);
        }
        for (int i = 0; i < Slots; i++)
        {
            DrawBar(i);
            DrawSpare(i);
        }
        // Without bar parts there are no bars to make room for, so the shift is 0.
        _handsShift = _barParts != null ? _bars.HandsShift(_model) : 0f;
        _handsFull.Place(1280f, _model.HandsFullBaseline() + _handsShift, 0f, 0f, 0f);
        _throwable?.Follow();
        ReportBox();
    }

    // The paint-only relight: the fades' targets moved but no count did, so the
    // geometry stands and only what the brightness touches repaints.
    private void Relight()
    {
        DrawStrokes();
        // Only cells under the current count whose fade changed are repainted.
        for (int i = 0; i < _model.Count; i++)
        {
            if (!_fades.Changed(i))
            {
                continue;
            }
            TintIcon(i);
            VisorFrameHotbarBar bar = _barViews[i];
            if (bar != null && _bars.Shows(_model, i))
            {
                bar.Light(_bars, i, _fades.BarLit(i));
            }
            _spareLabels[i]?.SetLevel(_bars.SpareLevel(i, _throwHeld, _fades.Lit(i)));
        }
    }

    /// <summary>
    /// Its result is what makes SetAlpha call Relight.
    /// </summary>
    private bool StepFades() => _fades.Step(_model.Count, _model.Selected, Time.unscaledTime);

    private void DrawStrokes()
    {
        // The stroke list is rebuilt from scratch, then both layers are marked dirty so they
        // remesh from it.
        _strokes.Clear();
        for (int i = 0; i < _model.Count; i++)
        {
            DrawCell(i);
        }
        // Caps are drawn only when at least one cell exists.
        if (_model.Count > 0)
        {
            DrawCap(_model.LeftCap);
            DrawCap(_model.RightCap);
        }
        _glow.SetVerticesDirty();
        _ink.SetVerticesDirty();
    }

    // One cell's plate: its fill, then its outline.
    private void DrawCell(int index)
    {
        VisorFrameCell cell = _model.Cell(index);
        _model.CellTop(index, out float lt, out float rt);
        float lit = _fades.Lit(index);
        byte alpha = VisorSlotFade.FillAlpha(lit);
        // A fully transparent fill is skipped entirely.
        if (alpha > 0)
        {
            _strokes.BeginFill(new Color32(0, 0, 0, alpha), false);
            _strokes.FillColumn(cell.Left, lt, cell.BottomLeftY);
            _strokes.FillColumn(cell.Right, rt, cell.BottomRightY);
            _strokes.EndFill();
        }
        float level = VisorSlotFade.CellLevel(lit);
        _strokes.Begin();
        // An open outline: up the left side, across the slanted top, then down the right side; the
        // bottom edge is left out.
        _strokes.Point(cell.Left, cell.BottomLeftY, level);
        _strokes.Point(cell.Left, lt, level);
        _strokes.Point(cell.Right, rt, level);
        _strokes.Point(cell.Right, cell.BottomRightY, level);
        _strokes.End(VisorSlotFade.LineWidth(lit), true, ImmersiveStyle.Frame, lit, true);
    }

    private void DrawCap(VisorFrameCap cap)
    {
        // A vertical tick from the cap point to TickTop, then the tail curve sampled at 13 points,
        // from t = 0 to t = 1 in twelfths.
        _strokes.Line(cap.X, cap.Y, cap.X, cap.TickTop, 0.78f, 2.4f, ImmersiveStyle.Frame);
        _strokes.Begin();
        for (int n = 0; n <= TailSteps; n++)
        {
            VisorFrameLayout.TailPoint(in cap, n / (float)TailSteps,
                out float x, out float y, out float level);
            _strokes.Point(x, y, level);
        }
        _strokes.End(2.4f, false, ImmersiveStyle.Frame, 0f, true);
    }

    private void DrawIcon(int index)
    {
        VisorFrameSprite icon = _icons[index];
        // Slots past the unlocked count are drawn with a null sprite of size 0.
        if (index >= _model.Count)
        {
            icon.Set(null, 0f, 0f);
            return;
        }
        VisorFrameCell cell = _model.Cell(index);
        // With scale 1 and bottoms 140 and 146, size is 87, y is 143 - 43.5 = 99.5 and the sprite
        // size is 0.62 × 87 = 53.94. The icon is turned by the cell's negative slope.
        float size = 87f * _model.Scale;
        icon.Place(cell.CentreX, (cell.BottomLeftY + cell.BottomRightY) / 2f - size / 2f);
        icon.Set(_sprites[index], 0.62f * size, -cell.Slope);
        TintIcon(index);
    }

    // The drawn icon's tint follows the slot's own level.
    private void TintIcon(int index)
    {
        _icons[index].color = VisorFrameSpriteInk.Tint(
            VisorSlotFade.IconLevel(_fades.Lit(index)));
    }

    // One slot's entry on the shared tray: the prompt or the number.
    private void DrawBar(int index)
    {
        if (_barParts == null)
        {
            return;
        }
        // Bar views are created lazily, the first time a slot's bar shows, and are hidden rather
        // than destroyed otherwise.
        VisorFrameHotbarBar bar = _barViews[index];
        if (!_bars.Shows(_model, index))
        {
            bar?.Hide();
            return;
        }
        // Created under the bars root with the current light; later light changes reach it through
        // UseLight.
        bar ??= _barViews[index] = new VisorFrameHotbarBar(
            _barRoot, _barParts, Font(), _sheet, _light);
        if (_bars.Kind(index) == VisorHotbarGaugeKind.Pull)
        {
            bar.SetPrompt(_bars, index, _reload);
        }
        else
        {
            bar.SetNumber(_bars, index);
        }
        _bars.Place(_model, index, out VisorHotbarBarPlace place);
        bar.Draw(_bars, index, in place, _fades.BarLit(index), _model.Scale);
    }

    // One slot's spare beside its mark, when its pack has one.
    private void DrawSpare(int index)
    {
        // Spare labels live under the bars root, so nothing is drawn without it.
        if (_barRoot == null)
        {
            return;
        }
        VisorFrameLabel label = _spareLabels[index];
        if (!_bars.PlaceSpare(_model, index, out float x, out float right, out float baseline))
        {
            label?.Show(false);
            return;
        }
        if (label == null)
        {
            // Created lazily and given the current light, like the bar views.
            label = _spareLabels[index] = VisorPaint.Label(_barRoot, Font(), new VisorText { Text = "Spare", Cap = 12.7f, Align = VisorAlign.Right, Level = 0.72f, Colour = ImmersiveStyle.Frame });
            label.UseLight(_light);
        }
        label.SetText(VisorHealthNumber.Text(_bars.Spare(index)));
        label.SetColour(_bars.SpareWarns(index) ? ImmersiveStyle.Warning : ImmersiveStyle.Frame);
        label.SetLevel(_bars.SpareLevel(index, _throwHeld, _fades.Lit(index)));
        label.Place(x, right, baseline, 0f, 0f);
        label.Show(true);
    }

    private void PlaceHandsFull()
    {
        // Same shift rule as Redraw; the label moves only when the value differs from the cached
        // one.
        float shift = _barParts != null ? _bars.HandsShift(_model) : 0f;
        if (shift == _handsShift)
        {
            return;
        }
        _handsShift = shift;
        _handsFull.Place(1280f, _model.HandsFullBaseline() + shift, 0f, 0f, 0f);
    }

    // The stock battery display hides while the hotbar draws its entries.
    private void HideStockBattery(bool hide)
    {
        // No-op when the current state already matches the request: hiding with leaves present, or
        // showing with none.
        if (hide == (_stockBattery != null))
        {
            return;
        }
        if (!hide)
        {
            _stockBattery.Dispose();
            _stockBattery = null;
        }
        else if (HUDManager.Instance is var hud && hud != null)
        {
            // Without a HUD instance nothing is created, so a later call may try again.
            _stockBattery = new VisorStockLeaves(hud.transform, 3, FindStockBattery);
        }
    }

    private static Transform FindStockBattery(Transform root, int node)
    {
        // Pieces the HUD lacks are passed as null; without a HUD the finder returns null.
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
        {
            return null;
        }
        Transform icon = hud.batteryIcon != null ? hud.batteryIcon.transform : null;
        Transform meter = hud.batteryMeter != null ? hud.batteryMeter.transform : null;
        Transform hold = hud.PlayerInfo != null && hud.PlayerInfo.canvasGroup != null
            ? hud.PlayerInfo.canvasGroup.transform
            : null;
        return VisorBatteryStock.Find(node, icon, meter, hold);
    }

    private void ReportBox()
    {
        // An unbuilt view withdraws its ink report.
        if (!Built)
        {
            _visorInk?.Clear(this);
            return;
        }
        _model.Bounds(_barParts != null ? _bars : null, 0f,
            out float x, out float y, out float right, out float bottom);
        // An empty box counts as not drawn. The ink gets the box only while the view shows, but
        // the light region is reported whenever the box is drawn. RegionMargin widens it, so x
        // from 100 to 500 covers 92 to 508.
        bool drawn = right > x;
        if (drawn && Shows)
        {
            _visorInk?.Report(this, x, y, right, bottom);
        }
        else
        {
            _visorInk?.Clear(this);
        }
        if (drawn)
        {
            _light?.Cover(this, x - RegionMargin, y - RegionMargin, right + RegionMargin, bottom + RegionMargin, false);
        }
    }

    public void UseInk(VisorInk ink)
    {
        // Switching ink users withdraws the report from the old one first; then the box is
        // reported to the new one.
        if (!ReferenceEquals(ink, _visorInk))
        {
            _visorInk?.Clear(this);
        }
        _visorInk = ink;
        ReportBox();
    }

    protected override void ShowsChanged()
    {
        // The ink report depends on Shows, so the box is re-reported after the fades are snapped.
        _fades.Snap();
        ReportBox();
    }
}
