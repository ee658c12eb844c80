using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive;

/// The only off-mesh writer in the feature, and the only one that knows where material lives. Everything beneath <see
/// cref="_root"/> keeps its number: the laws done value and range, highlights, animations, container layouts, the submit
/// model. A mask on a maskable graphic carries two effects – <see cref="CanvasRenderer.EnableRectClipping"/> and
/// culling – and both are turned off while the menu is bent. <see cref="IVisorMenuBendHost.ReadMap"/> raises none of
/// these flags, so every frame is idempotent.
internal sealed class VisorMenuBend : IVisorMenuBendHost, IVisorMenuBendSettleHost
{
    private static readonly Vector3[] Corners = new Vector3[4];
    private readonly List<RectMask2D> _masks = new List<RectMask2D>();
    private readonly List<Rect> _maskRects = new List<Rect>();

    private bool _boundStale = true;

    // The current clip rects in pixels, read while chaining a piece.
    private static Rect[] _clipRects = new Rect[8];
    private static readonly Func<float, bool> Gate = VisorMenuBendGate.Allows;
    private static readonly List<RectMask2D> Masks = new List<RectMask2D>();
    private static readonly List<GraphicRaycaster> Raycasters = new List<GraphicRaycaster>();
    private static readonly List<ScrollRect> ScrollViews = new List<ScrollRect>();
    private static readonly List<Scrollbar> Scrollbars = new List<Scrollbar>();
    /// <summary>
    /// Cull with this rect and a valid flag leaves a renderer unculled as long as the canvas lies
    /// within 1e7 pixels of the origin.
    /// </summary>
    private static readonly Rect Everywhere = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);

    // The enabled masks above a piece being restored, collected before they are taken off.
    private static readonly List<RectMask2D> Above = new List<RectMask2D>(4);

    // Every mesh stand-in on the graphic, the removed ones included; only one that is not removed is reused.
    private static readonly List<VisorMenuBendMesh> Effects = new List<VisorMenuBendMesh>(2);
    private readonly Element _element;

    // Disabled masks kept disabled, without which an off-mesh reversal would raise them while they sit enabled-
    // inactive and no later pass would turn them off.
    private readonly List<RectMask2D> _ledger = new List<RectMask2D>();
    private readonly List<VisorMenuBendRecord> _pending = new List<VisorMenuBendRecord>();

    // The id -> piece map.
    private readonly VisorMenuBendSettle _settle = new VisorMenuBendSettle();
    private readonly Canvas.WillRenderCanvases _deferredRestore;

    // The central panel, or null before one exists.
    private readonly RectTransform _panel;
    private readonly RectTransform _root;

    private readonly Canvas _canvas;
    private readonly VisorMenuBendCut _cut = new VisorMenuBendCut();

    // Mask rects cached for the current pass may be read only while this is set.
    private bool _masksFresh;

    private readonly Transform _overlay;

    private bool _placeMoved;
    private readonly VisorMenuBendLife _life;
    private IList<Graphic> _graphics;
    private GraphicRaycaster _stock;
    private VisorMenuBendRaycaster _caster;
    private bool _deferredSubscribed;

    // The confirmed reading and the frame it rests on.
    private bool _probed;
    private float _probeX;
    private float _probeY;
    private float _probeGainX;
    private float _probeGainY;
    private bool _hasDrawn;
    private VisorMenuBendMap _drawn;
    private Matrix4x4 _rootToPx;
    private Rect _rootRect;
    private float _scale;
    private Rect _bound;

    internal VisorMenuBend(RectTransform root, Canvas canvas, RectTransform panel)
    {
        _root = root;
        _canvas = canvas;
        _panel = panel;
        // Without an Overlay child nothing is exempt.
        _overlay = root.Find("Overlay");
        _life = new VisorMenuBendLife(this, VisorMenuBendLatch.Shared, root.GetInstanceID(), Gate);
        _element = new Element(this);
        // Held once, so the same delegate instance can be removed from willRenderCanvases.
        _deferredRestore = RunDeferredRestore;
    }

    internal VisorMenuBendLife Life => _life;

    internal bool Bent => _life.Bent;

    internal Canvas Canvas => _canvas;

    /// Probe reader, on the main thread. How the gain below is decided is written at <see cref="VisorMenuBendMap"/>.
    internal void Probed(bool available, float centreX, float centreY, float gainX, float gainY)
    {
        _probed = available;
        _probeX = centreX;
        _probeY = centreY;
        _probeGainX = gainX;
        _probeGainY = gainY;
    }

    /// A screen point routed back through the drawn map's native resolve – the resolve the action state steps with.
    internal Vector2 Unbend(Vector2 screen) => _drawn.Unbend(screen);

    internal VisorMenuBendMap Drawn => _drawn;

    /// Root-local to native pixels as of the last tick.
    internal Matrix4x4 ToPx(Transform transform) => _rootToPx * transform.localToWorldMatrix;

    /// A piece changed its own bent output; every screen bound is stale.
    internal void Drew() => _boundStale = true;

    /// The clip a piece's renderer holds right now, chained from current masks. It consumes the same flags the stock
    /// pass uses, so the renderer's record of an off-mesh piece stays what stock would have written.
    internal VisorMenuClip ClipNow(VisorMenuBendRecord record)
    {
        Matrix4x4 map = ReadRootToPx(out var rootRect, out var scale);
        var count = 0;
        if (record.Maskable != null && record.Maskable.maskable)
        {
            for (var parent = record.Transform.parent; parent != null && parent != _root; parent = parent.parent)
            {
                // A mask this class turned off still sits in the ledger and still clips the bent
                // piece, so it counts as if enabled.
                if (parent.TryGetComponent(out RectMask2D mask) && (mask.enabled || _ledger.Contains(mask)))
                {
                    FitClipRects(count + 1);
                    _clipRects[count++] = MaskRect(mask, map, scale);
                }
            }
        }

        return VisorMenuClip.Chain(_clipRects, count, rootRect);
    }

    VisorMenuBendMapKind IVisorMenuBendHost.ReadMap()
    {
        using var mark = VisorMenuBendMarkers.Map.Auto();
        var kind = VisorMenuBendMap.Classify(_probed, _probeX, _probeY, _probeGainX, _probeGainY, out var map);
        if (kind != VisorMenuBendMapKind.Good)
        {
            return kind;
        }

        if (_root == null || _canvas == null)
        {
            return VisorMenuBendMapKind.Unavailable;
        }

        var rootToPx = ReadRootToPx(out var rootRect, out var scale);
        // Only a changed map, root matrix or root rect starts a new map version and drops the
        // bound; an identical reading leaves every cache as it was.
        if (!_hasDrawn || !map.SameAs(in _drawn) || rootToPx != _rootToPx || rootRect != _rootRect)
        {
            _hasDrawn = true;
            _drawn = map;
            _rootToPx = rootToPx;
            _rootRect = rootRect;
            _scale = scale;
            _settle.NewMap();
            _boundStale = true;
        }

        return kind;
    }

    /// Root-local to native pixels and the canvas's own rect in the same space, for one tick.
    private Matrix4x4 ReadRootToPx(out Rect rootRect, out float scale)
    {
        // World to root local, shifted so the rect's min corner is the origin, then scaled to
        // pixels. Example: xMin -960, width 1920, scale 0.5 maps local -960 to 0 and local 960 to
        // 960, with a 960-pixel-wide root rect.
        var rect = _root.rect;
        scale = _canvas.scaleFactor;
        rootRect = new Rect(0f, 0f, rect.width * scale, rect.height * scale);
        return Matrix4x4.Scale(new Vector3(scale, scale, 1f)) *
               Matrix4x4.Translate(new Vector3(-rect.xMin, -rect.yMin, 0f)) * _root.worldToLocalMatrix;
    }

    private void Chain(VisorMenuBendRecord record)
    {
        // Cleared first, so a re-chain never appends to the old chain.
        record.ClearMasks();
        if (record.Maskable != null && record.Maskable.maskable)
        {
            for (var parent = record.Transform.parent; parent != null && parent != _root; parent = parent.parent)
            {
                if (!parent.TryGetComponent(out RectMask2D mask))
                {
                    continue;
                }

                if (mask.enabled || _ledger.Contains(mask))
                {
                    record.AddMask(mask);
                    Know(mask);
                }
            }
        }

        // False whenever there is no panel.
        record.UnderPanel = _panel != null && record.Transform.IsChildOf(_panel);
        record.ChainStale = false;
    }

    internal VisorMenuClip ClipOf(VisorMenuBendRecord record)
    {
        // A destroyed mask forces a rebuild of the chain instead of stopping the piece.
        if (!record.ChainStale)
        {
            for (var i = 0; i < record.MaskCount; i++)
            {
                if (record.Mask(i) == null)
                {
                    record.ChainStale = true;
                    break;
                }
            }
        }

        if (record.ChainStale)
        {
            Chain(record);
        }

        var count = record.MaskCount;
        // With no masks the clip is None and no rect is read.
        if (count == 0)
        {
            return VisorMenuClip.None;
        }

        FitClipRects(count);
        for (var i = 0; i < count; i++)
        {
            _clipRects[i] = KnownMaskRect(record.Mask(i));
        }

        return VisorMenuClip.Chain(_clipRects, count, _rootRect);
    }

    private void Know(RectMask2D mask)
    {
        for (var i = 0; i < _masks.Count; i++)
        {
            // ReferenceEquals ignores Unity's null overload, so a destroyed mask still matches its
            // own entry.
            if (ReferenceEquals(_masks[i], mask))
            {
                return;
            }
        }

        _masks.Add(mask);
        // Measured with the matrix of the last tick, matching the rects AdvanceClipEpoch
        // refreshes.
        _maskRects.Add(MaskRect(mask, _rootToPx, _scale));
    }

    private Rect KnownMaskRect(RectMask2D mask)
    {
        // The cache is current only during Movers' chaining.
        if (_masksFresh)
        {
            for (var i = 0; i < _masks.Count; i++)
            {
                if (ReferenceEquals(_masks[i], mask))
                {
                    return _maskRects[i];
                }
            }
        }

        return MaskRect(mask, _rootToPx, _scale);
    }

    private void AdvanceClipEpoch()
    {
        var changed = false;
        // Backwards so RemoveAt keeps the unvisited indices; _masks and _maskRects always stay
        // parallel.
        for (var i = _masks.Count - 1; i >= 0; i--)
        {
            var mask = _masks[i];
            if (mask == null)
            {
                _masks.RemoveAt(i);
                _maskRects.RemoveAt(i);
                changed = true;
                continue;
            }

            var rect = MaskRect(mask, _rootToPx, _scale);
            if (rect != _maskRects[i])
            {
                _maskRects[i] = rect;
                changed = true;
            }
        }

        // Only a destroyed or moved mask starts a new clip epoch.
        if (!changed)
        {
            return;
        }

        _settle.NewClipEpoch();
        _boundStale = true;
    }

    /// <summary>
    /// Corners[0] and Corners[2] are the bottom-left and top-right world corners.
    /// </summary>
    private static Rect MaskRect(RectMask2D mask, Matrix4x4 rootToPx, float scale)
    {
        mask.rectTransform.GetWorldCorners(Corners);
        var a = rootToPx.MultiplyPoint3x4(Corners[0]);
        var c = rootToPx.MultiplyPoint3x4(Corners[2]);
        var padding = mask.padding;
        // Padding is left, bottom, right, top in canvas units, pulled inward in pixels: padding.x
        // 10 at scale 1.5 moves the left edge 15 pixels right.
        return Rect.MinMaxRect(a.x + padding.x * scale, a.y + padding.y * scale, c.x - padding.z * scale,
            c.y - padding.w * scale);
    }

    private static void FitClipRects(int count)
    {
        if (_clipRects.Length < count)
        {
            // At least doubles: a length of 8 asked for 9 becomes 16.
            Array.Resize(ref _clipRects, Math.Max(count, _clipRects.Length * 2));
        }
    }

    /// <summary>
    /// Exact float comparison: any change in the clip counts as moved.
    /// </summary>
    private static bool SameClip(in VisorMenuClip a, in VisorMenuClip b) =>
        a.Kind == b.Kind && a.XMin == b.XMin && a.YMin == b.YMin && a.XMax == b.XMax && a.YMax == b.YMax;

    internal void Raycast(VisorMenuBendRaycaster caster, PointerEventData eventData,
        List<RaycastResult> results)
    {
        using var raycast = VisorMenuBendMarkers.Raycast.Auto();
        var scopes = _life.Scopes;
        scopes.EnterRaycast();

        // Entries before this index come from other raycasters; only the ones added here are
        // filtered.
        var count = results.Count;
        var position = eventData.position;
        try
        {
            var hit = VisorMenuBendPoint.Decide(position, in _drawn, Bound());

            // The data's position is the screen value for every raycaster base that computes a ray.
            eventData.position = hit.Cast;
            try
            {
                caster.StockRaycast(eventData, results);
            }
            finally
            {
                eventData.position = position;
            }

            // Backwards over the new entries only, so RemoveAt never shifts one not yet visited.
            for (var i = results.Count - 1; i >= count; i--)
            {
                var result = results[i];
                var owner = result.gameObject;
                // Hits from other modules, on destroyed objects, or without a Graphic are left as
                // they are.
                if (!ReferenceEquals(result.module, caster) || owner == null ||
                    !owner.TryGetComponent(out Graphic graphic))
                {
                    continue;
                }

                bool underPanel;
                VisorMenuClip clip;
                // A graphic not yet adopted has no bent clip, and its panel membership is read
                // live.
                if (_settle.TryGet(graphic.GetInstanceID(), out var found))
                {
                    var record = (VisorMenuBendRecord)found;
                    underPanel = record.UnderPanel;
                    clip = record.BentClip;
                }
                else
                {
                    underPanel = _panel != null && graphic.transform.IsChildOf(_panel);
                    clip = VisorMenuClip.None;
                }

                if (!hit.Keeps(underPanel, in clip))
                {
                    results.RemoveAt(i);
                }
            }
        }
        catch (Exception exception)
        {
            // On failure, whatever this caster added is dropped and the stock answer is given at
            // the original position, so the pointer keeps working while the life faults.
            _life.Fault($"raycast: {exception.Message}");
            _life.BeforeStockAnswer();
            results.RemoveRange(count, results.Count - count);
            caster.StockRaycast(eventData, results);
        }
        finally
        {
            scopes.ExitRaycast();
        }
    }

    private Rect Bound()
    {
        // Stays cached until a new map, a new clip epoch, an adoption, a mover, a redraw or an
        // unhook marks it stale.
        if (!_boundStale)
        {
            return _bound;
        }

        _boundStale = false;
        if (_panel == null)
        {
            // With no panel the bound is an empty default rect.
            return _bound = default;
        }

        // Starts from the panel's own extent and grows by every raycastable graphic under it, each
        // cut to its bent clip.
        var bound = PxBounds(_panel);
        var graphics = GraphicRegistry.GetRaycastableGraphicsForCanvas(_canvas);
        for (var i = 0; i < graphics.Count; i++)
        {
            var graphic = graphics[i];
            VisorMenuClip clip;
            if (_settle.TryGet(graphic.GetInstanceID(), out var found))
            {
                var record = (VisorMenuBendRecord)found;
                if (!record.UnderPanel)
                {
                    continue;
                }

                clip = record.BentClip;
            }
            else if (!graphic.transform.IsChildOf(_panel))
            {
                continue;
            }
            else
            {
                clip = VisorMenuClip.None;
            }

            // A graphic with an empty clip cannot be hit and adds nothing.
            if (clip.Kind == VisorMenuClipKind.Empty)
            {
                continue;
            }

            var extent = PxBounds(graphic.rectTransform);
            if (clip.Kind == VisorMenuClipKind.Rect)
            {
                extent = Rect.MinMaxRect(Math.Max(extent.xMin, clip.XMin), Math.Max(extent.yMin, clip.YMin),
                    Math.Min(extent.xMax, clip.XMax), Math.Min(extent.yMax, clip.YMax));
                // The negated tests also reject NaN sizes.
                if (!(extent.width > 0f) || !(extent.height > 0f))
                {
                    continue;
                }
            }

            bound = VisorMenuBendPoint.Grow(bound, extent);
        }

        return _bound = bound;
    }

    private Rect PxBounds(RectTransform rect)
    {
        rect.GetWorldCorners(Corners);
        // The infinities are replaced by the first corner.
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;
        for (var i = 0; i < 4; i++)
        {
            var point = _rootToPx.MultiplyPoint3x4(Corners[i]);
            minX = Math.Min(minX, point.x);
            minY = Math.Min(minY, point.y);
            maxX = Math.Max(maxX, point.x);
            maxY = Math.Max(maxY, point.y);
        }

        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    internal void Begin() => _life.Begin();

    internal void Tick()
    {
        using var mark = VisorMenuBendMarkers.Tick.Auto();
        _life.Tick();
    }

    internal void Detach() => _life.Detach();

    int IVisorMenuBendHost.Frame => Time.frameCount;

    bool IVisorMenuBendHost.RegistryRebuilding =>
        CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics();

    float IVisorMenuBendHost.MenuScale => _panel != null ? _panel.localScale.x : 1f;

    void IVisorMenuBendHost.Log(string line) => UiPlugin.Log?.LogWarning(line);

    void IVisorMenuBendHost.RequestAttach()
    {
        _element.Inert = false;
        CanvasUpdateRegistry.TryRegisterCanvasElementForLayoutRebuild(_element);
    }

    void IVisorMenuBendHost.EnsurePatches() => VisorMenuBendPatches.Ensure();

    void IVisorMenuBendHost.SwapRaycasters()
    {
        // The stock is found once and kept across swaps; an exact type match keeps a derived
        // raycaster from being taken, and with several the last one wins.
        if (_stock == null)
        {
            _root.GetComponents(Raycasters);
            for (var i = 0; i < Raycasters.Count; i++)
            {
                if (Raycasters[i].GetType() == typeof(GraphicRaycaster))
                {
                    _stock = Raycasters[i];
                }
            }

            Raycasters.Clear();
            if (_stock == null)
            {
                // Bending needs a stock to hand back to, so without one the swap fails.
                throw new InvalidOperationException("the menu canvas has no stock GraphicRaycaster");
            }
        }

        if (_caster == null)
        {
            _caster = _root.gameObject.AddComponent<VisorMenuBendRaycaster>();
        }

        // The replacement stays off while it copies the stock blocking settings, and the stock
        // goes off before the replacement comes on, so the two never answer for the same graphics
        // at once.
        _caster.enabled = false;
        _caster.Bend = this;
        _caster.ignoreReversedGraphics = _stock.ignoreReversedGraphics;
        _caster.blockingObjects = _stock.blockingObjects;
        _caster.blockingMask = _stock.blockingMask;
        _stock.enabled = false;

        // Anything adopted between the fields existing and this switch meets the raycaster installed here.
        _caster.enabled = true;
    }

    void IVisorMenuBendHost.MasksOff()
    {
        // Every mask under the root, the enabled ones alone wired into the ledger.
        _root.GetComponentsInChildren(true, Masks);
        try
        {
            for (var i = 0; i < Masks.Count; i++)
            {
                // A mask the menu already had off stays out of the ledger, so MasksOn never turns
                // it on.
                if (Masks[i].enabled)
                {
                    LedgerOff(Masks[i]);
                }
            }
        }
        finally
        {
            Masks.Clear();
        }
    }

    void IVisorMenuBendHost.EndInteractions()
    {
        if (_root == null)
        {
            return;
        }

        // A left-button event built only to close out drags and presses.
        var quiet = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        _root.GetComponentsInChildren(true, ScrollViews);
        try
        {
            for (var i = 0; i < ScrollViews.Count; i++)
            {
                // Ends a drag in flight and drops its inertia, so no scroll keeps running across
                // the switch.
                ScrollViews[i].OnEndDrag(quiet);
                ScrollViews[i].StopMovement();
            }
        }
        finally
        {
            ScrollViews.Clear();
        }

        _root.GetComponentsInChildren(true, Scrollbars);
        try
        {
            for (var i = 0; i < Scrollbars.Count; i++)
            {
                // A handle still held at the switch would keep eating input after it.
                Scrollbars[i].OnPointerUp(quiet);
            }
        }
        finally
        {
            Scrollbars.Clear();
        }
    }

    void IVisorMenuBendHost.MasksOn()
    {
        // PerformClipping of a wired mask writes every one of its children's renderers, so first they are all enabled.
        // The reverse order would let an early one walk a chain holding a not-yet-enabled mask.
        for (var i = 0; i < _ledger.Count; i++)
        {
            if (_ledger[i] != null)
            {
                _ledger[i].enabled = true;
            }
        }

        for (var i = 0; i < _ledger.Count; i++)
        {
            // An inactive mask is enabled but not clipped; it clips when it becomes active.
            if (_ledger[i] != null && _ledger[i].isActiveAndEnabled)
            {
                // A mask turned on after its children were last clipped – the native pass is not idempotent.
                _ledger[i].PerformClipping();
            }
        }

        // Emptied only after every ledger mask is back on and clipped.
        _ledger.Clear();
    }

    void IVisorMenuBendHost.GraphicsFlat()
    {
        // Settled pieces and those queued by HooksOff are both flattened.
        for (var i = 0; i < _settle.Count; i++)
        {
            Flatten((VisorMenuBendRecord)_settle[i]);
        }

        for (var i = 0; i < _pending.Count; i++)
        {
            Flatten(_pending[i]);
        }
    }

    void IVisorMenuBendHost.TextsFlat()
    {
        for (var i = 0; i < _settle.Count; i++)
        {
            ((VisorMenuBendRecord)_settle[i]).Text?.Restore();
        }

        for (var i = 0; i < _pending.Count; i++)
        {
            _pending[i].Text?.Restore();
        }

        // Pending is emptied here, so this must run after GraphicsFlat, or bent graphics queued by
        // HooksOff would never be flattened.
        _pending.Clear();
    }

    void IVisorMenuBendHost.RaycastersBack()
    {
        if (_caster != null)
        {
            _caster.enabled = false;
        }

        if (_stock != null)
        {
            _stock.enabled = true;
        }
    }

    void IVisorMenuBendHost.HooksOff()
    {
        // An inert element reports itself destroyed and never attaches.
        _element.Inert = true;
        for (var i = 0; i < _settle.Count; i++)
        {
            var record = (VisorMenuBendRecord)_settle[i];
            record.Text?.Unhook();

            // Unbinds the mesh; the flatten that follows redraws the held geometry.
            if (record.Effect != null)
            {
                record.Effect.Unbind();
            }

            // Only bent records need their stock output back.
            if (record.Bent)
            {
                _pending.Add(record);
            }
        }

        _settle.Clear();

        // The lists keep their registry's lifetime; a new pass reads a fresh one.
        _graphics = null;
        _boundStale = true;
    }

    void IVisorMenuBendHost.ScheduleDeferredRestore()
    {
        // One subscription at a time.
        if (_deferredSubscribed)
        {
            return;
        }

        _deferredSubscribed = true;
        Canvas.willRenderCanvases += _deferredRestore;
    }

    private void RunDeferredRestore()
    {
        // Unsubscribed before the restore runs, so it runs once; the flag is reset first so the
        // restore can schedule again.
        Canvas.willRenderCanvases -= _deferredRestore;
        _deferredSubscribed = false;
        _life.RunDeferredRestore();
    }

    private static void Flatten(VisorMenuBendRecord record)
    {
        // Texts are restored in TextsFlat, and an unbent piece has nothing to undo.
        if (record.Kind != VisorMenuBendPieceKind.Graphic || !record.Bent)
        {
            return;
        }

        // The record flattens even when its graphic is already destroyed.
        record.Flat();
        if (record.Graphic == null)
        {
            return;
        }

        record.Graphic.SetVerticesDirty();
        // Rebuilt at once instead of on the next canvas update.
        record.Graphic.Rebuild(CanvasUpdate.PreRender);
    }

    private void LedgerOff(RectMask2D mask)
    {
        // The ledger holds each mask once, however often it is turned off.
        if (!_ledger.Contains(mask))
        {
            _ledger.Add(mask);
        }

        mask.enabled = false;
    }

    internal void PlaceMoved()
    {
        _placeMoved = true;
    }

    internal VisorMenuBendCut Cutter => _cut;

    internal VisorMenuBendScopes Scopes => _life.Scopes;

    internal void Fault(string reason) => _life.Fault(reason);

    internal void BeforeStockAnswer() => _life.BeforeStockAnswer();

    internal int PieceCount => _settle.Count;

    internal VisorMenuBendRecord PieceAt(int index) => (VisorMenuBendRecord)_settle[index];

    internal int MapVersion => _settle.MapVersion;

    /// The piece's matrix to native pixels, with the root matrix read live rather than taken from the last tick.
    internal Matrix4x4 MatrixNow(VisorMenuBendRecord record)
    {
        // Read live rather than from the last tick.
        Matrix4x4 map = ReadRootToPx(out _, out _);
        return map * record.Transform.localToWorldMatrix;
    }

    void IVisorMenuBendHost.Adopt()
    {
        int adopted;
        using (VisorMenuBendMarkers.Identity.Auto()) adopted = _settle.Identity(this);
        using (VisorMenuBendMarkers.Active.Auto()) _settle.Activity(this);
        // The bound only goes stale when something new was adopted.
        if (adopted > 0)
        {
            _boundStale = true;
        }
    }

    void IVisorMenuBendHost.Movers()
    {
        using var mark = VisorMenuBendMarkers.Movers.Auto();
        AdvanceClipEpoch();
        // A place move forces one full comparison, then is consumed.
        _settle.ForceCompare = _placeMoved;
        _placeMoved = false;
        // Set only inside the try, so a throw in Movers cannot leave the cache readable.
        _masksFresh = true;
        try
        {
            if (_settle.Movers(this) > 0)
            {
                _boundStale = true;
            }
        }
        finally
        {
            _masksFresh = false;
        }
    }

    bool IVisorMenuBendHost.NativeClean()
    {
        using var native = VisorMenuBendMarkers.Native.Auto();
        // With pieces settled the check goes through them; otherwise every graphic on the canvas
        // is swept.
        if (_settle.Count > 0)
        {
            return _settle.Native(this);
        }

        var graphics = GraphicRegistry.GetGraphicsForCanvas(_canvas);
        var clean = true;
        for (var i = 0; i < graphics.Count; i++)
        {
            var graphic = graphics[i];
            // The overlay, graphics that are not maskable and renderers with nothing set are
            // passed over.
            if (graphic is not MaskableGraphic maskable || graphic.transform == _overlay ||
                !NativeSet(graphic.canvasRenderer))
            {
                continue;
            }

            FixNative(maskable);

            // Still set after the fix means the canvas is not clean this time.
            if (NativeSet(graphic.canvasRenderer))
            {
                clean = false;
            }
        }

        return clean;
    }

    int IVisorMenuBendSettleHost.ListGraphics()
    {
        // The list belongs to the registry and is read only for this pass.
        _graphics = GraphicRegistry.GetGraphicsForCanvas(_canvas);
        return _graphics.Count;
    }

    bool IVisorMenuBendSettleHost.IsAt(int index, VisorMenuBendPiece piece) =>
        ReferenceEquals(_graphics[index], ((VisorMenuBendRecord)piece).Graphic);

    int IVisorMenuBendSettleHost.IdAt(int index) => _graphics[index].GetInstanceID();

    VisorMenuBendPiece IVisorMenuBendSettleHost.Adopt(int index)
    {
        using var mark = VisorMenuBendMarkers.Adopt.Auto();
        return Adopt(_graphics[index]);
    }

    bool IVisorMenuBendSettleHost.Destroyed(VisorMenuBendPiece piece) =>
        ((VisorMenuBendRecord)piece).Graphic == null;

    bool IVisorMenuBendSettleHost.ActiveAndEnabled(VisorMenuBendPiece piece) =>
        ((VisorMenuBendRecord)piece).Graphic.isActiveAndEnabled;

    bool IVisorMenuBendSettleHost.HasMoved(VisorMenuBendPiece piece) =>
        ((VisorMenuBendRecord)piece).Renderer.hasMoved;

    bool IVisorMenuBendSettleHost.MatrixMoved(VisorMenuBendPiece piece)
    {
        var record = (VisorMenuBendRecord)piece;
        return ToPx(record.Transform) != record.BentMatrix;
    }

    bool IVisorMenuBendSettleHost.ClipMoved(VisorMenuBendPiece piece)
    {
        var record = (VisorMenuBendRecord)piece;
        var clip = ClipOf(record);
        return !SameClip(in clip, record.BentClip);
    }

    void IVisorMenuBendSettleHost.Remesh(VisorMenuBendPiece piece)
    {
        var record = (VisorMenuBendRecord)piece;

        // Text: the record's own flats are the card base vertices – a drifted one must not be read back as the draw
        // base and stay baked into the composition. Every other piece: its marks off the held copy, as ever.
        if (record.Text != null)
        {
            record.Text.Rebend();
            return;
        }

        record.Graphic.SetVerticesDirty();
        record.Graphic.Rebuild(CanvasUpdate.PreRender);
    }

    bool IVisorMenuBendSettleHost.NativeSet(VisorMenuBendPiece piece)
    {
        var record = (VisorMenuBendRecord)piece;
        // A graphic that is not maskable never counts as natively set.
        return record.Maskable != null && NativeSet(record.Renderer);
    }

    void IVisorMenuBendSettleHost.NativeFix(VisorMenuBendPiece piece) => FixNative(((VisorMenuBendRecord)piece).Maskable);

    bool IVisorMenuBendSettleHost.Bending => _life.Bent;

    private VisorMenuBendRecord Adopt(Graphic graphic)
    {
        var id = graphic.GetInstanceID();

        // The overlay is exempt: it is neither bent nor re-based.
        if (graphic.transform == _overlay)
        {
            return new VisorMenuBendRecord(id, VisorMenuBendPieceKind.Exempt, graphic);
        }

        var kind = graphic is TMP_SubMeshUI
            ? VisorMenuBendPieceKind.SubMesh
            : graphic is TMP_Text
                ? VisorMenuBendPieceKind.Text
                : VisorMenuBendPieceKind.Graphic;
        var record = new VisorMenuBendRecord(id, kind, graphic);

        // An adopted piece must carry no native clip or cull.
        if (record.Maskable != null && NativeSet(record.Renderer))
        {
            FixNative(record.Maskable);
            if (NativeSet(record.Renderer))
            {
                throw new InvalidOperationException("native clip or cull still set on a new piece");
            }
        }

        Chain(record);
        if (kind == VisorMenuBendPieceKind.Text)
        {
            record.Text = new VisorMenuBendText(this, record, (TMP_Text)graphic);
        }
        else if (kind == VisorMenuBendPieceKind.Graphic)
        {
            record.Effect = EffectOn(graphic, record);
        }

        return record;
    }

    /// The mesh stand-in an off-mesh draw comes out of. A live one is reused; a removed one stays removed and a new
    /// one is added.
    private VisorMenuBendMesh EffectOn(Graphic graphic, VisorMenuBendRecord record)
    {
        VisorMenuBendMesh mesh = null;
        graphic.GetComponents(Effects);
        for (var i = 0; i < Effects.Count && mesh == null; i++)
        {
            if (!Effects[i].Removed)
            {
                mesh = Effects[i];
            }
        }

        Effects.Clear();
        if (mesh == null)
        {
            mesh = graphic.gameObject.AddComponent<VisorMenuBendMesh>();
        }

        mesh.Bind(this, record);
        return mesh;
    }

    private static bool NativeSet(CanvasRenderer renderer) => renderer.cull || renderer.hasRectClipping;

    /// The stock restoration, with the enabled masks above the graphic taken off first and kept in the ledger.
    private void FixNative(MaskableGraphic graphic)
    {
        // Masks up to but not including the root.
        for (var parent = graphic.transform.parent; parent != null && parent != _root; parent = parent.parent)
        {
            if (parent.TryGetComponent(out RectMask2D mask) && mask.enabled)
            {
                Above.Add(mask);
            }
        }

        var above = Above.Count;
        try
        {
            for (var i = above - 1; i >= 0; i--)
            {
                LedgerOff(Above[i]);
            }
        }
        finally
        {
            Above.Clear();
        }

        // Only when nothing above was turned off does the graphic recompute its clipping here.
        if (above == 0)
        {
            graphic.RecalculateClipping();
        }

        // A graphic carrying its own disabled mask has rect clipping cleared and is culled against
        // Everywhere, which leaves it unculled.
        if (graphic.TryGetComponent(out RectMask2D selfOwn) && !selfOwn.enabled)
        {
            ((Graphic)graphic).canvasRenderer.DisableRectClipping();
            graphic.Cull(Everywhere, true);
        }
    }

    /// Attaches the life on the first post-layout pass after an attach is requested.
    private sealed class Element : ICanvasElement
    {
        private readonly VisorMenuBend _bend;
        internal bool Inert = true;

        internal Element(VisorMenuBend bend) => _bend = bend;

        public Transform transform => _bend._root;

        public void Rebuild(CanvasUpdate executing)
        {
            // Acts only in the post-layout pass, and once per attach request.
            if (executing != CanvasUpdate.PostLayout || Inert)
            {
                return;
            }

            // Made inert before attaching, so a throw in Attach does not attach again.
            Inert = true;
            _bend._life.Attach();
        }

        public void LayoutComplete()
        {
        }

        public void GraphicUpdateComplete()
        {
        }

        /// <summary>
        /// Inert or rootless, the element reports destroyed to the update registry.
        /// </summary>
        public bool IsDestroyed() => Inert || _bend._root == null;
    }
}
