/*
 * Keeps one utility cell on the visor in step with the hotbar layout. SetParts must run before
 * Build. Build creates the cell's objects, joins the shared light and then calls Follow. Follow
 * reads the shown hotbar attachment, re-places the meshes and icon only when the row's count or
 * scale changed, switches the outlines and icon, swaps the bar parts and sets the group alpha.
 * SetItem, SetHeld and SetGauge feed state in from outside and redraw through Follow, Show and
 * DrawBar. Changes that can move or hide ink end in ReportBox, which reports the covered box to
 * the ink and light, or clears it while nothing is drawn.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The utility cell: the bare pictogram welded into the visor line,
/// and the hotbar bar drawn over it while something is held.
/// </summary>
internal sealed class VisorFrameUtility : IVisorHudLightMember, IVisorHudLightOwner
{
    /// <summary>
    /// Share of the plain outline's band-1 ink height given to the icon's box in Place; ink 100
    /// units tall at scale 1 gives a box of 68.
    /// </summary>
    const float IconBox = 0.68f;

    /// <summary>How far the light's cover reaches past the cell.</summary>
    const float RegionMargin = 8f;

    /// <summary>How far a pulse reaches past the cell.</summary>
    const float PulseMargin = 3f;

    const int Channel = 0;
    /// <summary>
    /// The only slot this cell uses in _bars; every _bars call here passes it.
    /// </summary>
    const int BarSlot = 0;

    VisorMeshGroup _outline;
    VisorMeshGroup _selected;
    /// <summary>
    /// Full levels of each outline part; Outlines scales them by the held weight.
    /// </summary>
    float _outlineLevel;
    float _selectedLevel;
    /// <summary>
    /// _parts covers both outlines outside band 3 and feeds the placed box reported to ink and
    /// light; _ink is band 1 of the plain outline only and anchors the icon and bar.
    /// </summary>
    VisorFrameBounds _parts;
    VisorFrameBounds _ink;

    RectTransform _root;
    CanvasGroup _group;
    VisorFrameMeshPair _outlinePair;
    VisorFrameMeshPair _selectedPair;
    VisorFrameSprite _icon;
    VisorHudLight _light;
    VisorInk _visorInk;
    /// <summary>
    /// True while the group alpha is above zero; ink is reported only while this holds.
    /// </summary>
    bool _visible;
    VisorHudPulseGate _gate;

    Sprite _sprite;
    bool _shown;
    bool _held;
    VisorSlotFade _fade;
    /// <summary>
    /// Weight last read from _fade, changed only in StepFade; Outlines cross-fades the plain and
    /// selected outlines by it.
    /// </summary>
    float _lit;
    bool _drawn;

    readonly VisorFrameHotbarBars _bars = new();
    VisorFrameHotbarModel _row;
    /// <summary>
    /// -1 and NaN match no real count or scale (NaN is unequal even to itself), so the first drawn
    /// Follow after Build always places the cell.
    /// </summary>
    int _placedCount = -1;
    float _placedScale = float.NaN;
    float _shear;
    float _iconBox;
    VisorFrameBounds _placed;
    TMP_FontAsset _font;
    VisorMeshPart[] _barParts;
    VisorFrameHotbarBar _bar;
    bool _barShown;
    VisorHotbarBarPlace _barPlace;

    internal void SetParts(VisorMeshPart outline, VisorMeshPart selected)
    {
        _outline = new VisorMeshGroup([outline]);
        _selected = new VisorMeshGroup([selected]);
        _outlineLevel = outline.Level;
        _selectedLevel = selected.Level;
        // SetParts must run before Build, which hands these groups to the mesh pairs.
        _parts = VisorFrameBounds.Of(outline, -1).Union(VisorFrameBounds.Of(selected, -1));
        _ink = VisorFrameBounds.Of(outline, 1);
    }

    /// <summary>The leftmost edge of the art's own ink, not mesh bounds.</summary>
    internal float InkLeft => _ink.Left;

    internal void Build(Transform plane, TMP_FontAsset font)
    {
        _font = font;
        // Clearing the bar lets DrawBar create a fresh one under the new root when Build runs
        // again after Drop.
        _bar = null;
        _barShown = false;

        _root = HairlineChrome.CreateRect(plane, "VisorFrameUtility");
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;
        _group.alpha = 0f;

        _outlinePair = VisorFrameMeshPair.Create(_root, "Outline", _outline);
        _selectedPair = VisorFrameMeshPair.Create(_root, "Selected", _selected);
        // Each light child goes to the end of its sibling list, and uGUI draws later siblings over
        // earlier ones.
        _outlinePair.Light.transform.SetAsLastSibling();
        _selectedPair.Light.transform.SetAsLastSibling();
        _icon = VisorFrameSprite.Create(_root, "Icon", edge: true, ink: true);
        _icon.color = VisorFrameSpriteInk.Tint(0.8f);

        Show(false);
        // Snapping starts a rebuilt cell at the current held state instead of fading in.
        _fade.Snap(_held);
        _placedCount = -1;
        _placedScale = float.NaN;
        VisorHudLight.Join(this);
        Follow();
    }

    internal void Drop()
    {
        // "is null" skips Unity's overloaded equality, so only a cell never built or already
        // dropped returns here; a root destroyed elsewhere still leaves the light and resets its
        // fields.
        if (_root is null)
        {
            return;
        }
        VisorHudLight.Leave(this);

        // Unity's != reports a destroyed object as null, so DestroyImmediate runs only on a live
        // root.
        if (_root != null)
        {
            UnityEngine.Object.DestroyImmediate(_root.gameObject);
        }
        _root = null;
        _group = null;
        _outlinePair = _selectedPair = null;
        _icon = null;
        _bar = null;
        _barShown = false;
        _light = null;
        _drawn = false;
        _visible = false;
        _visorInk?.Clear(this);
    }

    /// <summary>
    /// The held equipment. <paramref name="pulse"/> is true when this is
    /// the gesture that brought it in, and false when it merely arrived.
    /// </summary>
    internal void SetItem(bool shown, Sprite icon, bool pulse)
    {
        // Taken before _sprite is overwritten: only a different, non-null sprite counts as
        // arriving, so clearing the icon never pulses.
        bool arrived = !ReferenceEquals(icon, _sprite) && icon != null;
        if (shown == _shown && ReferenceEquals(icon, _sprite))
        {
            return;
        }
        _shown = shown;
        _sprite = icon;
        Follow();
        if (pulse && arrived)
        {
            Pulse();
        }
    }

    /// <summary>Whether something is held at all.</summary>
    internal void SetHeld(bool held, bool pulse)
    {
        if (held == _held)
        {
            return;
        }
        _held = held;

        // Only a gesture on a visible cell fades; otherwise the weight jumps so a hidden cell
        // comes back already at the right level.
        if (pulse && _visible)
        {
            _fade.Set(held, Time.unscaledTime);
        }
        else
        {
            _fade.Snap(held);
        }
        // StepFade runs first so DrawBar and Show use the new weight; Show(_drawn) reapplies the
        // outline levels without moving the cell.
        StepFade();
        DrawBar();
        if (_root != null)
        {
            Show(_drawn);
        }
        if (pulse && held)
        {
            Pulse();
        }
    }

    internal void SetGauge(VisorHotbarGauge gauge)
    {
        // The readout depends on whether the fade currently shows; DrawBar runs only when Set
        // returns true.
        if (_bars.Set(BarSlot, gauge.Readout(_fade.Shows(_lit))))
        {
            DrawBar();
        }
    }

    /// <summary>Track the slot the vanilla Hotbar decided to draw.</summary>
    internal void Follow()
    {
        if (_root == null)
        {
            return;
        }

        bool fading = StepFade();
        VisorFrameHotbarAttachment attachment = VisorFrameHotbarAttachment.Shown;
        // A null attachment leaves row null, so drawn is false and the cell hides.
        VisorFrameHotbarModel row = attachment?.Layout;
        float x = 0f;
        float y = 0f;
        float shear = 0f;
        // x, y and shear stay zero unless UtilityAnchor succeeds; it is called only with an item
        // shown and a row present.
        bool drawn = _shown && row != null
            && row.UtilityAnchor(out x, out y, out shear);

        bool changed = drawn != _drawn;
        // A different row object forces a redraw even at the same count and scale, since DrawBar
        // places the bar against _row.
        if (drawn && row != _row)
        {
            _row = row;
            changed = true;
        }

        if (drawn && (row.Count != _placedCount || row.Scale != _placedScale))
        {
            Place(row.Count, x, y, shear, row.Scale);
            changed = true;
        }

        Show(drawn);
        // attachment is non-null whenever drawn is true, because drawn needs a row taken from it.
        VisorMeshPart[] barParts = drawn && attachment.DrawsBars
            ? attachment.BarParts
            : null;
        if (barParts != _barParts)
        {
            _barParts = barParts;
            // A non-null array needs at least 13 entries; whether entry 12 is present decides the
            // mark.
            _bars.SetMarkDrawn(barParts != null && barParts[12] != null);
            changed = true;
        }
        // A structural change redraws the whole bar; when only the weight moved, the existing bar
        // is just relit.
        if (changed)
        {
            DrawBar();
        }
        else if (fading && _barShown)
        {
            _bar.Light(_bars, BarSlot, _lit);
        }

        float alpha = drawn ? attachment.Alpha : 0f;
        if (_group.alpha != alpha)
        {
            _group.alpha = alpha;
        }

        // ReportBox runs here only when visibility flips; moves are reported from Place, Show and
        // DrawBar.
        bool visible = alpha > 0f;
        if (visible != _visible)
        {
            _visible = visible;
            ReportBox();
        }
    }

    public float LightAlpha => _group != null ? _group.alpha : 0f;

    /// <summary>
    /// The light is stored even without a root, so a bar that DrawBar creates later gets it.
    /// </summary>
    public void UseLight(VisorHudLight light)
    {
        _light = light;
        if (_root == null)
        {
            return;
        }
        _outlinePair.UseLight(light);
        _selectedPair.UseLight(light);
        _icon.material = light != null ? light.GraphicMaterial : null;
        if (_bar != null)
        {
            _bar.UseLight(light);
        }
        ReportBox();
    }

    internal void UseInk(VisorInk ink)
    {
        // The old ink drops this cell's box before the switch, so it keeps no stale box.
        if (ink != _visorInk)
        {
            _visorInk?.Clear(this);
        }
        _visorInk = ink;
        ReportBox();
    }

    void Place(int count, float x, float y, float shear, float scale)
    {
        _placedCount = count;
        _placedScale = scale;
        _shear = shear;
        _outlinePair.Place(x, y, shear, scale);
        _selectedPair.Place(x, y, shear, scale);
        _placed = _parts.Placed(x, y, shear, scale);

        // The icon sits in the middle of the outline's own ink, not the mesh's middle.
        float centerX = (_ink.Left + _ink.Right) / 2f;
        float centerY = (_ink.Top + _ink.Bottom) / 2f;
        // This is VisorFrameBounds.Placed for one point: centre (10, 20), scale 2, shear 0.1 and
        // offset (0, 0) land the icon at (20, 42).
        _icon.Place(x + scale * centerX, y + scale * centerY + shear * scale * centerX);
        _iconBox = IconBox * (_ink.Bottom - _ink.Top) * scale;
        ReportBox();
    }

    void Show(bool drawn)
    {
        bool changed = drawn != _drawn;
        _drawn = drawn;

        Outlines(_outlinePair, _selectedPair, _outlineLevel, _selectedLevel, drawn, _lit);
        // While not drawn the icon gets no sprite; it always takes the negated shear of the last
        // placement.
        _icon.Set(drawn ? _sprite : null, _iconBox, -_shear);
        if (changed)
        {
            ReportBox();
        }
    }

    /// <summary>Steps the picked-up level one frame. See <see cref="VisorSlotFade"/>.</summary>
    bool StepFade()
    {
        // Time.unscaledTime keeps the fade moving when the time scale changes; the return value
        // tells Follow whether the bar needs relighting.
        float weight = _fade.Weight(Time.unscaledTime);
        if (weight == _lit)
        {
            return false;
        }
        _lit = weight;
        return true;
    }

    /// <summary>
    /// Draws the gauge bar over the cell while the gauge's kind calls for one,
    /// and hides it otherwise.
    /// </summary>
    void DrawBar()
    {
        if (_root == null)
        {
            return;
        }

        VisorHotbarGaugeKind kind = _bars.Kind(BarSlot);
        // A bar is drawn only for a drawn cell with bar parts and a gauge kind other than None or
        // Pull.
        bool draws = _drawn && _barParts != null
            && kind != VisorHotbarGaugeKind.None
            && kind != VisorHotbarGaugeKind.Pull;
        if (draws)
        {
            // Created once per root, on its own Canvas, and kept until Drop or the next Build.
            if (_bar == null)
            {
                RectTransform bar = HairlineChrome.CreateRect(_root, "Bar");
                bar.gameObject.AddComponent<Canvas>();
                _bar = new VisorFrameHotbarBar(bar, _barParts, _font, null, _light);
            }
            _bar.SetNumber(_bars, BarSlot);
            // The bar sits against the plain outline's band-1 ink; _barPlace is kept so ReportBox
            // can grow the box around it.
            _bars.PlaceOverUtility(
                _row,
                BarSlot,
                _ink.Left,
                _ink.Top,
                _ink.Right,
                out _barPlace);
            _bar.Draw(_bars, BarSlot, in _barPlace, _lit, 1f);
        }
        else
        {
            _bar?.Hide();
        }
        _barShown = draws;
        ReportBox();
    }

    internal static void Enable(VisorFrameMeshPair pair, bool on)
    {
        // Each enabled flag is written only when it differs.
        if (pair.Under.enabled != on)
        {
            pair.Under.enabled = on;
        }
        if (pair.Light.enabled != on)
        {
            pair.Light.enabled = on;
        }
    }

    /// <summary>
    /// Each outline kind cross-fades on its own: the plain one fades out as
    /// the held level rises and the selected one fades in, and each is
    /// switched off while it has nothing to show.
    /// </summary>
    internal static void Outlines(VisorFrameMeshPair plain, VisorFrameMeshPair selected, float plainLevel, float selectedLevel, bool drawn, float lit)
    {
        // At lit 0.25 the plain pair runs at 0.75 of its level and the selected at 0.25; at lit 0
        // the selected pair is disabled, at lit 1 the plain one.
        Enable(plain, drawn && lit < 1f);
        Enable(selected, drawn && lit > 0f);
        SetLevel(plain, plainLevel * (1f - lit));
        SetLevel(selected, selectedLevel * lit);
    }

    static void SetLevel(VisorFrameMeshPair pair, float level)
    {
        // The vertices are marked dirty only when SetLevel returns true.
        if (!pair.Group.SetLevel(0, level))
        {
            return;
        }

        // The shell is no longer one flat colour, and a Graphic only draws
        // what its own vertices carry.
        pair.Under.SetVerticesDirty();
        pair.Light.SetVerticesDirty();
    }

    void Pulse()
    {
        if (_light == null || _root == null || !_drawn)
        {
            return;
        }
        // The pulse covers the placed outlines plus PulseMargin on each side; _gate is handed by
        // reference to the light.
        _light.Pulse(this, Channel, 0, _placed.Left - PulseMargin, _placed.Top - PulseMargin,
            _placed.Right + PulseMargin, _placed.Bottom + PulseMargin, ref _gate);
    }

    void ReportBox()
    {
        // With no root or no drawn cell, the ink loses the box and the light's cover is left as it
        // was.
        if (_root == null || !_drawn)
        {
            _visorInk?.Clear(this);
            return;
        }

        float left = _placed.Left;
        float top = _placed.Top;
        float right = _placed.Right;
        if (_barShown)
        {
            // The bar can push the left, top and right edges out; the bottom always stays the
            // outlines' placed bottom.
            VisorFrameHotbarBars.Grow(in _barPlace, ref left, ref top, ref right);
        }

        if (_visible)
        {
            _visorInk?.Report(this, left, top, right, _placed.Bottom);
        }
        else
        {
            _visorInk?.Clear(this);
        }
        // The light's cover is sent whether or not the cell is visible, padded by RegionMargin on
        // every side.
        _light?.Cover(this, left - RegionMargin, top - RegionMargin,
            right + RegionMargin, _placed.Bottom + RegionMargin, false);
    }
}
