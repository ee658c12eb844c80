/*
 * Feeds pickup rows to a themed view while the PickupRows surface is owned by SyvaDex. HUD Start,
 * ownership and theme-package changes all run Sync. Sync binds the slot to the gameplay host's
 * transform and adopts the slot's attachment as the view, handing it a lane that reports the floor
 * and ceiling anchors. Post forwards items only while a view is adopted. Death, revive and ship
 * departure clear the rows. Failures are logged once.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal static class PickupRowsHud
{
    private static readonly HudSurfaceSlot Slot =
        new(HudSurface.PickupRows);

    private static readonly PickupRowsLane Lane = new();

    private static Harmony _patchedBy;
    private static bool _subscribed;
    private static bool _warned;
    private static GameplayHudHost _host;
    private static IHudPickupRowsView _view;

    internal static void Install(Harmony harmony)
    {
        // Patches are applied again only for a different Harmony instance. The _subscribed flag
        // stops repeat Install calls from adding duplicate handlers.
        if (harmony != null && !ReferenceEquals(harmony, _patchedBy))
        {
            _patchedBy = harmony;
            try
            {
                harmony.PatchAll(typeof(PickupRowsPatches));
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }
        if (_subscribed)
            return;
        _subscribed = true;
        HudSurfaceOwnership.OwnershipChanged += OnChanged;
        HudThemePackages.Changed += OnChanged;
    }

    internal static void Teardown()
    {
        if (_subscribed)
        {
            _subscribed = false;
            HudSurfaceOwnership.OwnershipChanged -= OnChanged;
            HudThemePackages.Changed -= OnChanged;
        }
        Unbind();
    }

    internal static void ResetForSession()
    {
        Clear();
        Unbind();
    }

    internal static void Clear()
    {
        try
        {
            _view?.Clear();
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    internal static void Post(in HudPickupRowItem item)
    {
        // Without a view the slot is not even synced. The view is re-read after AdoptView because
        // a changed attachment may leave none.
        if (_view == null)
            return;
        try
        {
            if (Slot.SyncIfChanged())
                AdoptView();
            IHudPickupRowsView view = _view;
            if (view == null)
                return;
            Lane.Resolve();
            view.Post(in item);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static void OnHudStart(HUDManager hud)
    {
        try
        {
            // A host is ensured only when the surface is owned. Otherwise the null host makes Sync
            // unbind.
            GameplayHudHost host =
                hud != null
                && HudSurfaceOwnership.IsOwnedBySyvaDex(
                    HudSurface.PickupRows)
                    ? GameplayHudHost.Ensure(hud)
                    : null;
            Sync(host);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static void OnChanged()
    {
        try
        {
            Sync(GameplayHudHost.Instance);
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    // A re-themed host replaces its prefab instance; the lane must follow.
    private static void OnLayoutChanged()
    {
        try
        {
            Lane.Resolve();
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static void Sync(GameplayHudHost host)
    {
        if (host == null
            || !HudSurfaceOwnership.IsOwnedBySyvaDex(
                HudSurface.PickupRows))
        {
            Unbind();
            return;
        }
        // A new host first drops the old host's LayoutChanged handler, then subscribes and binds
        // to the new transform.
        if (!ReferenceEquals(host, _host))
        {
            Unbind();
            _host = host;
            GameplayHudHost.LayoutChanged += OnLayoutChanged;
            Slot.Bind(host.transform);
        }
        else
        {
            Slot.SyncIfChanged();
        }
        Lane.Resolve();
        AdoptView();
    }

    private static void AdoptView()
    {
        var view = Slot.Attachment as IHudPickupRowsView;
        if (ReferenceEquals(view, _view))
            return;
        _view = view;
        view?.SetLane(Lane);
    }

    private static void Unbind()
    {
        // A plain reference check, so the handler is removed even when the Unity host is already
        // destroyed.
        if ((object)_host != null)
            GameplayHudHost.LayoutChanged -= OnLayoutChanged;
        _host = null;
        _view = null;
        Slot.Unbind();
        Lane.Forget();
    }

    private static void Warn(Exception e)
    {
        if (_warned)
            return;
        _warned = true;
        UiPlugin.Log?.LogWarning(
            $"[SYVADEX] Drop-off rows failed (further failures are not " +
            $"logged): {e}");
    }

    // Floor is the tips lane of the notifications prefab; ceiling is the
    // lines of the last child of the stats prefab.
    private sealed class PickupRowsLane : IHudPickupLane
    {
        private RectTransform _floor;
        private RectTransform _ceiling;
        private bool _refound;

        // Re-resolves both anchors and re-arms the one-shot recovery in Read.
        internal void Resolve()
        {
            Find();
            _refound = false;
        }

        internal void Forget()
        {
            _floor = null;
            _ceiling = null;
        }

        public void Read(out RectTransform floor, out RectTransform ceiling)
        {
            Revalidate();
            floor = Shown(_floor) ? _floor : null;
            ceiling = Shown(_ceiling) ? _ceiling : null;
        }

        // Destroyed-object cached references compare equal to null; re-resolve
        // once per Resolve, after that clear the lost one.
        private void Revalidate()
        {
            // A lost anchor triggers one full Find after each Resolve. A loss found after that
            // only clears the lost anchor.
            if (!Lost(_floor) && !Lost(_ceiling))
                return;
            if (!_refound)
            {
                _refound = true;
                Find();
                return;
            }
            if (Lost(_floor))
                _floor = null;
            if (Lost(_ceiling))
                _ceiling = null;
        }

        private void Find()
        {
            Transform hud =
                GameplayHudHost.PrefabInstance(HudSurface.Notifications);
            // The as-cast yields null when the found child is not a RectTransform.
            _floor = hud != null ? hud.Find("Tips") as RectTransform : null;
            Transform anchor =
                GameplayHudHost.PrefabInstance(HudSurface.ControlTips);
            Transform stats =
                anchor != null && anchor.childCount > 0
                    ? anchor.GetChild(anchor.childCount - 1)
                    : null;
            // The ceiling comes from the Lines child of the last child of the ControlTips prefab
            // instance.
            _ceiling = stats != null ? stats.Find("Lines") as RectTransform : null;
        }

        private static bool Lost(RectTransform lane)
        {
            // True only for a reference that is set but whose Unity object has been destroyed.
            return (object)lane != null && lane == null;
        }

        private static bool Shown(RectTransform lane)
        {
            return lane != null && lane.gameObject.activeInHierarchy;
        }
    }

    [HarmonyPatch]
    private static class PickupRowsPatches
    {
        [HarmonyPatch(typeof(HUDManager), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void StartPostfix(HUDManager __instance)
            => OnHudStart(__instance);

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPostfix]
        private static void KillPlayerPostfix(PlayerControllerB __instance)
        {
            // Rows are cleared only for the local player, and only if the player is actually dead
            // after KillPlayer.
            if (HotbarRenderer.IsLocalPlayer(__instance)
                && __instance.isPlayerDead)
            {
                Clear();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
        [HarmonyPostfix]
        private static void ReviveDeadPlayersPostfix() => Clear();

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        private static void ShipLeavePostfix() => Clear();
    }
}
