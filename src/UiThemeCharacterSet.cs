using BepInEx;
using System.Text;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// The character set for theme text: printable ASCII, the Latin-1 range from
    /// U+00A0 to U+00FF, and a few symbols drawn by the HUD at runtime.
    /// </summary>
    internal static class UiThemeCharacterSet
    {
        private static string Build()
        {
            // Capacity check: 95 printable ASCII plus 96 Latin-1 plus 5 symbols makes 196
            // characters, which fits in 200.
            StringBuilder builder = new StringBuilder(200);
            for (char code = (char)0x20; code <= (char)0x7E; code++)
            {
                builder.Append(code);
            }
            for (char code = (char)0xA0; code <= (char)0xFF; code++)
            {
                builder.Append(code);
            }

            builder.Append('→');    // → U+2192
            builder.Append('⚠');    // ⚠ U+26A0
            builder.Append('▮');    // ▮ U+25AE
            builder.Append('█');    // █ U+2588
            builder.Append('…');    // … U+2026
            return builder.ToString();
        }

        internal static readonly string Characters = Build();
    }
}
