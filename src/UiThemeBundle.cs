/*
 * Loads an optional asset bundle from the folder that holds the plugin assembly and hands its
 * theme fonts, sprites, meshes and prefabs to callers through one shared generic asset catalog.
 * The static facade methods forward to that catalog. The catalog reaches the bundle through
 * UnitySource, which opens the file, repairs font shaders, builds dynamic fonts, checks meshes and
 * snapshots prefabs, and it reports through the Warn and Info callbacks. Load must run first:
 * until it assigns the logger, messages are dropped, and the lookups answer from whatever the
 * catalog holds. Prefab rentals are wrapped so callers see only the IHudPrefabSource and
 * IHudPrefabLease interfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;
using Object = UnityEngine.Object;

namespace SYVADEX
{
    /// <summary>
    /// Owns the optional themes content bundle (<see cref="FileName"/>), loaded from beside
    /// the plugin assembly, and hands its fonts, sprites, meshes and prefabs to themes
    /// through the asset catalog. If the bundle is missing or unhealthy, the affected
    /// themes keep their built-in look and the log says why.
    /// </summary>
    internal static class UiThemeBundle
    {
        internal const string FileName = "zenririx-ui-themes.bundle";
        const string LogPrefix = "[UiThemeBundle] ";

        /// <summary>
        /// Null until Load runs; Warn and Info use a null-conditional call, so anything logged
        /// before then is silently discarded.
        /// </summary>
        static ManualLogSource _log;

        /// <summary>
        /// Built by the static initializer before any logger exists; Warn and Info are passed as
        /// callbacks and read _log only when they are called, so they pick up the logger that Load
        /// assigns later.
        /// </summary>
        static readonly UiThemeAssetCatalog<TMP_FontAsset, Sprite, GameObject, Mesh> Catalog =
            new(Warn, Info);

        internal static bool IsLoaded => Catalog.IsLoaded;

        internal static int AssetCount => Catalog.AssetCount;

        internal static void Load(ManualLogSource log)
        {
            // Assigned before Catalog.Load so that messages raised during the load itself reach
            // the log.
            _log = log;
            try
            {
                // If the assembly location yields no directory, the empty-string fallback makes
                // Path.Combine return the bare file name, which then resolves against the current
                // working directory.
                var directory = Path.GetDirectoryName(typeof(UiThemeBundle).Assembly.Location);
                // The catalog receives the existence check and the bundle opener as delegates
                // rather than calling Unity directly; any exception from here or from resolving
                // the path lands in the catch below.
                Catalog.Load(Path.Combine(directory ?? string.Empty, FileName), File.Exists, UnitySource.Open);
            }
            catch (Exception ex)
            {
                Warn($"Could not locate {FileName} beside SYVADEX.dll: {ex.GetType().Name}: {ex.Message}. " +
                     "Themes keep their built-in look.");
            }
        }

        internal static bool TryGetFont(HudTheme theme, out TMP_FontAsset font)
        {
            return Catalog.TryGetFont(theme, out font);
        }

        internal static bool TryGetSprite(HudTheme theme, string name, out Sprite sprite)
        {
            return Catalog.TryGetSprite(theme, name, out sprite);
        }

        internal static bool TryGetMesh(HudTheme theme, string name, out Mesh mesh)
        {
            return Catalog.TryGetMesh(theme, name, out mesh);
        }

        internal static bool HasMeshes(HudTheme theme, IReadOnlyList<string> names)
        {
            return Catalog.HasMeshes(theme, names);
        }

        internal static bool IsThemeComplete(HudTheme theme)
        {
            return Catalog.IsThemeComplete(theme);
        }

        internal static bool TryGetPrefab(HudTheme theme, string key, out GameObject prefab)
        {
            return Catalog.TryGetPrefab(theme, key, out prefab);
        }

        internal static bool IsPrefabComplete(HudTheme theme, string key)
        {
            return Catalog.IsPrefabComplete(theme, key);
        }

        internal static bool IsThemePrefabComplete(HudTheme theme, IReadOnlyList<string> keys)
        {
            return Catalog.IsThemePrefabComplete(theme, keys);
        }

        /// <summary>
        /// Returns a fresh wrapper on every call without checking that the prefab exists;
        /// availability is decided only when Rent is called.
        /// </summary>
        internal static IHudPrefabSource PrefabSource(HudTheme theme, string key)
        {
            return new ThemePrefabSource(theme, key);
        }

        internal static void Unload()
        {
            Catalog.Unload();
        }

        static void Warn(string message)
        {
            _log?.LogWarning(LogPrefix + message);
        }

        static void Info(string message)
        {
            _log?.LogInfo(LogPrefix + message);
        }

        private sealed class ThemePrefabSource : IHudPrefabSource
        {
            private readonly HudTheme _theme;
            private readonly string _key;

            internal ThemePrefabSource(HudTheme theme, string key)
            {
                _theme = theme;
                _key = key;
            }

            /// <summary>
            /// Yields null whenever the catalog declines the rental, so callers must check for null
            /// before using the lease.
            /// </summary>
            public IHudPrefabLease Rent()
            {
                return Catalog.TryRentPrefab(_theme, _key, out var lease)
                    ? new ThemePrefabLease(lease)
                    : null;
            }
        }

        /// <summary>
        /// Adapts the catalog's lease to the HUD interfaces; disposing it forwards to the
        /// underlying lease so the rental is returned.
        /// </summary>
        private sealed class ThemePrefabLease : IHudPrefabLease, IDisposable
        {
            private readonly UiThemeAssetCatalog<TMP_FontAsset, Sprite, GameObject, Mesh>.PrefabLease _lease;

            internal ThemePrefabLease(UiThemeAssetCatalog<TMP_FontAsset, Sprite, GameObject, Mesh>.PrefabLease lease)
            {
                _lease = lease;
            }

            public GameObject Prefab => _lease.Prefab;

            public void Dispose()
            {
                _lease.Dispose();
            }
        }

        /// <summary>Unity-side asset source backed by the loaded asset bundle.</summary>
        private sealed class UnitySource : IUiThemeAssetSource<TMP_FontAsset, Sprite, GameObject, Mesh>
        {
            const string DistanceFieldShaderName = "TextMeshPro/Distance Field";
            const string TextMeshProShaderPrefix = "TextMeshPro/";
            const string ErrorShaderName = "Hidden/InternalErrorShader";

            /// <summary>
            /// Point size, padding and square atlas edge for runtime-built fonts: glyphs are
            /// sampled at 90 points with 9 pixels of padding, a tenth of the size, on 1024 by 1024
            /// atlas pages.
            /// </summary>
            const int DynamicSamplingPointSize = 90;
            const int DynamicAtlasPadding = 9;
            const int DynamicAtlasSize = 1024;

            /// <summary>
            /// Static, so it is shared by every UnitySource instance and never reset here; only the
            /// first shader swap in the process gets logged.
            /// </summary>
            static bool _shaderSwapLogged;
            /// <summary>
            /// Caches the game's distance-field shader once found. A failed lookup is not cached,
            /// so Shader.Find runs again on each later call until it succeeds.
            /// </summary>
            static Shader _gameDistanceField;

            AssetBundle _bundle;

            UnitySource(AssetBundle bundle)
            {
                _bundle = bundle;
            }

            /// <summary>
            /// Returns null when Unity cannot load the file as a bundle, so the catalog receives no
            /// source rather than one wrapping a null bundle.
            /// </summary>
            internal static IUiThemeAssetSource<TMP_FontAsset, Sprite, GameObject, Mesh> Open(string path)
            {
                var bundle = AssetBundle.LoadFromFile(path);
                return bundle != null ? new UnitySource(bundle) : null;
            }

            /// <summary>
            /// Null means the address is missing or is not a text asset; the two cases are not told
            /// apart.
            /// </summary>
            public string ReadManifest(string address)
            {
                var asset = _bundle.LoadAsset<TextAsset>(address);
                return asset != null ? asset.text : null;
            }

            public bool Contains(string address)
            {
                return _bundle.Contains(address);
            }

            /// <summary>
            /// Checks run in order, TMP asset, then material, then atlas, and the first that fails
            /// sets the failure text. With keepTextMeshProShader false, a font that passes is moved
            /// onto the game's distance-field shader whenever that shader is available.
            /// </summary>
            public TMP_FontAsset LoadStaticFont(string address, out string failure)
            {
                var font = _bundle.LoadAsset<TMP_FontAsset>(address);
                if (font == null)
                {
                    failure = "not a TMP font asset";
                    return null;
                }

                if (font.material == null)
                {
                    failure = $"'{font.name}' has no material";
                    return null;
                }

                if (font.atlasTexture == null)
                {
                    failure = $"'{font.name}' has no atlas texture";
                    return null;
                }

                if (!RepairShader(font, keepTextMeshProShader: false, out failure))
                    return null;

                return font;
            }

            /// <summary>
            /// Creates a dynamic SDF font asset at runtime from a raw Font in the bundle. Any font
            /// created here and then rejected has its atlases and material released before null is
            /// returned.
            /// </summary>
            public TMP_FontAsset BuildDynamicFont(string sourceAddress, out string failure)
            {
                var sourceFont = _bundle.LoadAsset<Font>(sourceAddress);
                if (sourceFont == null)
                {
                    failure = "not a font file";
                    return null;
                }

                TMP_FontAsset built = null;
                try
                {
                    built = TMP_FontAsset.CreateFontAsset(
                        sourceFont,
                        DynamicSamplingPointSize,
                        DynamicAtlasPadding,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                        DynamicAtlasSize,
                        DynamicAtlasSize,
                        AtlasPopulationMode.Dynamic,
                        enableMultiAtlasSupport: true);
                    if (built == null)
                    {
                        failure = $"CreateFontAsset returned nothing for '{sourceFont.name}'";
                        return null;
                    }

                    built.name = $"{sourceFont.name} SDF (dynamic)";

                    // Bundled dynamic fonts may keep their own TextMeshPro shader if it is usable,
                    // unlike static fonts.
                    if (!RepairShader(built, keepTextMeshProShader: true, out failure))
                    {
                        ReleaseBuiltFont(built);
                        return null;
                    }

                    // Missing characters only produce an info message and the font is still
                    // returned; the message appears only when the add fails and names at least one
                    // character.
                    if (!built.TryAddCharacters(UiThemeCharacterSet.Characters, out var missing) &&
                        !string.IsNullOrEmpty(missing))
                    {
                        Info($"'{built.name}' lacks {missing.Length} of {UiThemeCharacterSet.Characters.Length} " +
                             "contract characters; the fallback fonts supply them.");
                    }

                    return built;
                }
                catch (Exception ex)
                {
                    failure = $"building from '{sourceFont.name}' threw {ex.GetType().Name}: {ex.Message}";
                    // CreateFontAsset may have thrown before assigning, so only an asset that was
                    // actually built is released.
                    if (built != null)
                        ReleaseBuiltFont(built);
                    return null;
                }
            }

            public Sprite LoadSprite(string address)
            {
                // Unity's overloaded equality treats destroyed objects as null; the ternary turns
                // such an object into a real C# null before it leaves this class. The same holds
                // for the prefab and mesh loaders below.
                var sprite = _bundle.LoadAsset<Sprite>(address);
                return sprite != null ? sprite : null;
            }

            public GameObject LoadPrefab(string address)
            {
                var prefab = _bundle.LoadAsset<GameObject>(address);
                return prefab != null ? prefab : null;
            }

            public Mesh LoadMesh(string address)
            {
                var mesh = _bundle.LoadAsset<Mesh>(address);
                return mesh != null ? mesh : null;
            }

            /// <summary>
            /// Collects the mesh facts for ThemeMeshContent.Failure: the colour count equals the
            /// vertex count when a colour attribute exists and is 0 otherwise, and uv2 is read only
            /// from readable meshes, with null passed for the rest. The selector hands over the y
            /// component of each uv2 entry.
            /// </summary>
            public string MeshFailure(Mesh mesh)
            {
                var readable = mesh.isReadable;
                var colourCount = mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color)
                    ? mesh.vertexCount
                    : 0;
                return ThemeMeshContent.Failure(
                    readable,
                    mesh.vertexCount,
                    colourCount,
                    readable ? mesh.uv2 : null,
                    uv => uv.y);
            }

            /// <summary>
            /// Probes a hidden, never-saved instance so that activation and Rebind during the probe
            /// do not touch the bundle's prefab asset; the finally block destroys the copy even if
            /// the capture throws. The node path supplied by the capture callback is ignored.
            /// </summary>
            public HudPrefabSnapshot CapturePrefab(GameObject prefab)
            {
                var instance = Object.Instantiate(prefab);
                instance.hideFlags = HideFlags.HideAndDontSave;
                try
                {
                    // The prefab root is the only probe allowed to activate an ancestor chain: a
                    // controller inherited from outside the prefab is not this prefab's contract.
                    var probeRoot = instance.transform;
                    return UiThemePrefabCapture.Capture(instance, (animator, path) =>
                        ReadProbeParameters(animator, probeRoot));
                }
                finally
                {
                    Object.DestroyImmediate(instance);
                }
            }

            /// <summary>
            /// Makes the animator's chain active so it can initialize and report its controller
            /// parameters, then restores the chain. The walk starts at the animator's own object
            /// and stops before probeRoot, so the root and anything above it are never switched on.
            /// For an animator on the root itself the loop does nothing.
            /// </summary>
            private static AnimatorControllerParameter[] ReadProbeParameters(Animator animator, Transform probeRoot)
            {
                List<GameObject> activated = null;
                try
                {
                    if (!animator.gameObject.activeInHierarchy)
                    {
                        activated = new List<GameObject>();
                        // Example: with the animator at Root/A/B and both A and B inactive, B then
                        // A are activated and recorded as [B, A].
                        for (var node = animator.transform; node != null && node != probeRoot; node = node.parent)
                        {
                            var go = node.gameObject;
                            if (!go.activeSelf)
                            {
                                go.SetActive(true);
                                activated.Add(go);
                            }
                        }
                    }

                    // Rebind initializes an animator that has not yet been initialized, so the
                    // parameters read next come from its controller.
                    if (!animator.isInitialized)
                        animator.Rebind();
                    return animator.parameters;
                }
                finally
                {
                    if (activated != null)
                    {
                        // Deactivates in reverse order, A and then B for the example above, so
                        // each node returns exactly to its earlier inactive state.
                        for (var i = activated.Count - 1; i >= 0; i--)
                            activated[i].SetActive(false);
                    }
                }
            }

            /// <summary>
            /// Appends fallbacks while skipping nulls, the font itself and entries already present.
            /// Example: given [X, font, X, null] with an empty table, only the first X is added, so
            /// the log reports 1 attached and a table of 1.
            /// </summary>
            public void AttachFallbacks(TMP_FontAsset font, IReadOnlyList<TMP_FontAsset> fallbacks)
            {
                if (font == null)
                    return;

                if (font.fallbackFontAssetTable == null)
                    font.fallbackFontAssetTable = new List<TMP_FontAsset>();

                var table = font.fallbackFontAssetTable;
                var attached = 0;
                for (var i = 0; i < fallbacks.Count; i++)
                {
                    var fallback = fallbacks[i];
                    if (fallback == null || fallback == font || table.Contains(fallback))
                        continue;

                    table.Add(fallback);
                    attached++;
                }

                Info($"'{font.name}': attached {attached} fallback font(s); its fallback table now holds {table.Count}.");
            }

            /// <summary>
            /// Destroys the font's atlas textures and material as well as the font asset, so it is
            /// meant for fonts this class created, not assets owned by the bundle. Object.Destroy
            /// defers destruction to the end of the frame.
            /// </summary>
            public void ReleaseBuiltFont(TMP_FontAsset font)
            {
                if (font == null)
                    return;

                var atlases = font.atlasTextures;
                if (atlases != null)
                    foreach (var atlas in atlases)
                        if (atlas != null) UnityEngine.Object.Destroy(atlas);

                if (font.material != null)
                    UnityEngine.Object.Destroy(font.material);

                UnityEngine.Object.Destroy(font);
            }

            /// <summary>
            /// Unload(true) also destroys every asset already loaded from the bundle. Clearing the
            /// field afterwards means a second call does nothing.
            /// </summary>
            public void Close()
            {
                if (_bundle != null)
                    _bundle.Unload(true);
                _bundle = null;
            }

            /// <summary>
            /// Decides which shader the font material ends up with. A usable TMP shader stays when
            /// keeping is allowed. Otherwise the game's distance-field shader is used; if that is
            /// unavailable, the current shader is accepted only if it is a usable TMP shader, and
            /// anything else fails. A bundled shader with the same name is a different object, so
            /// it is still replaced by the game's instance.
            /// </summary>
            static bool RepairShader(TMP_FontAsset font, bool keepTextMeshProShader, out string failure)
            {
                failure = null;
                var material = font.material;
                var current = material.shader;

                if (keepTextMeshProShader && IsUsableTextMeshProShader(current))
                    return true;

                var shader = GameDistanceField();
                var currentName = current != null ? current.name : "<none>";
                if (shader == null)
                {
                    if (IsUsableTextMeshProShader(current))
                        return true;

                    failure = $"shader '{currentName}' is not a TextMeshPro shader and " +
                              $"'{DistanceFieldShaderName}' not available";
                    return false;
                }

                if (current == shader)
                    return true;

                // Keep the material's own texture, falling back to the font's atlas.
                Texture texture = material.HasProperty(ShaderUtilities.ID_MainTex)
                    ? material.GetTexture(ShaderUtilities.ID_MainTex)
                    : null;
                if (texture == null)
                    texture = font.atlasTexture;

                // The shader is swapped first and the texture is set afterwards, so the font's
                // atlas stays bound under the new shader.
                material.shader = shader;
                material.SetTexture(ShaderUtilities.ID_MainTex, texture);

                // Logged for the first swap only; later ones are silent.
                if (!_shaderSwapLogged)
                {
                    _shaderSwapLogged = true;
                    Info($"Font material shader '{currentName}' replaced with '{shader.name}' (first case; later ones are silent).");
                }

                return true;
            }

            static Shader GameDistanceField()
            {
                // The cached shader is returned without checking again whether it is supported.
                if (_gameDistanceField != null)
                    return _gameDistanceField;

                var shader = Shader.Find(DistanceFieldShaderName);
                if (shader == null || !shader.isSupported)
                    return null;

                _gameDistanceField = shader;
                return shader;
            }

            /// <summary>
            /// Usable means present, supported on this device, not Unity's error shader and named
            /// under the TextMeshPro/ prefix, compared ordinally.
            /// </summary>
            static bool IsUsableTextMeshProShader(Shader shader)
            {
                return shader != null && shader.isSupported && shader.name != ErrorShaderName &&
                       shader.name.StartsWith(TextMeshProShaderPrefix, StringComparison.Ordinal);
            }
        }
    }
}
