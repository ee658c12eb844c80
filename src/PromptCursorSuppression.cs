/*
 * Hides the player's cursor icon and the graphics around the hold-interaction fill while active,
 * by suppressing CanvasGroups in HudSuppressionRegistry under one holder key each. Sync passes the
 * current icon and fill to two PromptVanillaClaim instances built with this class's claim,
 * reassert and release methods. CanvasGroups this class adds are remembered and destroyed on
 * release; groups that already existed are only unsuppressed. The theme package active at claim
 * time is kept so a later theme change can force a release.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal sealed class PromptCursorSuppression
    {
        const string CursorHolder = "syvadex-hairline-cursor";
        const string HoldHolder = "syvadex-hairline-hold";
        /// <summary>
        /// Scratch list shared by every instance; ClaimMeter empties it after each use.
        /// </summary>
        static readonly List<Graphic> MeterGraphics = new List<Graphic>();
        static readonly List<Transform> NoChrome = new List<Transform>();
        readonly PromptVanillaClaim<Image> _cursor;
        readonly PromptVanillaClaim<Image> _meter;
        CanvasGroup _iconGroup;
        bool _iconGroupAdded;
        HudThemePackage _package;
        readonly List<CanvasGroup> _meterGroups = new List<CanvasGroup>();
        readonly List<CanvasGroup> _addedMeterGroups = new List<CanvasGroup>();

        internal PromptCursorSuppression()
        {
            _cursor = new PromptVanillaClaim<Image>(ClaimIcon, ReassertIcon, ReleaseIcon);
            _meter = new PromptVanillaClaim<Image>(ClaimMeter, ReassertMeter, ReleaseMeter);
        }

        internal void Sync(bool active, PlayerControllerB player, HUDManager hud)
        {
            Image icon = player != null ? player.cursorIcon : null;
            Image meter = hud != null ? hud.holdInteractionFillAmount : null;
            // Unity's overloaded null check makes a destroyed Image compare equal to null, so
            // these conditionals pass a true null instead of a destroyed object.
            _cursor.Sync(active, icon != null ? icon : null);
            _meter.Sync(active, meter != null ? meter : null);
        }

        internal void Release()
        {
            _meter.Release();
            _cursor.Release();
        }

        internal void ReleaseOnThemeSwitch()
        {
            // Releases only when the active theme package differs from the one recorded at the
            // last claim.
            if (HudThemePackages.Active != _package) Release();
        }

        void ClaimIcon(Image icon)
        {
            _package = HudThemePackages.Active;
            CanvasGroup group = icon.GetComponent<CanvasGroup>();
            // Records whether the group is ours, so release destroys only a group this class
            // added.
            _iconGroupAdded = group == null;
            if (_iconGroupAdded) group = icon.gameObject.AddComponent<CanvasGroup>();
            if (group == null) return;
            _iconGroup = group;
            HudSuppressionRegistry.Suppress(group, CursorHolder);
        }

        void ReassertIcon(Image icon)
        {
            // A lost group, for example one destroyed with its object, is claimed again from
            // scratch.
            if (_iconGroup == null)
            {
                ClaimIcon(icon);
                return;
            }
            if (!HudSuppressionRegistry.IsSuppressed(_iconGroup))
                HudSuppressionRegistry.Suppress(_iconGroup, CursorHolder);
        }

        void ReleaseIcon(Image icon)
        {
            // Unsuppresses by holder key before an added group is destroyed.
            HudSuppressionRegistry.ReleaseAll(CursorHolder);
            if (_iconGroupAdded && _iconGroup != null) DestroyAdded(_iconGroup);
            _iconGroup = null;
            _iconGroupAdded = false;
        }

        void ClaimMeter(Image fill)
        {
            _package = HudThemePackages.Active;
            Transform parent = fill.transform.parent;
            if (parent == null) return;
            // Includes inactive children and the parent itself.
            parent.GetComponentsInChildren(true, MeterGraphics);
            for (int i = 0; i < MeterGraphics.Count; i++)
            {
                GameObject owner = MeterGraphics[i].gameObject;
                // IsChildOf is also true for the object itself, so the fill and every ancestor of
                // it stay visible; objects already tracked are skipped so a repeat claim adds no
                // second entry.
                if (fill.transform.IsChildOf(owner.transform) || HasMeterGroup(owner)) continue;
                CanvasGroup group = owner.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = owner.AddComponent<CanvasGroup>();
                    if (group == null) continue;
                    group.interactable = false;
                    group.blocksRaycasts = false;
                    _addedMeterGroups.Add(group);
                }
                _meterGroups.Add(group);
                HudSuppressionRegistry.Suppress(group, HoldHolder);
            }
            MeterGraphics.Clear();
        }

        void ReassertMeter(Image fill)
        {
            for (int i = 0; i < _meterGroups.Count; i++)
            {
                CanvasGroup group = _meterGroups[i];
                if (group != null && !HudSuppressionRegistry.IsSuppressed(group))
                    HudSuppressionRegistry.Suppress(group, HoldHolder);
            }
        }

        void ReleaseMeter(Image fill)
        {
            HudSuppressionRegistry.ReleaseAll(HoldHolder);
            // Only groups this class added are destroyed; both lists are emptied so the next claim
            // rescans the meter.
            for (int i = 0; i < _addedMeterGroups.Count; i++)
                if (_addedMeterGroups[i] != null) DestroyAdded(_addedMeterGroups[i]);
            _addedMeterGroups.Clear();
            _meterGroups.Clear();
        }

        bool HasMeterGroup(GameObject target)
        {
            for (int i = 0; i < _meterGroups.Count; i++)
                if (_meterGroups[i] != null && _meterGroups[i].gameObject == target) return true;
            return false;
        }

        void DestroyAdded(CanvasGroup group)
        {
            bool themeSwitched = HudThemePackages.Active != _package;
            // HudOwnedRelease picks immediate or deferred destruction from the group's transform,
            // an empty chrome list, whether it is active in the hierarchy and whether the theme
            // changed since the claim.
            if (SYVADEX.Themes.Shared.HudOwnedRelease.DestroysAtOnce(
                group.transform, NoChrome, group.gameObject.activeInHierarchy, themeSwitched))
                Object.DestroyImmediate(group);
            else Object.Destroy(group);
        }
    }
}
