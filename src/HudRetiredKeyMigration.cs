using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SYVADEX
{
    /// <summary>
    /// Drops the retired <c>Hide HUD/During Landing And Takeoff</c> and
    /// <c>Idle Fade/Clock</c> entries, with the comment lines above them, from the config
    /// file, rewriting it only when there is something to drop, and then reloads it.
    /// </summary>
    internal static class HudRetiredKeyMigration
    {
        /// <summary>
        /// Matched by section and key, ordinal and case-sensitive.
        /// </summary>
        private static readonly (string section, string key)[] Retired =
        {
            ("Hide HUD", "During Landing And Takeoff"),
            ("Idle Fade", "Clock"),
        };

        /// <summary>True once the file has been rewritten.</summary>
        internal static bool MigrateSafely(ConfigFile config, ManualLogSource log)
        {
            // Set only after the write. A Reload or log failure still reports the file as
            // rewritten.
            bool safe = false;
            try
            {
                string path = config?.ConfigFilePath;
                // Returns false with no config, no path or no file on disk, and nothing is
                // written.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return false; }

                string original = File.ReadAllText(path);
                string rewritten = Rewrite(original, out string summary);
                // Nothing retired was found, so the file is left untouched.
                if (rewritten is null) { return false; }

                File.WriteAllText(path, rewritten);
                safe = true;
                // Reloads so the in-memory entries match the rewritten file.
                config.Reload();
                log?.LogInfo(summary);
            }
            catch (Exception e)
            {
                log?.LogWarning("Could not drop the retired UI settings: " + e.Message);
            }

            return safe;
        }

        /// <param name="text">The file's original text.</param>
        /// <param name="summary">What was dropped, for the log; null when nothing was.</param>
        /// <returns>The rewritten text; null when neither key is there, or <paramref name="text"/> is empty.</returns>
        internal static string Rewrite(string text, out string summary)
        {
            summary = null;
            if (string.IsNullOrEmpty(text)) { return null; }

            // If any CRLF appears, the whole file is written back with CRLF. Otherwise LF is used.
            string eol = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // Splitting a file that ends in a newline leaves an empty last element. That element
            // is kept, so the trailing newline survives.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            bool[] drop = new bool[lines.Length];
            List<string> dropped = new List<string>();

            string inSection = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (UiConfigSectionMigration.IsSectionHeader(trimmed))
                {
                    // Strips the surrounding brackets, so "[Idle Fade]" becomes "Idle Fade".
                    inSection = trimmed.Substring(1, trimmed.Length - 2);
                    continue;
                }
                if (!UiConfigSectionMigration.TryReadKey(lines[i], out string key)) { continue; }
                // Entries above the first section header have a null section and never match.
                if (!IsRetired(inSection, key)) { continue; }

                string name = '[' + inSection + "] " + key;
                // A key repeated in the file is named only once in the summary.
                if (!dropped.Contains(name)) { dropped.Add(name); }

                // The comment lines directly above the entry go with it.
                int start = i;
                while (start > 0 && lines[start - 1].TrimStart().StartsWith("#", StringComparison.Ordinal)) { start--; }
                for (int j = start; j <= i; j++) { drop[j] = true; }

                // The blank line that separated the entry from the one below it goes too.
                if (i + 1 < lines.Length - 1 && lines[i + 1].Trim().Length == 0) { drop[i + 1] = true; }
            }

            if (dropped.Count == 0) { return null; }

            List<string> kept = new List<string>(lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                if (!drop[i]) { kept.Add(lines[i]); }
            }

            summary = "Dropped retired UI settings: " + string.Join(", ", dropped) + ".";
            // Rejoined with the detected line ending.
            return string.Join(eol, kept);
        }

        private static bool IsRetired(string section, string key)
        {
            for (int i = 0; i < Retired.Length; i++)
            {
                if (string.Equals(section, Retired[i].section, StringComparison.Ordinal)
                    && string.Equals(key, Retired[i].key, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
