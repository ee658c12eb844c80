using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The five inks a contract card draws in this theme.
/// </summary>
internal readonly struct HairlineContractInks
{
    /// <summary>
    /// Plain text ink.
    /// </summary>
    internal readonly Color Text;

    /// <summary>
    /// Ink for stock dim tints.
    /// </summary>
    internal readonly Color Dim;

    /// <summary>
    /// Ink for stock danger tints.
    /// </summary>
    internal readonly Color Danger;

    /// <summary>Ink for stock warning tints.</summary>
    internal readonly Color Warning;

    /// <summary>
    /// The rule ink: by default the text ink held at
    /// <see cref="HairlineContractLook.RuleAlpha"/> of its alpha.
    /// </summary>
    internal readonly Color Rule;

    /// <summary>
    /// The rule defaults to the text rgb at 85% of the text alpha: alpha 1 gives 0.85, and 0.6
    /// gives 0.51.
    /// </summary>
    internal HairlineContractInks(Color text, Color dim, Color danger, Color warning)
        : this(text, dim, danger, warning, UiPalette.WithAlpha(text, text.a * HairlineContractLook.RuleAlpha))
    {
    }

    /// <summary>
    /// A rule given here is kept as is; RuleAlpha is not applied.
    /// </summary>
    internal HairlineContractInks(Color text, Color dim, Color danger, Color warning, Color rule)
    {
        Text = text;
        Dim = dim;
        Danger = danger;
        Warning = warning;
        Rule = rule;
    }
}
