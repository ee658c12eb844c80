/*
 * Measures a TextMeshPro text with GetPreferredValues at its current settings, once at the given
 * character spacing and once with no spacing. PlayerMenuFitRule turns the numbers into a verdict.
 * ApplyAutoSize and RestoreAutoSize then write TMP's auto-size settings, touching each property
 * only when its value differs. Need borrows the text's characterSpacing for one measurement and
 * restores it in a finally.
 */
using TMPro;
using UnityEngine;

namespace SYVADEX.Themes.Shared
{
    // Decides whether a themed player-menu text fits its own box: a single
    // line is measured against its width, a wrapped text against its height.
    internal static class PlayerMenuTextFit
    {
        // GetPreferredValues' cap for a width or a height nobody is bounding.
        private const float Unbounded = 2147483647f;

        // Whether this text needs shrinking, spreading, or has no room for
        // either. tooShort names a line box too short for the text.
        internal static PlayerMenuFit Measure(TMP_Text text, PlayerMenuText role, float stockSize, float spacing, float floor, out bool tooShort, bool fitOverflow = false)
        {
            tooShort = false;
            TextOverflowModes overflow = text.overflowMode;
            // Only Ellipsis and Truncate count as shrinkable; any other overflow mode is passed on
            // as not shrinkable.
            bool shrinkable = overflow == TextOverflowModes.Ellipsis || overflow == TextOverflowModes.Truncate;
            bool fits;
            // The rule decides whether this role is measured at all and sets fits; a role it skips
            // keeps its size.
            if (!PlayerMenuFitRule.Measures(role, shrinkable, fitOverflow, out fits))
            {
                return PlayerMenuFit.Keep;
            }

            Rect rect = text.rectTransform.rect;
            Vector4 margin = text.margin;
            bool wrap = text.enableWordWrapping;
            // A wrapped text is bounded by its height, a single line by its width. Margin x and z
            // are the left and right margins.
            float request = wrap ? rect.height : rect.width;
            float wrapWidth = rect.width - margin.x - margin.z;
            // A collapsed box, or a wrapped box with no width left after margins, is kept as it
            // is.
            if (request <= 0f || (wrap && wrapWidth <= 0f))
            {
                return PlayerMenuFit.Keep;
            }

            string content = text.text;
            PlayerMenuFit verdict = PlayerMenuFit.Keep;
            // The line-box check runs only for unwrapped text with positive height. It compares
            // the text's unbounded natural height with the box height, and tooShort flags a
            // DropSpacing verdict.
            if (fits && !wrap && rect.height > 0f)
            {
                float natural = text.GetPreferredValues(content, Unbounded, Unbounded).y;
                verdict = PlayerMenuFitRule.FitLineBox(role, shrinkable, rect.height, natural, stockSize, floor);
                tooShort = verdict == PlayerMenuFit.DropSpacing;
            }

            float spaced = Need(text, content, wrap, wrapWidth, spacing);
            // Infinity stands in for the unspaced need, so this asks whether the spaced text fits
            // by itself. If it does, the line-box verdict is returned.
            if (PlayerMenuFitRule.Fit(role, shrinkable, request, spaced, Mathf.Infinity, stockSize, floor, fitOverflow) == PlayerMenuFit.Keep)
            {
                return verdict;
            }

            float natural2 = Need(text, content, wrap, wrapWidth, 0f);
            // The text is measured again with zero spacing, and the worse of this verdict and the
            // line-box verdict is returned.
            return PlayerMenuFitRule.Worse(PlayerMenuFitRule.Fit(role, shrinkable, request, spaced, natural2, stockSize, floor, fitOverflow), verdict);
        }

        // Turns auto-sizing on between the floor and the stock size, or off
        // back at the stock size.
        internal static void ApplyAutoSize(TMP_Text text, bool on, float stockSize, float floor)
        {
            // On means auto-sizing between floor and stockSize. Off puts fontSize back at
            // stockSize but leaves fontSizeMin and fontSizeMax as they are.
            if (on)
            {
                if (!text.enableAutoSizing)
                {
                    text.enableAutoSizing = true;
                }

                if (text.fontSizeMin != floor)
                {
                    text.fontSizeMin = floor;
                }

                if (text.fontSizeMax != stockSize)
                {
                    text.fontSizeMax = stockSize;
                }
            }
            else
            {
                if (text.enableAutoSizing)
                {
                    text.enableAutoSizing = false;
                }

                if (text.fontSize != stockSize)
                {
                    text.fontSize = stockSize;
                }
            }
        }

        internal static void RestoreAutoSize(TMP_Text text, float stockMin, float stockMax, float stockSize)
        {
            // Unlike ApplyAutoSize(false), this also restores the stock min and max sizes.
            if (text.enableAutoSizing)
            {
                text.enableAutoSizing = false;
            }

            if (text.fontSizeMin != stockMin)
            {
                text.fontSizeMin = stockMin;
            }

            if (text.fontSizeMax != stockMax)
            {
                text.fontSizeMax = stockMax;
            }

            if (text.fontSize != stockSize)
            {
                text.fontSize = stockSize;
            }
        }

        internal static float Need(TMP_Text text, string content, bool wrap, float wrapWidth, float spacing)
        {
            float stockSpacing = text.characterSpacing;
            // The spacing is written only when it differs, and the finally restores it even when
            // measuring throws.
            bool spread = stockSpacing != spacing;
            if (spread)
            {
                text.characterSpacing = spacing;
            }

            try
            {
                return wrap
                    ? text.GetPreferredValues(content, wrapWidth, Unbounded).y
                    : text.GetPreferredValues(content, Unbounded, Unbounded).x;
            }
            finally
            {
                if (spread)
                {
                    text.characterSpacing = stockSpacing;
                }
            }
        }
    }
}
