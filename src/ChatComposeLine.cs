using TMPro;

namespace SYVADEX;

/// <summary>
/// The line one open compose bar contributes to the plateless log, rebuilt only when the name,
/// the typed text or the prefix changes.
/// </summary>
internal sealed class ChatComposeLine
{
    /// <summary>
    /// Wraps a literal '&lt;' so TMP does not read it as the start of a tag.
    /// </summary>
    private const string NoparseLessThan = "<noparse><</noparse>";

    private readonly string _nameColorTag;
    private string _name;
    private string _typed;
    private string _linePrefix;
    private string _prefix = "";
    private string _line = "";

    internal ChatComposeLine(string nameColorTag)
        => _nameColorTag = nameColorTag ?? "";

    internal string Present(string name, TMP_InputField field, bool composing)
    {
        // A closed bar contributes nothing, and the cache is kept for the next open.
        if (!composing) return "";
        if (!ReferenceEquals(name, _name))
        {
            _name = name;
            // The name is escaped too, so a '<' in it cannot break the colour tag.
            _prefix = string.IsNullOrEmpty(name) ? "" : _nameColorTag + Escape(name) + "</color>: ";
        }

        string typed = field != null ? field.text : null;
        // A missing field or null text becomes empty, which leaves the line as just the prefix.
        typed ??= "";
        // Reference checks mean a new string with equal text still rebuilds. The result is the
        // same, only the cost differs.
        if (!ReferenceEquals(typed, _typed) || !ReferenceEquals(_prefix, _linePrefix))
        {
            _typed = typed;
            _linePrefix = _prefix;
            _line = _prefix + Escape(typed);
        }
        return _line;
    }

    /// <summary>
    /// Guards TMP's rich-text tag scanner against a literal "&lt;" in typed text by wrapping it in
    /// a noparse tag.
    /// </summary>
    internal static string Escape(string text)
        => string.IsNullOrEmpty(text) || text.IndexOf('<') < 0 ? text : text.Replace("<", NoparseLessThan);
}
