namespace SYVADEX.Themes.Immersive
{
    /// <summary> A text's meshes as the bend reads them: how many, and each one's vertex count. </summary>
    internal interface IVisorMenuTextMeshes
    {
        int MeshCount { get; }
        int VertexCount(int mesh);
    }
}
