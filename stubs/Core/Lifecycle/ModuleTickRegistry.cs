// Stand-in for the core mod's ZENRIRIXCore.Lifecycle.ModuleTickRegistry: modules register per-frame ticks and
// teardowns under their owner GUID with an order and a label. Tick runs every tick once per frame in order,
// RunTeardown runs the named owners' teardowns in order, once, and drops their ticks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZENRIRIXCore.Lifecycle
{
    public static class ModuleTickRegistry
    {
        sealed class Entry
        {
            internal string Owner, Label;
            internal int Order;
            internal Action Run;
        }

        static readonly List<Entry> s_ticks = new List<Entry>();
        static readonly List<Entry> s_teardowns = new List<Entry>();
        static int s_lastFrame = int.MinValue;

        public static void RegisterTick(string ownerGuid, int order, string label, Action tick) =>
            Add(s_ticks, ownerGuid, order, label, tick);

        public static void RegisterTeardown(string ownerGuid, int order, string label, Action teardown) =>
            Add(s_teardowns, ownerGuid, order, label, teardown);

        /// <summary>Runs every registered tick, lowest order first (registration order within an order), once per frame.</summary>
        public static void Tick(int frame)
        {
            if (frame == s_lastFrame) return;
            s_lastFrame = frame;
            foreach (Entry tick in Sorted(s_ticks)) Run(tick, "tick");
        }

        /// <summary>Runs the teardowns of these owners, lowest order first, and forgets them and their ticks.</summary>
        public static void RunTeardown(IEnumerable<string> owners)
        {
            var set = new HashSet<string>(owners ?? Enumerable.Empty<string>());
            Entry[] due = Sorted(s_teardowns).Where(e => set.Contains(e.Owner)).ToArray();
            s_teardowns.RemoveAll(e => set.Contains(e.Owner));
            s_ticks.RemoveAll(e => set.Contains(e.Owner));
            foreach (Entry teardown in due) Run(teardown, "teardown");
        }

        static void Add(List<Entry> list, string owner, int order, string label, Action run)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            list.Add(new Entry { Owner = owner, Order = order, Label = label, Run = run });
        }

        // OrderBy is stable, so equal orders keep their registration order.
        static Entry[] Sorted(List<Entry> list) => list.OrderBy(e => e.Order).ToArray();

        static void Run(Entry entry, string kind)
        {
            try { entry.Run(); }
            catch (Exception e) { Debug.LogError($"[ZENRIRIXCore] {entry.Owner} {kind} '{entry.Label}' failed: {e}"); }
        }
    }
}
