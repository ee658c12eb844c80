using UnityEngine.UI;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive;

/// <summary>One user's under-canvas and light-canvas copies of a prebuilt artwork: two
/// VertexHelper fills, zero textures.</summary>
internal sealed class VisorFrameMeshPair
{
    internal readonly VisorMeshGroup Group;
    internal readonly VisorFrameMesh Under;
    internal readonly VisorFrameMesh Light;

    private VisorFrameMeshPair(VisorMeshGroup group, VisorFrameMesh under, VisorFrameMesh light)
    {
        Group = group;
        Under = under;
        Light = light;
    }

    /// <summary>
    /// The two meshes are named with the suffixes "Under" and "Light".
    /// </summary>
    internal static VisorFrameMeshPair Create(UnityEngine.Transform parent, string name, VisorMeshGroup group)
    {
        return new VisorFrameMeshPair(group,
            VisorFrameMesh.Create(parent, name + "Under", group.Under),
            VisorFrameMesh.Create(parent, name + "Light", group.Light));
    }

    internal bool SetValue(float value)
    {
        long cost = VisorFrameCost.Begin();
        // The group reports whether anything moved. An unchanged value dirties nothing and so
        // costs no mesh rebuild.
        bool changed = Group.SetValue(value);

        // Each half is redrawn only when it follows the value.
        if (changed && Group.Under.Follows)
        {
            Under.SetVerticesDirty();
        }

        if (changed && Group.Light.Follows)
        {
            Light.SetVerticesDirty();
        }

        VisorFrameCost.End(4, cost);
        return changed;
    }

    internal bool Place(float offsetX, float offsetY, float shear, float scale = 1f)
    {
        long cost = VisorFrameCost.Begin();
        bool changed = Group.Place(offsetX, offsetY, shear, scale);
        // Placement moves every vertex, so both copies redraw.
        if (changed)
        {
            Under.SetVerticesDirty();
            Light.SetVerticesDirty();
        }

        VisorFrameCost.End(4, cost);
        return changed;
    }

    /// <summary>The glow redraws the under copy only.</summary>
    internal bool SetGlow(float factor, float cap)
    {
        long cost = VisorFrameCost.Begin();
        bool changed = Group.SetGlow(factor, cap);
        if (changed)
        {
            Under.SetVerticesDirty();
        }

        VisorFrameCost.End(10, cost);
        return changed;
    }

    /// <summary>The light copy takes the light's graphic material; the under copy keeps the
    /// untouched UI material.</summary>
    internal void UseLight(VisorHudLight light)
    {
        // A null light sets the material back to null, which Unity reads as the graphic's default
        // material.
        Light.material = light != null ? light.GraphicMaterial : null;
    }
}
