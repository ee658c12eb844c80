/*
 * Integration tests that switch the HUD theme through the plug-in's config entry, advance the
 * engine loop, and then find scene objects by path or name to check what each theme draws and
 * hides. The themed prefabs must appear, the stock HUD pieces must be marked suppressed, and both
 * must be undone once the theme returns to Vanilla. Every test runs inside WithTheme, which sets
 * the theme, runs the check and restores Vanilla in a finally block, so a failing assertion still
 * leaves the shared plug-in in the state the next test expects. Round flow is driven by calling
 * the game's own round, HUD and player methods, with fixed waits between them.
 */
using System;
using System.Linq;
using SYVADEX.Themes.Immersive;
using TMPro;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    /// <summary>Jobs 12–17: the Hairline and Immersive theme surfaces and the boot lines, through the loaded plug-in.</summary>
    [Collection("Plugin")]
    public class JobsThemeSurfaceTests
    {
        /// <summary>
        /// Scene path of the host object that holds the themed prefabs and the immersive frame;
        /// prefab paths in the tests are appended to it.
        /// </summary>
        const string Host = "Systems/Canvas/ZENRIRIX_GameplayHudHost";
        /// <summary>
        /// Prefix of the game's own HUD paths, ending in a slash so relative paths such as
        /// "Compass" can be appended directly.
        /// </summary>
        const string Stock = "Systems/Canvas/PlayerScreen/HUDContainer/";
        readonly PluginFixture _plugin;

        public JobsThemeSurfaceTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>Draws the HUD theme for the check, then puts it back to Vanilla.</summary>
        void WithTheme(string theme, Action check)
        {
            // Sets the theme through its serialized string form, as a config file would; the ten
            // frames give the plug-in time to react before the check runs.
            _plugin.Plugin.Config["Theme", "HUD Theme"].SetSerializedValue(theme);
            // The finally block restores Vanilla even when the check throws, and runs three frames
            // so the switch back completes; the assertions placed after each WithTheme call depend
            // on this restore.
            try { EngineLoop.RunFrames(10); check(); }
            finally { _plugin.Plugin.Config["Theme", "HUD Theme"].SetSerializedValue("Vanilla"); EngineLoop.RunFrames(3); }
        }

        /// <summary>
        /// Returns null instead of throwing when nothing is found, so Assert.Null and
        /// Assert.NotNull can test for presence; GameObject.Find only returns active objects, so an
        /// inactive object also reads as absent.
        /// </summary>
        static Transform At(string path) => GameObject.Find(path)?.transform;

        /// <summary>
        /// Expects the stock object to exist and carry a CanvasGroup; hidden means listed in the
        /// suppression registry, not a particular alpha value.
        /// </summary>
        static bool Hidden(string stockPath) => HudSuppressionRegistry.IsSuppressed(At(Stock + stockPath).GetComponent<CanvasGroup>());

        [Fact]
        public void Job12_HairlineDrawsGameplayAndChromePrefabsAndHidesTheirStock()
        {
            // Stock pieces that the Hairline prefabs stand in for; the same list must read as
            // hidden inside the theme and as shown again after it.
            string[] stock = { "TopLeftCorner/Self", "Inventory/Slot0", "Inventory/UtilitySlot", "ProfitQuota/ClockNumber", "Compass", "Chat/ChatText" };
            WithTheme("Hairline", () =>
            {
                foreach (string prefab in new[] { "Vitals/ZENRIRIX_Vitals", "Hotbar/ZENRIRIX_Hotbar", "Clock/ZENRIRIX_Clock", "Chat/ZENRIRIX_Chat", "ControlTips/SYVADEX_PromptPrefabHost/ZENRIRIX_ControlTips" })
                    Assert.NotNull(At(Host + "/Prefabs/" + prefab));
                // Passing the path as the assertion message names the stock piece that failed.
                Assert.All(stock, path => Assert.True(Hidden(path), path));
            });
            // Once Vanilla is restored, the vitals prefab must be gone and no stock piece may
            // still be suppressed.
            Assert.Null(At(Host + "/Prefabs/Vitals/ZENRIRIX_Vitals"));
            Assert.All(stock, path => Assert.False(Hidden(path), path));
        }

        [Fact]
        public void Job13_HairlineEventSurfacesFollowTheRound()
        {
            WithTheme("Hairline", () =>
            {
                // The event prefabs must exist before any round event has happened.
                foreach (string prefab in new[] { "Prefabs/Notifications/ZENRIRIX_Notifications", "Prefabs/Scan/ZENRIRIX_Scan", "Prefabs/PickupRows/ZENRIRIX_PickupRows", "Prefabs/DeskSale/ZENRIRIX_DeskSale" })
                    Assert.NotNull(At(Host + "/" + prefab));
                Assert.True(HudSuppressionRegistry.IsSuppressed(At(Host + "/RightStack/ZENRIRIX_ScrapCollected").GetComponent<CanvasGroup>()));
                // Drives a whole round: start, check the loading and planet-card layers, kill the
                // local player after six seconds so the death layer appears, then leave so the
                // round ends.
                StartOfRound.Instance.StartGame();
                EngineLoop.RunFrames(30);
                Assert.NotNull(At("Systems/Canvas/ZENRIRIX_LoadingLayer/ZENRIRIX_Loading"));
                Assert.NotNull(At("Systems/Canvas/ZENRIRIX_PlanetCardLayer/Prefabs/ZENRIRIX_PlanetCard"));
                EngineLoop.RunSeconds(6);
                GameNetworkManager.Instance.localPlayerController.KillPlayer(CauseOfDeath.Gravity);
                EngineLoop.RunFrames(30);
                Assert.NotNull(At("Systems/Canvas/ZENRIRIX_DeathLayer/Prefabs/ZENRIRIX_DeathScreen"));
                StartOfRound.Instance.ShipLeave();
                // The four seconds after ShipLeave let the round end; the check after WithTheme
                // relies on the local player no longer being dead by then.
                EngineLoop.RunSeconds(4);
            });
            Assert.False(GameNetworkManager.Instance.localPlayerController.isPlayerDead);
        }

        [Fact]
        public void Job14_HairlineRoundEndPanelsDrawOverTheStatsReport()
        {
            WithTheme("Hairline", () =>
            {
                // Fills the stats report directly rather than playing a round; the ten frames let
                // the round-end panel attach under the report's animator.
                HUDManager.Instance.FillEndGameStats(StartOfRound.Instance.gameStats);
                EngineLoop.RunFrames(10);
                Transform stats = HUDManager.Instance.endgameStatsAnimator.transform;
                // The true argument includes inactive children, so the panel counts even while the
                // report is hidden.
                Assert.Contains(stats.GetComponentsInChildren<Transform>(true), t => t.name == "ZENRIRIX_RoundEnd");
            });
            Assert.DoesNotContain(HUDManager.Instance.endgameStatsAnimator.GetComponentsInChildren<Transform>(true), t => t.name == "ZENRIRIX_RoundEnd");
        }

        [Fact]
        public void Job14_HairlineXpPanelShowsTheStockRank()
        {
            WithTheme("Hairline", () =>
            {
                // Start, six seconds, leave, then 2.5 seconds: the XP panel is expected to be
                // showing at that point, which is found by waiting rather than by an event.
                StartOfRound.Instance.StartGame();
                EngineLoop.RunSeconds(6f);
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(2.5f);
                HUDManager hud = HUDManager.Instance;
                Transform xp = hud.endgameStatsAnimator.transform.Find("ZENRIRIX_RoundEnd/Xp");
                // The themed rank and XP counter must show exactly the stock HUD's texts.
                Assert.Equal(hud.playerLevelText.text, xp.Find("Rank").GetComponent<TMP_Text>().text);
                Assert.Equal(hud.playerLevelXPCounter.text, xp.Find("Value").GetComponent<TMP_Text>().text);
                // The extra second lets the round end run on before WithTheme switches back to
                // Vanilla.
                EngineLoop.RunSeconds(1f);
            });
        }

        [Fact]
        public void Job14_HairlineReportPanelIsAtAlphaZeroOnceTheRoundIsOver()
        {
            WithTheme("Hairline", () =>
            {
                StartOfRound.Instance.StartGame();
                EngineLoop.RunSeconds(6f);
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(4f);
                // This panel sits under the report's Text child, unlike the XP block, which is
                // looked up directly under the animator.
                Transform panel = HUDManager.Instance.endgameStatsAnimator.transform.Find("Text/ZENRIRIX_RoundEnd");
                // With the null-conditional, a missing CanvasGroup compares null against zero and
                // fails the assertion instead of throwing.
                Assert.Equal(0f, panel.GetComponent<CanvasGroup>()?.alpha);
            });
        }

        [Fact]
        public void Job15_ImmersiveFramePutsTwoCanvasesOnTheGlassWhileTheLocalPlayerLives()
        {
            WithTheme("Immersive", () =>
            {
                Assert.True(ImmersiveFrame.Draws);
                Transform eye = At(Host + "/ImmersiveFrame/Eye");
                // Only children that carry a Canvas are counted, in sibling order, so Under must
                // come before Pose and no third canvas may be present.
                Assert.Equal(new[] { "Under", "Pose" }, Enumerable.Range(0, eye.childCount).Select(eye.GetChild).Where(t => t.GetComponent<Canvas>() != null).Select(t => t.name));
            });
            Assert.False(ImmersiveFrame.Draws);
        }

        [Fact]
        public void Job16_EveryImmersiveRendererServesTheSlotMeantForIt()
        {
            WithTheme("Immersive", () =>
            {
                // The log must list every immersive surface in exactly this order; the match ends
                // at "in " so any text after it is not checked.
                Assert.Contains("Immersive surfaces: Chat, Clock (+CompassStrip), ContractCard, ControlTips, DeskSale, Hotbar, Loading, MinimapViewport, "
                    + "Notifications, PerkStatusStrip, PlanetCard, RoundEndPenalty, RoundEndQuota, RoundEndReport, RoundEndXp, Scan, ScrapPopup, Vitals (+UtilitySlot) in ", _plugin.Log);
                Assert.IsType<VisorFrameVitalsRenderer>(HudThemePackages.RendererFor(HudSurface.Vitals));
                Assert.IsType<VisorFrameHotbarRenderer>(HudThemePackages.RendererFor(HudSurface.Hotbar));
                Assert.IsType<VisorFrameScanRenderer>(HudThemePackages.RendererFor(HudSurface.Scan));
                Assert.IsType<VisorFrameQuotaRenderer>(HudThemePackages.RendererFor(HudSurface.RoundEndQuota));
                // The utility slot is served by a renderer that only hides it, matching "Vitals
                // (+UtilitySlot)" in the log line above.
                Assert.IsType<HudHideOnlyRenderer>(HudThemePackages.RendererFor(HudSurface.UtilitySlot));
                Transform plane = At(Host + "/ImmersiveFrame/Eye/Pose/Plane");
                foreach (string view in new[] { "VisorFrameVitals", "VisorFrameHotbar", "VisorFrameChat", "VisorFrameClock", "VisorFrameControlTips", "VisorFrameNotifications" })
                    Assert.NotNull(plane.Find(view));
            });
            // With Vanilla restored, no renderer is registered for the vitals surface.
            Assert.Null(HudThemePackages.RendererFor(HudSurface.Vitals));
        }

        [Fact]
        public void Job16_TheImmersiveRoundEndReportAttachesAndListsTheCrew()
        {
            WithTheme("Immersive", () =>
            {
                // LogDuring captures only the log written while the action runs, so the attach
                // check below covers just this round.
                string log = _plugin.LogDuring(() =>
                {
                    StartOfRound.Instance.StartGame();
                    EngineLoop.RunSeconds(6f);
                    StartOfRound.Instance.ShipLeave();
                    EngineLoop.RunSeconds(2.1f);
                });
                Assert.DoesNotContain("could not attach", log);
                // Single requires exactly one RoundEndPage in the scene, inactive objects
                // included.
                Transform page = UnityEngine.Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "RoundEndPage");
                // Compared case-insensitively because the page may draw the name in a different
                // case.
                Assert.Contains(page.GetComponentsInChildren<TMP_Text>(), t => string.Equals(t.text, GameNetworkManager.Instance.localPlayerController.playerUsername, StringComparison.OrdinalIgnoreCase));
                EngineLoop.RunSeconds(3f);
            });
        }

        [Fact]
        public void Job16_TheImmersiveXpBlockDrawsTheStockRankOnceTheReportPageGoes()
        {
            WithTheme("Immersive", () =>
            {
                StartOfRound.Instance.StartGame();
                EngineLoop.RunSeconds(6f);
                StartOfRound.Instance.ShipLeave();
                // The alpha and texts are read 2.8 seconds after leaving, then two more seconds
                // run before asserting, so the round finishes while the theme is still Immersive.
                EngineLoop.RunSeconds(2.8f);
                Transform xp = UnityEngine.Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "RoundEndPage").Find("Xp");
                float alpha = xp.GetComponent<CanvasGroup>().alpha;
                string[] texts = xp.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
                EngineLoop.RunSeconds(2f);
                Assert.Equal(1f, alpha);
                // The visor draws the rank in upper case, so the stock text is uppercased before
                // the comparison.
                Assert.Contains(HUDManager.Instance.playerLevelText.text.ToUpperInvariant(), texts);
            });
        }

        [Fact]
        public void Job16_TheImmersiveVisorScanLabelsTheNodeAndTotals()
        {
            // The scrap node is made before the theme switch and destroyed inside the check, so it
            // does not carry into later tests.
            ScanNodeProperties node = JobsHudElementTests.ScrapNode("Golden cup", 80);
            WithTheme("Immersive", () =>
            {
                HUDManager.Instance.PingScan_performed();
                EngineLoop.RunFrames(3);
                TMP_Text[] texts = UnityEngine.Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "VisorScan").GetComponentsInChildren<TMP_Text>();
                Assert.Contains(texts, t => t.text == "GOLDEN CUP");
                // The total is named TotalValue and shows the node's 80 as "$80".
                Assert.Contains(texts, t => t.name == "TotalValue" && t.text == "$80");
                UnityEngine.Object.Destroy(node.gameObject);
            });
        }

        [Fact]
        public void Job16_AnImmersiveScrapPickupDrawsTheVisorLineAndHidesTheHologram()
        {
            WithTheme("Immersive", () =>
            {
                HUDManager hud = HUDManager.Instance;
                // The scrap is queued first, then displayed, as the game does when new scrap is
                // found.
                hud.itemsToBeDisplayed.Add(JobsHudElementTests.Scrap("Gold bar", 95));
                hud.DisplayNewScrapFound();
                EngineLoop.RunFrames(3);
                Transform line = At(Host + "/ImmersiveFrame/Eye/Pose/Plane/VisorFrameScrap");
                Assert.Equal("+95", line.Find("Value").GetComponent<TMP_Text>().text);
                Assert.Equal("GOLD BAR", line.Find("Name").GetComponent<TMP_Text>().text);
                // The game's hologram counts as hidden only when every renderer under each box,
                // inactive ones included, has forced rendering off.
                Assert.All(hud.ScrapItemBoxes.SelectMany(b => b.UIContainer.GetComponentsInChildren<Renderer>(true)), r => Assert.True(r.forceRenderingOff));
                // Turns off the stock boxes so their popups do not carry into later tests.
                foreach (ScrapItemHUDDisplay box in hud.ScrapItemBoxes) box.UIContainer.gameObject.SetActive(false);
                EngineLoop.RunFrames(3);
            });
        }

        [Fact]
        public void Job17_HairlineBrandsTheSystemsOnlineLineAndHandsItBack()
        {
            // Read before the theme switch, so the saved text is the stock line.
            TMP_Text line = At(Stock + "BottomMiddle/SystemsOnline/TipLeft1").GetComponent<TMP_Text>();
            string stock = line.text;
            // Under Hairline the boot line is replaced with the exact branded string.
            WithTheme("Hairline", () => Assert.Equal("ZENRIRIX UI <alpha=#8C>1.0.3", line.text));
            // Leaving the theme must hand back the stock text unchanged.
            Assert.Equal(stock, line.text);
        }

        [Fact]
        public void Job17_TheVisorTurnOnLineDrawsWhenTheHelmetBootsUnderImmersive()
        {
            // Runs a separate host process on a script (thirty frames, land, nine seconds, quit)
            // with a config file that picks Immersive before boot, and returns what it printed.
            string output = JobsStartupThemeTests.RunHost("frames 30\nland\nseconds 9\nquit\n",
                new System.Collections.Generic.Dictionary<string, string> { [UiPlugin.Guid + ".cfg"] = "[Theme]\nHUD Theme = Immersive\n" }, out _);
            // Both the binding at HUD start and the later draw must be logged.
            Assert.Contains("Immersive boot line bound at the HUD start", output);
            Assert.Contains("Immersive boot line drawn at", output);
        }
    }
}
