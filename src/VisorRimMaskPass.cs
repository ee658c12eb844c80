/*
 * Builds a mask of the local player's helmet rim each frame, then derives a glass field from that
 * mask. Render rescans the visor hierarchy whenever the visor or its first child changes. It
 * queues every opaque submesh of the renderers that are not excluded. It then either draws those
 * submeshes with a white unlit material into a half-resolution single-channel target, or, when
 * that path fails, blits a bundled rim texture into the same target. RenderField takes that mask,
 * sizes five field targets to it and passes them to the shared field draws. ForgetHelmet drops
 * only the helmet lists, while Release also frees render targets and materials.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX
{
    // Renders the local helmet's opaque submeshes into a half-res rim mask, with a texture fallback.
    internal sealed class VisorRimMaskPass
    {
        private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
        private static readonly int SurfaceTypeId = Shader.PropertyToID("_SurfaceType");
        private static readonly int CullModeId = Shader.PropertyToID("_CullMode");
        private static readonly int CullModeForwardId = Shader.PropertyToID("_CullModeForward");
        private static readonly int DoubleSidedEnableId = Shader.PropertyToID("_DoubleSidedEnable");
        private static readonly int BlitSourceId = Shader.PropertyToID("_VisorSource");
        private static readonly int BlitSourceScaleId = Shader.PropertyToID("_VisorSourceScale");
        private static readonly int BlitTintId = Shader.PropertyToID("_VisorTint");
        private static readonly int BlitModeId = Shader.PropertyToID("_VisorMode");

        /// <summary>
        /// Mode value written to the shared blit material when the fallback texture is copied into
        /// the mask.
        /// </summary>
        private const float BlitModeAlphaView = 3f;
        private static readonly Vector4 BlitSourceScale = new(1f, 1f, 0f, 0f);
        private static readonly Vector4 WhiteTint = new(1f, 1f, 1f, 1f);

        private const string SilhouetteShaderName = "HDRP/Unlit";

        /// <summary>
        /// If the silhouette material has no pass by this name, the silhouette path is abandoned
        /// and Rebuild falls back to the rim texture.
        /// </summary>
        private const string SilhouettePassName = "ForwardOnly";

        private const string MaskName = "_VisorRimMask";
        private const string FieldPassName = "VisorGlassField";

        /// <summary>
        /// Matched ordinally against each ancestor in IsExcluded, so a renderer anywhere under a
        /// node with this exact name never enters the silhouette.
        /// </summary>
        private const string CondensationPlaneName = "Plane";

        private const string HelmetGoopName = "ScreenHelmetGoop";

        /// <summary>
        /// All five field targets are allocated together by EnsureField and freed together by
        /// ReleaseField. Slot 3 is RGBA8 and is the one returned. The other slots use the soft-rim
        /// format.
        /// </summary>
        private readonly RTHandle[] _fieldTargets = new RTHandle[5];
        private readonly RenderTexture[] _fieldTextures = new RenderTexture[5];
        /// <summary>
        /// Reused scratch list for GetComponentsInChildren, cleared after each scan.
        /// </summary>
        private readonly List<Renderer> _scan = new(32);
        /// <summary>
        /// Parallel lists where entry i pairs a renderer with one submesh index, so a renderer with
        /// two opaque submeshes appears twice.
        /// </summary>
        private readonly List<Renderer> _drawRenderers = new(8);
        private readonly List<int> _drawSubMeshes = new(8);

        /// <summary>
        /// Mask size the field targets were built for. These are zeroed on release so the next
        /// EnsureField reallocates.
        /// </summary>
        private int _fieldMaskWidth;
        private int _fieldMaskHeight;

        /// <summary>
        /// Set once the field shaders have been looked up, whether or not that succeeded, so a
        /// missing shader is reported once and not retried until Release.
        /// </summary>
        private bool _fieldResolved;
        private Material _fieldDownsample;
        private Material _field;
        private int _fieldPass;
        private MaterialPropertyBlock _fieldBlock;
        /// <summary>
        /// Needed besides the transform comparison: after ForgetHelmet both cached transforms are
        /// null, which would match a null visor, yet a rebuild is still wanted.
        /// </summary>
        private bool _cached;
        private Transform _visor;
        private Transform _helmet;

        private RTHandle _mask;

        private Material _silhouette;
        private int _silhouettePass = -1;
        /// <summary>
        /// The shader lookup runs once. The failure text is kept so every later Rebuild can report
        /// it without searching again.
        /// </summary>
        private bool _silhouetteResolved;
        private string _silhouetteFailure;
        private Texture _fallback;
        private MaterialPropertyBlock _fallbackBlock;

        internal VisorRimSource Source { get; private set; }

        // Returns the rim mask: None → black, Texture → the imported rim-mask.png,
        // Silhouette → the RT just rendered.
        internal Texture Render(CommandBuffer cmd, PlayerControllerB local, int cameraWidth, int cameraHeight)
        {
            Transform visor = local != null ? local.localVisor : null;
            // The helmet is taken to be the visor's first child. A change in either transform's
            // identity triggers a full rescan.
            Transform helmet = visor != null && visor.childCount > 0 ? visor.GetChild(0) : null;
            if (!_cached || visor != _visor || helmet != _helmet) Rebuild(visor, helmet);

            if (Source == VisorRimSource.Silhouette)
            {
                // The mask follows the camera size every frame but is reallocated only when that
                // size changes.
                EnsureMask(cameraWidth, cameraHeight);
                // Cleared to zero so pixels the helmet does not cover stay empty in the mask.
                CoreUtils.SetRenderTarget(cmd, _mask, ClearFlag.Color, Color.clear);
                for (int i = 0; i < _drawRenderers.Count; i++)
                {
                    var renderer = _drawRenderers[i];
                    // Visibility is checked per frame because parts can be hidden or deactivated
                    // without a rebuild. Skipped entries simply leave their pixels at zero.
                    if (renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy) continue;
                    cmd.DrawRenderer(renderer, _silhouette, _drawSubMeshes[i], _silhouettePass);
                }

                return _mask;
            }

            Material blit = VisorPostFxHost.BlitMaterial;
            // The blit material is checked again here because it may be unavailable now even if it
            // existed at Rebuild.
            if (Source != VisorRimSource.Texture || _fallback == null || blit == null) return Texture2D.blackTexture;

            EnsureMask(cameraWidth, cameraHeight);
            _fallbackBlock ??= new MaterialPropertyBlock();
            _fallbackBlock.SetTexture(BlitSourceId, _fallback);
            _fallbackBlock.SetVector(BlitSourceScaleId, BlitSourceScale);
            _fallbackBlock.SetVector(BlitTintId, WhiteTint);
            _fallbackBlock.SetFloat(BlitModeId, BlitModeAlphaView);
            // Both paths write the same half-resolution target, so callers see one size whichever
            // source is active.
            HDUtils.DrawFullScreen(cmd, blit, _mask, _fallbackBlock, VisorPostFxHost.BlitPass);
            return _mask;
        }

        // Field passes over the mask; returns the final field target.
        internal Texture RenderField(CommandBuffer cmd, Texture mask, float depth, float aspect)
        {
            // The negated comparison also rejects NaN depth. Any rejection frees the field targets
            // instead of leaving a stale field in memory.
            if (!(depth > 0f) || Source == VisorRimSource.None || mask == null || mask == Texture2D.blackTexture
                || !FieldMaterialsReady())
            {
                ReleaseField();
                return Texture2D.blackTexture;
            }

            // Field slot sizes are derived from the incoming mask's dimensions through
            // VisorGlassDraws.FieldSize.
            EnsureField(mask.width, mask.height);
            _fieldBlock ??= new MaterialPropertyBlock();
            VisorGlassDraws.DrawField(cmd, _fieldDownsample, 0, _field, _fieldPass,
                mask, _fieldTextures, aspect, _fieldBlock);
            return _fieldTextures[3];
        }

        internal bool TryHelmetSpace(PlayerControllerB local, Camera camera, out float offsetU, out float offsetV, out float scale)
        {
            // The defaults, zero offset and unit scale, are what callers receive whenever this
            // returns false.
            offsetU = 0f;
            offsetV = 0f;
            scale = 1f;
            Transform helmetPoint = local != null ? local.localVisorTargetPoint : null;
            // Helmet space is reported only in silhouette mode with a cached visor and helmet,
            // even though the final computation reads only the player and camera.
            if (Source != VisorRimSource.Silhouette || _visor == null || _helmet == null || helmetPoint == null || camera == null)
                return false;

            return HelmetRig.TryHelmetSpace(local, camera, out offsetU, out offsetV, out scale);
        }

        // Detach the cached references; the next Render recaches. The RT and shared silhouette material
        // are helmet-independent, so they are kept.
        internal void ForgetHelmet()
        {
            _cached = false;
            _visor = null;
            _helmet = null;
            _drawRenderers.Clear();
            _drawSubMeshes.Clear();
            _scan.Clear();
        }

        internal void Release()
        {
            // Helmet lists go first, then the render targets, then the materials. Clearing the
            // resolved flags lets the next use look the shaders up again.
            ForgetHelmet();
            if (_mask != null)
            {
                RTHandles.Release(_mask);
                _mask = null;
            }
            ReleaseField();
            if (_silhouette != null) CoreUtils.Destroy(_silhouette);
            if (_fieldDownsample != null) CoreUtils.Destroy(_fieldDownsample);
            if (_field != null) CoreUtils.Destroy(_field);
            _silhouette = null;
            _silhouettePass = -1;
            _silhouetteResolved = false;
            _silhouetteFailure = null;
            _fallback = null;
            _fallbackBlock = null;
            _fieldDownsample = null;
            _field = null;
            _fieldPass = 0;
            _fieldResolved = false;
            _fieldBlock = null;
            Source = VisorRimSource.None;
        }

        // --- Helmet rebuild ---

        private void Rebuild(Transform visor, Transform helmet)
        {
            // The transforms are cached before scanning, so a visor with no drawable renderers
            // still counts as cached and is not rescanned every frame.
            ForgetHelmet();
            _cached = true;
            _visor = visor;
            _helmet = helmet;

            int renderers = 0;
            var drawn = new StringBuilder(96);
            var skipped = new StringBuilder(96);
            if (visor != null)
            {
                HUDManager hud = HUDManager.Instance;
                GameObject cracksObject = hud != null ? hud.visorCracksObject : null;
                Transform cracks = cracksObject != null ? cracksObject.transform : null;

                // Inactive renderers are included. Render's per-frame check skips them until they
                // become active, so no rebuild is needed when they toggle.
                visor.GetComponentsInChildren(true, _scan);
                for (int r = 0; r < _scan.Count; r++)
                {
                    Renderer renderer = _scan[r];
                    if (renderer == null || IsExcluded(renderer.transform, visor, cracks)) continue;

                    // Renderers with no mesh, or of types other than mesh and skinned, contribute
                    // nothing.
                    int subMeshes = SubMeshCount(renderer);
                    if (subMeshes <= 0) continue;

                    var materials = renderer.sharedMaterials;
                    bool any = false;
                    for (int sub = 0; sub < subMeshes; sub++)
                    {
                        // Submeshes beyond the materials array get a null material, which counts
                        // as not opaque and is logged as "none#" plus its index.
                        var material = sub < materials.Length ? materials[sub] : null;
                        // Queue values up to 2500 are treated as opaque, which covers Unity's
                        // geometry range. Anything above, such as queue 3000, goes to the skipped
                        // list.
                        bool opaque = material != null && material.renderQueue <= 2500;
                        var builder = opaque ? drawn : skipped;
                        builder.Append(builder.Length == 0 ? "" : ", ").Append(renderer.name).Append(':')
                            .Append(material != null ? material.name : "none#" + sub);

                        if (!opaque) continue;
                        _drawRenderers.Add(renderer);
                        _drawSubMeshes.Add(sub);
                        any = true;
                    }

                    // Counts renderers with at least one drawn submesh, for the log only.
                    if (any) renderers++;
                }

                _scan.Clear();
            }

            string reason = null;
            // A silhouette shader failure takes precedence over an empty draw list as the reported
            // reason.
            if (!ResolveSilhouette()) reason = _silhouetteFailure;
            else if (_drawRenderers.Count == 0) reason = visor == null ? "no localVisor" : "no opaque visor submesh";

            if (reason == null)
            {
                Source = VisorRimSource.Silhouette;
                _fallback = null;
            }
            else
            {
                _fallback = VisorAssets.GetTexture("assets/visor/helmet/rim-mask.png");
                bool hasBlit = VisorPostFxHost.BlitMaterial != null;
                // Example: the texture loads but no blit material exists, so Source becomes None
                // and the reason ends with "; blit material missing".
                Source = _fallback != null && hasBlit ? VisorRimSource.Texture : VisorRimSource.None;
                if (_fallback == null) reason += "; rim texture missing";
                else if (!hasBlit) reason += "; blit material missing";
            }

            LogHelmet(visor, renderers, drawn, skipped, reason);
        }

        // --- Silhouette ---

        private bool ResolveSilhouette()
        {
            if (_silhouetteResolved) return _silhouette != null;
            _silhouetteResolved = true;

            var shader = Shader.Find(SilhouetteShaderName);
            if (shader == null)
            {
                _silhouetteFailure = "shader " + SilhouetteShaderName + " not found";
                return false;
            }

            // Hidden and never saved, so it survives scene loads until Release destroys it.
            var material = new Material(shader)
            {
                name = "SYVADEX Visor Rim Silhouette",
                hideFlags = HideFlags.HideAndDontSave
            };
            int pass = material.FindPass(SilhouettePassName);
            if (pass < 0)
            {
                // The flag stays resolved after this failure, so the lookup is not retried until
                // Release resets it.
                CoreUtils.Destroy(material);
                _silhouetteFailure = "shader " + SilhouetteShaderName + " has no " + SilhouettePassName + " pass";
                return false;
            }

            // White, opaque surface type, culling off for both cull properties, and double-sided,
            // so every covered pixel writes full intensity whichever way a face winds.
            material.SetColor(UnlitColorId, Color.white);
            material.SetFloat(SurfaceTypeId, 0f);
            material.SetFloat(CullModeId, (float)CullMode.Off);
            material.SetFloat(CullModeForwardId, (float)CullMode.Off);
            material.SetFloat(DoubleSidedEnableId, 1f);

            _silhouette = material;
            _silhouettePass = pass;
            return true;
        }

        private void EnsureMask(int cameraWidth, int cameraHeight)
        {
            // Half size rounded down and clamped to at least 1. For example, 1920x1080 gives
            // 960x540, and a 1x1 camera gives 1x1.
            int width = Math.Max(1, cameraWidth / 2);
            int height = Math.Max(1, cameraHeight / 2);
            // Also reallocates when the handle exists but its texture is gone.
            if (_mask?.rt != null && _mask.rt.width == width && _mask.rt.height == height) return;

            if (_mask != null) RTHandles.Release(_mask);
            // Single 8-bit channel with bilinear clamp and no dynamic scale, so its pixel size is
            // exactly what was requested.
            _mask = RTHandles.Alloc(width, height, 1, DepthBits.None, GraphicsFormat.R8_UNorm,
                FilterMode.Bilinear, TextureWrapMode.Clamp, TextureDimension.Tex2D, enableRandomWrite: false,
                useDynamicScale: false, name: MaskName);
        }

        // --- Glass field ---

        private bool FieldMaterialsReady()
        {
            if (_fieldResolved) return _field != null && _fieldDownsample != null;
            _fieldResolved = true;

            var downsampleShader = VisorAssets.GetShader("assets/visor/shaders/visor-downsample.shader");
            var fieldShader = VisorAssets.GetShader("assets/visor/shaders/visor-glass-field.shader");
            if (downsampleShader == null || fieldShader == null)
            {
                // Names whichever shaders failed to load. If both fail, the message reads as the
                // field path, a comma, then the downsample path.
                string missing = fieldShader == null ? "assets/visor/shaders/visor-glass-field.shader" : null;
                if (downsampleShader == null) missing = missing == null ? "assets/visor/shaders/visor-downsample.shader" : missing + ", assets/visor/shaders/visor-downsample.shader";
                VisorPostFxHost.Info("glass field stays flat: " + missing + " unavailable");
                return false;
            }

            _fieldDownsample = CoreUtils.CreateEngineMaterial(downsampleShader);
            _field = CoreUtils.CreateEngineMaterial(fieldShader);
            int pass = _field.FindPass(FieldPassName);
            // If the named pass is absent, pass 0 is used instead of failing.
            _fieldPass = pass >= 0 ? pass : 0;
            return true;
        }

        private void EnsureField(int maskWidth, int maskHeight)
        {
            // Checking slot 0 is enough because all slots are allocated and released together.
            if (_fieldTargets[0] != null && maskWidth == _fieldMaskWidth && maskHeight == _fieldMaskHeight)
                return;

            ReleaseField();
            GraphicsFormat narrow = VisorFogDraws.SoftRimFormat();
            for (int slot = 0; slot < _fieldTargets.Length; slot++)
            {
                VisorGlassDraws.FieldSize(slot, maskWidth, maskHeight, out int width, out int height);
                _fieldTargets[slot] = RTHandles.Alloc(width, height, 1, DepthBits.None,
                    slot == 3 ? GraphicsFormat.R8G8B8A8_UNorm : narrow,
                    FilterMode.Bilinear, TextureWrapMode.Clamp, TextureDimension.Tex2D, enableRandomWrite: false,
                    useDynamicScale: false, name: VisorGlassDraws.FieldTargetNames[slot]);
                // The RenderTexture views are what DrawField and SizeText read.
                _fieldTextures[slot] = _fieldTargets[slot].rt;
            }

            _fieldMaskWidth = maskWidth;
            _fieldMaskHeight = maskHeight;
            // Logged on each reallocation. Only slots 0 to 3 are listed.
            VisorPostFxHost.Info("glass field rts allocated source=" + Source + " mask=" + maskWidth + "x" + maskHeight
                + " capture=" + SizeText(0) + " narrow=" + SizeText(1)
                + " coarse=" + SizeText(2) + " field=" + SizeText(3)
                + " single=" + narrow);
        }

        private string SizeText(int slot) => _fieldTextures[slot].width + "x" + _fieldTextures[slot].height;

        private void ReleaseField()
        {
            // An empty slot 0 means nothing is allocated. This keeps repeated RenderField
            // rejections from logging a release every frame.
            if (_fieldTargets[0] == null) return;
            for (int slot = 0; slot < _fieldTargets.Length; slot++)
            {
                if (_fieldTargets[slot] != null) RTHandles.Release(_fieldTargets[slot]);
                _fieldTargets[slot] = null;
                _fieldTextures[slot] = null;
            }

            _fieldMaskWidth = 0;
            _fieldMaskHeight = 0;
            VisorPostFxHost.Info("glass field rts released");
        }

        // --- Filtering and diagnostics ---

        // Skips the cracks object and any node named like the condensation plane or the goop quad,
        // walking up to the visor root.
        private static bool IsExcluded(Transform node, Transform root, Transform cracks)
        {
            // The walk stops after reaching the visor root, so names on the player hierarchy above
            // the visor never exclude anything.
            for (var cursor = node; cursor != null; cursor = cursor.parent)
            {
                // The cracks object is tested before the root check, so it also excludes when it
                // is the root itself.
                if (cracks != null && cursor == cracks) return true;
                string name = cursor.name;
                if (string.Equals(name, CondensationPlaneName, StringComparison.Ordinal)) return true;
                if (string.Equals(name, HelmetGoopName, StringComparison.Ordinal)) return true;
                if (cursor == root) break;
            }

            return false;
        }

        private static int SubMeshCount(Renderer renderer)
        {
            switch (renderer)
            {
                // Skinned renderers carry their own mesh, while mesh renderers read it from the
                // sibling MeshFilter. Other renderer types yield 0 and are skipped.
                case SkinnedMeshRenderer skinned:
                    return skinned.sharedMesh != null ? skinned.sharedMesh.subMeshCount : 0;
                case MeshRenderer:
                    var filter = renderer.GetComponent<MeshFilter>();
                    return filter != null && filter.sharedMesh != null ? filter.sharedMesh.subMeshCount : 0;
                default:
                    return 0;
            }
        }

        private void LogHelmet(Transform visor, int renderers, StringBuilder drawn, StringBuilder skipped, string reason)
        {
            var message = new StringBuilder(256);
            // One line per rebuild: the chosen source, the visor name, the drawn renderer count,
            // and the drawn and skipped renderer:material pairs.
            message.Append("rim source=").Append(Source)
                .Append(" visor=").Append(visor != null ? visor.name : "none")
                .Append(" renderers=").Append(renderers)
                .Append(" drawn=[").Append(drawn).Append(']')
                .Append(" skipped=[").Append(skipped).Append(']');
            if (reason != null) message.Append(" reason=").Append(reason);
            VisorPostFxHost.Info(message.ToString());
        }
    }
}
