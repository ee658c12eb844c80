// Stand-in for TextMesh Pro's TMP_Text and TextMeshProUGUI. A text holds its string, font, size, colour, alignment
// and the rest, and lays out by a fixed rule: each character (rich-text tags and line breaks excepted) advances
// fontSize x (0.5 + characterSpacing / 100), a line is fontSize tall, and word wrapping breaks at spaces when a line
// would pass the wrap width. When its properties changed, the canvas render step (or ForceMeshUpdate) regenerates
// textInfo, raises OnPreRenderText, then uploads mesh 0 to the CanvasRenderer.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        TMP_FontAsset _font;
        Material _sharedMaterial;
        float _fontSizeBase = 36f, _fontSize = 36f, _fontSizeMin = 18f, _fontSizeMax = 72f;
        bool _autoSize, _wordWrapping = true, _richText = true, _overrideColorTags;
        FontStyles _fontStyle;
        TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        TextOverflowModes _overflowMode;
        float _characterSpacing, _lineSpacing;
        Vector4 _margin;
        int _maxVisibleLines = 99999;
        bool _havePropertiesChanged = true;
        TMP_TextInfo _textInfo = new TMP_TextInfo();
        int _ownerId;

        protected TMP_Text() { _ownerId = GetInstanceID(); }

        Action<TMP_TextInfo> _onPreRenderText;

        public event Action<TMP_TextInfo> OnPreRenderText
        {
            add { Own(); _onPreRenderText += value; }
            remove { Own(); _onPreRenderText -= value; }
        }

        /// <summary>A copy made by Instantiate starts with text data and subscribers of its own.</summary>
        void Own()
        {
            if (_ownerId == GetInstanceID()) return;
            _ownerId = GetInstanceID();
            _textInfo = new TMP_TextInfo();
            _onPreRenderText = null;
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                Own();
                return _textInfo;
            }
        }
        public Bounds textBounds { get; private set; }

        public virtual string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                Changed();
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);
        public void SetCharArray(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);

        public TMP_FontAsset font { get => _font; set { if (_font != value) { _font = value; Changed(); } } }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial != null ? _sharedMaterial : _font != null ? _font.material : null;
            set { if (_sharedMaterial != value) { _sharedMaterial = value; SetMaterialDirty(); } }
        }

        public override Color color { get => base.color; set { if (base.color != value) { base.color = value; Changed(); } } }

        public float fontSize
        {
            get => _fontSize;
            set { if (_fontSizeBase != value || _fontSize != value) { _fontSizeBase = _fontSize = value; Changed(); } }
        }

        public float fontSizeMin { get => _fontSizeMin; set { if (_fontSizeMin != value) { _fontSizeMin = value; Changed(); } } }
        public float fontSizeMax { get => _fontSizeMax; set { if (_fontSizeMax != value) { _fontSizeMax = value; Changed(); } } }
        public bool enableAutoSizing { get => _autoSize; set { if (_autoSize != value) { _autoSize = value; Changed(); } } }
        public FontStyles fontStyle { get => _fontStyle; set { if (_fontStyle != value) { _fontStyle = value; Changed(); } } }
        public TextAlignmentOptions alignment { get => _alignment; set { if (_alignment != value) { _alignment = value; Changed(); } } }
        public bool enableWordWrapping { get => _wordWrapping; set { if (_wordWrapping != value) { _wordWrapping = value; Changed(); } } }
        public TextOverflowModes overflowMode { get => _overflowMode; set { if (_overflowMode != value) { _overflowMode = value; Changed(); } } }
        public bool richText { get => _richText; set { if (_richText != value) { _richText = value; Changed(); } } }
        public bool overrideColorTags { get => _overrideColorTags; set { if (_overrideColorTags != value) { _overrideColorTags = value; Changed(); } } }
        public float characterSpacing { get => _characterSpacing; set { if (_characterSpacing != value) { _characterSpacing = value; Changed(); } } }
        public float lineSpacing { get => _lineSpacing; set { if (_lineSpacing != value) { _lineSpacing = value; Changed(); } } }
        public Vector4 margin { get => _margin; set { if (_margin != value) { _margin = value; Changed(); } } }
        public int maxVisibleLines { get => _maxVisibleLines; set { if (_maxVisibleLines != value) { _maxVisibleLines = value; Changed(); } } }

        public bool havePropertiesChanged
        {
            get => _havePropertiesChanged;
            set
            {
                _havePropertiesChanged = value;
                if (value) SetVerticesDirty();
            }
        }

        void Changed() => havePropertiesChanged = true;

        /// <summary>
        /// Empty in this stub, while TextMesh Pro recomputes the padding that the material's
        /// outline and softness need around each glyph.
        /// </summary>
        public void UpdateMeshPadding() { }

        public override void OnEnable()
        {
            Own();
            _havePropertiesChanged = true;
            base.OnEnable();
        }

        public override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            _havePropertiesChanged = true;
        }

        public override void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender || canvasRenderer.cull) return;
            VerticesDirty = false;
            if (_havePropertiesChanged) GenerateTextMesh();
        }

        /// <summary>
        /// forceTextReparsing is ignored here, because every generation parses the whole string
        /// again anyway.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (ignoreActiveState || isActiveAndEnabled) GenerateTextMesh();
        }

        /// <summary>Uploads mesh 0 of textInfo, as it now stands, to the CanvasRenderer.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) => Upload();

        /// <summary>Width and height the text needs: unbounded, one line per line break.</summary>
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Width and height the text needs when word wrapping breaks its lines at the given width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = _autoSize ? _fontSizeMax : _fontSizeBase;
            List<List<Letter>> lines = Lay(Parse(text ?? ""), size, _wordWrapping ? width - _margin.x - _margin.z : float.PositiveInfinity);
            float widest = 0f;
            foreach (List<Letter> line in lines) widest = Mathf.Max(widest, line.Count * Advance(size));
            return new Vector2(widest + _margin.x + _margin.z, lines.Count * LineHeight(size) + _margin.y + _margin.w);
        }

        struct Letter
        {
            public char Character;
            public Color32 Color;
        }

        float Advance(float size) => size * (0.5f + _characterSpacing * 0.01f);
        float LineHeight(float size) => size * (1f + _lineSpacing * 0.01f);

        /// <summary>The characters of the text without its rich-text tags, with the colours the tags give them.</summary>
        List<Letter> Parse(string source)
        {
            var glyphs = new List<Letter>(source.Length);
            var colors = new Stack<Color32>();
            byte? alphaTag = null;
            bool noParse = false;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                int close = c == '<' && _richText ? source.IndexOf('>', i + 1) : -1;
                if (close > i + 1)
                {
                    string tag = source.Substring(i + 1, close - i - 1);
                    string name = tag.Split('=')[0].Trim().ToLowerInvariant();
                    // Only noparse, color, /color and alpha change anything in this stub, while
                    // any other tag made of letters or starting with # (bold, size, a bare colour
                    // code) is dropped with no effect, where TextMesh Pro applies it.
                    if (noParse ? name == "/noparse" : IsTag(name))
                    {
                        if (name == "noparse" || name == "/noparse") noParse = name == "noparse";
                        else if (name == "color" && TryColor(tag.Substring(tag.IndexOf('=') + 1).Trim(), out Color32 tint)) colors.Push(tint);
                        else if (name == "/color" && colors.Count > 0) colors.Pop();
                        else if (name == "alpha" && TryColor("#FFFFFF" + tag.Substring(tag.IndexOf('=') + 1).Trim().TrimStart('#'), out Color32 a)) alphaTag = a.a;
                        i = close;
                        continue;
                    }
                }
                if (c == '\r') continue;
                Color32 color = colors.Count > 0 && !_overrideColorTags ? colors.Peek() : (Color32)this.color;
                if (alphaTag.HasValue) color.a = alphaTag.Value;
                if ((_fontStyle & FontStyles.UpperCase) != 0) c = char.ToUpperInvariant(c);
                glyphs.Add(new Letter { Character = c, Color = color });
            }
            return glyphs;
        }

        static bool IsTag(string name)
        {
            string bare = name.TrimStart('/');
            return bare.Length > 0 && (char.IsLetter(bare[0]) || bare[0] == '#');
        }

        static bool TryColor(string value, out Color32 color)
        {
            color = new Color32(255, 255, 255, 255);
            value = value.Trim('"');
            // Only these six colour names are known here, while TextMesh Pro also accepts others,
            // such as orange and purple.
            switch (value.ToLowerInvariant())
            {
                case "red": color = new Color32(255, 0, 0, 255); return true;
                case "white": return true;
                case "black": color = new Color32(0, 0, 0, 255); return true;
                case "green": color = new Color32(0, 255, 0, 255); return true;
                case "blue": color = new Color32(0, 0, 255, 255); return true;
                case "yellow": color = new Color32(255, 255, 0, 255); return true;
            }
            if (!value.StartsWith("#")) return false;
            string hex = value.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = new StringBuilder();
                foreach (char h in hex) wide.Append(h).Append(h);
                hex = wide.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (hex.Length == 6) v = v << 8 | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        /// <summary>Splits the characters into lines at line breaks, and at spaces where a line would pass wrapWidth.</summary>
        List<List<Letter>> Lay(List<Letter> glyphs, float size, float wrapWidth)
        {
            var lines = new List<List<Letter>> { new List<Letter>() };
            int perLine = float.IsInfinity(wrapWidth) || wrapWidth <= 0f ? int.MaxValue : Math.Max(1, (int)Math.Floor(wrapWidth / Advance(size) + 1e-4f));
            foreach (Letter g in glyphs)
            {
                List<Letter> line = lines[lines.Count - 1];
                if (g.Character == '\n')
                {
                    lines.Add(new List<Letter>());
                    continue;
                }
                if (line.Count >= perLine && g.Character != ' ')
                {
                    int space = line.FindLastIndex(x => x.Character == ' ');
                    var next = new List<Letter>();
                    if (space >= 0)
                    {
                        next.AddRange(line.GetRange(space + 1, line.Count - space - 1));
                        line.RemoveRange(space, line.Count - space);
                    }
                    lines.Add(next);
                    line = next;
                }
                if (g.Character == ' ' && line.Count >= perLine) continue;
                line.Add(g);
            }
            return lines;
        }

        Rect InnerRect()
        {
            Rect r = rectTransform.rect;
            return Rect.MinMaxRect(r.xMin + _margin.x, r.yMin + _margin.w, r.xMax - _margin.z, r.yMax - _margin.y);
        }

        /// <summary>Lays the text out in its rect, fills textInfo, raises OnPreRenderText and uploads the mesh.</summary>
        void GenerateTextMesh()
        {
            _havePropertiesChanged = false;
            Rect box = InnerRect();
            // Characters are never looked up in the font or its fallbacks here, so every character
            // takes the same advance, where TextMesh Pro uses each glyph's metrics and substitutes
            // missing ones.
            List<Letter> glyphs = Parse(_text);
            float wrap = _wordWrapping ? box.width : float.PositiveInfinity;
            float size = _fontSizeBase;
            if (_autoSize)
            {
                size = _fontSizeMax;
                while (size > _fontSizeMin && !Fits(Lay(glyphs, size, wrap), size, box)) size = Mathf.Max(_fontSizeMin, size - 1f);
            }
            _fontSize = size;
            List<List<Letter>> lines = Lay(glyphs, size, wrap);
            if (lines.Count > _maxVisibleLines) lines.RemoveRange(_maxVisibleLines, lines.Count - _maxVisibleLines);
            if (_overflowMode != TextOverflowModes.Overflow) Cut(lines, size, box);
            Fill(lines, size, box);
            _onPreRenderText?.Invoke(textInfo);
            Upload();
        }

        bool Fits(List<List<Letter>> lines, float size, Rect box)
        {
            if (lines.Count * LineHeight(size) > box.height + 1e-3f) return false;
            foreach (List<Letter> line in lines)
                if (line.Count * Advance(size) > box.width + 1e-3f) return false;
            return true;
        }

        /// <summary>Truncate and Ellipsis drop the lines below the rect and the characters past its right edge.</summary>
        void Cut(List<List<Letter>> lines, float size, Rect box)
        {
            int keep = Math.Max(1, (int)Math.Floor(box.height / LineHeight(size) + 1e-4f));
            bool cut = lines.Count > keep;
            if (cut) lines.RemoveRange(keep, lines.Count - keep);
            int perLine = Math.Max(0, (int)Math.Floor(box.width / Advance(size) + 1e-4f));
            for (int i = 0; i < lines.Count; i++)
            {
                List<Letter> line = lines[i];
                bool over = line.Count > perLine;
                if (over) line.RemoveRange(perLine, line.Count - perLine);
                if (_overflowMode == TextOverflowModes.Ellipsis && (over || cut && i == lines.Count - 1) && line.Count > 0)
                    line[line.Count - 1] = new Letter { Character = '…', Color = line[line.Count - 1].Color };
            }
        }

        void Fill(List<List<Letter>> lines, float size, Rect box)
        {
            TMP_TextInfo info = textInfo;
            int count = 0, visible = 0;
            foreach (List<Letter> line in lines) count += line.Count + 1;
            count--;
            foreach (List<Letter> line in lines)
                foreach (Letter g in line)
                    if (!char.IsWhiteSpace(g.Character)) visible++;
            if (info.characterInfo.Length < Math.Max(count, 1)) info.characterInfo = new TMP_CharacterInfo[Math.Max(count, 8)];
            ref TMP_MeshInfo mesh = ref info.meshInfo[0];
            if (mesh.vertices.Length < visible * 4)
            {
                mesh.vertices = new Vector3[visible * 4];
                mesh.uvs0 = new Vector2[visible * 4];
                mesh.colors32 = new Color32[visible * 4];
            }
            Array.Clear(mesh.vertices, 0, mesh.vertices.Length);
            mesh.vertexCount = visible * 4;
            info.characterCount = count;
            // Always one material and one mesh in this stub, while TextMesh Pro adds a mesh for
            // each fallback font or sprite material the text uses.
            info.materialCount = 1;

            int align = (int)_alignment;
            float advance = Advance(size), lineHeight = LineHeight(size);
            float blockHeight = lines.Count * lineHeight;
            // Geometry and cap-line vertical alignments fall to the last, centred branch here,
            // like Middle, where TextMesh Pro centres on glyph extents or aligns the cap line.
            float top = (align & 0x100) != 0 ? box.yMax
                : (align & 0x400) != 0 ? box.yMin + blockHeight
                : (align & 0x800) != 0 ? box.center.y + size * 0.8f
                : box.center.y + blockHeight / 2f;
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            int c = 0, v = 0;
            for (int l = 0; l < lines.Count; l++)
            {
                List<Letter> line = lines[l];
                float width = line.Count * advance;
                // Justified, flush and geometry horizontal alignments fall to the centred branch
                // here, where TextMesh Pro spreads or measures those lines differently.
                float x = (align & 1) != 0 ? box.xMin : (align & 4) != 0 ? box.xMax - width : box.center.x - width / 2f;
                float baseline = top - l * lineHeight - size * 0.8f;
                foreach (Letter g in line)
                {
                    bool shown = !char.IsWhiteSpace(g.Character);
                    info.characterInfo[c++] = new TMP_CharacterInfo
                    {
                        character = g.Character, isVisible = shown, elementType = TMP_TextElementType.Character,
                        vertexIndex = shown ? v : 0, color = g.Color,
                    };
                    if (shown)
                    {
                        float x1 = x + size * 0.5f, y0 = baseline - size * 0.2f, y1 = baseline + size * 0.8f;
                        mesh.vertices[v] = new Vector3(x, y0);
                        mesh.vertices[v + 1] = new Vector3(x, y1);
                        mesh.vertices[v + 2] = new Vector3(x1, y1);
                        mesh.vertices[v + 3] = new Vector3(x1, y0);
                        // Every quad maps the whole atlas, UV 0 to 1, in this stub, where TextMesh
                        // Pro maps each glyph's own rect in the atlas.
                        mesh.uvs0[v] = new Vector2(0f, 0f);
                        mesh.uvs0[v + 1] = new Vector2(0f, 1f);
                        mesh.uvs0[v + 2] = new Vector2(1f, 1f);
                        mesh.uvs0[v + 3] = new Vector2(1f, 0f);
                        for (int k = 0; k < 4; k++) mesh.colors32[v + k] = g.Color;
                        v += 4;
                        xMin = Mathf.Min(xMin, x); xMax = Mathf.Max(xMax, x1);
                        yMin = Mathf.Min(yMin, y0); yMax = Mathf.Max(yMax, y1);
                    }
                    x += advance;
                }
                if (l < lines.Count - 1)
                    info.characterInfo[c++] = new TMP_CharacterInfo { character = '\n', elementType = TMP_TextElementType.Character, color = color };
            }
            textBounds = visible == 0 ? new Bounds(Vector3.zero, Vector3.zero)
                : new Bounds(new Vector3((xMin + xMax) / 2f, (yMin + yMax) / 2f), new Vector3(xMax - xMin, yMax - yMin));
        }

        void Upload()
        {
            TMP_MeshInfo mesh = textInfo.meshInfo[0];
            var verts = new List<UIVertex>(mesh.vertexCount);
            var indices = new List<int>(mesh.vertexCount / 4 * 6);
            for (int i = 0; i + 3 < mesh.vertexCount; i += 4)
            {
                for (int k = 0; k < 4; k++)
                {
                    UIVertex vert = UIVertex.simpleVert;
                    vert.position = mesh.vertices[i + k];
                    vert.uv0 = new Vector4(mesh.uvs0[i + k].x, mesh.uvs0[i + k].y, 0f, 0f);
                    vert.color = mesh.colors32[i + k];
                    verts.Add(vert);
                }
                indices.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 3, i });
            }
            canvasRenderer.SetMesh(verts, indices);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
