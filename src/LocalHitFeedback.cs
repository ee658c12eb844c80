/*
 * Runs the local player's reaction to taking damage. Visor blood and crack come first. When the
 * jolt setting allows, a helmet kick with a knock sound and the HUD hit flicker follow. The danger
 * HUD pulse and directional marker come last, when enabled. Damage maps to a 0..1 strength by
 * dividing by 50.
 */
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;

namespace SYVADEX;

// Local player hit feedback: visor marks, helmet kick and HUD hit flicker,
// then the danger HUD.
internal static class LocalHitFeedback {
    /// <summary>
    /// Fractional step added to _kickSeed for each fallback kick; successive seeds 0.618, 0.236 and
    /// 0.854 spread the angles around the circle.
    /// </summary>
    private const float KickSeedStep = 0.618034f;

    // Weakest kick, reached at zero hit strength.
    private const float MinKickStrength = 0.45f;

    private static HelmetHitGap _gap;
    private static bool _helmetSkipLogged;
    private static float _kickSeed;

    internal static void OnLocalHit(PlayerControllerB player, Vector3? source,
        int damageNumber, CauseOfDeath causeOfDeath) {
        if (player.isPlayerDead) {
            return;
        }

        VisorBloodStage.Splat(damageNumber, causeOfDeath);

        VisorCrackStage.OnLocalHit(player, causeOfDeath);

        if (HudHitDip.Jolts(HelmetSettings.HitJolt,
                HelmetSettings.Immersion, damageNumber)) {
            // Example: 20 damage gives peak 0.4 and a kick strength of 0.45 + 0.55 × 0.4 = 0.67;
            // 50 or more damage gives the full 1.
            float peak = Mathf.Clamp01(damageNumber / 50f);
            float now = Time.time;
            bool kick = _gap.Accepts(now, peak);
            string shown = "skipped";
            float kickStrength = 0f;
            if (kick) {
                // Re-arms the skip log so the next run of skipped kicks logs once.
                _helmetSkipLogged = false;
                Vector2 dir = KickDirection(player, source);
                kickStrength = Mathf.Lerp(MinKickStrength, 1f, peak);
                HelmetRig.Kick(dir, kickStrength);
                HelmetAudio.Knock(peak);
                if (VisorPostFxHost.PilotLines) {
                    shown = string.Format(CultureInfo.InvariantCulture,
                        "{0:F2},{1:F2}", dir.x, dir.y);
                }
            }

            HudHitStart flicker = HudHitFlicker.Trigger(peak, kick);
            // The flicker is still triggered when the gap refused the kick; only a refused flicker
            // counts as a skip in the log.
            if (flicker != HudHitStart.Refused) {
                if (VisorPostFxHost.PilotLines) {
                    VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                        "helmet hit damage={0} strength={1:F2}"
                        + " kick={2} kickStrength={3:F2} flicker={4}"
                        + " sound={5} soundSeconds={6:F3}"
                        + " dipStrength={7:F2}",
                        damageNumber, peak, shown, kickStrength,
                        flicker,
                        HudHitFlicker.Sound,
                        HudThemeAudio.Seconds(HudHitFlicker.Sound),
                        HudHitFlicker.Strength));
                }
            } else if (VisorPostFxHost.PilotLines && !_helmetSkipLogged) {
                _helmetSkipLogged = true;
                VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                    "helmet hit skipped damage={0} strength={1:F2}"
                    + " gapLeft={2:F2}",
                    damageNumber, peak, _gap.Left(now)));
            }
        }

        // The danger HUD runs for every hit on a living player, whether or not the jolt fired.
        if (!DangerHudSettings.Enabled) {
            return;
        }

        PlayerDangerHud.PulseDamage(damageNumber);
        if (source.HasValue) {
            DirectionalDamageHud.ShowFromWorldPosition(
                player, source.Value, damageNumber);
        }
    }

    // Away from the source in camera space; when no direction can be found
    // (no source, no camera, coincident positions) a golden-ratio step
    // around the circle.
    private static Vector2 KickDirection(PlayerControllerB player,
        Vector3? source) {
        Camera camera = player.gameplayCamera;
        if (source.HasValue && camera != null) {
            Vector3 local =
                camera.transform.InverseTransformPoint(source.Value);
            // InverseTransformPoint puts the source in camera space; negating x and y points the
            // kick away from it on screen. Z is dropped, so a source straight ahead or behind
            // gives a near-zero vector and falls through to the seeded angle.
            var dir = new Vector2(-local.x, -local.y);
            if (dir.sqrMagnitude > 1e-6f) {
                return dir.normalized;
            }
        }

        _kickSeed = (_kickSeed + KickSeedStep) % 1f;
        float angle = _kickSeed * 2f * Mathf.PI;
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
    }
}
