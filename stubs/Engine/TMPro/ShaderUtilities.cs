// Stand-in for TextMesh Pro's ShaderUtilities: the property ids of the TMP distance-field shader that src reads and
// writes on font materials.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static int ID_ScaleRatio_A = Shader.PropertyToID("_ScaleRatioA");
    }
}
