/*
 * Keeps one custom pass volume, injected before post-processing, aimed at the local player's
 * gameplay camera, and decides each tick which visor stages run. Install registers the tick and
 * the teardown and patches the round-reset events. Tick finds the local player, decides
 * coexistence once, builds the volume lazily, retargets and takes a custom-pass frame-setting
 * lease when the camera changes, and enables the pass only while the visor renders. It then polls
 * each stage's IsActive and stamps the count and order that the pass reads through ActiveCount and
 * ActiveStage. Fault keeps the stages off until ReleaseSession or Uninstall clears it.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using GameNetcodeStuff;
using System;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ZENRIRIXCompany.ShipSystems.Rendering;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX
{
    // Owns the visor CustomPassVolume, its pass and the stage chain, and keeps them
    // targeted at the local player's gameplay camera.
    internal static class VisorPostFxHost
    {
        private const string LogPrefix = "[VisorPostFx] ";
        private const string LeaseName = "SYVADEX Visor FX";
        private const string VolumeObjectName = "SYVADEX_VisorPostFxVolume";
        private const string PassName = "SYVADEX Visor FX";
        private const string BlitPassName = "VisorBlit";

        /// <summary>
        /// Indices of the rain and fog stages in Stages. They must match the array order.
        /// </summary>
        private const int RainStage = 1;
        private const int FogStage = 4;

        private static bool _installed;
        private static bool _coexistenceDecided;
        private static bool _stagesAllowed;
        private static bool _faulted;
        private static int _activeCount;
        private static PlayerControllerB _local;
        private static Camera _camera;
        /// <summary>
        /// The custom-pass frame-setting lease on the targeted camera. It is disposed whenever the
        /// target changes or is dropped.
        /// </summary>
        private static CameraRenderLease _lease;
        private static GameObject _volumeObject;
        private static CustomPassVolume _volume;
        private static VisorPostFxPass _pass;
        private static UnityEngine.Texture _rainHeight;
        /// <summary>
        /// The blit material is resolved once. When the shader is missing it stays null and the
        /// lookup is not retried.
        /// </summary>
        private static bool _blitResolved;
        private static Material _blitMaterial;
        private static int _blitPass;
        /// <summary>
        /// The cached visor, its first child and that child's renderer, so GetComponent runs only
        /// when they change.
        /// </summary>
        private static Transform _visor;
        private static Transform _helmet;
        private static MeshRenderer _helmetRenderer;
        private static bool _visorShown;

        // The stage chain in slot order: glass, rain, crack, blood, fog, debug.
        private static readonly IVisorStage[] Stages =
        {
            new VisorGlassStage(),
            new VisorRainStage(),
            new VisorCrackStage(),
            new VisorBloodStage(),
            new VisorFogStage(),
            new VisorDebugStage()
        };

        /// <summary>
        /// Active holds each slot's IsActive result. VisorStageChain.Collect fills Order with the
        /// active slots, which ActiveStage then reads.
        /// </summary>
        private static readonly bool[] Active = new bool[6];
        private static readonly int[] Order = new int[6];
        /// <summary>
        /// Delegates cached once, so the reset helpers receive the same instances on every call.
        /// </summary>
        private static readonly Action<int> StageReset = ResetStageAt;
        private static readonly Action<int, Exception> StageResetFailed = WarnStageResetFailed;
        private static readonly Action SessionRelease = ReleaseSession;

        // True only on the pilot run.
        internal static readonly bool PilotLines = PilotConfigReload.IsPilotRun();

        // The rain height map handed to the stages; black when none is set.
        internal static UnityEngine.Texture RainHeight
        {
            get => _rainHeight != null ? _rainHeight : Texture2D.blackTexture;
            set => _rainHeight = value;
        }

        // The rain pass's current wetness, handed to the other stages each frame.
        internal static float RainWetness { get; set; }

        // Active stages this frame, stamped by Tick and read by the pass's Execute.
        internal static int ActiveCount => _activeCount;

        /// <summary>
        /// True only when installed, allowed by the coexistence decision, the volume and pass
        /// exist, no fault is latched, and the visor is not hidden.
        /// </summary>
        internal static bool StagesAvailable =>
            _installed
            && _coexistenceDecided
            && _stagesAllowed
            && _volume != null
            && _pass != null
            && !_faulted
            && !VisorSettings.HidesVisor;

        // True when the coexistence decision refused the stages or they faulted, so the
        // config binder can disable the options that would do nothing.
        internal static bool StagesCannotRun => _coexistenceDecided && (!_stagesAllowed || _faulted);

        // The controller this host last observed for the local client.
        internal static PlayerControllerB LocalPlayer => _local;

        // Whether the helmet visor renders this frame.
        internal static bool VisorShown => _visorShown;

        internal static bool PassEnabled => _pass != null && _pass.enabled;

        internal static bool StagesAllowed => _stagesAllowed;

        internal static VisorRimSource RimSource =>
            _pass != null ? _pass.RimSource : VisorRimSource.None;

        /// <summary>
        /// Resolves the blit material on first use, for callers that come before EnsureVolume has
        /// run.
        /// </summary>
        internal static Material BlitMaterial
        {
            get
            {
                if (!_blitResolved)
                {
                    ResolveBlit();
                }

                return _blitMaterial;
            }
        }

        internal static int BlitPass => _blitPass;

        /// <summary>
        /// Repeated calls do nothing. A failed patch only logs, which leaves the reset on
        /// disconnect as the only stage reset.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            WarnOnSlotMismatch();

            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, "VisorPostFxHost", Uninstall);
            if (harmony != null)
            {
                try
                {
                    harmony.PatchAll(typeof(VisorPostFxResetPatches));
                }
                catch (Exception e)
                {
                    UiPlugin.Log?.LogWarning($"[SYVADEX] VisorPostFxResetPatches was not applied ({e.GetType().Name}: {e.Message}); the visor post-process stages reset on disconnect only.");
                }
            }

            // The tick is registered after the patches are in place.
            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "VisorPostFxHost", Tick);
        }

        /// <summary>
        /// Per-round reset of the glass state, the helmet audio and every stage. A stage whose
        /// reset throws is logged through WarnStageResetFailed.
        /// </summary>
        internal static void ResetStages()
        {
            VisorGlassState.Reset();
            HelmetAudio.ResetForRound();
            VisorStageResets.Round(Stages.Length, StageReset, StageResetFailed);
        }

        internal static void ResetForSession()
        {
            VisorStageResets.Session(Stages.Length, StageReset, StageResetFailed, SessionRelease);
        }

        private static void ResetStageAt(int index)
        {
            Stages[index].Reset();
        }

        private static void WarnStageResetFailed(int index, Exception e)
        {
            UiPlugin.Log?.LogWarning($"[SYVADEX] Visor FX {Stages[index].Name} stage reset failed: {e}");
        }

        /// <summary>
        /// Drops the camera target, the player and the helmet cache, and clears the fault. The
        /// coexistence decision is kept.
        /// </summary>
        private static void ReleaseSession()
        {
            Untarget();
            _local = null;
            ForgetHelmet();
            VisorGlassState.Reset();
            _faulted = false;
            if (_pass != null)
            {
                _pass.ForgetSession();
            }
        }

        internal static bool IsTargetCamera(Camera camera)
        {
            return camera != null && camera == _camera;
        }

        /// <summary>
        /// The step is a position in the active order and is valid only below ActiveCount.
        /// </summary>
        internal static IVisorStage ActiveStage(int step)
        {
            return Stages[Order[step]];
        }

        // The per-frame facts every active stage receives.
        internal static VisorFrameInfo BuildFrameInfo(Camera camera, int width, int height, Texture rimMask, VisorRimMaskPass rim)
        {
            Transform cam = camera.transform;
            VisorGravityModel.Project(
                Vector3.Dot(Vector3.down, cam.right),
                Vector3.Dot(Vector3.down, cam.up),
                out float gravityAlong,
                out float gravityLateral);

            // Ranges from +1 when looking straight up to -1 when looking straight down.
            float viewVertical = Vector3.Dot(cam.forward, Vector3.up);
            PlayerControllerB local = _local;
            bool sprinting = local != null && local.isSprinting;

            // The defaults stand when the helmet-space projection fails.
            float helmetX = 0f;
            float helmetY = 0f;
            float helmetScale = 1f;
            bool inHelmetSpace = rim != null
                && rim.TryHelmetSpace(local, camera, out helmetX, out helmetY, out helmetScale);
            Vector2 offset = HelmetRig.OffsetHeights;
            if (inHelmetSpace)
            {
                // The horizontal offset is divided by the aspect ratio. Example: 1920×1080 with
                // offset.x 0.1 subtracts about 0.056. A zero height uses an aspect of 1.
                helmetX -= offset.x / (height > 0 ? (float)width / height : 1f);
                helmetY -= offset.y;
            }
            return new VisorFrameInfo(width, height, Time.deltaTime, gravityAlong, gravityLateral, viewVertical,
                sprinting, rimMask, RainHeight, helmetX, helmetY, helmetScale, RainWetness, offset.x, offset.y, HelmetRig.RollRadians);
        }

        // One faulted frame must not fault every later one; the stages stay off for the
        // rest of the session and identifying the cause is the log's job.
        internal static void Fault(Exception e)
        {
            // The count is zeroed on every call, so the current frame draws no stages. Only the
            // first fault logs.
            _activeCount = 0;
            if (_faulted)
            {
                return;
            }
            _faulted = true;
            UiPlugin.Log?.LogWarning($"[SYVADEX] The visor post-process threw ({e.GetType().Name}: {e.Message}); its stages stay off until the next lobby.\n{e}");
        }

        internal static void Info(string message)
        {
            UiPlugin.Log?.LogInfo($"{LogPrefix}{message}");
        }

        private static void Tick()
        {
            if (!_installed)
            {
                return;
            }

            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            _local = local;
            // With no local player, the target is dropped and the volume is disabled.
            if (local == null)
            {
                Untarget();
                return;
            }
            if (!_coexistenceDecided)
            {
                DecideCoexistence();
            }
            if (!_stagesAllowed)
            {
                return;
            }
            Camera camera = local.gameplayCamera;
            if (camera == null)
            {
                Untarget();
                return;
            }

            // False only when the volume component could not be added. That also turns stages off.
            if (!EnsureVolume(camera))
            {
                return;
            }
            // Also runs after Untarget, because Untarget clears _camera.
            if (camera != _camera)
            {
                Retarget(camera);
            }

            if (!_volume.enabled)
            {
                _volume.enabled = true;
            }

            // Only draw the helmet FX on frames the vanilla visor actually renders.
            _visorShown = ProbeVisorShown(local, camera);
            // The pass stays off while the visor is hidden by setting. A live, controlled player
            // also needs the visor to be shown, while a dead or uncontrolled player gets the pass
            // regardless.
            bool next = VisorPostFxGate.PassOn(VisorSettings.HidesVisor, !local.isPlayerDead, local.isPlayerControlled, _visorShown);
            if (_pass.enabled != next)
            {
                _pass.enabled = next;
            }

            // Each stage decides its own participation; the count Execute reads is stamped here.
            if (VisorPostFxGate.RunsStages(next, _faulted))
            {
                // IsActive has side effects, so it is polled only on frames that run stages. On
                // other frames ActiveCount returns 0 whatever Active holds.
                for (int i = 0; i < Stages.Length; i++)
                {
                    Active[i] = Stages[i].IsActive;
                }
            }
            _activeCount = VisorPostFxGate.ActiveCount(next, _faulted, Active, Order);
            // Condensation is hidden only when rain or fog is active, the camera is live, and the
            // suppression plan allows a draw on this frame.
            if (_activeCount > 0
                && (Active[FogStage] || Active[RainStage])
                && _camera != null && _camera.isActiveAndEnabled
                && VisorCondensationSuppression.PlanDraw(UnityEngine.Time.frameCount))
            {
                VisorCondensationPatch.HideBeforeRender();
            }
        }

        /// <summary>
        /// The visor counts as shown only when its first child has a MeshRenderer, and
        /// VisorRainModel accepts that renderer's enabled state and its squared distance from the
        /// camera.
        /// </summary>
        private static bool ProbeVisorShown(PlayerControllerB local, Camera camera)
        {
            // Re-resolve the helmet renderer only when the visor or its first child changes.
            Transform visor = local.localVisor;
            Transform helmet = visor != null && visor.childCount > 0 ? visor.GetChild(0) : null;
            if (visor != _visor || helmet != _helmet)
            {
                _visor = visor;
                _helmet = helmet;
                _helmetRenderer = helmet != null ? helmet.GetComponent<MeshRenderer>() : null;
            }
            if (_helmetRenderer == null)
            {
                return false;
            }
            float helmetDistanceSqr = (helmet.position - camera.transform.position).sqrMagnitude;
            return VisorRainModel.VisorShown(_helmetRenderer.enabled, helmetDistanceSqr);
        }

        /// <summary>
        /// Clearing the cache makes the next probe resolve the renderer again.
        /// </summary>
        private static void ForgetHelmet()
        {
            _visor = null;
            _helmet = null;
            _helmetRenderer = null;
            _visorShown = false;
        }

        // Decided once per session from the loaded plugins; every later frame reads the
        // latched decision.
        private static void DecideCoexistence()
        {
            // The flag is latched before the check. Only Uninstall clears it again.
            _coexistenceDecided = true;
            Func<string, bool> present = guid => Chainloader.PluginInfos.ContainsKey(guid);
            _stagesAllowed = VisorPostFxCoexistence.StagesAllowed(present);
            // A line is logged only when the stages are refused. LogLine gives null when the
            // plugin is absent, so a refusal caused by VR alone logs nothing.
            string line = _stagesAllowed
                ? null
                : VisorPostFxCoexistence.LogLine(present);
            if (line != null)
            {
                UiPlugin.Log?.LogInfo(line);
            }
        }

        /// <summary>
        /// Returns at once when the volume and pass exist. Otherwise it drops the lease and the
        /// camera, so Tick retargets the rebuilt volume.
        /// </summary>
        private static bool EnsureVolume(Camera camera)
        {
            if (_volume != null && _pass != null)
            {
                return true;
            }

            ReleaseLease();
            _camera = null;

            if (_volumeObject == null)
            {
                // Hidden, not saved, and kept across scene loads, so one object serves the whole
                // run.
                _volumeObject = new GameObject(VolumeObjectName)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                UnityEngine.Object.DontDestroyOnLoad(_volumeObject);
            }
            _volume = _volumeObject.GetComponent<CustomPassVolume>();
            if (_volume == null)
            {
                _volume = _volumeObject.AddComponent<CustomPassVolume>();
            }
            // When the component cannot be added, the stages are disallowed until Uninstall.
            if (_volume == null)
            {
                UiPlugin.Log?.LogWarning("[SYVADEX] The visor post-process could not add its CustomPassVolume; its stages stay off.");
                _stagesAllowed = false;
                return false;
            }
            // The volume starts disabled and aims at every camera. Tick enables it after Retarget
            // has set the target camera.
            _volume.enabled = false;
            _volume.isGlobal = true;
            _volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
            // The list is cleared before the new pass is added, so the volume holds exactly one
            // pass. A failed release of the old pass only logs.
            _volume.customPasses.Clear();
            if (_pass != null)
            {
                try
                {
                    _pass.ReleaseResources();
                }
                catch (Exception e)
                {
                    UiPlugin.Log?.LogWarning($"[SYVADEX] Visor FX could not release the replaced pass's resources: {e}");
                }
                _pass = null;
            }
            // The pass writes the camera colour buffer, with no depth target and no clear.
            _pass = new VisorPostFxPass
            {
                name = PassName,
                enabled = true,
                targetColorBuffer = CustomPass.TargetBuffer.Camera,
                targetDepthBuffer = CustomPass.TargetBuffer.None,
                clearFlags = ClearFlag.None
            };
            _volume.customPasses.Add(_pass);

            Info($"installed volume camera={camera.name}");
            // Diagnostic only. Logs every scene volume once the pass is installed.
            ProbeVolumes();
            if (!_blitResolved)
            {
                ResolveBlit();
            }
            return true;
        }

        /// <summary>
        /// The old lease is released before the new one is taken. Frame settings are logged before
        /// and after the acquisition for diagnosis.
        /// </summary>
        private static void Retarget(Camera camera)
        {
            ReleaseLease();
            _camera = camera;
            _volume.targetCamera = camera;
            ProbeFrameSettings("before", camera);
            // A failed acquisition is only logged, and the camera stays targeted.
            bool acquired = CameraRenderProfile.TryAcquireFrameSetting(camera, FrameSettingsField.CustomPass, true, LeaseName, out _lease);
            ProbeFrameSettings("after", camera);
            Info($"lease acquired={acquired}");
        }

        /// <summary>
        /// Disables the volume but keeps it, so the next target reuses it.
        /// </summary>
        private static void Untarget()
        {
            ReleaseLease();
            _camera = null;
            _activeCount = 0;
            _visorShown = false;
            if (_volume != null && _volume.enabled)
            {
                _volume.enabled = false;
            }
        }

        /// <summary>
        /// The field is cleared before Dispose, so later calls find no lease to dispose again.
        /// </summary>
        private static void ReleaseLease()
        {
            CameraRenderLease lease = _lease;
            _lease = null;
            if (lease == null)
            {
                return;
            }
            lease.Dispose();
            Info("lease released");
        }

        /// <summary>
        /// The flag is set first, so a missing shader is not looked up again. The log shows the raw
        /// pass index, which is -1 when the named pass is missing.
        /// </summary>
        private static void ResolveBlit()
        {
            _blitResolved = true;
            Shader shader = VisorAssets.GetShader("assets/visor/shaders/visor-blit.shader");
            if (shader == null)
            {
                return;
            }
            _blitMaterial = CoreUtils.CreateEngineMaterial(shader);
            int pass = _blitMaterial.FindPass(BlitPassName);
            _blitPass = pass >= 0 ? pass : 0;
            Info($"blit shader name={shader.name} supported={shader.isSupported} pass={pass}");
        }

        private static void Uninstall()
        {
            if (!_installed)
            {
                return;
            }
            _installed = false;
            Untarget();

            // Each stage is disposed inside its own try, so one failure does not skip the others.
            for (int i = 0; i < Stages.Length; i++)
            {
                IVisorStage stage = Stages[i];
                try
                {
                    stage.Dispose();
                }
                catch (Exception e)
                {
                    UiPlugin.Log?.LogWarning($"[SYVADEX] Visor FX {stage.Name} stage dispose failed: {e}");
                }
            }
            if (_pass != null)
            {
                _pass.ReleaseResources();
                _pass = null;
            }
            if (_blitMaterial != null)
            {
                CoreUtils.Destroy(_blitMaterial);
            }
            _blitMaterial = null;
            _blitResolved = false;
            _blitPass = 0;

            if (_volumeObject != null)
            {
                UnityEngine.Object.Destroy(_volumeObject);
            }
            _volumeObject = null;
            _volume = null;

            _rainHeight = null;
            RainWetness = 0f;
            _local = null;
            ForgetHelmet();

            VisorGlassState.Reset();
            _activeCount = 0;
            _faulted = false;
            // Clearing the latch makes the next install decide coexistence again.
            _coexistenceDecided = false;
            _stagesAllowed = false;
        }

        // Warns about any stage whose name differs from the chain's name for its slot.
        private static void WarnOnSlotMismatch()
        {
            // Any stage beyond the chain's name list is compared with null and produces a warning.
            for (int i = 0; i < Stages.Length; i++)
            {
                string rimSlot = i < VisorStageChain.StageNames.Length ? VisorStageChain.StageNames[i] : null;
                if (!string.Equals(Stages[i].Name, rimSlot, StringComparison.Ordinal))
                {
                    UiPlugin.Log?.LogWarning($"[SYVADEX] Visor FX stage slot {i} holds '{Stages[i].Name}'; the chain expects '{rimSlot}'.");
                }
            }
        }

        // Logs every scene CustomPassVolume's placement, target and passes.
        private static void ProbeVolumes()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets, which the scene check
            // then filters out.
            CustomPassVolume[] volumes = Resources.FindObjectsOfTypeAll<CustomPassVolume>();
            StringBuilder sb = new StringBuilder(256);
            for (int i = 0; i < volumes.Length; i++)
            {
                CustomPassVolume v = volumes[i];
                // Project assets are not scene objects and would only report a missing target.
                if (v == null || !v.gameObject.scene.IsValid())
                {
                    continue;
                }
                Camera target = v.targetCamera;
                sb.Clear();
                sb.Append("volume name=").Append(v.gameObject.name)
                    .Append(" injection=").Append(v.injectionPoint)
                    .Append(" priority=").Append(v.priority)
                    .Append(" enabled=").Append(v.enabled)
                    .Append(" active=").Append(v.gameObject.activeInHierarchy)
                    .Append(" global=").Append(v.isGlobal)
                    .Append(" target=").Append(target != null ? target.name : "none")
                    .Append(" passes=[");
                if (v.customPasses != null)
                {
                    for (int k = 0; k < v.customPasses.Count; k++)
                    {
                        CustomPass pass = v.customPasses[k];
                        if (k > 0)
                        {
                            sb.Append(", ");
                        }
                        if (pass == null)
                        {
                            sb.Append("null");
                        }
                        else
                        {
                            sb.Append(pass.name).Append(':').Append(pass.enabled);
                        }
                    }
                }
                sb.Append(']');
                Info(sb.ToString());
            }
        }

        /// <summary>
        /// Logs each field as its custom frame-setting value, then its override-mask bit.
        /// </summary>
        private static void ProbeFrameSettings(string phase, Camera camera)
        {
            HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
            if (data == null)
            {
                Info($"frame-settings {phase} camera={camera.name} no HDAdditionalCameraData");
                return;
            }
            FrameSettings frame = data.renderingPathCustomFrameSettings;
            BitArray128 mask = data.renderingPathCustomFrameSettingsOverrideMask.mask;
            Info($"frame-settings {phase} camera={camera.name} custom={data.customRenderingSettings} "
                + $"CustomPass={frame.IsEnabled(FrameSettingsField.CustomPass)}/{mask[(uint)FrameSettingsField.CustomPass]} "
                + $"CustomPostProcess={frame.IsEnabled(FrameSettingsField.CustomPostProcess)}/{mask[(uint)FrameSettingsField.CustomPostProcess]}");
        }
    }

    /// <summary>
    /// Resets every stage after players are revived and after the ship leaves.
    /// </summary>
    [HarmonyPatch]
    internal static class VisorPostFxResetPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void PostReviveDeadPlayers()
        {
            VisorPostFxHost.ResetStages();
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        private static void PostShipLeave()
        {
            VisorPostFxHost.ResetStages();
        }
    }
}
