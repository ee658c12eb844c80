// Stand-in for Unity's UnityEngine.Sprites.DataUtility: a sprite's place in its texture as UVs.
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rect in its texture as UV corners (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D texture = sprite.texture;
            if (texture == null || texture.width == 0 || texture.height == 0) return Vector4.zero;
            Rect r = sprite.textureRect;
            return new Vector4(r.xMin / texture.width, r.yMin / texture.height, r.xMax / texture.width, r.yMax / texture.height);
        }
    }
}
