using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Startup folding of the retired UI-theme master switch into the canonical HUD Theme entries: pure
    // text over the config file's [06 - UI Theme] section. The only structural edits are removing the
    // master switch lines and inserting a missing HUD Theme entry.
    internal static class HudThemeConfigMigration
    {
        internal const string SectionName = "06 - UI Theme";
        internal const string LegacyMasterSwitchKey = "Enable Global UI Overhaul";
        internal const string HudThemeKey = "HUD Theme";
        internal const string ColorThemeKey = "Color Theme";
        internal const string RecoloringKey = "Vanilla UI Recoloring Enabled";
        internal const string VanillaThemeValue = "Vanilla";

        private const string SectionHeader = "[06 - UI Theme]";

        // Missing file or any I/O failure is a clean no-op; a successful rewrite reloads the bound
        // file so the migrated values apply in this session. Returns whether the file was rewritten.
        internal static bool MigrateSafely(ConfigFile config, ManualLogSource log)
        {
            // Stays true if Reload or logging throws after the write, so the result reports the
            // write while a warning is logged.
            var rewrote = false;
            try
            {
                var path = config?.ConfigFilePath;
                // A missing file is a fresh install with nothing to migrate, not an error.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    return false;
                }

                var rewritten = Rewrite(System.IO.File.ReadAllText(path), out var summary);
                if (rewritten == null)
                {
                    return false;
                }

                System.IO.File.WriteAllText(path, rewritten);
                rewrote = true;
                // Reloads so the bound ConfigEntry values match the rewritten text in this
                // session.
                config.Reload();
                log?.LogInfo(summary);
            }
            catch (Exception error)
            {
                log?.LogWarning($"Could not migrate UI theme settings in [{SectionName}]: {error.Message}");
            }

            return rewrote;
        }

        // Pure text transform: rewrites the Color Theme value, sets Vanilla UI Recoloring Enabled to
        // true, removes each retired master line together with its preceding comment lines (and one
        // trailing blank line where no entry is inserted), and inserts a HUD Theme entry where the
        // first master entry stood when none exists. Other lines are kept byte for byte. Returns null
        // when no change is needed.
        internal static string Rewrite(string text, out string summary)
        {
            summary = null;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Any CRLF makes the whole output CRLF. A file mixing "\r\n" and "\n" comes back
            // uniformly "\r\n".
            var lineEnding = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // A trailing newline leaves a final empty element, which the join restores: "a\nb\n"
            // gives ["a","b",""], which joins back to "a\nb\n".
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var masterIndexes = new List<int>();
            var themeIndexes = new List<int>();
            var recoloringIndexes = new List<int>();
            string colorValue = null;
            string recoloringValue = null;
            var hasHudTheme = false;
            var inSection = false;

            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                if (IsSectionHeader(trimmed))
                {
                    // Only the exact trimmed header opens the section. The same keys under any
                    // other section are ignored.
                    inSection = string.Equals(trimmed, SectionHeader, StringComparison.Ordinal);
                    continue;
                }

                if (!inSection || !TryReadEntry(trimmed, out var key, out var value))
                {
                    continue;
                }

                if (string.Equals(key, HudThemeKey, StringComparison.Ordinal))
                {
                    hasHudTheme = true;
                }
                else if (string.Equals(key, LegacyMasterSwitchKey, StringComparison.Ordinal))
                {
                    masterIndexes.Add(i);
                }
                else if (string.Equals(key, ColorThemeKey, StringComparison.Ordinal))
                {
                    // With duplicate entries the last value wins, and every occurrence is
                    // rewritten to the same canonical line.
                    colorValue = value;
                    themeIndexes.Add(i);
                }
                else if (string.Equals(key, RecoloringKey, StringComparison.Ordinal))
                {
                    recoloringValue = value;
                    recoloringIndexes.Add(i);
                }
            }

            // Recoloring counts as on only when an entry exists and its last value parses as true.
            // bool.TryParse accepts any casing.
            var recolorEnabled = recoloringIndexes.Count > 0
                                 && bool.TryParse(recoloringValue, out var parsed) && parsed;
            // Worked values: "Orange" with recoloring on gives "Color Theme = Vanilla", and
            // "green" with recoloring on gives "Color Theme = Green".
            var colorLine = "Color Theme = " + CanonicalColor(colorValue, recolorEnabled);
            var masterPresent = masterIndexes.Count > 0;
            // A master line forces a rewrite even when the color and recoloring lines are already
            // canonical.
            var changed = masterPresent;
            foreach (var index in themeIndexes)
            {
                var line = colorLine;
                // Compared trimmed, so indentation alone is no change. A rewritten line loses its
                // indentation.
                if (!string.Equals(lines[index].Trim(), line, StringComparison.Ordinal))
                {
                    lines[index] = line;
                    changed = true;
                }
            }

            foreach (var index in recoloringIndexes)
            {
                if (!string.Equals(lines[index].Trim(), "Vanilla UI Recoloring Enabled = true",
                        StringComparison.Ordinal))
                {
                    // Recoloring is forced on even when it was false. In that case the color has
                    // already become Vanilla: "false" with "Green" ends as "true" with "Vanilla".
                    lines[index] = "Vanilla UI Recoloring Enabled = true";
                    changed = true;
                }
            }

            if (!changed)
            {
                // Returning null makes the migration idempotent. A second run finds no master line
                // and canonical values, so the file is not written.
                return null;
            }

            var removed = new bool[lines.Length];
            var insertAt = -1;
            for (var n = 0; n < masterIndexes.Count; n++)
            {
                var index = masterIndexes[n];

                // Comment prefix: the entry's preceding # lines leave with the master line; the first
                // removed line becomes the insertion anchor.
                var start = index;
                // The walk stops at the first blank, header or entry line, so only the contiguous
                // # block directly above goes.
                while (start > 0 && lines[start - 1].TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    start--;
                }

                for (var r = start; r <= index; r++)
                {
                    removed[r] = true;
                }

                // The inserted entry takes the place of the removed comment block, so the blank
                // line after the master line is kept as its separator.
                if (n == 0 && !hasHudTheme)
                {
                    insertAt = start;
                }
                else if (index + 1 < lines.Length - 1 && lines[index + 1].Trim().Length == 0)
                {
                    // The one blank line immediately after the master line, never further blanks.
                    removed[index + 1] = true;
                }
            }

            var result = new List<string>(lines.Length);
            var huddleVanilla = VanillaThemeValue;
            for (var i = 0; i < lines.Length; i++)
            {
                // The insertion is checked before removal, so the new entry lands exactly where
                // the removed block began, even though that line itself is dropped.
                if (i == insertAt)
                {
                    result.Add(HudThemeKey + " = " + huddleVanilla);
                }

                if (!removed[i])
                {
                    result.Add(lines[i]);
                }
            }

            summary = $"Migrated UI theme settings in [{SectionName}]: retired keys folded into the " +
                      "color preset, the retired Orange color preset rewritten to Vanilla.";
            return string.Join(lineEnding, result);
        }

        // Recoloring on with a Green/Blue value keeps that preset; everything else is Vanilla.
        private static string CanonicalColor(string value, bool recolorEnabled)
        {
            if (recolorEnabled)
            {
                if (string.Equals(value, "Green", StringComparison.OrdinalIgnoreCase))
                {
                    return "Green";
                }

                if (string.Equals(value, "Blue", StringComparison.OrdinalIgnoreCase))
                {
                    return "Blue";
                }
            }

            return VanillaThemeValue;
        }

        private static bool IsSectionHeader(string trimmed)
        {
            return trimmed.StartsWith("[", StringComparison.Ordinal)
                   && trimmed.EndsWith("]", StringComparison.Ordinal);
        }

        private static bool TryReadEntry(string trimmed, out string key, out string value)
        {
            key = null;
            value = null;
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            var separator = trimmed.IndexOf('=');
            // Lines with no '=' or starting with '=' are not entries. Only the first '=' splits:
            // "A = b=c" gives key "A" and value "b=c".
            if (separator <= 0)
            {
                return false;
            }

            key = trimmed.Substring(0, separator).Trim();
            value = trimmed.Substring(separator + 1).Trim();
            return true;
        }
    }
}
