using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using ZENRIRIXCompany.Facility.Shared;
using ZENRIRIXCore.Lifecycle;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Local helmet sounds: the scheduled exhale and inhale clips of a breath episode and the knock
    /// strokes, all played from one hidden 2D loudspeaker, plus the Muffle setting lowering the
    /// underwater low-pass cutoff.
    ///
    /// <para>
    /// Volumes are the <see cref="HelmetSettings"/> SoundVolume / KnockVolume / BreathVolume / Muffle
    /// values. Nothing plays while helmet immersion is off, while the local player is dead or not
    /// controlled, or while the sound volume is zero. The clips are loose files loaded through
    /// <see cref="FacilityAudioClipLoader"/>; a clip that failed to load is logged once and that cue
    /// stays silent.
    /// </para>
    /// </summary>
    internal static class HelmetAudio
    {
        // Label of this module's tick and teardown registrations.
        private const string TickLabel = "HelmetAudio";

        /// <summary><see cref="GameObject.name"/> of the hidden loudspeaker.</summary>
        private const string ObjectName = "SYVADEX_HelmetAudio";

        /// <summary>Folder under the plugin directory (next to the assembly) holding the loose clips.</summary>
        private const string AudioFolder = "Audio";

        /// <summary><see cref="AudioSource.priority"/> of every helmet source (0 is the highest).</summary>
        private const int SourcePriority = 0;

        /// <summary>Reset reason logged when helmet immersion is switched off.</summary>
        private const string ImmersionOff = "helmet immersion off";

        /// <summary>Knock volume relative to the helmet Sound volume, lightest stroke.</summary>
        private const float KnockLightGain = 1.2f;

        /// <summary>Knock volume relative to the helmet Sound volume, hardest stroke.</summary>
        private const float KnockHardGain = 2f;

        /// <summary>Pitch scale at the lightest stroke (a tap plays slightly higher).</summary>
        private const float KnockLightPitch = 1.05f;

        /// <summary>Pitch scale at the hardest stroke (a bump plays lower).</summary>
        private const float KnockHardPitch = 0.9f;

        /// <summary>Low-pass cutoff at zero muffle (Hz).</summary>
        private const float MuffleOpenHz = 20000f;

        /// <summary>Cutoff at full muffle, as a fraction of <see cref="MuffleOpenHz"/>.</summary>
        private const float MuffleFullRatio = 0.2f;

        /// <summary>Clip slot: the exhale ("helmet-breath-exhale-1.ogg").</summary>
        private const int ExhaleClip = 0;

        /// <summary>Clip slot: the inhale ("helmet-breath-inhale-1.ogg").</summary>
        private const int InhaleClip = 1;

        /// <summary>First of the two interchangeable knock clips; a knock plays one or the other.</summary>
        private const int KnockClips = 2;

        /// <summary>Clip file names in the module folder, indexed by slot.</summary>
        private static readonly string[] ClipFiles =
        {
            "helmet-breath-exhale-1.ogg",   // ExhaleClip
            "helmet-breath-inhale-1.ogg",   // InhaleClip
            "helmet-knock-1.ogg",           // KnockClips + 0
            "helmet-knock-2.ogg",           // KnockClips + 1
        };

        /// <summary>
        /// One slot per ClipFiles entry, filled by the loader callback; a slot stays null until its
        /// clip arrives, or for good if the load never delivers one, and every reader treats null
        /// as silence.
        /// </summary>
        private static readonly AudioClip[] Clips = new AudioClip[ClipFiles.Length];
        /// <summary>
        /// One flag per slot, so ClipAt logs a missing clip only once; Uninstall clears the flags
        /// so a later install may log again.
        /// </summary>
        private static readonly bool[] MissingLogged = new bool[ClipFiles.Length];
        private static bool _installed;
        private static bool _clipsRequested;

        private static GameObject _object;
        private static AudioSource _exhaleSource;
        private static AudioSource _inhaleSource;
        private static bool _breathScheduled;
        private static AudioSource _knockSource;

        /// <summary>
        /// True once the helmet immersion was switched off and the breath and sources were dropped,
        /// so that is done only once.
        /// </summary>
        private static bool _stoodDown;

        /// <summary>Registers the teardown, the muffle patch and the per-frame tick.</summary>
        internal static void Install(Harmony harmony)
        {
            // A repeated Install is ignored until Uninstall has cleared the flag.
            if (_installed) return;
            _installed = true;

            // The teardown is registered before the patch, so it exists even when patching throws.
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, TickLabel, Uninstall);

            if (harmony != null)
            {
                // A failed patch costs only the muffle; the tick is still registered, so breath
                // and knocks keep working.
                try
                {
                    harmony.PatchAll(typeof(MufflePatch));
                }
                catch (Exception e)
                {
                    UiPlugin.Log?.LogWarning(
                        "[SYVADEX] HelmetAudio muffle patch was not applied (" + e.GetType().Name + ": " + e.Message +
                        "); [Helmet] Muffle has no effect.");
                }
            }

            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, TickLabel, Tick);
        }

        /// <summary>
        /// Round start: the breath episode is cleared and the loudspeaker released.
        /// </summary>
        internal static void ResetForRound()
        {
            HelmetBreath.Reset("round reset");
            Release();
        }

        /// <summary>Session teardown: same as <see cref="ResetForRound"/>.</summary>
        internal static void ResetForSession()
        {
            HelmetBreath.Reset("disconnect");
            Release();
        }

        /// <summary>Plays one knock stroke, its clip picked at random; loudness and pitch follow the stroke strength (0 tap to 1 bump).</summary>
        internal static void Knock(float strength01)
        {
            // There is no queue: a knock before the loudspeaker is built, or after it is released,
            // is dropped.
            if (_knockSource == null) return;
            float master = HelmetSettings.SoundVolume;
            // The negated comparison also rejects a NaN volume.
            if (!(master > 0f) || AliveControlledLocal() == null) return;
            float strength = VisorFogModel.Clamp01(strength01);
            // Example: strength 0.5 gives Lerp(1.2, 2, 0.5) = 1.6; with Sound 0.5 and Knock 1 that
            // is 0.8; anything above 1 is capped at 1.
            float gain = Mathf.Min(1f, Mathf.Lerp(KnockLightGain, KnockHardGain, strength) * master * HelmetSettings.KnockVolume);
            if (!(gain > 0f)) return;
            AudioClip clip = PickPair(KnockClips);
            if (clip == null) return;
            // PlayOneShot strokes share the source's pitch, so the pitch changes only when the
            // source is idle; strokes that overlap keep the first stroke's pitch.
            if (!_knockSource.isPlaying)
                _knockSource.pitch = Mathf.Lerp(KnockLightPitch, KnockHardPitch, strength);
            _knockSource.PlayOneShot(clip, gain);
            if (VisorPostFxHost.PilotLines)
                VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                    "helmet knock played strength={0:F2} volume={1:F2} clip={2}",
                    strength, gain, clip.name));
        }

        // --- Teardown / per-tick drive ---------------------------------------

        /// <summary>Teardown hook: clears the breath, releases the loudspeaker and drops the clips.</summary>
        private static void Uninstall()
        {
            // Matches the guard in Install, so teardown runs once per install and Install can run
            // again afterwards.
            if (!_installed) return;
            _installed = false;
            HelmetBreath.Reset("teardown");
            Release();
            // The clips are dropped and _clipsRequested is cleared, so the next Build loads them
            // again.
            Array.Clear(Clips, 0, Clips.Length);
            Array.Clear(MissingLogged, 0, MissingLogged.Length);
            _clipsRequested = false;
        }

        /// <summary>
        /// Per-frame drive: with immersion off, the breath and the loudspeaker are dropped once. Without
        /// an alive, controlled local player the breath is reset and the loudspeaker released. Otherwise
        /// the breath advances, and with a sound volume above zero the loudspeaker is built if needed and
        /// the pending breath cue is played.
        /// </summary>
        private static void Tick()
        {
            if (!_installed) return;
            if (!HelmetSettings.Immersion)
            {
                // Reset and Release run only on the first tick with immersion off, so the reset
                // reason is logged once and not every frame.
                if (!_stoodDown)
                {
                    _stoodDown = true;
                    HelmetBreath.Reset(ImmersionOff);
                    Release();
                }
                return;
            }
            // Cleared here so switching immersion off again repeats the drop.
            _stoodDown = false;

            PlayerControllerB local = AliveControlledLocal();
            if (local == null)
            {
                // This runs every frame while the player is gone; Reset logs only when an episode
                // was running, so the repeats stay quiet.
                HelmetBreath.Reset(GoneReason());
                if (_object != null) Release();
                return;
            }

            float dt = Time.deltaTime;
            bool underwater = local.isUnderwater;
            // The breath advances and its cue is taken before the volume check. At zero volume the
            // episode and the visor puff keep running, and a cue taken then is lost rather than
            // played later.
            HelmetBreath.Tick(local, underwater, dt);
            bool hasCue = HelmetBreath.TakeCue(out HelmetBreathCue cue);
            float master = HelmetSettings.SoundVolume;
            if (!(master > 0f))
            {
                if (_object != null) Release();
                return;
            }
            // Built lazily on the first audible tick, and rebuilt after any Release.
            if (_object == null) Build();
            PlayBreath(hasCue, in cue, underwater, master);
        }

        /// <summary>
        /// Schedules the pending breath cue on its source at the cue's dsp start. Underwater, with the
        /// breath volume at zero or without a running episode, scheduled clips are stopped and nothing
        /// new is scheduled.
        /// </summary>
        private static void PlayBreath(bool hasCue, in HelmetBreathCue cue, bool underwater, float master)
        {
            float gain = HelmetSettings.BreathVolume;
            // The negated comparison also treats a NaN breath volume as off.
            if (underwater || !(gain > 0f) || !HelmetBreath.Active)
            {
                // _breathScheduled means the sources hold scheduled clips, so they are stopped
                // once and not every frame.
                if (_breathScheduled)
                {
                    _exhaleSource.Stop();
                    _inhaleSource.Stop();
                    _breathScheduled = false;
                }
                return;
            }
            if (!hasCue) return;
            bool exhale = cue.Kind == HelmetBreathEvent.Exhale;
            AudioClip clip = ClipAt(exhale ? ExhaleClip : InhaleClip);
            // Example: level 1 gives Volume 0.45, and with Sound 1 and Breath 1 that is 0.45;
            // level 0.5 gives 0.5^0.7 · 0.45 ≈ 0.28.
            float level = Mathf.Min(1f, HelmetBreathModel.Volume(cue.Level) * master * gain);
            if (clip == null || !(level > 0f)) return;
            // Exhale and inhale use separate sources, so scheduling one never replaces the other
            // that is still pending or playing.
            AudioSource source = exhale ? _exhaleSource : _inhaleSource;
            source.clip = clip;
            source.volume = level;
            // Scheduled on the dsp clock, so the frame timing does not shift the start.
            source.PlayScheduled(cue.StartAt);
            _breathScheduled = true;
        }

        /// <summary>
        /// One clip of the pair at <paramref name="first"/> and the slot after it, a 50/50 draw; if only
        /// one of them is loaded, that one.
        /// </summary>
        private static AudioClip PickPair(int first)
        {
            AudioClip a = ClipAt(first);
            AudioClip b = ClipAt(first + 1);
            if (a == null) return b;
            if (b == null) return a;
            // Random.value includes both 0 and 1, so the split is only approximately even.
            return UnityEngine.Random.value < 0.5f ? a : b;
        }

        /// <summary>
        /// The loaded clip behind a slot; a missing clip is logged once with the path it was looked for
        /// at, and the caller plays nothing for that cue.
        /// </summary>
        private static AudioClip ClipAt(int slot)
        {
            AudioClip clip = Clips[slot];
            if (clip == null && !MissingLogged[slot])
            {
                MissingLogged[slot] = true;
                // An empty assembly location leaves only the relative folder in the log line.
                string folder = Path.GetDirectoryName(typeof(HelmetAudio).Assembly.Location) ?? string.Empty;
                VisorPostFxHost.Info("helmet clip not loaded: " + ClipFiles[slot] + " (looked for " +
                    Path.Combine(folder, AudioFolder, ClipFiles[slot]) + "); its sound stays silent");
            }
            return clip;
        }

        /// <summary>The local player if it exists, is alive and is controlled now; otherwise null.</summary>
        private static PlayerControllerB AliveControlledLocal()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            return local != null && !local.isPlayerDead && local.isPlayerControlled ? local : null;
        }

        /// <summary>Why <see cref="AliveControlledLocal"/> said no, as the breath reset reason.</summary>
        private static string GoneReason()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            // "death" is reported only for an existing dead local player; a missing manager or
            // player counts as "not controlled".
            return local != null && local.isPlayerDead ? "death" : "not controlled";
        }

        /// <summary>(Re)creates the hidden loudspeaker with its three sources and requests the clips.</summary>
        private static void Build()
        {
            // Release comes first, so a rebuild never leaves a second loudspeaker alive.
            Release();
            // Hidden, not saved and kept across scene loads; only Release destroys it.
            _object = new GameObject(ObjectName) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_object);
            _exhaleSource = AddSource();
            _inhaleSource = AddSource();
            _knockSource = AddSource();
            // RequestClips runs once per install, so rebuilds after a Release reuse the clips
            // already loaded.
            RequestClips();
        }

        /// <summary>One loudspeaker source: 2D, not playing on awake, at <see cref="SourcePriority"/>.</summary>
        private static AudioSource AddSource()
        {
            AudioSource source = _object.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 2D: the volume does not depend on where the listener stands.
            source.spatialBlend = 0f;
            source.priority = SourcePriority;
            // Listener effects and reverb zones leave these sources untouched.
            source.bypassListenerEffects = true;
            source.bypassReverbZones = true;
            return source;
        }

        /// <summary>
        /// Starts loading the loose clips once; each loaded clip fills its slot.
        /// </summary>
        private static void RequestClips()
        {
            if (_clipsRequested) return;
            _clipsRequested = true;
            for (int i = 0; i < ClipFiles.Length; i++)
            {
                // A for-loop variable is shared by all closures, so each callback captures its own
                // copy to fill the right slot.
                int slot = i;
                FacilityAudioClipLoader.Request(UiPlugin.CoroutineHost, ClipFiles[i], clip => Clips[slot] = clip);
            }
        }

        /// <summary>Stops every source and destroys the loudspeaker; the nulled fields mean the next build never touches the dying object.</summary>
        private static void Release()
        {
            Stop(_exhaleSource);
            Stop(_inhaleSource);
            Stop(_knockSource);
            if (_object != null) UnityEngine.Object.Destroy(_object);
            _object = null;
            _exhaleSource = null;
            _inhaleSource = null;
            // The scheduled flag goes with the sources it referred to.
            _breathScheduled = false;
            _knockSource = null;
        }

        /// <summary>Null-safe <see cref="AudioSource.Stop"/>.</summary>
        private static void Stop(AudioSource source)
        {
            if (source != null) source.Stop();
        }

        /// <summary>
        /// After the game's underwater filters: enables the listener low-pass and lowers its cutoff by
        /// the Muffle setting while immersion is on and the local player is alive and controlled.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "UnderwaterScreenFilters")]
        private static class MufflePatch
        {
            /// <summary>
            /// Runs after the original method, so the game's own filter values are already set.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(HUDManager __instance)
            {
                float muffle = HelmetSettings.Muffle;
                // Zero, NaN or immersion off leaves the game's filter untouched.
                if (!(muffle > 0f) || !HelmetSettings.Immersion) return;
                AudioLowPassFilter lowPass = __instance.audioListenerLowPass;
                if (lowPass == null || AliveControlledLocal() == null) return;
                // Exponential in the muffle: 0 gives 20000 Hz, 0.5 about 8944 Hz, 1 (or more) 4000
                // Hz.
                float open = MuffleOpenHz * Mathf.Pow(MuffleFullRatio, Mathf.Min(muffle, 1f));
                lowPass.enabled = true;
                // Min keeps whichever cutoff is lower, so this never raises the game's own
                // underwater cutoff.
                lowPass.cutoffFrequency = Mathf.Min(lowPass.cutoffFrequency, open);
            }
        }
    }
}
