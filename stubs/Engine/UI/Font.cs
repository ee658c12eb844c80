// Stand-in for Unity's UnityEngine.Font: a font file asset, the source of a dynamic TMP font.
namespace UnityEngine
{
    public sealed class Font : Object { }
}
