/*
 * Draws the scan results into the visor picture from a ScanViewModel presented each frame. Present
 * syncs the slot count, feeds the model, projects each node through the gameplay camera onto the
 * picture's corners, gathers what labels must avoid, advances and places the labels, and then Draw
 * rebuilds the strokes, markers, labels, wave ring and total. Nothing happens until Build has
 * created _marks, and Drop tears it all down at once. Per-slot arrays stay index-aligned with the
 * model's slots. Each slot's light cover is keyed by a stable owner object, so it can be given
 * back when slots shrink, the view clears or the light changes.
 */
using System;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// The scan drawn into the visor picture: a marker at each scanned node, its name (and value or
    /// subtext) beside it where no ink is in the way, a leader to a lifted label, the widening ring of
    /// a scan wave, and the total under the aim. The scanner's model is fed in each frame; the stock
    /// labels are hidden by the overlay while this view presents it.
    /// </summary>
    internal sealed class VisorFrameScanAttachment : VisorFrameAttachment, IScanModelView, IVisorInkUser
    {
        /// <summary>
        /// The wave ring is drawn as a closed polygon of 64 points.
        /// </summary>
        private const int RingPoints = 64;
        /// <summary>
        /// TotalDrop is in pixels and is divided by gainY before use; TotalGap is added to the
        /// picture coordinate as it stands.
        /// </summary>
        private const float TotalDrop = 140f;
        private const float TotalGap = 20f;

        /// <summary>
        /// Both start with no slots, and Resize sizes them to the presented model.
        /// </summary>
        private readonly VisorScanModel _model = new VisorScanModel(0);
        private readonly VisorScanLights _lights = new VisorScanLights(0);
        private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
        /// <summary>
        /// Scratch buffers filled by the projection each frame; _corners is read again by Blockers
        /// and the slot mapping.
        /// </summary>
        private readonly Vector3[] _world = new Vector3[4];
        private readonly Vector2[] _screen = new Vector2[4];
        private readonly Vector2[] _corners = new Vector2[4];
        /// <summary>
        /// Carried from frame to frame by VisorScanFeed.Feed through ref.
        /// </summary>
        private VisorScanCount _count;
        private RectTransform _marks;
        private VisorFrameInk _glow, _ink;
        private VisorFrameLabel _totalValue, _totalWords;
        private TMP_FontAsset _font;
        private VisorHudLight _light;
        private VisorInk _visorInk;
        private Camera _ui;
        /// <summary>
        /// Lets Clear skip its work when nothing is on screen.
        /// </summary>
        private bool _drawn;

        // Per slot: the marker, the two labels, their texts and widths, and the light's owner.
        private VisorFrameMeshPair[] _markers = new VisorFrameMeshPair[0];
        private ScanLabelClass[] _markerKinds = new ScanLabelClass[0];
        private VisorFrameLabel[] _names = new VisorFrameLabel[0];
        private VisorFrameLabel[] _seconds = new VisorFrameLabel[0];
        private float[] _nameWidths = new float[0];
        private float[] _secondWidths = new float[0];
        /// <summary>
        /// A fixed object per slot is the light's cover key, so a cover made in one frame is
        /// matched when it is uncovered later.
        /// </summary>
        private object[] _owners = new object[0];

        internal VisorFrameScanAttachment() : base("VisorFrameScan") { }

        public void Present(ScanViewModel model)
        {
            // _marks is null before Build and after Drop, so Present then does nothing.
            if (_marks == null || model == null) return;
            // Arrays are resized only when the slot count changes.
            if (_model.Count != model.SlotCount) Resize(model.SlotCount);
            VisorScanFeed.Feed(model, _model, ref _count, out int scrap);
            _ui = VisorUnderProjection.UiCamera();
            HUDManager hud = model.Hud;
            // Without the picture in the under layer, nothing can be placed: everything goes.
            if (!VisorUnderProjection.Picture(hud != null ? hud.playerScreenRectTransform : null, _ui, _world, _screen, _corners)
                || !VisorScanFeed.View(_model, _corners, _screen, out float centreX, out float centreY, out float gainX, out float gainY))
            {
                Clear();
                return;
            }

            Camera camera = ScanOverlay.GameplayCamera();
            for (int i = 0; i < _model.Count; i++)
            {
                ScanSlot slot = model.Slot(i);
                if (slot.Node == null || camera == null) continue;
                // The viewport point runs 0 to 1 across the camera's view, and its z is the depth
                // in front of the camera.
                Vector3 viewport = camera.WorldToViewportPoint(slot.Node.transform.position);
                // Corners run bottom-left, top-left, top-right, bottom-right; y grows downward.
                float x = _corners[0].x + (_corners[3].x - _corners[0].x) * viewport.x;
                // A viewport point of (0.5, 0.5) lands midway from corner 0 to corner 3 in x and
                // midway from corner 0 to corner 1 in y.
                float y = _corners[0].y + (_corners[1].y - _corners[0].y) * viewport.y;
                _model.Point(i, viewport.x, viewport.y, viewport.z, x, y);
                Texts(i, slot);
            }

            // Blockers are gathered before Place, so labels are placed against this frame's edge,
            // rim and ink.
            Blockers();
            float now = Time.time;
            // Advance and Place use the same time stamp, so label motion and placement agree
            // within the frame.
            _model.Advance(now);
            _model.Place(now);
            Draw(now, centreX, centreY, gainX, gainY, model.Total, scrap);
        }

        public override float Play(HudMotionCue cue)
        {
            // A scan wave starts the ring; names wait for it to reach them.
            if (cue == HudMotionCue.ScanWave) _model.Ping(Time.time);
            // The cue asks for no wait.
            return 0f;
        }

        public override void UseLight(VisorHudLight light)
        {
            // Every slot's cover is given back to the light it was taken from.
            for (int i = 0; i < _owners.Length; i++) if (_lights.Drop(i) && _light != null) _light.Uncover(_owners[i]);
            _light = light;
            // Before Build, or once the ink is gone, everything is dropped rather than lit.
            if (!Built || _ink == null) { Drop(); return; }
            _ink.material = light != null ? light.GraphicMaterial : null;
            for (int i = 0; i < _markers.Length; i++) _markers[i]?.UseLight(light);
            for (int i = 0; i < _names.Length; i++) { _names[i]?.UseLight(light); _seconds[i]?.UseLight(light); }
            _totalValue?.UseLight(light);
            _totalWords?.UseLight(light);
        }

        public void UseInk(VisorInk ink) => _visorInk = ink;

        /// <summary> Nothing to claim from stock: the overlay hides its own labels. </summary>
        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot) => null;

        protected override void Build(RectTransform root)
        {
            RectTransform under = ImmersiveFrame.Under;
            // Without the under layer nothing is built, and _marks stays null, so Present does
            // nothing.
            if (under == null) return;
            _font = Font();
            _marks = HairlineChrome.CreateRect(under, "VisorScan");
            // The group below lets the marks ignore parent canvas groups, so they neither fade
            // with the plane nor take input.
            CanvasGroup group = _marks.gameObject.AddComponent<CanvasGroup>();
            // The picture's marks neither fade with the plane nor take input.
            group.ignoreParentGroups = true;
            group.interactable = false;
            group.blocksRaycasts = false;
            // Glow is created before ink, so the ink draws over it.
            _glow = VisorFrameInk.Create(_marks, "ScanGlow", _strokes, glow: true);
            _ink = VisorFrameInk.Create(_marks, "ScanInk", _strokes, glow: false);
            _totalValue = Label("TotalValue", VisorScanTable.ValueCap, TextAlignmentOptions.Baseline);
            _totalWords = Label("TotalWords", VisorScanTable.NameCap, TextAlignmentOptions.Baseline);
            // The slot arrays are sized to the model's slot count at build time.
            int slots = _model.Count;
            _markers = new VisorFrameMeshPair[slots];
            _names = new VisorFrameLabel[slots];
            _seconds = new VisorFrameLabel[slots];
            _nameWidths = new float[slots];
            _secondWidths = new float[slots];
            _drawn = false;
        }

        protected override void ReleaseOtherStock() => Drop();

        private void Resize(int slots)
        {
            // Slots past the new count give their cover back and their drawings go.
            for (int i = slots; i < _owners.Length; i++)
            {
                if (_lights.Drop(i) && _light != null) _light.Uncover(_owners[i]);
                // The marker is destroyed, while the labels are only hidden before their
                // references are cut off.
                Destroy(_markers[i]);
                if (_names[i] != null) _names[i].Show(false);
                if (_seconds[i] != null) _seconds[i].Show(false);
            }
            _model.Resize(slots);
            _lights.Resize(slots);
            int old = _owners.Length;
            Array.Resize(ref _markers, slots);
            Array.Resize(ref _markerKinds, slots);
            Array.Resize(ref _names, slots);
            Array.Resize(ref _seconds, slots);
            Array.Resize(ref _nameWidths, slots);
            Array.Resize(ref _secondWidths, slots);
            Array.Resize(ref _owners, slots);
            // New slots get new owners; kept slots keep theirs, so their current covers stay
            // matched.
            for (int i = old; i < slots; i++) _owners[i] = new object();
        }

        // The slot's words: the name, and the scrap value or the subtext below it; widths are
        // measured only when a text changes.
        private void Texts(int i, ScanSlot slot)
        {
            // Labels are made the first time a slot gets words.
            VisorFrameLabel name = _names[i] ??= Label("Name", VisorScanTable.NameCap, TextAlignmentOptions.BaselineLeft);
            VisorFrameLabel second = _seconds[i] ??= Label("Value", VisorScanTable.ValueCap, TextAlignmentOptions.BaselineLeft);
            if (name.SetText(VisorScanTable.NameText(slot.Header))) _nameWidths[i] = name.Measure();
            string lower = slot.Class == ScanLabelClass.Scrap ? VisorScanTable.ValueText(slot.Value) : VisorScanTable.SubText(slot.Subtext);
            // An empty lower text counts as zero width without being measured.
            if (second.SetText(lower)) _secondWidths[i] = lower.Length > 0 ? second.Measure() : 0f;
            _model.Widths(i, _nameWidths[i], _secondWidths[i]);
        }

        // What the labels must keep clear of: the picture's edge, the visor's rim, and the ink the
        // frame's other blocks report, all in the picture's space.
        private void Blockers()
        {
            // Takes the outer value of each corner pair, so a skewed picture is fully enclosed; y
            // grows downward, so the top is the smaller value.
            float left = Mathf.Min(_corners[0].x, _corners[1].x), right = Mathf.Max(_corners[2].x, _corners[3].x);
            float top = Mathf.Min(_corners[1].y, _corners[2].y), bottom = Mathf.Max(_corners[0].y, _corners[3].y);
            _model.Edge(left, top, right, bottom);
            // Ink is gathered anew every frame.
            _model.ClearInk();
            // Without the glass mapping, only the picture's edge constrains the labels.
            if (!VisorUnderProjection.Glass(_ui, out VisorPlaneMap toUnder)) return;
            for (int k = 0; k < VisorFrameRim.Samples; k++)
            {
                float x = VisorFrameRim.SampleX(k);
                toUnder.Map(x, VisorFrameRim.BrowY(x), out float browX, out float browY);
                toUnder.Map(x, VisorFrameRim.ChinY(x), out float chinX, out float chinY);
                // Each rim sample maps its brow and chin points into the under layer.
                _model.AddRim(browX, browY, chinX, chinY);
            }
            for (int i = 0; _visorInk != null && i < _visorInk.Count; i++)
            {
                _visorInk.Get(i, out float l, out float t, out float r, out float b);
                toUnder.MapBox(l, t, r, b, out l, out t, out r, out b);
                _model.AddInk(l, t, r, b);
            }
        }

        private void Draw(float now, float centreX, float centreY, float gainX, float gainY, ScanTotal total, int scrap)
        {
            // The stroke mesh is rebuilt from scratch every frame.
            _strokes.Clear();
            for (int i = 0; i < _model.Count; i++) DrawSlot(i);

            // The wave's ring, from the aim outward; its radius is in pixels.
            if (_model.RingShown(now))
            {
                float radius = _model.RingRadius(now), level = _model.RingLevel(now);
                _strokes.Begin();
                for (int p = 0; p < RingPoints; p++)
                {
                    double angle = 2d * Math.PI * p / RingPoints;
                    // Angle 0 points up and runs clockwise. Dividing by the gains turns the pixel
                    // radius into picture units per axis, so a 100-pixel ring with a gainX of 2
                    // spans 50 units sideways.
                    _strokes.Point(centreX + radius / gainX * (float)Math.Sin(angle), centreY - radius / gainY * (float)Math.Cos(angle), level);
                }
                _strokes.End(VisorScanTable.SweepWidth, true, ImmersiveStyle.Frame, 0f, true);
            }

            // The total: the stock's own line, and the scrap counted when it first showed.
            bool totalShown = total != null && total.Visible;
            float totalY = centreY + TotalDrop / gainY;
            // A hidden total gets empty texts as well as being hidden.
            _totalValue.SetText(totalShown ? VisorScanTable.NameText(total.Text) : string.Empty);
            _totalWords.SetText(totalShown ? VisorScanTable.TotalWords(scrap) : string.Empty);
            _totalValue.Place(centreX, totalY, 0f, 0f);
            _totalWords.Place(centreX, totalY + TotalGap, 0f, 0f);
            _totalValue.Show(totalShown);
            _totalWords.Show(totalShown);

            _drawn = true;
            // Both meshes are marked dirty so they rebuild from this frame's strokes.
            _glow.SetVerticesDirty();
            _ink.SetVerticesDirty();
            // Light runs after the drawing, so each slot's ink box is this frame's.
            Light();
        }

        private void DrawSlot(int i)
        {
            float alpha = _model.Alpha(i);
            // A slot shows only when it has positive alpha and the model reports it seen.
            bool shown = alpha > 0f && _model.Seen(i);
            float x = _model.X(i), y = _model.Y(i);
            ScanLabelClass kind = _model.Kind(i);
            // A marker is made only for a shown slot; a hidden slot keeps whatever marker it
            // already has.
            VisorFrameMeshPair marker = shown ? Marker(i, kind) : _markers[i];
            if (marker != null)
            {
                marker.Under.enabled = marker.Light.enabled = shown;
                if (shown)
                {
                    marker.Place(x, y + VisorScanTable.PartDrop(kind), 0f, 1f);
                    // The meshes are marked dirty only when the level actually changed.
                    if (marker.Group.SetLevel(0, VisorScanTable.PartLevel(kind) * alpha))
                    {
                        marker.Under.SetVerticesDirty();
                        marker.Light.SetVerticesDirty();
                    }
                }
            }

            // Label alpha stays zero until the model has placed the slot.
            float label = shown && _model.Placed(i) ? _model.LabelAlpha(i) * alpha : 0f;
            bool twoLines = _model.TwoLines(i);
            int side = _model.DrawnSide(i);
            float lift = _model.Lift(i);
            VisorFrameLabel name = _names[i], second = _seconds[i];
            if (name != null)
            {
                name.SetColour(VisorScanTable.NameColour(kind));
                name.SetLevel(VisorScanTable.NameLevel(twoLines) * label);
                name.Place(x + VisorScanTable.TextStart(side, _nameWidths[i]), y + VisorScanTable.NameBaseline(twoLines, lift), 0f, 0f);
                name.Show(label > 0f);
            }
            if (second != null)
            {
                second.SetLevel((kind == ScanLabelClass.Scrap ? VisorScanTable.ValueLevel : VisorScanTable.SubLevel) * label);
                second.Place(x + VisorScanTable.TextStart(side, _secondWidths[i]), y + VisorScanTable.ValueBaselineAt(lift), 0f, 0f);
                // The second line shows only when the slot has two lines.
                second.Show(label > 0f && twoLines);
            }
            // A leader is drawn only for a label lifted far enough for HasLeader.
            if (label > 0f && VisorScanTable.HasLeader(lift))
            {
                VisorScanTable.Leader(side, twoLines, lift, out float fromX, out float fromY, out float toX, out float toY);
                _strokes.Line(x + fromX, y + fromY, x + toX, y + toY, VisorScanTable.LeaderLevel * label, VisorScanTable.LeaderWidth, ImmersiveStyle.Frame);
            }
        }

        // The slot's marker art for its kind, made anew when the kind changes; null without the
        // part in the bundle.
        private VisorFrameMeshPair Marker(int i, ScanLabelClass kind)
        {
            if (_markers[i] != null && _markerKinds[i] == kind) return _markers[i];
            Destroy(_markers[i]);
            _markers[i] = null;
            VisorMeshPart part = ImmersiveThemePackage.Part(VisorScanTable.PartName(kind));
            // A part missing from the bundle leaves no marker, and the lookup is tried again on
            // the next shown frame.
            if (part == null) return null;
            VisorFrameMeshPair pair = VisorFrameMeshPair.Create(_marks, "Marker", new VisorMeshGroup(new[] { part }));
            pair.UseLight(_light);
            // The ink stays the last sibling, over every marker.
            _ink.transform.SetAsLastSibling();
            _markers[i] = pair;
            _markerKinds[i] = kind;
            return pair;
        }

        // Each drawn slot wants light over its ink; at most a few covers move a turn.
        private void Light()
        {
            if (_light == null) return;
            // If the glass mapping fails, every slot loses its cover this turn.
            bool mapped = VisorUnderProjection.Glass(_ui, out VisorPlaneMap toUnder);
            // Ink boxes are in the under layer; the inverse map takes them back to the frame's
            // space for the light.
            VisorPlaneMap toFrame = toUnder.Inverse();
            for (int i = 0; i < _model.Count; i++)
            {
                if (mapped && _model.InkBox(i, out float l, out float t, out float r, out float b))
                {
                    toFrame.MapBox(l, t, r, b, out l, out t, out r, out b);
                    // A slot the lights still want keeps its cover.
                    if (_lights.Want(i, l, t, r, b)) continue;
                }
                if (_lights.Drop(i)) _light.Uncover(_owners[i]);
            }
            // Decide returns how many covers to lay, and Laid gives each one's slot.
            int laid = _lights.Decide();
            for (int n = 0; n < laid; n++)
            {
                int slot = _lights.Laid(n);
                _lights.Box(slot, out float l, out float t, out float r, out float b);
                _light.Cover(_owners[slot], l, t, r, b, true);
            }
        }

        private void Clear()
        {
            // Runs only when something was drawn, so repeated failed frames cost nothing.
            if (!_drawn) return;
            _drawn = false;
            _strokes.Clear();
            _glow.SetVerticesDirty();
            _ink.SetVerticesDirty();
            for (int i = 0; i < _markers.Length; i++)
            {
                if (_markers[i] != null) _markers[i].Under.enabled = _markers[i].Light.enabled = false;
                _names[i]?.Show(false);
                _seconds[i]?.Show(false);
                // Covers are given back here too, so a cleared view leaves no light over it.
                if (_lights.Drop(i) && _light != null) _light.Uncover(_owners[i]);
            }
            _totalValue.Show(false);
            _totalWords.Show(false);
        }

        private void Drop()
        {
            for (int i = 0; i < _owners.Length; i++) if (_lights.Drop(i) && _light != null) _light.Uncover(_owners[i]);
            // Everything drawn hangs from _marks and goes with it at once.
            if (_marks != null) UnityEngine.Object.DestroyImmediate(_marks.gameObject);
            _marks = null;
            _glow = _ink = null;
            _totalValue = _totalWords = null;
            // The arrays keep their length, but their references are emptied along with _marks.
            Array.Clear(_markers, 0, _markers.Length);
            Array.Clear(_names, 0, _names.Length);
            Array.Clear(_seconds, 0, _seconds.Length);
            _strokes.Clear();
            _drawn = false;
        }

        private VisorFrameLabel Label(string name, float cap, TextAlignmentOptions alignment)
        {
            var label = new VisorFrameLabel(_marks, name, _font, cap, 1f, alignment, ImmersiveStyle.Frame, false, 0f, false);
            label.SetSpacing(VisorScanTable.NameSpacing);
            label.UseLight(_light);
            // Labels start hidden, and Show reveals them once they are placed.
            label.Show(false);
            return label;
        }

        private static void Destroy(VisorFrameMeshPair pair)
        {
            if (pair == null) return;
            // Destroyed at once, so a replaced marker does not linger for the rest of the frame.
            UnityEngine.Object.DestroyImmediate(pair.Under.gameObject);
            UnityEngine.Object.DestroyImmediate(pair.Light.gameObject);
        }
    }
}
