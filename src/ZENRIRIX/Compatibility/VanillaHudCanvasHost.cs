using UnityEngine;

namespace ZENRIRIX.Compatibility
{
    /// <summary>
    /// Hosts HUD surfaces on vanilla's main HUD canvas, which is found through an existing vanilla
    /// HUD reference. Scaling is relative to a 1080-pixel reference height.
    /// </summary>
    public static class VanillaHudCanvasHost
    {
        /// <summary>
        /// ReferenceScaleRatio divides the screen height by this value.
        /// </summary>
        public const float ReferenceHeight = 1080f;

        /// <summary>
        /// Vanilla's HUD <see cref="Canvas"/>, found only through an existing vanilla HUD reference.
        /// It is the canvas of <c>HUDManager.playerScreenTexture</c>, or else the parent canvas of
        /// <c>HUDManager.HUDContainer</c>. Returns null while the HUD or the vanilla hierarchy is
        /// not alive yet.
        /// </summary>
        public static Canvas ResolveCanvas()
        {
            // The canvas of playerScreenTexture is preferred. HUDContainer's parent canvas is the
            // fallback, and GetComponentInParent also checks HUDContainer itself.
            var hud = HUDManager.Instance;
            if (hud == null)
            {
                return null;
            }

            if (hud.playerScreenTexture != null && hud.playerScreenTexture.canvas != null)
            {
                return hud.playerScreenTexture.canvas;
            }

            return hud.HUDContainer != null ? hud.HUDContainer.GetComponentInParent<Canvas>() : null;
        }

        /// <summary>
        /// Creates a new <see cref="RectTransform"/> node with the given name and attaches it as a
        /// stretched host under <paramref name="canvas"/>.
        /// </summary>
        public static RectTransform CreateHost(string name, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            // Passing typeof(RectTransform) gives the new object a RectTransform from the start,
            // so GetComponent does not return null here.
            var host = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            AttachHost(host, canvas, ref pauseMenuAnchor);
            return host;
        }

        /// <summary>
        /// Turns an existing <see cref="RectTransform"/> into a stretched root parented under
        /// <paramref name="canvas"/>. The root takes the canvas's layer and is placed so that it
        /// draws beneath the pause menu.
        /// </summary>
        public static void AttachHost(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            // Matching the canvas's layer puts the host in the same culling layer as the canvas
            // that draws it.
            host.gameObject.layer = canvas.gameObject.layer;
            // worldPositionStays false keeps the local values, and Stretch then overwrites them.
            host.SetParent(canvas.transform, false);
            Stretch(host);
            // A cached anchor may belong to another canvas, so it is cleared and resolved again
            // against this one.
            pauseMenuAnchor = null;
            KeepBeneathPauseMenu(host, canvas, ref pauseMenuAnchor);
        }

        /// <summary>
        /// Keeps the host drawing beneath the pause menu whenever the menu exists. The anchor is
        /// resolved only while it is still unset. If the menu is not there, the host is kept no
        /// further back than just above the gameplay HUD root.
        /// </summary>
        public static void KeepBeneathPauseMenu(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            if (host == null || canvas == null)
            {
                return;
            }

            // A cached anchor is reused. It is looked up only while it is still null.
            if (pauseMenuAnchor == null)
            {
                pauseMenuAnchor = ResolvePauseMenuAnchor(canvas);
            }

            if (pauseMenuAnchor != null)
            {
                var menuIndex = pauseMenuAnchor.GetSiblingIndex();
                // The host is only ever moved toward a lower index, which draws earlier. Example:
                // menu at 6, host at 9 -> host goes to 6 and the menu shifts to 7. A host already
                // below the menu stays put.
                if (host.GetSiblingIndex() > menuIndex)
                {
                    host.SetSiblingIndex(menuIndex);
                }

                return;
            }

            // Menu not in existence yet: draw just above the gameplay HUD root so the HUD ends up
            // beneath a menu that appears later too.
            var hudContainer = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
            var hudRoot = hudContainer != null ? CanvasLevelAncestor(hudContainer.transform, canvas.transform) : null;
            // Example: HUD root at 3, host at 7 -> host goes to 4. A host at index 4 or lower is
            // left in place.
            if (hudRoot != null && host.GetSiblingIndex() > hudRoot.GetSiblingIndex() + 1)
            {
                host.SetSiblingIndex(hudRoot.GetSiblingIndex() + 1);
            }
        }

        /// <summary>
        /// Pins the node directly below the pause-menu anchor, which is the canvas-level ancestor
        /// of <c>QuickMenuManager.menuContainer</c>, so that it draws beneath the menu. Without a
        /// menu, the node is pinned directly above the gameplay HUD root.
        /// </summary>
        public static void PlaceBeneathPauseMenu(RectTransform node, Canvas canvas, ref Transform anchor)
        {
            if (node == null || canvas == null)
            {
                return;
            }

            if (anchor == null)
            {
                anchor = ResolvePauseMenuAnchor(canvas);
            }

            if (anchor != null)
            {
                CanvasSiblingOrder.PlaceBelow(node, anchor);
                return;
            }

            var hudContainer = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
            var hudRoot = hudContainer != null ? CanvasLevelAncestor(hudContainer.transform, canvas.transform) : null;
            if (hudRoot != null)
            {
                CanvasSiblingOrder.PlaceAbove(node, hudRoot);
            }
        }

        /// <summary>canvasRatio = (screenH / 1080) / canvas.scaleFactor.</summary>
        public static float ReferenceScaleRatio(Canvas canvas)
        {
            // The 0.001 floor keeps the division finite when the screen height or scale factor is
            // zero. Example: 1440 px screen and scale factor 2 -> (1440 / 1080) / 2 = 0.667.
            var overlayRatio = Mathf.Max(0.001f, Screen.height / ReferenceHeight);
            // With no canvas, a scale factor of 1 is used.
            var scaleFactor = canvas != null ? Mathf.Max(0.001f, canvas.scaleFactor) : 1f;
            return overlayRatio / scaleFactor;
        }

        public static void Stretch(RectTransform rect)
        {
            // Anchors span the parent with zero offsets, and rotation and scale are reset, so the
            // rect fills the canvas whatever it carried before.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
        }

        public static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            // Passing true includes inactive children.
            var transforms = go.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                transforms[i].gameObject.layer = layer;
            }
        }

        // The pause-menu anchor is the canvas-level ancestor of the local player's
        // QuickMenuManager.menuContainer, so that drawing below it places a node under everything
        // the menu holds.
        private static Transform ResolvePauseMenuAnchor(Canvas canvas)
        {
            // The local player comes from GameNetworkManager first, then from StartOfRound.
            var controller = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (controller == null && StartOfRound.Instance != null)
            {
                controller = StartOfRound.Instance.localPlayerController;
            }

            var manager = controller != null ? controller.quickMenuManager : null;
            var container = manager != null ? manager.menuContainer : null;
            if (container == null)
            {
                return null;
            }

            return CanvasLevelAncestor(container.transform, canvas.transform);
        }

        // The ancestor of node whose parent is canvasRoot. This is the canvas-level root that
        // draws among the canvas root's own children. Returns null when there is no such ancestor.
        private static Transform CanvasLevelAncestor(Transform node, Transform canvasRoot)
        {
            // The walk starts at node itself, so a direct child of canvasRoot returns itself. A
            // node outside the canvas, or canvasRoot itself, walks up to the scene root and yields
            // null.
            for (var current = node; current != null; current = current.parent)
            {
                if (current.parent == canvasRoot)
                {
                    return current;
                }
            }

            return null;
        }
    }
}
