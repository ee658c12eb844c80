using System;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
///   The library's own hold for the manual HUD hide. It is a
///   `HudElementHold` that also keeps a quota group and up to
///   <see cref="MaxRoots"/> scene roots suppressed. Any canvas group it added
///   to a root is removed again once the fade-in after release has settled.
/// </summary>
internal sealed class HudManualHideHold
{
    internal const string Holder = "SYVADEX.ManualHide";
    internal const string DropoutHolder = "SYVADEX.InsanityDropout";

    /// <summary>The most scene roots one hold claims.</summary>
    internal const int MaxRoots = 4;

    private readonly string _holder;
    private readonly HudElementHold _hold;

    private int _rootCount;
    private readonly CanvasGroup[] _rootGroups = new CanvasGroup[MaxRoots];
    private readonly bool[] _added = new bool[MaxRoots];
    private CanvasGroup _quota;

    private HUDManager _hud;
    private GameObject _container;

    internal HudManualHideHold(string holder = Holder)
    {
        _holder = holder;
        _hold = new HudElementHold(holder);
    }

    /// <summary>Whether the hold currently holds.</summary>
    internal bool On => _hold.Held;

    /// <summary>Off, but the departure's fade has not finished.</summary>
    internal bool Pending => !On && _rootCount > 0;

    /// <summary>
    ///   Whether the screen under the hold is gone or has been swapped.
    /// </summary>
    internal bool Replaced(HUDManager current)
    {
        if (!On)
        {
            return false;
        }

        // Unity's == treats a destroyed manager as null. That check comes before HUDContainer is
        // read, so a destroyed manager counts as replaced.
        return !ReferenceEquals(_hud, current) || _hud == null || !ReferenceEquals(_container, Live(current.HUDContainer));
    }

    /// <summary>
    ///   Take the hold, claim the given roots, and assert the suppression at once.
    /// </summary>
    internal void TurnOn(
        HUDManager hud,
        CanvasGroup quota,
        Transform[] roots,
        Transform gameView,
        Transform hudRoot,
        float fadeSeconds)
    {
        _hold.Take(hud, null, null, fadeSeconds);

        _hud = hud;
        _container = hud == null ? null : Live(hud.HUDContainer);
        // Destroyed groups are dropped first so their slots are free for this claim.
        DropDestroyed();

        if (roots is not null)
        {
            // Roots beyond MaxRoots are ignored. The bound also keeps the slot write in ClaimRoot
            // inside the arrays.
            for (int i = 0; i < roots.Length && _rootCount < MaxRoots; i++)
            {
                ClaimRoot(roots[i], gameView, hudRoot);
            }
        }

        // Cleared so Reassert takes the given quota without first releasing an earlier one.
        _quota = null;
        Reassert(quota, fadeSeconds);
    }

    /// <summary>
    ///   Keep the quota group and every claimed root suppressed, every frame.
    /// </summary>
    internal void Reassert(CanvasGroup quota, float fadeSeconds)
    {
        if (!On)
        {
            return;
        }

        _hold.Follow(null);
        _hold.Reassert(fadeSeconds);

        // When the quota group changes, this holder's suppression on the old group is released
        // before the new group is suppressed.
        if (!ReferenceEquals(quota, _quota))
        {
            ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.Release(_quota, _holder, fadeSeconds);
            _quota = quota;
        }

        ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.Suppress(_quota, _holder, null, fadeSeconds);

        for (int i = 0; i < _rootCount; i++)
        {
            ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.Suppress(_rootGroups[i], _holder, null, fadeSeconds);
        }
    }

    /// <summary>
    ///   Stand the hold down with its fade. A root group the library did not add
    ///   is dropped at once, and an added one is kept until <see cref="Pump"/>.
    /// </summary>
    internal bool Release(float fadeSeconds)
    {
        bool wasOn = On;
        _hold.Release(fadeSeconds);
        _quota = null;
        _hud = null;
        _container = null;

        // The loop runs backwards because RemoveAt shifts later entries down.
        for (int i = _rootCount - 1; i >= 0; i--)
        {
            // Groups the game already had, or that are gone, are dropped at once. Groups the
            // library added stay so Pump can destroy them after the fade-in.
            if (!_added[i] || _rootGroups[i] == null)
            {
                RemoveAt(i);
            }
        }

        return wasOn;
    }

    /// <summary>
    ///   Once a root's group is neither suppressed nor fading in, remove the
    ///   group if the library itself added it, and drop the root.
    /// </summary>
    internal void Pump()
    {
        if (On)
        {
            return;
        }

        for (int i = _rootCount - 1; i >= 0; i--)
        {
            CanvasGroup group = _rootGroups[i];
            // A group is settled when it is destroyed, or when it is neither suppressed nor fading
            // in.
            bool settled = group == null
                || (!ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsSuppressed(group)
                    && !ZENRIRIXCompany.Experience.UITheme.HudSuppressionRegistry.IsFadingIn(group));

            if (settled)
            {
                if (group != null && _added[i])
                {
                    // Only a group the library added is destroyed, never one the root already had.
                    UnityEngine.Object.Destroy(group);
                }

                RemoveAt(i);
            }
        }
    }

    /// <summary>
    ///   Release at once and drop what is left.
    /// </summary>
    internal void Teardown()
    {
        Release(0f);
        Pump();
    }

    /// <summary>
    ///   Claim the root's canvas group, adding one where the root has none.
    /// </summary>
    private void ClaimRoot(Transform root, Transform gameView, Transform hudRoot)
    {
        if (!Claimable(root, gameView, hudRoot))
        {
            return;
        }

        CanvasGroup existing = root.GetComponent<CanvasGroup>();
        // A root listed twice takes only one slot.
        if (existing != null && IndexOf(existing) >= 0)
        {
            return;
        }

        bool added = false;
        if (existing == null)
        {
            existing = root.gameObject.AddComponent<CanvasGroup>();
            if (existing == null)
            {
                return;
            }

            added = true;
        }

        _rootGroups[_rootCount] = existing;
        _added[_rootCount] = added;
        _rootCount++;
    }

    /// <summary>
    ///   A root may be claimed only when the game view is known and neither the
    ///   game view nor the HUD root lies below it.
    /// </summary>
    private static bool Claimable(Transform root, Transform gameView, Transform hudRoot)
    {
        // Unity's IsChildOf is also true for the same transform, so a root that is, or contains,
        // the game view or the HUD root is refused.
        return root != null
            && gameView != null
            && !gameView.IsChildOf(root)
            && (hudRoot == null || !hudRoot.IsChildOf(root));
    }

    private static GameObject Live(GameObject node)
    {
        // Unity's == makes a destroyed object equal null. Returning a real null lets the
        // ReferenceEquals checks match a container that has since been destroyed.
        return node == null ? null : node;
    }

    /// <summary>
    ///   Drop every claimed group the game has destroyed.
    /// </summary>
    private void DropDestroyed()
    {
        for (int i = _rootCount - 1; i >= 0; i--)
        {
            if (_rootGroups[i] == null)
            {
                RemoveAt(i);
            }
        }
    }

    private int IndexOf(CanvasGroup group)
    {
        for (int i = 0; i < _rootCount; i++)
        {
            if (ReferenceEquals(_rootGroups[i], group))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Entries stay packed from 0 to _rootCount-1 in claim order, and the freed tail slot is
    /// cleared.
    /// </summary>
    private void RemoveAt(int index)
    {
        _rootCount--;
        for (int i = index; i < _rootCount; i++)
        {
            _rootGroups[i] = _rootGroups[i + 1];
            _added[i] = _added[i + 1];
        }

        _rootGroups[_rootCount] = null;
        _added[_rootCount] = false;
    }
}
