using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Shared;

/// <summary>
/// A theme's renderer factories indexed by HUD surface, with each renderer built once on first use.
/// </summary>
internal sealed class HudRendererCache
{
    internal HudRendererCache(IReadOnlyDictionary<HudSurface, Func<HudSurfaceRenderer>> factories)
    {
        if (factories == null)
        {
            throw new ArgumentNullException(nameof(factories));
        }

        foreach (var pair in factories)
        {
            // The cast to uint turns a negative enum value into a large number, so one bound check
            // rejects both ends.
            var value = (uint)pair.Key;
            if (value >= (uint)_factories.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(factories), pair.Key, "Not a defined HUD surface.");
            }

            _factories[value] = pair.Value;
        }
    }

    /// <summary>
    /// There are 29 slots, so HudSurface values 0 to 28 are accepted. Any value of 29 or more makes
    /// the constructor throw.
    /// </summary>
    private readonly Func<HudSurfaceRenderer>[] _factories = new Func<HudSurfaceRenderer>[29];
    private readonly HudSurfaceRenderer[] _renderers = new HudSurfaceRenderer[29];

    internal bool Has(HudSurface surface)
    {
        var value = (uint)surface;
        return value < (uint)_factories.Length && _factories[value] != null;
    }

    /// <summary>
    /// Returns the surface's renderer, building it on first request. A surface without a factory
    /// returns null.
    /// </summary>
    internal HudSurfaceRenderer Get(HudSurface surface)
    {
        var value = (uint)surface;
        if (value >= (uint)_renderers.Length)
        {
            return null;
        }

        var renderer = _renderers[value];
        if (renderer != null)
        {
            return renderer;
        }

        var factory = _factories[value];
        if (factory == null)
        {
            return null;
        }

        // A null result is not cached, so the factory is called again on the next request. A
        // throwing factory caches nothing.
        renderer = factory();
        _renderers[value] = renderer;
        return renderer;
    }
}
