using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Puts vanilla's `HUDElement.targetAlpha` writers through the idle fade and the
/// HUD opacity, so one multiplier lands on the element whichever writer set it.
/// A writer whose IL holds no targetAlpha write keeps its vanilla writes verbatim.
/// </summary>
[HarmonyPatch]
internal static class VanillaHudElementAlphaWriterPatch
{
    /// <summary>
    /// Installed compares against this count, so it only reads true when every target was found and
    /// rewritten.
    /// </summary>
    private const int WriterCount = 3;

    /// <summary>True when all three writers were rewritten.</summary>
    internal static bool Installed => Hooked.Count == WriterCount;

    /// <summary>Forgets every rewritten writer.</summary>
    internal static void NotInstalled()
    {
        // Warned is kept, so a writer that still has no write site is not warned about again after
        // a reinstall.
        Hooked.Clear();
    }

    // `SetClockVisible`, `PingHUDElement`, and the `FadeUIElement` coroutine
    // are vanilla `HUDManager` members.
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodInfo setClockVisible = AccessTools.Method(typeof(HUDManager), "SetClockVisible");
        MethodInfo ping = AccessTools.Method(typeof(HUDManager), "PingHUDElement");
        MethodInfo fade = AccessTools.Method(typeof(HUDManager), "FadeUIElement");
        // The coroutine body runs in its enumerator's MoveNext, so that is the method rewritten,
        // not FadeUIElement itself.
        MethodInfo fadeStep = fade != null ? AccessTools.EnumeratorMoveNext(fade) : null;
        if (setClockVisible == null || ping == null || fadeStep == null)
        {
            // Missing writers are skipped, not fatal; Installed then stays false because fewer
            // than three can be hooked.
            UiPlugin.Log?.LogWarning("ZENRIRIX HUD: a HUDElement.targetAlpha writer is missing from HUDManager; " +
                "theme prefabs keep the fade they last read, and HUD opacity is not applied to that writer's targets.");
        }
        if (setClockVisible != null)
        {
            yield return setClockVisible;
        }
        if (ping != null)
        {
            yield return ping;
        }
        if (fadeStep != null)
        {
            yield return fadeStep;
        }
    }

    /// <summary>Every targetAlpha write routes through SetTargetAlpha; a writer with no site is left verbatim.</summary>
    /// <remarks>
    /// <param name="instructions">Each writer's IL as Harmony presents it,
    /// whatever a later mod has already added.</param>
    /// </remarks>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        FieldInfo targetAlphaField = AccessTools.Field(typeof(HUDElement), "targetAlpha");
        MethodInfo write = AccessTools.Method(typeof(VanillaHudElementAlphaWriterPatch), nameof(SetTargetAlpha));

        // Instructions are changed in place, so labels and exception blocks attached to a
        // rewritten store stay attached.
        List<CodeInstruction> output = new List<CodeInstruction>(instructions);
        bool any = false;
        foreach (CodeInstruction instruction in output)
        {
            // `Stfld HUDElement.targetAlpha` pops the value and the element:
            // exactly `SetTargetAlpha(HUDElement, single)` in its signature order.
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, targetAlphaField))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = write;
                any = true;
            }
        }
        if (any)
        {
            // A set, so patching the same writer again never pushes the count past WriterCount.
            Hooked.Add(__originalMethod);
        }
        else
        {
            // Installed again after having failed: a stale record would read as present.
            Hooked.Remove(__originalMethod);
            // Warned persists across NotInstalled, so each writer is warned about once per
            // session.
            if (Warned.Add(__originalMethod))
            {
                UiPlugin.Log?.LogWarning($"ZENRIRIX HUD: {__originalMethod} writes no HUDElement.targetAlpha; " +
                    "theme prefabs keep the fade they last read, and HUD opacity is not applied to that writer's targets.");
            }
        }
        return output;
    }

    /// <summary>
    /// Takes the place of a vanilla targetAlpha write: the value goes through the
    /// chat ping or the idle fade, lands through the HUD opacity, and the unscaled
    /// value is recorded.
    /// </summary>
    /// <remarks>
    /// <param name="element">The element whose fade target a writer set.</param>
    /// <param name="alpha">The unscaled target alpha it wrote.</param>
    /// </remarks>
    private static void SetTargetAlpha(HUDElement element, float alpha)
    {
        HUDManager manager = HUDManager.Instance;
        // The chat element goes through the terminal ping instead of the idle fade; every other
        // element goes through the idle fade.
        float multiplied = manager != null && ReferenceEquals(element, manager.Chat)
            ? TerminalChatPing.NoteChatWrite(element, alpha, LocalPlayerAtTerminal())
            : HudIdleFade.NoteWrite(element, alpha, activity: true);
        HudOpacity.Land(element, multiplied);
        // The value recorded is the one the writer passed, not the faded or opacity-scaled one.
        VanillaHudElementAlpha.Record(element, alpha);
        // The clock renderer is told the scaled value the clock was given.
        if (manager != null && ReferenceEquals(element, manager.Clock))
        {
            ClockRenderer.OnClockAlphaSet(manager, multiplied);
        }
    }

    /// <summary>True when the local player is in the terminal menu; false while none is spawned.</summary>
    private static bool LocalPlayerAtTerminal()
    {
        PlayerControllerB controller = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (controller == null)
        {
            // Falls back to the round's player when the network manager has no local controller
            // yet.
            StartOfRound round = StartOfRound.Instance;
            controller = round != null ? round.localPlayerController : null;
        }
        return controller != null && controller.inTerminalMenu;
    }

    private static readonly HashSet<MethodBase> Hooked = new HashSet<MethodBase>();
    private static readonly HashSet<MethodBase> Warned = new HashSet<MethodBase>();
}
