/*
 * Mirrors the vanilla hold-interaction ring as a themed overlay. HoldRingSource reads the HUD's
 * ring image and hold progress, and HoldRingPolicy turns them into a clamped fill and an alpha
 * that is zero whenever the ring should not show. HoldRingRenderer applies that sample on each
 * Tick. It builds its objects under the host on the first visible sample, copies the source's
 * sprite settings when the source changes, restyles only when the accent colour changes, and
 * matches the source's transform and size every frame. Hiding only zeroes the group alpha, so the
 * objects stay for reuse.
 */
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// A sampled fill amount and alpha for the hold ring; visible while the alpha is above zero.
/// </summary>
internal readonly struct HoldRingSample
{
    internal readonly float Fill;
    internal readonly float Alpha;

    internal bool Visible => Alpha > 0f;

    internal HoldRingSample(float fill, float alpha) {
        Fill = fill;
        Alpha = alpha;
    }
}

/// <summary>Reads only the hold-interaction ring. The ring is hidden when it is not owned, not
/// visible, its source is inactive or empty, or nothing is held and the source alpha is near zero.</summary>
internal static class HoldRingPolicy
{
    internal static HoldRingSample Sample(bool owned, bool visible, bool sourceEnabled, float holdFillAmount,
        float imageFill, float sourceAlpha) {
        float fill = Clamp01(imageFill);
        float alpha = Clamp01(sourceAlpha);
        // Because && binds before ||, a zero hold amount hides the ring only when the source alpha
        // is also at or below 0.001; a positive hold amount keeps the clamped source alpha.
        if (!owned || !visible || !sourceEnabled || fill <= 0f || holdFillAmount <= 0f && alpha <= 0.001f) alpha = 0f;
        return new HoldRingSample(fill, alpha);
    }

    /// <summary>
    /// A NaN fails the first comparison and reads as 0.
    /// </summary>
    private static float Clamp01(float value) => value > 0f ? (value < 1f ? value : 1f) : 0f;
}

/// <summary>Draws an accent-tinted copy of the vanilla hold-interaction ring, with an outline
/// stroke and a clear backing, on its own layer that tracks the source's position, rotation,
/// scale and size.</summary>
internal sealed class HoldRingRenderer
{
    private const float UnthemedStroke = 2f;
    private UnityEngine.RectTransform _root;
    private UnityEngine.CanvasGroup _group;
    private UnityEngine.UI.Image _fill;
    private UnityEngine.UI.Image _backing;
    private UnityEngine.UI.Outline _stroke;
    private UnityEngine.UI.Image _source;
    private bool _styled;
    private UnityEngine.Color _styledAccent;

    internal void Tick(UnityEngine.Transform host, HUDManager hud, bool owned, bool visible, float sourceAlpha) {
        UnityEngine.UI.Image source = hud != null ? hud.holdInteractionFillAmount : null;
        HoldRingSample sample = HoldRingSource.Sample(hud, owned, visible, sourceAlpha);
        // A visible sample implies the source image exists, because HoldRingSource reports it as
        // disabled when it is null, so the source dereferences below need no null check.
        if (!sample.Visible || host == null) { Hide(); return; }
        if (_root == null) Create(host);
        // Comparing the sprite as well catches a sprite that was swapped on the same source image.
        if (_source != source || _fill.sprite != source.sprite) {
            _source = source;
            _fill.sprite = source.sprite; _fill.type = source.type; _fill.fillMethod = source.fillMethod;
            _fill.fillOrigin = source.fillOrigin; _fill.fillClockwise = source.fillClockwise;
            _fill.preserveAspect = source.preserveAspect;
            _backing.sprite = source.sprite;
            _backing.preserveAspect = source.preserveAspect;
        }
        UnityEngine.Color accent = UiThemeState.Palette.Accent;
        if (!_styled || _styledAccent != accent) {
            _styled = true;
            _styledAccent = accent;
            _fill.color = accent;
            // The backing only carries the sprite's shape and stays transparent.
            _backing.color = UnityEngine.Color.clear;
            _stroke.effectColor = accent;
            _stroke.effectDistance = new UnityEngine.Vector2(UnthemedStroke, -UnthemedStroke);
            _stroke.enabled = true;
        }
        var bounds = source.rectTransform;
        if (_root.position != bounds.position) _root.position = bounds.position;
        if (_root.rotation != bounds.rotation) _root.rotation = bounds.rotation;
        var sourceScale = bounds.lossyScale;
        var hostScale = host.lossyScale;
        // The root is a direct child of host, so dividing the source's world scale by the host's
        // gives the local scale that reproduces it; for example, a source scale of 2 over a host
        // scale of 0.5 gives 4.
        var scale = new UnityEngine.Vector3(sourceScale.x / hostScale.x,
            sourceScale.y / hostScale.y, sourceScale.z / hostScale.z);
        if (_root.localScale != scale) _root.localScale = scale;
        if (_root.pivot != bounds.pivot) _root.pivot = bounds.pivot;
        // With both anchors at the centre, sizeDelta equals the rect size.
        if (_root.sizeDelta != bounds.rect.size) _root.sizeDelta = bounds.rect.size;
        if (_fill.fillAmount != sample.Fill) _fill.fillAmount = sample.Fill;
        float alpha = sample.Alpha;
        if (_group.alpha != alpha) _group.alpha = alpha;
    }

    private void Create(UnityEngine.Transform host) {
        _source = null; _styled = false;
        var go = new UnityEngine.GameObject("HoldRing",
            new System.Type[] { typeof(UnityEngine.RectTransform), typeof(UnityEngine.CanvasGroup) });
        // Sharing the host's layer keeps the ring under the same camera culling as the HUD.
        go.layer = host.gameObject.layer;
        go.transform.SetParent(host, false);
        _root = go.GetComponent<UnityEngine.RectTransform>();
        _root.anchorMin = _root.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
        _group = go.GetComponent<UnityEngine.CanvasGroup>();
        _group.interactable = false; _group.blocksRaycasts = false;
        _backing = CreateImage("Backing");
        // The backing is created first, so the fill, as a later sibling, draws over it.
        _fill = CreateImage("Fill");
        _stroke = _fill.gameObject.AddComponent<UnityEngine.UI.Outline>();
        // The outline fades with the fill's alpha instead of staying opaque.
        _stroke.useGraphicAlpha = true;
    }

    private UnityEngine.UI.Image CreateImage(string name) {
        var go = new UnityEngine.GameObject(name, new System.Type[] { typeof(UnityEngine.RectTransform) });
        go.layer = _root.gameObject.layer;
        go.transform.SetParent(_root, false);
        var image = go.AddComponent<UnityEngine.UI.Image>();
        image.raycastTarget = false;
        var rect = image.rectTransform;
        rect.anchorMin = UnityEngine.Vector2.zero; rect.anchorMax = UnityEngine.Vector2.one;
        rect.offsetMin = rect.offsetMax = UnityEngine.Vector2.zero;
        return image;
    }

    internal void Hide() {
        if (_group != null && _group.alpha != 0f) _group.alpha = 0f;
    }

    /// <summary>
    /// Clearing _source and _styled makes the next visible Tick reapply sprite settings and colours
    /// to the existing objects.
    /// </summary>
    internal void Reset() { Hide(); _source = null; _styled = false; }
}

internal static class HoldRingSource
{
    internal static HoldRingSample Sample(HUDManager hud, bool owned, bool visible, float sourceAlpha) {
        UnityEngine.UI.Image source = hud != null ? hud.holdInteractionFillAmount : null;
        return HoldRingPolicy.Sample(owned, visible,
            source != null && source.gameObject.activeInHierarchy,
            hud != null ? hud.holdFillAmount : 0f,
            source != null ? source.fillAmount : 0f,
            sourceAlpha);
    }
}
