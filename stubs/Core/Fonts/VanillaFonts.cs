// Stand-in for the core mod's ZENRIRIXCompany.Experience.Fonts: the game's own HUD fonts for other mods
// (VanillaFonts: the 3270 HUD font asset, the HUD clock's material, and shared copies of a font material
// wearing the clock's underlay), and the face of a stock HUD text (VanillaHudText; VanillaHudFace.cs holds it).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.Fonts
{
    public static class VanillaFonts
    {
        static readonly string[] UnderlayFloats = { "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" };
        const string UnderlayColor = "_UnderlayColor", UnderlayKeyword = "UNDERLAY_ON";

        sealed class Underlaid
        {
            internal Material Face, Style, Copy;
            internal int Users;
        }

        static readonly List<Underlaid> s_underlaid = new List<Underlaid>();
        static TMP_FontAsset s_hud3270;

        /// <summary>The game's 3270 HUD font: the SDF asset a stock HUD text is set in, once one is.</summary>
        public static bool TryGetHud3270Sdf(out TMP_FontAsset font)
        {
            if (s_hud3270 == null)
                s_hud3270 = Resources.FindObjectsOfTypeAll<TMP_Text>().Select(t => t.font)
                    .FirstOrDefault(f => f != null && f.name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0);
            font = s_hud3270;
            return font != null;
        }

        /// <summary>The material of the stock HUD clock's digits, or null before the HUD exists.</summary>
        public static Material HudClockMaterial()
        {
            HUDManager hud = HUDManager.Instance;
            return hud != null && hud.clockNumber != null ? hud.clockNumber.fontSharedMaterial : null;
        }

        /// <summary>
        /// A copy of the face material wearing the style material's underlay, shared by every caller asking
        /// for the same pair; each acquire needs its release. Without a style the face itself comes back.
        /// </summary>
        public static Material AcquireUnderlaid(Material face, Material style)
        {
            if (face == null || style == null) return face;
            Underlaid entry = s_underlaid.FirstOrDefault(u => u.Face == face && u.Style == style && u.Copy != null);
            if (entry == null)
            {
                var copy = new Material(face) { name = face.name + " (Underlaid)" };
                if (style.HasProperty(UnderlayColor))
                {
                    copy.SetColor(UnderlayColor, style.GetColor(UnderlayColor));
                    copy.EnableKeyword(UnderlayKeyword);
                }
                foreach (string property in UnderlayFloats)
                    if (style.HasProperty(property)) copy.SetFloat(property, style.GetFloat(Shader.PropertyToID(property)));
                entry = new Underlaid { Face = face, Style = style, Copy = copy };
                s_underlaid.Add(entry);
            }
            entry.Users++;
            return entry.Copy;
        }

        /// <summary>Gives back one acquire; the copy is destroyed with its last user.</summary>
        public static void ReleaseUnderlaid(Material material)
        {
            Underlaid entry = s_underlaid.FirstOrDefault(u => ReferenceEquals(u.Copy, material));
            if (entry == null || --entry.Users > 0) return;
            s_underlaid.Remove(entry);
            if (entry.Copy != null) UnityEngine.Object.Destroy(entry.Copy);
        }

        /// <summary>Destroys every underlaid copy, whoever still holds it.</summary>
        public static void ReleaseAllUnderlaid()
        {
            foreach (Underlaid entry in s_underlaid)
                if (entry.Copy != null) UnityEngine.Object.Destroy(entry.Copy);
            s_underlaid.Clear();
        }
    }

    public static class VanillaHudText
    {
        /// <summary>The face of the HUD's first control-tip line, or an empty face without one.</summary>
        public static VanillaHudFace StockFace(HUDManager hud)
        {
            TMP_Text line = hud != null && hud.controlTipLines != null ? hud.controlTipLines.FirstOrDefault(l => l != null) : null;
            return line != null ? new VanillaHudFace(line) : default;
        }
    }
}
