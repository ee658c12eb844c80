/*
 * Drives the visor crack effect for the local player. One static crack model is fed by hits
 * through OnLocalHit and by per-frame health through Observe, and the level it shows decides
 * whether the stage is active. While active, Render samples the model at the current time and
 * draws one full-screen composite pass with the crack textures over the helmet view. The material,
 * pass index and property block are shared static state: the first CanDraw check loads them, and
 * Dispose tears them down so the next check loads them again. A rise plays its sound through the
 * HUD's UI audio source, but only when cracks are shown and the stage can draw.
 */
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX;

/// <summary>
/// The visor crack stage: keeps the crack model in step with the local player's health, plays the
/// crack sounds, and draws the crack composite over the helmet view while cracks are shown.
/// </summary>
internal sealed class VisorCrackStage : IVisorStage
{
    private const string PassName = "VisorCrackComposite";

    private const string ShaderAddress = "assets/visor/shaders/visor-crack-composite.shader";

    private const string HardClipAddress = "assets/visor/audio/crack-hard.wav";

    private const string LightClipAddress = "assets/visor/audio/crack-light.wav";

    /// <summary>
    /// One model for the whole process; Reset, Dispose and player death all clear it through
    /// Repair.
    /// </summary>
    private static readonly VisorCrackModel Model = new VisorCrackModel();

    private static readonly int SourceId = Shader.PropertyToID("_VisorSource");
    private static readonly int SourceScaleId = Shader.PropertyToID("_VisorSourceScale");
    private static readonly int SourceTexelId = Shader.PropertyToID("_VisorSourceTexel");
    private static readonly int RimMaskId = Shader.PropertyToID("_VisorRimMask");
    private static readonly int FrontId = Shader.PropertyToID("_CrackFront");
    private static readonly int HelmetId = Shader.PropertyToID("_CrackHelmet");

    private static readonly int[] TextureIds = new[]
    {
        Shader.PropertyToID("_CrackWeb"), Shader.PropertyToID("_CrackPlates"),
    };

    private static readonly string[] TextureAddresses = new[]
    {
        "assets/visor/crack/web.png", "assets/visor/crack/plates.png",
    };

    /// <summary>
    /// Scratch buffer for Resolve: it is filled while loading and emptied once the textures are set
    /// on the material.
    /// </summary>
    private static readonly Texture2D[] Textures = new Texture2D[TextureIds.Length];

    /// <summary>
    /// Set before loading starts, so a failed load is not retried until Dispose clears the flag.
    /// </summary>
    private static bool _resolved;

    private static Material _material;

    private static int _pass;

    private static MaterialPropertyBlock _block;

    /// <summary>
    /// The last reported activity, kept so that IsActive logs only on a change and not every frame.
    /// </summary>
    private static bool _active;

    public string Name => "Crack";

    /// <summary>The crack level shown now.</summary>
    internal static int Level => Model.ShownLevel(Time.time);

    /// <summary>Whether the stages run and the crack material is ready.</summary>
    internal static bool CanDraw => VisorPostFxHost.StagesAvailable && MaterialReady();

    public bool IsActive
    {
        get
        {
            PlayerControllerB player = VisorPostFxHost.LocalPlayer;
            // Uses the shown level, so after a heal the stage stays active while the front
            // recedes, not only while the committed level is above zero.
            int level = Level;
            bool active = VisorCrackHideRule.CracksShown(!VisorSettings.HidesVisor, !VisorSettings.HidesCracks)
                && player != null && !player.isPlayerDead && player.isPlayerControlled && level > 0 && CanDraw;
            if (active != _active)
            {
                _active = active;
                VisorPostFxHost.Info(active
                    ? string.Format("crack stage active=True level={0}", level)
                    : "crack stage active=False");
            }
            return active;
        }
    }

    /// <summary>Feeds a hit on the local player into the model and plays the crack sound on a rise.</summary>
    internal static void OnLocalHit(PlayerControllerB player, CauseOfDeath cause)
    {
        if (player == null)
        {
            return;
        }
        // The health read here is already the value after the hit, which is what OnHit maps to a
        // level.
        int health = player.health;
        VisorCrackHit hit = Model.OnHit(health, cause, Time.time);
        if (!hit.Counted)
        {
            VisorPostFxHost.Info(string.Format("crack hit health={0} cause={1} ignored", health, cause));
            return;
        }
        if (!hit.Rose)
        {
            VisorPostFxHost.Info(string.Format("crack hit health={0} cause={1} level {2} (no rise)",
                health, cause, hit.Level));
            return;
        }
        VisorPostFxHost.Info(string.Format("crack level {0}->{1} health={2} reason=hit cause={3} sfx={4}",
            hit.Previous, hit.Level, health, cause, hit.Sound));
        // A rise can still carry no sound when the front had already passed the new level.
        if (hit.Sound != VisorCrackSound.None)
        {
            PlaySound(hit.Sound);
        }
    }

    /// <summary>Follows the local player's health each frame: death clears the cracks, a heal lowers
    /// them, and a heal down to no cracks also clears the vanilla visor cracks.</summary>
    internal static void Observe(PlayerControllerB local)
    {
        if (local == null)
        {
            return;
        }
        int health = local.health;
        if (local.isPlayerDead)
        {
            // Repair runs while either the committed or the shown level is nonzero, so a front
            // still receding toward zero is cleared as well.
            if (Model.Level == 0 && Level == 0)
            {
                return;
            }
            int repaired = Model.Repair();
            // Repair returns the committed level, which is zero when only a receding front
            // remained; that case is cleared without a log line.
            if (repaired > 0)
            {
                VisorPostFxHost.Info(string.Format("crack level {0}->0 health={1} reason=death", repaired, health));
            }
            return;
        }
        // OnHealth commits only a lower level. Rises come only from OnLocalHit, so damage seen
        // here without a hit changes nothing.
        int previous = Model.OnHealth(health, Time.time);
        if (previous == Model.Level)
        {
            return;
        }
        VisorPostFxHost.Info(string.Format("crack level {0}->{1} health={2} reason=heal",
            previous, Model.Level, health));
        // The vanilla visor call runs only once the committed level has reached zero and stages
        // are allowed.
        if (Model.Level > 0 || !VisorPostFxHost.StagesAllowed)
        {
            return;
        }
        HUDManager hud = HUDManager.Instance;
        if (hud != null)
        {
            hud.SetCracksOnVisor(health);
        }
    }

    /// <summary>
    /// The stage records nothing before rendering; all its work happens in Render.
    /// </summary>
    public void Prepare(CommandBuffer cmd, in VisorFrameInfo frame)
    {
    }

    public void Render(CustomPassContext ctx, RTHandle source, RTHandle destination, in VisorFrameInfo frame)
    {
        Material material = _material;
        if (material == null || destination == null)
        {
            return;
        }
        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
        }
        // Clamped to at least one pixel so that the texel reciprocals below stay finite.
        float width = Mathf.Max(frame.Width, 1);
        float height = Mathf.Max(frame.Height, 1);
        // Sampled at draw time, so flash, shard and tip animate without any separate per-frame
        // update call.
        VisorCrackLook look = Model.Sample(Time.time);
        _block.SetTexture(SourceId, source);
        _block.SetVector(SourceScaleId, VisorPostFxPass.UvScale(source));
        _block.SetVector(SourceTexelId, new Vector4(1f / width, 1f / height, width, height));
        _block.SetTexture(RimMaskId, frame.RimMask);
        // Packs the look as front (x), flash (y), shard scale (z) and tip visibility (w); with no
        // cracks this is 0, 0, 1, 0.
        _block.SetVector(FrontId, new Vector4(look.Front, look.Flash, look.Shard, look.Tip));
        // Offsets and scale go through the helmet-space clamps; w carries the frame aspect.
        _block.SetVector(HelmetId, new Vector4(
            VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetU),
            VisorHelmetSpaceModel.ClampOffset(frame.HelmetOffsetV),
            VisorHelmetSpaceModel.ClampScale(frame.HelmetScale),
            frame.Aspect));
        HDUtils.DrawFullScreen(ctx.cmd, material, destination, _block, _pass);
    }

    public void Reset()
    {
        // Clears the model and drops the cached activity flag, so the next activation is logged
        // again.
        int previous = Model.Repair();
        _active = false;
        if (previous == 0)
        {
            return;
        }
        PlayerControllerB player = VisorPostFxHost.LocalPlayer;
        // Logs health as -1 when there is no local player.
        VisorPostFxHost.Info(string.Format("crack level {0}->0 health={1} reason=reset",
            previous, player != null ? player.health : -1));
    }

    public void Dispose()
    {
        Model.Repair();
        if (_material != null)
        {
            CoreUtils.Destroy(_material);
        }
        _material = null;
        _pass = 0;
        _block = null;
        // With the flag cleared, the next CanDraw resolves again and builds a fresh material.
        _resolved = false;
        _active = false;
    }

    private static void PlaySound(VisorCrackSound sound)
    {
        string reason = null;
        AudioClip clip = null;
        AudioSource audioSource = null;
        // The first failing condition, in this order, is the one logged; the clip is loaded only
        // after the settings checks and CanDraw pass.
        if (VisorSettings.HidesVisor)
        {
            reason = "visor-off";
        }
        else if (VisorSettings.HidesCracks)
        {
            reason = "row-off";
        }
        else if (!CanDraw)
        {
            reason = "stage-unavailable";
        }
        else
        {
            clip = VisorAssets.GetAudioClip(sound == VisorCrackSound.Hard ? HardClipAddress : LightClipAddress);
            if (clip == null)
            {
                reason = "clip-missing";
            }
            else
            {
                HUDManager hud = HUDManager.Instance;
                audioSource = hud != null ? hud.UIAudio : null;
                if (audioSource == null)
                {
                    reason = "no-audio-source";
                }
            }
        }
        if (reason != null)
        {
            VisorPostFxHost.Info(string.Format("crack sfx {0} played=False reason={1}", sound, reason));
            return;
        }
        // Plays as a one-shot on the HUD's UI source at the model's crack volume of 0.8.
        audioSource.PlayOneShot(clip, VisorCrackModel.SfxVolume);
        VisorPostFxHost.Info(string.Format("crack sfx {0} played=True", sound));
    }

    private static bool MaterialReady()
    {
        if (!_resolved)
        {
            Resolve();
        }
        return _material != null;
    }

    private static void Resolve()
    {
        _resolved = true;
        Shader shader = VisorAssets.GetShader(ShaderAddress);
        // Collects every missing address into one comma-separated list, so a single log line names
        // all of them.
        StringBuilder missing = null;
        if (shader == null)
        {
            missing = new StringBuilder(ShaderAddress);
        }
        for (int index = 0; index < TextureAddresses.Length; index++)
        {
            Textures[index] = VisorAssets.GetTexture(TextureAddresses[index]);
            if (Textures[index] != null)
            {
                continue;
            }
            if (missing == null)
            {
                missing = new StringBuilder(TextureAddresses[index]);
            }
            else
            {
                missing.Append(", ").Append(TextureAddresses[index]);
            }
        }
        // The material is built only when the shader and both textures loaded; otherwise _material
        // stays null and CanDraw stays false.
        if (missing == null)
        {
            _material = CoreUtils.CreateEngineMaterial(shader);
            int pass = _material.FindPass(PassName);
            // Falls back to pass 0 when the shader has no pass with that name.
            _pass = pass >= 0 ? pass : 0;
            for (int index = 0; index < TextureIds.Length; index++)
            {
                _material.SetTexture(TextureIds[index], Textures[index]);
            }
            VisorPostFxHost.Info(string.Format("crack material ready shader={0} textures={1}",
                shader.name, TextureIds.Length));
        }
        else
        {
            VisorPostFxHost.Info(string.Format("crack stage unavailable (missing {0})", missing));
        }
        System.Array.Clear(Textures, 0, Textures.Length);
    }
}
