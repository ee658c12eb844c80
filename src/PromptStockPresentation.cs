/*
 * Hides a HUD's control-tip lines and hold-interaction fill while they are owned and puts them
 * back otherwise. Sync rebinds whenever the HUD, its tip array or any bound graphic differs from
 * what was captured, then passes ownership and the graphic list to a claims object built with
 * Suppress and Release as its callbacks. Each graphic gets a mode on first suppression: a
 * CanvasGroup added here and suppressed through the shared registry under one holder name, or a
 * direct switch of the graphic's enabled flag. HoldSourceAlpha does not treat a fill switched off
 * by this class as hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    /// Hides vanilla's control-tip lines and hold-interaction fill while the themed surface owns them,
    /// either through a CanvasGroup added to the line or by disabling the graphic, and restores the
    /// stock state and colour on release or reset.
    internal sealed class PromptStockPresentation
    {
        /// <summary>
        /// Holder name for every registry suppression made here; Reset releases all of them at once
        /// through it.
        /// </summary>
        internal const string SuppressionHolder = "syvadex-control-tips";
        /// <summary>
        /// Unresolved until first suppressed; Unclaimable stays for the rest of the current
        /// binding.
        /// </summary>
        private enum ClaimMode : byte { Unresolved, OwnGroup, GraphicSwitch, Unclaimable }

        private readonly PromptStockClaims<Graphic> _claims;
        private HUDManager _hud;
        private TextMeshProUGUI[] _tips;
        /// <summary>
        /// The tip lines in order, then the hold fill in the last slot; the arrays below share this
        /// indexing.
        /// </summary>
        private Graphic[] _sources;
        private ClaimMode[] _modes;
        private CanvasGroup[] _groups;
        /// <summary>
        /// Set only when this class disabled an enabled graphic, so Release never enables one the
        /// game had turned off.
        /// </summary>
        private bool[] _restoreEnabled;
        private Color[] _stockColors;
        /// <summary>
        /// Reused buffer for GetComponents in HoldSourceAlpha.
        /// </summary>
        private readonly List<CanvasGroup> _sourceGroups = new List<CanvasGroup>(4);

        internal PromptStockPresentation()
        {
            _claims = new PromptStockClaims<Graphic>(Suppress, Release);
        }

        internal void Sync(HUDManager hud, bool owned)
        {
            // Rebinding resets first, so claims on the old graphics are released before the new
            // ones are captured.
            if (!Matches(hud))
            {
                Reset();
                if (hud != null) Bind(hud);
            }
            _claims.Sync(owned, _sources);
        }

        private bool Matches(HUDManager hud)
        {
            if (_hud != hud || hud == null || _sources == null || _tips != hud.controlTipLines) return false;
            int tips = _tips == null ? 0 : _tips.Length;
            for (int i = 0; i < tips; i++)
                if (!ReferenceEquals(_sources[i], _tips[i])) return false;
            // The hold fill must still be the same object, even when there are no tip lines.
            return ReferenceEquals(_sources[tips], hud.holdInteractionFillAmount);
        }

        private void Bind(HUDManager hud)
        {
            _hud = hud;
            _tips = hud.controlTipLines;
            int tips = _tips == null ? 0 : _tips.Length;
            // One extra slot for the hold fill.
            _sources = new Graphic[tips + 1];
            _modes = new ClaimMode[_sources.Length];
            _groups = new CanvasGroup[_sources.Length];
            _restoreEnabled = new bool[_sources.Length];
            _stockColors = new Color[_sources.Length];
            for (int i = 0; i < tips; i++) _sources[i] = _tips[i];
            _sources[tips] = hud.holdInteractionFillAmount;
        }

        private void Suppress(Graphic source)
        {
            if (source == null) return;
            int index = Array.IndexOf(_sources, source);
            if (index < 0) return;

            ClaimMode mode = _modes[index];
            if (mode == ClaimMode.Unclaimable) return;
            // A group that vanishes independently falls back, rather than retaining a dead side table.
            if (mode == ClaimMode.OwnGroup && _groups[index] == null) mode = ClaimMode.Unresolved;
            if (mode == ClaimMode.Unresolved)
            {
                // Tells a first resolve from a re-resolve after a lost group; the stock colour is
                // captured only on the first, so the original colour is kept.
                bool firstResolution = _modes[index] == ClaimMode.Unresolved;
                mode = Resolve(index, source);
                _modes[index] = mode;
                if (mode == ClaimMode.Unclaimable) return;
                if (firstResolution) _stockColors[index] = VanillaUiThemePolish.StockColorOf(source);
            }

            if (mode == ClaimMode.GraphicSwitch)
            {
                // A graphic the game already disabled is left alone and not marked for
                // re-enabling.
                if (source.enabled)
                {
                    _restoreEnabled[index] = true;
                    source.enabled = false;
                }
            }
            else
            {
                HudSuppressionRegistry.Suppress(_groups[index], SuppressionHolder);
            }
        }

        private ClaimMode Resolve(int index, Graphic source)
        {
            // The hold fill, and any graphic that already carries a CanvasGroup, are switched off
            // directly instead of getting an added group.
            if (index == _sources.Length - 1 || source.GetComponent<CanvasGroup>() != null)
                return ClaimMode.GraphicSwitch;
            CanvasGroup group = source.gameObject.AddComponent<CanvasGroup>();
            // A null result leaves the graphic Unclaimable and visible for this binding.
            if (group == null)
            {
                UiPlugin.Log?.LogInfo("[SYVADEX] Control tips: cannot add a CanvasGroup to '" + source.name
                    + "'; the stock graphic stays visible.");
                return ClaimMode.Unclaimable;
            }
            _groups[index] = group;
            return ClaimMode.OwnGroup;
        }

        private void Release(Graphic source)
        {
            int index = Array.IndexOf(_sources, source);
            if (index < 0) return;
            ClaimMode mode = _modes[index];
            // Unresolved and Unclaimable graphics were never changed, so nothing is undone for
            // them.
            if (mode == ClaimMode.OwnGroup)
            {
                HudSuppressionRegistry.Release(_groups[index], SuppressionHolder);
            }
            else if (mode == ClaimMode.GraphicSwitch && _restoreEnabled[index])
            {
                _restoreEnabled[index] = false;
                if (source != null) source.enabled = true;
            }
            // The stock colour is restored in both claimed modes, even when the enabled flag was
            // left to the game.
            if (source != null && (mode == ClaimMode.OwnGroup || mode == ClaimMode.GraphicSwitch))
                VanillaUiThemePolish.RestoreStockColor(source, _stockColors[index]);
        }

        // Walk from the upstream graphic back to the HUD's shared ancestor and
        // combine every enabled CanvasGroup actually in that chain, stopping at an ignoreParentGroups break.
        internal float HoldSourceAlpha(HUDManager hud, Transform sharedAncestor)
        {
            // A missing fill or container reports fully hidden.
            if (hud == null || hud.holdInteractionFillAmount == null || hud.holdInteractionCanvasGroup == null) return 0f;
            Image fill = hud.holdInteractionFillAmount;
            // A fill the game disabled counts as hidden; one disabled by this class's own claim is
            // still measured.
            if (!fill.enabled && !OffByOurClaim(fill)) return 0f;
            CanvasGroup container = hud.holdInteractionCanvasGroup;
            // The container is counted once here, with a registry suppression as zero; the walk
            // below skips it to avoid counting it twice.
            float alpha = HudSuppressionRegistry.IsSuppressed(container) ? 0f : container.alpha;
            for (Transform node = fill.transform; node != null && node != sharedAncestor; node = node.parent)
            {
                node.GetComponents(_sourceGroups);
                bool chainBroken = false;
                for (int i = 0; i < _sourceGroups.Count; i++)
                {
                    CanvasGroup group = _sourceGroups[i];
                    if (!group.enabled) continue;
                    if (!ReferenceEquals(group, container))
                        alpha *= HudSuppressionRegistry.IsSuppressed(group) ? 0f : group.alpha;
                    // A group that ignores parent groups ends the walk after its own node, and
                    // zero alpha ends it early since nothing can raise it.
                    chainBroken |= group.ignoreParentGroups;
                }
                if (chainBroken || alpha <= 0f) break;
            }
            // Cleared so the buffer holds no component references between calls.
            _sourceGroups.Clear();
            return alpha;
        }

        /// True when the fill graphic is disabled by this presentation's own claim rather than by the game.
        private bool OffByOurClaim(Graphic fill)
        {
            if (_sources == null) return false;
            int fillIndex = _sources.Length - 1;
            // Bind places the fill in the last slot; the flag is set only while this class has it
            // disabled.
            return ReferenceEquals(_sources[fillIndex], fill) && _restoreEnabled[fillIndex];
        }

        internal void Reset()
        {
            _claims.Release();
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
            if (_groups != null)
            {
                for (int i = 0; i < _groups.Length; i++)
                {
                    CanvasGroup group = _groups[i];
                    // A group added here is destroyed only if the registry no longer reports it
                    // suppressed once this holder's suppressions are gone.
                    if (group != null && !HudSuppressionRegistry.IsSuppressed(group)) UnityEngine.Object.DestroyImmediate(group);
                }
            }
            // With _hud null the next Sync fails Matches and binds again.
            _hud = null;
            _tips = null;
            _sources = null;
            _modes = null;
            _groups = null;
            _restoreEnabled = null;
            _stockColors = null;
        }
    }
}
