// Stand-in for Unity's UnityEngine.Texture, Texture2D, RenderTexture and Sprite with their enums: textures keep
// their size, sampling settings and (for Texture2D) their pixel bytes; render textures are never drawn into.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum RenderTextureMemoryless { None = 0 }
    public enum VRTextureUsage { None }
    public enum CubemapFace { Unknown = -1 }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None = 0 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>Bytes one pixel of the format takes.</summary>
        internal static int BytesPerPixel(TextureFormat format) =>
            format == TextureFormat.Alpha8 ? 1 : format == TextureFormat.RGBAFloat ? 16 : 4;
    }

    public class Texture2D : Texture
    {
        static Texture2D s_black, s_white;
        internal readonly TextureFormat Format;
        internal readonly byte[] Data;

        /// <summary>
        /// Apply does nothing in this stub, unlike Unity, where it uploads the pixel data to the
        /// GPU and, with makeNoLongerReadable set, stops the texture being readable from script;
        /// here Data stays readable and unchanged.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Format = textureFormat;
            Data = new byte[width * height * BytesPerPixel(textureFormat)];
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public int mipmapCount { get; }

        public static Texture2D blackTexture => s_black ??= Solid("UnityBlack", 0);
        public static Texture2D whiteTexture => s_white ??= Solid("UnityWhite", 255);

        static Texture2D Solid(string name, byte value)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < texture.Data.Length; i++) texture.Data[i] = i % 4 == 3 ? (byte)255 : value;
            return texture;
        }

        public void SetPixel(int x, int y, Color color)
        {
            int at = (y * width + x) * BytesPerPixel(Format);
            Color32 c = color;
            switch (Format)
            {
                case TextureFormat.Alpha8: Data[at] = c.a; break;
                case TextureFormat.RGBAFloat: MemoryMarshal.Write(Data.AsSpan(at), in color); break;
                default: Data[at] = c.r; Data[at + 1] = c.g; Data[at + 2] = c.b; Data[at + 3] = c.a; break;
            }
        }

        /// <summary>
        /// This stub ignores mipLevel and always writes from the start of Data. It copies as many
        /// bytes as fit and silently drops the rest, and leaves the tail of Data unchanged when the
        /// array is short, where Unity reports data of the wrong size.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            bytes.Slice(0, Math.Min(bytes.Length, Data.Length)).CopyTo(Data);
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(Data);

        /// <summary>Reads the active render texture, which the stand-in never draws into: the pixels stay as they are.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        bool _created = true;

        internal RenderTexture(int width, int height, GraphicsFormat format, string name)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            this.name = name;
        }

        public static RenderTexture active { get; set; }
        public GraphicsFormat graphicsFormat { get; }
        public TextureDimension dimension => TextureDimension.Tex2D;
        public int volumeDepth => 1;

        public bool IsCreated() => _created && !Destroyed;

        internal void Release() => _created = false;

        /// <summary>
        /// This stub allocates a new texture on every call and ignores depthBuffer and the format
        /// argument, only choosing sRGB or UNorm from readWrite. Unity keeps released temporaries
        /// in a pool and hands one back when the size and format match.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, readWrite == RenderTextureReadWrite.sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm, "TempBuffer");

        /// <summary>
        /// Here a released temporary is destroyed at once, whereas Unity returns it to the
        /// temporary pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
            DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y) };

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>The pivot in pixels from the rect's lower left corner.</summary>
        public Vector2 pivot { get; private set; }
        /// <summary>Left, bottom, right and top border in pixels (nine-slicing).</summary>
        public Vector4 border { get; internal set; }
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
    }
}
