namespace SYVADEX
{
    /// <summary>
    /// How a hotbar row presents its content: letter case, opacity and whether key labels drop
    /// their brackets.
    /// </summary>
    internal readonly struct HotbarContentStyle
    {
        /// <summary>
        /// Leaves content as it is: original case, full opacity, brackets kept.
        /// </summary>
        internal static readonly HotbarContentStyle Verbatim = new HotbarContentStyle(false, 1f, false);

        internal HotbarContentStyle(bool upperCase, float opacity, bool bareKeyLabel)
        {
            UpperCase = upperCase;
            Opacity = opacity;
            BareKeyLabel = bareKeyLabel;
        }

        internal bool UpperCase { get; }

        internal float Opacity { get; }

        internal bool BareKeyLabel { get; }

        /// <summary>"[Q]" becomes "Q"; anything not wrapped in brackets is returned as is.</summary>
        internal static string BareKey(string label)
        {
            // "[]" and shorter labels are returned unchanged, so the result is never an empty
            // string made by stripping.
            if (label == null || label.Length <= 2 || label[0] != '[' || label[label.Length - 1] != ']')
            {
                return label;
            }
            return label.Substring(1, label.Length - 2);
        }
    }
}
