/*
 * Builds a stack of nested rects under the gameplay HUD host (layer, then eye, then an under
 * canvas and a pose canvas, with the plane inside the pose) and, once per frame from
 * Canvas.willRenderCanvases, decides whether that glass draws. Install registers the teardown,
 * Sync subscribes the tick only while the saved theme is Immersive, and the tick turns the glass
 * on or off when the gate's answer changes. While drawing, it places the eye over the player's
 * screen texture, applies the helmet motion to the pose and solves the fit factor that scales the
 * plane and slides every pinned HUD root. Any non-finite or non-positive measurement hides both
 * canvases for that frame instead. Turning on or off refreshes the theme renderers and marks a
 * swap, which forces a canvas rebuild after the tick while the tick itself is kept from
 * re-entering.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    ///  The visor glass's two stacked canvases, stood up under SYVADEX's Gameplay HUD host, and the per-frame placement that puts that stack in front of the player's camera.
    /// </summary>
    internal static class ImmersiveFrame
    {
        const string Label = "ImmersiveFrame";
        const string LayerName = "ImmersiveFrame";
        /// <summary>
        /// Depth of the under canvas and the plane inside the eye; the pose model takes the same
        /// value for the eye scale, the plane scale and the visible span.
        /// </summary>
        const float GlassDepth = 0.156f;
        /// <summary>
        /// No off-input mask equals this value, because the mask is built from non-negative bits,
        /// so the next ReportOff always logs.
        /// </summary>
        const int NotReported = -1;

        /// <summary>
        /// Written only by TurnOn and TurnOff, and true only once a layer was built and activated.
        /// </summary>
        internal static bool Draws { get; private set; }

        /// <summary> The live glass's fitted rect: the same transform the surface attachments measure against. </summary>
        internal static RectTransform Plane { get { return _plane; } }

        /// <summary> The layer's under canvas; null while the layer stands down. </summary>
        internal static RectTransform Under { get { return _under; } }

        /// <summary> The live glass's canvas group. </summary>
        internal static CanvasGroup Group { get { return _group; } }

        /// <summary>
        /// Built from Fit when the layer is built and cleared when it drops, so it is null while no
        /// layer stands.
        /// </summary>
        internal static VisorInk Ink { get { return _ink; } }

        /// <summary> A frame point's world position with the glass at its rest shift; false while no layer stands. </summary>
        internal static bool RestPoint(float frameX, float frameY, out Vector3 world)
        {
            // The eye, pose and plane are set with the layer in BuildLayer and cleared with it in
            // DropLayer, so this one check covers them all.
            if (_layer == null)
            {
                world = default(Vector3);
                return false;
            }

            float planeX, planeY;
            // The frame point goes onto the plane, through the plane's own offset and scale,
            // through the pose scale and the rest shift, and finally out of the eye. The pose's
            // live turn and live shift are left out, so the result is the point as it would sit at
            // rest.
            VisorGlassPoseModel.FramePoint(frameX, frameY, out planeX, out planeY);
            Vector3 onPose = _plane.localPosition + Vector3.Scale(_plane.localScale, new Vector3(planeX, planeY, 0f));
            world = _eye.TransformPoint(_restShift + Vector3.Scale(_pose.localScale, onPose));
            return true;
        }

        /// <summary>
        ///  Puts a HUD root on the glass: the owner joins the fit, and the root slides to the fit's x for it.
        /// </summary>
        internal static void Pin(object owner, RectTransform root, VisorFrameGroup group, bool stays = false)
        {
            // The owner joins first, so the x read next is the one the fit holds for it.
            Fit.Join(owner, root, group, stays);
            Slide(root, Fit.RootX(owner));
        }

        internal static void Unpin(object owner)
        {
            // The root keeps whatever x it was last slid to.
            Fit.Leave(owner);
        }

        /// <summary>
        /// Raised at the end of BuildLayer, once every rect, canvas and the ink exist.
        /// </summary>
        internal static event Action LayerBuilt;
        /// <summary>
        /// Raised before the layer object is destroyed, while every field still points at its part.
        /// </summary>
        internal static event Action LayerDestroying;

        internal static void Install()
        {
            // A repeated Install does nothing. Teardown clears the flag, so a later Install
            // registers again.
            if (_installed)
            {
                return;
            }

            _installed = true;
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 300, Label, Teardown);
        }

        /// <summary> Subscribes the per-frame tick while the saved theme is Immersive; otherwise stands down. </summary>
        internal static void Sync()
        {
            // Reads the saved setting. Whether the Immersive package is the active one is checked
            // on each tick instead.
            if (ImmersiveFrameSettings.SettingIsImmersive)
            {
                if (!_subscribed)
                {
                    // The flag stops a second subscription, which would run the tick twice per
                    // frame.
                    Canvas.willRenderCanvases += Handler;
                    _subscribed = true;
                }
            }
            else
            {
                // Also runs while nothing is subscribed: the report is reset, the glass is turned
                // off and the layer is dropped.
                StandDown();
            }
        }

        static void Teardown()
        {
            StandDown();
            _host = null;
            _installed = false;
        }

        static void StandDown()
        {
            // The next ReportOff after standing down then logs whatever the inputs are.
            _offInputs = -1;
            if (_subscribed)
            {
                Canvas.willRenderCanvases -= Handler;
                _subscribed = false;
            }

            // Turning off first means Draws is false and the renderers have been refreshed before
            // the LayerDestroying readers run.
            TurnOff();
            DropLayer();
        }

        static void OnWillRenderCanvases()
        {
            // RebuildSwapped forces a canvas update, which can fire this callback again inside the
            // tick; the flag makes that inner call return.
            if (_rebuilding)
            {
                return;
            }

            try
            {
                Tick();
            }
            catch (Exception fault)
            {
                // After a fault the handler is unsubscribed, so the tick stays off until Sync runs
                // again with the setting still Immersive.
                Fail(fault);
            }
        }

        /// <summary> The whole failure answer: log and stand down. </summary>
        static void Fail(Exception fault)
        {
            UiPlugin.Log?.LogError("[SYVADEX] " + Label + " stood down until HUD Theme changes; Vanilla draws its surfaces: " + fault);
            try
            {
                StandDown();
            }
            catch (Exception standDownFault)
            {
                UiPlugin.Log?.LogError("[SYVADEX] " + Label + " stand-down failed: " + standDownFault);
            }
        }

        static void Tick()
        {
            // Set by TurnOn or TurnOff during this tick, and acted on at its end.
            _swapped = false;
            GameplayHudHost host = GameplayHudHost.Instance;
            // The second test catches a layer that Unity destroyed while the C# reference still
            // stands. Either case drops the layer, and TurnOn rebuilds it under the current host.
            if (!ReferenceEquals(host, _host) || (!ReferenceEquals(_layer, null) && _layer == null))
            {
                TurnOff();
                DropLayer();
                _host = host;
            }

            GameNetcodeStuff.PlayerControllerB player = VisorPostFxHost.LocalPlayer;
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            bool themeActive = HudThemePackages.Active is ImmersiveThemePackage;
            bool helmet = HelmetSettings.Immersion;
            bool stages = VisorPostFxHost.StagesAvailable;
            bool pass = VisorPostFxHost.PassEnabled;
            bool hasPlayer = player != null;
            bool alive = hasPlayer && !player.isPlayerDead;
            bool controlled = hasPlayer && player.isPlayerControlled;
            bool flipCamera = settings != null && settings.flipCamera; // the picture is mirrored: the glass skips while it stands

            // With no host the glass never draws, whatever the other inputs say.
            bool drawn = host != null && ImmersiveFrameGate.Draws(themeActive, helmet, stages, pass,
                hasPlayer, alive, controlled, !flipCamera);
            // Only a change of answer acts. A TurnOn whose layer could not be built leaves Draws
            // false, so the next tick tries again.
            if (drawn != Draws)
            {
                if (drawn)
                {
                    TurnOn(host);
                }
                else
                {
                    TurnOff();
                }
            }

            // Reads Draws after any transition, so a TurnOn that failed this tick falls through to
            // the report.
            if (Draws)
            {
                Place(host, player);
            }
            else
            {
                ReportOff(host, themeActive, helmet, stages, pass, hasPlayer, alive, controlled, flipCamera);
            }

            if (_swapped)
            {
                RebuildSwapped();
            }
        }

        /// <summary> Why the glass is down this frame, once per changed combination of the inputs. </summary>
        static void ReportOff(GameplayHudHost host, bool themeActive, bool helmet, bool stages, bool pass,
            bool hasPlayer, bool alive, bool controlled, bool flipCamera)
        {
            bool hasHost = host != null;
            bool hasCanvas = hasHost && host.SourceCanvas != null;
            // Each input takes one bit. For example, theme, helmet, stages and pass all true, no
            // player, and a host with a canvas gives 1+2+4+8+256+512 = 783.
            int offInputs = (themeActive ? 1 : 0) | (helmet ? 2 : 0) | (stages ? 4 : 0) | (pass ? 8 : 0)
                | (hasPlayer ? 16 : 0) | (alive ? 32 : 0) | (controlled ? 64 : 0) | (flipCamera ? 128 : 0)
                | (hasHost ? 256 : 0) | (hasCanvas ? 512 : 0);
            if (offInputs == _offInputs)
            {
                return;
            }

            _offInputs = offInputs;
            // Only true when the gate passes with a host present, meaning Draws stayed false
            // because the host had no source canvas to build the layer on.
            bool layerFailed = hasHost && ImmersiveFrameGate.Draws(themeActive, helmet, stages, pass,
                hasPlayer, alive, controlled, !flipCamera);
            VisorPostFxHost.Info("immersive frame not drawing (HUD Theme Immersive): active=" + (themeActive ? "Immersive" : "Vanilla")
                + string.Format(" helmet={0} stages={1} pass={2} player={3} alive={4} controlled={5} ", helmet, stages, pass, hasPlayer, alive, controlled)
                + string.Format("flipCamera={0} host={1} canvas={2} layerFailed={3}", flipCamera, hasHost, hasCanvas, layerFailed));
        }

        /// <summary> Forces the canvases to rebuild after a renderer swap, without re-entering the tick. </summary>
        static void RebuildSwapped()
        {
            _swapped = false;
            _rebuilding = true;
            try
            {
                Canvas.ForceUpdateCanvases();
            }
            finally
            {
                // The finally clears the flag even if the forced update throws, so later ticks are
                // not skipped for good.
                _rebuilding = false;
            }
        }

        static void TurnOn(GameplayHudHost host)
        {
            // A layer is built only when none is held. A destroyed one was already dropped at the
            // top of Tick.
            if (ReferenceEquals(_layer, null) && !BuildLayer(host))
            {
                return;
            }

            _layer.gameObject.SetActive(true);
            // Draws is true before the renderers refresh, so they read the new state.
            Draws = true;
            // A later drop to off then reports its inputs even if they match the last report.
            _offInputs = NotReported;
            HudThemePackages.RefreshRenderers();
            _swapped = true;
            VisorPostFxHost.Info("immersive frame on");
        }

        static void TurnOff()
        {
            // A no-op while not drawing, so StandDown and a host change can call it freely.
            if (!Draws)
            {
                return;
            }

            Draws = false;
            HudThemePackages.RefreshRenderers();
            _swapped = true;
            // Unity's null check skips a layer object that is already destroyed.
            if (_layer != null)
            {
                _layer.gameObject.SetActive(false);
            }

            VisorPostFxHost.Info("immersive frame off");
        }

        /// <summary>
        ///  The visor pose's one writer: fresh rig measurements, then the glass placed in front of the player's camera, timed under the frame cost.
        /// </summary>
        static void Place(GameplayHudHost host, GameNetcodeStuff.PlayerControllerB player)
        {
            // The rig is measured before Motion reads its poses, and outside the timed cost.
            HelmetRig.Frame();

            long incurred = VisorFrameCost.Begin();
            PlaceGlass(host, player);
            VisorFrameCost.End(VisorFrameCost.Place, incurred);
        }

        static void PlaceGlass(GameplayHudHost host, GameNetcodeStuff.PlayerControllerB player)
        {
            Canvas source = host.SourceCanvas;
            Camera sourceCamera = source != null ? source.worldCamera : null;
            HUDManager hud = HUDManager.Instance;
            RectTransform lens = hud != null && hud.playerScreenTexture != null
                ? hud.playerScreenTexture.rectTransform : null;
            // The player is non-null here: Draws can only be true after this tick's gate passed,
            // and that needs a player.
            Camera camera = player.gameplayCamera;
            if (sourceCamera == null || lens == null || camera == null)
            {
                ShowGlass(false);
                return;
            }

            lens.GetWorldCorners(Corners); // bottom-left, top-left, top-right, bottom-right
            // Corners 0 and 2 are opposite, so their difference in layer space gives the lens
            // width and height.
            Vector3 cornerLayer = _layer.InverseTransformPoint(Corners[0]);
            Vector3 oppositeLayer = _layer.InverseTransformPoint(Corners[2]);
            Vector3 eyeSource = _layer.InverseTransformPoint(sourceCamera.transform.position);

            float width = oppositeLayer.x - cornerLayer.x;
            float height = oppositeLayer.y - cornerLayer.y;
            float aspect = camera.aspect;
            float fov = camera.fieldOfView;
            // The source camera has to sit at negative z in layer space for this distance to come
            // out positive.
            float planarDistance = -eyeSource.z;
            float eyeX, eyeY, eyeZ;
            VisorGlassPoseModel.EyeScale(width, height, aspect, fov, planarDistance, GlassDepth,
                out eyeX, out eyeY, out eyeZ);

            Quaternion turn;
            Vector3 shift, scale, restShift;
            Motion(out turn, out shift, out scale, out restShift);

            float lensX = (cornerLayer.x + oppositeLayer.x) * 0.5f;
            float lensY = (cornerLayer.y + oppositeLayer.y) * 0.5f;
            // Comparisons written as !(x > 0) also reject NaN. A failure hides the glass and
            // leaves the previous transforms untouched.
            if (!(width > 0f) || !(height > 0f) || !(planarDistance > 0f) || !(aspect > 0f) || !(fov > 0f) || !(fov < 180f)
                || !Finite(eyeX) || !Finite(eyeY) || !Finite(eyeZ)
                || !Finite(lensX) || !Finite(lensY) || !Finite(eyeSource.z)
                || !Finite(turn.x) || !Finite(turn.y) || !Finite(turn.z) || !Finite(turn.w)
                || !Finite(shift.x) || !Finite(shift.y) || !Finite(shift.z)
                || !Finite(restShift.x) || !Finite(restShift.y) || !Finite(restShift.z)
                || !Finite(scale.x) || !Finite(scale.y) || !Finite(scale.z) || !(scale.x > 0f) || !(scale.y > 0f) || !(scale.z > 0f))
            {
                ShowGlass(false);
                return;
            }

            // The eye sits at the lens centre, at the source camera's depth in layer space.
            _eye.localPosition = new Vector3(lensX, lensY, eyeSource.z);
            _eye.localScale = new Vector3(eyeX, eyeY, eyeZ);
            _pose.localRotation = turn;
            _pose.localPosition = shift;
            _pose.localScale = scale;
            _restShift = restShift;
            // The lens centre goes in as an offset from the eye's x and y.
            FitGlass(width, height, lensX - eyeSource.x, lensY - eyeSource.y, aspect, fov, planarDistance, restShift, scale, eyeSource);
            ShowGlass(true);
        }

        static void FitGlass(float width, float height, float centreX, float centreY,
            float aspect, float fov, float eyeDistance, Vector3 restShift, Vector3 helmetScale, Vector3 eye)
        {
            Rect screen = _layer.rect;
            float leftFrame, rightFrame, bottomFrame, topFrame;
            // The layer rect's edges are taken relative to the eye, and the span comes back as
            // frame coordinates.
            VisorGlassPoseModel.VisibleSpan(width, height, centreX, centreY, aspect, fov, eyeDistance, GlassDepth,
                VisorGlassMotion.Glass(restShift), VisorGlassMotion.Glass(helmetScale),
                screen.xMin - eye.x, screen.xMax - eye.x, screen.yMin - eye.y, screen.yMax - eye.y,
                out leftFrame, out rightFrame, out bottomFrame, out topFrame);
            float frameFactor;
            VisorFrameFit.Solve(leftFrame, rightFrame, bottomFrame, topFrame, out frameFactor, Solved);
            // The plane and the roots are rewritten only when the solve gives a positive factor
            // and Fit takes it.
            if (frameFactor > 0f && Fit.Take(frameFactor, Solved))
            {
                // The stored scale is the unfitted one, so each factor replaces the last instead
                // of compounding it.
                _plane.localScale = _planeScale * frameFactor;
                for (int i = 0; i < Fit.Count; i++)
                {
                    // Each pinned root is slid to the x the fit holds for it; a root that is not a
                    // RectTransform arrives as null and is skipped.
                    Slide(Fit.Root(i) as RectTransform, Fit.RootX(i));
                }

                VisorHudLight.Repull();
            }
        }

        /// <summary> Writes a root's x only on a changed value, so an unchanged tick does not re-dirty the UI. </summary>
        static void Slide(RectTransform root, float x)
        {
            if (root == null)
            {
                return;
            }

            Vector2 position = root.anchoredPosition;
            // An exact compare is used because a write happens only on an actual change.
            if (position.x != x)
            {
                root.anchoredPosition = new Vector2(x, position.y);
            }
        }

        /// <summary> The glass pose's helmet part: the fresh relative rotation and apparent shifts plus the rest scale; before any measurement no turn and no shifts stand under its scale. </summary>
        static void Motion(out Quaternion turn, out Vector3 shift, out Vector3 scale, out Vector3 restShift)
        {
            // The scale is always the rig's, measured or not.
            scale = HelmetRig.HelmetScale;
            if (!HelmetRig.Measured)
            {
                turn = Quaternion.identity;
                shift = Vector3.zero;
                restShift = Vector3.zero;
                return;
            }

            Pose camera = HelmetRig.CameraPose;
            Pose rest = HelmetRig.RestPose;
            Pose helmet = HelmetRig.LivePose;
            Vector3 apparent;
            if (!VisorGlassMotion.Compute(camera.position, camera.rotation, rest.position, rest.rotation,
                helmet.position, helmet.rotation, scale, out turn, out shift, out restShift, out apparent))
            {
                // A false return only leads to this note. The outputs are still used, and
                // PlaceGlass checks them for finiteness.
                HelmetRig.NoteRestElsewhere(apparent, scale);
            }
        }

        static bool BuildLayer(GameplayHudHost host)
        {
            Canvas source = host.SourceCanvas;
            if (source == null)
            {
                // Without a source canvas no layer is built, and TurnOn returns leaving Draws
                // false.
                return false;
            }
            // Every new object takes the source canvas's layer, so it falls under the same
            // layer-based culling.
            int layer = source.gameObject.layer;

            _layer = NewRect(LayerName, host.transform, layer);
            _layer.anchorMin = Vector2.zero;
            _layer.anchorMax = Vector2.one;
            _layer.offsetMin = Vector2.zero;
            _layer.offsetMax = Vector2.zero;
            RectTransform prefabLayer = host.PrefabLayer;
            if (prefabLayer != null)
            {
                // Sibling order puts the layer directly after the host's prefab layer.
                _layer.SetSiblingIndex(prefabLayer.GetSiblingIndex() + 1);
            }

            _eye = NewRect("Eye", _layer, layer);
            float scaleX, scaleY;
            VisorGlassPoseModel.PlaneScale(GlassDepth, out scaleX, out scaleY);
            Vector3 planeScale = new Vector3(scaleX, scaleY, 1f);

            Vector3 depth = new Vector3(0f, 0f, GlassDepth);
            // The under canvas is a child of the eye, not of the pose, so the helmet's turn, shift
            // and scale never reach it.
            _under = NewRect("Under", _eye, layer);
            _underCanvas = _under.gameObject.AddComponent<Canvas>();
            _under.localPosition = depth;
            _under.localScale = planeScale;

            _pose = NewRect("Pose", _eye, layer);
            _canvas = _pose.gameObject.AddComponent<Canvas>();
            _group = _pose.gameObject.AddComponent<CanvasGroup>();
            // The glass neither takes input nor blocks raycasts.
            _group.interactable = false;
            _group.blocksRaycasts = false;

            _plane = NewRect("Plane", _pose, layer);
            _plane.localPosition = depth;
            _planeScale = planeScale;
            // The plane starts at the current fit factor, so a rebuilt layer matches the last
            // solved fit.
            _plane.localScale = planeScale * Fit.Factor;
            // The ink is created before LayerBuilt fires, so its readers already find it.
            _ink = new VisorInk(Fit);
            Raise(LayerBuilt, "LayerBuilt");
            return true;
        }

        static void DropLayer()
        {
            // A destroyed layer still counts here, so its readers hear LayerDestroying and the
            // fields are cleared.
            if (ReferenceEquals(_layer, null))
            {
                return;
            }

            Raise(LayerDestroying, "LayerDestroying");
            if (_layer != null)
            {
                UnityEngine.Object.Destroy(_layer.gameObject);
            }

            _layer = null;
            _eye = null;
            _under = null;
            _underCanvas = null;
            _pose = null;
            _plane = null;
            _canvas = null;
            _group = null;
            _ink = null;
        }

        static RectTransform NewRect(string name, Transform parent, int layer)
        {
            // The layer is set before parenting, so the object never sits on the default layer
            // under the host.
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = layer }.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        static void ShowGlass(bool shown)
        {
            // Each canvas is written only when its state actually changes.
            if (_canvas.enabled != shown)
            {
                _canvas.enabled = shown;
            }
            if (_underCanvas.enabled != shown)
            {
                _underCanvas.enabled = shown;
            }
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary> Fans a frame event out to its subscribers, per handler: one reader failing must not skip the others, and its exception lands here, labelled. </summary>
        static void Raise(Action handlers, string name)
        {
            if (handlers == null)
            {
                return;
            }

            // Each handler is invoked on its own, so one that throws is logged and the rest still
            // run.
            foreach (Delegate one in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)one)();
                }
                catch (Exception fault)
                {
                    UiPlugin.Log?.LogWarning("[SYVADEX] ImmersiveFrame " + name + " reader failed: " + fault.Message);
                }
            }
        }

        // Cached so that subscribing and unsubscribing use the same delegate.
        static readonly Canvas.WillRenderCanvases Handler = OnWillRenderCanvases;
        /// <summary>
        /// A reused buffer for GetWorldCorners, so each tick allocates nothing.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Six slots filled by the fit solve and handed to Fit.Take.
        /// </summary>
        static readonly float[] Solved = new float[6];

        static bool _installed;
        static bool _subscribed;
        static bool _swapped;
        static bool _rebuilding;
        static int _offInputs = -1;

        static GameplayHudHost _host;
        static RectTransform _layer, _eye;
        static RectTransform _under;
        static Canvas _underCanvas;
        static RectTransform _pose, _plane;
        static Vector3 _planeScale;                         // the plane's unfitted scale
        static Vector3 _restShift;
        static Canvas _canvas;
        static CanvasGroup _group;

        /// <summary>
        /// Fit is never replaced, so the pins and the factor outlive any DropLayer.
        /// </summary>
        internal static VisorFramePulls Fit { get; } = new VisorFramePulls();
        static VisorInk _ink;
    }
}
