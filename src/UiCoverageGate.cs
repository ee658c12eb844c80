using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>Installs the notice coverage watchers.</summary>
    internal static class StatusTextCoverage
    {
        /// <summary>The kind the notices register under with ZENRIRIX Center.</summary>
        internal const string SuppressionHolder = "syvadex-statustext";
        /// <summary>The key under which the held line takes its prompt-stack slot while this mod owns it.</summary>
        internal const string HandsFullPromptKey = "hands-full";
        private const string HandsFullPromptText = "Hands full";
        private const string TickerObjectName = "SYVADEX_StatusTextCoverage";
        private const string PromptCanvasObjectName = "SYVADEX_PromptOverlayCanvas";

        private static bool _initialized;
        private static HUDManager _hud;
        private static TMP_Text _handsFullNotice;
        private static StatusTextCoverageTicker _ticker;
        private static bool _engaged;
        private static bool _promptRegistered;
        private static GameObject _promptCanvas;

        /// <summary>
        /// Subscribes once for the plugin lifetime; the game HUD, and so the
        /// ticker, is rebuilt per scene, but the settings and the ownership
        /// claim outlive it.
        /// </summary>
        internal static void Initialize()
        {
            // Guards against a second subscription when Initialize is called again.
            if (_initialized) return;
            _initialized = true;
            UiCoverageSettings.SettingsChanged += OnSettingsChanged;
            HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
        }

        /// <summary>Lets the held line leave this mod's prompt stack before the plugin unloads.</summary>
        internal static void Shutdown()
        {
            if (_initialized)
            {
                UiCoverageSettings.SettingsChanged -= OnSettingsChanged;
                HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
                _initialized = false;
            }
            // Detach and release run even when the class was never initialized, so a held prompt
            // or suppression still leaves.
            Detach();
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }

        /// <summary>Re-arms the coverage against this scene's HUD instance.</summary>
        internal static void Attach(HUDManager hud)
        {
            if (hud == null) return;
            // For the same HUD with a live ticker, re-evaluating is enough, and no second ticker
            // is created.
            if (ReferenceEquals(_hud, hud) && _ticker != null)
            {
                Evaluate();
                return;
            }

            // The old scene's prompt is released and its ticker destroyed before the new HUD is
            // taken.
            Detach();
            _hud = hud;
            _handsFullNotice = hud.holdingTwoHandedItem;
            var host = hud.HUDContainer != null ? hud.HUDContainer.transform : null;
            if (host == null && hud.Clock != null && hud.Clock.canvasGroup != null)
                host = hud.Clock.canvasGroup.transform;
            // With no host there is no ticker. Clearing _hud makes Evaluate treat the coverage as
            // detached.
            if (host == null)
            {
                _hud = null;
                return;
            }

            var go = new GameObject(TickerObjectName);
            go.transform.SetParent(host, false);
            _ticker = go.AddComponent<StatusTextCoverageTicker>();
            Evaluate();
        }

        /// <summary>Applies the current ownership, mode, and gates to the notices.</summary>
        internal static void Evaluate()
        {
            if (_hud == null)
            {
                if (_engaged) Detach();
                return;
            }
            // This is an assignment: _engaged records the gate result on every evaluation.
            if (_engaged = StatusTextCoverageGate.HandsFullNoticeActive)
                MaintainHandsFullNotice();
            else
                ReleaseHandsFullPrompt();
        }

        /// <summary>
        /// The held line reads on this mod's prompt overlay while it is owned, and the
        /// native line stays hidden as long as the overlay carries it.
        /// </summary>
        private static void MaintainHandsFullNotice()
        {
            if (_handsFullNotice == null) return;
            // The native line is hidden further down, so its enabled flag alone would read false
            // after one frame. While the prompt is held, the player's two-handed flag keeps the
            // line counted as live.
            if (!(_handsFullNotice.enabled || (_promptRegistered && IsCarryingTwoHanded())))
            {
                ReleaseHandsFullPrompt();
                return;
            }
            if (!_promptRegistered)
            {
                // Without the overlay, the native line stays as the game draws it, and
                // registration is tried again on the next evaluation.
                if (!IsPromptStackAvailable()) return;
                ZenririxPromptOverlay.SetPersistentPrompt(HandsFullPromptKey, HandsFullPromptText);
                _promptRegistered = true;
            }
            else if (!IsPromptStackAvailable())
            {
                ReleaseHandsFullPrompt();
                return;
            }
            // The native line is hidden only once the overlay carries the prompt.
            if (_handsFullNotice.enabled) _handsFullNotice.enabled = false;
        }

        private static void ReleaseHandsFullPrompt()
        {
            if (!_promptRegistered) return;
            // This is read before _promptRegistered is cleared, because the carry check counts
            // only while the prompt is held. The native line returns only if it would still be
            // showing.
            var hadLine = _handsFullNotice != null && (_handsFullNotice.enabled || (_promptRegistered && IsCarryingTwoHanded()));
            _promptRegistered = false;
            ZenririxPromptOverlay.ClearPersistentPrompt(HandsFullPromptKey);
            if (_handsFullNotice != null) _handsFullNotice.enabled = hadLine;
        }

        private static bool IsCarryingTwoHanded()
        {
            // The local player carries the authoritative two-handed flag.
            var player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            return player != null && player.twoHanded;
        }

        /// <summary>
        /// True while gameplay UI is visible and this mod's prompt overlay canvas exists
        /// and is active; the canvas is found by its own name and held once found.
        /// </summary>
        private static bool IsPromptStackAvailable()
        {
            if (!GameplayUiVisibility.IsVisible) return false;
            // The found canvas is held. Unity's null check reports a destroyed one as null, so it
            // is looked up again, and Detach clears it each scene.
            if (_promptCanvas == null) _promptCanvas = GameObject.Find(PromptCanvasObjectName);
            return _promptCanvas != null && _promptCanvas.activeInHierarchy;
        }

        private static void Disengage()
        {
            ReleaseHandsFullPrompt();
            _engaged = false;
        }

        private static void Detach()
        {
            Disengage();
            if (_ticker != null)
                UnityEngine.Object.Destroy(_ticker.gameObject);
            _ticker = null;
            _hud = null;
            _handsFullNotice = null;
            _promptCanvas = null;
        }

        private static void OnSettingsChanged() => Evaluate();

        private static void OnOwnershipChanged() => Evaluate();
    }

    /// <summary>
    /// Re-evaluates the notices every frame, after the game's own HUD updates.
    /// </summary>
    internal sealed class StatusTextCoverageTicker : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after the game's own Update has toggled the line for this frame.
        /// </summary>
        private void LateUpdate() => StatusTextCoverage.Evaluate();
    }

    /// <summary>
    /// Each new HUD instance re-arms the coverage once its Start has run.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class StatusTextCoverageHudStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance) => StatusTextCoverage.Attach(__instance);
    }
}
