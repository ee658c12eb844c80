using System;

namespace SYVADEX.Themes.Shared
{
    /// <summary>An RGB colour of a stock menu element, without alpha.</summary>
    internal readonly struct PlayerMenuRgb : IEquatable<PlayerMenuRgb>
    {
        internal static readonly PlayerMenuRgb White = new PlayerMenuRgb(1f, 1f, 1f);

        internal readonly float R;
        internal readonly float G;
        internal readonly float B;

        internal PlayerMenuRgb(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>Builds a colour from 0-255 channel bytes.</summary>
        internal static PlayerMenuRgb FromBytes(byte r, byte g, byte b)
        {
            // 255 maps to 1 and 0 maps to 0.
            return new PlayerMenuRgb(r / 255f, g / 255f, b / 255f);
        }

        /// <summary>The brightest channel.</summary>
        internal float Max => MathF.Max(R, MathF.Max(G, B));

        /// <summary>Linear blend from <paramref name="from"/> to <paramref name="to"/>, <paramref name="t"/> clamped to [0,1].</summary>
        internal static PlayerMenuRgb Mix(PlayerMenuRgb from, PlayerMenuRgb to, float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return new PlayerMenuRgb(
                from.R + (to.R - from.R) * t,
                from.G + (to.G - from.G) * t,
                from.B + (to.B - from.B) * t);
        }

        /// <summary>True when every channel is within <see cref="PlayerMenuPalette.ToneMatch"/> of <paramref name="other"/>.</summary>
        internal bool Near(PlayerMenuRgb other)
        {
            return MathF.Abs(R - other.R) <= PlayerMenuPalette.ToneMatch
                && MathF.Abs(G - other.G) <= PlayerMenuPalette.ToneMatch
                && MathF.Abs(B - other.B) <= PlayerMenuPalette.ToneMatch;
        }

        public bool Equals(PlayerMenuRgb other)
        {
            // Equality is exact float comparison. Near is the tolerant test used for tone
            // matching.
            return R == other.R && G == other.G && B == other.B;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerMenuRgb other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash uses the same exact channels as Equals, so equal values hash alike.
            return unchecked((R.GetHashCode() * 397 ^ G.GetHashCode()) * 397 ^ B.GetHashCode());
        }
    }

    /// <summary>
    /// A theme's menu palette, with the derived stock tones (highlight, lore, and
    /// locked text) mixed the way the stock menu mixes them.
    /// </summary>
    internal readonly struct PlayerMenuPalette
    {
        internal const float StockHighlightMix = 0.44f;
        internal const float StockLoreMix = 0.28f;
        internal const float StockRowTextMix = 0.72f;
        internal const float StockLockedTextMix = 0.25f;
        internal const float ToneMatch = 0.009803922f;
        internal const float WhiteFloor = 0.98f;
        internal const float DarkCeiling = 0.7f;

        /// <summary>The stock grey of locked entries.</summary>
        internal static readonly PlayerMenuRgb StockLocked = new PlayerMenuRgb(0.56f, 0.56f, 0.56f);

        private readonly PlayerMenuRgb _accent;
        private readonly PlayerMenuRgb _highlight;
        private readonly PlayerMenuRgb _dim;
        private readonly PlayerMenuRgb _muted;
        private readonly PlayerMenuRgb _lore;
        private readonly PlayerMenuRgb _lockedText;
        private readonly PlayerMenuRgb _warning;
        private readonly PlayerMenuRgb _danger;

        internal PlayerMenuPalette(
            PlayerMenuRgb accent,
            PlayerMenuRgb dim,
            PlayerMenuRgb muted,
            PlayerMenuRgb warning,
            PlayerMenuRgb danger)
        {
            _accent = accent;
            // The highlight is the accent moved 44% toward white. An accent of (1, 0.5, 0) gives
            // (1, 0.72, 0.44).
            _highlight = PlayerMenuRgb.Mix(accent, PlayerMenuRgb.White, StockHighlightMix);
            _dim = dim;
            _muted = muted;
            _lore = PlayerMenuRgb.Mix(dim, accent, StockLoreMix);
            PlayerMenuRgb rowText = PlayerMenuRgb.Mix(accent, PlayerMenuRgb.White, StockRowTextMix);
            // Locked text is row text pulled 25% toward the stock grey. An accent of (1, 0.5, 0)
            // gives row text (1, 0.86, 0.72) and locked text of about (0.89, 0.785, 0.68).
            _lockedText = PlayerMenuRgb.Mix(rowText, StockLocked, StockLockedTextMix);
            _warning = warning;
            _danger = danger;
        }

        internal PlayerMenuRgb Highlight => _highlight;

        internal PlayerMenuRgb Lore => _lore;

        internal PlayerMenuRgb LockedText => _lockedText;

        /// <summary>Classifies a stock text colour into the tone it plays in this palette.</summary>
        internal PlayerMenuTone Tone(PlayerMenuRgb c)
        {
            // Warning and danger are checked first so they win even when a colour also sits near
            // another tone.
            if (c.Near(_warning) || c.Near(_danger))
            {
                return PlayerMenuTone.Danger;
            }

            // Every channel must reach 0.98 to count as white.
            if (c.R >= WhiteFloor && c.G >= WhiteFloor && c.B >= WhiteFloor)
            {
                return PlayerMenuTone.White;
            }

            // Dim tones are tested before highlight and accent, so a colour near both reads as
            // Dim. Any colour whose brightest channel is under 0.7 is Dim regardless of palette.
            if (c.Near(_dim)
                || c.Near(_muted)
                || c.Near(_lore)
                || c.Near(StockLocked)
                || c.Near(_lockedText)
                || c.Max < DarkCeiling)
            {
                return PlayerMenuTone.Dim;
            }

            // Highlight is tested before accent, so a colour within tolerance of both reads as
            // Highlight.
            if (c.Near(_highlight))
            {
                return PlayerMenuTone.Highlight;
            }

            if (c.Near(_accent))
            {
                return PlayerMenuTone.Accent;
            }

            // Anything matching no palette tone is body text.
            return PlayerMenuTone.Body;
        }
    }

    /// <summary>
    /// Splits a "label   value" line character by character: the label ends at
    /// the first run of two spaces, and everything after it is the value.
    /// </summary>
    internal struct PlayerMenuMetricSplit
    {
        /// <summary>
        /// The struct holds state across calls, so it needs one fresh instance per line. A copy
        /// carries its own progress, and a copy made mid-line does not advance the original.
        /// </summary>
        private int _spaces;
        private bool _value;

        /// <summary>True while <paramref name="c"/> still belongs to the label.</summary>
        internal bool IsLabel(char c)
        {
            if (_value)
            {
                return false;
            }

            if (c != ' ')
            {
                _spaces = 0;
                return true;
            }

            // A single space is part of the label. In "Hit  12", the first space of the pair still
            // returns true, and the second space and "12" are value.
            _spaces++;
            if (_spaces >= 2)
            {
                _value = true;
            }

            return !_value;
        }
    }

    /// <summary>
    /// Decides how a stock menu text that does not fit its box is brought back in:
    /// kept, stripped of its letter spacing, or auto-sized down to a floor.
    /// </summary>
    internal static class PlayerMenuFitRule
    {
        /// <summary>
        /// A text overrunning its box by at most 0.02 still counts as fitting.
        /// </summary>
        private const float FitTolerance = 0.02f;
        private const float KeyEpsilon = 0.01f;

        /// <summary>
        /// Whether a text of <paramref name="role"/> is measured at all; paragraphs
        /// never are. <paramref name="lineBox"/> tells whether its line box is checked too.
        /// </summary>
        internal static bool Measures(PlayerMenuText role, bool clips, bool fitOverflow, out bool lineBox)
        {
            bool paragraph = role == PlayerMenuText.Paragraph;
            // Fitting overflow alone enables width measuring but never the line-box check.
            lineBox = !paragraph && clips;
            return !paragraph && (clips || fitOverflow);
        }

        /// <summary>Horizontal fit of a text needing the given widths with and without spacing.</summary>
        internal static PlayerMenuFit Fit(
            PlayerMenuText role,
            bool clips,
            float available,
            float needSpaced,
            float needUnspaced,
            float fontSize,
            float floor,
            bool fitOverflow = false)
        {
            // A box with no positive width, such as one not yet laid out, keeps the text as is.
            if (!Measures(role, clips, fitOverflow, out _) || available <= 0f)
            {
                return PlayerMenuFit.Keep;
            }

            if (needSpaced <= available + FitTolerance)
            {
                return PlayerMenuFit.Keep;
            }

            if (needUnspaced <= available + FitTolerance)
            {
                return PlayerMenuFit.DropSpacing;
            }

            // At or below the floor the text cannot shrink further. Dropping spacing is returned
            // even though the text may still overflow.
            return fontSize > floor ? PlayerMenuFit.AutoSize : PlayerMenuFit.DropSpacing;
        }

        /// <summary>Vertical fit of a text's line box in the available height.</summary>
        internal static PlayerMenuFit FitLineBox(
            PlayerMenuText role,
            bool clips,
            float availableHeight,
            float lineBox,
            float fontSize,
            float floor)
        {
            Measures(role, clips, false, out bool checksLineBox);
            if (!checksLineBox || availableHeight <= 0f)
            {
                return PlayerMenuFit.Keep;
            }

            if (lineBox <= availableHeight + FitTolerance)
            {
                return PlayerMenuFit.Keep;
            }

            // The line box scales with font size. A 30-unit box at size 24 with floor 18 becomes
            // 22.5, which fits a height of 24, so AutoSize is returned.
            bool shrinkFits = fontSize > floor
                && lineBox * (floor / fontSize) <= availableHeight + FitTolerance;
            return shrinkFits ? PlayerMenuFit.AutoSize : PlayerMenuFit.DropSpacing;
        }

        /// <summary>The more drastic of two fits.</summary>
        internal static PlayerMenuFit Worse(PlayerMenuFit a, PlayerMenuFit b)
        {
            // This compares the underlying enum values, so PlayerMenuFit's declared order must
            // rise with severity.
            return a < b ? b : a;
        }

        /// <summary>Paired texts share the more drastic fit.</summary>
        internal static PlayerMenuFit PairedFit(PlayerMenuFit own, PlayerMenuFit partner)
        {
            return Worse(own, partner);
        }

        /// <summary>True when a text was never measured or any input of its fit has changed.</summary>
        internal static bool MustRefit(bool measured, in FitKey last, in FitKey now)
        {
            // The text is compared ordinally. Auto-sizing and style are part of the key because
            // they change what gets measured.
            return !measured
                || !string.Equals(last.Text, now.Text, StringComparison.Ordinal)
                || Moved(last.Width, now.Width)
                || Moved(last.Height, now.Height)
                || last.AutoSizing != now.AutoSizing
                || Moved(last.Size, now.Size)
                || Moved(last.Spacing, now.Spacing)
                || last.Style != now.Style;
        }

        private static bool Moved(float last, float now)
        {
            // Changes of 0.01 or less are ignored, so small layout jitter does not trigger a
            // refit.
            return Math.Abs(now - last) > KeyEpsilon;
        }

        /// <summary>The inputs a fit decision was made from.</summary>
        internal readonly struct FitKey
        {
            internal readonly string Text;
            internal readonly float Width;
            internal readonly float Height;
            internal readonly bool AutoSizing;
            internal readonly float Size;
            internal readonly float Spacing;
            internal readonly int Style;

            internal FitKey(string text, float width, float height, bool autoSizing, float size, float spacing, int style)
            {
                Text = text;
                Width = width;
                Height = height;
                AutoSizing = autoSizing;
                Size = size;
                Spacing = spacing;
                Style = style;
            }
        }
    }
}
