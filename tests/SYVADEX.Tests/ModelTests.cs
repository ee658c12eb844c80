/*
 * Tests for parsing the tab-separated UI theme manifest, for the lane-based notification queue,
 * and for the hold-to-pin timer. The queue reads time through a closure over _now, so each test
 * advances time by assigning _now before calling Post or Tick. Ranking is by tier first and then
 * by recency. Each lane is capped at MaxAlivePerLane.
 */
using System.Linq;
using SYVADEX;
using Xunit;

namespace SYVADEX.Tests
{
    public class UiThemeManifestTests
    {
        [Fact]
        public void ParseKeepsGoodLinesSkipsBlankOnesAndCountsMalformed()
        {
            // The BOM is stripped and each field is trimmed. Blank or whitespace-only lines are
            // skipped without being counted. The line with a trailing empty field, the line with
            // an empty middle field and the one-field line make 3 malformed lines.
            var text = "\uFEFFhud \t sprite\t icons/a \r\n\n   \nhud\tprefab\tVitals\t\nhud\t\tx\nonly-one-field\nhud\tfont-static\tfonts/main\n";
            var manifest = UiThemeManifest.Parse(text);

            Assert.Equal(new[] { "hud|sprite|icons/a", "hud|font-static|fonts/main" },
                manifest.Entries.Select(e => e.Theme + "|" + e.Kind + "|" + e.Address));
            Assert.Equal(3, manifest.MalformedLines);
        }

        [Fact]
        public void ParseOfNullGivesNothing()
        {
            // Null input gives an empty manifest with zero malformed lines.
            var manifest = UiThemeManifest.Parse(null);
            Assert.Empty(manifest.Entries);
            Assert.Equal(0, manifest.MalformedLines);
        }
    }

    public class NotificationQueueTests
    {
        /// <summary>
        /// Fake clock that the queue reads through the lambda in NewQueue.
        /// </summary>
        float _now;

        NotificationQueue NewQueue() =>
            new NotificationQueue(new NotificationDurations(5f, 5f, 5f, 3f), () => _now);

        [Fact]
        public void TopThreeByTierAreShownNewestFirstAndTheRestOverflow()
        {
            // Danger "b" makes the top three over the newer Info "a", and the three are then shown
            // newest first. "a", the oldest Info, is the single overflow.
            var queue = NewQueue();
            queue.Post(NotificationLane.Tip, NotificationTier.Info, "a", null);
            _now = 1f;
            queue.Post(NotificationLane.Tip, NotificationTier.Danger, "b", null);
            _now = 2f;
            queue.Post(NotificationLane.Tip, NotificationTier.Info, "c", null);
            _now = 3f;
            queue.Post(NotificationLane.Tip, NotificationTier.Info, "d", null);

            Assert.Equal(3, queue.VisibleCount(NotificationLane.Tip));
            Assert.Equal(new[] { "d", "c", "b" },
                Enumerable.Range(0, 3).Select(i => queue.GetVisible(NotificationLane.Tip, i).Header));
            Assert.Equal(1, queue.Overflow(NotificationLane.Tip));
        }

        [Fact]
        public void IdenticalPostInsideTheWindowRefreshesInsteadOfAdding()
        {
            // The refresh at 1.5 restarts the 5-second life, so the entry is still alive at 6 and
            // gone at 7.
            var queue = NewQueue();
            queue.Post(NotificationLane.Global, NotificationTier.Info, "same", "body");
            _now = 1.5f;
            queue.Post(NotificationLane.Global, NotificationTier.Info, "same", "body");
            Assert.Equal(1, queue.AliveCount(NotificationLane.Global));

            _now = 6f; // past the first post's lifetime, inside the refreshed one
            queue.Tick();
            Assert.Equal(1, queue.AliveCount(NotificationLane.Global));
            _now = 7f;
            queue.Tick();
            Assert.Equal(0, queue.AliveCount(NotificationLane.Global));
        }

        [Fact]
        public void FullLaneDropsANewRecordRankedBelowEveryone()
        {
            var queue = NewQueue();
            // With the lane full of Warnings, an Info post ranks below all of them and is dropped.
            // A Danger post takes a place, shows first, and the count stays at the cap.
            for (var i = 0; i < NotificationQueue.MaxAlivePerLane; i++)
                queue.Post(NotificationLane.Status, NotificationTier.Warning, "w" + i, null);
            queue.Post(NotificationLane.Status, NotificationTier.Info, "low", null);
            Assert.Equal(NotificationQueue.MaxAlivePerLane, queue.AliveCount(NotificationLane.Status));

            queue.Post(NotificationLane.Status, NotificationTier.Danger, "high", null);
            Assert.Equal("high", queue.GetVisible(NotificationLane.Status, 0).Header);
            Assert.Equal(NotificationQueue.MaxAlivePerLane, queue.AliveCount(NotificationLane.Status));
        }

        [Fact]
        public void StatusWithTheSameHeadlineReplacesTheBody()
        {
            var queue = NewQueue();
            // The headline is the text before the first newline, and leading blank lines are
            // trimmed from the body. A second post with the same headline replaces the body.
            queue.PostStatus("Low oxygen\n\nLevel 12%");
            queue.PostStatus("Low oxygen\nLevel 8%");
            Assert.Equal(1, queue.AliveCount(NotificationLane.Status));
            var entry = queue.GetVisible(NotificationLane.Status, 0);
            Assert.Equal("Low oxygen", entry.Header);
            Assert.Equal("Level 8%", entry.Body);
        }
    }

    public class ScanPinHoldTests
    {
        [Fact]
        public void AHeldPressPinsOnceAtTheHoldTime()
        {
            // Armed at 2 with a 0.5 s hold, the pin fires exactly once at 2.5. Later ticks while
            // still held return false.
            var hold = new ScanPinHold();
            hold.Arm(2f);
            Assert.False(hold.Tick(true, true, 2.4f));
            Assert.True(hold.Tick(true, true, 2.5f));
            Assert.False(hold.Tick(true, true, 3f));
        }

        [Fact]
        public void ReleasingOrTurningTheSettingOffDropsTheArm()
        {
            var hold = new ScanPinHold();
            hold.Arm(0f);
            // A tick with the setting off clears the arm, so a later tick past the hold time does
            // not fire.
            Assert.False(hold.Tick(true, false, 0.1f));
            Assert.False(hold.Tick(true, true, 1f));

            hold.Arm(0f);
            Assert.False(hold.Tick(false, true, 0.2f));
            Assert.False(hold.Armed);
        }
    }
}
