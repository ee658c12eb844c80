/*
 * Shows up to four short red arcs around the screen centre, each pointing toward a world-space hit
 * source relative to the player's camera. ShowFromWorldPosition puts a hit into the slot with the
 * oldest arc and places it at once. Update then re-places every slot each frame, so an arc tracks
 * its source as the camera turns and fades by its age. The instance, its four arcs and the
 * one-pixel sprite are built lazily and shared through static fields.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX;

/// <summary>
/// The hit-direction arc: a short red arc around the screen centre that points toward where a
/// hit came from and keeps pointing there as the player turns, fading out. One instance lives on
/// the HUD canvas, made on first need.
/// </summary>
internal sealed class DirectionalDamageHud : MonoBehaviour
{
    private const int ArcCount = 4;
    private const float Radius = 170f;
    private const float ShowSeconds = 1.4f;
    private static DirectionalDamageHud _instance;
    private static Sprite _pixelSprite;

    /// <summary>
    /// The five arrays are parallel and indexed by slot: arc transform, image, source point,
    /// strength and time shown.
    /// </summary>
    private readonly RectTransform[] _arcs = new RectTransform[ArcCount];
    private readonly Image[] _images = new Image[ArcCount];
    private readonly Vector3[] _sources = new Vector3[ArcCount];
    private readonly float[] _strength = new float[ArcCount];
    private readonly float[] _shownAt = new float[ArcCount];
    private PlayerControllerB _player;

    /// <summary>
    /// The arc's angle in degrees, clockwise from the top of the screen, for a source in the
    /// camera's local space: 0 ahead, 90 to the right, ±180 behind. Height is ignored.
    /// </summary>
    internal static float ScreenAngle(Vector3 local) => Mathf.Atan2(local.x, local.z) * 57.29578f;

    /// <summary>An arc's alpha: its strength, fading linearly to 0 over ShowSeconds.</summary>
    internal static float ArcAlpha(float strength, float age)
        => age < 0f || age >= ShowSeconds ? 0f : strength * (1f - age / ShowSeconds);

    internal static void DestroyInstance()
    {
        if (_instance == null) return;
        Destroy(_instance.gameObject);
        _instance = null;
    }

    /// <summary>
    /// A hit is dropped when the setting is off, the player or camera is null, or the HUD canvas
    /// does not yet exist.
    /// </summary>
    internal static void ShowFromWorldPosition(PlayerControllerB player, Vector3 source, int damage)
    {
        if (!DangerHudSettings.DirectionalDamageEnabled || player == null || player.gameplayCamera == null) return;
        DirectionalDamageHud hud = Ensure();
        if (hud == null) return;
        // One player is kept for all slots, so earlier arcs are re-aimed from the latest player's
        // camera.
        hud._player = player;
        // The slot with the oldest arc is reused.
        int slot = 0;
        // With strict <, ties keep the lowest index, so unused slots at negative infinity are
        // filled in order 0 to 3.
        for (int i = 1; i < ArcCount; i++)
            if (hud._shownAt[i] < hud._shownAt[slot]) slot = i;
        hud._sources[slot] = source;
        // Strength runs from 0.5 to 1: damage 20 gives 0.5 + 0.5 * 0.4 = 0.7, damage 50 or more
        // gives 1, and zero or negative damage gives 0.5.
        hud._strength[slot] = 0.5f + 0.5f * Mathf.Clamp01(damage / 50f);
        hud._shownAt[slot] = Time.time;
        hud.Place(slot);
    }

    private static DirectionalDamageHud Ensure()
    {
        if (_instance != null) return _instance;
        Canvas canvas = HUDManager.Instance != null && HUDManager.Instance.playerScreenTexture != null
            ? HUDManager.Instance.playerScreenTexture.canvas : null;
        if (canvas == null) return null;
        var root = new GameObject("ZENRIRIX_DirectionalDamageHud");
        root.transform.SetParent(canvas.transform, false);
        _instance = root.AddComponent<DirectionalDamageHud>();
        _instance.Build();
        return _instance;
    }

    private void Build()
    {
        RectTransform rect = gameObject.AddComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(2f * Radius, 2f * Radius);
        for (int i = 0; i < ArcCount; i++)
        {
            var arc = new GameObject("Arc_" + i);
            arc.transform.SetParent(transform, false);
            _arcs[i] = arc.AddComponent<RectTransform>();
            _arcs[i].anchorMin = _arcs[i].anchorMax = _arcs[i].pivot = new Vector2(0.5f, 0.5f);
            _arcs[i].sizeDelta = new Vector2(90f, 6f);
            _images[i] = arc.AddComponent<Image>();
            _images[i].sprite = PixelSprite();
            _images[i].raycastTarget = false;
            _images[i].color = new Color(1f, 0.15f, 0.1f, 0f);
            // Negative infinity makes the age infinite, so ArcAlpha returns 0 and the slot counts
            // as the oldest.
            _shownAt[i] = float.NegativeInfinity;
        }
    }

    private void Update()
    {
        for (int i = 0; i < ArcCount; i++) Place(i);
    }

    private void Place(int slot)
    {
        float alpha = ArcAlpha(_strength[slot], Time.time - _shownAt[slot]);
        Image image = _images[slot];
        Color c = image.color;
        c.a = alpha;
        image.color = c;
        // Alpha is written before this check, so an expired arc is hidden even though its position
        // is left stale.
        if (alpha <= 0f || _player == null || _player.gameplayCamera == null) return;
        float angle = ScreenAngle(_player.gameplayCamera.transform.InverseTransformPoint(_sources[slot]));
        float radians = angle / 57.29578f;
        // The angle is measured clockwise from the top: 0 gives (0, 170), directly above the
        // centre, and 90 gives (170, 0), to the right.
        _arcs[slot].anchoredPosition = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)) * Radius;
        // Rotating by the negative angle keeps the 90 by 6 bar tangent to the circle: it is
        // horizontal at the top and vertical at the sides.
        _arcs[slot].localRotation = Quaternion.Euler(0f, 0f, -angle);
    }

    private static Sprite PixelSprite()
    {
        if (_pixelSprite != null) return _pixelSprite;
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();
        // HideAndDontSave also stops unused-asset unloading, so the cached sprite stays valid
        // after DestroyInstance.
        texture.hideFlags = HideFlags.HideAndDontSave;
        _pixelSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        _pixelSprite.hideFlags = HideFlags.HideAndDontSave;
        return _pixelSprite;
    }
}
