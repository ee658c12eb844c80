/*
 * Drives the stock compass's visibility and theming from the coverage settings. A postfix on
 * HUDManager.Start calls Attach, which captures the compass element, its canvas group, its
 * graphics and their stock colors, then parents a ticker object whose LateUpdate calls Evaluate
 * every frame; settings, ownership and theme-package events also call Evaluate. Evaluate either
 * disengages when the coverage arbiter does not claim the compass, or binds the theme slot and
 * applies the chosen mode through suppression or a forced target alpha. All state is static, so
 * Detach must drop one HUD's capture before the next is stored, and Shutdown releases every
 * suppression held under SuppressionHolder.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class CompassCoverage
    {
        /// <summary>
        /// Holder id under which this class registers suppressions; Shutdown releases all of them
        /// at once through it.
        /// </summary>
        internal const string SuppressionHolder = "syvadex-compass";

        private const string TickerObjectName = "SYVADEX_CompassCoverage";

        /// <summary>
        /// Target alpha forced onto the compass in Always mode, unless idle fading owns the
        /// compass.
        /// </summary>
        private const float AlwaysAlpha = 0.85f;

        private static readonly HudSurfaceSlot ThemeSlot =
            new HudSurfaceSlot(HudSurface.CompassStrip);

        /// <summary>
        /// Reports through Released when the theme slot has let go of the strip, so Evaluate can
        /// hand the stock graphics back.
        /// </summary>
        private static readonly HideOnlyReleaseEdge ClaimEdge =
            new HideOnlyReleaseEdge();

        private static bool _initialized;

        private static HUDManager _hud;
        private static HUDElement _element;
        private static CanvasGroup _group;
        private static RawImage _strip;
        private static Graphic[] _graphics;
        private static Color[] _originalColors;
        private static CompassCoverageTicker _ticker;

        /// <summary>
        /// Set once Evaluate applies a mode; Disengage hands the stock graphics back only while
        /// this is set.
        /// </summary>
        private static bool _engaged;
        private static bool _suppressing;
        /// <summary>
        /// True while CompassAlwaysTarget has replaced the element's target alpha;
        /// _originalTargetAlpha holds the value to restore.
        /// </summary>
        private static bool _targetOverridden;
        private static float _originalTargetAlpha;

        /// <summary>
        /// True for graphics the theme owns: the compass image itself, or any graphic under the
        /// theme root that was not among the stock graphics captured in Attach. Returns false when
        /// the slot is unthemed or its attachment yields to the hide-only renderer.
        /// </summary>
        internal static bool IsThemedStrip(Graphic graphic)
        {
            if (graphic == null || !ThemeSlot.IsThemed) return false;
            if (HudHideOnlyRenderer.Yields(ThemeSlot.Attachment)) return false;

            if (graphic == _strip) return true;

            var root = ThemeSlot.Root;
            return root != null
                && graphic.transform.IsChildOf(root)
                && !IsStockGraphic(graphic);
        }

        private static bool IsStockGraphic(Graphic graphic)
        {
            // Before Attach or after Detach, nothing counts as stock.
            if (_graphics == null) return false;

            for (var i = 0; i < _graphics.Length; i++)
            {
                if (_graphics[i] == graphic) return true;
            }

            return false;
        }

        internal static void Initialize()
        {
            // Guards against double subscription; Shutdown clears the flag so a later Initialize
            // subscribes again.
            if (_initialized) return;

            _initialized = true;
            UiCoverageSettings.SettingsChanged += OnSettingsChanged;
            HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
            HudThemePackages.Changed += OnThemePackagesChanged;
        }

        internal static void Shutdown()
        {
            if (_initialized)
            {
                UiCoverageSettings.SettingsChanged -= OnSettingsChanged;
                HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
                HudThemePackages.Changed -= OnThemePackagesChanged;
                _initialized = false;
            }

            // Detach runs whether or not the class was initialized, so state left from an earlier
            // attach is dropped too.
            Detach();
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }

        internal static void ResetForSession()
        {
            Detach();
        }

        internal static void Attach(HUDManager hud)
        {
            if (hud == null) return;

            // A repeat Start on the same HUD keeps the existing capture and only reapplies the
            // mode.
            if (_hud == hud && _ticker != null)
            {
                Evaluate();
                return;
            }

            // Releases the previous HUD's suppression, target override and ticker before the new
            // references are stored.
            Detach();

            var element = hud.Compass;
            var group = element?.canvasGroup;
            if (group == null) return;

            _hud = hud;
            _element = element;
            _group = group;
            _strip = hud.compassImage;
            // The stored baseline is what HudOpacity.Remove returns for the current target alpha;
            // ReleaseTargetOverride restores that value.
            _originalTargetAlpha = HudOpacity.Remove(element, element.targetAlpha);
            // Inactive children are included, so the stock set covers graphics hidden at capture
            // time; _originalColors stays index-aligned with _graphics, with white for null
            // entries.
            _graphics = group.GetComponentsInChildren<Graphic>(true);
            _originalColors = new Color[_graphics.Length];
            for (var i = 0; i < _graphics.Length; i++)
            {
                _originalColors[i] = _graphics[i] != null
                    ? VanillaUiThemePolish.StockColorOf(_graphics[i])
                    : Color.white;
            }

            // Falls back to the compass group when the HUD container is missing; passing false
            // keeps the ticker's local transform.
            var parent = hud.HUDContainer != null ? hud.HUDContainer.transform : group.transform;
            var tickerObject = new GameObject(TickerObjectName);
            tickerObject.transform.SetParent(parent, false);
            _ticker = tickerObject.AddComponent<CompassCoverageTicker>();

            Evaluate();
        }

        internal static void Evaluate()
        {
            // A destroyed canvas group compares equal to null under Unity; the capture itself is
            // dropped only once the HUD manager is gone too.
            if (_element == null || _group == null)
            {
                if (_hud == null) Detach();
                return;
            }

            // CompassHidden runs first on every evaluation, so its hide rule tracks the arbiter
            // state checked below.
            CompassHidden.Apply(_element);

            if (!UiCoverageArbiter.IsActive(UiCoverageElement.Compass))
            {
                Disengage();
                return;
            }

            _engaged = true;
            SyncThemeSlot();

            // Always clears suppression then forces alpha; Hidden drops the alpha override then
            // suppresses; any other setting clears both.
            switch (ResolveMode())
            {
                case CompassVisibilityMode.Always:
                    ReleaseSuppression();
                    EnforceAlways();
                    break;

                case CompassVisibilityMode.Hidden:
                    ReleaseTargetOverride();
                    _suppressing = true;
                    HudSuppressionRegistry.Suppress(_group, SuppressionHolder, _element);
                    break;

                default:
                    ReleaseSuppression();
                    ReleaseTargetOverride();
                    break;
            }

            // Prefab-based theme attachments refresh on every evaluation, which with the ticker
            // means every frame.
            if (ThemeSlot.Attachment is HudPrefabAttachment)
            {
                ThemeSlot.Refresh();
            }

            if (ClaimEdge.Released(ThemeSlot))
            {
                var stock = _graphics;
                StockHudHandback.HandBack(stock, RestoreStockColors);
            }
        }

        private static void SyncThemeSlot()
        {
            // Binds to the compass group root; a full Sync runs only when the packages name a
            // different renderer, otherwise SyncIfChanged.
            var root = _group.transform;
            var desired = HudThemePackages.RendererFor(HudSurface.CompassStrip);
            ThemeSlot.Bind(root);
            if (ThemeSlot.Renderer != desired)
            {
                ThemeSlot.Sync();
            }
            else
            {
                ThemeSlot.SyncIfChanged();
            }
        }

        private static void EnforceAlways()
        {
            // A missing idle setting counts as Follow.
            var idleMode = HudIdleFadeSettings.Compass?.Value ?? HudIdleMode.Follow;
            if (IdleOwnsCompass(idleMode))
            {
                _targetOverridden = false;
                return;
            }

            // Leaves the alpha alone while any holder suppresses the group, so the override does
            // not fight a hide.
            if (HudSuppressionRegistry.IsSuppressed(_group)) return;

            CompassAlwaysTarget.Enforce(
                _element, AlwaysAlpha, ref _targetOverridden, ref _originalTargetAlpha);
        }

        private static bool IdleOwnsCompass(HudIdleMode idle)
        {
            // Minimal never counts as idle ownership, whatever IdleDrives reports for it.
            return idle != HudIdleMode.Minimal
                && HudIdleFadeSettings.IdleDrives(idle);
        }

        private static CompassVisibilityMode ResolveMode()
        {
            // Matching ignores case; a missing entry or any other text falls back to Vanilla.
            var value = UiCoverageSettings.CompassVisibility?.Value;
            if (string.Equals(value, "Always", System.StringComparison.OrdinalIgnoreCase))
                return CompassVisibilityMode.Always;
            if (string.Equals(value, "Hidden", System.StringComparison.OrdinalIgnoreCase))
                return CompassVisibilityMode.Hidden;
            return CompassVisibilityMode.Vanilla;
        }

        private static void RestoreStockColors()
        {
            // Runs as the hand-back callback, which may arrive after Detach has nulled the arrays.
            if (_graphics == null || _originalColors == null) return;

            for (var i = 0; i < _graphics.Length; i++)
            {
                VanillaUiThemePolish.RestoreStockColor(_graphics[i], _originalColors[i]);
            }
        }

        private static void ReleaseSuppression()
        {
            if (!_suppressing) return;

            _suppressing = false;
            HudSuppressionRegistry.Release(_group, SuppressionHolder);
        }

        private static void ReleaseTargetOverride()
        {
            if (!_targetOverridden) return;

            // The flag clears first; the stored alpha is restored only when idle fading does not
            // own the compass.
            _targetOverridden = false;

            var idleMode = HudIdleFadeSettings.Compass?.Value ?? HudIdleMode.Follow;
            if (_element != null && !IdleOwnsCompass(idleMode))
            {
                CompassAlwaysTarget.Release(_element, _originalTargetAlpha);
            }
        }

        private static void Disengage()
        {
            // Unbinding and resetting the edge run on every call; the stock hand-back runs once
            // per engagement because _engaged gates it.
            ThemeSlot.Unbind();
            ClaimEdge.Reset();
            ReleaseSuppression();
            ReleaseTargetOverride();

            if (!_engaged) return;

            _engaged = false;
            var stock = _graphics;
            StockHudHandback.HandBack(stock, RestoreStockColors);
        }

        private static void Detach()
        {
            // Disengage reads _group and _graphics, so it must run before those references are
            // cleared.
            Disengage();

            CompassHidden.ResetForSession();

            if (_ticker != null) Object.Destroy(_ticker.gameObject);
            _ticker = null;
            _hud = null;
            _element = null;
            _group = null;
            _strip = null;
            _graphics = null;
            _originalColors = null;
        }

        private static void OnSettingsChanged()
        {
            Evaluate();
        }

        private static void OnOwnershipChanged()
        {
            Evaluate();
        }

        private static void OnThemePackagesChanged()
        {
            Evaluate();
        }
    }

    internal sealed class CompassCoverageTicker : MonoBehaviour
    {
        /// <summary>
        /// Re-evaluates every frame while the ticker exists; destroying it in Detach stops the
        /// polling.
        /// </summary>
        private void LateUpdate()
        {
            CompassCoverage.Evaluate();
        }
    }

    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class CompassCoverageHudStartPatch
    {
        /// <summary>
        /// Each HUD start hands its manager to Attach.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            CompassCoverage.Attach(__instance);
        }
    }
}
