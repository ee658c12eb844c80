/*
 * These xUnit tests check the plugin's startup config jobs and its UI theme behaviour in two ways.
 * Some launch the Host as a separate dotnet process. It runs a scripted command list against a
 * temporary config folder of its own, and the test asserts on its printed output and on the cfg it
 * leaves behind. The rest drive the live plugin held by PluginFixture: they change config entries
 * or call UiTheme and UiThemeCommands, then advance EngineLoop frames so the change takes effect.
 * These in-process tests share plugin state, so each one puts the HUD theme and colour preset back
 * to Vanilla in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SYVADEX;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    /// <summary>
    /// xUnit never runs tests of the same collection in parallel. Here that matters because the
    /// in-process tests change global theme state such as UiTheme.CurrentPreset and
    /// UiThemeState.CurrentHudTheme.
    /// </summary>
    [Collection("Plugin")]
    public class JobsStartupThemeTests
    {
        /// <summary>
        /// Gives access to the running plugin, its config entries, its HUD, the saved config text
        /// and the accumulated log.
        /// </summary>
        readonly PluginFixture _plugin;

        public JobsStartupThemeTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>Runs the Host as a process on a script, with a config folder of its own already holding the given files.</summary>
        internal static string RunHost(string script, Dictionary<string, string> files, out string folder, string hostDir = null, string pilot = null, string args = "")
        {
            // A fresh GUID-named folder per call keeps runs from seeing each other's cfg files.
            // The folder is not deleted, so the caller can read the cfg after the host exits.
            folder = Path.Combine(Path.GetTempPath(), "syvadex-jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each key is a file name inside the folder. The files are written before the host
            // starts, so its startup migrations find them.
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
            string path = Path.Combine(folder, "script.txt");
            File.WriteAllText(path, script);
            // The host DLL is taken from the test output directory unless hostDir names another
            // copy. The script path and folder are quoted, but args is appended as given.
            var start = new ProcessStartInfo("dotnet", $"exec \"{Path.Combine(hostDir ?? AppContext.BaseDirectory, "Host.dll")}\" \"{path}\" --config \"{folder}\" {args}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The variable is set only when pilot is passed; otherwise the child inherits whatever
            // the test process environment holds.
            if (pilot != null) start.Environment["ZENRIRIX_PILOT"] = pilot;
            using Process host = Process.Start(start);
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the host while the test waits.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }

        // Jobs 1-5: the legacy section is copied, its master switch and recolouring folded, LethalCCTV's choice carried,
        // the section renamed and the retired keys dropped, all before the binders read the file.
        [Fact]
        public void AFreshStartCarriesTheLegacySettingsOverThroughEveryMigration()
        {
            // The legacy file wraps the UI Theme section between two unrelated sections. This
            // shows that only that one section is copied, and the asserts on Other Key and Next
            // Key check that.
            var files = new Dictionary<string, string>
            {
                ["com.zenririx.company.cfg"] = "[05 - Other]\nOther Key = 1\n\n[06 - UI Theme]\n\n## Master switch\nEnable Global UI Overhaul = true\n\n"
                    + "Color Theme = Blue\n\nVanilla UI Recoloring Enabled = false\n\nPlayer HUD Show Planet Information = false\n\n"
                    + "Runtime Theme Sweeps Enabled = true\n\n[07 - Next]\nNext Key = 2\n",
                ["com.zenririx.company.lethalcctv.cfg"] = "[HUD]\nHide HUD On CCTV Focus = false\n",
                [UiPlugin.Guid + ".cfg"] = "[Hide HUD]\n\n## Retired\nDuring Landing And Takeoff = false\n\n[Idle Fade]\n\n## Retired clock\nClock = Hide\n",
            };
            // Each "config [Section] Key" command prints the current value as "  Key = value". The
            // three frames come first so the migrations and binders have run by then.
            string output = RunHost("frames 3\nconfig [Theme] Color Theme\nconfig [Elements] Show Planet Information\n"
                + "config [Hide HUD] At Stations\nquit\n", files, out string folder);
            string cfg = File.ReadAllText(Path.Combine(folder, UiPlugin.Guid + ".cfg"));

            Assert.Contains("Migrated the \"06 - UI Theme\" section from com.zenririx.company.cfg.", output);
            Assert.DoesNotContain("Other Key", cfg);
            Assert.DoesNotContain("Next Key", cfg);
            // The master switch is folded into other settings rather than copied under its own
            // name.
            Assert.DoesNotContain("Enable Global UI Overhaul", cfg);
            // Recolouring was off, so the preset folds to Vanilla.
            Assert.Contains("  Color Theme = Vanilla", output);
            // The legacy "Player HUD Show Planet Information = false" arrives renamed under the
            // Elements section.
            Assert.Contains("  Show Planet Information = false", output);
            // This value comes from the second legacy file's "Hide HUD On CCTV Focus = false".
            Assert.Contains("  At Stations = false", output);
            Assert.DoesNotContain("[06 - UI Theme]", cfg);
            Assert.DoesNotContain("Runtime Theme Sweeps", cfg);
            Assert.DoesNotContain("During Landing And Takeoff", cfg);
            Assert.DoesNotContain("Clock = Hide", cfg);
            Assert.Contains("Dropped retired UI settings", output);
        }

        // Job 6: a fresh start writes a cfg holding every section and key of the schema with its default.
        [Fact]
        public void TheConfigHoldsTheWholeSchemaWithItsDefaults()
        {
            // Each entry is "Section|Key" or "Section|Key=default". An entry with no default only
            // has to be present, while one with a default must match the serialized text exactly,
            // so "1" would not match "1.0".
            string[] schema =
            {
                "Theme|Color Theme=Vanilla", "Theme|HUD Theme=Vanilla", "Theme|HUD Scale=1", "Theme|HUD Opacity=1",
                "Theme|Insanity HUD Dropout=true", "Theme|Immersive Light=1",
                "Elements|Show Planet Information", "Elements|Weight Unit=Auto", "Elements|Clock Outside=Vanilla", "Elements|Clock Inside Facility",
                "Elements|Clock Format", "Elements|Control Tips=Vanilla", "Elements|Control Tip Style=Vanilla", "Elements|Pickup And Scan Feedback",
                "Elements|Interaction Reticle", "Elements|Show Crosshair", "Elements|Vanilla Cursor Icon", "Elements|Chat Coverage=Auto",
                "Elements|Compass Coverage=Auto", "Elements|Status Text Coverage=Auto", "Elements|Compass Visibility=Vanilla",
                "Idle Fade|Enabled=false", "Idle Fade|Delay Seconds=4", "Idle Fade|Resting Opacity=0.3", "Idle Fade|Fade Seconds=0.5",
                "Idle Fade|Transition Seconds=0.35", "Idle Fade|Hotbar=Follow", "Idle Fade|Vitals=Follow", "Idle Fade|Compass=Follow",
                "Idle Fade|Chat=Follow", "Idle Fade|Control Tips=Follow", "Idle Fade|Chat Idle Opacity=0",
                "Hide HUD|At Stations=true", "Hide HUD|During Landing, Takeoff And Report=true", "Hide HUD|Hotkey=F10",
                "Visor FX|Visor Fog=false", "Visor FX|Fog Strength=1", "Visor FX|Visor Blood=true", "Visor FX|Visor Blood Splash=true",
                "Helmet|Helmet Immersion", "Helmet|Glass Depth", "Helmet|Glare", "Helmet|Helmet Sound=0.5", "Helmet|Hit Jolt", "Helmet|Rim Sheen",
                "Helmet|Rim Bend", "Helmet|Glass Wear", "Helmet|Helmet Sway", "Helmet|Glare Threshold", "Helmet|Breath Volume",
                "Helmet|Knock Volume", "Helmet|Muffle=0",
                "Damage Feedback|Enabled=false", "Damage Feedback|Hit Direction", "Damage Feedback|Low Health Vignette",
                "Damage Feedback|Heartbeat=false", "Damage Feedback|Low Health Threshold=35",
                "Scan|Sweep Reveal", "Scan|Show Distance", "Scan|Threat Tags", "Scan|Pin On Hold",
            };
            // No seed files are given, so the host starts with no cfg and must write the whole
            // schema itself.
            RunHost("quit\n", new Dictionary<string, string>(), out string folder);
            string text = File.ReadAllText(Path.Combine(folder, UiPlugin.Guid + ".cfg"));
            var values = new Dictionary<string, string>();
            string section = null;
            foreach (string line in text.Split('\n'))
            {
                // A header line sets the section for the key lines that follow; Trim strips the
                // brackets.
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains(" = ")) values[section + "|" + line.Substring(0, line.IndexOf(" = "))] = line.Substring(line.IndexOf(" = ") + 3);
            }
            foreach (string item in schema)
            {
                // Split('=') works only because no schema key contains '=', so parts[0] is the
                // lookup key and parts[1] the expected default.
                string[] parts = item.Split('=');
                Assert.True(values.ContainsKey(parts[0]), item);
                if (parts.Length > 1) Assert.Equal(parts[1], values[parts[0]]);
            }
            // The parser above skips '#' lines, so the range comments written for the bounded
            // settings are checked as raw text.
            Assert.Contains("# Acceptable value range: From 0.7 to 1", text);
            Assert.Contains("# Acceptable value range: From 0.2 to 1", text);
            Assert.Contains("# Acceptable value range: From 0.3 to 4", text);
            Assert.Contains("# Acceptable value range: From 1 to 99", text);
            // A plain run must not bind the pilot-only debug keys.
            Assert.False(values.ContainsKey("Visor FX|Visor Debug View"));
        }

        // Job 6, guard: an unknown Color Theme is reset to Vanilla and saved at the start; another case is kept as written.
        [Fact]
        public void AnUnknownColorThemeIsResetToVanillaAndSavedButAnotherCaseIsKept()
        {
            // "Purple" names no preset, so the start-up guard replaces it.
            string output = RunHost("config [Theme] Color Theme\nquit\n",
                new Dictionary<string, string> { [UiPlugin.Guid + ".cfg"] = "[Theme]\n\nColor Theme = Purple\n" }, out string folder);
            // "green" differs only in case, so it is accepted and keeps its lowercase spelling.
            string lower = RunHost("config [Theme] Color Theme\nquit\n",
                new Dictionary<string, string> { [UiPlugin.Guid + ".cfg"] = "[Theme]\n\nColor Theme = green\n" }, out _);

            Assert.Contains("  Color Theme = Vanilla", output);
            // The reset is written to disk, not only held in memory.
            Assert.Contains("Color Theme = Vanilla", File.ReadAllText(Path.Combine(folder, UiPlugin.Guid + ".cfg")));
            Assert.Contains("  Color Theme = green", lower);
        }

        // Job 7: on a pilot run the dev keys are bound and an edit of the cfg while the game runs is
        // reloaded within half a second, the HUD theme republished.
        [Fact]
        public void APilotRunReloadsTheConfigEditedWhileTheGameRuns()
        {
            // This test feeds commands while the host runs, so it starts the process itself with
            // standard input redirected instead of using RunHost.
            string folder = Path.Combine(Path.GetTempPath(), "syvadex-pilot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("dotnet", $"exec \"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --config \"{folder}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["ZENRIRIX_PILOT"] = "1";
            using Process host = Process.Start(start);
            // The test reads until the host answers the config query. That tells it the host has
            // worked through the second of game time and written the cfg before the file is edited
            // below.
            host.StandardInput.WriteLine("seconds 1");
            host.StandardInput.WriteLine("config [Visor FX] Visor Debug View");
            host.StandardInput.Flush();
            string line;
            // The dev key is bound on pilot runs only ("  ! no setting" otherwise).
            while ((line = host.StandardOutput.ReadLine()) != null && !line.StartsWith("  Visor Debug View = ") && !line.StartsWith("  ! ")) { }

            string cfg = Path.Combine(folder, UiPlugin.Guid + ".cfg");
            // The file is rewritten on disk while the host is still running, replacing the default
            // HUD Theme value.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("HUD Theme = Vanilla", "HUD Theme = Hairline"));
            // 0.6 seconds is just over the half-second reload window the test relies on.
            host.StandardInput.WriteLine("seconds 0.6");
            host.StandardInput.WriteLine("quit");
            host.StandardInput.Flush();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            // This fails if the loop stopped on an error line or on end of stream, which would
            // mean the dev key was not bound.
            Assert.StartsWith("  Visor Debug View = ", line);
            Assert.Contains("[SYVADEX] HUD Theme changed: Vanilla -> Hairline", output);
            Assert.Contains("[pilot] config reloaded (HUD Theme requested Hairline, drawn Hairline)", output);
        }

        // Job 8: a HUD Theme change is published and logged once as a change; the start value was not.
        [Fact]
        public void ChangingTheHudThemeRepublishesAndLogsTheChange()
        {
            // Config entries are looked up by section and key. Setting a serialized value goes
            // through the same path as an outside edit.
            var theme = _plugin.Plugin.Config["Theme", "HUD Theme"];
            string log = _plugin.LogDuring(() =>
            {
                theme.SetSerializedValue("Hairline");
                // Two frames let the change be published before UiThemeState is checked.
                EngineLoop.RunFrames(2);
                Assert.Equal(HudTheme.Hairline, UiThemeState.CurrentHudTheme);
                theme.SetSerializedValue("Vanilla");
                EngineLoop.RunFrames(2);
            });

            Assert.Equal(HudTheme.Vanilla, UiThemeState.CurrentHudTheme);
            Assert.Contains("[SYVADEX] HUD Theme changed: Vanilla -> Hairline (active theme Hairline)", log);
            Assert.Contains("[SYVADEX] HUD Theme changed: Hairline -> Vanilla", log);
            // Only the log before the load message is searched, which proves the start-up value
            // was not reported as a change.
            Assert.DoesNotContain("HUD Theme changed", _plugin.Log.Substring(0, _plugin.Log.IndexOf("SYVADEX 1.0.3 loaded.")));
            Assert.DoesNotContain("unavailable", log);
        }

        // Jobs 8 and 11: without the theme bundle beside the DLL the themes are not offered, a saved
        // Hairline falls back to Vanilla with one notice, and the stored value is kept.
        [Fact]
        public void WithoutTheThemeBundleASavedThemeFallsBackToVanillaWithOneNotice()
        {
            string hostDir = Path.Combine(Path.GetTempPath(), "syvadex-nobundle-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(hostDir);
            // Every file in the output directory is copied except the theme bundle, giving a host
            // that starts without it. GetFiles does not recurse, so subfolders are left out.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                if (Path.GetFileName(file) != "zenririx-ui-themes.bundle") File.Copy(file, Path.Combine(hostDir, Path.GetFileName(file)));
            string output = RunHost("set [Theme] HUD Theme = Hairline\nframes 3\nset [Theme] HUD Theme = Immersive\nframes 3\nquit\n",
                new Dictionary<string, string>(), out _, hostDir);
            // The copied host directory is removed once the run is over.
            Directory.Delete(hostDir, true);

            Assert.Contains("Themes keep their built-in look.", output);
            // The change is still logged with the requested value, but the theme actually drawn is
            // Vanilla.
            Assert.Contains("HUD Theme changed: Vanilla -> Hairline (active theme Vanilla)", output);
            // Assert.Single requires exactly one notice even though several frames run after the
            // change.
            Assert.Single(output.Split('\n'), l => l.Contains("HUD Theme Hairline unavailable (theme bundle prefabs incomplete); using Vanilla"));
            // The stored setting keeps Hairline; only the drawn theme falls back.
            Assert.Contains("  HUD Theme = Hairline", output);
            Assert.Single(output.Split('\n'), l => l.Contains("HUD Theme Immersive unavailable (theme bundle prefabs incomplete); using Vanilla"));
        }

        // Job 11: both theme packages are registered and offered, their bundles loaded beside the DLL.
        [Fact]
        public void BothThemePackagesAreOfferedWithTheirBundles()
        {
            // The sequence is compared in order, so Vanilla must come first, then Hairline, then
            // Immersive.
            Assert.Equal(new[] { HudTheme.Vanilla, HudTheme.Hairline, HudTheme.Immersive }, HudThemePackages.Available);
            Assert.Contains("[UiThemeBundle] Loaded theme bundle zenririx-ui-themes.bundle", _plugin.Log);
            Assert.True(VisorAssets.BundleLoaded);
            Assert.Equal("Hairline", HudThemePackages.DisplayName(HudTheme.Hairline));
            Assert.Equal("Immersive", HudThemePackages.DisplayName(HudTheme.Immersive));
        }

        // Job 9: CommitPreset writes and saves the Color Theme and repaints each listener once, even
        // when an earlier listener throws.
        [Fact]
        public void CommitPresetSavesTheColorThemeAndReachesEveryListener()
        {
            var seen = new List<HudColorPreset>();
            // The throwing handler is subscribed before the recording one, so the recorder is
            // reached only if the broadcast survives the exception.
            Action<HudColorPreset> throws = _ => throw new InvalidOperationException("boom");
            Action<HudColorPreset> records = seen.Add;
            UiTheme.ThemeChanged += throws;
            UiTheme.ThemeChanged += records;
            string log;
            try
            {
                // The command handler is called directly, as a UI command would call it.
                log = _plugin.LogDuring(() => UiThemeCommands.CommitPresetHandler(HudColorPreset.ClassicGreen));
                // The newlines on both sides make the assert match a whole line of the saved cfg.
                Assert.Contains("\nColor Theme = Green\n", _plugin.ConfigText);
            }
            finally
            {
                UiTheme.ThemeChanged -= throws;
                UiTheme.ThemeChanged -= records;
                // The handlers are removed and the preset reset even when an assert fails, so
                // later tests start from Vanilla.
                UiTheme.CommitPreset(HudColorPreset.VanillaUi);
            }

            // A single entry shows the recording listener was called exactly once.
            Assert.Equal(new[] { HudColorPreset.ClassicGreen }, seen);
            Assert.Contains("[SYVADEX] UI theme listener failed: boom", log);
            Assert.Equal(HudColorPreset.VanillaUi, UiTheme.CurrentPreset);
        }

        // Job 10: a colour preset tints the stock HUD texts with the palette; Vanilla hands the stock colours back.
        [Fact]
        public void AColourPresetTintsTheStockHudAndVanillaRestoresIt()
        {
            var texts = new TMPro.TMP_Text[] { _plugin.Hud.HUDQuotaNumerator, _plugin.Hud.planetInfoHeaderText };
            // Color is a struct, so this array holds the stock values as they were before any
            // preset.
            Color[] stock = Array.ConvertAll(texts, t => t.color);
            // A panel on another HUD canvas whose stock orange is in the theme family takes the panel colour.
            var canvas = new GameObject("ShipHUD", typeof(Canvas));
            var panel = new GameObject("QuotaPanel", typeof(RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>();
            panel.transform.SetParent(canvas.transform, false);
            // This orange panel sits on a separate canvas named like the ship HUD, so the test
            // shows the tint reaches beyond the main HUD.
            panel.color = new Color(0.9f, 0.4f, 0.1f, 1f);
            try
            {
                UiTheme.CommitPreset(HudColorPreset.BlueAnalysis);
                // Thirty frames give the periodic recolouring pass time to reach these objects.
                EngineLoop.RunFrames(30);
                // The helper object named here exists only while a preset is active; it is checked
                // as gone after the revert.
                Assert.NotNull(GameObject.Find("ZENRIRIX_VanillaUiThemePolish"));
                Assert.Equal(UiTheme.Accent, texts[0].color);
                Assert.Equal(UiTheme.Accent, texts[1].color);
                Assert.NotEqual(stock[0], texts[0].color);
                // The expected colour takes the palette's panel RGB with alpha 1.
                Assert.Equal(new Color(UiTheme.Panel.r, UiTheme.Panel.g, UiTheme.Panel.b, 1f), panel.color);
            }
            finally
            {
                // The test panel is destroyed before the revert so it plays no part in the restore
                // checks.
                UnityEngine.Object.DestroyImmediate(canvas);
                UiTheme.CommitPreset(HudColorPreset.VanillaUi);
                EngineLoop.RunFrames(2);
            }

            Assert.Null(GameObject.Find("ZENRIRIX_VanillaUiThemePolish"));
            // After the Vanilla commit every text carries its exact stock colour again.
            Assert.Equal(stock, Array.ConvertAll(texts, t => t.color));
        }

        // Job 9 rules: a preview is not written until committed, a revert drops it, an outside edit of the
        // setting overrides it, and no preview is taken while another HUD theme is drawn.
        [Fact]
        public void APreviewIsHeldApartFromTheConfigUntilCommitted()
        {
            var color = _plugin.Plugin.Config["Theme", "Color Theme"];
            var theme = _plugin.Plugin.Config["Theme", "HUD Theme"];
            try
            {
                UiThemeCommands.PreviewPresetHandler(HudColorPreset.MintHud);
                Assert.Equal(HudColorPreset.MintHud, UiTheme.CurrentPreset);
                // While the preview is showing, the saved setting still reads Vanilla.
                Assert.Equal("Vanilla", color.GetSerializedValue());
                UiThemeCommands.RevertPreviewHandler();
                Assert.Equal(HudColorPreset.VanillaUi, UiTheme.CurrentPreset);

                UiTheme.PreviewPreset(HudColorPreset.SignalGreen);
                // Writing the setting directly drops the held preview, and the current preset
                // follows the new value, "Blue", which is BlueAnalysis.
                color.SetSerializedValue("Blue");
                Assert.False(UiTheme.HasPreview);
                Assert.Equal(HudColorPreset.BlueAnalysis, UiTheme.CurrentPreset);

                UiTheme.PreviewPreset(HudColorPreset.ClassicGreen);
                // Committing the preview stores ClassicGreen under its serialized name "Green" and
                // saves it.
                UiThemeCommands.CommitPreviewHandler();
                Assert.Equal("Green", color.GetSerializedValue());
                Assert.Contains("\nColor Theme = Green\n", _plugin.ConfigText);

                theme.SetSerializedValue("Hairline");
                // With Hairline drawn no preview is taken, and the current preset reads VanillaUi
                // even though the setting still holds Green.
                UiTheme.PreviewPreset(HudColorPreset.MintHud);
                Assert.False(UiTheme.HasPreview);
                Assert.Equal(HudColorPreset.VanillaUi, UiTheme.CurrentPreset);
            }
            finally
            {
                // The HUD theme is restored before the preset so the final commit runs with
                // Vanilla drawn.
                theme.SetSerializedValue("Vanilla");
                UiTheme.CommitPreset(HudColorPreset.VanillaUi);
                EngineLoop.RunFrames(2);
            }
        }

        // Job 1 guards: no copy when our file already holds a theme block, nor from a header that differs in case.
        [Fact]
        public void TheLegacyCopyIsSkippedForAThemeBlockOfOursOrAHeaderOfAnotherCase()
        {
            string legacy = "[06 - UI Theme]\nColor Theme = Blue\n";
            // Our cfg already exists with a section of its own, so the legacy Blue must not be
            // copied in and the theme stays at its Vanilla default.
            string held = RunHost("config [Theme] Color Theme\nquit\n", new Dictionary<string, string>
            {
                ["com.zenririx.company.cfg"] = legacy,
                [UiPlugin.Guid + ".cfg"] = "[Player HUD]\nSome Key = 1\n",
            }, out _);
            // The header here is written in lowercase, so the match for the legacy section has to
            // fail.
            string otherCase = RunHost("config [Theme] Color Theme\nquit\n", new Dictionary<string, string>
            {
                ["com.zenririx.company.cfg"] = legacy.Replace("UI Theme", "ui theme"),
            }, out string folder);

            Assert.DoesNotContain("Migrated the \"06 - UI Theme\" section", held + otherCase);
            Assert.Contains("  Color Theme = Vanilla", held);
            Assert.Contains("  Color Theme = Vanilla", otherCase);
            // Nothing from the lowercase legacy section reaches our cfg.
            Assert.DoesNotContain("ui theme", File.ReadAllText(Path.Combine(folder, UiPlugin.Guid + ".cfg")));
        }

        // Job 7 guards: the debug triggers fire once and read back false; only the exact "1" makes a pilot run.
        [Fact]
        public void PilotDebugTriggersFireOnceAndOnlyTheExactOneMakesAPilotRun()
        {
            // Both triggers are set, given three frames to fire, then read back.
            string script = "set [Visor FX] Visor Debug Breath = true\nset [Visor FX] Visor Debug Rig = true\nframes 3\n"
                + "config [Visor FX] Visor Debug Breath\nconfig [Visor FX] Visor Debug Rig\nquit\n";
            string pilot = RunHost(script, new Dictionary<string, string>(), out _, pilot: "1");
            // "true" is not the exact "1", so this run is not a pilot run.
            string notPilot = RunHost(script, new Dictionary<string, string>(), out _, pilot: "true");

            // The breath trigger fires once in three frames, not once per frame.
            Assert.Single(pilot.Split('\n'), l => l.Contains("helmet breath start: pilot trigger"));
            Assert.Contains("helmet rig frame 1 ", pilot);
            // Once fired, both triggers are set back to false.
            Assert.Contains("  Visor Debug Breath = false", pilot);
            Assert.Contains("  Visor Debug Rig = false", pilot);
            // Without a pilot run the debug settings are never bound, so the config query reports
            // that no such setting exists.
            Assert.Contains("  ! no setting [Visor FX] Visor Debug Breath", notPilot);
            Assert.DoesNotContain("[pilot]", notPilot);
        }

        // Job 10, end-game stats: the report is recoloured under a preset and left stock under Vanilla.
        [Fact]
        public void ThePerformanceReportIsRecolouredOnlyUnderAPreset()
        {
            var grade = _plugin.Hud.statsUIElements.gradeLetter;
            Color stock = grade.color;
            // Under Vanilla the report is filled with no recolour, as the skip message asserted
            // below shows.
            string vanilla = _plugin.LogDuring(() => _plugin.Hud.FillEndGameStats(StartOfRound.Instance.gameStats));
            string blue;
            try
            {
                UiTheme.CommitPreset(HudColorPreset.BlueAnalysis);
                EngineLoop.RunFrames(30);
                // The grade colour is set back to stock before filling. If it then turns into the
                // accent, the fill itself recoloured it, not the earlier recolour pass.
                grade.color = stock;
                blue = _plugin.LogDuring(() => _plugin.Hud.FillEndGameStats(StartOfRound.Instance.gameStats));
                Assert.Equal(UiTheme.Accent, grade.color);
            }
            finally
            {
                UiTheme.CommitPreset(HudColorPreset.VanillaUi);
                EngineLoop.RunFrames(2);
            }

            Assert.Contains("Stock performance report colour-preset recolour skipped: statsPanel=found, preset=VanillaUi", vanilla);
            Assert.Contains("Stock performance report colour-preset recolour applied: statsPanel=found, preset=BlueAnalysis", blue);
            // The Vanilla commit in the finally block returns the grade letter to its stock
            // colour.
            Assert.Equal(stock, grade.color);
        }
    }
}
