/*
 * Runs the blood effect on the visor. Hit callbacks enqueue requests into one static simulation;
 * IsActive decides each frame whether the effect runs and wipes it on pauses, disabling or death.
 * Prepare steps the simulation and paints from one canvas into the other, and Render composites
 * the newest canvas over the frame. The two canvases swap every frame, so the one just painted is
 * both what Render samples and the history the next paint reads. Shaders and map textures are
 * looked up once; if any is absent the stage stays inactive until Dispose resets that.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ZENRIRIXCore;

namespace SYVADEX;

// The visor's blood stage: paints the sim into a ping-pong canvas and
// composites it over the frame.
internal sealed class VisorBloodStage : IVisorStage
{
    private const string LogPrefix = "[SYVADEX] Visor blood ";

    /// <summary>
    /// Static, so every stage instance and the static hit callbacks share one simulation; the tick
    /// count only seeds its random layout.
    /// </summary>
    private static readonly VisorBloodSimModel Sim = new VisorBloodSimModel(Environment.TickCount);

    private readonly VisorBloodUniforms _uniforms = new VisorBloodUniforms();
    private readonly Texture[] _maps = new Texture[6];
    private float _mapTexels;
    private Material _paint;
    private Material _composite;
    private bool _assetsResolved;
    private bool _assetsReady;
    private MaterialPropertyBlock _paintBlock;
    private MaterialPropertyBlock _compositeBlock;
    private RTHandle _canvasPrev;
    private RTHandle _canvasNext;
    private bool _canvasDirty;
    private bool _active;
    /// <summary>
    /// -1 marks no earlier probe, so the first read after construction or Dispose never looks like
    /// a pause.
    /// </summary>
    private float _lastTick = -1f;

    public string Name => "Blood";

    // Mutating probe: each read advances the pause clock and may wipe.
    public bool IsActive
    {
        get
        {
            // Unscaled time, so the gap test is unaffected by the time scale.
            var now = Time.unscaledTime;
            var lastTick = _lastTick;
            _lastTick = now;
            if (VisorBloodSimModel.IsStaleGap(lastTick, now))
            {
                Wipe("paused");
                Report(false, "paused");
            }

            var enabled = VisorBloodSettings.Enabled;
            // The splash bridge is kept in step with both settings on every probe, before any
            // early return.
            VisorBloodSplashBridge.Sync(enabled && VisorBloodSplashSettings.Enabled);
            if (!enabled)
            {
                Wipe("row-off");
                return Report(false, "row-off");
            }

            var player = VisorPostFxHost.LocalPlayer;
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                Wipe("death");
                return Report(false, "dead");
            }

            // Absent assets return false without Report, so the logged active state is left as it
            // was.
            if (!ResolveAssets())
            {
                return false;
            }
            var busy = Sim.HasContent;
            // Once the sim is empty the canvas counts as clean, so a later Wipe on an empty sim
            // returns early without logging.
            if (!busy && _active)
            {
                _canvasDirty = false;
            }
            return Report(busy, "dry");
        }
    }

    internal static void Splat(int damageNumber, CauseOfDeath causeOfDeath)
    {
        if (!VisorBloodModel.IsQualifyingHit(VisorBloodSettings.Enabled, damageNumber, causeOfDeath))
        {
            return;
        }
        // The hit centre comes from two fresh random values; the unscaled timestamp lets Drain
        // discard the request if it waits longer than 0.5 s.
        var request = VisorBloodRequest.OwnHit(VisorBloodModel.HitCentreU(UnityEngine.Random.value),
            VisorBloodModel.HitCentreV(UnityEngine.Random.value),
            VisorBloodModel.SplatStrength(damageNumber), Time.unscaledTime);
        Sim.Enqueue(request);
    }

    internal static void SplashAt(Vector2 viewport, float distanceMetres, bool isGib,
        bool hasDirection, float camDirX, float camDirY, Color tint)
    {
        if (!VisorBloodSettings.Enabled || !VisorBloodSplashSettings.Enabled)
        {
            return;
        }
        // Viewport positions are jittered by up to ±0.05 and clamped to 0..1.
        var jitter = 0.05f;
        float angle = 0f;
        // With no direction, or when TryScreenAngle fails, directional is false and angle stays 0.
        var directional = hasDirection && VisorBloodModel.TryScreenAngle(camDirX, camDirY, out angle);
        var request = VisorBloodRequest.Splash(
            Mathf.Clamp01(viewport.x + UnityEngine.Random.Range(-jitter, jitter)),
            Mathf.Clamp01(viewport.y + UnityEngine.Random.Range(-jitter, jitter)),
            VisorBloodModel.Near(distanceMetres, 0.6f, 5f),
            isGib, directional, angle, tint.r, tint.g, tint.b, tint.a, Time.unscaledTime);
        Sim.Enqueue(request);
    }

    public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
    {
        if (!_assetsReady || cmd == null)
        {
            return;
        }

        // Clamped to at least 1 so the aspect ratio below never divides by zero.
        var width = Math.Max(1, frame.Width);
        var height = Math.Max(1, frame.Height);
        // The single | runs both EnsureCanvas calls so both canvases match the frame size; a
        // reallocation or a pending sim clear wipes both, and only then is the clear acknowledged.
        if (EnsureCanvas(ref _canvasPrev, width, height, VisorBloodDraws.CanvasNames[0]) |
            EnsureCanvas(ref _canvasNext, width, height, VisorBloodDraws.CanvasNames[1]) ||
            Sim.ClearPending)
        {
            VisorBloodDraws.ClearCanvas(cmd, _canvasPrev.rt);
            VisorBloodDraws.ClearCanvas(cmd, _canvasNext.rt);
            Sim.AcknowledgeClear();
            _canvasDirty = false;
        }

        // Order matters: step the sim, pack its stamps into uniforms, then paint from the previous
        // canvas into the next.
        Sim.Step(frame.DeltaTime, Time.unscaledTime, (float)width / height,
            frame.HelmetOffsetU, frame.HelmetOffsetV, frame.HelmetScale,
            frame.RigOffsetX, frame.RigOffsetY, frame.RigRoll);
        _uniforms.Pack(Sim, frame.RainWetness, width, height, _mapTexels,
            frame.HelmetOffsetU, frame.HelmetOffsetV, frame.HelmetScale);
        _paintBlock ??= new MaterialPropertyBlock();
        VisorBloodDraws.DrawPaint(cmd, _paint, _paintBlock, _canvasPrev.rt, _canvasNext.rt,
            frame.RainHeight, _uniforms);

        // Swap last: the old canvas becomes next frame's history.
        (_canvasNext, _canvasPrev) = (_canvasPrev, _canvasNext);
        // Marks that paint exists, so Wipe has work to do even after the sim empties.
        _canvasDirty = true;
    }

    public void Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame)
    {
        if (_composite == null || destination == null)
        {
            return;
        }
        _compositeBlock ??= new MaterialPropertyBlock();
        // Before any Prepare there is no canvas, so a black texture is composited instead.
        Texture canvas = _canvasPrev != null ? (Texture)_canvasPrev : Texture2D.blackTexture;
        VisorBloodDraws.BindComposite(_compositeBlock, source, VisorPostFxPass.UvScale(source),
            canvas, frame.RimMask, _uniforms);
        HDUtils.DrawFullScreen(ctx.cmd, _composite, destination, _compositeBlock, 0);
    }

    public void Reset()
    {
        Wipe("reset");
        VisorBloodSplashBridge.ResetRate();
    }

    public void Dispose()
    {
        VisorBloodSplashBridge.Shutdown();
        // Sim is static, so disposing any stage wipes the shared simulation too.
        Sim.Wipe();
        Release(ref _canvasPrev);
        Release(ref _canvasNext);
        DestroyMaterial(ref _paint);
        DestroyMaterial(ref _composite);
        Array.Clear(_maps, 0, _maps.Length);
        _mapTexels = 0f;
        // Clearing the resolved flag lets a later probe look the assets up again.
        _assetsResolved = false;
        _assetsReady = false;
        _paintBlock = null;
        _compositeBlock = null;
        _canvasDirty = false;
        _active = false;
        _lastTick = -1f;
    }

    // One owner for the reset flush and the probe's disabled paths.
    private void Wipe(string reason)
    {
        // Nothing painted and nothing simulated: skip the wipe and its log line.
        if (!Sim.HasContent && !_canvasDirty)
        {
            return;
        }
        Sim.Wipe();
        _canvasDirty = false;
        UiPlugin.Log?.LogInfo("[SYVADEX] Visor blood wipe reason=" + reason);
    }

    private bool Report(bool active, string reason)
    {
        // Logs only on a change of state; the reason appears only in the inactive message.
        if (active == _active)
        {
            return active;
        }
        _active = active;
        UiPlugin.Log?.LogInfo(active
            ? "[SYVADEX] Visor blood stage active"
            : "[SYVADEX] Visor blood stage inactive (" + reason + ")");
        return active;
    }

    private bool ResolveAssets()
    {
        // Lookup happens once; a failed lookup stays failed until Dispose clears the flag.
        if (_assetsResolved)
        {
            return _assetsReady;
        }
        _assetsResolved = true;
        string missing = null;
        var paint = VisorAssets.GetShader("assets/visor/shaders/visor-blood-paint.shader");
        missing = AddMissing(missing, paint, "assets/visor/shaders/visor-blood-paint.shader");
        var composite = VisorAssets.GetShader("assets/visor/shaders/visor-blood-composite.shader");
        missing = AddMissing(missing, composite, "assets/visor/shaders/visor-blood-composite.shader");
        for (var i = 0; i < _maps.Length; i++)
        {
            var address = VisorBloodMaps.Address(i);
            _maps[i] = VisorAssets.GetTexture(address);
            missing = AddMissing(missing, _maps[i], address);
        }
        // Any absent asset keeps the stage off and drops the textures that were found.
        if (missing != null)
        {
            Array.Clear(_maps, 0, _maps.Length);
            UiPlugin.Log?.LogInfo("[SYVADEX] Visor blood stage stays off: " + missing + " unavailable");
            return false;
        }
        _paint = CoreUtils.CreateEngineMaterial(paint);
        _composite = CoreUtils.CreateEngineMaterial(composite);
        VisorBloodUniforms.SetPaintConstants(_paint, _maps);
        VisorBloodUniforms.SetCompositeConstants(_composite);
        _mapTexels = VisorBloodUniforms.MapTexels(_maps);
        _assetsReady = true;
        return true;
    }

    private static string AddMissing(string missing, UnityEngine.Object asset, string address)
    {
        if (asset != null)
        {
            return missing;
        }
        // Builds a comma-separated list: null plus "a" gives "a", then "a, b".
        return missing == null ? address : missing + ", " + address;
    }

    private static bool EnsureCanvas(ref RTHandle handle, int width, int height, string name)
    {
        // Returns true only when it allocated, which tells Prepare the new canvas must be cleared.
        var existing = handle != null ? handle.rt : null;
        if (existing != null && existing.width == width && existing.height == height)
        {
            return false;
        }
        Release(ref handle);
        // Half-float RGBA: every channel carries data.
        handle = RTHandles.Alloc(width, height, 1, DepthBits.None,
            GraphicsFormat.R16G16B16A16_SFloat, FilterMode.Bilinear, TextureWrapMode.Clamp,
            TextureDimension.Tex2D, enableRandomWrite: false, useMipMap: false,
            autoGenerateMips: true, isShadowMap: false, anisoLevel: 1, mipMapBias: 0f,
            msaaSamples: MSAASamples.None, bindTextureMS: false, useDynamicScale: false,
            memoryless: RenderTextureMemoryless.None, vrUsage: VRTextureUsage.None,
            name: name);
        return true;
    }

    private static void Release(ref RTHandle handle)
    {
        if (handle == null)
        {
            return;
        }
        RTHandles.Release(handle);
        handle = null;
    }

    private static void DestroyMaterial(ref Material material)
    {
        if (material != null)
        {
            CoreUtils.Destroy(material);
        }
        material = null;
    }
}
