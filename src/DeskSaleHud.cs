/*
 * Builds an on-screen receipt of what was sold at the deposit desk, using three Harmony patches on
 * game methods. The delayedAcceptanceOfItems prefix captures the items on the desk, and the
 * DisplayCreditsEarning postfix matches that capture to the credits shown and hands both to the
 * shared Model. The HUDManager.Start postfix creates or rebinds the single DeskSaleRenderer that
 * draws the Model. Shared static state holds the renderer, the Model and a table of pending
 * captures keyed by array instance. Install must run before anything is captured or shown, and a
 * failed capture or display patch turns the whole feature off.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class DeskSaleHud
    {
        /// <summary>
        /// Holder name under which suppressions are registered; Teardown and Detached release every
        /// suppression held under it.
        /// </summary>
        internal const string SuppressionHolder = "syvadex-desk-sale";

        internal static readonly DeskSaleReceiptModel Model = new DeskSaleReceiptModel();
        private static DeskSaleRenderer _renderer;
        /// <summary>
        /// Keys are the array instances passed to the patched game methods, compared by identity.
        /// The weak keys let an entry go once the game drops its array, even if the sale is never
        /// displayed.
        /// </summary>
        private static ConditionalWeakTable<GrabbableObject[], DeskSalePending> _pending =
            new ConditionalWeakTable<GrabbableObject[], DeskSalePending>();
        /// <summary>
        /// Harmony instance that last applied the patches, so Install patches only once per
        /// instance.
        /// </summary>
        private static Harmony _patchedBy;
        private static bool _installed;
        /// <summary>
        /// True only when both the capture and display patches applied; the HUD start patch is not
        /// required.
        /// </summary>
        private static bool _patchesReady;
        /// <summary>
        /// Set by the first logged fault. Teardown and ResetRound do not clear it, so later faults
        /// stay silent.
        /// </summary>
        private static bool _faultLogged;

        internal static void Install(Harmony harmony)
        {
            // A null harmony skips patching but can still subscribe to events below. Calling again
            // with the same instance does not patch twice.
            if (harmony != null && _patchedBy != harmony)
            {
                _patchedBy = harmony;
                bool capture = TryPatch(harmony, typeof(CaptureSalePatch));
                bool display = TryPatch(harmony, typeof(DisplaySalePatch));
                TryPatch(harmony, typeof(HudStartPatch));
                _patchesReady = capture && display;
            }
            // Event subscription happens once however many times Install is called, so handlers
            // are never added twice.
            if (_installed)
            {
                return;
            }

            _installed = true;
            HudSurfaceOwnership.OwnershipChanged += Refresh;
            HudThemePackages.Changed += ThemePackagesChanged;
        }

        internal static void Teardown()
        {
            if (_installed)
            {
                HudSurfaceOwnership.OwnershipChanged -= Refresh;
                HudThemePackages.Changed -= ThemePackagesChanged;
                _installed = false;
            }

            ResetRound();
            // The field is cleared before StandDown so that a Detached callback raised during
            // StandDown sees a different renderer and returns without clearing anything twice.
            DeskSaleRenderer renderer = _renderer;
            _renderer = null;
            if (renderer != null)
            {
                renderer.StandDown();
            }
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }

        internal static void ResetRound()
        {
            Model.Reset();
            // A new table is made because ConditionalWeakTable has no Clear in older frameworks,
            // and a new one drops every pending capture at once.
            _pending = new ConditionalWeakTable<GrabbableObject[], DeskSalePending>();
            Refresh();
        }

        private static void Refresh()
        {
            if (_renderer != null)
            {
                _renderer.Refresh();
            }
        }

        private static void ThemePackagesChanged()
        {
            if (_renderer != null)
            {
                _renderer.OnThemePackagesChanged();
            }
        }

        internal static bool ThemeOwnsTransform(UnityEngine.Transform target)
        {
            // False when no renderer exists, so callers treat every transform as not owned by the
            // theme.
            return _renderer != null && target != null && _renderer.ThemeOwns(target);
        }

        private static void Ensure(HUDManager hud)
        {
            if (!_installed || !_patchesReady || hud == null)
            {
                return;
            }

            try
            {
                // The renderer is already bound to this HUD, so repeated Start calls for the same
                // HUD are no-ops.
                if (_renderer != null && _renderer.Hud == hud)
                {
                    return;
                }

                DeskSaleRenderer stale = _renderer;
                _renderer = null;
                // Receipts and captures belong to the old HUD, so they are dropped along with its
                // renderer.
                if (stale != null)
                {
                    stale.StandDown();
                    Model.Reset();
                    _pending = new ConditionalWeakTable<GrabbableObject[], DeskSalePending>();
                }

                GameplayHudHost host = GameplayHudHost.Ensure(hud);
                // The receipt has no layer to attach to, so _renderer stays null and Display keeps
                // updating only the Model.
                if (host == null || host.CenterAlertLayer == null)
                {
                    return;
                }

                var root = new UnityEngine.GameObject(
                    "ZENRIRIX_DeskSale",
                    typeof(UnityEngine.RectTransform),
                    typeof(UnityEngine.CanvasGroup));
                // Passing false keeps the new object's local layout values instead of its world
                // position.
                root.transform.SetParent(host.CenterAlertLayer, false);
                _renderer = root.AddComponent<DeskSaleRenderer>();
                _renderer.Initialize(hud, host);
            }
            catch (Exception error)
            {
                // Stands down a renderer that was created before the exception, so no half-built
                // one is left attached.
                if (_renderer != null)
                {
                    _renderer.StandDown();
                }
                _renderer = null;
                LogFault(error);
            }
        }

        internal static void Detached(DeskSaleRenderer renderer)
        {
            // Only the current renderer may clear state, so a stale renderer reporting late cannot
            // wipe a newer receipt.
            if (!ReferenceEquals(_renderer, renderer))
            {
                return;
            }

            _renderer = null;
            Model.Reset();
            _pending = new ConditionalWeakTable<GrabbableObject[], DeskSalePending>();
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }

        private static void Capture(DepositItemsDesk desk, GrabbableObject[] objectsOnDesk)
        {
            if (!_installed || !_patchesReady || desk == null || objectsOnDesk == null)
            {
                return;
            }

            try
            {
                // On the server the desk's itemsOnCounter list is read; on clients the passed
                // array is the only source. Both are read as one list type.
                System.Collections.Generic.IReadOnlyList<GrabbableObject> authoritative = desk.IsServer
                    ? (System.Collections.Generic.IReadOnlyList<GrabbableObject>)desk.itemsOnCounter
                    : objectsOnDesk;
                StartOfRound round = StartOfRound.Instance;
                if (authoritative == null || round == null)
                {
                    return;
                }

                var items = new DeskSaleItem[authoritative.Count];
                for (int index = 0; index < items.Length; index++)
                {
                    GrabbableObject item = authoritative[index];
                    if (item == null || item.itemProperties == null)
                    {
                        // One null item or missing item properties abandons the whole capture. No
                        // pending is stored, so the later display shows no receipt.
                        return;
                    }
                    Item properties = item.itemProperties;
                    items[index] = new DeskSaleItem(
                        properties.GetInstanceID(),
                        properties.itemId,
                        properties.itemName,
                        properties.isScrap,
                        item.scrapValue);
                }

                var snapshot = new DeskSaleSnapshot(items, round.companyBuyingRate);
                DeskSalePending pending = Model.Begin(desk.GetInstanceID(), snapshot);
                // ConditionalWeakTable.Add throws on an existing key, so an earlier capture for
                // the same array is removed first and replaced.
                _pending.Remove(objectsOnDesk);
                _pending.Add(objectsOnDesk, pending);
            }
            catch (Exception error)
            {
                LogFault(error);
            }
        }

        private static void Display(HUDManager hud, int creditsEarned, GrabbableObject[] objectsSold)
        {
            if (!_installed || !_patchesReady)
            {
                return;
            }

            try
            {
                // Ensure runs here too, so a receipt still gets a renderer if the HUD start patch
                // never fired.
                Ensure(hud);
                DeskSalePending pending = null;
                if (objectsSold != null)
                {
                    // TryGetValue then Remove consumes the capture, so one capture yields at most
                    // one receipt. A different array instance leaves pending null, and Present
                    // then clears any shown receipt.
                    _pending.TryGetValue(objectsSold, out pending);
                    _pending.Remove(objectsSold);
                }

                Model.Present(pending, creditsEarned, UnityEngine.Time.time);
                Refresh();
            }
            catch (Exception error)
            {
                // Clears any half-built receipt so the renderer shows nothing rather than stale
                // data.
                Model.Reset();
                Refresh();
                LogFault(error);
            }
        }

        private static bool TryPatch(Harmony harmony, Type patch)
        {
            try
            {
                harmony.CreateClassProcessor(patch).Patch();
                return true;
            }
            catch (Exception error)
            {
                // The failure is logged, not thrown, so other patches in Install are still
                // attempted.
                UiPlugin.Log?.LogWarning("[SYVADEX] Desk sale patch " + patch.Name + " unavailable: " + error.Message);
                return false;
            }
        }

        internal static void LogFault(Exception error)
        {
            if (_faultLogged)
            {
                return;
            }
            _faultLogged = true;
            UiPlugin.Log?.LogWarning("[SYVADEX] Desk receipt stood down: " + error.Message);
        }

        [HarmonyPatch(typeof(HUDManager), "Start")]
        private static class HudStartPatch
        {
            private static void Postfix(HUDManager __instance)
            {
                Ensure(__instance);
            }
        }

        [HarmonyPatch(typeof(DepositItemsDesk), "delayedAcceptanceOfItems")]
        private static class CaptureSalePatch
        {
            private static void Prefix(
                DepositItemsDesk __instance,
                GrabbableObject[] objectsOnDesk)
            {
                Capture(__instance, objectsOnDesk);
            }
        }

        [HarmonyPatch(typeof(HUDManager), "DisplayCreditsEarning")]
        private static class DisplaySalePatch
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes on DisplayCreditsEarning.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(
                HUDManager __instance,
                int creditsEarned,
                GrabbableObject[] objectsSold)
            {
                Display(__instance, creditsEarned, objectsSold);
            }
        }
    }
}
