using GameNetcodeStuff;
using HarmonyLib;
using System;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX {
    //Instance, driver and harmony wiring for the Insanity HUD Dropout. HudDropoutModel
    //decides, HudDropoutSettings is the toggle, HudDropoutEffects owns what the model's
    //answer means for an open frame; this is the singleton, the per-frame calls and the
    //Harmony patch that silences the HUD's own sounds while the frame is down.
    internal static class HudDropout {
        //The singleton, with the Game adapter handing it back to this class for the work
        //only HUDManager and Harmony can do.
        private static readonly HudDropoutEffects Effects = new HudDropoutEffects(new HudDropoutModel(HudFlicker.NewSeed()), new Game());

        /// <summary>
        /// The flicker route reads this; it is true only during the lead-in of a dropout that began
        /// on that route.
        /// </summary>
        internal static bool LeadInFrame {
            get { return Effects.Model.LeadInFrame; }
        }

        //A skipped frame may have hit gone already, and Pump gives a replacing external
        //hold one step, so this is still a per-frame call even with the feature off.
        internal static void Step() {
            // The frame is skipped only with the feature off and nothing left applied. A frame
            // with a dropout still open, or a hide or opacity still applied, falls through so the
            // model can end it.
            if (!HudDropoutSettings.On && Effects.Model.Phase == HudDropoutPhase.Idle && Effects.Idle) {
                _skipped = true;
                if (Effects.Hold.Pending) {
                    Effects.Hold.Pump();
                }
                return;
            }
            HUDManager hud = HUDManager.Instance;
            // The first frame after a skip starts a fresh sequence with a new seed. The dropout
            // count and the triggers' arming start over instead of carrying state from before the
            // skip.
            if (_skipped) {
                _skipped = false;
                Effects.Reset(HudFlicker.NewSeed(), hud, true);
            }
            PlayerControllerB local = HudManualHideKey.LocalPlayer();
            bool hasLocal = local != null;
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            HudDropoutInput input = new HudDropoutInput();
            input.Enabled = HudDropoutSettings.On;
            input.HasLocal = hasLocal && hud != null;
            input.Alive = hasLocal && !local.isPlayerDead;
            input.Controlled = hasLocal && local.isPlayerControlled;
            // Without StartOfRound or TimeOfDay the round counts as not live, and that disarms
            // both triggers.
            input.RoundLive = round != null && time != null
                && HudDropoutModel.RoundLive(round.inShipPhase, round.shipIsLeaving, time.currentDayTimeStarted);
            input.OtherTermHides = GameplayUiVisibility.OtherTermHides;
            input.FrameRoute = HudFlicker.Drives;
            // With no theme package active the Terminal theme is used. A theme change during a
            // dropout ends it.
            input.Theme = HudThemePackages.Active?.Theme ?? HudTheme.Vanilla;
            // With no local player the share is 0, which is below both rearm levels, so both
            // triggers arm again.
            input.Share = hasLocal ? InsanityMeterReader.Share(local) : 0f;
            //Time.unscaledTime: game time runs at 0 on the pause menu, which would freeze
            //down time at 0 and leave the hide held up until resume.
            Effects.Step(UnityEngine.Time.unscaledTime, input, hud);
        }

        internal static void End() {
            Effects.End(HUDManager.Instance, true);
        }

        internal static void Reset(bool publish) {
            Effects.Reset(HudFlicker.NewSeed(), HUDManager.Instance, publish);
        }

        internal static void Teardown() {
            Effects.Teardown(HUDManager.Instance);
            // Cleared so that the next Step after a teardown does not run a Reset on top of it.
            _skipped = false;
        }

        private static bool _skipped;

        //The game's side of the effects: the hide hold, the visibility gate and the cues.
        private sealed class Game : IHudDropoutHud {
            public void TurnHoldOn(HudManualHideHold hold) {
                if (HUDManager.Instance != null) {
                    // With no HUDManager the hold is not turned on, but the gate is still set.
                    HudHideHolds.TurnOn(hold, 0f);
                }
            }

            public void ReassertHold(HudManualHideHold hold) {
                hold.Reassert(HudHideHolds.QuotaGroup(), 0f);
            }

            public void SetGate(bool active, bool publish) {
                GameplayUiVisibility.SetInsanityDropout(active, publish);
            }

            public void Silence() {
                HudDropoutAudioPatch.Silence(HUDManager.Instance);
            }
        }
    }

    //Silences the HUD's own sound cues for the local player while the frame is down.
    internal static class HudDropoutCues {
        /// <summary>
        /// Fixed capacity, so a dropout allocates nothing. Clips past MaxClips and lists past
        /// MaxLists are dropped and keep playing.
        /// </summary>
        internal const int MaxClips = 24;

        internal const int MaxLists = 4;

        private static readonly UnityEngine.AudioClip[] Clips = new UnityEngine.AudioClip[MaxClips];
        private static readonly UnityEngine.AudioClip[][] Lists = new UnityEngine.AudioClip[MaxLists][];
        private static int _clipCount;
        private static int _listCount;
        private static UnityEngine.AudioSource _ui;
        private static UnityEngine.AudioSource _dialogue;

        internal static bool Silent;

        internal static void Begin(UnityEngine.AudioSource ui, UnityEngine.AudioSource dialogue) {
            // Clears the earlier dropout's entries first, so a second Begin never stacks on the
            // first.
            End();
            _ui = ui;
            _dialogue = dialogue;
            Silent = true;
        }

        internal static void Add(UnityEngine.AudioClip clip) {
            // The object cast is a plain reference check that bypasses Unity's overloaded ==, so a
            // clip whose asset was destroyed is still listed.
            if ((object)clip != null && _clipCount < MaxClips) {
                Clips[_clipCount++] = clip;
            }
        }

        internal static void Add(UnityEngine.AudioClip[] clips) {
            if (clips != null && _listCount < MaxLists) {
                Lists[_listCount++] = clips;
            }
        }

        internal static void End() {
            Silent = false;
            _ui = null;
            _dialogue = null;
            // Only the used slots are cleared, which drops the references held from the last
            // dropout.
            Array.Clear(Clips, 0, _clipCount);
            Array.Clear(Lists, 0, _listCount);
            _clipCount = 0;
            _listCount = 0;
        }

        //The dialogue source is held back whole; on the shared UI source only the listed
        //clips are held back; every other source plays.
        internal static bool Plays(UnityEngine.AudioSource source, UnityEngine.AudioClip clip) {
            if (!Silent || (object)source == null) {
                return true;
            }
            // Unity's == reports a destroyed source as null, so the dialogue source is held back
            // unless it has been destroyed.
            if ((object)source == _dialogue) {
                return _dialogue == null;
            }
            // A missing clip plays. So does any source other than the UI source, and the UI source
            // itself once Unity reports it destroyed.
            if ((object)source != _ui || _ui == null || (object)clip == null) {
                return true;
            }
            for (int i = 0; i < _clipCount; i++) {
                // A listed clip is held back; it plays only when Unity reports it destroyed.
                if ((object)Clips[i] == clip) {
                    return clip == null;
                }
            }
            for (int i = 0; i < _listCount; i++) {
                UnityEngine.AudioClip[] list = Lists[i];
                foreach (UnityEngine.AudioClip entry in list) {
                    if ((object)entry == clip) {
                        return clip == null;
                    }
                }
            }
            return true;
        }
    }

    //Decides playback per source and per clip against the listed cues, because the HUD
    //plays them with PlayOneShot on one shared UIAudio source; both overloads are patched.
    [HarmonyPatch]
    internal static class HudDropoutAudioPatch {
        /// <summary>
        /// The two overloads are separate methods, so each is patched. Without both, a cue played
        /// with a volume would still sound.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(UnityEngine.AudioSource), "PlayOneShot", new Type[] { typeof(UnityEngine.AudioClip) });
            yield return AccessTools.Method(typeof(UnityEngine.AudioSource), "PlayOneShot", new Type[] { typeof(UnityEngine.AudioClip), typeof(float) });
        }

        [HarmonyPrefix]
        private static bool Prefix(UnityEngine.AudioSource __instance, UnityEngine.AudioClip clip) {
            // Returning false skips the original PlayOneShot. Checking Silent first keeps the
            // usual case to a single field read.
            return !HudDropoutCues.Silent || HudDropoutCues.Plays(__instance, clip);
        }

        //Lists the HUD's own cues, the ship's system alert and the signal translator's
        //clips as the frame goes down.
        internal static void Silence(HUDManager hud) {
            // With no HUD, Begin is not called and Silent keeps its previous value.
            if (hud == null) {
                return;
            }
            HudDropoutCues.Begin(hud.UIAudio, hud.dialogueBoxSFX);
            HudDropoutCues.Add(hud.scanSFX);
            HudDropoutCues.Add(hud.addToScrapTotalSFX);
            HudDropoutCues.Add(hud.finishAddingToTotalSFX);
            HudDropoutCues.Add(hud.globalNotificationSFX);
            HudDropoutCues.Add(hud.tipsSFX);
            HudDropoutCues.Add(hud.warningSFX);
            HudDropoutCues.Add(hud.displayCollectedScrapSFX);
            HudDropoutCues.Add(hud.displayCollectedScrapSFXSmall);
            HudDropoutCues.Add(hud.radiationWarningAudio);
            HudDropoutCues.Add(hud.meteorShowerWarningAudio);
            HudDropoutCues.Add(hud.reachedQuotaSFX);
            HudDropoutCues.Add(hud.newProfitQuotaSFX);
            HudDropoutCues.Add(hud.OneDayToMeetQuotaSFX);
            HudDropoutCues.Add(hud.profitQuotaDaysLeftCalmSFX);
            StartOfRound round = StartOfRound.Instance;
            if (round != null) {
                HudDropoutCues.Add(round.HUDSystemAlertSFX);
            }
            // A scene search that runs once per dropout, as the frame goes down. With no
            // translator in the scene, its clips are not listed.
            SignalTranslator translator = UnityEngine.Object.FindObjectOfType<SignalTranslator>();
            if (translator != null) {
                HudDropoutCues.Add(translator.startTransmissionSFX);
                HudDropoutCues.Add(translator.typeTextClips);
                HudDropoutCues.Add(translator.finishTypingSFX);
            }
        }
    }

    //What the world does about a frame the model decided: the claim on the visibility
    //gate, the silenced cues, and the hold, behind a seam so the lifecycle is testable
    //without the game.
    internal interface IHudDropoutHud {
        void TurnHoldOn(HudManualHideHold hold);
        void ReassertHold(HudManualHideHold hold);
        void SetGate(bool active, bool publish);
        void Silence();
    }

    //Owns the HudManualHideHold and applies the model's answer to the game: the hold,
    //the visibility gate, the silenced cues and the stock HUD's opacity.
    internal sealed class HudDropoutEffects {
        internal HudManualHideHold Hold { get; } = new HudManualHideHold("SYVADEX.InsanityDropout");
        internal HudDropoutModel Model { get; }

        internal bool Idle {
            // Nothing is applied here: the hold is off and the stock HUD is at full opacity.
            get { return !_gone && _factor == 1f; }
        }

        internal HudDropoutEffects(HudDropoutModel model, IHudDropoutHud game) {
            Model = model;
            _game = game;
        }

        internal void Step(float now, in HudDropoutInput input, HUDManager hud) {
            //A hold replaced by someone else ends the frame.
            if (Hold.Replaced(hud)) {
                Model.End();
            }
            Model.Step(now, in input);
            Apply(hud, true);
            // Pump runs last, after Apply has turned the hold on or released it this frame.
            Hold.Pump();
        }

        internal void End(HUDManager hud, bool publish) {
            Model.End();
            Apply(hud, publish);
        }

        //Starts a fresh sequence over whatever an open frame left applied.
        internal void Reset(uint seed, HUDManager hud, bool publish) {
            Model.Reset(seed);
            Apply(hud, publish);
        }

        internal void Teardown(HUDManager hud) {
            // Teardown never publishes the gate change.
            End(hud, false);
            Hold.Teardown();
        }

        private void Apply(HUDManager hud, bool publish) {
            bool gone = Model.Gone;
            // _gone and _factor mirror what was last applied, so each transition reaches the game
            // once rather than every frame.
            if (gone != _gone) {
                _gone = gone;
                if (gone) {
                    _game.TurnHoldOn(Hold);
                    // Going dark always publishes; only the release uses the caller's publish
                    // flag.
                    _game.SetGate(true, true);
                    _game.Silence();
                } else {
                    Hold.Release(0f);
                    _game.SetGate(false, publish);
                    HudDropoutCues.End();
                }
            } else if (gone) {
                // While the frame is dark, the hold is reasserted every frame.
                _game.ReassertHold(Hold);
            }
            float factor = Model.StockFactor;
            // Opacity is pushed only when it changes. The exact comparison works because the model
            // hands back the same stored levels from frame to frame.
            if (factor != _factor) {
                _factor = factor;
                HudOpacity.SetDropout(factor, hud);
            }
        }

        private bool _gone;
        private float _factor = 1f;
        private readonly IHudDropoutHud _game;
    }
}
