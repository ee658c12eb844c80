/*
 * Tests for pure rules: visor-rain gating, weather, fog beads, drop merging, sprint shedding and
 * rates; rain-tile mip choice; the native-settings dirty ledger; and danger-HUD math for vignette,
 * heartbeat, flash and damage arc. All of these are static functions or small value state, so they
 * run without a scene, apart from the Vector3 arguments.
 */
using SYVADEX;
using Xunit;
using R = SYVADEX.VisorRainGateReason;

namespace SYVADEX.Tests
{
    public class VisorRainModelTests
    {
        [Fact]
        public void GateNamesTheFirstFailingConditionInOrder()
        {
            // Each step flips one argument so the next check in order is the first to fail:
            // RowOff, Dead, NotControlled, Indoors, NoRainWeather, Covered, and finally Raining.
            Assert.Equal(R.RowOff, VisorRainModel.Gate(false, false, false, true, false, true));
            Assert.Equal(R.Dead, VisorRainModel.Gate(true, false, false, true, false, true));
            Assert.Equal(R.NotControlled, VisorRainModel.Gate(true, true, false, true, false, true));
            Assert.Equal(R.Indoors, VisorRainModel.Gate(true, true, true, true, false, true));
            Assert.Equal(R.NoRainWeather, VisorRainModel.Gate(true, true, true, false, false, true));
            Assert.Equal(R.Covered, VisorRainModel.Gate(true, true, true, false, true, true));
            Assert.Equal(R.Raining, VisorRainModel.Gate(true, true, true, false, true, false));
        }

        [Fact]
        public void StormAndRainComeFromTheEffectOrTheLevelWeather()
        {
            // Storm comes from the flag or a level weather value of 2. Rain comes from either flag
            // or a value of 1. A value of 3 with no flags gives neither.
            Assert.True(VisorRainModel.IsStormWeather(false, 2));
            Assert.True(VisorRainModel.IsStormWeather(true, -1));
            Assert.False(VisorRainModel.IsStormWeather(false, 1));
            Assert.True(VisorRainModel.IsRainWeather(false, true, -1));
            Assert.True(VisorRainModel.IsRainWeather(false, false, 1));
            Assert.False(VisorRainModel.IsRainWeather(false, false, 3));
        }

        [Fact]
        public void FogBeadsKeepTheGlassFromClearingButNeverLandRain()
        {
            // WithFogBeads stops NoRainWeather and RowOff from clearing the glass at once, but the
            // result never lands rain. Dead passes through unchanged. Indoors also keeps the glass
            // from clearing.
            Assert.True(VisorRainModel.ClearsAtOnce(R.NoRainWeather));
            Assert.False(VisorRainModel.ClearsAtOnce(VisorRainModel.WithFogBeads(R.NoRainWeather, true)));
            Assert.False(VisorRainModel.ClearsAtOnce(VisorRainModel.WithFogBeads(R.RowOff, true)));
            Assert.Equal(R.Dead, VisorRainModel.WithFogBeads(R.Dead, true));
            Assert.False(VisorRainModel.ClearsAtOnce(R.Indoors));
            Assert.True(VisorRainModel.Lands(R.Raining));
            Assert.False(VisorRainModel.Lands(VisorRainModel.WithFogBeads(R.NoRainWeather, true)));
        }

        [Fact]
        public void MergingKeepsVolumeAndOutlinesTouchWithinTheirRadii()
        {
            // Merging keeps volume: two 0.01 radii give 0.01 times the cube root of 2. An offset
            // of 0.019 is under the 0.02 radius sum, while an offset of (0.015, 0.015), about
            // 0.0212, is over it.
            Assert.Equal(0.01f * 1.259921f, VisorRainModel.MergedRadius(0.01f, 0.01f), 5);
            Assert.True(VisorRainModel.Touches(0.019f, 0f, 0.01f, 0.01f));
            Assert.False(VisorRainModel.Touches(0.015f, 0.015f, 0.01f, 0.01f));
        }

        [Fact]
        public void SprintingShedsAfterAMomentThenEveryFewSecondsAndStoppingResets()
        {
            // The first shed comes after more than 0.5 s and by 0.6 s of sprinting, and the next
            // after more than 1.1 s and by 1.2 s. A non-sprint step resets the timer. A zero third
            // argument builds no time, so the following 0.5 s step is false again.
            var state = default(VisorRainModel.ShedState);
            Assert.False(VisorRainModel.StepShed(ref state, true, 1f, 0.5f));
            Assert.True(VisorRainModel.StepShed(ref state, true, 1f, 0.1f));
            Assert.False(VisorRainModel.StepShed(ref state, true, 1f, 1.1f));
            Assert.True(VisorRainModel.StepShed(ref state, true, 1f, 0.1f));
            Assert.False(VisorRainModel.StepShed(ref state, false, 1f, 0.5f));
            Assert.False(VisorRainModel.StepShed(ref state, true, 0f, 1f));
            Assert.False(VisorRainModel.StepShed(ref state, true, 1f, 0.5f));
        }

        [Fact]
        public void StormLandsMoreOfBiggerDropsAndLookingUpCatchesMost()
        {
            Assert.True(VisorRainModel.DropsPerSecond(1f, true) > VisorRainModel.DropsPerSecond(1f, false));
            Assert.True(VisorRainModel.LandingRadius(1f, true) > VisorRainModel.LandingRadius(1f, false));
            // Looking straight up, at 0 degrees, gives full weight, and 90 degrees outweighs 180.
            Assert.Equal(1f, VisorRainModel.LookWeight(0f), 4);
            Assert.True(VisorRainModel.LookWeight(90f) > VisorRainModel.LookWeight(180f));
        }

        [Fact]
        public void RainTileDropsOneMipPerHalvingOfTheDrawnHeight()
        {
            // Halving the drawn scale at 1080 adds one mip. At 2160 and full scale the result is
            // still 0.
            Assert.Equal(0f, VisorRainLookModel.TileLod(1080, 1f), 4);
            Assert.Equal(1f, VisorRainLookModel.TileLod(1080, 0.5f), 4);
            Assert.Equal(0f, VisorRainLookModel.TileLod(2160, 1f), 4);
            Assert.True(VisorRainLookModel.BeadLayerOn(0.5f, 0.2f));
            Assert.False(VisorRainLookModel.BeadLayerOn(0.5f, 1f));
        }
    }
}

namespace SYVADEX.Tests
{
    public class NativeSettingsDirtyLedgerTests
    {
        [Fact]
        public void OwnMarksAreEchoesAndOnlyAnUnmarkedTrackedFlagMayClear()
        {
            // A fresh ledger may not clear. A stock mark inside BeginOwnMark/EndOwnMark counts as
            // an echo, so a tracked true may clear while false may not. An unbracketed true mark
            // blocks clearing until a false mark. Track(true) blocks it again.
            var ledger = new NativeSettingsDirtyLedger();
            Assert.False(ledger.MayClear(true));
            ledger.Track(false);
            ledger.BeginOwnMark();
            ledger.OnStockMark(true);
            ledger.EndOwnMark();
            Assert.True(ledger.MayClear(true));
            Assert.False(ledger.MayClear(false));
            ledger.OnStockMark(true);
            Assert.False(ledger.MayClear(true));
            ledger.OnStockMark(false);
            Assert.True(ledger.MayClear(true));
            ledger.Track(true);
            Assert.False(ledger.MayClear(true));
        }
    }
}

namespace SYVADEX.Tests
{
    public class DangerHudRuleTests
    {
        [Fact]
        public void VignetteStrengthensBelowTheThresholdAndTheHeartbeatWaitsForHalfOfIt()
        {
            // Against a threshold of 35, strength is 0 at the threshold, 0.6 at zero health, and
            // grows as health falls. The heartbeat starts at 17, below half of 35 (17.5), but not
            // at 18. A hit of 80 flashes at 0.8.
            Assert.Equal(0f, PlayerDangerHud.LowHealthStrength(35, 35));
            Assert.Equal(0.6f, PlayerDangerHud.LowHealthStrength(0, 35), 4);
            Assert.True(PlayerDangerHud.LowHealthStrength(10, 35) > PlayerDangerHud.LowHealthStrength(30, 35));
            Assert.True(PlayerDangerHud.BeatRate(0, 35) > PlayerDangerHud.BeatRate(34, 35));
            Assert.False(PlayerDangerHud.HeartbeatDue(18, 35));
            Assert.True(PlayerDangerHud.HeartbeatDue(17, 35));
            Assert.Equal(0.8f, PlayerDangerHud.FlashFor(80), 4);
        }

        [Fact]
        public void ArcPointsClockwiseFromAheadAndFadesOut()
        {
            // Only x and z steer the angle: forward +z is 0 even with y at 5, +x is 90, and -z is
            // ±180. The arc alpha is 1 at age 0 and 0 at 1.4 s on a 1 s base.
            Assert.Equal(0f, DirectionalDamageHud.ScreenAngle(new UnityEngine.Vector3(0f, 5f, 3f)), 3);
            Assert.Equal(90f, DirectionalDamageHud.ScreenAngle(new UnityEngine.Vector3(2f, 0f, 0f)), 3);
            Assert.Equal(180f, System.Math.Abs(DirectionalDamageHud.ScreenAngle(new UnityEngine.Vector3(0f, 0f, -1f))), 3);
            Assert.Equal(1f, DirectionalDamageHud.ArcAlpha(1f, 0f), 4);
            Assert.Equal(0f, DirectionalDamageHud.ArcAlpha(1f, 1.4f));
        }
    }
}
