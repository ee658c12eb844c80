/*
 * Keeps the game's control-tip column in step with whoever owns the ControlTips surface, using
 * only static state shared by all its methods. The Record methods run as the game writes tips:
 * they stamp the writes into Provenance and, through Wrote, mark activity for idle fading and the
 * stock rewrite. Tick runs each frame and passes Refresh to Vanilla.Sync as the callback, so the
 * handover happens inside that sync. Refresh makes sure the host exists, binds or unbinds the
 * theme slot, and then either replays composed rows into a theme's view, writes composed lines
 * into the stock column, or gives owned stock lines back. ResetForSession returns every stock part
 * to the game, and Shutdown also destroys both hosts and uninstalls the hooks.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZENRIRIX.Compatibility;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// <summary>
    /// The control-tip column in the chosen Control Tip Style. It records what the game writes to
    /// its tip lines, and each frame hands the column to whoever owns the ControlTips surface:
    /// a theme's prompt view (rows composed here and replayed into it, stock lines hidden), the
    /// stock column with our persistent prompts added (Native), the stock column moved clear of a
    /// reserved top (vanilla stock), or the vanilla lines posed as Straightened or Minimal.
    /// Control Tips = Never hides the block through ControlTipsNeverHold.
    /// </summary>
    internal static class ZenririxPromptOverlay
    {
        internal const string HostName = "SYVADEX_PromptOverlayCanvas";
        /// <summary>
        /// PrefabHost creates its container under this name; EnsureHost uses HostName for the
        /// canvas host.
        /// </summary>
        internal const string PrefabHostName = "SYVADEX_PromptPrefabHost";

        /// <summary>
        /// SyncSlot binds this slot to _host, and Refresh reads its Attachment as the theme's tips
        /// view.
        /// </summary>
        private static readonly HudSurfaceSlot Slot = new HudSurfaceSlot(HudSurface.ControlTips);
        /// <summary>
        /// The composer holds at most MaxLines lines, trims text with Normalize and rewrites
        /// binding glyphs; its third argument is a predicate that returns false for every input.
        /// </summary>
        private static readonly PromptComposer Composer = new PromptComposer(
            PromptPrefabReplay.MaxLines, Normalize, _ => false, ControlTipBindingGlyphs.Rewrite);
        private static readonly ControlTipProvenance Provenance = new ControlTipProvenance();
        private static readonly PromptPrefabReplay.RowMemory Rows = new PromptPrefabReplay.RowMemory();
        private static readonly ControlTipIdle IdleRow = new ControlTipIdle();
        private static readonly PromptStockPresentation Stock = new PromptStockPresentation();
        private static readonly PromptStockTipLines StockTips = new PromptStockTipLines(PromptPrefabReplay.MaxLines);
        private static readonly PromptStockColumnOffset ColumnOffset = new PromptStockColumnOffset();
        private static readonly PromptCursorSuppression CursorClaim = new PromptCursorSuppression();
        private static readonly PromptSourceStyles SourceStyles = new PromptSourceStyles();
        private static readonly VanillaTooltipPresentation Vanilla = new VanillaTooltipPresentation(LabelHost);
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive, and setting an existing key
        /// replaces its text.
        /// </summary>
        private static readonly Dictionary<string, string> Persistent = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Lines and TipRows are scratch buffers reused every frame; only the first count entries
        /// returned by the composer are valid.
        /// </summary>
        private static readonly string[] Lines = new string[PromptPrefabReplay.MaxLines];
        private static readonly ControlTipRow[] TipRows = new ControlTipRow[PromptPrefabReplay.MaxLines];

        private static bool _installed;
        private static HUDManager _hud;
        private static PlayerControllerB _player;
        private static RectTransform _host;
        private static Transform _prefabHost;
        private static Transform _pauseAnchor;
        /// <summary>
        /// A value of -1 means no activity has been seen yet; ResetForSession puts it back.
        /// </summary>
        private static float _lastActivityAt = -1f;
        private static float _layerAlpha;
        /// <summary>
        /// Set by Wrote and cleared by Refresh right after the stock sync, so it covers only the
        /// writes since the last Refresh.
        /// </summary>
        private static bool _vanillaWrote;
        /// <summary>
        /// Tracks the cursor tip whose style SourceStyles captured, so that a change of tip
        /// restores the old style before capturing the new one.
        /// </summary>
        private static TextMeshProUGUI _silencedCursorTip;

        /// <summary>The prompt layer's own alpha before idle and HUD opacity: 0 while the gameplay HUD is hidden.</summary>
        internal static float TipsLayerAlpha() => _layerAlpha;

        /// <summary>The newest prompt prefab instance, whose line groups HUD opacity carries; null without one.</summary>
        internal static Transform OpacityLines
            => _prefabHost != null && _prefabHost.childCount > 0 ? _prefabHost.GetChild(_prefabHost.childCount - 1) : null;

        /// <summary>Whether a surface root is this overlay's prompt host.</summary>
        internal static bool IsPromptHost(Transform root) => root != null && _host != null && root == _host;

        /// <summary>
        /// The host a theme's prompt prefab is instantiated under: one child of the given prefab
        /// parent that holds only prompt instances, so its last child is the newest.
        /// </summary>
        internal static Transform PrefabHost(Transform parent)
        {
            if (parent == null) return null;
            // A new host is made when none is cached or the cached one sits under another parent;
            // only one prefab host is cached at a time.
            if (_prefabHost == null || _prefabHost.parent != parent)
            {
                var host = new GameObject(PrefabHostName, typeof(RectTransform)).GetComponent<RectTransform>();
                // Passing false to SetParent keeps the host's local layout instead of its world
                // position.
                host.SetParent(parent, false);
                VanillaHudCanvasHost.Stretch(host);
                _prefabHost = host;
            }
            return _prefabHost;
        }

        /// <summary>The prompt subtree never takes the preset tint; the stock tips don't while a theme draws them.</summary>
        internal static bool BlocksPresetTint(Graphic graphic)
        {
            if (graphic == null) return false;
            Transform node = graphic.transform;
            // Covers graphics under either the overlay host or the prefab host.
            bool subtree = (_host != null && node.IsChildOf(_host)) || (_prefabHost != null && node.IsChildOf(_prefabHost));
            HUDManager hud = _hud;
            // The hold fill image is matched by reference, and the stock tip lines are matched
            // through Array.IndexOf on controlTipLines.
            bool tipTarget = hud != null && (ReferenceEquals(graphic, hud.holdInteractionFillAmount)
                || (graphic is TextMeshProUGUI text && hud.controlTipLines != null && Array.IndexOf(hud.controlTipLines, text) >= 0));
            return PromptPresentationPolicy.BlocksPresetTint(subtree, tipTarget, HudSurfaceOwnership.OwnerOf(HudSurface.ControlTips));
        }

        internal static void SetPersistentPrompt(string key, string text)
        {
            // A null key is ignored; the text itself may be null.
            if (key == null) return;
            Persistent[key] = text;
            // Setting a prompt counts as activity for the idle fade in Replay. Clearing one does
            // not.
            _lastActivityAt = Time.time;
        }

        internal static void ClearPersistentPrompt(string key)
        {
            // Removing a key that was never set does nothing.
            if (key != null) Persistent.Remove(key);
        }

        internal static void RecordNewHud(HUDManager hud)
        {
            // Provenance is reset against the new HUD's tip lines, and the stock-line and composer
            // caches are dropped because they belong to the previous HUD.
            Install();
            _hud = hud;
            Provenance.Reset(hud != null ? hud.controlTipLines : null);
            StockTips.Forget();
            Composer.ClearCache();
        }

        internal static void RecordControlTip(HUDManager hud, int toolTipNumber, bool clearAllOther)
        {
            // The frame count is stored with each write so that composition can tell writes from
            // the current frame apart.
            Provenance.ChangeControlTip(hud != null ? hud.controlTipLines : null, toolTipNumber, clearAllOther, Time.frameCount);
            Wrote();
        }

        internal static void RecordControlTipMultiple(HUDManager hud, string[] allLines, bool holdingItem)
        {
            Provenance.ChangeControlTipMultiple(hud != null ? hud.controlTipLines : null, allLines, holdingItem, Time.frameCount);
            Wrote();
        }

        internal static void RecordControlTipsCleared()
        {
            Provenance.Clear(Time.frameCount);
            Wrote();
        }

        /// <summary>An escape prompt in slot 0 pins the tips as a critical prompt.</summary>
        internal static void ObserveCriticalFallback(HUDManager hud, bool clearingSlot0Write)
        {
            TextMeshProUGUI[] lines = hud != null ? hud.controlTipLines : null;
            // Passes slot 0's text, or null when the HUD, the lines array or slot 0 is missing.
            ControlTipCriticalFallback.Observe(lines != null && lines.Length > 0 && lines[0] != null ? lines[0].text : null,
                clearingSlot0Write);
        }

        internal static void Apply(HUDManager hud)
        {
            if (hud == null) return;
            Install();
            _hud = hud;
            // Refresh is passed as a callback, so the handover runs inside the vanilla sync.
            Vanilla.Sync(hud, Refresh);
        }

        internal static void Apply(PlayerControllerB player)
        {
            // Only the local player's controller is accepted; any other player is ignored.
            if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return;
            _player = player;
            HUDManager hud = HUDManager.Instance;
            if (hud != null) Apply(hud);
        }

        /// <summary>Per frame, after the local player's LateUpdate.</summary>
        internal static void Tick()
        {
            Install();
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            _hud = hud;
            // Read again every frame and may be null, for example before a local player exists.
            _player = GameNetworkManager.Instance?.localPlayerController;
            ControlTipsNeverHold.Sync(hud.Tooltips);
            ControlTipBindingGlyphs.Refresh(InputSystem.actions,
                StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController);
            Vanilla.Sync(hud, Refresh);
            float reserved = ContractHudLayoutBridge.GetReservedPromptTop();
            // Tips are posed as visible only while the gameplay UI shows and Control Tips does not
            // hide them.
            Vanilla.Tick(hud, GameplayUiVisibility.IsVisible && !ControlTipsVisibility.HidesTips,
                VanillaTooltipPolicy.MinimalTop(reserved, ContractHudLayoutBridge.GetStackedPromptTop()));
        }

        internal static void ResetForSession()
        {
            // Release runs before _hud is dropped, so the stock lines of the current HUD are the
            // ones given back.
            Release(_hud);
            Slot.Unbind();
            ControlTipsNeverHold.ResetForSession();
            Composer.ClearCache();
            _lastActivityAt = -1f;
            _layerAlpha = 0f;
            _vanillaWrote = false;
            _player = null;
        }

        internal static void Shutdown()
        {
            ResetForSession();
            Vanilla.Release();
            // Destroying the host GameObjects also takes away every prompt prefab instance beneath
            // them.
            if (_host != null) UnityEngine.Object.Destroy(_host.gameObject);
            if (_prefabHost != null) UnityEngine.Object.Destroy(_prefabHost.gameObject);
            _host = null;
            _prefabHost = null;
            _pauseAnchor = null;
            _hud = null;
            // Guards the hook shutdown, so a Shutdown before Install, or a second Shutdown, skips
            // it.
            if (!_installed) return;
            _installed = false;
            ControlTipsNeverHold.Shutdown();
            ControlTipBindingGlyphs.Shutdown();
        }

        private static void Install()
        {
            // Install is idempotent and is called from RecordNewHud, Apply and Tick, so the first
            // of those calls installs the hooks.
            if (_installed) return;
            _installed = true;
            ControlTipsNeverHold.Initialize();
            ControlTipBindingGlyphs.Initialize();
        }

        private static void Wrote()
        {
            _vanillaWrote = true;
            _lastActivityAt = Time.time;
            // Each write wakes the idle row, cutting any fade that is already under way.
            IdleRow.Wake();
        }

        /// <summary>
        /// Hands the column to its owner for this frame. Runs inside the vanilla pose's sync, so a
        /// Straightened or Minimal pose lands after it.
        /// </summary>
        private static void Refresh(HUDManager hud)
        {
            // EnsureHost can leave _host null when no canvas resolves, which is why every later
            // use checks _host first.
            EnsureHost(hud);
            HudSurfaceOwner owner = HudSurfaceOwnership.OwnerOf(HudSurface.ControlTips);
            bool visible = GameplayUiVisibility.IsVisible;
            // The layer alpha is only 0 or 1, and every row alpha in Replay is multiplied by it.
            _layerAlpha = visible ? 1f : 0f;
            SyncSlot(owner);
            var view = Slot.Attachment as IHudControlTipsView;
            bool themed = view != null;
            bool native = PromptPresentationPolicy.UsesStockColumn(owner);
            // The host counts as a live prompt stack only where our persistent prompts show.
            if (_host != null && _host.gameObject.activeSelf != (themed || native)) _host.gameObject.SetActive(themed || native);

            // One input is built per frame and shared by the stock path and the themed path, so
            // both read the same cursor text, raw lines and frame.
            var input = new PromptCompositionInput
            {
                Owner = owner,
                Cursor = _player != null && _player.cursorTip != null ? _player.cursorTip.text : null,
                Raw = hud.controlTipLines,
                Provenance = Provenance,
                Frame = Time.frameCount,
                Persistent = Persistent,
                HideRawControlTips = ControlTipsVisibility.HidesTips,
            };

            Stock.Sync(hud, themed);
            CursorClaim.Sync(themed, _player, hud);
            SilenceCursorTip(themed);
            // On the stock column, the composed lines are written into the game's own tip lines,
            // and _vanillaWrote tells StockTips whether the game wrote since the last frame.
            if (native)
            {
                int count = Composer.ComposeStockColumn(in input, Lines);
                StockTips.Sync(hud.controlTipLines, Lines, count, _vanillaWrote);
            }
            else if (StockTips.OwnedCount > 0) StockTips.Release(hud.controlTipLines);
            _vanillaWrote = false;
            // Ticks on every frame, and the policy decides whether the column is currently moved
            // clear of the reserved top.
            ColumnOffset.Tick(hud.controlTipLines,
                PromptStockColumnPolicy.Applies(owner, VanillaTooltipSettings.Current, UiThemeState.CurrentHudTheme),
                ContractHudLayoutBridge.GetReservedPromptTop());
            if (themed) Replay(view, hud, in input);
        }

        private static void Replay(IHudControlTipsView view, HUDManager hud, in PromptCompositionInput input)
        {
            // Fills Lines and returns how many are valid; action is reported by the composer and
            // feeds the idle alpha.
            int count = Composer.Compose(in input, Lines, out bool action);
            for (int i = 0; i < count; i++)
            {
                ControlTipRow row = ControlTipBindingGlyphs.Describe(Lines[i]);
                // Only row 0 can become the cursor row, and only when the composer placed the
                // cursor text first.
                TipRows[i] = i == 0 && Composer.CursorLine ? row.AsCursor() : row;
            }
            float now = Time.time;
            float quiet = PromptPrefabReplay.QuietSeconds(_lastActivityAt, now);
            float idle = PromptPrefabReplay.IdleAlpha(quiet, action, ControlTipsVisibility.Pinned);
            IdleRow.Step(Time.deltaTime, quiet, _layerAlpha, count);
            // With _layerAlpha at 0 (hidden HUD) the line alpha is 0 whatever the idle state; at 1
            // it is the idle-adjusted line alpha.
            float alpha = _layerAlpha * PromptPrefabReplay.LineAlpha(1f, idle, IdleRow);
            // The row budget comes from the column top below the reserved prompt top, at scale 1
            // and offset 0, measured in the authored box height.
            int budget = PromptPrefabReplay.RowBudget(
                PromptPrefabReplay.ColumnTop(ContractHudLayoutBridge.GetReservedPromptTop(), 1f, 0f),
                PromptPrefabReplay.AuthoredBoxHeight);
            InteractTrigger trigger = _player != null ? _player.hoveringOverTrigger : null;
            // Whether a trigger is hovered and whether it is interactable are passed separately,
            // so a trigger that can't be used can still shape the cursor state.
            PromptCursorState cursor = PromptPresentationPolicy.CursorState(
                _player != null && _player.cursorIcon != null && _player.cursorIcon.enabled,
                CombatReticleHud.SuppressesVanillaCursor,
                trigger != null, trigger != null && trigger.interactable, true);
            Transform ancestor = hud.HUDContainer != null ? hud.HUDContainer.transform : null;
            HoldRingSample hold = HoldRingSource.Sample(hud, true, _layerAlpha > 0f, Stock.HoldSourceAlpha(hud, ancestor));
            // The cursor text is normalized again here, so a missing cursor tip reaches the view
            // as an empty string.
            PromptPrefabReplay.Replay(view, Rows, Lines, TipRows, count, budget, alpha, 1f, idle, quiet,
                cursor, Vector2.zero, hold, Normalize(input.Cursor));
        }

        /// <summary>Binds the theme's prompt view to the host while the theme owns the tips.</summary>
        private static void SyncSlot(HudSurfaceOwner owner)
        {
            // There are three outcomes: unbind when the policy declines, bind when the slot points
            // at another root, otherwise resync only if something changed.
            bool binds = PromptPresentationPolicy.BindsThemeSlot(owner, _host != null,
                HudThemePackages.RendererFor(HudSurface.ControlTips) != null);
            if (!binds) Slot.Unbind();
            else if (!ReferenceEquals(Slot.Root, _host)) Slot.Bind(_host);
            else Slot.SyncIfChanged();
        }

        /// <summary>The stock cursor tip goes quiet while a theme's cursor carries its text.</summary>
        private static void SilenceCursorTip(bool themed)
        {
            // Resolves to null whenever no theme draws the tips, which restores the style of the
            // last silenced tip.
            TextMeshProUGUI tip = themed && _player != null ? _player.cursorTip : null;
            if (tip != _silencedCursorTip)
            {
                SourceStyles.RestoreAll();
                _silencedCursorTip = tip;
                SourceStyles.Capture(tip);
            }
            // Checked every frame, so the tip is switched off again whenever it is found enabled.
            if (tip != null && tip.enabled) tip.enabled = false;
        }

        private static void EnsureHost(HUDManager hud)
        {
            Canvas canvas = VanillaHudCanvasHost.ResolveCanvas();
            if (canvas == null) return;
            // A host under a different canvas is destroyed and rebuilt, and the new host skips the
            // pause-menu ordering until the next frame.
            if (_host == null || _host.parent != canvas.transform)
            {
                if (_host != null) UnityEngine.Object.Destroy(_host.gameObject);
                _host = VanillaHudCanvasHost.CreateHost(HostName, canvas, ref _pauseAnchor);
                return;
            }
            VanillaHudCanvasHost.KeepBeneathPauseMenu(_host, canvas, ref _pauseAnchor);
        }

        /// <summary>Gives every stock part back to the game.</summary>
        private static void Release(HUDManager hud)
        {
            // Works with a null HUD too: the line-based releases then receive null lines.
            TextMeshProUGUI[] lines = hud != null ? hud.controlTipLines : null;
            Stock.Reset();
            StockTips.Release(lines);
            ColumnOffset.Release(lines);
            CursorClaim.Release();
            SourceStyles.RestoreAll();
            _silencedCursorTip = null;
            Vanilla.StandDown();
        }

        /// <summary>The Minimal labels sit on the HUD canvas itself, which stays active whoever owns the tips.</summary>
        private static Transform LabelHost()
        {
            // Resolved on each call, so the labels follow whichever HUD canvas is current.
            Canvas canvas = VanillaHudCanvasHost.ResolveCanvas();
            return canvas != null ? canvas.transform : null;
        }

        /// <summary>Tip text as composed: trimmed, null read as empty.</summary>
        private static string Normalize(string text) => text == null ? string.Empty : text.Trim();
    }
}
