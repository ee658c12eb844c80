using System;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    /// <summary>Jobs 18–35 (HUD elements), one short test a job, through the plug-in as the Host loads it.</summary>
    [Collection("Plugin")]
    public class JobsHudElementTests
    {
        /// <summary>
        /// The shared fixture supplies the loaded plug-in (its Config is where With reads and
        /// writes) and LogDuring, which captures the log while an action runs.
        /// </summary>
        readonly PluginFixture _plugin;

        public JobsHudElementTests(PluginFixture plugin) => _plugin = plugin;

        HUDManager Hud => HUDManager.Instance;
        static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

        /// <summary>Sets a config value for the action, then puts the old one back.</summary>
        void With(string section, string key, string value, Action action)
        {
            var entry = _plugin.Plugin.Config[section, key];
            // The serialized text is captured before the change so the finally block can write it
            // back even when an assert inside the action throws.
            string old = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
            // After restoring, two frames let the plug-in react to the old value before the next
            // test runs.
            try { action(); }
            finally { entry.SetSerializedValue(old); EngineLoop.RunFrames(2); }
        }

        /// <summary>
        /// Three frames after the theme switch give the Hairline objects time to be built before
        /// the action looks for them. With switches the theme back afterwards.
        /// </summary>
        void Hairline(Action action) => With("Theme", "HUD Theme", "Hairline", () => { EngineLoop.RunFrames(3); action(); });

        /// <summary>
        /// The first path segment must be a root object's name and the rest is resolved with
        /// Transform.Find under it, so "Systems/Canvas/X" becomes root "Systems" plus
        /// Find("Canvas/X"). Passing true to FindObjectsOfType also takes inactive objects, so
        /// inactive roots are found too. Distinct keeps one entry for each root. A missing node
        /// gives null, so tests can assert that something is absent.
        /// </summary>
        static Transform Node(string path)
        {
            foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.root.gameObject).Distinct())
            {
                if (root.name == path) return root.transform;
                if (path.StartsWith(root.name + "/") && root.transform.Find(path.Substring(root.name.Length + 1)) is Transform t) return t;
            }
            return null;
        }

        /// <summary>
        /// Gives null when the node is missing or has no TMP_Text.
        /// </summary>
        static string Text(string path) => Node(path)?.GetComponent<TMP_Text>()?.text;

        const string Host = "Systems/Canvas/ZENRIRIX_GameplayHudHost";

        [Fact]
        public void Job18_HostHoldsEveryLayerAndPublishesAScreenResize()
        {
            // The six layers must sit under the gameplay host, and the four full-screen layers
            // must be its siblings under the canvas.
            Assert.True(new[] { "PlayerInfo", "Hotbar", "RightStack", "CenterAlerts", "EdgeAlerts", "Prefabs" }.All(l => Node(Host + "/" + l) != null));
            Assert.True(new[] { "ZENRIRIX_PlanetCardLayer", "ZENRIRIX_LoadingLayer", "ZENRIRIX_RoundEndGlassGate", "ZENRIRIX_DeathLayer" }
                .All(l => Node("Systems/Canvas/" + l) != null));
            // The handler is removed in finally so it stops counting once this test ends; the
            // screen goes back to 1920×1080 there as well.
            int changes = 0;
            Action count = () => changes++;
            GameplayHudMotion.LayoutChanged += count;
            try
            {
                Screen.SetSize(1280, 720);
                // Two frames let the plug-in notice the new size and raise LayoutChanged at least
                // once.
                EngineLoop.RunFrames(2);
            }
            finally
            {
                Screen.SetSize(1920, 1080);
                EngineLoop.RunFrames(2);
                GameplayHudMotion.LayoutChanged -= count;
            }
            Assert.True(changes > 0);
        }

        [Fact]
        public void Job21_HotbarSuppressesTheStockInventoryWhileHairlineDrawsIt()
        {
            // The frame is captured before the theme switch. Under Hairline its CanvasGroup must
            // be registered as suppressed with alpha 0. Once the theme reverts, the group may be
            // gone (null) or still present but no longer suppressed, and either is accepted.
            GameObject frame = Hud.itemSlotIconFrames[0].gameObject;
            Hairline(() =>
            {
                Assert.True(HudSuppressionRegistry.IsSuppressed(frame.GetComponent<CanvasGroup>()));
                Assert.Equal(0f, frame.GetComponent<CanvasGroup>().alpha);
            });
            CanvasGroup left = frame.GetComponent<CanvasGroup>();
            Assert.True(left == null || !HudSuppressionRegistry.IsSuppressed(left));
        }

        [Fact]
        public void Job23_WeightInKilograms()
        {
            // The carried weight is saved and put back afterwards, and the counter is redrawn so
            // later tests see the stock reading.
            float carried = Player.carryWeight;
            With("Elements", "Weight Unit", "Kilograms", () =>
            {
                Player.carryWeight = 1.2f;
                Hud.UpdateWeightCounter();
                // With Kilograms selected, a carryWeight of 1.2 must read exactly "10 kg".
                Assert.Equal("10 kg", Hud.weightCounter.text);
            });
            Player.carryWeight = carried;
            Hud.UpdateWeightCounter();
        }

        [Fact]
        public void Job24_TwentyFourHourClock()
        {
            // The entry the plug-in reads (CoreHoldTests may have bound it to a file of its own before the plug-in loaded).
            var format = ClockFormatSettings.Format;
            // The old format is put back in finally so later clock tests keep their own format.
            ClockFormat old = format.Value;
            format.Value = ClockFormat.TwentyFourHour;
            try
            {
                // 822 of the 1080 minutes of an 18-hour day is 13 h 42 min in. The expected 19:42
                // therefore places the day's start at 6:00.
                Hud.SetClock(822f / 1080f, 18f, false);
                Assert.Equal("19:42", Hud.clockNumber.text);
            }
            finally { format.Value = old; }
        }

        [Fact]
        public void Job24_AClockModTakesTheClockNotTheVitalsUntilStatusTextCoverageIsOn()
        {
            // Announcing BetterClock by its GUID alone is enough for the ownership resolver. In
            // finally the entry is removed, then Resolve and three frames hand the clock back.
            BepInEx.Bootstrap.Chainloader.PluginInfos[ClockOwnership.BetterClockGuid] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin(ClockOwnership.BetterClockGuid, "BetterClock", "1.0.0") };
            try
            {
                Hairline(() =>
                {
                    HudSurfaceOwnership.Resolve();
                    EngineLoop.RunFrames(3);
                    // With the clock mod present, the clock surface belongs to a mod, so the
                    // themed clock is absent while the themed vitals still appear. Turning Status
                    // Text Coverage on brings the themed clock back.
                    Assert.Equal(HudSurfaceOwnerKind.Mod, HudSurfaceOwnership.OwnerOf(HudSurface.Clock).Kind);
                    Assert.Null(Node(Host + "/Prefabs/Clock/ZENRIRIX_Clock"));
                    Assert.NotNull(Node(Host + "/Prefabs/Vitals/ZENRIRIX_Vitals"));
                    With("Elements", "Status Text Coverage", "On", () =>
                    {
                        HudSurfaceOwnership.Resolve();
                        EngineLoop.RunFrames(3);
                        Assert.NotNull(Node(Host + "/Prefabs/Clock/ZENRIRIX_Clock"));
                    });
                });
            }
            finally
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(ClockOwnership.BetterClockGuid);
                HudSurfaceOwnership.Resolve();
                EngineLoop.RunFrames(3);
            }
        }

        [Fact]
        public void Job24_TheClockFormatHelpNamesTheClockModByItsName()
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[ClockOwnership.BetterClockGuid] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin(ClockOwnership.BetterClockGuid, "BetterClock", "1.0.0") };
            try
            {
                HudSurfaceOwnership.Resolve();
                // The settings registry is found by its capability id. Single throws if the
                // clock-format row is missing or listed twice.
                Assert.True(ZENRIRIXCore.Modules.ModuleCapabilityRegistry.TryGet(NativeSettingsRegistry.CapabilityId, out NativeSettingsRegistry settings));
                HudSettingsControl row = Enumerable.Range(0, settings.Count).Select(settings.ControlAt).Single(c => c.Id == "zenririx.ui.clock-format");
                // The help text names the mod by its display name, not by its GUID.
                Assert.Equal("Off while LCBetterClock runs the clock.", row.Description);
            }
            finally
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(ClockOwnership.BetterClockGuid);
                HudSurfaceOwnership.Resolve();
            }
        }

        [Fact]
        public void Job25_HiddenCompassIsSuppressedAndReleased()
        {
            // The compass group is captured once. Hidden must suppress it at alpha 0, and
            // restoring the setting must release it.
            CanvasGroup group = Hud.Compass.canvasGroup;
            With("Elements", "Compass Visibility", "Hidden", () =>
            {
                EngineLoop.RunFrames(2);
                Assert.True(HudSuppressionRegistry.IsSuppressed(group));
                Assert.Equal(0f, group.alpha);
            });
            Assert.False(HudSuppressionRegistry.IsSuppressed(group));
        }

        [Fact]
        public void Job28_GlobalNotificationBecomesAHairlineCard()
        {
            Hairline(() =>
            {
                Hud.DisplayGlobalNotification("Power surge");
                EngineLoop.RunFrames(3);
                string lane = Host + "/Prefabs/Notifications/ZENRIRIX_Notifications/Global/Card0";
                // The two texts are joined because the notification text may land in either the
                // card's header or its body. The stock animator's group must stay suppressed while
                // the card shows.
                Assert.Contains("Power surge", Text(lane + "/Header") + Text(lane + "/Body"));
                Assert.True(HudSuppressionRegistry.IsSuppressed(Hud.globalNotificationAnimator.GetComponent<CanvasGroup>()));
            });
        }

        [Fact]
        public void Job19_VitalsControllerPushesHealthIntoTheHairlineVitals()
        {
            Hairline(() =>
            {
                // The controller must exist under PlayerInfo. After 30 damage, the themed health
                // text must equal the player's health as a plain number. Reviving afterwards gives
                // later tests a living player at 100.
                Assert.NotNull(Node(Host + "/PlayerInfo/ZENRIRIX_NativePlayerHudController"));
                Player.DamagePlayer(30, CauseOfDeath.Bludgeoning);
                EngineLoop.RunFrames(3);
                Assert.Equal(Player.health.ToString(), Text(Host + "/Prefabs/Vitals/ZENRIRIX_Vitals/Health"));
                StartOfRound.Instance.ReviveDeadPlayers();
            });
        }

        [Fact]
        public void Job20_PlanetCardParksTheStockCardAndPlaysTheThemedIntro()
        {
            Hairline(() =>
            {
                StartOfRound.Instance.StartGame();
                EngineLoop.RunSeconds(3.3f);
                Assert.Equal("ZENRIRIX_PlanetCardLayer", Hud.planetIntroAnimator.transform.parent.parent.name);
                Assert.Contains(StartOfRound.Instance.currentLevel.PlanetName, Text("Systems/Canvas/ZENRIRIX_PlanetCardLayer/Prefabs/ZENRIRIX_PlanetCard/Header/Name"));
                Land();
                // The setting applies under Hairline: turned off, the next landing shows no card.
                With("Elements", "Show Planet Information", "false", () =>
                {
                    // With Show Planet Information off, the stock card must be inactive and the
                    // themed card must have no name text.
                    StartOfRound.Instance.StartGame();
                    EngineLoop.RunSeconds(3.3f);
                    Assert.False(Hud.planetIntroAnimator.gameObject.activeInHierarchy);
                    Assert.Null(Text("Systems/Canvas/ZENRIRIX_PlanetCardLayer/Prefabs/ZENRIRIX_PlanetCard/Header/Name"));
                    Land();
                });
            });
        }

        /// <summary>Ends the round begun by StartGame: take off, wait for the ship to be back in orbit.</summary>
        static void Land()
        {
            // The first wait lets the opening sequence reach its open doors. After ShipLeave,
            // EndOfGame takes 3 s of waits before SetShipReadyToLand, so the second 4 s puts the
            // ship back in orbit. Without it, the next StartGame would return at once because
            // inShipPhase would still be false.
            EngineLoop.RunSeconds(4f);
            StartOfRound.Instance.ShipLeave();
            EngineLoop.RunSeconds(4f);
        }

        /// <summary>
        /// Ammo implements no interface; it only has a TryGetHotbarAmmo method of the expected
        /// shape, which RegisterProvider binds. It always reports 3 rounds of 8.
        /// </summary>
        public sealed class Ammo
        {
            public bool TryGetHotbarAmmo(GrabbableObject item, out int rounds, out int capacity) { rounds = 3; capacity = 8; return true; }
        }

        [Fact]
        public void Job22_AmmoProviderIsBoundAndAWrongShapeDoesNotDisplaceIt()
        {
            var provider = new Ammo();
            // A plain object has no such method, so it is refused and logged, and the first
            // provider stays bound. Any item then reads 3 of 8 through Source. The provider is
            // unregistered in finally.
            string log = _plugin.LogDuring(() =>
            {
                Assert.True(HotbarAmmoProvider.RegisterProvider(provider));
                Assert.False(HotbarAmmoProvider.RegisterProvider(new object()));
            });
            try
            {
                Assert.Contains("Registered hotbar ammo provider " + typeof(Ammo).FullName + ": bound TryGetHotbarAmmo", log);
                Assert.Contains("Rejected hotbar ammo provider System.Object", log);
                Assert.True(HotbarAmmoProvider.Source.TryRead(new GameObject("Gun").AddComponent<GrabbableObject>(), out int rounds, out int capacity));
                Assert.Equal((3, 8), (rounds, capacity));
            }
            finally { HotbarAmmoProvider.UnregisterProvider(provider); }
        }

        [Fact]
        public void Job26_HairlineChatShowsTheLogWithTheNameTagInTheAccent()
        {
            Hairline(() =>
            {
                // The stock chat gets a red name tag, and after three frames the themed log must
                // show the same line with its colour replaced by the Hairline accent. The stock
                // text is cleared before the assert so a failure cannot leave the chat line
                // behind.
                Hud.chatText.text = "<color=#FF0000>Ann</color>: hi";
                EngineLoop.RunFrames(3);
                string log = Text(Host + "/Prefabs/Chat/ZENRIRIX_Chat/Log");
                Hud.chatText.text = "";
                Assert.Equal("<color=#" + ColorUtility.ToHtmlStringRGB(SYVADEX.Themes.Hairline.HairlineStyle.Accent) + ">Ann</color>: hi", log);
            });
        }

        /// <summary>A scrap scan node 3 m ahead of the local player.</summary>
        internal static ScanNodeProperties ScrapNode(string header, int value)
        {
            // Node type 2 is scrap. The node sits 3 m along world forward from the player, which
            // gives the "3 m" the scan tests expect. Callers destroy it when done.
            var node = new GameObject("ScanNode " + header).AddComponent<ScanNodeProperties>();
            node.nodeType = 2;
            node.scrapValue = value;
            node.headerText = header;
            node.transform.position = Player.transform.position + Vector3.forward * 3f;
            return node;
        }

        [Fact]
        public void Job29_HairlineScanTagReadsValueAndDistance()
        {
            ScanNodeProperties node = ScrapNode("Golden cup", 120);
            Hairline(() =>
            {
                // Half a second passes before the scan. The tag must show the header uppercased in
                // brackets and a sub line with the value and the 3 m distance. Destroying the node
                // and running two frames clears the tag for later tests.
                EngineLoop.RunSeconds(0.5f);
                Hud.PingScan_performed();
                EngineLoop.RunFrames(30);
                string tag = Host + "/Prefabs/Scan/ZENRIRIX_Scan/Nodes/Node0";
                Assert.Equal("[GOLDEN CUP]", Text(tag + "/Header"));
                Assert.Equal("$120 · 3 m", Text(tag + "/Sub"));
                UnityEngine.Object.Destroy(node.gameObject);
                EngineLoop.RunFrames(2);
            });
        }

        [Fact]
        public void Job29_HoldingTheScanKeyPinsTheScannedItem()
        {
            ScanNodeProperties node = ScrapNode("Golden cup", 120);
            Hairline(() =>
            {
                EngineLoop.RunSeconds(0.5f);
                Hud.PingScan_performed();
                UnityEngine.InputSystem.InputAction scan = UnityEngine.InputSystem.InputSystem.actions.FindAction("PingScan");
                // Keeping PingScan held for a second after the scan must pin the item, and the
                // pin's sub line then carries the same value and distance.
                scan.Held = true;
                EngineLoop.RunSeconds(1f);
                scan.Held = false;
                Assert.Equal("PINNED · $120 · 3 m", Text(Host + "/Prefabs/Scan/ZENRIRIX_Scan/Pins/Pin0/Sub"));
                UnityEngine.Object.Destroy(node.gameObject);
                EngineLoop.RunFrames(2);
            });
        }

        [Fact]
        public void Job30_WeightCounterPulsesAndSettles()
        {
            EngineLoop.RunSeconds(0.3f);
            Transform counter = Hud.weightCounter.transform;
            // Redrawing the counter must pulse it above scale 1 within two frames. Half a second
            // later its scale must be back at exactly 1.
            Hud.UpdateWeightCounter();
            EngineLoop.RunFrames(2);
            Assert.True(counter.localScale.x > 1f);
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(1f, counter.localScale.x);
        }

        internal static GrabbableObject Scrap(string name, int value)
        {
            var item = new GameObject(name).AddComponent<GrabbableObject>();
            // The spawnPrefab gives the pickup display a model to show; the item is never placed
            // in the world.
            item.itemProperties = new Item { itemName = name, isScrap = true, spawnPrefab = new GameObject(name + " model") };
            item.scrapValue = value;
            return item;
        }

        [Fact]
        public void Job31_ScrapCollectedCardCarriesTheStockPopup()
        {
            Hairline(() =>
            {
                Hud.itemsToBeDisplayed.Add(Scrap("Golden cup", 120));
                Hud.DisplayNewScrapFound();
                EngineLoop.RunFrames(3);
                Transform cards = Node(Host + "/RightStack/ZENRIRIX_ScrapCollected");
                // Exactly one card under the scrap-collected stack may be active; Single throws
                // otherwise. It must carry the stock popup's two texts. The stock boxes are
                // deactivated afterwards so the next test starts with none showing.
                Transform shown = cards.Cast<Transform>().Single(t => t.gameObject.activeSelf);
                Assert.Equal("Golden cup collected!", shown.Find("Collected item").GetComponent<TMP_Text>().text);
                Assert.Equal("Value: $120", shown.Find("Collected value").GetComponent<TMP_Text>().text);
                foreach (ScrapItemHUDDisplay box in Hud.ScrapItemBoxes) box.UIContainer.gameObject.SetActive(false);
                EngineLoop.RunFrames(3);
            });
        }

        [Fact]
        public void Job31_HairlinePickupPostsARowAndHidesTheHologram()
        {
            Hairline(() =>
            {
                Hud.itemsToBeDisplayed.Add(Scrap("Brass bell", 60));
                Hud.DisplayNewScrapFound();
                EngineLoop.RunFrames(3);
                Assert.Equal("Brass bell", Text(Host + "/Prefabs/PickupRows/ZENRIRIX_PickupRows/Rows/Row0/Name"));
                // Under Hairline the pickup becomes a row, and every renderer in the stock boxes
                // must have forceRenderingOff set, which hides the item's 3D model.
                Assert.All(Hud.ScrapItemBoxes.SelectMany(b => b.UIContainer.GetComponentsInChildren<Renderer>(true)), r => Assert.True(r.forceRenderingOff));
                foreach (ScrapItemHUDDisplay box in Hud.ScrapItemBoxes) box.UIContainer.gameObject.SetActive(false);
                EngineLoop.RunFrames(3);
            });
        }

        [Fact]
        public void Job32_DeskSaleReceiptGroupsTheItemsAndTotals()
        {
            Hairline(() =>
            {
                var desk = new GameObject("Desk").AddComponent<DepositItemsDesk>();
                GrabbableObject cup = Scrap("Golden cup", 60), second = Scrap("Golden cup", 60);
                second.itemProperties = cup.itemProperties;
                var sold = new[] { cup, second, Scrap("Airhorn", 30) };
                desk.itemsOnCounter.AddRange(sold);
                desk.StartCoroutine(desk.delayedAcceptanceOfItems(0, sold));
                EngineLoop.RunSeconds(1.5f);
                string receipt = Host + "/Prefabs/DeskSale/ZENRIRIX_DeskSale";
                // The first row with a non-empty name is taken, so blank rows are skipped.
                Transform row = Node(receipt + "/Rows").Cast<Transform>().First(r => r.Find("Name").GetComponent<TMP_Text>().text.Length > 0);
                Assert.Equal("Golden cup (x2)", row.Find("Name").GetComponent<TMP_Text>().text);
                Assert.Equal("$120", row.Find("Value").GetComponent<TMP_Text>().text);
                int percent = Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100f);
                Assert.Equal("$150 × " + percent + "% =", Text(receipt + "/Total/Label"));
                Assert.Equal("$" + (int)(150 * StartOfRound.Instance.companyBuyingRate), Text(receipt + "/Total/Value"));
                UnityEngine.Object.Destroy(desk.gameObject);
                EngineLoop.RunSeconds(10f);
            });
        }

        [Fact]
        public void Job33_RoundEndReportBindsTheThemedReport()
        {
            Hairline(() =>
            {
                StartOfRound.Instance.StartGame();
                // Six seconds cover the landing at 3 s and the open doors at 6 s. EndOfGame shows
                // the report page 1 s after ShipLeave and hides it at 2 s, so 1.5 s reads it while
                // it is up. With nothing collected, the footer shows 0 against the profit quota.
                // The last 3 s let the round end.
                EngineLoop.RunSeconds(6f);
                StartOfRound.Instance.ShipLeave();
                EngineLoop.RunSeconds(1.5f);
                string report = "Systems/Canvas/EndgameStats/Text/ZENRIRIX_RoundEnd/Report";
                Assert.Equal(Player.playerUsername, Text(report + "/Rows/Row0/Name"));
                Assert.Contains("COLLECTED 0 / " + TimeOfDay.Instance.profitQuota, Text(report + "/Footer"));
                EngineLoop.RunSeconds(3f);
            });
        }

        [Fact]
        public void Job34_LoadingCoverShowsTheMoonAndWeatherWhileLoading()
        {
            Hairline(() =>
            {
                StartOfRound.Instance.StartGame();
                // Five frames into loading, the cover must be visible and must mirror the moon
                // name and the stock loading text. Loading ends at 1 s, so at 1.5 s the cover must
                // be destroyed, inactive or fully transparent; the compound Assert.False accepts
                // any of the three.
                EngineLoop.RunFrames(5);
                string cover = "Systems/Canvas/ZENRIRIX_LoadingLayer/ZENRIRIX_Loading";
                Assert.Equal(StartOfRound.Instance.currentLevel.PlanetName, Text(cover + "/Moon"));
                Assert.Equal(Hud.loadingText.text, Text(cover + "/Status"));
                Assert.True(Node(cover).gameObject.activeInHierarchy);
                EngineLoop.RunSeconds(1.5f);
                Assert.False(Node(cover) != null && Node(cover).gameObject.activeInHierarchy && Node(cover).GetComponent<CanvasGroup>().alpha > 0f);
                Land();
            });
        }

        [Fact]
        public void Job35_DeathScreenShowsTheCauseUntilRevived()
        {
            Hairline(() =>
            {
                Player.KillPlayer(CauseOfDeath.Bludgeoning);
                EngineLoop.RunFrames(30);
                string screen = "Systems/Canvas/ZENRIRIX_DeathLayer/Prefabs/ZENRIRIX_DeathScreen";
                // The cause shown is the CauseOfDeath name. After the revive the screen must be
                // gone, inactive or transparent.
                Assert.Equal("Bludgeoning", Text(screen + "/Cause"));
                Assert.Equal(Player.playerUsername, Text(screen + "/Name"));
                StartOfRound.Instance.ReviveDeadPlayers();
                EngineLoop.RunFrames(30);
                Assert.False(Node(screen) != null && Node(screen).gameObject.activeInHierarchy && Node(screen).GetComponent<CanvasGroup>().alpha > 0f);
            });
        }

        [Fact]
        public void Job35_DeathScreenStillListsTheHeldItemsASecondAfterSettling()
        {
            Hairline(() =>
            {
                // The item is held in slot 0 before death, and 2.5 s after death the first item
                // row must still be active with its $80 value.
                Player.SwitchToItemSlot(0, Scrap("Golden cup", 80));
                EngineLoop.RunFrames(3);
                Player.KillPlayer(CauseOfDeath.Bludgeoning);
                EngineLoop.RunSeconds(2.5f);
                Transform item = Node("Systems/Canvas/ZENRIRIX_DeathLayer/Prefabs/ZENRIRIX_DeathScreen/Items/Item0");
                Assert.True(item.gameObject.activeSelf);
                Assert.Equal("$80", item.Find("Value").GetComponent<TMP_Text>().text);
                StartOfRound.Instance.ReviveDeadPlayers();
                EngineLoop.RunFrames(30);
            });
        }

        [Fact]
        public void Job27_HandsFullMovesIntoThePromptStackWhileAnotherModDrawsTheHotbar()
        {
            // Announcing HotbarPlus hands the hotbar to that mod, so the "Hands full" prompt must
            // move into the control tips and the stock two-handed text must be disabled. The item
            // is destroyed, and the entry is removed and ownership resolved again in finally.
            BepInEx.Bootstrap.Chainloader.PluginInfos["FlipMods.HotbarPlus"] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin("FlipMods.HotbarPlus", "HotbarPlus", "1.0.0") };
            try
            {
                Hairline(() =>
                {
                    HudSurfaceOwnership.Resolve();
                    var big = Scrap("Bottles", 40);
                    big.itemProperties.twoHanded = true;
                    Player.SwitchToItemSlot(0, big);
                    EngineLoop.RunFrames(5);
                    Assert.Contains(Node(Host + "/Prefabs/ControlTips").GetComponentsInChildren<TMP_Text>(), t => t.text == "Hands full");
                    Assert.False(Hud.holdingTwoHandedItem.enabled);
                    Player.DestroyItemInSlot(0);
                    EngineLoop.RunFrames(3);
                });
            }
            finally
            {
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("FlipMods.HotbarPlus");
                HudSurfaceOwnership.Resolve();
                EngineLoop.RunFrames(3);
            }
        }
    }
}
