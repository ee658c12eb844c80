/*
 * Replaces the game's three stock scrap-collected popup boxes with overlay cards on the gameplay
 * HUD host, and hides the matching stock chrome while a card is up. Harmony patches on HUDManager
 * feed static entry points. The DisplayNewScrapFound prefix stages the queued item in CardItems.
 * The postfix commits it, makes sure a driver exists for the current HUD and host, and reports the
 * new box index. The driver recomputes every card each LateUpdate and on ownership or
 * theme-package events, using a slot model for per-card transitions. Slots claim and release stock
 * canvas groups through the suppression registry under a single holder key. Install arms the
 * hooks; Teardown unsubscribes, stands the driver down and releases every suppression held under
 * that key.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class ScrapCollectedHud
    {
        /// <summary>
        /// Every suppression is taken under this one key, so Teardown and StandDown can drop all of
        /// them with a single ReleaseAll.
        /// </summary>
        private const string Holder = "syvadex-scrap-collected";
        /// <summary>
        /// Shared by every driver and kept when a driver is replaced; only ResetRound clears it.
        /// </summary>
        private static readonly ScrapCollectedCardItems CardItems = new ScrapCollectedCardItems();
        /// <summary>
        /// At most one live driver; Ensure replaces it when the HUD or host changes, and StandDown
        /// clears it only if it still points at that driver.
        /// </summary>
        private static ScrapCollectedDriver _driver;
        /// <summary>
        /// Remembers the Harmony instance already used, so calling Install again with it does not
        /// patch twice; a different instance patches again.
        /// </summary>
        private static HarmonyLib.Harmony _patchedBy;
        private static bool _subscribed;
        /// <summary>
        /// Gates every hook; Teardown leaves the patches applied, so after it they simply return
        /// early.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Only the first exception is logged; later ones are swallowed silently.
        /// </summary>
        private static bool _warned;

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            _installed = true;
            // A null harmony skips patching but still arms the hooks and subscribes to the events
            // below.
            if (harmony != null && !ReferenceEquals(harmony, _patchedBy))
            {
                _patchedBy = harmony;
                try { harmony.PatchAll(typeof(ScrapCollectedPatches)); }
                catch (Exception e) { Warn(e); }
            }
            // The event subscriptions are added once, however many times Install runs, until
            // Teardown removes them.
            if (_subscribed) return;
            _subscribed = true;
            HudSurfaceOwnership.OwnershipChanged += OnChanged;
            HudThemePackages.Changed += OnThemePackagesChanged;
        }

        internal static void Teardown()
        {
            _installed = false;
            if (_subscribed)
            {
                _subscribed = false;
                HudSurfaceOwnership.OwnershipChanged -= OnChanged;
                HudThemePackages.Changed -= OnThemePackagesChanged;
            }
            // StandDown also clears _driver, so a later Install followed by HUD start builds a
            // fresh driver.
            if (_driver != null) _driver.StandDown();
            HudSuppressionRegistry.ReleaseAll(Holder);
        }

        /// <summary>A new orbit: the debut notification and every tail is kept capture-scoped,
        /// so a stale stash from a previous round can never label a new card.</summary>
        internal static void ResetRound()
        {
            // Clears staged and committed card items first, then the driver's shown-card model, so
            // no item from the previous round can label a card in the next one.
            CardItems.Reset();
            if (_driver != null) _driver.ResetRound();
        }

        internal static void OnHudStart(HUDManager hud, int nextBoxIndex)
        {
            if (!_installed) return;
            try { Ensure(hud, nextBoxIndex); }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Runs before the stock method, while the item is still queued at the head of
        /// <c>itemsToBeDisplayed</c>. Reads only the official <c>ItemProperties</c> the grabbable
        /// already carries for the stock header — never through itemId or textLogs.
        /// </summary>
        internal static void OnStockPopupStarting(HUDManager hud, int nextBoxIndex)
        {
            if (!_installed) return;
            try { CaptureQueuedItem(hud, nextBoxIndex); }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Reads only the head of the queue; an empty queue, or an item without properties or a
        /// spawn prefab, records nothing.
        /// </summary>
        private static void CaptureQueuedItem(HUDManager hud, int nextBoxIndex)
        {
            var queue = hud != null ? hud.itemsToBeDisplayed : null;
            var item = queue != null && queue.Count > 0 ? queue[0] : null;
            if (item == null || item.itemProperties == null || item.itemProperties.spawnPrefab == null) return;
            string carriedBy = null;
            // For a ragdoll body, carriedBy becomes that player's username when both the ragdoll
            // and its player script exist; for any other item it stays null.
            bool isBody = item is RagdollGrabbableObject;
            if (isBody)
            {
                var body = ((RagdollGrabbableObject)item).ragdoll;
                var player = body != null ? body.playerScript : null;
                carriedBy = player != null ? player.playerUsername : null;
            }
            // The capture is keyed by the box index read before the stock method runs, and stays
            // staged until Commit in the postfix.
            CardItems.Capture(nextBoxIndex, new ScrapCollectedCardItem(
                item.itemProperties.itemName, item.scrapValue, item.itemProperties.twoHanded,
                isBody, carriedBy));
        }

        internal static void OnStockPopup(HUDManager hud, int nextBoxIndex)
        {
            if (!_installed) return;
            try
            {
                // Commit runs before Ensure, so the item is already readable through GetCardItem
                // when a newly built driver does its first Refresh.
                CardItems.Commit(nextBoxIndex);
                Ensure(hud, nextBoxIndex);
                // A local copy, so the null check and the call act on the same reference even if a
                // nested call replaces or clears _driver.
                var driver = _driver;
                if (driver != null) driver.StockDisplayed(nextBoxIndex);
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Every one of the three stock boxes must have its container, item container, header and
        /// value; if any is missing, no driver is built or replaced.
        /// </summary>
        private static void Ensure(HUDManager hud, int nextBoxIndex)
        {
            if (hud == null || hud.ScrapItemBoxes == null || hud.ScrapItemBoxes.Length < 3) return;
            for (int i = 0; i < 3; i++)
            {
                var stock = hud.ScrapItemBoxes[i];
                if (stock == null || stock.UIContainer == null
                    || stock.itemObjectContainer == null || stock.headerText == null || stock.valueText == null)
                    return;
            }

            var host = GameplayHudHost.Ensure(hud);
            if (host == null || host.RightStackLayer == null) return;
            // The same HUD and host keep the existing driver; any other pairing stands the old one
            // down before building a new one.
            if (_driver != null && ReferenceEquals(_driver.Hud, hud) && ReferenceEquals(_driver.Host, host)) return;
            if (_driver != null) _driver.StandDown();

            // A full-stretch rect under the right stack layer, placed first so that sibling layers
            // drawn later render over it.
            var go = new GameObject("ZENRIRIX_ScrapCollected", typeof(RectTransform));
            go.transform.SetParent(host.RightStackLayer, false);
            go.transform.SetAsFirstSibling();
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            _driver = go.AddComponent<ScrapCollectedDriver>();
            // Initialize builds one Slot per stock box, which relies on the parts checked above.
            _driver.Initialize(hud, host, nextBoxIndex);
        }

        private static void OnChanged()
        {
            try
            {
                var driver = _driver;
                // An ownership change can move the popup between themed and stock rendering, so
                // every card is recomputed.
                if (driver != null) driver.Refresh();
            }
            catch (Exception e) { Warn(e); }
        }

        private static void OnThemePackagesChanged()
        {
            try
            {
                var driver = _driver;
                if (driver != null) driver.OnThemePackagesChanged();
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Returns the driver only when the root is exactly its own transform and it has not ended;
        /// anything else gets null.
        /// </summary>
        internal static IScrapCollectedThemeHost FindThemeHost(Transform root)
        {
            var driver = _driver;
            if (driver == null || root == null || root != driver.transform || driver.Ended) return null;
            return driver;
        }

        internal static bool ThemeOwnsTransform(Transform target)
        {
            var driver = _driver;
            // True only while the driver is live and themed and the target lies under its
            // transform.
            return driver != null && target != null && driver.ThemeOwns(target);
        }

        /// <summary>
        /// Harmony injects the private nextBoxIndex field by name. The prefix sees it before the
        /// stock method moves it, and the postfix sees the value the stock method left.
        /// </summary>
        [HarmonyPatch]
        private static class ScrapCollectedPatches
        {
            [HarmonyPatch(typeof(HUDManager), "Start"), HarmonyPostfix]
            private static void StartPostfix(HUDManager __instance, int ___nextBoxIndex)
            { OnHudStart(__instance, ___nextBoxIndex); }

            [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound"), HarmonyPrefix]
            private static void DisplayPrefix(HUDManager __instance, int ___nextBoxIndex)
            { OnStockPopupStarting(__instance, ___nextBoxIndex); }

            /// <summary>
            /// Priority.Last makes this postfix run after other postfixes on the same method.
            /// </summary>
            [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound"), HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void DisplayPostfix(HUDManager __instance, int ___nextBoxIndex)
            { OnStockPopup(__instance, ___nextBoxIndex); }
        }

        /// <summary>
        /// Owns the overlay GameObject and the three slots. It acts as the theme host for the scrap
        /// popup surface and stays inert once StandDown sets _ended.
        /// </summary>
        internal sealed class ScrapCollectedDriver : MonoBehaviour, IScrapCollectedThemeHost
        {
            /// <summary>
            /// Decides per card, from the observed spawned model and the ownership state, whether
            /// to show, claim, release or tint on handback.
            /// </summary>
            private readonly ScrapCollectedSlotModel<Transform> _model = new ScrapCollectedSlotModel<Transform>();
            private readonly Slot[] _slots = new Slot[3];
            /// <summary>
            /// Reused corner buffer for Place, so positioning allocates nothing per frame.
            /// </summary>
            private readonly Vector3[] _corners = new Vector3[4];
            private readonly HudSurfaceSlot _themeSlot = new HudSurfaceSlot(HudSurface.ScrapPopup);
            private bool _ended;
            private int _nextBoxIndex;
            private bool _themeBound;
            /// <summary>
            /// Decides on which refresh a card's show cue fires, based on the cards StockDisplayed
            /// reported.
            /// </summary>
            private readonly ScrapCollectedCueGate _cues = new ScrapCollectedCueGate();
            /// <summary>
            /// Is -1 except during PlayShowCue; CueCard exposes it to the theme renderer.
            /// </summary>
            private int _cueCard = -1;

            internal HUDManager Hud { get; private set; }
            internal GameplayHudHost Host { get; private set; }

            internal void Initialize(HUDManager hud, GameplayHudHost host, int nextBoxIndex)
            {
                Hud = hud;
                Host = host;
                _nextBoxIndex = nextBoxIndex;
                for (int i = 0; i < _slots.Length; i++)
                    _slots[i] = new Slot(this, hud.ScrapItemBoxes[i], i);
                // Removed again in StandDown; a layout change only refreshes the theme slot.
                GameplayHudHost.LayoutChanged += OnLayoutChanged;
                Refresh();
            }

            private void OnLayoutChanged()
            {
                _themeSlot.Refresh();
            }

            /// <summary>
            /// The dial shifted. Pin the incoming slot to the spawned scrap model if the game
            /// exposes it.
            /// </summary>
            internal void StockDisplayed(int nextBoxIndex)
            {
                // A repeated index is ignored. ResetRound sets -1, so the first report after a
                // reset always counts.
                if (_ended || Hud == null || nextBoxIndex == _nextBoxIndex) return;
                _nextBoxIndex = nextBoxIndex;
                int card = ScrapCollectedCards.CardFor(nextBoxIndex);
                _cues.Displayed(card);
                var slot = _slots[card];
                // Only a model transform different from the last one observed counts as a new
                // display for this card.
                var child = slot.FindNewestSpawnedChild();
                if (child != null && !ReferenceEquals(child, slot.ObservedChild))
                {
                    slot.ObservedChild = child;
                    _model.Displayed(card, child);
                }
                Refresh();
            }

            /// <summary>
            /// Syncs theme binding with ownership and package state, then applies each card's
            /// transition. In a transition carrying both flags, release runs before show, so the
            /// card ends up visible and re-claimed.
            /// </summary>
            internal void Refresh()
            {
                if (_ended || Hud == null || Host == null) return;
                var owner = HudSurfaceOwnership.OwnerOf(HudSurface.ScrapPopup);
                bool themed = HudThemePackages.RendererFor(HudSurface.ScrapPopup) != null;
                bool bindTheme = EventReceiptThemeRules.BindsSlot(owner.Kind, themed);
                SetThemeBound(bindTheme);
                // Read the slot, not the local request: a set that failed verification leaves
                // the slot unthemed, and the chrome must follow what is actually on screen.
                bool themedActive = _themeSlot.IsThemed;

                for (int i = 0; i < _slots.Length; i++)
                {
                    var slot = _slots[i];
                    if (slot == null) continue;
                    // Arguments are the live model, whether the theme is bound, whether no owner
                    // holds the surface, and whether the stock box is active.
                    var transition = _model.Update(i, slot.LiveChild, bindTheme, owner.Kind == HudSurfaceOwnerKind.None, slot.SourceVisible);
                    if (transition.Release) slot.Hide(transition.TintOnHandback);
                    if (transition.Show) slot.Show(transition.Claim, themedActive);
                    // Evaluated on every pass, including when the card is not shown, so the gate
                    // sees each refresh.
                    if (_cues.Take(i, themedActive, transition.Show)) PlayShowCue(i);
                }
            }

            private void SetThemeBound(bool bind)
            {
                // Binds or unbinds only when the requested state changes.
                if (bind == _themeBound) return;
                _themeBound = bind;
                if (bind) _themeSlot.Bind(transform);
                else _themeSlot.Unbind();
            }

            internal void OnThemePackagesChanged()
            {
                if (_ended) return;
                // Synced only while bound; Refresh then reapplies slot state against the new
                // packages.
                if (_themeBound) _themeSlot.SyncIfChanged();
                Refresh();
            }

            /// <summary>
            /// _cueCard names the card for the theme host during the cue; finally restores -1 even
            /// if the cue throws.
            /// </summary>
            private void PlayShowCue(int card)
            {
                _cueCard = card;
                try { HudSurfaceSlotMotion.PlayCue(_themeSlot, HudMotionCue.NotificationShow); }
                finally { _cueCard = -1; }
            }

            internal bool Ended { get { return _ended; } }

            internal bool ThemeOwns(Transform target)
            {
                return !_ended && _themeSlot.IsThemed && target.IsChildOf(transform);
            }

            int IScrapCollectedThemeHost.CardCount { get { return _slots.Length; } }

            /// <summary>
            /// The card accessors do not check the index; any value outside 0 to 2 throws.
            /// </summary>
            RectTransform IScrapCollectedThemeHost.GetCardRect(int index) { return _slots[index].Frame; }

            TextMeshProUGUI IScrapCollectedThemeHost.GetCardHeader(int index) { return _slots[index].Header; }

            TextMeshProUGUI IScrapCollectedThemeHost.GetCardValue(int index) { return _slots[index].Value; }

            ScrapCollectedCardItem? IScrapCollectedThemeHost.GetCardItem(int index)
            {
                ScrapCollectedCardItem item;
                // Null when CardItems holds nothing for that index.
                return CardItems.TryGet(index, out item) ? (ScrapCollectedCardItem?)item : null;
            }

            Transform IScrapCollectedThemeHost.GetCardItemAnchor(int index) { return _slots[index].ItemAnchor; }

            int IScrapCollectedThemeHost.CueCard { get { return _cueCard; } }

            /// <summary>
            /// Refreshing every frame lets the overlay follow the stock popup's movement and fade;
            /// a throw goes to Warn and the next frame tries again.
            /// </summary>
            private void LateUpdate()
            {
                if (_ended) return;
                try { Refresh(); } catch (Exception e) { Warn(e); }
            }

            /// <summary>Forget the previous orbit's shown notifications without tearing the HUD down.</summary>
            internal void ResetRound()
            {
                if (_ended) return;
                _model.Clear();
                _cues.Clear();
                _nextBoxIndex = -1;
                for (int i = 0; i < _slots.Length; i++) _slots[i].Hide(false);
            }

            /// <summary>
            /// Guarded by _ended, so the OnDestroy call triggered by Destroy below does nothing a
            /// second time.
            /// </summary>
            internal void StandDown()
            {
                if (_ended) return;
                _ended = true;
                _themeBound = false;
                _themeSlot.Unbind();
                GameplayHudHost.LayoutChanged -= OnLayoutChanged;
                // Hide runs before RemoveAddedGroups, so this slot's suppressions are released
                // before it tries to remove its added canvas groups.
                for (int i = 0; i < _slots.Length; i++)
                {
                    _slots[i]?.Hide(false);
                    _slots[i]?.RemoveAddedGroups();
                }
                // Clears the static reference only if it still names this driver, so a newer
                // driver is never dropped.
                if (ReferenceEquals(_driver, this)) _driver = null;
                HudSuppressionRegistry.ReleaseAll(Holder);
                enabled = false;
                Destroy(gameObject);
            }

            private void OnDestroy()
            {
                StandDown();
            }

            /// <summary>
            /// Copies the source's world rect into the target's parent space, relying on the
            /// target's center anchors and pivot from MakeRect. For example, local corners (10,20)
            /// and (110,60) give anchoredPosition (60,40) and sizeDelta (100,40).
            /// </summary>
            private void Place(RectTransform target, RectTransform source)
            {
                source.GetWorldCorners(_corners);
                var c = (RectTransform)target.parent;
                var c0 = c.InverseTransformPoint(_corners[0]);
                var c2 = c.InverseTransformPoint(_corners[2]);
                target.anchoredPosition = new Vector2((c0.x + c2.x) * 0.5f, (c0.y + c2.y) * 0.5f);
                target.sizeDelta = new Vector2(Mathf.Abs(c2.x - c0.x), Mathf.Abs(c2.y - c0.y));
            }

            /// <summary>
            /// Mirrors one stock box: an overlay frame with header and value copies, plus what it
            /// suppressed or disabled in the stock box so it can undo it.
            /// </summary>
            private sealed class Slot
            {
                private readonly ScrapCollectedDriver _owner;
                private readonly ScrapItemHUDDisplay _stock;
                private readonly RectTransform _frame;
                private readonly TextMeshProUGUI _header;
                private readonly TextMeshProUGUI _value;
                private readonly CanvasGroup _frameGroup;
                /// <summary>
                /// _groups/_addedGroups and _ancestorGraphics/_originalGraphicEnabled are parallel
                /// lists whose indexes line up.
                /// </summary>
                private readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
                private readonly List<bool> _addedGroups = new List<bool>();
                private readonly List<Graphic> _ancestorGraphics = new List<Graphic>();
                private readonly List<bool> _originalGraphicEnabled = new List<bool>();
                /// <summary>
                /// Canvas groups above the stock header, up to but not including the source canvas;
                /// their alphas multiply into the frame alpha.
                /// </summary>
                private readonly List<CanvasGroup> _animatedGroups = new List<CanvasGroup>();
                private bool _claimed;
                /// <summary>
                /// The claimed stock graphics and texts, handed to StockHudHandback when the card
                /// closes tinted.
                /// </summary>
                private object[] _scope;
                private bool _themedApplied;
                private bool _bare;
                internal Transform ObservedChild;

                internal RectTransform Frame { get { return _frame; } }
                internal TextMeshProUGUI Header { get { return _header; } }
                internal TextMeshProUGUI Value { get { return _value; } }
                internal Transform ItemAnchor { get { return _stock.itemObjectContainer; } }
                /// <summary>
                /// Unity's overloaded comparison turns a destroyed transform into a real null here.
                /// </summary>
                internal Transform LiveChild { get { return ObservedChild != null ? ObservedChild : null; } }

                /// <summary>
                /// Scans from the last child down and returns the first whose name ends in
                /// "(Clone)", the suffix Unity gives instantiated objects; with none, it returns
                /// null.
                /// </summary>
                internal Transform FindNewestSpawnedChild()
                {
                    var anchor = _stock.itemObjectContainer;
                    if (anchor == null) return null;
                    for (int i = anchor.childCount - 1; i >= 0; i--)
                    {
                        var child = anchor.GetChild(i);
                        if (child != null && child.name.EndsWith("(Clone)", StringComparison.Ordinal))
                            return child;
                    }
                    return null;
                }

                internal bool SourceVisible
                {
                    get
                    {
                        // Needs the stock container active in the hierarchy and both stock texts
                        // present.
                        return _stock.UIContainer != null && _stock.UIContainer.gameObject.activeInHierarchy
                            && _stock.headerText != null && _stock.valueText != null;
                    }
                }

                internal Slot(ScrapCollectedDriver owner, ScrapItemHUDDisplay stock, int index)
                {
                    _owner = owner;
                    _stock = stock;
                    ObservedChild = FindNewestSpawnedChild();
                    _frame = MakeRect("ScrapSlot" + index, owner.transform);
                    _header = MakeText("Collected item", _frame, stock.headerText);
                    _value = MakeText("Collected value", _frame, stock.valueText);
                    _frameGroup = _frame.gameObject.AddComponent<CanvasGroup>();
                    // Walks up from the header's parent. If the source canvas is not an ancestor,
                    // the walk continues to the scene root.
                    for (var p = stock.headerText.transform.parent;
                         p != null && p != owner.Host.SourceCanvas.transform; p = p.parent)
                    {
                        var g = p.GetComponent<CanvasGroup>();
                        if (g != null) _animatedGroups.Add(g);
                    }
                    // Stays hidden until the model first asks Show.
                    _frame.gameObject.SetActive(false);
                    CaptureStockChrome();
                }

                /// <summary>
                /// Takes only the container itself or its direct children that are the header, the
                /// value, or named "BG" or "Frame". One that wraps the item container is only
                /// disabled; one that neither wraps nor sits inside it gets its canvas group
                /// claimed; one inside it is left alone.
                /// </summary>
                private void CaptureStockChrome()
                {
                    var all = _stock.UIContainer.GetComponentsInChildren<Graphic>(true);
                    var scoped = new List<object>(4);
                    for (int i = 0; i < all.Length; i++)
                    {
                        var g = all[i];
                        if (g == null) continue;
                        bool insideWrapper = g.transform.parent == _stock.UIContainer
                            || g.transform == _stock.UIContainer;
                        if (!insideWrapper) continue;
                        bool isOurs = g == (Graphic)_stock.headerText || g == (Graphic)_stock.valueText
                            || g.name == "BG" || g.name == "Frame";
                        if (!isOurs) continue;
                        bool inside = g.transform.IsChildOf(_stock.itemObjectContainer);
                        bool contains = _stock.itemObjectContainer.IsChildOf(g.transform);
                        if (ScrapCollectedChromeTarget.HideGraphicOnly(inside, contains))
                        {
                            _ancestorGraphics.Add(g);
                            _originalGraphicEnabled.Add(g.enabled);
                            scoped.Add(g);
                            continue;
                        }
                        if (!ScrapCollectedChromeTarget.ClaimCanvasGroup(inside, contains)) continue;
                        var group = g.GetComponent<CanvasGroup>();
                        bool added = group == null;
                        // A canvas group is added when missing, and the added flag records this so
                        // RemoveAddedGroups can later remove only those.
                        if (added) group = g.gameObject.AddComponent<CanvasGroup>();
                        _groups.Add(group);
                        _addedGroups.Add(added);
                        scoped.Add(g);
                    }
                    // Also picks up a header or value text that is not a direct child of the
                    // container and so was skipped above.
                    CaptureText(_stock.headerText, scoped);
                    CaptureText(_stock.valueText, scoped);
                    _scope = scoped.ToArray();
                }

                private void CaptureText(TextMeshProUGUI text, List<object> scoped)
                {
                    if (text == null || scoped.Contains(text)) return;
                    // A text that lies inside the item container, or contains it, is never
                    // claimed.
                    if (text.transform.IsChildOf(_stock.itemObjectContainer)
                        || _stock.itemObjectContainer.IsChildOf(text.transform)) return;
                    var group = text.GetComponent<CanvasGroup>();
                    bool added = group == null;
                    if (added) group = text.gameObject.AddComponent<CanvasGroup>();
                    _groups.Add(group);
                    _addedGroups.Add(added);
                    scoped.Add(text);
                }

                internal void Show(bool claim, bool themed)
                {
                    // A claim suppresses every captured group and disables wrapping graphics.
                    // Without a claim, only groups whose alpha has risen above zero are suppressed
                    // again.
                    if (claim)
                    {
                        for (int i = 0; i < _groups.Count; i++)
                            HudSuppressionRegistry.Suppress(_groups[i], Holder);
                        for (int i = 0; i < _ancestorGraphics.Count; i++)
                            if (_ancestorGraphics[i] != null) _ancestorGraphics[i].enabled = false;
                        _claimed = true;
                    }
                    else
                    {
                        for (int i = 0; i < _groups.Count; i++)
                            if (_groups[i] != null && _groups[i].alpha != 0f)
                                HudSuppressionRegistry.Suppress(_groups[i], Holder);
                    }
                    if (!_frame.gameObject.activeSelf) _frame.gameObject.SetActive(true);
                    if (themed != _themedApplied) ApplyThemed(themed);
                    _owner.Place(_frame, _stock.UIContainer);
                    _owner.Place(_header.rectTransform, _stock.headerText.rectTransform);
                    _owner.Place(_value.rectTransform, _stock.valueText.rectTransform);
                    // Texts are assigned only when they differ, which avoids a rebuild on every
                    // frame.
                    if (_header.text != _stock.headerText.text) _header.text = _stock.headerText.text;
                    if (_value.text != _stock.valueText.text) _value.text = _stock.valueText.text;
                    // Unthemed cards mirror the stock font size and alignment each frame; themed
                    // cards leave styling to the theme.
                    if (!themed)
                    {
                        if (!_bare) ApplyBare();
                        float headerSize = _stock.headerText.fontSize, valueSize = _stock.valueText.fontSize;
                        if (_header.fontSize != headerSize) _header.fontSize = headerSize;
                        if (_value.fontSize != valueSize) _value.fontSize = valueSize;
                        if (_header.alignment != _stock.headerText.alignment) _header.alignment = _stock.headerText.alignment;
                        if (_value.alignment != _stock.valueText.alignment) _value.alignment = _stock.valueText.alignment;
                    }
                    // Frame alpha is the stock header's alpha times every animated ancestor
                    // group's alpha, for example 0.8 × 0.5 = 0.4.
                    float alpha = _stock.headerText.color.a;
                    for (int i = 0; i < _animatedGroups.Count; i++)
                        if (_animatedGroups[i] != null) alpha *= _animatedGroups[i].alpha;
                    if (_frameGroup.alpha != alpha) _frameGroup.alpha = alpha;
                }

                private void ApplyThemed(bool themed)
                {
                    // Clearing _bare makes a later switch back to unthemed reapply the white text
                    // colour.
                    _themedApplied = themed;
                    _bare = false;
                }

                private void ApplyBare()
                {
                    _bare = true;
                    _header.color = _value.color = Color.white;
                }

                internal void Hide(bool tintStock)
                {
                    // The frame is always hidden; the claim is undone only if this slot currently
                    // holds one.
                    if (_frame != null && _frame.gameObject.activeSelf) _frame.gameObject.SetActive(false);
                    if (!_claimed) return;
                    _claimed = false;
                    if (tintStock)
                    {
                        // The card is closing: hand the stock popup back tinted out, the way
                        // every other claimed surface fades.
                        StockHudHandback.HandBack(_scope, Release);
                        return;
                    }
                    Release();
                }

                private void Release()
                {
                    // Releases this holder's suppressions and restores each disabled graphic to
                    // its recorded enabled state.
                    for (int i = 0; i < _groups.Count; i++)
                        HudSuppressionRegistry.Release(_groups[i], Holder);
                    for (int i = 0; i < _ancestorGraphics.Count; i++)
                    {
                        var graphic = _ancestorGraphics[i];
                        if (graphic != null) graphic.enabled = _originalGraphicEnabled[i];
                    }
                }

                internal void RemoveAddedGroups()
                {
                    for (int i = 0; i < _groups.Count; i++)
                    {
                        var group = _groups[i];
                        // Destroys only the groups this slot added, and skips any group still
                        // suppressed under any holder.
                        if (_addedGroups[i] && group != null && !HudSuppressionRegistry.IsSuppressed(group))
                            UnityEngine.Object.DestroyImmediate(group);
                    }
                }
            }
            /// <summary>
            /// Center anchors and pivot, which Place depends on.
            /// </summary>
            private static RectTransform MakeRect(string name, Transform parent)
            { var go = new GameObject(name, typeof(RectTransform)); var r=(RectTransform)go.transform; r.SetParent(parent,false); r.anchorMax=r.anchorMin=new Vector2(.5f,.5f); r.pivot=new Vector2(.5f,.5f); return r; }
            /// <summary>
            /// Copies the stock text's font, material, style, alignment, wrapping and overflow;
            /// raycastTarget is off so the copy does not catch pointer raycasts.
            /// </summary>
            private static TextMeshProUGUI MakeText(string name, Transform parent, TextMeshProUGUI stock)
            { var t=MakeRect(name,parent).gameObject.AddComponent<TextMeshProUGUI>(); t.raycastTarget=false; t.font=stock.font; t.fontSharedMaterial=stock.fontSharedMaterial; t.fontStyle=stock.fontStyle; t.alignment=stock.alignment; t.enableWordWrapping=stock.enableWordWrapping; t.overflowMode=stock.overflowMode; return t; }
        }

        private static void Warn(Exception e)
        {
            // One log line for the first failure; every later exception is dropped.
            if (_warned) return;
            _warned = true;
            var l = UiPlugin.Log;
            if (l != null) l.LogWarning($"[SYVADEX] Scrap popup chrome failed (further failures are not logged): {e}");
        }
    }

    /// <summary>
    /// Classifies stock chrome relative to the item container. Inside it means untouched, wrapping
    /// it means disable the graphic only, and neither means claim its canvas group.
    /// </summary>
    internal static class ScrapCollectedChromeTarget
    {
        /// <summary>A claimable canvas group neither encloses the item hologram nor
        /// is enclosed by it: claiming one that does would alpha-0 the rendering itself.</summary>
        internal static bool ClaimCanvasGroup(bool insideHologram, bool containsHologram)
        {
            return !insideHologram && !containsHologram;
        }

        /// <summary>A host chrome graphic wrapping the hologram alpha-0s only itself.</summary>
        internal static bool HideGraphicOnly(bool insideHologram, bool containsHologram)
        {
            return !insideHologram && containsHologram;
        }
    }

    /// <summary>
    /// One card's outcome from the slot model, which Refresh applies: release then hide, show with
    /// or without a claim, and whether the handback is tinted.
    /// </summary>
    internal readonly struct ScrapCollectedSlotTransition
    {
        internal ScrapCollectedSlotTransition(bool show, bool claim, bool release, bool tintOnHandback)
        { Show = show; Claim = claim; Release = release; TintOnHandback = tintOnHandback; }

        internal readonly bool Show;
        internal readonly bool Claim;
        internal readonly bool Release;
        internal readonly bool TintOnHandback;
    }
}
