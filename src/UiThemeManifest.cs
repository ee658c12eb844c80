/*
 * Turns the bundle's manifest text into a list of theme, kind and address entries and keeps count
 * of lines it could not use. Parse strips a leading byte-order mark and splits the text into
 * lines, ignoring blank lines. A line becomes an entry only when it has exactly three
 * tab-separated fields that are all non-empty after trimming.
 */
using System;
using System.Collections.Generic;

namespace SYVADEX
{
    /// <summary>
    /// The bundle's address list: a small text asset that maps theme names to asset
    /// addresses, one tab-separated "theme, kind, address" entry per line.
    /// </summary>
    internal sealed class UiThemeManifest
    {
        /// <summary>
        /// Parse does not check kinds against these names; an entry with an unknown kind is kept
        /// and left for the reader to handle.
        /// </summary>
        internal const string KindFontStatic = "font-static";
        internal const string KindFontSource = "font-source";
        internal const string KindFontFallback = "font-fallback";
        internal const string KindSprite = "sprite";
        internal const string KindPrefab = "prefab";
        internal const string KindMesh = "mesh";

        /// <summary>
        /// One shared empty array is used for null or empty text, so those inputs allocate no list.
        /// </summary>
        static readonly UiThemeManifestEntry[] NoEntries = new UiThemeManifestEntry[0];

        UiThemeManifest(IReadOnlyList<UiThemeManifestEntry> entries, int malformedLines)
        {
            Entries = entries;
            MalformedLines = malformedLines;
        }

        internal IReadOnlyList<UiThemeManifestEntry> Entries { get; }

        /// <summary>
        /// Counts non-blank lines rejected for a wrong field count or an empty field; blank lines
        /// are not counted.
        /// </summary>
        internal int MalformedLines { get; }

        internal static UiThemeManifest Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new UiThemeManifest(NoEntries, 0);

            if (text[0] == '\uFEFF')
                text = text.Substring(1);

            var entries = new List<UiThemeManifestEntry>();
            var malformed = 0;

            // Splitting on line feeds and then trimming a trailing carriage return accepts both LF
            // and CRLF line endings.
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                if (line.Trim().Length == 0)
                    continue;

                // Example: "hud\tsprite" gives 2 fields and "hud\tsprite\ta\tb" gives 4, so both
                // count as malformed; an address can therefore never contain a tab.
                var fields = line.Split('\t');
                if (fields.Length != 3)
                {
                    malformed++;
                    continue;
                }

                var theme = fields[0].Trim();
                var kind = fields[1].Trim();
                var address = fields[2].Trim();
                if (theme.Length == 0 || kind.Length == 0 || address.Length == 0)
                {
                    malformed++;
                    continue;
                }

                // Duplicate lines are all kept, in file order, because Parse does not remove them.
                entries.Add(new UiThemeManifestEntry(theme, kind, address));
            }

            return new UiThemeManifest(entries, malformed);
        }
    }

    internal readonly struct UiThemeManifestEntry
    {
        internal UiThemeManifestEntry(string theme, string kind, string address)
        {
            Theme = theme;
            Kind = kind;
            Address = address;
        }

        internal string Theme { get; }

        internal string Kind { get; }

        internal string Address { get; }
    }
}
