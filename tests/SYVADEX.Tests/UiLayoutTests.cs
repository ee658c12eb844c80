/*
 * Builds throwaway GameObjects to test two UI helpers: VanillaHudBox, which mirrors a stock
 * AspectRatioFitter onto followers, and ChatComposeLine, which formats the line being typed. Each
 * test destroys its objects at the end.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SYVADEX.Tests
{
    public class UiLayoutTests
    {
        [Fact]
        public void VanillaHudBoxSyncCopiesOnlyAChangedStockBoxToItsFollowers()
        {
            var stock = new GameObject("Stock", typeof(RectTransform)).AddComponent<AspectRatioFitter>();
            stock.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            stock.aspectRatio = 1.5f;
            var follower = new GameObject("Follower", typeof(RectTransform)).AddComponent<AspectRatioFitter>();
            var box = new VanillaHudBox(stock);
            // Follow copies the stock settings straight away, so the follower already reads 1.5.
            box.Follow(follower);

            Assert.Equal(1.5f, follower.aspectRatio);
            // Sync returns false while the stock box is unchanged and true once it differs,
            // copying the aspect mode along with the ratio.
            Assert.False(box.Sync());
            stock.aspectRatio = 2f;
            Assert.True(box.Sync());
            Assert.Equal(2f, follower.aspectRatio);
            Assert.Equal(AspectRatioFitter.AspectMode.FitInParent, follower.aspectMode);

            Object.DestroyImmediate(stock.gameObject);
            Object.DestroyImmediate(follower.gameObject);
        }

        [Fact]
        public void ChatComposeLineColoursTheNameAndKeepsTypedTagsLiteral()
        {
            var field = new GameObject("Field", typeof(RectTransform)).AddComponent<TMP_InputField>();
            field.text = "a<b";
            var line = new ChatComposeLine("<color=#FF0000>");

            // The typed '<' is wrapped in noparse so TextMeshPro shows it literally; passing false
            // returns an empty string.
            Assert.Equal("<color=#FF0000>Ann</color>: a<noparse><</noparse>b", line.Present("Ann", field, true));
            Assert.Equal("", line.Present("Ann", field, false));

            Object.DestroyImmediate(field.gameObject);
        }
    }
}
