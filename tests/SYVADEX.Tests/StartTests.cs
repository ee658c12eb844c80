/*
 * Checks start-up against the plug-in that the shared fixture loaded, and against a separately run
 * host. The first test reads the fixture's log, the Harmony patch owners and the scene. The second
 * scripts frames and a quit, then reads the host's output and its config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SYVADEX;
using UnityEngine;
using Xunit;

namespace SYVADEX.Tests
{
    /// <summary>
    /// xUnit runs every test in one collection serially against a single PluginFixture, so these
    /// tests share the one loaded plug-in.
    /// </summary>
    [Collection("Plugin")]
    public class StartTests
    {
        readonly PluginFixture _plugin;

        public StartTests(PluginFixture plugin) => _plugin = plugin;

        [Fact]
        public void AwakeCompletesAndThePatchesRunThePluginsCode()
        {
            Assert.Contains("SYVADEX 1.0.3 loaded.", _plugin.Log);
            Assert.DoesNotContain("was not applied", _plugin.Log);
            // Only a HUDManager.Start patch whose owners include UiPlugin.Guid counts; patches
            // there under any other Harmony id don't.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(HUDManager) && m.Name == "Start"
                && Harmony.GetPatchInfo(m).Owners.Contains(UiPlugin.Guid));
            // The HUD-start patches built the plug-in's gameplay HUD host beside the game's HUD.
            Assert.NotNull(GameObject.Find("ZENRIRIX_GameplayHudHost") ?? FindInactive("ZENRIRIX_GameplayHudHost"));
        }

        /// <summary>
        /// FindObjectsOfType(true) includes inactive objects, which GameObject.Find skips, so a
        /// host built but left inactive is still found.
        /// </summary>
        static GameObject FindInactive(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        [Fact]
        public void TheHostRunsTheTeardownOnceAtQuit()
        {
            // The frame after quit checks that teardown doesn't repeat, hence exactly one "lease
            // released" line and zero patched methods left.
            string output = JobsStartupThemeTests.RunHost("frames 5\nquit\nframes 1\n", new Dictionary<string, string>(), out string folder);

            Assert.Contains("SYVADEX 1.0.3 loaded.", output);
            Assert.Contains("patched methods left under com.zenririx.ui: 0", output);
            Assert.Single(output.Split('\n'), l => l.Contains("lease released"));
            Assert.True(File.Exists(Path.Combine(folder, "com.zenririx.ui.cfg")));
        }
    }
}
