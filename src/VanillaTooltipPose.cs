/*
 * Applies a non-Vanilla tooltip type to one line array through a poser, snapshotting each line's
 * state first and restoring it when the type returns to Vanilla. Sync tracks hud and line array by
 * reference; a change discards the snapshot and labels without restoring, then engages the
 * requested type. Minimal also needs a label bank, which is built before capture and destroyed on
 * every restore.
 */
namespace SYVADEX
{
    /// <summary>
    /// Owns vanilla tooltip content/type independently of optional shared-owner/color
    /// augmentation. Snapshots belong to one exact line set and are collection-private.
    /// </summary>
    internal sealed class VanillaTooltipPose<TLine, TState> where TLine : class
    {
        private readonly IVanillaTooltipPoser<TLine, TState> _poser;
        private object _hud;
        private TLine[] _lines;
        private TState[] _snapshot;
        private bool _labels;

        internal VanillaTooltipPose(IVanillaTooltipPoser<TLine, TState> poser)
        {
            _poser = poser ?? throw new System.ArgumentNullException(nameof(poser));
        }

        internal VanillaTooltipType Applied { get; private set; }
        internal TLine[] Lines => _lines;

        /// <summary>
        /// A switch to Vanilla restores before themed runs, while a non-Vanilla type is engaged
        /// after it, so the snapshot captures the state themed left.
        /// </summary>
        internal void Sync<TArg>(object hud, TLine[] lines, VanillaTooltipType effective,
            System.Action<TArg> themed, TArg arg)
        {
            if (effective == VanillaTooltipType.Vanilla) Sync(hud, lines, effective);
            themed(arg);
            if (effective != VanillaTooltipType.Vanilla) Sync(hud, lines, effective);
        }

        internal void Sync(object hud, TLine[] lines, VanillaTooltipType effective)
        {
            if (!ReferenceEquals(hud, _hud) || !ReferenceEquals(lines, _lines))
            {
                Drop();
                _hud = hud;
                _lines = lines;
            }

            // A null or empty line array can only be Vanilla.
            if (lines == null || lines.Length == 0) effective = VanillaTooltipType.Vanilla;
            // An unchanged type re-poses nothing; Reassert does that.
            if (effective == Applied) return;

            Restore();
            if (effective != VanillaTooltipType.Vanilla) Engage(effective);
        }

        internal void Reassert()
        {
            if (Applied == VanillaTooltipType.Vanilla) return;
            for (int i = 0; i < _lines.Length; i++)
                if (_lines[i] != null) _poser.Pose(_lines[i], Applied);
        }

        internal void Restore()
        {
            TState[] snapshot = _snapshot;
            _snapshot = null;
            Applied = VanillaTooltipType.Vanilla;
            if (snapshot != null)
                for (int i = 0; i < _lines.Length; i++)
                    if (_lines[i] != null) _poser.Restore(_lines[i], snapshot[i]);
            DestroyLabels();
        }

        internal void Release()
        {
            Restore();
            _hud = null;
            _lines = null;
        }

        /// <summary>
        /// Forgets state for a line set that is being replaced; those lines are not restored.
        /// </summary>
        private void Drop()
        {
            _snapshot = null;
            Applied = VanillaTooltipType.Vanilla;
            _hud = null;
            _lines = null;
            DestroyLabels();
        }

        private void Engage(VanillaTooltipType type)
        {
            if (type == VanillaTooltipType.Minimal)
            {
                _labels = _poser.BuildLabels(_lines.Length);
                // If the label bank is unavailable or invalid, the pose stays Vanilla
                // instead of partially reposing a label-backed box.
                if (!_labels) return;
            }

            // Null lines keep a default snapshot entry and are skipped by Restore and Reassert.
            _snapshot = new TState[_lines.Length];
            for (int i = 0; i < _lines.Length; i++)
                if (_lines[i] != null) _snapshot[i] = _poser.Capture(_lines[i]);

            Applied = type;
            Reassert();
        }

        private void DestroyLabels()
        {
            if (!_labels) return;
            _labels = false;
            _poser.DestroyLabels();
        }
    }
}
