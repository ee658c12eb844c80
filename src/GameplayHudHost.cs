/*
 * Builds and owns a stretched host object on the gameplay HUD canvas, plus sibling layers on that
 * canvas for the planet card, loading cover, round-end glass gate and death screen, so renderers
 * dock their cards to shared parents. Ensure builds the host once per canvas and rebuilds it when
 * the canvas changes. Static accessors map each HudSurface to a prefab CanvasGroup and reorder the
 * loading and death layers around the pause menu. Size changes flow through PublishLayoutChanged
 * into GameplayHudMotion, which tracks an offset and raises its own events, with each listener
 * isolated by try/catch. Harmony postfixes on disconnect, HUD hide, landing, revive and ship leave
 * reset session and round state.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SYVADEX
{
    /// <summary>
    /// Canvas sibling that holds the gameplay HUD's layer containers.
    ///
    /// Every gameplay HUD renderer docks its cards to a layer in this
    /// hierarchy so they all share one pivot. The prefab layers follow the
    /// vanilla HUD container's aspect fitter, so they sit where vanilla draws.
    /// </summary>
    internal sealed class GameplayHudHost : MonoBehaviour
    {
        /// <summary>
        /// Per-surface native-prefab groups handed out by PrefabGroup. Most are children of
        /// PrefabLayer made by CreatePrefabGroup. The planet card and death groups sit under their
        /// own layers, and the loading group is the loading layer's own CanvasGroup. All stay null
        /// until Ensure has built the host.
        /// </summary>
        private CanvasGroup _notificationPrefabs;
        private CanvasGroup _scanPrefabs;
        private CanvasGroup _chatPrefabs;
        private CanvasGroup _hotbarPrefabs;
        private CanvasGroup _vitalsPrefabs;
        private CanvasGroup _clockPrefabs;
        private CanvasGroup _pickupRowsPrefabs;
        private CanvasGroup _controlTipsPrefabs;
        private CanvasGroup _quotaPrefabs;
        private CanvasGroup _deskSalePrefabs;
        private CanvasGroup _planetCardPrefabs;
        private CanvasGroup _loadingPrefabs;
        private CanvasGroup _deathPrefabs;
        /// <summary>
        /// Cached anchor passed by ref to the VanillaHudCanvasHost pause-menu helpers. Placement of
        /// both the loading layer and the death layer shares it.
        /// </summary>
        private Transform _pauseMenuAnchor;
        /// <summary>
        /// The root fade is created in Awake, and the card and control-tip fades in the build
        /// methods. Update steps all three each frame with unscaled time, so they keep moving when
        /// Time.timeScale is zero.
        /// </summary>
        private GameplayUiRootFade _rootFade;
        private GameplayUiRootFade _cardFade;
        private CanvasGroup _cardGroup;
        private GameplayUiRootFade _controlTipsFade;

        // Round-end glass gate (GameplayUiVisibility.IsVisibleForRoundEndGlass).
        private const string RoundEndGlassLayerName = "ZENRIRIX_RoundEndGlassGate";
        /// <summary>
        /// CanvasGroup on the glass gate layer. RoundEndGlassAlpha reports its alpha.
        /// </summary>
        private CanvasGroup _roundEndGlass;
        private GameplayUiRootFade _roundEndGlassFade;

        /// <summary>
        /// Last visibility target handed to the glass fade. Step compares against it, so SetDim is
        /// only called when the target flips.
        /// </summary>
        private bool _roundEndGlassShows;
        /// <summary>
        /// Frame of the last RoundEndGlassAlpha read. int.MinValue means never read, so Update does
        /// not step the gate until a reader appears.
        /// </summary>
        private int _roundEndGlassReadFrame = int.MinValue;

        /// <summary>
        /// Given the vanilla HUD container's fitter. Every layer passed through FitVanillaBox is
        /// handed to it, and Watch receives PublishLayoutChanged as its callback. It is released
        /// both when Ensure replaces the host and in OnDestroy.
        /// </summary>
        private VanillaHudBox _vanillaBox;

        /// <summary>Screen size, safe area and canvas size last observed.
        /// Unchanged values publish nothing.</summary>
        private int _lastWidth;
        private int _lastHeight;
        private Rect _lastSafeArea;
        private Vector2 _lastCanvasSize;

        /// <summary>
        /// Object names for the host root and the sibling layers it parents on the canvas.
        /// </summary>
        internal const string RootName = "ZENRIRIX_GameplayHudHost";
        internal const string PlanetCardLayerName = "ZENRIRIX_PlanetCardLayer";
        internal const string LoadingLayerName = "ZENRIRIX_LoadingLayer";
        internal const string DeathLayerName = "ZENRIRIX_DeathLayer";

        /// <summary>
        /// Assigned only at the end of Ensure, and cleared in OnDestroy only when it still names
        /// the host being destroyed. The static accessors other than PrefabParent return defaults
        /// while it is null.
        /// </summary>
        internal static GameplayHudHost Instance { get; private set; }

        /// <summary>Fires when HUD position or size rules may have changed.
        /// Members reading layout pivots recompose from it.</summary>
        internal static event System.Action LayoutChanged;

        /// <summary>
        /// Canvas the host was built on. Ensure reuses the host only when the resolved canvas is
        /// this same one.
        /// </summary>
        internal Canvas SourceCanvas { get; private set; }
        /// <summary>
        /// Stretched children of the host root, created in BuildLayers. They carry no CanvasGroup
        /// of their own, so the root fade's alpha applies to them.
        /// </summary>
        internal RectTransform PlayerInfoLayer { get; private set; }
        internal RectTransform HotbarLayer { get; private set; }
        internal RectTransform RightStackLayer { get; private set; }
        internal RectTransform CenterAlertLayer { get; private set; }
        internal RectTransform EdgeAlertLayer { get; private set; }
        /// <summary>
        /// Parent of most per-surface prefab groups, fitted to the vanilla HUD box.
        /// </summary>
        internal RectTransform PrefabLayer { get; private set; }

        /// <summary>
        /// Full-canvas layer for the planet card, placed directly above the host.
        /// Carries <see cref="PlanetCard"/>.
        /// </summary>
        internal RectTransform PlanetCardLayer { get; private set; }

        /// <summary>The planet card's mount, parented under this layer.</summary>
        internal PlanetCardMount PlanetCard { get; private set; }

        /// <summary>
        /// Full-canvas layer for the loading cover: above the vanilla HUD
        /// and everything docked to it. The cover carries no hit targets,
        /// so sitting on top blocks nothing.
        /// </summary>
        internal RectTransform LoadingLayer { get; private set; }

        /// <summary>
        /// Full-canvas layer for the death screen: above the vanilla HUD
        /// and everything docked to it and below the loading layer.
        /// </summary>
        internal RectTransform DeathLayer { get; private set; }

        /// <summary>
        /// The round-end glass gate's running alpha — 1 when no host is up.
        /// Sampled synchronously: when the host's Update has not refreshed the
        /// gate recently, the target is re-read here so a reader does not get
        /// a stale value.
        /// </summary>
        internal static float RoundEndGlassAlpha
        {
            get
            {
                GameplayHudHost host = Instance;
                if (host == null || host._roundEndGlassFade == null)
                {
                    return 1f;
                }

                int frame = Time.frameCount;
                // Trace: last read at frame 100 and this read at frame 105 gives 100 < 104, so the
                // target is re-read and applied with a zero-second duration before the alpha is
                // returned. A read at frame 101 skips this, because Update at frame 101 saw 100 >=
                // 100 and stepped the fade already.
                if (host._roundEndGlassReadFrame < frame - 1)
                {
                    host._roundEndGlassShows = GameplayUiVisibility.IsVisibleForRoundEndGlass;
                    host._roundEndGlassFade.SetDim(!host._roundEndGlassShows, 0f, 0f);
                }

                // Stamping the frame keeps Update stepping the gate during this frame and the
                // next. After two frames with no reader, Update stops and the next read re-syncs
                // here.
                host._roundEndGlassReadFrame = frame;
                return host._roundEndGlass.alpha;
            }
        }

        /// <summary>
        /// Returns null when no canvas resolves. Returns the current host when it sits on the same
        /// canvas. Otherwise it destroys the old host and builds a new one.
        /// </summary>
        internal static GameplayHudHost Ensure(HUDManager hud)
        {
            Canvas canvas = ResolveCanvas(hud);
            if (canvas == null)
            {
                return null;
            }

            if (Instance != null && Instance.SourceCanvas == canvas)
            {
                return Instance;
            }

            if (Instance != null)
            {
                // The old box is released at once, because Destroy only takes effect after the
                // current update loop.
                Instance._vanillaBox?.Release();
                Destroy(Instance.gameObject);
            }

            // The CanvasGroup is added with the object because Awake, which runs inside
            // AddComponent below, builds the root fade on it.
            var go = new GameObject(RootName, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(canvas.transform, false);
            // The host is parented and stretched before AddComponent, so Awake seeds
            // _lastCanvasSize from the final canvas-filling rect rather than a default size.
            Stretch(go.GetComponent<RectTransform>());

            GameplayHudHost host = go.AddComponent<GameplayHudHost>();
            // Registering the root lets OwnsTransform recognise everything built under the host.
            Register(go.transform);
            host.SourceCanvas = canvas;

            // The fitter is null when there is no HUD, no HUD container or no AspectRatioFitter on
            // it.
            AspectRatioFitter fitter = hud != null && hud.HUDContainer != null
                ? hud.HUDContainer.GetComponent<AspectRatioFitter>()
                : null;
            host._vanillaBox = new VanillaHudBox(fitter);
            // BuildLayers must run first, because it creates PrefabLayer for CreatePrefabGroup.
            // The sibling builders append to the canvas in turn, with the planet card inserted
            // right after the host. The canvas's last children then read host, planet card,
            // loading, glass gate, death, until RaiseLoadingLayer and PlaceDeathLayer reorder
            // them.
            host.BuildLayers();
            host.BuildPlanetCardLayer(canvas.transform);
            host.BuildLoadingLayer(canvas.transform);
            host.BuildRoundEndGlassLayer(canvas.transform);
            host.BuildDeathLayer(canvas.transform);

            // The callback is an instance method that never reads Instance, so it works even
            // before Instance points at this host.
            host._vanillaBox.Watch(host.PublishLayoutChanged);

            // Published only once the host is fully built.
            Instance = host;
            return host;
        }

        /// <summary>Parent transform for native prefab relocations on the surface.</summary>
        internal static Transform PrefabParent(ZENRIRIXCompany.Experience.UITheme.HudSurface surface)
        {
            // Unlike the other accessors this one calls Ensure, so asking for a parent can build
            // or rebuild the host. It returns null when there is no HUDManager, no resolvable
            // canvas or no group for the surface.
            HUDManager hud = HUDManager.Instance;
            GameplayHudHost host = hud != null ? Ensure(hud) : null;
            CanvasGroup layer = host != null ? host.PrefabGroup(surface) : null;
            return layer != null ? layer.transform : null;
        }

        /// <summary>Per-surface baseline alpha a renderer writes into its native prefab layer.
        /// Skipped while the layer is suppressed or fading in, so the reveal arrives from zero.</summary>
        internal static void SetPrefabLayerAlpha(ZENRIRIXCompany.Experience.UITheme.HudSurface surface, float alpha)
        {
            GameplayHudHost host = Instance;
            CanvasGroup g = host != null ? host.PrefabGroup(surface) : null;
            // Reads Instance only, so it does nothing before Ensure has run. The inequality check
            // skips writing an alpha that is already in place.
            if (g != null && g.alpha != alpha && !ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsSuppressed(g)
                && !ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsFadingIn(g))
            {
                g.alpha = alpha;
            }
        }

        /// <summary>The registered native-prefab layer group for a surface; null when
        /// the host is absent or the surface owns no layer.</summary>
        internal static CanvasGroup PrefabLayerGroup(ZENRIRIXCompany.Experience.UITheme.HudSurface surface)
        {
            GameplayHudHost host = Instance;
            return host != null ? host.PrefabGroup(surface) : null;
        }

        /// <summary>The last child of a surface's prefab layer, or null.</summary>
        internal static Transform PrefabInstance(ZENRIRIXCompany.Experience.UITheme.HudSurface surface)
        {
            // SetParent appends a child as the last sibling, so this returns the most recently
            // parented child unless sibling order was changed afterwards.
            CanvasGroup layer = PrefabLayerGroup(surface);
            Transform t = layer != null ? layer.transform : null;
            return t != null && t.childCount > 0 ? t.GetChild(t.childCount - 1) : null;
        }

        /// <summary>Raise the loading plate above whatever grew on the canvas since
        /// arming, keeping it beneath the pause menu while that is open.</summary>
        internal static void RaiseLoadingLayer()
        {
            GameplayHudHost host = Instance;
            RectTransform layer = host != null ? host.LoadingLayer : null;
            Transform parent = layer != null ? layer.parent : null;
            // The parent is null when there is no host or no loading layer, and then there is
            // nothing to order.
            if (parent == null)
            {
                return;
            }

            // While the quick menu is open, the helper positions the layer against the menu and
            // caches the anchor it uses in _pauseMenuAnchor.
            if (PauseMenuOpen())
            {
                ZENRIRIX.Compatibility.VanillaHudCanvasHost.KeepBeneathPauseMenu(
                    layer, host.SourceCanvas, ref host._pauseMenuAnchor);
            }
            else if (layer.GetSiblingIndex() != parent.childCount - 1)
            {
                // The layer only moves when it is not already last, so calling this every frame
                // leaves a settled hierarchy untouched.
                layer.SetAsLastSibling();
            }
        }

        /// <summary>Last sibling, unless the loading cover draws — then just below
        /// it — or the pause menu is open — then just below the menu.</summary>
        internal static void PlaceDeathLayer()
        {
            GameplayHudHost host = Instance;
            RectTransform layer = host != null ? host.DeathLayer : null;
            Transform parent = layer != null ? layer.parent : null;
            if (parent == null)
            {
                return;
            }

            // While the loading cover draws, stay beneath it.
            RectTransform loading = host.LoadingLayer;
            // The shared-parent check makes sibling comparison meaningful. This branch comes
            // before the pause-menu check, so the death layer stays under the loading cover even
            // with the menu open.
            if (LoadingScreenHud.Drawing && loading != null && loading.parent == parent)
            {
                ZENRIRIX.Compatibility.CanvasSiblingOrder.PlaceBelow(layer, loading);
                return;
            }

            if (PauseMenuOpen())
            {
                ZENRIRIX.Compatibility.VanillaHudCanvasHost.PlaceBeneathPauseMenu(
                    layer, host.SourceCanvas, ref host._pauseMenuAnchor);
            }
            else
            {
                ZENRIRIX.Compatibility.CanvasSiblingOrder.PlaceLast(layer);
            }
        }

        /// <summary>Layout may have changed; publish it. Members recompose.</summary>
        internal static void RequestLayout()
        {
            // Does nothing without a host. With one, it also pushes a layout change through
            // GameplayHudMotion.
            Instance?.PublishLayoutChanged();
        }

        private void Awake()
        {
            // Seed from the current display: otherwise the first frame
            // would publish a change versus the zero-initialized values.
            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            _lastSafeArea = Screen.safeArea;
            _lastCanvasSize = ((RectTransform)transform).rect.size;

            // The root fade runs on the host's own CanvasGroup. It starts at the current
            // turret-hide state with a zero-second duration, so the first frame shows that state
            // without an ease.
            _rootFade = new GameplayUiRootFade(
                GetComponent<CanvasGroup>(), GameplayUiVisibility.Overlay, GameplayUiVisibility.IsVisible, null);
            _rootFade.SetDim(GameplayUiVisibility.IsTurretHidingHud, 0f, 0f);
            // OnDestroy removes this handler, so the static event stops calling a destroyed host.
            GameplayUiVisibility.TurretHudHideChanged += OnTurretHudHideChanged;
        }

        private void Update()
        {
            // The card and control-tip fades are assigned only after Awake, in the build methods,
            // hence the null-conditional calls.
            _rootFade.Step(Time.unscaledDeltaTime);
            _cardFade?.Step(Time.unscaledDeltaTime);
            _controlTipsFade?.Step(Time.unscaledDeltaTime);

            // The glass gate is stepped only while something read RoundEndGlassAlpha this frame or
            // last. Otherwise its getter re-syncs it on the next read.
            if (_roundEndGlassFade != null && _roundEndGlassReadFrame >= Time.frameCount - 1)
            {
                StepRoundEndGlass();
            }
        }

        /// <summary>
        /// The planet card layer is parented to the canvas, not the host, so the root fade does not
        /// reach it and it needs its own dim over the same duration.
        /// </summary>
        private void OnTurretHudHideChanged(bool hides, float seconds)
        {
            _rootFade.SetDim(hides, 0f, seconds);
            _cardFade?.SetDim(hides, 0f, seconds);
        }

        /// <summary>Snap every host-level fade straight to its live target, past
        /// whatever in-flight transition is still running.</summary>
        internal static void LandTransition()
        {
            // Without a host there are no fades to land. The glass fade lands toward whatever
            // target Update or the alpha getter last gave it.
            GameplayHudHost host = Instance;
            if (host == null)
            {
                return;
            }

            host._rootFade.Land();
            host._cardFade?.Land();
            host._controlTipsFade?.Land();
            host._roundEndGlassFade?.Land();
        }

        private void OnDestroy()
        {
            // The five roots this host registered are unregistered: host, planet card, loading,
            // glass gate and death layer. After that, OwnsTransform stops matching them.
            _vanillaBox?.Release();
            Unregister(transform);
            GameplayUiVisibility.TurretHudHideChanged -= OnTurretHudHideChanged;
            _rootFade?.Detach();
            _cardFade?.Detach();
            _controlTipsFade?.Detach();
            PlanetCard?.Dispose();
            Unregister(PlanetCardLayer);
            Unregister(LoadingLayer);
            Unregister(_roundEndGlass != null ? _roundEndGlass.transform : null);
            Unregister(DeathLayer);

            // A host replaced by Ensure reaches here after Instance already names the new host. It
            // therefore leaves Instance and the LayoutChanged subscribers alone, and only the
            // current host clears them.
            if (Instance == this)
            {
                Instance = null;
                LayoutChanged = null;
            }
        }

        /// <summary>
        /// PrefabLayer is created first, so it becomes the host's first child. Unity UI draws later
        /// siblings on top, so the card layers created after it draw above the native prefabs.
        /// </summary>
        private void BuildLayers()
        {
            BuildPrefabLayer();
            PlayerInfoLayer = CreateLayer("PlayerInfo");
            HotbarLayer = CreateLayer("Hotbar");
            RightStackLayer = CreateLayer("RightStack");
            CenterAlertLayer = CreateLayer("CenterAlerts");
            EdgeAlertLayer = CreateLayer("EdgeAlerts");
        }

        private RectTransform CreateLayer(string name)
        {
            return CreateLayer(name, transform);
        }

        /// <summary>
        /// Each layer is a bare stretched RectTransform. Callers add a CanvasGroup where they need
        /// their own alpha or raycast settings.
        /// </summary>
        private static RectTransform CreateLayer(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            Stretch(rect);
            return rect;
        }

        private void BuildPlanetCardLayer(Transform canvas)
        {
            RectTransform layer = CreateLayer(PlanetCardLayerName, canvas);
            // Sits directly above the host root.
            layer.SetSiblingIndex(transform.GetSiblingIndex() + 1);
            CanvasGroup group = layer.gameObject.AddComponent<CanvasGroup>();
            PlanetCardLayer = layer;
            _cardGroup = group;
            // The mount is disposed in OnDestroy.
            PlanetCard = new PlanetCardMount(layer);
            Register(layer);
            // The card fade uses a visibility check that ignores ship transit, unlike the root
            // fade's IsVisible. It starts at the turret-hide state just as the root does.
            _cardFade = new GameplayUiRootFade(
                group, GameplayUiVisibility.CardOverlay.Channel, GameplayUiVisibility.IsVisibleIgnoringShipTransit, null);
            _cardFade.SetDim(GameplayUiVisibility.IsTurretHidingHud, 0f, 0f);

            // The card's native prefab layer, docked to the vanilla HUD box.
            RectTransform prefabs = CreateLayer("Prefabs", layer);
            // FitVanillaBox needs _vanillaBox, which Ensure assigns before any build method runs.
            FitVanillaBox(prefabs);
            _planetCardPrefabs = prefabs.gameObject.AddComponent<CanvasGroup>();
            // Prefab groups are non-interactable and block no raycasts, so clicks pass through the
            // relocated native prefabs.
            _planetCardPrefabs.interactable = false;
            _planetCardPrefabs.blocksRaycasts = false;
        }

        private void BuildLoadingLayer(Transform canvas)
        {
            RectTransform layer = CreateLayer(LoadingLayerName, canvas);
            // This CanvasGroup is what PrefabGroup returns for the Loading surface, so
            // SetPrefabLayerAlpha for Loading sets the whole loading layer's alpha.
            _loadingPrefabs = layer.gameObject.AddComponent<CanvasGroup>();
            _loadingPrefabs.interactable = false;
            _loadingPrefabs.blocksRaycasts = false;
            LoadingLayer = layer;
            Register(layer);
        }

        private void BuildRoundEndGlassLayer(Transform canvas)
        {
            RectTransform layer = CreateLayer(RoundEndGlassLayerName, canvas);
            // RoundEndGlassAlpha and LandTransition both reach the gate through this group and the
            // fade built on it.
            _roundEndGlass = layer.gameObject.AddComponent<CanvasGroup>();
            Register(layer);

            _roundEndGlassShows = GameplayUiVisibility.IsVisibleForRoundEndGlass;
            _roundEndGlassFade = new GameplayUiRootFade(_roundEndGlass, null, true, null);
            // The gate dims whenever IsVisibleForRoundEndGlass is false. It starts at that state
            // with a zero-second duration, so there is no initial ease.
            _roundEndGlassFade.SetDim(!_roundEndGlassShows, 0f, 0f);
        }

        private void BuildDeathLayer(Transform canvas)
        {
            RectTransform layer = CreateLayer(DeathLayerName, canvas);
            // The death layer's own group is not a surface group. DeathScreen maps to its Prefabs
            // child instead.
            CanvasGroup group = layer.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            DeathLayer = layer;
            Register(layer);

            // The death screen's native prefab layer, docked to the vanilla HUD box.
            RectTransform prefabs = CreateLayer("Prefabs", layer);
            FitVanillaBox(prefabs);
            _deathPrefabs = prefabs.gameObject.AddComponent<CanvasGroup>();
            _deathPrefabs.interactable = false;
            _deathPrefabs.blocksRaycasts = false;
        }

        /// <summary>Refresh the round-end glass gate's target and let the
        /// host's fade carry it: a change eases over
        /// <see cref="RoundEndGlassFadeSeconds"/>.</summary>
        private void StepRoundEndGlass()
        {
            // SetDim runs only when the target flips, so a steady target is not re-applied every
            // frame. Step then advances the fade with unscaled time.
            bool shows = GameplayUiVisibility.IsVisibleForRoundEndGlass;
            if (shows != _roundEndGlassShows)
            {
                _roundEndGlassShows = shows;
                _roundEndGlassFade.SetDim(!shows, 0f, RoundEndGlassFadeSeconds);
            }

            _roundEndGlassFade.Step(Time.unscaledDeltaTime);
        }

        /// <summary>Round-end glass gate fade, seconds.</summary>
        private const float RoundEndGlassFadeSeconds = 0.15f;

        /// <summary>
        /// Groups are created in this order, so later ones draw above earlier ones: vitals lowest,
        /// desk sale highest.
        /// </summary>
        private void BuildPrefabLayer()
        {
            PrefabLayer = CreateLayer("Prefabs");
            FitVanillaBox(PrefabLayer);
            _vitalsPrefabs = CreatePrefabGroup("Vitals");
            _hotbarPrefabs = CreatePrefabGroup("Hotbar");
            _clockPrefabs = CreatePrefabGroup("Clock");
            _chatPrefabs = CreatePrefabGroup("Chat");
            _scanPrefabs = CreatePrefabGroup("Scan");
            _notificationPrefabs = CreatePrefabGroup("Notifications");
            _pickupRowsPrefabs = CreatePrefabGroup("PickupRows");
            _controlTipsPrefabs = CreatePrefabGroup("ControlTips");
            // ignoreParentGroups stops the host root's alpha from multiplying into control tips
            // and quota. Control tips get their own fade instead, with the root CanvasGroup passed
            // as its last argument.
            _controlTipsPrefabs.ignoreParentGroups = true;
            _controlTipsFade = new GameplayUiRootFade(
                _controlTipsPrefabs,
                GameplayUiVisibility.Overlay,
                GameplayUiVisibility.IsVisible,
                GetComponent<CanvasGroup>());
            _quotaPrefabs = CreatePrefabGroup("Quota");
            _quotaPrefabs.ignoreParentGroups = true;
            _deskSalePrefabs = CreatePrefabGroup("DeskSale");
        }

        /// <summary>
        /// Adds a fresh AspectRatioFitter to the rect and hands it to the box, which keeps it
        /// matched to the vanilla container's fitter.
        /// </summary>
        private void FitVanillaBox(RectTransform rect)
        {
            _vanillaBox.Follow(rect.gameObject.AddComponent<AspectRatioFitter>());
        }

        private CanvasGroup CreatePrefabGroup(string name)
        {
            RectTransform rect = CreateLayer(name, PrefabLayer);
            CanvasGroup group = rect.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            return group;
        }

        /// <summary>
        /// Thirteen surfaces have a group here. Any other value, or a group not yet built, yields
        /// null.
        /// </summary>
        private CanvasGroup PrefabGroup(ZENRIRIXCompany.Experience.UITheme.HudSurface surface)
        {
            switch (surface)
            {
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Vitals: return _vitalsPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Hotbar: return _hotbarPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Clock: return _clockPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Chat: return _chatPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Scan: return _scanPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Notifications: return _notificationPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.PickupRows: return _pickupRowsPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.DeathScreen: return _deathPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.ControlTips: return _controlTipsPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Quota: return _quotaPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.DeskSale: return _deskSalePrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.PlanetCard: return _planetCardPrefabs;
                case ZENRIRIXCompany.Experience.UITheme.HudSurface.Loading: return _loadingPrefabs;
                default: return null;
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            // Callbacks that arrive while the host is inactive are ignored. The snapshot is only
            // compared again on a later callback while active.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Publish only when the screen, safe area or canvas size actually changed.
            Rect safeArea = Screen.safeArea;
            Vector2 canvasSize = ((RectTransform)transform).rect.size;

            if (_lastWidth == Screen.width
                && _lastHeight == Screen.height
                && _lastSafeArea == safeArea
                && _lastCanvasSize == canvasSize)
            {
                return;
            }

            // The snapshot is taken before publishing. A listener that triggers another dimension
            // callback then finds no change, so it does not publish again.
            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            _lastSafeArea = safeArea;
            _lastCanvasSize = canvasSize;
            PublishLayoutChanged();
        }

        private void PublishLayoutChanged()
        {
            // The offset passed is always zero. PublishOffset drops it when the current offset is
            // already within 0.01 of zero, but the motion layout event always fires.
            GameplayHudMotion.PublishLayoutChange(Vector2.zero);
            System.Action layoutChanged = LayoutChanged;
            if (layoutChanged == null)
            {
                return;
            }

            // Each subscriber is called separately, so one throwing listener cannot stop the rest.
            // Unlike GameplayHudMotion, every failure here is logged.
            foreach (System.Delegate subscriber in layoutChanged.GetInvocationList())
            {
                try
                {
                    ((System.Action)subscriber)();
                }
                catch (System.Exception error)
                {
                    UnityEngine.Debug.LogWarning($"[SYVADEX] HUD layout listener failed: {error.Message}");
                }
            }
        }

        /// <summary>
        /// Prefers the canvas of the player screen texture, then the nearest Canvas above the HUD
        /// container. A null hud falls through both checks to null.
        /// </summary>
        private static Canvas ResolveCanvas(HUDManager hud)
        {
            if (hud?.playerScreenTexture != null && hud.playerScreenTexture.canvas != null)
            {
                return hud.playerScreenTexture.canvas;
            }

            if (hud?.HUDContainer != null)
            {
                return hud.HUDContainer.GetComponentInParent<Canvas>();
            }

            return null;
        }

        /// <summary>
        /// Finds the local player through GameNetworkManager, falling back to StartOfRound, and
        /// reads its quick menu's open flag. It returns false when any link is missing.
        /// </summary>
        private static bool PauseMenuOpen()
        {
            GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (player == null && StartOfRound.Instance != null)
            {
                player = StartOfRound.Instance.localPlayerController;
            }

            QuickMenuManager quickMenu = player != null ? player.quickMenuManager : null;
            return quickMenu != null && quickMenu.isMenuOpen;
        }

        /// <summary>
        /// Corner anchors with zero offsets make the rect fill its parent exactly. The pivot is
        /// centred and the scale reset to one.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Roots of every overlay this mod parents onto the gameplay HUD
        /// canvas. More than one root exists, so this is a list, not a
        /// host lookup.
        /// </summary>
        private static readonly System.Collections.Generic.List<Transform> Roots
            = new System.Collections.Generic.List<Transform>(2);

        /// <summary>
        /// ReferenceEquals skips only a true null reference. A root registered twice is stored
        /// twice.
        /// </summary>
        internal static void Register(Transform root)
        {
            if (!ReferenceEquals(root, null))
            {
                Roots.Add(root);
            }
        }

        /// <summary>
        /// Searches from the end and removes one matching entry, so a root registered twice needs
        /// two calls. A null argument matches nothing, because Register never stores null.
        /// </summary>
        internal static void Unregister(Transform root)
        {
            for (int i = Roots.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Roots[i], root))
                {
                    Roots.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>True when the transform sits under any registered overlay root.</summary>
        internal static bool OwnsTransform(Transform transform)
        {
            // An empty list or a null transform answers false without looping.
            if (Roots.Count == 0 || transform == null)
            {
                return false;
            }

            for (int i = 0; i < Roots.Count; i++)
            {
                Transform root = Roots[i];
                // Unity's null check skips destroyed roots still in the list. IsChildOf also
                // returns true for the root itself.
                if (root != null && transform.IsChildOf(root))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Publishes the gameplay HUD's motion offset and layout changes for
    /// ZENRIRIX renderers that track a vanilla surface. Offsets are
    /// HUD-canvas local units.
    /// </summary>
    public static class GameplayHudMotion
    {
        /// <summary>
        /// Last published offset in HUD-canvas units. Example: moving from zero to (0.005, 0.005)
        /// gives a squared distance of 0.00005, under 0.0001, so it is dropped and this value stays
        /// zero.
        /// </summary>
        public static Vector2 CurrentOffset { get; private set; }

        public static event System.Action<Vector2> MotionSampled;

        /// <summary>
        /// Fires when the gameplay HUD's position or size rules may have
        /// changed, including on scene load.
        /// ZENRIRIX renderers recompose in response.
        /// </summary>
        public static event System.Action LayoutChanged;

        /// <summary>
        /// _initialized guards against subscribing to sceneLoaded twice. _publishFaultLogged is a
        /// single flag for both channels and is cleared only in Shutdown.
        /// </summary>
        private static bool _initialized;
        private static bool _publishFaultLogged;

        /// <summary>
        /// Repeated calls do nothing. The first call resets CurrentOffset without raising any
        /// event.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            CurrentOffset = Vector2.zero;
        }

        /// <summary>Undo the subscription Initialize added and drop the
        /// shared handlers.</summary>
        internal static void Shutdown()
        {
            if (!_initialized)
            {
                return;
            }

            // Clearing the events drops every external subscriber. Initialize must run again
            // before scene loads publish.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _initialized = false;
            CurrentOffset = Vector2.zero;
            MotionSampled = null;
            LayoutChanged = null;
            _publishFaultLogged = false;
            ZENRIRIXCore.Modules.Hud.GameplayHudMotionSignal.Reset();
        }

        /// <summary>
        /// Publish a zero offset and a layout change for a new session.
        /// </summary>
        internal static void ResetForSession()
        {
            // Without force, the motion event fires only if the current offset is not already near
            // zero. The layout event always fires.
            PublishOffset(Vector2.zero, force: false);
            RaiseLayoutChanged();
        }

        /// <summary>
        /// GameplayHudHost calls this with Vector2.zero.
        /// </summary>
        internal static void PublishLayoutChange(Vector2 offset)
        {
            PublishOffset(offset, force: false);
            RaiseLayoutChanged();
        }

        /// <summary>
        /// A scene load of any mode resets the offset and raises layout.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            PublishOffset(Vector2.zero, force: false);
            RaiseLayoutChanged();
        }

        private static void RaiseLayoutChanged()
        {
            // The core signal goes out first and outside any try block, so if it throws, the local
            // LayoutChanged does not fire.
            ZENRIRIXCore.Modules.Hud.GameplayHudMotionSignal.PublishLayoutChanged();

            System.Action layoutChanged = LayoutChanged;
            if (layoutChanged == null)
            {
                return;
            }

            foreach (System.Delegate subscriber in layoutChanged.GetInvocationList())
            {
                try
                {
                    ((System.Action)subscriber)();
                }
                catch (System.Exception error)
                {
                    LogPublishFaultOnce("layout-changed", error);
                }
            }
        }

        private static void PublishOffset(Vector2 offset, bool force)
        {
            // The squared distance is compared against 0.0001, which skips any move shorter than
            // 0.01 units and avoids a square root.
            if (!force && (CurrentOffset - offset).sqrMagnitude <= 0.0001f)
            {
                return;
            }

            // CurrentOffset is set before any listener runs, so a listener reading it sees the new
            // value.
            CurrentOffset = offset;
            ZENRIRIXCore.Modules.Hud.GameplayHudMotionSignal.PublishOffset(offset);

            System.Action<Vector2> motionSampled = MotionSampled;
            if (motionSampled == null)
            {
                return;
            }

            foreach (System.Delegate subscriber in motionSampled.GetInvocationList())
            {
                try
                {
                    ((System.Action<Vector2>)subscriber)(offset);
                }
                catch (System.Exception error)
                {
                    LogPublishFaultOnce("motion-sampled", error);
                }
            }
        }

        private static void LogPublishFaultOnce(string channel, System.Exception error)
        {
            // Once one failure is logged, every later failure on either channel is skipped
            // silently.
            if (_publishFaultLogged)
            {
                return;
            }

            _publishFaultLogged = true;
            UnityEngine.Debug.LogWarning(
                $"[SYVADEX] A gameplay HUD {channel} listener threw and was skipped; further " +
                $"failures on this channel are not reported: {error}");
        }
    }

    /// <summary>
    /// Resets gameplay UI state across session and round transitions.
    /// Each reset is independent and reports its own failure.
    /// </summary>
    [HarmonyPatch]
    internal static class GameplayUiSessionPatches
    {
        /// <summary>
        /// Postfix on GameNetworkManager.Disconnect. The full session reset runs after the game's
        /// method returns.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPostfix]
        private static void PostDisconnect()
        {
            ResetSessionState();
        }

        /// <summary>
        /// Republishes visibility, without forcing, after the game's HideHUD has run.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "HideHUD")]
        [HarmonyPostfix]
        private static void PostHideHUD()
        {
            GameplayUiVisibility.PublishCurrentState(force: false);
        }

        /// <summary>
        /// Landing re-resolves surface ownership and resets the helmet rig for the new round.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        [HarmonyPostfix]
        private static void PostShipLanded()
        {
            ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership.Resolve();
            HelmetRig.ResetRound();
        }

        /// <summary>
        /// Revival clears death and damage presentation. Dropout resets with publish set to true
        /// here, whereas the session reset passes false.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void PostReviveDeadPlayers()
        {
            PlayerDangerHud.DestroyInstance();
            DirectionalDamageHud.DestroyInstance();
            HelmetRig.ResetRound();
            HudFlicker.Clear();
            HudDropout.Reset(true);
            DeathScreenHud.StopCue();
        }

        /// <summary>
        /// Leaving resets the rig, flicker and dropout, but leaves the danger overlays and death
        /// cue alone.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        private static void PostShipLeave()
        {
            HelmetRig.ResetRound();
            HudFlicker.Clear();
            HudDropout.Reset(true);
        }

        /// <summary>
        /// Every step goes through TryReset, so a failing reset is logged and the rest still run.
        /// Steps run in the order written, and GameplayHudMotion.ResetForSession raises layout
        /// listeners before the visibility gate, loading cover and death screen are reset.
        /// </summary>
        internal static void ResetSessionState()
        {
            TryReset("notification queue", NotificationRenderer.ResetForSession);
            TryReset("clock chrome", ClockRenderer.ResetForSession);
            TryReset("compass visibility", CompassCoverage.ResetForSession);
            TryReset("reticle", CombatReticlePlayerPatch.Reset);
            TryReset("prompt overlay", ZenririxPromptOverlay.ResetForSession);
            TryReset("hud motion", GameplayHudMotion.ResetForSession);
            TryReset("hud hit flicker", HudHitFlicker.Clear);
            TryReset("hud flicker", HudFlicker.Clear);
            TryReset("hud dropout", () => HudDropout.Reset(publish: false));
            TryReset("hud hide holds", HudHideHolds.ResetForSession);
            TryReset("visor rows", VisorDriver.ResetForSession);
            TryReset("danger vignette", PlayerDangerHud.DestroyInstance);
            TryReset("danger arc", DirectionalDamageHud.DestroyInstance);
            TryReset("visor postfx", VisorPostFxHost.ResetForSession);
            TryReset("helmet audio", HelmetAudio.ResetForSession);
            TryReset("helmet rig", HelmetRig.ResetForSession);
            TryReset("loading cover", LoadingScreenHud.Reset);
            TryReset("pick-up rows", PickupRowsHud.ResetForSession);
            TryReset("terminal signal", ZENRIRIXCore.Modules.Hud.TerminalUseSignal.Reset);
            TryReset("turret signal", ZENRIRIXCore.Modules.Hud.TurretFocusSignal.Reset);
            TryReset("visibility gate", GameplayUiVisibility.ResetForSession);
            TryReset("desk and loot surfaces", DeskSaleSurfaces.ResetRound);
            TryReset("death screen and cue", DeathScreenHud.Reset);
        }

        /// <summary>
        /// Logs the full exception, with its stack, naming the part that failed, and swallows it so
        /// the caller continues.
        /// </summary>
        private static void TryReset(string what, System.Action reset)
        {
            try
            {
                reset();
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning($"[SYVADEX] Session reset of the {what} failed: {error}");
            }
        }
    }
}
