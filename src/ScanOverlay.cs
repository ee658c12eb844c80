/*
 * Draws the scan overlay under the gameplay HUD's centre alert layer in one of three modes, chosen
 * on each Present call. With a themed prefab view, it feeds that view per-node boxes, texts, pins
 * and a total. With a themed model view, it hands over the whole model. Otherwise it draws bare
 * TextMeshPro labels built here and scaled from a 1080-pixel reference. Show must run first to
 * build the root and bind the theme slot; Present returns early until it has. Hide, Destroy or the
 * driver's destruction tear the root down again. Prefab mode keeps sixteen NodeState lanes, a box
 * merge, a sweep reveal and four pin slots across frames, and SyncPrefabView resets that state
 * whenever the attached prefab view changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using ZENRIRIXCompany.Experience.Scan;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SYVADEX
{
    /// <summary>
    /// Each construction overwrites the static _instance, so ThemeOwnsTransform only ever consults
    /// the most recently constructed overlay.
    /// </summary>
    internal sealed class ScanOverlay : IScanOverlay
    {
        /// <summary>
        /// All bare geometry and the pin edge margin are authored at this height. UpdateScale and
        /// SetBoxSpace divide by it to get their scale factors.
        /// </summary>
        private const float ReferenceHeight = 1080f;
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);

        // Bare label geometry at the 1080p reference height.
        private const float BoxLeft = 44f;
        private const float HeaderRight = 357f;
        private const float HeaderBottom = 9f;
        private const float HeaderTop = 61f;
        private const float SubtextRight = 342f;
        private const float SubtextBottom = -29f;
        private const float SubtextTop = 2f;
        /// <summary>
        /// Font sizes are multiplied by _scale in ApplyBare. At a 2160-pixel screen with canvas
        /// factor 1, the scale is 2, so the header draws at 52.
        /// </summary>
        private const float HeaderFontSize = 26f;
        private const float SubtextFontSize = 18f;
        private const float TextInset = 8f;

        /// <summary>
        /// Size of the bare total plate before scaling; LabelPlate.ApplyBare multiplies it by
        /// _scale.
        /// </summary>
        private const float TotalWidth = 220f;
        private const float TotalHeight = 44f;

        private static ScanOverlay _instance;
        /// <summary>
        /// Shared buffer for GetWorldCorners, so reading the visor corners allocates nothing per
        /// frame.
        /// </summary>
        private static readonly Vector3[] ScreenCorners = new Vector3[4];

        /// <summary>
        /// The delegates are created once in the constructor, so the same instances can later be
        /// removed from the static events they were added to.
        /// </summary>
        private readonly Action _onLayoutChanged;
        private readonly Action _onThemePackagesChanged;
        private bool _themeSubscribed;
        private RectTransform _root;
        private ScanOverlayDriver _driver;
        private Canvas _canvas;
        /// <summary>
        /// Starts empty; ResizeViews matches it to the model's slot count, and each SlotView inside
        /// is created only when its slot first shows.
        /// </summary>
        private SlotView[] _views = new SlotView[0];
        private LabelPlate _total;
        private float _scale = 1f;
        /// <summary>
        /// Generation counter bumped by Build and by every scale change. A SlotView or LabelPlate
        /// whose Look differs reapplies its geometry on its next show.
        /// </summary>
        private int _look;
        private bool _layoutSubscribed;

        /// <summary>
        /// The visor's four world corners mapped into the prefab frame's recentred coordinates.
        /// ReadScreen writes them; SetBoxSpace, PlaceBox and PresentPins read them.
        /// </summary>
        private readonly Vector2[] _screen = new Vector2[4];

        /// <summary>
        /// Prefab mode draws at most this many lanes; model slots beyond it are neither drawn nor
        /// tracked.
        /// </summary>
        private const int PrefabNodeCount = 16;
        private const float NodeHideSeconds = 0.1f;
        private const float TotalHideSeconds = 0.1f;
        private const int NoClass = -1;
        private const int NoNodeType = -1;
        /// <summary>
        /// NameToLayer returns -1 for a missing layer, so -2 marks a layer lookup not yet
        /// attempted.
        /// </summary>
        private const int UnresolvedLayer = -2;

        /// <summary>
        /// One reusable NodeState per lane. Lanes are indexed by slot position, not by node, so a
        /// lane is reused when its slot's node changes.
        /// </summary>
        private readonly NodeState[] _nodes = NewNodes();
        private readonly int[] _nodeTypes = new int[PrefabNodeCount];
        private readonly ScanBoxMerge _merge = new ScanBoxMerge();
        /// <summary>
        /// Scratch buffers for the values of a merged stack's members. They are filled in
        /// BuildTexts and passed to ScanPrefabRules.ScrapStackText.
        /// </summary>
        private readonly int[] _stackValues = new int[PrefabNodeCount];
        private readonly int[] _stackSorted = new int[PrefabNodeCount];
        private readonly ScanSweep _sweep = new ScanSweep(PrefabNodeCount);

        // The visor's rectangle in the prefab frame's coordinates.
        private Vector2 _screenMin;
        private Vector2 _screenMax;
        /// <summary>
        /// Vertical lane offset computed in SetBoxSpace and passed to every ClampBox and
        /// FallbackBox call.
        /// </summary>
        private float _laneY;
        /// <summary>
        /// Frame height divided by 1080, so frame units per reference pixel; it stays 1 until the
        /// first SetBoxSpace call.
        /// </summary>
        private float _pixel = 1f;
        /// <summary>
        /// Monotonic counter stamped into NodeState.Order by StartAppear; reset with the rest of
        /// the prefab state.
        /// </summary>
        private int _appearSequence;
        /// <summary>
        /// These fields cache the last tally inputs, so the total text is rebuilt only when the
        /// revealed value or item count changes.
        /// </summary>
        private bool _totalTally;
        private int _tallyValue;
        private int _tallyItems;
        /// <summary>
        /// A value of -1 is what is sent to SetTotalBar when the sweep reveal is off.
        /// </summary>
        private float _tallyBar = -1f;

        // Pins held at once.
        private const int PinCapacity = 4;
        /// <summary>
        /// Pin margin in reference pixels; PresentPins converts it to frame units and then to
        /// fractions of the visor.
        /// </summary>
        private const float PinEdgeMarginPx = 24f;
        private const int NoThreat = -1;
        private static AccessTools.FieldRef<HUDManager, Terminal> _terminalScript;
        /// <summary>
        /// Set on the first lookup even if the lookup throws, so the reflection is tried at most
        /// once per process.
        /// </summary>
        private static bool _terminalResolved;

        /// <summary>
        /// Per-lane gate, sized to the lane count, that decides when a lane's tag is suppressed or
        /// returns for a pinned node.
        /// </summary>
        private readonly ScanPinTagGate _tagGate = new ScanPinTagGate(PrefabNodeCount);
        private readonly ScanPinHold _pinHold = new ScanPinHold();
        private readonly ScanPins<ScanNodeProperties> _pins = new ScanPins<ScanNodeProperties>();
        /// <summary>
        /// Parallel to the pin slots in _pins. Each entry holds the grabbable item found above the
        /// pinned node, so a pickup releases that pin.
        /// </summary>
        private readonly GrabbableObject[] _pinItems = new GrabbableObject[PinCapacity];
        private readonly PinText[] _pinTexts = NewPinTexts();
        /// <summary>
        /// Per pin slot, true when the pinned node's own card is visible this frame; PresentPins
        /// then hides the floating pin.
        /// </summary>
        private readonly bool[] _pinTagShown = new bool[PinCapacity];
        /// <summary>
        /// Tracks which pin slots the current view has drawn, so HidePin sends an empty pin only
        /// once per slot.
        /// </summary>
        private readonly bool[] _pinDrawn = new bool[PinCapacity];
        /// <summary>
        /// Identity token passed to PinnedScanNodes. The overlay only unpins nodes pinned with this
        /// token and drops slots whose node is now pinned by someone else.
        /// </summary>
        private static readonly object PinOwner = new object();
        private InputActionAsset _pingActions;
        /// <summary>
        /// Cached per action asset; PingScanHeld looks the action up again only when
        /// InputSystem.actions is replaced.
        /// </summary>
        private InputAction _pingAction;

        private IHudScanView _prefabView;
        private RectTransform _prefabFrame;
        /// <summary>
        /// True for exactly one PresentPrefab call after the prefab view changes; it makes every
        /// visible lane appear at once, without the sweep.
        /// </summary>
        private bool _prefabFresh;
        private bool _totalShown;
        private float _totalHideEnds;
        /// <summary>
        /// Reference to the last raw total string, compared by reference to avoid rebuilding the
        /// formatted text every frame.
        /// </summary>
        private string _totalSource;

        /// <summary>
        /// The HUD the wave tint was last retargeted for; Show retargets only when a different HUD
        /// arrives.
        /// </summary>
        private HUDManager _waveHud;
        private HudSurfaceAttachment _waveDrawer;
        private readonly ScanWaveTint _waveTint = new ScanWaveTint();
        private string _totalText = string.Empty;
        /// <summary>
        /// Scratch for the eight projected corners of a node's joined bounds in PlaceBox.
        /// </summary>
        private static readonly Vector3[] ViewportCorners = new Vector3[8];
        /// <summary>
        /// Output buffer for KeepLargest, holding indices into Eligible for the up to eight
        /// renderers kept.
        /// </summary>
        private static readonly int[] _picked = new int[8];

        private readonly HudSurfaceSlot _themeSlot = new HudSurfaceSlot(HudSurface.Scan);
        internal ScanOverlay()
        {
            // Cached so the same delegate instance can be removed from
            // GameplayHudHost.LayoutChanged in ForgetRoot.
            _onLayoutChanged = UpdateScale;
            _onThemePackagesChanged = OnThemePackagesChanged;
            _instance = this;
        }

        /// <summary>
        /// Whether <paramref name="transform"/> lies under the root of a themed overlay.
        /// </summary>
        internal static bool ThemeOwnsTransform(Transform transform)
        {
            // Reads the static instance, so it answers for the newest overlay. It is false while
            // unthemed or without a root.
            var overlay = _instance;
            return overlay != null && overlay._themeSlot.IsThemed
                && overlay._root != null && transform != null && transform.IsChildOf(overlay._root);
        }

        /// <summary>
        /// With a prefab view only sixteen lanes draw; otherwise int.MaxValue reports no cap.
        /// </summary>
        public int DrawnSlotCount => ScanPrefabRules.PrefabViewOf(_themeSlot.Attachment) != null
                                         ? PrefabNodeCount
                                         : int.MaxValue;

        /// <summary>
        /// Returns false, drawing nothing, when the HUD host or its centre alert layer is missing.
        /// Otherwise it ensures a root under that layer, activates it, and binds the theme.
        /// </summary>
        public bool Show(HUDManager hud)
        {
            var host = GameplayHudHost.Ensure(hud);
            if (host == null || host.CenterAlertLayer == null)
                return false;

            // Rebuild as well when the host has moved the layer.
            if (_root == null || _root.parent != host.CenterAlertLayer)
                Build(host);
            // Hide deactivates the root without destroying it, so a later Show reactivates the
            // same hierarchy instead of rebuilding it.
            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);
            // Compared by reference, so the wave targets are resolved once per HUD instance rather
            // than on every Show.
            if (!ReferenceEquals(hud, _waveHud))
            {
                _waveHud = hud;
                _waveTint.Retarget(ScanWaveTargets.Resolve(hud));
                FollowWave();
            }
            // BindTheme runs on every Show; it subscribes to theme package changes only once and
            // then resyncs the slot.
            BindTheme();
            return true;
        }

        /// <summary>
        /// Does nothing before Show has built a root. The prefab view takes precedence over a model
        /// view, and bare labels are the last resort.
        /// </summary>
        public void Present(ScanViewModel model)
        {
            if (_root == null)
                return;
            // Syncing first means a theme swap since the last frame resets lane state before
            // anything is drawn into the new view.
            var prefab = SyncPrefabView();
            if (prefab != null)
            {
                long cost = VisorFrameCost.Begin();
                long allocs = VisorFrameCost.BeginAlloc();
                PresentPrefab(prefab, model);
                // Advance runs after the node data is set, so the view animates this frame's
                // state.
                prefab.Advance(Time.unscaledTime);
                VisorFrameCost.EndAlloc(allocs);
                VisorFrameCost.End(9, cost);
                return;
            }
            var scanView = _themeSlot.Attachment as IScanModelView;
            if (scanView != null)
            {
                // A model view draws everything itself, so any bare labels left from an earlier
                // mode are hidden first.
                HideLabels(); scanView.Present(model); return;
            }

            int slotCount = model.SlotCount;
            // Resizing only on a count change keeps existing SlotViews. Surplus ones are
            // destroyed, and new entries start null and are created lazily.
            if (_views.Length != slotCount)
                ResizeViews(slotCount);
            for (int index = 0; index < slotCount; index++)
                PresentSlot(model.Slot(index), index);

            var total = model.Total;
            // A null total leaves the bare total plate as it was.
            if (total != null)
                PresentTotal(total);
        }

        /// <summary>
        /// Hides but keeps the bare views, so switching back to bare mode reuses them.
        /// </summary>
        private void HideLabels()
        {
            for (int i = 0; i < _views.Length; i++)
                if (_views[i] != null)
                    _views[i].SetShown(false);
            if (_total != null)
                _total.SetShown(false);
        }

        /// <summary>
        /// The theme is released before the labels are hidden, so the prefab state and pins are
        /// dropped together with the attachment.
        /// </summary>
        public void Hide()
        {
            ReleaseTheme();
            HideLabels();
            if (_root != null)
                _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The bestiary is cleared on every wave, even before a root exists.
        /// </summary>
        public void PlayWave()
        {
            ScanBestiary.Clear();
            if (_root == null)
                return;

            // The sweep is armed with game time, while the pin hold below is armed with unscaled
            // time, matching the clocks PresentPrefab later compares them against.
            bool prefab = SyncPrefabView() != null;
            if (prefab && ScanSettings.SweepRevealEnabled)
                _sweep.Arm(Time.time);
            if (prefab)
            {
                // Cards already up replay with the new wave.
                for (int index = 0; index < PrefabNodeCount; index++)
                {
                    var state = _nodes[index];
                    // Only cards that already finished appearing are primed. ReplayTimed is
                    // cleared so ReplayDue computes a fresh moment against this wave's sweep.
                    if (state.Shown && state.Appeared)
                    {
                        state.Replay = true;
                        state.ReplayTimed = false;
                    }
                }
            }
            // Without a prefab view or with pinning off, any pending hold is cancelled so a stale
            // press cannot pin later.
            if (prefab && ScanSettings.PinOnHoldEnabled)
                _pinHold.Arm(Time.unscaledTime);
            else
                _pinHold.Cancel();
            HudSurfaceSlotMotion.PlayCue(_themeSlot, HudMotionCue.ScanWave);
        }

        /// <summary>
        /// Destroys the root GameObject, which also takes its driver with it, and then clears every
        /// reference and the prefab lane state.
        /// </summary>
        public void Destroy()
        {
            ReleaseTheme();
            if (_root != null)
                UnityEngine.Object.Destroy(_root.gameObject);
            ForgetRoot();
        }

        /// <summary>
        /// The driver lives on the root. When Unity destroys it along with the root, only
        /// references are dropped. It returns false for a driver that is not the current one.
        /// </summary>
        internal bool OnDriverDestroyed(ScanOverlayDriver driver)
        {
            if (_driver == null || !ReferenceEquals(driver, _driver))
                return false;

            ForgetRoot();
            return true;
        }

        private void Build(GameplayHudHost host)
        {
            // Tearing down first unsubscribes the layout handler and resets lane state, so a host
            // that moved its layer gets a clean rebuild.
            Destroy();

            var go = new GameObject("SYVADEX_ScanOverlay", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            _root.SetParent(host.CenterAlertLayer, false);
            // First sibling is drawn beneath the layer's other children in a Unity UI hierarchy.
            _root.SetAsFirstSibling();
            // Zero offsets with full anchors stretch the root over the whole centre alert layer.
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.pivot = Centre;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            // The canvas is kept only for its scaleFactor in UpdateScale.
            _canvas = host.SourceCanvas;
            _driver = go.AddComponent<ScanOverlayDriver>();
            GameplayHudHost.LayoutChanged += _onLayoutChanged;
            _layoutSubscribed = true;
            // The scale is computed before _look is bumped, so the first labels pick up both the
            // current scale and a new generation.
            UpdateScale();
            _look++;
        }

        private void ForgetRoot()
        {
            ReleaseTheme();
            if (_layoutSubscribed)
            {
                GameplayHudHost.LayoutChanged -= _onLayoutChanged;
                _layoutSubscribed = false;
            }
            _root = null;
            _driver = null;
            _canvas = null;
            // Only references are cleared here; the GameObjects go with the root when it is
            // destroyed.
            Array.Clear(_views, 0, _views.Length);
            _total = null;
            ResetPrefabState();
        }

        /// <summary>
        /// The scale is screen height over 1080 over the canvas scale factor. For example, 1440 /
        /// 1080 / 1 ≈ 1.333, or 0.667 with factor 2. A zero height or a factor under 0.001 falls
        /// back to 1.
        /// </summary>
        private void UpdateScale()
        {
            float factor = _canvas != null ? _canvas.scaleFactor : 1f;
            float referenceHeight = Screen.height > 0 && factor > 0.001f
                ? Screen.height / ReferenceHeight / factor
                : 1f;
            // Skipping near-equal values avoids bumping _look, and so reapplying every label, on
            // layout events that leave the scale unchanged.
            if (Mathf.Approximately(referenceHeight, _scale))
                return;

            _scale = referenceHeight;
            _look++;
            // The theme slot refreshes only on a real scale change.
            _themeSlot.Refresh();
        }

        private void BindTheme()
        {
            // The flag keeps repeated Show calls from adding the handler more than once.
            if (!_themeSubscribed)
            {
                HudThemePackages.Changed += _onThemePackagesChanged;
                _themeSubscribed = true;
            }

            _themeSlot.Bind(_root);
            // After binding, the slot is resynced and the prefab view re-read, so a theme that
            // changed while unbound takes effect now.
            _themeSlot.SyncIfChanged();
            SyncPrefabView();
        }

        private void ReleaseTheme()
        {
            _themeSlot.Unbind();
            // Syncing after unbinding lets any change of attachment reset lane state and pins at
            // once.
            SyncPrefabView();
            if (_themeSubscribed)
            {
                HudThemePackages.Changed -= _onThemePackagesChanged;
                _themeSubscribed = false;
            }
        }

        private void OnThemePackagesChanged()
        {
            _themeSlot.SyncIfChanged();
            SyncPrefabView();
        }

        private void PlayNodeAppear()
        {
            if (_themeSlot.IsThemed)
                HudSurfaceSlotMotion.PlayCue(_themeSlot, HudMotionCue.CardAppear);
        }

        /// <summary>
        /// Tracks the prefab view of the current attachment; when it changes, the prefab
        /// state starts over and the next picture counts as fresh.
        /// </summary>
        private IHudScanView SyncPrefabView()
        {
            // The wave tint is retargeted whenever the attachment object changes, even if its
            // prefab view stays the same.
            var attachment = _themeSlot.Attachment;
            if (!ReferenceEquals(attachment, _waveDrawer))
                FollowWave();
            var view = ScanPrefabRules.PrefabViewOf(attachment);
            // An unchanged view returns here, so everything below runs only when the view changes,
            // including to or from null.
            if (ReferenceEquals(view, _prefabView))
                return view;

            _prefabView = view;
            // Bare labels are hidden as soon as a prefab takes over the drawing.
            if (view != null)
                HideLabels();
            _prefabFrame = view != null ? PrefabFrame() : null;
            _prefabFresh = true;
            ResetPrefabState();
            _totalShown = false;
            _totalHideEnds = 0f;
            _sweep.Clear();
            // Pins are released through PinnedScanNodes only when no prefab view remains. With a
            // new view, pin slots survive while their drawn flags are cleared.
            if (view == null)
                ReleasePins(null);
            // The new view has drawn no pins yet, so HidePin must not send it empty pins for slots
            // it never saw.
            Array.Clear(_pinDrawn, 0, PinCapacity);
            return view;
        }

        /// <summary>
        /// Clears every lane, the merge, and the appear counter, but not the sweep or pins;
        /// SyncPrefabView handles those separately.
        /// </summary>
        private void ResetPrefabState()
        {
            for (int index = 0; index < PrefabNodeCount; index++)
                _nodes[index].Reset();
            _merge.Clear();
            _appearSequence = 0;
        }

        /// <summary>
        /// Points the wave tint at the current drawer.
        /// </summary>
        private void FollowWave()
        {
            var drawer = _themeSlot.Attachment;
            _waveDrawer = drawer;
            // The ink passed on depends on whether the drawer carries a prefab view.
            _waveTint.Follow(ScanWaveTint.InkFor(drawer, ScanPrefabRules.PrefabViewOf(drawer) != null));
        }

        /// <summary>
        /// The frame the prefab draws in: the last child of the prefab parent, or the parent itself.
        /// </summary>
        private static RectTransform PrefabFrame()
        {
            // Returns null when the host has no prefab parent for the scan surface; PresentPrefab
            // then treats every slot as unmeasured.
            var parent = GameplayHudHost.PrefabParent(HudSurface.Scan);
            if (parent == null)
                return null;
            return (parent.childCount > 0 ? parent.GetChild(parent.childCount - 1) : parent) as RectTransform;
        }

        /// <summary>
        /// Runs two passes over the lanes. The first handles identity, visibility, class, threat,
        /// box placement, appear and replay scheduling, pin tags, pick offers and merge candidates.
        /// After the merge is solved, the second sets union boxes, texts and each node. Pins and
        /// the total follow.
        /// </summary>
        private void PresentPrefab(IHudScanView view, ScanViewModel model)
        {
            // A model with 20 slots is cut to 16 lanes; the view is told the clipped count.
            int count = Math.Min(model.SlotCount, PrefabNodeCount);
            view.SetNodeCount(count);

            var frame = _prefabFrame;
            bool measured = frame != null;
            var centre = measured ? frame.rect.center : Vector2.zero;
            // Screen corners are read only with a frame. The camera is fetched only when corners
            // were read, so a non-null camera implies _screen is current.
            bool screened = measured && ReadScreen(model.Hud, frame, centre);
            Camera camera = screened ? GameplayCamera() : null;
            // Without a frame, box space keeps its last values and no slot counts as shown.
            if (measured)
                SetBoxSpace(view, frame, centre, screened);

            var settings = IngamePlayerSettings.Instance;
            bool flip = settings != null && settings.flipCamera;
            float now = Time.time;
            float realNow = Time.unscaledTime;
            // Read and cleared in one step, so only the first frame after a view change is fresh.
            bool fresh = _prefabFresh;
            _prefabFresh = false;
            bool sweepReveal = ScanSettings.SweepRevealEnabled;
            bool showDistance = ScanSettings.ShowDistanceEnabled;

            // Without the sweep reveal, stop any burst still running.
            if (!sweepReveal && _sweep.Active)
                _sweep.Stop();
            // Advanced with game time, the clock PlayWave armed it with.
            _sweep.Advance(now);

            bool inPlay = camera != null;
            var playerPosition = inPlay ? camera.transform.position : Vector3.zero;

            // Stale lanes count as unscanned.
            for (int i = count; i < PrefabNodeCount; i++)
                _sweep.Cancel(i);
            bool threatEnabled = ScanSettings.ThreatTagsEnabled;
            bool pinOnHold = ScanSettings.PinOnHoldEnabled;
            // Null when threat tags are off; the header code below never consults it then.
            var known = threatEnabled ? ScannedEnemyIds(model.Hud) : null;
            // The hold is ticked with whether pinning is on and whether the ping key is held while
            // armed. Its result gates the pick offers made in the loop.
            bool releasePins = _pinHold.Tick(pinOnHold, pinOnHold && _pinHold.Armed && PingScanHeld(), realNow);
            var heldPick = default(ScanPinPick);
            // Pin tag flags are rebuilt from scratch by the loop below.
            Array.Clear(_pinTagShown, 0, PinCapacity);

            _merge.Begin();
            for (int index = 0; index < count; index++)
            {
                var slot = model.Slot(index);
                var node = slot.Node;
                var state = _nodes[index];

                bool restart = false;
                // Compared by reference, so a different node object in the same slot always counts
                // as a new occupant, even if it is equal by Unity's rules.
                if (!ReferenceEquals(node, state.Node))
                {
                    // Node identity is the reuse boundary: a reused lane must drop the
                    // last card's renderers and any sweep still running under them.
                    state.Node = node;
                    ResolveBounds(state, node);
                    // Records whether a sweep was cancelled, so the hide test below can treat the
                    // lane as restarting.
                    restart = _sweep.Cancel(index);
                    _tagGate.Reset(index);
                    state.Appeared = false;
                    state.Replay = false;
                    // The cast makes this a plain reference test, so a destroyed-but-referenced
                    // node is still cut and forgotten, while Unity's overloaded null check
                    // elsewhere treats it as gone.
                    if ((object)node != null)
                    {
                        view.CutNode(index);
                        _merge.Forget(index);
                        state.ForgetTexts();
                    }
                }

                // Only with pinning on and a live node does this lane look up its pin slot; -1
                // means not pinned.
                int scrapPinned = (pinOnHold && node != null) ? _pins.IndexOf(node) : -1;
                // Detached means this overlay still holds an unreleased, pin-only pin on the node.
                // The tag gate uses it to decide suppression.
                bool detached = scrapPinned >= 0
                               && !_pins.Released(scrapPinned)
                               && PinnedScanNodes.IsPinnedBy(node, PinOwner)
                               && PinnedScanNodes.IsPinOnly(node);
                bool charged = _tagGate.Suppressed(index, detached, now);
                bool slotShown = measured && slot.Visible && !charged;
                // Lets the gate report a lane coming back into view, which restarts its appear
                // below.
                bool returned = _tagGate.TakeReturn(index, slotShown);
                if (slotShown)
                {
                    // A visible lane cancels any pending fade-out.
                    state.HideEnd = 0f;
                }
                else if (ScanPinTagGate.HidesTag(state.Shown, restart,
                                                 (object)node == null, charged, _sweep.Holds(index)))
                {
                    view.HideNode(index);
                    // Starts a 0.1-second fade window. At realNow 10.0, HideEnd becomes 10.1 and
                    // SetNode keeps the node visible until then.
                    state.HideEnd = realNow + NodeHideSeconds;
                    state.Appeared = false;
                    state.Replay = false;
                }

                state.Shown = slotShown;
                // Node types are kept per lane so ScanPrefabRules.CountScrap can count scrap for
                // the tally.
                _nodeTypes[index] = (object)node == null ? NoNodeType : node.nodeType;

                int prefabClass = ScanLabelClasses.ToPrefabClass(slot.Class);
                // Class starts at NoClass (-1), so the first frame always sends a class; after
                // that, only changes reach the view.
                if (prefabClass != state.Class)
                {
                    state.Class = prefabClass;
                    view.SetNodeClass(index, prefabClass);
                }

                bool threat = measured && ScanPrefabRules.IsThreat(threatEnabled, slot.Class);
                int threatCode = threat ? 1 : 0;
                // Threat starts at NoThreat (-1), so the first comparison against 0 or 1 always
                // sends.
                if (threatCode != state.Threat)
                {
                    state.Threat = threatCode;
                    view.SetNodeThreat(index, threat);
                }

                // A distance of -1 means unknown: the lane is hidden, there is no gameplay camera,
                // or the node is gone.
                float distance = slotShown && inPlay && node != null
                    ? Vector3.Distance(playerPosition, node.transform.position)
                    : -1f;

                if (slotShown)
                {
                    string visibleHeader = slot.Header;
                    // Threat headers are rewritten through the bestiary; with a null known list,
                    // IsKnown decides from that alone.
                    if (threat && node != null)
                        visibleHeader = ScanPrefabRules.ThreatHeader(visibleHeader, threatEnabled, true,
                                                                     ScanBestiary.IsKnown(node.creatureScanID, known));
                    state.ShownHeader = visibleHeader;
                    state.Distance = distance;
                    // Boxes are placed only for shown lanes; hidden lanes keep their last box for
                    // the fade.
                    PlaceBox(state, slot, camera, flip, frame, centre);
                }

                // A charged lane ignores its appear signal. On a fresh view, every shown lane
                // appears.
                bool appeared = (!charged && slot.TakeAppeared()) || (fresh && slotShown);
                if (appeared)
                {
                    // Cut the stale show so the lane's fade waits for its own reveal.
                    view.CutNode(index);
                    state.Appeared = false;
                    state.Replay = false;
                    // A fresh view appears at once. Otherwise Schedule may start it now or defer
                    // it to the sweep, whose TakeDue branch starts it later.
                    if (fresh || _sweep.Schedule(index, distance, slot.Class == ScanLabelClass.Scrap,
                                                 slot.Value, now))
                        StartAppear(view, index, state);
                }
                else if (slotShown && _sweep.TakeDue(index, now))
                {
                    StartAppear(view, index, state);
                }
                else if (returned && !_sweep.Holds(index))
                {
                    StartAppear(view, index, state);
                }
                else if (slotShown && state.Replay && ReplayDue(state, distance, sweepReveal, now))
                {
                    state.Replay = false;
                    view.PlayNodeAppear(index);
                }

                // The pin tag is marked shown only when the lane is visible and not held back by
                // the sweep. PresentPins then hides the floating pin in favour of the card.
                int pinned = (slotShown && !_sweep.Holds(index)) ? scrapPinned : -1;
                if (pinned >= 0)
                    _pinTagShown[pinned] = true;
                if (releasePins)
                {
                    // Liftability ignores the tag gate and uses only measurement and the slot's
                    // own visibility, so a suppressed card can still be picked.
                    bool liftable = measured && slot.Visible;
                    var grab = liftable && node != null
                        ? node.GetComponentInParent<GrabbableObject>() : null;
                    heldPick.Offer(index, liftable, slot.Class, slot.Value,
                                   grab != null && grab.isHeld);
                }

                // Only lanes that are shown and have finished appearing join the merge, so cards
                // still waiting for the sweep never absorb others.
                state.Candidate = slotShown && state.Appeared;
                if (state.Candidate)
                    _merge.Add(index, state.Min, state.Max, (int)slot.Class, slot.Header, state.Order);
            }

            // Solving after all Adds lets the merge see every candidate of the frame before the
            // second pass reads it.
            _merge.Solve();

            int stackShown = 0;
            for (int index = 0; index < count; index++)
            {
                var state = _nodes[index];
                var slot = model.Slot(index);
                bool absorbed = _merge.Absorbed(index);
                // An absorbed lane is drawn by the lane that absorbed it and sends its node
                // flagged as absorbed.
                bool shown = state.Shown && !absorbed;

                if (shown)
                {
                    // Non-candidates, and shown lanes that have not appeared yet, count as a stack
                    // of one.
                    int members = state.Candidate ? _merge.MemberCount(index) : 1;
                    if (members > 1)
                    {
                        // A stack replaces the lane's own box with the clamped union of its
                        // members.
                        ScanPrefabRules.ClampBox(_merge.UnionMin(index), _merge.UnionMax(index),
                                                  _pixel, _screenMin, _screenMax, _laneY,
                                                  out var unionCentre, out var unionSize);
                        state.Centre = unionCentre;
                        state.Size = unionSize;
                    }
                    BuildTexts(model, state, index, slot, members, showDistance);
                    // Lanes still held by the sweep are excluded from the frame cost count.
                    if (!_sweep.Holds(index))
                        stackShown++;
                }

                view.SetNode(index, new HudScanNode(state.Centre, state.Size, state.Header,
                                                     state.HeaderTail, state.Sub,
                                                     state.AccentStart, state.AccentEnd,
                                                     state.Barcode,
                                                     state.Shown || (measured && realNow < state.HideEnd),
                                                     absorbed, state.Distance));
            }
            if (stackShown > 0)
                VisorFrameCost.ScanShown(stackShown);
            // A value of 1 is sent when threat tags are off.
            view.SetThreatPulse(threatEnabled ? ScanPrefabRules.ThreatPulse(realNow) : 1f);

            // The pin is taken after every lane has made its offer, so the best candidate of the
            // whole frame wins.
            if (heldPick.Best >= 0)
                PinPicked(heldPick.Best, model.Slot(heldPick.Best).Node, realNow);
            view.SetSweep(_sweep.Progress(now));

            PresentPins(view, pinOnHold, frame, camera, flip, showDistance, realNow);

            var totalState = model.Total;
            // Without a total in the model, the total and its bar are left as last sent.
            if (totalState == null)
                return;

            bool totalShown = totalState.Visible;
            if (totalShown)
                _totalHideEnds = 0f;
            else if (_totalShown)
            {
                view.PlayHide();
                _totalHideEnds = realNow + TotalHideSeconds;
            }
            _totalShown = totalShown;

            if (sweepReveal)
            {
                if (totalShown)
                {
                    var hud = model.Hud;
                    // The revealed value comes from the sweep, given the HUD's scanned total (0
                    // without a HUD), so the tally can count up as the sweep reaches items.
                    int revealed = _sweep.TallyValue(hud != null ? hud.totalScrapScanned : 0);
                    int items = _sweep.TallyItems(ScanPrefabRules.CountScrap(_nodeTypes, count));
                    // The text is rebuilt only when switching into tally mode or when either
                    // number changes.
                    if (!_totalTally || revealed != _tallyValue || items != _tallyItems)
                    {
                        _totalTally = true;
                        _tallyValue = revealed;
                        _tallyItems = items;
                        _totalText = ScanPrefabRules.TallyText(revealed, items);
                    }
                    var quota = TimeOfDay.Instance;
                    // The bar is 0 when no TimeOfDay instance exists.
                    _tallyBar = quota != null
                        ? ScanPrefabRules.QuotaFraction(revealed, quota.profitQuota, quota.quotaFulfilled)
                        : 0f;
                }
                view.SetTotalBar(_tallyBar);
            }
            else
            {
                // The string is compared by reference, so the formatter runs only for a new source
                // string or when leaving tally mode.
                if (_totalTally || !ReferenceEquals(totalState.Text, _totalSource))
                {
                    _totalTally = false;
                    _totalSource = totalState.Text;
                    _totalText = ScanPrefabRules.TotalText(totalState.Text);
                }
                _tallyBar = -1f;
                view.SetTotalBar(-1f);
            }
            // The total stays visible through its fade window after it hides.
            view.SetTotal(_totalText, totalShown || realNow < _totalHideEnds);

            // PlayShow runs whenever the total reports a new appearance, whether or not tally mode
            // is on.
            if (totalState.TakeAppeared())
                view.PlayShow();
        }

        /// <summary>
        /// The prefab's own frame rect. The screen rectangle lives in that frame's
        /// coordinates, recentred on <paramref name="centre"/>.
        /// </summary>
        private void SetBoxSpace(IHudScanView view, RectTransform frame, Vector2 centre, bool screened)
        {
            var rect = frame.rect;
            // For example, a 540-unit-tall frame gives _pixel 0.5.
            _pixel = rect.height / ReferenceHeight;

            // Measured on the visor's own corners when they could be read.
            var min = rect.min - centre;
            var max = rect.max - centre;
            // Taking the min and max over all four corners gives an axis-aligned box even when the
            // visor is rotated in the frame.
            if (screened)
            {
                min = max = _screen[0];
                for (int i = 1; i < _screen.Length; i++)
                {
                    min = Vector2.Min(min, _screen[i]);
                    max = Vector2.Max(max, _screen[i]);
                }
            }
            _screenMin = min;
            _screenMax = max;
            // A fixed offset above the frame's bottom edge, in frame units, used as the lane
            // height for clamping.
            _laneY = rect.yMin - centre.y + 89.0625f;
            view.SetScreen(min, max);
        }

        /// <summary>
        /// Marks the lane appeared, stamps its appear order for the merge, and clears any pending
        /// replay, since a full appear supersedes it.
        /// </summary>
        private void StartAppear(IHudScanView view, int index, NodeState state)
        {
            state.Appeared = true;
            state.Order = _appearSequence++;
            state.Replay = false;
            view.PlayNodeAppear(index);
        }

        /// <summary>
        /// Without the sweep reveal a primed replay plays at once. With it, the replay waits
        /// for the moment the running sweep reaches the node's distance; with no sweep
        /// running, it plays once the sweep is no longer armed.
        /// </summary>
        private bool ReplayDue(NodeState state, float distance, bool sweepReveal, float now)
        {
            // The replay moment is computed once per wave and kept in ReplayDue. For example, with
            // now 5.0, Progress 0.5 and a SweepDelay of 0.2, the due time is 5.0 − 0.3 + 0.2 =
            // 4.9, so it plays this frame.
            if (!sweepReveal)
                return true;
            if (!state.ReplayTimed)
            {
                // With no sweep running, an armed sweep keeps the replay waiting; an unarmed one
                // lets it play.
                if (!_sweep.IsRunning(now))
                    return !_sweep.Armed;
                state.ReplayDue = now - _sweep.Progress(now) * 0.6f
                                  + ScanPrefabRules.SweepDelay(distance);
                state.ReplayTimed = true;
            }
            return now >= state.ReplayDue;
        }

        /// <summary>
        /// Builds the header, second line and barcode for a lane or a merged stack. It returns
        /// without work when every input in the change key matches the last build.
        /// </summary>
        private void BuildTexts(ScanViewModel model, NodeState state, int index, ScanSlot slot,
                                int members, bool showDistance)
        {
            // The nearest member's distance stands for the stack.
            float representative = -1f;
            // For example, member distances 12.4, -1 and 7.8 give a representative of 7.8 and 8
            // meters; unknown distances are skipped.
            for (int m = 0; m < members; m++)
            {
                // For a candidate, member m is looked up in the merge; otherwise the single member
                // is the lane itself.
                int si = state.Candidate ? _merge.Member(index, m) : index;
                float d = _nodes[si].Distance;
                if (d >= 0f && (representative < 0f || d < representative))
                    representative = d;
                _stackValues[m] = model.Slot(si).Value;
            }
            // The lane's distance is overwritten with the stack's nearest, so SetNode reports that
            // value.
            state.Distance = representative;
            int meters = representative >= 0f ? Mathf.RoundToInt(representative) : -1;
            // The merge version is part of the key, so a change in stack membership rebuilds the
            // texts even when the values match.
            int version = state.Candidate ? _merge.Version(index) : -1;
            bool same = state.TextBuilt && version == state.KeyVersion
                        && ValuesUnchanged(state, members)
                        && meters == state.KeyMeters && showDistance == state.KeyDistance
                        && slot.Class == state.KeyClass
                        && string.Equals(state.ShownHeader, state.KeyHeader, StringComparison.Ordinal)
                        && string.Equals(slot.Header, state.KeyVanilla, StringComparison.Ordinal)
                        && string.Equals(slot.Subtext, state.KeySub, StringComparison.Ordinal);
            if (same)
                return;

            state.TextBuilt = true;
            state.KeyVersion = version;
            // Only the first members entries of KeyValues are meaningful; ValuesUnchanged compares
            // just that many.
            Array.Copy(_stackValues, state.KeyValues, members);
            state.KeyMemberCount = members;
            state.KeyMeters = meters;
            state.KeyDistance = showDistance;
            state.KeyClass = slot.Class;
            state.KeyHeader = state.ShownHeader;
            state.KeyVanilla = slot.Header;
            state.KeySub = slot.Subtext;

            state.Header = ScanPrefabRules.HeaderText(state.ShownHeader, members, out state.HeaderTail);
            // Multi-member scrap stacks get a stack line built from all member values; everything
            // else gets the single-slot second line.
            state.Sub = slot.Class == ScanLabelClass.Scrap && members > 1
                ? ScanPrefabRules.ScrapStackText(_stackValues, members, _stackSorted, meters,
                                                 showDistance, out state.AccentStart, out state.AccentEnd)
                : ScanPrefabRules.SecondLine(slot.Class, slot.Value, slot.Subtext, meters,
                                             showDistance, out state.AccentStart, out state.AccentEnd);
            // Only scrap gets a barcode, derived from the slot's header; -1 means none.
            state.Barcode = slot.Class == ScanLabelClass.Scrap
                ? HudBarcode.IndexFor(slot.Header) : -1;
        }

        /// <summary>True when this frame's member values equal the keyed ones.</summary>
        private bool ValuesUnchanged(NodeState state, int members)
        {
            // A different member count means changed values, without comparing entries.
            if (members != state.KeyMemberCount)
                return false;
            for (int m = 0; m < members; m++)
                if (_stackValues[m] != state.KeyValues[m])
                    return false;
            return true;
        }

        /// <summary>
        /// Pins the picked node and drops our slots whose pin has passed to another owner.
        /// </summary>
        private void PinPicked(int index, ScanNodeProperties node, float now)
        {
            // Nothing is recorded when PinnedScanNodes refuses the pin.
            if (!PinnedScanNodes.Pin(node, 20f, PinOwner))
                return;

            // Slots whose node is now pinned by another owner are dropped before adding, so they
            // do not occupy capacity.
            for (int s = 0; s < PinCapacity; s++)
                if (_pins.Active(s) && !_pins.Released(s)
                    && !PinnedScanNodes.IsPinnedBy(_pins.Node(s), PinOwner))
                    ForgetPin(s);

            // The returned slot indexes the parallel item, text and tag arrays.
            int slot = _pins.Add(node, now);
            _pinItems[slot] = node.GetComponentInParent<GrabbableObject>();
            // The text is forgotten so the new pin's strings are built on first draw.
            _pinTexts[slot].Forget();
            // The tag flag is set now, so a node whose card is already visible does not flash a
            // floating pin this frame.
            _pinTagShown[slot] = _nodes[index].Shown && !_sweep.Holds(index);
        }

        /// <summary>
        /// Draws the pins, clamped to the visor's edge and pointing outward when their
        /// node is off screen.
        /// </summary>
        private void PresentPins(IHudScanView view, bool pinOnHold, RectTransform frame,
                                 Camera camera, bool flip, bool showDistance, float now)
        {
            // Turning pinning off releases every pin, including through PinnedScanNodes.
            if (!pinOnHold)
            {
                ReleasePins(view);
                return;
            }
            // Without a camera these stay zero; every active pin is then hidden below, so they are
            // never used.
            float edgeMargin = 0f;
            float edgeAcross = 0f;
            var midpoint = Vector2.zero;
            var cameraPosition = Vector3.zero;
            if (camera != null)
            {
                // For example, a frame 540 units tall gives a margin of 24 × 540 / 1080 = 12
                // units.
                float margin = PinEdgeMarginPx * frame.rect.height / ReferenceHeight;
                // Per axis, as a fraction of the visor's height and width.
                float rise = (_screen[3] - _screen[0]).magnitude;
                float across = (_screen[1] - _screen[0]).magnitude;
                // Zero-length edges give a zero margin instead of dividing by zero.
                edgeMargin = rise > 0f ? margin / rise : 0f;
                edgeAcross = across > 0f ? margin / across : 0f;
                midpoint = ScanPrefabRules.MapViewport(0.5f, 0.5f, _screen, flip);
                cameraPosition = camera.transform.position;
            }

            for (int slot = 0; slot < PinCapacity; slot++)
            {
                if (!_pins.Active(slot))
                {
                    HidePin(view, slot);
                    continue;
                }

                var node = _pins.Node(slot);
                bool gone = node == null;

                // Once the item is picked up or gone, the pin is released.
                if (!_pins.Released(slot))
                {
                    var item = _pinItems[slot];
                    if (gone || (item != null && item.isHeld))
                    {
                        if (!gone && PinnedScanNodes.IsPinnedBy(node, PinOwner))
                            PinnedScanNodes.Unpin(node);
                        _pins.Release(slot, now);
                    }
                    else if (!PinnedScanNodes.IsPinnedBy(node, PinOwner))
                    {
                        ForgetPin(slot);
                        HidePin(view, slot);
                        continue;
                    }
                }

                // Live decides from the slot's own timing whether the pin should still draw; a
                // dead slot is unpinned if still ours and then freed.
                bool dead = !_pins.Live(slot, now);
                if (dead)
                {
                    if (!gone && PinnedScanNodes.IsPinnedBy(node, PinOwner))
                        PinnedScanNodes.Unpin(node);
                    ForgetPin(slot);
                    HidePin(view, slot);
                    continue;
                }

                // A pin is hidden while its node's card is visible, unless the pin is already
                // released and fading.
                if (gone || camera == null || (_pinTagShown[slot] && !_pins.Released(slot)))
                {
                    HidePin(view, slot);
                    continue;
                }

                var position = node.transform.position;
                var placement = ScanPrefabRules.PinPlacement(camera.WorldToViewportPoint(position),
                                                             edgeMargin, edgeAcross, out var point, out _);
                var pinPoint = ScanPrefabRules.MapViewport(point.x, point.y, _screen, flip);
                // The angle is 0 when the pin is placed on screen; otherwise it is the direction
                // from the visor's midpoint to the pin, in degrees.
                float angle = placement ? 0f
                    : Mathf.Atan2(pinPoint.y - midpoint.y, pinPoint.x - midpoint.x) * Mathf.Rad2Deg;
                // Distance is measured from the camera, and -1 suppresses it in the pin text.
                int meters = showDistance ? Mathf.RoundToInt(Vector3.Distance(cameraPosition, position))
                                          : -1;
                ReadPin(slot, node, meters, out var pin, pinPoint, _pins.Alpha(slot, now), !placement, angle);
                view.SetPin(slot, pin);
                _pinDrawn[slot] = true;
            }
        }

        /// <summary>
        /// Rebuilds a pin's strings only when its header, value or distance changes.
        /// </summary>
        private void ReadPin(int slot, ScanNodeProperties node, int meters, out HudScanPin pin,
                             Vector2 point, float alpha, bool edge, float angle)
        {
            string header = node.headerText;
            // A label override's header replaces the node's own header when one is registered.
            if (ScanNodeLabelOverrides.TryGet(node, out var label) && label.Header != null)
                header = label.Header;
            var built = _pinTexts[slot];
            int value = node.scrapValue;
            // The strings are rebuilt only when the header, scrap value or meters change, or after
            // Forget.
            if (!built.Built || meters != built.Meters || value != built.Value
                || !string.Equals(header, built.Source, StringComparison.Ordinal))
            {
                built.Built = true;
                built.Source = header;
                built.Value = value;
                built.Meters = meters;
                built.Name = ScanPrefabRules.HeaderText(header, 1, out _);
                built.Sub = ScanPrefabRules.PinText(value, meters, meters >= 0,
                                                    out built.AccentStart, out built.AccentEnd);
                built.Barcode = HudBarcode.IndexFor(header);
            }
            pin = new HudScanPin(point, built.Name, built.Sub, built.AccentStart, built.AccentEnd,
                                 built.Barcode, alpha, edge, angle);
        }

        /// <summary>
        /// Safe to call with a null view; pins are then freed without any drawing call.
        /// </summary>
        private void ReleasePins(IHudScanView view)
        {
            // Cancelling the hold first stops a pending press from pinning right after release.
            _pinHold.Cancel();
            for (int slot = 0; slot < PinCapacity; slot++)
            {
                if (_pins.Active(slot))
                {
                    var node = _pins.Node(slot);
                    if (PinnedScanNodes.IsPinnedBy(node, PinOwner))
                        PinnedScanNodes.Unpin(node);
                    ForgetPin(slot);
                }
                HidePin(view, slot);
            }
        }

        private void ForgetPin(int slot)
        {
            _pins.Remove(slot);
            _pinItems[slot] = null;
            _pinTexts[slot].Forget();
        }

        /// <summary>
        /// Only slots this view has drawn get an empty pin; the null-conditional covers calls made
        /// while no view exists.
        /// </summary>
        private void HidePin(IHudScanView view, int slot)
        {
            if (!_pinDrawn[slot])
                return;
            _pinDrawn[slot] = false;
            view?.SetPin(slot, default);
        }

        /// <summary>
        /// Tolerant to the action not existing: an unset or unregistered binding leaves the
        /// scan as it was.
        /// </summary>
        private bool PingScanHeld()
        {
            // With no action asset, the cache is cleared and the key counts as not held.
            var asset = InputSystem.actions;
            if (asset == null)
            {
                _pingActions = null;
                _pingAction = null;
                return false;
            }
            if (!ReferenceEquals(asset, _pingActions))
            {
                _pingActions = asset;
                _pingAction = asset.FindAction("PingScan");
            }
            return _pingAction != null && _pingAction.IsPressed();
        }

        /// <summary>
        /// Ids of the creatures a scanner has identified, or null when the HUD has no terminal
        /// reference. Trouble with this field must never take the overlay down.
        /// </summary>
        private static List<int> ScannedEnemyIds(HUDManager hud)
        {
            // Resolution happens once; on failure the field ref stays null and every call returns
            // null.
            if (!_terminalResolved)
            {
                _terminalResolved = true;
                try
                {
                    _terminalScript = AccessTools.FieldRefAccess<HUDManager, Terminal>("terminalScript");
                }
                catch (Exception exc)
                {
                    UiPlugin.Log?.LogWarning("[SYVADEX] HUDManager.terminalScript not found; "
                                             + "Hairline threat tags name every creature: " + exc.Message);
                }
            }
            // A HUD without a terminal, or a failed lookup, yields null, which the threat header
            // code receives as its known list.
            var terminal = hud != null && _terminalScript != null ? _terminalScript(hud) : null;
            return terminal != null ? terminal.scannedEnemyIDs : null;
        }

        /// <summary>
        /// Reads the visor's screen corners into the frame's local coordinates, recentred on
        /// <paramref name="centre"/>.
        /// </summary>
        private bool ReadScreen(HUDManager hud, RectTransform frame, Vector2 centre)
        {
            // Without a HUD or its screen rect, nothing is read and the caller treats the frame as
            // unscreened.
            var rect = hud != null ? hud.playerScreenRectTransform : null;
            if (rect == null)
                return false;

            rect.GetWorldCorners(ScreenCorners);
            for (int i = 0; i < ScreenCorners.Length; i++)
                _screen[i] = ToFrame(frame, centre, ScreenCorners[i]);
            return true;
        }

        /// <summary>
        /// Converts a world point into the frame's local space, then subtracts the frame rect's
        /// centre so the coordinates match the view's recentred space.
        /// </summary>
        private static Vector2 ToFrame(RectTransform frame, Vector2 centre, Vector3 world)
        {
            var local = frame.InverseTransformPoint(world);
            return new Vector2(local.x - centre.x, local.y - centre.y);
        }

        /// <summary>The local player's gameplay camera, or null.</summary>
        internal static Camera GameplayCamera()
        {
            // Null outside gameplay, when there is no network manager or local player.
            var manager = GameNetworkManager.Instance;
            var player = manager != null ? manager.localPlayerController : null;
            return player != null ? player.gameplayCamera : null;
        }

        /// <summary>
        /// Collects the renderers that outline the node's object: a grabbable item's, a
        /// creature's, or those under the node's parent.
        /// </summary>
        private static void ResolveBounds(NodeState state, ScanNodeProperties node)
        {
            // The renderers are cleared first, so a null node, or one with nothing eligible,
            // leaves the lane with zero renderers.
            state.RendererCount = 0;
            Array.Clear(state.Renderers, 0, state.Renderers.Length);
            if (node == null)
                return;

            // The source is chosen in priority order: a grabbable item's child renderers, then a
            // creature's listed meshes, then everything under the node's parent.
            Found.Clear();
            var item = node.GetComponentInParent<GrabbableObject>();
            var creature = item == null ? node.GetComponentInParent<EnemyAI>() : null;
            if (item != null)
                item.GetComponentsInChildren(false, Found);
            else if (creature != null)
            {
                if (creature.skinnedMeshRenderers != null)
                    Found.AddRange(creature.skinnedMeshRenderers);
                if (creature.meshRenderers != null)
                    Found.AddRange(creature.meshRenderers);
            }
            else if (node.transform.parent != null)
                node.transform.parent.GetComponentsInChildren(false, Found);

            Eligible.Clear();
            for (int i = 0; i < Found.Count; i++)
                if (IsBoundsRenderer(Found[i]))
                    Eligible.Add(Found[i]);

            // At most eight are kept, matching NodeState.Renderers.
            int total = Eligible.Count;
            int stored = Math.Min(total, 8);
            // With more than eight, keep the largest by volume.
            if (total <= 8)
            {
                // With eight or fewer, renderers are kept in discovery order.
                for (int i = 0; i < total; i++)
                    state.Renderers[i] = Eligible[i];
            }
            else
            {
                // The volume buffer only grows and is shared by all calls.
                if (_volumes.Length < total)
                    Array.Resize(ref _volumes, total);
                for (int i = 0; i < total; i++)
                {
                    var size = Eligible[i].bounds.size;
                    _volumes[i] = size.x * size.y * size.z;
                }
                // For example, with 11 eligible renderers, volumes are computed for all 11 and
                // KeepLargest writes up to eight indices into _picked.
                stored = ScanPrefabRules.KeepLargest(_volumes, total, 8, _picked);
                for (int i = 0; i < stored; i++)
                    state.Renderers[i] = Eligible[_picked[i]];
            }
            state.RendererCount = stored;
            // The static lists are emptied again, so they hold no renderer references between
            // calls.
            Found.Clear();
            Eligible.Clear();

            if (VisorPostFxHost.PilotLines)
                UiPlugin.Log?.LogInfo("[SYVADEX] Scan bounds: '" + node.name + "' (" + node.headerText + ") "
                                      + total + " eligible renderers, " + stored + " kept.");
        }

        /// <summary>
        /// Whether a renderer can stand in for the object's outline.
        /// </summary>
        private static bool IsBoundsRenderer(Renderer renderer)
        {
            if (renderer == null)
                return false;

            bool hasMesh = false;
            bool meshed = false;
            // Skinned and plain mesh renderers count as having a mesh; a plain mesh renderer needs
            // a MeshFilter with a shared mesh to count as meshed.
            if (renderer is SkinnedMeshRenderer skinned)
            {
                hasMesh = true;
                meshed = skinned.sharedMesh != null;
            }
            else if (renderer is MeshRenderer)
            {
                hasMesh = true;
                var filter = renderer.GetComponent<MeshFilter>();
                meshed = filter != null && filter.sharedMesh != null;
            }

            // The layer index is looked up on first use and then cached for all later calls.
            if (_radarLayer == UnresolvedLayer)
                _radarLayer = LayerMask.NameToLayer("MapRadar");

            var go = renderer.gameObject;
            // The verdict is left to ScanPrefabRules.IsBoundsRenderer, which also receives whether
            // the renderer sits on the radar layer or under a Canvas.
            return ScanPrefabRules.IsBoundsRenderer(hasMesh, meshed, renderer.enabled,
                                                    go.activeInHierarchy, go.layer == _radarLayer,
                                                    renderer.GetComponentInParent<Canvas>() != null);
        }

        private static int _radarLayer = UnresolvedLayer;
        /// <summary>
        /// Static scratch lists shared by every ResolveBounds call, so resolving allocates nothing
        /// beyond growth.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>(32);
        private static readonly List<Renderer> Eligible = new List<Renderer>(32);
        private static readonly Vector3[] JoinMins = new Vector3[8];
        private static readonly Vector3[] JoinMaxs = new Vector3[8];
        private static float[] _volumes = new float[32];

        /// <summary>
        /// Renderers destroyed, disabled or deactivated since they were resolved are skipped each
        /// frame; JoinBounds decides the result when none remain.
        /// </summary>
        private static bool JoinWorldBounds(NodeState state, out Vector3 min, out Vector3 max)
        {
            int count = 0;
            for (int i = 0; i < state.RendererCount; i++)
            {
                var renderer = state.Renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                var bounds = renderer.bounds;
                JoinMins[count] = bounds.min;
                JoinMaxs[count] = bounds.max;
                count++;
            }
            return ScanPrefabRules.JoinBounds(JoinMins, JoinMaxs, count, out min, out max);
        }

        /// <summary>
        /// Centre and size in the frame's coordinates: the projected corners of the joined
        /// renderer bounds when there are any, else a box around the node's position,
        /// clamped to the visor.
        /// </summary>
        private void PlaceBox(NodeState state, ScanSlot slot, Camera camera, bool flip,
                              RectTransform frame, Vector2 frameCentre)
        {
            if (camera != null && JoinWorldBounds(state, out var wmin, out var wmax))
            {
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose min or max on x, y and z, so i = 0..7 enumerates
                    // all eight corners; i = 5 is (max.x, min.y, max.z).
                    var corner = new Vector3((i & 1) == 0 ? wmin.x : wmax.x,
                                             (i & 2) == 0 ? wmin.y : wmax.y,
                                             (i & 4) == 0 ? wmin.z : wmax.z);
                    ViewportCorners[i] = camera.WorldToViewportPoint(corner);
                }
                Vector2 boxCentre, size;
                // When the projected corners give no usable box, the node's position is used for a
                // fallback box.
                if (ScanPrefabRules.ScreenBox(ViewportCorners, 8, _screen, flip, out var min, out var max))
                    ScanPrefabRules.ClampBox(min, max, _pixel, _screenMin, _screenMax, _laneY,
                                              out boxCentre, out size);
                else
                    ScanPrefabRules.FallbackBox(ToFrame(frame, frameCentre, slot.Position),
                                                _pixel, _screenMin, _screenMax, _laneY, out boxCentre, out size);
                state.Centre = boxCentre;
                state.Size = size;
            }
            else
            {
                // Without a camera or bounds, a zero-size box at the node's position is clamped to
                // the visor.
                var point = ToFrame(frame, frameCentre, slot.Position);
                ScanPrefabRules.ClampBox(point, point, _pixel, _screenMin, _screenMax, _laneY,
                                          out state.Centre, out state.Size);
            }
            // Min and Max are derived from the final centre and size and are what the merge
            // compares.
            state.Min = state.Centre - state.Size * 0.5f;
            state.Max = state.Centre + state.Size * 0.5f;
        }

        private void ResizeViews(int count)
        {
            // Only views beyond the new count are destroyed; the kept ones stay intact.
            for (int index = count; index < _views.Length; index++)
                if (_views[index] != null && _views[index].Root != null)
                    UnityEngine.Object.Destroy(_views[index].Root.gameObject);
            Array.Resize(ref _views, count);
        }

        private void PresentSlot(ScanSlot slot, int index)
        {
            var view = _views[index];
            if (!slot.Visible)
            {
                if (view != null)
                    view.SetShown(false);
                // Drain so a later reveal plays its reveal rather than appearing stale.
                slot.Consume(ScanChanges.Visibility);
                return;
            }

            var changes = slot.Changes;
            if (view == null)
            {
                view = new SlotView(_root, index, slot.StockHeader, slot.StockSubtext);
                _views[index] = view;
                // A new view has no text or position yet, so every change is applied.
                changes = ScanChanges.All;
            }
            if (view.Look != _look)
                view.ApplyBare(_scale, _look);

            if ((changes & ScanChanges.Text) != 0)
                view.SetText(slot.Header, slot.Subtext);
            // The slot gives a world position, so it is set on Root.position rather than as an
            // anchored offset.
            if ((changes & ScanChanges.Position) != 0)
                view.Root.position = slot.Position;
            view.SetShown(true);

            bool appeared = slot.TakeAppeared();
            // All changes are consumed after applying, so the next frame applies only new ones.
            slot.Consume(ScanChanges.All);
            if (appeared)
                PlayNodeAppear();
        }

        private void PresentTotal(ScanTotal total)
        {
            if (!total.Visible)
            {
                if (_total != null)
                    _total.SetShown(false);
                total.Consume(ScanChanges.Visibility);
                return;
            }

            var changes = total.Changes;
            if (_total == null)
            {
                _total = new LabelPlate(_root, "Scan total", total.Source, Centre, TextAlignmentOptions.Center);
                changes = ScanChanges.All;
            }

            // ApplyBare writes the plate's anchoredPosition, so a restyle forces the world anchor
            // to be reapplied below.
            bool restyled = _total.Look != _look;
            if (restyled)
                _total.ApplyBare(new Vector2(0f, 0f), new Vector2(TotalWidth, TotalHeight),
                                 HeaderFontSize, _scale, _look);
            if ((changes & ScanChanges.Text) != 0)
                _total.Text.text = total.Text ?? string.Empty;
            if (restyled || (changes & ScanChanges.Position) != 0)
                _total.Root.position = total.Anchor;
            _total.SetShown(true);

            bool appeared = total.TakeAppeared();
            total.Consume(ScanChanges.All);
            // Appearance of the total plays the surface cue; slot labels play the card cue through
            // PlayNodeAppear.
            if (appeared)
                HudSurfaceSlotMotion.PlayCue(_themeSlot, HudMotionCue.SurfaceAppear);
        }

        private static RectTransform CreateRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Every lane gets a NodeState up front, so the lane loops never meet a null entry.
        /// </summary>
        private static NodeState[] NewNodes()
        {
            var nodes = new NodeState[PrefabNodeCount];
            for (int i = 0; i < nodes.Length; i++)
                nodes[i] = new NodeState();
            return nodes;
        }

        /// <summary>
        /// Per-lane state kept across frames: node identity and renderers, values last sent to the
        /// view, box, appear and replay timing, and the text cache with its key.
        /// </summary>
        private sealed class NodeState
        {
            internal ScanNodeProperties Node;
            internal readonly Renderer[] Renderers = new Renderer[8];
            internal int RendererCount;
            /// <summary>
            /// Sentinel values force the first class and threat comparisons to send to the view.
            /// </summary>
            internal int Class = NoClass;
            internal int Threat = NoThreat;
            internal bool Shown;
            internal float HideEnd;

            // Box rectangles are in the frame's coordinates.
            internal bool Appeared;
            internal int Order;
            internal bool Candidate;
            internal bool Replay;
            internal bool ReplayTimed;
            internal float ReplayDue;
            internal Vector2 Min;
            internal Vector2 Max;
            internal Vector2 Centre;
            internal Vector2 Size;
            internal float Distance = -1f;
            /// <summary>
            /// The header after threat rewriting; BuildTexts keys on it and on the slot's own
            /// header separately.
            /// </summary>
            internal string ShownHeader;

            // Inline text set and its change key.
            internal bool TextBuilt;
            /// <summary>
            /// Each Key field mirrors an input of the last build; BuildTexts rebuilds when any of
            /// them differs.
            /// </summary>
            internal int KeyVersion;
            internal int KeyMemberCount;
            internal readonly int[] KeyValues = new int[PrefabNodeCount];
            internal int KeyMeters;
            internal bool KeyDistance;
            internal ScanLabelClass KeyClass;
            internal string KeyHeader;
            internal string KeyVanilla;
            internal string KeySub;
            internal string Header = string.Empty;
            internal int HeaderTail;
            internal string Sub = string.Empty;
            internal int AccentStart;
            internal int AccentEnd;
            internal int Barcode;

            internal NodeState()
            {
                Reset();
            }

            /// <summary>
            /// Returns the lane to its just-constructed state, dropping node, renderers, sent
            /// values and text cache.
            /// </summary>
            internal void Reset()
            {
                Node = null;
                Array.Clear(Renderers, 0, Renderers.Length);
                RendererCount = 0;
                Class = NoClass;
                Threat = NoThreat;
                Shown = false;
                HideEnd = 0f;
                Appeared = false;
                Order = 0;
                Candidate = false;
                Replay = false;
                ReplayTimed = false;
                ReplayDue = 0f;
                Min = Max = Centre = Size = Vector2.zero;
                Distance = -1f;
                ShownHeader = null;
                KeyHeader = KeyVanilla = KeySub = null;
                ForgetTexts();
            }

            /// <summary>
            /// Clearing TextBuilt forces the next BuildTexts to rebuild, whatever the keys hold.
            /// </summary>
            internal void ForgetTexts()
            {
                TextBuilt = false;
                KeyMemberCount = 0;
                Header = Sub = string.Empty;
                HeaderTail = 0;
                AccentStart = AccentEnd = 0;
                Barcode = -1;
            }
        }

        /// <summary>
        /// A pin's strings and the inputs they were built from.
        /// </summary>
        private sealed class PinText
        {
            /// <summary>
            /// Built and Source are reset by Forget; ReadPin rebuilds when Built is false or an
            /// input differs.
            /// </summary>
            internal bool Built;
            internal string Source;
            internal int Value;
            internal int Meters;
            internal string Name;
            internal string Sub;
            internal int AccentStart;
            internal int AccentEnd;
            internal int Barcode;

            /// <summary>
            /// Only the flag and source are cleared; the other fields are overwritten on the next
            /// build.
            /// </summary>
            internal void Forget()
            {
                Built = false;
                Source = null;
            }
        }

        private static PinText[] NewPinTexts()
        {
            var texts = new PinText[PinCapacity];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = new PinText();
            return texts;
        }

        /// <summary>
        /// One bare label, made of a header plate and a subtext plate under a centred root placed
        /// at the slot's world position.
        /// </summary>
        private sealed class SlotView
        {
            internal readonly RectTransform Root;
            /// <summary>
            /// Starts at -1, so the first PresentSlot always applies geometry for the current look.
            /// </summary>
            internal int Look { get; private set; } = -1;
            private readonly LabelPlate _header;
            private readonly LabelPlate _subtext;
            /// <summary>
            /// Starts true to match the newly created, active GameObject, so the first hide really
            /// deactivates it.
            /// </summary>
            private bool _shown = true;

            internal SlotView(RectTransform parent, int index, TMP_Text headerSource, TMP_Text subtextSource)
            {
                Root = CreateRect(parent, "Scan label " + index);
                Root.anchorMin = Centre;
                Root.anchorMax = Centre;
                Root.pivot = Centre;
                Root.sizeDelta = Vector2.zero;

                // Pivot zero puts each plate's bottom-left at its anchored position, so the box
                // constants act as offsets from the label root.
                _header = new LabelPlate(Root, "Header", headerSource, Vector2.zero,
                                         TextAlignmentOptions.MidlineLeft);
                _subtext = new LabelPlate(Root, "Subtext", subtextSource, Vector2.zero,
                                          TextAlignmentOptions.MidlineLeft);
            }

            internal LabelPlate Header => _header;
            internal LabelPlate Subtext => _subtext;

            internal void ApplyBare(float scale, int look)
            {
                Look = look;
                // At scale 1, the header is 313 × 52 at (44, 9) and the subtext 298 × 31 at (44,
                // −29).
                _header.ApplyBare(new Vector2(BoxLeft, HeaderBottom),
                                  new Vector2(HeaderRight - BoxLeft, HeaderTop - HeaderBottom),
                                  HeaderFontSize, scale, look);
                _subtext.ApplyBare(new Vector2(BoxLeft, SubtextBottom),
                                   new Vector2(SubtextRight - BoxLeft, SubtextTop - SubtextBottom),
                                   SubtextFontSize, scale, look);
            }

            internal void SetText(string header, string subtext)
            {
                _header.Text.text = header ?? string.Empty;
                _subtext.Text.text = subtext ?? string.Empty;
            }

            internal void SetShown(bool shown)
            {
                // The early return skips SetActive calls when the state is unchanged.
                if (_shown == shown)
                    return;
                _shown = shown;
                Root.gameObject.SetActive(shown);
            }
        }

        /// <summary>
        /// A single text plate: a root with a given pivot and a stretched TextMeshPro child that
        /// copies the stock font when a source is given.
        /// </summary>
        private sealed class LabelPlate
        {
            internal readonly RectTransform Root;
            internal readonly TextMeshProUGUI Text;
            internal int Look { get; private set; } = -1;
            private bool _shown = true;

            internal LabelPlate(Transform parent, string name, TMP_Text fontSource,
                                Vector2 pivot, TextAlignmentOptions alignment)
            {
                Root = CreateRect(parent, name);
                Root.anchorMin = Centre;
                Root.anchorMax = Centre;
                Root.pivot = pivot;

                var textRect = CreateRect(Root, "Text");
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.pivot = Centre;
                Text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
                // Take the stock scan font.
                if (fontSource != null)
                {
                    Text.font = fontSource.font;
                    Text.fontSharedMaterial = fontSource.fontSharedMaterial;
                    Text.fontStyle = fontSource.fontStyle;
                }
                Text.richText = true;
                Text.enableWordWrapping = false;
                Text.overflowMode = TextOverflowModes.Overflow;
                Text.alignment = alignment;
                // Labels are display-only, so they take no pointer events.
                Text.raycastTarget = false;
            }

            /// <summary>
            /// Scales position, size, font and inset together and records the look, so PresentSlot
            /// and PresentTotal know it is current.
            /// </summary>
            internal void ApplyBare(Vector2 position, Vector2 size, float fontSize, float scale, int look)
            {
                Look = look;
                Root.anchoredPosition = position * scale;
                Root.sizeDelta = size * scale;
                Text.color = Color.white;
                Text.fontSize = fontSize * scale;
                // Insets the text by 8 scaled units on each side; at scale 2 that is 16.
                Text.rectTransform.offsetMin = new Vector2(TextInset * scale, 0f);
                Text.rectTransform.offsetMax = new Vector2(-TextInset * scale, 0f);
            }

            internal void SetShown(bool shown)
            {
                if (_shown == shown)
                    return;
                _shown = shown;
                Root.gameObject.SetActive(shown);
            }
        }
    }
}
