namespace SYVADEX.Themes.Immersive
{
    // what the visor's text is standing on: every shown owner reports the rect it occupies, and the
    // rects are read back with the owner's frame pull applied
    internal sealed class VisorInk
    {
        private readonly VisorFramePulls _pulls;

        internal VisorInk(VisorFramePulls pulls) => _pulls = pulls;

        // rects are stored un-pulled, so the pull is always the current one when read back

        internal const int Max = 16;
        private readonly object[] _owners = new object[Max];
        private readonly float[] _boxes = new float[Max * 4];
        private int _count;

        internal int Count => _count;
        // changes exactly when the set of boxes does, so a renderer can read the rects back once
        // per change instead of every rebuild
        internal int Version { get; private set; }

        // an empty or infinite rect clears the owner's report instead
        internal void Report(object owner, float left, float top, float right, float bottom)
        {
            if (owner == null)
                return;
            // The negated comparison also catches NaN edges, since any comparison with NaN is
            // false.
            if (!(right > left && bottom > top) || float.IsInfinity(left) || float.IsInfinity(top)
                || float.IsInfinity(right) || float.IsInfinity(bottom))
            {
                Clear(owner);
                return;
            }
            int i = IndexOf(owner);
            if (i < 0)
            {
                // Once sixteen owners have reported, a new owner's report is dropped and Version
                // is unchanged.
                if (_count == Max)
                    return;
                i = _count++;
                _owners[i] = owner;
            }
            else if (_boxes[i * 4] == left && _boxes[i * 4 + 1] == top
                && _boxes[i * 4 + 2] == right && _boxes[i * 4 + 3] == bottom)
                return;
            _boxes[i * 4] = left;
            _boxes[i * 4 + 1] = top;
            _boxes[i * 4 + 2] = right;
            _boxes[i * 4 + 3] = bottom;
            // An unchanged rect returned early above, so Version moves only on a real change.
            Version++;
        }

        internal void Clear(object owner)
        {
            int i = owner == null ? -1 : IndexOf(owner);
            if (i < 0)
                return;
            // Later entries shift down one to keep the report order, so every index past i
            // changes.
            _count--;
            for (int j = i; j < _count; j++)
            {
                _owners[j] = _owners[j + 1];
                System.Array.Copy(_boxes, (j + 1) * 4, _boxes, j * 4, 4);
            }
            _owners[_count] = null;
            Version++;
        }

        // the rect with its owner's pull applied; out of range reads as an empty rect
        internal void Get(int index, out float left, out float top, out float right, out float bottom)
        {
            // The unsigned cast also sends negative indices out of range.
            if ((uint) index >= (uint) _count)
            {
                left = top = right = bottom = 0f;
                return;
            }
            // The pull moves the rect only sideways; top and bottom are read back as stored.
            float pull = _pulls.Of(_owners[index]);
            left = _boxes[index * 4] + pull;
            top = _boxes[index * 4 + 1];
            right = _boxes[index * 4 + 2] + pull;
            bottom = _boxes[index * 4 + 3];
        }

        private int IndexOf(object owner)
        {
            for (int i = 0; i < _count; i++)
                if (_owners[i] == owner)
                    return i;
            return -1;
        }
    }
}
