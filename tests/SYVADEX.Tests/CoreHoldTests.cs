using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace SYVADEX.Tests
{
    // Rules of the project's classes that rest on the core replacement (critical prompt, surface ownership).
    public class CoreHoldTests
    {
        [Fact]
        public void EscapePromptPinsTipsOnlyFromAClearingWriteUntilItsTextGoes()
        {
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: false);
            Assert.False(ControlTipsVisibility.Pinned);
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: true);
            Assert.True(ControlTipsVisibility.Pinned);
            ControlTipCriticalFallback.Observe("[E] to escape", clearingSlot0Write: false);
            Assert.True(ControlTipsVisibility.Pinned);
            ControlTipCriticalFallback.Observe("Grab : [E]", clearingSlot0Write: false);
            Assert.False(ControlTipsVisibility.Pinned);
        }

        [Fact]
        public void TwentyFourHourClockYieldsWhileGeneralImprovementsOwnsTheClock()
        {
            bool giActive = false;
            ClockOwnership.RegisterKnownOwners(() => giActive);
            ClockFormatSettings.BindConfig(new ConfigFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cfg"), true));
            ClockFormatSettings.Format.Value = ClockFormat.TwentyFourHour;
            Assert.Equal(ClockFormat.TwentyFourHour, ClockFormatSettings.Effective);
            giActive = true;
            Assert.Equal(ClockFormat.TwelveHour, ClockFormatSettings.Effective);
            giActive = false;
        }
    }
}
