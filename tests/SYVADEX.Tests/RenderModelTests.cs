/*
 * Tests two render-model pieces by their observable results: the rain-height publication, which
 * reports a publish or unpublish change only when visibility flips, and the blood-splash binding,
 * which is given an event-owning type by Type and turns its three-argument bursts into the
 * five-argument callback.
 */
using System;
using SYVADEX;
using UnityEngine;
using Xunit;

namespace SYVADEX.Tests
{
    public class VisorRenderModelTests
    {
        [Fact]
        public void RainHeightPublishesOnceAndUnpublishesOnlyWhatWasUp()
        {
            // Trace: Step(true, 1.4) publishes and reads back wetness 1; Step(true, 0.3) reports
            // None while already up; Step(false) unpublishes and zeroes wetness; Clear then
            // reports None, since nothing is left up.
            var publication = new VisorRainHeightPublication();
            Assert.Equal(VisorRainPublishChange.Publish, publication.Step(true, 1.4f));
            Assert.Equal(1f, publication.Wetness);
            Assert.Equal(VisorRainPublishChange.None, publication.Step(true, 0.3f));
            Assert.Equal(VisorRainPublishChange.Unpublish, publication.Step(false, 0.3f));
            Assert.Equal(0f, publication.Wetness);
            Assert.Equal(VisorRainPublishChange.None, publication.Clear());
        }

        /// <summary>
        /// Stands in for a static signal type with a three-argument listener; Listener is internal
        /// so the test can fire it directly and then see whether Unsubscribe emptied it.
        /// </summary>
        static class PlainSignal
        {
            internal static Action<Vector3, Vector3, float> Listener;
            public static void Subscribe(Action<Vector3, Vector3, float> listener) => Listener = listener;
            /// <summary>
            /// A different delegate leaves the stored listener untouched.
            /// </summary>
            public static void Unsubscribe(Action<Vector3, Vector3, float> listener) { if (Listener == listener) Listener = null; }
        }

        [Fact]
        public void PlainBloodSignalForwardsBurstsAsUngibbedAndUntinted()
        {
            (bool gib, Color tint)? heard = null;
            // The plain kind carries no gib flag or tint, so the forwarded burst is expected as
            // false and Color.clear.
            var binding = new VisorBloodSplashBinding(typeof(PlainSignal), (o, d, w, gib, tint) => heard = (gib, tint));
            Assert.Equal(VisorBloodSplashBindingKind.Plain, binding.Kind);
            Assert.True(binding.Subscribe());
            PlainSignal.Listener(Vector3.zero, Vector3.up, 1f);
            Assert.Equal((false, Color.clear), heard);
            Assert.True(binding.Unsubscribe());
            Assert.Null(PlainSignal.Listener);
        }
    }
}
