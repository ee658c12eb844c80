/*
 * Entry point of a BepInEx plugin. Awake migrates old config, binds every setting and registers
 * the theme packages and a settings capability. It then creates a persistent host object, applies
 * Harmony patches and initialises the HUD modules, registering many teardowns with the module tick
 * registry along the way. The host component ticks that registry each LateUpdate and owns the one
 * shared teardown: it runs the registered teardowns, unloads bundles and removes this plugin's
 * patches. Either component's OnDestroy can reach SYVADEXHost.TearDown, and a static flag makes
 * every later call return at once.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// The plugin entry point. Awake binds settings, registers themes and applies patches. Shutdown
/// always goes through SYVADEXHost.TearDown, which runs at most once.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.zenririx.core", "1.0.15")]
[BepInDependency("io.daxcess.lcvr", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class UiPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is the Harmony id and the owner passed to every tick and teardown registration and to
    /// RunTeardown.
    /// </summary>
    public const string Guid = "com.zenririx.ui";
    public const string Name = "SYVADEX";
    public const string Version = "1.0.3";

    // GameObject holding the coroutine host.
    internal const string HostObjectName = "SYVADEX_Host";

    internal static UiPlugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Points at the host component, which lives on the persistent host object rather than on the
    /// plugin's own GameObject.
    /// </summary>
    internal static MonoBehaviour CoroutineHost { get; private set; }

    private Harmony _harmony;
    private SYVADEXHost _host;
    private NativeSettingsRegistry _settingsRegistry;
    /// <summary>
    /// Set by OnApplicationQuit so OnDestroy can tell a quit from a mid-session destroy.
    /// </summary>
    private bool _applicationQuitting;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // The theme settings moved into this plugin's own file. The retired section's persisted keys
        // are copied over before anything binds.
        MigrateLegacyUiThemeSection();
        HudThemeConfigMigration.MigrateSafely(Config, Logger);
        StationHudConfigMigration.MigrateSafely(Config, Logger);
        UiConfigSectionMigration.MigrateSafely(Config, Logger);
        HudRetiredKeyMigration.MigrateSafely(Config, Logger);

        SYVADEX.Themes.Immersive.ImmersiveFrame.Install();

        UiTheme.BindConfig(Config);
        SYVADEX.Themes.Immersive.ImmersiveFrameSettings.BindConfig(Config);
        HudDropoutSettings.BindConfig(Config);
        HudScaleSettings.BindConfig(Config);
        HudOpacitySettings.BindConfig(Config);
        PlayerHudSettings.BindConfig(Config);
        ClockVisibilitySettings.BindConfig(Config);
        ClockFormatSettings.BindConfig(Config);
        ControlTipsVisibility.BindConfig(Config);
        VanillaTooltipSettings.BindConfig(Config);
        HudFeedbackSettings.BindConfig(Config);
        ReticleSettings.BindConfig(Config);
        HudIdleFadeSettings.BindConfig(Config);
        UiCoverageSettings.BindConfig(Config);
        HudVisibilitySettings.BindConfig(Config);

        // Each hide signal is driven from its setting right away, so a config already true at launch
        // holds the HUD from the first frame; each watcher unsubscribes at teardown.
        PublishHudHideSignal(HudVisibilitySettings.HideHudAtStations, "StationHudHideSignal",
            ZENRIRIXCore.Modules.Hud.StationHudHideSignal.Set, ZENRIRIXCore.Modules.Hud.StationHudHideSignal.Reset);
        PublishHudHideSignal(HudVisibilitySettings.HideHudDuringTransitAndReport, "TransitAndReportHudHideSignal",
            ZENRIRIXCore.Modules.Hud.TransitAndReportHudHideSignal.Set, ZENRIRIXCore.Modules.Hud.TransitAndReportHudHideSignal.Reset);

        VisorSettings.BindConfig(Config);
        VisorRainSettings.BindConfig(Config);
        VisorFogSettings.BindConfig(Config);
        VisorBloodSettings.BindConfig(Config);
        VisorBloodSplashSettings.BindConfig(Config);
        HelmetSettings.BindConfig(Config);
        VisorPostFxSettings.BindConfig(Config);
        HelmetRig.BindConfig(Config);
        DangerHudSettings.BindConfig(Config);
        ScanSettings.BindConfig(Config);
        // Asset bundles load only after every setting is bound.
        UiThemeBundle.Load(Logger);
        VisorAssets.Load(Logger);

        // The native settings registry, published as a capability for other mods.
        _settingsRegistry = new NativeSettingsRegistry(warning => { Logger.LogWarning(warning); });
        NativeHudSettingsBuiltins.Register(_settingsRegistry);
        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 450, "NativeHudSettings",
            () =>
            {
                ZENRIRIXCore.Modules.ModuleCapabilityRegistry.Unregister("zenririx.ui.hud-settings", _settingsRegistry);
                NativeHudColorSettings.Shutdown();
                _settingsRegistry.Shutdown();
            });
        NativeHudColorSettings.Initialize(_settingsRegistry);
        ZENRIRIXCore.Modules.ModuleCapabilityRegistry.Register("zenririx.ui.hud-settings", _settingsRegistry);

        // The two theme packages, registered after the theme bindings.
        var hairline = new SYVADEX.Themes.Hairline.HairlineThemePackage();
        // Register returns false when the package is not accepted; only an accepted package gets
        // an unregistering teardown.
        if (ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Register(hairline))
        {
            ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 400, "HairlineThemePackage",
                () => ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Unregister(hairline));
        }

        var immersive = new SYVADEX.Themes.Immersive.ImmersiveThemePackage(
            SYVADEX.Themes.Shared.ThemeBundlePrefabAssets.Instance,
            SYVADEX.Themes.Immersive.ImmersiveSurfaces.Live);
        if (ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Register(immersive))
        {
            ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 400, "ImmersiveThemePackage",
                () => ZENRIRIXCompany.Experience.UITheme.HudThemePackages.Unregister(immersive));
        }
        HudThemeFallbackNotice.Install(Logger);

        // HideAndDontSave keeps the host out of the hierarchy view and saved scenes, and
        // DontDestroyOnLoad keeps it across scene loads. The host therefore can outlive the
        // plugin's own GameObject.
        var hostObject = new GameObject(HostObjectName)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        DontDestroyOnLoad(hostObject);
        _host = hostObject.AddComponent<SYVADEXHost>();
        CoroutineHost = _host;

        // The reload teardown is registered only when StartIfPilot reports that it started.
        if (PilotConfigReload.StartIfPilot(_host, Config, Logger))
        {
            ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 300, "PilotConfigReload",
                PilotConfigReload.Stop);
        }

        // A single Harmony instance carries every patch, so teardown removes them together with
        // UnpatchSelf.
        _harmony = new Harmony(Guid);

        ScanRenderer.Install(_harmony);
        // Unlike PatchOptional, these calls are unguarded. An exception here ends Awake and leaves
        // the later patches, initialisations and the host's activation undone.
        _harmony.PatchAll(typeof(VanillaUiThemeHudStartPatch));
        _harmony.PatchAll(typeof(NativePlayerHudStartPatch));

        // A patch on a missing method throws; these are optional and only log a warning.
        PatchOptional(typeof(VitalsHealthCuePatch));
        PatchOptional(typeof(VitalsGetItemCuePatch));

        _harmony.PatchAll(typeof(VanillaUiThemePerformanceReportPatch));
        _harmony.PatchAll(typeof(NativeHudColorQuickMenuPatch));
        _harmony.PatchAll(typeof(NativeHudColorMainMenuPatch));
        _harmony.PatchAll(typeof(NativeHudColorSavePatch));
        _harmony.PatchAll(typeof(NativeHudColorDiscardPatch));
        _harmony.PatchAll(typeof(NativeHudColorResetPatch));
        NativeHudColorSettings.InstallMarkHook(_harmony);
        NotificationRenderer.Install(_harmony);

        _harmony.PatchAll(typeof(GameplayUiSessionPatches));
        _harmony.PatchAll(typeof(GameplayUiPauseOpenPatch));
        _harmony.PatchAll(typeof(GameplayUiPauseClosePatch));
        _harmony.PatchAll(typeof(ZenririxPromptStartPatch));
        _harmony.PatchAll(typeof(ZenririxPromptSinglePatch));
        _harmony.PatchAll(typeof(ZenririxPromptMultiplePatch));
        _harmony.PatchAll(typeof(ZenririxPromptCursorPatch));
        _harmony.PatchAll(typeof(ZenririxPromptTickPatch));
        _harmony.PatchAll(typeof(CombatReticlePlayerPatch));
        _harmony.PatchAll(typeof(CompassCoverageHudStartPatch));
        _harmony.PatchAll(typeof(ClockRendererHudStartPatch));
        _harmony.PatchAll(typeof(ClockRendererSetClockPatch));
        _harmony.PatchAll(typeof(ClockRendererSetClockVisiblePatch));

        // Each is an independent bind, so one missing game revision costs only its own chain.
        PatchOptional(typeof(ClockQuotaVisibleWriterPatch),
            ClockQuotaVisibleWriterPatch.NotInstalled);

        PatchOptional(typeof(VanillaHudElementAlphaWriterPatch),
            VanillaHudElementAlphaWriterPatch.NotInstalled);

        _harmony.PatchAll(typeof(ChatCoverageHudStartPatch));
        _harmony.PatchAll(typeof(StatusTextCoverageHudStartPatch));
        HotbarRenderer.Install(_harmony);

        PickupRowsHud.Install(_harmony);
        DeskSaleSurfaces.Install(_harmony);
        RoundEndThemePatches.Install(_harmony);
        _harmony.PatchAll(typeof(HudFeedbackPatches));

        WeightUnitReadout.Install(_harmony);

        GameplayUiVisibility.Initialize();
        GameplayHudMotion.Initialize();
        VanillaUiThemePolish.Initialize();
        CompassCoverage.Initialize();
        ClockRenderer.Initialize();
        ChatCoverage.Initialize();
        StatusTextCoverage.Initialize();

        ModCompatArbitration.Initialize();
        NativePlayerHudController.Initialize();

        HudHideHolds.Install(_harmony);

        VisorDriver.Install(_harmony);
        DangerFeedbackDriver.Install(_harmony);

        VisorFogStage.Install(_harmony);

        VisorPostFxHost.Install(_harmony);
        HelmetAudio.Install(_harmony);
        HudThemeAudio.Install();
        HelmetRig.Install(_harmony);
        LoadingScreenHud.Install();

        DeathScreenHud.Install(_harmony);
        HairlineBootLineHud.Install(_harmony);
        SYVADEX.Themes.Immersive.ImmersiveBootHud.Install(_harmony);

        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTick(Guid, 400, "GameplayUiVisibility",
            () => GameplayUiVisibility.PublishCurrentState(false));
        HudIdleFade.Install(_harmony);
        HudScale.Install();

        // Opacity last among the HUD decorators.
        HudOpacity.Install();

        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 400, "VanillaUiThemePolish",
            VanillaUiThemePolish.Shutdown);

        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 450, "GameplayHudSurfaces",
            ShutdownGameplayPresentationSurfaces);

        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 500, "GameplayHudMotion",
            GameplayHudMotion.Shutdown);

        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 600, "GameplayUiVisibility",
            GameplayUiVisibility.Shutdown);

        // Activation comes last. Until then the host's LateUpdate ticks nothing and its OnDestroy
        // tears nothing down, and the plugin's OnDestroy treats the host as unusable.
        _host.Activate(_harmony, Logger);
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    // Applies a patch whose target may be missing in some game revisions. A failure runs the optional
    // callback and logs a warning instead of aborting the plugin's load.
    private void PatchOptional(System.Type patch, Action failed = null)
    {
        try
        {
            _harmony.PatchAll(patch);
        }
        catch (Exception ex)
        {
            // The caller's callback runs before the warning; with no callback, only the warning is
            // logged.
            failed?.Invoke();
            Logger.LogWarning(
                $"{Name}: {patch.Name} was not applied ({ex.GetType().Name}: {ex.Message}); its theme prefab binding runs degraded.");
        }
    }

    private void OnApplicationQuit() => _applicationQuitting = true;

    private void OnDestroy()
    {
        // Teardown has already run from either component, so there is nothing left to do.
        if (SYVADEXHost.HasTornDown)
        {
            return;
        }

        // A live, activated host still ticks the registry and will tear down from its own
        // OnDestroy.
        if (_host != null && _host.IsActivated)
        {
            if (_applicationQuitting)
            {
                // Not a fault: the host owns the shutdown on its own quit path.
                Logger.LogDebug(
                    $"[SYVADEX] Plugin component destroyed during application quit; '{HostObjectName}' is still alive and owns the shutdown.");
                return;
            }

            // The host outlives this component, so nothing is torn down here.
            Logger.LogWarning(
                $"[SYVADEX] The plugin component's GameObject was destroyed mid-session " +
                $"(frame={Time.frameCount}; BepInEx [Chainloader] HideManagerGameObject is " +
                $"false, so BepInEx_Manager is destroyable by any mod's Find-based cleanup). " +
                $"'{HostObjectName}' is alive, so nothing was torn down: the tick registrations " +
                $"and every Harmony patch this plugin applied remain ACTIVE and the HUD continues normally.");
            return;
        }

        // Reached when the host is gone or was never activated, as when Awake stopped early. If
        // Awake stopped before creating Harmony, _harmony is null and TearDown skips unpatching.
        SYVADEXHost.TearDown(_harmony, Logger);
    }

    // Pushes a config entry's value into a hide signal now and on every change. A missing entry is
    // a no-op. The watcher unsubscribes at teardown, then the signal is reset.
    private static void PublishHudHideSignal(ConfigEntry<bool> entry, string label,
        Action<bool> set, Action reset)
    {
        if (entry == null)
        {
            return;
        }

        // The handler is kept in a local so the teardown can unsubscribe the same delegate
        // instance.
        EventHandler changed = (_, _) => set(entry.Value);
        // The teardown unsubscribes before resetting, so a late setting change cannot set the
        // signal again after the reset.
        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RegisterTeardown(Guid, 600, label, () =>
        {
            entry.SettingChanged -= changed;
            reset();
        });
        entry.SettingChanged += changed;
        set(entry.Value);
    }

    /// <summary>
    /// Runs as a single teardown step, shutting the gameplay HUD surfaces and their providers down
    /// in this fixed order, then landing the HUD host's transition.
    /// </summary>
    private static void ShutdownGameplayPresentationSurfaces()
    {
        NotificationRenderer.Teardown();
        ModCompatArbitration.Shutdown();
        ScanRenderer.Shutdown();
        NativePlayerHudController.Shutdown();
        ZenririxPromptOverlay.Shutdown();
        ContractHudLayoutBridge.Reset();

        DirectionalDamageHud.DestroyInstance();
        PlayerDangerHud.DestroyInstance();

        CombatReticlePlayerPatch.Reset();
        CombatReticleProvider.Reset();
        HotbarAmmoProvider.Reset();
        CompassCoverage.Shutdown();
        ClockRenderer.Shutdown();
        ChatCoverage.Shutdown();
        StatusTextCoverage.Shutdown();

        HotbarRenderer.Teardown();
        HudFeedback.Shutdown();
        DeskSaleSurfaces.Teardown();
        PickupRowsHud.Teardown();

        RoundEndThemePatches.Teardown();
        GameplayHudHost.LandTransition();
    }

    // Older settings lived under "06 - UI Theme" in com.zenririx.company.cfg. That section is copied
    // verbatim into this plugin's file, only while this plugin's own file holds no theme block.
    private void MigrateLegacyUiThemeSection()
    {
        try
        {
            // The legacy file is looked for in the same directory as this plugin's own config
            // file.
            var ours = Config.ConfigFilePath;
            var legacy = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(ours) ?? string.Empty,
                "com.zenririx.company.cfg");
            if (!System.IO.File.Exists(legacy))
            {
                return;
            }

            // Skipped when this plugin's file already holds a theme block, as judged by
            // HoldsUiThemeBlock.
            if (System.IO.File.Exists(ours) &&
                UiConfigSectionMigration.HoldsUiThemeBlock(System.IO.File.ReadAllText(ours)))
            {
                return;
            }

            var copied = new System.Text.StringBuilder();
            var inSection = false;
            foreach (var line in System.IO.File.ReadAllLines(legacy))
            {
                var trimmed = line.Trim();
                // Every header switches inSection, so copying stops at the next header. Example:
                // sections 05, 06 - UI Theme and 07, each with one key, copy only the 06 header
                // line and its key.
                if (trimmed.StartsWith("[", StringComparison.Ordinal))
                {
                    inSection = string.Equals(trimmed, "[06 - UI Theme]", StringComparison.Ordinal);
                }

                if (inSection)
                {
                    // Lines are copied untrimmed, header included.
                    copied.AppendLine(line);
                }
            }

            if (copied.Length == 0)
            {
                return;
            }

            // A leading newline starts the block on a fresh line, and Reload lets the in-memory
            // config see the copied keys before anything binds.
            System.IO.File.AppendAllText(ours, Environment.NewLine + copied);
            Config.Reload();
            Logger.LogInfo("Migrated the \"06 - UI Theme\" section from com.zenririx.company.cfg.");
        }
        catch (Exception ex)
        {
            // Any failure here is only logged, and Awake carries on with the file as it stands.
            Logger.LogWarning($"Could not migrate legacy UI theme config: {ex.Message}");
        }
    }
}

// Drives the plugin's tick registry each frame and owns its teardown; idle until activated.
internal sealed class SYVADEXHost : MonoBehaviour
{
    /// <summary>
    /// Static, so the guard holds for the whole process whichever component starts the teardown.
    /// </summary>
    internal static bool HasTornDown { get; private set; }

    private Harmony _harmony;
    private ManualLogSource _log;
    private bool _activated;
    private bool _applicationQuitting;

    internal bool IsActivated => _activated;

    /// <summary>
    /// The stored Harmony instance and log are what OnDestroy later hands to TearDown.
    /// </summary>
    internal void Activate(Harmony harmony, ManualLogSource log)
    {
        _harmony = harmony;
        _log = log;
        _activated = true;
    }

    private void LateUpdate()
    {
        if (!_activated)
        {
            return;
        }

        // LateUpdate runs after every Update in the frame, and the frame count is passed through
        // to the registry.
        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.Tick(Time.frameCount);
    }

    private void OnApplicationQuit() => _applicationQuitting = true;

    private void OnDestroy()
    {
        // A host destroyed before activation tears nothing down; the plugin's OnDestroy does it
        // instead.
        if (!_activated)
        {
            return;
        }

        // Outside a quit the destroy is unexpected and logged as an error, but teardown still
        // follows.
        if (!_applicationQuitting)
        {
            _log?.LogError(
                $"[SYVADEX] Host destroyed outside application shutdown " +
                $"(frame={Time.frameCount}, host='{(gameObject != null ? gameObject.name : "<null>")}', " +
                $"scene='{(gameObject != null ? gameObject.scene.name : "<null>")}'). " +
                "The vitals driver, prompt overlay, danger feedback, reticle and every Harmony " +
                "patch this plugin applied are going down with it.");
        }

        TearDown(_harmony, _log);
    }

    internal static void TearDown(Harmony harmony, ManualLogSource log)
    {
        if (HasTornDown)
        {
            return;
        }

        // Set before any work, so a re-entrant or later call returns even if a step below throws.
        HasTornDown = true;
        ZENRIRIXCore.Lifecycle.ModuleTickRegistry.RunTeardown(new[] { UiPlugin.Guid });

        // After every registered teardown and before the patches are removed.
        ZENRIRIXCompany.Experience.Fonts.VanillaFonts.ReleaseAllUnderlaid();

        UiThemeBundle.Unload();
        VisorAssets.Unload();

        // Every patch goes through this instance, so without it there is nothing to unpatch.
        if (harmony == null)
        {
            return;
        }

        try
        {
            harmony.UnpatchSelf();
        }
        catch (Exception ex)
        {
            log?.LogWarning(
                $"SYVADEX shutdown warning: UnpatchSelf failed for Harmony id '{harmony.Id}': {ex.Message}");
        }
    }
}
