/*
 * Checks HudElementHold against the live HUD from the shared fixture. Take marks stock element
 * canvas groups as held in HudSuppressionRegistry under the hold's owner name, skipping one
 * excepted element and any group whose transform contains a kept transform. Reassert works the
 * choice out again after the hierarchy changes, and Release drops the hold, so each test ends with
 * the registry clean for the rest of the collection.
 */
using System.Linq;
using SYVADEX;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    [Collection("Plugin")]
    public class HoldTests
    {
        readonly PluginFixture _plugin;

        public HoldTests(PluginFixture plugin) => _plugin = plugin;

        [Fact]
        public void AHoldTakesTheStockElementsButTheExceptedAndThoseHoldingAKeptTransform()
        {
            HUDManager hud = _plugin.Hud;
            var hold = new HudElementHold("test-hold");
            // The clock group's first child is kept, so the clock group that contains it must be
            // spared.
            Transform kept = hud.Clock.canvasGroup.transform.GetChild(0);
            hold.Take(hud, hud.Tooltips, new[] { kept }, 0f);
            // The buffer is sized to StockElementCount, and CopyGroups returns how many entries it
            // filled.
            var groups = new CanvasGroup[HudElementHold.StockElementCount];
            int count = hold.CopyGroups(groups);

            // Five groups are held: the tooltips are excepted and the clock contains the kept
            // child.
            Assert.Equal(5, count);
            Assert.DoesNotContain(hud.Tooltips.canvasGroup, groups);
            Assert.DoesNotContain(hud.Clock.canvasGroup, groups);
            Assert.All(groups.Take(count), g => Assert.True(HudSuppressionRegistry.IsHeldBy(g, "test-hold")));

            hold.Release(0f);
            Assert.False(hold.Held);
            Assert.False(HudSuppressionRegistry.IsHeldBy(hud.Chat.canvasGroup, "test-hold"));
        }

        [Fact]
        public void ReassertGivesBackAGroupThatCameToHoldAKeptTransform()
        {
            HUDManager hud = _plugin.Hud;
            var hold = new HudElementHold("test-hold");
            var card = new GameObject("Card", typeof(RectTransform)).transform;
            // A card outside the HUD is contained by no group, so nothing is spared and Chat is
            // held at first.
            hold.Take(hud, null, new[] { card }, 0f);
            Assert.True(HudSuppressionRegistry.IsHeldBy(hud.Chat.canvasGroup, "test-hold"));

            // Once the card is parented under Chat, Reassert gives Chat back while still holding
            // the others, such as Inventory.
            card.SetParent(hud.Chat.canvasGroup.transform, false);
            hold.Reassert(0f);
            Assert.False(HudSuppressionRegistry.IsHeldBy(hud.Chat.canvasGroup, "test-hold"));
            Assert.True(HudSuppressionRegistry.IsHeldBy(hud.Inventory.canvasGroup, "test-hold"));

            hold.Release(0f);
            // The card is destroyed only after Release, once the hold is done with it.
            Object.DestroyImmediate(card.gameObject);
        }
    }
}
