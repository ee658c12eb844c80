// Stand-in for Unity's UnityEngine.Experimental.Rendering.GraphicsFormat and FormatUsage: the formats and
// usages the render targets name.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8B8A8_UNorm = 8,
        R16_UNorm = 21,
        R16_SFloat = 45,
        R16G16B16A16_SFloat = 48,
    }

    public enum FormatUsage { Render = 3, Blend = 4, GetPixels = 6 }
}
