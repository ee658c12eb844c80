/*
 * Attaches hiding to the tokens-granted strip after checking its root, and exposes the live strip
 * through a static Current together with a lazily found counter text. Each new strip becomes
 * Current, and disposing it clears Current only if no newer strip has replaced it.
 */
using System;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>Reserve the token strip slot while Visor keeps the token line hidden.</summary>
internal sealed class VisorRoundEndTokenStripRenderer : HudSurfaceRenderer
{
        private static readonly HudHideOnlyRenderer Hide = new HudHideOnlyRenderer(() => true);

        public override HudSurfaceAttachment Attach(Transform root)
        {
            // Any root that is not a RectTransform whose name classifies as the token strip raises
            // an ArgumentException.
            if (!(root is RectTransform) ||
                HairlineUpgradesHudLook.ClassifyRoot(root.name) != HairlineUpgradesHudRoot.TokenStrip)
                throw new ArgumentException("The token strip root must be the RectTransform ZENRIRIX_TokensGrantedExtension.", nameof(root));

            return new VisorRoundEndTokenStrip(root, Hide.Attach(root));
        }
}

/// <summary>Holds the hidden token strip and finds its counter text.</summary>
internal sealed class VisorRoundEndTokenStrip : HudSurfaceAttachment
{
        /// <summary>
        /// The most recently constructed strip; Current reports null once that strip's Root has
        /// been destroyed.
        /// </summary>
        private static VisorRoundEndTokenStrip _current;
        private readonly HudSurfaceAttachment _hide;
        private TMP_Text _counter;
        private bool _disposed;
        private int _searchedChildCount = -1;

        internal VisorRoundEndTokenStrip(Transform root, HudSurfaceAttachment hide)
        {
            Root = root;
            _hide = hide;
            _current = this;
        }

        internal static VisorRoundEndTokenStrip Current
        {
            get
            {
                if (_current != null && _current.Root == null) _current = null;
                return _current;
            }
        }

        internal Transform Root { get; }

        internal TMP_Text Counter
        {
            get
            {
                if (_counter == null && Root != null)
                {
                    int children = Root.childCount;
                    // A failed lookup stores the child count and is not repeated until that count
                    // changes; a hit resets the marker to -1 and is cached.
                    if (children != _searchedChildCount)
                    {
                        Transform node = Root.Find("ZENRIRIX_TokensGrantedCounter");
                        _counter = node != null ? node.GetComponent<TMP_Text>() : null;
                        _searchedChildCount = _counter != null ? -1 : children;
                    }
                }
                return _counter;
            }
        }

        public override void Refresh() => _hide.Refresh();
        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _hide.Dispose();
            // Leaves Current alone when a newer strip has already replaced this one.
            if (_current == this) _current = null;
        }
}
