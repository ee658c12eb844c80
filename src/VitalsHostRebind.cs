/*
 * Keeps the vitals host in step with the HUD and forwards the game's vitals animation triggers as
 * motion cues. VitalsHostRebind chooses whether the host's controller is skipped, kept, built or
 * replaced, and VitalsLookState binds the active theme's vitals surface to a root from the sink.
 * Two Harmony transpilers rewrite each Animator.SetTrigger call in HUDManager.UpdateHealthUI and
 * PlayerControllerB.SwitchToItemSlot into a static SetTrigger on the patch class. That method sets
 * the trigger and then forwards the matching cue to NativePlayerHudController.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class VitalsHostRebind
    {
        // Which step the vitals host takes now.
        internal static Step Decide(Object hud, Object currentHud, Object host,
            Object controller, Object controllerHost)
        {
            // Checked in order: a missing host or a stale manager skips, no controller builds, and
            // a controller whose host is gone or differs is replaced; otherwise it is kept.
            // Example: host present, current manager, and a controller with the same host gives
            // Keep.
            if (host == null || !IsCurrentManager(hud, currentHud))
            {
                return Step.Skip;
            }

            if (controller == null)
            {
                return Step.Build;
            }

            return HostReplaced(controllerHost, host) ? Step.Replace : Step.Keep;
        }

        // Any manager but the current one is a stale one, not the manager the patches are reading.
        internal static bool IsCurrentManager(Object hud, Object currentHud)
        {
            // With no current manager known, any manager counts as current.
            return currentHud == null || hud == currentHud;
        }

        // Our host is gone or is no longer the current one: the controller must be
        // rebuilt rather than kept.
        internal static bool HostReplaced(Object ownHost, Object currentHost)
        {
            // Unity's comparison makes a destroyed host equal null, so a destroyed host counts as
            // replaced.
            return ownHost == null || ownHost != currentHost;
        }

        // The game's own VitalsPanel, but only inside our canvas - the controller
        // must not read a stock panel's animator as its own.
        internal static Transform OwnInstance(Transform candidate, Component ownHost)
        {
            // IsChildOf is also true for the host's own transform, so the host itself passes.
            return candidate != null && ownHost != null && candidate.IsChildOf(ownHost.transform)
                ? candidate
                : null;
        }

        internal enum Step
        {
            Skip,
            Keep,
            Build,
            Replace,
        }
    }

    // Binds the vitals surface of the active theme's renderer and keeps it in sync.
    internal sealed class VitalsLookState
    {
        private readonly IVitalsLookSink _sink;
        private readonly HudSurfaceSlot _slot = new HudSurfaceSlot(HudSurface.Vitals);

        internal VitalsLookState(IVitalsLookSink sink)
        {
            _sink = sink;
        }

        internal HudSurfaceAttachment Attachment
        {
            get { return _slot.Attachment; }
        }

        internal void Bind()
        {
            _slot.Bind(RootFor(HudThemePackages.RendererFor(HudSurface.Vitals)));
        }

        internal void SyncTheme()
        {
            // A root equal to the bound one only syncs; any other root, null included, goes
            // through Bind.
            Transform root = RootFor(HudThemePackages.RendererFor(HudSurface.Vitals));
            if (ReferenceEquals(root, _slot.Root))
            {
                _slot.SyncIfChanged();
            }
            else
            {
                _slot.Bind(root);
            }
        }

        internal void ReleaseTheme()
        {
            _slot.Unbind();
        }

        internal void Refresh()
        {
            _slot.Refresh();
        }

        private Transform RootFor(HudSurfaceRenderer renderer)
        {
            // No renderer means no root; the sink is asked only for a real renderer.
            return renderer == null ? null : _sink.OutsideRoot(renderer);
        }
    }

    // The vitals' damage and heal cues, forwarded to the host. The transpiler swaps each
    // Animator.SetTrigger call in the target for this patch's own SetTrigger, which fires
    // the original trigger first and then forwards the matching cue.
    [HarmonyPatch(typeof(HUDManager), "UpdateHealthUI")]
    internal static class VitalsHealthCuePatch
    {
        internal static bool CueHookApplied { get; private set; }

        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            bool found;
            var result = VitalsTriggerHook.Replace(instructions, typeof(VitalsHealthCuePatch), "HUDManager.UpdateHealthUI", out found);
            // Records whether the rewrite found any SetTrigger call in UpdateHealthUI.
            CueHookApplied = found;
            return result;
        }

        private static void SetTrigger(Animator animator, string name)
        {
            // The original trigger is set first, so the stock animation runs whether or not a cue
            // matches; names are compared ordinally.
            animator.SetTrigger(name);
            if (string.Equals(name, "SmallHit", System.StringComparison.Ordinal))
            {
                NativePlayerHudController.ForwardVanillaCue(HudMotionCue.VitalsDamageSmall);
            }
            else if (string.Equals(name, "CriticalHit", System.StringComparison.Ordinal))
            {
                NativePlayerHudController.ForwardVanillaCue(HudMotionCue.VitalsDamageCritical);
            }
            else if (string.Equals(name, "HealFromCritical", System.StringComparison.Ordinal))
            {
                NativePlayerHudController.ForwardVanillaCue(HudMotionCue.VitalsHealCritical);
            }
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToItemSlot")]
    internal static class VitalsGetItemCuePatch
    {
        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            bool found;
            return VitalsTriggerHook.Replace(instructions, typeof(VitalsGetItemCuePatch), "PlayerControllerB.SwitchToItemSlot", out found);
        }

        private static void SetTrigger(Animator animator, string name)
        {
            animator.SetTrigger(name);
            if (string.Equals(name, "GetItem", System.StringComparison.Ordinal))
            {
                NativePlayerHudController.ForwardVanillaCue(HudMotionCue.VitalsGetItem);
            }
        }
    }

    internal static class VitalsTriggerHook
    {
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> Replace(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            System.Type patch, string target, out bool found)
        {
            MethodInfo replacement = AccessTools.Method(patch, "SetTrigger",
                new[] { typeof(Animator), typeof(string) });
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            found = false;
            foreach (CodeInstruction ci in list)
            {
                // A static method taking (Animator, string) consumes the same stack as the
                // instance call, so swapping the opcode and operand leaves the arguments in place.
                if (ci.Calls(AnimatorSetTrigger))
                {
                    // Every matching call is rewritten, not just the first.
                    ci.opcode = System.Reflection.Emit.OpCodes.Call;
                    ci.operand = replacement;
                    found = true;
                }
            }

            if (!found)
            {
                // Without a match the method runs unchanged, and only this warning marks the
                // missing cues.
                UiPlugin.Log?.LogWarning("ZENRIRIX vitals: " + target + " sets no Animator trigger; the Vitals prefab misses its cues.");
            }

            return list;
        }

        private static readonly MethodInfo AnimatorSetTrigger =
            AccessTools.Method(typeof(Animator), nameof(Animator.SetTrigger), new[] { typeof(string) });
    }
}
