/*
 * Holds one visor-lamp cover under a glass text. Use binds a VisorHudLight and releases the claim
 * on the old one when the light changes. Cover converts the caller's box with the inverse of
 * Glass's frame-plane map, asks a one-slot VisorScanLights for it and forwards the resulting box
 * to the light; if the mapping fails or the slot is not wanted, the claim is cleared.
 * VisorUnderProjection finds the UI camera, fits the 2560x1440 frame plane to under-camera pixels
 * by its corners, and projects a picture's corners, reusing static arrays.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Render underlays before a glass text is drawn. Places the UI-camera screen
/// region in under-camera pixels, claims one visor-lamp leaf.
/// </summary>
internal sealed class VisorUnderLight
{
    private readonly object _owner;
    private VisorHudLight _light;
    /// <summary>
    /// Slot 0 is the only slot used.
    /// </summary>
    private readonly VisorScanLights _lights = new VisorScanLights(1);

    internal VisorUnderLight(object owner) { _owner = owner; }

    internal void Use(VisorHudLight light)
    {
        // The claim on the old light is released before the new light is stored.
        if (!ReferenceEquals(light, _light)) Clear();
        _light = light;
    }

    internal void Cover(Camera ui, float left, float top, float right, float bottom)
    {
        if (_light == null) return;
        if (VisorUnderProjection.Glass(ui, out VisorPlaneMap planeToUnder))
        {
            // The inverse takes the box from the under-camera pixels produced by Point back onto
            // the frame plane.
            planeToUnder.Inverse().MapBox(left, top, right, bottom,
                out left, out top, out right, out bottom);
            if (_lights.Want(0, left, top, right, bottom))
            {
                // When the slot is wanted but Decide grants nothing, nothing is covered and no
                // Clear runs.
                if (_lights.Decide() > 0)
                {
                    _lights.Box(0, out left, out top, out right, out bottom);
                    _light.Cover(_owner, left, top, right, bottom, true);
                }
                return;
            }
        }
        Clear();
    }

    internal void Clear()
    {
        // Uncover runs only if the slot was actually held; Forget then resets the slot state.
        if (_lights.Drop(0) && _light != null) _light.Uncover(_owner);
        _lights.Forget();
    }
}

/// <summary>
/// Map a picture's under-camera corners.
/// </summary>
internal static class VisorUnderProjection
{
    internal static Camera UiCamera()
    {
        GameplayHudHost host = GameplayHudHost.Instance;
        Canvas source = host != null ? host.SourceCanvas : null;
        return source != null ? source.worldCamera : null;
    }

    /// <summary>
    /// Scratch arrays shared by every View call, so each call overwrites the previous results.
    /// </summary>
    private static readonly Vector3[] ViewWorld = new Vector3[4];
    private static readonly Vector2[] ViewScreen = new Vector2[4];
    private static readonly Vector2[] ViewCorners = new Vector2[4];

    internal static bool View(Camera ui, out VisorPictureView view)
    {
        HUDManager hud = HUDManager.Instance;
        if (!Picture(hud != null ? hud.playerScreenRectTransform : null, ui,
                ViewWorld, ViewScreen, ViewCorners))
        {
            view = default;
            return false;
        }
        return VisorPictureView.Of(ViewCorners, ViewScreen, out view);
    }

    // Map from the 2560x1440 frame plane to under-camera pixels by its four corners.
    internal static bool Glass(Camera ui, out VisorPlaneMap toUnder)
    {
        toUnder = VisorPlaneMap.Identity;
        RectTransform plane = ImmersiveFrame.Plane, under = ImmersiveFrame.Under;
        if (plane == null || under == null) return false;
        // Corners go clockwise from the frame origin; if any corner falls outside the under
        // rectangle, the fit fails and Identity is left in place.
        if (!GlassPoint(plane, under, ui, 0f, 0f, out float x0, out float y0) ||
            !GlassPoint(plane, under, ui, 2560f, 0f, out float x1, out float y1) ||
            !GlassPoint(plane, under, ui, 2560f, 1440f, out float x2, out float y2) ||
            !GlassPoint(plane, under, ui, 0f, 1440f, out float x3, out float y3))
            return false;
        toUnder = VisorPlaneMap.Fit(2560f, 1440f, x0, y0, x1, y1, x2, y2, x3, y3);
        return true;
    }

    internal static bool Picture(RectTransform picture, Camera ui, Vector3[] world,
        Vector2[] screen, Vector2[] corners)
    {
        RectTransform under = ImmersiveFrame.Under;
        if (under == null || picture == null || ui == null) return false;
        // Unity returns the corners as bottom-left, top-left, top-right, bottom-right; that order
        // is carried into screen and corners.
        picture.GetWorldCorners(world);
        for (int i = 0; i < 4; i++)
        {
            if (!Point(under, ui, world[i], out Vector2 s, out float x, out float y))
                return false;
            screen[i] = s;
            corners[i] = new Vector2(x, y);
        }
        return true;
    }

    internal static bool Point(RectTransform under, Camera ui, Vector3 world,
        out Vector2 screen, out float x, out float y)
    {
        screen = RectTransformUtility.WorldToScreenPoint(ui, world);
        bool inside = RectTransformUtility.ScreenPointToLocalPointInRectangle(under,
            screen, ui, out Vector2 u);
        // Moves the local point to the frame origin and flips y so it grows downward; x and y are
        // set even when the point is outside.
        VisorGlassPoseModel.FramePoint(0f, 0f, out float ox, out float oy);
        x = u.x - ox; y = oy - u.y;
        return inside;
    }

    private static bool GlassPoint(RectTransform plane, RectTransform under, Camera ui,
        float frameX, float frameY, out float x, out float y)
    {
        // Frame coordinates become the plane's local space, then world space, before they are
        // projected.
        VisorGlassPoseModel.FramePoint(frameX, frameY, out float lx, out float ly);
        Vector3 world = plane.TransformPoint(new Vector3(lx, ly, 0f));
        return Point(under, ui, world, out _, out x, out y);
    }
}
