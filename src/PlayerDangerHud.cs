using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX;

/// <summary>
/// The screen-wide danger overlay: a red flash on each hit, a vignette pulsing with the heartbeat
/// while health is below the [Damage Feedback] threshold, and the heartbeat itself far below it.
/// One instance lives on the HUD canvas, made on first need.
/// </summary>
internal sealed class PlayerDangerHud : MonoBehaviour
{
    private const float FlashFadePerSecond = 2.5f;
    private static PlayerDangerHud _instance;
    private static Sprite _vignetteSprite;
    private static AudioClip _beatClip;

    private Image _vignette;
    private Image _flash;
    private float _low;
    private bool _heartbeat;
    private float _flashAlpha;
    private float _nextBeat;
    private float _beatRate = 1.1f;

    /// <summary>Vignette strength below the threshold: 0.25 just under it, 0.6 at no health, 0 at or above it.</summary>
    internal static float LowHealthStrength(int health, int threshold)
        => threshold <= 0 || health >= threshold ? 0f : 0.25f + 0.35f * (1f - Mathf.Clamp01((float)health / threshold));

    /// <summary>Heartbeats per second: 1.1 at the threshold, rising to 2 at no health.</summary>
    internal static float BeatRate(int health, int threshold)
        => 1.1f + 0.9f * (1f - Mathf.Clamp01(threshold > 0 ? (float)health / threshold : 1f));

    /// <summary>The heartbeat plays only far below the threshold: under half of it.</summary>
    internal static bool HeartbeatDue(int health, int threshold) => health * 2 < threshold;

    /// <summary>A hit's flash: 0.3 for a graze, 0.8 from 50 damage.</summary>
    internal static float FlashFor(int damage) => 0.3f + 0.5f * Mathf.Clamp01(damage / 50f);

    internal static void DestroyInstance()
    {
        if (_instance == null) return;
        Destroy(_instance.gameObject);
        _instance = null;
    }

    internal static void UpdatePlayerState(PlayerControllerB player)
    {
        int threshold = DangerHudSettings.LowHealthThreshold;
        bool dead = player == null || player.isPlayerDead;
        float low = dead || !DangerHudSettings.LowHealthEnabled ? 0f : LowHealthStrength(player.health, threshold);
        bool heartbeat = !dead && DangerHudSettings.HeartbeatEnabled && HeartbeatDue(player.health, threshold);
        // Nothing is built while there is nothing to show.
        if (_instance == null && low <= 0f && !heartbeat) return;
        PlayerDangerHud hud = Ensure();
        if (hud == null) return;
        hud._low = low;
        hud._heartbeat = heartbeat;
        if (!dead) hud._beatRate = BeatRate(player.health, threshold);
    }

    internal static void PulseDamage(int damage)
    {
        if (damage <= 0) return;
        PlayerDangerHud hud = Ensure();
        if (hud == null) return;
        hud._flashAlpha = Mathf.Max(hud._flashAlpha, FlashFor(damage));
    }

    private static PlayerDangerHud Ensure()
    {
        if (_instance != null) return _instance;
        // Returns null until the HUD canvas exists.
        Canvas canvas = HUDManager.Instance != null && HUDManager.Instance.playerScreenTexture != null
            ? HUDManager.Instance.playerScreenTexture.canvas : null;
        if (canvas == null) return null;
        var root = new GameObject("ZENRIRIX_PlayerDangerHud");
        root.transform.SetParent(canvas.transform, false);
        _instance = root.AddComponent<PlayerDangerHud>();
        _instance.Build();
        return _instance;
    }

    private void Build()
    {
        Stretch(gameObject.AddComponent<RectTransform>());
        _vignette = Layer("Vignette", VignetteSprite());
        _flash = Layer("HitFlash", VignetteSprite());
        _vignette.color = new Color(0.75f, 0f, 0f, 0f);
        _flash.color = new Color(1f, 0.1f, 0.05f, 0f);
    }

    private Image Layer(string name, Sprite sprite)
    {
        var layer = new GameObject(name);
        layer.transform.SetParent(transform, false);
        Stretch(layer.AddComponent<RectTransform>());
        Image image = layer.AddComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        return image;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
    }

    private void Update()
    {
        float now = Time.time;
        _flashAlpha = Mathf.Max(0f, _flashAlpha - FlashFadePerSecond * Time.deltaTime);
        // The vignette swells on each beat of the pulse.
        float pulse = 0.75f + 0.25f * Mathf.Sin(now * _beatRate * Mathf.PI * 2f);
        SetAlpha(_vignette, _low * pulse);
        SetAlpha(_flash, _flashAlpha);
        if (_heartbeat && now >= _nextBeat)
        {
            _nextBeat = now + 1f / _beatRate;
            AudioSource audio = HUDManager.Instance != null ? HUDManager.Instance.UIAudio : null;
            if (audio != null) audio.PlayOneShot(BeatClip(), 0.6f);
        }
    }

    private static void SetAlpha(Image image, float alpha)
    {
        Color c = image.color;
        if (c.a == alpha) return;
        c.a = alpha;
        image.color = c;
    }

    private static Sprite VignetteSprite()
    {
        if (_vignetteSprite != null) return _vignetteSprite;
        // Clear in the middle, opaque toward the corners.
        const int side = 64;
        var texture = new Texture2D(side, side, TextureFormat.RGBA32, false);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                float dx = (x + 0.5f) / side * 2f - 1f, dy = (y + 0.5f) / side * 2f - 1f;
                float edge = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.55f) / 0.85f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, edge * edge));
            }
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        _vignetteSprite = Sprite.Create(texture, new Rect(0f, 0f, side, side), new Vector2(0.5f, 0.5f));
        _vignetteSprite.hideFlags = HideFlags.HideAndDontSave;
        return _vignetteSprite;
    }

    private static AudioClip BeatClip()
    {
        if (_beatClip != null) return _beatClip;
        // Two low thumps, lub and dub, 0.14 s apart.
        const int rate = 44100;
        int samples = Mathf.CeilToInt(rate * 0.32f);
        var data = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float t = i / (float)rate;
            float lub = Mathf.Exp(-t * 28f) * Mathf.Sin(Mathf.PI * 2f * 55f * t);
            float td = t - 0.14f;
            float dub = td > 0f ? 0.7f * Mathf.Exp(-td * 32f) * Mathf.Sin(Mathf.PI * 2f * 48f * td) : 0f;
            data[i] = 0.8f * (lub + dub);
        }
        _beatClip = AudioClip.Create("ZENRIRIX_Heartbeat", samples, 1, rate, false);
        _beatClip.SetData(data, 0);
        _beatClip.hideFlags = HideFlags.HideAndDontSave;
        return _beatClip;
    }
}
