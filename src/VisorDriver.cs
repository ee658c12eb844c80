/*
 * Each tick, hides or shows the local player's visor renderers and the HUD's own visor crack
 * object, following the visor settings and VisorCrackStage. Install registers the tick and a
 * teardown, and marks the cached targets dirty on theme changes and after revives. Drive collects
 * targets again only when they are dirty or when the visor transform or crack object has changed,
 * then applies the wanted state through two hide sets. Forget, used by both teardown and session
 * reset, resets both sets and drops every cached reference.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX
{
    internal static class VisorDriver
    {
        /// <summary>
        /// Toggles enabled on a Renderer or a Behaviour such as a UI Graphic. Any other component
        /// reads as disabled and is left untouched.
        /// </summary>
        private static readonly EnabledHideSet<Component> CracksSet = new EnabledHideSet<Component>(
            delegate (Component part) { return part != null; },
            delegate (Component part)
            {
                Renderer renderer = part as Renderer;
                if (renderer != null)
                {
                    return renderer.enabled;
                }
                Behaviour behaviour = part as Behaviour;
                return behaviour != null && behaviour.enabled;
            },
            delegate (Component part, bool enabled)
            {
                Renderer renderer = part as Renderer;
                if (renderer != null)
                {
                    renderer.enabled = enabled;
                    return;
                }
                Behaviour behaviour = part as Behaviour;
                if (behaviour != null)
                {
                    behaviour.enabled = enabled;
                }
            });

        /// <summary>
        /// Hides through forceRenderingOff and leaves each renderer's enabled flag alone.
        /// </summary>
        private static readonly VisorRenderSet<Renderer> VisorSet = new VisorRenderSet<Renderer>(
            delegate (Renderer part) { return part != null; },
            delegate (Renderer part) { return part.forceRenderingOff; },
            delegate (Renderer part, bool hidden) { part.forceRenderingOff = hidden; });

        private static readonly List<Renderer> VisorTargets = new List<Renderer>();
        private static readonly List<Component> CrackTargets = new List<Component>();
        /// <summary>
        /// Reused by Retarget and emptied after each use, so they hold no references between
        /// retargets.
        /// </summary>
        private static readonly List<Renderer> ScratchRenderers = new List<Renderer>();
        private static readonly List<Graphic> ScratchGraphics = new List<Graphic>();

        private static bool _installed;
        private static Transform _visor;
        private static GameObject _cracks;
        /// <summary>
        /// Starts dirty so that the first Drive collects targets.
        /// </summary>
        private static bool _dirty = true;
        private static bool _vanillaCracksHidden;

        internal static void Install(Harmony harmony)
        {
            // A second Install does nothing, so the tick, teardown and theme handler are
            // registered once.
            if (_installed)
            {
                return;
            }

            _installed = true;
            _dirty = true;
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, "VisorDriver", Uninstall);
            HudThemePackages.Changed += MarkDirty;
            if (harmony != null)
            {
                try
                {
                    // If patching fails, targets are still collected again whenever the local
                    // visor or crack object changes.
                    harmony.PatchAll(typeof(VisorReviveRefreshPatch));
                }
                catch (Exception exc)
                {
                    UiPlugin.Log?.LogWarning("[SYVADEX] VisorReviveRefreshPatch was not applied (" + exc.GetType().Name + ": " + exc.Message +
                                             "); the visor rows re-apply on the next local player change only.");
                }
            }
            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "VisorDriver", Drive);
        }

        internal static void MarkDirty()
        {
            _dirty = true;
        }

        internal static void ResetForSession()
        {
            Forget();
            _dirty = true;
        }

        private static void Uninstall()
        {
            if (!_installed)
            {
                return;
            }
            _installed = false;
            HudThemePackages.Changed -= MarkDirty;
            Forget();
        }

        private static void Forget()
        {
            // The sets are reset before their targets are cleared, so they act on the components
            // they still hold.
            VisorSet.Reset();
            CracksSet.Release();
            VisorSet.SetTargets(null);
            CracksSet.SetTargets(null);
            VisorTargets.Clear();
            CrackTargets.Clear();
            _visor = null;
            _cracks = null;
            _vanillaCracksHidden = false;
        }

        private static void Drive()
        {
            if (!_installed)
            {
                return;
            }

            GameNetworkManager gnm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
            // Called every tick, before any early exit, so the crack stage follows the player even
            // while nothing is hidden.
            VisorCrackStage.Observe(local);
            bool visor = VisorSettings.HidesVisor;
            // Both inputs are negated, so the crack row is shown only when neither the visor nor
            // the cracks are hidden by the settings.
            bool cracksShown = VisorCrackHideRule.CracksShown(!visor, !VisorSettings.HidesCracks);
            int level = VisorCrackStage.Level;
            bool stageReady = cracksShown && VisorCrackStage.CanDraw;
            bool vanillaHide = VisorCrackHideRule.HidesVanilla(cracksShown, level, stageReady);
            // Logs only when the vanilla-hide decision changes, not on every tick.
            if (vanillaHide != _vanillaCracksHidden)
            {
                _vanillaCracksHidden = vanillaHide;
                VisorPostFxHost.Info(string.Format(
                    "crack vanilla-hide {0} (row={1} level={2} stage={3})", vanillaHide, cracksShown, level, stageReady));
            }
            // Nothing is wanted and neither set holds a change, so the scene lookups below are
            // skipped.
            if (!visor && !vanillaHide && !VisorSet.Engaged && !CracksSet.Active)
            {
                return;
            }

            Transform currentVisor = local != null ? local.localVisor : null;
            HUDManager hud = HUDManager.Instance;
            GameObject currentCracks = hud != null ? hud.visorCracksObject : null;
            // Unity's object comparison also treats a destroyed visor or crack object as changed.
            if (_dirty || currentVisor != _visor || currentCracks != _cracks)
            {
                _dirty = false;
                _visor = currentVisor;
                _cracks = currentCracks;
                Retarget(currentVisor, currentCracks);
            }

            VisorSet.Apply(visor);
            CracksSet.Apply(vanillaHide);
        }

        private static void Retarget(Transform visor, GameObject cracks)
        {
            VisorTargets.Clear();
            if (visor != null)
            {
                Transform crackRoot = cracks != null ? cracks.transform : null;
                // includeInactive is true, so renderers under disabled children are collected as
                // well.
                visor.GetComponentsInChildren(true, ScratchRenderers);
                for (int i = 0; i < ScratchRenderers.Count; i++)
                {
                    Renderer renderer = ScratchRenderers[i];
                    // Renderers under the crack object are left out of the visor targets, so only
                    // CracksSet controls them.
                    bool cracked = crackRoot != null && renderer.transform.IsChildOf(crackRoot);
                    if (!cracked)
                    {
                        VisorTargets.Add(renderer);
                    }
                }
            }

            CrackTargets.Clear();
            if (cracks != null)
            {
                // Both renderers and UI Graphics under the crack object go into CracksSet.
                cracks.GetComponentsInChildren(true, ScratchRenderers);
                for (int i = 0; i < ScratchRenderers.Count; i++)
                {
                    CrackTargets.Add(ScratchRenderers[i]);
                }
                cracks.GetComponentsInChildren(true, ScratchGraphics);
                for (int i = 0; i < ScratchGraphics.Count; i++)
                {
                    CrackTargets.Add(ScratchGraphics[i]);
                }
            }
            ScratchRenderers.Clear();
            ScratchGraphics.Clear();

            VisorSet.SetTargets(VisorTargets);
            CracksSet.SetTargets(CrackTargets);
        }
    }

    /// Marks the visor targets dirty after dead players are revived, so the driver
    /// re-collects the visor renderers on its next tick.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    internal static class VisorReviveRefreshPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            VisorDriver.MarkDirty();
        }
    }
}
