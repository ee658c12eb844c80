using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// The optional SYVADEX surface for putting an item's remaining ammo in its hotbar slot.
    ///
    /// A provider is any object with a public member of this shape:
    /// <code>
    /// public bool TryGetHotbarAmmo(GrabbableObject item, out int rounds, out int capacity)
    /// </code>
    /// and, optionally, the spare, pull, throwable and keys members named in
    /// <see cref="HotbarAmmoSource{TItem,TIcon}.MemberNames"/>. One provider at a time; a
    /// provider that declines answers nothing for that item. A provider that throws counts as
    /// having declined, and its first throw per member is logged once, until a provider
    /// registers again.
    /// </summary>
    public static class HotbarAmmoProvider
    {
        /// <summary>
        /// One source serves the public API, the utility feed and the ownership test, so a register
        /// or reset here reaches all three at once.
        /// </summary>
        internal static readonly HotbarAmmoSource<GrabbableObject, Sprite> Source =
            new HotbarAmmoSource<GrabbableObject, Sprite>(LogFirstThrow);

        /// <summary>
        /// The single-slot cache the utility slot is read through.
        /// </summary>
        internal static readonly HotbarFeedCache<GrabbableObject, Sprite> UtilityFeed =
            new HotbarFeedCache<GrabbableObject, Sprite>(Source, 1,
                readout: false);

        /// <summary>
        /// Whether the provider's readout owns the hotbar readout: every readout member bound,
        /// the utility slot not fed, and a claimed theme view drawing it.
        /// </summary>
        public static bool OwnsAmmoReadout()
        {
            // Ownership is recomputed on every call from the current bindings, the local player's
            // slot and the readout claim; nothing here is stored.
            return HotbarReadout.Owns(Source.BindsReadout, UtilityFed());
        }

        /// <summary>
        /// Registers an ammo reader, and returns whether it was accepted. Registering again
        /// replaces the reader. A null provider, or one without a public
        /// <c>TryGetHotbarAmmo</c> of the right shape, is refused. The log names the members
        /// that were bound and the ones that were not.
        /// </summary>
        public static bool RegisterProvider(object provider)
        {
            // Refused before any reflection and without a log line; the current provider stays
            // bound.
            if (provider == null)
            {
                return false;
            }

            // Register fails only when the ammo member does not bind, and then it changes nothing,
            // so a rejected provider never displaces a working one.
            if (!Source.Register(provider))
            {
                UiPlugin.Log?.LogWarning(
                    "Rejected hotbar ammo provider " + provider.GetType().FullName +
                    ": public bool " + HotbarAmmoSource<GrabbableObject, Sprite>.MethodName +
                    "(GrabbableObject, out int, out int) is missing.");
                return false;
            }

            int bound = Source.BoundMembers;
            int readout = bound & HotbarAmmoSource<GrabbableObject, Sprite>.ReadoutBits;
            string detail =
                "Registered hotbar ammo provider " + provider.GetType().FullName +
                ": bound " + Members(bound, true) +
                "; missing or with another signature: " + Members(bound, false) + ".";
            // The readout needs all four optional members, so a partial set never owns it and is
            // logged as a warning. For example, spare and keys alone give readout 0b10010, which
            // is neither 0 nor ReadoutBits.
            if (readout == 0 || readout == HotbarAmmoSource<GrabbableObject, Sprite>.ReadoutBits)
            {
                UiPlugin.Log?.LogInfo(detail);
            }
            else
            {
                UiPlugin.Log?.LogWarning(detail);
            }

            return true;
        }

        public static void UnregisterProvider(object provider)
        {
            Source.Unregister(provider);
        }

        internal static void Reset()
        {
            // Resetting the source bumps its Version, so caches read again on their next call; the
            // readout claim is dropped as well.
            Source.Reset();
            HotbarReadout.Reset();
        }

        /// <summary>
        /// Whether the local player has the utility slot selected and the utility feed reports
        /// its item for this frame.
        /// </summary>
        private static bool UtilityFed()
        {
            // Falls back to StartOfRound's player when GameNetworkManager has none; with no player
            // the slot counts as not fed.
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController
                                       ?? StartOfRound.Instance?.localPlayerController;
            return player != null
                   && player.currentItemSlot == 50
                   && UtilityFeed.Feeds(Time.frameCount, 0, player.ItemOnlySlot);
        }

        private static string Members(int bound, bool set)
        {
            string[] names = HotbarAmmoSource<GrabbableObject, Sprite>.MemberNames;
            var members = new List<string>(names.Length);
            for (int index = 0; index < names.Length; index++)
            {
                // Bit index matches the MemberNames index. For example, bound 0b00011 with set
                // true lists TryGetHotbarAmmo and TryGetHotbarSpare.
                if ((bound & (1 << index)) != 0 == set)
                {
                    members.Add(names[index]);
                }
            }

            return members.Count > 0 ? string.Join(", ", members) : "none";
        }

        /// <summary>
        /// Called at most once per member between registrations, through the source's throw bits.
        /// </summary>
        private static void LogFirstThrow(object provider, string member, Exception thrown)
        {
            UiPlugin.Log?.LogWarning(
                "Hotbar ammo provider " + provider.GetType().FullName + "." + member +
                " threw (" + thrown.GetType().Name + ": " + thrown.Message + "); a throw counts as no" +
                " answer, and the next one is not reported until a provider registers.");
        }
    }
}
