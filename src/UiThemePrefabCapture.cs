/*
 * Records a prefab instance as a flat snapshot, one node per GameObject in depth-first order with
 * slash-separated paths relative to the root. Each node lists its component type names, TMP font
 * name, fill settings for filled images, layout and canvas-group flags and, for animators below
 * the root, controller parameters. The animator on the root is read after the walk. Parameters
 * come from the supplied callback; when none is supplied, no parameter lists are filled.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Reads a prefab instance's node graph (components, fonts, fill settings, layout flags
    /// and animator parameters) into a <see cref="HudPrefabSnapshot"/>.
    /// </summary>
    internal static class UiThemePrefabCapture
    {
        public static HudPrefabSnapshot Capture(
            GameObject root,
            Func<Animator, string, AnimatorControllerParameter[]> readParameters)
        {
            var snapshot = new HudPrefabSnapshot();
            // The root has the empty path, which Walk uses to tell the root apart from nested
            // nodes.
            Walk(root.transform, string.Empty, snapshot, readParameters);

            var rootAnimator = root.GetComponent<Animator>();
            snapshot.HasAnimator = rootAnimator != null;
            snapshot.HasController = rootAnimator != null && rootAnimator.runtimeAnimatorController != null;
            if (snapshot.HasController && readParameters != null)
                snapshot.Parameters = ToContractParameters(readParameters(rootAnimator, string.Empty));
            return snapshot;
        }

        /// <summary>
        /// Returns null, not an empty list, when the callback gave nothing, so "no parameters read"
        /// stays distinct from "a controller with no parameters".
        /// </summary>
        private static List<HudPrefabParameter> ToContractParameters(AnimatorControllerParameter[] parameters)
        {
            if (parameters == null)
                return null;
            var forContract = new List<HudPrefabParameter>(parameters.Length);
            for (var i = 0; i < parameters.Length; i++)
                forContract.Add(new HudPrefabParameter(parameters[i].name, parameters[i].type));
            return forContract;
        }

        private static void Walk(
            Transform node,
            string path,
            HudPrefabSnapshot snapshot,
            Func<Animator, string, AnimatorControllerParameter[]> readParameters)
        {
            var captured = new HudPrefabNode(path);
            Animator nestedAnimator = null;
            var components = node.GetComponents<Component>();
            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i];
                // A null entry, as from a missing script, is recorded as null so the list keeps
                // the node's component count and order.
                captured.Components.Add(component != null ? component.GetType().FullName : null);

                // Should a node carry more than one matching component, the later one overwrites
                // the earlier value for each of these fields.
                if (component is TextMeshProUGUI text && text.font != null)
                    captured.FontName = text.font.name;
                if (component is Image image && image.type == Image.Type.Filled)
                {
                    captured.FillMethod = image.fillMethod.ToString();
                    captured.FillOrigin = image.fillOrigin;
                }
                if (component is LayoutElement layout)
                    captured.IgnoreLayout = layout.ignoreLayout;
                if (component is CanvasGroup group)
                    captured.IgnoreParentGroups = group.ignoreParentGroups;
                // Only the first Animator on a node is used.
                if (nestedAnimator == null)
                    nestedAnimator = component as Animator;
            }

            // The root node is skipped here because Capture records its animator separately.
            if (nestedAnimator != null && path.Length != 0)
            {
                captured.HasController = nestedAnimator.runtimeAnimatorController != null;
                if (captured.HasController && readParameters != null)
                    captured.Parameters = ToContractParameters(readParameters(nestedAnimator, path));
            }

            // The node is added before its children, so the list is in pre-order.
            snapshot.Nodes.Add(captured);
            var children = node.childCount;
            for (var child = 0; child < children; child++)
            {
                var grandchild = node.GetChild(child);
                // Example: a root child "Bar" gets the path "Bar", and its child "Fill" gets
                // "Bar/Fill".
                Walk(grandchild, path.Length == 0 ? grandchild.name : path + "/" + grandchild.name,
                    snapshot, readParameters);
            }
        }
    }
}
