/*
 * Immutable value pairing a kind with a float level, compared, hashed and printed by both fields.
 */
using System;
using System.Globalization;

namespace SYVADEX.Themes.Immersive
{
    internal readonly struct VisorMenuInk : IEquatable<VisorMenuInk>
    {
        internal readonly VisorMenuInkKind Kind;
        internal readonly float Level;

        internal VisorMenuInk(VisorMenuInkKind kind, float level)
        {
            Kind = kind;
            Level = level;
        }

        public bool Equals(VisorMenuInk other)
            => Kind == other.Kind && Level == other.Level;

        public override bool Equals(object obj)
            => obj is VisorMenuInk other && Equals(other);

        public override int GetHashCode()
            => ((int)Kind * 397) ^ Level.GetHashCode();

        public override string ToString()
            => Kind + "@" + Level.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
