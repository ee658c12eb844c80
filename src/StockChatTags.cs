using System;
using System.Text;

namespace SYVADEX
{
    /// <summary>
    /// Recolours the game's own chat name, message, and system span tags to
    /// the supplied colours, and gives back the original text once recolouring
    /// is turned off.
    /// </summary>
    internal sealed class StockChatTags
    {
        private const string Open = "<color=#";
        /// <summary>
        /// "&lt;color=#" is 8 characters, then six hex digits at 8..13, then '&gt;' at 14, for 15
        /// characters in all.
        /// </summary>
        private const int TagLength = 15;
        private const int HexAt = 8;
        private const int CloseAt = 14;

        private string _source;
        private string _written;
        private string _nameTag;
        private string _messageTag;
        private string _systemTag;

        /// <summary>
        /// The text the Text setter should display: <paramref name="shown"/>
        /// recoloured while <paramref name="recolor"/> is set, and unchanged
        /// otherwise.
        /// </summary>
        internal string Resolve(string shown, bool recolor, string nameTag, string messageTag, string systemTag)
        {
            // If the field no longer holds the text written here, the game has replaced it and the
            // captured source is stale.
            var present = _written != null && Same(shown, _written);
            if (!recolor)
            {
                if (!present)
                {
                    Reset();
                    return shown;
                }
                // Turning recolouring off gives back the original text only while this rewrite is
                // still showing.
                var original = _source;
                Reset();
                return original;
            }
            if (present && Same(_nameTag, nameTag) && Same(_messageTag, messageTag) && Same(_systemTag, systemTag))
                return shown;

            // The rewrite always starts from the original text, never from recoloured text, so
            // changing the tags repeatedly does not compound.
            var source = present ? _source : shown;
            var rewritten = Rewrite(source, nameTag, messageTag, systemTag);
            _source = source;
            _written = rewritten;
            _nameTag = nameTag;
            _messageTag = messageTag;
            _systemTag = systemTag;
            return rewritten;
        }

        /// <summary>Forgets the captured text and tags.</summary>
        internal void Reset()
        {
            _source = null;
            _written = null;
            _nameTag = null;
            _messageTag = null;
            _systemTag = null;
        }

        /// <summary>
        /// Replaces each game palette span tag with its supplied value, leaving
        /// every other byte untouched. Only the exact six-hex tokens the game
        /// draws (FF0000, FFFF00, 7069FF) are rewritten; other colour tags pass
        /// through unchanged.
        /// </summary>
        internal static string Rewrite(string source, string nameTag, string messageTag, string systemTag)
        {
            if (string.IsNullOrEmpty(source)) return source;
            var first = source.IndexOf(Open, StringComparison.Ordinal);
            if (first < 0) return source;

            StringBuilder builder = null;
            var copied = 0;
            var at = first;
            while (at >= 0)
            {
                var replacement = SpanReplacement(source, at, nameTag, messageTag, systemTag);
                if (replacement == null)
                {
                    // With no match, the search resumes just past "<color=#".
                    at = source.IndexOf(Open, at + Open.Length, StringComparison.Ordinal);
                    continue;
                }
                if (builder == null) builder = new StringBuilder(source.Length + 16);
                builder.Append(source, copied, at - copied).Append(replacement);
                // The whole 15-character tag is skipped, and the replacement stands in its place.
                copied = at + TagLength;
                at = source.IndexOf(Open, copied, StringComparison.Ordinal);
            }
            // With nothing replaced, the same string instance is returned and nothing is
            // allocated.
            if (builder == null) return source;
            builder.Append(source, copied, source.Length - copied);
            return builder.ToString();
        }

        private static string SpanReplacement(
            string source, int at, string nameTag, string messageTag, string systemTag)
        {
            // The '>' must follow the six digits directly, so eight-digit colours with alpha pass
            // through unchanged.
            if (at + TagLength > source.Length || source[at + CloseAt] != '>') return null;
            // A null replacement tag leaves that span as the game wrote it. The first two tokens
            // match case-sensitively; the third ignores case.
            if (string.CompareOrdinal(source, at + HexAt, "FF0000", 0, 6) == 0) return nameTag;
            if (string.CompareOrdinal(source, at + HexAt, "FFFF00", 0, 6) == 0) return messageTag;
            if (string.Compare(source, at + HexAt, "7069FF", 0, 6, StringComparison.OrdinalIgnoreCase) == 0)
                return systemTag;
            return null;
        }

        private static bool Same(string a, string b) => ReferenceEquals(a, b) || string.Equals(a, b, StringComparison.Ordinal);
    }
}
