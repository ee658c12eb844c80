/*
 * Draws a centre-screen reticle for the local player: a weapon shape, an interaction-target shape,
 * a small centre mark and a hit-marker pulse. It can also hide or fade the game's own cursor icon
 * while a target is shown, and restores it afterwards. External hooks call the static entry points
 * (UpdateWeaponState, CaptureInteractionState, PulseHit), which record what is wanted on a single
 * lazily created instance. Update then fades alphas toward those requests each frame and rebuilds
 * geometry into a pool of 16 segments. When a theme drawer is installed, each frame is handed to
 * it instead of the pooled images. Anything that hides the reticle must also restore the vanilla
 * cursor, which is why the clear paths pair the two.
 */
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

public sealed class CombatReticleHud : MonoBehaviour, IReticleThemeHost
{
    /// <summary>
    /// Timings are in seconds of unscaled time and fade speeds are alpha units per second, so at 60
    /// fps a speed of 12 moves alpha 0.2 per frame and takes about four frames to reach
    /// WeaponAlpha.
    /// </summary>
    private const float HitPulseDuration = 0.16f;
    private const float FirePulseDuration = 0.18f;
    private const float TargetAcquireDuration = 0.12f;
    private const float CrosshairFadeSpeed = 12f;
    private const float InteractionFadeSpeed = 10f;
    private const float WeaponAlpha = 0.78f;
    private const float ActiveTargetAlpha = 0.9f;
    private const float DisabledTargetAlpha = 0.4f;
    /// <summary>
    /// Single shared HUD; it is created by Ensure and cleared only by DestroyInstance, so every
    /// static entry point goes through this field.
    /// </summary>
    private static CombatReticleHud _instance;
    private static Sprite _pixelSprite;
    private static AudioClip _hitTickClip;
    private static AudioClip _interactTickClip;
    private RectTransform _root;
    private RectTransform _segmentRoot;
    /// <summary>
    /// The segment arrays are parallel and sized 16 in Build: slot i of each array describes the
    /// same pooled Image.
    /// </summary>
    private RectTransform[] _segmentRects;
    private Image[] _segmentImages;
    private ReticleSegment[] _segments;
    /// <summary>
    /// Last segment and colour written to each pooled Image, with _segmentApplied marking slots
    /// never written yet, so ApplySegment can skip unchanged RectTransform and colour writes.
    /// </summary>
    private ReticleSegment[] _appliedSegments;
    private Color[] _appliedSegmentColors;
    private bool[] _segmentApplied;
    private CanvasGroup _hitGroup;
    private RectTransform[] _hitBars;
    private Image[] _hitBarImages;
    private ReticleChrome _chrome;
    private bool _themeSubscribed;
    private GameplayUiRootFade _dimFade;
    private readonly HudSurfaceSlot _themeSlot = new(HudSurface.ControlTips);
    private CanvasGroup _rootGroup;
    private IReticleThemeDrawer _drawer;
    /// <summary>
    /// Shapes stay set after their request ends so a fading-out reticle keeps drawing its old
    /// geometry; UpdateVisuals resets them to None once alpha reaches zero.
    /// </summary>
    private ReticleShape _weaponShape = ReticleShape.None;
    private ReticleShape _targetShape = ReticleShape.None;
    private bool _weaponRequested;
    private bool _targetRequested;
    private bool _markRequested;
    private float _weaponAlpha;
    private float _targetAlpha;
    private int _lastActiveTargetKey;
    /// <summary>
    /// -1 is never a valid alpha or scale, so the first UpdateVisuals always writes both to the hit
    /// group.
    /// </summary>
    private float _appliedHitAlpha = -1f;
    private float _appliedHitScale = -1f;
    private float _lastWeaponRadius = 10f;
    private float _lastRestRadius = 10f;
    /// <summary>
    /// Starting far in the past makes the hit pulse progress clamp to 1 (strength 0), and lets the
    /// first interaction tick play at once.
    /// </summary>
    private float _hitPulseStart = -999f;
    private float _targetAcquireStart = -999f;
    private float _lastInteractTickTime = -999f;

    /// <summary>
    /// Chrome supplied by a theme host; when _hasThemeChrome is false ApplyTheme falls back to the
    /// unthemed chrome built from the palette accent.
    /// </summary>
    private ReticleChrome _themeChrome;
    private bool _hasThemeChrome;
    private bool _themeSlotSubscribed;

    /// <summary>
    /// Stores the host's chrome and reapplies it at once so hit-bar colours and stroke sizes follow
    /// without waiting for a theme change event.
    /// </summary>
    void IReticleThemeHost.ApplyThemeChrome(ReticleChrome chrome)
    {
        _themeChrome = chrome;
        _hasThemeChrome = true;
        ApplyTheme();
    }
    /// <summary>
    /// Does nothing if no chrome was applied, so repeated releases do not trigger extra ApplyTheme
    /// passes.
    /// </summary>
    void IReticleThemeHost.ReleaseThemeChrome()
    {
        if (!_hasThemeChrome) return;
        _hasThemeChrome = false;
        ApplyTheme();
    }
    /// <summary>
    /// Clears the outgoing drawer's output before switching. With a new drawer in place, the pooled
    /// segments and hit group are hidden so the built-in visuals and the drawer never show
    /// together; setting the drawer to null leaves them to be redrawn by the next UpdateVisuals.
    /// </summary>
    void IReticleThemeHost.SetThemeDrawer(IReticleThemeDrawer drawer)
    {
        if (ReferenceEquals(drawer, _drawer)) return;
        IReticleThemeDrawer old = _drawer;
        _drawer = drawer;
        old?.ClearReticle();
        if (drawer == null) return;
        HideAllSegments();
        if (_hitGroup != null) { _hitGroup.alpha = 0f; _appliedHitAlpha = 0f; }
    }
    /// <summary>
    /// Cursor capture: the player and icon whose state was recorded, plus the enabled flag, sprite
    /// and colour to put back. _cursorSuppressed is true only while this HUD has hidden or faded
    /// that icon.
    /// </summary>
    private VanillaCursorIconMode _appliedCursorMode = VanillaCursorIconMode.Show;
    private PlayerControllerB _capturedCursorPlayer;
    private Image _capturedCursorIcon;
    private bool _capturedCursorEnabled;
    private Sprite _capturedCursorSprite;
    private Color _capturedCursorColor;
    private bool _cursorSuppressed;

    /// <summary>
    /// Only a false value acts; passing true does nothing, because visibility returns through the
    /// normal update calls.
    /// </summary>
    public static void SetPresentationVisible(bool visible)
    {
        if (_instance == null || visible) return;
        _instance.ClearPresentationAndRestoreCursor();
    }

    /// <summary>
    /// Read-only view of a player for ReticleGate, passed by in to avoid copying. Every property
    /// checks for a null player, so a null player reports false everywhere and the gate decides
    /// from that.
    /// </summary>
    private readonly struct PlayerGate : IReticleGateSource
    {
        private readonly PlayerControllerB _player;
        internal PlayerGate(PlayerControllerB player) { _player = player; }
        public bool UiVisible => GameplayUiVisibility.IsVisible;
        public bool Owner => _player != null && _player.IsOwner;
        public bool Controlled => _player != null && _player.isPlayerControlled;
        public bool Local => _player != null && _player == GameNetworkManager.Instance?.localPlayerController;
        public bool Dead => _player != null && _player.isPlayerDead;
        public bool MenuOpen => _player != null && _player.quickMenuManager != null && _player.quickMenuManager.isMenuOpen;
        public bool TypingChat => _player != null && _player.isTypingChat;
        public bool InTerminalMenu => _player != null && _player.inTerminalMenu;
        public bool InSpecialMenu => _player != null && _player.inSpecialMenu;
    }

    /// <summary>
    /// Called with the local player's state. A closed gate requests no weapon, so the existing
    /// reticle fades out through Update instead of vanishing.
    /// </summary>
    public static void UpdateWeaponState(PlayerControllerB player)
    {
        var gate = new PlayerGate(player);
        if (!ReticleGate.Open(in gate))
        {
            if (_instance != null)
                _instance.SetWeaponState(ReticleShape.None);
            return;
        }

        ReticleShape shape = CombatReticleProvider.ResolveWeaponShape(player);

        // Avoids creating the HUD just to show nothing; an existing instance still receives None
        // so it can fade out.
        if (shape == ReticleShape.None && _instance == null)
            return;

        CombatReticleHud hud = Ensure();
        if (hud != null) hud.SetWeaponState(shape);
    }

    /// <summary>
    /// Reads the vanilla cursor icon and decides which target shape, if any, to draw. It also keeps
    /// the captured cursor state current and may hide or fade the icon according to
    /// CombatReticleProvider.CursorIconMode.
    /// </summary>
    internal static void CaptureInteractionState(PlayerControllerB player)
    {
        var gate = new PlayerGate(player);
        if (!ReticleGate.Open(in gate))
        {
            SetPresentationVisible(false);
            return;
        }

        // When cursorIcon is null, visibility is false, the sprite is null and the colour defaults
        // to white.
        Image cursorIcon = player.cursorIcon;
        bool cursorVisible = cursorIcon != null && cursorIcon.enabled;
        Sprite cursorSprite = cursorIcon != null ? cursorIcon.sprite : null;
        Color cursorColor = cursorIcon != null ? cursorIcon.color : Color.white;
        // The capture is recorded before the enable checks so the restore values stay current even
        // when the interaction reticle is off or the cursor is hidden.
        if (_instance != null) _instance.CaptureVanillaCursorState(player, cursorIcon, cursorVisible, cursorSprite, cursorColor);
        SyncCentreMark(in gate, cursorVisible);

        // Without a visible vanilla cursor there is no target, so the target is dropped and any
        // suppression is undone.
        if (!CombatReticleProvider.InteractionReticleEnabled
            || !cursorVisible
            || cursorIcon == null)
        {
            if (_instance != null) _instance.ClearTargetAndRestoreCursor();
            return;
        }

        ReticleShape shape;
        // A grab-icon sprite means a pickup. Otherwise a hovered trigger that is not interactable
        // gives the dimmed disabled shape, and anything else counts as interactable.
        if (cursorSprite == player.grabItemIcon)
            shape = ReticleShape.Pickup;
        else if (player.hoveringOverTrigger != null && !player.hoveringOverTrigger.interactable)
            shape = ReticleShape.DisabledInteractable;
        else
            shape = ReticleShape.Interactable;

        CombatReticleHud hud = Ensure();
        if (hud == null)
        {
            if (_instance != null) _instance.ClearTargetAndRestoreCursor();
            return;
        }
        // Covers the case where Ensure has just created the HUD: the capture at the top of the
        // method was skipped because _instance was still null.
        if (hud._capturedCursorIcon != cursorIcon || hud._capturedCursorPlayer != player)
            hud.CaptureVanillaCursorState(player, cursorIcon, cursorVisible, cursorSprite, cursorColor);

        // SetTargetState returns true when the target is new, changed shape or changed key.
        // PrimeTargetGeometry then snaps the target to full alpha and draws it right away instead
        // of fading in.
        int targetKey = ComputeTargetKey(player, cursorSprite, shape);
        if (hud.SetTargetState(shape, targetKey)) hud.PrimeTargetGeometry();
        hud.ApplyVanillaCursorMode();
    }

    /// <summary>
    /// When the crosshair setting is off this only clears the mark on an existing HUD and never
    /// creates one. When it is on, the mark request depends on the gate, whether a weapon is
    /// showing and whether the cursor icon is visible.
    /// </summary>
    private static void SyncCentreMark(in PlayerGate gate, bool cursorIconShowing)
    {
        CombatReticleHud hud = _instance;
        if (!ReticleSettings.ShowCrosshair)
        {
            if (hud != null) hud.SetCentreMark(false);
            return;
        }
        if (hud == null && (hud = Ensure()) == null) return;
        hud.SetCentreMark(CentreMark.Requested(in gate, hud.WeaponShown, cursorIconShowing));
    }

    /// <summary>
    /// Builds an identity for the current target by multiply-xor mixing of the shape, the cursor
    /// sprite and either the hovered trigger or the cursor tip text. A change in the key means a
    /// new target, which restarts the acquire animation and may play a tick.
    /// </summary>
    private static int ComputeTargetKey(
        PlayerControllerB player,
        Sprite sprite,
        ReticleShape shape)
    {
        int key = ((int)shape + 1) * 486187739;
        if (sprite != null) key = key * 397 ^ sprite.GetInstanceID();
        // Pickups skip the trigger and use the tip text, so two pickups with the same sprite
        // differ only by their tip text.
        if (shape != ReticleShape.Pickup && player.hoveringOverTrigger != null)
        {
            key = key * 397 ^ player.hoveringOverTrigger.GetInstanceID();
        }
        else if (player.cursorTip != null && !string.IsNullOrEmpty(player.cursorTip.text))
        {
            key = key * 397 ^ player.cursorTip.text.GetHashCode();
        }

        // Zero is kept for "no active target" (see _lastActiveTargetKey), so a mixed result of 0
        // becomes 1.
        return key == 0 ? 1 : key;
    }

    /// <summary>
    /// Restarts the hit pulse, activates the HUD and draws once immediately so the marker shows
    /// this frame, then optionally plays the generated tick at volume 0.35.
    /// </summary>
    public static void PulseHit()
    {
        if (!GameplayUiVisibility.IsVisible || !CombatReticleProvider.HitMarkerEnabled) return;
        CombatReticleHud hud = Ensure();
        if (hud == null) return;
        hud._hitPulseStart = Time.unscaledTime;
        hud.gameObject.SetActive(true);
        hud.UpdateVisuals();

        if (CombatReticleProvider.HitSoundEnabled
            && HUDManager.Instance != null
            && HUDManager.Instance.UIAudio != null)
        {
            HUDManager.Instance.UIAudio.PlayOneShot(GetHitTickClip(), 0.35f);
        }
    }

    /// <summary>
    /// Order matters: theme slot events are released first, then requests are cleared and the
    /// cursor icon restored, before the GameObject goes away.
    /// </summary>
    public static void DestroyInstance()
    {
        if (_instance == null) return;
        _instance.ReleaseThemeSlot();
        _instance.ClearPresentationAndRestoreCursor();
        Destroy(_instance.gameObject);
        _instance = null;
    }

    /// <summary>
    /// Creates the HUD under the player screen canvas. It returns null, and so the callers do
    /// nothing, until HUDManager and its screen texture canvas exist.
    /// </summary>
    private static CombatReticleHud Ensure()
    {
        if (_instance != null) return _instance;
        if (HUDManager.Instance == null || HUDManager.Instance.playerScreenTexture == null) return null;

        Canvas canvas = HUDManager.Instance.playerScreenTexture.canvas;
        if (canvas == null) return null;

        GameObject root = new("ZENRIRIX_CombatReticleHud");
        root.transform.SetParent(canvas.transform, false);
        // On an active GameObject, AddComponent runs OnEnable at once. ApplyTheme there sets
        // _chrome and then returns early because the hit bars are not built yet, so Build can
        // already read _chrome colours.
        var hud = root.AddComponent<CombatReticleHud>();
        hud.Build();
        hud.FollowTurretFocus();
        // _instance is set before the theme slot is synced, so anything that queries the static
        // state during that sync sees this HUD.
        _instance = hud;
        hud.SubscribeThemeSlot();
        hud.SyncThemeSlot();
        return hud;
    }

    /// <summary>
    /// The flag guards against subscribing twice. ApplyTheme runs on every enable so colours
    /// changed while inactive are picked up.
    /// </summary>
    private void OnEnable()
    {
        if (!_themeSubscribed)
        {
            UiTheme.ThemeChanged += OnThemeChanged;
            _themeSubscribed = true;
        }

        ApplyTheme();
    }

    /// <summary>
    /// Build ends with SetActive(false), so this runs once during creation; theme events are
    /// re-subscribed by the next OnEnable.
    /// </summary>
    private void OnDisable()
    {
        _drawer?.ClearReticle();
        if (_themeSubscribed)
        {
            UiTheme.ThemeChanged -= OnThemeChanged;
            _themeSubscribed = false;
        }
    }

    private void OnThemeChanged(HudColorPreset preset)
    {
        ApplyTheme();
    }

    /// <summary>
    /// Picks the chrome, then updates only the hit bars, since pooled segments take their colour
    /// each frame in ApplySegment. Each bar is resized to 18 by 3 times StrokeScale, and writes
    /// happen only when a value differs.
    /// </summary>
    private void ApplyTheme()
    {
        _chrome = _hasThemeChrome ? _themeChrome : ReticleChrome.Unthemed(UiThemeState.Palette.Accent);

        if (_hitBarImages is null || _hitBars is null) return;

        var stroke = new Vector2(
            18f,
            3f * _chrome.StrokeScale);
        for (int i = 0; i < _hitBarImages.Length; i++)
        {
            if (_hitBarImages[i] != null
                && _hitBarImages[i].color != _chrome.HitMarkerColor)
            {
                _hitBarImages[i].color = _chrome.HitMarkerColor;
            }

            if (_hitBars[i] != null && _hitBars[i].sizeDelta != stroke)
                _hitBars[i].sizeDelta = stroke;
        }
    }

    /// <summary>
    /// True while this HUD has hidden or faded the game's cursor icon; it becomes false again once
    /// RestoreVanillaCursor runs.
    /// </summary>
    internal static bool SuppressesVanillaCursor => _instance != null && _instance._cursorSuppressed;

    /// <summary>
    /// Subscribes once; the handlers stay attached while the object is inactive and are removed
    /// only by ReleaseThemeSlot.
    /// </summary>
    private void SubscribeThemeSlot()
    {
        if (_themeSlotSubscribed) return;

        HudSurfaceOwnership.OwnershipChanged += SyncThemeSlot;
        HudThemePackages.Changed += SyncThemeSlot;
        GameplayHudMotion.LayoutChanged += RefreshThemeSlot;
        _themeSlotSubscribed = true;
    }

    /// <summary>
    /// The `this != null` argument uses Unity's object equality, which is false after the component
    /// is destroyed, so a late event on a destroyed HUD gives up the slot. When the slot is already
    /// bound to this transform it is only refreshed if something changed.
    /// </summary>
    private void SyncThemeSlot()
    {
        bool owned = PromptPresentationPolicy.BindsThemeSlot(
            HudSurfaceOwnership.OwnerOf(HudSurface.ControlTips),
            this != null,
            HudThemePackages.RendererFor(HudSurface.ControlTips) != null);
        if (!owned)
        {
            _themeSlot.Unbind();
            return;
        }

        if (!ReferenceEquals(
            _themeSlot.Root,
            transform))
        {
            _themeSlot.Bind(transform);
            return;
        }

        _themeSlot.SyncIfChanged();
    }

    private void RefreshThemeSlot()
    {
        _themeSlot.Refresh();
    }

    private void ReleaseThemeSlot()
    {
        if (_themeSlotSubscribed)
        {
            HudSurfaceOwnership.OwnershipChanged -= SyncThemeSlot;
            HudThemePackages.Changed -= SyncThemeSlot;
            GameplayHudMotion.LayoutChanged -= RefreshThemeSlot;
            _themeSlotSubscribed = false;
        }
        _themeSlot.Unbind();
    }

    /// <summary>
    /// Unsubscribes the turret hide event added in FollowTurretFocus; theme events were already
    /// removed by OnDisable.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseThemeSlot();
        _drawer?.ClearReticle();
        _drawer = null;
        GameplayUiVisibility.TurretHudHideChanged -= OnTurretHudHideChanged;
    }

    /// <summary>
    /// The root CanvasGroup lets the whole reticle dim while a turret hides the HUD, and its alpha
    /// is also passed to theme drawers in each frame.
    /// </summary>
    private void FollowTurretFocus()
    {
        _rootGroup = gameObject.AddComponent<CanvasGroup>();
        _dimFade = new GameplayUiRootFade(_rootGroup, null, true, null);
        // Starts at the current hide state with zero duration instead of animating from visible.
        _dimFade.SetDim(GameplayUiVisibility.IsTurretHidingHud, 0f, 0f);
        GameplayUiVisibility.TurretHudHideChanged += OnTurretHudHideChanged;
    }

    /// <summary>
    /// _dimFade.Step is called only from Update, which Unity does not run on an inactive object, so
    /// a timed fade is requested only while active.
    /// </summary>
    private void OnTurretHudHideChanged(bool hides, float seconds)
    {
        _dimFade.SetDim(hides, 0f, isActiveAndEnabled ? seconds : 0f);
    }

    /// <summary>
    /// Creates a centred 800 by 800 root, the pool of 16 segment Images and the hit-marker bars,
    /// then deactivates itself until something asks to be drawn.
    /// </summary>
    private void Build()
    {
        _root = gameObject.AddComponent<RectTransform>();
        _root.anchorMin = new Vector2(0.5f, 0.5f);
        _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(0.5f, 0.5f);
        _root.sizeDelta = new Vector2(800f, 800f);
        _root.anchoredPosition = Vector2.zero;

        GameObject segmentObject = new("ReticleSegments");
        segmentObject.transform.SetParent(transform, false);
        _segmentRoot = segmentObject.AddComponent<RectTransform>();
        ConfigureCenteredRoot(_segmentRoot);

        // 16 is the fixed capacity for weapon, target and centre-mark segments together;
        // DrawCombinedGeometry loops up to it.
        _segments = new ReticleSegment[16];
        _segmentRects = new RectTransform[16];
        _segmentImages = new Image[16];
        _appliedSegments = new ReticleSegment[16];
        _appliedSegmentColors = new Color[16];
        _segmentApplied = new bool[16];
        for (int i = 0; i < 16; i++) AddPooledSegment(i);

        _hitGroup = CreateGroup("HitMarker");
        _hitBars = new RectTransform[ReticleGeometry.HitBars.Length];
        _hitBarImages = new Image[ReticleGeometry.HitBars.Length];
        for (int i = 0; i < ReticleGeometry.HitBars.Length; i++)
            AddHitBar(i, ReticleGeometry.HitBars[i]);
        _hitGroup.alpha = 0f;
        _appliedHitAlpha = 0f;
        gameObject.SetActive(false);
    }

    private static void ConfigureCenteredRoot(RectTransform rect)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(800f, 800f);
        rect.anchoredPosition = Vector2.zero;
    }

    private CanvasGroup CreateGroup(string name)
    {
        GameObject group = new(name);
        group.transform.SetParent(transform, false);
        RectTransform rect = group.AddComponent<RectTransform>();
        ConfigureCenteredRoot(rect);
        CanvasGroup canvas = group.AddComponent<CanvasGroup>();
        canvas.blocksRaycasts = false;
        canvas.interactable = false;
        return canvas;
    }

    /// <summary>
    /// Each pooled segment is a centred one-pixel white sprite tinted per frame. Raycasts are off
    /// so the reticle never blocks UI input.
    /// </summary>
    private void AddPooledSegment(int index)
    {
        GameObject segment = new("ReticleSegment_" + index.ToString("00"));
        segment.transform.SetParent(_segmentRoot, false);
        RectTransform rect = segment.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        Image image = segment.AddComponent<Image>();
        image.sprite = GetPixelSprite();
        image.raycastTarget = false;
        image.color = _chrome.SegmentColor;
        _segmentRects[index] = rect;
        _segmentImages[index] = image;
        segment.SetActive(false);
    }

    /// <summary>
    /// Hit bars are positioned once here from ReticleGeometry.HitBars; later changes to them come
    /// only from ApplyTheme and the hit group's scale.
    /// </summary>
    private void AddHitBar(int index, ReticleSegment bar)
    {
        GameObject segment = new("HitBar");
        segment.transform.SetParent(_hitGroup.transform, false);
        RectTransform rect = segment.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(bar.Width, bar.Height * _chrome.StrokeScale);
        rect.anchoredPosition = new Vector2(bar.X, bar.Y);
        rect.localRotation = Quaternion.Euler(0f, 0f, bar.RotationDegrees);
        Image image = segment.AddComponent<Image>();
        image.sprite = GetPixelSprite();
        image.raycastTarget = false;
        image.color = _chrome.HitMarkerColor;
        _hitBars[index] = rect;
        _hitBarImages[index] = image;
    }

    /// <summary>
    /// A None request only clears the flag and does not deactivate the object, so Update keeps
    /// running and fades the weapon out.
    /// </summary>
    private void SetWeaponState(ReticleShape shape)
    {
        _weaponRequested = shape != ReticleShape.None;
        if (_weaponRequested)
        {
            _weaponShape = shape;
            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Stays true while a released weapon is still fading (alpha above 0.001).
    /// </summary>
    private bool WeaponShown => _weaponRequested || _weaponAlpha > 0.001f;
    /// <summary>
    /// The centre mark is drawn only once both weapon and target have fully faded, so it never
    /// overlaps either shape.
    /// </summary>
    private bool MarkDrawn => _markRequested && _weaponAlpha <= 0.001f && _targetAlpha <= 0.001f;

    /// <summary>
    /// Turning the mark off while it is drawn redraws at once without it, rather than waiting for
    /// the next Update, and deactivates the HUD if nothing else is left to draw.
    /// </summary>
    private void SetCentreMark(bool requested)
    {
        if (_markRequested == requested) return;
        bool wasDrawn = MarkDrawn;
        _markRequested = requested;
        if (requested)
        {
            gameObject.SetActive(true);
            return;
        }
        if (wasDrawn && gameObject.activeSelf)
            RedrawWithoutMark();
    }

    private void RedrawWithoutMark()
    {
        float now = Time.unscaledTime;
        HitPulse(now, out float hitStrength, out float hitScale);
        DrawCombinedGeometry(_lastWeaponRadius, TargetScale(now), hitStrength, hitScale);
        if (!_weaponRequested && !_targetRequested && !AnythingDraws(hitStrength))
            gameObject.SetActive(false);
    }

    /// <summary>
    /// While a live target is requested, the scale grows from 1 to 1.25 over TargetAcquireDuration
    /// after acquisition; at 0.06 s it is 1.125. Disabled targets stay at scale 1.
    /// </summary>
    private float TargetScale(float now)
    {
        if (!_targetRequested || _targetShape == ReticleShape.DisabledInteractable)
            return 1f;
        return Mathf.Lerp(1f, 1.25f, Mathf.Clamp01(
            (now - _targetAcquireStart) / TargetAcquireDuration));
    }

    private bool AnythingDraws(float hitStrength)
    {
        return _weaponAlpha > 0.001f || _targetAlpha > 0.001f
            || hitStrength > 0.01f || MarkDrawn;
    }

    /// <summary>
    /// Records the target request and returns whether the target is new or changed. Only enabled
    /// targets keep a key, so moving between disabled targets never restarts the acquire animation.
    /// </summary>
    private bool SetTargetState(ReticleShape shape, int targetKey)
    {
        bool wasRequested = _targetRequested;
        ReticleShape oldShape = _targetShape;
        int previousKey = _lastActiveTargetKey;

        _targetRequested = shape == ReticleShape.Pickup
            || shape == ReticleShape.Interactable
            || shape == ReticleShape.DisabledInteractable;
        if (!_targetRequested)
        {
            ClearTargetAndRestoreCursor();
            return false;
        }

        _targetShape = shape;
        bool enabled = shape != ReticleShape.DisabledInteractable;
        // The tick is rate-limited: it plays only if more than 0.12 s has passed since the last
        // one, so quickly sweeping over several targets gives at most one tick per window.
        if (enabled && targetKey != _lastActiveTargetKey)
        {
            _targetAcquireStart = Time.unscaledTime;
            if (Time.unscaledTime - _lastInteractTickTime > TargetAcquireDuration)
            {
                _lastInteractTickTime = Time.unscaledTime;
                PlayInteractTick();
            }
        }

        _lastActiveTargetKey = enabled ? targetKey : 0;
        gameObject.SetActive(true);
        // Example: the same interactable with a new key returns true; the same disabled target
        // with a new key returns false, because its key is always stored as 0.
        return !wasRequested || oldShape != shape
            || (enabled && previousKey != targetKey);
    }

    /// <summary>
    /// Skips the fade-in and draws this frame at scale 1, matching TargetScale right after
    /// acquisition.
    /// </summary>
    private void PrimeTargetGeometry()
    {
        _targetAlpha = _targetShape == ReticleShape.DisabledInteractable ? DisabledTargetAlpha : ActiveTargetAlpha;
        EnsureDrawnLast();
        HitPulse(Time.unscaledTime, out float hitStrength, out float hitScale);
        DrawCombinedGeometry(_lastWeaponRadius, 1f, hitStrength, hitScale);
    }

    /// <summary>
    /// Leaves _targetShape and _targetAlpha as they are so the target fades out in Update; only the
    /// request, key and cursor suppression are dropped.
    /// </summary>
    private void ClearTargetAndRestoreCursor()
    {
        _targetRequested = false;
        _lastActiveTargetKey = 0;
        RestoreVanillaCursor();
    }

    private void CaptureVanillaCursorState(PlayerControllerB player, Image cursorIcon,
        bool enabled, Sprite sprite, Color color)
    {
        // A new icon or player first gets back whatever was done to the previous one. On the same
        // icon, the colour is re-captured unless this HUD is fading it and the colour still reads
        // transparent, since that transparent colour is most likely this HUD's own write and would
        // otherwise become the restore value.
        if (_capturedCursorIcon != cursorIcon || _capturedCursorPlayer != player)
        {
            RestoreVanillaCursor();
            _capturedCursorPlayer = player;
            _capturedCursorIcon = cursorIcon;
            _capturedCursorColor = color;
        }
        else if (!_cursorSuppressed
            || _appliedCursorMode != VanillaCursorIconMode.Fade
            || color.a > 0.001f)
        {
            _capturedCursorColor = color;
        }

        // Always record live source enablement, even while our mode is
        // suppressing the displayed Image, so lifecycle events and setting
        // changes cannot resurrect a stale enabled=true capture.
        _capturedCursorEnabled = enabled;
        _capturedCursorSprite = sprite;
    }

    /// <summary>
    /// Applies the chosen cursor mode only while a target is requested and an icon is captured.
    /// Show, or no target, undoes any suppression.
    /// </summary>
    private void ApplyVanillaCursorMode()
    {
        if (!_targetRequested || _capturedCursorIcon == null)
        {
            RestoreVanillaCursor();
            return;
        }

        VanillaCursorIconMode mode = CombatReticleProvider.CursorIconMode;
        if (mode == VanillaCursorIconMode.Show)
        {
            RestoreVanillaCursor();
            return;
        }

        // When switching between Hide and Fade, the earlier change is undone first so the icon is
        // not left both disabled and transparent.
        if (_cursorSuppressed && _appliedCursorMode != mode)
            RestoreVanillaCursor();

        if (mode == VanillaCursorIconMode.Hide)
        {
            _capturedCursorIcon.enabled = false;
        }
        else
        {
            Color faded = _capturedCursorColor;
            faded.a = 0f;
            _capturedCursorIcon.color = faded;
        }

        _appliedCursorMode = mode;
        _cursorSuppressed = true;
    }

    /// <summary>
    /// Undoes only the change the applied mode made: Hide restores enablement and Fade restores
    /// colour. Without an active suppression it does nothing, so calling it repeatedly is harmless.
    /// </summary>
    private void RestoreVanillaCursor()
    {
        if (!_cursorSuppressed) return;

        if (_capturedCursorIcon != null)
        {
            if (_appliedCursorMode == VanillaCursorIconMode.Hide)
            {
                // Do not synthesize enabled=true; restore the captured value.
                _capturedCursorIcon.enabled = _capturedCursorEnabled;
            }
            else if (_appliedCursorMode == VanillaCursorIconMode.Fade)
            {
                _capturedCursorIcon.color = _capturedCursorColor;
            }
        }

        _cursorSuppressed = false;
        _appliedCursorMode = VanillaCursorIconMode.Show;
    }

    /// <summary>
    /// Restores first, then forgets the captured player and icon so later calls cannot write to
    /// them.
    /// </summary>
    private void ReleaseCursorCapture()
    {
        RestoreVanillaCursor();
        _capturedCursorPlayer = null;
        _capturedCursorIcon = null;
        _capturedCursorEnabled = false;
        _capturedCursorSprite = null;
        _capturedCursorColor = Color.white;
    }

    /// <summary>
    /// Hard reset with no fade: clears every request and alpha, releases the cursor capture, clears
    /// the drawer's output, hides the hit group and every segment, then deactivates.
    /// </summary>
    private void ClearPresentationAndRestoreCursor()
    {
        _weaponRequested = false;
        _targetRequested = false;
        _markRequested = false;
        _weaponShape = ReticleShape.None;
        _targetShape = ReticleShape.None;
        _weaponAlpha = 0f;
        _targetAlpha = 0f;
        _lastActiveTargetKey = 0;
        ReleaseCursorCapture();

        _drawer?.ClearReticle();
        if (_hitGroup != null)
        {
            _hitGroup.alpha = 0f;
            _appliedHitAlpha = 0f;
        }

        HideAllSegments();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The dim fade is stepped before drawing so this frame's root alpha is the one passed to a
    /// theme drawer.
    /// </summary>
    private void Update()
    {
        _dimFade?.Step(Time.unscaledDeltaTime);
        UpdateVisuals();
    }

    private void EnsureDrawnLast()
    {
        Transform parent = transform.parent;
        if (parent == null || transform.GetSiblingIndex() != parent.childCount - 1)
            transform.SetAsLastSibling();
    }

    /// <summary>
    /// Main per-frame pass: it drops a capture that belongs to a player who is no longer the local
    /// one, advances every alpha and pulse, redraws, and deactivates once nothing is visible.
    /// </summary>
    private void UpdateVisuals()
    {
        if (!GameplayUiVisibility.IsVisible)
        {
            SetPresentationVisible(false);
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        // `is not null` checks the raw reference, while `!=` uses Unity's equality, so a destroyed
        // or replaced local player still triggers the release.
        if (_capturedCursorPlayer is not null && _capturedCursorPlayer != localPlayer)
        {
            _targetRequested = false;
            _lastActiveTargetKey = 0;
            ReleaseCursorCapture();
        }

        EnsureDrawnLast();
        float now = Time.unscaledTime;
        bool firePulseEnabled = CombatReticleProvider.FirePulseEnabled;
        float fireStrength = 0f;
        // The fire pulse fades linearly over 0.18 s after the latest committed shot; 0.09 s after
        // a shot its strength is 0.5. A negative elapsed time gives no pulse.
        if (_weaponRequested && firePulseEnabled)
        {
            float elapsed = now - CombatReticleProvider.LatestCommittedLocalShotTime;
            if (elapsed >= 0f && elapsed < FirePulseDuration)
                fireStrength = 1f - elapsed / FirePulseDuration;
        }

        HitPulse(now, out float hitStrength, out float hitScale);

        bool continuousStream = _weaponRequested
            && _weaponShape == ReticleShape.Stream
            && firePulseEnabled
            && CombatReticleProvider.ContinuousStreamActive;
        // Example: a shot in this frame while a stream is active gives 0.78 + 0.22 + 0.1 = 1.1,
        // which clamps to 1. At rest the target is 0.78.
        float weaponTarget = _weaponRequested
            ? Mathf.Clamp01(WeaponAlpha + fireStrength * 0.22f + (continuousStream ? 0.1f : 0f))
            : 0f;
        _weaponAlpha = Mathf.MoveTowards(_weaponAlpha, weaponTarget,
            Time.unscaledDeltaTime * CrosshairFadeSpeed);

        float targetTarget = 0f;
        if (_targetRequested)
        {
            targetTarget = _targetShape == ReticleShape.DisabledInteractable
                ? DisabledTargetAlpha
                : ActiveTargetAlpha;
        }
        _targetAlpha = Mathf.MoveTowards(_targetAlpha, targetTarget,
            Time.unscaledDeltaTime * InteractionFadeSpeed);

        // The built-in hit group is driven only when no theme drawer is installed; a drawer
        // receives the hit strength and scale in its frame instead.
        if (_hitGroup != null && _drawer == null)
        {
            if (!Mathf.Approximately(_appliedHitAlpha, hitStrength))
            {
                _appliedHitAlpha = hitStrength;
                _hitGroup.alpha = hitStrength;
            }
            if (!Mathf.Approximately(_appliedHitScale, hitScale))
            {
                _appliedHitScale = hitScale;
                _hitGroup.transform.localScale = Vector3.one * hitScale;
            }
        }

        if (_weaponRequested)
        {
            // The radius is refreshed only while a weapon is requested, so during fade-out the
            // shape keeps its last radius instead of jumping.
            _lastRestRadius = ResolveRestInnerRadius();
            _lastWeaponRadius = ReticleGeometry.PulsedRadius(_lastRestRadius, fireStrength, hitStrength, continuousStream);
        }

        float targetScale = TargetScale(now);
        DrawCombinedGeometry(_lastWeaponRadius, targetScale, hitStrength, hitScale);

        if (!_weaponRequested && _weaponAlpha <= 0.001f) _weaponShape = ReticleShape.None;
        if (!_targetRequested && _targetAlpha <= 0.001f) _targetShape = ReticleShape.None;

        // Deactivating stops Update. The next request from a static entry point sets the object
        // active again.
        if (!AnythingDraws(hitStrength))
            gameObject.SetActive(false);
    }

    /// <summary>
    /// Over 0.16 s strength falls as 1 - p² and scale goes from 0.9 to 1.34. At 0.08 s, p = 0.5
    /// gives strength 0.75 and scale 1.12; from p = 1 on, strength is 0.
    /// </summary>
    private void HitPulse(float now, out float strength, out float scale)
    {
        float progress = Mathf.Clamp01((now - _hitPulseStart) / HitPulseDuration);
        strength = progress < 1f ? 1f - progress * progress : 0f;
        scale = Mathf.Lerp(ActiveTargetAlpha, 1.34f, progress);
    }

    /// <summary>
    /// Fills _segments in order: weapon segments from slot 0, target segments after them, then the
    /// centre mark. It then gives the result to the drawer or writes it to the pooled Images.
    /// </summary>
    private void DrawCombinedGeometry(float weaponRadius, float targetScale,
        float hitStrength, float hitScale)
    {
        bool targetDraws = _targetShape != ReticleShape.None && _targetAlpha > 0.001f;
        int weaponCount = 0;
        if (_weaponShape != ReticleShape.None && _weaponAlpha > 0.001f)
        {
            weaponCount = ReticleGeometry.BuildWeapon(_weaponShape, weaponRadius, _segments, 0, targetDraws);
        }

        int targetCount = 0;
        if (targetDraws)
        {
            // When no weapon segments were built, 1000 is passed as the weapon radius.
            targetCount = ReticleGeometry.BuildTarget(
                _targetShape, targetScale,
                weaponCount > 0 ? weaponRadius : 1000f,
                _segments, weaponCount);
        }

        int bodyCount = weaponCount + targetCount;
        int markCount = MarkDrawn
            ? ReticleGeometry.BuildCentreMark(_segments, bodyCount) : 0;
        int drawn = bodyCount + markCount;
        if (_drawer != null)
        {
            bool disabled = _targetShape == ReticleShape.DisabledInteractable;
            // Alphas are divided by their full values, so 1 means fully faded in; with a fire
            // pulse the weapon value can exceed 1 (1.0 / 0.78 ≈ 1.28).
            var frame = new ReticleFrame(_segments,
                _weaponShape, weaponCount,
                _targetShape, targetCount,
                _weaponAlpha / WeaponAlpha,
                _targetAlpha / (disabled ? DisabledTargetAlpha : ActiveTargetAlpha),
                weaponRadius, _lastRestRadius,
                hitStrength, hitScale,
                _rootGroup != null ? _rootGroup.alpha : 1f,
                markCount);
            _drawer.DrawReticle(in frame);
            return;
        }

        // Centre-mark slots use MarkColor at the fixed WeaponAlpha, while body slots use the
        // weapon or target alpha depending on which range they fall in.
        for (int i = 0; i < drawn; i++)
        {
            if (i >= bodyCount)
            {
                ApplySegment(i, _segments[i], _chrome.MarkColor, WeaponAlpha);
            }
            else
            {
                ApplySegment(i, _segments[i], _chrome.SegmentColor,
                    i < weaponCount ? _weaponAlpha : _targetAlpha);
            }
        }

        // Slots beyond this frame's count are hidden, so a smaller shape leaves no stale segments
        // behind.
        for (int i = drawn; i < 16; i++)
        {
            if (_segmentRects[i].gameObject.activeSelf)
                _segmentRects[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Applies the chrome's stroke, then writes position, size, rotation and colour only where they
    /// differ from the last write to this slot. Final alpha is ink alpha × fade alpha × segment
    /// opacity; for example 1 × 0.9 × 0.5 = 0.45.
    /// </summary>
    private void ApplySegment(int index, ReticleSegment segment, Color ink, float alpha)
    {
        segment = _chrome.ApplyStroke(segment);

        RectTransform rect = _segmentRects[index];
        bool first = !_segmentApplied[index];
        ReticleSegment applied = _appliedSegments[index];
        if (first || applied.X != segment.X || applied.Y != segment.Y)
            rect.anchoredPosition = new Vector2(segment.X, segment.Y);
        if (first || applied.Width != segment.Width || applied.Height != segment.Height)
            rect.sizeDelta = new Vector2(segment.Width, segment.Height);
        if (first || applied.RotationDegrees != segment.RotationDegrees)
            rect.localRotation = Quaternion.Euler(0f, 0f, segment.RotationDegrees);

        Color color = ink;
        color.a = Mathf.Clamp01(color.a * alpha * segment.Opacity);
        if (first || _appliedSegmentColors[index] != color)
        {
            _appliedSegmentColors[index] = color;
            _segmentImages[index].color = color;
        }
        _appliedSegments[index] = segment;
        _segmentApplied[index] = true;

        if (!rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
    }

    /// <summary>
    /// Safe to call before Build, as the drawer switch can do; it returns when the pool does not
    /// exist yet.
    /// </summary>
    private void HideAllSegments()
    {
        if (_segmentRects == null) return;
        for (int i = 0; i < _segmentRects.Length; i++)
        {
            if (_segmentRects[i] != null && _segmentRects[i].gameObject.activeSelf)
                _segmentRects[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Any negative view radius, including the -1 returned when no weapon is requested, falls back
    /// to the fixed radius for the weapon's shape family.
    /// </summary>
    private float ResolveRestInnerRadius()
    {
        float viewRadius = ResolveConeViewRadius();
        return viewRadius >= 0f ? viewRadius : ReticleGeometry.FixedFamilyRadius(_weaponShape);
    }

    private float ResolveConeViewRadius()
    {
        if (!_weaponRequested) return -1f;
        return CombatReticleProvider.ResolveWeaponRadius(
            GameNetworkManager.Instance?.localPlayerController);
    }

    /// <summary>
    /// One shared 1×1 white sprite tints every reticle Image. HideAndDontSave keeps it out of the
    /// hierarchy and out of scene saving.
    /// </summary>
    private static Sprite GetPixelSprite()
    {
        if (_pixelSprite != null) return _pixelSprite;
        Texture2D texture = new(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        _pixelSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        _pixelSprite.hideFlags = HideFlags.HideAndDontSave;
        return _pixelSprite;
    }

    /// <summary>
    /// Generates the hit tick once and caches it: a sine wave with an exponential decay envelope,
    /// mono at 44100 Hz, scaled to 0.55 peak.
    /// </summary>
    private static AudioClip GetHitTickClip()
    {
        if (_hitTickClip != null) return _hitTickClip;
        const int rate = 44100;
        const float duration = 0.035f;
        const float frequency = 1850f;
        // ceil(44100 × 0.035) = 1544 samples; by the last sample the envelope exp(-95t) has fallen
        // to about 0.036.
        int samples = Mathf.CeilToInt(rate * duration);
        var data = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float time = i / (float)rate;
            float envelope = Mathf.Exp(-time * 95f);
            float wave = Mathf.Sin(Mathf.PI * 2f * frequency * time);
            data[i] = wave * envelope * 0.55f;
        }
        _hitTickClip = AudioClip.Create("ZENRIRIX_CombatHitTick", samples, 1, rate, false);
        _hitTickClip.SetData(data, 0);
        _hitTickClip.hideFlags = HideFlags.HideAndDontSave;
        return _hitTickClip;
    }

    /// <summary>
    /// Plays nothing if there is no HUD audio source yet; the rate limit is applied by
    /// SetTargetState.
    /// </summary>
    private static void PlayInteractTick()
    {
        if (HUDManager.Instance == null || HUDManager.Instance.UIAudio == null) return;
        HUDManager.Instance.UIAudio.PlayOneShot(GetInteractTickClip(), 0.045f);
    }

    /// <summary>
    /// Same generator as the hit tick but shorter, with a faster decay and lower gain: ceil(44100 ×
    /// 0.028) = 1235 samples at 0.28 peak, played at volume 0.045.
    /// </summary>
    private static AudioClip GetInteractTickClip()
    {
        if (_interactTickClip != null) return _interactTickClip;
        const int rate = 44100;
        const float duration = 0.028f;
        const float frequency = 1250f;
        int samples = Mathf.CeilToInt(rate * duration);
        var data = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float time = i / (float)rate;
            float envelope = Mathf.Exp(-time * 125f);
            float wave = Mathf.Sin(Mathf.PI * 2f * frequency * time);
            data[i] = wave * envelope * 0.28f;
        }
        _interactTickClip = AudioClip.Create("ZENRIRIX_InteractTargetTick", samples, 1, rate, false);
        _interactTickClip.SetData(data, 0);
        _interactTickClip.hideFlags = HideFlags.HideAndDontSave;
        return _interactTickClip;
    }
}
