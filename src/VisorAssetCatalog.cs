using System;
using System.Collections.Generic;

namespace SYVADEX;

/// <summary>
/// A load failure the pipeline wants attributed: the bundle holds the asset but it
/// is unusable here. The message becomes the catalog's info reason; the address
/// stays unloaded for the rest of the round.
/// </summary>
internal sealed class VisorAssetUnavailableException : Exception
{
    internal VisorAssetUnavailableException(string reason) : base(reason) { }
}

/// <summary>
/// Closed visor asset catalog. Accepted loads are cached; an absent or unusable
/// address is remembered and never retried within the round. The catalog knows
/// the address strings and nothing else.
/// </summary>
internal sealed class VisorAssetCatalog
{
    /// <summary>
    /// Ordinal, so addresses must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> KnownAddresses = new HashSet<string>(VisorAssetAddresses.All, StringComparer.Ordinal);

    private readonly Func<string, object> _loader;
    private readonly Action<string> _info;
    private readonly Dictionary<string, object> _loaded = new Dictionary<string, object>(StringComparer.Ordinal);
    private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Unknown addresses are kept apart from _missing, so they are never counted in MissingCount.
    /// </summary>
    private readonly HashSet<string> _unknown = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedAbsent = new HashSet<string>(StringComparer.Ordinal);
    private bool _nullAddressReported;

    /// <summary>
    /// `loader` returns the asset, null when the bundle holds no such address, or
    /// throws <see cref="VisorAssetUnavailableException"/> to name a degradation;
    /// a null `loader` means the bundle is absent. `info` receives diagnostic lines.
    /// </summary>
    internal VisorAssetCatalog(Func<string, object> loader, Action<string> info)
    {
        _loader = loader;
        _info = info;
        if (loader == null)
        {
            _info?.Invoke("Visor bundle absent; every visor stage that needs it stays off.");
        }
    }

    /// <summary>True when a bundle was supplied; false when every address is permanently absent.</summary>
    internal bool BundleLoaded => _loader != null;

    /// <summary>Distinct addresses that could not be served, for the pipeline's summary line.</summary>
    internal int MissingCount => _loader != null ? _missing.Count : VisorAssetAddresses.All.Length;

    /// <summary>
    /// Resolves a closed-set address: the bundle's asset, or null when the bundle
    /// is absent, the address is absent or unknown, or the asset is unusable.
    /// Each case is logged once per round.
    /// </summary>
    /// <remarks>
    /// Unknown strings are not served as bundle names: they stay off and the
    /// log says so.
    /// </remarks>
    internal object Resolve(string address)
    {
        if (_loader == null)
        {
            // IsShader and IsAudio return false for null, so a null address falls through safely
            // here. Texture addresses log nothing beyond the constructor's line.
            if (VisorAssetAddresses.IsShader(address) && _reportedAbsent.Add(address))
            {
                ReportShader(address, "bundle absent");
            }
            else if (VisorAssetAddresses.IsAudio(address) && _reportedAbsent.Add(address))
            {
                ReportAudio(address, "bundle absent");
            }
            return null;
        }
        // Checked before the dictionary lookups, which would throw on a null key.
        if (address == null)
        {
            if (!_nullAddressReported)
            {
                _nullAddressReported = true;
                ReportUnknown("(null)");
            }
            return null;
        }
        // The cache is read before _missing; an address is never in both, because it only enters
        // one of them.
        if (_loaded.TryGetValue(address, out object existing))
        {
            return existing;
        }
        if (_missing.Contains(address))
        {
            return null;
        }
        // Never passes an unknown string to the loader, even when a bundle is present.
        if (!KnownAddresses.Contains(address))
        {
            if (_unknown.Add(address))
            {
                ReportUnknown(address);
            }
            return null;
        }
        object loaded;
        try
        {
            loaded = _loader(address);
        }
        catch (VisorAssetUnavailableException ex)
        {
            _missing.Add(address);
            ReportMissing(address, ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _missing.Add(address);
            ReportMissing(address, $"failed to load, {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        if (loaded == null)
        {
            _missing.Add(address);
            ReportMissing(address, "not in the bundle");
            return null;
        }
        // Add cannot collide: the TryGetValue above failed for this address.
        _loaded.Add(address, loaded);
        return loaded;
    }

    /// <summary>Routes a missing address to the diagnostic shape its kind promises.</summary>
    private void ReportMissing(string address, string reason)
    {
        if (VisorAssetAddresses.IsShader(address))
        {
            ReportShader(address, reason);
            return;
        }
        if (VisorAssetAddresses.IsAudio(address))
        {
            ReportAudio(address, reason);
            return;
        }
        _info?.Invoke($"Visor asset '{address}' unavailable ({reason}); the stage that needs it stays off.");
    }

    /// <summary>Diagnoses a shader address in its promised shape (shader `{path}`).</summary>
    private void ReportShader(string address, string reason)
    {
        _info?.Invoke($"shader {address} unavailable ({reason}); its stage stays off.");
    }

    /// <summary>Diagnoses an audio address in its promised shape (sound `{address}`).</summary>
    private void ReportAudio(string address, string reason)
    {
        _info?.Invoke($"Visor sound '{address}' unavailable ({reason}); that sound stays silent.");
    }

    private void ReportUnknown(string shown)
    {
        _info?.Invoke($"Unknown visor asset address '{shown}'; nothing is loaded for it and the stage that asked stays off.");
    }
}
