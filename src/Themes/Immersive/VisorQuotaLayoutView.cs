/*
 * Draws a VisorQuotaLayout as labels, rule strokes and an optional warning triangle under a root
 * with its own Canvas. Build creates the glow ink, the triangle and the ink layer. Draw repaints
 * only when the layout's version moves, and it rebuilds the strokes only when the rules version
 * moves. It then reports the layout's cover box to the light. Labels are made on demand for each
 * text index and kept for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Color32 = UnityEngine.Color32;
using Color = UnityEngine.Color;

namespace SYVADEX.Themes.Immersive;

internal sealed class VisorQuotaLayoutView
{
    private readonly IVisorHudLightMember _member;
    private readonly VisorQuotaLayout _layout;
    private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();
    private readonly List<VisorFrameLabel> _labels = new List<VisorFrameLabel>(8);
    private VisorMeshGroup _triangleGroup;
    private Transform _root;
    private TMP_FontAsset _font;
    private VisorFrameMeshPair _triangle;
    private VisorFrameInk _glow;
    private VisorFrameInk _ink;
    private VisorHudLight _light;
    /// <summary>
    /// -1 matches no version, so the next Draw repaints everything.
    /// </summary>
    private int _drawnVersion = -1;
    private int _drawnRules = -1;

    internal VisorQuotaLayoutView(IVisorHudLightMember member, VisorQuotaLayout layout)
    {
        _member = member;
        _layout = layout;
    }
    internal float Build(RectTransform root, TMP_FontAsset font)
    {
        _root = root;
        _font = font;
        _labels.Clear();
        root.gameObject.AddComponent<Canvas>();
        float advance = VisorFontRuler.AdvancePerCap(root, font, 40.626f, 0.86f, false);
        // The glow is created before the triangle and the ink, so it draws beneath them.
        _glow = VisorFrameInk.Create(root, "RulesGlow", _strokes, true);
        // The triangle's group is made once and reused across builds; without the part there is no
        // triangle.
        if (_triangleGroup == null)
        {
            VisorMeshPart part = ImmersiveThemePackage.Part("warning-triangle");
            if (part != null) _triangleGroup = new VisorMeshGroup(new[] { part });
        }
        _triangle = _triangleGroup != null ? VisorFrameMeshPair.Create(root, "Triangle", _triangleGroup) : null;
        _ink = VisorFrameInk.Create(root, "RulesInk", _strokes, false);
        RaiseInk();
        _drawnVersion = -1;
        _drawnRules = -1;
        return advance;
    }
    internal void UseLight(VisorHudLight light)
    {
        _light = light;
        // Before Build, only the light is stored; Label applies it to labels made later.
        if (_root == null) return;
        for (int i = 0; i < _labels.Count; i++) _labels[i]?.UseLight(light);
        _ink.material = light != null ? light.GraphicMaterial : null;
        _triangle?.UseLight(light);
        Cover();
    }
    internal void Draw()
    {
        if (_root == null || _layout.Version == _drawnVersion) return;
        _drawnVersion = _layout.Version;
        int active = _layout.TextCount;
        for (int index = 0; index < active; index++)
        {
            VisorQuotaText cell = _layout.Text(index);
            // An empty cell hides an existing label and never creates one.
            if (cell.Text.Length == 0)
            {
                if (index < _labels.Count) _labels[index]?.Show(false);
                continue;
            }
            VisorFrameLabel label = Label(index, cell);
            label.SetText(cell.Text);
            label.SetSpacing(cell.Spacing);
            label.SetColour(Colour(cell.Ink));
            VisorFrameGlassBend.Place(label, cell.X, cell.Y);
            label.Show(true);
        }
        // Labels past the active count are hidden, not destroyed.
        for (int index = active; index < _labels.Count; index++) _labels[index]?.Show(false);
        if (_layout.RulesVersion != _drawnRules)
        {
            _drawnRules = _layout.RulesVersion;
            _strokes.Clear();
            int count = _layout.RuleCount;
            for (int index = 0; index < count; index++)
            {
                VisorQuotaRule rule = _layout.Rule(index);
                VisorFrameGlassBend.Rule(_strokes, rule.X0, rule.X1, rule.Y, 0.6f, 1.679f, Colour(rule.Ink));
            }
            _glow.SetVerticesDirty();
            _ink.SetVerticesDirty();
        }
        if (_triangle != null)
        {
            bool shown = _layout.Triangle;
            // Both layers are enabled or disabled only when the state changes.
            if (_triangle.Under.enabled != shown)
            {
                _triangle.Under.enabled = shown;
                _triangle.Light.enabled = shown;
            }
            if (shown) _triangle.Place(_layout.TriangleX, _layout.TriangleY, _layout.TriangleSlope, 1.6190476f);
        }
        Cover();
    }
    private VisorFrameLabel Label(int index, VisorQuotaText cell)
    {
        while (_labels.Count <= index) _labels.Add(null);
        VisorFrameLabel label = _labels[index];
        if (label != null) return label;
        label = new VisorFrameLabel(_root, "Text" + index, _font, cell.Cap, cell.Level,
            TextAlignmentOptions.Baseline, ImmersiveStyle.Frame, false, 0f, false);
        label.UseLight(_light);
        _labels[index] = label;
        // A new label is added after the ink, so the triangle's light layer and the ink move to
        // the end again to stay on top.
        RaiseInk();
        return label;
    }
    private void RaiseInk()
    {
        _triangle?.Light.transform.SetAsLastSibling();
        _ink.transform.SetAsLastSibling();
    }
    private void Cover()
    {
        if (_light == null) return;
        VisorQuotaBox box = _layout.Cover;
        _light.Cover(_member, box.Left, box.Top, box.Right, box.Bottom, false);
    }
    private static Color32 Colour(VisorQuotaInk ink)
    {
        return ink == VisorQuotaInk.Warning ? ImmersiveStyle.Warning : ImmersiveStyle.Frame;
    }
}
