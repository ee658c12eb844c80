/*
 * Draws a stencil-masked light overlay on the immersive frame plane. Graphics and text that use
 * the writer materials set a stencil bit, and region meshes drawn later with the overlay material
 * tint only pixels that carry that bit, clearing it as they go. One shared VisorHudLight is built
 * when members have joined, a plane exists and the light strength is positive. Join, Leave and
 * Follow build, update or drop it and hand it to members through UseLight. Owners claim slots with
 * Cover, and each slot is backed by a VisorHudLightRegion under a drift node that LateUpdate moves
 * every frame. Regions build vertex grids whose grey and alpha come from VisorHudLightModel and
 * VisorHudLightPlan, with columns from VisorHudLightColumns and pulses rate-limited by a
 * caller-held VisorHudPulseGate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Static state tracks the current light, the members and the last settings version seen. Instance
/// state holds the materials, the regions and the slot table that maps owners to region indices.
/// </summary>
internal sealed class VisorHudLight : MonoBehaviour
{
    /// <summary>
    /// Stencil reference and mask of the light. The writer sets this bit and the overlay tests and
    /// clears it, while other stencil bits are left untouched.
    /// </summary>
    private const int StencilBit = 128;
    /// <summary>
    /// Minimum spacing between shimmer ticks, so shimmer rebuilds happen at most 15 times per
    /// second.
    /// </summary>
    private const float ShimmerSeconds = 1f / 15f;

    /// <summary>
    /// The light handed to members, or null. Drop and OnDestroy clear it.
    /// </summary>
    private static VisorHudLight _current;
    /// <summary>
    /// Light settings version applied by the last Sync. Follow compares against it to notice
    /// changes.
    /// </summary>
    private static int _seenVersion;

    /// <summary>
    /// Registered members in join order. Each one receives the current light, or null, through
    /// UseLight.
    /// </summary>
    private static readonly List<IVisorHudLightMember> Members =
        new List<IVisorHudLightMember>(2);

    // The translate node every region rides; Tick moves it by the scan drift.
    private RectTransform _drift;

    // Stencil writer for graphics that carry the light mask.
    private Material _graphic;

    // Region material: draws only where the stencil bit is set, and clears it.
    private Material _overlay;

    /// <summary>
    /// One region per slot index. Freed slots keep their parked region in place, and Seat reuses
    /// it.
    /// </summary>
    private readonly List<VisorHudLightRegion> _regions =
        new List<VisorHudLightRegion>(2);
    private readonly VisorHudLightSlots _slots = new VisorHudLightSlots();

    // Stencil-writing copies of text materials, parallel to their sources.
    private readonly List<Material> _textSources = new List<Material>(2);
    private readonly List<Material> _textMaterials = new List<Material>(2);

    /// <summary>
    /// Unscaled time at or after which the next Tick counts as a shimmer tick. A value of zero
    /// makes the next Tick due at once.
    /// </summary>
    private float _nextShimmer;

    // NaN forces one transform write on first use.
    private float _placedShift = float.NaN;

    internal Material GraphicMaterial => _graphic;
    /// <summary>
    /// Light setting as read in Sync. The formulas clamp it themselves.
    /// </summary>
    internal float Strength { get; private set; }
    /// <summary>
    /// Sampled once per Tick, so every region built in a frame uses the same time, shift and band
    /// centre. BandCentre is NaN between sweeps.
    /// </summary>
    internal float Now { get; private set; }
    internal float Shift { get; private set; }
    internal float BandCentre { get; private set; }

    /// <summary>
    /// Ignores null and repeat joins. Otherwise Sync either hands this member the existing light or
    /// builds or drops the light for everyone.
    /// </summary>
    internal static void Join(IVisorHudLightMember member)
    {
        if (member == null || Members.Contains(member)) return;
        Members.Add(member);
        Sync(member);
    }

    /// <summary>
    /// Has no effect for members that were never registered. A removed member's slot is parked, and
    /// the last member to leave destroys the light.
    /// </summary>
    internal static void Leave(IVisorHudLightMember member)
    {
        if (!Members.Remove(member)) return;
        if (_current != null) _current.Uncover(member);
        if (Members.Count == 0) Drop();
    }

    /// <summary>
    /// Re-syncs when the settings light version has moved on, and only while there are members.
    /// </summary>
    internal static void Follow()
    {
        if (Members.Count > 0 &&
            ImmersiveFrameSettings.LightVersion != _seenVersion) Sync(null);
    }

    /// <summary>
    /// Returns one cached stencil-writing copy per source material, found by reference with a
    /// linear search. The copies live until this light is destroyed. A null source returns null.
    /// </summary>
    internal Material TextMaterial(Material source)
    {
        if (source == null) return null;
        int i = _textSources.IndexOf(source);
        if (i >= 0) return _textMaterials[i];
        Material material = Writer(new Material(source)
        {
            name = "VisorHudLight Text"
        });
        _textSources.Add(source);
        _textMaterials.Add(material);
        return material;
    }

    internal void Cover(object owner, float left, float top,
                        float right, float bottom, bool under = false)
        => Cover(owner, left, top, right, bottom, VisorHudScanLook.Default, under);

    /// <summary>
    /// An Unchanged result only refreshes the look. Moved reuses the slot's region and reorders it
    /// if its under flag flipped. Any other result seats a region. Bounds, horizontal pull and
    /// alpha are then applied.
    /// </summary>
    internal void Cover(object owner, float left, float top, float right,
                        float bottom, VisorHudScanLook look, bool under = false)
    {
        int index = _slots.Cover(owner, left, top, right, bottom, under,
            Time.unscaledTime, out VisorHudLightCover result);
        if (result == VisorHudLightCover.Unchanged)
        {
            _regions[index].UseLook(look);
            return;
        }
        VisorHudLightRegion region;
        if (result == VisorHudLightCover.Moved)
        {
            region = _regions[index];
            if (region.Under != under) Order(region, under);
        }
        else region = Seat(index, under);
        // SetBounds rebuilds the row grid and marks the mesh dirty. Ride and FollowAlpha write
        // only when their value changes.
        region.SetBounds(left, top, right, bottom, look);
        region.Ride(ImmersiveFrame.Fit.Of(owner));
        region.FollowAlpha(AlphaOf(owner));
    }

    // Glow factor for surface washes; zero where no light exists.
    internal static float Glow => _current != null
        ? VisorHudLightModel.GlowFactor(_current.Strength) : 0f;

    /// <summary>
    /// Cap paired with Glow, scaled by the top-line scan. It is zero when there is no light.
    /// </summary>
    internal static float GlowCap => _current != null
        ? VisorHudLightModel.GlowCapAt(_current.Strength)
        : 0f;

    /// <summary>
    /// Owners that do not implement IVisorHudLightOwner are drawn at full alpha.
    /// </summary>
    private static float AlphaOf(object owner)
        => owner is IVisorHudLightOwner member ? member.LightAlpha : 1f;

    /// <summary>
    /// Re-applies each active region's horizontal pull from the frame fit, skipping parked slots
    /// and missing regions.
    /// </summary>
    internal static void Repull()
    {
        VisorHudLight light = _current;
        if (light == null) return;
        for (int i = 0; i < light._regions.Count; i++)
        {
            if (!light._slots.Active(i) || light._regions[i] == null) continue;
            light._regions[i].Ride(
                ImmersiveFrame.Fit.Of(light._slots.Owner(i)));
        }
    }

    /// <summary>
    /// Fails for members with no slot, for under regions, for a bad channel, or when the gate
    /// refuses the start.
    /// </summary>
    internal bool Pulse(IVisorHudLightMember member, int channel,
                        int element, float left, float top,
                        float right, float bottom, ref VisorHudPulseGate gate)
    {
        int index = _slots.Find(member);
        return index >= 0 && !_slots.Under(index) &&
            _regions[index].Pulse(channel, element, left, top, right, bottom,
                ref gate, Time.unscaledTime);
    }

    /// <summary>
    /// The version is recorded first so Follow does not resync for it again. A fresh light goes to
    /// all members. An existing one takes the new strength, shimmers on the next Tick, moves back
    /// on top and is handed to the joining member.
    /// </summary>
    private static void Sync(IVisorHudLightMember joined)
    {
        _seenVersion = ImmersiveFrameSettings.LightVersion;
        float strength = ImmersiveFrameSettings.Light;
        RectTransform plane = ImmersiveFrame.Plane;
        if (!VisorHudLightPlan.Exists(Members.Count, plane != null, strength))
        {
            Drop();
            return;
        }
        // The plane has changed. Dropping here makes the code below build a new light under the
        // current plane.
        if (_current != null && _current.transform.parent != plane) Drop();
        if (_current == null)
        {
            _current = Build(plane, strength);
            LightAll(_current);
            return;
        }
        _current.Strength = strength;
        // Zero makes the next Tick a shimmer tick, so the new strength shows at once.
        _current._nextShimmer = 0f;
        _current._slots.RushShimmer();
        // Keeps the light after the plane's other children, so it draws after graphics that may
        // have set the bit it reads.
        _current.transform.SetAsLastSibling();
        if (joined != null) joined.UseLight(_current);
    }

    /// <summary>
    /// _current is cleared before members are notified, so they see null. ReferenceEquals lets an
    /// already-destroyed Unity object still be cleared, and only a live object is destroyed.
    /// </summary>
    private static void Drop()
    {
        VisorHudLight light = _current;
        if (ReferenceEquals(light, null)) return;
        _current = null;
        LightAll(null);
        if (light != null) DestroyImmediate(light.gameObject);
    }

    /// <summary>
    /// A member's UseLight may add or remove members. After each call the loop finds the member
    /// again and continues after it if it is still present. If it was removed, the loop revisits
    /// the same index so the member that shifted into it is not skipped.
    /// </summary>
    private static void LightAll(VisorHudLight light)
    {
        for (int i = 0; i < Members.Count; i++)
        {
            IVisorHudLightMember member = Members[i];
            member.UseLight(light);
            int index = Members.IndexOf(member);
            i = index >= 0 ? index : i - 1;
        }
    }

    /// <summary>
    /// Creates the light last under the plane, with its own Canvas, a Drift child for regions, the
    /// writer material and an overlay that passes only where the bit is set and zeroes it. Tick
    /// runs once so time, shift and band values exist before any region builds.
    /// </summary>
    private static VisorHudLight Build(RectTransform plane, float strength)
    {
        int layer = plane.gameObject.layer;
        RectTransform rect = NewRect("VisorHudLight", plane, layer);
        rect.SetAsLastSibling();
        rect.gameObject.AddComponent<Canvas>();
        VisorHudLight light = rect.gameObject
            .AddComponent<VisorHudLight>();
        light._drift = NewRect("Drift", rect, layer);
        light.Strength = strength;
        light._graphic = Writer(new Material(Graphic.defaultGraphicMaterial)
        {
            name = "VisorHudLight Graphic"
        });
        light._overlay = Stencil(
            new Material(Graphic.defaultGraphicMaterial)
            { name = "VisorHudLight Overlay" },
            StencilOp.Zero, CompareFunction.Equal);
        light.Tick();
        return light;
    }

    // Follow first so a settings change applies on this very tick.
    private void LateUpdate()
    {
        Follow();
        // Follow may have dropped or replaced this light, so only the current instance ticks.
        if (ReferenceEquals(_current, this)) Tick();
    }

    /// <summary>
    /// Samples time once, moves the drift node, updates each region and rebuilds regions whose
    /// shimmer is due. All of this is timed under the light cost bucket.
    /// </summary>
    private void Tick()
    {
        long begun = VisorFrameCost.Begin();
        Now = Time.unscaledTime;
        // ScanPhase is a fraction in [0, 1), so DriftShift receives a value in [0, 3).
        Shift = VisorHudLightSlots.DriftShift(
            VisorHudLightModel.ScanPhase(Now) * 3f);
        BandCentre = VisorHudLightModel.BandCentre(Now);
        // NaN never compares equal, so the first Tick always writes the position.
        if (Shift != _placedShift)
        {
            _placedShift = Shift;
            // The node moves by the negated shift. Row adds the shift back to y when sampling the
            // band and pulses.
            _drift.localPosition = new Vector3(0f, -Shift, 0f);
        }
        bool shimmer = Now >= _nextShimmer;
        if (shimmer) _nextShimmer = Now + ShimmerSeconds;
        int i;
        for (i = 0; i < _regions.Count; i++)
        {
            if (!_slots.Active(i)) continue;
            // Alpha follows the owner every frame, under regions included, but only regions that
            // are not under get a Tick.
            _regions[i].FollowAlpha(AlphaOf(_slots.Owner(i)));
            if (_slots.Under(i)) continue;
            _regions[i].Tick(Now, shimmer);
        }
        // Regions whose shimmer is due rebuild now.
        int due = _slots.TakeShimmerDue(Now);
        for (i = 0; i < due; i++) _regions[_slots.Due(i)].Rebuild();
        VisorFrameCost.End(VisorFrameCost.Light, begun);
    }

    /// <summary>
    /// Frees the materials this light created. If it was still current, members are told there is
    /// no light.
    /// </summary>
    private void OnDestroy()
    {
        Release(_graphic);
        Release(_overlay);
        for (int i = 0; i < _textMaterials.Count; i++)
            Release(_textMaterials[i]);
        _textMaterials.Clear();
        _textSources.Clear();
        if (!ReferenceEquals(_current, this)) return;
        _current = null;
        LightAll(null);
    }

    /// <summary>
    /// Frees the owner's slot and parks its region, which hides it and resets it for reuse.
    /// </summary>
    internal void Uncover(object owner)
    {
        int index = _slots.Uncover(owner);
        if (index >= 0 && _regions[index] != null) _regions[index].Park();
    }

    /// <summary>
    /// Reactivates the region already at this index, or creates one, either filling a null entry or
    /// appending.
    /// </summary>
    private VisorHudLightRegion Seat(int index, bool under)
    {
        VisorHudLightRegion region = index < _regions.Count
            ? _regions[index] : null;
        if (region == null)
        {
            region = VisorHudLightRegion.Create(_drift, this, _overlay);
            if (index < _regions.Count) _regions[index] = region;
            else _regions.Add(region);
        }
        else region.gameObject.SetActive(true);
        Order(region, under);
        // Slot-derived, so a reseated slot keeps its phase.
        region.Phase = VisorHudLightModel.BreathPhase(index);
        return region;
    }

    // Regions marked under are kept last among the siblings.
    private void Order(VisorHudLightRegion region, bool under)
    {
        // Each overlay draw clears the bit where it passes, so a pixel is lit by the first region
        // drawn there. Keeping under regions as later siblings lets the other regions win wherever
        // they overlap.
        region.Under = under;
        region.transform.SetAsLastSibling();
        if (under) return;
        // For a region that is not under, every active under region is moved after it again.
        for (int i = 0; i < _regions.Count; i++)
        {
            if (!_slots.Active(i) || !_slots.Under(i)) continue;
            _regions[i].transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Turns a material into a stencil writer that sets the light bit wherever it draws.
    /// </summary>
    private static Material Writer(Material material)
    {
        Stencil(material, StencilOp.Replace, CompareFunction.Always);
        // Alpha clip keeps transparent pixels from writing the stencil.
        material.EnableKeyword("UNITY_UI_ALPHACLIP");
        material.SetFloat("_UseUIAlphaClip", 1f);
        return material;
    }

    private static Material Stencil(Material material, StencilOp op,
                                    CompareFunction comparison)
    {
        material.SetFloat("_Stencil", StencilBit);
        material.SetFloat("_StencilOp", (float)op);
        material.SetFloat("_StencilComp", (float)comparison);
        // Read and write only the light bit.
        material.SetFloat("_StencilReadMask", StencilBit);
        material.SetFloat("_StencilWriteMask", StencilBit);
        // A value of 15 enables all four colour channels.
        material.SetFloat("_ColorMask", 15f);
        return material;
    }

    private static void Release(Material material)
    {
        // Destroy is deferred to the end of the frame, unlike the DestroyImmediate used for the
        // light object.
        if (material != null) Destroy(material);
    }

    private static RectTransform NewRect(string name, Transform parent,
                                         int layer)
    {
        // SetParent with false keeps local placement, and a zero sizeDelta leaves a zero-sized
        // rect at its anchor.
        GameObject obj = new GameObject(name, typeof(RectTransform))
        {
            layer = layer
        };
        RectTransform rect = (RectTransform)obj.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = Vector2.zero;
        return rect;
    }
}

// One lit region drawn as a vertex grid over its covered rect.
internal sealed class VisorHudLightRegion : MaskableGraphic
{
    // Two independent pulse channels.
    internal const int Channels = 2;
    // Columns reserved for pulse edge breaks: four per channel.
    private const int BreakColumns = 8;
    /// <summary>
    /// Distance in frame units over which a pulse fades outside its rect. It is also the offset of
    /// the outer column breaks.
    /// </summary>
    private const float PulseRamp = 4f;
    /// <summary>
    /// Frame size used to normalise x and y into the unit coordinates that the shimmer and band
    /// formulas take.
    /// </summary>
    private const float FrameWidth = 2560f;
    private const float FrameHeight = 1440f;

    private VisorHudLight _light;
    private float _left;
    private float _top;
    private float _right;
    private float _bottom;
    /// <summary>
    /// Last horizontal offset written by Ride. It starts at zero, matching a new rect's position.
    /// </summary>
    private float _pull;
    private VisorHudLightGrid _grid;
    private readonly VisorHudLightColumns _columns =
        new VisorHudLightColumns();
    private readonly VisorHudPulseChannel[] _channels =
        new VisorHudPulseChannel[Channels];
    // Pulse rect per channel.
    private readonly Vector4[] _pulseRects = new Vector4[Channels];
    private VisorHudScanLook _look = VisorHudScanLook.Default;
    // Forces one alpha write on first use too.
    private float _alpha = float.NaN;
    /// <summary>
    /// Lifts used by the last mesh build. OnPopulateMesh sets it, and Tick passes it on to decide
    /// on a rebuild.
    /// </summary>
    private VisorHudLifts _built;

    /// <summary>
    /// Under regions do not breathe, pulse or tick, and they are ordered after the others.
    /// </summary>
    internal bool Under { get; set; }
    internal float Phase { get; set; }

    /// <summary>
    /// The region is neither a raycast target nor maskable, so it takes no input and ignores UI
    /// Mask stencilling. The overlay material supplies the light stencil test.
    /// </summary>
    internal static VisorHudLightRegion Create(RectTransform parent,
                                               VisorHudLight light, Material overlay)
    {
        GameObject obj = new GameObject("Region", typeof(RectTransform))
        {
            layer = parent.gameObject.layer
        };
        RectTransform rect = (RectTransform)obj.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = Vector2.zero;
        VisorHudLightRegion region = obj
            .AddComponent<VisorHudLightRegion>();
        region.raycastTarget = false;
        region.maskable = false;
        region.material = overlay;
        region._light = light;
        return region;
    }

    internal void SetBounds(float left, float top, float right,
                            float bottom, VisorHudScanLook look)
    {
        _left = left;
        _top = top;
        _right = right;
        _bottom = bottom;
        _look = look;
        // The grid depends only on the vertical span and the look. It is assigned here and nowhere
        // else.
        _grid = new VisorHudLightGrid(top, bottom, look);
        SetVerticesDirty();
    }

    internal void UseLook(VisorHudScanLook look)
    {
        // Uses exact comparison. A differing look rebuilds the grid with the current bounds.
        if (look.Same(_look)) return;
        SetBounds(_left, _top, _right, _bottom, look);
    }

    internal void Ride(float pull)
    {
        if (pull == _pull) return;
        _pull = pull;
        rectTransform.anchoredPosition = new Vector2(pull, 0f);
    }

    internal void FollowAlpha(float alpha)
    {
        if (alpha == _alpha) return;
        _alpha = alpha;
        canvasRenderer.SetAlpha(alpha);
    }

    internal bool Pulse(int channel, int element, float left, float top,
                        float right, float bottom, ref VisorHudPulseGate gate,
                        float now)
    {
        // Casting to uint turns a negative channel into a huge value, so one test rejects both
        // ends. The gate is consulted only for a valid channel.
        if ((uint)channel >= Channels ||
            !_channels[channel].TryStart(element, ref gate, now))
            return false;
        // Stored as left, top, right, bottom in x, y, z, w. Columns and Lift read it in that
        // order.
        _pulseRects[channel] = new Vector4(left, top, right, bottom);
        SetVerticesDirty();
        return true;
    }

    internal void Tick(float now, bool shimmer)
    {
        // Rebuild on a shimmer tick or when the lifts in play call for it.
        if (VisorHudLightSlots.Rebuilds(shimmer, Lifts(now), _built))
            SetVerticesDirty();
    }

    internal void Rebuild() => SetVerticesDirty();

    // Empty bounds build no mesh. The cached alpha is reset so a reuse
    // always reapplies it.
    internal void Park()
    {
        _left = _top = _right = _bottom = 0f;
        _built = VisorHudLifts.None;
        _alpha = float.NaN;
        // A default channel reports no running pulse and no lift.
        for (int i = 0; i < Channels; i++) _channels[i] = default;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds rows × columns vertices in row-major order, then two triangles per cell. Bounds that
    /// are empty, inverted or NaN produce an empty mesh with no lifts recorded.
    /// </summary>
    public override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        _built = VisorHudLifts.None;
        if (_light == null || !(_right > _left) || !(_bottom > _top)) return;
        long begun = VisorFrameCost.Begin();
        float now = _light.Now;
        float strength = _light.Strength;
        float drift = _light.Shift;
        float dimming = _look.Dimming(strength);
        // Under regions skip breathing and keep a factor of 1.
        float breath = Under ? 1f : VisorHudLightModel.Breath(now, Phase, strength);
        // Recorded before Columns, which reads it to decide on pulse breaks.
        _built = Lifts(now);
        VisorHudLightGrid grid = _grid;
        // Keeps rows × columns within the vertex budget, with room for eight pulse breaks. For
        // example, 10 rows allow at most 65000 / 10 - 8 = 6492 columns.
        int columns = Columns(now, VisorHudLightColumns.EvenLimit(grid.Rows, BreakColumns));
        float[] shapes = _columns.X;
        float[] topShimmer = _columns.ShimmerTop;
        float[] bottomShimmer = _columns.ShimmerBottom;
        // Shimmer is sampled only at the grid's first and last row for each column, in
        // frame-normalised coordinates that include drift. Row interpolates between the two.
        for (int i = 0; i < columns; i++)
        {
            float u = shapes[i] / FrameWidth;
            topShimmer[i] = VisorHudLightModel.Shimmer(
                u, (grid.Start + drift) / FrameHeight, now, strength) *
                breath;
            bottomShimmer[i] = VisorHudLightModel.Shimmer(
                u, (grid.End + drift) / FrameHeight, now, strength) *
                breath;
        }
        for (int row = 0; row < grid.Rows; row++)
        {
            grid.Row(row, out float y, out float scanWeight);
            Row(vh, y, scanWeight, grid.Along(y), columns, drift, dimming, now, strength);
        }
        // Two triangles per grid cell.
        for (int row = 0; row + 1 < grid.Rows; row++)
        {
            // The vertex index is row * columns + i. With 3 columns, the first cell uses triangles
            // 0, 3, 4 and 0, 4, 1.
            int above = row * columns;
            int below = above + columns;
            for (int i = 0; i + 1 < columns; i++)
            {
                vh.AddTriangle(above + i, below + i, below + i + 1);
                vh.AddTriangle(above + i, below + i + 1, above + i + 1);
            }
        }
        VisorFrameCost.End(VisorFrameCost.Light, begun);
    }

    private void Row(VertexHelper vh, float y, float scanWeight, float along,
                     int columns, float shift, float dimming, float now,
                     float strength)
    {
        float[] shapes = _columns.X;
        float[] topShimmer = _columns.ShimmerTop;
        float[] bottomShimmer = _columns.ShimmerBottom;
        // Frame y including drift, used for the band and pulse tests. The vertex position is taken
        // from y alone.
        float trueY = y + shift;
        float band = (_built & VisorHudLifts.Band) != 0
            ? VisorHudLightModel.Band(trueY / FrameHeight, _light.BandCentre, strength) : 0f;
        for (int i = 0; i < columns; i++)
        {
            float x = shapes[i];
            // along blends the top shimmer into the bottom one. For example, along 0.5 between 0.9
            // and 1.0 gives 0.95.
            float shimmer = topShimmer[i] + (bottomShimmer[i] - topShimmer[i]) * along;
            float pulse = (_built & VisorHudLifts.Pulse) != 0
                ? Lift(x, trueY, now, strength) : 0f;
            VisorHudLightPlan.Vertex(dimming, scanWeight, shimmer,
                VisorHudLightModel.Lifted(band, pulse), out byte white,
                out byte alpha);
            VisorGlassPoseModel.FramePoint(x, y, out float posX, out float posY);
            vh.AddVert(new Vector3(posX, posY, 0f),
                new Color32(white, white, white, alpha), Vector4.zero);
        }
    }

    // Running pulses break the columns at their edges and ramp ends.
    private int Columns(float now, int limit)
    {
        _columns.Fill(_left, _right, limit);
        if ((_built & VisorHudLifts.Pulse) != 0)
            for (int i = 0; i < Channels; i++)
                if (_channels[i].Running(now))
                {
                    Vector4 fit = _pulseRects[i];
                    // Each running pulse adds four breaks: both rect edges and both outer ramp
                    // ends. This places the ramp corners of Inside on vertices.
                    _columns.Break(fit.x - PulseRamp);
                    _columns.Break(fit.x);
                    _columns.Break(fit.z);
                    _columns.Break(fit.z + PulseRamp);
                }
        return _columns.Count;
    }

    // Greatest current pulse lift at this point; zero outside every pulse rect.
    private float Lift(float x, float trueY, float now, float strength)
    {
        float lift = 0f;
        for (int i = 0; i < Channels; i++)
        {
            float element = _channels[i].Lift(_channels[i].Element, now, strength);
            if (element <= 0f) continue;
            Vector4 fit = _pulseRects[i];
            element *= VisorHudLightPlan.Inside(x, fit.x, fit.z, PulseRamp) *
                VisorHudLightPlan.Inside(trueY, fit.y, fit.w, PulseRamp);
            if (element > lift) lift = element;
        }
        return lift;
    }

    private bool Pulsing(float now)
    {
        for (int i = 0; i < Channels; i++) if (_channels[i].Running(now)) return true;
        return false;
    }

    // Which lifts apply now: running pulses, and the band where it crosses
    // the region.
    private VisorHudLifts Lifts(float now)
    {
        float drift = _light.Shift;
        bool band = VisorHudLightModel.BandOver(_light.BandCentre,
            (_grid.Start + drift) / FrameHeight,
            (_grid.End + drift) / FrameHeight);
        return VisorHudLightSlots.Lifts(Under, Pulsing(now), band);
    }
}

// Column x positions: an even split of the region plus any pulse breaks,
// ascending and without duplicates.
internal sealed class VisorHudLightColumns
{
    /// <summary>
    /// Target spacing of the even columns, in frame units.
    /// </summary>
    internal const float Step = 160f;
    /// <summary>
    /// Vertex budget for one region mesh.
    /// </summary>
    internal const int MaxVertices = 65000;
    /// <summary>
    /// Breaks closer than this to an existing column are dropped.
    /// </summary>
    private const float BreakTolerance = 0.01f;
    private const int FirstCapacity = 32;

    private float[] _x = new float[FirstCapacity];
    private float[] _shimmerTop = new float[FirstCapacity];
    private float[] _shimmerBottom = new float[FirstCapacity];
    private float _left;
    private float _right;

    internal int Count { get; private set; }
    internal float[] X => _x;
    internal float[] ShimmerTop => _shimmerTop;
    internal float[] ShimmerBottom => _shimmerBottom;

    // Columns that fit the vertex budget for this many rows, less the
    // break reserve.
    internal static int EvenLimit(int rows, int breaks)
        => MaxVertices / rows - breaks;

    /// <summary>
    /// Splits [left, right] into equal cells about Step wide, using at least one cell and at most
    /// limit - 1 so the column count stays within limit. For example, left 0 and right 500 give
    /// ceil(3.125) = 4 cells and columns 0, 125, 250, 375, 500.
    /// </summary>
    internal void Fill(float left, float right, int limit)
    {
        _left = left;
        _right = right;
        int cells = Math.Min(Math.Max(1, (int)Math.Ceiling((right - left) / Step)),
            Math.Max(1, limit - 1));
        Reserve(cells + 1);
        for (int i = 0; i <= cells; i++)
            _x[i] = left + (right - left) * i / cells;
        Count = cells + 1;
    }

    /// <summary>
    /// Inserts x in ascending order. With columns 0, 125, 250, a break at 130 lands at index 2 and
    /// shifts 250 up one place.
    /// </summary>
    internal void Break(float x)
    {
        // Strictly between the region's own vertical edges.
        if (!(x > _left) || !(x < _right)) return;
        int at = 0;
        while (at < Count && _x[at] < x) at++;
        // Already a vertex, within tolerance.
        if (at < Count && Math.Abs(_x[at] - x) < BreakTolerance) return;
        if (at > 0 && Math.Abs(_x[at - 1] - x) < BreakTolerance) return;
        Reserve(Count + 1);
        for (int i = Count; i > at; i--) _x[i] = _x[i - 1];
        _x[at] = x;
        Count++;
    }

    /// <summary>
    /// Grows all three arrays together, at least doubling their size, so the shimmer arrays always
    /// match x in length and keep their contents.
    /// </summary>
    private void Reserve(int needed)
    {
        if (_x.Length >= needed) return;
        int capacity = Math.Max(needed, _x.Length * 2);
        Array.Resize(ref _x, capacity);
        Array.Resize(ref _shimmerTop, capacity);
        Array.Resize(ref _shimmerBottom, capacity);
    }
}

// Light constants and pure formulas.
internal static class VisorHudLightModel
{
    /// <summary>
    /// Strengths are clamped to [0, 2]. Glow and dimming treat 1 as the normal level and scale from
    /// it.
    /// </summary>
    internal const float MaxStrength = 2f;
    internal const float ScanPitch = 3f;
    internal const float ScanDim = 0.1f;
    internal const float ScanBand = 0.9f;
    internal const float ScanEdge = 0.3f;
    // One appearance cycle every 1.2 s.
    internal const float ScanDrift = 25f / 30f;
    internal const float ShimmerDepth = 0.12f;
    internal const float BreathDepth = 0.08f;
    internal const float BreathSeconds = 4f;
    internal const float BreathSpread = 0.25f;
    internal const float BandLift = 0.15f;
    internal const float BandHeight = 0.08f;
    internal const float BandCrossSeconds = 2.5f;
    internal const float BandPeriodSeconds = 6f;
    internal const float PulseLift = 0.08f;
    internal const float PulseSeconds = 0.4f;
    // At most ~3 Hz per key.
    internal const float PulseGap = 1f / 3f;
    internal const float TopLineScanDim = ScanDim * 2.5f;
    internal const float TopLineScanDimAtMax = TopLineScanDim * 1.5f;
    internal const float TopLineScanBand = 0.3f;
    internal const float TopLineScanEdge = 0.9f;
    internal const float GlowGain = 0.71f;
    internal const float GlowGainAtMax = 0.97f;
    internal const float GlowCap = 0.22f;
    internal const float GlowSigma = 3.5f;
    internal const int GlowEndSigmas = 3;
    internal const float TextCoverage = 0.19f;
    private const double GoldenShare = 0.6180339887498949;
    private const double Tau = 2.0 * Math.PI;

    /// <summary>
    /// NaN, zero and negative strengths give 0, and anything above 2 gives 2.
    /// </summary>
    internal static float ClampStrength(float strength)
    {
        if (!(strength > 0f)) return 0f;
        return strength > MaxStrength ? MaxStrength : strength;
    }

    internal static bool Enabled(float strength) => ClampStrength(strength) > 0f;

    // Fraction of the current scan cycle.
    internal static float ScanPhase(float seconds)
        => (float)(seconds * (double)ScanDrift -
            Math.Floor(seconds * (double)ScanDrift));

    // Three drifting sinusoids. Zero strength skips the trigonometry.
    internal static float Shimmer(float u, float v, float seconds, float strength)
    {
        float level = ClampStrength(strength);
        if (level == 0f) return 1f;
        // The weights 0.45, 0.35 and 0.2 sum to 1, so noise stays in [-1, 1] and the result in [1
        // - 0.12 * level, 1]. At strength 2 that range is [0.76, 1].
        double noise = 0.45 * Math.Sin(
            Tau * (1.3 * u + 0.6 * v + 0.17 * seconds)) +
            0.35 * Math.Sin(Tau * (-0.8 * u + 1.5 * v + 0.26 * seconds) + 1.9) +
            0.2 * Math.Sin(Tau * (2.2 * u - 0.9 * v + 0.37 * seconds) + 4.3);
        return (float)(1.0 -
            ShimmerDepth * level * (0.5 + 0.5 * noise));
    }

    // Quadratic fade from the full lift; zero at and after the duration.
    internal static float Pulse(float sinceStart, float strength)
    {
        // Negative or NaN elapsed time gives 0. For example, 0.2 s in gives b = 0.5, so the lift
        // is 0.08 * level * 0.25.
        if (!(sinceStart >= 0f) || sinceStart >= PulseSeconds) return 0f;
        double b = 1.0 - sinceStart / (double)PulseSeconds;
        return (float)(PulseLift * ClampStrength(strength) * b * b);
    }

    /// <summary>
    /// A cosine dip with a 4 s period, whose phase is in cycles, so 0.25 offsets it by one second.
    /// The result spans [1 - 0.16 * level, 1] and is 1 whenever theta is a whole number.
    /// </summary>
    internal static float Breath(float seconds, float phase, float strength)
    {
        float level = ClampStrength(strength);
        if (level == 0f) return 1f;
        double theta = seconds / (double)BreathSeconds + phase;
        return (float)(1.0 - BreathDepth * level *
            (1.0 - Math.Cos(Tau * theta)));
    }

    // Golden-ratio spread of slot phases over the breath spread.
    internal static float BreathPhase(int slot)
    {
        // Slot 1 gives about 0.155 and slot 2 gives frac(1.236) * 0.25, about 0.059, so
        // neighbouring slots breathe out of step. Negative slots use 0.
        double share = (slot < 0 ? 0 : slot) * GoldenShare;
        return (float)(BreathSpread *
            (share - Math.Floor(share)));
    }

    // The band sweeps from just above the top to just below the bottom in
    // the first BandCrossSeconds of each period; NaN for the rest.
    internal static float BandCentre(float seconds)
    {
        // For example, 14 s is 2 s into a 6 s period, which gives -0.04 + 1.08 * 2 / 2.5 = 0.824
        // of the frame height.
        double phase = seconds -
            Math.Floor(seconds / (double)BandPeriodSeconds) * BandPeriodSeconds;
        if (!(phase < BandCrossSeconds)) return float.NaN;
        const double half = BandHeight / 2d;
        return (float)(-half +
            (1.0 + 2.0 * half) * phase / BandCrossSeconds);
    }

    // Raised-cosine falloff over ±BandHeight / 2 of the centre.
    internal static float Band(float v, float centre, float strength)
    {
        float offset = v - centre;
        // The ±0.04 cutoff is BandHeight / 2, where the cosine term reaches zero. A NaN offset
        // also returns 0, and an offset of 0 gives the full 0.15 * level.
        if (!(offset > -0.04f && offset < 0.04f)) return 0f;
        return (float)(BandLift * ClampStrength(strength) * 0.5 *
            (1.0 + Math.Cos(Tau * offset / BandHeight)));
    }

    internal static bool BandOver(float centre, float top, float bottom)
    {
        const float halfHeight = BandHeight / 2f;
        // A NaN centre fails both comparisons, so no band is reported between sweeps.
        return centre + halfHeight > top &&
            centre - halfHeight < bottom;
    }

    /// <summary>
    /// Combines the two lifts multiplicatively. For example, band 0.15 and pulse 0.08 give 1.15 *
    /// 1.08 - 1 = 0.242.
    /// </summary>
    internal static float Lifted(float band, float lift)
        => (1f + band) * (1f + lift) - 1f;

    // Resting brightness factor from scan, average shimmer and breath.
    // No band or pulse term.
    internal static float RestFactor(float strength)
    {
        // At strength 1 this is 0.96 * 0.94 * 0.92, about 0.830, using the mean shimmer and the
        // mean breath term.
        float level = ClampStrength(strength);
        float scanFactor = ScanDim * level *
            1.2f / ScanPitch;
        return (1f - scanFactor) * (1f - ShimmerDepth * level * 0.5f) *
            (1f - BreathDepth * level);
    }

    // 0.71 at normal strength, rising linearly to 0.97 at the maximum.
    internal static float GlowGainAt(float strength)
    {
        // For example, strength 1.5 gives 0.71 + 0.26 * 0.5 = 0.84.
        float overdrive = ClampStrength(strength);
        if (overdrive <= 1f) return GlowGain * overdrive;
        return GlowGain + (GlowGainAtMax - GlowGain) *
            (overdrive - 1f) / (MaxStrength - 1f);
    }

    // Top-line scan dimming as seen by glow washes.
    internal static float GlowScan(float strength)
        => 1f - VisorHudScanLook.TopLine.Dimming(strength) *
            1.2f / ScanPitch;

    /// <summary>
    /// Normalised to 1 at strength 1, where gain 0.71 and scan 0.9 cancel the divisor. Zero
    /// strength gives 0.
    /// </summary>
    internal static float GlowFactor(float strength)
        => GlowGainAt(strength) * GlowScan(strength) /
            (GlowGain * GlowScan(1f));

    /// <summary>
    /// At strength 1 this is 0.22 * 0.9 = 0.198.
    /// </summary>
    internal static float GlowCapAt(float strength)
        => GlowCap * GlowScan(strength);
}

// Rate limit for pulses: at most one start per PulseGap.
internal struct VisorHudPulseGate
{
    private bool _started;
    private float _last;

    /// <summary>
    /// NaN time is refused. The first start always passes, and later ones need a third of a second
    /// since the last accepted start. Refusals keep the old time, so after a start at 1.0, 1.2
    /// fails and 1.34 passes.
    /// </summary>
    internal bool TryStart(float now)
    {
        if (float.IsNaN(now) ||
            _started && now - _last < VisorHudLightModel.PulseGap)
            return false;
        _started = true;
        _last = now;
        return true;
    }
}

// Overlay colour math and the rule for when the light exists.
internal static class VisorHudLightPlan
{
    /// <summary>
    /// Display luminance the overlay treats as its base. A darkness of 1 gives a zero-alpha
    /// overlay.
    /// </summary>
    internal const double InkDisplayLuma = 0.8557;
    // Linear-light value of the ink luminance.
    private static readonly double InkLinear =
        SrgbCurve.Linear(InkDisplayLuma);
    /// <summary>
    /// Covers factors from 0 to 1 in steps of 1/1024. The extra entry lets interpolation read index
    /// + 1.
    /// </summary>
    private const int DimEntries = 1025;
    private static readonly float[] DimAlpha = BuildDimAlpha();

    /// <summary>
    /// True when there are members, a plane and a positive clamped strength.
    /// </summary>
    internal static bool Exists(int members, bool hasPlane, float strength)
        => members > 0 & hasPlane && VisorHudLightModel.Enabled(strength);

    private static float[] BuildDimAlpha()
    {
        float[] values = new float[DimEntries];
        for (int i = 0; i < DimEntries; i++)
            // 1 at the first entry and 0 at the last.
            values[i] = (float)(1.0 -
                SrgbCurve.Linear(InkDisplayLuma * i / 1024.0) / InkLinear);
        return values;
    }

    internal static void Overlay(float dim, float lift, out float white,
                                 out float alpha)
    {
        // dim and lift are clamped to [0, 1]. Dim 0 with lift 0 gives darkness 1 and a zero-alpha
        // black overlay, while dim 0 with lift 0.1 gives 1.1, above ink, and a white overlay.
        double darkness = (1d - Unit(dim)) * (1d + Unit(lift));
        double luminance = Math.Min(1d, InkDisplayLuma * darkness);
        if (luminance <= InkDisplayLuma)
        {
            // At or below ink luminance: a darkening overlay.
            white = 0f;
            alpha = DimmedAlpha(darkness);
            return;
        }
        // Above ink luminance: a white overlay covering the gap above ink.
        white = 1f;
        // Solves (1 - alpha) * InkLinear + alpha = Linear(luminance). Luminance is capped at 1, so
        // alpha is at most 1.
        alpha = (float)((SrgbCurve.Linear(luminance) - InkLinear) /
            (1.0 - InkLinear));
    }

    // Overlay alpha that makes a surface of the given brightness match the
    // resting light.
    internal static float SurfaceAlpha(float brightness, float strength)
    {
        // Treats the resting light as a black overlay of alpha c and the target as r in InkLinear
        // units, then solves c * a² - a + r = 0. A near-zero c falls back to a = r. NaN or
        // non-positive brightness gives 0, and 1 or more gives 1.
        if (!(brightness > 0f)) return 0f;
        if (brightness >= 1f) return 1f;
        double contribution = InkDisplayLuma *
            VisorHudLightModel.RestFactor(strength);
        double coefficient = 1d - SrgbCurve.Linear(contribution) /
            InkLinear;
        double result = SrgbCurve.Linear(contribution * brightness) / InkLinear;
        if (coefficient < 1e-9) return (float)result;
        // The quadratic's smaller nonnegative root.
        return (float)((1.0 - Math.Sqrt(Math.Max(0d,
            1.0 - 4.0 * coefficient * result))) / (2.0 * coefficient));
    }

    private static float DimmedAlpha(double factor)
    {
        // Linear interpolation between adjacent table entries; an index of
        // at most 1023 keeps index + 1 on the table.
        double scaled = factor * 1024.0;
        int index = (int)scaled;
        // A factor of 1 scales to 1024, which clamps to index 1023 with fraction 1 and yields the
        // last entry exactly.
        if (index > 1023) index = 1023;
        float fraction = (float)(scaled - index);
        return DimAlpha[index] +
            (DimAlpha[index + 1] - DimAlpha[index]) * fraction;
    }

    internal static void Vertex(float dimming, float scanWeight, float shimmer,
                                float lift, out byte white, out byte alpha)
    {
        // Scan dimming removes dimming * scanWeight, and shimmer scales what remains. For example,
        // dimming 0.1, weight 1 and shimmer 0.94 give dim 1 - 0.9 * 0.94 = 0.154.
        Overlay(1f - (1f - dimming * scanWeight) * shimmer, lift,
            out float w, out float a);
        // Round to the nearest byte.
        white = (byte)(Unit(w) * 255f + 0.5f);
        alpha = (byte)(Unit(a) * 255f + 0.5f);
    }

    // 1 inside [low, high], falling linearly to 0 over ramp outside it.
    internal static float Inside(float value, float low, float high,
                                 float ramp)
    {
        // For example, with low 10, high 20 and ramp 4, value 22 gives 0.5 and value 25 gives 0.
        float extent = value < low ? low - value
            : value > high ? value - high : 0f;
        if (extent <= 0f) return 1f;
        return extent >= ramp ? 0f : 1f - extent / ramp;
    }

    /// <summary>
    /// Clamps to [0, 1] and maps NaN to 0.
    /// </summary>
    private static float Unit(float value) => !(value > 0f) ? 0f : value > 1f ? 1f : value;
}

// One pulse channel: the element it lights and when it started.
internal struct VisorHudPulseChannel
{
    /// <summary>
    /// False in a default channel, so it neither runs nor lifts.
    /// </summary>
    private bool _started;

    internal int Element { get; private set; }
    internal float Start { get; private set; }

    internal bool TryStart(int element, ref VisorHudPulseGate gate, float now)
    {
        // The caller's gate decides. A refusal leaves the current pulse untouched.
        if (!gate.TryStart(now)) return false;
        _started = true;
        Element = element;
        Start = now;
        return true;
    }

    /// <summary>
    /// True for the first 0.4 s after Start. A start time in the future counts as not running.
    /// </summary>
    internal bool Running(float now)
        => _started && now - Start >= 0f &&
            now - Start < VisorHudLightModel.PulseSeconds;

    internal float Lift(int element, float now, float strength)
    {
        // Lift is zero unless the channel has started and the element matches the one it lights.
        if (!_started || element != Element) return 0f;
        return VisorHudLightModel.Pulse(now - Start, strength);
    }
}

// Scan dimming parameters for one region.
internal readonly struct VisorHudScanLook
{
    internal VisorHudScanLook(float dim, float band, float edge, float dimAtMax)
    {
        Dim = dim;
        Band = band;
        Edge = edge;
        DimAtMax = dimAtMax;
    }

    /// <summary>
    /// DimAtMax is twice Dim, so Default dimming grows linearly all the way to strength 2.
    /// </summary>
    internal static VisorHudScanLook Default => new VisorHudScanLook(
        VisorHudLightModel.ScanDim,
        VisorHudLightModel.ScanBand,
        VisorHudLightModel.ScanEdge,
        VisorHudLightModel.ScanDim * 2f);
    internal static VisorHudScanLook TopLine => new VisorHudScanLook(
        VisorHudLightModel.TopLineScanDim,
        VisorHudLightModel.TopLineScanBand,
        VisorHudLightModel.TopLineScanEdge,
        VisorHudLightModel.TopLineScanDimAtMax);

    internal float Dim { get; }
    internal float Band { get; }
    internal float Edge { get; }
    internal float DimAtMax { get; }

    /// <summary>
    /// Up to strength 1, dimming is Dim * level. Above that, the extra term bends it to reach
    /// DimAtMax at strength 2. For TopLine that means 0.25 at strength 1, 0.3125 at 1.5 and 0.375
    /// at 2.
    /// </summary>
    internal float Dimming(float strength)
    {
        float level = VisorHudLightModel.ClampStrength(strength);
        float scaled = Dim * level;
        return level <= 1f
            ? scaled
            : scaled + (DimAtMax - Dim * 2f) * (level - 1f) /
                (VisorHudLightModel.MaxStrength - 1f);
    }

    /// <summary>
    /// Exact float equality, so any difference makes UseLook rebuild the grid.
    /// </summary>
    internal bool Same(VisorHudScanLook other)
        => Dim == other.Dim && Band == other.Band &&
            Edge == other.Edge && DimAtMax == other.DimAtMax;
}
