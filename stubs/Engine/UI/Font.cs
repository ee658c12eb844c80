// Stand-in for Unity's UnityEngine.Font (a font file asset, the source of a dynamic TMP font) and
// UnityEngine.Sprites.DataUtility (a sprite's outer UV rect; every sprite here covers its whole texture).
namespace UnityEngine
{
    public sealed class Font : Object { }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite sprite) => new Vector4(0f, 0f, 1f, 1f);
    }
}
