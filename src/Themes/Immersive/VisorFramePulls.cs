using System;

namespace SYVADEX.Themes.Immersive {
    /// <summary>
    /// The glass draw's roster of cover holders: who holds the cover, which
    /// mesh group that holder's draw shows, the pull factor, and the six
    /// group pulls.  PLAIN C#, no Unity Object in any instance.  Every roster
    /// method walks `_count` ONLY, so a stale slot is unreachable; Leave()
    /// reclaims it, and Join() turns a new owner away when the roster is full
    /// (slot movement happens only inside Join/Leave, so a `_count` index is
    /// valid between them).
    /// </summary>
    internal sealed class VisorFramePulls {
        /// <summary>
        /// Fixed roster size: a seventeenth distinct owner is turned away by Join.
        /// </summary>
        internal const int Max = 16;

        /// <summary>
        /// Take ignores a factor change up to this size unless it crosses the rest value 1.
        /// </summary>
        internal const float FactorStep = 1e-05f;

        /// <summary>
        /// 1/64 of a unit; a pull change this small or smaller is not taken.
        /// </summary>
        internal const float PullStep = 0.015625f;

        private readonly object[] _owners = new object[Max];
        private readonly object[] _roots = new object[Max];
        private readonly VisorFrameGroup[] _groups = new VisorFrameGroup[Max];
        private readonly bool[] _stays = new bool[Max];
        private readonly float[] _pulls = new float[6];
        private int _count;

        internal float Factor { get; private set; } = 1f;
        internal int Count { get { return _count; } }

        internal void Join(object owner, object root, VisorFrameGroup group,
            bool stays) {
            if (owner == null || group == VisorFrameGroup.None) return;
            int slot = IndexOf(owner);
            if (slot < 0) {
                // A full roster drops only new owners; a listed owner still updates below.
                if (_count == Max) return;
                slot = _count++;
                _owners[slot] = owner;
            }
            _roots[slot] = root;
            _groups[slot] = group;
            _stays[slot] = stays;
        }

        internal void Leave(object owner) {
            int slot = owner == null ? -1 : IndexOf(owner);
            if (slot < 0) return;
            // Shifting rather than swapping keeps the remaining holders in join order; every index
            // above `slot` drops by one.
            _count--;
            for (int i = slot; i < _count; i++) {
                _owners[i] = _owners[i + 1];
                _roots[i] = _roots[i + 1];
                _groups[i] = _groups[i + 1];
                _stays[i] = _stays[i + 1];
            }
            _owners[_count] = null; // drop the last copy - pins nothing, even if dead
            _roots[_count] = null;
        }

        internal float Of(object owner) {
            int slot = owner == null ? -1 : IndexOf(owner);
            // A staying holder reads 0 here, though RootX gives its root the negated pull.
            return slot >= 0 && !_stays[slot] ? _pulls[(int)_groups[slot]] : 0f;
        }

        internal float Pull(VisorFrameGroup group) {
            return _pulls[(int)group];
        }

        /// <summary>
        /// `index` must be below Count; nothing checks it.
        /// </summary>
        internal object Root(int index) { return _roots[index]; }

        internal float RootX(int index) {
            float pull = _pulls[(int)_groups[index]];
            return _stays[index] ? -pull : pull;
        }

        /// <summary>
        /// One root's own pull by its owner; 0 when the owner is not listed.
        /// </summary>
        internal float RootX(object owner) {
            int slot = owner == null ? -1 : IndexOf(owner);
            return slot < 0 ? 0f : RootX(slot);
        }

        /// <summary>
        /// Takes the factor and all six pulls only when one of them moved
        /// past its step; true when taken.
        /// </summary>
        internal bool Take(float factor, float[] pulls) {
            bool moved = Moved(Factor, factor, 1f, FactorStep);
            // Stops at the first moved value, but all six are copied once any moved.
            for (int i = 0; !moved && i < 6; i++) {
                moved = Moved(_pulls[i], pulls[i], 0f, PullStep);
            }
            if (!moved) return false;
            Factor = factor;
            // `pulls` must hold at least six entries.
            Array.Copy(pulls, _pulls, 6);
            return true;
        }

        /// <summary>
        /// Example: held 1, now 1.000005 differs by 5e-6, below FactorStep, yet counts as moved
        /// because it leaves the rest value.
        /// </summary>
        private static bool Moved(float held, float now, float rest, float step) {
            return Math.Abs(now - held) > step
                || held == rest != (now == rest); // catches a start/end jump smaller than `step`
        }

        private int IndexOf(object owner) {
            for (int i = 0; i < _count; i++) if (_owners[i] == owner) return i;
            return -1;
        }
    }
}
