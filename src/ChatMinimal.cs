using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Chat Minimal policy: whether the minimal treatment applies, the activity gate, and the themed
/// view push.
/// </summary>
internal static class ChatMinimal
{
    private static bool _activity;

    // The log text last written, keyed by the source string's reference.
    private static string _shownSource;
    private static string _shown = string.Empty;

    internal static bool OwnsChatTarget { get; set; }

    internal static bool Applies(HudSurfaceOwner owner)
    {
        var mode = HudIdleFadeSettings.Chat?.Value ?? HudIdleMode.Follow;
        // Minimal applies only if the mode is Minimal, idle drives that mode, and no third-party
        // mod owns the surface.
        return mode == HudIdleMode.Minimal
               && HudIdleFadeSettings.IdleDrives(mode)
               && owner.Kind != HudSurfaceOwnerKind.Mod;
    }

    internal static bool Applies() => Applies(HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Chat));

    /// <summary>A full-alpha write is recorded as chat activity.</summary>
    internal static void NoteVanillaWrite(float alpha)
    {
        // Lower values are fade steps, so they do not count as activity.
        if (alpha >= 1f) _activity = true;
    }

    internal static bool TakeActivity()
    {
        // Reading clears the flag, so each burst of activity is reported once.
        bool activity = _activity;
        _activity = false;
        return activity;
    }

    internal static void PushThemed(IHudChatView view, bool minimal, bool composing, string log,
                                    string hint, string input, float alpha)
    {
        if (view == null) return;
        // The plate shows when not minimal, and always while composing.
        view.SetChrome(!minimal | composing);
        view.SetLog(ShownLog(log));
        view.SetHint(hint, !composing && !minimal);
        view.SetInput(input, composing);
        view.SetAlpha(alpha);
    }

    /// <summary>
    /// The buffer minus its leading line breaks. While the source reference is unchanged the last
    /// result is returned without trimming again.
    /// </summary>
    private static string ShownLog(string log)
    {
        // This compares references, not contents. The initial null matches a null log and yields
        // the empty string.
        if (ReferenceEquals(log, _shownSource)) return _shown;
        _shownSource = log;
        _shown = string.IsNullOrEmpty(log) ? string.Empty : log.TrimStart('\n');
        return _shown;
    }
}
