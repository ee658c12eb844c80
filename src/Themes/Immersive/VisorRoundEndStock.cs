/*
 * Hides the stock prefab pieces of one round-end panel (report, XP or fines) by giving each piece
 * found under the root a hide-only attachment, and switches off chosen background graphics. Claim
 * runs from the constructor and from each Refresh. It looks the pieces up again, refreshes claims
 * whose node is still found, disposes the rest and claims new pieces. Hold re-applies the hiding
 * between refreshes. Dispose releases every claim, destroys the probe objects this class added and
 * turns back on only the graphics it switched off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>Hides the stock prefab parts of a round-end panel while they are claimed.</summary>
internal sealed class VisorRoundEndStock : HudSurfaceAttachment
{
        /// <summary>
        /// Child names looked up under the root; report children whose names start with OwnPrefix
        /// are never claimed, and the probe this class adds carries that prefix too.
        /// </summary>
        private const string AllDead = "AllDead";
        private const string OwnPrefix = "ZENRIRIX_";
        private const string LevelUpBox = "LevelUpBox";
        private const string XpMeter = "LevelUpMeter";
        private const string XpCounter = "Total";
        private const string XpRank = "Header (1)";
        /// <summary>
        /// One background graphic to switch off: Path is looked up under the root, WasEnabled
        /// records that this code disabled it, and Probe is the child added under Node when
        /// KeepDrawn is set.
        /// </summary>
        private sealed class GraphicHold
        {
            internal readonly string Path;
            internal readonly bool KeepDrawn;
            internal Transform Node;
            internal Graphic Graphic;
            internal bool WasEnabled;
            internal GameObject Probe;

            internal GraphicHold(string path, bool keepDrawn)
            {
                Path = path;
                KeepDrawn = keepDrawn;
            }
        }

        /// <summary>
        /// Shared by all instances; each Attach call on it yields the attachment that hides one
        /// node.
        /// </summary>
        private static readonly HudHideOnlyRenderer Hide = new HudHideOnlyRenderer(() => true);
        /// <summary>Level-up panels the game swaps between.</summary>
        private static readonly string[] XpPanels = { "Image", "Image (2)" };
        /// <summary>Vanilla FINES content: background, heading, divider under, row bar and the total well.</summary>
        private static readonly string[] FinesParts =
            { "Image", "Header", "DividingLine", "PointTotalsContainer", "Image (1)" };

        private readonly HudRoundEndPanel _panel;
        private readonly Transform _root;
        private readonly GraphicHold[] _holds;
        /// <summary>
        /// _nodes and _claims are parallel, so index i in each refers to the same claimed node;
        /// _found is scratch space reused by every Claim.
        /// </summary>
        private readonly List<Transform> _nodes = new List<Transform>(12);
        private readonly List<HudPrefabAttachment> _claims = new List<HudPrefabAttachment>(12);
        private readonly List<Transform> _found = new List<Transform>(12);
        private bool _disposed;

        internal VisorRoundEndStock(HudRoundEndPanel panel, Transform root)
        {
            _panel = panel;
            _root = root ?? throw new ArgumentNullException(nameof(root));
            // XP panels hold LevelUpBox with KeepDrawn set, report panels hold BGBoxes and Lines,
            // and other panels have no graphic holds.
            _holds = panel == HudRoundEndPanel.Xp
                ? new[] { new GraphicHold(LevelUpBox, keepDrawn: true) }
                : panel == HudRoundEndPanel.Report
                    ? new[] { new GraphicHold("BGBoxes", false), new GraphicHold("Lines", false) }
                    : Array.Empty<GraphicHold>();
            Claim();
        }

        public override void Refresh()
        {
            // After Dispose, nothing is claimed again.
            if (!_disposed) Claim();
        }

        internal void Hold()
        {
            if (_disposed) return;

            // Re-applies the hiding without searching the hierarchy; parts that appeared since the
            // last Claim are picked up only by the next Refresh.
            for (int i = 0; i < _claims.Count; i++) _claims[i].HoldStock();
            for (int i = 0; i < _holds.Length; i++) Hold(_holds[i]);
        }

        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            for (int i = 0; i < _claims.Count; i++) _claims[i].Dispose();
            _claims.Clear();
            _nodes.Clear();
            // Let turns a graphic back on only if this class had disabled it.
            for (int i = 0; i < _holds.Length; i++) Let(_holds[i]);
        }

        private void Claim()
        {
            if (_root == null) return;

            _found.Clear();
            Find(_found);
            // Walking backwards keeps the remaining indices valid after RemoveAt. A claim is
            // dropped when its node was destroyed or is no longer among the found parts.
            for (int i = _claims.Count - 1; i >= 0; i--)
            {
                Transform node = _nodes[i];
                if (node != null && _found.Contains(node))
                {
                    _claims[i].Refresh();
                }
                else
                {
                    HudPrefabAttachment gone = _claims[i];
                    _claims.RemoveAt(i);
                    _nodes.RemoveAt(i);
                    gone.Dispose();
                }
            }

            for (int i = 0; i < _found.Count; i++)
            {
                Transform node = _found[i];
                if (_nodes.Contains(node)) continue;

                // A node is recorded only when Attach returns a HudPrefabAttachment.
                if (Hide.Attach(node) is HudPrefabAttachment attached)
                {
                    _nodes.Add(node);
                    _claims.Add(attached);
                }
            }
            _found.Clear();

            // Holds are resolved on every Claim, so a background node that was destroyed and
            // recreated is picked up again.
            for (int i = 0; i < _holds.Length; i++)
            {
                Resolve(_holds[i]);
                Hold(_holds[i]);
            }
        }

        private void Find(List<Transform> found)
        {
            switch (_panel)
            {
                case HudRoundEndPanel.Report:
                    // Report rows are the children of "Text", except AllDead and any child whose
                    // name starts with OwnPrefix.
                    Transform rows = _root.Find("Text");
                    for (int i = 0; rows != null && i < rows.childCount; i++)
                    {
                        Transform child = rows.GetChild(i);
                        string name = child.name;
                        if (name != AllDead && !name.StartsWith(OwnPrefix, StringComparison.Ordinal)) Add(found, child);
                    }
                    break;
                case HudRoundEndPanel.Xp:
                    HUDManager hud = HUDManager.Instance;
                    for (int i = 0; i < XpPanels.Length; i++) Add(found, _root.Find(XpPanels[i]));
                    // Meter, counter and rank come from the HUDManager fields when those lie
                    // strictly under the root, otherwise from the child names; with no HUDManager
                    // instance, the names are used.
                    Add(found, Under(hud != null ? hud.playerLevelMeter : null) ?? _root.Find(XpMeter));
                    Add(found, Under(hud != null ? hud.playerLevelXPCounter : null) ?? _root.Find(XpCounter));
                    Add(found, Under(hud != null ? hud.playerLevelText : null) ?? _root.Find(XpRank));
                    break;
                case HudRoundEndPanel.Fines:
                    for (int i = 0; i < FinesParts.Length; i++) Add(found, _root.Find(FinesParts[i]));
                    break;
            }
        }

        private void Add(List<Transform> found, Transform node)
        {
            // Null nodes, the root itself, nodes with their own Canvas and duplicates are never
            // claimed.
            if (node == null || node == _root || node.GetComponent<Canvas>() != null || found.Contains(node)) return;

            // An ancestor of the level-up box stays unclaimed so the box itself is not hidden with it.
            Transform tent = _panel == HudRoundEndPanel.Xp ? _root.Find(LevelUpBox) : null;
            if (tent != null && tent.IsChildOf(node)) return;
            found.Add(node);
        }

        private Transform Under(Component component)
        {
            if (component == null) return null;

            Transform node = component.transform;
            // IsChildOf is also true for the root itself, so the root is excluded explicitly.
            return node != _root && node.IsChildOf(_root) ? node : null;
        }

        private void Resolve(GraphicHold hold)
        {
            // The object cast compares the plain reference, while Unity's == also treats a
            // destroyed object as null; a hold whose node was destroyed is released before a fresh
            // lookup.
            if ((object)hold.Node != null && hold.Node == null) Let(hold);
            if ((object)hold.Node != null) return;

            Transform node = _root.Find(hold.Path);
            if (node == null) return;

            Graphic graphic = node.GetComponent<Graphic>();
            // A KeepDrawn node is taken even without a Graphic, so the probe can still be added
            // under it.
            if (graphic == null && !hold.KeepDrawn) return;

            hold.Node = node;
            hold.Graphic = graphic;
            hold.WasEnabled = false;
        }

        private static void Hold(GraphicHold hold)
        {
            Graphic graphic = hold.Graphic;
            // WasEnabled turns true only when this call switches an enabled graphic off; later
            // calls find it already off and leave the flag set.
            if (graphic != null && graphic.enabled)
            {
                hold.WasEnabled = true;
                graphic.enabled = false;
            }

            // A hold gets at most one probe.
            if (hold.KeepDrawn && hold.Node != null && hold.Probe == null)
                hold.Probe = NewProbe(hold.Node);
        }

        private static void Let(GraphicHold hold)
        {
            GameObject probe = hold.Probe;
            hold.Probe = null;
            hold.Node = null;
            if (probe != null) UnityEngine.Object.DestroyImmediate(probe);

            Graphic graphic = hold.Graphic;
            bool wasEnabled = hold.WasEnabled;
            hold.Graphic = null;
            hold.WasEnabled = false;
            // A graphic comes back only if this class disabled it and it is still off.
            if (graphic != null && wasEnabled && !graphic.enabled) graphic.enabled = true;
        }

        private static GameObject NewProbe(Transform node)
        {
            // An invisible, non-interactive white Image: alpha 0 on its CanvasGroup, no raycast
            // target or blocking, and its parent's layer.
            GameObject probe = new GameObject("ZENRIRIX_RoundEndProbe", typeof(RectTransform))
            {
                layer = node.gameObject.layer
            };
            probe.transform.SetParent(node, false);

            CanvasGroup group = probe.AddComponent<CanvasGroup>();
            group.alpha = 0;
            group.interactable = false;
            group.blocksRaycasts = false;

            Graphic image = probe.AddComponent<Image>();
            image.color = Color.white;
            image.raycastTarget = false;
            return probe;
        }
}
