using System;

namespace SYVADEX;

/// <summary>
/// Coexistence with the ImmersiveVisor plugin: while it is loaded, the visor FX stages stay off.
/// </summary>
internal static class VisorPostFxCoexistence
{
    internal const string ImmersiveVisorGuid = "ImmersiveVisor";

    internal const string DetectedLogLine =
        "[SYVADEX] ImmersiveVisor detected: Visor FX v2 stages off (rain, cracks, blood, fog, glass).";

    /// <summary>One-shot detection line: full text when the guid is loaded, else null.</summary>
    internal static string LogLine(Func<string, bool> isLoaded)
    {
        // A null delegate counts as not loaded.
        return isLoaded != null && isLoaded(ImmersiveVisorGuid) ? DetectedLogLine : null;
    }

    /// <summary>
    /// Stages may activate only outside VR and without ImmersiveVisor.
    /// </summary>
    internal static bool StagesAllowed(Func<string, bool> isLoaded)
    {
        // VR blocks the stages whatever isLoaded says; a null isLoaded counts as not loaded.
        return !LcvrSession.InVr && (isLoaded == null || !isLoaded(ImmersiveVisorGuid));
    }
}

/// <summary>
/// Pass, stage and fault policy for the visor post effects, as pure functions.
/// </summary>
internal static class VisorPostFxGate
{
    /// <summary>
    /// Hiding the visor always turns the pass off. Otherwise a dead or uncontrolled player keeps it
    /// regardless of visorShown.
    /// </summary>
    internal static bool PassOn(bool hidesVisor, bool alive, bool controlled, bool visorShown)
        => !hidesVisor && (!alive || !controlled || visorShown);

    // Stages do not run after a captured fault.
    internal static bool RunsStages(bool passOn, bool faulted) => passOn && !faulted;

    // A frame that does not run stages counts zero active stages.
    internal static int ActiveCount(bool passOn, bool faulted, bool[] active, int[] order)
        => RunsStages(passOn, faulted) ? VisorStageChain.Collect(active, order) : 0;
}
