/*
 * Adds small HUD reactions: a scale and colour pulse on the weight counter and scrap boxes, and
 * fade drivers attached to scan nodes. Weight pulses are rate-limited by a cooldown on the
 * unscaled clock. A scrap pulse plays only when the popup wrote a box this frame. Pulse drivers
 * join through Register, and the first registration subscribes to theme and skin changes so
 * running colour flashes can be retired. Shutdown undoes all of this, resetting the state so later
 * calls start fresh.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    /// <summary>
    /// A scrap popup's value and the box index it writes next.
    /// </summary>
    internal readonly struct ScrapPopupState
    {
        internal ScrapPopupState(int value, int nextBoxIndex)
        {
            Value = value;
            NextBoxIndex = nextBoxIndex;
        }

        /// <summary>Negative when the frame is not a scrap popup.</summary>
        internal int Value { get; }

        internal int NextBoxIndex { get; }
    }

    /// <summary>
    /// Micro-feedback for the HUD: scale pulses on the weight counter and scrap boxes, and fade
    /// drivers on the scan nodes.
    /// </summary>
    internal static class HudFeedback
    {
        /// <summary>
        /// Registered pulse drivers. Every loop over this list skips entries that compare null,
        /// which includes destroyed Unity objects.
        /// </summary>
        private static readonly List<HudPulseDriver> PulseDrivers = new List<HudPulseDriver>(4);
        /// <summary>
        /// Unscaled time of the last weight pulse. It starts at -999, and Shutdown restores that
        /// value.
        /// </summary>
        private static float _lastWeightPulse = -999f;

        internal static bool MayFlashColor
        {
            get
            {
                // With a non-vanilla skin, colour flashes are always allowed. With the vanilla
                // skin, they need a non-vanilla preset whose tint LethalHud has not suspended.
                return UiThemeState.CurrentHudTheme != HudTheme.Vanilla
                    || (UiTheme.CurrentPreset != HudColorPreset.VanillaUi
                        && !HudKnownOwnerRegistration.PresetTintSuspendedByLethalHud);
            }
        }

        internal static void PulseWeightCounter(HUDManager hud)
        {
            if (!HudFeedbackSettings.Enabled || hud == null || hud.weightCounter == null
                || HudKnownOwnerRegistration.IsStockPartForeign(StockPart.Weight))
            {
                return;
            }

            // Time.unscaledTime ignores Time.timeScale, so the cooldown keeps running while the
            // game is slowed or paused.
            float now = Time.unscaledTime;
            if (!HudFeedbackCurve.CooldownElapsed(now, _lastWeightPulse))
            {
                return;
            }
            // Stamped only after the cooldown passes, so calls rejected during the cooldown do not
            // extend it.
            _lastWeightPulse = now;

            HudPulseDriver.Play(hud.weightCounter.gameObject, 0.08f, 0.22f, UiTheme.Accent);
        }

        internal static void PulseScrapDisplay(HUDManager hud, ScrapPopupState state,
            int nextBoxIndexAfter, int bottomBoxIndex)
        {
            if (!HudFeedbackSettings.Enabled || hud == null || state.Value < 0
                || hud.ScrapItemBoxes == null)
            {
                return;
            }

            // Only the popup that actually wrote a box this frame.
            if (!HudFeedbackCurve.ScrapBoxWritten(state.NextBoxIndex, nextBoxIndexAfter))
            {
                return;
            }

            // The caller supplies this index, so it is bounds-checked before the array read.
            if (bottomBoxIndex < 0 || bottomBoxIndex >= hud.ScrapItemBoxes.Length)
            {
                return;
            }
            ScrapItemHUDDisplay box = hud.ScrapItemBoxes[bottomBoxIndex];
            if (box == null)
            {
                return;
            }

            // Both the size of the bump and the flash colour are chosen from the popup's value.
            float scale = HudFeedbackCurve.ScrapBump(state.Value);
            Color flash = HudFeedbackCurve.ScrapFlash(state.Value, UiTheme.Accent, UiTheme.White);
            if (box.valueText != null)
            {
                HudPulseDriver.Play(box.valueText.gameObject, scale, 0.26f, flash);
            }
            if (box.UIContainer != null)
            {
                // The container gets 45% of the text's bump. For example, a bump of 0.2 on the
                // text gives 0.09 on the container.
                HudPulseDriver.Play(box.UIContainer.gameObject, scale * 0.45f, 0.24f, flash);
            }
        }

        /// <summary>
        /// The scan element array seen last, compared by reference, alongside the element already
        /// handled at each index.
        /// </summary>
        private static RectTransform[] _fadeArray;
        private static RectTransform[] _fadeAttached = new RectTransform[0];

        internal static void EnsureScanFadeDrivers(HUDManager hud)
        {
            if (!HudFeedbackSettings.Enabled || hud == null)
            {
                return;
            }

            RectTransform[] scanElements = hud.scanElements;
            if (scanElements == null)
            {
                return;
            }

            // Start over when the scan element array is replaced or resized.
            if (!ReferenceEquals(scanElements, _fadeArray) || scanElements.Length != _fadeAttached.Length)
            {
                // A fresh record array forgets every earlier attachment, so every element is
                // checked again.
                _fadeArray = scanElements;
                _fadeAttached = new RectTransform[scanElements.Length];
            }

            for (int i = 0; i < scanElements.Length; i++)
            {
                RectTransform element = scanElements[i];
                if (element == null)
                {
                    _fadeAttached[i] = null;
                    continue;
                }
                // Already handled at this index, which avoids calling GetComponent every frame.
                if (ReferenceEquals(_fadeAttached[i], element))
                {
                    continue;
                }
                // An element carried over from an earlier array may already have a driver, so a
                // second one is not attached.
                if (element.GetComponent<ScanNodeFadeDriver>() == null)
                {
                    ScanNodeFadeDriver.Attach(element.gameObject);
                }
                _fadeAttached[i] = element;
            }
        }

        internal static void Register(HudPulseDriver driver)
        {
            // The events are hooked only when the list is empty. Shutdown clears the list, so the
            // next registration after it subscribes again.
            if (PulseDrivers.Count == 0)
            {
                UiTheme.ThemeChanged += OnThemeChanged;
                UiThemeState.SkinChanged += OnSkinChanged;
            }

            PulseDrivers.Add(driver);
        }

        // One entry point: a flash still running when either source moves would write its old
        // hue onto its target.
        private static void OnThemeChanged(HudColorPreset preset)
        {
            RestoreColorFlashes();
        }

        private static void OnSkinChanged(HudTheme theme)
        {
            RestoreColorFlashes();
        }

        private static void RestoreColorFlashes()
        {
            for (int i = 0; i < PulseDrivers.Count; i++)
            {
                HudPulseDriver driver = PulseDrivers[i];
                if (driver != null)
                {
                    // Each driver decides for itself whether its running flash must stop after the
                    // theme or skin change.
                    driver.RetireColorIfBlocked();
                }
            }
        }

        // Retires any colour flash on this graphic before new ink is painted onto it.
        internal static void RetireFlashBeforeInk(Graphic graphic)
        {
            // Every registered driver gets the chance to drop a flash that targets this graphic.
            for (int i = 0; i < PulseDrivers.Count; i++)
            {
                HudPulseDriver driver = PulseDrivers[i];
                if (driver != null)
                {
                    driver.RetireFlashBeforeInk(graphic);
                }
            }
        }

        internal static void Shutdown()
        {
            // Removing a handler that is not subscribed does nothing in C#, so Shutdown can run
            // without a prior Register.
            UiTheme.ThemeChanged -= OnThemeChanged;
            UiThemeState.SkinChanged -= OnSkinChanged;

            for (int i = 0; i < PulseDrivers.Count; i++)
            {
                HudPulseDriver driver = PulseDrivers[i];
                if (driver == null)
                {
                    continue;
                }
                // Unity's Destroy takes effect at the end of the frame, so Stop is called first to
                // halt the driver immediately.
                driver.Stop();
                UnityEngine.Object.Destroy(driver);
            }
            PulseDrivers.Clear();

            // Scan fade drivers are found only through the elements recorded by
            // EnsureScanFadeDrivers.
            for (int i = 0; i < _fadeAttached.Length; i++)
            {
                RectTransform element = _fadeAttached[i];
                if (element == null)
                {
                    continue;
                }
                ScanNodeFadeDriver driver = element.GetComponent<ScanNodeFadeDriver>();
                if (driver != null)
                {
                    driver.Stop();
                    UnityEngine.Object.Destroy(driver);
                }
            }
            // Clearing the reference makes the next EnsureScanFadeDrivers call rebuild its records
            // from scratch.
            _fadeArray = null;
            _fadeAttached = new RectTransform[0];
            _lastWeightPulse = -999f;
        }
    }
}
