/*
 * Runs a rain-on-visor effect. IsActive decides each query whether the stage should run, and it
 * loads shaders on first use; Prepare relies on the materials loaded there. Prepare steps a CPU
 * simulation at most once per frame, uploads its drops and trail stamps into GPU buffers, and
 * draws them into four fixed-size maps: height, trail, temp and levelled. Render composites the
 * levelled map over the frame. The levelled texture and a wetness value are published through
 * VisorPostFxHost. Reset and Dispose return the stage to its starting state, and Dispose also
 * frees all GPU resources.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX
{
    internal sealed class VisorRainStage : IVisorStage
    {
        const int SimSeed = 1789;
        /// <summary>
        /// Byte sizes of the GPU structs, taken from their marshalled layout; they become the
        /// ComputeBuffer strides, so they must match the shader's struct layout.
        /// </summary>
        static readonly int DropStride = System.Runtime.InteropServices.Marshal.SizeOf(typeof(VisorRainGpuDrop));
        static readonly int TrailStride = System.Runtime.InteropServices.Marshal.SizeOf(typeof(VisorRainGpuTrail));
        static readonly Func<float, float, float> FogBeadWeight = VisorFogBeadLink.SpawnWeight;

        /// <summary>
        /// The simulation gets its condensation weighting from the fog-bead link, and the
        /// constructor gives it its brow and chin edge callbacks.
        /// </summary>
        readonly VisorRainSimModel sim = new VisorRainSimModel(SimSeed) { CondensationWeight = FogBeadWeight };
        readonly VisorRainGate gate = VisorRainGate.Shared;
        /// <summary>
        /// CPU staging arrays sized like the ComputeBuffers in EnsureBuffers (400 drops, 24
        /// trails); only the prefix that the simulation writes each frame is uploaded.
        /// </summary>
        readonly VisorRainGpuDrop[] drops = new VisorRainGpuDrop[400];
        readonly VisorRainGpuTrail[] trails = new VisorRainGpuTrail[24];
        /// <summary>
        /// Filled by EnsureTargets in the order height, trail, temp, levelled, which matches the
        /// TargetNames indexes, and handed to DrawMaps.
        /// </summary>
        readonly RenderTexture[] targetTextures = new RenderTexture[4];
        VisorRainHeightPublication _publication;
        /// <summary>
        /// Time.frameCount of the last simulation step; -1 makes the next Prepare step no matter
        /// what frame it is.
        /// </summary>
        int steppedFrame = -1;
        /// <summary>
        /// Passed to DrawMaps and then cleared. It is set again on activation, on target
        /// reallocation, on Reset and on ClearSimulation.
        /// </summary>
        bool trailDirty = true;
        Texture _publishedHeight;
        bool _resourcesResolved;
        Material _heightMaterial;
        Material _blurMaterial;
        Material _levelsMaterial;
        Material _compositeMaterial;
        Texture2D _tile;
        VisorRainDraws.Passes _passes;
        MaterialPropertyBlock _heightBlock;
        MaterialPropertyBlock _blurBlock;
        MaterialPropertyBlock _levelsBlock;
        MaterialPropertyBlock _compositeBlock;
        VisorRainLookModel.Uniforms _composite;
        ComputeBuffer _dropBuffer;
        ComputeBuffer _trailBuffer;
        GraphicsFormat _format;
        RTHandle _height;
        RTHandle _trail;
        RTHandle _temp;
        RTHandle _levelled;
        /// <summary>
        /// Levelled target replaced by a resize. It stays alive until Time.frameCount moves past
        /// _retiredFrame and is then freed by ReleaseRetired.
        /// </summary>
        RTHandle _retiredLevelled;
        int _retiredFrame;
        bool _active;
        bool _landing;
        bool _condensing;
        float _condensationRate;
        bool _dryGlass;
        float _activeSince;
        /// <summary>
        /// True once the simulation has stepped since its last reset, so ClearSimulation can skip a
        /// redundant sim.Reset.
        /// </summary>
        bool _simDirty;
        bool _probed;

        // Rendered frame aspect from the latest Prepare, used by the
        // edge curves.
        float _edgeAspect = 1.6538461f;

        /// <summary>
        /// Edge queries go through instance methods that read _edgeAspect, so the simulation's
        /// edges follow the aspect from the latest Prepare.
        /// </summary>
        public VisorRainStage()
        {
            sim.BrowEdge = BrowEdgeAt;
            sim.ChinEdge = ChinEdgeAt;
        }

        public string Name => "Rain";

        public bool IsActive
        {
            // The getter has side effects: it frees a retired target, loads resources, may reset
            // the simulation, and updates the landing and condensation state and their log
            // messages.
            get
            {
                ReleaseRetired();
                bool enabled = VisorRainSettings.Enabled;
                var beads = VisorFogBeadLink.Live;
                float rate = beads ? VisorFogBeadLink.Rate : 0f;
                // Beads count as condensing while they are live and either still forming or still
                // present in the simulation, so leftover condensation keeps the stage alive after
                // the rate falls to zero.
                bool condensing = beads && (rate > 0f || sim.HasCondensation);
                VisorRainGateReason reason = VisorRainModel.WithFogBeads(gate.Evaluate(enabled), condensing);
                bool landing = VisorRainModel.Lands(reason);
                // Hard stop: when the gate reason clears at once or an asset failed to load, the
                // stage unpublishes and the simulation is reset.
                if (VisorRainModel.ClearsAtOnce(reason) ||
                    !ResolveResources())
                {
                    Deactivate(reason);
                    ClearSimulation();
                    return false;
                }
                // Landing rain overrides condensation. For example, landing with a bead rate of
                // 2.5 gives a rate of 0, so beads only form while rain is not landing.
                float condensationRate = landing ? 0f : rate;
                bool condensationFlowing = condensationRate > 0f;
                // Soft stop: nothing lands, nothing condenses and the simulation reports no
                // activity. The stage deactivates, but unlike the branch above the simulation is
                // not reset.
                if (!landing &&
                    !condensationFlowing &&
                    !sim.IsActive)
                {
                    Deactivate(reason);
                    return false;
                }
                _condensationRate = condensationRate;
                // The glass counts as dry whenever the rain setting is off; the flag reaches the
                // simulation through Prepare.
                _dryGlass = !enabled;
                // On the inactive-to-active edge the start time is stored for the later
                // deactivation log, and a trail redraw is forced.
                if (!_active)
                {
                    _active = true;
                    _landing = landing;
                    _condensing = condensationFlowing;
                    _activeSince = Time.time;
                    trailDirty = true;
                    VisorPostFxHost.Info(condensationFlowing
                        ? $"rain stage active for fog beads ({gate.Reason}, {condensationRate:F1} beads/s)"
                        : $"rain stage active ({gate.Reason}, stormy={gate.Stormy})");
                    return true;
                }
                // Logs only on a change of landing or condensing; the stored flags are then
                // updated so each change logs once.
                if (landing != _landing || condensationFlowing != _condensing)
                {
                    if (landing)
                    {
                        VisorPostFxHost.Info("rain landings resume");
                    }
                    else if (condensationFlowing)
                    {
                        VisorPostFxHost.Info(_landing
                            ? $"rain landings stop ({gate.Reason}); fog beads form at {condensationRate:F1}/s on {sim.LiveCount} drops"
                            : $"fog beads start ({gate.Reason}, {condensationRate:F1}/s); {sim.LiveCount} drops");
                    }
                    else
                    {
                        VisorPostFxHost.Info(_landing
                            ? $"rain landings stop ({gate.Reason}); drying {sim.LiveCount} drops"
                            : $"fog beads stop ({gate.Reason}); drying {sim.LiveCount} drops");
                    }
                    _landing = landing;
                    _condensing = condensationFlowing;
                }
                return true;
            }
        }

        /// <summary>
        /// A second call in the same frame returns early, so the simulation never steps twice per
        /// frame. Before the materials exist this method does nothing.
        /// </summary>
        public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
        {
            if (_heightMaterial == null)
                return;
            int frameCount = Time.frameCount;
            if (frameCount == steppedFrame)
                return;
            steppedFrame = frameCount;

            var input = new VisorRainSimInput
            {
                DeltaTime = frame.DeltaTime,
                Landing = _landing,
                Stormy = gate.Stormy,
                LookUpDot = frame.LookUpDot,
                GravityX = frame.GravityX,
                GravityY = frame.GravityY,
                Aspect = frame.Aspect,
                Sprinting = frame.Sprinting,
                MoveInputSqr = gate.MoveInputSqr,
                CondensationRate = _condensationRate,
                DryGlass = _dryGlass
            };
            // The aspect is stored before Step, so any edge callback that runs during the step
            // sees this frame's aspect.
            _edgeAspect = frame.Aspect;
            sim.Step(in input);
            _simDirty = true;
            int dropCount = sim.WriteDrops(drops);
            int trailCount = sim.WriteTrailStamps(trails);

            // The delta is clamped to 0.1 s for the trail fade: a 0.5 s hitch fades trails as if
            // 0.1 s had passed.
            float trailKeep = VisorRainSimModel.TrailKeep(Math.Min(frame.DeltaTime, 0.1f));

            EnsureBuffers();
            // A zero count skips the upload; DrawMaps gets the same counts, so stale buffer
            // entries past them go unused.
            if (dropCount > 0)
                cmd.SetBufferData(_dropBuffer, drops, 0, 0, dropCount);
            if (trailCount > 0)
                cmd.SetBufferData(_trailBuffer, trails, 0, 0, trailCount);

            VisorRainDraws.TargetSize(frame.Width, frame.Height, out int targetWidth, out int targetHeight);
            // New targets have lost their trail contents, so the trail is redrawn from scratch
            // this frame.
            if (EnsureTargets(targetWidth, targetHeight, frameCount))
                trailDirty = true;

            VisorRainUniforms.SetHeight(_heightBlock, _dropBuffer, _trailBuffer, frame.Aspect, trailKeep);
            int drawCount = VisorRainDraws.DrawMaps(
                cmd, _heightMaterial, _blurMaterial, _levelsMaterial, in _passes,
                _heightBlock, _blurBlock, _levelsBlock, targetTextures,
                dropCount, trailCount, trailDirty);
            trailDirty = false;

            // The publication is stepped every prepared frame. On Publish the texture and wetness
            // go to the host; otherwise only the wetness is refreshed.
            VisorRainPublishChange change = _publication.Step(true, sim.GlassWetness);
            if (change == VisorRainPublishChange.Publish)
            {
                PublishHeight();
            }
            else
            {
                VisorPostFxHost.RainWetness = _publication.Wetness;
            }

            // One diagnostic log, written the first time drops exist; Dispose re-arms it.
            if (!_probed && dropCount > 0)
            {
                _probed = true;
                VisorPostFxHost.Info(
                    $"rain prepare maps={targetWidth}x{targetHeight} format={_format} (height, trail, temp, levelled) " +
                    $"drops={dropCount}/{400} stride={DropStride} " +
                    $"trails={trailCount}/{24} stride={TrailStride} draws={drawCount}");
            }
        }

        /// <summary>
        /// When no levelled map exists yet, the size is computed the same way as in Prepare and a
        /// black texture is bound, so the composite still draws.
        /// </summary>
        public void Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame)
        {
            if (_compositeMaterial == null || destination == null)
                return;
            Texture levelled = _levelled != null ? _levelled.rt : null;
            int targetWidth;
            int targetHeight;
            if (levelled != null)
            {
                targetWidth = levelled.width;
                targetHeight = levelled.height;
            }
            else
            {
                VisorRainDraws.TargetSize(frame.Width, frame.Height, out targetWidth, out targetHeight);
            }
            VisorRainUniforms.Pack(ref _composite, frame.Width, frame.Height,
                frame.Aspect, targetWidth, targetHeight,
                frame.HelmetOffsetU, frame.HelmetOffsetV, frame.HelmetScale,
                sim.Wetness, sim.Dryness);
            VisorRainDraws.BindComposite(_compositeBlock, source,
                levelled != null ? levelled : Texture2D.blackTexture,
                frame.RimMask, _tile, in _composite);
            HDUtils.DrawFullScreen(ctx.cmd, _compositeMaterial, destination, _compositeBlock, _passes.Composite);
            VisorCondensationSuppression.MarkRainDrawn(Time.frameCount);
        }

        /// <summary>
        /// Clears the simulation, gate and publication but keeps materials, buffers and targets,
        /// and leaves _active as it is.
        /// </summary>
        public void Reset()
        {
            sim.Reset();
            _simDirty = false;
            trailDirty = true;
            steppedFrame = -1;
            gate.Reset();
            Unpublish();
        }

        /// <summary>
        /// After this the stage is back to its initial state: the next IsActive reloads shaders,
        /// and the next EnsureTargets chooses the format again.
        /// </summary>
        public void Dispose()
        {
            Unpublish();

            ReleaseTargets();
            ReleaseHandle(ref _retiredLevelled);
            if (_dropBuffer != null)
                _dropBuffer.Release();
            _dropBuffer = null;
            if (_trailBuffer != null)
                _trailBuffer.Release();
            _trailBuffer = null;

            CoreUtils.Destroy(_heightMaterial);
            CoreUtils.Destroy(_blurMaterial);
            CoreUtils.Destroy(_levelsMaterial);
            CoreUtils.Destroy(_compositeMaterial);
            _heightMaterial = null;
            _blurMaterial = null;
            _levelsMaterial = null;
            _compositeMaterial = null;
            _tile = null;
            _passes = default;

            _heightBlock = null;
            _blurBlock = null;
            _levelsBlock = null;
            _compositeBlock = null;

            _resourcesResolved = false;
            sim.Reset();
            _simDirty = false;
            gate.Reset();
            _active = false;
            _landing = false;
            _condensing = false;
            _condensationRate = 0f;
            _dryGlass = false;
            trailDirty = true;
            steppedFrame = -1;
            _format = GraphicsFormat.None;
            _probed = false;
        }

        /// <summary>
        /// Logs only on the active-to-inactive edge, but always clears the landing and condensation
        /// state and unpublishes.
        /// </summary>
        void Deactivate(VisorRainGateReason reason)
        {
            if (_active)
            {
                _active = false;
                VisorPostFxHost.Info(
                    $"rain stage inactive ({reason}) after {Time.time - _activeSince:F1} s; drops {sim.LiveCount}");
            }
            _landing = false;
            _condensing = false;
            _condensationRate = 0f;
            Unpublish();
        }

        /// <summary>
        /// Resets the simulation only if it has stepped since the last reset, but always forces a
        /// trail redraw and a fresh step.
        /// </summary>
        void ClearSimulation()
        {
            if (_simDirty)
            {
                sim.Reset();
                _simDirty = false;
            }
            trailDirty = true;
            steppedFrame = -1;
        }

        float BrowEdgeAt(float u) => VisorGlassEdgeModel.BrowEdgeV(u, _edgeAspect);

        float ChinEdgeAt(float u) => VisorGlassEdgeModel.ChinEdgeV(u, _edgeAspect);

        /// <summary>
        /// Loading is tried once. After a failure the method keeps returning false, because
        /// _compositeMaterial stays null, until Dispose clears _resourcesResolved.
        /// </summary>
        bool ResolveResources()
        {
            if (_resourcesResolved)
                return _compositeMaterial != null;
            _resourcesResolved = true;
            Shader height = VisorAssets.GetShader("assets/visor/shaders/visor-rain-height.shader");
            Shader blur = VisorAssets.GetShader("assets/visor/shaders/visor-blur.shader");
            Shader levels = VisorAssets.GetShader("assets/visor/shaders/visor-levels.shader");
            Shader composite = VisorAssets.GetShader("assets/visor/shaders/visor-rain-composite.shader");
            Texture2D tile = VisorAssets.GetTexture("assets/visor/rain/beads.png");
            // When any asset is missing, no material is created.
            if (height == null || blur == null || levels == null || composite == null || tile == null)
            {
                return false;
            }
            _heightMaterial = CoreUtils.CreateEngineMaterial(height);
            _blurMaterial = CoreUtils.CreateEngineMaterial(blur);
            _levelsMaterial = CoreUtils.CreateEngineMaterial(levels);
            _compositeMaterial = CoreUtils.CreateEngineMaterial(composite);
            VisorRainUniforms.SetBlurConstants(_blurMaterial);
            VisorRainUniforms.SetLevelsConstants(_levelsMaterial);
            VisorRainUniforms.SetCompositeConstants(_compositeMaterial);
            _passes = VisorRainDraws.Passes.Find(_heightMaterial, _blurMaterial, _levelsMaterial, _compositeMaterial);
            _tile = tile;
            _heightBlock = new MaterialPropertyBlock();
            _blurBlock = new MaterialPropertyBlock();
            _levelsBlock = new MaterialPropertyBlock();
            _compositeBlock = new MaterialPropertyBlock();
            VisorPostFxHost.Info(
                $"rain shaders loaded passes drops={_passes.Drops} trail={_passes.Trail} decay={_passes.Decay} " +
                $"blur={_passes.Blur} levels={_passes.Levels} composite={_passes.Composite} " +
                $"tile={tile.width}x{tile.height} mips={tile.mipmapCount}");
            return true;
        }

        /// <summary>
        /// Created lazily with the same capacities as the staging arrays, and released only in
        /// Dispose.
        /// </summary>
        void EnsureBuffers()
        {
            if (_dropBuffer == null)
                _dropBuffer = new ComputeBuffer(400, DropStride, ComputeBufferType.Structured);
            if (_trailBuffer == null)
                _trailBuffer = new ComputeBuffer(24, TrailStride, ComputeBufferType.Structured);
        }

        /// <summary>
        /// Returns true only when it reallocated. All four maps are rebuilt when the size changes
        /// or any handle is missing.
        /// </summary>
        bool EnsureTargets(int width, int height, int frameCount)
        {
            var current = _height != null ? _height.rt : null;
            if (current != null && current.width == width && current.height == height && _trail != null && _temp != null && _levelled != null)
                return false;
            // The format is chosen on the first allocation and kept until Dispose.
            if (_format == GraphicsFormat.None)
                _format = ChooseFormat();
            // Any older retired map is freed now. The current levelled map becomes the retired one
            // and _levelled is nulled, so ReleaseTargets does not free it this frame.
            ReleaseHandle(ref _retiredLevelled);
            _retiredLevelled = _levelled;
            _retiredFrame = frameCount;
            _levelled = null;
            ReleaseTargets();
            _height = Allocate(width, height, VisorRainDraws.TargetNames[0]);
            _trail = Allocate(width, height, VisorRainDraws.TargetNames[1]);
            _temp = Allocate(width, height, VisorRainDraws.TargetNames[2]);
            _levelled = Allocate(width, height, VisorRainDraws.TargetNames[3]);
            targetTextures[0] = _height.rt;
            targetTextures[1] = _trail.rt;
            targetTextures[2] = _temp.rt;
            targetTextures[3] = _levelled.rt;
            // If a height is already published, it is republished so the host points at the new
            // levelled map instead of the retired one.
            if (_publication.Published)
                PublishHeight();
            return true;
        }

        /// <summary>
        /// Falls back to 16-bit float when 16-bit UNorm cannot be blended into or read back.
        /// </summary>
        static GraphicsFormat ChooseFormat()
        {
            if (!SystemInfo.IsFormatSupported(GraphicsFormat.R16_UNorm, FormatUsage.Blend) ||
                !SystemInfo.IsFormatSupported(GraphicsFormat.R16_UNorm, FormatUsage.GetPixels))
            {
                return GraphicsFormat.R16_SFloat;
            }
            return GraphicsFormat.R16_UNorm;
        }

        /// <summary>
        /// Fixed-size handle that does not scale with the screen, which is why EnsureTargets
        /// reallocates when the size changes.
        /// </summary>
        RTHandle Allocate(int width, int height, string name)
        {
            return RTHandles.Alloc(
                width,
                height,
                1,
                DepthBits.None,
                _format,
                FilterMode.Bilinear,
                TextureWrapMode.Clamp,
                TextureDimension.Tex2D,
                false,
                false,
                true,
                false,
                1,
                0f,
                MSAASamples.None,
                false,
                false,
                RenderTextureMemoryless.None,
                VRTextureUsage.None,
                name);
        }

        /// <summary>
        /// The slot array is cleared too, so DrawMaps never receives textures that have been
        /// released.
        /// </summary>
        void ReleaseTargets()
        {
            ReleaseHandle(ref _height);
            ReleaseHandle(ref _trail);
            ReleaseHandle(ref _temp);
            ReleaseHandle(ref _levelled);
            Array.Clear(targetTextures, 0, targetTextures.Length);
        }

        /// <summary>
        /// A retired map is freed only on a later frame than the one that retired it.
        /// </summary>
        void ReleaseRetired()
        {
            if (_retiredLevelled != null && Time.frameCount != _retiredFrame)
                ReleaseHandle(ref _retiredLevelled);
        }

        static void ReleaseHandle(ref RTHandle handle)
        {
            if (handle == null)
                return;
            RTHandles.Release(handle);
            handle = null;
        }

        /// <summary>
        /// The levelled handle is remembered so Unpublish can tell whether the host still shows
        /// this stage's texture.
        /// </summary>
        void PublishHeight()
        {
            Texture h = _levelled;
            VisorPostFxHost.RainHeight = h;
            VisorPostFxHost.RainWetness = _publication.Wetness;
            _publishedHeight = h;
        }

        /// <summary>
        /// Acts only when the publication reports a change to unpublished. The host height is
        /// cleared only if it is still this stage's texture, so a texture set elsewhere stays.
        /// </summary>
        void Unpublish()
        {
            if (_publication.Clear() != VisorRainPublishChange.Unpublish)
                return;
            Texture previous = _publishedHeight;
            _publishedHeight = null;
            VisorPostFxHost.RainWetness = _publication.Wetness;
            if (previous != null && VisorPostFxHost.RainHeight == previous)
                VisorPostFxHost.RainHeight = null;
        }
    }
}
