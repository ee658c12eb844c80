/*
 * Draws stock sprites as custom UI graphics for the visor theme and records stroke geometry for
 * other visor meshes. VisorFrameSprite builds one quad per edge slice, sized to the sprite's
 * aspect inside a square box and sheared by moving its left and right edges vertically in opposite
 * directions; in ink mode it samples a white coverage texture made by InkCopy, which blits the
 * sprite's rect to a temporary render texture, reads it back and rewrites each pixel through
 * VisorFrameSpriteInk.Ink. Ink copies are limited by a static frame stamp, and each instance keeps
 * a coroutine retrying on later frames while its copy is pending. VisorFrameSpriteInk holds the
 * CPU-side maths, and VisorFrameStrokes is a recording buffer that an owner fills between
 * Begin/End and BeginFill/EndFill pairs before meshing.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using ZENRIRIXCompany.Experience;
using SYVADEX.Themes.Hairline;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    // A stock icon drawn as one tinted quad padded onto a square box, sheared
    // with its glyph. With ink, a white coverage copy of the sprite is drawn
    // instead (VisorFrameSpriteInk) and the tint carries the level.
    internal sealed class VisorFrameSprite : MaskableGraphic
    {
        /// <summary>
        /// Shared by every instance, so only the first failed ink copy logs a warning.
        /// </summary>
        private static bool s_inkFailed;

        private Sprite _sprite;
        private float _box;
        private float _shear;
        private bool _edge;
        /// <summary>
        /// True while an ink copy is owed for the current sprite; cleared when a copy is taken or
        /// dropped.
        /// </summary>
        private bool _ink;
        private Texture2D _copy;
        private bool _waiting;
        /// <summary>
        /// The running retry coroutine; TryInk starts at most one per instance.
        /// </summary>
        private Coroutine _retry;

        /// <summary>
        /// In ink mode with no copy yet this falls back to the white texture, but OnPopulateMesh
        /// emits no vertices in that state, so nothing is drawn.
        /// </summary>
        public override Texture mainTexture
            => _ink
                ? (_copy != null ? (Texture)_copy : Texture2D.whiteTexture)
                : (_sprite != null ? (Texture)_sprite.texture : Texture2D.whiteTexture);

        /// <summary>
        /// Anchored at the parent's centre with raycasts and masking off; edge selects whether the
        /// edge slices are drawn, ink whether the coverage copy replaces the sprite texture.
        /// </summary>
        internal static VisorFrameSprite Create(Transform parent, string name, bool edge = true, bool ink = false)
        {
            RectTransform rect = HairlineChrome.CreateRect(parent, name);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            VisorFrameSprite image = rect.gameObject.AddComponent<VisorFrameSprite>();
            image.raycastTarget = false;
            image.maskable = false;
            image._edge = edge;
            image._ink = ink;
            return image;
        }

        // box is the square side. Change-guarded: repeat calls would otherwise
        // rebuild the mesh.
        internal void Set(Sprite sprite, float box, float shear)
        {
            if (ReferenceEquals(sprite, _sprite) && box == _box && shear == _shear)
                return;
            // Captured before the fields change so the material is dirtied only when the texture
            // actually swaps, for example from the atlas to white when an ink copy is dropped.
            Texture before = mainTexture;
            // An ink copy belongs to the sprite it was taken from. Drop it
            // before the new one is set, so OnPopulateMesh can never see the
            // new sprite paired with the old icon's ink.
            if (_ink && !ReferenceEquals(sprite, _sprite))
            {
                DropCopy();
                // A null sprite owes no copy.
                _waiting = sprite != null;
            }
            _sprite = sprite;
            _box = box;
            _shear = shear;
            // If the object is inactive, TryInk leaves _waiting set and OnEnable tries again; if
            // this frame's copy is already taken, a retry coroutine is started.
            if (_waiting)
                TryInk();
            SetVerticesDirty();
            if (!ReferenceEquals(before, mainTexture))
                SetMaterialDirty();
        }

        internal void Place(float frameX, float frameY)
        {
            // Frame coordinates go through the glass pose; the write is skipped when the point has
            // not moved.
            VisorGlassPoseModel.FramePoint(frameX, frameY, out float x, out float y);
            Vector2 position = new Vector2(x, y);
            if (rectTransform.anchoredPosition != position)
                rectTransform.anchoredPosition = position;
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // A copy owed while the object was inactive is attempted on enable.
            if (_waiting)
                TryInk();
        }

        public override void OnDisable()
        {
            // _retry is cleared here as well as in Retry's finally, so a later TryInk can start a
            // fresh coroutine.
            if (_retry != null)
            {
                StopCoroutine(_retry);
                _retry = null;
            }
            base.OnDisable();
        }

        public override void OnDestroy()
        {
            // The copy is created with HideAndDontSave, so it is destroyed explicitly with the
            // graphic.
            DropCopy();
            base.OnDestroy();
        }

        public override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Nothing is drawn with no sprite, a box that is not positive (the negated form also
            // rejects NaN), or in ink mode before a copy exists.
            if (_sprite == null || !(_box > 0f) || (_ink && _copy == null))
                return;
            Rect rect = _sprite.rect;
            // The longer side fills the box. Example: a 64x32 sprite in box 20 gives aspect 2,
            // halfX 10 and halfY 5; a 32x64 sprite gives aspect 0.5, halfX 5 and halfY 10.
            float aspect = rect.height > 0f ? rect.width / rect.height : 1f;
            float halfX = (aspect >= 1f ? _box : _box * aspect) * 0.5f;
            float halfY = (aspect >= 1f ? _box / aspect : _box) * 0.5f;
            // The ink copy is a fresh texture whose whole extent is the
            // sprite's coverage.
            Vector4 uv = _ink
                ? new Vector4(0f, 0f, 1f, 1f)
                : DataUtility.GetOuterUV(_sprite);
            Color32 tint = color;
            // Left corners get y minus add and right corners y plus add; with shear 0.1 and halfX
            // 10, the right edge sits 1 higher than the centre and the left 1 lower.
            float add = _shear * halfX;
            // With edge the loop runs slices 0 to 8, nine copies whose offsets and colours come
            // from VisorFrameEdge.IconCopy; without it only slice 8 is drawn.
            for (int slice = _edge ? 0 : 8; slice <= 8; slice++)
            {
                VisorFrameEdge.IconCopy(slice, tint, out float ox, out float oy, out Color32 c);
                // Corners are added bottom-left, top-left, top-right, bottom-right, and the two
                // triangles split the quad along that diagonal.
                int first = vh.currentVertCount;
                vh.AddVert(new Vector3(ox - halfX, oy - halfY - add, 0f), c, new Vector4(uv.x, uv.y, 0f, 0f));
                vh.AddVert(new Vector3(ox - halfX, oy + halfY - add, 0f), c, new Vector4(uv.x, uv.w, 0f, 0f));
                vh.AddVert(new Vector3(ox + halfX, oy + halfY + add, 0f), c, new Vector4(uv.z, uv.w, 0f, 0f));
                vh.AddVert(new Vector3(ox + halfX, oy - halfY + add, 0f), c, new Vector4(uv.z, uv.y, 0f, 0f));
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first + 2, first + 3, first);
            }
        }

        // At most one ink copy is made per frame; the others wait for a later
        // frame.
        private void TryInk()
        {
            // s_inkFrame is static, so across every instance only one copy is made per frame.
            if (!_waiting || !isActiveAndEnabled)
                return;
            if (Time.frameCount == s_inkFrame)
            {
                if (_retry == null)
                    _retry = StartCoroutine(Retry());
            }
            else
            {
                s_inkFrame = Time.frameCount;
                _waiting = false;
                // A null result (unsupported packing or a failed copy) still clears _waiting, so
                // the icon stays blank instead of retrying every frame.
                _copy = InkCopy(_sprite);
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        private IEnumerator Retry()
        {
            try
            {
                // Ends once TryInk takes the copy or DropCopy clears the flag.
                while (_waiting)
                {
                    yield return null;
                    TryInk();
                }
            }
            finally
            {
                _retry = null;
            }
        }

        private void DropCopy()
        {
            // Also cancels any owed copy; Set raises _waiting again afterwards when the new sprite
            // needs one.
            _waiting = false;
            if (_copy == null)
                return;
            Destroy(_copy);
            _copy = null;
        }

        /// <summary>
        /// Starts at -1, a frame number Time.frameCount never reports, so the first attempt is
        /// never treated as already taken.
        /// </summary>
        private static int s_inkFrame = -1;

        // Blit the sprite's own rect from its atlas and read its coverage
        // back; null when there is nothing to copy or the sprite is packed
        // tight or rotated.
        private static Texture2D InkCopy(Sprite sprite)
        {
            if (sprite == null)
                return null;
            Texture2D atlas = sprite.texture;
            // Unpacked sprites pass, and so do packed ones that are rect-packed and unrotated.
            if (atlas == null || (sprite.packed
                                  && (sprite.packingMode == SpritePackingMode.Tight
                                      || sprite.packingRotation != SpritePackingRotation.None)))
                return null;
            Rect source = sprite.textureRect;
            // The copy may be smaller than the source rect; the blit below scales into it.
            VisorFrameSpriteInk.CopySize(Mathf.RoundToInt(source.width), Mathf.RoundToInt(source.height),
                                         out int width, out int height);
            RenderTexture render = RenderTexture.GetTemporary(width, height, 0,
                                                              RenderTextureFormat.ARGB32,
                                                              RenderTextureReadWrite.sRGB);
            // The active render texture is restored in finally even when the copy throws.
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                // Scale is the rect's size over the atlas size and offset its origin over the
                // atlas size, so the target samples only the sprite's rect. Example: a 64x64 rect
                // at (128, 0) in a 512x512 atlas gives scale 0.125 and offset (0.25, 0).
                Graphics.Blit(atlas, render,
                              new Vector2(source.width / atlas.width, source.height / atlas.height),
                              new Vector2(source.x / atlas.width, source.y / atlas.height));
                RenderTexture.active = render;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // ReadPixels reads from RenderTexture.active, hence the assignment above.
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                // RGBA32 has the same byte layout as Color32, so the pixels are rewritten in place
                // without a copy.
                NativeArray<Color32> pixels = copy.GetRawTextureData<Color32>();
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = VisorFrameSpriteInk.Ink(pixels[i]);
                // No mipmaps are generated, and the CPU-side copy is released after upload.
                copy.Apply(false, true);
                return copy;
            }
            catch (System.Exception ex)
            {
                if (copy != null)
                    Destroy(copy);
                if (!s_inkFailed)
                {
                    s_inkFailed = true;
                    UiPlugin.Log?.LogWarning($"[SYVADEX] An Immersive icon's ink copy failed ({ex.Message}); that icon draws nothing.");
                }
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(render);
            }
        }
    }

    // The pure half of the icon copy, split out so it is testable without a
    // GPU round-trip.
    internal static class VisorFrameSpriteInk
    {
        // The longest side an icon copy is baked at.
        internal const int MaxSide = 128;

        /// <summary>
        /// Uses the theme's frame colour.
        /// </summary>
        internal static Color Tint(float level)
            => Tint(ImmersiveStyle.Frame, level);

        // The colour's hue with the level as alpha.
        internal static Color Tint(Color32 colour, float level)
            => new Color(colour.r / 255f, colour.g / 255f, colour.b / 255f, level);

        // White, with the pixel's brightest channel times its alpha as coverage.
        internal static Color32 Ink(Color32 pixel)
        {
            int bright = System.Math.Max(pixel.r, System.Math.Max(pixel.g, pixel.b));
            // The +127 rounds to nearest. Example: pixel (200, 100, 50, 128) gives bright 200 and
            // alpha (200*128+127)/255 = 100.
            return new Color32(255, 255, 255, (byte)((bright * pixel.a + 127) / 255));
        }

        // Scales the copy down so its longest side is at most MaxSide.
        internal static void CopySize(int width, int height, out int copyWidth, out int copyHeight)
        {
            // Zero or negative sizes are treated as 1.
            width = System.Math.Max(1, width);
            height = System.Math.Max(1, height);
            int longest = System.Math.Max(width, height);
            if (longest <= MaxSide)
            {
                copyWidth = width;
                copyHeight = height;
                return;
            }
            // Keeps the aspect. Example: 300x150 has longest 300, so the copy is 128x64.
            copyWidth = System.Math.Max(1, (int)System.Math.Round(width * (double)MaxSide / longest));
            copyHeight = System.Math.Max(1, (int)System.Math.Round(height * (double)MaxSide / longest));
        }
    }

    // Stroke, tick and fill buffers an owner records before they are meshed.
    internal sealed class VisorFrameStrokes
    {
        /// <summary>
        /// First and Count index a run in Points.
        /// </summary>
        internal struct Strip
        {
            internal int First;

            internal int Count;

            internal float Width;

            internal bool Closed;

            internal float Hot;

            internal bool NoHalo;
            internal bool GlowOnly;
            internal Color32 Colour;
        }

        /// <summary>
        /// Each point stores x, y and its level in z.
        /// </summary>
        internal readonly List<Vector3> Points = new List<Vector3>(192);
        internal readonly List<Strip> Strips = new List<Strip>(48);

        // A column's (x, yTop, yBottom).
        internal readonly List<Vector3> Columns = new List<Vector3>(2);
        /// <summary>
        /// Each Fill's First and Count index a run in Columns.
        /// </summary>
        internal readonly List<Fill> Fills = new List<Fill>(1);

        internal readonly List<VerticalTick> Ticks = new List<VerticalTick>(48);

        internal struct Fill
        {
            internal int First;

            internal int Count;
            internal Color32 Colour;
            internal bool Lit;
        }

        internal struct VerticalTick
        {
            internal float X;

            internal float Y;

            internal float Length;

            internal float Level;

            internal float Width;
            internal Color32 Colour;
        }

        /// <summary>
        /// Leaves _first and _fillFirst alone; Begin and BeginFill set them before each use.
        /// </summary>
        internal void Clear()
        {
            Points.Clear();
            Strips.Clear();
            Columns.Clear();
            Fills.Clear();
            Ticks.Clear();
        }

        private int _first;
        private int _fillFirst;
        private Color32 _fillColour;
        private bool _fillLit;

        internal void Begin()
            => _first = Points.Count;

        internal void Point(float x, float y, float level)
            => Points.Add(new Vector3(x, y, level));

        // Emits the strip just recorded into the points buffer. A degenerate
        // polyline (fewer than two points) is discarded.
        internal void End(float width, bool closed, Color32 colour, float hot = 0f, bool halo = true)
        {
            // Points recorded since the last Begin.
            int count = Points.Count - _first;
            if (count < 2)
            {
                // The zero or one stray point is removed so the next strip's indices stay
                // contiguous.
                Points.RemoveRange(_first, count);
                return;
            }
            // Closed is kept only with three or more points; a two-point strip stays open even
            // when closed is asked.
            Strips.Add(new Strip
            {
                First = _first,
                Count = count,
                Width = width,
                Closed = closed && count > 2,
                Hot = hot,
                NoHalo = !halo,
                Colour = colour,
            });
        }

        internal void Line(float x0, float y0, float x1, float y1, float level, float width, Color32 colour)
        {
            Begin();
            Point(x0, y0, level);
            Point(x1, y1, level);
            End(width, false, colour);
        }

        // A glow-only band, drawn without a core.
        internal void GlowBand(float x0, float y0, float x1, float y1, float level, float width, Color32 colour)
        {
            // Does not go through End, so the strip is always added with exactly two points.
            _first = Points.Count;
            Point(x0, y0, level);
            Point(x1, y1, level);
            Strips.Add(new Strip
            {
                First = _first,
                Count = 2,
                Width = width,
                NoHalo = true,
                GlowOnly = true,
                Colour = colour,
            });
        }

        /// <summary>
        /// Ticks are stored directly, with no Begin/End pairing.
        /// </summary>
        internal void AddTick(float x, float y, float length, float level, float width, Color32 colour)
            => Ticks.Add(new VerticalTick
            {
                X = x,
                Y = y,
                Length = length,
                Level = level,
                Width = width,
                Colour = colour,
            });

        // One filled span: every column added between BeginFill and EndFill
        // shares its colour and lit flag.
        internal void BeginFill(Color32 colour, bool lit = false)
        {
            // Marks where this fill's columns start in Columns.
            _fillFirst = Columns.Count;
            _fillColour = colour;
            _fillLit = lit;
        }

        internal void FillColumn(float x, float yTop, float yBottom)
            => Columns.Add(new Vector3(x, yTop, yBottom));

        internal void EndFill()
        {
            // Fewer than two columns cannot span an area, so they are removed and no fill is
            // added.
            int count = Columns.Count - _fillFirst;
            if (count < 2)
            {
                Columns.RemoveRange(_fillFirst, count);
                return;
            }
            Fills.Add(new Fill
            {
                First = _fillFirst,
                Count = count,
                Colour = _fillColour,
                Lit = _fillLit,
            });
        }
    }
}
