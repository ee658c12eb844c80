// Stand-in for the core mod's ZENRIRIXCompany.Experience.Scan.PinnedScanNodes: a mod pins a scan node on
// screen for some seconds under its owner name; a later pin by another owner takes it over. No scan module
// of the core runs beside this replacement, so a live pin is the only thing keeping a node on screen.
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.Scan
{
    public static class PinnedScanNodes
    {
        static readonly Dictionary<Component, (object Owner, float Until)> s_pins = new Dictionary<Component, (object, float)>();

        public static bool Pin(Component node, float seconds, object owner)
        {
            if (node == null || owner == null || !(seconds > 0f)) return false;
            s_pins[node] = (owner, Time.time + seconds);
            return true;
        }

        public static void Unpin(Component node)
        {
            if (!ReferenceEquals(node, null)) s_pins.Remove(node);
        }

        public static bool IsPinnedBy(Component node, object owner) => Live(node, out object by) && Equals(by, owner);

        /// <summary>Whether only its pin keeps the node on screen.</summary>
        public static bool IsPinOnly(Component node) => Live(node, out _);

        static bool Live(Component node, out object owner)
        {
            owner = null;
            if (ReferenceEquals(node, null) || !s_pins.TryGetValue(node, out var pin)) return false;
            if (node == null || Time.time >= pin.Until) { s_pins.Remove(node); return false; }
            owner = pin.Owner;
            return true;
        }
    }
}
