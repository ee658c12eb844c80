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
        readonly PluginFixture _plugin;

        public JobsHudElementTests(PluginFixture plugin) => _plugin = plugin;

        HUDManager Hud => HUDManager.Instance;
        static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

        /// <summary>Sets a config value for the action, then puts the old one back.</summary>
        void With(string section, string key, string value, Action action)
        {
            var entry = _plugin.Plugin.Config[section, key];
            string old = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
            try { action(); }
            finally { entry.SetSerializedValue(old); EngineLoop.RunFrames(2); }
        }

        void Hairline(Action action) => With("Theme", "HUD Theme", "Hairline", () => { EngineLoop.RunFrames(3); action(); });

        static Transform Node(string path)
        {
            foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.root.gameObject).Distinct())
            {
                if (root.name == path) return root.transform;
                if (path.StartsWith(root.name + "/") && root.transform.Find(path.Substring(root.name.Length + 1)) is Transform t) return t;
            }
            return null;
        }

        static string Text(string path) => Node(path)?.GetComponent<TMP_Text>()?.text;

        const string Host = "Systems/Canvas/ZENRIRIX_GameplayHudHost";

        [Fact]
        public void Job18_HostHoldsEveryLayerAndPublishesAScreenResize()
        {
            Assert.True(new[] { "PlayerInfo", "Hotbar", "RightStack", "CenterAlerts", "EdgeAlerts", "Prefabs" }.All(l => Node(Host + "/" + l) != null));
            Assert.True(new[] { "ZENRIRIX_PlanetCardLayer", "ZENRIRIX_LoadingLayer", "ZENRIRIX_RoundEndGlassGate", "ZENRIRIX_DeathLayer" }
                .All(l => Node("Systems/Canvas/" + l) != null));
            int changes = 0;
            Action count = () => changes++;
            GameplayHudMotion.LayoutChanged += count;
            try
            {
                Screen.SetSize(1280, 720);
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
            float carried = Player.carryWeight;
            With("Elements", "Weight Unit", "Kilograms", () =>
            {
                Player.carryWeight = 1.2f;
                Hud.UpdateWeightCounter();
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
            ClockFormat old = format.Value;
            format.Value = ClockFormat.TwentyFourHour;
            try
            {
                Hud.SetClock(822f / 1080f, 18f, false);
                Assert.Equal("19:42", Hud.clockNumber.text);
            }
            finally { format.Value = old; }
        }

        [Fact]
        public void Job25_HiddenCompassIsSuppressedAndReleased()
        {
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
                Assert.Contains("Power surge", Text(lane + "/Header") + Text(lane + "/Body"));
                Assert.True(HudSuppressionRegistry.IsSuppressed(Hud.globalNotificationAnimator.GetComponent<CanvasGroup>()));
            });
        }

        [Fact]
        public void Job19_VitalsControllerPushesHealthIntoTheHairlineVitals()
        {
            Hairline(() =>
            {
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
            });
        }

        /// <summary>Ends the round begun by StartGame: take off, wait for the ship to be back in orbit.</summary>
        static void Land()
        {
            EngineLoop.RunSeconds(4f);
            StartOfRound.Instance.ShipLeave();
            EngineLoop.RunSeconds(4f);
        }

        public sealed class Ammo
        {
            public bool TryGetHotbarAmmo(GrabbableObject item, out int rounds, out int capacity) { rounds = 3; capacity = 8; return true; }
        }

        [Fact]
        public void Job22_AmmoProviderIsBoundAndAWrongShapeDoesNotDisplaceIt()
        {
            var provider = new Ammo();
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
                Hud.chatText.text = "<color=#FF0000>Ann</color>: hi";
                EngineLoop.RunFrames(3);
                string log = Text(Host + "/Prefabs/Chat/ZENRIRIX_Chat/Log");
                Hud.chatText.text = "";
                Assert.Equal("<color=#" + ColorUtility.ToHtmlStringRGB(SYVADEX.Themes.Hairline.HairlineStyle.Accent) + ">Ann</color>: hi", log);
            });
        }

        [Fact]
        public void Job29_HairlineScanTagReadsValueAndDistance()
        {
            var node = new GameObject("ScanNode Golden cup").AddComponent<ScanNodeProperties>();
            node.nodeType = 2;
            node.scrapValue = 120;
            node.headerText = "Golden cup";
            node.transform.position = Player.transform.position + Vector3.forward * 3f;
            Hairline(() =>
            {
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
        public void Job30_WeightCounterPulsesAndSettles()
        {
            EngineLoop.RunSeconds(0.3f);
            Transform counter = Hud.weightCounter.transform;
            Hud.UpdateWeightCounter();
            EngineLoop.RunFrames(2);
            Assert.True(counter.localScale.x > 1f);
            EngineLoop.RunSeconds(0.5f);
            Assert.Equal(1f, counter.localScale.x);
        }
    }
}
