/*
 * Draws the desk-sale receipt, either as a built-in panel of texts or through an attached theme
 * view, and takes over the HUD's stock money-rewards box while the receipt shows. Initialize
 * builds child texts with the stock list font. When the stock box passes BuildStockClaims, it also
 * adds CanvasGroups that can suppress the stock graphics. Refresh runs every LateUpdate: it
 * expires the shared model, decides the theme binding, paints the active receipt, claims the stock
 * graphics while visible, and drives alpha, motion cues and scrolling. ReleaseRenderer undoes
 * claims, binding and added groups exactly once, whether reached from StandDown or OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIX.Compatibility;
using ZENRIRIXSurface = ZENRIRIXCompany.Experience.UITheme.HudSurface;
using ZENRIRIXPackages = ZENRIRIXCompany.Experience.UITheme.HudThemePackages;
using ZENRIRIXHudView = ZENRIRIXCompany.Experience.UITheme.IHudDeskSaleView;
using ZENRIRIXSlot = ZENRIRIXCompany.Experience.UITheme.HudSurfaceSlot;
using ZENRIRIXOwner = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnership;
using ZENRIRIXOwnerInfo = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwner;
using ZENRIRIXOwnerKind = ZENRIRIXCompany.Experience.UITheme.HudSurfaceOwnerKind;
using ZENRIRIXMotion = ZENRIRIXCompany.Experience.UITheme.HudMotionCue;
using ZENRIRIXRow = ZENRIRIXCompany.Experience.UITheme.HudDeskSaleRow;
using ZENRIRIXRegistry = ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry;

namespace SYVADEX
{
    internal sealed class DeskSaleRenderer : MonoBehaviour
    {
        private const string ReceiptTitle = "COMPANY RECEIPT";
        private const float Width         = 590f;
        private const float Height        = 430f;
        private const float ListHeight    = 274f;

        /// <summary>
        /// Groups this renderer adds onto the stock box's graphic objects so the registry can
        /// suppress them; empty when claims were never built.
        /// </summary>
        private CanvasGroup[]       _stockGroups    = Array.Empty<CanvasGroup>();
        /// <summary>
        /// CanvasGroups from the stock total text upward, used both to multiply the stock alpha and
        /// to detect outside suppression.
        /// </summary>
        private CanvasGroup[]       _stockAncestors = Array.Empty<CanvasGroup>();
        private CanvasGroup[]       _customAncestors = Array.Empty<CanvasGroup>();
        private GameplayHudHost     _host;
        private TMP_Text            _stockList;
        private TMP_Text            _stockTotal;
        private Animator            _stockAnimator;
        private CanvasGroup         _group;
        private RectTransform       _rect;
        private TMP_Text            _header;
        private TMP_Text            _items;
        private TMP_Text            _total;
        private TMP_Text            _scrollLabel;
        private RectTransform       _viewport;
        /// <summary>
        /// Starts at -1 so the first Paint sees a changed ratio and sets scale and position.
        /// </summary>
        private float               _ratio          = -1f;

        private readonly ZENRIRIXSlot    _themeSlot =
            new ZENRIRIXSlot(ZENRIRIXSurface.DeskSale);
        private readonly DeskSaleCueGate _cues = new DeskSaleCueGate();

        private DeskSaleStockClaims<CanvasGroup> _claims;
        /// <summary>
        /// Reference of the receipt last written out; setting it to null forces the next paint to
        /// rewrite everything.
        /// </summary>
        private DeskSaleReceipt       _paintedReceipt;
        /// <summary>
        /// Pixels by which the item text is taller than the viewport; 0 means no scrolling.
        /// </summary>
        private float                 _overflow;
        private bool                  _viable;
        private bool                  _stopped;
        private bool                  _themeBound;
        private ZENRIRIXHudView          _view;
        /// <summary>
        /// Set once ApplyBare has styled the plain texts; the first plain paint uses it to force a
        /// full rewrite.
        /// </summary>
        private bool                  _bare;
        internal HUDManager Hud { get; private set; }

        internal void Initialize(HUDManager hud, GameplayHudHost host)
        {
            Hud = hud;
            _host = host;
            _rect = (RectTransform)transform;
            _group = GetComponent<CanvasGroup>();
            // The panel starts invisible and never takes input or raycasts.
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.sizeDelta = new Vector2(Width, Height);
            // Includes inactive parents, so suppression anywhere above this panel is noticed.
            _customAncestors = GetComponentsInParent<CanvasGroup>(true);

            // Without the stock fields, only the root is set up. _viable stays false and
            // _stockGroups stays empty, so Refresh keeps the panel hidden and never claims
            // anything.
            if (hud.moneyRewardsListText == null ||
                hud.moneyRewardsTotalText == null ||
                hud.moneyRewardsAnimator == null ||
                hud.moneyRewardsListText.font == null)
                return;

            _stockList = hud.moneyRewardsListText;
            _stockTotal = hud.moneyRewardsTotalText;
            _stockAnimator = hud.moneyRewardsAnimator;
            _stockAncestors = _stockTotal.GetComponentsInParent<CanvasGroup>(true);
            TMP_FontAsset font = _stockList.font;
            // Vertical layout inside the 430-high panel: heading at 8, scroll note at 49, masked
            // list from 70 to 344 (70 + 274), total at 367.
            _header = MakeText("Heading", _rect, font, 20f, 8f, 550f, 38f);
            _viewport = MakeRect("ItemsViewport", _rect, 20f, 70f, 550f, ListHeight);
            // The mask clips item text taller than ListHeight, which Refresh then scrolls by
            // moving the text rect.
            _viewport.gameObject.AddComponent<RectMask2D>();
            _items = MakeText("Items", _viewport, font, 0f, 0f, 550f, ListHeight);
            _total = MakeText("Total", _rect, font, 20f, 367f, 550f, 40f);
            _scrollLabel = MakeText("ScrollIndicator", _rect, font, 20f, 49f, 550f, 20f);
            VanillaHudCanvasHost.SetLayerRecursively(
                gameObject, _host.SourceCanvas.gameObject.layer);
            // Claims are built before subscribing to layout changes and before the first Refresh,
            // so that Refresh already sees the final _viable value.
            _viable = BuildStockClaims();
            GameplayHudHost.LayoutChanged += OnLayoutChanged;
            Refresh();
        }

        /// <summary>
        /// Validates the stock box, then adds a CanvasGroup to each graphic object and builds the
        /// claims. Any check that fails returns false before a single component is added, leaving
        /// the stock box untouched.
        /// </summary>
        private bool BuildStockClaims()
        {
            Transform box = _stockAnimator.transform;
            Graphic[] graphics = box.GetComponentsInChildren<Graphic>(true);
            List<GameObject> targets = new List<GameObject>();
            List<object> hand = new List<object>();
            bool claimsList = false, claimsTotal = false;
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                // Only text and image graphics are accepted; any other Graphic type rejects the
                // whole box.
                if (!(graphic is TMP_Text) && !(graphic is Image)) return false;
                GameObject target = graphic.gameObject;
                // The box root itself, objects that already carry a CanvasGroup, and objects with
                // an Animator on or below them are all refused, because suppressing those would
                // also reach the box or another group.
                if (target.transform == box || target.GetComponent<CanvasGroup>() != null ||
                    target.GetComponentInChildren<Animator>(true) != null) return false;
                claimsList |= ReferenceEquals(graphic, _stockList);
                claimsTotal |= ReferenceEquals(graphic, _stockTotal);
                // One group per GameObject, while hand keeps every graphic for the handback.
                if (!targets.Contains(target)) targets.Add(target);
                hand.Add(graphic);
            }
            // The box must contain the very list and total texts the HUD exposes, or it is not the
            // expected box.
            if (!claimsList || !claimsTotal) return false;
            _stockGroups = new CanvasGroup[targets.Count];
            for (int i = 0; i < targets.Count; i++)
                _stockGroups[i] = targets[i].AddComponent<CanvasGroup>();
            _claims = new DeskSaleStockClaims<CanvasGroup>(
                _stockGroups, hand.ToArray(), Suppress, Release, StockHudHandback.HandBack);
            return true;
        }

        /// <summary>
        /// Under a theme, a layout change forces the next Refresh to repaint the current receipt.
        /// </summary>
        private void OnLayoutChanged() { if (_themeSlot.IsThemed) _paintedReceipt = null; }

        private void SetThemeBound(bool bind)
        {
            // Acting only on a real change keeps Bind and Unbind from running every frame.
            if (bind == _themeBound) return;
            _themeBound = bind;
            if (bind) _themeSlot.Bind(_rect);
            else _themeSlot.Unbind();
        }

        internal void OnThemePackagesChanged()
        {
            if (_stopped) return;
            // Resyncs an already bound slot, then refreshes at once instead of waiting for
            // LateUpdate.
            if (_themeBound) _themeSlot.SyncIfChanged();
            Refresh();
        }

        internal bool ThemeOwns(Transform target)
        {
            // IsChildOf also holds for this panel's own transform.
            return !_stopped && _themeSlot.IsThemed && target.IsChildOf(transform);
        }

        private void LateUpdate() { Refresh(); }

        internal void Refresh()
        {
            // Does nothing before Initialize has set _group and after ReleaseRenderer.
            if (_stopped || _group == null) return;
            try
            {
                DeskSaleReceiptModel model = DeskSaleHud.Model;
                // Expiring first means a receipt that has run out is already gone for the rest of
                // this pass.
                model.Expire(Time.time);

                ZENRIRIXOwnerInfo owner = ZENRIRIXOwner.OwnerOf(ZENRIRIXSurface.DeskSale);
                bool stockOwned = owner.Kind == ZENRIRIXOwnerKind.ExperienceTheme;
                // Live requires that the HUD still points at the same stock objects captured in
                // Initialize; if any of them is swapped, the renderer stays hidden.
                bool live = _viable && Hud != null
                            && _stockList != null && _stockTotal != null
                            && Hud.moneyRewardsListText == _stockList
                            && Hud.moneyRewardsTotalText == _stockTotal
                            && Hud.moneyRewardsAnimator == _stockAnimator
                            && _host != null
                            && _host.SourceCanvas != null;
                // The slot binds only when the renderer is live, the owner is the theme kind, and
                // a renderer package is registered for this surface.
                SetThemeBound(live && EventReceiptThemeRules.BindsSlot(
                    owner.Kind,
                    ZENRIRIXPackages.RendererFor(ZENRIRIXSurface.DeskSale) != null));

                ZENRIRIXHudView view = _themeSlot.Attachment as ZENRIRIXHudView;
                // A new attachment forces a repaint. A non-null one also clears the cue gate, so
                // the still-active receipt counts as new and plays its shown cue in the new view.
                if (!ReferenceEquals(view, _view))
                {
                    _view = view;
                    _paintedReceipt = null;
                    if (view != null) _cues.Clear();
                }
                bool themedView = view != null;

                // Visible needs ownership, liveness and a receipt the model reports active at this
                // time.
                bool visible = stockOwned && live && model.IsActive(Time.time);
                if (!visible)
                {
                    SetAlpha(0f);
                    if (view != null)
                    {
                        GameplayHudHost.SetPrefabLayerAlpha(ZENRIRIXSurface.DeskSale, 0f);
                        (view as SYVADEX.Themes.Immersive.IVisorDeskSaleView)?.SetVisible(false);
                    }
                    // Release hands the stock graphics back through the handback callback when the
                    // owner is not the theme kind, and releases them directly otherwise.
                    _claims?.Sync(false, owner.Kind != ZENRIRIXOwnerKind.ExperienceTheme);
                    // Cue state survives while a receipt exists but is hidden, so a pending shown
                    // cue can still fire once it becomes visible.
                    if (model.Active == null) _cues.Clear();
                    return;
                }

                // A destroyed added group leaves the stock box only partly controllable, so the
                // renderer gives up, hides, and releases its claims.
                for (int i = 0; i < _stockGroups.Length; i++)
                {
                    if (_stockGroups[i] == null)
                    {
                        _viable = false;
                        SetAlpha(0f);
                        _claims.Sync(false);
                        return;
                    }
                }
                // Content is painted before Sync(true) suppresses the stock box, so the takeover
                // never shows a blank receipt.
                if (view != null) PaintView(model.Active, view);
                else Paint(model.Active);
                _claims.Sync(true);

                // Suppression on any ancestor of either the stock text or this panel counts, even
                // if it comes from another holder.
                bool stockSuppressed = IsExternallySuppressed(_stockAncestors)
                    || IsExternallySuppressed(_customAncestors);
                // The receipt also follows the stock total's own active state, so it shows only
                // where the stock box would.
                bool stockShown = model.CanPresent(
                    stockOwned, live,
                    GameplayUiVisibility.IsVisible, stockSuppressed, Time.time)
                    && _stockTotal.gameObject.activeInHierarchy;
                // With a view, this panel stays at 0 and the prefab layer carries visibility.
                // Otherwise the panel copies the effective stock alpha.
                if (view != null)
                {
                    SetAlpha(0f);
                    GameplayHudHost.SetPrefabLayerAlpha(
                        ZENRIRIXSurface.DeskSale, stockShown ? 1f : 0f);
                    (view as SYVADEX.Themes.Immersive.IVisorDeskSaleView)?.SetVisible(stockShown);
                }
                else
                    SetAlpha(stockShown ? StockAlpha() : 0f);

                if (_cues.Take(model.Active, themedView, stockShown))
                    HudSurfaceSlotMotion.PlayCue(_themeSlot, ZENRIRIXMotion.DeskSaleShown);
                // The hide cue exists only for themed views and fires at most once per receipt.
                if (view != null && _cues.TakeHide(
                        model.Active, model.IsHideDue(Time.time)))
                    HudSurfaceSlotMotion.PlayCue(_themeSlot, ZENRIRIXMotion.DeskSaleHide);

                if (view != null)
                {
                    if (stockShown) view.SetScroll(model.ScrollFraction(Time.time));
                }
                else if (stockShown && _overflow > 0f)
                {
                    // Positive y moves the top-anchored text up. For example, content 400 high
                    // gives an overflow of 400 - 274 = 126, and a scroll fraction of 0.5 puts the
                    // text at y 63, revealing its lower lines.
                    Vector2 position = new Vector2(
                        0f, _overflow * model.ScrollFraction(Time.time));
                    // The position is written only when it actually changes.
                    if (_items.rectTransform.anchoredPosition != position)
                        _items.rectTransform.anchoredPosition = position;
                }
            }
            catch (Exception failure)
            {
                // Any fault leaves _viable false, so later passes stay hidden until the renderer
                // is rebuilt.
                _viable = false;
                SetAlpha(0f);
                _claims?.Sync(false);
                DeskSaleHud.LogFault(failure);
            }
        }

        private void PaintView(DeskSaleReceipt receipt, ZENRIRIXHudView view)
        {
            // The same receipt reference is painted only once; a null _paintedReceipt forces a
            // repaint.
            if (ReferenceEquals(receipt, _paintedReceipt)) return;
            _paintedReceipt = receipt;
            view.SetHeading(ReceiptTitle);
            view.SetRows(receipt.Rows);
            view.SetTotal(receipt.TotalLabelText, receipt.TotalValueText);
            view.SetScrollHint(receipt.ScrollHintText);
            (view as SYVADEX.Themes.Immersive.IVisorDeskSaleView)?.SetReceipt(receipt);
        }

        private void Paint(DeskSaleReceipt receipt)
        {
            float ratio = VanillaHudCanvasHost.ReferenceScaleRatio(_host.SourceCanvas);
            // Scale and offset follow the source canvas ratio, and are recomputed only when that
            // ratio changes. For example, a ratio of 2 gives scale 2 and position (-360, -20).
            if (!Mathf.Approximately(ratio, _ratio))
            {
                _ratio = ratio;
                _rect.localScale = new Vector3(ratio, ratio, 1f);
                _rect.anchoredPosition = new Vector2(-180f * ratio, -10f * ratio);
            }

            // Only the first plain paint finds _bare false; it styles the texts and forces a full
            // rewrite even for an already painted receipt.
            bool reset = !_bare;
            if (reset) ApplyBare();
            if (!ReferenceEquals(receipt, _paintedReceipt) || reset)
            {
                _paintedReceipt = receipt;
                _header.text = ReceiptTitle;
                _items.text = receipt.ItemsText;
                _total.text = receipt.TotalText;
                // Measures the item text at 550 wide with unbounded height, but never uses less
                // than the viewport height. Example: a 200-high text stays 274 with 0 overflow.
                float contentHeight = Mathf.Max(ListHeight,
                    _items.GetPreferredValues(receipt.ItemsText, 550f, float.PositiveInfinity).y);
                _items.rectTransform.sizeDelta = new Vector2(550f, contentHeight);
                _overflow = Mathf.Max(0f, contentHeight - ListHeight);
                // Applies the current scroll straight away, so a new receipt does not flash at the
                // top for one frame.
                _items.rectTransform.anchoredPosition = new Vector2(
                    0f, _overflow * DeskSaleHud.Model.ScrollFraction(Time.time));
                // The note shows the snapshot's line count only when the list overflows; otherwise
                // it is emptied.
                _scrollLabel.text = _overflow > 0f
                    ? receipt.Snapshot.LineCount.ToString(CultureInfo.InvariantCulture) + " item types · scrolling"
                    : string.Empty;
            }
        }

        private void ApplyBare()
        {
            _bare = true;
            _header.color = _items.color = _total.color = _scrollLabel.color = Color.white;
            _header.fontSize = 29f;
            _items.fontSize = 23f;
            _items.lineSpacing = 4f;
            _total.fontSize = 26f;
            _scrollLabel.fontSize = 15f;
        }

        private float StockAlpha()
        {
            // Multiplies alphas from the stock total upward and stops at a group that ignores its
            // parents, matching how canvas groups combine. Example: 0.5 and then 0.8 gives 0.4.
            float alpha = 1f;
            for (int i = 0; i < _stockAncestors.Length; i++)
            {
                CanvasGroup group = _stockAncestors[i];
                if (group == null) continue;
                alpha *= group.alpha;
                if (group.ignoreParentGroups) break;
            }
            return alpha;
        }

        private static bool IsExternallySuppressed(CanvasGroup[] groups)
        {
            for (int i = 0; i < groups.Length; i++)
                if (groups[i] != null && ZENRIRIXRegistry.IsSuppressed(groups[i]))
                    return true;
            return false;
        }

        private void SetAlpha(float alpha)
        {
            // A group the registry suppresses keeps the suppressor's alpha; otherwise the alpha is
            // written only when it differs.
            if (_group != null && !ZENRIRIXRegistry.IsSuppressed(_group)
                && _group.alpha != alpha) _group.alpha = alpha;
        }

        private static void Suppress(CanvasGroup group)
        {
            // Suppress and Release use the same key, so each release matches this renderer's own
            // suppression.
            ZENRIRIXRegistry.Suppress(group, "syvadex-desk-sale", null);
        }

        private static void Release(CanvasGroup group)
        {
            ZENRIRIXRegistry.Release(group, "syvadex-desk-sale");
        }

        internal void StandDown()
        {
            ReleaseRenderer();
            // Destroying the object triggers OnDestroy, whose second ReleaseRenderer call is
            // stopped by _stopped.
            UnityEngine.Object.Destroy(gameObject);
        }

        private void ReleaseRenderer()
        {
            if (_stopped) return;
            _stopped = true;
            // The flag is cleared directly so a later SetThemeBound cannot believe the slot is
            // still bound after this unbind.
            _themeBound = false;
            _themeSlot.Unbind();
            SetAlpha(0f);
            _claims?.Sync(false,
                ZENRIRIXOwner.OwnerOf(ZENRIRIXSurface.DeskSale).Kind != ZENRIRIXOwnerKind.ExperienceTheme);
            GameplayHudHost.LayoutChanged -= OnLayoutChanged;
            // Claims are released first; an added group the registry still reports as suppressed
            // is left in place rather than destroyed.
            for (int i = 0; i < _stockGroups.Length; i++)
            {
                CanvasGroup group = _stockGroups[i];
                if (group != null && !ZENRIRIXRegistry.IsSuppressed(group))
                    UnityEngine.Object.DestroyImmediate(group);
            }
            enabled = false;
        }

        private void OnDestroy()
        {
            ReleaseRenderer();
            // Tells DeskSaleHud this renderer is gone, after its own cleanup has run.
            DeskSaleHud.Detached(this);
        }

        private static RectTransform MakeRect(string name, Transform parent,
            float x, float y, float w, float h)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)o.transform;
            r.SetParent(parent, false);
            Place(r, x, y, w, h);
            return r;
        }

        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // Anchors and pivot sit at the parent's top-left, and y is measured downward, so y 70
            // becomes anchoredPosition.y -70.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        private static TMP_Text MakeText(string name, Transform parent, TMP_FontAsset font,
            float x, float y, float w, float h)
        {
            TextMeshProUGUI t = MakeRect(name, parent, x, y, w, h)
                .gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.raycastTarget = false;
            // Rich text is off so receipt strings render literally; wrapping with Overflow lets
            // the list grow in height for the viewport mask to clip.
            t.richText = false;
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.text = string.Empty;
            return t;
        }
    }
}
