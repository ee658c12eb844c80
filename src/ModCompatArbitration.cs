/*
 * Detects which other BepInEx plugins are loaded so that parts of this HUD can yield to them.
 * Initialize installs callbacks into HudSurfaceOwnership, the oxygen and insanity meter readers,
 * HudKnownOwnerRegistration, ClockOwnership and GameplayUiVisibility, and those components call
 * back into the private probes here. Presence is found by scanning Chainloader plugin GUIDs,
 * loaded assembly names or type names, and several answers are cached in static fields after their
 * first lookup. Initialize and Shutdown are each guarded by _initialized, so repeated calls do
 * nothing, and Shutdown detaches only the hooks that still point at this class.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class ModCompatArbitration
    {
        private const string LethalHudGuid = "LethalHUD";
        private const string LethalHudAssembly = "LethalHUD";
        /// <summary>
        /// Indexes passed to IsOwnerLoaded and AnnounceOnce are positions in this shared rule
        /// array, and _elementLogged is sized to match it.
        /// </summary>
        private static readonly HudKnownOwnerRegistration.YieldRule[] YieldTable
            = HudKnownOwnerRegistration.Rules;
        private static bool _initialized;
        private static bool _lethalHudResolved;
        private static bool _lethalHudPresent;
        private static bool[] _elementLogged;
        private static bool _generalImprovementsClockResolved;
        private static bool _generalImprovementsPresent;
        private static bool _generalImprovementsClockAdvised;
        private static ConfigEntry<bool> _generalImprovementsAlwaysShowClock;
        private static ConfigEntry<bool> _generalImprovementsTwentyFourHourClock;
        private const string TooManyEmotesToken = "TooManyEmotes";
        private const string EmoteMenuTypeName = "TooManyEmotes.UI.EmoteMenu";
        private const string EmoteMenuOpenMember = "isMenuOpen";
        private static bool _tooManyEmotesResolved;
        private static bool _tooManyEmotesPresent;
        private static bool _emoteMenuResolved;
        private static bool _emoteMenuUnavailableLogged;
        private static PropertyInfo _emoteMenuOpenProperty;
        private static FieldInfo _emoteMenuOpenField;
        /// <summary>
        /// Held in a field so that the same delegate is both installed in Initialize and compared
        /// against the installed probe in Shutdown.
        /// </summary>
        private static readonly System.Func<string, bool> StockPartProbe = IsOwnerPresent;
        /// <summary>
        /// Minus one means no miss is recorded. Otherwise it holds the Chainloader plugin count at
        /// which the Oxygen GUID lookup last failed.
        /// </summary>
        private static int _oxygenMissedAtCount = -1;

        internal static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            // Gives one flag per rule, so AnnounceOnce logs each rule at most once between
            // Initialize and Shutdown. Shutdown sets it to null, which turns AnnounceOnce into a
            // no-op.
            _elementLogged = new bool[YieldTable.Length];
            HudSurfaceOwnership.ModeProvider = UiCoverageSettings.SurfaceMode;
            // A reader is created only when no shared instance exists, so an instance installed
            // earlier is kept.
            if (OxygenMeterReader.Shared == null)
                OxygenMeterReader.Shared = new OxygenMeterReader(
                    IsOxygenInstanceReady,
                    FindLoadedType,
                    OxygenVersion,
                    WarnMeterReader);
            if (InsanityMeterReader.Shared == null)
                InsanityMeterReader.Shared = new InsanityMeterReader(
                    IsInsanityDisplayLoaded,
                    FindLoadedType,
                    WarnMeterReader);
            HudKnownOwnerRegistration.RegisterKnownOwners(IsOwnerLoaded, AnnounceOnce);
            ClockOwnership.RegisterKnownOwners(IsGeneralImprovementsClockOwner);
            HudKnownOwnerRegistration.InstallStockPartProbe(StockPartProbe);
            GameplayUiVisibility.ExternalModalActiveProbe = IsExternalModalActive;
        }

        internal static void Shutdown()
        {
            if (!_initialized) return;
            _initialized = false;
            // Unsubscribes the GeneralImprovements SettingChanged handlers and clears the clock
            // cache, so the next Initialize reads that plugin's config again.
            ResetGeneralImprovementsClock();
            // Each hook is cleared only while it still holds this class's callback, so a hook
            // replaced by another component after Initialize is left in place.
            if (HudSurfaceOwnership.ModeProvider == UiCoverageSettings.SurfaceMode)
                HudSurfaceOwnership.ModeProvider = null;
            if (GameplayUiVisibility.ExternalModalActiveProbe == IsExternalModalActive)
                GameplayUiVisibility.ExternalModalActiveProbe = null;
            if (HudKnownOwnerRegistration.StockPartProbe == StockPartProbe)
                HudKnownOwnerRegistration.InstallStockPartProbe(null);
            _elementLogged = null;
        }

        private static bool IsOwnerLoaded(int index)
        {
            // An out-of-range index, or any call after Shutdown, reports the owner as absent.
            if (!_initialized || index < 0 || index >= YieldTable.Length) return false;
            return IsOwnerPresent(YieldTable[index].Owner);
        }

        private static bool IsOwnerPresent(string owner)
        {
            // LethalHUD gets the broader cached multi-probe check. Every other owner must match a
            // plugin GUID exactly, ignoring case, and that scan runs again on each call.
            return owner == LethalHudGuid ? IsLethalHudPresent() : HasPluginGuid(owner, exact: true);
        }

        private static void AnnounceOnce(int index)
        {
            var logged = _elementLogged;
            // The uint casts fold a negative index into the upper-bound check. For example, -1
            // becomes 4294967295, which is never below the array length.
            if (logged == null || (uint)index >= (uint)logged.Length || logged[index]) return;
            logged[index] = true;
            var rule = YieldTable[index];
            // The override hint is appended only when the rule carries a ConfigKey.
            UiPlugin.Log?.LogInfo(
                $"UI coverage '{rule.Surface}' yields to {rule.Owner} (mode Auto)."
                + (rule.ConfigKey == null ? string.Empty
                   : $" Set '{rule.ConfigKey} = On' in com.zenririx.ui.cfg to override."));
        }

        // OxygenMeterReader's resolver callback. The plugin-presence check is a pure
        // BepInEx index probe; a miss is remembered until the plugin count changes.
        private static bool IsOxygenInstanceReady()
        {
            try
            {
                int pluginCount = Chainloader.PluginInfos.Count;
                // For example, if the lookup failed while 12 plugins were loaded, later calls
                // return false at once for as long as the count stays 12. A 13th plugin triggers a
                // new scan.
                if (pluginCount == _oxygenMissedAtCount) return false;
                var info = FindPluginInfo("consequential.Oxygen");
                if (info == null)
                {
                    _oxygenMissedAtCount = pluginCount;
                    return false;
                }
                // A plugin that is found but has no Instance yet returns false without recording a
                // miss, so it is checked again on the next call.
                return info.Instance != null;
            }
            catch
            {
                return false;
            }
        }

        private static string OxygenVersion()
            => FindPluginInfo("consequential.Oxygen")?.Metadata?.Version?.ToString();

        private static bool IsInsanityDisplayLoaded()
            => HasPluginGuid("InsanityDisplay.Confusified.com.GitHub", exact: true);

        private static void WarnMeterReader(string message)
            => UiPlugin.Log?.LogWarning(message);

        /// <summary>
        /// A linear case-insensitive scan rather than a dictionary lookup, so a GUID that differs
        /// only in letter case still matches. The first matching key wins.
        /// </summary>
        private static PluginInfo FindPluginInfo(string guid)
        {
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Key != null && string.Equals(kv.Key, guid, System.StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        private static System.Type FindLoadedType(string fullName)
        {
            // Returns the first assembly in the AppDomain that resolves the full type name. An
            // exception from one assembly is swallowed, so the search continues with the rest.
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = asm.GetType(fullName, throwOnError: false);
                    if (type != null) return type;
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool IsLethalHudPresent()
        {
            // Resolved once and cached, and Shutdown does not clear this cache.
            if (_lethalHudResolved) return _lethalHudPresent;
            _lethalHudResolved = true;
            // Any one of the four probes is enough, and they short-circuit in the order written.
            _lethalHudPresent = HasPluginGuid(LethalHudGuid, exact: true)
                                || HasLoadedAssembly(LethalHudAssembly)
                                || HasType("LethalHUD.Plugins")
                                || HasType("LethalHUD.Plugin");
            return _lethalHudPresent;
        }

        private static bool IsGeneralImprovementsClockOwner()
        {
            // After Shutdown this returns false without touching the GeneralImprovements config.
            if (!_initialized) return false;
            ResolveGeneralImprovementsClock();
            // A missing config entry counts as false for that option.
            bool owns = ClockOwnership.GeneralImprovementsActive(
                _generalImprovementsPresent,
                _generalImprovementsAlwaysShowClock?.Value ?? false,
                _generalImprovementsTwentyFourHourClock?.Value ?? false);
            // The advice is logged once per resolve cycle, because ResetGeneralImprovementsClock
            // clears the flag.
            if (owns && !_generalImprovementsClockAdvised)
            {
                _generalImprovementsClockAdvised = true;
                UiPlugin.Log?.LogInfo(
                    "UI coverage 'Clock' yields to ShaosilGaming.GeneralImprovements"
                    + " (clock option enabled, mode Auto)."
                    + " Set 'Status Text Coverage = On' in com.zenririx.ui.cfg to override.");
            }
            return owns;
        }

        private static void ResolveGeneralImprovementsClock()
        {
            if (_generalImprovementsClockResolved) return;
            // The flag is set before the lookup, so a missing plugin or a null Instance is not
            // retried until a reset. This lookup uses the dictionary's own TryGetValue rather than
            // the case-insensitive scan.
            _generalImprovementsClockResolved = true;
            if (!Chainloader.PluginInfos.TryGetValue(
                    "ShaosilGaming.GeneralImprovements", out var info)
                || info.Instance == null) return;
            var config = info.Instance.Config;
            config.TryGetEntry(
                "UI", "AlwaysShowClock", out _generalImprovementsAlwaysShowClock);
            config.TryGetEntry(
                "UI", "TwentyFourHourClock", out _generalImprovementsTwentyFourHourClock);
            // Marked present as soon as an Instance exists, even if neither config entry was
            // found.
            _generalImprovementsPresent = true;
            // A change to either clock option re-runs HudSurfaceOwnership.Resolve, but only while
            // this class is initialized.
            if (_generalImprovementsAlwaysShowClock != null)
                _generalImprovementsAlwaysShowClock.SettingChanged
                    += OnGeneralImprovementsClockSettingChanged;
            if (_generalImprovementsTwentyFourHourClock != null)
                _generalImprovementsTwentyFourHourClock.SettingChanged
                    += OnGeneralImprovementsClockSettingChanged;
        }

        private static void OnGeneralImprovementsClockSettingChanged(
            object sender, System.EventArgs args)
        {
            if (_initialized) HudSurfaceOwnership.Resolve();
        }

        private static void ResetGeneralImprovementsClock()
        {
            if (_generalImprovementsAlwaysShowClock != null)
                _generalImprovementsAlwaysShowClock.SettingChanged
                    -= OnGeneralImprovementsClockSettingChanged;
            if (_generalImprovementsTwentyFourHourClock != null)
                _generalImprovementsTwentyFourHourClock.SettingChanged
                    -= OnGeneralImprovementsClockSettingChanged;
            _generalImprovementsAlwaysShowClock = null;
            _generalImprovementsTwentyFourHourClock = null;
            _generalImprovementsClockResolved = false;
            _generalImprovementsPresent = false;
            _generalImprovementsClockAdvised = false;
        }

        // While the TooManyEmotes emote menu is open the HUD overlays are hidden
        // through the external modal probe. The open flag is only read; its
        // property or field is resolved once by reflection.
        private static bool IsExternalModalActive()
        {
            // The TooManyEmotes presence answer is cached after the first call.
            if (!IsTooManyEmotesPresent()) return false;
            try
            {
                if (!_emoteMenuResolved)
                {
                    // Resolution is tried only once, and a failure is remembered. The property is
                    // preferred, and the field is looked up only when no property exists.
                    _emoteMenuResolved = true;
                    var type = AccessTools.TypeByName(EmoteMenuTypeName);
                    if (type != null)
                    {
                        _emoteMenuOpenProperty = AccessTools.Property(type, EmoteMenuOpenMember);
                        if (_emoteMenuOpenProperty == null)
                            _emoteMenuOpenField = AccessTools.Field(
                                type, EmoteMenuOpenMember);
                    }
                    if (_emoteMenuOpenProperty == null && _emoteMenuOpenField == null
                        && !_emoteMenuUnavailableLogged)
                    {
                        _emoteMenuUnavailableLogged = true;
                        UiPlugin.Log?.LogDebug(
                            $"TooManyEmotes is loaded but '{EmoteMenuTypeName}.{EmoteMenuOpenMember}' could not be resolved; the emote menu will not auto-hide the ZENRIRIX HUD.");
                    }
                }
                // GetValue(null) reads a static member. A null or non-bool value falls through,
                // and the method returns false.
                if (_emoteMenuOpenProperty != null
                    && _emoteMenuOpenProperty.GetValue(null) is bool openP)
                    return openP;
                if (_emoteMenuOpenField != null
                    && _emoteMenuOpenField.GetValue(null) is bool openF)
                    return openF;
            }
            catch
            {
            }
            return false;
        }

        private static bool IsTooManyEmotesPresent()
        {
            if (_tooManyEmotesResolved) return _tooManyEmotesPresent;
            _tooManyEmotesResolved = true;
            // Matches any plugin GUID that contains the token as a substring, or an assembly whose
            // name equals the token.
            _tooManyEmotesPresent = HasPluginGuid(TooManyEmotesToken, exact: false)
                                    || HasLoadedAssembly(TooManyEmotesToken);
            return _tooManyEmotesPresent;
        }

        /// <summary>
        /// BepInEx presence probe by plugin GUID, enumerating the plugin keys with an
        /// ordinal case-insensitive comparison. With exact false the GUID is a
        /// substring match.
        /// </summary>
        private static bool HasPluginGuid(string guid, bool exact)
        {
            try
            {
                foreach (var key in Chainloader.PluginInfos.Keys)
                {
                    if (key == null) continue;
                    // For example, with exact false the token "TooManyEmotes" matches a key such
                    // as "x.toomanyemotes.y", because IndexOf also ignores case.
                    if (exact ? string.Equals(key, guid, System.StringComparison.OrdinalIgnoreCase)
                        : key.IndexOf(guid, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
                // An exception while enumerating the plugin table reports the plugin as absent.
                return false;
            }
            return false;
        }

        private static bool HasLoadedAssembly(string name)
        {
            try
            {
                // Compares only the simple assembly name, ignoring case. An exception during
                // enumeration reports the assembly as absent.
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(asm.GetName().Name, name, System.StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch
            {
                return false;
            }
            return false;
        }

        private static bool HasType(string typeName)
        {
            try
            {
                // Uses HarmonyLib's search by type name. Any exception counts as the type not
                // being present.
                return AccessTools.TypeByName(typeName) != null;
            }
            catch
            {
                return false;
            }
        }

    }
}
