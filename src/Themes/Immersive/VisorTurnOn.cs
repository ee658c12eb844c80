/*
 * Drives the staged fade-in of the immersive visor. Arm restarts the clock in VisorTurnOnState and
 * hooks Canvas.willRenderCanvases, but only when the immersive package is active. Before each
 * canvas render, every joined member reapplies its alpha; the state then expires and the hook is
 * removed once it stops running. Each writer passes its alpha through Apply, which scales it by
 * VisorTurnOnModel.Level for that surface's part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Runs the visor turn-on while the immersive theme is active: members reapply
/// their alpha before each canvas render until the fade ends or the theme changes.
/// </summary>
internal static class VisorTurnOn
{
    private static readonly VisorTurnOnState State = new VisorTurnOnState();
    private static readonly List<IVisorTurnOnMember> Members = new List<IVisorTurnOnMember>(6);
    /// <summary>
    /// Guards against adding the render handler twice when Arm is called again during a fade.
    /// </summary>
    private static bool _subscribed;
    /// <summary>
    /// Only the first alpha failure is logged; Reset does not clear this flag.
    /// </summary>
    private static bool _faultLogged;

    internal static bool Running { get { return State.Running; } }

    internal static void Arm(float now)
    {
        State.Arm(now, HudThemePackages.Active is ImmersiveThemePackage);
        if (State.Running && !_subscribed)
        {
            _subscribed = true;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
        }
    }

    internal static void ThemeChanged()
    {
        if (!State.Running || HudThemePackages.Active is ImmersiveThemePackage) return;
        State.Cancel();
        // Reapplies after Cancel so each member writes its unscaled alpha.
        ReapplyAll();
        Unsubscribe();
    }

    internal static void Reset()
    {
        State.Cancel();
        Unsubscribe();
        Members.Clear();
    }

    internal static void Join(IVisorTurnOnMember member) { Members.Add(member); }

    internal static void Leave(IVisorTurnOnMember member) { Members.Remove(member); }

    internal static float Apply(VisorTurnOnPart part, float source)
    {
        if (!State.Running) return source;
        return State.Apply(part, source, Time.time);
    }

    private static void OnWillRenderCanvases()
    {
        // Members write before Expire; Apply runs its own Expire, so on the last frame they
        // already get full alpha.
        ReapplyAll();
        State.Expire(Time.time);
        if (!State.Running) Unsubscribe();
    }

    private static void ReapplyAll()
    {
        for (int i = 0; i < Members.Count; i++)
        {
            // One throwing member does not stop the others from updating.
            try { Members[i].ReapplyAlpha(); }
            catch (Exception error) { LogFault(error); }
        }
    }

    private static void LogFault(Exception error)
    {
        if (_faultLogged) return;
        _faultLogged = true;
        UiPlugin.Log?.LogWarning("[SYVADEX] Immersive turn-on: a surface's alpha write failed (" +
            error.GetType().Name + ": " + error.Message + "); further failures are not logged.");
    }

    private static void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        Canvas.willRenderCanvases -= OnWillRenderCanvases;
    }
}

internal static class VisorTurnOnModel
{
    /// <summary>
    /// Chat and ContractCard fade together, as do ControlTips and Vitals. Any other surface is not
    /// faded.
    /// </summary>
    internal static VisorTurnOnPart PartOf(HudSurface surface)
    {
        switch (surface)
        {
            case HudSurface.Compass: return VisorTurnOnPart.Compass;
            case HudSurface.Chat:
            case HudSurface.ContractCard: return VisorTurnOnPart.Top;
            case HudSurface.ControlTips:
            case HudSurface.Vitals: return VisorTurnOnPart.Lower;
            case HudSurface.Hotbar: return VisorTurnOnPart.Hotbar;
            // Any other surface, and parts None or Hidden, get a level of 1 and are not faded.
            default: return VisorTurnOnPart.None;
        }
    }

    internal static float Level(VisorTurnOnPart part, float seconds)
    {
        float at;
        switch (part)
        {
            case VisorTurnOnPart.Compass: at = 1.63f; break;
            case VisorTurnOnPart.Top: at = 1.71f; break;
            case VisorTurnOnPart.Lower: at = 1.79f; break;
            case VisorTurnOnPart.Hotbar: at = 1.87f; break;
            default: return 1f;
        }
        // Top starts at 1.71 s and is full by 1.83 s; at 1.77 s, rise = 0.06 / 0.12 = 0.5. Parts
        // start 0.08 s apart, so Hotbar is full at 1.99 s, just before the 2 s expiry.
        float rise = (seconds - at) / 0.12f;
        return rise <= 0f ? 0f : rise >= 1f ? 1f : rise;
    }
}
