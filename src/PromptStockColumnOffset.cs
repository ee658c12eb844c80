/*
 * Moves a set of vanilla text rows down in their parents' local space so the top of the column
 * sits no higher than a reserved distance from the screen top, given in 1080-pixel-tall reference
 * units. Tick is the per-frame entry: it captures a new rows array with its authored positions,
 * schedules a measurement for the next frame whenever screen size, root canvas scale or the HUD
 * scale watch changes, and rewrites each row's anchored y. Measure projects the authored
 * rectangles to screen space to find the column top and each parent's
 * local-units-per-reference-unit ratio. The static policy turns those numbers into shifts and
 * returns zero for unusable input.
 */
using System;
using UnityEngine;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Shifts vanilla's control-tip rows down so their column clears a reserved top edge given in
    // 1080p reference units. Each row converts that value through its own parent transform, the
    // measurement is taken a frame after the screen, canvas scale or HUD scale changes, and the
    // authored position is written back when the feature stops applying or the lines are released.
    internal sealed class PromptStockColumnOffset
    {
        /// <summary>
        /// Outermost Canvas above the first non-null row, found at capture; its render mode, camera
        /// and scale factor feed measurement and change detection.
        /// </summary>
        private Canvas _rootCanvas;
        /// <summary>
        /// Screen size, canvas scale factor and HUD scale state as recorded by ScheduleMeasure;
        /// ScreenChanged compares the live values against these.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;
        private float _scaleFactor;
        private HudScaleWatch _hudScale;

        /// <summary>
        /// Called each frame with the current rows; reservedTop1080 is the reserved distance from
        /// the screen top in 1080 reference units.
        /// </summary>
        internal void Tick(TextMeshProUGUI[] lines, bool applies, float reservedTop1080)
        {
            // A different array reference means different rows: the old ones are forgotten without
            // their authored position being written back, and the new ones are captured only while
            // the feature applies.
            if (lines != _lines)
            {
                Forget();
                if (lines == null || !applies) return;
                Capture(lines);
            }
            // Reached with nothing captured when a new or null array arrived on a frame where the
            // feature did not apply.
            if (_lines == null) return;

            if (!applies)
            {
                // The flag makes the restore happen once per switch-off instead of every frame.
                if (!_atAuthored)
                {
                    WriteAuthored();
                    _atAuthored = true;
                }
                return;
            }
            _atAuthored = false;

            if (ScreenChanged()) ScheduleMeasure();
            // Measure runs on or after the scheduled frame, so the first Tick after Capture still
            // has a NaN column top, which LocalShift turns into no shift.
            if (_measureFrame >= 0 && Time.frameCount >= _measureFrame) Measure();

            // The result is passed to LocalShift as the reserved edge that the measured column top
            // is compared against.
            float delta = HudScaleGeometry.ReservedEdge(reservedTop1080, _boxCentre1080, _boxScale);
            for (int i = 0; i < _count; i++)
            {
                RectTransform rect = _rects[i];
                if (rect == null) continue;
                // Example: reserved edge 120, column top 100 and 2 local units per reference unit
                // give a shift of 40, so a row authored at y = -10 goes to y = -50, lower on
                // screen because a usable ratio requires local up to map to screen up.
                float desiredY = _authored[i].y - PromptStockColumnPolicy.LocalShift(
                    delta, _columnTop1080, _unitsPer1080[i]);
                Vector2 a = rect.anchoredPosition;
                // Writes only when off by more than PositionEpsilon, so a row already in place is
                // not reassigned every frame.
                if (Mathf.Abs(a.y - desiredY) > PositionEpsilon)
                    rect.anchoredPosition = new Vector2(a.x, desiredY);
            }
        }

        /// <summary>
        /// Authored positions are written back only for the array that was captured; either way
        /// every reference is dropped.
        /// </summary>
        internal void Release(TextMeshProUGUI[] lines)
        {
            if (lines != null && lines == _lines) WriteAuthored();
            Forget();
        }

        private void Forget()
        {
            // Clears only the used slots so the buffers can be reused by the next Capture without
            // keeping old transforms alive.
            for (int i = 0; i < _count; i++) _rects[i] = null;
            _count = 0;
            _lines = null;
            _atAuthored = false;
            // NaN column top and box centre keep LocalShift at zero until the next measurement.
            _columnTop1080 = float.NaN;
            _boxCentre1080 = float.NaN;
            _boxScale = 1f;
            _measureFrame = -1;
            _rootCanvas = null;
        }

        private void Capture(TextMeshProUGUI[] lines)
        {
            _lines = lines;
            _count = lines.Length;
            // Buffers only grow; a shorter array reuses them and _count bounds every loop.
            if (_rects.Length < _count)
            {
                _rects = new RectTransform[_count];
                _authored = new Vector2[_count];
                _unitsPer1080 = new float[_count];
            }
            for (int i = 0; i < _count; i++)
            {
                // A null line keeps its slot with a null rect and is skipped by every later loop.
                RectTransform rect = lines[i] != null ? lines[i].rectTransform : null;
                _rects[i] = rect;
                _authored[i] = rect != null ? rect.anchoredPosition : Vector2.zero;
                _unitsPer1080[i] = 0f;
                // Only the first live row is used to find the canvas.
                if (_rootCanvas == null && rect != null) _rootCanvas = FindRootCanvas(rect);
            }
            // The captured positions are the current ones, so the rows count as authored until a
            // frame where the feature applies.
            _atAuthored = true;
            // Runs after the canvas search so the recorded scale factor is the canvas's, not the 0
            // fallback.
            ScheduleMeasure();
        }

        private void WriteAuthored()
        {
            for (int i = 0; i < _count; i++)
            {
                RectTransform rect = _rects[i];
                if (rect == null) continue;
                Vector2 a = rect.anchoredPosition;
                if (Mathf.Abs(a.y - _authored[i].y) > PositionEpsilon)
                    rect.anchoredPosition = new Vector2(a.x, _authored[i].y);
            }
        }

        /// <summary>
        /// Any of the three triggers reschedules; the recorded values change only in
        /// ScheduleMeasure.
        /// </summary>
        private bool ScreenChanged()
        {
            if (Screen.width != _screenWidth || Screen.height != _screenHeight) return true;
            if (_rootCanvas != null && _rootCanvas.scaleFactor != _scaleFactor) return true;
            return _hudScale.Stale;
        }

        private void ScheduleMeasure()
        {
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
            // 0 when there is no canvas; _rootCanvas stays null until Forget, so ScreenChanged
            // never compares against it.
            _scaleFactor = _rootCanvas != null ? _rootCanvas.scaleFactor : 0f;
            _hudScale.Measured();
            // Measure waits until the following frame instead of running in this Tick.
            _measureFrame = Time.frameCount + 1;
        }

        private void Measure()
        {
            _measureFrame = -1;
            // Screen-space-overlay canvases project with a null camera; other render modes use the
            // canvas's world camera.
            Camera camera = _rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _rootCanvas.worldCamera
                : null;
            float screenHeight = Screen.height;
            // Starts at negative infinity so the first corner wins; with no live rows it stays
            // there and ColumnTop1080 returns NaN.
            float columnTop = float.NegativeInfinity;
            Transform previousParent = null;
            float screenDyPerLocalUnit = 0f;

            for (int i = 0; i < _count; i++)
            {
                RectTransform rect = _rects[i];
                if (rect == null) continue;

                Transform parent = rect.parent;
                // Consecutive rows under the same parent reuse the previous ratio instead of
                // projecting again.
                if (parent != previousParent)
                {
                    previousParent = parent;
                    screenDyPerLocalUnit = ScreenDyPerLocalUnit(camera, parent);
                }
                _unitsPer1080[i] = PromptStockColumnPolicy.LocalUnitsPer1080(screenHeight, screenDyPerLocalUnit);

                // Project the authored rectangle itself: changing anchoredPosition would
                // also move vanilla's own current-frame geometry on this synchronous rebuild.
                float deltaScreenY = (rect.anchoredPosition.y - _authored[i].y) * screenDyPerLocalUnit;
                rect.GetWorldCorners(_corners);
                for (int c = 0; c < _corners.Length; c++)
                {
                    // Screen y grows upward, so the largest corner y over all rows is the column's
                    // top edge.
                    float topY = RectTransformUtility.WorldToScreenPoint(camera, _corners[c]).y - deltaScreenY;
                    if (topY > columnTop) columnTop = topY;
                }
            }
            // Example: on a 2160-pixel-tall screen a top at screen y 1960 is 200 pixels below the
            // top, which is 100 reference units.
            _columnTop1080 = PromptStockColumnPolicy.ColumnTop1080(columnTop, screenHeight);
            HUDManager hud = HUDManager.Instance;
            GameObject box = hud != null ? hud.HUDContainer : null;
            _boxScale = HudScale.StockBoxScale;
            // The HUD container's pivot is converted the same way, into reference units below the
            // screen top; with no container it is NaN.
            _boxCentre1080 = box != null
                ? PromptStockColumnPolicy.ColumnTop1080(
                    RectTransformUtility.WorldToScreenPoint(camera, box.transform.position).y,
                    screenHeight)
                : float.NaN;
        }

        /// <summary>
        /// Screen pixels moved per local unit of upward travel in the parent, found by projecting
        /// the parent's local origin and the point one unit above it.
        /// </summary>
        private static float ScreenDyPerLocalUnit(Camera camera, Transform parent)
        {
            if (parent == null) return 0f;
            float origin = RectTransformUtility.WorldToScreenPoint(
                camera,
                parent.TransformPoint(Vector3.zero)).y;
            return RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.up)).y - origin;
        }

        /// <summary>
        /// Keeps walking past matches, so the outermost Canvas on the path to the root is returned,
        /// not the nearest.
        /// </summary>
        private static Canvas FindRootCanvas(Transform node)
        {
            Canvas found = null;
            while (node != null)
            {
                Canvas c = node.GetComponent<Canvas>();
                if (c != null) found = c;
                node = node.parent;
            }
            return found;
        }

        private TextMeshProUGUI[] _lines;
        private int _count;
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Per-row buffers indexed like the captured array: row transform, authored anchored
        /// position and local units per reference unit.
        /// </summary>
        private RectTransform[] _rects = new RectTransform[0];
        private Vector2[] _authored = new Vector2[0];
        private float[] _unitsPer1080 = new float[0];
        /// <summary>
        /// Measured column top in reference units below the screen top; NaN until measured.
        /// </summary>
        private float _columnTop1080 = float.NaN;
        /// <summary>
        /// Frame on which Measure should run, or -1 when none is pending.
        /// </summary>
        private int _measureFrame = -1;
        private float _boxCentre1080 = float.NaN;
        private float _boxScale = 1f;
        // Whether the vanilla stock rows are currently at their authored position. Held as a flag (not only a
        // null _lines) so an inactive stock does not restore every frame while still releasing the instant the
        // feature is off or the stock reappears.
        private bool _atAuthored;
        /// <summary>
        /// In the rows' local units.
        /// </summary>
        private const float PositionEpsilon = 0.01f;
    }

    internal static class PromptStockColumnPolicy
    {
        private const float ReferenceHeight = 1080f;

        /// <summary>
        /// Applies only when no surface owner holds the HUD and the effective tooltip style is not
        /// Minimal.
        /// </summary>
        internal static bool Applies(HudSurfaceOwner owner, VanillaTooltipType chosen, HudTheme theme)
        {
            return owner.Kind == HudSurfaceOwnerKind.None
                && VanillaTooltipPolicy.Effective(chosen, theme, owner) != VanillaTooltipType.Minimal;
        }

        internal static float LocalShift(float reservedTop1080, float columnTop1080, float localUnitsPer1080)
        {
            // Any NaN, infinite or negative input, or a reserved edge of zero, yields no shift.
            if (!IsUsable(reservedTop1080) || !IsUsable(columnTop1080) || !IsUsable(localUnitsPer1080)
                || reservedTop1080 <= 0f) return 0f;
            // A column already below the reserved edge clamps to zero, so rows are only pushed
            // down, never pulled up.
            float shift = Math.Max(0f, reservedTop1080 - columnTop1080) * localUnitsPer1080;
            return IsUsable(shift) ? shift : 0f;
        }

        internal static float ColumnTop1080(float topScreenY, float screenHeight)
        {
            if (!IsUsable(screenHeight) || screenHeight <= 0f
                || float.IsNaN(topScreenY) || float.IsInfinity(topScreenY)) return float.NaN;
            // Distance from the screen top, scaled so the full screen height maps to 1080.
            return (screenHeight - topScreenY) * ReferenceHeight / screenHeight;
        }

        internal static float LocalUnitsPer1080(float screenHeight, float screenDyPerLocalUnit)
        {
            if (!IsUsable(screenHeight)
                || screenHeight <= 0f
                || !IsUsable(screenDyPerLocalUnit)
                || screenDyPerLocalUnit <= 0.0001f)
            {
                return 0f;
            }
            // Example: a 2160-pixel screen where the parent moves 1 screen pixel per local unit
            // gives 2160 / (1080 × 1) = 2 local units per reference unit.
            return screenHeight / (ReferenceHeight * screenDyPerLocalUnit);
        }

        /// <summary>
        /// Finite and non-negative.
        /// </summary>
        private static bool IsUsable(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
