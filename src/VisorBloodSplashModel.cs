/*
 * Decides whether a gore burst splashes the visor and where, and limits how often splashes are
 * accepted. Evaluate works only on values the caller has already computed (camera and body
 * positions, and the burst's viewport point) and returns a VisorBloodSplash whose default value
 * means no hit. An ordinary burst must be within a weight-scaled range, on screen within a margin,
 * and spraying toward the camera. A gib only has to be within GibRangeMetres and is pinned to a
 * screen edge when it is off screen. VisorBloodSplashRateGate keeps a ring of accept times that
 * enforces a minimum gap and a cap per window.
 */
using System;
using UnityEngine;

namespace SYVADEX
{
    /// The pure decision: is a gore burst, given its distance from the local camera and the
    /// direction it sprays, close enough to paint the visor, and where. Unity only; no game reference.
    internal readonly struct VisorBloodSplash
    {
        /// <summary>
        /// False only in the default value, which is how Evaluate reports no splash. Viewport and
        /// Distance are then zero.
        /// </summary>
        internal readonly bool Hit;
        internal readonly Vector2 Viewport;
        internal readonly float Distance;

        internal VisorBloodSplash(Vector2 viewport, float distance)
        {
            Hit = true;
            Viewport = viewport;
            Distance = distance;
        }
    }

    internal static class VisorBloodSplashModel
    {
        /// <summary>
        /// Bursts closer than this to the camera count as the local player's own body and never
        /// splash.
        /// </summary>
        internal const float OwnTorsoMetres = 0.6f;
        internal const float OwnBodyRadiusMetres = 0.45f;
        /// <summary>
        /// Range is 2.5 + 2.5 × min(1, weight): weight 0.4 gives 3.5 m, and any weight of 1 or more
        /// gives 5 m.
        /// </summary>
        internal const float RangeBaseMetres = 2.5f;
        internal const float RangePerWeightMetres = 2.5f;
        /// <summary>
        /// Viewport x and y are accepted from -0.1 to 1.1. A point in the margin is then clamped to
        /// the edge.
        /// </summary>
        internal const float ViewportMargin = 0.1f;
        /// <summary>
        /// Lower bound on the cosine between the spray and the burst-to-camera line, which allows
        /// up to about 78 degrees off.
        /// </summary>
        internal const float SprayFacingMin = 0.2f;
        internal const float GibRangeMetres = 5f;
        /// <summary>
        /// Together with the next two values: at most 3 splashes in any 1 s window, each at least
        /// 0.15 s after the one before.
        /// </summary>
        internal const int MaxSplashesPerSecond = 3;
        internal const float RateWindowSeconds = 1f;
        internal const float MinSplashGapSeconds = 0.15f;
        internal const float SplashJitter = 0.05f;
        /// <summary>
        /// Directions shorter than 0.01 count as having no direction.
        /// </summary>
        internal const float DirectionEpsilonSqr = 0.0001f;
        private const float ViewCentreEpsilon = 0.0001f;

        internal static VisorBloodSplash Evaluate(
            Vector3 cameraPosition,
            Vector3 bodyPosition,
            Vector3 viewportPoint,
            Vector3 origin,
            Vector3 direction,
            float weight,
            bool isGib = false)
        {
            // Written as !(weight > 0) so that NaN is rejected along with zero and negative
            // weights.
            if (!(weight > 0f))
            {
                return default;
            }

            float w = Math.Min(1f, weight);
            // This vector points from the burst to the camera, and the facing test below reuses
            // it.
            float dx = cameraPosition.x - origin.x;
            float dy = cameraPosition.y - origin.y;
            float dz = cameraPosition.z - origin.z;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);

            if (distance < OwnTorsoMetres)
            {
                return default;
            }

            float ox = origin.x - bodyPosition.x;
            float oz = origin.z - bodyPosition.z;
            // A burst inside the body's horizontal radius and below eye height is treated as the
            // local player's own body.
            if (ox * ox + oz * oz < OwnBodyRadiusMetres * OwnBodyRadiusMetres && origin.y < cameraPosition.y)
            {
                return default;
            }

            // Gibs skip the range, on-screen and facing tests below.
            if (isGib)
            {
                return EvaluateGib(viewportPoint, distance);
            }

            float range = RangeBaseMetres + RangePerWeightMetres * w;
            if (distance > range)
            {
                return default;
            }

            if (viewportPoint.z <= 0f)
            {
                return default;
            }

            if (!WithinViewMargin(viewportPoint.x) || !WithinViewMargin(viewportPoint.y))
            {
                return default;
            }

            // With no usable direction the facing test is skipped, so a directionless burst can
            // still splash.
            float dn2 = direction.x * direction.x + direction.y * direction.y + direction.z * direction.z;
            if (dn2 > DirectionEpsilonSqr)
            {
                float dot = (direction.x * dx) + (direction.y * dy) + (direction.z * dz);
                // Facing is the cosine between the spray and the burst-to-camera line: 1 when
                // spraying straight at the camera, 0 when perpendicular, and that is rejected.
                float facing = dot / ((float)Math.Sqrt(dn2) * distance);
                if (facing <= SprayFacingMin)
                {
                    return default;
                }
            }

            return new VisorBloodSplash(new Vector2(Clamp01(viewportPoint.x), Clamp01(viewportPoint.y)), distance);
        }

        private static VisorBloodSplash EvaluateGib(Vector3 viewportPoint, float distance)
        {
            // Negated so that a NaN distance is also rejected.
            if (!(distance <= GibRangeMetres))
            {
                return default;
            }
            return new VisorBloodSplash(GibViewPoint(viewportPoint), distance);
        }

        private static Vector2 GibViewPoint(Vector3 viewportPoint)
        {
            if (viewportPoint.z > 0f && WithinViewMargin(viewportPoint.x) && WithinViewMargin(viewportPoint.y))
            {
                return new Vector2(Clamp01(viewportPoint.x), Clamp01(viewportPoint.y));
            }

            // Off-screen gibs are pinned to the edge along the line from screen centre. Behind the
            // camera the projection is mirrored, so the offset is flipped.
            float pointingX = viewportPoint.x - 0.5f;
            float pointingY = viewportPoint.y - 0.5f;
            if (viewportPoint.z <= 0f)
            {
                pointingX = -pointingX;
                pointingY = -pointingY;
            }

            float right = Math.Abs(pointingX);
            float up = Math.Abs(pointingY);
            // A gib dead centre, or with a NaN offset, splashes the middle of the visor.
            if (!(Math.Max(right, up) > ViewCentreEpsilon))
            {
                return new Vector2(0.5f, 0.5f);
            }

            // The longer axis is scaled onto the edge. For viewport (1.3, 0.7, z > 0) the offset
            // is (0.8, 0.2), which gives x = 1 and y = 0.5 + 0.2 × 0.5 / 0.8 = 0.625.
            if (right >= up)
            {
                return new Vector2(
                    pointingX > 0f ? 1f : 0f,
                    Clamp01(0.5f + pointingY * (0.5f / right)));
            }

            return new Vector2(
                Clamp01(0.5f + pointingX * (0.5f / up)),
                pointingY > 0f ? 1f : 0f);
        }

        private static bool WithinViewMargin(float t)
        {
            return t >= -ViewportMargin && t <= 1f + ViewportMargin;
        }

        private static float Clamp01(float value)
        {
            // NaN maps to 0 rather than passing through.
            if (float.IsNaN(value) || value <= 0f)
            {
                return 0f;
            }
            return value >= 1f ? 1f : value;
        }
    }

    internal sealed class VisorBloodSplashRateGate
    {
        /// <summary>
        /// A ring of the last three accepted times. _oldest is its start and _count is how many
        /// slots are filled.
        /// </summary>
        private readonly float[] _times = new float[VisorBloodSplashModel.MaxSplashesPerSecond];
        private int _count;
        private int _oldest;

        /// <summary>
        /// For example, _oldest 2 with _count 3 gives (2 + 3 - 1) % 3 = 1.
        /// </summary>
        private int Newest => (_oldest + _count - 1) % _times.Length;

        internal bool TryAccept(float now)
        {
            if (_count > 0 && now - _times[Newest] < VisorBloodSplashModel.MinSplashGapSeconds)
            {
                return false;
            }

            // When the ring is full, the oldest accept must be at least 1 s old, so a fourth
            // splash within 1 s of the first is refused.
            if (_count == _times.Length && now - _times[_oldest] < VisorBloodSplashModel.RateWindowSeconds)
            {
                return false;
            }

            if (_count < _times.Length)
            {
                _times[(_oldest + _count) % _times.Length] = now;
                _count++;
            }
            else
            {
                // A full ring overwrites its oldest slot and moves the start on, so that slot
                // becomes the newest.
                _times[_oldest] = now;
                _oldest = (_oldest + 1) % _times.Length;
            }
            return true;
        }

        internal void Reset()
        {
            // Stale times stay in the array but are never read while _count is 0.
            _count = 0;
            _oldest = 0;
        }
    }
}
