/*
 * Decides, for each visor text line, whether to draw it with the vanilla 3270 face or with a
 * fallback face, and swaps out characters the chosen face still cannot draw. Each Glyphs object
 * remembers, per character, whether its font draws it. The static Faces list keeps one Glyphs per
 * font instance and drops entries whose font has been destroyed. Primary finds the vanilla face
 * and, whenever that instance changes, asks it about a fixed character set up front so later
 * lookups come from the cache. VisorTopLineGlyphs.Choose then uses those cached answers to pick a
 * face and replace what that face cannot draw.
 */
using System;
using System.Collections.Generic;
using TMPro;
using ZENRIRIXCompany.Experience.Fonts;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Which visor text faces get fallback letters and what a face can draw. The
/// primary face is the vanilla 3270 SDF; its answers are cached per face and
/// its letters, signs and ellipsis are asked once whenever it changes.
/// </summary>
internal static class VisorTopLineFont
{
    private const string Extra = "?.,!'&#\"…";

    private sealed class Glyphs : IVisorGlyphFace
    {
        internal readonly TMP_FontAsset Font;
        /// <summary>
        /// Passed to TMP's HasCharacter as tryAddCharacter, so only the vanilla 3270 instance may
        /// add missing glyphs to its atlas; fallbacks are not searched.
        /// </summary>
        private readonly bool _add;
        /// <summary>
        /// Each character is asked of the font at most once per Glyphs; a refused character stays
        /// refused even if the atlas gains it later.
        /// </summary>
        private readonly HashSet<char> _drawn = new HashSet<char>();
        private readonly HashSet<char> _refused = new HashSet<char>();

        internal Glyphs(TMP_FontAsset font, bool add) { Font = font; _add = add; }

        public bool Draws(char character)
        {
            if (_drawn.Contains(character)) return true;
            if (_refused.Contains(character)) return false;
            bool has;
            // A throwing lookup counts as not drawn and is cached as such.
            try { has = Font != null && Font.HasCharacter(character, false, _add); }
            catch (Exception) { has = false; }
            (has ? _drawn : _refused).Add(character);
            return has;
        }
    }

    private static readonly List<Glyphs> Faces = new List<Glyphs>(2);
    /// <summary>
    /// The instance last warmed by Primary, compared by reference so that a reloaded asset is
    /// warmed again.
    /// </summary>
    private static TMP_FontAsset _filled;

    internal static TMP_FontAsset Primary()
    {
        // A null result lets Draws use the caller's fallback instead.
        if (!VanillaFonts.TryGetHud3270Sdf(out TMP_FontAsset font) || font == null || font.material == null)
            return null;
        if (!ReferenceEquals(font, _filled))
        {
            _filled = font;
            IVisorGlyphFace face = Of(font);
            Ask(face, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 ·$/%+-:()");
            Ask(face, Extra);
        }
        return font;
    }

    internal static IVisorGlyphFace Of(TMP_FontAsset font)
    {
        if (font == null) return null;
        // Scans backwards so RemoveAt skips nothing; Unity's == reports a destroyed font as null,
        // so dead entries passed before a match are pruned.
        for (int i = Faces.Count - 1; i >= 0; i--)
        {
            TMP_FontAsset keeper = Faces[i].Font;
            if (ReferenceEquals(keeper, font)) return Faces[i];
            if (keeper == null) Faces.RemoveAt(i);
        }
        var made = new Glyphs(font, VanillaFonts.TryGetHud3270Sdf(out TMP_FontAsset sdf) &&
                                   ReferenceEquals(sdf, font));
        Faces.Add(made);
        return made;
    }

    internal static bool Draws(TMP_FontAsset fallback, char character)
    {
        // Whenever the primary is available it is used, and the fallback argument is ignored.
        IVisorGlyphFace face = Of(Primary() ?? fallback);
        return face != null && face.Draws(character);
    }

    private static void Ask(IVisorGlyphFace face, string characters)
    {
        for (int i = 0; i < characters.Length; i++) face.Draws(characters[i]);
    }
}

internal interface IVisorGlyphFace
{
    bool Draws(char character);
}

/// <summary>
/// Use the fallback face only when it draws a character the primary cannot,
/// and replace whatever the chosen face still cannot draw.
/// </summary>
internal static class VisorTopLineGlyphs
{
    internal const char Missing = '?';

    internal static bool Choose(string text, IVisorGlyphFace primary, IVisorGlyphFace fallback,
        out string drawn)
    {
        drawn = text ?? string.Empty;
        // The fallback takes the whole line only when it adds a glyph: if the primary lacks 'é'
        // and the fallback has it, "Café" goes to the fallback.
        bool usePrimary = primary != null && !NeedsFallback(drawn, primary, fallback);
        IVisorGlyphFace face = usePrimary ? primary : fallback;
        // With no face at all, the text is returned unchanged, except that null becomes empty.
        if (face == null) return usePrimary;

        char[] chars = null;
        char missing = '\0';
        for (int i = 0; i < drawn.Length; i++)
        {
            if (Draws(face, drawn[i])) continue;
            // Copies the text only at the first undrawable character; the replacement is '?' if
            // the face draws it, otherwise a space.
            if (chars == null)
            {
                chars = drawn.ToCharArray();
                missing = face.Draws(Missing) ? Missing : ' ';
            }
            chars[i] = missing;
        }
        if (chars != null) drawn = new string(chars);
        return usePrimary;
    }

    private static bool NeedsFallback(string text, IVisorGlyphFace primary,
        IVisorGlyphFace fallback)
    {
        if (fallback == null) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A character that neither face draws never triggers the fallback.
            if (!Draws(primary, c) && Draws(fallback, c)) return true;
        }
        return false;
    }

    private static bool Draws(IVisorGlyphFace face, char c)
    {
        // Control characters below 32, such as newline or tab, count as drawable, so they are
        // never replaced and never force the fallback.
        return c < 32 || face.Draws(c);
    }
}
