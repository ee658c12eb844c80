using UnityEngine;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// THE GAUGE LAYOUT: one cell's gauge reading as PURE FUNCTIONS - no
    /// configuration read, no API touch, no Unity Object.
    /// PURE-C#.
    /// </summary>
    internal readonly struct VisorHotbarGauge {
        internal const int MaxBlocks = 9;
        /// <summary>
        /// Caps every count to three digits.
        /// </summary>
        internal const int MaxRounds = 999;
        internal const int StockShells = 2;

        internal readonly VisorHotbarGaugeKind Kind;
        /// <summary>Charge readings only: the fill ratio, clamped 0..1.</summary>
        internal readonly float Charge;
        /// <summary>Ammo and pull readings: the rounds loaded, or the pulls
        /// landed - at most MaxRounds.</summary>
        internal readonly int Rounds;
        internal readonly int Capacity;
        /// <summary>The supply behind the gauge, at most MaxRounds; -1 when
        /// there is none.</summary>
        internal readonly int Spare;

        private VisorHotbarGauge(VisorHotbarGaugeKind kind, float charge, int rounds, int capacity, int spare) {
            Kind = kind;
            Charge = charge;
            Rounds = rounds;
            Capacity = capacity;
            Spare = spare;
        }

        internal static VisorHotbarGauge None {
            // Spare -1 means no supply.
            get { return new VisorHotbarGauge(VisorHotbarGaugeKind.None, 0f, 0, 0, -1); }
        }

        internal static VisorHotbarGauge OfCharge(float charge) {
            // NaN fails `> 0f`, so it reads as 0.
            return new VisorHotbarGauge(VisorHotbarGaugeKind.Charge,
                charge > 0f ? (charge > 1f ? 1f : charge) : 0f,
                0, 0, -1);
        }

        internal static VisorHotbarGauge OfAmmo(int rounds, int capacity) {
            // A capacity below one shows no gauge at all.
            if (capacity < 1) return None;
            if (capacity > MaxRounds) capacity = MaxRounds;
            if (rounds < 0) rounds = 0;
            if (rounds > capacity) rounds = capacity;
            return new VisorHotbarGauge(VisorHotbarGaugeKind.Ammo, 0f,
                rounds, capacity, -1);
        }

        internal static VisorHotbarGauge OfPull(int landed, int needed) {
            // Needed is at least 1 and landed at most needed - 1, so a pull never reads complete:
            // needed 3 allows 0 to 2.
            if (needed < 1) needed = 1;
            else if (needed > MaxRounds) needed = MaxRounds;
            if (landed < 0) landed = 0;
            else if (landed > needed - 1) landed = needed - 1;
            return new VisorHotbarGauge(VisorHotbarGaugeKind.Pull, 0f,
                landed, needed, -1);
        }

        internal VisorHotbarGauge WithSpare(int spare) {
            // Any negative spare means none.
            if (spare < 0) spare = -1;
            else if (spare > MaxRounds) spare = MaxRounds;
            return new VisorHotbarGauge(Kind, Charge, Rounds, Capacity, spare);
        }

        /// <summary>
        /// The gauge as shown: held, it stands as it is; not held, a pull
        /// keeps its count without a spare and every other kind shows none.
        /// </summary>
        internal VisorHotbarGauge Readout(bool held) {
            if (!held) return Kind == VisorHotbarGaugeKind.Pull ? WithSpare(-1) : None;
            return this;
        }

        internal static VisorHotbarGauge OfItem(bool fed, int fedRounds, int fedCapacity,
            bool shotgun, bool marked, int shells, bool needsBattery, bool hasBattery,
            float charge, bool batteryEmpty) {
            // Checked in order: fed ammo, then shotgun shells, then battery charge.
            if (fed) return OfAmmo(fedRounds, fedCapacity);
            // A marked shotgun shows no gauge; otherwise shells count against two.
            if (shotgun) return marked ? None : OfAmmo(shells, StockShells);
            return needsBattery && hasBattery
                ? OfCharge(batteryEmpty ? 0f : charge)
                : None;
        }
    }
}
