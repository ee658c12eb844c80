/*
 * Drives a visor fog overlay in two halves that share static state. Tick runs once per frame from
 * the module tick registry. It reads weather, the nearest steam valve, the player and lighting,
 * steps the haze, frost, breath and bloom simulation, and publishes bead data. Prepare then packs
 * that state, or a neutral set when fog is off, into the uniform block. Render downsamples the
 * camera image into eight render targets and composites the fog into the destination. Shaders,
 * textures and materials are resolved lazily through IsActive. Without materials Render copies the
 * scene through unchanged.
 */
using System;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using ZENRIRIXCompany.Core.Pilot;
using ZENRIRIXCore.Lifecycle;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX
{
    // Second postprocess stage: the visor fog. It is driven by what the game shows
    // before the camera renders: foggy weather, the nearest burst steam valve
    // (SteamValveHazard, read-only), rain, breath and sprinting (the player
    // controller), the level lighting and the camera position. On the frames the
    // fog draws, vanilla's condensation pass is suppressed. The stage also packs
    // the hand-drawn helmet-breath puff.
    /// <summary>
    /// Second postprocess stage of the visor pass: the fog simulation and its
    /// rendering, sharing one set of render targets.
    /// </summary>
    internal sealed class VisorFogStage : IVisorStage
    {
        /// <summary>
        /// Label under which both the tick and the teardown are registered.
        /// </summary>
        private const string TickLabel = "VisorFogStage";
        private const string PilotSectionName = "visorFog";
        private const string ProbePrefix = "[VisorPostFx] ";
        /// <summary>
        /// Idle value for the bloom timer. ClearSimulation resets to it and the neutral uniform
        /// pack passes it.
        /// </summary>
        private const float BloomIdleSeconds = -1f;

        /// <summary>
        /// Makes Install and Uninstall idempotent and makes Tick do nothing after teardown.
        /// </summary>
        private static bool _installed;

        private static bool _fogLive; // settings on, visor shown, stages allowed, player alive and controlled, time of day present
        private static bool _simActive; // any fog effect present this frame
        /// <summary>
        /// Current fog intensity, stepped toward a target each tick. _peak is stepped from it and
        /// feeds the latches and the arrive and clear fronts.
        /// </summary>
        private static float _haze;
        private static float _peak;
        private static bool _steamSource;
        private static bool _mirror;
        private static bool _bloomMirror;
        private static float _frost;
        private static VisorFrostMelt _frostMelt;
        private static float _exposureSeconds;
        private static float _breathEnvelope;
        private static float _breathPhase01;
        /// <summary>
        /// Noise time is advanced only while the fog is live and is not reset by ClearSimulation.
        /// The pattern therefore resumes where it stopped, and only Uninstall zeroes it.
        /// </summary>
        private static double _fogTime;
        private static bool _puffActive; // the breath uniforms are packed only when true
        private static float _puffFront;
        private static bool _puffVisible;

        private static float _clearProgress;
        private static float _arriveFront;
        private static float _clearFront;
        private static float _beadRate;
        private static float _steamIntensity;
        private static float _rightDot; // camera-right component of the offset to the nearest steam valve
        /// <summary>
        /// Prepare packs the neutral uniform set when the modelled strength is at or below this
        /// threshold.
        /// </summary>
        private const float FogOffStrength = 0.000001f;

        private static bool _foggy;
        private static bool _foggyHaze;
        private static bool _raining;
        private static bool _indoors;
        private static bool _inShip;
        private static bool _sprinting;
        private static bool _winded;

        // Resolved assets and GPU resources, released on dispose.
        private static bool _resourcesResolved;
        private static bool _resourcesReady;
        private static bool _missingLogged;
        private static Shader _downsampleShader;
        private static Shader _compositeShader;
        private static Texture2D _noiseHi;
        private static Texture2D _noiseMid;
        private static Texture2D _noiseLo;
        private static Texture2D _frostCrystals;
        private static Texture2D _orderRim;
        private static Texture2D _orderSide;
        private static Texture2D _orderClear;
        private static Texture2D _orderBreath;
        private static Texture2D _condensation;
        private static Material _downsample;
        private static Material _composite;
        /// <summary>
        /// Ten blocks are created together. Index 9 serves the final composite and the pass-through
        /// copy alike.
        /// </summary>
        private static MaterialPropertyBlock[] _blocks;

        /// <summary>
        /// Eight fog render targets. TargetTextures holds the RenderTexture of each slot so draw
        /// code can use them directly.
        /// </summary>
        private static readonly RTHandle[] Targets = new RTHandle[8];
        private static readonly RenderTexture[] TargetTextures = new RenderTexture[8];
        private static int _targetWidth;
        private static int _targetHeight;
        private static GraphicsFormat _targetFormat;

        private static bool _hasRim;

        /// <summary>
        /// Bloom trigger state. StepBloom updates both by reference, and ClearSimulation re-arms
        /// the trigger and idles the timer.
        /// </summary>
        private static bool _bloomArmed = true;
        private static float _bloomSeconds = BloomIdleSeconds;

        private static bool _reportedActive;
        private static VisorFogFlipLog _flipLog;
        private static float _steamDistance = float.PositiveInfinity;
        private static float _strength = 1f;
        private static VisorFogUniforms _uniforms = new VisorFogUniforms { HelmetScale = 1f };
        /// <summary>
        /// Frame of the last fog draw and how many draws it issued. Only the diagnostics snapshot
        /// reads them.
        /// </summary>
        private static int _renderFrame = int.MinValue; // frame the fog pass last drew
        private static int _drawsLastFrame;

        public string Name => "Fog";

        /// <summary>
        /// Also the point where resources are resolved. Because of the short-circuit, assets load
        /// only once the simulation or the puff needs drawing. Each change of the result goes to
        /// the flip log, which may hold some back and reports how many it skipped.
        /// </summary>
        public bool IsActive
        {
            get
            {
                bool active = (_simActive || _puffActive) && ResourcesReady();
                if (active != _reportedActive)
                {
                    _reportedActive = active;
                    if (_flipLog.ShouldLog(active, _foggy, _indoors, _inShip, out int skipped))
                        LogFlip(active, skipped);
                }
                return active;
            }
        }

        /// <summary>
        /// Property ids for the host's pass-through blit material used by CopyThrough.
        /// </summary>
        private static class ShaderIds
        {
            internal static readonly int BlitSourceScale = Shader.PropertyToID("_VisorSourceScale");
            internal static readonly int BlitTint = Shader.PropertyToID("_VisorTint");
            internal static readonly int BlitMode = Shader.PropertyToID("_VisorMode");
        }

        /// <summary>
        /// Registers teardown first, then both patches, each in its own try so one failing patch
        /// neither blocks the other nor the tick. Then come the per-frame tick and the diagnostics
        /// section.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            if (_installed)
                return;
            _installed = true;
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450,
                TickLabel, Uninstall);

            if (harmony != null)
            {
                try
                {
                    harmony.PatchAll(typeof(VisorFogSteamValvePatch));
                }
                catch (Exception ex)
                {
                    UiPlugin.Log?.LogWarning(
                        "[SYVADEX] VisorFogSteamValvePatch was not applied (" + ex.GetType().Name + ": " +
                        ex.Message + "); the visor fog shows no steam fog, only the foggy-moon fog.");
                }

                try
                {
                    harmony.PatchAll(typeof(VisorCondensationPatch));
                }
                catch (Exception ex)
                {
                    UiPlugin.Log?.LogWarning(
                        "[SYVADEX] VisorCondensationPatch was not applied (" + ex.GetType().Name + ": " +
                        ex.Message + "); vanilla's condensation sprite may show together with the visor fog or rain.");
                }
            }

            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400,
                TickLabel, Tick);
            TryRegisterPilotSection();
        }

        /// <summary>
        /// Runs before Render each frame and only fills _uniforms from the state Tick left. The
        /// command buffer is not used here.
        /// </summary>
        public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
        {
            _hasRim = VisorPostFxHost.RimSource != VisorRimSource.None;
            // Live fog alone is not enough: with the strength setting modelled down to the
            // threshold, the fog counts as off.
            bool active = _fogLive && VisorFogModel.Strength(_strength) > FogOffStrength;
            if (active)
            {
                _uniforms.Pack(_haze, _frost, _strength, _arriveFront, _clearFront,
                    _steamSource, _mirror, _bloomSeconds, _bloomMirror,
                    _breathPhase01, _breathEnvelope, _fogTime,
                    frame.Aspect, frame.HelmetOffsetU, frame.HelmetOffsetV, frame.HelmetScale,
                    _hasRim);
            }
            else
            {
                // Neutral set: no haze, frost or fronts, strength 1 and bloom idle. Fog time and
                // the helmet frame data stay current so nothing jumps when fog returns.
                _uniforms.Pack(0f, 0f, 1f, 0f, 0f, false, false, BloomIdleSeconds, false,
                    0f, 0f, _fogTime, frame.Aspect,
                    frame.HelmetOffsetU, frame.HelmetOffsetV, frame.HelmetScale, _hasRim);
            }
            _uniforms.SetFrostMelt(active ? _frostMelt.Melt : 0f);

            // The puff is packed whenever it is active, even while the fog itself is off.
            if (_puffActive)
            {
                HelmetBreathModel.PuffRect(frame.Aspect,
                    out float puffU0, out float puffV0, out float puffU1, out float puffV1);
                // The divisor matches the strength just packed: the fog strength when active, 1 in
                // the neutral set. Example: a puff weight of 0.6 with strength 0.5 is packed as
                // 1.2.
                _uniforms.SetBreath(_puffFront,
                    HelmetBreathModel.PuffWeight(HelmetBreath.Level) /
                    (active ? _strength : 1f),
                    puffU0, puffV0, puffU1, puffV1);
            }
        }

        public void Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame)
        {
            RenderTexture input = source != null ? source.rt : null;
            // Without a source texture or a destination the pass returns without drawing anything.
            if (input == null || destination == null)
                return;

            CommandBuffer cmd = ctx.cmd;
            if (_downsample == null || _composite == null)
            {
                // Without a shader the scene still reaches the camera, pass untouched.
                CopyThrough(cmd, source, destination);
                return;
            }

            int width = input.width;
            int height = input.height;
            // Reallocates all targets when the source size or format changes; otherwise the
            // existing ones are reused.
            EnsureTargets(width, height, input.graphicsFormat);
            if (_blocks == null)
                CreateBlocks();

            Texture rim = frame.RimMask;
            // Fills the downsampled and glow targets that the composite samples next.
            VisorFogDraws.DrawLevels(cmd, _downsample, _composite, _blocks,
                input, TargetTextures, rim, frame.Aspect, _hasRim);
            MaterialPropertyBlock final = _blocks[9];
            VisorFogDraws.BindComposite(final, input, TargetTextures, rim,
                frame.RainHeight, _hasRim, in _uniforms);
            HDUtils.DrawFullScreen(cmd, _composite, destination, final, shaderPassId: 0);

            // Marks this frame as drawn by the fog, so vanilla's condensation pass is suppressed for it.
            int frameNow = Time.frameCount;
            _renderFrame = frameNow;
            // Draw count for the snapshot: 10 with a rim mask, 7 without.
            _drawsLastFrame = _hasRim ? 10 : 7;
            VisorCondensationSuppression.MarkFogDrawn(frameNow);
        }

        /// <summary>
        /// Forgets the simulation and the puff but keeps GPU resources, fog time and resolved
        /// assets.
        /// </summary>
        public void Reset()
        {
            ClearSimulation();
            _puffActive = false;
            _puffFront = 0f;
            _puffVisible = false;
        }

        /// <summary>
        /// Frees materials and targets and forgets every asset. The next ResourcesReady call
        /// resolves again and may log missing assets once more. Simulation state is left alone.
        /// </summary>
        public void Dispose()
        {
            DestroyMaterials();
            ReleaseTargets();
            _downsampleShader = null;
            _compositeShader = null;
            _noiseHi = null;
            _noiseMid = null;
            _noiseLo = null;
            _frostCrystals = null;
            _orderRim = null;
            _orderSide = null;
            _orderClear = null;
            _orderBreath = null;
            _condensation = null;
            _blocks = null;
            _resourcesResolved = false;
            _resourcesReady = false;
            _missingLogged = false;
            _reportedActive = false;
            _renderFrame = int.MinValue;
            _drawsLastFrame = 0;
        }

        /// <summary>
        /// Teardown counterpart of Install: resets simulation, puff, fog time, the flip log and
        /// condensation suppression. GPU resources are left to Dispose.
        /// </summary>
        private static void Uninstall()
        {
            if (!_installed)
                return;
            _installed = false;
            _flipLog = default;
            ClearSimulation();
            _puffActive = false;
            _puffFront = 0f;
            _puffVisible = false;
            _fogLive = false;
            _fogTime = 0.0;
            VisorCondensationSuppression.Reset();
        }

        private static void Tick()
        {
            if (!_installed)
                return;

            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB local = network != null ? network.localPlayerController : null;
            TimeOfDay tod = TimeOfDay.Instance;
            // A dead player or one not under control counts as not alive for both the puff and the
            // fog.
            bool alive = local != null && !local.isPlayerDead && local.isPlayerControlled;

            // Runs before the live check, so the puff keeps updating while the fog setting is off
            // or the visor is hidden.
            UpdatePuff(alive); // also applies the immersion stop of the puff pulse

            _fogLive = VisorFogSettings.Enabled && !VisorSettings.HidesVisor
                       && VisorPostFxHost.StagesAllowed
                       && alive && tod != null;
            if (!_fogLive)
            {
                // Every tick that is not live zeroes the whole simulation, including the valve
                // reading and published bead data. Returning to live starts again from clear.
                ClearSimulation();
                return;
            }

            float deltaTime = Time.deltaTime;
            WeatherEffect[] effects = tod.effects;
            bool levelLit = tod.insideLighting;
            int weather = (int)tod.currentLevelWeather;

            // The valve reading may come from this frame or the previous one, depending on whether
            // valves have updated yet.
            _steamDistance = VisorFogSteamValvePatch.NearestSteamDistance();
            _steamIntensity = VisorFogModel.SteamIntensity(_steamDistance);
            _rightDot = ValveRightDot(local);
            // EffectEnabled returns false for a missing array, an index out of range or a null
            // entry, so absent weather effects count as off.
            _foggy = VisorFogModel.IsFoggyWeather(EffectEnabled(effects, 3), weather);
            _foggyHaze = VisorFogModel.FoggyHaze(true, _foggy, levelLit);
            _raining = VisorFogModel.RainingOutdoors(EffectEnabled(effects, 1), EffectEnabled(effects, 2), weather, levelLit);
            _strength = VisorFogSettings.Strength;
            _inShip = local.isInHangarShipRoom;
            _sprinting = local.isSprinting;
            _indoors = local.isInsideFactory;
            _winded = VisorFogModel.IsWinded(_sprinting, local.sprintMeter);
            // Compares squared length: an input of length 0.1 gives exactly 0.01 and already
            // counts as moving.
            bool still = local.moveInputVector.sqrMagnitude < 0.01f;

            bool valveOnRight = VisorFogFrontModel.ValveOnRight(_rightDot);
            // The latches run before StepPeak and so see the previous tick's peak.
            _steamSource = VisorFogFrontModel.LatchSteamSource(_steamSource, _peak,
                _steamIntensity, _foggyHaze);
            _mirror = VisorFogFrontModel.LatchMirror(_mirror, _peak, valveOnRight);

            float target = VisorFogModel.TargetIntensity(true, true, true, _steamIntensity, _foggyHaze);
            _haze = VisorFogModel.StepIntensity(_haze, target, deltaTime, _inShip, _sprinting);
            // The peak is stepped after the haze, from the haze value just computed.
            _peak = VisorFogFrontModel.StepPeak(_peak, _haze);
            // When StepBloom returns true, the bloom's side is fixed from where the valve is at
            // that moment and kept until the next such return.
            if (VisorFogFrontModel.StepBloom(ref _bloomArmed, ref _bloomSeconds,
                    _steamIntensity, deltaTime))
            {
                _bloomMirror = valveOnRight;
            }

            bool exposed = VisorFogModel.FrostExposed(_foggyHaze, _steamIntensity);
            // Exposure time is stepped before frost, which reads the updated exposure.
            _exposureSeconds = VisorFogModel.StepExposure(_exposureSeconds, exposed, deltaTime);
            _frost = VisorFogModel.StepFrost(_frost, _exposureSeconds, exposed, _raining, deltaTime);
            _frostMelt.Step(_frost, deltaTime);

            _breathEnvelope = VisorFogModel.StepBreathEnvelope(_breathEnvelope, still, _indoors, deltaTime);
            // The phase advances from the envelope just stepped, with a different pace when
            // winded.
            _breathPhase01 = VisorFogModel.StepBreathPhase(_breathPhase01, _breathEnvelope, deltaTime, _winded);

            _fogTime = VisorFogModel.StepFogTime(_fogTime, deltaTime);

            // The fronts derive from this tick's peak and haze, so they always match the values
            // Prepare packs next.
            _clearProgress = VisorFogFrontModel.ClearProgress(_peak, _haze);
            _arriveFront = VisorFogFrontModel.ArriveFront(_peak);
            _clearFront = VisorFogFrontModel.ClearFront(_clearProgress);

            _simActive = VisorFogModel.AnyFog(_haze, _frost, _breathEnvelope,
                VisorFogFrontModel.BloomPlaying(_bloomSeconds), _strength);
            // Tick never triggers asset resolution: before IsActive has resolved once, this is
            // false and no beads are published as ready.
            bool resourcesReady = _resourcesResolved && ResourcesReady();
            // Beads only run when the fog can actually draw; otherwise the published rate is zero.
            _beadRate = resourcesReady && _simActive
                ? VisorFogBeadModel.Rate(_haze, _strength)
                : 0f;
            VisorFogBeadLink.Publish(resourcesReady, _beadRate, _arriveFront, _clearFront,
                _steamSource, _mirror);
        }

        /// <summary>
        /// Helmet-breath puff activation and its front. Off without immersion; the
        /// puff is drawn only while the host allows stages, and it never touches
        /// the fog's own state.
        /// </summary>
        private static void UpdatePuff(bool alive)
        {
            if (!HelmetSettings.Immersion)
            {
                _puffActive = false;
                _puffFront = 0f;
                _puffVisible = false;
                return;
            }

            bool allowed = VisorPostFxHost.StagesAllowed;
            // The breath episode and the puff front follow the player even when stages are not
            // allowed. Only activation depends on permission.
            bool episode = alive && HelmetBreath.Active;
            _puffActive = episode && allowed;
            double now = HelmetBreath.Now();
            _puffFront = episode ? HelmetBreath.PuffFront(now) : 0f;
            // Visible only when both the front and the breath level are positive.
            bool visible = _puffFront * HelmetBreath.Level > 0f;
            // Logs only on the rising edge of visibility, so one puff gives one line.
            if (visible && !_puffVisible && VisorPostFxHost.PilotLines)
                VisorPostFxHost.Info(string.Format(CultureInfo.InvariantCulture,
                    allowed ? "helmet breath puff start t={0:F3}"
                    : "helmet breath puff start t={0:F3} not drawn (not allowed)",
                    HelmetBreath.EpisodeSeconds(now)));
            _puffVisible = visible;
        }

        /// <summary>
        /// Also re-arms the bloom and clears the valve reading and the bead link. Fog time and the
        /// puff are left untouched.
        /// </summary>
        private static void ClearSimulation()
        {
            _simActive = false;
            _haze = 0f;
            _peak = 0f;
            _steamSource = false;
            _mirror = false;
            _bloomArmed = true;
            _bloomSeconds = BloomIdleSeconds;
            _bloomMirror = false;
            _frost = 0f;
            _frostMelt.Clear();
            _exposureSeconds = 0f;
            _breathEnvelope = 0f;
            _breathPhase01 = 0f;
            _clearProgress = 0f;
            _arriveFront = 0f;
            _clearFront = 0f;
            _beadRate = 0f;
            _steamDistance = float.PositiveInfinity;
            _steamIntensity = 0f;
            _rightDot = 0f;
            _foggy = false;
            _foggyHaze = false;
            _raining = false;
            _indoors = false;
            _inShip = false;
            _sprinting = false;
            _winded = false;
            VisorFogSteamValvePatch.ClearSteam();
            VisorFogBeadLink.Clear();
        }

        private static bool EffectEnabled(WeatherEffect[] effects, int index)
        {
            if (effects == null || index < 0 || index >= effects.Length)
                return false;
            WeatherEffect effect = effects[index];
            return effect != null && effect.effectEnabled;
        }

        /// <summary>
        /// Unnormalised: the dot product is the valve offset's length along camera right. Positive
        /// means right, negative left. A valve 2 m right and 3 m ahead gives 2. It is zero with no
        /// fresh valve reading or no camera.
        /// </summary>
        private static float ValveRightDot(PlayerControllerB local)
        {
            if (!VisorFogSteamValvePatch.TryGetNearestSteamPosition(out Vector3 position))
                return 0f;
            Camera camera = local.gameplayCamera;
            if (camera == null)
                return 0f;
            Transform cameraTransform = camera.transform;
            return Vector3.Dot(cameraTransform.right, position - cameraTransform.position);
        }

        /// <summary>
        /// Three states. Unresolved: load everything. Resolved but not ready: stay off without
        /// retrying until Dispose clears the flag. Ready: check every object is still alive, and if
        /// one was destroyed, drop the materials and load everything again.
        /// </summary>
        private static bool ResourcesReady()
        {
            if (_resourcesResolved)
            {
                if (!_resourcesReady)
                    return false;
                if (_downsampleShader != null && _compositeShader != null
                    && _noiseHi != null && _noiseMid != null && _noiseLo != null
                    && _frostCrystals != null && _orderRim != null && _orderSide != null
                    && _orderClear != null && _orderBreath != null && _condensation != null
                    && _downsample != null && _composite != null)
                    return true;
                // An asset or material was destroyed: resolve everything again.
                DestroyMaterials();
            }

            // Set before loading, so a failed attempt is not repeated every frame.
            _resourcesResolved = true;
            _resourcesReady = false;

            _downsampleShader = VisorAssets.GetShader("assets/visor/shaders/visor-downsample.shader");
            _compositeShader = VisorAssets.GetShader("assets/visor/shaders/visor-fog-composite.shader");
            _noiseHi = VisorAssets.GetTexture("assets/visor/fog/noise-hi.png");
            _noiseMid = VisorAssets.GetTexture("assets/visor/fog/noise-mid.png");
            _noiseLo = VisorAssets.GetTexture("assets/visor/fog/noise-lo.png");
            _frostCrystals = VisorAssets.GetTexture("assets/visor/fog/frost-crystals.png");
            _orderRim = VisorAssets.GetTexture("assets/visor/fog/order-rim.png");
            _orderSide = VisorAssets.GetTexture("assets/visor/fog/order-side.png");
            _orderClear = VisorAssets.GetTexture("assets/visor/fog/order-clear.png");
            _orderBreath = VisorAssets.GetTexture("assets/visor/fog/order-breath.png");
            _condensation = VisorAssets.GetTexture("assets/visor/fog/condensation-normal.png");

            string missing = null;
            missing = AddMissing(missing, _downsampleShader, "assets/visor/shaders/visor-downsample.shader");
            missing = AddMissing(missing, _compositeShader, "assets/visor/shaders/visor-fog-composite.shader");
            missing = AddMissing(missing, _noiseHi, "assets/visor/fog/noise-hi.png");
            missing = AddMissing(missing, _noiseMid, "assets/visor/fog/noise-mid.png");
            missing = AddMissing(missing, _noiseLo, "assets/visor/fog/noise-lo.png");
            missing = AddMissing(missing, _frostCrystals, "assets/visor/fog/frost-crystals.png");
            missing = AddMissing(missing, _orderRim, "assets/visor/fog/order-rim.png");
            missing = AddMissing(missing, _orderSide, "assets/visor/fog/order-side.png");
            missing = AddMissing(missing, _orderClear, "assets/visor/fog/order-clear.png");
            missing = AddMissing(missing, _orderBreath, "assets/visor/fog/order-breath.png");
            missing = AddMissing(missing, _condensation, "assets/visor/fog/condensation-normal.png");
            // A single missing asset keeps the whole stage off, and the list is logged only once
            // until Dispose.
            if (missing != null)
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    VisorPostFxHost.Info("fog stage off: " + missing + " unavailable");
                }
                return false;
            }

            // Materials are created only once every asset is present. The composite receives all
            // textures as fixed material constants.
            _downsample = CoreUtils.CreateEngineMaterial(_downsampleShader);
            _composite = CoreUtils.CreateEngineMaterial(_compositeShader);
            VisorFogUniforms.SetMaterialConstants(_composite, _noiseHi, _noiseMid, _noiseLo,
                _frostCrystals, _orderRim, _orderSide, _orderClear, _orderBreath, _condensation);
            _resourcesReady = true;
            return true;
        }

        /// <summary>
        /// Appends the address to a comma list when the asset is null. Two missing assets give "a,
        /// b", none gives null.
        /// </summary>
        private static string AddMissing(string missing, UnityEngine.Object asset, string address)
        {
            if (asset != null)
                return missing;
            return missing == null ? address : missing + ", " + address;
        }

        /// <summary>
        /// Safe to call with null materials. Both fields are cleared so the ready check notices and
        /// resolves again.
        /// </summary>
        private static void DestroyMaterials()
        {
            CoreUtils.Destroy(_downsample);
            CoreUtils.Destroy(_composite);
            _downsample = null;
            _composite = null;
        }

        private static void CreateBlocks()
        {
            _blocks = new MaterialPropertyBlock[10];
            for (int i = 0; i < _blocks.Length; i++)
                _blocks[i] = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Slot 0 stands for the whole set: when it exists and size and format match, nothing is
        /// reallocated. Any change releases all eight first.
        /// </summary>
        private static void EnsureTargets(int width, int height, GraphicsFormat format)
        {
            if (Targets[0] != null && width == _targetWidth && height == _targetHeight && format == _targetFormat)
                return;
            ReleaseTargets();

            GraphicsFormat softRimFormat = VisorFogDraws.SoftRimFormat();
            for (int i = 0; i < Targets.Length; i++)
            {
                // Each slot gets its own size from the source size. Single-channel slots use the
                // soft-rim format instead of the source format.
                VisorFogDraws.TargetSize(i, width, height, out int w, out int h);
                Targets[i] = Allocate(w, h,
                    VisorFogDraws.SingleChannel(i) ? softRimFormat : format,
                    VisorFogDraws.TargetNames[i]);
                TargetTextures[i] = Targets[i].rt;
            }

            _targetWidth = width;
            _targetHeight = height;
            _targetFormat = format;
            // One log line per allocation, listing the sizes of the slots it names.
            VisorPostFxHost.Info(string.Format(
                "fog stage rts allocated source={0}x{1} half={2} ",
                width, height, TargetSizeText(0))
                + "quarter=" + TargetSizeText(1)
                + " eighth=" + TargetSizeText(2)
                + " x2 " + string.Format(
                "glowQuarter={0} glow={1} format={2} ",
                TargetSizeText(4), TargetSizeText(5),
                format)
                + string.Format(
                    "softRim={0} softRimCoarse={1} softRimFormat={2}",
                    TargetSizeText(6),
                    TargetSizeText(7), softRimFormat));
        }

        private static string TargetSizeText(int slot)
        {
            return TargetTextures[slot].width + "x" + TargetTextures[slot].height;
        }

        /// <summary>
        /// Colour-only targets: no depth, bilinear filtering, clamped edges.
        /// </summary>
        private static RTHandle Allocate(int width, int height, GraphicsFormat format, string name)
        {
            return RTHandles.Alloc(width, height, 1,
                DepthBits.None, format, FilterMode.Bilinear, TextureWrapMode.Clamp,
                enableRandomWrite: false, name: name);
        }

        private static void ReleaseTargets()
        {
            // Slot 0 is null only after a release or before the first allocation, so this skips
            // releasing twice.
            if (Targets[0] == null)
                return;
            for (int i = 0; i < Targets.Length; i++)
            {
                if (Targets[i] != null)
                    RTHandles.Release(Targets[i]);
                Targets[i] = null;
                TargetTextures[i] = null;
            }

            _targetWidth = 0;
            _targetHeight = 0;
            VisorPostFxHost.Info("fog stage rts released");
        }

        /// <summary>
        /// Scene copied over untouched: through the host's pass-through material
        /// when there is one, otherwise with a plain camera blit.
        /// </summary>
        private static void CopyThrough(CommandBuffer cmd, RTHandle source, RTHandle destination)
        {
            Material material = VisorPostFxHost.BlitMaterial;
            if (material == null)
            {
                // Plain camera blit when the host has no pass-through material.
                HDUtils.BlitCameraTexture(cmd, source, destination);
                return;
            }

            if (_blocks == null)
                CreateBlocks();
            MaterialPropertyBlock block = _blocks[9];
            // Neutral settings: full source scale, white tint and mode 0.
            block.SetTexture(VisorFogUniforms.Ids.Source, source.rt);
            block.SetVector(ShaderIds.BlitSourceScale, Vector4.one);
            block.SetVector(ShaderIds.BlitTint, Vector4.one);
            block.SetFloat(ShaderIds.BlitMode, 0f);
            HDUtils.DrawFullScreen(cmd, material, destination, block, VisorPostFxHost.BlitPass);
        }

        /// <summary>
        /// One debug line per logged active flip, with the flips the log skipped since the last one.
        /// </summary>
        private static void LogFlip(bool active, int skipped)
        {
            // Reports fog state and the helmet frame data last packed by Prepare. The puff value
            // is the breath level only while the puff is active.
            UiPlugin.Log?.LogDebug(string.Format(CultureInfo.InvariantCulture,
                "[VisorPostFx] fog stage active={0} haze={1:F2} peak={2:F2} "
                + "clearProgress={3:F2} arriveFront={4:F2} clearFront={5:F2} "
                + "steamSource={6} mirror={7} bloomSeconds={8:F2} bloomArmed={9} beadRate={10:F2} "
                + "strength={11:F2} thicknessPhase={12:F2} frost={13:F2} "
                + "breath={14:F2} steamDist={15:F1} foggy={16} indoors={17} ship={18} "
                + "helmetOffset={19:F3},{20:F3} helmetScale={21:F2} rimShare={22:F2} "
                + "puff={23:F2} skippedFlips={24}",
                active, _haze, _peak, _clearProgress, _arriveFront, _clearFront,
                _steamSource, _mirror, _bloomSeconds, _bloomArmed, _beadRate,
                _strength, VisorFogModel.ThicknessPhase(_fogTime), _frost, _breathEnvelope,
                _steamDistance, _foggy, _indoors, _inShip,
                _uniforms.HelmetOffsetU, _uniforms.HelmetOffsetV, _uniforms.HelmetScale,
                _uniforms.RimShare, _puffActive ? HelmetBreath.Level : 0f, skipped));
        }

        /// <summary>
        /// Catches only type and member loading failures, which leave the fog running without a
        /// diagnostics section. Any other exception reaches Install.
        /// </summary>
        private static void TryRegisterPilotSection()
        {
            try
            {
                RegisterPilotSectionCore();
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is MissingMethodException
                                                               || ex is MissingMemberException
                                                               || ex is System.IO.FileNotFoundException)
            {
                // Installed ZENRIRIXCore predates the section API.
                UiPlugin.Log?.LogDebug("PilotState unavailable (older ZENRIRIXCore): " + ex.GetType().Name);
            }
        }

        // Separate method so the JIT does not load PilotState while installed ZENRIRIXCore lacks it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterPilotSectionCore()
        {
            PilotState.Register(PilotSectionName, Snapshot);
        }

        /// <summary>
        /// Counts allocated slots first, then fills one size per slot, with "released" where a
        /// handle has no texture. Unlike IsActive, the active flag here never triggers asset
        /// resolution.
        /// </summary>
        private static object Snapshot()
        {
            int targetCount = 0;
            for (int i = 0; i < Targets.Length; i++)
            {
                if (Targets[i] != null)
                    targetCount++;
            }
            string[] sizes = new string[targetCount];
            for (int i = 0, j = 0; i < Targets.Length; i++)
            {
                RTHandle handle = Targets[i];
                RenderTexture rt = handle != null ? handle.rt : null;
                if (handle != null)
                    sizes[j++] = rt != null ? rt.width + "x" + rt.height : "released";
            }
            return new
            {
                active = (_simActive || _puffActive) && _resourcesReady,
                live = _fogLive,
                puff = _puffActive,
                puffLevel = _puffActive ? HelmetBreath.Level : 0f,
                puffFront = _puffFront,
                puffPhase01 = _puffActive ? HelmetBreath.Phase01 : 0f,
                haze = _haze,
                peak = _peak,
                clearProgress = _clearProgress,
                arriveFront = _arriveFront,
                clearFront = _clearFront,
                steamSource = _steamSource,
                mirror = _mirror,
                bloomSeconds = _bloomSeconds,
                bloomArmed = _bloomArmed,
                beadRate = _beadRate,
                strength = _strength,
                thicknessPhase = VisorFogModel.ThicknessPhase(_fogTime),
                helmetOffsetU = _uniforms.HelmetOffsetU,
                helmetOffsetV = _uniforms.HelmetOffsetV,
                helmetScale = _uniforms.HelmetScale,
                rimShare = _uniforms.RimShare,
                frost = _frost,
                exposureSeconds = _exposureSeconds,
                breathEnvelope = _breathEnvelope,
                breathPhase01 = _breathPhase01,
                winded = _winded,
                steamDistance = _steamDistance,
                steamIntensity = _steamIntensity,
                foggy = _foggy,
                foggyHaze = _foggyHaze,
                raining = _raining,
                indoors = _indoors,
                inShip = _inShip,
                sprinting = _sprinting,
                fogTime = _fogTime,
                rtsAllocated = targetCount,
                rtSizes = sizes,
                drawsPerFrame = _renderFrame >= Time.frameCount - 1 ? _drawsLastFrame : 0,
                // Host-level state.
                visorShown = VisorPostFxHost.VisorShown,
                hostActive = VisorPostFxHost.ActiveCount,
                passEnabled = VisorPostFxHost.PassEnabled
            };
        }

        /// <summary>
        /// Explicit interface members forward to the public methods, so the host reaches the same
        /// code either way.
        /// </summary>
        void IVisorStage.Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
        {
            Prepare(cmd, in frame);
        }

        void IVisorStage.Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame)
        {
            Render(ctx, source, destination, in frame);
        }
    }
}
