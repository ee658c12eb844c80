/*
 * Base for a theme attachment that alters a HUD surface. Subclasses register undo callbacks with
 * OnRestore and hand created Unity objects to Own, and Dispose undoes all of it once. Dispose
 * first disables owned behaviours, then runs the undo callbacks newest first, then destroys owned
 * objects newest first. HudOwnedRelease picks between immediate and end-of-frame destruction. The
 * package active at construction is kept so Dispose can tell whether the theme has since changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Shared;

internal abstract class HudAttachmentBase : HudSurfaceAttachment
{
    private readonly List<Action> _restores = new();
    /// <summary>
    /// Transforms of owned Transforms and GameObjects. An owned component beneath one of these is
    /// destroyed at end of frame along with it, not at once.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new();
    private readonly List<Transform> _chrome = new();
    /// <summary>
    /// Captured when the attachment is constructed.
    /// </summary>
    private readonly HudThemePackage _package = HudThemePackages.Active;
    protected bool IsDisposed { get; private set; }

    protected void OnRestore(Action restore)
    {
        if (restore is null)
        {
            throw new ArgumentNullException(nameof(restore));
        }

        if (IsDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }

        _restores.Add(restore);
    }

    /// <summary>
    /// A null or already destroyed object is returned without being tracked.
    /// </summary>
    protected T Own<T>(T obj) where T : UnityEngine.Object
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }

        if (obj == null)
        {
            return obj;
        }

        _owned.Add(obj);
        if (obj is Transform transform)
        {
            _chrome.Add(transform);
        }
        else if (obj is GameObject gameObject)
        {
            _chrome.Add(gameObject.transform);
        }

        return obj;
    }

    public sealed override void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        // Set first, so an OnRestore or Own call made from a restore callback throws instead of
        // adding to lists being emptied.
        IsDisposed = true;
        for (var index = 0; index < _owned.Count; index++)
        {
            // Stop an owned component before Destroy's end-of-frame deletion, so an animator or
            // coroutine owner cannot keep playing while the surface is exchanged.
            if (_owned[index] is Behaviour behaviour && behaviour != null)
            {
                behaviour.enabled = false;
            }
        }

        for (var index = _restores.Count - 1; index >= 0; index--)
        {
            try
            {
                // Each callback is isolated: one that throws is logged and the rest still run.
                _restores[index]();
            }
            catch (Exception exception)
            {
                UiPlugin.Log?.LogWarning(
                    $"[SYVADEX] {GetType().Name} could not restore one change to the consumer's view: " +
                    exception.Message);
            }
        }

        _restores.Clear();

        // When this attachment's package is no longer the active theme, owned components outside its
        // own chrome are destroyed immediately.
        var releaseImmediately = !ReferenceEquals(HudThemePackages.Active, _package);
        for (var index = _owned.Count - 1; index >= 0; index--)
        {
            var owned = _owned[index];
            // Skips objects already destroyed elsewhere.
            if (owned == null)
            {
                continue;
            }

            if (owned is Transform transform)
            {
                // An owned Transform takes its whole GameObject with it.
                UnityEngine.Object.Destroy(transform.gameObject);
            }
            else if (owned is Component component)
            {
                // The component is destroyed at once when its GameObject is active in the
                // hierarchy or the theme changed, and it is not under owned chrome.
                if (HudOwnedRelease.DestroysAtOnce(component.transform, _chrome, component.gameObject.activeInHierarchy, releaseImmediately))
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
                else
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
            else
            {
                // GameObjects and non-component objects are destroyed at end of frame.
                UnityEngine.Object.Destroy(owned);
            }
        }

        _owned.Clear();
        _chrome.Clear();
        OnDisposed();
    }

    protected virtual void OnDisposed()
    {
    }
}

internal static class HudOwnedRelease
{
    internal static bool DestroysAtOnce(Transform host, System.Collections.Generic.List<Transform> chrome, bool hostActiveInHierarchy, bool themeChanged)
    {
        // An inactive host is kept for end-of-frame destruction unless the theme changed.
        if (!hostActiveInHierarchy && !themeChanged)
        {
            return false;
        }

        // A host under the attachment's own chrome goes down with that chrome.
        for (var index = 0; index < chrome.Count; index++)
        {
            var parent = chrome[index];
            // IsChildOf also matches the transform itself, so a component sitting on a chrome
            // object counts as under it.
            if (parent != null && host.IsChildOf(parent))
            {
                return false;
            }
        }

        return true;
    }
}
