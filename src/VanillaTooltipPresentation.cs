/*
 * Keeps the game's control-tip text lines in one of three looks, chosen on each Sync from the
 * style setting, the HUD theme and which owner holds the control-tips surface. The class passes
 * itself to a VanillaTooltipPose helper, which stores the lines and the applied mode and uses the
 * Capture, Pose, Restore, BuildLabels and DestroyLabels callbacks. Straightened turns each stock
 * line so it matches the root canvas rotation. Minimal hides the stock lines and copies their text
 * into its own right-aligned labels. Tick must run every frame: it reasserts the pose and then, in
 * Minimal mode, syncs text, layout, style, alpha, scale and position. Cached applied values skip
 * writes that would not change anything.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIX.Compatibility;
using ZENRIRIXCompany.Experience.Fonts;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// Owns the stock control-tip column once for every post-bootstrap visual path.
/// Each line keeps its own shape, size, size variance, and colour. Minimal
/// re-packs those same lines into one straight, smaller, right-aligned block.
/// </summary>
internal sealed class VanillaTooltipPresentation : IVanillaTooltipPoser<TextMeshProUGUI, VanillaTooltipPresentation.LinePose>
{
    /// <summary>
    /// Alpha, top and scale changes at or below these thresholds are ignored, so small drift does
    /// not rewrite the group, every label position or the root scale. ReportTilt also uses
    /// TopEpsilon as an angle threshold in degrees.
    /// </summary>
    private const float AlphaEpsilon = 0.002f;
    private const float TopEpsilon = 0.01f;
    private const float ScaleEpsilon = 0.0005f;

    private readonly VanillaTooltipPose<TextMeshProUGUI, LinePose> _pose;
    private readonly Func<Transform> _resolveHost;
    private readonly MinimalTooltipLayout _layout = new MinimalTooltipLayout();

    private RectTransform _labelRoot;
    private CanvasGroup _labelGroup;
    private Canvas _labelCanvas;
    /// <summary>
    /// Label rows in layout order; the array only grows while the labels exist.
    /// </summary>
    private TextMeshProUGUI[] _labels;
    /// <summary>
    /// The last text written to each label row, so unchanged text is not assigned again.
    /// </summary>
    private string[] _labelText;
    /// <summary>
    /// The last text read from each stock line slot; any difference marks the layout dirty.
    /// </summary>
    private string[] _slotText;
    private bool _layoutDirty;
    /// <summary>
    /// Set by the first non-null captured line and not cleared in DestroyLabels, so the tilt is
    /// logged once per instance.
    /// </summary>
    private TextMeshProUGUI _reportedLine;
    private VanillaHudFace _face;
    /// <summary>
    /// NaN and -1 are sentinels that force Tick's first comparison to write a value.
    /// </summary>
    private float _appliedTop = float.NaN;
    private float _appliedAlpha = -1f;
    private float _appliedScale = -1f;

    internal VanillaTooltipPresentation(Func<Transform> resolveHost)
    {
        _resolveHost = resolveHost ?? throw new ArgumentNullException(nameof(resolveHost));
        _pose = new VanillaTooltipPose<TextMeshProUGUI, LinePose>(this);
    }

    internal bool Mirrors => _pose.Applied == VanillaTooltipType.Minimal;

    internal void Sync(HUDManager hud, Action<HUDManager> themed)
    {
        VanillaTooltipType mode = VanillaTooltipPolicy.Effective(
            VanillaTooltipSettings.Current,
            UiThemeState.CurrentHudTheme,
            HudSurfaceOwnership.OwnerOf(HudSurface.ControlTips));
        // A null hud passes null lines, so the helper receives no stock column to pose.
        _pose.Sync(hud, hud != null ? hud.controlTipLines : null, mode, themed, hud);
    }

    internal void StandDown() => _pose.Restore();

    internal void Release() => _pose.Release();

    internal void Tick(HUDManager hud, bool visible, float top)
    {
        // The pose is reasserted before the early return, so Vanilla and Straightened are
        // maintained here too.
        _pose.Reassert();
        if (_pose.Applied != VanillaTooltipType.Minimal || _labels == null ||
            _labelRoot == null)
        {
            return;
        }

        TextMeshProUGUI[] lines = _pose.Lines;
        // Reads no further than the slot array sized in BuildLabels, even if more stock lines
        // exist.
        int count = Math.Min(lines.Length, _slotText.Length);
        for (int slot = 0; slot < count; slot++)
        {
            // A null line or null text counts as empty, so it compares equal to an empty slot and
            // does not dirty the layout.
            string text = lines[slot] != null ? lines[slot].text ?? string.Empty : string.Empty;
            if (!string.Equals(text, _slotText[slot], StringComparison.Ordinal))
            {
                _slotText[slot] = text;
                _layoutDirty = true;
            }
        }

        if (_layoutDirty)
        {
            _layout.Build(_slotText, count);
            // The layout can produce more rows than stock lines, so missing labels are created at
            // the end and existing rows are kept.
            if (_layout.Count > _labels.Length)
            {
                int original = _labels.Length;
                Array.Resize(ref _labels, _layout.Count);
                Array.Resize(ref _labelText, _layout.Count);
                for (int row = original; row < _labels.Length; row++)
                    _labels[row] = CreateLabel(row);
            }
            for (int row = 0; row < _layout.Count; row++)
            {
                string source = _slotText[_layout.Slot(row)];
                int start = _layout.Start(row);
                int length = _layout.Length(row);
                // Avoids a Substring allocation when a row spans its whole slot. For example,
                // source "Grab : [E]" with start 0 and length 10 is reused as is.
                string text = start == 0 && length == source.Length
                    ? source
                    : source.Substring(start, length);
                TextMeshProUGUI label = _labels[row];
                if (!string.Equals(text, _labelText[row], StringComparison.Ordinal))
                {
                    _labelText[row] = text;
                    label.text = text;
                }
                if (!label.enabled) label.enabled = true;
            }
            // Extra rows are hidden and their cached text is cleared, so a row that is used again
            // has its text written.
            for (int row = _layout.Count; row < _labels.Length; row++)
            {
                if (_labels[row].enabled) _labels[row].enabled = false;
                _labelText[row] = null;
            }
            _layoutDirty = false;
        }
        // Style is copied every frame, not only when the layout changes, so colour and size
        // changes on stock lines carry over.
        for (int row = 0; row < _layout.Count; row++)
        {
            TextMeshProUGUI line = lines[_layout.Slot(row)];
            TextMeshProUGUI label = _labels[row];
            if (line == null || label == null) continue;
            VanillaTooltipLabelStyle.Mirror(label, line);
        }

        // Hidden tips fade to 0; otherwise the labels follow the HUD tooltip group's alpha, or 1
        // when that group is missing.
        float alpha = 0f;
        if (visible)
        {
            CanvasGroup group = hud != null && hud.Tooltips != null
                ? hud.Tooltips.canvasGroup : null;
            alpha = group != null ? group.alpha : 1f;
        }
        if (_labelGroup != null && Mathf.Abs(alpha - _appliedAlpha) > AlphaEpsilon)
        {
            _appliedAlpha = alpha;
            _labelGroup.alpha = alpha;
        }

        float ratio = VanillaHudCanvasHost.ReferenceScaleRatio(_labelCanvas);
        if (Mathf.Abs(ratio - _appliedScale) > ScaleEpsilon)
        {
            _appliedScale = ratio;
            _labelRoot.localScale = Vector3.one * ratio;
        }

        // The IsNaN test is needed because any comparison with NaN is false, so without it the
        // first position would never be written.
        if (float.IsNaN(_appliedTop) || Mathf.Abs(top - _appliedTop) > TopEpsilon)
        {
            _appliedTop = top;
            // Every label is moved, including disabled ones, so reused rows are already in place;
            // x = -24 insets them from the right edge.
            for (int row = 0; row < _labels.Length; row++)
                if (_labels[row] != null)
                    _labels[row].rectTransform.anchoredPosition = new Vector2(
                        -24f, -MinimalTooltipLayout.RowTop(top, row));
        }
    }

    LinePose IVanillaTooltipPoser<TextMeshProUGUI, LinePose>.Capture(TextMeshProUGUI line)
    {
        // A null line gets a default pose, and Restore skips null lines.
        if (line == null) return default;
        if (_reportedLine == null)
        {
            _reportedLine = line;
            ReportTilt(line);
        }
        return new LinePose(line.rectTransform, line.enabled);
    }

    void IVanillaTooltipPoser<TextMeshProUGUI, LinePose>.Restore(
        TextMeshProUGUI line,
        LinePose pose)
    {
        if (line == null) return;
        RectTransform rect = line.rectTransform;
        // Each property is compared before it is written, so a restore that changes nothing writes
        // nothing.
        if (!rect.localRotation.Equals(pose.Rotation)) rect.localRotation = pose.Rotation;
        if (!rect.anchorMin.Equals(pose.AnchorMin)) rect.anchorMin = pose.AnchorMin;
        if (!rect.anchorMax.Equals(pose.AnchorMax)) rect.anchorMax = pose.AnchorMax;
        if (!rect.pivot.Equals(pose.Pivot)) rect.pivot = pose.Pivot;
        if (!rect.anchoredPosition3D.Equals(pose.Position)) rect.anchoredPosition3D = pose.Position;
        if (!rect.sizeDelta.Equals(pose.Size)) rect.sizeDelta = pose.Size;
        if (line.enabled != pose.Enabled) line.enabled = pose.Enabled;
    }

    void IVanillaTooltipPoser<TextMeshProUGUI, LinePose>.Pose(
        TextMeshProUGUI line,
        VanillaTooltipType type)
    {
        if (line == null) return;
        // In Minimal the stock line is only disabled; Tick's labels show its text.
        if (type == VanillaTooltipType.Minimal)
        {
            if (line.enabled) line.enabled = false;
            return;
        }

        Canvas canvas = line.canvas;
        Transform target = canvas != null ? canvas.rootCanvas.transform : null;
        if (target == null) return;

        RectTransform rect = line.rectTransform;
        Transform parent = rect.parent;
        // Solves parent.rotation * local = target.rotation. For example, a parent tilted 8° about
        // Z under an untilted root gives local = -8°, which cancels the tilt.
        Quaternion local = parent != null
            ? Quaternion.Inverse(parent.rotation) * target.rotation
            : target.rotation;
        if (rect.localRotation != local) rect.localRotation = local;
    }

    bool IVanillaTooltipPoser<TextMeshProUGUI, LinePose>.BuildLabels(int count)
    {
        // Returns false before creating anything if there is no host or enclosing canvas.
        Transform host = _resolveHost();
        if (host == null) return false;
        Canvas canvas = host.GetComponentInParent<Canvas>();
        if (canvas == null) return false;

        GameObject root = new GameObject(
            "SYVADEX_VanillaTooltips",
            typeof(RectTransform))
        { layer = host.gameObject.layer };
        _labelRoot = root.GetComponent<RectTransform>();
        _labelRoot.SetParent(host, false);
        VanillaHudCanvasHost.Stretch(_labelRoot);
        // The top-right pivot matches the labels' top-right anchors and pivot.
        _labelRoot.pivot = Vector2.one;

        _labelGroup = root.AddComponent<CanvasGroup>();
        _labelGroup.interactable = false;
        _labelGroup.blocksRaycasts = false;
        // The labels start invisible until Tick applies the tooltip alpha.
        _labelGroup.alpha = 0f;

        _labelCanvas = canvas;
        // The applied alpha matches the group's 0, while the scale and top sentinels make the next
        // Tick write them.
        _appliedAlpha = 0f;
        _appliedScale = -1f;
        _appliedTop = float.NaN;
        _face = VanillaHudText.StockFace(HUDManager.Instance);
        _labels = new TextMeshProUGUI[count];
        _labelText = new string[count];
        _slotText = new string[count];
        // Set dirty so the first Tick builds the layout even if the slot text is unchanged.
        _layoutDirty = true;
        for (int row = 0; row < count; row++)
            _labels[row] = CreateLabel(row);
        return true;
    }

    private TextMeshProUGUI CreateLabel(int row)
    {
        GameObject labelObj = new GameObject(
            "VanillaTooltip_" + row.ToString("00"),
            typeof(RectTransform))
        { layer = _labelRoot.gameObject.layer };
        labelObj.transform.SetParent(_labelRoot, false);

        TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
        VanillaTooltipLabelStyle.Style(label, _face);
        label.alignment = TextAlignmentOptions.Right;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.richText = true;
        label.raycastTarget = false;
        // Each label stays disabled until Tick gives it a layout row.
        label.enabled = false;

        RectTransform rect = label.rectTransform;
        rect.anchorMin = Vector2.one;
        rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.one;
        rect.sizeDelta = new Vector2(460f, 26f);
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
        // Before any Tick has supplied a top, new rows use 224 as the column top.
        float top = float.IsNaN(_appliedTop) ? 224f : _appliedTop;
        rect.anchoredPosition = new Vector2(-24f, -MinimalTooltipLayout.RowTop(top, row));
        return label;
    }

    void IVanillaTooltipPoser<TextMeshProUGUI, LinePose>.DestroyLabels()
    {
        // Destroying the root also destroys every label under it, so only the root is destroyed.
        if (_labelRoot != null) UnityEngine.Object.Destroy(_labelRoot.gameObject);
        _labelRoot = null;
        _labelGroup = null;
        _labelCanvas = null;
        _labels = null;
        _labelText = null;
        _slotText = null;
        _layoutDirty = false;
        // Building an empty layout sets its row count to 0.
        _layout.Build(Array.Empty<string>(), 0);
        _appliedTop = float.NaN;
        _appliedAlpha = -1f;
        _appliedScale = -1f;
        _face = default;
    }

    private static void ReportTilt(TextMeshProUGUI line)
    {
        Canvas canvas = line.canvas;
        Transform root = canvas != null ? canvas.rootCanvas.transform : null;
        System.Text.StringBuilder crossed = new System.Text.StringBuilder();
        // Walks from the line up to the root canvas transform, excluding it; if there is no
        // canvas, the walk goes up to the top of the hierarchy.
        for (Transform node = line.rectTransform; node != null && node != root; node = node.parent)
        {
            if (Quaternion.Angle(node.localRotation, Quaternion.identity) <= TopEpsilon) continue;
            if (crossed.Length > 0) crossed.Append(", ");
            crossed.Append('\'').Append(node.name).Append("' ")
                .Append(node.localEulerAngles.ToString("F2"));
        }
        UiPlugin.Log?.LogInfo(
            "[SYVADEX] Stock control-tip tilt (line to HUD canvas): " +
            (crossed.Length > 0 ? crossed.ToString() : "none") + ".");
    }

    /// <summary>
    /// A snapshot of a line's rect layout and enabled state, taken at Capture, that Restore writes
    /// back.
    /// </summary>
    internal readonly struct LinePose
    {
        internal LinePose(RectTransform rect, bool enabled)
        {
            Rotation = rect.localRotation;
            AnchorMin = rect.anchorMin;
            AnchorMax = rect.anchorMax;
            Pivot = rect.pivot;
            Position = rect.anchoredPosition3D;
            Size = rect.sizeDelta;
            Enabled = enabled;
        }

        internal Quaternion Rotation { get; }

        internal Vector2 AnchorMin { get; }

        internal Vector2 AnchorMax { get; }

        internal Vector2 Pivot { get; }

        internal Vector3 Position { get; }

        internal Vector2 Size { get; }

        internal bool Enabled { get; }
    }
}
