using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    /// <summary>
    /// Mirrors the stock HUD's aspect fitter onto follower fitters, so restyled
    /// elements keep the same box as the game's own HUD.
    /// </summary>
    internal sealed class VanillaHudBox
    {
        /// <summary>
        /// Used only when there is no stock fitter; followers then get FitInParent at this ratio.
        /// </summary>
        internal const float VanillaAspect = 1.77f;

        private readonly AspectRatioFitter _stock;
        private AspectRatioFitter.AspectMode _lastMode;
        private float _lastRatio;
        private VanillaHudBoxWatcher _watcher;
        private readonly List<AspectRatioFitter> _followers = new List<AspectRatioFitter>(2);

        internal VanillaHudBox(AspectRatioFitter stock)
        {
            _stock = stock;
            _lastMode = stock != null ? stock.aspectMode : AspectRatioFitter.AspectMode.FitInParent;
            _lastRatio = stock != null ? stock.aspectRatio : VanillaAspect;
        }

        /// <summary>Adds a fitter that takes the stock mode and ratio from now on.</summary>
        internal void Follow(AspectRatioFitter follower)
        {
            // A follower takes the last synced values, not the stock fitter's current ones. A
            // change that is still pending reaches it on the next Sync.
            _followers.Add(follower);
            follower.aspectMode = _lastMode;
            follower.aspectRatio = _lastRatio;
        }

        /// <summary>Copies a changed stock mode or ratio to every follower; true when something changed.</summary>
        internal bool Sync()
        {
            if (_stock == null) return false;
            var mode = _stock.aspectMode;
            var ratio = _stock.aspectRatio;
            // The comparison is exact, so any float change at all resyncs the followers.
            if (_lastMode == mode && _lastRatio == ratio) return false;

            _lastMode = mode;
            _lastRatio = ratio;
            for (var i = 0; i < _followers.Count; i++)
            {
                var follower = _followers[i];
                // Destroyed followers are skipped but stay in the list.
                if (follower == null) continue;
                follower.aspectMode = mode;
                follower.aspectRatio = ratio;
            }
            return true;
        }

        /// <summary>Watches the stock box and calls <paramref name="changed"/> after each sync that changed it.</summary>
        internal void Watch(Action changed)
        {
            // There is at most one watcher per box; calling Watch again replaces it.
            Release();
            if (_stock == null) return;
            _watcher = VanillaHudBoxWatcher.Attach(_stock.gameObject, this, changed);
        }

        /// <summary>Removes the watcher from the stock box.</summary>
        internal void Release()
        {
            if (_watcher == null) return;
            // Destroy takes effect only at the end of the frame. Unbinding first stops a resize in
            // the meantime from calling back.
            _watcher.Unbind();
            UnityEngine.Object.Destroy(_watcher);
            _watcher = null;
        }
    }

    /// <summary>Syncs its box whenever the stock box is enabled or resized.</summary>
    internal sealed class VanillaHudBoxWatcher : MonoBehaviour
    {
        private VanillaHudBox _box;
        private Action _changed;

        internal static VanillaHudBoxWatcher Attach(GameObject stockBox, VanillaHudBox box, Action changed)
        {
            var watcher = stockBox.AddComponent<VanillaHudBoxWatcher>();
            watcher._box = box;
            watcher._changed = changed;
            return watcher;
        }

        internal void Unbind()
        {
            _box = null;
            _changed = null;
        }

        /// <summary>
        /// Catches changes made to the stock box while it was disabled.
        /// </summary>
        private void OnEnable() => Check();

        private void OnRectTransformDimensionsChange() => Check();

        internal void Check()
        {
            if (_box != null && _box.Sync()) _changed?.Invoke();
        }
    }
}
