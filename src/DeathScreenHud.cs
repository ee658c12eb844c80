/*
 * Connects the KillPlayer patches to the capture buffer and the presenter. Arm stages the local
 * player's items before death, Cue and Died run once the outcome is known, and the registered tick
 * advances the presenter while it plays. Until Install runs, Arm returns None and Died does
 * nothing; Uninstall drops the theme subscription and stops any play.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    internal static class DeathScreenHud
    {
        private const int ExtraSlots = 1; // the held-item card

        private static readonly DeathScreenCapture Capture = new DeathScreenCapture();
        private static readonly DeathScreenPresenter Presenter =
            new DeathScreenPresenter(Capture, Warn);
        private static readonly HudDeathLog DeathLog = new HudDeathLog();
        /// <summary>
        /// Stored once so every tick passes the same delegate instance.
        /// </summary>
        private static readonly Func<object, bool> StillHeldCheck = StillHeld;

        private static bool _installed;

        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;

            // Teardown and tick are registered before patching, so a failed patch leaves them in
            // place alongside the warning below.
            ModuleTickRegistry.RegisterTeardown(
                "com.zenririx.ui", 450, "DeathScreen", Uninstall);
            Presenter.Install();
            ModuleTickRegistry.RegisterTick(
                "com.zenririx.ui", 400, "DeathScreen", Tick);

            try
            {
                harmony.PatchAll(typeof(DeathScreenPatches));
            }
            catch (Exception e)
            {
                Warn("Death screen patch failed; vanilla's death text stays: " + e.Message);
            }
        }

        private static void Uninstall()
        {
            if (!_installed) return;
            _installed = false;
            Presenter.Uninstall();
            Presenter.Stop();
        }

        internal static DeathScreenArm Arm(PlayerControllerB player, int cause)
        {
            // Returns None for a null player, or unless the player is the local, owned and still
            // living player.
            if (!_installed || player == null) return DeathScreenArm.None;

            var networkManager = GameNetworkManager.Instance;
            var localPlayer = networkManager != null ? networkManager.localPlayerController : null;
            if (!DeathScreenTrigger.Arms(
                    localPlayer != null && player == localPlayer,
                    player.IsOwner,
                    player.isPlayerDead))
            {
                return DeathScreenArm.None;
            }

            // When another renderer owns the death surface, only the sound cue is armed and
            // nothing is staged.
            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.DeathScreen))
            {
                return DeathScreenArm.Cue;
            }

            var items = player.ItemSlots;
            // One extra slot holds ItemOnlySlot, so four item slots need five; null items and
            // items without properties are skipped without taking a slot.
            var slots = (items != null ? items.Length : 0) + ExtraSlots;
            Capture.BeginStage(cause, slots);
            for (var i = 0; i < (items != null ? items.Length : 0); i++)
            {
                Stage(items[i]);
            }

            Stage(player.ItemOnlySlot);
            return DeathScreenArm.CueAndScreen;
        }

        internal static void Cue(DeathScreenArm arm, bool isDeadAfter)
        {
            DeathScreenCue.Play(
                HudThemeAudio.Out,
                arm,
                isDeadAfter,
                HudThemePackages.Active?.Theme ?? HudTheme.Vanilla);
        }

        internal static void StopCue()
        {
            DeathScreenCue.Stop(HudThemeAudio.Out);
        }

        internal static void Died(PlayerControllerB player)
        {
            if (!_installed) return;

            // Confirm must come before reading ActiveCause, which it copies from the staged cause.
            Capture.Confirm();

            var round = StartOfRound.Instance;
            var timeOfDay = TimeOfDay.Instance;
            var causeCode = Capture.ActiveCause;
            // Day count and planet fall back to 0 and null without a round; the cause name is set
            // only when the code is a defined CauseOfDeath value.
            DeathLog.Begin(
                player.playerUsername,
                round != null && round.gameStats != null ? round.gameStats.daysSpent : 0,
                round != null && round.currentLevel != null ? round.currentLevel.PlanetName : null,
                timeOfDay != null
                    ? HudDeathLog.FormatClock(timeOfDay.normalizedTimeOfDay, timeOfDay.numberOfHours)
                    : null,
                causeCode,
                Enum.IsDefined(typeof(CauseOfDeath), causeCode) ? ((CauseOfDeath)causeCode).ToString() : null);

            var hud = HUDManager.Instance;
            // The host is found or created and the death layer placed before the presenter checks
            // that both exist.
            var host = hud != null ? GameplayHudHost.Ensure(hud) : null;
            GameplayHudHost.PlaceDeathLayer();
            var stockRoot = hud != null && hud.gameOverAnimator != null
                ? hud.gameOverAnimator.transform : null;
            Presenter.Died(
                DeathLog,
                Time.time,
                stockRoot,
                host != null ? host.DeathLayer : null,
                host);
        }

        internal static void Unconfirmed()
        {
            Capture.Unconfirmed();
        }

        internal static void Fault(Exception e)
        {
            Presenter.Stop();
            Warn("Death screen stopped after an error; vanilla's death screen shows: " + e.Message);
        }

        internal static void Reset()
        {
            Presenter.Stop();
            StopCue();
        }

        private static void Tick()
        {
            if (!Presenter.Playing) return;

            // Layer placement repeats on every tick while the screen plays.
            GameplayHudHost.PlaceDeathLayer();
            var local = LocalPlayer();
            Presenter.Tick(
                Time.time,
                local != null && local.isPlayerDead,
                GameplayHudHost.Instance,
                StillHeldCheck);
        }

        private static void Stage(GrabbableObject item)
        {
            var properties = item != null ? item.itemProperties : null;
            if (properties == null) return;

            var ragdoll = item as RagdollGrabbableObject;
            var playerFor = ragdoll != null && ragdoll.ragdoll != null
                ? ragdoll.ragdoll.playerScript : null;
            Capture.Stage(item, HudDeathItem.From(
                properties.itemName,
                properties.isScrap,
                item.scrapValue,
                ragdoll != null,
                playerFor != null ? playerFor.playerUsername : null));
        }

        private static bool StillHeld(object reference)
        {
            // Matches by reference across the item slots and ItemOnlySlot; with no local player
            // every item counts as no longer held.
            var player = LocalPlayer();
            if (player == null || reference == null) return false;

            var slots = player.ItemSlots;
            if (slots != null)
            {
                for (var i = 0; i < slots.Length; i++)
                {
                    if (ReferenceEquals(slots[i], reference)) return true;
                }
            }

            return ReferenceEquals(player.ItemOnlySlot, reference);
        }

        private static PlayerControllerB LocalPlayer()
        {
            var networkManager = GameNetworkManager.Instance;
            return networkManager != null ? networkManager.localPlayerController : null;
        }

        private static void Warn(string message)
        {
            UiPlugin.Log?.LogWarning("[SYVADEX] " + message);
        }
    }
}
