/*
 * Loads a theme bundle through a pluggable source, reads its tab-separated manifest and indexes
 * each usable line into per-theme slots keyed by file stem. Fonts, sprites, meshes and prefabs are
 * loaded lazily on first request, and both success and failure are cached so each problem is
 * warned once. Load commits _source, _sourceLeases and _themes only when Index succeeds; every
 * query goes through AssetsOf, which yields null before that and after Unload. Rented prefabs
 * count against the source that produced them, so Unload or a failed reload retires a source with
 * leases still out, and PrefabLease.Dispose closes it when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// Consumes the decoration theme bundle: fonts, sprites, meshes and hierarchy
    /// prefabs. Everything matches on content keys taken from the manifest.
    ///
    /// The catalog is storage-agnostic. It indexes manifest lines by their asset
    /// key, loads through an <see cref="IUiThemeAssetSource{TFont,TSprite,TPrefab,TMesh}"/>
    /// and pairs one theme's font with the bundle-wide fallback fonts.
    ///
    /// Fonts degrade per theme: a theme whose font is missing keeps its built-in
    /// font instead of taking the other themes down.
    /// </summary>
    internal sealed class UiThemeAssetCatalog<TFont, TSprite, TPrefab, TMesh>
        where TFont : class
        where TSprite : class
        where TPrefab : class
        where TMesh : class
    {
        /// <summary>
        /// Both separator styles are accepted so an address gives the same file name and stem
        /// whichever slash it uses.
        /// </summary>
        private static readonly char[] AddressSeparators = { '/', '\\' };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay above ThemeSlotCount,
        /// which reads it.
        /// </summary>
        private static readonly HudTheme[] ThemedThemes = ThemedValues();
        /// <summary>
        /// The per-theme array is indexed by the enum's integer value, so its length is one past
        /// the highest themed value rather than the number of themed themes; indices that are not
        /// themed stay null.
        /// </summary>
        private static readonly int ThemeSlotCount = SlotCountOf(ThemedThemes);

        /// <summary>
        /// Both callbacks are never null after construction, so call sites invoke them without
        /// checks.
        /// </summary>
        private readonly System.Action<string> _warn;
        private readonly System.Action<string> _info;

        /// <summary>
        /// Assigned only at the end of a successful Index and cleared by Unload; every lazy load
        /// reads through it.
        /// </summary>
        private IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> _source;
        /// <summary>
        /// Counter for the current source; each prefab rented now holds a reference to this same
        /// object.
        /// </summary>
        private SourceLeases _sourceLeases;
        /// <summary>
        /// Indexed by (int)HudTheme; null whenever no bundle is loaded.
        /// </summary>
        private ThemeAssets[] _themes;
        /// <summary>
        /// Set at the start of Load even if the attempt then fails, so repeated Load calls do
        /// nothing until Unload clears it.
        /// </summary>
        private bool _loadAttempted;

        /// <summary>
        /// Fallback fonts are loaded once, on the first theme font resolution, not during Index.
        /// </summary>
        private bool _fallbacksResolved;
        /// <summary>
        /// Filled from font-fallback manifest lines at the end of a successful Index.
        /// </summary>
        private readonly List<string> _fallbackAddresses = new List<string>();
        /// <summary>
        /// Only the fallbacks that actually loaded; may be shorter than _fallbackAddresses.
        /// </summary>
        private readonly List<TFont> _fallbacks = new List<TFont>();

        // A source whose prefabs are out on loan stays open until the last one is
        // disposed; reloading meanwhile opens a fresh source instead.
        private readonly List<SourceLeases> _retired = new List<SourceLeases>();

        internal UiThemeAssetCatalog(System.Action<string> warn, System.Action<string> info)
        {
            // Null callbacks become no-ops so logging never needs guarding.
            _warn = warn ?? (_ => { });
            _info = info ?? (_ => { });
        }

        /// <summary>
        /// Follows _source rather than _loadAttempted, so a failed attempt reports false while
        /// still blocking further Load calls.
        /// </summary>
        internal bool IsLoaded => _source != null;

        /// <summary>
        /// Counts every manifest entry the source contains, including fallback lines and lines for
        /// unknown themes or kinds; Unload resets it to 0.
        /// </summary>
        internal int AssetCount { get; private set; }

        /// <summary>
        /// Indexes the bundle at <paramref name="bundlePath"/>. A catalog that has
        /// attempted a load stays loaded or gives up; Unload() allows another attempt.
        /// A missing or unopenable bundle is not fatal: every theme keeps its built-in look.
        /// </summary>
        internal void Load(string bundlePath, Func<string, bool> fileExists,
            Func<string, IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh>> open)
        {
            // One attempt per lifetime between Unload calls, whether the previous attempt
            // succeeded or not.
            if (_loadAttempted)
            {
                return;
            }

            _loadAttempted = true;
            // FileNameOf returns an empty string for null or empty input, so the messages below
            // are safe before the existence check.
            var fileName = FileNameOf(bundlePath);

            bool exists;
            try
            {
                // The empty check short-circuits, so fileExists is never called with a null or
                // empty path.
                exists = !string.IsNullOrEmpty(bundlePath) && fileExists(bundlePath);
            }
            catch (Exception exception)
            {
                // Returning here leaves _loadAttempted true; only Unload allows another try.
                _warn("Could not look for theme bundle '" + bundlePath + "': " + exception.GetType().Name + ": " + exception.Message + ". Themes keep their built-in look.");
                return;
            }

            if (!exists)
            {
                _warn("Theme bundle " + fileName + " not found at '" + bundlePath + "'. Themes keep their built-in look.");
                return;
            }

            // Same path as a source already retired for prefabs still out on loan:
            // resurrect it instead of opening the file a second time and losing the
            // old copy's loans.
            var retired = TakeRetired(bundlePath);
            // A resurrected source keeps its Outstanding count, so leases rented before it was
            // retired keep releasing into the same object.
            IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> source;
            if (retired != null)
            {
                source = retired.Source;
            }
            else
            {
                try
                {
                    source = open(bundlePath);
                }
                catch (Exception exception)
                {
                    _warn("Theme bundle " + fileName + " could not be opened: " + exception.GetType().Name + ": " + exception.Message + ". Themes keep their built-in look.");
                    return;
                }

                // open may report failure by returning null instead of throwing; both end the
                // attempt without touching catalog state.
                if (source == null)
                {
                    _warn("Theme bundle " + fileName + " could not be opened (corrupt, or already loaded by another mod). Themes keep their built-in look.");
                    return;
                }
            }

            // A fresh counter starts at zero outstanding leases.
            var leases = retired ?? new SourceLeases(source, bundlePath);
            string indexFailure;
            try
            {
                // Index returns null on success and the failure text otherwise; exceptions from
                // parsing or the source become failure text too.
                indexFailure = Index(source, fileName, leases);
            }
            catch (Exception exception)
            {
                indexFailure = "Theme bundle " + fileName + " could not be read: " + exception.GetType().Name + ": " + exception.Message + ".";
            }

            // Index has already stored the source, counter and theme table.
            if (indexFailure == null)
            {
                return;
            }

            // A resurrected source with leases still out cannot be closed under them, so it goes
            // back to the retired list; a fresh counter is always zero here and closes at once.
            if (leases.Outstanding > 0)
            {
                leases.Retired = true;
                _retired.Add(leases);
            }
            else
            {
                try
                {
                    source.Close();
                }
                catch (Exception exception)
                {
                    // A close failure is appended so the whole failure comes out as one warning.
                    indexFailure += " Closing it also failed: " + exception.GetType().Name + ": " + exception.Message + ".";
                }
            }

            _warn(indexFailure + " Themes keep their built-in look.");
        }

        /// <summary>
        /// The theme's font, resolved once per catalog lifetime. Themes without an
        /// indexed font - or whose font could not be resolved - report false so their
        /// built-in look is used instead.
        /// </summary>
        internal bool TryGetFont(HudTheme theme, out TFont font)
        {
            // Null before a successful load, after Unload, and for themes outside the themed set.
            var assets = AssetsOf(theme);
            if (assets == null)
            {
                font = null;
                return false;
            }

            // ResolveFont marks the theme resolved before trying, so a failed font is not retried
            // and later calls return false at once.
            if (!assets.FontResolved)
            {
                ResolveFont(theme, assets);
            }

            font = assets.Font;
            return font != null;
        }

        /// <summary>
        /// The theme's sprite with this name, loaded once per catalog lifetime. Unknown
        /// names and unloadable sprites both report false so callers keep their current
        /// behaviour; failures are logged once per slot, never per frame.
        /// </summary>
        internal bool TryGetSprite(HudTheme theme, string name, out TSprite sprite)
        {
            // Assigned first so every false return hands back null.
            sprite = null;

            var assets = AssetsOf(theme);
            // The null check is needed because Dictionary lookups throw on a null key; names match
            // stems case-insensitively.
            if (assets == null || name == null || !assets.Sprites.TryGetValue(name, out var slot))
            {
                return false;
            }

            if (!slot.Resolved)
            {
                // Marked before loading, so a failed sprite is warned once and then served as a
                // cached null.
                slot.Resolved = true;

                string failure = null;
                try
                {
                    slot.Sprite = _source.LoadSprite(slot.Address);
                }
                catch (Exception exception)
                {
                    failure = exception.GetType().Name + ": " + exception.Message;
                }

                // This also warns when the source returned null without throwing; the exception
                // text is appended only when one was caught.
                if (slot.Sprite == null)
                {
                    _warn(theme + " sprite '" + name + "' at '" + slot.Address + "' did not load" + (failure != null ? ": " + failure : string.Empty) + ".");
                }
            }

            sprite = slot.Sprite;
            return sprite != null;
        }

        /// <summary>
        /// Unions the per-theme requirements: the theme's font plus the common sprite
        /// table in RequiredSprites. A theme is complete exactly when every one of them
        /// resolves.
        /// </summary>
        internal bool IsThemeComplete(HudTheme theme)
        {
            // The checks load and cache as they go and stop at the first miss, so sprites after a
            // missing one are not loaded on this call.
            if (AssetsOf(theme) == null || !TryGetFont(theme, out _))
            {
                return false;
            }

            // Each name goes through TryGetSprite, so this also triggers the one-time load and
            // warning for each required sprite.
            var names = UiThemeAssetCatalog.RequiredSprites(theme);
            for (var index = 0; index < names.Count; index++)
            {
                if (!TryGetSprite(theme, names[index], out _))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The theme's mesh with this name, loaded once per catalog lifetime. Unknown
        /// names and unloadable meshes both report false.
        /// </summary>
        internal bool TryGetMesh(HudTheme theme, string name, out TMesh mesh)
        {
            // No contract check happens here, so this can return a mesh that HasMeshes rejects.
            var slot = LoadedMesh(theme, name);
            mesh = slot == null ? null : slot.Mesh;
            return mesh != null;
        }

        /// <summary>
        /// Every named mesh loaded and passed the part contract, checked once per slot.
        /// </summary>
        internal bool HasMeshes(HudTheme theme, IReadOnlyList<string> names)
        {
            // A null list is a caller error and throws, unlike a missing theme, which just reports
            // false.
            if (names == null)
            {
                throw new ArgumentNullException(nameof(names));
            }

            // Without a loaded theme the answer is false even for an empty list; once loaded, an
            // empty list returns true.
            if (AssetsOf(theme) == null)
            {
                return false;
            }

            for (var index = 0; index < names.Count; index++)
            {
                var slot = LoadedMesh(theme, names[index]);
                var mesh = slot == null ? null : slot.Mesh;
                if (mesh == null)
                {
                    return false;
                }

                // The contract check runs once per slot; until then Usable stays at its default of
                // false.
                if (!slot.Checked)
                {
                    CheckMesh(theme, names[index], slot);
                }

                if (!slot.Usable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The hierarchy prefab of a theme, loaded (and contract-checked) once per
        /// catalog lifetime. Only themes listed with a prefab line report one.
        /// </summary>
        internal bool TryGetPrefab(HudTheme theme, string key, out TPrefab prefab)
        {
            prefab = null;

            var assets = AssetsOf(theme);
            // The key is normalized by HudPrefabContract first; keys it rejects report false, and
            // the normalized form is looked up case-insensitively against file stems.
            if (assets == null || !HudPrefabContract.TryNormalizeKey(key, out var normalized) ||
                !assets.Prefabs.TryGetValue(normalized, out var slot))
            {
                return false;
            }

            // ResolvePrefab marks the slot first, so a rejected prefab is checked and warned only
            // once.
            if (!slot.Resolved)
            {
                ResolvePrefab(theme, normalized, assets, slot);
            }

            prefab = slot.Prefab;
            return prefab != null;
        }

        /// <summary>True when the theme listed the prefab and it loaded and passed the contract.</summary>
        internal bool IsPrefabComplete(HudTheme theme, string key)
        {
            // Goes through TryGetPrefab, so asking this also performs the first load and contract
            // check.
            return TryGetPrefab(theme, key, out _);
        }

        /// <summary>
        /// Every listed prefab key resolved and passed the contract.
        /// </summary>
        internal bool IsThemePrefabComplete(HudTheme theme, IReadOnlyList<string> keys)
        {
            // A null list throws, matching HasMeshes.
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }

            // Unloaded or unthemed themes are incomplete even when the key list is empty.
            if (AssetsOf(theme) == null)
            {
                return false;
            }

            // Stops at the first incomplete key, so later prefabs are not loaded on this call.
            for (var index = 0; index < keys.Count; index++)
            {
                if (!IsPrefabComplete(theme, keys[index]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rents the theme's prefab. The lease counts against the source it came from,
        /// which stays open until every lease is disposed. False when the theme ships
        /// no usable prefab.
        /// </summary>
        internal bool TryRentPrefab(HudTheme theme, string key, out PrefabLease lease)
        {
            lease = null;
            // A true result means a source is loaded, so _sourceLeases is non-null below.
            if (!TryGetPrefab(theme, key, out var prefab))
            {
                return false;
            }

            // The lease holds this counter object, not the catalog's current one, so after Unload
            // and a reload it still releases the old source; for example, two rentals then Unload
            // retire the source at 2, and disposing both closes it at 0.
            _sourceLeases.Outstanding++;
            lease = new PrefabLease(this, _sourceLeases, prefab);
            return true;
        }

        /// <summary>
        /// Resets the index so a later Load starts fresh. The bundle itself stays open
        /// until the last outstanding prefab lease is disposed; TakeRetired resurrects
        /// exactly that source if the same path is loaded again.
        /// </summary>
        internal void Unload()
        {
            // Cleared before the null check so a failed attempt, which never set _source, can
            // still be retried.
            _loadAttempted = false;

            var source = _source;
            if (source == null)
            {
                return;
            }

            // The old instances are captured before the fields are cleared, so fonts are released
            // and the source closed on that instance while the catalog already reads as unloaded.
            var themes = _themes;
            var leases = _sourceLeases;
            _source = null;
            _sourceLeases = null;
            _themes = null;
            AssetCount = 0;
            _fallbackAddresses.Clear();
            _fallbacks.Clear();
            _fallbacksResolved = false;

            // Built fonts belong to this bundle instance. Release them BEFORE the
            // source closes; prefab lifetime stays on its own count.
            foreach (var assets in themes)
            {
                // Only dynamically built fonts are released; static theme fonts and fallback fonts
                // are not passed to ReleaseBuiltFont.
                if (assets != null && assets.FontBuilt && assets.Font != null)
                {
                    try
                    {
                        source.ReleaseBuiltFont(assets.Font);
                    }
                    catch (Exception exception)
                    {
                        _warn("Releasing a built theme font failed: " + exception.GetType().Name + ": " + exception.Message + ".");
                    }
                }
            }

            // With no leases out the source closes now; otherwise the last PrefabLease.Dispose
            // closes it through ReleaseLease.
            if (leases.Outstanding == 0)
            {
                CloseSource(source);
                return;
            }

            leases.Retired = true;
            _retired.Add(leases);
            _warn($"Unload: deferring bundle close until {leases.Outstanding} prefab instance(s) are destroyed.");
        }

        /// <summary>
        /// Close failures are warned and swallowed so unloading and lease release always finish.
        /// </summary>
        private void CloseSource(IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> source)
        {
            try
            {
                source.Close();
            }
            catch (Exception exception)
            {
                _warn("Closing the theme bundle failed: " + exception.GetType().Name + ": " + exception.Message + ".");
            }
        }

        /// <summary>
        /// Matches the path by exact ordinal string, so a different spelling of the same file opens
        /// a new source instead.
        /// </summary>
        private SourceLeases TakeRetired(string bundlePath)
        {
            for (var index = 0; index < _retired.Count; index++)
            {
                var leases = _retired[index];
                if (string.Equals(leases.Path, bundlePath, StringComparison.Ordinal))
                {
                    _retired.RemoveAt(index);
                    // Cleared so ReleaseLease will not close this source while it is current
                    // again.
                    leases.Retired = false;
                    return leases;
                }
            }

            return null;
        }

        /// <summary>
        /// Reached only from PrefabLease.Dispose, once per lease; a source that is still current
        /// stays open at zero and is closed later by Unload.
        /// </summary>
        private void ReleaseLease(SourceLeases leases)
        {
            leases.Outstanding--;
            if (leases.Retired && leases.Outstanding == 0)
            {
                _retired.Remove(leases);
                CloseSource(leases.Source);
            }
        }

        /// <summary>
        /// Marked resolved first; every early return leaves Prefab null, so a rejected prefab stays
        /// rejected for this load.
        /// </summary>
        private void ResolvePrefab(HudTheme theme, string key, ThemeAssets assets, PrefabSlot slot)
        {
            slot.Resolved = true;
            var prefix = theme + " prefab ";

            // Prefabs require a font loaded from the static asset; a missing font or one built
            // from the source font is rejected, and TryGetFont may resolve the font right here.
            if (!TryGetFont(theme, out _) || assets.FontBuilt)
            {
                _warn(prefix + key + " needs the theme's static font; " + (assets.Font == null ? "the theme has no usable font." : "only the dynamic fallback font is in use."));
                return;
            }

            TPrefab prefab = null;
            string failure = null;
            try
            {
                prefab = _source.LoadPrefab(slot.Address);
            }
            catch (Exception exception)
            {
                failure = ": " + exception.GetType().Name + ": " + exception.Message;
            }

            // failure stays null when nothing was thrown, so the message then ends without an
            // exception suffix.
            if (prefab == null)
            {
                _warn(prefix + key + " at " + slot.Address + " is not a GameObject" + failure);
                return;
            }

            HudPrefabSnapshot snapshot;
            try
            {
                // The snapshot is what HudPrefabContract checks.
                snapshot = _source.CapturePrefab(prefab);
            }
            catch (Exception exception)
            {
                _warn(prefix + key + " at " + slot.Address + " could not be read: " + exception.GetType().Name + ": " + exception.Message);
                return;
            }

            var problems = new List<string>();
            // Check fills problems with one entry per issue, and each is warned on its own.
            if (!HudPrefabContract.Check(key, snapshot, problems))
            {
                foreach (var problem in problems)
                {
                    _warn(prefix + problem);
                }

                return;
            }

            // Assigned only after every check passes, so callers never see a prefab that failed
            // the contract.
            slot.Prefab = prefab;
        }

        /// <summary>
        /// Shared by TryGetMesh and HasMeshes; loads once per slot and returns the slot even when
        /// its mesh is null so callers can read Checked and Usable.
        /// </summary>
        private MeshSlot LoadedMesh(HudTheme theme, string name)
        {
            var assets = AssetsOf(theme);
            if (assets == null || name == null || !assets.Meshes.TryGetValue(name, out var slot))
            {
                return null;
            }

            if (!slot.Resolved)
            {
                slot.Resolved = true;

                string failure = null;
                try
                {
                    slot.Mesh = _source.LoadMesh(slot.Address);
                }
                catch (Exception exception)
                {
                    failure = exception.GetType().Name + ": " + exception.Message;
                }

                if (slot.Mesh == null)
                {
                    _warn(theme + " mesh '" + name + "' at '" + slot.Address + "' did not load" + (failure != null ? ": " + failure : string.Empty) + ".");
                }
            }

            return slot;
        }

        /// <summary>
        /// Checked is set before the check runs, and an exception thrown by the check counts as a
        /// failure.
        /// </summary>
        private void CheckMesh(HudTheme theme, string name, MeshSlot slot)
        {
            slot.Checked = true;

            string failure;
            try
            {
                failure = _source.MeshFailure(slot.Mesh);
            }
            catch (Exception exception)
            {
                failure = "the check threw " + exception.GetType().Name + ": " + exception.Message;
            }

            // The source reports a usable mesh by returning null failure text.
            slot.Usable = failure == null;
            if (failure != null)
            {
                _warn(theme + " mesh '" + name + "' at '" + slot.Address + "' breaks the part contract: " + failure + ".");
            }
        }

        private string Index(IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> source, string fileName, SourceLeases leases)
        {
            // The manifest sits at a fixed path inside the bundle; null and empty text are both
            // treated as no manifest.
            var manifestText = source.ReadManifest("assets/syvadex/themes/shared/manifest.txt");
            if (string.IsNullOrEmpty(manifestText))
            {
                return "Theme bundle " + fileName + " has no manifest at 'assets/syvadex/themes/shared/manifest.txt'.";
            }

            var manifest = UiThemeManifest.Parse(manifestText);
            // Built locally and committed only at the end, so a failed index leaves the catalog
            // unloaded; themed indices get empty ThemeAssets and others stay null.
            var themes = new ThemeAssets[ThemeSlotCount];
            foreach (var theme in ThemedThemes)
            {
                themes[(int)theme] = new ThemeAssets();
            }

            var fallbackAddresses = new List<string>();
            var buckets = new List<KeyValuePair<string, int>>();
            var used = 0;
            var missing = 0;
            string firstMissing = null;

            // Entries whose address the source does not contain are counted and skipped before any
            // indexing.
            foreach (var entry in manifest.Entries)
            {
                if (!source.Contains(entry.Address))
                {
                    missing++;
                    // Only the first missing address is kept, for the warning.
                    firstMissing ??= entry.Address;
                    continue;
                }

                used++;
                // Buckets count by the manifest's theme text, so fallback lines and unknown themes
                // appear in the summary too.
                CountInBucket(buckets, entry.Theme);
                IndexEntry(themes, fallbackAddresses, entry);
            }

            // Zero usable entries fails the load regardless of why; for example 5 entries, 5
            // missing and 2 malformed lines produce a failure naming all three counts.
            if (used == 0)
            {
                return "Theme bundle " + fileName + " lists no usable assets (" + manifest.Entries.Count + " manifest entries, "
                    + missing + " not in the bundle, " + manifest.MalformedLines + " malformed lines).";
            }

            // Malformed lines and missing entries only warn once at least one entry is usable.
            if (manifest.MalformedLines > 0)
            {
                _warn("Theme bundle " + fileName + ": skipped " + manifest.MalformedLines + " malformed manifest line(s); "
                    + "each line must be <theme>, <kind>, <address> separated by tabs.");
            }

            if (missing > 0)
            {
                _warn("Theme bundle " + fileName + ": skipped " + missing + " manifest entr" + (missing == 1 ? "y" : "ies")
                    + " the bundle does not hold (first: '" + firstMissing + "').");
            }

            _info("Loaded theme bundle " + fileName + ": " + used + " assets (" + FormatBuckets(buckets) + ").");

            // Committing state here is what makes IsLoaded true and AssetsOf non-null.
            _source = source;
            _sourceLeases = leases;
            _themes = themes;
            AssetCount = used;
            _fallbackAddresses.AddRange(fallbackAddresses);
            return null;
        }

        private static void IndexEntry(ThemeAssets[] themes, List<string> fallbackAddresses, UiThemeManifestEntry entry)
        {
            // First address per slot wins, duplicates are ignored rather than overwritten.
            if (IsKind(entry, "font-fallback"))
            {
                // Fallback lines are bundle-wide, so they are taken before theme matching and
                // whatever theme they name does not matter.
                fallbackAddresses.Add(entry.Address);
                return;
            }

            // Lines for themes outside the themed set are dropped here, after they were already
            // counted as used.
            var assets = MatchTheme(themes, entry.Theme);
            if (assets == null)
            {
                return;
            }

            if (IsKind(entry, "font-static"))
            {
                if (assets.StaticFontAddress == null) { assets.StaticFontAddress = entry.Address; }
            }
            else if (IsKind(entry, "font-source"))
            {
                if (assets.SourceFontAddress == null) { assets.SourceFontAddress = entry.Address; }
            }
            else if (IsKind(entry, "sprite"))
            {
                // Keyed by stem, so "ui/a/hud_bg.png" and "ui/b/HUD_BG.jpg" share one slot and the
                // first line seen wins.
                var stem = StemOf(entry.Address);
                if (!assets.Sprites.ContainsKey(stem)) { assets.Sprites.Add(stem, new SpriteSlot(entry.Address)); }
            }
            else if (IsKind(entry, "prefab"))
            {
                var stem = StemOf(entry.Address);
                if (!assets.Prefabs.ContainsKey(stem)) { assets.Prefabs.Add(stem, new PrefabSlot(entry.Address)); }
            }
            else if (IsKind(entry, "mesh"))
            {
                var stem = StemOf(entry.Address);
                if (!assets.Meshes.ContainsKey(stem)) { assets.Meshes.Add(stem, new MeshSlot(entry.Address)); }
            }
        }

        /// <summary>
        /// Tries the static font first, then builds one from the source font; reason accumulates
        /// each failure for the final message.
        /// </summary>
        private void ResolveFont(HudTheme theme, ThemeAssets assets)
        {
            assets.FontResolved = true;
            // Fallbacks load before the first theme font resolves, once for all themes.
            ResolveFallbacks();

            TFont font = null;
            var reason = (string)null;

            if (assets.StaticFontAddress != null)
            {
                font = LoadStaticFont(assets.StaticFontAddress, out var staticReason);
                if (font != null)
                {
                    _info(theme + " font: static asset '" + assets.StaticFontAddress + "'.");
                }
                else
                {
                    reason = "static '" + assets.StaticFontAddress + "': " + staticReason;
                }
            }
            else
            {
                reason = "no static font listed";
            }

            // The dynamic build is only tried when no static font was listed or it failed to load.
            if (font == null && assets.SourceFontAddress != null)
            {
                font = BuildDynamicFont(assets.SourceFontAddress, out var buildReason);
                if (font != null)
                {
                    // Marks the font as owned by this catalog: Unload releases it and
                    // ResolvePrefab rejects prefabs for this theme.
                    assets.FontBuilt = true;
                    _info(theme + " font: dynamic fallback built from '" + assets.SourceFontAddress + "' (" + reason + ").");
                }
                else
                {
                    reason = reason + "; dynamic '" + assets.SourceFontAddress + "': " + buildReason;
                }
            }

            if (font == null)
            {
                _warn(theme + " has no usable font in the theme bundle (" + reason + "); it keeps its built-in font.");
                return;
            }

            assets.Font = font;
            // With no loaded fallbacks nothing is attached.
            if (_fallbacks.Count == 0)
            {
                return;
            }

            try
            {
                // The same fallback list is attached to every theme font; a failure here is warned
                // but the font is kept.
                _source.AttachFallbacks(font, _fallbacks);
            }
            catch (Exception exception)
            {
                _warn(theme + " font: attaching the fallback fonts failed: " + exception.GetType().Name + ": " + exception.Message + ".");
            }
        }

        private void ResolveFallbacks()
        {
            // Runs once per load, so a failed fallback is warned once rather than once per theme.
            if (_fallbacksResolved)
            {
                return;
            }

            _fallbacksResolved = true;

            foreach (var address in _fallbackAddresses)
            {
                var loaded = LoadStaticFont(address, out var failure);
                if (loaded != null)
                {
                    _fallbacks.Add(loaded);
                }
                else
                {
                    _warn("Fallback font '" + address + "' did not load (" + failure + "); its glyphs stay unavailable.");
                }
            }
        }

        /// <summary>
        /// Wraps the source so a null font always comes with non-empty failure text, and exceptions
        /// become failure text instead of escaping.
        /// </summary>
        private TFont LoadStaticFont(string address, out string failure)
        {
            try
            {
                var font = _source.LoadStaticFont(address, out failure);
                if (font == null && string.IsNullOrEmpty(failure))
                {
                    failure = "the source gave no font and no reason";
                }

                return font;
            }
            catch (Exception exception)
            {
                failure = "loading threw " + exception.GetType().Name + ": " + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Same normalization as LoadStaticFont for the dynamic build.
        /// </summary>
        private TFont BuildDynamicFont(string sourceAddress, out string failure)
        {
            try
            {
                var font = _source.BuildDynamicFont(sourceAddress, out failure);
                if (font == null && string.IsNullOrEmpty(failure))
                {
                    failure = "the source built no font and gave no reason";
                }

                return font;
            }
            catch (Exception exception)
            {
                failure = "building threw " + exception.GetType().Name + ": " + exception.Message;
                return null;
            }
        }

        private ThemeAssets AssetsOf(HudTheme theme)
        {
            var index = (int)theme;
            // The bounds check covers enum values beyond the highest themed one and negative
            // casts.
            return _themes == null || index < 0 || index >= _themes.Length ? null : _themes[index];
        }

        private static ThemeAssets MatchTheme(ThemeAssets[] themes, string manifestTheme)
        {
            // Manifest theme text is compared with enum names case-insensitively; only themed
            // themes match, so a line naming Vanilla is dropped.
            foreach (var theme in ThemedThemes)
            {
                if (string.Equals(manifestTheme, theme.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return themes[(int)theme];
                }
            }

            return null;
        }

        private static bool IsKind(UiThemeManifestEntry entry, string kind)
        {
            // Kinds are case-insensitive; any kind not tested in IndexEntry is ignored.
            return string.Equals(entry.Kind, kind, StringComparison.OrdinalIgnoreCase);
        }

        // The content key of a sprite/prefab/mesh line is the file stem of its address
        // (hud_bg_terminal.png -> hud_bg_terminal).
        private static string StemOf(string address)
        {
            // "a/b.c.png" gives "b.c"; a name without a dot, or whose only dot is first as in
            // ".png", is kept whole.
            var fileName = FileNameOf(address);
            var dot = fileName.LastIndexOf('.');
            return dot > 0 ? fileName.Substring(0, dot) : fileName;
        }

        private static string FileNameOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Returns the part after the last separator of either style, or the whole path if
            // there is none.
            var slash = path.LastIndexOfAny(AddressSeparators);
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        private static void CountInBucket(List<KeyValuePair<string, int>> buckets, string manifestTheme)
        {
            // A linear scan keeps the buckets in order of first appearance; the few themes make it
            // cheap.
            for (var index = 0; index < buckets.Count; index++)
            {
                if (string.Equals(buckets[index].Key, manifestTheme, StringComparison.OrdinalIgnoreCase))
                {
                    buckets[index] = new KeyValuePair<string, int>(buckets[index].Key, buckets[index].Value + 1);
                    return;
                }
            }

            // The first spelling of a theme is stored lowercased, and later spellings differing
            // only in case count into it.
            buckets.Add(new KeyValuePair<string, int>(manifestTheme.ToLowerInvariant(), 1));
        }

        private static string FormatBuckets(List<KeyValuePair<string, int>> buckets)
        {
            // Produces text such as "terminal 12, retro 3" for the load summary.
            var text = new StringBuilder();
            foreach (var bucket in buckets)
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }

                text.Append(bucket.Key).Append(' ').Append(bucket.Value);
            }

            return text.ToString();
        }

        private static HudTheme[] ThemedValues()
        {
            var themes = new List<HudTheme>();
            foreach (HudTheme theme in Enum.GetValues(typeof(HudTheme)))
            {
                // Vanilla is excluded, and so is any value HudThemes.IsDefined rejects.
                if (theme != HudTheme.Vanilla && HudThemes.IsDefined(theme))
                {
                    themes.Add(theme);
                }
            }

            return themes.ToArray();
        }

        private static int SlotCountOf(HudTheme[] themes)
        {
            // For themed values 2 and 5 the result is 6, enough to index by the highest value.
            var count = 0;
            foreach (var theme in themes)
            {
                count = Math.Max(count, (int)theme + 1);
            }

            return count;
        }

        /// <summary>
        /// Per-theme index built by Index; slot dictionaries are keyed by stem and filled once,
        /// with lazy load results written back into them.
        /// </summary>
        private sealed class ThemeAssets
        {
            internal string StaticFontAddress;
            internal string SourceFontAddress;
            /// <summary>
            /// Set once the font has been attempted, whether or not it loaded.
            /// </summary>
            internal bool FontResolved;
            internal bool FontBuilt;
            internal TFont Font;

            /// <summary>
            /// All three tables compare stems case-insensitively, matching IndexEntry's duplicate
            /// check.
            /// </summary>
            internal readonly Dictionary<string, SpriteSlot> Sprites = new Dictionary<string, SpriteSlot>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, PrefabSlot> Prefabs = new Dictionary<string, PrefabSlot>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, MeshSlot> Meshes = new Dictionary<string, MeshSlot>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Caches one sprite load; Resolved with a null Sprite means the load failed and is not
        /// retried.
        /// </summary>
        private sealed class SpriteSlot
        {
            internal readonly string Address;
            internal bool Resolved;
            internal TSprite Sprite;

            internal SpriteSlot(string address)
            {
                Address = address;
            }
        }

        /// <summary>
        /// Resolved with a null Prefab means the prefab was missing or failed its contract.
        /// </summary>
        private sealed class PrefabSlot
        {
            internal readonly string Address;
            internal bool Resolved;
            internal TPrefab Prefab;

            internal PrefabSlot(string address)
            {
                Address = address;
            }
        }

        private sealed class MeshSlot
        {
            internal readonly string Address;
            internal bool Resolved;
            internal TMesh Mesh;
            /// <summary>
            /// Usable is meaningful only once Checked is true.
            /// </summary>
            internal bool Checked;
            internal bool Usable;

            internal MeshSlot(string address)
            {
                Address = address;
            }
        }

        /// <summary>
        /// Ties a lease count to one opened source and its path; Retired is true exactly while the
        /// object sits in the catalog's retired list.
        /// </summary>
        internal sealed class SourceLeases
        {
            internal readonly IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> Source;
            internal readonly string Path;
            internal int Outstanding;
            internal bool Retired;

            internal SourceLeases(IUiThemeAssetSource<TFont, TSprite, TPrefab, TMesh> source, string path)
            {
                Source = source;
                Path = path;
            }
        }

        /// <summary>
        /// Hands out a prefab and keeps its source open until disposed; the counter reference is
        /// fixed at rental, so later reloads do not affect which source it releases.
        /// </summary>
        internal sealed class PrefabLease : IDisposable
        {
            private readonly UiThemeAssetCatalog<TFont, TSprite, TPrefab, TMesh> _owner;
            private readonly SourceLeases _leases;
            private bool _disposed;

            internal PrefabLease(UiThemeAssetCatalog<TFont, TSprite, TPrefab, TMesh> owner, SourceLeases leases, TPrefab prefab)
            {
                _owner = owner;
                _leases = leases;
                Prefab = prefab;
            }

            internal TPrefab Prefab { get; }

            public void Dispose()
            {
                // Repeat disposals return here, so each lease decrements the count exactly once.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _owner.ReleaseLease(_leases);
            }
        }
    }
}
