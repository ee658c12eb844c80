using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// The Unity side of the rain gate — the live reads the decision in
    /// VisorRainModel sits on, and its only cache.
    /// </summary>
    internal sealed class VisorRainGate
    {
        private const string RoomLayerName = "Room";
        /// <summary>Layer 8 Room — the LayerMask.GetMask fallback only.</summary>
        private const int VanillaRoomMask = 1 << 8;
        /// <summary>Seconds between cover probes.</summary>
        private const float ProbeInterval = 0.75f;
        /// <summary>Length of the upward cover ray.</summary>
        private const float ProbeHeight = 100f;

        /// <summary>
        /// There is one shared instance, and the per-frame latch and the probe cache live on it.
        /// </summary>
        internal static VisorRainGate Shared { get; } = new VisorRainGate();

        private bool _alive;
        private bool _controlled;
        private bool _insideLighting;
        private bool _rainy;
        private bool _stormyFx;
        private bool _rainWeather;
        private bool _coverDecided;
        private bool _covered;
        private float _nextProbeTime;
        private bool _underCover;
        /// <summary>
        /// Time.frameCount is never -1, so the first Read always takes the inputs.
        /// </summary>
        private int _readFrame = -1;
        private int _levelWeather = -1;
        private int _consultedFrame = -1;
        private bool _probeStale = true;
        private int _lastLoggedReason = -1;

        private VisorRainGate() { }

        /// <summary>Resolved once.</summary>
        private static int _roomMask;
        internal static int RoomMask
        {
            get
            {
                // 0 doubles as "not yet resolved". GetMask gives 0 when no layer has that name, so
                // the 1 << 8 fallback (256) keeps the value nonzero and the lookup runs once.
                if (_roomMask == 0)
                {
                    _roomMask = LayerMask.GetMask(RoomLayerName);
                    if (_roomMask == 0)
                    {
                        _roomMask = VanillaRoomMask;
                    }
                }
                return _roomMask;
            }
        }

        /// <summary>Current weather counts as a storm this frame.</summary>
        internal bool Stormy { get; private set; }
        /// <summary>The local player's move-input magnitude², for the trail stamps.</summary>
        internal float MoveInputSqr { get; private set; }
        /// <summary>The reason the last Evaluate returned.</summary>
        internal VisorRainGateReason Reason { get; private set; } = VisorRainGateReason.RowOff;

        /// <summary>The gameplay camera's position, else the player's.</summary>
        internal static Vector3 Eye(GameNetcodeStuff.PlayerControllerB local)
        {
            Camera camera = local.gameplayCamera;
            return camera != null ? camera.transform.position : local.transform.position;
        }

        /// <summary>
        /// Folds the whole gate for this frame and logs each change of reason.
        /// </summary>
        internal VisorRainGateReason Evaluate(bool rowOn)
        {
            // rowOn also gates the cover probe. With the row off no raycast runs and _covered
            // stays false.
            Read(rowOn);
            Reason = VisorRainModel.Gate(rowOn, _alive, _controlled, _insideLighting, _rainWeather, _covered);
            if ((int)Reason != _lastLoggedReason)
            {
                _lastLoggedReason = (int)Reason;
                VisorPostFxHost.Info(
                    $"rain gate {Reason} (rainyFx={_rainy} stormyFx={_stormyFx} stormy={Stormy} " +
                    $"weather={_levelWeather} inside={_insideLighting} covered={_covered})");
            }
            return Reason;
        }

        /// <summary>The frame latch re-arms and the log dedup starts over.</summary>
        internal void Reset()
        {
            // -1 forces a fresh input read even within the same frame, and the stale flag makes
            // the next probe cast instead of reusing the cache.
            _readFrame = -1;
            _lastLoggedReason = -1;
            _probeStale = true;
            _underCover = false;
        }

        /// <summary>
        /// The per-frame live reads, latched on Time.frameCount.
        /// </summary>
        private void Read(bool needsCover)
        {
            int frame = Time.frameCount;
            // Several Evaluate calls in one frame share one input read and one cover decision.
            if (frame != _readFrame)
            {
                // A read frame that never probed cover leaves the cached
                // answer stale: the next probe runs again.
                if (_consultedFrame != _readFrame)
                {
                    _probeStale = true;
                }
                _readFrame = frame;
                _coverDecided = false;
                _covered = false;
                ReadInputs();
            }
            // A call without needsCover leaves _coverDecided false, so a later call this frame can
            // still probe.
            if (needsCover && !_coverDecided)
            {
                _coverDecided = true;
                // Cover is probed only when everything else lets the rain through.
                if (VisorRainModel.Gate(
                    true, _alive, _controlled, _insideLighting, _rainWeather, false) == VisorRainGateReason.Raining)
                {
                    GameNetcodeStuff.PlayerControllerB local = VisorPostFxHost.LocalPlayer;
                    if (local != null)
                    {
                        // In the ship room the probe is skipped, so the frame is not marked
                        // consulted and the first probe after leaving casts at once.
                        _covered = local.isInHangarShipRoom || ProbeCover(local);
                    }
                }
            }
        }

        private void ReadInputs()
        {
            GameNetcodeStuff.PlayerControllerB local = VisorPostFxHost.LocalPlayer;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            // With no local player the gate sees alive but not controlled.
            _alive = local == null || !local.isPlayerDead;
            _controlled = local != null && local.isPlayerControlled;
            _insideLighting = timeOfDay != null && timeOfDay.insideLighting;
            _rainy = false;
            _stormyFx = false;
            _levelWeather = -1;
            _rainWeather = false;
            bool stormy = false;
            if (timeOfDay != null)
            {
                WeatherEffect[] fx = timeOfDay.effects;
                // The effects array is indexed by the weather enum's value.
                _rainy = EffectEnabled(fx, (int)LevelWeatherType.Rainy);
                _levelWeather = (int)timeOfDay.currentLevelWeather;
                _stormyFx = EffectEnabled(fx, (int)LevelWeatherType.Stormy);
                // Storm is worked out first because the rain test takes it as an input.
                stormy = VisorRainModel.IsStormWeather(_stormyFx, _levelWeather);
                _rainWeather = VisorRainModel.IsRainWeather(_rainy, stormy, _levelWeather);
            }
            Stormy = stormy;
            MoveInputSqr = local != null ? local.moveInputVector.sqrMagnitude : 0f;
        }

        private static bool EffectEnabled(WeatherEffect[] effects, int index)
        {
            // A null array, an index out of range or a null entry all count as disabled.
            return effects != null && index >= 0 && index < effects.Length
                && effects[index] is { effectEnabled: true };
        }

        /// <summary>
        /// Casts straight up from the eye against the room layer, at most once
        /// per interval unless the cached answer went stale.
        /// </summary>
        private bool ProbeCover(GameNetcodeStuff.PlayerControllerB local)
        {
            // This frame is marked even when the cached answer is returned, so frames that ask
            // keep the cache from going stale.
            _consultedFrame = _readFrame;
            float now = Time.time;
            // A probe at t = 10.0 s serves the cached answer until 10.75 s.
            if (!_probeStale && now < _nextProbeTime)
            {
                return _underCover;
            }
            _probeStale = false;
            _nextProbeTime = now + ProbeInterval;
            Vector3 eye = Eye(local);
            // Any non-trigger collider on the room layer within 100 units above the eye counts as
            // cover.
            _underCover = Physics.Linecast(eye, eye + Vector3.up * ProbeHeight, RoomMask,
                QueryTriggerInteraction.Ignore);
            return _underCover;
        }
    }
}
