/*
 * Builds the decoration pieces the Hairline themes lay over existing UI: stretched rects that stay
 * out of layout, tinted line images, non-wrapping text, sprite setup and four-corner bracket
 * frames. CreateLine and CreateText both start from CreateRect, so each piece takes its parent's
 * layer, fills the parent by default and has ignoreLayout set. The scale helpers find the root
 * canvas through RootCanvas and express sizes in units of a 1080-high canvas, so a stroke keeps
 * the same on-screen thickness at any canvas height or nested scale.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

/// <summary>Shared primitives for the hand-made themes.</summary>
internal static class HairlineChrome {
    /// <summary>
    /// The three corner arrays are read by the same index, so each anchor pairs with the rotation
    /// and name at that position. Anchors are normalized parent points, so (0,1) is top-left and
    /// the order runs TL, TR, BR, BL.
    /// </summary>
    private static readonly Vector2[] CornerAnchors = [new(0f, 1f), new(1f, 1f), new(1f, 0f), new(0f, 0f)];
    /// <summary>
    /// Z rotations in degrees for the single bracket sprite. TL uses 0, so the unrotated sprite
    /// serves the top-left corner and the others turn it to face their corner.
    /// </summary>
    private static readonly float[] CornerRotations = [0f, -90f, 180f, 90f];
    private static readonly string[] CornerNames = ["TL", "TR", "BR", "BL"];
    /// <summary>
    /// Canvas height that counts as factor 1, so a 2160-high canvas gives 2.
    /// </summary>
    private const float ReferenceHeight = 1080f;
    /// <summary>
    /// Scales below this count as zero, so the ratio in LocalPer1080Px never divides by a collapsed
    /// scale.
    /// </summary>
    private const float ScaleEpsilon = 1e-06f;

    internal static RectTransform CreateRect(Transform parent, string name) {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        // Creating the object with a RectTransform up front is what makes the cast to
        // RectTransform below valid.
        var obj = new GameObject(name, typeof(RectTransform));
        var ignore = obj.AddComponent<LayoutElement>();
        // A child of a laid-out parent must not join the layout - these are
        // decoration, never layout sizing.
        ignore.ignoreLayout = true;
        obj.layer = parent.gameObject.layer;
        var rt = (RectTransform)obj.transform;
        // worldPositionStays is false, so the anchors and offsets set next are read in the
        // parent's local space.
        rt.SetParent(parent, false);
        // Anchors 0..1 with a zero sizeDelta make the rect fill the parent exactly; CreateLine
        // overrides these.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    /// <summary>
    /// With anchorMin equal to anchorMax, sizeDelta is the absolute size. For example anchors (0,1)
    /// and (0,1) with sizeDelta (20,2) give a 20 by 2 bar centred on the top-left point.
    /// </summary>
    internal static Image CreateLine(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax,
        Vector2 anchoredPosition, Vector2 sizeDelta) {
        var rt = CreateRect(parent, name);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = sizeDelta;
        var image = rt.gameObject.AddComponent<Image>();
        // Decoration never takes pointer raycasts.
        image.raycastTarget = false;
        image.color = color;
        return image;
    }

    internal static TextMeshProUGUI CreateText(Transform parent, string name, TMP_FontAsset? font,
        float fontSize, Color color, TextAlignmentOptions alignment) {
        var text = CreateRect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        // A null font keeps whatever font the new TextMeshProUGUI starts with.
        if (font != null) text.font = font;
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = alignment;
        // No wrapping and Overflow mode let the text run past its rect instead of wrapping or
        // being cut to it.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        return text;
    }

    internal static void ApplySprite(Image image, Sprite? sprite) {
        if (image == null) throw new ArgumentNullException(nameof(image));
        image.sprite = sprite;
        // Sliced only when the sprite has nine-slice borders; a null sprite or one with a zero
        // border is drawn Simple, stretched whole.
        image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        image.fillCenter = true;
        // A multiplier of 2 doubles the image's pixels per unit, so sliced borders draw at half
        // their sprite size.
        image.pixelsPerUnitMultiplier = 2f;
    }

    /// <summary>Bracket corners framing <paramref name="frame"/>. With the bracket sprite each
    /// corner is one rotated image; without it (<paramref name="useSprite"/> false or no sprite)
    /// each corner is drawn as a horizontal and a vertical line.</summary>
    internal static Image[] CreateBrackets(RectTransform frame, float armLength, float stroke, Color color, bool useSprite = true) {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        // The sprite is not looked up at all when useSprite is false, which sends the call to the
        // line fallback.
        var sprite = useSprite ? HairlineStyle.Sprite("bracket-corner") : null;
        if (sprite != null) {
            var brackets = new Image[CornerAnchors.Length];
            var half = armLength * 0.5f;
            for (var i = 0; i < CornerAnchors.Length; i++) {
                var c = CornerAnchors[i];
                // Each bracket is an armLength square on the corner point, shifted half a side
                // inward on both axes. For armLength 20 at TR (1,1) the position is (-10,-10), so
                // the square spans 0 to -20 from the corner.
                var position = new Vector2(c.x == 0f ? half : -half, c.y == 0f ? half : -half);
                var bracket = CreateLine(frame, "HairlineBracket" + CornerNames[i], color, c, c,
                    position, new Vector2(armLength, armLength));
                ApplySprite(bracket, sprite);
                // The pivot is still the centre set by CreateRect, so rotating turns the square in
                // place.
                bracket.rectTransform.localRotation = Quaternion.Euler(0f, 0f, CornerRotations[i]);
                brackets[i] = bracket;
            }
            return brackets;
        }

        // Two images per corner, horizontal at even and vertical at odd indices, eight in all.
        var arms = new Image[CornerAnchors.Length * 2];
        // The horizontal arm already covers the corner square, so the vertical arm is shorter by
        // one stroke. armLength 12 with stroke 2 gives 10, and a stroke longer than the arm clamps
        // to 0.
        var offset = Mathf.Max(0f, armLength - stroke);
        for (var i = 0; i < CornerAnchors.Length; i++) {
            var c = CornerAnchors[i];
            var h = CreateLine(frame, "HairlineBracket" + CornerNames[i] + "H", color, c, c,
                Vector2.zero, new Vector2(armLength, stroke));
            // Moving the pivot to the corner after a zero position puts the rect's outer corner on
            // the frame corner, so the arm grows inward.
            h.rectTransform.pivot = c;
            // The vertical arm starts one stroke inward from the edge, below the horizontal arm
            // for top corners and above it for bottom ones. At TL the position is (0,-stroke).
            var v = CreateLine(frame, "HairlineBracket" + CornerNames[i] + "V", color, c, c,
                new Vector2(0f, c.y == 1f ? -stroke : stroke), new Vector2(stroke, offset));
            v.rectTransform.pivot = c;
            arms[i * 2] = h;
            arms[i * 2 + 1] = v;
        }
        return arms;
    }

    /// <summary>Local units of <paramref name="rt"/> per canvas-1080p pixel, measured against
    /// the root canvas's live rect and scale. 1 when there is no canvas.</summary>
    internal static float LocalPer1080Px(RectTransform? rt) {
        // Canvas units per 1080 pixel, times canvas scale over rt scale, gives rt's local units. A
        // 2160-high canvas at lossy scale 0.5 with rt at lossy scale 0.25 gives 2 * (0.5 / 0.25) =
        // 4.
        var canvasRect = RootCanvas(rt, out var fallback);
        if (canvasRect == null) return 1f;
        var canvasY = Mathf.Abs(canvasRect.lossyScale.y);
        // A non-null canvas rect implies rt was non-null.
        var rootY = Mathf.Abs(rt!.lossyScale.y);
        // A near-zero scale on either side falls back to the plain canvas factor.
        if (canvasY < ScaleEpsilon || rootY < ScaleEpsilon) return fallback;
        return fallback * (canvasY / rootY);
    }

    /// <summary>The root canvas's units per canvas-1080p pixel: its height over 1080.</summary>
    internal static float CanvasPer1080Px(RectTransform? rt) {
        RootCanvas(rt, out var factor);
        return factor;
    }

    /// <summary>The root canvas's rect and its height factor over 1080.
    /// Null when no owning Canvas exists yet, leaving the factor at 1.</summary>
    private static RectTransform? RootCanvas(RectTransform? rt, out float perCanvasUnit) {
        perCanvasUnit = 1f;
        // includeInactive is true, so a canvas is found even above inactive parents.
        var canvas = rt != null ? rt.GetComponentInParent<Canvas>(true) : null;
        if (canvas == null) return null;
        // rootCanvas makes nested canvases measure against the outermost one.
        var canvasRect = (RectTransform)canvas.rootCanvas.transform;
        var height = canvasRect.rect.height;
        // A height of zero or less, such as before layout, leaves the factor at 1.
        if (height > 0f) perCanvasUnit = height / ReferenceHeight;
        return canvasRect;
    }
}
