// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.HudPrefabContract: the nodes each theme HUD
// prefab must hold for the core's prefab attachments to write into, the check a captured prefab
// (HudPrefabSnapshot: its nodes by path, their components and animator parameters) passes against it, and the
// paths of the repeated rows the attachments make.
//
// THE PREFAB CONTRACT. Paths are relative to the prefab root ("" is the root); ":T" needs a
// TMPro.TextMeshProUGUI there, ":I" a UnityEngine.UI.Image, ":G" a UnityEngine.CanvasGroup; a bare path needs
// only the node (a RectTransform). A node ending in a row name ("Slot", "Row", "Card", "Line", "Node", "Pin",
// "Item", "Objective") is a template: the attachment copies it beside itself as <name>0, <name>1, ...
// (RowPath) and keeps the template inactive.
//   Vitals        Health:T Sprint:I Damage:I Mic Weight:T Battery Battery/Fill:I Battery/Text:T Utility Utility/Icon:I
//   Hotbar        Slots/Slot Slots/Slot/Icon:I Slots/Slot/Selected HandsFull
//   Clock         "":G Container/Time:T Container/ShipLeaving Container/Quota Container/Compass:G Container/Compass/Strip
//   Chat          "":G Plate Log:T Input:T Hint:T
//   Scan          Nodes/Node Nodes/Node/Header:T Nodes/Node/Sub:T Pins/Pin Pins/Pin/Name:T Pins/Pin/Sub:T
//                 Sweep:I Total Total/Text:T Total/Bar:I
//   Notifications for each lane L of Tips, Global, Statuses: L:G L/Card L/Card/Header:T L/Card/Body:T L/Card/Warning
//   ControlTips   Lines/Line:G Lines/Line/Text:T Cursor Cursor/Hold:I Cursor/Text:T
//   ContractCard  HeaderDock/Header:I HeaderDock/Header/Title:T HeaderDock/Header/Icon:I BeltDock Fault:T Result:T
//                 for R of Rows/Objective, Rows/Side: R:G R/Box:I R/Done:I R/Text:T
//   RoundEnd      "":G Report Report/Title:T Report/Outcome:T Report/Rows/Row Report/Rows/Row/Name:T
//                 Report/Rows/Row/Notes:T Report/Rows/Row/State:I Report/Footer:T Report/AllDead
//                 Xp Xp/Rank:T Xp/Value:T Xp/Fill:I Xp/Detail:T Fines Fines/Title:T Fines/Line:T Fines/Total:T
//                 Fired Fired/Title:T Fired/Body:T
//   QuotaBanners  DaysLeft DaysLeft/Value:T DaysLeft/Label:T DaysLeft/Urgent NewQuota NewQuota/Label:T
//                 NewQuota/Value:T Overtime:T Met
//   DeskSale      Heading:T Rows/Row Rows/Row/Name:T Rows/Row/Value:T Scroll:I ScrollHint:T Total/Label:T Total/Value:T
//   PlanetCard    "":G Header/Label:T Header/Name:T Summary:T Security:T Risk/Label:T Risk/Value:T
//   Loading       "":G Status:T Hint:T Moon:T Weather:T Contract:T
//   PickupRows    Rows/Row:G Rows/Row/Name:T Rows/Row/Value:T
//   DeathScreen   "":G Name:T Day:T Planet:T Clock:T Cause:T Items/Item Items/Item/Name:T Items/Item/Value:T
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.UITheme
{
    public static class HudPrefabContract
    {
        static readonly Dictionary<string, string> s_components = new Dictionary<string, string>
        {
            ["T"] = "TMPro.TextMeshProUGUI",
            ["I"] = "UnityEngine.UI.Image",
            ["G"] = "UnityEngine.CanvasGroup",
        };

        static readonly Dictionary<string, string[]> s_nodes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Vitals"] = Nodes("Health:T Sprint:I Damage:I Mic Weight:T Battery Battery/Fill:I Battery/Text:T Utility Utility/Icon:I"),
            ["Hotbar"] = Nodes("Slots/Slot Slots/Slot/Icon:I Slots/Slot/Selected HandsFull"),
            ["Clock"] = Nodes(":G Container/Time:T Container/ShipLeaving Container/Quota Container/Compass:G Container/Compass/Strip"),
            ["Chat"] = Nodes(":G Plate Log:T Input:T Hint:T"),
            ["Scan"] = Nodes("Nodes/Node Nodes/Node/Header:T Nodes/Node/Sub:T Pins/Pin Pins/Pin/Name:T Pins/Pin/Sub:T Sweep:I Total Total/Text:T Total/Bar:I"),
            ["Notifications"] = new[] { "Tips", "Global", "Statuses" }.SelectMany(l => Nodes($"{l}:G {l}/Card {l}/Card/Header:T {l}/Card/Body:T {l}/Card/Warning")).ToArray(),
            ["ControlTips"] = Nodes("Lines/Line:G Lines/Line/Text:T Cursor Cursor/Hold:I Cursor/Text:T"),
            ["ContractCard"] = Nodes("HeaderDock/Header:I HeaderDock/Header/Title:T HeaderDock/Header/Icon:I BeltDock Fault:T Result:T")
                .Concat(new[] { "Rows/Objective", "Rows/Side" }.SelectMany(r => Nodes($"{r}:G {r}/Box:I {r}/Done:I {r}/Text:T"))).ToArray(),
            ["RoundEnd"] = Nodes(":G Report Report/Title:T Report/Outcome:T Report/Rows/Row Report/Rows/Row/Name:T Report/Rows/Row/Notes:T "
                + "Report/Rows/Row/State:I Report/Footer:T Report/AllDead Xp Xp/Rank:T Xp/Value:T Xp/Fill:I Xp/Detail:T "
                + "Fines Fines/Title:T Fines/Line:T Fines/Total:T Fired Fired/Title:T Fired/Body:T"),
            ["QuotaBanners"] = Nodes("DaysLeft DaysLeft/Value:T DaysLeft/Label:T DaysLeft/Urgent NewQuota NewQuota/Label:T NewQuota/Value:T Overtime:T Met"),
            ["DeskSale"] = Nodes("Heading:T Rows/Row Rows/Row/Name:T Rows/Row/Value:T Scroll:I ScrollHint:T Total/Label:T Total/Value:T"),
            ["PlanetCard"] = Nodes(":G Header/Label:T Header/Name:T Summary:T Security:T Risk/Label:T Risk/Value:T"),
            ["Loading"] = Nodes(":G Status:T Hint:T Moon:T Weather:T Contract:T"),
            ["PickupRows"] = Nodes("Rows/Row:G Rows/Row/Name:T Rows/Row/Value:T"),
            ["DeathScreen"] = Nodes(":G Name:T Day:T Planet:T Clock:T Cause:T Items/Item Items/Item/Name:T Items/Item/Value:T"),
        };

        /// <summary>The contract's spelling of a prefab key; false for a key it does not know.</summary>
        public static bool TryNormalizeKey(string key, out string normalized)
        {
            normalized = key == null ? null : s_nodes.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            return normalized != null;
        }

        /// <summary>Whether the captured prefab holds every node and component its key needs; adds one problem per miss.</summary>
        public static bool Check(string key, HudPrefabSnapshot snapshot, ICollection<string> problems)
        {
            if (!TryNormalizeKey(key, out string normalized) || snapshot == null)
            {
                problems?.Add(key + ": no prefab contract for this key, or nothing was captured.");
                return false;
            }
            bool ok = true;
            foreach (string entry in s_nodes[normalized])
            {
                string[] parts = entry.Split(':');
                HudPrefabNode node = snapshot.Nodes.FirstOrDefault(n => n.Path == parts[0]);
                string component = parts.Length > 1 ? s_components[parts[1]] : null;
                if (node != null && (component == null || node.Components.Contains(component))) continue;
                ok = false;
                problems?.Add(normalized + " lacks " + (node == null ? "the node '" + parts[0] + "'" : component + " on '" + parts[0] + "'") + ".");
            }
            return ok;
        }

        /// <summary>The name of the index-th copy of a template row.</summary>
        internal static string RowPath(string template, int index) => template + index;

        public static class ContractCardPath
        {
            public static string Objective(int index) => RowPath("Rows/Objective", index);
        }

        public static class ControlTipsPath
        {
            public static string Line(int index) => RowPath("Lines/Line", index);
        }

        static string[] Nodes(string list) => list.Split(' ');
    }

    /// <summary>A prefab's nodes as captured (root first, parent before children) and its root animator.</summary>
    public sealed class HudPrefabSnapshot
    {
        public List<HudPrefabNode> Nodes { get; } = new List<HudPrefabNode>();
        public bool HasAnimator { get; set; }
        public bool HasController { get; set; }
        /// <summary>The root controller's parameters, null when not read.</summary>
        public List<HudPrefabParameter> Parameters { get; set; }
    }

    public sealed class HudPrefabNode
    {
        public HudPrefabNode(string path)
        {
            Path = path;
        }

        /// <summary>Names from the root joined by "/", "" for the root.</summary>
        public string Path { get; }
        /// <summary>Component type full names in order; null for a missing script.</summary>
        public List<string> Components { get; } = new List<string>();
        public string FontName { get; set; }
        public string FillMethod { get; set; }
        public int FillOrigin { get; set; }
        public bool IgnoreLayout { get; set; }
        public bool IgnoreParentGroups { get; set; }
        public bool HasController { get; set; }
        public List<HudPrefabParameter> Parameters { get; set; }
    }

    public readonly struct HudPrefabParameter
    {
        public HudPrefabParameter(string name, AnimatorControllerParameterType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public AnimatorControllerParameterType Type { get; }
    }
}
