// Stand-in for TextMesh Pro's enums and text data: TextAlignmentOptions (TMP's horizontal and vertical flag values),
// TextOverflowModes, FontStyles, TMP_TextElementType, TMP_VertexDataUpdateFlags, and TMP_TextInfo with its
// character and mesh records (a visible character is one quad: four vertices bottom-left, top-left, top-right,
// bottom-right in mesh 0).
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Center = 0x202,
        Right = 0x204,
        BaselineLeft = 0x801,
        Baseline = 0x802,
        BaselineRight = 0x804,
        MidlineLeft = 0x1001,
        Midline = 0x1002,
        MidlineRight = 0x1004,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate = 3 }

    [System.Flags]
    public enum FontStyles { UpperCase = 16 }

    public enum TMP_TextElementType { Character }

    [System.Flags]
    public enum TMP_VertexDataUpdateFlags { Vertices = 1, Uv0 = 2 }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int materialCount = 1;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], uvs0 = new Vector2[0], colors32 = new Color32[0] } };
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public TMP_TextElementType elementType;
        public int vertexIndex;
        public int materialReferenceIndex;
        public Color32 color;
    }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
        public Vector3[] vertices;
        public Vector2[] uvs0;
        public Color32[] colors32;
    }

    /// <summary>A sub-mesh graphic TMP adds for glyphs of another material; this stand-in draws all glyphs in mesh 0.</summary>
    public class TMP_SubMeshUI : UnityEngine.UI.MaskableGraphic { }
}
