/*
 * Runs the plug-in inside a live game loop and checks its HUD rules end to end. Each test changes
 * a config entry, a game state or an input, moves time forward with EngineLoop, and then reads
 * host and element alphas, owner holds in HudSuppressionRegistry, audio sources or named scene
 * objects. The fixture, the player and the HUD are shared across the "Plugin" collection, so each
 * test puts every change back in a finally block and waits for fades or the flight to settle. That
 * way the next test starts from the stock HUD in orbit.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZENRIRIXCore.Modules.Hud;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    /// <summary>Jobs 36–50: prompts, reticle, visibility gate and holds, idle fade, opacity, scale, dropout, flicker, hit feedback, theme audio.</summary>
    [Collection("Plugin")]
    public class JobsHoldFeedbackTests
    {
        readonly PluginFixture _plugin;

        public JobsHoldFeedbackTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// The local player, read afresh from the network manager on every use.
        /// </summary>
        static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
        /// <summary>
        /// Found by name on each read; the host root's alpha is what the hiding rules fade.
        /// </summary>
        static CanvasGroup HostRoot => GameObject.Find("ZENRIRIX_GameplayHudHost").GetComponent<CanvasGroup>();

        /// <summary>
        /// Treats floats within 1e-3 as equal; GetHashCode returns 0 for every value, so values
        /// that compare equal always share a hash.
        /// </summary>
        sealed class FloatNear : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 1e-3f;
            public int GetHashCode(float f) => 0;
        }

        /// <summary>
        /// Holds the key down for one frame, then releases it and runs one more frame, so each
        /// press is seen once as down and then as up.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current.Press(key);
            EngineLoop.RunFrames(1);
            Keyboard.current.Release(key);
            EngineLoop.RunFrames(1);
        }

        [Fact]
        public void Job42TheHideKeyHidesTheHudAndShowsItAgain()
        {
            // The first press hides the HUD: after half a second the host, the inventory and the
            // special graphics group are all at zero.
            Press(Key.F10);
            EngineLoop.RunSeconds(0.5f);
            Transform special = HUDManager.Instance.HUDContainer.transform.Find("SpecialHUDGraphics");
            Assert.Equal(new[] { 0f, 0f, 0f }, new[] { HostRoot.alpha, HUDManager.Instance.Inventory.canvasGroup.alpha, special.GetComponent<CanvasGroup>().alpha });
            // A second press shows it again; the host and the inventory are back at full alpha.
            Press(Key.F10);
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(new[] { 1f, 1f }, new[] { HostRoot.alpha, HUDManager.Instance.Inventory.canvasGroup.alpha });
        }

        [Fact]
        public void Job40TheTerminalHoldsTheStockGroupsButTheTipsAndReleasesOnQuit()
        {
            HUDManager hud = HUDManager.Instance;
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            // Using the terminal holds the stock groups under the "SYVADEX.Terminal" owner, all
            // but the tooltips, and Chat fades to zero.
            terminal.BeginUsingTerminal();
            EngineLoop.RunSeconds(0.5f);
            Assert.True(HudSuppressionRegistry.IsHeldBy(hud.Inventory.canvasGroup, "SYVADEX.Terminal"));
            Assert.True(HudSuppressionRegistry.IsHeldBy(hud.PlayerInfo.canvasGroup, "SYVADEX.Terminal"));
            Assert.False(HudSuppressionRegistry.IsHeldBy(hud.Tooltips.canvasGroup, "SYVADEX.Terminal"));
            Assert.Equal(0f, hud.Chat.canvasGroup.alpha);
            terminal.QuitTerminal();
            // A second after quitting, no owner holds Inventory and Chat is back at 1.
            EngineLoop.RunSeconds(1f);
            Assert.False(HudSuppressionRegistry.IsSuppressed(hud.Inventory.canvasGroup));
            Assert.Equal(1f, hud.Chat.canvasGroup.alpha);
        }

        [Fact]
        public void Job39ThePauseMenuFadesTheHostAndPublishesTheGate()
        {
            // With the quick menu open the host fades to zero; the signal reports the gameplay UI
            // hidden but visible under the pause menu.
            Player.quickMenuManager.OpenQuickMenu();
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(0f, HostRoot.alpha);
            Assert.False(GameplayUiVisibilitySignal.IsVisible);
            Assert.True(GameplayUiVisibilitySignal.IsVisibleUnderPauseMenu);
            Player.quickMenuManager.CloseQuickMenu();
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(1f, HostRoot.alpha);
            Assert.True(GameplayUiVisibilitySignal.IsVisible);
        }

        [Fact]
        public void Job41TheHudHidesFromLandingUntilLandedAndFromTakeoffUntilOrbit()
        {
            // One second after the round starts the host is hidden for landing; after three more
            // seconds it has landed and is shown.
            StartOfRound.Instance.StartGame();
            EngineLoop.RunSeconds(1f);
            Assert.Equal(0f, HostRoot.alpha);
            EngineLoop.RunSeconds(3f);
            Assert.Equal(1f, HostRoot.alpha);
            // Leaving hides the host again, and it is shown once inShipPhase confirms the ship is
            // back in orbit.
            StartOfRound.Instance.ShipLeave();
            EngineLoop.RunSeconds(1f);
            Assert.Equal(0f, HostRoot.alpha);
            EngineLoop.RunSeconds(4f);
            Assert.True(StartOfRound.Instance.inShipPhase);
            Assert.Equal(1f, HostRoot.alpha);
        }

        [Fact]
        public void Job43AnIdleHotbarFadesToRestingAndAPingWakesIt()
        {
            HUDElement inventory = HUDManager.Instance.Inventory;
            // Idle fade is turned on through its config entry; the finally block turns it off
            // again even when a check fails.
            _plugin.Plugin.Config["Idle Fade", "Enabled"].SetSerializedValue("true");
            try
            {
                // Five idle seconds bring the hotbar's target alpha down to the resting 0.3.
                EngineLoop.RunSeconds(5f);
                Assert.Equal(0.3f, inventory.targetAlpha, 3);
                // A ping wakes the hotbar back to full.
                HUDManager.Instance.PingHUDElement(inventory, 1f, 1f, 1f);
                EngineLoop.RunSeconds(0.5f);
                Assert.Equal(1f, inventory.targetAlpha);
            }
            finally
            {
                _plugin.Plugin.Config["Idle Fade", "Enabled"].SetSerializedValue("false");
                EngineLoop.RunSeconds(0.5f);
            }
            // With idle fade off again the target stays at 1.
            Assert.Equal(1f, inventory.targetAlpha);
        }

        [Fact]
        public void Job44HudOpacityHalvesTheStockElementsClampedAtAFifth()
        {
            HUDManager hud = HUDManager.Instance;
            var opacity = _plugin.Plugin.Config["Theme", "HUD Opacity"];
            try
            {
                // An opacity of 0.5 halves both the inventory target and the chat alpha.
                opacity.SetSerializedValue("0.5");
                EngineLoop.RunSeconds(0.5f);
                Assert.Equal(new[] { 0.5f, 0.5f }, new[] { hud.Inventory.targetAlpha, hud.Chat.canvasGroup.alpha });
                // 0.05 is below the floor, so the target clamps to 0.2.
                opacity.SetSerializedValue("0.05");
                EngineLoop.RunSeconds(0.5f);
                Assert.Equal(0.2f, hud.Inventory.targetAlpha, 3);
            }
            finally
            {
                opacity.SetSerializedValue("1");
                EngineLoop.RunSeconds(0.5f);
            }
            Assert.Equal(1f, hud.Inventory.targetAlpha);
        }

        [Fact]
        public void Job45HudScaleShrinksTheContainerAndCounterScalesTheScan()
        {
            Transform container = HUDManager.Instance.HUDContainer.transform;
            Transform scan = HostRoot.transform.Find("Prefabs/Scan");
            var scale = _plugin.Plugin.Config["Theme", "HUD Scale"];
            try
            {
                // Three frames let the new scale reach the transforms.
                scale.SetSerializedValue("0.8");
                EngineLoop.RunFrames(3);
                // The container and the scan's parent shrink to 0.8 while the scan itself gets
                // 1.25, which is 1 / 0.8, so the scan keeps its size on screen.
                Assert.Equal(new[] { 0.8f, 0.8f, 1.25f }, new[] { container.localScale.x, scan.parent.localScale.x, scan.localScale.x }, new FloatNear());
            }
            finally
            {
                scale.SetSerializedValue("1");
                EngineLoop.RunFrames(3);
            }
            // Back at 1 the container returns to unit scale.
            Assert.Equal(Vector3.one, container.localScale);
        }

        [Fact]
        public void Job46InsanityOverFourTenthsFlickersThenDarkensTheHudForSeconds()
        {
            StartOfRound.Instance.StartGame();
            // Seven seconds lets the landing hide finish, so the host starts at full alpha.
            EngineLoop.RunSeconds(7f);
            try
            {
                Assert.Equal(1f, HostRoot.alpha);
                // Half the maximum insanity is above the 0.4 line the effect starts at.
                Player.insanityLevel = Player.maxInsanityLevel * 0.5f;
                EngineLoop.RunSeconds(2f);
                // Two seconds later the host is dark and GameplayUiVisibility reports not visible;
                // four seconds after that the HUD is back.
                Assert.Equal(0f, HostRoot.alpha);
                Assert.False(GameplayUiVisibility.IsVisible);
                EngineLoop.RunSeconds(4f);
                Assert.Equal(1f, HostRoot.alpha);
            }
            finally
            {
                // Insanity is reset and the ship leaves, with five seconds for the flight, so the
                // next test starts in orbit.
                Player.insanityLevel = 0f;
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(5f);
            }
        }

        [Fact]
        public void Job48ALocalHitDipsTheHudWithAHitFlickerSound()
        {
            try
            {
                // A 20-point hit sets the flicker strength to 0.4 and picks one of three
                // hit-flicker sounds.
                Player.DamagePlayer(20);
                Assert.Equal(0.4f, HudHitFlicker.Strength, 3);
                Assert.Contains(HudHitFlicker.Sound, new[] { HudSound.HitFlicker1, HudSound.HitFlicker2, HudSound.HitFlicker3 });
                EngineLoop.RunSeconds(0.2f);
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(true), s => s.name == "SYVADEX_HudThemeAudio" && s.isPlaying);
                // After 0.2 seconds the inventory target has dipped to about 0.42, checked to two
                // places.
                Assert.Equal(0.42f, HUDManager.Instance.Inventory.targetAlpha, 2);
            }
            finally
            {
                // Reviving and waiting three seconds lets the dip end, so the target is back at 1.
                StartOfRound.Instance.ReviveDeadPlayers();
                EngineLoop.RunSeconds(3f);
            }
            Assert.Equal(1f, HUDManager.Instance.Inventory.targetAlpha);
        }

        [Fact]
        public void Job50TheThemeAudioHasFiveHiddenVoicesAndAllTwentyFiveClips()
        {
            // The true argument includes inactive sources: five theme voices exist, and every
            // sound below HudSounds.Count has a clip longer than zero seconds.
            Assert.Equal(5, Object.FindObjectsOfType<AudioSource>(true).Count(s => s.name == "SYVADEX_HudThemeAudio"));
            Assert.All(Enumerable.Range(0, HudSounds.Count), i => Assert.True(HudThemeAudio.Seconds((HudSound)i) > 0f, ((HudSound)i).ToString()));
        }

        [Fact]
        public void Job47FearLoopsItsSoundAndDipsTheStockHudOpacity()
        {
            StartOfRound.Instance.StartGame();
            EngineLoop.RunSeconds(7f);
            // Samples the opacity multiplier over 120 frames and keeps the minimum, so a dip
            // anywhere in that window is caught.
            static float Lowest()
            {
                float lowest = 1f;
                for (int i = 0; i < 120; i++)
                {
                    EngineLoop.RunFrames(1);
                    lowest = Mathf.Min(lowest, HudOpacity.Multiplier);
                }
                return lowest;
            }
            // With no fear the HUD holds still after landing.
            float calm = Lowest(), lowest;
            try
            {
                // With fear at 0.3 the minimum must fall below 1 while a looping theme voice
                // plays.
                StartOfRound.Instance.fearLevel = 0.3f;
                lowest = Lowest();
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(true), s => s.name == "SYVADEX_HudThemeAudio" && s.loop && s.isPlaying);
            }
            finally
            {
                StartOfRound.Instance.fearLevel = 0f;
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(5f);
            }
            // The captured values are checked only after cleanup, so the game is already back in
            // orbit when a check fails.
            Assert.Equal(1f, calm);
            Assert.True(lowest < 1f);
            // With fear gone and the ship away, the multiplier is back at 1.
            Assert.Equal(1f, HudOpacity.Multiplier);
        }

        [Fact]
        public void Job47InsanityWithNoFearSoundsAnInsanityBurstOnTheVisor()
        {
            var theme = _plugin.Plugin.Config["Theme", "HUD Theme"];
            // The Immersive theme is set before the round starts, so the burst plays on the visor.
            theme.SetSerializedValue("Immersive");
            StartOfRound.Instance.StartGame();
            EngineLoop.RunSeconds(7f);
            AudioSource[] voices = Object.FindObjectsOfType<AudioSource>(true).Where(s => s.name == "SYVADEX_HudThemeAudio").ToArray();
            bool burst = false;
            try
            {
                // Insanity at 0.8 with fear left at 0; up to 900 frames are polled until a voice
                // plays a clip named with the insanity-burst- prefix.
                Player.insanityLevel = Player.maxInsanityLevel * 0.8f;
                for (int i = 0; i < 900 && !burst; i++)
                {
                    EngineLoop.RunFrames(1);
                    // A voice may have no clip, so clip is checked for null before its name is
                    // read.
                    burst = voices.Any(s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("insanity-burst-"));
                }
            }
            finally
            {
                Player.insanityLevel = 0f;
                theme.SetSerializedValue("Vanilla");
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(5f);
            }
            Assert.True(burst);
        }

        static int ReticleSegmentsDrawn()
        {
            // Returns 0 when the reticle host is absent; otherwise counts the active children
            // under ReticleSegments.
            GameObject reticle = GameObject.Find("ZENRIRIX_CombatReticleHud");
            return reticle == null ? 0 : reticle.transform.Find("ReticleSegments").Cast<Transform>().Count(t => t.gameObject.activeInHierarchy);
        }

        [Fact]
        public void Job37TheCrosshairShowsInPlayAndClosesInThePauseMenu()
        {
            var crosshair = _plugin.Plugin.Config["Elements", "Show Crosshair"];
            try
            {
                crosshair.SetSerializedValue("true");
                EngineLoop.RunFrames(3);
                // With the crosshair on, segments are drawn in play, and none are drawn while the
                // pause menu is open.
                Assert.True(ReticleSegmentsDrawn() > 0);
                Player.quickMenuManager.OpenQuickMenu();
                EngineLoop.RunFrames(3);
                Assert.Equal(0, ReticleSegmentsDrawn());
            }
            finally
            {
                // The quick menu is closed before the crosshair setting is turned off again.
                Player.quickMenuManager.CloseQuickMenu();
                crosshair.SetSerializedValue("false");
                EngineLoop.RunFrames(3);
            }
            Assert.Equal(0, ReticleSegmentsDrawn());
        }

        /// <summary>
        /// Implements no interface; a provider is taken on the strength of these method names
        /// alone.
        /// </summary>
        public sealed class RifleProvider
        {
            public ReticleShape ResolveWeaponShape(PlayerControllerB player) => ReticleShape.Rifle;
            public float ResolveWeaponRadius(PlayerControllerB player) => 14f;
        }

        [Fact]
        public void Job38AProviderMatchedByNameDrivesTheCrosshairAndAStaleUnregisterIsIgnored()
        {
            var provider = new RifleProvider();
            // Captures the log text written while the two registrations run.
            string log = _plugin.LogDuring(() =>
            {
                // A plain object has neither method, so it is rejected and its type name is
                // logged.
                Assert.False(CombatReticleProvider.RegisterProvider(new object()));
                Assert.True(CombatReticleProvider.RegisterProvider(provider));
            });
            try
            {
                Assert.Contains("Rejected reticle provider System.Object", log);
                Assert.Contains("Registered reticle provider " + typeof(RifleProvider).FullName, log);
                // Unregistering a different instance of the same type leaves the registered
                // provider in place and its reticle drawn.
                CombatReticleProvider.UnregisterProvider(new RifleProvider());
                Assert.True(CombatReticleProvider.IsRegistered);
                EngineLoop.RunSeconds(0.2f);
                Assert.True(ReticleSegmentsDrawn() > 0);
            }
            finally
            {
                // Unregistering the actual instance clears it; half a second later no segments are
                // drawn.
                CombatReticleProvider.UnregisterProvider(provider);
                EngineLoop.RunSeconds(0.5f);
            }
            Assert.False(CombatReticleProvider.IsRegistered);
            Assert.Equal(0, ReticleSegmentsDrawn());
        }

        [Fact]
        public void Job49LowHealthShowsTheVignetteAndTheArcUntilTheFeedbackIsTurnedOff()
        {
            var enabled = _plugin.Plugin.Config["Damage Feedback", "Enabled"];
            try
            {
                enabled.SetSerializedValue("true");
                // An 80-point mauling with a force along +z, so the hit has a direction for the
                // arc.
                Player.DamagePlayer(80, CauseOfDeath.Mauling, new Vector3(0f, 0f, 5f));
                EngineLoop.RunSeconds(0.2f);
                // The vignette's alpha is above zero and the directional damage host exists.
                Assert.True(GameObject.Find("ZENRIRIX_PlayerDangerHud").transform.Find("Vignette").GetComponent<UnityEngine.UI.Image>().color.a > 0f);
                Assert.NotNull(GameObject.Find("ZENRIRIX_DirectionalDamageHud"));
            }
            finally
            {
                enabled.SetSerializedValue("false");
                StartOfRound.Instance.ReviveDeadPlayers();
                EngineLoop.RunSeconds(3f);
            }
            // Once the feedback is off and the player is revived, both HUD objects are gone from
            // the scene.
            Assert.Null(GameObject.Find("ZENRIRIX_PlayerDangerHud"));
            Assert.Null(GameObject.Find("ZENRIRIX_DirectionalDamageHud"));
        }

        [Fact]
        public void Job36NeverHidesTheControlTipsUntilAnEscapePromptTakesSlotZero()
        {
            HUDManager hud = HUDManager.Instance;
            // The entry the plug-in reads (bound once per process: another test class may bind it first).
            var mode = ControlTipsVisibility.Mode;
            try
            {
                mode.Value = ControlTipsMode.Never;
                EngineLoop.RunSeconds(0.5f);
                // Never holds the tooltips under the "SYVADEX.ControlTipsNever" owner at alpha
                // zero.
                Assert.True(HudSuppressionRegistry.IsHeldBy(hud.Tooltips.canvasGroup, "SYVADEX.ControlTipsNever"));
                Assert.Equal(0f, hud.Tooltips.canvasGroup.alpha);
                // An escape prompt written to slot 0 with clearAllOther is a clearing write, so
                // the tips show at full alpha.
                hud.ChangeControlTip(0, "[Space] to escape", clearAllOther: true);
                EngineLoop.RunSeconds(0.5f);
                Assert.Equal(1f, hud.Tooltips.canvasGroup.alpha);
            }
            finally
            {
                // The tips are cleared before the mode goes back, so the escape prompt no longer
                // keeps them pinned.
                hud.ClearControlTips();
                mode.Value = ControlTipsMode.Vanilla;
                EngineLoop.RunSeconds(0.5f);
            }
            Assert.False(HudSuppressionRegistry.IsSuppressed(hud.Tooltips.canvasGroup));
            Assert.Equal(1f, hud.Tooltips.canvasGroup.alpha);
        }

        [Fact]
        public void Job36TheDropTipNamesTheReboundDiscardKey()
        {
            var theme = _plugin.Plugin.Config["Theme", "HUD Theme"];
            InputAction discard = InputSystem.actions.FindAction("Discard");
            // A fresh item named "Golden cup", so the drop tip has a name to show.
            var cup = new GameObject("Golden cup").AddComponent<GrabbableObject>();
            cup.itemProperties = new Item { itemName = "Golden cup" };
            try
            {
                theme.SetSerializedValue("Hairline");
                Player.SwitchToItemSlot(0, cup);
                EngineLoop.RunFrames(3);
                // Under the Hairline theme the drop tip names the default G binding.
                Assert.Contains(TipTexts(), t => t == "Drop Golden cup : [G]");
                // Rebinding Discard to X changes the tip within two frames.
                discard.ApplyBindingOverride(0, "<Keyboard>/x");
                EngineLoop.RunFrames(2);
                Assert.Contains(TipTexts(), t => t == "Drop Golden cup : [X]");
                // A tip the game wrote a frame before a switch: once its frames pass, the drop tip
                // that took its place is still the game's own line and follows the binding.
                HUDManager.Instance.ChangeControlTip(0, "Grab : [E]");
                EngineLoop.RunFrames(1);
                Player.SwitchToItemSlot(0, cup);
                // Eight frames let the earlier write's frames pass before the tip is read.
                EngineLoop.RunFrames(8);
                Assert.Contains(TipTexts(), t => t == "Drop Golden cup : [X]");
            }
            finally
            {
                // Restores the G binding, removes the item and goes back to the Vanilla theme.
                discard.ApplyBindingOverride(0, "<Keyboard>/g");
                Player.DestroyItemInSlot(0);
                theme.SetSerializedValue("Vanilla");
                EngineLoop.RunFrames(3);
            }
        }

        /// <summary>
        /// Reads the text of every TMP_Text under the host's ControlTips; inactive children are
        /// left out by the default call.
        /// </summary>
        static string[] TipTexts() => GameObject.Find("ZENRIRIX_GameplayHudHost").transform.Find("Prefabs/ControlTips")
            .GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();

        [Fact]
        public void TurretFocusFadesTheHostOnlyWhileStationsHide()
        {
            var stations = _plugin.Plugin.Config["Hide HUD", "At Stations"];
            try
            {
                // Turret focus fades the host while the "At Stations" hide is on.
                TurretFocusSignal.Set(true);
                EngineLoop.RunSeconds(0.3f);
                Assert.Equal(0f, HostRoot.alpha);
                // Turning that setting off shows the host although the focus is still set.
                stations.SetSerializedValue("false");
                EngineLoop.RunSeconds(0.3f);
                Assert.Equal(1f, HostRoot.alpha);
            }
            finally
            {
                TurretFocusSignal.Set(false);
                // Focus is cleared and the setting put back to true, so the host ends at full
                // alpha.
                stations.SetSerializedValue("true");
                EngineLoop.RunSeconds(0.3f);
            }
            Assert.Equal(1f, HostRoot.alpha);
        }

        [Fact]
        public void TheHideKeyIsIgnoredWhileTypingOrWithAModifier()
        {
            // While the player is typing chat, F10 leaves the HUD shown.
            Player.isTypingChat = true;
            Press(Key.F10);
            Player.isTypingChat = false;
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(1f, HostRoot.alpha);
            // With LeftCtrl held, F10 is ignored as well.
            Keyboard.current.Press(Key.LeftCtrl);
            Press(Key.F10);
            Keyboard.current.Release(Key.LeftCtrl);
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(1f, HostRoot.alpha);
        }
    }
}
