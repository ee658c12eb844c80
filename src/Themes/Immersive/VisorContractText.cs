/*
 * Removes rich-text markup from a line before it is fitted and printed. StripTags walks each '<'
 * to the next '>' and asks IsRichTextTag whether the span between them is a known tag name or a
 * hex colour; only then is the span cut out.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // The list's text, made plain enough to print between the strokes of the glyph panel: rich-text tags
    // that arrive in a line are lifted out.
    // </summary>
    internal static class VisorContractText
    {
        private static readonly String[] RichTextTags = { "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent", "line-height", "line-indent", "link", "lowercase", "margin", "margin-left", "margin-right", "mark", "material", "mspace", "nobr", "noparse", "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "style", "sub", "sup", "u", "uppercase", "voffset", "width" };

        // Lifts every rich-text tag and colour tag out of the text; anything else in angle brackets stays.
        internal static String StripTags(String text)
        {
            // Null or empty input is returned as it came.
            if (String.IsNullOrEmpty(text))
            {
                return text;
            }

            // The builder is made only at the first tag found, so text with no tags comes back as
            // the same string.
            System.Text.StringBuilder result = null;
            Int32 kept = 0;
            for (Int32 open = text.IndexOf('<'); open >= 0; open = text.IndexOf('<', open + 1))
            {
                Int32 close = text.IndexOf('>', open + 1);
                if (close < 0)
                {
                    // An unclosed '<' ends the scan, and everything from it onward stays.
                    break;
                }

                // A '<' that opens no tag stays, and the scan resumes one character later: in "<a
                // <b>" only "<b>" is lifted, leaving "<a ".
                if (IsRichTextTag(text, open + 1, close))
                {
                    result = result ?? new System.Text.StringBuilder(text.Length);
                    result.Append(text, kept, open - kept);
                    kept = close + 1;
                    open = close; // The scan resumes after the tag.
                }
            }

            return result == null ? text : result.Append(text, kept, text.Length - kept).ToString();
        }

        // One tag's name and its attribute, between the angle brackets.
        private static Boolean IsRichTextTag(String text, Int32 start, Int32 end)
        {
            if (start < end && text[start] == '#')
            {
                // A colour must be '#' followed by 3, 4, 6 or 8 hex digits, as in "#FF8800".
                Int32 length = end - start - 1;
                if (length != 3 && length != 4 && length != 6 && length != 8)
                {
                    return false;
                }

                for (Int32 i = start + 1; i < end; i++)
                {
                    if (IsHex(text[i]) == false)
                    {
                        return false;
                    }
                }

                return true;
            }

            if (start < end && text[start] == '/')
            {
                // A closing tag is matched by the name after its '/'.
                start++;
            }

            Int32 name = start;
            // The name ends at '=' or a space, so in "size=20" only "size" is compared.
            while (name < end && text[name] != '=' && text[name] != ' ')
            {
                name++;
            }

            Int32 length2 = name - start;
            for (Int32 i = 0; i < RichTextTags.Length; i++)
            {
                String candidate = RichTextTags[i];
                // Names compare without regard to case, so "</B>" is lifted; an empty name matches
                // no entry, so "<>" stays.
                if (candidate.Length == length2 && String.Compare(text, start, candidate, 0, length2, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static Boolean IsHex(Char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }
    }
}
