// Stand-in for Unity's asset classes UnityEngine.Material, Shader, Texture, Texture2D and Sprite.
// (Declared here first so the UI stand-in can name them; their members come with the rendering stand-in.)
namespace UnityEngine
{
    public class Material : Object { }

    public sealed class Shader : Object { }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    public sealed class Sprite : Object { }
}
