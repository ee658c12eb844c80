/*
 * Moves the perk-status icons beside the vitals ring in the gameplay HUD's player-info layer, and
 * puts them back when docking is not possible. Refresh runs on attach and on HudScale or
 * GameplayHudHost layout changes. It checks that the host exists and uses this root's canvas, and
 * that the vitals surface is owned with its ring active; if any check fails, it undocks. The first
 * Dock snapshots the root's rect, its CanvasGroup and both icon colours, and Undock restores them.
 * Disposal unsubscribes from both events and unregisters coverage.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Hairline
{
    /// <summary>
    /// The perk indicator (Lone Wolf / Buddy System), docked beside the vitals ring.
    /// </summary>
    internal sealed class HairlinePerkStatusAttachment : HudAttachmentBase
    {
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
        private static readonly Vector2 LeftMiddle = new Vector2(0f, 0.5f);
        /// <summary>
        /// The gap is in 1080-line reference pixels and is converted to layer units by the scale
        /// computed in Dock.
        /// </summary>
        private const float DockGapPx = 6f;

        private readonly RectTransform _root;
        private readonly Canvas _canvas;
        private readonly Image _loneWolf;
        private readonly Image _buddySystem;
        /// <summary>
        /// A single delegate instance is kept so that each -= removes exactly the handler that was
        /// added.
        /// </summary>
        private readonly Action _onLayoutChanged;

        private GameplayHudHost _host;
        private RectTransform _vitals;
        private RectTransform _prefab;
        private RectTransform _ring;

        /// <summary>
        /// Stock values are captured only on the transition into the docked state, so repeated Dock
        /// calls never overwrite them with themed values.
        /// </summary>
        private bool _docked;
        private RectSnapshot _stockRect;
        private CanvasGroupSnapshot _stockGroup;
        private Color _loneWolfColor;
        private Color _buddySystemColor;

        private HairlinePerkStatusAttachment(RectTransform root)
        {
            _root = root;
            // Inactive parents are included in the lookup, and Refresh later compares the result
            // with the host's SourceCanvas.
            _canvas = root.GetComponentInParent<Canvas>(true);
            _loneWolf = Icon(root, "Icons/PerkStatus_LoneWolf");
            _buddySystem = Icon(root, "Icons/PerkStatus_BuddySystem");
            _onLayoutChanged = Refresh;
            HudScale.Changed += _onLayoutChanged;
            // Registers Undock as the restore action with HudAttachmentBase.
            OnRestore(Undock);
            UpgradesThemeCoverage.Register(root);
        }

        internal static HairlinePerkStatusAttachment Attach(RectTransform root)
        {
            HairlinePerkStatusAttachment attachment = new HairlinePerkStatusAttachment(root);
            // If the first Refresh throws, Dispose removes the subscriptions and the coverage
            // registration made in the constructor before the exception is rethrown.
            try
            {
                attachment.Refresh();
            }
            catch
            {
                attachment.Dispose();
                throw;
            }

            return attachment;
        }

        public override void Refresh()
        {
            if (IsDisposed || _root == null)
            {
                return;
            }

            GameplayHudHost host = GameplayHudHost.Instance;
            RectTransform layer = host != null ? host.PlayerInfoLayer : null;
            if (layer == null || host.SourceCanvas != _canvas)
            {
                Undock();
                return;
            }

            // On a host change, the cached vitals parent is dropped, and the -= before += keeps
            // LayoutChanged subscribed once even across repeated changes.
            if (host != _host)
            {
                _host = host;
                _vitals = null;
                GameplayHudHost.LayoutChanged -= _onLayoutChanged;
                GameplayHudHost.LayoutChanged += _onLayoutChanged;
            }

            RectTransform ring = DisplayedRing();
            if (ring == null)
            {
                Undock();
                return;
            }

            Dock(layer, ring);
        }

        private void Dock(RectTransform layer, RectTransform ring)
        {
            if (!_docked)
            {
                _docked = true;
                _stockRect = RectSnapshot.Capture(_root);
                _stockGroup = CanvasGroupSnapshot.Capture(_root.GetComponent<CanvasGroup>());
                _loneWolfColor = _loneWolf != null ? _loneWolf.color : default;
                _buddySystemColor = _buddySystem != null ? _buddySystem.color : default;
            }

            float scale = HairlineChrome.LocalPer1080Px(layer);
            // This is the midpoint of the ring's right edge, mapped into layer space. Example:
            // ringPoint (200, -300) with scale 2 gives gap (212, -300). Because the anchors sit at
            // the layer centre, subtracting rect.center turns that point into an anchoredPosition,
            // and the left-middle pivot places the root's left edge there.
            Vector2 ringPoint = (Vector2)layer.InverseTransformPoint(
                ring.TransformPoint(new Vector3(ring.rect.xMax, ring.rect.center.y, 0f)));
            Vector2 gap = new Vector2(ringPoint.x + DockGapPx * scale, ringPoint.y);
            Vector2 position = gap - layer.rect.center;
            Vector3 localScale = new Vector3(scale, scale, 1f);

            // Each property is written only when it differs, so a Refresh with no change does not
            // dirty the layout.
            if (_root.parent != layer)
            {
                _root.SetParent(layer, false);
            }

            if (_root.anchorMin != Centre)
            {
                _root.anchorMin = Centre;
            }

            if (_root.anchorMax != Centre)
            {
                _root.anchorMax = Centre;
            }

            if (_root.pivot != LeftMiddle)
            {
                _root.pivot = LeftMiddle;
            }

            if (_root.anchoredPosition != position)
            {
                _root.anchoredPosition = position;
            }

            if (_root.localScale != localScale)
            {
                _root.localScale = localScale;
            }

            // The CanvasGroup captured in the snapshot is forced fully opaque while docked, and
            // its stock alpha comes back through _stockGroup.Restore.
            CanvasGroup group = _stockGroup.Target;
            if (group != null && group.alpha != 1f)
            {
                group.alpha = 1f;
            }

            Tint(_loneWolf);
            Tint(_buddySystem);
        }

        private void Undock()
        {
            if (!_docked)
            {
                return;
            }

            _docked = false;
            // The icon colours are restored from the values captured on the first Dock.
            if (_loneWolf != null)
            {
                _loneWolf.color = _loneWolfColor;
            }

            if (_buddySystem != null)
            {
                _buddySystem.color = _buddySystemColor;
            }

            _stockGroup.Restore();
            _stockRect.Restore();
        }

        private RectTransform DisplayedRing()
        {
            // When the vitals surface is not owned, there is no ring, so Refresh undocks and the
            // icons return to their stock place.
            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Vitals))
            {
                return null;
            }

            RectTransform ring = Ring();
            return ring != null && ring.gameObject.activeInHierarchy ? ring : null;
        }

        private RectTransform Ring()
        {
            if (_vitals == null)
            {
                _vitals = GameplayHudHost.PrefabParent(HudSurface.Vitals) as RectTransform;
            }

            // The last child of the vitals parent is taken as the current prefab instance.
            int count = _vitals != null ? _vitals.childCount : 0;
            RectTransform prefab = count > 0 ? _vitals.GetChild(count - 1) as RectTransform : null;
            if (prefab == null)
            {
                return null;
            }

            // The Ring lookup is cached per prefab instance. When the prefab has no Ring child,
            // the prefab itself is used as the ring.
            if (prefab != _prefab || _ring == null)
            {
                _prefab = prefab;
                _ring = prefab.Find("Ring") as RectTransform;
                if (_ring == null)
                {
                    _ring = prefab;
                }
            }

            return _ring;
        }

        private static Image Icon(RectTransform root, string path)
        {
            Transform icon = root.Find(path);
            return icon != null ? icon.GetComponent<Image>() : null;
        }

        private static void Tint(Image icon)
        {
            if (icon != null && icon.color != HairlineStyle.Ink)
            {
                icon.color = HairlineStyle.Ink;
            }
        }

        protected override void OnDisposed()
        {
            // Removing a handler that was never added is a no-op for C# events, so this is safe
            // even if Refresh never found a host.
            GameplayHudHost.LayoutChanged -= _onLayoutChanged;
            HudScale.Changed -= _onLayoutChanged;
            UpgradesThemeCoverage.Unregister(_root);
        }
    }
}
