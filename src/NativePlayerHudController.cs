using System;
using BepInEx;
using BepInEx.Bootstrap;
using System.Globalization;
using System.Reflection;
using ZENRIRIXCompany.Experience.UITheme;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Immersive;

namespace SYVADEX
{
    // Draws the player's health, sprint, load, microphone, battery, and damage vitals in the
    // native HUD's PlayerInfo layer while that surface is owned by this mod.
    internal sealed class NativePlayerHudController : MonoBehaviour, IVitalsLookSink
    {
        /// <summary>
        /// Compared case-insensitively against both the plugin-info key and the plugin's metadata
        /// GUID.
        /// </summary>
        const string EladsGuid = "me.eladnlg.customhud";
        /// <summary>
        /// Per-second lerp rate. At 60 fps, 10 × 0.0167 ≈ 0.17 of the remaining gap closes each
        /// frame.
        /// </summary>
        const float VanillaFadeRate = 10f;
        /// <summary>
        /// Within this distance the fade snaps to its target instead of approaching it forever.
        /// </summary>
        const float FadeSnapEpsilon = 0.001f;
        /// <summary>
        /// Raw fill 0.5 reads as charge 0.65 ("65%"). Any fill of about 0.77 or more clamps to
        /// 100%.
        /// </summary>
        const float VanillaBatteryScale = 1.3f;
        /// <summary>
        /// Compared against the raw fill, before scaling, so the blink covers a displayed charge of
        /// 1% to 25%.
        /// </summary>
        const float VanillaBlinkFill = 0.2f;

        static NativePlayerHudController _instance;
        static bool _conflictWarningShown;
        static bool _ownershipSubscribed;

        HUDManager _hud;
        GameplayHudHost _host;

        PlayerControllerB _player;

        // Vanilla presentation captured on mount and restored when this replacement stands down.
        CanvasGroup _originalPlayerInfoGroup;
        Transform _cinematicGraphics;
        PlanetCardMount _planetCard;
        PlanetCardPresenter _planetCardPresenter;
        bool _presentationRestored;

        VitalsLookState _lookState;
        HairlineModMeters _modMeters;

        // Prefab-hosted vitals: the reads, the dedupe state, and the fade this component
        // tracks for what it drives.
        IHudVitalsView _prefabView;
        int _prefabHealth;
        float _prefabSprint;
        float _prefabDamage;
        bool _prefabMic;
        string _prefabWeight;
        bool _prefabBatteryShown;
        float _prefabBatteryCharge;
        /// <summary>
        /// Sentinel outside 0..100, so the first read always builds the battery text.
        /// </summary>
        int _prefabBatteryPercent = int.MinValue;
        string _prefabBatteryText;
        bool _prefabBlink;
        bool _prefabUtilityShown;
        Sprite _prefabUtilityIcon;
        /// <summary>
        /// -1 means no blink state has been sent yet, so the next frame always forwards a cue.
        /// </summary>
        int _prefabBlinkPlayed = -1;
        /// <summary>
        /// NaN means this component is not driving the layer's fade. OpacityLayer and
        /// ResetPrefabFade both test for it.
        /// </summary>
        float _prefabAlpha = float.NaN;
        float _prefabFactor = 1f;

        // The carried load, the utility gauge and the oxygen reserve the visor view reads
        // beside the bars.
        bool _visorUtilitySelected;
        readonly HotbarGaugeReader _utilityGauge = new HotbarGaugeReader(HotbarAmmoProvider.UtilityFeed);
        VisorHotbarGauge _visorUtilityGauge;
        int _visorPounds;
        VisorHotbarGauge _visorOxygen;
        bool _hasReading;

        // Follows surface ownership for the session's lifetime.
        internal static void Initialize()
        {
            // Idempotent: repeated calls subscribe once. Shutdown reverses it.
            if (_ownershipSubscribed)
            {
                return;
            }

            _ownershipSubscribed = true;
            HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
        }

        internal static void Shutdown()
        {
            if (!_ownershipSubscribed)
            {
                return;
            }

            _ownershipSubscribed = false;
            HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
        }

        static void OnOwnershipChanged()
        {
            // No longer owned: stand down, so a later ownership change reinitializes cleanly.
            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Vitals))
            {
                if (_instance != null)
                {
                    _instance.StandDown();
                }

                return;
            }

            HUDManager current = HUDManager.Instance;
            if (current != null)
            {
                Ensure(current);
            }
        }

        // The ownership gate is checked on every HUDManager.Start, not only once at plugin load.
        internal static void Ensure(HUDManager hud)
        {
            GameplayHudHost host = GameplayHudHost.Ensure(hud);
            if (!HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Vitals))
            {
                return;
            }

            NativePlayerHudController current = _instance;
            // Replace stands the current instance down before a fresh one is mounted below. Ignore
            // and Keep leave everything as it is.
            switch (VitalsHostRebind.Decide(hud, HUDManager.Instance, host, current, current != null ? current._host : null))
            {
                case VitalsHostRebind.Step.Skip:
                case VitalsHostRebind.Step.Keep:
                    return;
                case VitalsHostRebind.Step.Replace:
                    current.StandDown();
                    break;
            }

            // EladsHUD carries its own HUD layout; defer to it, arrange nothing and show one
            // explicit warning.
            if (HasExternalEladsHud())
            {
                WarnConflictOnce(hud);
                return;
            }

            // Parented without keeping world position, so the root takes the PlayerInfo layer's
            // local space.
            GameObject root = new GameObject("ZENRIRIX_NativePlayerHudController");
            root.transform.SetParent(host.PlayerInfoLayer, false);
            _instance = root.AddComponent<NativePlayerHudController>();
            _instance.Initialize(hud, host);
        }

        // Wires the look state, subscribes to package and settings changes, and captures the
        // vanilla presentation it controls.
        void Initialize(HUDManager hud, GameplayHudHost host)
        {
            _hud = hud;
            _host = host;
            _lookState = new VitalsLookState(this);

            _modMeters = new HairlineModMeters(OxygenMeterReader.Shared, InsanityMeterReader.Shared);
            InsanityMeterReader.Shared?.Refresh();

            CaptureVanillaPresentation();
            SyncPlanetCard();

            HudThemePackages.Changed += OnThemePackagesChanged;
            PlayerHudSettings.SettingsChanged += OnSettingsChanged;
            _lookState.Bind();
            GameplayHudHost.RequestLayout();
        }

        void OnDestroy()
        {
            _lookState.ReleaseTheme();
            ReleaseModMeters();
            Unsubscribe();
            RestoreVanillaPresentation();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        void Unsubscribe()
        {
            HudThemePackages.Changed -= OnThemePackagesChanged;
            PlayerHudSettings.SettingsChanged -= OnSettingsChanged;
        }

        // Stand-down path: clears _instance before Destroy so a later Ensure does not see a
        // stale live instance, restores presentation and disables until the destroy lands.
        void StandDown()
        {
            _lookState.ReleaseTheme();
            ReleaseModMeters();
            // Cleared only if still registered, so a newer instance is never unregistered by an
            // older one.
            if (_instance == this)
            {
                _instance = null;
            }

            Unsubscribe();
            RestoreVanillaPresentation();
            // Destroy lands at the end of the frame, so disabling stops further LateUpdate work
            // until then.
            enabled = false;
            UnityEngine.Object.Destroy(gameObject);
        }

        void ReleaseModMeters()
        {
            _modMeters.Release();
            InsanityMeterReader.Shared?.SetPlayer(null);
        }

        void LateUpdate()
        {
            // The planet card ticks even on frames where no local player resolves.
            _planetCardPresenter?.Tick(PlanetInformationShown);

            if (!ResolvePlayer())
            {
                return;
            }

            DrivePrefab();
        }

        // The local player's vitals source: game-manager lookup first, then the
        // start-of-round controller, else none with the bars left as they are.
        bool ResolvePlayer()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController
                ?? StartOfRound.Instance?.localPlayerController;
            if (player == null)
            {
                return false;
            }

            _player = player;
            return true;
        }

        void CaptureVanillaPresentation()
        {
            // May stay null. Then OutsideRoot returns null and the planet card is never captured.
            _originalPlayerInfoGroup = _hud?.PlayerInfo?.canvasGroup;
        }

        // Takes over or hands back the vanilla planet card according to the active renderers.
        void SyncPlanetCard()
        {
            bool held = PlanetCardPresenter.Holds(
                HudThemePackages.RendererFor(HudSurface.Vitals),
                HudThemePackages.RendererFor(HudSurface.PlanetCard));
            // Already in the wanted state: only the card's visibility is reapplied.
            if (held == (_planetCard != null))
            {
                ApplyPlanetInformation();
                return;
            }

            if (!held)
            {
                ReleasePlanetCard();
                return;
            }

            Transform graphics = _originalPlayerInfoGroup != null ? FindDescendant(_originalPlayerInfoGroup.transform, "CinematicGraphics") : null;
            GameplayHudHost host = GameplayHudHost.Instance;
            PlanetCardMount card = host?.PlanetCard;
            // On a failed capture nothing is recorded, so the next sync tries again.
            if (graphics == null || card == null || !card.Capture(graphics))
            {
                return;
            }

            _cinematicGraphics = graphics;
            _planetCard = card;
            _planetCardPresenter = new PlanetCardPresenter(
                card, _hud, host.PlanetCardLayer.GetComponent<CanvasGroup>());
            ApplyPlanetInformation();
        }

        void ReleasePlanetCard()
        {
            _planetCardPresenter?.Release();
            _planetCardPresenter = null;
            _planetCard?.Restore();
            _planetCard = null;
            _cinematicGraphics = null;
        }

        void RestoreVanillaPresentation()
        {
            // One-shot, because both StandDown and OnDestroy reach this.
            if (_presentationRestored)
            {
                return;
            }

            _presentationRestored = true;
            ReleasePlanetCard();
            ResetPrefabFade();
        }

        void ApplyPlanetInformation()
        {
            if (_cinematicGraphics != null)
            {
                _cinematicGraphics.gameObject.SetActive(PlanetInformationShown);
            }
        }

        static bool PlanetInformationShown =>
            PlanetCardPresenter.Shows(PlayerHudSettings.ShowPlanetInformation?.Value ?? true);

        // The vitals' fade landmark for prefab and visor renderers: the vanilla art it replaces.
        Transform IVitalsLookSink.OutsideRoot(HudSurfaceRenderer renderer) =>
            renderer is HudPrefabRenderer or VisorFrameRenderer && _originalPlayerInfoGroup != null
                ? _originalPlayerInfoGroup.transform
                : null;

        internal static void ForwardVanillaCue(HudMotionCue cue)
        {
            NativePlayerHudController instance = _instance;
            if (instance != null)
            {
                instance.ForwardPrefabCue(cue);
            }
        }

        // The opacity layer of the prefab-hosted vitals while this replacement is driving
        // their fade, else none.
        internal static CanvasGroup OpacityLayer
        {
            get
            {
                NativePlayerHudController instance = _instance;
                return instance != null && !float.IsNaN(instance._prefabAlpha)
                    ? GameplayHudHost.PrefabLayerGroup(HudSurface.Vitals)
                    : null;
            }
        }

        void ForwardPrefabCue(HudMotionCue cue)
        {
            (_lookState?.Attachment as IHudVitalsView)?.Play(cue);
        }

        // Reads the local player's vitals and pushes them into the attached prefab view.
        void DrivePrefab()
        {
            IHudVitalsView view = _lookState.Attachment as IHudVitalsView;
            if (!ReferenceEquals(view, _prefabView))
            {
                // Fresh mount or a swapped view: the new surface starts where the HUD does.
                _prefabView = view;
                // Forces the blink state to be re-sent to the new view.
                _prefabBlinkPlayed = -1;
                if (view == null)
                {
                    ResetPrefabFade();
                }
            }

            if (view == null)
            {
                // No vitals surface mounted: the mod meters are released until one is.
                _modMeters.Release();
                _hasReading = false;
                return;
            }

            ReadPrefabVitals();
            _lookState.Refresh();
            ApplyPrefabVitals(view);

            // Visor mount: the gauges it reads beside the bars. Other mounts tick the mod meters.
            IVisorVitalsView visor = view as IVisorVitalsView;
            if (visor != null)
            {
                ReadVisorVitals();
                ApplyVisorVitals(visor);
            }
            else
            {
                InsanityMeterReader.Shared?.SetPlayer(_player);
                _modMeters.Tick(VitalsHostRebind.OwnInstance(
                    GameplayHudHost.PrefabInstance(HudSurface.Vitals), _host));
            }

            FadePrefabVitals(visor);
        }

        // One frame's reads from the player and the HUD: health, sprint, damage derived from
        // health, the talk light, the weight readout's text, the battery and the utility slot.
        void ReadPrefabVitals()
        {
            _hasReading = true;
            // Health is clamped to 0..100 so damage stays in 0..1. For example, health 75 gives
            // damage 0.25.
            _prefabHealth = Mathf.Clamp(_player.health, 0, 100);
            _prefabSprint = Mathf.Clamp01(_player.sprintMeter);

            HUDManager hud = _hud;
            // Without a HUD, only health and sprint update. Every other read keeps its previous
            // frame's value.
            if (hud == null)
            {
                return;
            }

            _prefabDamage = 1f - _prefabHealth / 100f;

            _prefabMic = ReadMic();

            TextMeshProUGUI weight = hud.weightCounter;
            _prefabWeight = weight != null ? weight.text : null;

            Image batteryFill = hud.batteryMeter;
            Image batteryIcon = hud.batteryIcon;
            float fill = batteryFill != null ? batteryFill.fillAmount : 0f;
            _prefabBatteryShown = batteryFill != null && batteryFill.gameObject.activeSelf &&
                batteryIcon != null && batteryIcon.enabled;
            _prefabBatteryCharge = Mathf.Clamp01(fill * VanillaBatteryScale);
            _prefabBlink = _prefabBatteryShown && fill > 0f && fill < VanillaBlinkFill;

            // Charge is clamped, so percent is 0..100. The string is rebuilt only when percent
            // changes, not every frame.
            int percent = Mathf.RoundToInt(_prefabBatteryCharge * 100f);
            if (percent != _prefabBatteryPercent)
            {
                _prefabBatteryPercent = percent;
                _prefabBatteryText = percent.ToString(CultureInfo.InvariantCulture) + "%";
            }

            Image frame = hud.itemOnlySlotIconFrame;
            _prefabUtilityShown = frame != null && frame.isActiveAndEnabled;
            Image icon = hud.itemOnlySlotIcon;
            _prefabUtilityIcon = icon != null && icon.enabled ? icon.sprite : null;
        }

        // The mic light rule, fed the game's voice chat and settings. Any missing source
        // (disabled chat module, null settings) holds the light off.
        bool ReadMic()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            var voiceChat = startOfRound != null ? startOfRound.voiceChatModule : null;
            var settings = IngamePlayerSettings.Instance;
            if (voiceChat == null || !voiceChat.enabled || settings == null)
            {
                return false;
            }

            var current = settings.settings;
            bool walkieMic = _player.speakingToWalkieTalkie;
            bool speaking = false;
            float amplitude = 0f;
            string name = voiceChat.LocalPlayerName;
            // Voice is looked up only with open mic, no walkie talk and a known local name.
            // Otherwise speaking stays false and amplitude stays 0.
            if (!current.pushToTalk && !walkieMic && !string.IsNullOrEmpty(name))
            {
                var voicePlayer = voiceChat.FindPlayer(name);
                if (voicePlayer is not null)
                {
                    speaking = voicePlayer.IsSpeaking;
                    amplitude = voicePlayer.Amplitude;
                }
            }

            return HudMicLight.Lit(current.micEnabled, voiceChat.IsMuted, current.pushToTalk, walkieMic, speaking, amplitude);
        }

        // The visor reads: utility slot selection and gauge, carried load, and the oxygen
        // reserve when a reader can supply it.
        void ReadVisorVitals()
        {
            _visorUtilitySelected = _player.currentItemSlot == 50;
            _visorUtilityGauge = _utilityGauge.Read(0, _player.ItemOnlySlot, false);
            _visorPounds = VitalsWake.Pounds(_player.carryWeight);

            OxygenMeterReader oxygen = OxygenMeterReader.Shared;
            // None when there is no reader or the read fails.
            _visorOxygen = oxygen != null && oxygen.TryRead(out float charge)
                ? VisorHotbarGauge.OfCharge(charge)
                : VisorHotbarGauge.None;
        }

        void ApplyVisorVitals(IVisorVitalsView visor)
        {
            visor.SetUtilitySelected(_visorUtilitySelected);
            visor.SetUtilityGauge(_visorUtilityGauge);
            visor.SetLoad(_visorPounds);
            visor.SetOxygen(_visorOxygen);
        }

        // Every read is pushed each frame; the view dedupes repeated values.
        void ApplyPrefabVitals(IHudVitalsView view)
        {
            view.SetHealth(_prefabHealth);
            view.SetSprint(_prefabSprint);
            view.SetDamage(_prefabDamage);
            view.SetMic(_prefabMic);
            view.SetWeight(_prefabWeight);
            view.SetBattery(_prefabBatteryShown, _prefabBatteryCharge, _prefabBatteryText);
            view.SetUtility(_prefabUtilityShown, _prefabUtilityIcon);

            // The low-charge blink replayed on its activation edge, not every frame while active.
            int blink = _prefabBlink ? 1 : 0;
            // Edge-triggered: a cue is sent only when the blink state flips.
            if (blink != _prefabBlinkPlayed)
            {
                _prefabBlinkPlayed = blink;
                ForwardPrefabCue(_prefabBlink ? HudMotionCue.Alert : HudMotionCue.AlertCleared);
            }
        }

        // Eases this replacement's layer opacity toward the vanilla group's intended alpha.
        void FadePrefabVitals(IVisorVitalsView visor)
        {
            if (float.IsNaN(_prefabAlpha))
            {
                // Entering a fade stretch.
                HudOpacity.BeginCarrying(GameplayHudHost.PrefabLayerGroup(HudSurface.Vitals));
            }

            // If the carried alpha is still NaN, this frame jumps straight to the target instead
            // of lerping from an unknown value.
            _prefabAlpha = HudOpacity.Carry(_prefabAlpha, ref _prefabFactor);

            float target = HudOpacity.Apply(VanillaHudElementAlpha.Intended(
                _hud != null ? _hud.PlayerInfo : null, 1f));
            float value = float.IsNaN(_prefabAlpha)
                ? target
                : Mathf.Lerp(_prefabAlpha, target, VanillaFadeRate * Time.deltaTime);
            if (Mathf.Abs(value - target) < FadeSnapEpsilon)
            {
                value = target;
            }

            _prefabAlpha = value;
            GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Vitals, value);
            if (visor != null)
            {
                // The visor gets the host layer's alpha when that layer exists, else the tracked
                // value.
                visor.SetAlpha(VitalsAlpha());
            }
        }

        // The host-owned layer's alpha when it exists, else the tracked fade.
        float VitalsAlpha()
        {
            CanvasGroup layer = GameplayHudHost.PrefabLayerGroup(HudSurface.Vitals);
            return layer != null ? layer.alpha : _prefabAlpha;
        }

        void ResetPrefabFade()
        {
            // Nothing to undo when this component is not driving the fade.
            if (float.IsNaN(_prefabAlpha))
            {
                return;
            }

            // A replaced host has its own layer: reset the bookkeeping and write nothing onto it.
            if (VitalsHostRebind.HostReplaced(_host, GameplayHudHost.Instance))
            {
                _prefabAlpha = float.NaN;
                return;
            }

            // Close the stretch first, then restore full opacity.
            HudOpacity.EndCarrying(GameplayHudHost.PrefabLayerGroup(HudSurface.Vitals));
            _prefabAlpha = float.NaN;
            // EndCarrying runs before the NaN reset and the write of full opacity, so the stretch
            // is closed before the layer goes back to 1.
            GameplayHudHost.SetPrefabLayerAlpha(HudSurface.Vitals, 1f);
        }

        void OnSettingsChanged()
        {
            ApplyPlanetInformation();
        }

        // Resyncs to the active packages; a newly attached view gets the last reading pushed
        // right away so the bars draw readings, not zeros.
        void OnThemePackagesChanged()
        {
            SyncPlanetCard();
            _lookState.SyncTheme();

            // Only a newly attached view gets the push, and only once at least one reading exists.
            if (_lookState.Attachment is not IHudVitalsView view || ReferenceEquals(view, _prefabView) || !_hasReading)
            {
                return;
            }

            _prefabView = view;
            // -1 makes the next frame resend the blink cue to this view.
            _prefabBlinkPlayed = -1;
            ApplyPrefabVitals(view);
            if (view is IVisorVitalsView visor)
            {
                ReadVisorVitals();
                ApplyVisorVitals(visor);

                // The ridden fade survives the mount change.
                if (!float.IsNaN(_prefabAlpha))
                {
                    visor.SetAlpha(VitalsAlpha());
                }
            }
        }

        // Detects EladsHUD by its plugin GUID, or FixEladsHUD/EladsHUD by a loaded assembly's name.
        static bool HasExternalEladsHud()
        {
            foreach (var entry in Chainloader.PluginInfos)
            {
                if (string.Equals(entry.Key, EladsGuid, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Value?.Metadata?.GUID, EladsGuid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The assembly-name check catches either mod even when it is not listed among the
            // loaded plugins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                if (string.Equals(name, "EladsHUD", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "FixEladsHUD", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // One visible explanation, never repeated for the session.
        static void WarnConflictOnce(HUDManager hud)
        {
            if (_conflictWarningShown)
            {
                return;
            }

            // Set before logging and the tip, so a throwing DisplayTip cannot make the warning
            // repeat.
            _conflictWarningShown = true;
            UiPlugin.Log?.LogWarning(
                "Remove both EladsHUD and FixEladsHUD to use the Hairline theme's vitals. Other Company systems remain active.");

            // A failed tip is logged at debug level only. The mount is skipped either way.
            try
            {
                hud?.DisplayTip(
                    "ZENRIRIX HUD DISABLED",
                    "Remove both EladsHUD and FixEladsHUD to use the Hairline theme's vitals. Other Company systems remain active.",
                    true,
                    false,
                    "ZENRIRIX_EladsHudConflict");
            }
            catch (Exception ex)
            {
                UiPlugin.Log?.LogDebug("Could not show EladsHUD conflict tip: " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first, case-insensitive and root first. The first match in child order wins.
        /// </summary>
        static Transform FindDescendant(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    // Mounts the surface when HUDManager.Start realizes the HUD, covering every scene
    // transition. The ownership gate and foreign-mod deference live in Ensure.
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class NativePlayerHudStartPatch
    {
        [HarmonyPostfix]
        static void Postfix(HUDManager __instance)
        {
            // Ownership is resolved before Ensure so its gate reads the current state.
            HudSurfaceOwnership.Resolve();
            NativePlayerHudController.Ensure(__instance);
        }
    }
}
