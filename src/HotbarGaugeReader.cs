using GameNetcodeStuff;
using UnityEngine;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    /// <summary>
    /// Reads one frame of the hotbar's feeds into the visor's gauges. Holds the per-slot
    /// markers for the arming test and hands the frame through the shared
    /// <see cref="HotbarFeedCache{TItem,TIcon}"/>.
    /// </summary>
    internal sealed class HotbarGaugeReader
    {
        private readonly GrabbableObject[] _items;
        private readonly bool[] _marked;
        private readonly HotbarFeedCache<GrabbableObject, Sprite> _feed;

        internal HotbarGaugeReader(HotbarFeedCache<GrabbableObject, Sprite> feed)
        {
            _items = new GrabbableObject[feed.SlotCount];
            _marked = new bool[feed.SlotCount];
            _feed = feed;
        }

        /// <summary>
        /// The slot's gauge for this frame: the pull when the feed reports one, otherwise the
        /// item's feed, its shotgun state and marker, and its battery, with the spare count laid
        /// over it when the feed has one.
        /// </summary>
        internal SYVADEX.Themes.Immersive.VisorHotbarGauge Read(int slot, GrabbableObject item, bool readout)
        {
            if (item == null)
            {
                // Forgetting the item means a shotgun put back in this slot is marked again.
                _items[slot] = null;
                return VisorHotbarGauge.None;
            }

            ShotgunItem gun = item as ShotgunItem;

            // The marker test runs only when the slot's item changes by reference, not every
            // frame.
            if (!ReferenceEquals(item, _items[slot]))
            {
                _items[slot] = item;
                // Only a shotgun can carry a marker.
                _marked[slot] = gun != null
                                && HotbarWeaponMarker.Marks(item);
            }

            HotbarSlotFeed feed = _feed.Drawn(Time.frameCount, slot, item, readout);
            // A pull replaces the whole gauge; battery and spare are not shown while it lasts.
            if (feed.Pulling)
            {
                return VisorHotbarGauge.OfPull(feed.Landed, feed.Needed);
            }

            Battery battery = item.insertedBattery;
            // With no battery, the charge reads 0 and the battery does not count as empty.
            VisorHotbarGauge gauge = VisorHotbarGauge.OfItem(feed.Fed, feed.Rounds, feed.Capacity,
                gun != null,
                _marked[slot],
                gun != null ? gun.shellsLoaded : 0,
                item.itemProperties != null && item.itemProperties.requiresBattery,
                battery != null,
                battery != null ? battery.charge : 0f,
                battery != null && battery.empty);
            // The spare count is laid only over the item gauge, never over a pull.
            return feed.Spared ? gauge.WithSpare(feed.Spare) : gauge;
        }

        /// <summary>
        /// The throwable for this frame, read once per frame through the shared cache.
        /// <c>false</c> when there is none or the caller is not a readout.
        /// </summary>
        internal bool ReadThrowable(bool readout, out Sprite icon, out int count, out bool held)
        {
            return _feed.Throwable(Time.frameCount, readout, out icon, out count, out held);
        }

        internal bool ReadKeys(out string reload, out string throwKey)
        {
            return _feed.Keys(Time.frameCount, out reload, out throwKey);
        }
    }
}
