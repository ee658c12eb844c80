/*
 * xUnit tests for four BepInEx config migrations that work on raw .cfg text. Each Rewrite returns
 * the new text and a summary, or null for both when nothing changes, so a caller writes only on a
 * non-null result. The tests check that section headers must match exactly and case-sensitively,
 * and that comment lines above a removed entry go with it. They also check that CRLF endings are
 * kept, and that MigrateSafely works on a real ConfigFile in a temporary folder.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using SYVADEX;
using Xunit;

namespace SYVADEX.Tests
{
    public class HudThemeConfigMigrationTests
    {
        [Fact]
        public void MasterSwitchAndItsCommentsBecomeHudThemeVanilla()
        {
            // The "Enable Global UI Overhaul" entry and its "##" and "#" comment lines become one
            // "HUD Theme = Vanilla" line. The lowercase "green" is expected back as "Green".
            var text = "## File header\n\n[06 - UI Theme]\n\n## Master switch\n# Setting type: Boolean\nEnable Global UI Overhaul = true\n\n"
                + "## Color preset\nColor Theme = green\n\nVanilla UI Recoloring Enabled = true\n";

            Assert.Equal("## File header\n\n[06 - UI Theme]\n\nHUD Theme = Vanilla\n\n## Color preset\nColor Theme = Green\n\n"
                + "Vanilla UI Recoloring Enabled = true\n", HudThemeConfigMigration.Rewrite(text, out var summary));
            Assert.NotNull(summary);
        }

        [Fact]
        public void RecoloringOffTurnsTheColorVanillaAndIsForcedOnKeepingCrlf()
        {
            // With recoloring off, Color Theme becomes Vanilla and the recoloring switch is forced
            // to true, and every line keeps its "\r\n" ending.
            var text = "[06 - UI Theme]\r\nColor Theme = Blue\r\nVanilla UI Recoloring Enabled = false\r\n";

            Assert.Equal("[06 - UI Theme]\r\nColor Theme = Vanilla\r\nVanilla UI Recoloring Enabled = true\r\n",
                HudThemeConfigMigration.Rewrite(text, out _));
        }

        [Fact]
        public void CanonicalValuesAreNotRewritten()
        {
            // Values already in canonical form, including an indented "Color Theme" line, give
            // null text and a null summary.
            var text = "[06 - UI Theme]\nHUD Theme = Vanilla\n  Color Theme = Green\nVanilla UI Recoloring Enabled = true\n";

            Assert.Null(HudThemeConfigMigration.Rewrite(text, out var summary));
            Assert.Null(summary);
        }

        [Fact]
        public void TheSameKeysUnderAnotherSectionAreIgnored()
        {
            // Only the exact header "[06 - UI Theme]" is migrated, so the same keys under
            // "[Theme]" or the lowercase "[06 - ui theme]" are left alone.
            var text = "[Theme]\nEnable Global UI Overhaul = true\nColor Theme = Orange\n[06 - ui theme]\nEnable Global UI Overhaul = true\n";

            Assert.Null(HudThemeConfigMigration.Rewrite(text, out _));
        }
    }

    public class StationHudConfigMigrationTests
    {
        /// <summary>
        /// CCTV config text in which a parsed false is the only value that migrates.
        /// </summary>
        const string CctvOff = "[HUD]\nHide HUD On CCTV Focus = false\n";

        [Fact]
        public void CctvChoiceIsInsertedRightUnderTheHeader()
        {
            // The carried "At Stations = false" goes on the line straight after the header, ahead
            // of the blank line and the existing entries.
            var ui = "[Hide HUD]\n\n## Hide on landing\nDuring Landing, Takeoff And Report = true\n";

            Assert.Equal("[Hide HUD]\nAt Stations = false\n\n## Hide on landing\nDuring Landing, Takeoff And Report = true\n",
                StationHudConfigMigration.Rewrite(ui, CctvOff, out var summary));
            Assert.NotNull(summary);
        }

        [Fact]
        public void ALowerCaseSectionIsAnotherSectionSoANewOneIsAppended()
        {
            // "[hide hud]" is not the target section, so its own At Stations entry is ignored and
            // a new "[Hide HUD]" block is appended after a blank line.
            Assert.Equal("[hide hud]\nAt Stations = true\n\n[Hide HUD]\nAt Stations = false\n",
                StationHudConfigMigration.Rewrite("[hide hud]\nAt Stations = true\n", CctvOff, out _));
        }

        /// <summary>
        /// The second case has only a commented-out entry in the first "[Hide HUD]" block, but a
        /// repeated block later records the value, and that is enough to leave the file alone.
        /// </summary>
        [Theory]
        [InlineData("[Hide HUD]\nAt Stations = true\n")]
        [InlineData("[Hide HUD]\n# At Stations = true\n[Other]\n[Hide HUD]\nAt Stations = false\n")]
        public void ARecordedValueIsNeverOverwritten(string ui)
        {
            Assert.Null(StationHudConfigMigration.Rewrite(ui, CctvOff, out _));
        }

        /// <summary>
        /// Null CCTV text, true, the unparsed "no", or the key under another section all leave the
        /// UI file unwritten.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("[HUD]\nHide HUD On CCTV Focus = true\n")]
        [InlineData("[HUD]\nHide HUD On CCTV Focus = no\n")]
        [InlineData("[Other]\nHide HUD On CCTV Focus = false\n")]
        public void OnlyARecognisedFalseMigrates(string cctv)
        {
            Assert.Null(StationHudConfigMigration.Rewrite("[Hide HUD]\n", cctv, out _));
        }

        [Fact]
        public void TheCarriedValueIsWhatTheSettingBindsAfterwards()
        {
            // The test relies on MigrateSafely finding the CCTV file by CctvConfigFileName in the
            // same folder as the UI config.
            var folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, StationHudConfigMigration.CctvConfigFileName), CctvOff);
                // The second argument is saveOnInit, so constructing the ConfigFile writes nothing
                // before the migration runs.
                var config = new ConfigFile(Path.Combine(folder, "com.zenririx.ui.cfg"), false);

                Assert.True(StationHudConfigMigration.MigrateSafely(config, null));
                // Binding with a default of true still reads false, so the migrated line is the
                // value the setting loads.
                Assert.False(config.Bind("Hide HUD", "At Stations", true, "Hide at stations.").Value);
            }
            finally { Directory.Delete(folder, true); }
        }
    }

    public class UiConfigSectionMigrationTests
    {
        [Fact]
        public void LegacySectionMovesIntoThemeAndElementsAndDropsRetiredKeys()
        {
            // "Color Theme" stays under the renamed "[Theme]". The "Player HUD " prefix is
            // stripped and that entry moves to a new "[Elements]" block. Both sweep keys are
            // dropped, and "[Scan]" passes through unchanged.
            var text = "[06 - UI Theme]\n\n## Color preset\nColor Theme = Green\n\nPlayer HUD Show Planet Information = false\n\n"
                + "Runtime Theme Sweeps Enabled = true\n\nRuntime Theme Sweep Interval Seconds = 5\n\n[Scan]\n\nShow Distance = true\n";

            Assert.Equal("[Theme]\n\n## Color preset\nColor Theme = Green\n\n[Elements]\n\nShow Planet Information = false\n\n"
                + "[Scan]\n\nShow Distance = true\n", UiConfigSectionMigration.Rewrite(text, out var summary));
            // Two entries are moved and two retired keys are dropped, and the summary reports both
            // counts.
            Assert.Contains("Moved 2 ", summary);
            Assert.Contains("dropped 2 retired", summary);
        }

        [Fact]
        public void KeysTheDestinationHoldsAreKeptAsTheyAre()
        {
            // The existing "[Theme]" keeps Blue and the legacy Green is discarded, counted as one
            // old value. The remaining HUD Theme is appended to the existing block, and the legacy
            // header disappears.
            var text = "[Theme]\n\nColor Theme = Blue\n\n[06 - UI Theme]\nColor Theme = Green\nHUD Theme = Hairline\n";

            Assert.Equal("[Theme]\n\nColor Theme = Blue\n\nHUD Theme = Hairline\n", UiConfigSectionMigration.Rewrite(text, out var summary));
            Assert.Contains("1 old value(s)", summary);
        }

        [Fact]
        public void AFileWithNoLegacySectionIsNotWritten()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "com.zenririx.ui.cfg");
            try
            {
                var text = "[Theme]\n\nColor Theme = Blue\n";
                File.WriteAllText(path, text);

                // MigrateSafely returns false and the file contents stay byte-for-byte the same.
                Assert.False(UiConfigSectionMigration.MigrateSafely(new ConfigFile(path, false), null));
                Assert.Equal(text, File.ReadAllText(path));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        /// <summary>
        /// The header must appear exactly on its own line. This still holds after other lines or
        /// with CRLF endings, and "[Player HUD]" counts too. Lowercase, padded or commented headers
        /// do not.
        /// </summary>
        [Theory]
        [InlineData("[06 - UI Theme]", true)]
        [InlineData("x = 1\r\n[Theme]\r\n", true)]
        [InlineData("[Scan]\n[Player HUD]\n", true)]
        [InlineData("[theme]\n", false)]
        [InlineData("[ Theme ]\n", false)]
        [InlineData("# [Theme]\n", false)]
        public void UiThemeBlockNeedsAnExactHeader(string text, bool holds)
        {
            Assert.Equal(holds, UiConfigSectionMigration.HoldsUiThemeBlock(text));
        }
    }

    public class HudRetiredKeyMigrationTests
    {
        [Fact]
        public void RetiredEntriesGoWithTheirCommentsAndOneBlankLine()
        {
            // The retired entry takes its two comment lines and one following blank line with it.
            // "Clock" is retired only under "[Idle Fade]".
            var text = "[Hide HUD]\n\n## Old switch\n# Setting type: Boolean\nDuring Landing And Takeoff = true\n\nAt Stations = true\n\n"
                + "[Idle Fade]\n\nClock = Fade\n\nHotbar = Follow\n";

            Assert.Equal("[Hide HUD]\n\nAt Stations = true\n\n[Idle Fade]\n\nHotbar = Follow\n",
                HudRetiredKeyMigration.Rewrite(text, out var summary));
            // Dropped keys are listed as "[section] key" in file order.
            Assert.Equal("Dropped retired UI settings: [Hide HUD] During Landing And Takeoff, [Idle Fade] Clock.", summary);
        }

        [Fact]
        public void NothingRetiredIsNotWritten()
        {
            // "Clock" under "[Elements]" survives, which shows that retirement is matched per
            // section.
            Assert.Null(HudRetiredKeyMigration.Rewrite("[Idle Fade]\nHotbar = Follow\n[Elements]\nClock = Fade\n", out var summary));
            Assert.Null(summary);
        }

        [Fact]
        public void EntriesAboveTheFirstHeaderNeverMatch()
        {
            // Entries before any header belong to no section, so they are never dropped.
            Assert.Null(HudRetiredKeyMigration.Rewrite("Clock = Fade\nDuring Landing And Takeoff = true\n[Idle Fade]\nHotbar = Follow\n", out _));
        }
    }
}
