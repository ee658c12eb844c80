using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Harmony installation for the source resolver. Each patch is applied on its own, and a
    /// patch that fails to apply is logged and skipped. Each producer patch opens a source-record
    /// scope in its prefix, and its finalizer restores the previous record.
    /// </summary>
    internal static class DamageSourcePatches
    {
        private static readonly System.Type[] Patches = new System.Type[]
        {
            typeof(LocalHitPatch),
            typeof(ContactRecorder),
            typeof(BlobRecorder),
            typeof(TurretRecorder),
            typeof(LandmineRecorder),
            typeof(StunGrenadeRecorder),
            typeof(PlayerHitRecorder)
        };

        internal static void Apply(Harmony harmony)
        {
            foreach (var patchType in Patches)
            {
                try
                {
                    // Each type is patched on its own, so one failing target does not stop the
                    // remaining patches.
                    harmony.PatchAll(patchType);
                }
                catch (System.Exception ex)
                {
                    // Another mod renamed or removed the target; danger feedback carries on
                    // without this patch.
                    UiPlugin.Log?.LogWarning("[SYVADEX] " + patchType.Name + " was not applied (" + ex.GetType().Name + ": " + ex.Message + "); danger feedback runs without it.");
                }
            }
        }

        /// <summary>
        /// The producer's current world position. An owner that no longer resolves yields null.
        /// </summary>
        private static readonly System.Func<object, System.Nullable<UnityEngine.Vector3>> OwnerPositionOf =
            OwnerPosition;

        /// <summary>
        /// The method is stored once in OwnerPositionOf, so each hit reuses one delegate instead of
        /// converting the method group again.
        /// </summary>
        private static System.Nullable<UnityEngine.Vector3> OwnerPosition(object owner)
        {
            // The pattern match tests the CLR reference. The != null that follows uses Unity's
            // equality, which also treats a destroyed object as null.
            if (owner is EnemyAICollisionDetect collisionDetect)
            {
                var enemy = collisionDetect != null ? collisionDetect.mainScript : null;
                return enemy != null ? (System.Nullable<UnityEngine.Vector3>)enemy.transform.position : null;
            }

            if (owner is BlobAI blobAi)
            {
                return blobAi != null ? (System.Nullable<UnityEngine.Vector3>)blobAi.transform.position : null;
            }

            if (owner is Turret turret)
            {
                var aimPoint = turret != null ? turret.aimPoint : null;
                return aimPoint != null ? (System.Nullable<UnityEngine.Vector3>)aimPoint.position : null;
            }

            // Any other owner type gives null, so Resolve falls back to the hit force.
            return null;
        }

        /// <summary>
        /// The local hit, hooked at PlayerControllerB.DamagePlayer. Only hits on the owned player
        /// that actually lowered health are reported.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static class LocalHitPatch
        {
            // __state carries the health reading taken before DamagePlayer runs. A drop in health
            // afterwards is the signal that damage was actually applied.
            [HarmonyPrefix]
            private static void Prefix(PlayerControllerB __instance, out int __state)
            {
                __state = __instance.health;
            }

            [HarmonyPostfix]
            private static void Postfix(
                PlayerControllerB __instance,
                int damageNumber,
                CauseOfDeath causeOfDeath,
                Vector3 force,
                int __state)
            {
                // No drop in health means the hit changed nothing. IsOwner limits feedback to the
                // player this client controls.
                if (__instance.health >= __state || !__instance.IsOwner)
                {
                    return;
                }

                // When DamagePlayer runs inside a patched producer, Current still holds that
                // producer's record. Outside any scope it is None, and the force fallback applies.
                var scoped = DamageSourceResolver.ScopedPoint(DamageSourceResolver.Current, OwnerPositionOf);
                var sourcePoint = DamageSourceResolver.Resolve(scoped, force, causeOfDeath, __instance.transform.position);
                LocalHitFeedback.OnLocalHit(__instance, sourcePoint, damageNumber, causeOfDeath);
            }
        }

        /// <summary>
        /// Enemy body contact through EnemyAICollisionDetect.OnTriggerStay. The owner's position
        /// is read at the hit.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
        private static class ContactRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(EnemyAICollisionDetect __instance, out DamageSourceRecord __state)
            {
                // Only the instance is stored. Its mainScript position is read when the hit lands.
                __state = DamageSourceResolver.Enter(DamageSourceRecord.Deferred(__instance));
            }

            /// <summary>
            /// A Harmony finalizer runs even when the original throws, so Current is restored on
            /// every exit.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }
        }

        /// <summary>
        /// Blob contact through BlobAI.OnCollideWithPlayer.
        /// </summary>
        [HarmonyPatch(typeof(BlobAI), nameof(BlobAI.OnCollideWithPlayer))]
        private static class BlobRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(BlobAI __instance, out DamageSourceRecord __state)
            {
                __state = DamageSourceResolver.Enter(DamageSourceRecord.Deferred(__instance));
            }

            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }
        }

        /// <summary>
        /// Turret hits within Turret.Update. The aim point is read at the hit, and the finalizer
        /// restores the previous record when Update ends.
        /// </summary>
        [HarmonyPatch(typeof(Turret), "Update")]
        private static class TurretRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(Turret __instance, out DamageSourceRecord __state)
            {
                // Update runs every frame, so this scope covers the whole Update call.
                __state = DamageSourceResolver.Enter(DamageSourceRecord.Deferred(__instance));
            }

            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }
        }

        /// <summary>
        /// The blast's position is the explosionPosition parameter of Landmine.SpawnExplosion.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
        private static class LandmineRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 explosionPosition, out DamageSourceRecord __state)
            {
                // The blast centre is fixed at entry, so the mine's later position does not
                // matter.
                __state = DamageSourceResolver.Enter(DamageSourceRecord.AtPoint(explosionPosition));
            }

            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }
        }

        /// <summary>
        /// The stun grenade blast's position is the explosionPosition parameter of
        /// StunGrenadeItem.StunExplosion.
        /// </summary>
        [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.StunExplosion))]
        private static class StunGrenadeRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 explosionPosition, out DamageSourceRecord __state)
            {
                __state = DamageSourceResolver.Enter(DamageSourceRecord.AtPoint(explosionPosition));
            }

            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }
        }

        /// <summary>
        /// A hit from another player. The snapshotted position is that of the hitting player,
        /// looked up by index.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc")]
        private static class PlayerHitRecorder
        {
            [HarmonyPrefix]
            private static void Prefix(int playerWhoHit, out DamageSourceRecord __state)
            {
                // A bad index still opens a scope with None, which hides any outer producer's
                // record until Exit.
                __state = DamageSourceResolver.Enter(HitterRecord(playerWhoHit));
            }

            [HarmonyFinalizer]
            private static void Finalizer(DamageSourceRecord __state)
            {
                DamageSourceResolver.Exit(__state);
            }

            private static DamageSourceRecord HitterRecord(int playerWhoHit)
            {
                var round = StartOfRound.Instance;
                var playerScripts = round != null ? round.allPlayerScripts : null;
                // A negative or out-of-range index, or a missing player array, gives None.
                if (playerScripts == null || playerWhoHit < 0 || playerWhoHit >= playerScripts.Length)
                {
                    return DamageSourceRecord.None;
                }

                var hitter = playerScripts[playerWhoHit];
                return hitter != null ? DamageSourceRecord.AtPoint(hitter.transform.position) : DamageSourceRecord.None;
            }
        }
    }
}
