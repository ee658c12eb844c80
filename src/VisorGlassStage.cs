/*
 * Draws the visor glass effect (refraction, rim sheen, wear and glare) over the camera image, and
 * keeps the per-frame key light that the glass shaders read. IsActive must run before Render in a
 * frame: it copies the settings into fields that Render uses, steps the terminal ease, and builds
 * the materials the first time it is needed. Render fills nine glare targets from the bright parts
 * of the source and then draws one full-screen composite, or a plain copy when the materials are
 * missing. An asynchronous readback of the widest glare target gives its mean luma, which sets an
 * eased glare scale; a generation counter drops callbacks that arrive after a release or a
 * timeout. VisorGlassState updates a sun or overhead key and a daylight level once per frame and
 * publishes them as global shader values.
 */
using System.Globalization;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX;

/// <summary>
/// Refraction and glare through the visor glass. Self-disables until its materials exist,
/// or when both depth and glare read zero.
/// </summary>
internal sealed class VisorGlassStage : IVisorStage
{
    private const string PassName = "VisorGlass";

    /// <summary>
    /// Optional wear texture. It stays null when the asset is missing, and the stage still runs
    /// without it.
    /// </summary>
    private Texture2D _wear;
    /// <summary>
    /// Set on the first MaterialsReady call, so the shaders are looked up only once. A failed
    /// lookup is not tried again until Dispose clears this flag.
    /// </summary>
    private bool _resolved;
    private Material _composite;
    private Material _downsample;
    private int _pass;
    /// <summary>
    /// Created lazily. The chain block feeds the bright-pass draws, and CopyThrough also uses the
    /// composite block.
    /// </summary>
    private MaterialPropertyBlock _chainBlock;
    private MaterialPropertyBlock _compositeBlock;
    /// <summary>
    /// These arrays run in parallel. A non-null slot 0 marks the whole set as allocated, because
    /// Release checks only that slot.
    /// </summary>
    private readonly RTHandle[] _glareTargets = new RTHandle[9];
    private readonly RenderTexture[] _glareTextures = new RenderTexture[9];
    /// <summary>
    /// The source size and format the targets were allocated for. Any change to them reallocates
    /// the whole chain.
    /// </summary>
    private int _glareWidth;
    private int _glareHeight;
    private GraphicsFormat _glareFormat;
    /// <summary>
    /// Multiplies the glare setting. It is 1 until a measurement arrives, and every release sets it
    /// back to 1.
    /// </summary>
    private float _glareScale = 1f;
    /// <summary>
    /// The last reported state, so the log gets one line per transition and not one per frame.
    /// </summary>
    private bool _active;
    /// <summary>
    /// The rim source last logged. Null forces Render to log the rim line again.
    /// </summary>
    private VisorRimSource? _loggedRim;
    /// <summary>
    /// Bound once in the constructor, so a new readback request does not create a new delegate.
    /// </summary>
    private readonly System.Action<AsyncGPUReadbackRequest> _onReadback;
    private bool _readbackPending;
    /// <summary>
    /// Incremented on every release and every timeout. A callback whose captured generation differs
    /// from this value is ignored.
    /// </summary>
    private int _readbackGeneration;
    private int _pendingGeneration;
    /// <summary>
    /// The request frame is used to detect a timeout. The requested size lets OnReadback drop data
    /// from a target that has since changed.
    /// </summary>
    private int _pendingFrame;
    private int _pendingWidth;
    private int _pendingHeight;
    private int _nextReadbackFrame;
    /// <summary>
    /// Counts consecutive failures. A successful readback sets it back to zero.
    /// </summary>
    private int _readbackFailures;
    /// <summary>
    /// Once set, the glare scale stays at 0.5. Only Dispose clears it.
    /// </summary>
    private bool _fixedScale;
    private bool _measured;
    private float _measuredMean;
    /// <summary>
    /// The last logged band, where -1 means nothing has been logged yet, and the time of that log
    /// line.
    /// </summary>
    private int _loggedBand = -1;
    private float _loggedAt;
    /// <summary>
    /// Copied from HelmetSettings inside IsActive. Render reads these copies and never reads the
    /// settings itself.
    /// </summary>
    private float _depth;
    private float _glare;
    private float _rimBend;
    private float _rimSheen;
    private float _glassWear;
    private float _threshold;
    private float _terminalEase;

    internal VisorGlassStage()
    {
        _onReadback = OnReadback;
    }

    public string Name => "Glass";

    /// <summary>
    /// The getter has side effects. It refreshes the settings, steps the terminal ease, releases
    /// the glare targets whenever glare is off, and logs state changes. Example: with Immersion on
    /// but depth and glare both 0, it returns false and frees the glare chain.
    /// </summary>
    public bool IsActive
    {
        get
        {
            bool active = HelmetSettings.Immersion;
            // Stays null when Immersion is off. In that case HelmetRig.AtTerminal is not reached,
            // because the active flag guarding it is false.
            PlayerControllerB local = null;
            if (active)
            {
                _depth = HelmetSettings.GlassDepth;
                _glare = HelmetSettings.Glare;
                _rimBend = HelmetSettings.RimBend;
                _rimSheen = HelmetSettings.RimSheen;
                _glassWear = HelmetSettings.GlassWear;
                _threshold = HelmetSettings.GlareThreshold;
                local = VisorPostFxHost.LocalPlayer;
                // MaterialsReady comes last in the condition, so the shaders are loaded only once
                // a live, controlled player and a non-zero setting are present.
                active = local != null && !local.isPlayerDead && local.isPlayerControlled
                         && (_depth > 0f || _glare > 0f) && MaterialsReady();
            }
            // The ease is stepped on inactive frames as well, with unscaled time, so the terminal
            // look keeps moving toward its target even then.
            _terminalEase = VisorTerminalGlass.Step(_terminalEase, active,
                active && HelmetRig.AtTerminal(local), Time.unscaledDeltaTime);
            // The negated comparison also treats a NaN glare setting as off.
            if (!active || !(_glare > 0f))
                ReleaseGlareTargets();
            // Clearing the logged rim makes Render log the rim source again once the stage comes
            // back.
            if (!active)
                _loggedRim = null;
            if (active != _active)
            {
                _active = active;
                VisorPostFxHost.Info(active
                    ? "glass stage active=True depth=" + _depth.ToString("F2", CultureInfo.InvariantCulture) +
                      " rimBend=" + _rimBend.ToString("F2", CultureInfo.InvariantCulture) +
                      " rimSheen=" + _rimSheen.ToString("F2", CultureInfo.InvariantCulture) +
                      " glare=" + _glare.ToString("F2", CultureInfo.InvariantCulture) +
                      " wear=" + _glassWear.ToString("F2", CultureInfo.InvariantCulture) +
                      " threshold=" + _threshold.ToString("F2", CultureInfo.InvariantCulture) +
                      " glareThreshold=" +
                      VisorGlassDraws.Threshold(_threshold).ToString("F2", CultureInfo.InvariantCulture)
                    : "glass stage active=False");
            }
            return active;
        }
    }

    public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
    {
    }

    public void Render(CustomPassContext ctx, RTHandle source, RTHandle destination,
        in VisorFrameInfo frame)
    {
        // With no source texture or no destination, nothing is drawn and the destination is left
        // as it was.
        RenderTexture sourceRT = source != null ? source.rt : null;
        if (sourceRT == null || destination == null)
            return;
        CommandBuffer cmd = ctx.cmd;
        // The materials can be missing if Render is called before MaterialsReady has succeeded. A
        // copy keeps the image intact in that case.
        if (_composite == null || _downsample == null)
        {
            CopyThrough(cmd, source, destination);
            return;
        }

        // Black stands in for every missing input, so each texture slot of the composite is always
        // bound.
        Texture flatBlack = Texture2D.blackTexture;
        VisorRimSource source_ = VisorPostFxHost.RimSource;
        if (_loggedRim != source_)
        {
            _loggedRim = source_;
            VisorPostFxHost.Info("glass stage rim=" + source_ +
                                 " lip=" + 0.15f.ToString("F3", CultureInfo.InvariantCulture) +
                                 " reach=" + 0.4f.ToString("F3", CultureInfo.InvariantCulture) +
                                 " wear=" + (_wear != null ? "loaded" : "missing"));
        }
        // The glare inputs default to black, so when glare is off it adds nothing to the
        // composite.
        Texture glareStreak = flatBlack;
        Texture glareVeil = flatBlack;
        Texture glareWide = flatBlack;
        if (_glare > 0f)
        {
            _chainBlock ??= new MaterialPropertyBlock();
            // Reallocates only when the source size or format changes. A reallocation also
            // restarts the luma measurement.
            EnsureGlareTargets(sourceRT.width, sourceRT.height, sourceRT.graphicsFormat);
            VisorGlassDraws.DrawBright(cmd, _downsample, 0, sourceRT, _glareTextures,
                VisorGlassDraws.Threshold(_threshold), _chainBlock);
            // Slots 3, 5 and 8 of the chain feed the composite's streak, veil and wide inputs,
            // using the same names as the allocation log.
            glareStreak = _glareTextures[3];
            glareVeil = _glareTextures[5];
            glareWide = _glareTextures[8];
            // A measurement is requested before the scale is updated, but only data from earlier
            // readbacks can change the scale on this frame.
            RequestMeasure(cmd);
            UpdateGlareScale(frame.DeltaTime);
        }
        Texture rimMask = frame.RimMask != null ? frame.RimMask : flatBlack;
        Texture rainHeight = frame.RainHeight;
        // Wetness counts only when a rain height map exists. Otherwise it is forced to 0, whatever
        // the frame reports.
        float wet = rainHeight != null ? frame.RainWetness : 0f;
        Vector4 helmet = new Vector4(
            VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetU),
            VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetV),
            VisorHelmetSpaceModel.ClampScale(frame.HelmetScale),
            frame.Aspect);

        _compositeBlock ??= new MaterialPropertyBlock();
        // The glare strength is the setting times the measured scale, then adjusted for the
        // terminal. Example: glare 0.8 with scale 0.5 passes 0.4 into VisorTerminalGlass.Glare.
        VisorGlassDraws.BindComposite(_compositeBlock, sourceRT, VisorPostFxPass.UvScale(source),
            rimMask, rainHeight != null ? rainHeight : flatBlack,
            glareStreak, glareVeil, glareWide,
            _wear, helmet, _depth, VisorTerminalGlass.RimBend(_rimBend, _terminalEase), _rimSheen,
            VisorTerminalGlass.Glare(_glare * _glareScale, _terminalEase), wet, _glassWear,
            VisorGlassState.Daylight);
        HDUtils.DrawFullScreen(cmd, _composite, destination, _compositeBlock, _pass);
    }

    /// <summary>
    /// Uses the shared blit material when it resolved, and HDUtils' camera blit when it did not.
    /// </summary>
    private void CopyThrough(CommandBuffer cmd, RTHandle source, RTHandle destination)
    {
        Material blit = VisorPostFxHost.BlitMaterial;
        if (blit == null)
        {
            HDUtils.BlitCameraTexture(cmd, source, destination, 0f, false);
            return;
        }
        // Reuses the composite property block, because a copy replaces the composite for that
        // frame.
        _compositeBlock ??= new MaterialPropertyBlock();
        _compositeBlock.SetTexture(BlitIds.Source, source.rt);
        _compositeBlock.SetVector(BlitIds.SourceScale, VisorPostFxPass.UvScale(source));
        _compositeBlock.SetVector(BlitIds.Tint, Vector4.one);
        _compositeBlock.SetFloat(BlitIds.Mode, 0f);
        HDUtils.DrawFullScreen(cmd, blit, destination, _compositeBlock, VisorPostFxHost.BlitPass);
    }

    /// <summary>
    /// Per-round reset. It keeps the materials, the fixed-scale latch and the failure count.
    /// </summary>
    public void Reset()
    {
        ReleaseGlareTargets();
        _loggedRim = null;
        _terminalEase = 0f;
    }

    /// <summary>
    /// Destroys the materials and clears _resolved, so the next MaterialsReady call loads the
    /// shaders again.
    /// </summary>
    public void Dispose()
    {
        ReleaseGlareTargets();
        if (_composite != null)
            CoreUtils.Destroy(_composite);
        if (_downsample != null)
            CoreUtils.Destroy(_downsample);
        _composite = null;
        _downsample = null;
        _wear = null;
        _pass = 0;
        _chainBlock = null;
        _compositeBlock = null;
        _resolved = false;
        _active = false;
        _loggedRim = null;
        _terminalEase = 0f;
        _fixedScale = false;
        _readbackFailures = 0;
    }

    /// <summary>
    /// Example: if only the downsample shader is missing, the log names that one path. If both are
    /// missing, it names both, separated by a comma.
    /// </summary>
    private bool MaterialsReady()
    {
        if (_resolved)
            return _composite != null && _downsample != null;

        _resolved = true;
        const string compositePath = "assets/visor/shaders/visor-glass.shader";
        const string downsamplePath = "assets/visor/shaders/visor-downsample.shader";
        Shader compositeShader = VisorAssets.GetShader(compositePath);
        Shader downsampleShader = VisorAssets.GetShader(downsamplePath);
        if (compositeShader == null || downsampleShader == null)
        {
            string missing = compositeShader == null ? compositePath : null;
            if (downsampleShader == null)
                missing = missing == null ? downsamplePath : missing + ", " + downsamplePath;
            VisorPostFxHost.Info("glass stage stays off: " + missing + " unavailable");
            return false;
        }
        _composite = CoreUtils.CreateEngineMaterial(compositeShader);
        _downsample = CoreUtils.CreateEngineMaterial(downsampleShader);
        int pass = _composite.FindPass(PassName);
        _pass = pass >= 0 ? pass : 0; // a shader without the named pass still draws its first pass
        // Missing wear only logs. The method still returns true, and the composite receives a null
        // wear texture.
        _wear = VisorAssets.GetTexture("assets/visor/helmet/wear.png");
        if (_wear == null)
            VisorPostFxHost.Info("glass stage wear off: assets/visor/helmet/wear.png unavailable");
        return true;
    }

    /// <summary>
    /// Keeps the existing chain when slot 0 exists and the size and format match. Otherwise it
    /// releases the whole chain and allocates all nine targets again.
    /// </summary>
    private void EnsureGlareTargets(int width, int height, GraphicsFormat format)
    {
        if (_glareTargets[0] != null && width == _glareWidth && height == _glareHeight && format == _glareFormat)
            return;
        ReleaseGlareTargets();
        for (int i = 0; i < _glareTargets.Length; i++)
        {
            // GlareSize gives each slot's size from the source size.
            VisorGlassDraws.GlareSize(i, width, height, out int w, out int h);
            _glareTargets[i] = Alloc(w, h, format, VisorGlassDraws.GlareTargetNames[i]);
            _glareTextures[i] = _glareTargets[i].rt;
        }
        _glareWidth = width;
        _glareHeight = height;
        _glareFormat = format;
        VisorPostFxHost.Info("glass stage glare rts allocated source=" + width + "x" + height +
                             " quarter=" + SizeText(_glareTextures[0]) +
                             " streak=" + SizeText(_glareTextures[3]) +
                             " veil=" + SizeText(_glareTextures[5]) +
                             " wide=" + SizeText(_glareTextures[8]) +
                             " format=" + format);
    }

    /// <summary>
    /// Each target is a single-slice 2D texture with no depth buffer and no MSAA, sampled
    /// bilinearly with clamped edges, and named for debugging.
    /// </summary>
    private static RTHandle Alloc(int width, int height, GraphicsFormat format, string name)
        => RTHandles.Alloc(width, height, 1, DepthBits.None, format,
            FilterMode.Bilinear, TextureWrapMode.Clamp, TextureDimension.Tex2D,
            false, false, true, false, 1, 0f, MSAASamples.None,
            false, false, RenderTextureMemoryless.None, VRTextureUsage.None, name);

    private static string SizeText(RenderTexture texture) => texture.width + "x" + texture.height;

    /// <summary>
    /// Runs its resets and its log line only when a chain was actually allocated. Bumping the
    /// generation orphans any readback still in flight, and the measurement starts over at scale 1.
    /// </summary>
    private void ReleaseGlareTargets()
    {
        if (!Release(_glareTargets, _glareTextures))
            return;
        _glareWidth = 0;
        _glareHeight = 0;
        _readbackPending = false;
        _readbackGeneration++;
        _nextReadbackFrame = 0;
        _measured = false;
        _glareScale = 1f;
        _loggedBand = -1;
        VisorPostFxHost.Info("glass stage glare rts released");
    }

    // One asynchronous readback of the wide glare target every 6 frames; after repeated
    // failures, or without async readback support, the glare scale stays fixed for the session.
    private void RequestMeasure(CommandBuffer cmd)
    {
        // Once the scale is fixed, no more readbacks are requested.
        if (_fixedScale)
            return;
        int frame = Time.frameCount;
        if (_readbackPending)
        {
            // A request still unanswered after more than 120 frames is dropped and counted as a
            // failure. Example: a request made on frame 1000 times out on frame 1121.
            if (frame - _pendingFrame <= 120)
                return;
            _readbackPending = false;
            _readbackGeneration++;
            // True here means this timeout was the third consecutive failure and the scale has
            // just been fixed.
            if (ReadbackFailed())
                return;
        }
        // Requests are throttled to at most one every 6 frames.
        if (frame < _nextReadbackFrame)
            return;
        if (!SystemInfo.supportsAsyncGPUReadback)
        {
            UseFixedScale("no async GPU readback");
            return;
        }
        RenderTexture luma = _glareTextures[8];
        // Reads mip 0 of the widest glare target as four floats per pixel.
        cmd.RequestAsyncReadback(luma, 0, TextureFormat.RGBAFloat, _onReadback);
        _readbackPending = true;
        _pendingGeneration = _readbackGeneration;
        _pendingFrame = frame;
        _pendingWidth = luma.width;
        _pendingHeight = luma.height;
        _nextReadbackFrame = frame + 6;
    }

    /// <summary>
    /// Called when the GPU data arrives, which can be several frames after the request.
    /// </summary>
    private void OnReadback(AsyncGPUReadbackRequest request)
    {
        if (!_readbackPending || _pendingGeneration != _readbackGeneration)
            return;
        _readbackPending = false;
        if (request.hasError)
        {
            ReadbackFailed();
            return;
        }
        // A size mismatch drops the data without counting it as a failure.
        if (request.width != _pendingWidth || request.height != _pendingHeight)
            return;
        _readbackFailures = 0;
        _measuredMean = MeanLuma(request.GetData<float>());
        _measured = true;
    }

    /// <summary>
    /// Example: the first and second consecutive failures return false, and the third fixes the
    /// scale and returns true.
    /// </summary>
    private bool ReadbackFailed()
    {
        if (++_readbackFailures < 3)
            return false;
        UseFixedScale("glare readbacks failed");
        return true;
    }

    private void UseFixedScale(string reason)
    {
        _fixedScale = true;
        VisorPostFxHost.Info("glass stage glare scale fixed=" +
                             0.5f.ToString("F2", CultureInfo.InvariantCulture) +
                             ": " + reason);
    }

    /// <summary>
    /// The target scale is 0.5 when fixed, the budget scale of the measured mean once a measurement
    /// exists, and 1 otherwise. A fixed scale is applied at once, and any other target is eased
    /// toward. Logging happens only on pilot runs, when the budget reports that a log is due.
    /// </summary>
    private void UpdateGlareScale(float deltaTime)
    {
        float target = _fixedScale ? 0.5f
                       : _measured ? VisorGlareBudget.Scale(_measuredMean) : 1f;
        _glareScale = _fixedScale ? target : VisorGlareBudget.Ease(_glareScale, target, deltaTime);
        if (!VisorPostFxHost.PilotLines)
            return;
        float now = Time.unscaledTime;
        if (!VisorGlareBudget.LogDue(_glareScale, target, _loggedBand, now - _loggedAt))
            return;
        _loggedBand = VisorGlareBudget.Band(_glareScale);
        _loggedAt = now;
        VisorPostFxHost.Info("glass stage glare scale=" + _glareScale.ToString("F2", CultureInfo.InvariantCulture) +
                             " mean=" + _measuredMean.ToString("F4", CultureInfo.InvariantCulture) +
                             " budget=" + 0.012f.ToString("F4", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Averages the linear luma over every complete four-float pixel, using a double accumulator.
    /// Example: the pixels (1,0,0) and (0,1,0) give (0.2126 + 0.7152) / 2 = 0.4639.
    /// </summary>
    private static float MeanLuma(NativeArray<float> rgba)
    {
        // Leftover floats after the last full pixel are ignored. An empty array returns 0.
        int pixels = rgba.Length / 4;
        if (pixels == 0)
            return 0f;
        double sum = 0.0;
        for (int i = 0; i < pixels; i++)
        {
            int o = i * 4;
            // Rec.709 linear luma; alpha is ignored.
            sum += 0.2126 * rgba[o] + 0.7152 * rgba[o + 1] + 0.0722 * rgba[o + 2];
        }
        return (float)(sum / pixels);
    }

    /// <summary>
    /// Returns false without touching anything when slot 0 is empty. Otherwise it releases every
    /// handle present and nulls both arrays.
    /// </summary>
    private static bool Release(RTHandle[] targets, RenderTexture[] textures)
    {
        if (targets[0] == null)
            return false;
        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] != null)
                RTHandles.Release(targets[i]);
            targets[i] = null;
            textures[i] = null;
        }
        return true;
    }

    /// <summary>
    /// These explicit interface members forward to the public methods.
    /// </summary>
    void IVisorStage.Prepare(CommandBuffer cmd, in VisorFrameInfo frame) => Prepare(cmd, in frame);
    void IVisorStage.Render(CustomPassContext ctx, RTHandle source, RTHandle destination,
        in VisorFrameInfo frame)
        => Render(ctx, source, destination, in frame);

    /// <summary>
    /// Cached property IDs for the shared blit material that CopyThrough uses.
    /// </summary>
    private static class BlitIds
    {
        internal static readonly int Source = Shader.PropertyToID("_VisorSource");
        internal static readonly int SourceScale = Shader.PropertyToID("_VisorSourceScale");
        internal static readonly int Tint = Shader.PropertyToID("_VisorTint");
        internal static readonly int Mode = Shader.PropertyToID("_VisorMode");
    }
}

/// <summary>
/// Frame state for the glass draws: the glass field globals and the per-frame key light.
/// The key comes from the sun while the eye receives direct sun, and otherwise falls back to
/// a key from the view's up direction.
/// </summary>
internal static class VisorGlassState
{
    /// <summary>
    /// The interval is the number of seconds between sun linecasts, and the distance is the length
    /// of each linecast.
    /// </summary>
    private const float SunProbeInterval = 0.2f;
    private const float SunProbeDistance = 120f;
    private const float MinSunIntensity = 0.01f;
    /// <summary>
    /// The sun gain is clamp01(elevation × 6), so the sun counts fully once the upward component of
    /// its direction reaches about 0.167.
    /// </summary>
    private const float SunElevationGain = 6f;
    /// <summary>
    /// Example: at 2.5 per second, SunWeight goes from 0 to 1 in 0.4 s.
    /// </summary>
    private const float SunWeightRate = 2.5f;
    /// <summary>
    /// Sets a floor on the sun key's view-space z before the key is normalized.
    /// </summary>
    private const float MinSunKeyZ = 0.25f;
    private const float OverheadKeyZ = 1.6f;
    private const float SunTintShare = 0.7f;
    private const float SunGlintGain = 1.6f;
    /// <summary>
    /// The share of the key colour that remains at zero daylight.
    /// </summary>
    private const float KeyDarkShare = 0.35f;
    private const float SurroundingsRate = 1f;
    /// <summary>
    /// The daylight level at which the logged surroundings change from night to day outdoors.
    /// </summary>
    private const float DayShare = 0.5f;
    // Indices into SurroundingsNames.
    private const int Ship = 0;
    private const int Facility = 1;
    private const int OutdoorsDay = 2;
    private const int OutdoorsNight = 3;
    private static readonly string[] SurroundingsNames = { "ship", "facility", "outdoors-day", "outdoors-night" };

    private static readonly int FieldId = Shader.PropertyToID("_VisorGlassField");
    private static readonly int FieldScaleId = Shader.PropertyToID("_VisorGlassFieldScale");
    private static readonly int FieldTexelId = Shader.PropertyToID("_VisorGlassFieldTexel");
    private static readonly int ShapeId = Shader.PropertyToID("_VisorGlassShape");
    private static readonly int EdgeId = Shader.PropertyToID("_VisorGlassEdge");
    private static readonly int KeyLightId = Shader.PropertyToID("_VisorKeyLight");
    private static readonly int KeyColorId = Shader.PropertyToID("_VisorKeyColor");

    /// <summary>
    /// Makes Update run at most once per frame, however many callers it has.
    /// </summary>
    private static int _updatedFrame = -1;
    /// <summary>
    /// The last usable sun direction and tint. They are kept while SunWeight fades after the sun is
    /// lost.
    /// </summary>
    private static bool _sunSeen;
    private static Vector3 _sunWorld;
    private static Vector3 _sunTint;
    private static float _nextSunProbe;
    private static bool _sunBlocked;
    /// <summary>
    /// Forces a linecast on the next check, instead of waiting for the interval to pass.
    /// </summary>
    private static bool _sunProbeStale = true;
    /// <summary>
    /// The first update after a reset snaps Daylight to its target instead of easing toward it.
    /// </summary>
    private static bool _surroundingsFresh = true;
    private static int _loggedSurroundings = -1;

    internal static float Depth { get; private set; }
    internal static float SunWeight { get; private set; }
    /// <summary>
    /// The view-space key direction in xyz, and the sun blend in w.
    /// </summary>
    internal static Vector4 KeyLight { get; private set; } = new Vector4(0f, 0f, 1f, 0f);
    internal static Vector4 KeyColour { get; private set; } = new Vector4(1f, 1f, 1f, 0f);
    internal static float Daylight { get; private set; }

    /// <summary>
    /// A null camera returns without stamping the frame, so a later call in the same frame can
    /// still update.
    /// </summary>
    internal static void Update(PlayerControllerB local, Camera camera, float deltaTime)
    {
        int frame = Time.frameCount;
        if (frame == _updatedFrame || camera == null)
            return;
        _updatedFrame = frame;
        Depth = HelmetSettings.Immersion ? HelmetSettings.GlassDepth : 0f;
        UpdateLight(local, camera, deltaTime);
    }

    /// <summary>
    /// Publishes the glass field and the key light as global shader values. The field and the rim
    /// mask are both dereferenced, and Max(1, …) keeps the reciprocal texel size finite for a
    /// zero-sized field.
    /// </summary>
    internal static void Apply(CommandBuffer cmd, Texture field, Texture rimMask,
        float aspect, float helmetScale)
    {
        float fieldWidth = Mathf.Max(1, field.width);
        float fieldHeight = Mathf.Max(1, field.height);
        cmd.SetGlobalTexture(FieldId, field);
        cmd.SetGlobalVector(FieldScaleId, new Vector4(1f, 1f, Depth, aspect));
        cmd.SetGlobalVector(FieldTexelId,
            new Vector4(fieldWidth, fieldHeight, 1f / fieldWidth, 1f / fieldHeight));
        cmd.SetGlobalVector(ShapeId, VisorGlassDraws.GlassShape(Depth, helmetScale));
        cmd.SetGlobalVector(EdgeId, VisorGlassDraws.EdgeReads(rimMask.height));
        cmd.SetGlobalVector(KeyLightId, KeyLight);
        cmd.SetGlobalVector(KeyColorId, KeyColour);
    }

    /// <summary>
    /// Leaves Depth, KeyLight and Daylight at their current values. The fresh flag makes Daylight
    /// snap on the next update.
    /// </summary>
    internal static void Reset()
    {
        SunWeight = 0f;
        _sunSeen = false;
        _sunProbeStale = true;
        _sunBlocked = false;
        _surroundingsFresh = true;
        _loggedSurroundings = -1;
        _updatedFrame = -1;
    }

    private static void UpdateLight(PlayerControllerB local, Camera camera, float deltaTime)
    {
        float sunUp = 0f;
        TimeOfDay timeOfDay = TimeOfDay.Instance;
        // A sun is considered only after the day time has started.
        Light sun = timeOfDay != null && timeOfDay.currentDayTimeStarted ? timeOfDay.sunDirect : null;
        Vector3 toSun = sun != null ? -sun.transform.forward : Vector3.zero;
        // The gain is 0 when the sun is at or below the horizon or the weather is Eclipsed.
        // Example: an upward component of 0.1 gives a gain of 0.6.
        float sunGain = toSun.y > 0f && timeOfDay.currentLevelWeather != LevelWeatherType.Eclipsed
            ? Mathf.Clamp01(toSun.y * SunElevationGain) : 0f;
        if (sunGain > 0f && sun.isActiveAndEnabled && sun.intensity > MinSunIntensity)
        {
            _sunSeen = true;
            _sunWorld = toSun;
            _sunTint = Tint(sun.color.linear);
            // The sun is recorded even when it is blocked. Only sunUp stays 0, so the weight fades
            // out at the set rate.
            if (SunReachesEye(local, camera, toSun))
                sunUp = sunGain;
        }
        else
        {
            // Marks the probe stale, so the moment the sun qualifies again, it is tested without
            // waiting for the interval.
            _sunProbeStale = true;
        }
        // A zero or negative delta freezes the weight.
        SunWeight = Mathf.MoveTowards(SunWeight, sunUp,
            deltaTime > 0f ? SunWeightRate * deltaTime : 0f);
        // Daylight follows the sun's elevation gain, not the occlusion-gated weight, so a blocked
        // sun still counts as day.
        UpdateSurroundings(local, timeOfDay, sunGain, deltaTime);

        // Rotates world directions into the camera's local space.
        Quaternion eyeToView = Quaternion.Inverse(camera.transform.rotation);
        Vector3 up = eyeToView * Vector3.up;
        // The overhead key is the view's up direction with a z of 1.6. Example: with a level
        // camera, up is (0,1,0), which gives about (0, 0.53, 0.85).
        Vector3 fallback = new Vector3(up.x, up.y, OverheadKeyZ).normalized;
        Vector3 color = Vector3.one;
        float blend = SunWeight;
        if (blend > 0f && _sunSeen)
        {
            Vector3 sunView = eyeToView * _sunWorld;
            // The magnitude of z is kept and floored at 0.25, so a sun behind the viewer still
            // gives a key that faces forward.
            Vector3 fromSun = new Vector3(sunView.x, sunView.y, Mathf.Max(Mathf.Abs(sunView.z), MinSunKeyZ))
                .normalized;
            fallback = Vector3.Lerp(fallback, fromSun, blend).normalized;
            // At a full blend, the colour reaches the sun tint times 1.6.
            color = Vector3.Lerp(Vector3.one, _sunTint * SunGlintGain, blend);
        }
        // Darkness dims the key, never to black.
        color *= Mathf.Lerp(KeyDarkShare, 1f, Daylight);
        KeyLight = new Vector4(fallback.x, fallback.y, fallback.z, blend);
        KeyColour = new Vector4(color.x, color.y, color.z, blend);
    }

    // Eases the daylight toward the current surroundings; one log line per surroundings change.
    private static void UpdateSurroundings(PlayerControllerB local, TimeOfDay timeOfDay, float day, float deltaTime)
    {
        // Counts as inside when in the facility, when there is no TimeOfDay, or when inside
        // lighting is on. The daylight target there is 0.
        bool facility = local != null && local.isInsideFactory;
        bool inside = facility || timeOfDay == null || timeOfDay.insideLighting;
        float target = inside ? 0f : day;
        if (_surroundingsFresh)
        {
            _surroundingsFresh = false;
            Daylight = target;
        }
        else
        {
            // Eases Daylight at 1 per second.
            Daylight = Mathf.MoveTowards(Daylight, target,
                deltaTime > 0f ? SurroundingsRate * deltaTime : 0f);
        }
        // Facility is checked first, then any other inside case, which is logged as ship, and then
        // day or night at a gain of 0.5.
        int surroundings = facility ? Facility : inside ? Ship : day >= DayShare ? OutdoorsDay : OutdoorsNight;
        if (surroundings == _loggedSurroundings)
            return;
        _loggedSurroundings = surroundings;
        // The strength logged comes from the target, not the eased value. Example: inside, it logs
        // 0.35.
        VisorPostFxHost.Info("key light surroundings=" + SurroundingsNames[surroundings] +
            " keyStrength=" + Mathf.Lerp(KeyDarkShare, 1f, target).ToString("F2", CultureInfo.InvariantCulture));
    }

    // The eye is checked, not the helmet; the probe repeats every SunProbeInterval seconds.
    private static bool SunReachesEye(PlayerControllerB local, Camera camera, Vector3 toSun)
    {
        float now = Time.time;
        if (_sunProbeStale || now >= _nextSunProbe)
        {
            _sunProbeStale = false;
            _nextSunProbe = now + SunProbeInterval;
            // Falls back to the camera position when no local player is given.
            Vector3 eye = local != null ? VisorRainGate.Eye(local) : camera.transform.position;
            _sunBlocked = Physics.Linecast(eye, eye + toSun * SunProbeDistance,
                VisorRainGate.RoomMask, QueryTriggerInteraction.Ignore);
        }
        return !_sunBlocked;
    }

    /// <summary>
    /// Divides the colour by its brightest channel and keeps 70% of that hue. Example: (1, 0.5, 0)
    /// becomes (1, 0.65, 0.3). Black becomes white.
    /// </summary>
    private static Vector3 Tint(Color c)
    {
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        Vector3 normalized = max > 0f ? new Vector3(c.r / max, c.g / max, c.b / max) : Vector3.one;
        return Vector3.Lerp(Vector3.one, normalized, SunTintShare);
    }
}
