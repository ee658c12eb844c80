/*
 * Reproduces the stock combat reticle inside the visor picture. ClaimStock registers this object
 * as the stock reticle's theme drawer, and Build creates glow and ink graphics under the visor's
 * under-layer that share one stroke set. Each DrawReticle call measures the reticle's unit lengths
 * in visor-image space, rebuilds the strokes only when its inputs differ from the cached copy,
 * recomputes the rest reach and places the cover. ReleaseOtherStock unregisters the drawer and
 * destroys the graphics.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Draws the player's reticle into the visor picture. The stock reticle
    /// remains the aim and readability source; this attachment receives its
    /// finished per-frame state and reproduces the drawing in visor-image
    /// space instead of on the flat gameplay canvas.
    /// </summary>
    internal sealed class VisorFrameReticleAttachment : VisorFrameAttachment, IReticleThemeDrawer
    {
        /// <summary>
        /// Capacity of both segment caches; SegmentCount never exceeds it, so frames with more
        /// segments are compared and remembered only up to the first 16.
        /// </summary>
        private const int StorageCount = 16;

        /// <summary>
        /// One stroke list feeds both the glow and ink graphics, so after a rebuild both are marked
        /// dirty.
        /// </summary>
        private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
        private readonly ReticleSegment[] _drawnSegments = new ReticleSegment[StorageCount];
        private readonly ReticleSegment[] _restSegments = new ReticleSegment[StorageCount];
        private readonly VisorCrosshairReach _reach;
        private readonly VisorUnderLight _cover;
        private CombatReticleHud _hud;
        private Transform _reticle;
        private RectTransform _marks;
        private VisorFrameInk _glow;
        private VisorFrameInk _ink;

        // The UI camera the reticle is projected under, taken again on each draw.
        private Camera _ui;

        /// <summary>
        /// These fields hold the inputs of the last stroke rebuild; Same compares each new frame
        /// against them to skip unchanged rebuilds.
        /// </summary>
        private bool _drawn;
        private ReticleFrame _drawnFrame;
        private VisorPictureView _drawnView;
        private float _drawnUnitX, _drawnUnitY;
        /// <summary>
        /// The ink bounding box from InkBox, which Light uses to place the cover.
        /// </summary>
        private bool _boxed;
        private float _left, _top, _right, _bottom;
        /// <summary>
        /// Inputs of the last Rest computation, so the reach is recomputed only when the present
        /// shapes, rest radius, units or view change.
        /// </summary>
        private bool _rested;
        private ReticleShape _restWeapon, _restTarget;
        private bool _restMark;
        private float _restRadius, _restUnitX, _restUnitY;
        private VisorPictureView _restView;

        internal VisorFrameReticleAttachment(VisorCrosshairReach reach) : base("VisorFrameReticle")
        {
            _reach = reach;
            _cover = new VisorUnderLight(this);
        }

        // Called by the stock reticle with its finished frame. The strokes are
        // rebuilt only when the frame, the view or the units have changed.
        public void DrawReticle(in ReticleFrame frame)
        {
            // _ink is null before Build, after a Build that found no under-layer, and after Drop,
            // so nothing is drawn until the graphics exist.
            if (_ink == null) return;
            _ui = VisorUnderProjection.UiCamera();
            // Without a valid view or measurable units the reticle is cleared rather than left at
            // a stale position.
            if (!VisorUnderProjection.View(_ui, out var v) || !ReadUnits(out var unitX, out var unitY))
            {
                ClearReticle(); return;
            }
            // _drawn is checked first because the cached frame means nothing before the first
            // rebuild or after ClearReticle.
            if (!_drawn || !Same(in frame, in v, unitX, unitY))
            {
                Remember(in frame, in v, unitX, unitY);
                VisorCrosshairModel.Reticle(_strokes, in v, unitX, unitY, in frame);
                // When InkBox returns false, _boxed stays false and Light clears the cover.
                _boxed = VisorCrosshairModel.InkBox(_strokes, out _left, out _top, out _right, out _bottom);
                _drawn = true;
                _glow.SetVerticesDirty();
                _ink.SetVerticesDirty();
            }
            // Rest runs on every call with its own cache, because it depends on RestRadius and the
            // shapes, which Same does not compare.
            Rest(in frame, in v, unitX, unitY);
            Light();
        }

        // Clears the reach, the rest state and the cover, and empties the
        // strokes if a reticle was drawn.
        public void ClearReticle()
        {
            _reach.Clear();
            _rested = false;
            _cover.Clear();
            // The reach and cover are cleared every time, but strokes are only emptied and
            // graphics dirtied when something was drawn.
            if (!_drawn) return;
            _drawn = false;
            _boxed = false;
            _strokes.Clear();
            if (_ink != null) { _glow.SetVerticesDirty(); _ink.SetVerticesDirty(); }
        }

        public override void UseLight(VisorHudLight light)
        {
            _cover.Use(light);
            // Before Build or without ink, Drop clears the reticle and destroys any graphics
            // instead of assigning a material; only the ink graphic takes the light's material.
            if (!Built || _ink == null) { Drop(); return; }
            _ink.material = light != null ? light.GraphicMaterial : null;
            Light();
        }

        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            _reticle = stockRoot;
            _hud = stockRoot.GetComponent<CombatReticleHud>();
            // Returning null claims no stock attachment; the stock reticle keeps producing frames
            // and hands them to DrawReticle.
            if (_hud != null) ((IReticleThemeHost)_hud).SetThemeDrawer(this);
            return null;
        }

        protected override void Build(RectTransform root)
        {
            var under = ImmersiveFrame.Under;
            if (under == null) return;
            _marks = HairlineChrome.CreateRect(under, "VisorReticle");
            var group = _marks.gameObject.AddComponent<CanvasGroup>();
            // ignoreParentGroups keeps the marks independent of alpha on enclosing canvas groups,
            // and disabling interaction and raycasts lets input pass through them.
            group.ignoreParentGroups = true;
            group.interactable = false;
            group.blocksRaycasts = false;
            _glow = VisorFrameInk.Create(_marks, "ReticleGlow", _strokes, glow: true);
            _ink = VisorFrameInk.Create(_marks, "ReticleInk", _strokes, glow: false);
            // Resetting _drawn forces the next DrawReticle to fill the new stroke set even if the
            // frame is unchanged.
            _drawn = false;
        }

        protected override void ReleaseOtherStock()
        {
            var hud = _hud;
            _hud = null;
            _reticle = null;
            // The stock reticle stops calling into this drawer before the graphics are destroyed.
            if (hud != null) ((IReticleThemeHost)hud).SetThemeDrawer(null);
            Drop();
        }

        private bool ReadUnits(out float unitX, out float unitY)
        {
            unitX = unitY = 0f;
            // Projects the reticle's local origin and its unit x and y points into visor-image
            // space; each unit is the projected distance from the origin, so origin (100, 50) and
            // right point (103, 54) give unitX 5. A failed projection or a zero length returns
            // false.
            var under = ImmersiveFrame.Under; var reticle = _reticle;
            if (reticle == null
                || !VisorUnderProjection.Point(under, _ui, reticle.TransformPoint(Vector3.zero), out _, out var ox, out var oy)
                || !VisorUnderProjection.Point(under, _ui, reticle.TransformPoint(Vector3.right), out _, out var rx, out var ry)
                || !VisorUnderProjection.Point(under, _ui, reticle.TransformPoint(Vector3.up), out _, out var ux, out var uy))
                return false;
            unitX = (float)Math.Sqrt((rx - ox) * (rx - ox) + (ry - oy) * (ry - oy));
            unitY = (float)Math.Sqrt((ux - ox) * (ux - ox) + (uy - oy) * (uy - oy));
            return unitX > 0f && unitY > 0f;
        }

        private bool Same(in ReticleFrame frame, in VisorPictureView view, float unitX, float unitY)
        {
            ref readonly var d = ref _drawnFrame;
            if (frame.WeaponCount != d.WeaponCount || frame.TargetCount != d.TargetCount
                || frame.MarkCount != d.MarkCount || frame.WeaponShare != d.WeaponShare
                || frame.TargetShare != d.TargetShare || frame.TargetDisabled != d.TargetDisabled
                || frame.WeaponRadius != d.WeaponRadius || frame.HitStrength != d.HitStrength
                || frame.HitScale != d.HitScale || frame.Fade != d.Fade
                || unitX != _drawnUnitX || unitY != _drawnUnitY || !Same(in view, in _drawnView))
                return false;
            // Only the first SegmentCount segments are compared, matching what Remember copied.
            for (int i = SegmentCount(in frame), j = 0; j < i; j++)
            {
                var a = frame.Segments[j]; var b = _drawnSegments[j];
                if (a.X != b.X || a.Y != b.Y || a.Width != b.Width || a.Height != b.Height
                    || a.RotationDegrees != b.RotationDegrees || a.Opacity != b.Opacity) return false;
            }
            return true;
        }

        // The frame is kept without its segment array; the segments are
        // copied into _drawnSegments alongside it.
        private void Remember(in ReticleFrame frame, in VisorPictureView view, float unitX, float unitY)
        {
            // The stored frame gets a null segment array, so its segments are read only from
            // _drawnSegments.
            _drawnFrame = new ReticleFrame(null, frame.WeaponShape, frame.WeaponCount,
                frame.TargetShape, frame.TargetCount, frame.WeaponShare, frame.TargetShare,
                frame.WeaponRadius, frame.RestRadius, frame.HitStrength, frame.HitScale,
                frame.Fade, frame.MarkCount);
            _drawnView = view;
            _drawnUnitX = unitX; _drawnUnitY = unitY;
            for (int i = SegmentCount(in frame), j = 0; j < i; j++) _drawnSegments[j] = frame.Segments[j];
        }

        private void Rest(in ReticleFrame frame, in VisorPictureView view, float unitX, float unitY)
        {
            // A shape counts only when at least one of its segments is present, so changing a
            // shape whose count is zero causes no new rest computation.
            var weapon = frame.WeaponCount > 0 ? frame.WeaponShape : ReticleShape.None;
            var target = frame.TargetCount > 0 ? frame.TargetShape : ReticleShape.None;
            bool mark = frame.MarkCount > 0;
            if (_rested && weapon == _restWeapon && target == _restTarget && mark == _restMark
                && frame.RestRadius == _restRadius && unitX == _restUnitX && unitY == _restUnitY
                && Same(in view, in _restView))
                return;
            _rested = true;
            _restWeapon = weapon; _restTarget = target; _restMark = mark;
            _restRadius = frame.RestRadius; _restUnitX = unitX; _restUnitY = unitY; _restView = view;
            // Fills _restSegments and returns the reach and weapon radius, which are handed to the
            // shared VisorCrosshairReach.
            VisorCrosshairModel.Rest(view, unitX, unitY, frame, _restSegments, out var reach, out var weaponRadius);
            _reach.Reach = reach;
            _reach.WeaponRadius = weaponRadius;
        }

        /// <summary>
        /// Views are treated as equal when centre and gain match on both axes.
        /// </summary>
        private static bool Same(in VisorPictureView a, in VisorPictureView b)
            => a.CentreX == b.CentreX && a.CentreY == b.CentreY
            && a.GainX == b.GainX && a.GainY == b.GainY;

        private int SegmentCount(in ReticleFrame frame)
        {
            if (frame.Segments == null) return 0;
            // Sums the weapon, target and mark counts, then limits the total by the frame's array
            // length and the 16-slot cache and floors it at zero: counts 4, 4 and 1 with a
            // 12-element array give 9, while a 20-element array with counts summing 18 gives 16.
            return Math.Max(0, Math.Min(frame.WeaponCount + frame.TargetCount + frame.MarkCount,
                Math.Min(frame.Segments.Length, _drawnSegments.Length)));
        }

        // The cover sits only while a reticle is drawn, boxed and not faded out.
        private void Light()
        {
            if (_drawn && _boxed && _drawnFrame.Fade > 0f) _cover.Cover(_ui, _left, _top, _right, _bottom);
            else _cover.Clear();
        }

        private void Drop()
        {
            ClearReticle();
            // The references are nulled after destruction so DrawReticle returns early and
            // UseLight drops again until Build runs.
            if (_marks != null) UnityEngine.Object.DestroyImmediate(_marks.gameObject);
            _marks = null; _glow = null; _ink = null;
        }
    }
}
