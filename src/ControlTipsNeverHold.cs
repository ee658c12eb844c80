using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Hides the entire control-tip block only while Never owns that surface AND no critical cook
/// prompt owns it. One token writes one alpha-only hold; losing ownership or either state
/// releases it.
/// </summary>
internal static class ControlTipsNeverHold
{
    internal const string Holder = "SYVADEX.ControlTipsNever";
    private static HUDElement _element;
    private static bool _held;
    private static bool _subscribed;

    internal static void Initialize() {
        if (_subscribed) return;
        _subscribed = true;
        ControlTipsVisibility.SettingsChanged += Resync;
        HudCriticalPrompt.Changed += Resync;
        HudSurfaceOwnership.OwnershipChanged += Resync;
    }

    /// <summary>Unsubscribes and releases any hold.</summary>
    internal static void Shutdown() {
        if (_subscribed) {
            _subscribed = false;
            ControlTipsVisibility.SettingsChanged -= Resync;
            HudCriticalPrompt.Changed -= Resync;
            HudSurfaceOwnership.OwnershipChanged -= Resync;
        }
        ResetForSession();
    }

    internal static void Sync(HUDElement tooltips) {
        // A different element releases the hold on the old one before tracking the new one.
        if (!ReferenceEquals(_element, tooltips)) {
            ResetForSession();
            _element = tooltips;
        }
        CanvasGroup canvas = tooltips?.canvasGroup;
        if (canvas != null && Holds(HudSurfaceOwnership.OwnerOf(HudSurface.ControlTips))) {
            // Reapplied on every sync while the hold is active. Release goes through ReleaseAll
            // with the same Holder.
            HudSuppressionRegistry.Suppress(canvas, Holder, tooltips);
            _held = true;
        } else Release();
    }

    internal static void ResetForSession() {
        Release();
        _element = null;
    }

    internal static bool Holds(HudSurfaceOwner owner) =>
        owner.Kind == HudSurfaceOwnerKind.None
        && ControlTipsVisibility.HidesTips;

    /// <summary>
    /// With no element yet, the canvas is null and any hold is released.
    /// </summary>
    private static void Resync() => Sync(_element);

    private static void Release() {
        // Skips ReleaseAll when nothing is held, so repeated syncs stay cheap.
        if (!_held) return;
        _held = false;
        HudSuppressionRegistry.ReleaseAll(Holder);
    }
}
