/*
 * Draws a replacement hotbar and utility slot over the game's HUD while either surface is owned,
 * and hides the stock HUD objects underneath through CanvasGroup suppression. One static instance
 * lives under the host's hotbar layer. EnsureRenderer creates or replaces it, and Harmony patches,
 * ownership and theme events, LateUpdate and writer notifications all lead into Apply. Apply binds
 * themes, refreshes the view model from HUDManager through HudSource, and syncs stock claims that
 * suppress or release stock objects. Paint then lays out the bare row, the hands-full label, a
 * themed prefab row and the utility slot, which is placed over the stock frame. StandDown and
 * OnDestroy release every claim and the shared suppression holder.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIX.Compatibility;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;

namespace SYVADEX;

internal sealed class HotbarRenderer : MonoBehaviour
{
    /// <summary>
    /// Key under which every suppression this renderer places is registered, so a single ReleaseAll
    /// with it drops all of them.
    /// </summary>
    internal const string SuppressionHolder = "syvadex-hotbar";
    private const string ObjectName = "ZENRIRIX_HotbarRenderer";

    /// <summary>
    /// Geometry in reference units, before the canvas ratio is applied: slots are 132 square and
    /// 188 apart centre to centre, which leaves a 56-unit gap between neighbours.
    /// </summary>
    private const float SlotSize = 132f;
    private const float SlotPitch = 188f;
    private const float RowBottom = 65f;
    private const float HandsFullCentre = 141f;
    private const float HandsFullWidth = 1844f;
    private const float HandsFullHeight = 70f;
    private const float HandsFullFallbackFontSize = 22f;
    private const float IconInset = 12f;
    /// <summary>
    /// A slot's scale is 1 + 0.08 × pulse, so a pulse of 1 draws the slot at 1.08 and a pulse of 0
    /// at 1.
    /// </summary>
    private const float PulseScaleGain = 0.08f;
    private const float KeyFontSize = 22f;
    private const float KeyCapSize = 26f;
    private const float KeyInset = 4f;

    private const float RatioEpsilon = 0.0005f;
    private const float PlacementEpsilon = 0.01f;
    /// <summary>
    /// Lerp factor per second for the prefab fade: at 60 fps, 10 × 1/60 ≈ 0.167 of the remaining
    /// gap closes each frame. FadeSnapEpsilon ends the approach once it is within 0.001.
    /// </summary>
    private const float VanillaFadeRate = 10f;
    private const float FadeSnapEpsilon = 0.001f;

    /// <summary>
    /// The single live renderer, or null. _patchedBy records which Harmony instance already applied
    /// the patches, so Install with the same instance does not patch again.
    /// </summary>
    private static HotbarRenderer _instance;
    private static Harmony         _patchedBy;
    private static bool            _subscribed;
    private static bool            _hudElementGroupWarned;
    /// <summary>
    /// Bit set of FaultSite values already reported; LogFaultOnce warns at most once per site.
    /// </summary>
    private static FaultSite       _faultsLogged;

    private readonly List<SlotWidget>       _slots         = new List<SlotWidget>();
    /// <summary>
    /// One reference-counted claim per stock GameObject, found by reference through FindClaim.
    /// </summary>
    private readonly List<StockClaim>       _stockClaims   = new List<StockClaim>();
    /// <summary>
    /// Groups this renderer added to stock objects whose claims have drained. They are destroyed on
    /// the next LateUpdate or release unless something still suppresses them.
    /// </summary>
    private readonly List<CanvasGroup>      _doomedGroups  = new List<CanvasGroup>();
    /// <summary>
    /// Set when a claim drains after its group was already destroyed; the next Apply then rebuilds
    /// the holder's registry entries in PurgeDeadClaims.
    /// </summary>
    private          bool                   _deadClaimReleased;
    /// <summary>
    /// Reused buffer for HandBackStock, reallocated only when the number of graphics changes.
    /// </summary>
    private          object[]               _handBackScope = Array.Empty<object>();

    private readonly HudSurfaceSlot _rowTheme     = new HudSurfaceSlot(HudSurface.Hotbar);
    private readonly HudSurfaceSlot _utilityTheme = new HudSurfaceSlot(HudSurface.UtilitySlot);

    /// <summary>
    /// NaN means no prefab-row fade is being carried. _prefabAlphaFrame limits FadePrefabRow to one
    /// step per frame, and _prefabFactor is the factor HudOpacity.Carry updates by ref.
    /// </summary>
    private float _prefabAlpha       = float.NaN;
    private int   _prefabAlphaFrame  = -1;
    private float _prefabFactor      = 1f;

    /// <summary>
    /// Gauge reader for the eight visor-frame slots. _utilityGauge below reads the utility slot
    /// from its own feed.
    /// </summary>
    private readonly HotbarGaugeReader _gauges =
        new HotbarGaugeReader(new HotbarFeedCache<GrabbableObject, Sprite>(HotbarAmmoProvider.Source, 8, readout: true));
    private readonly HotbarGaugeReader _utilityGauge =
        new HotbarGaugeReader(HotbarAmmoProvider.UtilityFeed);
    /// <summary>
    /// Opacity factor handed by ref to HudOpacity while the row group mirrors the stock inventory.
    /// </summary>
    private float _rowFactor  = 1f;

    private GameplayHudHost _host;
    private HUDManager      _hud;
    private Canvas          _canvas;
    private RectTransform   _rect;
    private TMP_FontAsset   _font;

    private HotbarViewModel<Sprite> _vm;
    private HudSource               _source;
    private HudStockObjects         _stock;
    private HotbarStockClaims<GameObject> _claims;

    private GameObject    _rowObject;
    private RectTransform _row;
    private CanvasGroup   _rowGroup;
    private GameObject    _utilityObject;
    private CanvasGroup   _utilityGroup;
    private RectTransform _utilityAnchor;
    private SlotWidget    _utilitySlot;
    private RectTransform _utilityKey;
    private TextMeshProUGUI _utilityKeyText;
    private GameObject    _utilityKeyObject;
    private TextMeshProUGUI _handsFull;
    private GameObject    _handsFullObject;
    private HotbarSelectCues _selectCues;
    private HudCueEdge       _handsFullCue;

    /// <summary>
    /// One-shot flags: bare styling is applied to the row and to the utility slot once, then
    /// skipped.
    /// </summary>
    private bool  _rowBare;
    private bool  _utilityBare;
    /// <summary>
    /// Starts true so the first UpdateLayout writes scale and positions even if the ratio and inset
    /// match the defaults.
    /// </summary>
    private bool  _layoutDirty = true;
    private float _ratio = 1f;
    private float _bottomInset;
    /// <summary>
    /// -1 never equals a real slot count, so the first shown paint always runs LayoutRow, even for
    /// zero slots.
    /// </summary>
    private int   _laidOutCount = -1;
    private bool  _rowShown;
    private bool  _utilityShown;
    private bool  _handsFullShown;
    /// <summary>
    /// Last strings written to the labels, compared by reference so unchanged text is not
    /// reassigned each frame.
    /// </summary>
    private string _paintedHandsFull;
    private string _paintedUtilityKey;
    private bool  _utilityKeyShown;
    /// <summary>
    /// Forces PlaceUtility to re-measure after a scale change, even when the stock rects have not
    /// moved.
    /// </summary>
    private bool  _placementStale = true;
    private bool  _utilityPlaced;
    private bool  _utilityKeyPlaced;
    private Vector2 _utilityCentre;
    private Vector2 _utilitySize;
    private Vector2 _utilityKeyCentre;
    private Vector2 _utilityKeySize;

    /// <summary>
    /// Patches once per distinct Harmony instance, and each patch is tried separately so one
    /// failure does not stop the rest. The event subscriptions are made at most once and happen
    /// even when harmony is null.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (harmony != null && !ReferenceEquals(_patchedBy, harmony))
        {
            _patchedBy = harmony;
            TryPatch(harmony, typeof(HotbarHudStartPatch));
            TryPatch(harmony, typeof(HotbarSwitchToItemSlotPatch));
            TryPatch(harmony, typeof(HotbarSetObjectAsNoLongerHeldPatch));
            TryPatch(harmony, typeof(HotbarPlaceGrabbableObjectPatch));
            TryPatch(harmony, typeof(HotbarDestroyItemInSlotPatch));
        }
        if (_subscribed) return;
        _subscribed = true;
        HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
        HudThemePackages.Changed += OnThemePackagesChanged;
    }

    /// <summary>
    /// Unsubscribes, detaches the instance before standing it down with deferred destruction, and
    /// releases the holder even when no instance exists.
    /// </summary>
    internal static void Teardown()
    {
        if (_subscribed)
        {
            HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
            HudThemePackages.Changed -= OnThemePackagesChanged;
            _subscribed = false;
        }
        var r = _instance;
        _instance = null;
        if (r != null) r.StandDown(immediate: false);
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
    }

    /// <summary>
    /// Entry point from the HUD start patch; any exception is logged once under HudStart and
    /// swallowed.
    /// </summary>
    internal static void Ensure(HUDManager hud)
    {
        try { EnsureRenderer(hud); }
        catch (Exception e) { LogFaultOnce(FaultSite.HudStart, e); }
    }

    /// <summary>
    /// True only for the live renderer's own transform and its descendants.
    /// </summary>
    internal static bool OwnsTransform(Transform transform)
    {
        var r = _instance;
        return r != null && transform != null && transform.IsChildOf(r.transform);
    }

    /// <summary>
    /// Non-null only while FadePrefabRow is carrying the prefab layer's alpha, which is the state
    /// where _prefabAlpha is not NaN.
    /// </summary>
    internal static CanvasGroup OpacityLayer
        => _instance != null && !float.IsNaN(_instance._prefabAlpha)
            ? GameplayHudHost.PrefabLayerGroup(HudSurface.Hotbar)
            : null;

    /// <summary>
    /// Exposes the row group only while the bare row is shown and mirroring the stock inventory's
    /// opacity.
    /// </summary>
    internal static CanvasGroup MirroredRowGroup
        => _instance != null && _instance._rowShown ? _instance._rowGroup : null;

    /// <summary>
    /// If the existing instance already serves this host and HUDManager, it only repaints.
    /// Otherwise the old one stands down with immediate destruction and a new GameObject is built,
    /// with the RectTransform and CanvasGroup that Initialize reads.
    /// </summary>
    private static void EnsureRenderer(HUDManager hud)
    {
        if (hud == null) return;
        var host = GameplayHudHost.Ensure(hud);
        if (host == null || host.HotbarLayer == null) return;
        var current = _instance;
        if (current != null)
        {
            if (ReferenceEquals(current._host, host) && ReferenceEquals(current._hud, hud))
            {
                current.Apply(HotbarWriter.Frame);
                return;
            }
            current.StandDown(immediate: true);
        }
        var go = new GameObject(ObjectName, typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(host.HotbarLayer, false);
        var renderer = _instance = go.AddComponent<HotbarRenderer>();
        renderer.Initialize(host, hud);
    }

    /// <summary>
    /// Repaints with a specific writer, but only while the renderer is enabled and engaged;
    /// failures are logged once under Writer.
    /// </summary>
    internal static void NotifyWriter(HotbarWriter writer)
    {
        var r = _instance;
        if (r == null || !r.enabled || !r.Engaged) return;
        try { r.Apply(writer); }
        catch (Exception e) { LogFaultOnce(FaultSite.Writer, e); }
    }

    /// <summary>
    /// Compares by reference against the network manager's local player; false if either is
    /// missing.
    /// </summary>
    internal static bool IsLocalPlayer(global::GameNetcodeStuff.PlayerControllerB player)
        => player != null && GameNetworkManager.Instance != null
           && ReferenceEquals(player, GameNetworkManager.Instance.localPlayerController);

    private static void TryPatch(Harmony harmony, Type patch)
    {
        try { harmony.PatchAll(patch); }
        catch (Exception e) { UiPlugin.Log?.LogWarning("[SYVADEX] Hotbar patch " + patch.Name + " was not applied: " + e.Message); }
    }

    /// <summary>
    /// Example: after a Frame fault sets bit 16, later Frame faults return early, but the first
    /// Writer fault (bit 2) is still reported.
    /// </summary>
    private static void LogFaultOnce(FaultSite site, Exception e)
    {
        if ((_faultsLogged & site) != 0) return;
        _faultsLogged |= site;
        UiPlugin.Log?.LogWarning(string.Format("[SYVADEX] Hotbar renderer {0} refresh threw; further failures there are not reported: {1}", site, e));
    }

    /// <summary>
    /// With a live instance, repaints only if engaged. With none, creates one only when either
    /// surface has become owned.
    /// </summary>
    private static void OnOwnershipChanged()
    {
        try
        {
            var r = _instance;
            if (r != null) { if (r.Engaged) r.Apply(HotbarWriter.Frame); return; }
            var hud = HUDManager.Instance;
            if (hud != null && (HotbarSurfaceGate.HotbarOwned || HotbarSurfaceGate.UtilitySlotOwned))
                EnsureRenderer(hud);
        }
        catch (Exception e) { LogFaultOnce(FaultSite.Ownership, e); }
    }

    private static void OnThemePackagesChanged()
    {
        // Theme package changes repaint the live renderer so the bound themes pick up the new
        // package.
        try { var r = _instance; if (r != null && r.Engaged) r.Apply(HotbarWriter.Frame); }
        catch (Exception e) { LogFaultOnce(FaultSite.Theme, e); }
    }

    /// <summary>
    /// Stays true while either surface is owned or the view model still reports drawing one, so
    /// painting continues after ownership drops until the view model stops drawing.
    /// </summary>
    private bool Engaged
        => _vm != null && (HotbarSurfaceGate.HotbarOwned
                           || HotbarSurfaceGate.UtilitySlotOwned
                           || _vm.HotbarDrawn
                           || _vm.UtilityDrawn);

    /// <summary>
    /// Order matters. The stock accessors and claims must exist before Apply, and Build must run
    /// first because Apply reads _utilityObject and the row rects. The canvas group is made
    /// non-interactive so the overlay never takes input.
    /// </summary>
    private void Initialize(GameplayHudHost host, HUDManager hud)
    {
        _host = host;
        _hud = hud;
        _canvas = host.SourceCanvas;
        _rect = GetComponent<RectTransform>();
        VanillaHudCanvasHost.Stretch(_rect);
        var layer = GetComponent<CanvasGroup>();
        layer.interactable = false;
        layer.blocksRaycasts = false;
        _font = BorrowFont(hud);
        _vm = new HotbarViewModel<Sprite>();
        _source = new HudSource(hud);
        _stock = new HudStockObjects(hud);
        _claims = new HotbarStockClaims<GameObject>(SuppressStock, ReleaseStock, HandBackStock);
        Build();
        GameplayHudHost.LayoutChanged += OnLayoutChanged;
        Apply(HotbarWriter.Frame);
    }

    /// <summary>
    /// Doomed groups are destroyed before the engagement check, so they are cleaned up even on
    /// frames when nothing is painted.
    /// </summary>
    private void LateUpdate()
    {
        if (_vm == null) return;
        if (_doomedGroups.Count > 0) DestroyDoomedGroups(immediate: true);
        if (!Engaged) return;
        try { Apply(HotbarWriter.Frame); }
        catch (Exception e) { LogFaultOnce(FaultSite.Frame, e); }
    }

    /// <summary>
    /// When another renderer has already replaced this one, the shared holder is left alone so the
    /// newer renderer's suppressions survive.
    /// </summary>
    private void OnDestroy()
    {
        bool displaced = _instance != null && !ReferenceEquals(_instance, this);
        if (ReferenceEquals(_instance, this)) _instance = null;
        GameplayHudHost.LayoutChanged -= OnLayoutChanged;
        UnbindThemes();
        ReleaseStockClaims(immediate: false);
        if (!displaced) HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
    }

    /// <summary>
    /// Clears _instance only if it still points here, and resets _deadClaimReleased because every
    /// claim has just been released.
    /// </summary>
    private void StandDown(bool immediate)
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
        GameplayHudHost.LayoutChanged -= OnLayoutChanged;
        UnbindThemes();
        ReleaseStockClaims(immediate);
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        _deadClaimReleased = false;
        enabled = false;
        Destroy(gameObject);
    }

    private void ReleaseStockClaims(bool immediate)
    {
        if (_claims != null) _claims.ReleaseAll();
        DestroyDoomedGroups(immediate);
    }

    private void UnbindThemes()
    {
        _rowTheme.Unbind();
        _utilityTheme.Unbind();
        ResetPrefabFade();
    }

    private void OnLayoutChanged() => _layoutDirty = true;

    /// <summary>
    /// Themes are bound before the view model refresh, and the prefab row is read from the row
    /// theme's attachment. Claims sync against the fresh ownership, dead entries are purged,
    /// suppression is reasserted, and only then does Paint run.
    /// </summary>
    private void Apply(HotbarWriter writer)
    {
        if (_hud == null) return;
        bool hotbarOwned = HotbarSurfaceGate.HotbarOwned;
        bool utilityOwned = HotbarSurfaceGate.UtilitySlotOwned;
        SyncTheme(_rowTheme, hotbarOwned, RowThemeRoot());
        SyncTheme(_utilityTheme, utilityOwned, _utilityObject.transform);
        var prefabRow = _rowTheme.Attachment as IHudHotbarView;

        _vm.Refresh(_source, writer, hotbarOwned, utilityOwned,
            HotbarContentStyle.Verbatim, HotbarContentStyle.Verbatim, Time.unscaledTime);
        _claims.Sync(hotbarOwned, utilityOwned, _stock);
        if (_deadClaimReleased) PurgeDeadClaims();
        ReassertSuppression();
        Paint(writer, prefabRow);
    }

    /// <summary>
    /// An unowned surface is unbound; an owned one is bound to root and re-synced only when
    /// something changed.
    /// </summary>
    private static void SyncTheme(HudSurfaceSlot slot, bool owned, Transform root)
    {
        if (!owned) { slot.Unbind(); return; }
        slot.Bind(root);
        slot.SyncIfChanged();
    }

    /// <summary>
    /// Prefab and visor-frame renderers bind to the stock inventory's CanvasGroup transform when
    /// one exists; every other case binds to the bare row.
    /// </summary>
    private Transform RowThemeRoot()
    {
        var renderer = HudThemePackages.RendererFor(HudSurface.Hotbar);
        if (renderer is HudPrefabRenderer || renderer is VisorFrameRenderer)
        {
            var stock = _hud.Inventory?.canvasGroup != null
                ? _hud.Inventory.canvasGroup.transform : null;
            if (stock != null) return stock;
        }
        return _row;
    }

    // ------------------------------------------------------------------
    // Stock suppression. A stock CanvasGroup this renderer was the first to add is destroyed rather than
    // merely hidden once the claim drains and nothing else holds it. One the stock already carried is left
    // in place, only unsuppressed.
    // ------------------------------------------------------------------

    private void SuppressStock(GameObject target)
    {
        if (target == null) return;

        int found = FindClaim(target);
        if (found >= 0) { _stockClaims[found].Count++; return; }

        var group = target.GetComponent<CanvasGroup>();
        bool added;
        if (group != null)
        {
            // HUDElement groups are lerped every frame by HUDManager; a suppression here could never hold.
            if (IsHudElementGroup(group)) { WarnHudElementGroupOnce(target); return; }
            added = _doomedGroups.Remove(group);   // claimed its way back into use: not doomed after all
        }
        else
        {
            group = target.AddComponent<CanvasGroup>();
            added = true;
        }

        HudSuppressionRegistry.Suppress(group, SuppressionHolder, hideReferrer: null);
        _stockClaims.Add(new StockClaim(target, group, added));
    }

    /// <summary>
    /// Example: a claim with Count 2 drops to 1 and stays. At 0 it is removed, and the group is
    /// queued for destruction only if this renderer added it and no other holder still suppresses
    /// it.
    /// </summary>
    private void ReleaseStock(GameObject target)
    {
        int found = FindClaim(target);
        if (found < 0) return;
        var claim = _stockClaims[found];
        if (--claim.Count > 0) return;

        _stockClaims.RemoveAt(found);
        var group = claim.Group;
        if (group == null) { _deadClaimReleased = true; return; }

        HudSuppressionRegistry.Release(group, SuppressionHolder);
        if (claim.Added && !HudSuppressionRegistry.IsSuppressed(group)) _doomedGroups.Add(group);
    }

    /// <summary>
    /// Calls Suppress again for every live claimed group whose alpha is not zero.
    /// </summary>
    private void ReassertSuppression()
    {
        for (int i = 0; i < _stockClaims.Count; i++)
        {
            var group = _stockClaims[i].Group;
            if (group != null && group.alpha != 0f)
                HudSuppressionRegistry.Suppress(group, SuppressionHolder, hideReferrer: null);
        }
    }

    /// <summary>
    /// After ReleaseAll, only groups that still exist get an entry again, so entries left for
    /// destroyed groups are gone.
    /// </summary>
    private void PurgeDeadClaims()
    {
        _deadClaimReleased = false;
        // The holder goes first or Suppress() merely re-counts the group's existing entry.
        HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        for (int i = 0; i < _stockClaims.Count; i++)
        {
            var group = _stockClaims[i].Group;
            if (group != null) HudSuppressionRegistry.Suppress(group, SuppressionHolder, hideReferrer: null);
        }
    }

    /// <summary>
    /// Passes on only the targets that carry a Graphic. Example: three objects, two with a Graphic,
    /// give a two-element scope. The buffer is cleared in finally so it holds no references after
    /// the call.
    /// </summary>
    private void HandBackStock(object[] handedBack, Action restore)
    {
        int graphics = 0;
        for (int i = 0; i < handedBack.Length; i++)
            if (GraphicOf(handedBack[i]) != null) graphics++;
        if (_handBackScope.Length != graphics) _handBackScope = new object[graphics];
        int at = 0;
        for (int i = 0; i < handedBack.Length && at < graphics; i++)
        {
            var g = GraphicOf(handedBack[i]);
            if (g != null) _handBackScope[at++] = g;
        }
        try { StockHudHandback.HandBack(_handBackScope, restore); }
        finally { Array.Clear(_handBackScope, 0, _handBackScope.Length); }
    }

    /// <summary>
    /// Non-GameObject targets give null; the conditional turns a destroyed Unity component into a
    /// real null.
    /// </summary>
    private static Graphic GraphicOf(object target)
    {
        var go = target as GameObject;
        if (go == null) return null;
        var graphic = go.GetComponent<Graphic>();
        return graphic != null ? graphic : null;
    }

    /// <summary>
    /// Groups still suppressed by another holder are skipped, but the list is cleared either way,
    /// so a skipped group is not retried.
    /// </summary>
    private void DestroyDoomedGroups(bool immediate)
    {
        for (int i = 0; i < _doomedGroups.Count; i++)
        {
            var group = _doomedGroups[i];
            if (group == null || HudSuppressionRegistry.IsSuppressed(group)) continue;
            if (immediate) DestroyImmediate(group); else Destroy(group);
        }
        _doomedGroups.Clear();
    }

    private int FindClaim(GameObject target)
    {
        for (int i = 0; i < _stockClaims.Count; i++)
            if (ReferenceEquals(_stockClaims[i].Target, target)) return i;
        return -1;
    }

    /// <summary>
    /// Compares by reference against each HUDElement's canvas group; a missing HUD or element array
    /// counts as no match.
    /// </summary>
    private bool IsHudElementGroup(CanvasGroup group)
    {
        var elements = _hud != null ? _hud.HUDElements : null;
        if (elements == null) return false;
        for (int i = 0; i < elements.Length; i++)
        {
            var e = elements[i];
            if (e != null && ReferenceEquals(e.canvasGroup, group)) return true;
        }
        return false;
    }

    private static void WarnHudElementGroupOnce(GameObject target)
    {
        if (_hudElementGroupWarned) return;
        _hudElementGroupWarned = true;
        UiPlugin.Log?.LogWarning("[SYVADEX] Hotbar renderer left '" + target.name
                                 + "' unsuppressed: its CanvasGroup is a vanilla HUDElement group, which HUDManager lerps every frame.");
    }

    // ------------------------------------------------------------------
    // Painting.
    // ------------------------------------------------------------------

    private void Paint(HotbarWriter writer, IHudHotbarView prefabRow)
    {
        StyleRow();
        StyleUtility();
        UpdateLayout();

        // The bare row is drawn only when no prefab row handles the hotbar. Opacity mirroring
        // starts or stops only on the frame the row's visibility changes.
        bool showRow = _vm.HotbarDrawn && prefabRow == null;
        bool rowWasShown = _rowShown;
        SetShown(_rowObject, showRow, ref _rowShown);
        if (_rowShown != rowWasShown)
        {
            if (_rowShown) HudOpacity.BeginMirroring(_rowGroup, _hud.Inventory, ref _rowFactor);
            else HudOpacity.EndMirroring(_hud.Inventory, ref _rowFactor);
        }
        if (showRow)
        {
            // The row is re-laid out only when the slot count differs from the last layout.
            int count = _vm.SlotCount;
            if (count != _laidOutCount) LayoutRow(count);
            SetAlpha(_rowGroup, _vm.RowAlpha);
        }

        // -1 tells the cue stepper that no row slot is selected when the row is not drawn.
        var cues = _selectCues.Step(
            _vm.HotbarDrawn ? _vm.SelectedIndex : -1,
            _vm.UtilityDrawn && _vm.Utility.Selected,
            writer);
        if ((cues & HotbarSelectCue.Row) != 0)
            HudSurfaceSlotMotion.PlayCue(_rowTheme, HudMotionCue.HotbarSelect);
        if ((cues & HotbarSelectCue.Utility) != 0)
            HudSurfaceSlotMotion.PlayCue(_utilityTheme, HudMotionCue.HotbarSelect);

        if (showRow)
        {
            int count = _vm.SlotCount;
            for (int i = 0; i < count; i++) _slots[i].Paint(_vm.GetSlot(i));
        }

        // With a prefab row, the bare hands-full label is hidden and its cue edge reset, so a
        // later switch back to the bare row starts from a clean edge.
        if (prefabRow != null)
        {
            SetShown(_handsFullObject, false, ref _handsFullShown);
            _handsFullCue = default;
            ApplyPrefabRow(prefabRow);
        }
        else
        {
            ResetPrefabFade();
            PaintHandsFull();
        }

        // The utility slot is placed before it is painted, since placement decides whether the
        // slot widget is active.
        bool showUtility = _vm.UtilityDrawn;
        SetShown(_utilityObject, showUtility, ref _utilityShown);
        if (showUtility)
        {
            PlaceUtility();
            SetAlpha(_utilityGroup, _vm.UtilityAlpha);
            var utility = _vm.Utility;
            _utilitySlot.Paint(utility);
            PaintUtilityKey(utility.KeyLabel);
        }
        // A prefab-attached utility theme is refreshed on every paint, not only when placement
        // moves.
        if (_utilityTheme.Attachment is HudPrefabAttachment)
            _utilityTheme.Refresh();
    }

    /// <summary>
    /// A negative edge plays HotbarFull before the label is updated; a positive edge plays
    /// HotbarShow after the new text has been written.
    /// </summary>
    private void PaintHandsFull()
    {
        bool show = _vm.HandsFullShown;
        int edge = _handsFullCue.Step(show);
        if (edge < 0) HudSurfaceSlotMotion.PlayCue(_rowTheme, HudMotionCue.HotbarFull);

        SetShown(_handsFullObject, show, ref _handsFullShown);
        if (_handsFullShown)
        {
            string text = _vm.HandsFullText;
            if (!ReferenceEquals(text, _paintedHandsFull))
            {
                _paintedHandsFull = text;
                _handsFull.text = text ?? string.Empty;
                _rowTheme.Refresh();
            }
        }
        if (edge > 0) HudSurfaceSlotMotion.PlayCue(_rowTheme, HudMotionCue.HotbarShow);
    }

    /// <summary>
    /// For a visor frame, alpha comes from the prefab layer group, or from the carried fade when
    /// that group is absent. All eight gauges are written every time, and slots at or beyond the
    /// layout count are cleared to None.
    /// </summary>
    private void ApplyPrefabRow(IHudHotbarView view)
    {
        _rowTheme.Refresh();
        HotbarPrefabRow.Replay(view, _vm, HotbarUpgradesSlotBridge.UnlockedSlotCount());
        FadePrefabRow();
        if (view is VisorFrameHotbarAttachment frame)
        {
            var group = GameplayHudHost.PrefabLayerGroup(HudSurface.Hotbar);
            frame.SetAlpha(group != null ? group.alpha : _prefabAlpha);
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            int count = frame.Layout.Count;
            bool worldFound = HotbarAmmoProvider.OwnsAmmoReadout();

            int active = _vm.SelectedIndex;
            var activeGauge = VisorHotbarGauge.None;
            for (int i = 0; i < 8; i++)
            {
                var item = i < count ? SlotItem(player, i) : null;
                var gauge = i < count ? _gauges.Read(i, item, worldFound) : VisorHotbarGauge.None;
                frame.SetSlotGauge(i, gauge, PocketLit(player, i, item));
                if (i == active) activeGauge = gauge;
            }
            // A current slot of 50 makes 50 the active index, and its gauge is read from the
            // player's ItemOnlySlot through the utility feed.
            if (player != null && player.currentItemSlot == 50)
            {
                active = 50;
                activeGauge = _utilityGauge.Read(0, player.ItemOnlySlot, false);
            }

            bool hasThrow = _gauges.ReadThrowable(worldFound, out var sp, out int st, out bool locked);
            frame.SetThrowable(hasThrow, sp, st, locked);
            _gauges.ReadKeys(out string pageKey, out string throwKey);
            frame.SetKeys(pageKey, throwKey);
            HudIdleFade.ObserveHotbar(active, activeGauge, hasThrow, st, locked);
        }
    }

    /// <summary>
    /// The uint cast also rejects negative slots: -1 becomes 4294967295 and fails the length check.
    /// </summary>
    private static GrabbableObject SlotItem(global::GameNetcodeStuff.PlayerControllerB player, int slot)
    {
        var slots = player != null ? player.ItemSlots : null;
        return slots != null && (uint)slot < (uint)slots.Length ? slots[slot] : null;
    }

    // The pocketed flashlight in a slot other than the selected one, with the helmet light on.
    private static bool PocketLit(global::GameNetcodeStuff.PlayerControllerB player, int slot, GrabbableObject item)
        => item != null && player.currentItemSlot != slot
           && ReferenceEquals(item, player.pocketedFlashlight) && player.helmetLight != null && player.helmetLight.enabled;

    /// <summary>
    /// Example: carried alpha 1, target 0 and deltaTime 1/60 give Lerp(1, 0, 0.167) ≈ 0.833. Once
    /// within 0.001 of the target it snaps. Carrying begins the first time, while _prefabAlpha is
    /// still NaN.
    /// </summary>
    private void FadePrefabRow()
    {
        int frame = Time.frameCount;
        if (frame == _prefabAlphaFrame) return;   // once per frame
        _prefabAlphaFrame = frame;
        if (float.IsNaN(_prefabAlpha))
            HudOpacity.BeginCarrying(GameplayHudHost.PrefabLayerGroup(HudSurface.Hotbar));
        _prefabAlpha = HudOpacity.Carry(_prefabAlpha, ref _prefabFactor);
        float target = HudOpacity.Apply(VanillaHudElementAlpha.Intended(_hud.Inventory, 1f));
        float alpha = float.IsNaN(_prefabAlpha) ? target : Mathf.Lerp(_prefabAlpha, target, VanillaFadeRate * Time.deltaTime);
        if (Mathf.Abs(alpha - target) < FadeSnapEpsilon) alpha = target;
        _prefabAlpha = alpha;
        GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Hotbar, alpha);
    }

    /// <summary>
    /// Ends the carry, returns _prefabAlpha to NaN so OpacityLayer yields null, and restores the
    /// layer alpha to 1.
    /// </summary>
    private void ResetPrefabFade()
    {
        if (float.IsNaN(_prefabAlpha)) return;   // nothing carried
        HudOpacity.EndCarrying(GameplayHudHost.PrefabLayerGroup(HudSurface.Hotbar));
        _prefabAlpha = float.NaN;
        _prefabAlphaFrame = -1;
        GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Hotbar, 1f);
    }

    // ------------------------------------------------------------------
    // Bare layout and style.
    // ------------------------------------------------------------------

    private void StyleRow()
    {
        if (_rowBare) return;
        _rowBare = true;
        for (int i = 0; i < _slots.Count; i++) _slots[i].ApplyBare();
        _handsFull.color = Color.white;
    }

    private void StyleUtility()
    {
        if (_utilityBare) return;
        _utilityBare = true;
        _utilitySlot.ApplyBare();
        StyleBareKey(_utilityKeyText);
    }

    // ------------------------------------------------------------------
    // Live mapping: canvas reference-scale ratio, placement, and slot count each carry a guard and fire only
    // when their own value moves.
    // ------------------------------------------------------------------

    private void UpdateLayout()
    {
        float ratio = VanillaHudCanvasHost.ReferenceScaleRatio(_canvas);
        float inset = BottomInset();
        if (!_layoutDirty && Mathf.Abs(ratio - _ratio) <= RatioEpsilon
            && Mathf.Abs(inset - _bottomInset) <= PlacementEpsilon) return;
        _layoutDirty = false;
        _ratio = ratio;
        _bottomInset = inset;

        var scale = new Vector3(ratio, ratio, 1f);
        _row.localScale = scale;
        _row.anchoredPosition = new Vector2(0f, (RowBottom + inset) * ratio);

        var hf = _handsFull.rectTransform;
        hf.localScale = scale;
        hf.anchoredPosition = new Vector2(0f, (HandsFullCentre + inset) * ratio);
        _handsFull.fontSize = HandsFullFontSize();

        _utilityAnchor.localScale = scale;
        _utilityKey.localScale = scale;
        _placementStale = true;
        _rowTheme.Refresh();
    }

    /// <summary>
    /// Example: count 4 gives first = 1.5, slot x positions of -282, -94, 94 and 282, and a row
    /// width of 3 × 188 + 132 = 696. Surplus slots are deactivated, never removed.
    /// </summary>
    private void LayoutRow(int count)
    {
        while (_slots.Count < count)
        {
            var slot = new SlotWidget(_row, "Slot", new Vector2(0.5f, 0f), keyNumber: true, _font);
            if (_rowBare) slot.ApplyBare();   // only a slot born after the style flipped needs it
            _slots.Add(slot);
        }
        float first = (count - 1) * 0.5f;
        for (int i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            bool active = i < count;
            slot.SetActive(active);
            if (active) slot.Rect.anchoredPosition = new Vector2((i - first) * SlotPitch, SlotSize * 0.5f);
        }
        _row.sizeDelta = new Vector2(count > 0 ? (count - 1) * SlotPitch + SlotSize : 0f, SlotSize);
        _laidOutCount = count;
        _rowTheme.Refresh();
    }

    /// <summary>
    /// The measured size is divided by _ratio because the anchor is already scaled by it. The stale
    /// flag is cleared only after both the frame and the key have been checked.
    /// </summary>
    private void PlaceUtility()
    {
        bool frameMoved = false;
        var frame = _hud.itemOnlySlotIconFrame;
        if (frame != null && Measure(frame.rectTransform, out var centre, out var size)
            && (_placementStale || !_utilityPlaced || Moved(centre, _utilityCentre) || Moved(size, _utilitySize)))
        {
            _utilityPlaced = true;
            _utilityCentre = centre;
            _utilitySize = size;
            _utilityAnchor.anchoredPosition = centre;
            _utilitySlot.Rect.sizeDelta = size / _ratio;
            frameMoved = true;
        }
        // Unavailable anchors place nothing: the last value they were given stays.
        _utilitySlot.SetActive(_utilityPlaced);

        var key = _hud.utilitySlotKeyText;
        if (key != null && Measure(key.rectTransform, out var keyCentre, out var keySize)
            && (_placementStale || !_utilityKeyPlaced || Moved(keyCentre, _utilityKeyCentre) || Moved(keySize, _utilityKeySize)))
        {
            _utilityKeyPlaced = true;
            _utilityKeyCentre = keyCentre;
            _utilityKeySize = keySize;
            _utilityKey.anchoredPosition = keyCentre;
            _utilityKey.sizeDelta = keySize / _ratio;
        }
        _placementStale = false;
        if (frameMoved) _utilityTheme.Refresh();
    }

    /// <summary>
    /// Text is written only for a new, non-empty label. The key shows only once it has been placed
    /// and has a label.
    /// </summary>
    private void PaintUtilityKey(string label)
    {
        bool shown = !string.IsNullOrEmpty(label);
        if (!ReferenceEquals(label, _paintedUtilityKey))
        {
            _paintedUtilityKey = label;
            if (shown) _utilityKeyText.text = label;   // hiding needs no new geometry: the object simply sleeps
        }
        SetShown(_utilityKeyObject, _utilityKeyPlaced && shown, ref _utilityKeyShown);
    }

    // The stock rect's corners projected into our space.
    private bool Measure(RectTransform source, out Vector2 centre, out Vector2 size)
    {
        var srcRect = source.rect;
        var srcTransform = source.parent;
        var srcLocalPos = source.localPosition;
        var srcLocalRot = source.localRotation;
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < 4; i++)
        {
            var local = new Vector3(i < 2 ? srcRect.xMin : srcRect.xMax, (i & 1) == 0 ? srcRect.yMin : srcRect.yMax, 0f);
            var withinParent = srcLocalPos + srcLocalRot * Vector3.Scale(source.localScale, local);
            var world = srcTransform != null ? srcTransform.TransformPoint(withinParent) : withinParent;
            var point = (Vector2)_rect.InverseTransformPoint(world);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        centre = (min + max) * 0.5f;
        size = max - min;
        return size.x > 0f && size.y > 0f;
    }

    /// <summary>
    /// Matches the stock label's apparent size. Example: stock size 30 at lossy scale 0.5 gives a
    /// face of 15; at our lossy scale of 0.75 that becomes 20.
    /// </summary>
    private float HandsFullFontSize()
    {
        var stock = _hud != null ? _hud.holdingTwoHandedItem : null;
        float ours = _handsFull.rectTransform.lossyScale.y;
        if (stock == null || ours <= 0.0001f) return HandsFullFallbackFontSize;
        float face = stock.fontSize * stock.rectTransform.lossyScale.y;
        return face > 0f ? face / ours : HandsFullFallbackFontSize;
    }

    // Bottom safe area in 1080p reference units (0 where the device reports none).
    private static float BottomInset()
    {
        float scale = Screen.height / 1080f;
        return scale > 0f ? Screen.safeArea.yMin / scale : 0f;
    }

    private static bool Moved(Vector2 a, Vector2 b)
        => Mathf.Abs(a.x - b.x) > PlacementEpsilon || Mathf.Abs(a.y - b.y) > PlacementEpsilon;

    /// <summary>
    /// Cached flags start false, matching Build, which deactivates every one of these objects.
    /// </summary>
    private static void SetShown(GameObject target, bool shown, ref bool current)
    {
        if (shown == current) return;
        current = shown;
        target.SetActive(shown);
    }

    /// <summary>
    /// Skips groups held by the suppression registry so a stock alpha is not overwritten.
    /// </summary>
    private static void SetAlpha(CanvasGroup group, float alpha)
    {
        if (group.alpha == alpha || HudSuppressionRegistry.IsSuppressed(group)) return;
        group.alpha = alpha;
    }

    // ------------------------------------------------------------------
    // Construction.
    // ------------------------------------------------------------------

    private void Build()
    {
        _row = CreateRect(_rect, "Row");
        _row.anchorMin = new Vector2(0.5f, 0f);
        _row.anchorMax = new Vector2(0.5f, 0f);
        _row.pivot = new Vector2(0.5f, 0f);
        _rowObject = _row.gameObject;
        _rowGroup = AddGroup(_rowObject);

        var utility = CreateRect(_rect, "Utility");
        Stretch(utility, 0f);
        _utilityObject = utility.gameObject;
        _utilityGroup = AddGroup(_utilityObject);
        _utilityAnchor = CreateRect(utility, "SlotAnchor");
        _utilitySlot = new SlotWidget(_utilityAnchor, "Slot", new Vector2(0.5f, 0.5f), keyNumber: false, _font);
        _utilityKey = CreateRect(utility, "Key");
        _utilityKeyText = CreateText(_utilityKey, "Label", _font, TextAlignmentOptions.Center);
        Stretch(_utilityKeyText.rectTransform, 0f);
        _utilityKeyObject = _utilityKey.gameObject;
        _utilityKeyObject.SetActive(false);

        _handsFull = CreateText(_rect, "HandsFull", _font, TextAlignmentOptions.Center);
        var handsFullRect = _handsFull.rectTransform;
        handsFullRect.anchorMin = new Vector2(0.5f, 0f);
        handsFullRect.anchorMax = new Vector2(0.5f, 0f);
        handsFullRect.pivot = new Vector2(0.5f, 0.5f);
        handsFullRect.sizeDelta = new Vector2(HandsFullWidth, HandsFullHeight);

        _rowObject.SetActive(false);
        _utilityObject.SetActive(false);
        _handsFullObject = _handsFull.gameObject;
        _handsFullObject.SetActive(false);
    }

    /// <summary>
    /// Prefers the clock font and falls back to the weight counter's. A null result leaves
    /// CreateText's default font.
    /// </summary>
    private static TMP_FontAsset BorrowFont(HUDManager hud)
    {
        if (hud.clockNumber != null && hud.clockNumber.font != null) return hud.clockNumber.font;
        if (hud.weightCounter != null) return hud.weightCounter.font;
        return null;
    }

    private static RectTransform CreateRect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        return rect;
    }

    private static Image CreateImage(Transform parent, string name)
    {
        var image = CreateRect(parent, name).gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        return image;
    }

    private static TextMeshProUGUI CreateText(Transform parent, string name, TMP_FontAsset font, TextAlignmentOptions alignment)
    {
        var text = CreateRect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = string.Empty;
        text.alignment = alignment;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        if (font != null) text.font = font;
        return text;
    }

    private static CanvasGroup AddGroup(GameObject target)
    {
        var group = target.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;
        return group;
    }

    private static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private static void StyleBareKey(TextMeshProUGUI label)
    {
        label.color = Color.white;
        label.fontSize = KeyFontSize;
    }

    /// <summary>
    /// Count starts at 1 for the claim that creates the entry. Added records whether this renderer
    /// attached the group and may destroy it.
    /// </summary>
    private sealed class StockClaim
    {
        internal readonly GameObject Target;
        internal readonly CanvasGroup Group;
        internal readonly bool Added;
        internal int Count = 1;

        internal StockClaim(GameObject target, CanvasGroup group, bool added)
        {
            Target = target;
            Group = group;
            Added = added;
        }
    }

    /// <summary>
    /// One slot widget with an icon and an optional key cap. Paint writes only values that differ
    /// from the last ones painted.
    /// </summary>
    private sealed class SlotWidget
    {
        internal readonly RectTransform Rect;
        private  readonly GameObject    _object;
        private  readonly Image         _icon;
        private  readonly RectTransform _key;
        private  readonly GameObject    _keyObject;
        private  readonly TextMeshProUGUI _keyText;

        private bool    _occupied;
        private Sprite  _sprite;
        private Color   _iconColor;
        private string  _keyLabel;
        private bool    _keyShown;
        private bool    _active = true;
        private float   _scale = 1f;

        internal SlotWidget(Transform parent, string name, Vector2 anchor, bool keyNumber, TMP_FontAsset font)
        {
            Rect = CreateRect(parent, name);
            Rect.anchorMin = anchor;
            Rect.anchorMax = anchor;
            Rect.sizeDelta = new Vector2(SlotSize, SlotSize);
            _object = Rect.gameObject;

            _icon = CreateImage(Rect, "Icon");
            Stretch(_icon.rectTransform, IconInset);
            _icon.preserveAspect = true;
            _icon.enabled = false;

            if (!keyNumber) return;

            _key = CreateRect(Rect, "Key");
            _key.anchorMin = new Vector2(0f, 1f);
            _key.anchorMax = new Vector2(0f, 1f);
            _key.pivot = new Vector2(0f, 1f);
            _key.anchoredPosition = new Vector2(KeyInset, -KeyInset);
            _key.sizeDelta = new Vector2(KeyCapSize, KeyCapSize);
            _keyObject = _key.gameObject;
            _keyText = CreateText(_key, "Label", font, TextAlignmentOptions.Center);
            Stretch(_keyText.rectTransform, 0f);
            _keyObject.SetActive(false);
        }

        internal void SetActive(bool active)
        {
            if (active == _active) return;
            _active = active;
            _object.SetActive(active);
        }

        /// <summary>
        /// Setting _scale to -1 makes the next Paint write localScale, since no pulse produces that
        /// value.
        /// </summary>
        internal void ApplyBare()
        {
            if (_keyText != null) StyleBareKey(_keyText);
            _scale = -1f;
        }

        /// <summary>
        /// Sprite and color are written only while occupied. The key label is compared by
        /// reference, and a null label hides the key cap.
        /// </summary>
        internal void Paint(in HotbarSlotView<Sprite> view)
        {
            if (_occupied != view.Occupied)
            {
                _occupied = view.Occupied;
                _icon.enabled = view.Occupied;
            }
            if (view.Occupied)
            {
                if (!ReferenceEquals(_sprite, view.Sprite))
                {
                    _sprite = view.Sprite;
                    _icon.sprite = view.Sprite;
                }
                if (_iconColor != view.IconColor)
                {
                    _iconColor = view.IconColor;
                    _icon.color = view.IconColor;
                }
            }

            float scale = 1f + (PulseScaleGain * view.Pulse);
            if (scale != _scale)
            {
                _scale = scale;
                Rect.localScale = new Vector3(scale, scale, 1f);
            }

            if (_keyObject == null || ReferenceEquals(view.KeyLabel, _keyLabel)) return;
            _keyLabel = view.KeyLabel;
            bool keyShown = _keyLabel != null;
            if (keyShown) _keyText.text = _keyLabel;
            if (keyShown != _keyShown)
            {
                _keyShown = keyShown;
                _keyObject.SetActive(keyShown);
            }
        }
    }

    /// <summary>
    /// Reads the stock HUDManager state for the view model; a slot index outside the icon array
    /// reads as no icon.
    /// </summary>
    private sealed class HudSource : IHotbarSource<Sprite>
    {
        private readonly HUDManager _hud;
        internal HudSource(HUDManager hud) => _hud = hud;

        public int SlotCount => _hud.itemSlotIconFrames != null ? _hud.itemSlotIconFrames.Length : 0;

        public bool IsSlotIconShown(int slot)
        {
            var icon = Icon(slot);
            return icon != null && icon.enabled && icon.sprite != null;
        }

        public Sprite GetSlotSprite(int slot)
        {
            var icon = Icon(slot);
            return icon != null ? icon.sprite : null;
        }

        public Color GetSlotIconColor(int slot)
        {
            var icon = Icon(slot);
            return icon != null ? icon.color : Color.clear;
        }

        /// <summary>
        /// -1 when there is no network manager or local player.
        /// </summary>
        public int SelectedSlot
        {
            get
            {
                var player = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                return player != null ? player.currentItemSlot : -1;
            }
        }

        public bool IsUtilityIconShown
        {
            get
            {
                var icon = _hud.itemOnlySlotIcon;
                return icon != null && icon.enabled && icon.sprite != null;
            }
        }

        public Sprite UtilitySprite => _hud.itemOnlySlotIcon != null ? _hud.itemOnlySlotIcon.sprite : null;

        public Color UtilityIconColor => _hud.itemOnlySlotIcon != null ? _hud.itemOnlySlotIcon.color : Color.clear;

        public string UtilityKeyText => _hud.utilitySlotKeyText != null ? _hud.utilitySlotKeyText.text : null;

        public bool IsHandsFull
        {
            get
            {
                var label = _hud.holdingTwoHandedItem;
                return label != null && label.enabled;
            }
        }

        public string HandsFullText => _hud.holdingTwoHandedItem != null ? _hud.holdingTwoHandedItem.text : null;

        public float InventoryAlpha => HudHideHolds.MirroredStockAlpha(_hud.Inventory);

        private Image Icon(int slot)
        {
            var icons = _hud.itemSlotIcons;
            return icons != null && (uint)slot < (uint)icons.Length ? icons[slot] : null;
        }
    }

    /// <summary>
    /// MainCount is frames, then icons, then the hands-full label. Example: 4 frames and 4 icons
    /// give 9, with indices 0–3 frames, 4–7 icons and 8 the label.
    /// </summary>
    private sealed class HudStockObjects : IHotbarStockObjects<GameObject>
    {
        private readonly HUDManager _hud;

        internal HudStockObjects(HUDManager hud) => _hud = hud;

        public int MainCount => Length(_hud.itemSlotIconFrames) + Length(_hud.itemSlotIcons) + 1;

        public GameObject GetMain(int index)
        {
            var frames = _hud.itemSlotIconFrames;
            int frameCount = Length(frames);
            if (index < frameCount) return ObjectOf(frames[index]);
            index -= frameCount;

            var icons = _hud.itemSlotIcons;
            int iconCount = Length(icons);
            if (index < iconCount) return ObjectOf(icons[index]);
            return index == iconCount ? ObjectOf(_hud.holdingTwoHandedItem) : null;
        }

        /// <summary>
        /// The utility stock objects are the frame, the icon and the key text, at indices 0 to 2.
        /// </summary>
        public int UtilityCount => 3;

        public GameObject GetUtility(int index)
        {
            switch (index)
            {
                case 0: return ObjectOf(_hud.itemOnlySlotIconFrame);
                case 1: return ObjectOf(_hud.itemOnlySlotIcon);
                case 2: return ObjectOf(_hud.utilitySlotKeyText);
                default: return null;
            }
        }

        private static int Length(Image[] array) => array != null ? array.Length : 0;

        private static GameObject ObjectOf(Component component) => component != null ? component.gameObject : null;
    }

    /// <summary>
    /// Each value is a distinct bit so sites can be combined in _faultsLogged.
    /// </summary>
    [Flags]
    private enum FaultSite { HudStart = 1, Writer = 2, Ownership = 4, Frame = 16, Theme = 32 }
}
