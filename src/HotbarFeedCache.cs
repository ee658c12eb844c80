using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// One frame's worth of hotbar feeds from one <see cref="HotbarAmmoSource{TItem,TIcon}"/>,
    /// asked once and handed to every reader, so the readers in a frame agree on what the
    /// source said and a throwing reader is asked only once.
    /// </summary>
    internal sealed class HotbarFeedCache<TItem, TIcon> where TItem : class where TIcon : class
    {
        /// <summary>
        /// Unity frame counts are never negative, so a stamp of int.MinValue never matches a real
        /// frame and forces the first read.
        /// </summary>
        private const int Never = int.MinValue;

        private readonly HotbarAmmoSource<TItem, TIcon> _source;
        private readonly bool _readout;
        private readonly HotbarSlotFeed[] _slots;
        private readonly TItem[] _items;
        private readonly int[] _frames;
        private readonly int[] _versions;
        private readonly bool[] _pullAsked;

        /// <summary>This frame's throwable read.</summary>
        private int _rowVersion;
        private bool _throwShown;
        private TIcon _throwIcon;
        private int _throwCount;
        private bool _throwHeld;

        /// <summary>This frame's keys read.</summary>
        private bool _keysShown;
        private string _reload;
        private string _throwKey;

        private int _rowFrame = Never;

        internal HotbarFeedCache(HotbarAmmoSource<TItem, TIcon> source, int slots, bool readout)
        {
            _source = source;
            _readout = readout;
            _slots = new HotbarSlotFeed[slots];
            _items = new TItem[slots];
            _frames = new int[slots];
            _versions = new int[slots];
            _pullAsked = new bool[slots];
            for (int slot = 0; slot < slots; slot++)
            {
                _frames[slot] = Never;
            }
        }

        internal int SlotCount => _slots.Length;

        /// <summary>Whether the source feeds this item in the slot this frame.</summary>
        internal bool Feeds(int frame, int slot, TItem item) => Slot(frame, slot, item).Fed;

        /// <summary>
        /// The slot's feed for this frame. The spare and the pull are asked only for a readout
        /// caller of a readout cache, the pull at most once per frame; any other caller reads
        /// neither.
        /// </summary>
        internal HotbarSlotFeed Drawn(int frame, int slot, TItem item, bool readout)
        {
            HotbarSlotFeed feed = Slot(frame, slot, item);
            if (!(readout && _readout)) return new HotbarSlotFeed { Fed = feed.Fed, Rounds = feed.Rounds, Capacity = feed.Capacity };
            if (!_pullAsked[slot] && item != null)
            {
                _pullAsked[slot] = true;
                feed.Pulling = _source.TryReadPull(item, out feed.Landed, out feed.Needed);
                _slots[slot] = feed;
            }
            return feed;
        }

        /// <summary>Reads the slot again when the frame, the source Version or the item changes.</summary>
        private HotbarSlotFeed Slot(int frame, int slot, TItem item)
        {
            int version = _source.Version;
            if (_frames[slot] == frame && _versions[slot] == version && ReferenceEquals(_items[slot], item))
                return _slots[slot];
            _frames[slot] = frame;
            _versions[slot] = version;
            _items[slot] = item;
            _pullAsked[slot] = false;
            var feed = default(HotbarSlotFeed);
            if (item != null)
            {
                feed.Fed = _source.TryRead(item, out feed.Rounds, out feed.Capacity);
                if (_readout) feed.Spared = _source.TryReadSpare(item, out feed.Spare);
            }
            _slots[slot] = feed;
            return feed;
        }

        /// <summary>
        /// Whether the throwable source answered this frame, and what it said when it did: the
        /// icon, the count, and whether it is held. Only a readout is given the answer; any
        /// other caller reads it as no answer.
        /// </summary>
        internal bool Throwable(int frame, bool readout, out TIcon icon, out int count, out bool held)
        {
            Row(frame);

            // The source is read and cached either way; a non-readout caller only has the answer
            // hidden. For example, with readout false the result is false, null and 0.
            bool shows = readout && _throwShown;
            icon = shows ? _throwIcon : null;
            count = shows ? _throwCount : 0;
            held = shows && _throwHeld;
            return shows;
        }

        /// <summary>
        /// The keys the provider named for this frame, read at most once per frame and source
        /// version.
        /// </summary>
        internal bool Keys(int frame, out string reload, out string throwKey)
        {
            Row(frame);

            reload = _reload;
            throwKey = _throwKey;
            return _keysShown;
        }

        private void Row(int frame)
        {
            int version = _source.Version;
            // Reads again when the frame moves on or the source Version changes, so a register or
            // reset takes effect within the frame.
            bool sameRead = _rowFrame == frame && _rowVersion == version;
            if (sameRead)
            {
                return;
            }

            _rowFrame = frame;
            _rowVersion = version;
            // Throwable and keys are always read together under one stamp, even when a caller
            // wants only one of them.
            _throwShown = _source.TryReadThrowable(out _throwIcon, out _throwCount, out _throwHeld);
            _keysShown = _source.TryReadKeys(out _reload, out _throwKey);
        }
    }
}
