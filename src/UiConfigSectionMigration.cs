/*
 * Moves saved settings out of a retired config section into the [Theme] and [Elements] sections by
 * editing the config text directly. MigrateSafely reads the file, passes the text to Rewrite,
 * writes the result back and reloads the ConfigFile. It must run before the settings are bound, so
 * that the new sections pick up the old values. Rewrite is a pure string transform: it indexes
 * section headers into line ranges, collects the keys the destinations already hold and marks the
 * whole legacy section for removal. It then splices the surviving key blocks back in, either after
 * an existing destination's last non-blank line or as new sections where the legacy header stood.
 * TryReadKey and IsSectionHeader do the line parsing for both Rewrite and HoldsUiThemeBlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SYVADEX
{
    /// <summary>
    /// Renames this framework's "[06 - UI Theme]" settings section to "[Theme]"
    /// and moves the one kept HUD setting into "[Elements]". The rename edits the
    /// config file by hand before the first Bind and then reloads it, so the new
    /// sections carry the existing values.
    /// </summary>
    internal static class UiConfigSectionMigration
    {
        /// <summary>The old section's name; normalised away on first load.</summary>
        internal const string LegacyThemeSection = "06 - UI Theme";

        /// <summary>The section the theme settings now live in.</summary>
        internal const string ThemeSection = "Theme";

        /// <summary>Another old section name that <see cref="HoldsUiThemeBlock"/> recognises.</summary>
        internal const string LegacyPlayerHudSection = "Player HUD";

        /// <summary>The home of the HUD element toggles.</summary>
        internal const string ElementsSection = "Elements";

        /// <summary>The key in [Elements] that the old "Player HUD Show Planet
        /// Information" setting moves to.</summary>
        internal const string ShowPlanetInformationKey = "Show Planet Information";

        /// <summary>Key prefix the old Player HUD settings shared.</summary>
        internal const string PlayerHudKeyPrefix = "Player HUD ";

        /// <summary>Settings of the old section that are dropped rather than moved.</summary>
        internal const string RuntimeSweepsKey = "Runtime Theme Sweeps Enabled";
        /// <summary>
        /// Dropped like the key above; IsRetiredKey matches both by exact ordinal name.
        /// </summary>
        internal const string RuntimeSweepIntervalKey = "Runtime Theme Sweep Interval Seconds";

        /// <summary>
        /// Rewrites <paramref name="config"/>'s file before any Bind, then reloads
        /// it. Returns whether it wrote anything; any failure is logged.
        /// </summary>
        internal static bool MigrateSafely(ConfigFile config, ManualLogSource log)
        {
            // Stays false until the write succeeds, so if Reload throws after the write, the
            // method logs the warning and still returns true.
            bool wrote = false;
            try
            {
                // A null config gives a null path here, which returns false rather than throwing.
                string path = config?.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }

                // Rewrite returns null for an empty file or one with no legacy section, so an
                // already migrated file is not rewritten on every start.
                string updated = Rewrite(File.ReadAllText(path), out string summary);
                if (updated == null)
                {
                    return false;
                }

                File.WriteAllText(path, updated);
                wrote = true;
                // Re-reads the file just written so entries bound afterwards see the moved values.
                config.Reload();
                log?.LogInfo(summary);
            }
            catch (Exception error)
            {
                // Any I/O or reload exception is reduced to this warning; the caller only sees the
                // return value.
                log?.LogWarning("Could not rename the UI config section [" + LegacyThemeSection + "]: " + error.Message);
            }
            return wrote;
        }

        /// <summary>
        /// True when the file holds a [06 - UI Theme], [Theme] or [Player HUD]
        /// section header.
        /// </summary>
        internal static bool HoldsUiThemeBlock(string cfgText)
        {
            if (string.IsNullOrEmpty(cfgText))
            {
                return false;
            }

            // Splitting on '\n' and then trimming handles both LF and CRLF files, since Trim
            // strips the trailing '\r'.
            string[] lines = cfgText.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (!IsSectionHeader(trimmed))
                {
                    continue;
                }

                // Strips the brackets; names compare ordinally and untrimmed, so "[theme]" or "[
                // Theme ]" do not match.
                string section = trimmed.Substring(1, trimmed.Length - 2);
                if (string.Equals(section, LegacyThemeSection, StringComparison.Ordinal)
                    || string.Equals(section, ThemeSection, StringComparison.Ordinal)
                    || string.Equals(section, LegacyPlayerHudSection, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pure text edit, separated from file I/O: a [06 - UI Theme] block is
        /// moved into [Theme] and [Elements] (keys the destination already has
        /// are kept as they are, comments travel with their key), and retired
        /// keys are dropped. The returned summary reports the move. Returns null
        /// when there is nothing to rename.
        /// </summary>
        internal static string Rewrite(string text, out string summary)
        {
            summary = null;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // One CRLF anywhere makes the whole output use CRLF, otherwise LF; lines are parsed as
            // LF and rejoined with this separator.
            string newline = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');

            // Each header opens a section whose End starts at lines.Length and is cut back to the
            // next header's index, so headers at 0 and 5 in a 9-line text give [0,5) and [5,9);
            // lines before the first header belong to no section.
            var sections = new List<Section>();
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (IsSectionHeader(trimmed))
                {
                    if (sections.Count > 0)
                    {
                        sections[sections.Count - 1].End = i;
                    }
                    sections.Add(new Section(trimmed.Substring(1, trimmed.Length - 2), i, lines.Length));
                }
            }

            // destinations maps each target section to the keys it already defines; moved holds
            // the legacy entries to copy per target; removed flags lines left out of the output.
            var destinations = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var destinationSections = new Dictionary<string, Section>(StringComparer.Ordinal);
            var moved = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
            var legacyAt = new Dictionary<string, int>(StringComparer.Ordinal);
            var retiredKeys = new HashSet<string>(StringComparer.Ordinal);
            var removed = new bool[lines.Length];
            bool found = false;

            foreach (string name in Destinations)
            {
                destinations[name] = new HashSet<string>(StringComparer.Ordinal);
                moved[name] = new List<Entry>();
            }

            foreach (Section section in sections)
            {
                // If a target section appears twice, keys from both count as defined, but only the
                // last occurrence is kept as the insertion point.
                if (destinations.TryGetValue(section.Name, out HashSet<string> keys))
                {
                    destinationSections[section.Name] = section;
                    for (int i = section.Start + 1; i < section.End; i++)
                    {
                        if (TryReadKey(lines[i], out string key))
                        {
                            keys.Add(key);
                        }
                    }
                    continue;
                }

                if (!string.Equals(section.Name, LegacyThemeSection, StringComparison.Ordinal))
                {
                    continue;
                }

                // The retired section: move its settings out piece by piece.
                // A key repeated in the old section keeps its last value.
                found = true;
                // Only the first legacy section's header line is recorded; new sections go there
                // even if a second legacy section follows.
                if (!legacyAt.ContainsKey(section.Name))
                {
                    legacyAt[section.Name] = section.Start;
                }

                // The header and every line up to the next section, blanks and comments included,
                // are dropped; only collected entries are re-emitted.
                for (int i = section.Start; i < section.End; i++)
                {
                    removed[i] = true;
                }

                for (int i = section.Start + 1; i < section.End; i++)
                {
                    if (!TryReadKey(lines[i], out string key))
                    {
                        continue;
                    }

                    if (IsRetiredKey(key))
                    {
                        retiredKeys.Add(key);
                        continue;
                    }

                    string destination = ThemeSection;
                    string destinationKey = key;
                    // Of the "Player HUD " keys, only "Player HUD Show Planet Information"
                    // survives, as "Show Planet Information" in [Elements]; every other prefixed
                    // key is counted as retired.
                    if (key.StartsWith(PlayerHudKeyPrefix, StringComparison.Ordinal))
                    {
                        if (!string.Equals(key, "Player HUD " + ShowPlanetInformationKey, StringComparison.Ordinal))
                        {
                            retiredKeys.Add(key);
                            continue;
                        }

                        destination = ElementsSection;
                        destinationKey = ShowPlanetInformationKey;
                    }

                    // The key's block starts at the comment lines directly
                    // above it, never reaching the section header.
                    int blockStart = i;
                    while (blockStart - 1 > section.Start
                        && lines[blockStart - 1].TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        blockStart--;
                    }

                    // A blank line stops the comment walk, so comments separated from the key by
                    // one are not carried. A repeated key replaces the earlier entry in place,
                    // keeping the first one's position in the list.
                    Entry entry = new Entry(destinationKey, blockStart, i);
                    List<Entry> entries = moved[destination];
                    int existing = entries.FindIndex(e => string.Equals(e.Key, destinationKey, StringComparison.Ordinal));
                    if (existing >= 0)
                    {
                        entries[existing] = entry;
                    }
                    else
                    {
                        entries.Add(entry);
                    }
                }
            }

            // No legacy header means nothing to migrate; null tells MigrateSafely to leave the
            // file alone.
            if (!found)
            {
                return null;
            }

            // Emit only keys the destination does not already define.
            var insertAfter = new Dictionary<int, List<string>>();
            var insertBefore = new Dictionary<int, List<string>>();
            int moving = 0;
            int skipped = 0;
            // Targets are handled in Destinations order, which also orders [Theme] before
            // [Elements] when both become new sections at the same line.
            foreach (string name in Destinations)
            {
                var block = new List<string>();
                foreach (Entry entry in moved[name])
                {
                    // A key the destination already defines keeps its current value, and the
                    // legacy value is counted as skipped.
                    if (destinations[name].Contains(entry.Key))
                    {
                        skipped++;
                        continue;
                    }

                    moving++;
                    // In an existing section each entry gets a blank line before it; in a new
                    // section it gets one after it, following the blank line under the header.
                    if (destinationSections.ContainsKey(name))
                    {
                        block.Add(string.Empty);
                    }

                    for (int i = entry.BlockStart; i <= entry.KeyLine; i++)
                    {
                        // A renamed key keeps its comments and value; only its
                        // name changes.
                        if (i == entry.KeyLine && TryReadKey(lines[i], out string readKey)
                            && !string.Equals(readKey, entry.Key, StringComparison.Ordinal))
                        {
                            // Rebuilt from the target key plus everything from the first '=', so "
                            // Player HUD Show Planet Information = true" becomes "Show Planet
                            // Information = true" and loses its indentation; TryReadKey already
                            // guaranteed an '='.
                            block.Add(entry.Key + " " + lines[i].Substring(lines[i].IndexOf('=')));
                            continue;
                        }
                        block.Add(lines[i]);
                    }

                    if (destinationSections.ContainsKey(name))
                    {
                        continue;
                    }

                    block.Add(string.Empty);
                }

                if (block.Count == 0)
                {
                    continue;
                }

                if (destinationSections.TryGetValue(name, out Section destination))
                {
                    // Insertion follows the last non-blank line of the section, so trailing blanks
                    // stay below the moved entries; an empty section keeps the header line as the
                    // insertion point.
                    int insertion = destination.Start;
                    for (int i = destination.Start; i < destination.End; i++)
                    {
                        if (lines[i].Trim().Length != 0)
                        {
                            insertion = i;
                        }
                    }

                    AddTo(insertAfter, insertion, block);
                }
                else
                {
                    string legacyName = LegacyThemeSection;
                    // A missing target becomes a header plus blank line placed before the first
                    // legacy header; that header is removed, so the new section takes its place.
                    var newSection = new List<string> { "[" + name + "]", string.Empty };
                    newSection.AddRange(block);
                    AddTo(insertBefore, legacyAt[legacyName], newSection);
                }
            }

            var result = new List<string>(lines.Length + 8);
            for (int i = 0; i < lines.Length; i++)
            {
                // For each line: sections inserted before it, then the line unless removed, then
                // blocks inserted after it.
                if (insertBefore.TryGetValue(i, out List<string> fresh))
                {
                    result.AddRange(fresh);
                }

                if (!removed[i])
                {
                    result.Add(lines[i]);
                }

                if (insertAfter.TryGetValue(i, out List<string> extras))
                {
                    result.AddRange(extras);
                }
            }

            // Text ending in a newline splits with an empty last element; if removal swallowed it,
            // an empty line is re-added so the output still ends in a newline.
            if (lines[lines.Length - 1].Length == 0
                && (result.Count == 0 || result[result.Count - 1].Length != 0))
            {
                result.Add(string.Empty);
            }

            // retiredKeys is a set, so a retired key repeated in the old section counts once,
            // while moving and skipped count entries.
            summary = "Moved " + moving + " saved UI settings from [" + LegacyThemeSection + "] into "
                + "[" + ThemeSection + "] and [" + ElementsSection + "]; dropped " + retiredKeys.Count + " retired setting(s)"
                + (skipped != 0 ? " and " + skipped + " old value(s) the new sections already had." : ".");
            return string.Join(newline, result);
        }

        private static bool IsRetiredKey(string key)
        {
            // Exact ordinal match; any other unprefixed key left in the legacy section moves to
            // [Theme].
            return string.Equals(key, "Vanilla UI Recoloring Enabled", StringComparison.Ordinal) || string.Equals(key, RuntimeSweepsKey, StringComparison.Ordinal) || string.Equals(key, RuntimeSweepIntervalKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Array order is the order Rewrite emits the targets in.
        /// </summary>
        private static readonly string[] Destinations = { ThemeSection, ElementsSection };

        /// <summary>
        /// Line range [Start, End) beginning at the header; End is mutable because it is known only
        /// once the next header is found.
        /// </summary>
        private sealed class Section
        {
            internal readonly string Name;
            internal readonly int Start;
            internal int End;

            internal Section(string name, int start, int end)
            {
                Name = name;
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Lines BlockStart through KeyLine inclusive: the comment lines directly above a key and
        /// the key line itself.
        /// </summary>
        private readonly struct Entry
        {
            internal readonly string Key;
            internal readonly int BlockStart;
            internal readonly int KeyLine;

            internal Entry(string key, int blockStart, int keyLine)
            {
                Key = key;
                BlockStart = blockStart;
                KeyLine = keyLine;
            }
        }

        /// <summary>
        /// Stores the given list when the line has none yet; later blocks for the same line are
        /// appended to it, in call order.
        /// </summary>
        private static void AddTo(Dictionary<int, List<string>> map, int line, List<string> block)
        {
            if (map.TryGetValue(line, out List<string> existing))
            {
                existing.AddRange(block);
            }
            else
            {
                map[line] = block;
            }
        }

        /// <summary>
        /// Expects already-trimmed input; "[]" also passes and yields an empty section name.
        /// </summary>
        internal static bool IsSectionHeader(string trimmed)
        {
            return trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank and comment lines yield no key; the key is the trimmed text before the first '=',
        /// so "A = b = c" gives "A".
        /// </summary>
        internal static bool TryReadKey(string line, out string key)
        {
            key = null;
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            // A line that starts with '=' or has none is not a key.
            int equals = trimmed.IndexOf('=');
            if (equals <= 0)
            {
                return false;
            }

            key = trimmed.Substring(0, equals).Trim();
            return true;
        }
    }
}
