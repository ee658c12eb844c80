using System;
using System.IO;

namespace SYVADEX
{
    /// <summary>
    /// Carries LethalCCTV's <c>Hide HUD On CCTV Focus = false</c> over into this mod's
    /// <c>[Hide HUD] At Stations</c> setting, once, when the user has not recorded a value yet.
    /// </summary>
    internal static class StationHudConfigMigration
    {
        internal const string SectionName = "Hide HUD";
        internal const string StationsKey = "At Stations";
        internal const string CctvSectionName = "HUD";
        internal const string CctvFocusKey = "Hide HUD On CCTV Focus";
        internal const string CctvConfigFileName = "com.zenririx.company.lethalcctv.cfg";
        private const string SectionHeader = "[" + SectionName + "]";
        private const string CctvSectionHeader = "[" + CctvSectionName + "]";
        private const string CarriedStationsLine = "At Stations = false";

        /// <summary>
        /// Any I/O failure is logged as a warning and never thrown. The result is true only once
        /// the file has been written, even if the reload after it fails.
        /// </summary>
        internal static bool MigrateSafely(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            var changed = false;
            try
            {
                var configPath = config?.ConfigFilePath;
                if (string.IsNullOrEmpty(configPath)) return false;

                // A missing UI file counts as empty, so it is created holding just the carried
                // section.
                var uiText = File.Exists(configPath) ? File.ReadAllText(configPath) : string.Empty;
                // LethalCCTV's config sits in the same directory as this one.
                var cctvPath = Path.Combine(Path.GetDirectoryName(configPath) ?? string.Empty,
                    CctvConfigFileName);
                // A missing LethalCCTV file gives null, and nothing migrates.
                var cctvText = File.Exists(cctvPath) ? File.ReadAllText(cctvPath) : null;

                string summary;
                var rewritten = Rewrite(uiText, cctvText, out summary);
                if (rewritten == null) return false;

                File.WriteAllText(configPath, rewritten);
                changed = true;
                // The reload lets entries that are already bound pick up the value just written.
                config.Reload();
                log?.LogInfo(summary);
            }
            catch (Exception e)
            {
                log?.LogWarning("Could not migrate [" + SectionName + "] " + StationsKey + ": " + e.Message);
            }
            return changed;
        }

        /// <summary>
        /// The rewritten UI file, or <c>null</c> when there is nothing to carry over: the focus
        /// check is on (or absent), or a user's own value is already recorded.
        /// Line-level rather than a document model so a hand-edited file keeps its comments and
        /// <c>=</c> spacing. <paramref name="cctvTextOrNull"/> is <c>null</c> when LethalCCTV was
        /// never installed, which is the same outcome as a check that is on.
        /// </summary>
        internal static string Rewrite(string uiText, string cctvTextOrNull, out string summary)
        {
            summary = null;
            if (!CctvFocusHideIsOff(cctvTextOrNull)) return null;

            var text = uiText ?? string.Empty;
            // The first CRLF anywhere in the file makes every output line end in CRLF.
            var eol = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // A trailing newline leaves a final empty element, and the join turns it back into the
            // trailing newline.
            var lines = text.Replace("\r\n", "\n").Split('\n');

            var carried = false;
            var hideHudSectionAt = -1;
            var inHideHudSection = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                if (IsSectionHeader(trimmed))
                {
                    // The header match is ordinal and case-sensitive, so "[hide hud]" counts as a
                    // different section.
                    inHideHudSection = string.Equals(trimmed, SectionHeader, StringComparison.Ordinal);
                    // If the header appears twice, only its first occurrence receives the inserted
                    // line.
                    if (inHideHudSection && hideHudSectionAt < 0) hideHudSectionAt = i;
                    continue;
                }
                // Any value counts as recorded, true or false, in any occurrence of the section.
                // Commented-out lines do not count.
                if (inHideHudSection && TryReadEntry(trimmed, out var key, out _) &&
                    string.Equals(key, StationsKey, StringComparison.Ordinal))
                {
                    carried = true;
                    continue;
                }
            }
            // A value the user has already recorded is their decision; this mod never second-guesses it.
            if (carried) return null;

            var output = new System.Collections.Generic.List<string>(lines.Length + 4);
            for (var i = 0; i < lines.Length; i++)
            {
                output.Add(lines[i]);
                // The carried line goes directly under the header, ahead of the section's other
                // entries.
                if (i == hideHudSectionAt) output.Add(CarriedStationsLine);
            }
            if (hideHudSectionAt < 0) AppendSection(output);

            summary = "Migrated [" + SectionName + "] " + StationsKey + ": carried over LethalCCTV's [" +
                CctvSectionName + "] " + CctvFocusKey + " = false as " + StationsKey + " = false.";
            return string.Join(eol, output);
        }

        private static void AppendSection(System.Collections.Generic.List<string> output)
        {
            // One empty element left by the final newline is dropped, then one blank line
            // separates the new section from earlier text. For "A\n" the result is "A\n\n[Hide
            // HUD]\nAt Stations = false\n".
            var last = output.Count - 1;
            if (last >= 0 && output[last].Length == 0) output.RemoveAt(last);
            if (output.Count > 0 && output[output.Count - 1].Trim().Length != 0) output.Add(string.Empty);
            output.Add(SectionHeader);
            output.Add(CarriedStationsLine);
            output.Add(string.Empty);
        }

        /// <summary>Only a recognised <c>false</c> migrates; an edited or drifted LethalCCTV file makes no decision.</summary>
        private static bool CctvFocusHideIsOff(string cctvText)
        {
            if (string.IsNullOrEmpty(cctvText)) return false;
            string value = null;
            var inHudSection = false;
            foreach (var raw in cctvText.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = raw.Trim();
                if (IsSectionHeader(trimmed))
                {
                    // If the key appears more than once, the last value read decides.
                    inHudSection = string.Equals(trimmed, CctvSectionHeader, StringComparison.Ordinal);
                    continue;
                }
                if (inHudSection && TryReadEntry(trimmed, out var key, out var entryValue) &&
                    string.Equals(key, CctvFocusKey, StringComparison.Ordinal))
                {
                    value = entryValue;
                }
            }
            // An absent key or any value other than "false" leaves the migration undone.
            return string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSectionHeader(string trimmed) =>
            trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal);

        private static bool TryReadEntry(string trimmed, out string key, out string value)
        {
            key = null;
            value = null;
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) return false;
            var split = trimmed.IndexOf('=');
            // A line with no '=', or one that starts with '=', has no key.
            if (split <= 0) return false;
            key = trimmed.Substring(0, split).Trim();
            // Only the first '=' splits the line, so a value containing '=' stays whole.
            value = trimmed.Substring(split + 1).Trim();
            return true;
        }
    }
}
