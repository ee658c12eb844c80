/*
 * Integration tests for the visor post-effect stages, the helmet rig, the settings registry and
 * pause-menu page, coexistence with other plug-ins, and teardown. In-process tests act on the
 * shared fixture's live player and HUD: they toggle config entries, advance the engine loop, and
 * read state, scene objects or captured log text. Each test restores what it changed in a finally
 * block, often through Heal. Tests that need another start-up, extra plug-ins or a pilot build run
 * the host as a separate process through RunHost, feed it a command script and match its printed
 * output. The stage-chain test hooks every IVisorStage Render with Harmony to record which render
 * targets each stage reads and writes.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using SYVADEX;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    /// <summary>Jobs 51–64: the visor stages, the helmet, settings, compatibility, resets and teardown.</summary>
    [Collection("Plugin")]
    public class JobsVisorSettingsTests
    {
        readonly PluginFixture _plugin;

        public JobsVisorSettingsTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// Resolved on every access, so it always points at the current local player controller.
        /// </summary>
        static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

        [Fact]
        public void TheVisorPassRunsOnTheGameplayCameraAndShowVisorOffHidesTheVisor()
        {
            // Three frames let the visor volume install before it is looked up.
            EngineLoop.RunFrames(3);
            // FindObjectsOfTypeAll also sees inactive objects, and Single requires exactly one
            // volume with this name.
            CustomPassVolume volume = Resources.FindObjectsOfTypeAll<CustomPassVolume>().Single(v => v.gameObject.name == "SYVADEX_VisorPostFxVolume");
            // The pass must target the player's gameplay camera itself, not a copy.
            Assert.Same(Player.gameplayCamera, volume.targetCamera);
            // The volume, the host's pass flag and at least one active stage must all be on by
            // default.
            Assert.True(volume.enabled && VisorPostFxHost.PassEnabled && VisorPostFxHost.ActiveCount > 0);

            // The true argument lets the helmet renderer be found even while inactive.
            Renderer helmet = Player.localVisor.GetComponentInChildren<Renderer>(true);
            var show = _plugin.Plugin.Config["Visor FX", "Show Visor"];
            try
            {
                // Turning Show Visor off must hide the helmet mesh and disable the post pass; the
                // two frames let the setting apply.
                show.SetSerializedValue("false");
                EngineLoop.RunFrames(2);
                Assert.True(helmet.forceRenderingOff);
                Assert.False(VisorPostFxHost.PassEnabled);
            }
            finally { show.SetSerializedValue("true"); EngineLoop.RunFrames(2); }
            // Restoring the setting in the finally block must make the helmet render again.
            Assert.False(helmet.forceRenderingOff);
        }

        [Fact]
        public void RainLandsOnTheVisorOutdoorsInRainyWeather()
        {
            // The level and time of day are saved so the finally block can put them back.
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            float time = TimeOfDay.Instance.normalizedTimeOfDay;
            try
            {
                // Rain needs all three conditions: rainy weather, a started day, and a player
                // outside the ship room.
                level.currentWeather = LevelWeatherType.Rainy;
                TimeOfDay.Instance.currentDayTimeStarted = true;
                Player.isInHangarShipRoom = false;
                // Two seconds of captured log, which also serves as the failure message for the
                // wetness check.
                string log = _plugin.LogDuring(() => EngineLoop.RunSeconds(2f));
                Assert.Equal(VisorRainGateReason.Raining, VisorRainGate.Shared.Reason);
                Assert.Contains("rain gate Raining", log);
                // Rain is judged to have landed once the wetness is above zero.
                Assert.True(VisorPostFxHost.RainWetness > 0f, log);
            }
            finally
            {
                // Weather is cleared and one frame runs before the day flag and saved time are put
                // back and the player is returned to the ship room.
                level.currentWeather = LevelWeatherType.None;
                EngineLoop.RunFrames(1);
                TimeOfDay.Instance.currentDayTimeStarted = false;
                TimeOfDay.Instance.normalizedTimeOfDay = time;
                Player.isInHangarShipRoom = true;
                EngineLoop.RunFrames(2);
            }
        }

        [Fact]
        public void ABurstValveNearbyFogsTheVisorAndHidesTheGamesCondensation()
        {
            var fog = _plugin.Plugin.Config["Visor FX", "Visor Fog"];
            // A burst valve placed two metres from the player acts as the nearby hazard.
            var valve = new GameObject("SteamValve").AddComponent<SteamValveHazard>();
            valve.transform.position = Player.transform.position + Vector3.forward * 2f;
            valve.valveHasBurst = true;
            try
            {
                fog.SetSerializedValue("true");
                // The game's own condensation flag is raised so the test can check that the
                // plug-in still keeps that layer invisible.
                _plugin.Hud.increaseHelmetCondensation = true;
                string log = _plugin.LogDuring(() => EngineLoop.RunSeconds(1.5f));
                Assert.Contains("fog stage active=True", log);
                // An alpha of zero on the game's condensation material means the stock fog is
                // hidden while the plug-in's fog stage runs.
                Assert.Equal(0f, _plugin.Hud.helmetCondensationMaterial.color.a);
            }
            finally
            {
                fog.SetSerializedValue("false");
                _plugin.Hud.increaseHelmetCondensation = false;
                // The valve is destroyed, so later tests see no hazard nearby.
                UnityEngine.Object.Destroy(valve.gameObject);
                EngineLoop.RunFrames(2);
            }
        }

        [Fact]
        public void AHitSplatsBloodOnTheVisorThatDriesAway()
        {
            try
            {
                // A 30-point mauling hit must switch the blood stage on within three frames.
                string hit = _plugin.LogDuring(() => { Player.DamagePlayer(30, CauseOfDeath.Mauling); EngineLoop.RunFrames(3); });
                Assert.Contains("Visor blood stage active", hit);
                // Twenty seconds without further hits must be enough for the blood to dry and the
                // stage to report inactive.
                Assert.Contains("Visor blood stage inactive (dry)", _plugin.LogDuring(() => EngineLoop.RunSeconds(20f)));
            }
            finally { Heal(); }
        }

        [Fact]
        public void BloodVfxGoreTwoMetresAheadSplashesTheVisorButFarOrBehindDoesNot()
        {
            // Of the three gore events, exactly one splash line may be printed, and it must be at
            // 2.00 m, so the events at 8 and at -2 must not splash.
            string output = RunHost("frames 5\ngore 0 0 8\ngore 0 0 -2\ngore 0 0 2\nframes 3\nquit\n", args: "--plugin com.zenririx.bloodfx");
            Assert.Contains("distance=2.00m", Assert.Single(output.Split('\n'), l => l.Contains("[VisorBloodSplash] splash")));
        }

        /// <summary>
        /// Shared by the Harmony prefix and the test; holds the names of the source and destination
        /// targets of each Render call, in call order.
        /// </summary>
        static readonly List<(string Source, string Destination)> s_steps = new List<(string, string)>();
        /// <summary>
        /// Harmony binds prefix parameters to the patched method's arguments by name, so every
        /// Render must take parameters named source and destination.
        /// </summary>
        static void RecordStep(UnityEngine.Rendering.RTHandle source, UnityEngine.Rendering.RTHandle destination) => s_steps.Add((source.name, destination.name));

        [Fact]
        public void TheStageChainStartsFromTheFrameCopyAndNoStageReadsWhatItWrites()
        {
            // A unique Harmony id lets UnpatchAll remove only these hooks.
            var harmony = new HarmonyLib.Harmony("tests.visor-chain");
            // Patches every concrete IVisorStage type in the plug-in's assembly; each must expose
            // a public Render method.
            foreach (Type stage in typeof(IVisorStage).Assembly.GetTypes().Where(t => !t.IsInterface && typeof(IVisorStage).IsAssignableFrom(t)))
                harmony.Patch(stage.GetMethod("Render"), prefix: new HarmonyLib.HarmonyMethod(typeof(JobsVisorSettingsTests), nameof(RecordStep)));
            try
            {
                // A hit turns on enough stages to form a chain; two frames let it settle, then the
                // list is cleared so exactly one frame is recorded.
                Player.DamagePlayer(30, CauseOfDeath.Mauling);
                EngineLoop.RunFrames(2);
                s_steps.Clear();
                EngineLoop.RunFrames(1);
                // At least three steps are expected; the joined list serves as the failure
                // message.
                Assert.True(s_steps.Count >= 3, string.Join(", ", s_steps));
                // The chain must start from the frame copy, never read and write the same target
                // within one step, and finish into CameraColor.
                Assert.Equal("_VisorFrame", s_steps[0].Source);
                Assert.All(s_steps, step => Assert.NotEqual(step.Source, step.Destination));
                Assert.Equal("CameraColor", s_steps[^1].Destination);
            }
            finally { harmony.UnpatchAll("tests.visor-chain"); Heal(); }
        }

        /// <summary>Heals the player as the game does, then revives as a round end does, which clears the visor stages.</summary>
        static void Heal()
        {
            // Health is set and pushed to the HUD first, so the health-driven stages see a heal
            // before the revive runs.
            Player.health = 100;
            HUDManager.Instance.UpdateHealthUI(100, false);
            EngineLoop.RunFrames(2);
            StartOfRound.Instance.ReviveDeadPlayers();
            EngineLoop.RunFrames(2);
        }

        [Fact]
        public void HitsCrackTheVisorOverTheGamesCracksAndHealingMendsIt()
        {
            // The game's own crack overlay, which the plug-in is expected to disable while its own
            // cracks show.
            var vanilla = _plugin.Hud.visorCracksObject.GetComponent<UnityEngine.UI.Image>();
            try
            {
                string log = _plugin.LogDuring(() => { Player.DamagePlayer(30, CauseOfDeath.Bludgeoning); EngineLoop.RunFrames(3); });
                // A 30-point hit gives crack level 1, plays the light crack sound and disables the
                // game's overlay.
                Assert.Contains("crack sfx Light played=True", log);
                Assert.Equal(1, VisorCrackStage.Level);
                Assert.False(vanilla.enabled);
                // Healing to full must mend the crack back to level 0 within three seconds and
                // re-enable the game's overlay.
                Player.health = 100;
                HUDManager.Instance.UpdateHealthUI(100, false);
                EngineLoop.RunSeconds(3f);
                Assert.Equal(0, VisorCrackStage.Level);
                Assert.True(vanilla.enabled);
            }
            finally { Heal(); }
        }

        [Fact]
        public void TheCurvedGlassDrawsWithDepthOrGlareAndStopsWithNeither()
        {
            var depth = _plugin.Plugin.Config["Helmet", "Glass Depth"];
            var glare = _plugin.Plugin.Config["Helmet", "Glare"];
            try
            {
                // With depth at zero the glass stage stays active on glare alone; only with both
                // at zero does it report inactive.
                depth.SetSerializedValue("0");
                Assert.DoesNotContain("glass stage active=False", _plugin.LogDuring(() => EngineLoop.RunFrames(2)));
                glare.SetSerializedValue("0");
                Assert.Contains("glass stage active=False", _plugin.LogDuring(() => EngineLoop.RunFrames(2)));
            }
            finally { depth.SetSerializedValue("1"); glare.SetSerializedValue("1"); }
            // The finally block restores both settings without running frames, so the next two
            // frames must log the stage active again at depth 1.00.
            Assert.Contains("glass stage active=True depth=1.00", _plugin.LogDuring(() => EngineLoop.RunFrames(2)));
        }

        [Fact]
        public void ThePilotsDebugViewFollowsItsSettingAndReadsOutOfRangeAsFinal()
        {
            // Runs a pilot host that sets the debug view to RainHeight and then to 9, which is
            // outside the defined views.
            string output = RunHost("frames 5\nset [Visor FX] Visor Debug View = RainHeight\nframes 3\n"
                + "set [Visor FX] Visor Debug View = 9\nframes 3\nquit\n", pilot: true);
            int shown = output.IndexOf("debug view RainHeight", StringComparison.Ordinal);
            Assert.True(shown > 0, output);
            // Searching only after the RainHeight line makes sure Final is reported for the later
            // out-of-range value.
            Assert.Contains("debug view Final", output.Substring(shown));
        }

        [Fact]
        public void WithImmersiveVisorLoadedTheVisorStagesStayOff()
        {
            // With another visor plug-in loaded, the stages must stay off even after a hit: no
            // volume installed and no lease taken.
            string output = RunHost("frames 5\ndamage 30 Bludgeoning\nframes 5\nquit\n", args: "--plugin ImmersiveVisor");
            Assert.Contains("ImmersiveVisor detected: Visor FX v2 stages off", output);
            Assert.DoesNotContain("installed volume", output);
            Assert.DoesNotContain("lease acquired", output);
        }

        [Fact]
        public void TheSettingsRegistryRefusesRepeatsOrphansAndOutOfRangeChoicesWarningOncePerRepeat()
        {
            var warnings = new System.Collections.Generic.List<string>();
            // Warnings go to the list, so the count can be checked.
            var registry = new NativeSettingsRegistry(warnings.Add);
            int picked = 0;
            var dropdown = new HudSettingsDropdown("t.pick", "Pick", "", new[] { "A", "B" }, 0, () => picked, v => picked = v);
            // Only the first register succeeds; the two repeats and the child with a parent id are
            // all refused, while only two warnings are raised in all.
            Assert.True(registry.Register("S", dropdown));
            Assert.False(registry.Register("S", dropdown));
            Assert.False(registry.Register("S", dropdown));
            Assert.False(registry.Register("S", new HudSettingsToggle("t.child", "Child", "", false, () => false, _ => { }), parentId: "t.pick"));
            Assert.Equal(2, warnings.Count);
            // Changes are staged after Open; for two options, indexes 2 and -1 are refused and 1
            // is accepted.
            registry.Open();
            Assert.False(registry.SetDropdown("t.pick", 2));
            Assert.False(registry.SetDropdown("t.pick", -1));
            Assert.True(registry.SetDropdown("t.pick", 1));
            // Save commits the staged index through the setter, so picked becomes 1 only here.
            registry.Save();
            Assert.Equal(1, picked);
        }

        /// <summary>Runs the Host as a process on a script and a config folder of its own; returns what it printed.</summary>
        static string RunHost(string script, bool pilot = false, string args = "") =>
            JobsStartupThemeTests.RunHost(script, new Dictionary<string, string>(), out _, pilot: pilot ? "1" : null, args: args);

        [Fact]
        public void AHitJoltsTheHelmetWhichSettlesBack()
        {
            // Two seconds of settling before the resting rotation is taken, so leftover motion
            // does not count as a jolt.
            Transform visor = Player.localVisor;
            EngineLoop.RunSeconds(2f);
            Quaternion rest = visor.localRotation;
            float jolt = 0f;
            try
            {
                Player.DamagePlayer(20, CauseOfDeath.Bludgeoning);
                // The largest angle from rest over ten frames after a 20-point hit is kept as the
                // jolt.
                for (int k = 0; k < 10; k++) { EngineLoop.RunFrames(1); jolt = Math.Max(jolt, Quaternion.Angle(rest, visor.localRotation)); }
            }
            finally { Heal(); }
            // The jolt must exceed 0.2 degrees, and three seconds later the helmet must be back
            // within 0.05 degrees of rest.
            Assert.True(jolt > 0.2f, "jolt " + jolt);
            EngineLoop.RunSeconds(3f);
            Assert.True(Quaternion.Angle(rest, visor.localRotation) < 0.05f);
        }

        [Fact]
        public void MuffleLowersTheListenersCutoffAndZeroLeavesTheGamesFilter()
        {
            var muffle = _plugin.Plugin.Config["Helmet", "Muffle"];
            AudioLowPassFilter lowPass = _plugin.Hud.audioListenerLowPass;
            try
            {
                // A muffle of 1 enables the listener's low-pass filter at about 4000 Hz, within 1
                // Hz.
                muffle.SetSerializedValue("1");
                EngineLoop.RunFrames(2);
                Assert.True(lowPass.enabled);
                Assert.Equal(4000f, lowPass.cutoffFrequency, 1f);
            }
            finally { muffle.SetSerializedValue("0"); EngineLoop.RunFrames(2); }
            // A muffle of 0 leaves the game's filter disabled at 20000 Hz.
            Assert.False(lowPass.enabled);
            Assert.Equal(20000f, lowPass.cutoffFrequency);
        }

        [Fact]
        public void TheSettingsCapabilityStagesSnapsAndCommitsARowToTheConfig()
        {
            // The settings registry is reached through the capability registry, and its first
            // section must be Theme.
            Assert.True(ZENRIRIXCore.Modules.ModuleCapabilityRegistry.TryGet(NativeSettingsRegistry.CapabilityId, out NativeSettingsRegistry settings));
            Assert.Equal("Theme", settings.SectionAt(0));
            try
            {
                settings.Open();
                // NaN and 0.1 are refused, while 0.62 is accepted but only staged, so the live
                // opacity stays at 1 until Save.
                Assert.False(settings.SetSlider("zenririx.ui.hud-opacity", float.NaN));
                Assert.False(settings.SetSlider("zenririx.ui.hud-opacity", 0.1f));
                Assert.True(settings.SetSlider("zenririx.ui.hud-opacity", 0.62f));
                Assert.Equal(1f, HudOpacitySettings.Opacity.Value);
                settings.Save();
                // Save commits 0.62 as 0.6, so the slider value is snapped before it reaches the
                // config.
                Assert.Equal(0.6f, HudOpacitySettings.Opacity.Value, 0.0001f);
                Assert.Equal(0.6f, settings.GetSlider("zenririx.ui.hud-opacity"), 0.0001f);
                // An unknown row id throws rather than returning a default.
                Assert.Throws<ArgumentException>(() => settings.GetSlider("zenririx.ui.no-such-row"));
            }
            finally { HudOpacitySettings.Opacity.Value = 1f; settings.Open(); }
        }

        [Fact]
        public void ThePauseMenusHudPageStagesARowThatTheGamesConfirmCommits()
        {
            // Clicking the HUD settings entry in the pause menu must open the panel's page.
            Transform menu = Player.quickMenuManager.transform;
            var entry = menu.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == "ZENRIRIX_HudSettingsEntry");
            var crosshair = ReticleSettings.ShowCrosshairEntry;
            bool before = crosshair.Value;
            entry.onClick.Invoke();
            NativeHudSettingsPanel panel = menu.GetComponentInChildren<NativeHudSettingsPanel>(true);
            try
            {
                Assert.True(panel.Page.activeInHierarchy);
                NativeHudSettingsRow row = panel.Rows.Single(r => r.Id == "zenririx.ui.crosshair");
                NativeHudSettingsRow unit = panel.Rows.Single(r => r.Id == "zenririx.ui.weight-unit");
                Assert.Equal("Show crosshair", row.Label.text);
                // Changing the toggle and the dropdown only stages them; the crosshair entry keeps
                // its old value until the game's confirm is called.
                row.Toggle.isOn = !before;
                unit.Dropdown.value = 2;
                Assert.Equal(before, crosshair.Value);
                // The game's SaveChangedSettings commits the staged rows: the crosshair flips and
                // dropdown index 2 becomes Kilograms, shown in the caption.
                IngamePlayerSettings.Instance.SaveChangedSettings();
                Assert.Equal(!before, crosshair.Value);
                Assert.Equal(WeightUnit.Kilograms, PlayerHudSettings.WeightUnitEntry.Value);
                Assert.Equal("Kilograms", unit.Dropdown.captionText.text);
            }
            finally { crosshair.Value = before; PlayerHudSettings.WeightUnitEntry.Value = WeightUnit.Auto; panel.Page.SetActive(false); }
        }

        [Fact]
        public void TheChatYieldsToNiceChatInAutoAndCoverageOnOverridesTheYield()
        {
            const string niceChat = "taffyko.NiceChat";
            var coverage = _plugin.Plugin.Config["Elements", "Chat Coverage"];
            // Adds a fake entry for a third-party chat plug-in to the chain loader's list, so
            // Resolve sees it as loaded.
            Chainloader.PluginInfos[niceChat] = new PluginInfo { Metadata = new BepInPlugin(niceChat, niceChat, "1.0.0") };
            try
            {
                // In Auto mode the chat surface yields to that plug-in, and the log tells how to
                // override this.
                string log = _plugin.LogDuring(HudSurfaceOwnership.Resolve);
                Assert.Equal(niceChat, HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Chat).OwnerId);
                Assert.Equal(HudSurfaceOwnerKind.Mod, HudSurfaceOwnership.OwnerOf(HudSurface.Chat).Kind);
                Assert.Contains($"UI coverage 'Chat' yields to {niceChat} (mode Auto). Set 'Chat Coverage = On' in com.zenririx.ui.cfg to override.", log);
                // Setting coverage to On forces the surface back to the plug-in despite the other
                // owner.
                coverage.SetSerializedValue("On");
                Assert.Equal(HudSurfaceMode.Forced, HudSurfaceOwnership.ModeProvider(HudSurface.Chat));
            }
            finally
            {
                // The fake plug-in is removed and Resolve is run again, so the chat surface ends
                // with no third-party owner.
                coverage.SetSerializedValue("Auto");
                Chainloader.PluginInfos.Remove(niceChat);
                HudSurfaceOwnership.Resolve();
            }
            Assert.Equal(HudSurfaceOwnerKind.None, HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Chat).Kind);
        }

        [Fact]
        public void InVrTheThemesAndVisorAreOffAndTheSavedThemeIsKept()
        {
            // Starts the host with a VR plug-in loaded and Hairline saved, then sets Immersive at
            // runtime: the saved value changes, but the active theme stays Vanilla and no visor
            // volume is installed.
            string output = JobsStartupThemeTests.RunHost("frames 3\nset [Theme] HUD Theme = Immersive\nframes 3\nquit\n",
                new Dictionary<string, string> { [UiPlugin.Guid + ".cfg"] = "[Theme]\nHUD Theme = Hairline\n" }, out _, args: "--plugin io.daxcess.lcvr");
            Assert.Contains(LcvrSession.VrLine, output);
            Assert.Contains("HUD Theme changed: Hairline -> Immersive (active theme Vanilla)", output);
            Assert.DoesNotContain("installed volume", output);
        }

        [Fact]
        public void Job62_GeneralImprovementsWithAlwaysShowClockTakesTheClockNotTheVitals()
        {
            // Starts under Hairline with another plug-in whose always-show-clock option is on, and
            // prints the prefab tree: the clock must yield while the vitals are still drawn.
            string output = JobsStartupThemeTests.RunHost("frames 5\ntree Systems/Canvas/ZENRIRIX_GameplayHudHost/Prefabs\nquit\n",
                new Dictionary<string, string>
                {
                    [UiPlugin.Guid + ".cfg"] = "[Theme]\nHUD Theme = Hairline\n",
                    ["ShaosilGaming.GeneralImprovements.cfg"] = "[UI]\nAlwaysShowClock = true\n",
                }, out _, args: "--plugin ShaosilGaming.GeneralImprovements");
            Assert.Contains("UI coverage 'Clock' yields to ShaosilGaming.GeneralImprovements (clock option enabled, mode Auto).", output);
            Assert.DoesNotContain("ZENRIRIX_Clock", output);
            Assert.Contains("ZENRIRIX_Vitals", output);
        }

        [Fact]
        public void LeavingTheGameClearsTheVisorAndTheHelmet()
        {
            // A hit followed by a disconnect; only the output between the disconnect and quit
            // commands is checked.
            string output = RunHost("frames 5\ndamage 30 Bludgeoning\nframes 5\ndisconnect\nframes 3\nquit\n");
            int left = output.IndexOf("> disconnect", StringComparison.Ordinal);
            Assert.True(left > 0, output);
            string after = output.Substring(left, output.IndexOf("> quit", left, StringComparison.Ordinal) - left);
            // The disconnect must reset the crack from level 1 at 70 health, release the lease and
            // turn the helmet rig off.
            Assert.Contains("crack level 1->0 health=70 reason=reset", after);
            Assert.Contains("lease released", after);
            Assert.Contains("helmet rig off (disconnect)", after);
        }

        [Fact]
        public void DestroyingThePluginObjectAloneOnlyWarnsAndTheQuitStillTearsDownOnce()
        {
            // Destroying the plug-in's manager object must only warn, with no lease released
            // before the warning.
            string output = RunHost("frames 5\ndestroy BepInEx_Manager\nframes 5\nquit\n");
            int warned = output.IndexOf("The plugin component's GameObject was destroyed mid-session", StringComparison.Ordinal);
            Assert.True(warned > 0, output);
            Assert.DoesNotContain("lease released", output.Substring(0, warned));
            // The later quit must release the lease exactly once and leave no patched methods
            // under the plug-in's Harmony id.
            Assert.Single(output.Split('\n'), l => l.Contains("lease released"));
            Assert.Contains("patched methods left under com.zenririx.ui: 0", output);
        }
    }
}
