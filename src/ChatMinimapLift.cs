namespace SYVADEX;

/// <summary>
/// Lifts the chat above the minimap while the SYVADEX chat owns Chat and is attached to the prefab.
/// </summary>
internal static class ChatMinimapLift
{
    /// <summary>Gap between Chat's bottom edge and the minimap's top edge.</summary>
    internal const float ChatLiftGapPx = 10f;

    /// <summary>
    /// Duration of the lift tween, in seconds.
    /// </summary>
    internal const float ChatLiftSeconds = 0.22f;

    /// <summary>
    /// Target changes of 0.01 or less do not restart the tween.
    /// </summary>
    internal const float RetargetEpsilon = 0.01f;

    /// <summary>
    /// Tolerance for recognising the current Y as our own last write.
    /// </summary>
    internal const float WriteEpsilon = 0.01f;

    internal static bool Engages(bool syvaDexOwnsChat, object attachment)
        => syvaDexOwnsChat && attachment is ZENRIRIXCompany.Experience.UITheme.HudChatPrefabAttachment;

    /// <summary>
    /// The lift needed to clear the minimap while engaged, and exactly 0 otherwise or when the
    /// delta is not a positive finite number.
    /// </summary>
    internal static float Target(bool engaged, bool minimapAttached, bool minimapActive,
                                 float minimapTop, float gap, float chatBottomRest)
    {
        if (!engaged || !minimapAttached || !minimapActive) return 0f;
        // For example, minimap top 120, gap 10 and chat bottom 100 give a lift of 30. A chat
        // bottom of 140 gives -10, which clamps to 0.
        var delta = minimapTop + gap - chatBottomRest;
        return float.IsNaN(delta) || float.IsInfinity(delta) || delta <= 0f ? 0f : delta;
    }

    /// <summary>
    /// Recovers the raw baseline Y: when the current Y is still the last written one, the applied
    /// lift is taken back out.
    /// </summary>
    internal static float Baseline(float currentY, float lastWrittenY, float appliedLift, bool hasWritten)
        => !hasWritten || !(System.Math.Abs(currentY - lastWrittenY) <= WriteEpsilon)
            ? currentY
            : currentY - appliedLift;
}
