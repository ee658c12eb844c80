using System;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Hud;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    /// <summary>
    /// Moves the visor with the player: the glass turns out of line with how fast the
    /// player is going and how they look, settles, and every kick, step and landing
    /// shakes the head and sets it bobbing. What it works out feeds the visor shader.
    /// Uninstalls with the host.
    /// </summary>
    internal static class HelmetRig
    {
        private const string Label = "HelmetRig";

        /// <summary>The head's angle, in degrees, that a full-strength kick reaches.</summary>
        private const float KickDegrees = 0.9f;

        private const float KickSideShare = 0.5f;

        /// <summary>The flanks reported on the debug dump: brow L/R, chin L/R.</summary>
        private const int Flanks = 4;

        /// <summary>
        /// When the excursion logs, as a share of the helmet's apparent height. It settles
        /// back below a lower threshold so a judder straddling the line is not a new excursion.
        /// </summary>
        private const float ThrowOpenHeights = 0.001f;

        /// <summary>
        /// Settling sits below opening: Throw opens above 0.001 heights, 1.44 px at 1440, and
        /// closes after holding at or under half that.
        /// </summary>
        private const float ThrowSettledHeights = 0.0005f;

        /// <summary>
        /// The step bob's own pair: it opens above 0.0005 heights and settles at or under 0.0001.
        /// </summary>
        private const float StepOpenHeights = 0.0005f;

        private const float StepSettledHeights = 0.0001f;

        /// <summary>How long the corner sits quiet in that band before the report goes out.</summary>
        private const float SettleHoldSeconds = 0.1f;

        /// <summary>How long after a strike the corner still reads as the strike's.</summary>
        private const float CauseSeconds = 0.3f;

        /// <summary>The output height the corner excursion is logged against, in pixels.</summary>
        private const float ProofHeight = 1440f;

        /// <summary>Scale changes under this fraction are not logged.</summary>
        private const float ScaleLogStep = 0.001f;

        /// <summary>How long the per-frame debug dump runs after the flick (about 1.5 s at 60 fps).</summary>
        private const int DebugFrames = 90;

        private const string Flick = "flick";
        private const string Landing = "landing";
        private const string Hit = "hit";
        private const string Step = "step";
        private const string SwayOff = "helmet sway 0";
        private const string DepthOff = "glass depth 0";

        /// <summary>
        /// Vanilla's object scale of the local visor: the denominator of every scale
        /// ratio in AxisRatio.
        /// </summary>
        private static readonly Vector3 VanillaVisorScale = new Vector3(0.362800002f, 0.491818011f, 0.491809011f);

        /// <summary>
        /// The shader global the rig is published to, as (x, y, sin roll, cos roll - 1).
        /// </summary>
        private static readonly int RigId = Shader.PropertyToID("_Y4HelmetRig");

        /// <summary>The brow and chin edge points plus their centres, as helmet-view directions.</summary>
        private static readonly Vector3[] PieceDirections = Pieces();

        /// <summary>
        /// The pieces this frame, in screen heights: where each projects unmoved, and how far the
        /// glass carries it.
        /// </summary>
        private static readonly Vector2[] PieceAt = new Vector2[PieceDirections.Length];
        private static readonly Vector2[] PieceMoved = new Vector2[PieceDirections.Length];
        private static readonly float[] FlankRise = new float[Flanks];
        private static readonly string[] FlankNames = { "browL", "browR", "chinL", "chinR" };
        private static readonly float KickYawPerPitch = KickSideShare * HelmetMotionModel.YawReachDegrees / HelmetMotionModel.PitchReachDegrees;
        private static readonly float KickRollPerPitch = KickSideShare * HelmetMotionModel.RollReachDegrees / HelmetMotionModel.PitchReachDegrees;
        private static readonly Excursion Throw = new Excursion(ThrowOpenHeights, ThrowSettledHeights);
        private static readonly Excursion Stride = new Excursion(StepOpenHeights, StepSettledHeights);

        /// <summary>Cached to avoid allocating one on every frame.</summary>
        private static readonly Canvas.WillRenderCanvases FrameHandler = Frame;

        private static bool _installed;
        private static bool _faulted;
        private static bool _on;
        /// <summary>
        /// Starts resting, so kicks and landings do nothing before the first swing.
        /// </summary>
        private static bool _resting = true;
        private static bool _still;
        private static bool _roundCalm;
        private static bool _stoodDown;

        private static VisorSnap _snap;
        private static HelmetMotionState _motion;

        /// <summary>What is applied this frame, degrees: yaw right, pitch up, roll right.</summary>
        private static float _yawDegrees;
        private static float _pitchDegrees;
        private static float _rollDegrees;

        private static Vector2 _rigOffset;
        private static float _rigRoll;
        private static Vector4 _published;
        private static Transform _visor;
        private static bool _held;
        private static Vector3 _vanillaPosition;
        private static Quaternion _vanillaRotation;
        private static Vector3 _writtenPosition;
        private static Quaternion _writtenRotation;

        private static Camera _camera;
        private static Vector3 _loggedScale;
        private static bool _restNoted;
        private static ConfigEntry<bool> _debugEntry;
        private static bool _debugHooked;
        private static int _debugLeft;
        private static int _debugFrame;
        /// <summary>
        /// _lateFrame is set by the LateUpdate prefix and _frame by Frame; -1 matches no frame.
        /// </summary>
        private static int _lateFrame = -1;
        private static int _frame = -1;
        private static ConfigEntry<string> _poseEntry;
        private static string _poseText;
        private static bool _posed;
        private static Vector3 _pose;
        // Why the helmet is turned this far: set by a strike or a landing, and read as
        // such only for CauseSeconds after _causeTime.
        private static string _cause = Flick;

        /// <summary>
        /// Negative infinity, so no cause claims an excursion before the first strike or landing.
        /// </summary>
        private static float _causeTime = float.NegativeInfinity;

        private static int _debugLoggedFrame = -1;

        /// <summary>Where the glass's centre sits now, in helmet heights from vanilla's rest.</summary>
        internal static Vector2 OffsetHeights { get; private set; }

        /// <summary>How far the glass is rolled about the eye, radians.</summary>
        internal static float RollRadians { get; private set; }

        /// <summary>Whether this frame's geometry was measured, so the shader's light can move with it.</summary>
        internal static bool Measured { get; private set; }

        /// <summary>The visor's target point as last measured.</summary>
        internal static Pose RestPose { get; private set; } = Pose.identity;

        /// <summary>The glass where it now stands.</summary>
        internal static Pose LivePose { get; private set; } = Pose.identity;

        /// <summary>The glass's scale now, along the camera's axes, against vanilla's scale.</summary>
        internal static Vector3 HelmetScale { get; private set; } = Vector3.one;

        /// <summary>The camera the measurement was taken against.</summary>
        internal static Pose CameraPose { get; private set; } = Pose.identity;

        /// <summary>
        /// One kind of swing and its log line: the big and small excursions, each with its
        /// own open/settled thresholds, told what caused the peak about to be reported.
        /// </summary>
        private sealed class Excursion
        {
            private readonly float _open;
            private readonly float _settled;

            private bool _tracking;
            private string _cause;
            private float _start;
            private float _calmSince;
            private Vector2 _peak;
            private float _peakRoll;
            private float _peakCorner;

            internal Excursion(float open, float settled)
            {
                _open = open;
                _settled = settled;
            }

            internal void Drop()
            {
                _tracking = false;
            }

            internal void Track(float now, Vector2 offset, float roll, float corner, string cause)
            {
                // The excursion's size is the largest of the offset, the roll as the chin's
                // travel, and the corner, all in helmet heights. Opening needs more than _open,
                // and NaN never opens.
                float height = Mathf.Max(Mathf.Max(offset.magnitude, Mathf.Abs(roll) * HelmetMotionModel.ChinReach), corner);
                if (!_tracking)
                {
                    if (!(height > _open))
                    {
                        return;
                    }
                    _tracking = true;
                    _cause = cause;
                    _start = now;
                    _calmSince = -1f;
                    _peak = offset;
                    _peakRoll = roll;
                    _peakCorner = corner;
                    return;
                }
                // Peaks are kept separately, so the reported offset, roll and corner may come from
                // different frames.
                if (offset.magnitude > _peak.magnitude)
                {
                    _peak = offset;
                }
                if (Mathf.Abs(roll) > Mathf.Abs(_peakRoll))
                {
                    _peakRoll = roll;
                }
                _peakCorner = Mathf.Max(_peakCorner, corner);
                // Any frame back above _settled restarts the quiet hold.
                if (height > _settled)
                {
                    _calmSince = -1f;
                    return;
                }
                if (_calmSince < 0f)
                {
                    _calmSince = now;
                    return;
                }
                if (now - _calmSince < SettleHoldSeconds)
                {
                    return;
                }
                // The reported time runs from opening to when the quiet began, without the hold.
                // Opened at 1.00 s and quiet from 1.40 s, it reports at 1.50 s as 0.40 s. A corner
                // of 0.001 heights logs as 1.44px@1440.
                _tracking = false;
                VisorPostFxHost.Info(string.Format(
                    CultureInfo.InvariantCulture,
                    "helmet rig {0} peak offset=({1:0.0000},{2:0.0000}) roll={3:0.00}deg corner={4:0.00}px@{5:0} settled in {6:0.00} s",
                    _cause,
                    _peak.x,
                    _peak.y,
                    _peakRoll * Mathf.Rad2Deg,
                    _peakCorner * ProofHeight,
                    ProofHeight,
                    _calmSince - _start));
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static class VisorPatch
        {
            [HarmonyPrefix]
            private static void Prefix(PlayerControllerB __instance)
            {
                if (!IsLocal(__instance))
                {
                    return;
                }
                // Marks that the local player's LateUpdate ran this frame, which Frame needs
                // before it does anything. The glass written last frame is handed back first, so
                // vanilla's LateUpdate starts from its own pose and not the rig's.
                _lateFrame = Time.frameCount;
                if (_held)
                {
                    PutBack();
                }
            }

            /// <summary>
            /// Runs first among postfixes to record where vanilla's LateUpdate left the visor and
            /// its target this frame. WriteVisor checks its write against this snapshot through
            /// HelmetVisorGlue.Writes.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void Postfix(PlayerControllerB __instance)
            {
                if (!_installed || _stoodDown || !IsLocal(__instance))
                {
                    return;
                }
                Transform visor = __instance.localVisor;
                Transform point = __instance.localVisorTargetPoint;
                if (visor == null || point == null)
                {
                    return;
                }
                HelmetVisorGlue.Note(ref _snap, Time.frameCount, visor.position, point.position);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
        private static class LandingPatch
        {
            [HarmonyPrefix]
            private static void Prefix(PlayerControllerB __instance)
            {
                if (!_on || _resting || !IsLocal(__instance))
                {
                    return;
                }
                // Only acts while the rig is on and swinging. The cause is noted only when the
                // model reports that the landing took.
                if (HelmetMotionModel.Land(ref _motion, -__instance.fallValueUncapped))
                {
                    Cause(Landing);
                }
            }
        }

        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;
            // Registered before the hooks are added; Uninstall does nothing unless installed.
            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 450, Label, Uninstall);
            // Once per rendered frame; Frame only runs after the local player's LateUpdate
            // has been seen this frame.
            Canvas.willRenderCanvases += FrameHandler;
            if (harmony is null)
            {
                return;
            }
            // A patch that fails is logged with what is lost, and the rest still installs.
            Patch(harmony, typeof(VisorPatch), "the helmet does not sway");
            Patch(harmony, typeof(LandingPatch), "landings do not dip the helmet");
        }

        /// <summary>
        /// The developer trigger and hold, bound only on a pilot run.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            // Binds once, and only on a pilot run; otherwise both entries stay null and the debug
            // trigger and pose never apply.
            if (_debugEntry is not null || config is null || !PilotConfigReload.IsPilotRun())
            {
                return;
            }
            _debugEntry = config.Bind(
                "Visor FX",
                "Visor Debug Rig",
                false,
                "Developer trigger, not a player setting. Set to true to log the helmet's place as the brow and chin show it, the rig's turn and the visor's turn for the next 90 frames; it reads back false once taken.");
            _poseEntry = config.Bind(
                "Visor FX",
                "Visor Debug Rig Pose",
                string.Empty,
                "Developer hold, not a player setting. \"yaw,pitch,roll\" in degrees holds the helmet turned exactly that far about the eye (no springs, no pushes, Helmet Sway and Glass Depth not applied); empty runs the helmet as normal.");
        }

        /// <summary>
        /// A push of the head, in screen space: x is right, y is up, both signed;
        /// strength is 0-1. The screen direction is mapped onto the head's yaw, pitch
        /// and roll.
        /// </summary>
        internal static void Kick(Vector2 screenDirection, float strength)
        {
            float magnitude = screenDirection.magnitude;
            float share = Mathf.Clamp01(strength);
            // Kicks, like landings, only add to a helmet already swinging. The negated comparisons
            // also turn away NaN.
            if (!_on || _resting || !(magnitude > 0f) || !(share > 0f))
            {
                return;
            }
            // Only the direction shapes the push: dividing by the magnitude makes the two
            // components a unit vector scaled by away. PeakPerVelocity turns the wanted peak,
            // KickDegrees times strength, into what the model takes. For direction (3,4) at
            // strength 0.5, away = 0.45 / (5 * PeakPerVelocity), so pitch gets 0.36 /
            // PeakPerVelocity and the sideways part 0.27 / PeakPerVelocity.
            float away = KickDegrees * share / (HelmetMotionModel.PeakPerVelocity * magnitude);
            float across = screenDirection.x * away;
            // The sideways part feeds yaw and an opposite roll, each scaled by its side share of
            // reach against pitch's.
            HelmetMotionModel.Kick(ref _motion, across * KickYawPerPitch, screenDirection.y * away, -across * KickRollPerPitch);
            Cause(Hit);
        }

        /// <summary>
        /// Where the glass's centre sits now, in the helmet's space: fractions of its
        /// height, first along the local X, then along its local Y.
        /// </summary>
        internal static bool TryHelmetSpace(PlayerControllerB local, Camera camera, out float offsetU, out float offsetV, out float scale)
        {
            bool valid = local != null && local.localVisor != null && local.localVisorTargetPoint != null
                && camera != null;
            if (valid && _stoodDown)
            {
                // Stood down: the frame hook does not measure, so measure here.
                Measure(local, camera);
                Publish();
            }
            // A viewport width is aspect heights, so x goes back from heights to a width fraction:
            // 0.016 heights at aspect 1.778 gives 0.009. An unusable aspect counts as 1.
            float aspect = valid && camera.aspect > 0f ? camera.aspect : 1f;
            offsetU = valid ? OffsetHeights.x / aspect : 0f;
            offsetV = valid ? OffsetHeights.y : 0f;
            scale = valid ? VisorHelmetSpaceModel.Scale(camera.fieldOfView) : 1f;
            return valid;
        }

        /// <summary>The round restart: a swinging helmet is calmed, a resting one is put at rest.</summary>
        internal static void ResetRound()
        {
            // A swinging helmet is not snapped to rest. _roundCalm makes the following frames
            // swing calm until the model settles and Settle clears it.
            if (_on && !_resting)
            {
                _roundCalm = true;
                return;
            }
            Rest();
        }

        internal static void ResetForSession()
        {
            // Rest runs before PutBack. Clearing _faulted lets Frame run again, and TurnOff logs
            // only if the rig was on.
            Rest();
            PutBack();
            _visor = null;
            _camera = null;
            _faulted = false;
            _loggedScale = Vector3.zero;
            _restNoted = false;
            DebugStop();
            TurnOff("disconnect");
        }

        private static void Uninstall()
        {
            if (!_installed)
            {
                return;
            }
            // Unhooked first, so no frame runs while the state is torn down. The postfix checks
            // _installed, and the prefix finds nothing held.
            Canvas.willRenderCanvases -= FrameHandler;
            ResetForSession();
            _installed = false;
        }

        private static void Patch(Harmony harmony, Type patch, string without)
        {
            try
            {
                harmony.PatchAll(patch);
            }
            catch (Exception error)
            {
                UiPlugin.Log?.LogWarning("[SYVADEX] HelmetRig patch " + patch.Name + " was not applied " +
                                                $"({error.GetType().Name}: {error.Message}); {without}.");
            }
        }

        private static bool IsLocal(PlayerControllerB player)
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            return network != null && ReferenceEquals(network.localPlayerController, player);
        }

        /// <summary>Once per rendered frame; everything past the camera's final placement.</summary>
        internal static void Frame()
        {
            int flip = Time.frameCount;
            // Runs at most once a frame, and only in a frame where the LateUpdate prefix set
            // _lateFrame. _faulted keeps it off until ResetForSession clears it.
            if (!_installed || _faulted || _frame == flip || _lateFrame != flip)
            {
                return;
            }
            _frame = flip;
            long costStart = VisorFrameCost.Begin();
            try
            {
                GameNetworkManager network = GameNetworkManager.Instance;
                PlayerControllerB local = network != null ? network.localPlayerController : null;
                if (local == null)
                {
                    return;
                }
                if (HelmetSettings.Immersion)
                {
                    // Restart if re-enabled
                    _stoodDown = false;
                    Advance(local);
                }
                else if (!_stoodDown)
                {
                    // Immersion disabled: stop the debug dump and put the helmet at rest
                    _stoodDown = true;
                    DebugStop();
                    TurnOff("helmet immersion off");
                    Rest();
                }
            }
            catch (Exception error)
            {
                _faulted = true;
                _stoodDown = true;
                UiPlugin.Log?.LogError($"[SYVADEX] {Label} stood down until the next lobby; the helmet keeps vanilla's pose: {error}");
                // Standing down runs in its own try, so a second failure is logged and does not
                // leave the render callback.
                try
                {
                    PutBack();
                    DebugStop();
                    TurnOff("fault");
                    Rest();
                }
                catch (Exception restError)
                {
                    UiPlugin.Log?.LogError($"[SYVADEX] {Label} stand-down failed: {restError}");
                }
            }
            finally
            {
                // In finally, so the cost is closed on early returns and faults alike.
                VisorFrameCost.End(0, costStart);
            }
        }

        /// <summary>
        /// One frame of the helmet: every input re-read and the visor placed where this
        /// camera puts it. A death, the rig turned off or held still puts the helmet back
        /// at rest.
        /// </summary>
        private static void Advance(PlayerControllerB local)
        {
            float sway = HelmetSettings.HelmetSway;
            float depth = HelmetSettings.GlassDepth;
            Camera camera = local.gameplayCamera;
            string off = OffReason(local, depth);
            if (off is not null)
            {
                TurnOff(off);
            }
            else
            {
                // A developer pose holds the helmet turned exactly as asked: nothing
                // springs or pushes.
                bool posed = DebugPose(out Vector3 pose);
                // Not posed and sway not above 0 (NaN included) holds the visor on its target. The
                // on/still line is logged only when either state changes.
                bool still = !(sway > 0f) && !posed;
                if (!_on || still != _still)
                {
                    _on = true;
                    _still = still;
                    VisorPostFxHost.Info(still
                        ? "helmet rig still (helmet sway 0): the visor held on its target pose"
                        : $"helmet rig on (sway={sway.ToString("0.00", CultureInfo.InvariantCulture)}, depth={depth.ToString("0.00", CultureInfo.InvariantCulture)})");
                }
                // Already settled, the visor is still written at the eye's rest pose, since
                // the measurement below reads the point where it stands now.
                bool calm = _roundCalm || Calm(local);
                if (posed)
                {
                    Hold(local, camera, pose);
                }
                else if (still || (calm && (_resting || !(Time.deltaTime > 0f))))
                {
                    // Reached when sway is 0, or when the head is held rigid and is either already
                    // resting or no time passed this frame. A rigid head that is still swinging
                    // goes to Swing with calm set instead, so it eases down rather than snapping.
                    Settle();
                    Transform eye = camera.transform;
                    WriteVisor(local, eye.position, eye.rotation);
                }
                else
                {
                    Swing(local, camera, sway, calm);
                }
            }
            _camera = camera;
            // When the rig is off for any reason but glass depth 0, passing null makes Measure
            // fail and publish zeros. With depth 0 the glass is still measured where it stands.
            Measure(off is null or DepthOff ? local : null, camera);
            Publish();
            DebugArm();
        }

        /// <summary>
        /// Measures the glass this frame and restates it as where the glass's centre stands
        /// in the helmet's space and how far it is rolled; zero when nothing can be measured.
        /// </summary>
        private static void Measure(PlayerControllerB local, Camera camera)
        {
            if (!MeasurePieces(local, camera, out float roll))
            {
                OffsetHeights = Vector2.zero;
                RollRadians = 0f;
                Pose none = Pose.identity;
                CameraPose = none;
                LivePose = none;
                RestPose = none;
                HelmetScale = Vector3.one;
                Measured = false;
                return;
            }
            // Across is the rig's own offset. The vertical is measured from the edge points, less
            // what the sideways offset and the roll alone would raise them.
            OffsetHeights = new Vector2(_rigOffset.x, Travel(_rigOffset.x, roll));
            RollRadians = roll;
        }

        /// <summary>
        /// Where the developer turns the helmet to this frame, from Visor Debug Rig Pose: false
        /// unless a value reads as yaw,pitch,roll about the eye. Changes are logged once.
        /// </summary>
        private static bool DebugPose(out Vector3 pose)
        {
            string text = _poseEntry?.Value;
            if (!string.Equals(text, _poseText, StringComparison.Ordinal))
            {
                // The entry is parsed only when its text changes. A change is logged when posed,
                // when leaving a pose, or when the text is non-blank but unreadable; blank to
                // blank stays quiet.
                bool was = _posed;
                _poseText = text;
                _posed = TryReadPose(text, out _pose);
                bool blank = string.IsNullOrWhiteSpace(text);
                if (_posed || was || !blank)
                {
                    VisorPostFxHost.Info(_posed
                        ? $"helmet rig pose yaw={_pose.x.ToString("0.000", CultureInfo.InvariantCulture)} pitch={_pose.y.ToString("0.000", CultureInfo.InvariantCulture)} roll={_pose.z.ToString("0.000", CultureInfo.InvariantCulture)}"
                        : blank
                            ? "helmet rig pose off"
                            : $"helmet rig pose unreadable (\"{text}\")");
                }
            }
            pose = _pose;
            return _posed;
        }

        /// <summary>
        /// Three comma-separated degree values, yaw then pitch then roll, anything else
        /// unreadable.
        /// </summary>
        private static bool TryReadPose(string text, out Vector3 pose)
        {
            pose = Vector3.zero;
            string[] parts = string.IsNullOrWhiteSpace(text) ? null : text.Split(',');
            if (parts is null || parts.Length != 3)
            {
                return false;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                // Invariant culture makes '.' the decimal point, so the comma only separates
                // values: "5, -2.5, 0" reads as yaw 5, pitch -2.5, roll 0. NaN and infinities are
                // refused.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    || float.IsNaN(value) || float.IsInfinity(value))
                {
                    return false;
                }
                pose[i] = value;
            }
            return true;
        }

        private static void Hold(PlayerControllerB local, Camera camera, Vector3 pose)
        {
            // Settle clears the springs and angles. _resting is then cleared so the held turn is
            // not treated as rest.
            Settle();
            _resting = false;
            Turn(pose.x, pose.y, pose.z, HelmetMotionModel.Focal(camera.fieldOfView));
            Transform eye = camera.transform;
            WriteVisor(local, eye.position, eye.rotation);
        }

        private static void Swing(PlayerControllerB local, Camera camera, float sway, bool calm)
        {
            _resting = false;
            Transform eye = camera.transform;
            Quaternion look = eye.rotation;
            Vector3 angles = look.eulerAngles;
            CharacterController controller = local.thisController;
            bool grounded = controller != null && controller.isGrounded;
            Vector3 motion = grounded ? controller.velocity : Vector3.zero;
            // Pitch is the camera's x angle brought into -180..180 and negated so up is positive:
            // 350 degrees reads as +10. Ground speed is horizontal only, and zero off the ground.
            var input = new HelmetMotionInput
            {
                YawDegrees = angles.y,
                PitchDegrees = -Mathf.DeltaAngle(0f, angles.x),
                Dt = Time.deltaTime,
                FovDegrees = camera.fieldOfView,
                Aspect = camera.aspect,
                Sway = sway,
                GroundSpeed = Mathf.Sqrt(motion.x * motion.x + motion.z * motion.z),
                Grounded = grounded,
                Calm = calm,
            };
            HelmetMotionModel.Step(ref _motion, in input, out HelmetMotionPose pose);
            if (HelmetMotionModel.Calmed(in _motion))
            {
                // Settled below the rest threshold: back to the rest pose, so the next
                // step starts from it exactly.
                Settle();
                WriteVisor(local, eye.position, look);
                return;
            }

            float focal = HelmetMotionModel.Focal(input.FovDegrees);
            Turn(pose.YawDegrees, pose.PitchDegrees, pose.RollDegrees, focal);
            WriteVisor(local, eye.position, look);
            if (VisorPostFxHost.PilotLines)
            {
                Watch(in pose, focal, camera);
            }
        }

        /// <summary>
        /// Why the helmet goes back to vanilla this frame, null to keep it going.
        /// </summary>
        private static string OffReason(PlayerControllerB local, float depth)
        {
            if (local.isPlayerDead)
            {
                return "dead";
            }
            if (!local.isPlayerControlled)
            {
                return "not controlled";
            }
            if (local.gameplayCamera == null || local.localVisor == null)
            {
                return "no camera";
            }
            if (!(depth > 0f))
            {
                return DepthOff;
            }
            return null;
        }

        /// <summary>
        /// Whether the head is held rigid right now: at the terminal, or in the quick
        /// menu.
        /// </summary>
        private static bool Calm(PlayerControllerB local)
        {
            return AtTerminal(local)
                || local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;
        }

        /// <summary>
        /// Whether the local player is using the terminal: the player's own flag or the
        /// shared terminal-use signal.
        /// </summary>
        internal static bool AtTerminal(PlayerControllerB local)
        {
            return local.inTerminalMenu || TerminalUseSignal.IsTerminalInUse;
        }

        private static void TurnOff(string reason)
        {
            // Settles even when already off.
            Settle();
            if (!_on)
            {
                return;
            }
            _on = false;
            VisorPostFxHost.Info($"helmet rig off ({reason})");
        }

        private static void Rest()
        {
            Settle();
            OffsetHeights = Vector2.zero;
            RollRadians = 0f;
            Pose none = Pose.identity;
            LivePose = none;
            RestPose = none;
            CameraPose = Pose.identity;
            Measured = false;
            HelmetScale = Vector3.one;
            Publish();
        }

        private static void Settle()
        {
            // The springs and the round calm always clear; the angles, offset and excursion
            // tracking clear only on leaving motion.
            _motion = default;
            _roundCalm = false;
            if (_resting)
            {
                return;
            }
            _resting = true;
            _yawDegrees = _pitchDegrees = _rollDegrees = 0f;
            _rigOffset = Vector2.zero;
            _rigRoll = 0f;
            Throw.Drop();
            Stride.Drop();
        }

        /// <summary>Applies a head angle (degrees: yaw right, pitch up, roll right) seen from a camera of this focal length.</summary>
        private static void Turn(float yaw, float pitch, float roll, float focal)
        {
            _yawDegrees = yaw;
            _pitchDegrees = pitch;
            _rollDegrees = roll;
            // Angles become a screen offset in the same units the pieces use: tan(angle) times
            // focal. So 1 degree of yaw moves it about 0.01746 * focal.
            _rigOffset = new Vector2(Mathf.Tan(yaw * Mathf.Deg2Rad), Mathf.Tan(pitch * Mathf.Deg2Rad)) * focal;
            _rigRoll = roll * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Places the glass from its target point, turned by the head's angle about the
        /// eye, and remembers vanilla's pose so it can be handed back.
        /// </summary>
        private static void WriteVisor(PlayerControllerB local, Vector3 eye, Quaternion look)
        {
            Transform visor = local.localVisor;
            Transform point = local.localVisorTargetPoint;
            _visor = visor;
            if (point == null)
            {
                return;
            }
            Vector3 vanillaPosition = visor.position;
            Vector3 vanillaTargetPosition = point.position;
            // Nothing is written unless the glue agrees against the snapshot from the LateUpdate
            // postfix.
            bool write = HelmetVisorGlue.Writes(in _snap, Time.frameCount, vanillaPosition, vanillaTargetPosition);
            if (!write)
            {
                return;
            }
            // Vanilla's pose is taken just before the write, so PutBack restores what vanilla set
            // this frame.
            _vanillaPosition = vanillaPosition;
            _vanillaRotation = visor.rotation;
            // The glue: the glass placed from where the target stands now, turned with the
            // look and then by the head's own angle about the eye.
            Vector3 position;
            Quaternion rotation;
            HelmetVisorGlue.Place(eye, look, _yawDegrees, _pitchDegrees, _rollDegrees, vanillaTargetPosition, point.rotation, out position, out rotation);
            visor.SetPositionAndRotation(position, rotation);
            // Read back from the transform rather than kept as computed, so PutBack compares
            // against what the transform actually holds.
            _writtenPosition = visor.position;
            _writtenRotation = visor.rotation;
            // The next LateUpdate prefix hands the pose back.
            _held = true;
        }

        /// <summary>
        /// Hands the glass back to vanilla's pose, but only the parts still as they were
        /// written.
        /// </summary>
        private static void PutBack()
        {
            if (!_held)
            {
                return;
            }
            // Cleared first, so a missing visor still ends the hold.
            _held = false;
            Transform visor = _visor;
            if (visor == null)
            {
                return;
            }
            // Rotation is restored only if it is still what was written; otherwise whoever turned
            // it keeps it.
            if (visor.rotation == _writtenRotation)
            {
                visor.rotation = _vanillaRotation;
            }
            // The place only while it still holds what was written: whoever has moved it
            // since keeps what they set.
            if (HelmetVisorGlue.Glued(visor.position, _writtenPosition))
            {
                visor.position = _vanillaPosition;
            }
        }

        /// <summary>
        /// Fourteen directions from the eye in helmet view: the brow's left and right and
        /// the chin's left and right edge points, each at three positions 0.02 apart, then
        /// the brow's and the chin's centres.
        /// </summary>
        private static Vector3[] Pieces()
        {
            // Layout: pieces 0-2 are brow left, 3-5 brow right, 6-8 chin left and 9-11 chin right,
            // each ordered left, middle, right. FlankTravel and DebugCamera read them by these
            // indices.
            float[] edges = { -0.35f, 0.35f, -0.3f, 0.3f };
            var directions = new Vector3[14];
            for (int p = 0; p < edges.Length; p++)
            {
                for (int d = 0; d < 3; d++)
                {
                    directions[p * 3 + d] = EdgeDirection(edges[p] + (d - 1) * 0.02f, p < 2);
                }
            }
            directions[12] = EdgeDirection(0f, true);
            directions[13] = EdgeDirection(0f, false);
            return directions;
        }

        /// <summary>A point on the brow or chin edge at a given x, as a direction from the eye in helmet view.</summary>
        private static Vector3 EdgeDirection(float x, bool brow)
        {
            float scale = 2f * Mathf.Tan(0.57595867f);
            return new Vector3(x * scale, HelmetMotionModel.EdgeHeights(x, brow) * scale, 1f);
        }

        /// <summary>
        /// Projects the edge points through the target and the glass as they stand now,
        /// records the roll about the eye, the poses and the scale against vanilla's.
        /// False when any piece is missing or behind the eye.
        /// </summary>
        /// <param name="local">The local player.</param>
        /// <param name="camera">The gameplay camera.</param>
        /// <param name="roll">The glass's roll about the view axis, radians.</param>
        /// <returns>Whether the glass was measured.</returns>
        private static bool MeasurePieces(PlayerControllerB local, Camera camera, out float roll)
        {
            roll = 0f;
            Transform visor = local != null ? local.localVisor : null;
            Transform target = local != null ? local.localVisorTargetPoint : null;
            if (visor == null || target == null || camera == null)
            {
                return false;
            }
            Transform eyeTransform = camera.transform;
            Vector3 eye = eyeTransform.position;
            Quaternion look = eyeTransform.rotation;
            Quaternion aim = target.rotation;
            Quaternion aimInverse = Quaternion.Inverse(aim);
            Vector3 anchor = target.position;
            Vector3 at = visor.position;
            Quaternion turn = visor.rotation;
            float aspect = camera.aspect > 0f ? camera.aspect : 1f;
            for (int i = 0; i < PieceDirections.Length; i++)
            {
                Vector3 point = eye + look * (PieceDirections[i] * 0.3f);
                Vector3 reference = camera.WorldToViewportPoint(point);
                // The same point carried rigidly with the glass. Its offset from the target is
                // taken into the target's frame, then out through the visor's present position and
                // rotation.
                Vector3 moved = camera.WorldToViewportPoint(at + turn * (aimInverse * (point - anchor)));
                // A piece on or behind the eye's plane cannot be compared, so the whole
                // measurement fails.
                if (!(reference.z > 0f) || !(moved.z > 0f))
                {
                    return false;
                }
                // Viewport x is multiplied by the aspect so both axes are in screen heights. At
                // aspect 1.778, a point at viewport x 0.6 sits 0.178 heights right of centre.
                PieceAt[i] = new Vector2((reference.x - 0.5f) * aspect, reference.y - 0.5f);
                PieceMoved[i] = new Vector2((moved.x - reference.x) * aspect, moved.y - reference.y);
            }
            // The glass's rotation against its target, expressed in the camera's frame; its z
            // angle is the roll about the view axis. DeltaAngle brings it into -180..180, so 350
            // degrees reads as -0.1745 rad.
            Quaternion eyeMotion = Quaternion.Inverse(look) * turn * aimInverse * look;
            roll = Mathf.DeltaAngle(0f, eyeMotion.eulerAngles.z) * Mathf.Deg2Rad;
            RestPose = new Pose(anchor, aim);
            LivePose = new Pose(at, turn);
            CameraPose = new Pose(eye, look);
            // The glass's lossy scale against vanilla's, along each of the camera's own axes.
            Vector3 lossy = visor.lossyScale;
            Quaternion restInCamera = Quaternion.Inverse(look) * aim;
            HelmetScale = new Vector3(
                AxisRatio(restInCamera, Vector3.right, lossy),
                AxisRatio(restInCamera, Vector3.up, lossy),
                AxisRatio(restInCamera, Vector3.forward, lossy));
            Measured = true;
            if (VisorPostFxHost.PilotLines)
            {
                LogScale(lossy);
            }
            return true;
        }

        /// <summary>
        /// The lossy scale against vanilla's along the rest pose's own axis that the camera
        /// axis is closest to. 1 when the ratio is not positive or not finite.
        /// </summary>
        private static float AxisRatio(Quaternion restInCamera, Vector3 cameraAxis, Vector3 lossy)
        {
            // The ratio comes from the rest pose's own axis nearest the camera axis; ties favour
            // x, then y.
            Vector3 along = Quaternion.Inverse(restInCamera) * cameraAxis;
            float x = Mathf.Abs(along.x);
            float y = Mathf.Abs(along.y);
            float z = Mathf.Abs(along.z);
            float ratio = x >= y && x >= z
                ? lossy.x / VanillaVisorScale.x
                : y >= z ? lossy.y / VanillaVisorScale.y : lossy.z / VanillaVisorScale.z;
            // NaN fails ratio > 0, so non-positive, NaN and infinite ratios all give 1.
            return ratio > 0f && !float.IsInfinity(ratio) ? ratio : 1f;
        }

        /// <summary>Logs the scale when any axis moves by more than a step (pilot lines only).</summary>
        private static void LogScale(Vector3 lossy)
        {
            Vector3 now = HelmetScale;
            // _loggedScale starts at zero and is zeroed each session.
            if (Mathf.Abs(now.x - _loggedScale.x) <= ScaleLogStep && Mathf.Abs(now.y - _loggedScale.y) <= ScaleLogStep && Mathf.Abs(now.z - _loggedScale.z) <= ScaleLogStep)
            {
                return;
            }
            _loggedScale = now;
            VisorPostFxHost.Info(
                $"helmet scale lossy=({lossy.x.ToString("0.0000", CultureInfo.InvariantCulture)},{lossy.y.ToString("0.0000", CultureInfo.InvariantCulture)},{lossy.z.ToString("0.0000", CultureInfo.InvariantCulture)}) " +
                $"ratio=({now.x.ToString("0.000", CultureInfo.InvariantCulture)},{now.y.ToString("0.000", CultureInfo.InvariantCulture)},{now.z.ToString("0.000", CultureInfo.InvariantCulture)}) (camera right, up, forward; 1 is vanilla's)");
        }

        /// <summary>
        /// The debug log's one-shot, when the rest pose is somewhere the model was not
        /// built for.
        /// </summary>
        internal static void NoteRestElsewhere(Vector3 restInCamera, Vector3 scale)
        {
            if (_restNoted)
            {
                return;
            }
            // Once per session: ResetForSession clears _restNoted.
            _restNoted = true;
            GlassVector rest = VisorGlassPoseModel.VanillaRestPosition;
            VisorPostFxHost.Info(
                $"helmet rest=({restInCamera.x.ToString("0.00000", CultureInfo.InvariantCulture)},{restInCamera.y.ToString("0.00000", CultureInfo.InvariantCulture)},{restInCamera.z.ToString("0.00000", CultureInfo.InvariantCulture)}) m " +
                $"scale=({scale.x.ToString("0.0000", CultureInfo.InvariantCulture)},{scale.y.ToString("0.0000", CultureInfo.InvariantCulture)},{scale.z.ToString("0.0000", CultureInfo.InvariantCulture)}) " +
                $"at neither the authored rest ({rest.X.ToString("0.00000", CultureInfo.InvariantCulture)},{rest.Y.ToString("0.00000", CultureInfo.InvariantCulture)},{rest.Z.ToString("0.00000", CultureInfo.InvariantCulture)}) m nor that place scaled; the frame follows the rest as moved (once a lobby)");
        }

        private static float EdgeRise(Vector2 middle, Vector2 left, Vector2 centre, Vector2 right)
        {
            return HelmetMotionModel.EdgeRise(
                middle.x, middle.y,
                left.x, left.y,
                centre.x, centre.y,
                right.x, right.y);
        }

        /// <summary>One flank's measured rise, about its own middle point (0 BrowL, 1 BrowR, 2 ChinL, 3 ChinR).</summary>
        private static float FlankTravel(int flank)
        {
            // Each flank owns three consecutive pieces. The unmoved middle point is the reference
            // the moved three are measured against.
            int at = flank * 3;
            return EdgeRise(
                PieceAt[at + 1],
                PieceAt[at] + PieceMoved[at],
                PieceAt[at + 1] + PieceMoved[at + 1],
                PieceAt[at + 2] + PieceMoved[at + 2]);
        }

        /// <summary>One flank's rise about its own middle point, with its points carried by an offset and roll.</summary>
        private static float CarriedTravel(int flank, Vector2 offset, float rollRadians)
        {
            int at = flank * 3;
            float cos = Mathf.Cos(rollRadians);
            float sin = Mathf.Sin(rollRadians);
            return EdgeRise(
                PieceAt[at + 1],
                Carry(PieceAt[at], offset, cos, sin),
                Carry(PieceAt[at + 1], offset, cos, sin),
                Carry(PieceAt[at + 2], offset, cos, sin));
        }

        /// <summary>
        /// The flanks' average measured rise beyond what the sideways offset and roll
        /// alone account for.
        /// </summary>
        private static float Travel(float x, float rollRadians)
        {
            float travel = 0f;
            for (int flank = 0; flank < Flanks; flank++)
            {
                FlankRise[flank] = FlankTravel(flank);
                // The rise the flank would show if its points were only shifted sideways by x and
                // rolled is taken off the measured rise. The result is averaged over the four
                // flanks.
                travel += FlankRise[flank] - CarriedTravel(flank, new Vector2(x, 0f), rollRadians);
            }
            return travel / Flanks;
        }

        /// <summary>
        /// Rotates the point by the roll about the screen centre, then shifts it by the offset.
        /// </summary>
        private static Vector2 Carry(Vector2 point, Vector2 offset, float cos, float sin)
        {
            return new Vector2(cos * point.x - sin * point.y + offset.x, sin * point.x + cos * point.y + offset.y);
        }

        /// <summary>Publishes the rig only when it has moved, so the global is not set every frame it does not need to be.</summary>
        private static void Publish()
        {
            float radians = RollRadians;
            Vector2 offset = OffsetHeights;
            // Roll goes out as its sine and its cosine less one, so a level glass publishes all
            // zeros. For example, a roll of 0.1 rad gives (x, y, 0.0998, -0.0050). Equals is
            // exact, so any change at all is published. Zero is also _published's default, so a
            // rig that has never moved sets nothing.
            var rig = new Vector4(offset.x, offset.y, Mathf.Sin(radians), Mathf.Cos(radians) - 1f);
            if (!rig.Equals(_published))
            {
                _published = rig;
                Shader.SetGlobalVector(RigId, rig);
            }
        }

        /// <summary>What a strike or a landing is about to move the head for, and when.</summary>
        private static void Cause(string cause)
        {
            _cause = cause;
            _causeTime = Time.unscaledTime;
        }

        /// <summary>The excursion log lines (pilot lines only): the big swing without the bob, and the step bob.</summary>
        private static void Watch(in HelmetMotionPose pose, float focal, Camera camera)
        {
            float now = Time.unscaledTime;
            // The bob's share of the offset, taken off so Throw sees the swing alone.
            var before = new Vector2(Mathf.Tan(pose.BobYawDegrees * Mathf.Deg2Rad), Mathf.Tan(pose.BobPitchDegrees * Mathf.Deg2Rad)) * focal;
            // The corners' excursion from the turn without the bob.
            float corner = (float)HelmetLookModel.CornerHeights(
                (_yawDegrees - pose.BobYawDegrees) * Mathf.Deg2Rad,
                (_pitchDegrees - pose.BobPitchDegrees) * Mathf.Deg2Rad,
                camera.fieldOfView,
                camera.aspect);
            // A strike or landing within CauseSeconds claims this excursion; otherwise it is put
            // down to a flick. Throw fixes the cause when an excursion opens.
            string cause = now - _causeTime <= CauseSeconds ? _cause : Flick;
            Throw.Track(now, _rigOffset - before, _rigRoll - pose.BobRollDegrees * Mathf.Deg2Rad, corner, cause);
            Stride.Track(
                now,
                new Vector2(pose.StrideAcrossHeights, pose.StrideHeights),
                pose.StrideRollDegrees * Mathf.Deg2Rad,
                0f,
                Step);
        }

        /// <summary>The debug trigger: a 90-frame camera hook logging the rig offset, roll, per-flank measured/carried rise and the visor's turn.</summary>
        private static void DebugArm()
        {
            if (_debugEntry is null || !_debugEntry.Value)
            {
                return;
            }
            // The trigger is consumed by writing it back false. Arming again restarts the 90-frame
            // count, and the camera hook is added only once.
            _debugEntry.Value = false;
            _debugLeft = DebugFrames;
            _debugFrame = 0;
            if (!_debugHooked)
            {
                RenderPipelineManager.beginCameraRendering += DebugCamera;
                _debugHooked = true;
            }
        }

        private static void DebugStop()
        {
            _debugLeft = 0;
            if (!_debugHooked)
            {
                return;
            }
            RenderPipelineManager.beginCameraRendering -= DebugCamera;
            _debugHooked = false;
        }

        private static void DebugCamera(ScriptableRenderContext context, Camera camera)
        {
            if (_debugLeft <= 0)
            {
                DebugStop();
                return;
            }
            // beginCameraRendering fires for each camera. Only the gameplay camera last used by
            // Advance logs, and only once a frame.
            if (camera == null || !ReferenceEquals(camera, _camera) || _debugLoggedFrame == Time.frameCount)
            {
                return;
            }
            _debugLoggedFrame = Time.frameCount;
            _debugLeft--;
            ++_debugFrame;
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB local = network != null ? network.localPlayerController : null;
            Transform visor = local != null ? local.localVisor : null;
            var builder = new StringBuilder(512);
            builder.Append("helmet rig frame ").Append(_debugFrame.ToString(CultureInfo.InvariantCulture));
            // Re-measuring here against the rendering camera rewrites the pieces, the measured
            // poses and the scale.
            if (MeasurePieces(local, camera, out float measuredRoll))
            {
                float travel = Travel(_rigOffset.x, measuredRoll);
                Vector2 brow = PieceMoved[12];
                Vector2 chin = PieceMoved[13];
                builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    " helmet=({0:0.0000},{1:0.0000}) roll={2:0.000} (rig {3:0.000} + lag {4:0.000}) brow=({5:0.0000},{6:0.0000}) chin=({7:0.0000},{8:0.0000})",
                    OffsetHeights.x,
                    travel,
                    measuredRoll * Mathf.Rad2Deg,
                    _rigRoll * Mathf.Rad2Deg,
                    (measuredRoll - _rigRoll) * Mathf.Rad2Deg,
                    brow.x,
                    brow.y,
                    chin.x,
                    chin.y);
                for (int flank = 0; flank < Flanks; flank++)
                {
                    builder.AppendFormat(
                        CultureInfo.InvariantCulture,
                        " {0}={1:0.0000}/{2:0.0000}",
                        FlankNames[flank],
                        FlankRise[flank],
                        CarriedTravel(flank, OffsetHeights, RollRadians));
                }
            }
            else
            {
                builder.Append(" helmet=none");
            }
            string turn = "none";
            if (visor != null)
            {
                Quaternion now = Quaternion.Inverse(camera.transform.rotation) * visor.rotation;
                Vector3 angles = now.eulerAngles;
                turn = string.Format(CultureInfo.InvariantCulture, "({0:0.000},{1:0.000},{2:0.000})", Mathf.DeltaAngle(0f, angles.x), Mathf.DeltaAngle(0f, angles.y), Mathf.DeltaAngle(0f, angles.z));
            }
            builder.AppendFormat(
                CultureInfo.InvariantCulture,
                " rig=({0:0.0000},{1:0.0000}) roll={2:0.000} visor={3}",
                _rigOffset.x,
                _rigOffset.y,
                _rigRoll * Mathf.Rad2Deg,
                turn);
            VisorPostFxHost.Info(builder.ToString());
            // Unhooks on the last frame rather than on the next callback.
            if (_debugLeft <= 0)
            {
                DebugStop();
            }
        }
    }

}
