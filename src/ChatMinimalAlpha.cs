using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// The alpha writer for the Chat target while SYVADEX owns it. While the canvas is suppressed or
/// fading in, the held target is stepped instead of the element's own target.
/// </summary>
internal struct ChatMinimalAlpha
{
    private bool _owned;
    private float _found;

    internal bool Owned => _owned;
    internal float Found => _found;

    internal void Apply(HUDElement element, bool shown)
    {
        if (element == null) return;
        // The first Apply records the element's unscaled alpha before any write overwrites it.
        if (!_owned)
        {
            _owned = true;
            _found = HudOpacity.Remove(element, element.targetAlpha);
            ChatMinimal.OwnsChatTarget = true;
        }

        // Shown writes full alpha and hidden writes zero, each passed through the opacity scaling.
        Write(element, HudOpacity.Apply(element, shown ? 1f : 0f));
    }

    internal void Release(HUDElement element, float handBack)
    {
        if (!_owned) return;
        _owned = false;
        ChatMinimal.OwnsChatTarget = false;
        // The hand-back value is written as given, without scaling.
        if (element != null) Write(element, handBack);
    }

    private static void Write(HUDElement element, float value)
    {
        var visible = element.canvasGroup;
        // While suppressed or fading in, the value goes to the held target so it lands when the
        // canvas is handed back.
        if (HudSuppressionRegistry.IsSuppressed(visible) || HudSuppressionRegistry.IsFadingIn(visible))
        {
            HudSuppressionRegistry.UpdateHeldTarget(element, value);
            return;
        }
        if (element.targetAlpha != value) element.targetAlpha = value;
    }
}
