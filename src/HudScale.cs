/*
 * Holds the stock HUD box and the theme's prefab layer at the HUD Scale factor through four
 * HudScaleTarget holders, driven once per tick by Drive, which resolves the transforms and hands
 * them to Frame. Frame scales the box and layer, then counter-scales the scan group and prompt
 * cursor so they keep their size. If another writer changes the box or layer scale at the current
 * factor, StandDown restores everything and runs at factor 1 until SetScale changes the factor or
 * Frame sees a different box or layer. Each pass that writes adds its write count to Version and
 * notifies Changed listeners so layouts can re-measure.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;
using SYVADEX.Themes.Hairline;

namespace SYVADEX
{
    /// <summary>
    /// The Theme's HUD scale: shrinks the stock HUD box and the theme's prefab layer, and
    /// counter-scales the scan group and the prompt cursor against the layer. Stands down
    /// when another mod writes the box scale, until the setting changes or the HUD is rebuilt.
    /// </summary>
    internal static class HudScale
    {
        private static readonly HudScaleTarget Box = new HudScaleTarget();
        private static readonly HudScaleTarget Layer = new HudScaleTarget();
        private static readonly HudScaleTarget ScanGroup = new HudScaleTarget();
        private static readonly HudScaleTarget CursorNode = new HudScaleTarget();

        private static float _scale = 1f;
        private static bool _down;
        private static Transform _downBox;
        private static Transform _downLayer;
        private static bool _installed;
        private static GameplayHudHost _scanHost;
        private static Transform _scanGroup;

        internal static float Scale { get { return _scale; } }

        internal static float StockBoxScale { get { return Box.Scale; } }

        internal static float PrefabLayerScale { get { return Layer.Scale; } }

        /// <summary>Advances by the number of scale writes each pass issued.</summary>
        internal static int Version { get; private set; }

        internal static event Action Changed;

        internal static bool Idle
        {
            get { return _scale == 1f && !Box.Holds && !Layer.Holds && !ScanGroup.Holds && !CursorNode.Holds; }
        }

        internal static void SetScale(float value)
        {
            // NaN falls back to 1; otherwise the value is clamped to [0.7, 1].
            float scale = float.IsNaN(value) ? 1f : Mathf.Clamp(value, HudScaleSettings.MinScale, HudScaleSettings.MaxScale);
            if (scale != _scale)
            {
                // A new factor ends any stand-down and clears each target's yield, so the next
                // Frame tries the new factor.
                Lift();
                Box.Reclaim();
                Layer.Reclaim();
                ScanGroup.Reclaim();
                CursorNode.Reclaim();
            }

            _scale = scale;
        }

        internal static void Frame(Transform box, Transform layer, Transform scanGroup = null, Transform cursor = null)
        {
            // A non-null box or layer other than the one recorded at stand-down means the HUD was
            // rebuilt, so scaling resumes.
            if (_down && (Replaces(box, _downBox) || Replaces(layer, _downLayer))) { Lift(); }

            float scale = _down ? 1f : _scale;
            // TakenOverAt is true only at the same factor, so a factor change is never mistaken
            // for another writer.
            if (scale != 1f && (Box.TakenOverAt(scale) || Layer.TakenOverAt(scale)))
            {
                StandDown(box, layer);
                return;
            }

            int writes = Box.Apply(box, scale) + Layer.Apply(layer, scale);
            // With the layer at 0.8 the counter is 1.25, and 0.8 × 1.25 = 1 keeps the scan group
            // and cursor at unscaled size.
            float counter = Layer.Holds ? 1f / Layer.Scale : 1f;
            Publish(writes + ScanGroup.Apply(scanGroup, counter) + CursorNode.Apply(cursor, counter));
        }

        internal static void RestoreAll()
        {
            Lift();
            Publish(Box.Restore() + Layer.Restore() + ScanGroup.Restore() + CursorNode.Restore());
        }

        private static void StandDown(Transform box, Transform layer)
        {
            _down = true;
            // The held instances are read before Restore below clears them.
            _downBox = Box.Holds ? Box.Instance : box;
            _downLayer = Layer.Holds ? Layer.Instance : layer;
            int writes = Box.Restore() + Layer.Restore() + ScanGroup.Restore() + CursorNode.Restore();
            Debug.LogWarning("[SYVADEX] HUD scale is off because another mod is setting the HUD box scale; it applies again when the HUD Scale setting changes or the HUD is rebuilt.");
            // At least one write is published, so Version moves and listeners re-measure even when
            // nothing needed restoring.
            Publish(Math.Max(writes, 1));
        }

        private static void Lift()
        {
            _down = false;
            _downBox = null;
            _downLayer = null;
        }

        private static bool Replaces(Transform reported, Transform seen)
        {
            return reported != null && !ReferenceEquals(reported, seen);
        }

        private static void Publish(int writes)
        {
            if (writes == 0) { return; }

            // Consumers compare against Version, so even one write marks their last measurement
            // stale.
            Version += writes;
            Action changed = Changed;
            if (changed is null) { return; }

            // Each listener runs inside its own try, so one that throws is logged and the rest are
            // still notified.
            foreach (Delegate listener in changed.GetInvocationList())
            {
                try
                {
                    ((Action)listener)();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SYVADEX] HUD scale: a layout listener failed: " + e);
                }
            }
        }

        internal static void Install()
        {
            if (_installed) { return; }
            _installed = true;

            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, "HudScale", Uninstall);
            if (HudScaleSettings.Scale is not null)
            {
                HudScaleSettings.Scale.SettingChanged += OnSettingChanged;
                SetScale(HudScaleSettings.Scale.Value);
            }

            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "HudScale", Drive);
        }

        private static void Uninstall()
        {
            if (!_installed) { return; }
            _installed = false;

            if (HudScaleSettings.Scale is not null) { HudScaleSettings.Scale.SettingChanged -= OnSettingChanged; }

            // Setting the factor to 1 first clears any stand-down before RestoreAll returns every
            // held transform to its authored scale.
            SetScale(1f);
            RestoreAll();
            _scanHost = null;
            _scanGroup = null;
        }

        private static void OnSettingChanged(object sender, EventArgs args)
        {
            SetScale(HudScaleSettings.Scale.Value);
        }

        private static void Drive()
        {
            // Idle means factor 1 with nothing held, so there is nothing to apply or restore.
            if (Idle) { return; }

            HUDManager hud = HUDManager.Instance;
            GameObject container = hud != null ? hud.HUDContainer : null;
            GameplayHudHost host = GameplayHudHost.Instance;
            // The scan group is looked up again when the host changes, or when a host exists but
            // no group has been found yet.
            if (!ReferenceEquals(host, _scanHost) || (host != null && _scanGroup is null))
            {
                _scanHost = host;
                _scanGroup = host != null ? GameplayHudHost.PrefabParent(HudSurface.Scan) : null;
            }

            RectTransform cursor = HairlineControlTipsRenderer.PromptCursor;
            // The `x != null ? x : null` form turns Unity objects that compare equal to null into
            // real null references before Frame receives them.
            Frame(container != null ? container.transform : null,
                host != null ? host.PrefabLayer : null,
                _scanGroup != null ? _scanGroup : null,
                cursor != null ? cursor : null);
        }
    }
}
