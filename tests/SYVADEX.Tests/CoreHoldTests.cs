/*
 * Checks three rules that rest on process-wide static state: the critical-prompt fallback that
 * pins the control tips, the clock format that gives way while another owner holds the clock, and
 * the Never hold on the tips canvas group. Each test calls static setters in a set order and then
 * reads static results. Each test puts back what it changed, so later tests in the shared "Plugin"
 * collection see stock values.
 */
using UnityEngine;
using Xunit;

namespace SYVADEX.Tests
{
    // Rules of the project's classes that rest on the core replacement (critical prompt, surface ownership).
    [Collection("Plugin")]
    public class CoreHoldTests
    {
        // The plug-in's fixture has bound the settings these rules read.
        public CoreHoldTests(PluginFixture plugin) { }

        [Fact]
        public void EscapePromptPinsTipsOnlyFromAClearingWriteUntilItsTextGoes()
        {
            // A non-clearing write of an escape prompt pins nothing; only a write that clears slot
            // 0 can start the pin.
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: false);
            Assert.False(ControlTipsVisibility.Pinned);
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: true);
            Assert.True(ControlTipsVisibility.Pinned);
            // Once pinned, later non-clearing writes of the same prompt keep the pin.
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: false);
            Assert.True(ControlTipsVisibility.Pinned);
            // The pin drops as soon as the observed text is no longer an escape prompt, which also
            // leaves the static flag false for later tests.
            ControlTipCriticalFallback.Observe("Grab : [E]", clearingSlot0Write: false);
            Assert.False(ControlTipsVisibility.Pinned);
        }

        [Fact]
        public void TwentyFourHourClockYieldsWhileGeneralImprovementsOwnsTheClock()
        {
            bool giActive = false;
            // The lambda captures giActive, so flipping the local below changes what the
            // registered owner check reports without registering it again.
            ClockOwnership.RegisterKnownOwners(() => giActive);
            // Saved so the shared setting can be put back at the end of the test.
            ClockFormat before = ClockFormatSettings.Format.Value;
            ClockFormatSettings.Format.Value = ClockFormat.TwentyFourHour;
            Assert.Equal(ClockFormat.TwentyFourHour, ClockFormatSettings.Effective);
            giActive = true;
            // While the registered owner reports active, Effective falls back to twelve-hour even
            // though the setting still says twenty-four.
            Assert.Equal(ClockFormat.TwelveHour, ClockFormatSettings.Effective);
            giActive = false;
            ClockFormatSettings.Format.Value = before;
        }

        [Fact]
        public void NeverHidesTheTipsUntilAnEscapePromptAndHandsTheirAlphaBack()
        {
            // Both targetAlpha and the live alpha start at 0.7, so a handed-back alpha can be told
            // apart from a default of 1.
            var tips = new HUDElement { canvasGroup = new GameObject("Tooltips").AddComponent<CanvasGroup>(), targetAlpha = 0.7f };
            tips.canvasGroup.alpha = 0.7f;
            ControlTipsNeverHold.Initialize();
            ControlTipsVisibility.Mode.Value = ControlTipsMode.Never;
            // With the mode at Never, Sync zeroes this element's canvas group alpha.
            ControlTipsNeverHold.Sync(tips);
            Assert.Equal(0f, tips.canvasGroup.alpha);
            // A clearing escape-prompt write lifts the hold and gives back the 0.7 the element
            // had.
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: true);
            Assert.Equal(0.7f, tips.canvasGroup.alpha);
            // Observing null counts as the prompt's text going, so the hold takes the alpha back
            // to zero.
            ControlTipCriticalFallback.Observe(null, clearingSlot0Write: false);
            Assert.Equal(0f, tips.canvasGroup.alpha);
            ControlTipsVisibility.Mode.Value = ControlTipsMode.Vanilla;
            // Shutdown, after the mode is back to Vanilla, restores the 0.7 again; the test object
            // is then destroyed.
            ControlTipsNeverHold.Shutdown();
            Assert.Equal(0.7f, tips.canvasGroup.alpha);
            Object.DestroyImmediate(tips.canvasGroup.gameObject);
        }
    }
}
