using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// What the producer currently in flight established about its own damage origin: either a
    /// fixed point, or an owner whose position is read later.
    /// </summary>
    internal readonly struct DamageSourceRecord
    {
        /// <summary>
        /// A set Owner means a deferred record. A null Owner on a set record means Point is the
        /// fixed origin.
        /// </summary>
        internal readonly object Owner;
        internal readonly Vector3 Point;
        internal readonly bool IsSet;

        private DamageSourceRecord(object owner, Vector3 point)
        {
            Owner = owner;
            Point = point;
            // IsSet becomes true only through this constructor. default(DamageSourceRecord) stays
            // unset, and None relies on that.
            IsSet = true;
        }

        internal static DamageSourceRecord None
        {
            get { return new DamageSourceRecord(); }
        }

        internal static DamageSourceRecord AtPoint(Vector3 point)
        {
            return new DamageSourceRecord(null, point);
        }

        /// <summary>
        /// A producer whose origin must be read later, at DamagePlayer. Only the owner object is
        /// stored.
        /// </summary>
        internal static DamageSourceRecord Deferred(object owner)
        {
            // A null owner gives None rather than a set record that could never resolve.
            return owner != null ? new DamageSourceRecord(owner, new Vector3()) : None;
        }
    }

    /// <summary>
    /// Resolves the damage source point. A scoped producer record is used first. Failing that, a
    /// point is derived from the hit force, or the result is unknown. Scopes are entered by the
    /// patch prefixes and restored by their finalizers.
    /// </summary>
    internal static class DamageSourceResolver
    {
        // Distance behind the player, against the force direction, used as the fallback source
        // point.
        private const float ForceFallbackDistance = 2f;

        /// <summary>
        /// This is a single shared slot. Nesting still works because each Enter hands back the
        /// outer record for its matching Exit.
        /// </summary>
        internal static DamageSourceRecord Current;

        /// <summary>
        /// Sets the new record and returns the previous one, which the caller restores through
        /// <see cref="Exit"/>.
        /// </summary>
        internal static DamageSourceRecord Enter(DamageSourceRecord record)
        {
            var previous = Current;
            Current = record;
            return previous;
        }

        internal static void Exit(DamageSourceRecord previous)
        {
            Current = previous;
        }

        /// <summary>
        /// The scoped point of a record. An unset record yields null. A point record yields its
        /// point. An owner record yields the owner's current position, or null when the owner no
        /// longer resolves.
        /// </summary>
        internal static System.Nullable<Vector3> ScopedPoint(DamageSourceRecord record, System.Func<object, System.Nullable<Vector3>> ownerPosition)
        {
            if (!record.IsSet)
            {
                return null;
            }

            // Point is read only for owner-less records. For deferred records it is the zero
            // vector and is ignored.
            return record.Owner == null ? (System.Nullable<Vector3>)record.Point : ownerPosition(record.Owner);
        }

        internal static System.Nullable<Vector3> Resolve(System.Nullable<Vector3> scopedPoint, Vector3 force, CauseOfDeath cause, Vector3 playerPosition)
        {
            if (scopedPoint.HasValue)
            {
                return scopedPoint;
            }

            // A zero force gives null, not a fallback from a zero normal.
            if (force.sqrMagnitude > 0f && !IsDirectionless(cause))
            {
                // Example: player at (0,0,0), force (0,0,5) -> normalized (0,0,1) -> source at
                // (0,0,-2).
                return playerPosition - force.normalized * ForceFallbackDistance;
            }

            return null;
        }

        internal static bool IsDirectionless(CauseOfDeath cause)
        {
            switch (cause)
            {
                // For these causes the force is not treated as a damage direction.
                case CauseOfDeath.Crushing:
                case CauseOfDeath.Inertia:
                    return true;
            }

            // Crushing, Inertia and Gravity count as directionless. Every other cause may use the
            // force fallback.
            return cause == CauseOfDeath.Gravity;
        }
    }
}
