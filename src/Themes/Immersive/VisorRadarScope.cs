using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The radar, drawn into the eyepieces, easing in rather than being switched
/// on.
///
/// The radar screen's core picture is shown again on the visor plane, and the
/// marker layers beside it are read for positions only. The ring, the sweep
/// and the contacts are drawn here in hairline ink.
///
/// The radar is one surface for HUD Flicker and one member of the visor HUD
/// light.
/// </summary>
internal sealed class VisorRadarScope : IVisorHudLightMember, IVisorHudLightOwner,
    IHudFlickerMember {
    internal static readonly VisorRadarScope Live = new VisorRadarScope();

    private const int RingPoints = 96;

    // One sine and one cosine per ring point, tabled once instead of paid per
    // vertex.
    private static readonly float[] Cos;
    private static readonly float[] Sin;

    static VisorRadarScope() {
        Cos = new float[RingPoints];
        Sin = new float[RingPoints];

        for (int i = 0; i < RingPoints; i++) {
            // The quarter-turn offset gives index 0 cosine 0 and sine -1, so the ring starts on
            // the vertical axis. Ring's partial end point uses the same offset.
            double angle = (2.0 * Math.PI * i / RingPoints) - Math.PI / 2.0;
            Cos[i] = (float)Math.Cos(angle);
            Sin[i] = (float)Math.Sin(angle);
        }
    }

    private readonly VisorRadarTimeline _timeline = new VisorRadarTimeline();
    private readonly VisorRadarPicture _picture = new VisorRadarPicture();
    private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
    private readonly Canvas.WillRenderCanvases _tick;
    private readonly Action _onLayerDestroying;

    private readonly List<Seen> _tactical = new List<Seen>(16);
    private readonly List<Seen> _navigation = new List<Seen>(16);
    private readonly float[] _chevron = new float[8];
    private Mark[] _marks = new Mark[16];
    private int _markCount;
    private bool _marksChanged;

    private VisorFrameRadarRenderer.Attachment _claim;
    private Transform _root;
    private RawImage _radar;
    private RectTransform _tacticalLayer;
    private RectTransform _navigationLayer;

    private RectTransform _glass;
    private CanvasGroup _flicker;
    private VisorFrameInk _glow;
    private VisorFrameInk _ink;
    private VisorInk _inkBoxes;

    private float _drawn = -1f;
    private bool _subscribed;
    private int _frame = -1;
    private bool _cornerHeld;

    /// <summary>
    /// Built once, so subscribing and unsubscribing allocate no new delegates.
    /// </summary>
    private VisorRadarScope() {
        _tick = Tick;
        _onLayerDestroying = OnLayerDestroying;
    }

    /// <summary>
    /// Points the scope at one pass of the radar renderer.
    /// </summary>
    internal void Bind(VisorFrameRadarRenderer.Attachment claim, Transform root) {
        _claim = claim;
        _root = root;

        Transform core = root.Find("VanillaRadarTexture");
        _radar = core != null ? core.GetComponent<RawImage>() : null;
        _tacticalLayer = root.Find("TacticalMarkers") as RectTransform;
        _navigationLayer = root.Find("NavigationMarkers") as RectTransform;
        // The previous pass's picture must not show through on the new root.
        _picture.Forget();

        Subscribe();
    }

    internal void Unbind(VisorFrameRadarRenderer.Attachment claim) {
        // A stale pass unbinding after a newer Bind leaves the newer one in place.
        if (!ReferenceEquals(_claim, claim)) return;

        _claim = null;
        _root = null;
        _radar = null;
        _tacticalLayer = null;
        _navigationLayer = null;
        _picture.Forget();
    }

    public float LightAlpha {
        get {
            // With no glass built, the radar contributes no light.
            return _flicker == null ? 0.0f : _flicker.alpha;
        }
    }

    public void UseLight(VisorHudLight light) {
        // Before a build there is no ink to set, so the light is ignored.
        if (_glass == null) return;

        Material graphic = light != null
            ? light.GraphicMaterial : null;
        _ink.material = graphic;
        _picture.UseLight(graphic);

        if (light != null) {
            // Centred on the ring at (210.222, 1162.758), with a half-width of 192.889, which is
            // the ring radius 184.889 plus 8.
            light.Cover(this, 17.333334f, 969.869f, 403.11115f, 1355.6469f, false);
        }
    }

    HudFlickerSurface IHudFlickerMember.FlickerSurface {
        get { return HudFlickerSurface.Radar; }
    }

    bool IHudFlickerMember.FlickerShows {
        get {
            return true;
        }
    }

    void IHudFlickerMember.ReapplyFlicker() {
        if (_flicker == null) return;
        float multiplier = HudFlicker.Multiplier(HudFlickerSurface.Radar);
        // Written only when it differs from the current alpha.
        if (_flicker.alpha != multiplier) _flicker.alpha = multiplier;
    }

    private void Tick() {
        try {
            // Read before the guard, so the claim is held on every call.
            _claim?.HoldStock();

            int frame = Time.frameCount;
            // willRenderCanvases can fire more than once in a frame. Only the first call steps, so
            // easing and mark reads advance once per frame.
            if (frame == _frame) return;
            _frame = frame;

            Step(Time.unscaledDeltaTime);
        } catch (Exception exception) {
            UiPlugin.Log?.LogError(
                "Visor radar: stood down after a fault, so Upgrades' own radar shows: "
                + exception);
            try {
                // Taken before Unbind clears _claim, so HandBack reaches the claim that was
                // actually held.
                VisorFrameRadarRenderer.Attachment held = _claim;
                Unbind(held);
                held?.HandBack();
                _timeline.Reset();
                Drop();
            } finally {
                // In its own finally, so a throw inside that cleanup still
                // unsubscribes.
                Unsubscribe();
            }
        }
    }

    /// <summary>
    /// Once per presented frame.
    /// </summary>
    private void Step(float seconds) {
        // A glass destroyed from outside still holds a managed reference, so
        // Unity's own null is the test.
        if ((object)_glass != null && _glass == null) Drop();

        RectTransform plane = ImmersiveFrame.Plane;
        // With the frame off or its plane gone, the ring starts fresh the next
        // time it is enabled.
        if (
            !ImmersiveFrame.Draws || plane == null
        ) {
            _timeline.Reset();
            Settle();
            return;
        }

        // activeInHierarchy is read only when a root is bound, since _root may be null.
        bool bound = _root != null;
        bool wanted = VisorRadarModel.Wanted(
            _claim != null, bound, bound && _root.gameObject.activeInHierarchy
        );
        _timeline.Step(seconds, wanted);
        Corner(_timeline.HoldsCorner);
        if (_timeline.Done) {
            Settle();
            return;
        }

        // Built only while the timeline draws, so a scope that is easing out with no glass is not
        // rebuilt.
        if (_timeline.Draws && _glass == null) Build(plane);
        // Marks are read only while wanted, so an ease-out keeps the last contacts.
        if (wanted) ReadMarks();

        if (_glass != null) {
            float progress = _timeline.Progress;
            // _drawn is -1 after a build, so the first step after Build always draws.
            if (progress != _drawn || _marksChanged) {
                _drawn = progress;
                Draw();
            }

            _picture.Show(
                VisorRadarModel.PictureLevel(
                    _timeline.Content,
                    _claim != null,
                    _radar != null && _radar.enabled
                )
            );

            if (_timeline.Draws) {
                // This box has the ring's centre and a half-width of exactly its radius: (25.333 +
                // 395.111) / 2 = 210.222 and (395.111 - 25.333) / 2 = 184.889. The box given to
                // Cover is the same box grown by 8 on each side.
                _inkBoxes?.Report(this, 25.333334f, 977.869f, 395.11115f, 1347.6469f);
            } else {
                _inkBoxes?.Clear(this);
            }

            VisorHudLight.Follow();
        }
        // Cleared after this frame's Draw, which read it.
        _marksChanged = false;

        if (wanted) _picture.Request(_radar, Time.unscaledTime);
    }

    /// <summary>
    /// Drops the glass, and stops ticking once nothing is bound.
    /// </summary>
    private void Settle() {
        Drop();
        // While a claim is bound the scope keeps ticking, so it can ease in again.
        if (_claim == null) Unsubscribe();
    }

    /// <summary>
    /// The layer under the glass is going away, so the easing begins again
    /// with the next one.
    /// </summary>
    private void OnLayerDestroying() {
        _timeline.Reset();
        Drop();
    }

    private void Build(RectTransform plane) {
        _glass = HairlineChrome.CreateRect(plane, "VisorRadar");
        ImmersiveFrame.Pin(
            this,
            _glass,
            VisorFrameGroup.Radar,
            false
        );
        _glass.gameObject.AddComponent<Canvas>();
        _flicker = _glass.gameObject.AddComponent<CanvasGroup>();
        _flicker.interactable = false;
        _flicker.blocksRaycasts = false;
        _flicker.alpha = HudFlicker.Multiplier(
            HudFlickerSurface.Radar
        );

        _picture.Build(_glass);

        // Created before the ink so, as the earlier sibling, it renders beneath it.
        _glow = VisorFrameInk.Create(_glass, "RadarGlow", _strokes, true);
        _ink = VisorFrameInk.Create(_glass, "RadarInk", _strokes, false);
        _inkBoxes = ImmersiveFrame.Ink;
        _drawn = -1;

        VisorHudLight.Join(this);
        HudFlicker.Join(this);
    }

    private void Drop() {
        Corner(false);
        _picture.Drop();
        // Corner and the picture are released first, so they clear even when no glass was ever
        // built.
        if ((object)_glass == null) return;

        VisorHudLight.Leave(this);
        HudFlicker.Leave(this);
        ImmersiveFrame.Unpin(this);
        _inkBoxes?.Clear(this);
        // Unity's null test: the glass may already be destroyed from outside, and the references
        // below are cleared either way.
        if (_glass != null) UnityEngine.Object.DestroyImmediate(_glass.gameObject);
        _glass = null;
        _flicker = null;
        _glow = null;
        _ink = null;
        _inkBoxes = null;
        _strokes.Clear();
    }

    /// <summary>
    /// Holds the chat card's corner clear of the radar while it shows, and
    /// releases it on the way out.
    /// </summary>
    private void Corner(bool hold) {
        // Hold and Release are only called on a change, so they stay paired.
        if (hold == _cornerHeld) return;
        _cornerHeld = hold;

        if (hold) {
            VisorChatCorner.Hold(953.49365f);
        } else {
            VisorChatCorner.Release();
        }
    }

    private void Subscribe() {
        // The guard keeps the handlers from being added twice. If they were, every frame would
        // tick twice.
        if (_subscribed) return;
        _subscribed = true;
        Canvas.willRenderCanvases += _tick;
        ImmersiveFrame.LayerDestroying += _onLayerDestroying;
    }

    private void Unsubscribe() {
        if (!_subscribed) return;
        _subscribed = false;
        Canvas.willRenderCanvases -= _tick;
        ImmersiveFrame.LayerDestroying -= _onLayerDestroying;
    }

    /// <summary>
    /// Positions only: both layers are the markers Upgrades builds for the
    /// radar screen, and nothing on them is changed here.
    /// </summary>
    private void ReadMarks() {
        int count = Read(_tacticalLayer, _tactical, 0);
        count = Read(_navigationLayer, _navigation, count);
        // A shorter list is not seen by Put, so a drop in count must flag the redraw here.
        if (count != _markCount) {
            _markCount = count;
            _marksChanged = true;
        }
    }

    private int Read(RectTransform layer, List<Seen> seen, int count) {
        if (layer == null) return count;

        Rect rect = layer.rect;
        int children = layer.childCount;
        for (int i = 0; i < children; i++) {
            Transform marker = layer.GetChild(i);
            if (!marker.gameObject.activeSelf) continue;

            // One entry per child slot, so a child that stays put only
            // rechecks its looks.
            while (seen.Count <= i) seen.Add(new Seen());
            Seen entry = seen[i];
            if (ReferenceEquals(entry.Transform, marker)) entry.Follow();
            else entry.Look(marker);

            if (entry.Rect == null) continue;

            Vector2 anchored = entry.Rect.anchoredPosition;
            float unitX, unitY;
            if (!VisorRadarModel.Place(
                    anchored.x, anchored.y, rect.width, rect.height, out unitX, out unitY
                )) continue;

            // Only the player's arrow turns.
            float degrees = entry.Kind == VisorRadarMark.Self
                ? marker.localEulerAngles.z
                : 0f;
            count = Put(count, entry.Kind, unitX, unitY, degrees);
        }
        return count;
    }

    private int Put(int index, VisorRadarMark kind, float x, float y, float degrees) {
        // Grows by doubling when full. The array starts at 16 and is never empty, so index * 2
        // always grows it.
        if (index == _marks.Length) Array.Resize(ref _marks, index * 2);

        ref Mark mark = ref _marks[index];
        // Anything that moved must still restroke, because Draw only
        // repaints on change.
        if (index >= _markCount || mark.Kind != kind || mark.X != x
                || mark.Y != y || mark.Degrees != degrees) {
            mark.Kind = kind;
            mark.X = x;
            mark.Y = y;
            mark.Degrees = degrees;
            _marksChanged = true;
        }
        return index + 1;
    }

    /// <summary>
    /// The ring, the sweep, the contacts, and the player's own mark last so
    /// it sits on top of them.
    /// </summary>
    private void Draw() {
        _strokes.Clear();
        Color32 colour = ImmersiveStyle.Frame;
        float arc = _timeline.RingArc;
        if (arc > 0f) Ring(arc, colour);

        float sweep = _timeline.SweepLevel;
        if (sweep > 0f) {
            Circle(210.22223f, 1162.7579f,
                _timeline.SweepRadius, 1, 1.6f, sweep, colour);
        }

        float content = _timeline.Content;
        if (content > 0f) {
            for (int i = 0; i < _markCount; i++) {
                if (_marks[i].Kind != VisorRadarMark.Self) {
                    DrawMark(in _marks[i], content);
                }
            }
            // A second pass so the Self mark is stroked after every other contact.
            for (int i = 0; i < _markCount; i++) {
                if (_marks[i].Kind == VisorRadarMark.Self) {
                    DrawMark(in _marks[i], content);
                }
            }
        }

        // Both inks read the one shared stroke list, so both must rebuild.
        _glow.SetVerticesDirty();
        _ink.SetVerticesDirty();
    }

    /// <summary>
    /// arc of 1 is the whole ring, and is drawn as a closed path.
    /// </summary>
    private void Ring(float arc, Color32 colour) {
        float x = 210.22223f;
        float y = 1162.7579f;
        float radius = 184.8889f;
        float level = 0.6f;
        _strokes.Begin();

        if (arc >= 1f) {
            for (int i = 0; i < RingPoints; i++) {
                _strokes.Point(x + radius * Cos[i], y + radius * Sin[i], level);
            }
            _strokes.End(1.6f, true, colour, 0f, true);
            return;
        }

        // With arc below 1, whole is at most 95, so the table is never overrun. For example, arc
        // 0.26 gives exact 24.96 and whole 24, so table points 0 to 24 are drawn, plus the extra
        // end point.
        float exact = arc * RingPoints;
        int whole = (int)exact;
        for (int i = 0; i <= whole; i++) {
            _strokes.Point(x + radius * Cos[i], y + radius * Sin[i], level);
        }
        // The stroke ends where the sweep is, rather than at a table point.
        if (exact > whole) {
            // Uses the same quarter-turn offset as the table, so the end point lies on the same
            // circle as the table points.
            double angle = 2.0 * Math.PI * arc - Math.PI / 2.0;
            _strokes.Point(
                x + (radius * (float)Math.Cos(angle)),
                y + (radius * (float)Math.Sin(angle)),
                level
            );
        }
        _strokes.End(1.6f, false, colour, 0f, true);
    }

    private void Circle(
        float x, float y, float radius, int stride, float width,
        float level, Color32 colour
    ) {
        _strokes.Begin();
        // A stride of 4 gives 24 points and a stride of 8 gives 12, for small marks.
        for (int i = 0; i < RingPoints; i += stride) {
            _strokes.Point(x + radius * Cos[i], y + radius * Sin[i], level);
        }
        _strokes.End(width, true, colour, 0f, true);
    }

    private void DrawMark(in Mark mark, float content) {
        VisorRadarMarkStyle style = VisorRadarTable.Style(mark.Kind);
        // Every contact eases in with the content.
        float level = style.Level * content;
        Color32 colour = style.Warning ? ImmersiveStyle.Warning : ImmersiveStyle.Frame;
        switch (mark.Kind) {
            case VisorRadarMark.Self:
                Chevron(mark.X, mark.Y, mark.Degrees, level, colour);
                break;
            case VisorRadarMark.EntranceMain:
            case VisorRadarMark.EntranceFire: {
                float s = style.Size;
                // A diamond with its tips Size from the centre.
                Quad(
                    mark.X, mark.Y - s, mark.X + s, mark.Y,
                    mark.X, mark.Y + s, mark.X - s, mark.Y,
                    style.Stroke, level, colour, false
                );
                break;
            }
            case VisorRadarMark.Ship:
            case VisorRadarMark.Camera: {
                // A square Size on a side.
                float h = style.Size / 2f;
                Quad(
                    mark.X - h, mark.Y - h, mark.X + h, mark.Y - h,
                    mark.X + h, mark.Y + h, mark.X - h, mark.Y + h,
                    style.Stroke, level, colour, false
                );
                break;
            }
            case VisorRadarMark.Objective:
                Circle(mark.X, mark.Y, style.Size, 4, style.Stroke, level, colour);
                break;
            case VisorRadarMark.Enemy: {
                // A warning triangle: outline, stem and dot.
                _strokes.Begin();
                // An equilateral outline 12 tall and 13.86 wide (2 × 6.93).
                _strokes.Point(mark.X, mark.Y - 7.2f, level);
                _strokes.Point(mark.X + 6.93f, mark.Y + 4.8f, level);
                _strokes.Point(mark.X - 6.93f, mark.Y + 4.8f, level);
                _strokes.End(style.Stroke, true, colour, 0f, true);
                _strokes.Line(
                    mark.X, mark.Y - 2.64f, mark.X, mark.Y + 0.96f,
                    level, 1.4f, colour
                );
                Circle(
                    mark.X, mark.Y + 2.88f, 0.425f, 8,
                    0.85f, level, colour
                );
                break;
            }
            default:
                Circle(mark.X, mark.Y, style.Size / 2f, 8, style.Size, level, colour);
                break;
        }
    }

    private void Chevron(
        float x, float y, float degrees, float level, Color32 colour
    ) {
        float[] chevron = _chevron;
        VisorRadarModel.Chevron(x, y, degrees, chevron);

        // Filled under its outline, so the player's mark stands off from the
        // strokes behind it.
        Color32 filled = colour;
        // Rounded to the nearest byte. At level 1 this is 0.95 * 255 + 0.5 = 242.75, giving 242.
        filled.a = (byte)(0.95f * level * 255f + 0.5f);
        Triangle(
            chevron[0], chevron[1], chevron[2], chevron[3], chevron[4], chevron[5],
            filled
        );
        Triangle(
            chevron[0], chevron[1], chevron[4], chevron[5], chevron[6], chevron[7],
            filled
        );
        Quad(
            chevron[0], chevron[1], chevron[2], chevron[3],
            chevron[4], chevron[5], chevron[6], chevron[7],
            1f, level, colour, true
        );
    }

    private void Quad(
        float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
        float width, float level, Color32 colour, bool hot
    ) {
        _strokes.Begin();
        _strokes.Point(x0, y0, level);
        _strokes.Point(x1, y1, level);
        _strokes.Point(x2, y2, level);
        _strokes.Point(x3, y3, level);
        _strokes.End(width, true, colour, hot ? 1f : 0f, true);
    }

    /// <summary>
    /// Filled as three columns, left to right: the first point, the middle
    /// point against the long edge, and the last point.
    /// </summary>
    private void Triangle(
        float ax, float ay, float bx, float by, float cx, float cy, Color32 colour
    ) {
        // Three compare-swaps sort the points by x.
        if (bx < ax) { Swap(ref ax, ref ay, ref bx, ref by); }
        if (cx < bx) { Swap(ref bx, ref by, ref cx, ref cy); }
        if (bx < ax) { Swap(ref ax, ref ay, ref bx, ref by); }

        // The y on the edge from a to c at b's x. For example, with a at (0,0), c at (10,10) and
        // bx 4, it is 4. When all three x are equal, cx equals ax and the division is skipped.
        float longEdge = cx > ax
            ? ay + ((cy - ay) * (bx - ax) / (cx - ax))
            : ay;

        _strokes.BeginFill(colour, false);
        _strokes.FillColumn(ax, ay, ay);
        _strokes.FillColumn(bx, Math.Min(by, longEdge), Math.Max(by, longEdge));
        _strokes.FillColumn(cx, cy, cy);
        _strokes.EndFill();
    }

    private static void Swap(ref float ax, ref float ay, ref float bx, ref float by) {
        float t = bx; bx = ax; ax = t;
        t = by; by = ay; ay = t;
    }

    /// <summary>
    /// One marker Upgrades reuses, so its kind is read when it is first seen
    /// and again whenever its colours or size differ.
    /// </summary>
    private sealed class Seen {
        internal Transform Transform;
        internal RectTransform Rect;
        internal VisorRadarMark Kind;

        private Graphic _own;
        private Graphic _inner;
        private Color _ownColour;
        private Color _innerColour;
        private Vector2 _size;

        internal void Look(Transform marker) {
            Transform = marker;
            Rect = marker as RectTransform;
            _own = marker.GetComponent<Graphic>();
            _inner = marker.childCount > 0
                ? marker.GetChild(0).GetComponent<Graphic>()
                : null;
            Name();
        }

        internal void Follow() {
            // The kind is named again only when a colour or the size differs from what was last
            // recorded.
            if ((_own != null && _own.color != _ownColour)
                    || (_inner != null && _inner.color != _innerColour)
                    || (Rect != null && Rect.sizeDelta != _size)) {
                Name();
            }
        }

        /// <summary>
        /// The colours and size are recorded first, so Follow compares against the state this kind
        /// was read from.
        /// </summary>
        private void Name() {
            _ownColour = _own != null ? _own.color : default;
            _innerColour = _inner != null ? _inner.color : default;
            _size = Rect != null ? Rect.sizeDelta : default;
            Kind = VisorRadarModel.MarkOf(Transform.name);
        }
    }

    private struct Mark {
        internal VisorRadarMark Kind;
        internal float X;
        internal float Y;
        internal float Degrees;
    }
}
