using System;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Shared
{
    // ==== ImageStyleSnapshot ================================================

    /// <summary>
    /// Captures and restores an <see cref="Image"/>'s full appearance: sprite,
    /// tint, <see cref="Image.Type"/>, the filled-mode parameters, aspect
    /// behaviour, and enabled state. <c>Restore</c> is safe against the target
    /// having been destroyed — restoring a destroyed object never throws.
    /// </summary>
    internal readonly struct ImageStyleSnapshot
    {
        private readonly Image _target;
        private readonly Sprite _sprite;
        private readonly Color _color;
        private readonly Image.Type _type;
        private readonly Image.FillMethod _fillMethod;
        private readonly int _fillOrigin;
        private readonly bool _fillClockwise;
        private readonly float _fillAmount;
        private readonly bool _preserveAspect;
        private readonly float _pixelsPerUnitMultiplier;
        private readonly bool _enabled;

        private ImageStyleSnapshot(Image target)
        {
            _target = target;
            _sprite = target.sprite;
            _color = target.color;
            _type = target.type;
            _fillMethod = target.fillMethod;
            _fillOrigin = target.fillOrigin;
            _fillClockwise = target.fillClockwise;
            _fillAmount = target.fillAmount;
            _preserveAspect = target.preserveAspect;
            _pixelsPerUnitMultiplier = target.pixelsPerUnitMultiplier;
            _enabled = target.enabled;
        }

        internal Image Target => _target;

        /// <summary>Captures <paramref name="target"/>'s current appearance.</summary>
        internal static ImageStyleSnapshot Capture(Image target)
        {
            // Capturing a null target yields the default snapshot, whose null target makes Restore
            // a no-op.
            if (target == null)
            {
                return default;
            }

            return new ImageStyleSnapshot(target);
        }

        /// <summary>
        /// Writes the captured appearance back onto the target. A no-op once the
        /// target has been destroyed.
        /// </summary>
        internal void Restore()
        {
            // Unity's overloaded equality treats a destroyed Image as null, so a snapshot
            // outliving its target is skipped instead of throwing.
            if (_target == null)
            {
                return;
            }

            _target.sprite = _sprite;
            _target.color = _color;
            _target.type = _type;
            _target.fillMethod = _fillMethod;
            _target.fillOrigin = _fillOrigin;
            _target.fillClockwise = _fillClockwise;
            _target.fillAmount = _fillAmount;
            _target.preserveAspect = _preserveAspect;
            _target.pixelsPerUnitMultiplier = _pixelsPerUnitMultiplier;
            _target.enabled = _enabled;
        }
    }

    // ==== RectSnapshot ======================================================

    /// <summary>
    /// Captures and restores a <see cref="RectTransform"/>'s anchors, pivot,
    /// position, size, parent, sibling order, and scale/rotation.
    /// </summary>
    internal readonly struct RectSnapshot
    {
        private readonly RectTransform _target;
        private readonly Transform _parent;
        private readonly int _siblingIndex;
        private readonly Vector2 _anchorMin;
        private readonly Vector2 _anchorMax;
        private readonly Vector2 _pivot;
        private readonly Vector2 _anchoredPosition;
        private readonly Vector2 _sizeDelta;
        private readonly Vector3 _localScale;
        private readonly Quaternion _localRotation;

        private RectSnapshot(RectTransform target)
        {
            _target = target;
            _parent = target.parent;
            _siblingIndex = target.GetSiblingIndex();
            _anchorMin = target.anchorMin;
            _anchorMax = target.anchorMax;
            _pivot = target.pivot;
            _anchoredPosition = target.anchoredPosition;
            _sizeDelta = target.sizeDelta;
            _localScale = target.localScale;
            _localRotation = target.localRotation;
        }

        internal RectTransform Target => _target;

        /// <summary>Captures <paramref name="target"/>'s current rect placement.</summary>
        internal static RectSnapshot Capture(RectTransform target)
        {
            if (target == null)
            {
                return default;
            }

            return new RectSnapshot(target);
        }

        /// <summary>
        /// Writes the captured placement back onto the target. A no-op once the
        /// target has been destroyed.
        /// </summary>
        internal void Restore()
        {
            if (_target == null)
            {
                return;
            }

            // Reparenting comes first because a sibling index only means something under the
            // captured parent. A snapshot taken at the root has no parent, so both steps are
            // skipped.
            if (_parent != null && _target.parent != _parent)
            {
                // Passing false keeps local values instead of the world position. The captured
                // local values written below then apply under the original parent.
                _target.SetParent(_parent, false);
            }

            if (_parent != null && _target.GetSiblingIndex() != _siblingIndex)
            {
                _target.SetSiblingIndex(_siblingIndex);
            }

            // Anchored position and size delta are measured against the anchors and pivot, so
            // those are written first.
            _target.anchorMin = _anchorMin;
            _target.anchorMax = _anchorMax;
            _target.pivot = _pivot;
            _target.anchoredPosition = _anchoredPosition;
            _target.sizeDelta = _sizeDelta;
            _target.localScale = _localScale;
            _target.localRotation = _localRotation;
        }
    }

    // ==== CanvasGroupSnapshot ===============================================

    /// <summary>
    /// Captures and restores a <see cref="CanvasGroup"/>'s alpha, interaction
    /// flags, and enabled state.
    /// </summary>
    internal readonly struct CanvasGroupSnapshot
    {
        private readonly CanvasGroup _target;
        private readonly float _alpha;
        private readonly bool _interactable;
        private readonly bool _blocksRaycasts;
        private readonly bool _ignoreParentGroups;
        private readonly bool _enabled;

        private CanvasGroupSnapshot(CanvasGroup target)
        {
            _target = target;
            _alpha = target.alpha;
            _interactable = target.interactable;
            _blocksRaycasts = target.blocksRaycasts;
            _ignoreParentGroups = target.ignoreParentGroups;
            _enabled = target.enabled;
        }

        internal CanvasGroup Target => _target;

        /// <summary>Captures <paramref name="target"/>'s current group state.</summary>
        internal static CanvasGroupSnapshot Capture(CanvasGroup target)
        {
            if (target == null)
            {
                return default;
            }

            return new CanvasGroupSnapshot(target);
        }

        /// <summary>
        /// Writes the captured state back onto the target. A no-op once the target
        /// has been destroyed.
        /// </summary>
        internal void Restore()
        {
            if (_target == null)
            {
                return;
            }

            _target.alpha = _alpha;
            _target.interactable = _interactable;
            _target.blocksRaycasts = _blocksRaycasts;
            _target.ignoreParentGroups = _ignoreParentGroups;
            _target.enabled = _enabled;
        }
    }

    // ==== HudTweenDriver ====================================================

    /// <summary>
    /// A preallocated, multi-track, unscaled-time tween player for HUD motion. Two
    /// HUD widgets can move concurrently without sharing state: each one
    /// <see cref="Register"/>s a track and drives it independently. The driver
    /// sleeps — <c>enabled = false</c> — unless a track is playing.
    /// <para>
    /// <see cref="Register"/> grows its backing arrays only when a new track is
    /// added, never per frame.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class HudTweenDriver : MonoBehaviour
    {
        /// <summary>
        /// Capacity doubles from here when full, for example 4, 8, 16. It is never zero, so the
        /// doubling always grows.
        /// </summary>
        private const int InitialCapacity = 4;

        private Action<float>[] _apply = new Action<float>[InitialCapacity];
        private float[] _time = new float[InitialCapacity];
        private float[] _duration = new float[InitialCapacity];
        private HudEase[] _ease = new HudEase[InitialCapacity];
        private bool[] _active = new bool[InitialCapacity];
        private int _count;
        private int _activeCount;

        /// <summary>
        /// Returns <paramref name="host"/>'s driver, adding one when absent. An
        /// existing driver is returned untouched; a newly added driver starts asleep.
        /// </summary>
        internal static HudTweenDriver Ensure(GameObject host)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            HudTweenDriver driver = host.GetComponent<HudTweenDriver>();
            if (driver != null)
            {
                return driver;
            }

            driver = host.AddComponent<HudTweenDriver>();
            // A fresh driver starts disabled so Update costs nothing until the first Play.
            driver.enabled = false;
            return driver;
        }

        /// <summary>
        /// Registers a track and returns its index. <paramref name="apply"/> receives
        /// the eased progress in <c>[0,1]</c> on every driven frame (including the
        /// first).
        /// </summary>
        internal int Register(Action<float> apply)
        {
            if (apply == null)
            {
                throw new ArgumentNullException(nameof(apply));
            }

            if (_count == _apply.Length)
            {
                int newCapacity = _count * 2;
                Array.Resize(ref _apply, newCapacity);
                Array.Resize(ref _time, newCapacity);
                Array.Resize(ref _duration, newCapacity);
                Array.Resize(ref _ease, newCapacity);
                Array.Resize(ref _active, newCapacity);
            }

            _apply[_count] = apply;
            // Indices are handed out densely from 0 and never reused. A track stays registered for
            // the driver's lifetime.
            return _count++;
        }

        /// <summary>
        /// Plays a registered track to completion over <paramref name="duration"/> with
        /// the given easing, after an optional <paramref name="delay"/>. Restarting a
        /// playing track replaces it. The start value is applied on the play call
        /// itself. Returns the total time until the track ends (delay plus duration),
        /// or zero when the driver has been destroyed.
        /// </summary>
        internal float Play(int track, float duration, HudEase ease, float delay = 0f)
        {
            CheckTrack(track);

            // The driver may have been destroyed during a scene change while its owner
            // is still using it: a destroyed driver plays nothing.
            if (this == null)
            {
                return 0f;
            }

            // Negative and NaN values both fail the comparison and clamp to zero.
            duration = duration > 0f ? duration : 0f;
            delay = delay > 0f ? delay : 0f;
            _duration[track] = duration;
            _ease[track] = ease;
            // The clock starts at minus the delay and Update counts up to zero before easing
            // begins. With delay 0.2 and duration 0.5, motion runs from 0.2 s to 0.7 s, and 0.7 is
            // returned.
            _time[track] = -delay;
            // Restarting an already active track must not count it twice, or the driver would
            // never go back to sleep.
            if (!_active[track])
            {
                _active[track] = true;
                _activeCount++;
            }

            // If the start callback throws, ApplyTrack deactivates the track. The next Update then
            // finds no active tracks and disables the driver.
            enabled = true;
            ApplyTrack(track, 0f);
            return delay + duration;
        }

        /// <summary>
        /// Stops one track, optionally snapping it to its end state. Idempotent:
        /// stopping a quiet track does nothing.
        /// </summary>
        internal void Stop(int track, bool snapToEnd)
        {
            CheckTrack(track);
            if (!_active[track])
            {
                return;
            }

            // Deactivating before the snap lets ApplyTrack's catch see the track as inactive, so
            // the count is not decremented twice.
            Deactivate(track);
            // Bookkeeping is updated even on a destroyed driver, but nothing calls into the
            // destroyed component.
            bool alive = this != null;
            if (snapToEnd && alive)
            {
                ApplyTrack(track, 1f);
            }

            if (_activeCount == 0 && alive)
            {
                enabled = false;
            }
        }

        /// <summary>
        /// Stops every playing track, optionally snapping each to its end state,
        /// and sleeps.
        /// </summary>
        internal void StopAll(bool snapToEnd)
        {
            bool alive = this != null;
            for (int i = 0; i < _count; i++)
            {
                if (_active[i])
                {
                    Deactivate(i);
                    if (snapToEnd && alive)
                    {
                        ApplyTrack(i, 1f);
                    }
                }
            }

            if (_activeCount == 0 && alive)
            {
                enabled = false;
            }
        }

        private void Update()
        {
            // Unscaled time keeps HUD motion running while the game's time scale is zero or
            // slowed.
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < _count; i++)
            {
                if (!_active[i])
                {
                    continue;
                }

                float elapsed = _time[i] + dt;
                _time[i] = elapsed;
                // The track is still in its delay, and the start value applied by Play holds.
                if (elapsed < 0f)
                {
                    continue;
                }

                float duration = _duration[i];
                // A zero-duration track ends on its first frame past the delay. This also keeps
                // the division below from dividing by zero.
                if (elapsed >= duration)
                {
                    // The track is deactivated before the final apply. A callback that calls Play
                    // on the same track then restarts it cleanly, and a throwing callback cannot
                    // decrement the count twice.
                    Deactivate(i);
                    ApplyTrack(i, 1f);
                    continue;
                }

                // Here 0 <= elapsed < duration, so the raw progress lies in [0,1). For example,
                // 0.25 s into a 0.5 s track gives 0.5 before easing.
                ApplyTrack(i, HudEasing.Evaluate(_ease[i], elapsed / duration));
            }

            // The driver sleeps once the last track finishes, so Update stops running every frame.
            if (_activeCount == 0)
            {
                enabled = false;
            }
        }

        /// <summary>
        /// Callers must check the track is active first, otherwise the active count drifts below
        /// the true number.
        /// </summary>
        private void Deactivate(int track)
        {
            _active[track] = false;
            _activeCount--;
        }

        // A throwing callback never propagates into Unity's message loop: the track
        // is stopped and the failure logged, once per throw.
        private void ApplyTrack(int track, float value)
        {
            try
            {
                _apply[track](value);
            }
            catch (Exception ex)
            {
                // The failing call may come after the caller already deactivated the track, as on
                // the final frame or a snap, so this guard prevents a double decrement.
                if (_active[track])
                {
                    Deactivate(track);
                }

                UiPlugin.Log?.LogWarning(
                    $"[SYVADEX] HUD theme motion track {track} on '{name}' failed and stopped: {ex.Message}");
            }
        }

        private void CheckTrack(int track)
        {
            // The unsigned cast turns a negative index into a huge one, so a single comparison
            // rejects both ends.
            if ((uint)track >= (uint)_count)
            {
                throw new ArgumentOutOfRangeException(nameof(track), track, "Not a registered motion track.");
            }
        }
    }
}
