using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// The visor's one bundle, `zenririx-ui-visor.bundle`, beside SYVADEX.dll: textures,
/// shaders and sounds for the visor stages. Boundary wrappers live here; the
/// closed address contract lives in <see cref="VisorAssetCatalog"/>.
/// </summary>
internal static class VisorAssets
{
    /// <summary>Same-folder lookup name, beside SYVADEX.dll.</summary>
    internal const string FileName = "zenririx-ui-visor.bundle";

    private const string LogPrefix = "[VisorAssets] ";
    private static ManualLogSource _log;
    private static AssetBundle _bundle;
    private static VisorAssetCatalog _catalog;

    /// <summary>True when the sibling bundle opened.</summary>
    internal static bool BundleLoaded => _bundle != null;

    /// <summary>
    /// Loads `zenririx-ui-visor.bundle` from the same folder as SYVADEX.dll. On an
    /// absent, unreadable, or already-loaded bundle every address resolves to null.
    /// </summary>
    internal static void Load(ManualLogSource log)
    {
        _log = log;
        // A second Load keeps the open bundle and its catalog; only the log source changes.
        if (_bundle != null)
        {
            return;
        }
        AssetBundle loaded = null;
        try
        {
            // `??` keeps Path.Combine from receiving a null folder.
            string folder = Path.GetDirectoryName(typeof(VisorAssets).Assembly.Location) ?? string.Empty;
            string path = Path.Combine(folder, FileName);
            // A missing file is not warned about; the null-loader catalog logs the absence at info
            // level.
            if (File.Exists(path))
            {
                loaded = AssetBundle.LoadFromFile(path);
                if (loaded == null)
                {
                    Warn($"{FileName} beside SYVADEX.dll could not be opened (unreadable or already loaded).");
                }
            }
        }
        catch (Exception ex)
        {
            Warn($"Could not locate {FileName} beside SYVADEX.dll: {ex.GetType().Name}: {ex.Message}.");
        }
        _bundle = loaded;
        // A new catalog on each successful load starts the per-round missing and unknown memory
        // fresh.
        _catalog = loaded != null
            ? new VisorAssetCatalog(address => LoadAsset(loaded, address), Info)
            : new VisorAssetCatalog(null, Info);
    }

    /// <summary>A texture, or null when the bundle holds no such address or the asset is not a Texture2D.</summary>
    internal static Texture2D GetTexture(string address)
    {
        Texture2D texture = Resolve(address) as Texture2D;
        // Unity's overloaded `!=` treats a destroyed object as null, so callers get a true null
        // for it.
        return texture != null ? texture : null;
    }

    /// <summary>A closed-set shader, or null when the bundle holds no such address, the asset is not a supported Shader, or the bundle is absent.</summary>
    internal static Shader GetShader(string address)
    {
        Shader shader = Resolve(address) as Shader;
        return shader != null ? shader : null;
    }

    /// <summary>A sampled audio clip, or null when the bundle holds no such address or the asset is not an AudioClip.</summary>
    internal static AudioClip GetAudioClip(string address)
    {
        AudioClip clip = Resolve(address) as AudioClip;
        return clip != null ? clip : null;
    }

    private static object Resolve(string address)
    {
        if (_catalog == null)
        {
            // Resolving before Load gets an absent-bundle catalog instead of a null reference.
            _catalog = new VisorAssetCatalog(null, Info);
        }
        return _catalog.Resolve(address);
    }

    /// <summary>
    /// Drops and unloads the bundle. The catalog is emptied too, so a later
    /// lookup can never hand the unloaded bundle's assets out again.
    /// </summary>
    internal static void Unload()
    {
        AssetBundle bundle = _bundle;
        // Cleared before unloading, so nothing in between can reach the bundle through these
        // fields.
        _bundle = null;
        // Null info: lookups after Unload return null without logging.
        _catalog = new VisorAssetCatalog(null, null);
        if (bundle != null)
        {
            // `true` also destroys assets already handed out, so earlier references turn
            // Unity-null.
            bundle.Unload(true);
        }
    }

    /// <summary>Loads one closed-set address (shader, audio clip, or texture) by name; throws one when the bundle holds the asset unusably. Null = not in the bundle.</summary>
    private static object LoadAsset(AssetBundle bundle, string address)
    {
        if (VisorAssetAddresses.IsShader(address))
        {
            // Loaded untyped, so a wrong-typed asset is reported as such instead of reading as not
            // in the bundle.
            UnityEngine.Object asset = bundle.LoadAsset<UnityEngine.Object>(address);
            if (asset == null)
            {
                return null;
            }
            if (!(asset is Shader shader))
            {
                throw new VisorAssetUnavailableException($"object is a {asset.GetType().Name}, not a Shader");
            }
            if (!shader.isSupported)
            {
                throw new VisorAssetUnavailableException($"shader {shader.name} is not supported on this GPU");
            }
            return shader;
        }
        if (VisorAssetAddresses.IsAudio(address))
        {
            UnityEngine.Object asset = bundle.LoadAsset<UnityEngine.Object>(address);
            if (asset == null)
            {
                return null;
            }
            if (!(asset is AudioClip clip))
            {
                throw new VisorAssetUnavailableException($"object is a {asset.GetType().Name}, not an AudioClip");
            }
            return clip;
        }
        // Loaded typed, so an asset of another type at a texture address reads as not in the
        // bundle.
        Texture2D texture = bundle.LoadAsset<Texture2D>(address);
        return texture != null ? texture : null;
    }

    private static void Warn(string message)
    {
        _log?.LogWarning(LogPrefix + message);
    }

    private static void Info(string message)
    {
        _log?.LogInfo(LogPrefix + message);
    }
}
