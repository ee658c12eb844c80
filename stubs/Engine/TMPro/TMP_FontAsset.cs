// Stand-in for TextMesh Pro's TMP_FontAsset and TMP_Character, and UnityEngine.TextCore's FaceInfo, Glyph and
// GlyphMetrics: a font holds its face metrics, material, atlas textures, fallbacks and the characters it has. A
// dynamic font (from CreateFontAsset: a blank atlas and a distance-field material on it) adds any character asked
// of it, with an advance of half its point size; a bundle's font asset has the characters its Characters key lists.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : Object
    {
        public Material material;
        public Texture2D[] atlasTextures = new Texture2D[1];
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        internal AtlasPopulationMode PopulationMode;

        public FaceInfo faceInfo { get; set; }
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            // renderMode and enableMultiAtlasSupport are ignored, so this stub always makes one
            // Alpha8 atlas under a distance-field material, where TextMesh Pro honours the render
            // mode and can add atlas textures.
            var atlas = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) { name = font.name + " Atlas" };
            var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Atlas Material" };
            material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            // faceInfo gets fixed numbers here, a scale of 1 and a cap line at 0.7 of the sampling
            // size, where TextMesh Pro reads these metrics from the font.
            return new TMP_FontAsset
            {
                name = font.name,
                material = material,
                atlasTextures = new[] { atlas },
                PopulationMode = atlasPopulationMode,
                faceInfo = new FaceInfo { pointSize = samplingPointSize, scale = 1f, capLine = samplingPointSize * 0.7f },
            };
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characterLookupTable.ContainsKey(character)) return true;
            // Adds even a character the source font lacks, where TextMesh Pro adds only glyphs the
            // font can supply.
            if (tryAddCharacter && PopulationMode == AtlasPopulationMode.Dynamic)
            {
                Add(character);
                return true;
            }
            if (searchFallbacks)
                foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                    if (fallback != null && fallback.HasCharacter(character, true, tryAddCharacter)) return true;
            return false;
        }

        /// <summary>Set by a bundle: code points and ranges ("32-126,8230"), each added as a blank glyph.</summary>
        internal string Characters
        {
            set
            {
                foreach (string part in value.Split(','))
                {
                    string[] ends = part.Split('-');
                    for (int c = int.Parse(ends[0]); c <= int.Parse(ends[ends.Length - 1]); c++) Add((char)c);
                }
            }
        }

        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            var missing = new System.Text.StringBuilder();
            foreach (char c in characters)
            {
                if (characterLookupTable.ContainsKey(c)) continue;
                if (PopulationMode == AtlasPopulationMode.Dynamic) Add(c);
                else missing.Append(c);
            }
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }

        void Add(char c) => characterLookupTable[c] = new TMP_Character
        {
            glyph = new Glyph { metrics = new GlyphMetrics { horizontalAdvance = faceInfo.pointSize * 0.5f } },
        };
    }

    public class TMP_Character
    {
        public Glyph glyph { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float capLine { get; set; }
    }

    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }

    public struct GlyphMetrics
    {
        public float horizontalAdvance { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4169 }
}
