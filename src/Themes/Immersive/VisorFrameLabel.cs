/*
 * Wraps one TextMesh Pro text object placed at a point on the visor frame. It leans the glyphs
 * along a slope and bend, and can draw them with an outlined copy of the font material. The
 * constructor builds an own face and, for top-line labels, a primary face when one is available.
 * For top-line labels the SetText variants run the value through Drawn, which may switch between
 * the two faces. Place maps frame coordinates to an anchored position and stores the lean. Shear,
 * hooked to the text's pre-render event, then moves each visible glyph's vertices, and AddBand
 * uses the same stored state to lay a glow band under the text. Edged material copies live in a
 * static list shared by all labels and are destroyed when ImmersiveFrame.LayerDestroying fires.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class VisorFrameLabel
    {
        /// <summary>
        /// Per-font settings: the font size that gives the wanted cap height, an optional edged
        /// material, the advance of a capital H per unit of cap height (used only to estimate the
        /// band width), and the glyph coverage used to choose a top-line face.
        /// </summary>
        private sealed class Face
        {
            internal TMP_FontAsset Font;
            internal float Size;
            internal Material Edged;
            internal float AdvancePerCap;
            internal IVisorGlyphFace Glyphs;
        }

        private readonly TextMeshProUGUI _text;
        private readonly float _cap;
        private readonly TextAlignmentOptions _alignment;
        /// <summary>
        /// Stays null unless the label is a top-line label and VisorTopLineFont.Primary() returned
        /// a font.
        /// </summary>
        private readonly Face _primary;
        private readonly Face _own;
        private readonly bool _topLine;
        /// <summary>
        /// The face currently applied to the text; WriteMaterial and AddBand read from it.
        /// </summary>
        private Face _face;
        private VisorHudLight _light;
        private float _spacing;
        /// <summary>
        /// _value caches the last plain string, while _whole and _chars cache the last reveal run
        /// or character array.
        /// </summary>
        private string _value;
        private char[] _chars = Array.Empty<char>();
        private string _whole;
        private int _wholeLength;
        /// <summary>
        /// A value of -1 means no count is cached. No length is ever -1, so the next reveal or
        /// char-array call always draws.
        /// </summary>
        private int _charCount = -1;
        /// <summary>
        /// The number of characters currently drawn; AddBand sizes the glow band from it.
        /// </summary>
        private int _drawnLength;
        private Color32 _colour;
        private float _level;
        private float _shear;
        private float _pivot;
        private float _bend;
        /// <summary>
        /// Stays NaN until Place is first called; AddBand draws nothing until then.
        /// </summary>
        private float _frameX = float.NaN;
        private float _frameY = float.NaN;
        /// <summary>
        /// NaN never compares equal, so the first Place always writes the anchored position.
        /// </summary>
        private Vector2 _position = new(float.NaN, float.NaN);

        // A pose within these tolerances of the last one keeps the current lean and skips the
        // per-glyph pass.
        private const float ShearTolerance = 0.001f;
        private const float BendTolerance = 0.0000001f;

        internal VisorFrameLabel(Transform parent, string name, TMP_FontAsset font, float cap,
            float level, TextAlignmentOptions alignment, Color32 colour, bool heavy = false,
            float edgeClear = 0f, bool topLine = false)
        {
            _colour = colour;
            _level = level;
            _cap = cap;
            _alignment = alignment;
            _topLine = topLine;
            // The text starts at size 1; Use replaces this with the chosen face's size.
            _text = HairlineChrome.CreateText(parent, name, font, 1f, VisorFrameInk.ColourAt(colour, level),
                alignment);
            // Centre anchors make the anchored position written in Place relative to the parent's
            // centre.
            _text.rectTransform.anchorMin = _text.rectTransform.anchorMax =
                new Vector2(0.5f, 0.5f);
            // With rich text off, markup characters in a value are drawn literally.
            _text.richText = false;
            _text.maskable = false;
            // The own face is built from the font that CreateText assigned, not from the font
            // argument directly.
            _own = BuildFace(_text.font, cap, heavy, edgeClear, topLine);
            TMP_FontAsset primary = topLine ? VisorTopLineFont.Primary() : null;
            if (primary != null) _primary = BuildFace(primary, cap, heavy, edgeClear, true);
            Use(_primary ?? _own);
            // Shear runs each time the mesh is regenerated, so the lean is reapplied to every
            // rebuilt mesh.
            _text.OnPreRenderText += Shear;
        }

        internal void SetLevel(float level)
        {
            _level = level;
            WriteColour();
        }

        internal void SetColour(Color32 colour)
        {
            _colour = colour;
            WriteColour();
        }

        internal void SetSpacing(float px)
        {
            _spacing = px;
            WriteSpacing();
        }

        internal void UseLight(VisorHudLight light)
        {
            _light = light;
            WriteMaterial();
        }

        // Returns whether anything the text would rasterise changed.
        internal bool SetText(string value)
        {
            // A repeat of the last plain string is skipped only while no reveal run is active.
            if (_whole == null && string.Equals(value, _value, StringComparison.Ordinal)) return false;
            _value = value;
            _whole = null;
            // Clearing the cached count makes a later reveal or char-array call redraw, even for
            // the same count.
            _charCount = -1;
            // For top-line labels, Drawn may switch the face here, so the new font and size are in
            // place before the text is assigned.
            string drawn = Drawn(value);
            _drawnLength = drawn != null ? drawn.Length : 0;
            _text.text = drawn;
            return true;
        }

        // Reveals the first `count` characters of a whole run; the run is only re-drawn when it changes.
        internal bool SetText(string whole, int count)
        {
            // A null run is stored as empty, and the run is re-canonicalised only when its text
            // changes.
            if (_whole == null || !string.Equals(whole, _whole, StringComparison.Ordinal))
            {
                _whole = whole ?? string.Empty;
                // Canonicalise the run once, here, into the persistent scratch: no per-reveal
                // allocation for the run.
                string drawn = Drawn(_whole);
                // The scratch buffer at least doubles when it grows and never shrinks, so it is
                // reused across runs.
                if (_chars.Length < drawn.Length) _chars = new char[Math.Max(drawn.Length, 2 * _chars.Length)];
                drawn.CopyTo(0, _chars, 0, drawn.Length);
                _wholeLength = drawn.Length;
                _value = null;
                _charCount = -1;
            }

            // Clamps to the drawn run. For a 5-character run, a count of 9 becomes 5 and a count
            // of -2 becomes 0.
            count = Math.Max(0, Math.Min(count, _wholeLength));
            // Revealing the same number of characters again is a no-op that returns false.
            if (count == _charCount) return false;
            _charCount = count;
            _drawnLength = count;
            _text.SetCharArray(_chars, 0, count);
            return true;
        }

        internal bool SetText(char[] chars, int length)
        {
            // Equal length and equal chars is a repeat to be skipped — `SetCharArray` would
            // re-render the mesh even for the same glyphs.
            if (length == _charCount)
            {
                // Compares against the private copy held in _chars, so the caller can reuse its
                // own array between calls.
                int i = 0;
                while (i < length && chars[i] == _chars[i]) i++;
                if (i == length) return false;
            }

            // Grows the buffer the same way as the reveal path.
            if (_chars.Length < length) _chars = new char[Math.Max(length, 2 * _chars.Length)];
            Array.Copy(chars, _chars, length);
            _charCount = length;
            _drawnLength = length;
            _value = null;
            // Clearing both string caches means the string and reveal paths do not treat their old
            // values as still shown.
            _whole = null;
            _text.SetCharArray(chars, 0, length);
            return true;
        }

        internal float Measure()
        {
            // Rebuilds the mesh now, even while the object is inactive, so textInfo and textBounds
            // describe the current text.
            _text.ForceMeshUpdate(true, false);
            TMP_TextInfo info = _text.textInfo;
            for (int i = 0; i < info.characterCount; i++)
                if (info.characterInfo[i].isVisible) return Math.Max(0f, _text.textBounds.size.x);
            return 0f;
        }

        internal void Show(bool shown)
        {
            // Writes the enabled flag only when it actually changes.
            if (_text.enabled != shown) _text.enabled = shown;
        }

        internal void Place(float frameX, float frameY, float slope, float pivot, float bend = 0f)
        {
            _frameX = frameX; _frameY = frameY;
            // The frame point is kept for AddBand, and only the mapped canvas position is applied
            // to the RectTransform.
            VisorGlassPoseModel.FramePoint(frameX, frameY, out float x, out float y);
            var position = new Vector2(x, y);
            if (position != _position)
            {
                _position = position;
                _text.rectTransform.anchoredPosition = position;
            }

            // The lean is stored with its sign flipped relative to the slope and bend passed in.
            float shear = -slope, bendX = -bend;
            // Example: a slope moving from 0.2000 to 0.2005 changes the shear by 0.0005, which is
            // within 0.001, so the lean is kept and the mesh is not rebuilt.
            if (Math.Abs(shear - _shear) <= ShearTolerance && Math.Abs(pivot - _pivot) <= ShearTolerance &&
                Math.Abs(bendX - _bend) <= BendTolerance) return;
            _shear = shear; _pivot = pivot; _bend = bendX;
            // Marks the text dirty so TextMesh Pro regenerates the mesh, and Shear reapplies the
            // new lean during that rebuild.
            _text.havePropertiesChanged = true;
        }

        internal void AddBand(VisorFrameStrokes strokes)
        {
            // Skips the band when the label is hidden, has nothing drawn, is not lit (a NaN level
            // also fails the test), or has never been placed.
            if (!_text.enabled || _drawnLength <= 0 || !(_level > 0f) || float.IsNaN(_frameX)) return;
            // The width is estimated, not measured. For example, 4 characters with AdvancePerCap
            // 0.86, cap 21 and spacing 2 give 4×0.86×21 + 3×2 = 78.24.
            float advance = _drawnLength * _face.AdvancePerCap * _cap + (_drawnLength - 1) * _spacing;
            // MidlineRight ends the band at the frame x and Midline centres it there; any other
            // alignment starts it at the frame x.
            float left = _alignment == TextAlignmentOptions.MidlineRight ? _frameX - advance
                : _alignment == TextAlignmentOptions.Midline ? _frameX - advance * 0.5f : _frameX;
            float right = left + advance;
            // Both ends follow the leaned cap middle, at 0.19 of the label's level.
            strokes.GlowBand(left, MidCap(left), right, MidCap(right), _level * 0.19f, _cap, _colour);
        }

        /// <summary>
        /// Uses the same lean offset that Shear applies, measured from the frame x plus the pivot,
        /// so the band tracks the leaned glyphs.
        /// </summary>
        private float MidCap(float x) =>
            _frameY - VisorLabelLean.Offset(x - _frameX - _pivot, _shear, _bend) - _cap * 0.5f;

        private void Shear(TMP_TextInfo info)
        {
            // With no shear and no bend the mesh is left untouched.
            if ((_shear == 0f && _bend == 0f) || info == null || info.characterInfo == null ||
                info.meshInfo == null) return;
            TMP_CharacterInfo[] characters = info.characterInfo;
            TMP_MeshInfo[] meshes = info.meshInfo;
            int count = Math.Min(info.characterCount, characters.Length);
            for (int c = 0; c < count; c++)
            {
                ref TMP_CharacterInfo ch = ref characters[c];
                if (!ch.isVisible) continue;
                int material = ch.materialReferenceIndex;
                // Glyphs whose material index or vertex range falls outside the mesh arrays are
                // skipped.
                if (material < 0 || material >= meshes.Length) continue;
                Vector3[] v = meshes[material].vertices;
                int i = ch.vertexIndex;
                if (v == null || i < 0 || i + 3 >= v.Length) continue;
                // Each of a quad's four corners moves by the offset at its own x, so a glyph tilts
                // or bends rather than just shifting up or down.
                for (int k = 0; k < 4; k++) v[i + k].y += VisorLabelLean.Offset(v[i + k].x - _pivot, _shear, _bend);
            }
        }

        private static Face BuildFace(TMP_FontAsset font, float cap, bool heavy, float edgeClear, bool topLine)
        {
            // A null font yields zeros. With those, EdgePerDilate refuses the edged copy and
            // AdvancePerCapOf falls back to 0.86.
            FaceInfoOf(font, out float capLine, out float pointSize, out float scale);
            var face = new Face { Font = font,
                Size = VisorFrameCompassModel.FontSizeForCap(cap, capLine, pointSize, scale),
                AdvancePerCap = AdvancePerCapOf(font, capLine),
                Glyphs = topLine ? VisorTopLineFont.Of(font) : null };
            // The edged copy is refused on anything foreign to the TextMesh Pro shader contract.
            Material source = font != null ? font.material : null;
            if (EdgePerDilate(source, face.Size, pointSize, scale, out float perDilate))
            {
                // A heavy label adds one third of a pixel of stroke. Dividing that by perDilate
                // turns it into dilate units.
                const float heavyStroke = 1f / 3f;
                float heavyDilate = heavy ? heavyStroke : 0f;
                float outline = VisorFrameEdge.Outline(
                    VisorFrameEdge.TextFit(cap, heavyDilate, perDilate, edgeClear), perDilate);
                // The copy's dilate is the source's own face dilate, plus the heavy stroke in
                // dilate units, plus the outline width.
                face.Edged = AcquireEdged(source, source.GetFloat(ShaderUtilities.ID_FaceDilate) +
                    heavyDilate / perDilate + outline, outline);
            }
            return face;
        }

        // The advance of a capital H per unit of cap height, or a fixed share when the face lacks one.
        private static float AdvancePerCapOf(TMP_FontAsset font, float capLine) =>
            font != null && capLine > 0f && font.characterLookupTable != null &&
            font.characterLookupTable.TryGetValue('H', out TMP_Character c) && c.glyph != null
                ? c.glyph.metrics.horizontalAdvance / capLine : 0.86f;

        private static void FaceInfoOf(TMP_FontAsset font, out float capLine, out float pointSize, out float scale)
        {
            capLine = 0f; pointSize = 0f; scale = 0f;
            if (font == null) return;
            capLine = font.faceInfo.capLine;
            pointSize = font.faceInfo.pointSize;
            scale = font.faceInfo.scale;
        }

        // The dilate one pixel costs, derived into the widened face's own units:
        //     edgeInFacePixels = ScaleRatio_A × GradientScale × fontSize × faceScale
        // so dividing by the *source* point size gives the face-dilate steps per pixel.
        internal static bool EdgePerDilate(Material source, float fontSize, float pointSize, float faceScale,
            out float edgePerDilate)
        {
            // All five properties are required because BuildFace reads the face dilate and the
            // copy writes the outline width and colour.
            edgePerDilate = 0f;
            if (source == null || !(pointSize > 0f) ||
                !source.HasProperty(ShaderUtilities.ID_FaceDilate) ||
                !source.HasProperty(ShaderUtilities.ID_GradientScale) ||
                !source.HasProperty(ShaderUtilities.ID_ScaleRatio_A) ||
                !source.HasProperty(ShaderUtilities.ID_OutlineWidth) ||
                !source.HasProperty(ShaderUtilities.ID_OutlineColor)) return false;
            edgePerDilate = source.GetFloat(ShaderUtilities.ID_ScaleRatio_A) *
                source.GetFloat(ShaderUtilities.ID_GradientScale) * fontSize * faceScale / pointSize;
            // Zero, negative, infinite and NaN results are refused. Example: ScaleRatio_A 1,
            // GradientScale 5, size 30, face scale 1 and point size 90 give 1.667.
            return edgePerDilate > 0f && !float.IsInfinity(edgePerDilate);
        }

        /// <summary>
        /// A cache entry keyed by source material (by reference), dilate and outline, holding the
        /// copy made for that key.
        /// </summary>
        private sealed class EdgeCopy
        {
            internal Material Source;
            internal float Dilate;
            internal float Outline;
            internal Material Copy;
        }

        /// <summary>
        /// Static, so every label shares these copies; lookups are a linear scan.
        /// </summary>
        private static readonly List<EdgeCopy> EdgeCopies = new(8);
        /// <summary>
        /// Ensures DropEdged is subscribed only once. It stays true after a drop, so the same
        /// subscription serves later layers.
        /// </summary>
        private static bool _copiesDropWithLayer;

        // One copy per source, dilate and outline, shared by every label that asks for it.
        private static Material AcquireEdged(Material source, float dilate, float outline)
        {
            for (int i = 0; i < EdgeCopies.Count; i++)
            {
                EdgeCopy e = EdgeCopies[i];
                // Matching uses exact float equality, so nearly equal dilates get separate copies.
                if (ReferenceEquals(e.Source, source) && e.Dilate == dilate && e.Outline == outline) return e.Copy;
            }

            Material copy = new(source) { name = source.name + " (Edge)" };
            copy.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);
            copy.SetFloat(ShaderUtilities.ID_OutlineWidth, outline);
            copy.SetColor(ShaderUtilities.ID_OutlineColor, VisorFrameEdge.OutlineColour);
            // OUTLINE_ON turns on the outline pass of the TextMesh Pro SDF shader, which makes the
            // outline width and colour take effect.
            copy.EnableKeyword("OUTLINE_ON");
            EdgeCopies.Add(new EdgeCopy { Source = source, Dilate = dilate, Outline = outline, Copy = copy });

            // The copies are released when the layer is destroyed.
            if (!_copiesDropWithLayer)
            {
                ImmersiveFrame.LayerDestroying += DropEdged;
                _copiesDropWithLayer = true;
            }
            return copy;
        }

        // The *copies*, not the sources: each derives from a font asset the scene owns.
        private static void DropEdged()
        {
            // Clearing the list after destroying the copies makes the next AcquireEdged build
            // fresh ones.
            for (int i = 0; i < EdgeCopies.Count; i++) UnityEngine.Object.Destroy(EdgeCopies[i].Copy);
            EdgeCopies.Clear();
        }

        private void Use(Face face)
        {
            // The order matters: font and size come first, the material depends on _face, and the
            // spacing conversion depends on the font size just set.
            _face = face;
            if (!ReferenceEquals(_text.font, face.Font)) _text.font = face.Font;
            if (_text.fontSize != face.Size) _text.fontSize = face.Size;
            WriteMaterial();
            WriteSpacing();
        }

        private void WriteMaterial()
        {
            // An edged copy is preferred over the font's own material, and the light may then swap
            // in its own text material.
            Material material = _face.Edged != null ? _face.Edged
                : _face.Font != null ? _face.Font.material : null;
            Material drawn = _light != null ? _light.TextMaterial(material) : material;
            // A null material leaves the current shared material in place.
            if (drawn != null && !ReferenceEquals(_text.fontSharedMaterial, drawn)) _text.fontSharedMaterial = drawn;
        }

        private void WriteSpacing()
        {
            // TextMesh Pro character spacing is in hundredths of an em, so pixels are scaled by
            // 100 over the font size. For example, 2 px at size 40 becomes 5. A zero size gives
            // zero spacing.
            float spacing = _text.fontSize > 0f ? _spacing * 100f / _text.fontSize : 0f;
            if (_text.characterSpacing != spacing) _text.characterSpacing = spacing;
        }

        private void WriteColour()
        {
            Color c = VisorFrameInk.ColourAt(_colour, _level);
            if (_text.color != c) _text.color = c;
        }

        // A top-line label switches to whichever face can draw the value.
        private string Drawn(string value)
        {
            // Labels that are not top-line labels draw the value unchanged.
            if (!_topLine) return value;
            Face face = VisorTopLineGlyphs.Choose(value, _primary != null ? _primary.Glyphs : null,
                _own.Glyphs, out string drawn) ? _primary : _own;
            // The face is switched only when the choice differs from the current one.
            if (!ReferenceEquals(face, _face)) Use(face);
            return drawn;
        }
    }
}
