// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme scan label overrides: other mods may relabel a
// scan node (its header, subtext, a colour hint); readers attach while they draw scan labels. No mod here posts
// an override, so a node has none and Version stays put.
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public struct ScanNodeLabel
    {
        /// <summary>Null keeps the node's own header.</summary>
        public string Header;
        public string Subtext;
        public bool HasColorHint;
        public Color ColorHint;
    }

    public static class ScanNodeLabelOverrides
    {
        static readonly HashSet<object> s_readers = new HashSet<object>();

        /// <summary>Would move whenever an override comes, changes or goes.</summary>
        public static int Version => 0;

        public static bool TryGet(ScanNodeProperties node, out ScanNodeLabel label)
        {
            label = default;
            return false;
        }

        public static void AttachReader(object reader)
        {
            if (reader != null) s_readers.Add(reader);
        }

        public static void DetachReader(object reader)
        {
            if (reader != null) s_readers.Remove(reader);
        }
    }
}
