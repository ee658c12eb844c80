using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SYVADEX;

/// <summary>
/// Detent settling for LethalSettings' native vertical viewport: a wheel step or a drag release moves the scroll to the nearest
/// control-boundary stop, or one stop in the step's direction.
/// </summary>
internal static class NativeSettingsScrollSnap
{
    internal static void Snap(ScrollRect scroll, IReadOnlyList<float> stops) => MoveTo(scroll, stops, 0);

    internal static void Step(ScrollRect scroll, IReadOnlyList<float> stops, int direction) => MoveTo(scroll, stops, direction);

    private static void MoveTo(ScrollRect scroll, IReadOnlyList<float> stops, int direction)
    {
        // A disabled scroll, missing content or an empty stop list leaves the position untouched.
        if (scroll == null || !scroll.enabled || scroll.content == null || stops == null || stops.Count == 0)
            return;

        RectTransform content = scroll.content;
        // Positions and stops are compared in unscaled units; the content scale is applied once on write.
        float scale = Mathf.Max(0.001f, Mathf.Abs(content.localScale.y));
        float current = content.anchoredPosition.y / scale;
        float target = direction == 0 ? NativeSettingsLayout.SnapScrollOffset(stops, current) : NativeSettingsLayout.StepScrollOffset(stops, current, direction);
        // Inertia is stopped first so its velocity cannot carry the content past the chosen stop.
        scroll.StopMovement();
        content.anchoredPosition = new Vector2(0f, target * scale);
    }
}

/// <summary>Wheel detents and drag-release snapping over the native viewport.</summary>
internal sealed class NativeSettingsViewportSnap : MonoBehaviour, IScrollHandler, IEndDragHandler
{
    internal ScrollRect Scroll;
    internal IReadOnlyList<float> Stops;

    public void OnScroll(PointerEventData data)
    {
        if (data.scrollDelta.y == 0f) return;
        // Wheel down, a negative y delta, moves one stop forward; a delta of any size moves
        // exactly one stop.
        NativeSettingsScrollSnap.Step(Scroll, Stops, data.scrollDelta.y < 0f ? 1 : -1);
    }

    public void OnEndDrag(PointerEventData data) => NativeSettingsScrollSnap.Snap(Scroll, Stops);
}

/// <summary>
/// Snaps the viewport to the nearest stop when the scrollbar is released.
/// </summary>
internal sealed class NativeSettingsScrollbarSnap : MonoBehaviour, IPointerUpHandler, IEndDragHandler
{
    internal ScrollRect Scroll;
    internal IReadOnlyList<float> Stops;

    public void OnPointerUp(PointerEventData data) => NativeSettingsScrollSnap.Snap(Scroll, Stops);

    public void OnEndDrag(PointerEventData data) => NativeSettingsScrollSnap.Snap(Scroll, Stops);
}
