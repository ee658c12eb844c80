/*
 * Keeps the game's chat HUD under a theme layer and includes two self-contained helpers: a
 * visor-placement helper and the themed chat's fade model. A Harmony postfix on HUDManager.Start
 * calls Attach, which caches the chat's components and stock colours in static fields and spawns a
 * ticker whose LateUpdate calls Evaluate every frame. Evaluate picks one path each time. When
 * coverage is inactive, chat goes back to stock, keeping only the stock minimal form and its
 * alpha. When coverage is active but unthemed, stock chat is tinted. When a theme attachment
 * exists, the log, placeholder, compose line and an alpha go to it, and the layer is lifted clear
 * of the minimap. Detach, also run by Shutdown, undoes each of these before the cached references
 * are cleared.
 */
using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using SYVADEX.Themes.Hairline;
using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SYVADEX
{
    /// <summary>
    /// Static helpers for deciding whether a visor position coincides with a point and for placing
    /// a pose under a yaw, pitch and roll offset.
    /// </summary>
    internal static class HelmetVisorGlue
    {
        /// <summary>
        /// Squared threshold, so positions count as glued within a distance of 0.001 units (sqrt of
        /// 1e-6).
        /// </summary>
        internal const float GluedSqrMeters = 1.0e-6f;

        // Compared squared to keep sqrt off the per-frame path.
        internal static bool Glued(Vector3 a, Vector3 b) => (a - b).sqrMagnitude <= GluedSqrMeters;

        // Records for this frame whether the visor sits on the point.
        internal static void Note(ref VisorSnap snap, int frame, Vector3 visor, Vector3 point)
        {
            // The frame stamp lets Writes trust the recorded result only during the same frame.
            snap.Frame = frame;
            snap.Placed = Glued(visor, point);
            snap.At = visor;
        }

        // Glued now, or noted as glued earlier this frame at the same visor position.
        internal static bool Writes(in VisorSnap snap, int frame, Vector3 visor, Vector3 point)
            => Glued(visor, point) || snap.Frame == frame && snap.Placed && visor.Equals(snap.At);

        // A zero offset returns the point verbatim; otherwise the offset is
        // applied relative to the look rotation, pivoting about the eye.
        internal static void Place(Vector3 eye, Quaternion look,
                                   float yawDegrees, float pitchDegrees, float rollDegrees,
                                   Vector3 point, Quaternion pointRotation,
                                   out Vector3 position, out Quaternion rotation)
        {
            if (yawDegrees == 0f && pitchDegrees == 0f && rollDegrees == 0f)
            {
                // A zero offset must not go through the pivot math: it would
                // ride floating-point from the exact pose it reproduces.
                position = point;
                rotation = pointRotation;
                return;
            }
            // Conjugating by look expresses the Euler offset in the look's own frame; pitch is
            // negated so that, under Unity's x-axis convention, a positive pitch tilts forward
            // upward. Example: with look identity and yaw 90, a point one unit ahead of the eye at
            // (0,0,1) ends up at (1,0,0) relative to the eye.
            Quaternion offset = look * Quaternion.Euler(-pitchDegrees, yawDegrees, rollDegrees)
                              * Quaternion.Inverse(look);
            // The point is rotated about the eye rather than about the world origin, so the eye
            // itself stays fixed.
            position = eye + offset * (point - eye);
            rotation = offset * pointRotation;
        }
    }

    /// <summary>
    /// All chat state is static and shared between Attach, Evaluate, the event handlers and Detach,
    /// so only one HUDManager is covered at a time.
    /// </summary>
    internal static class ChatCoverage
    {
        /// <summary>
        /// Holder key under which every suppression is released on Shutdown.
        /// </summary>
        internal const string SuppressionHolder = "syvadex-chat";
        private const string TickerObjectName = "SYVADEX_ChatCoverage";
        /// <summary>
        /// Alpha of the accent colour used for the input field's text selection while tinted.
        /// </summary>
        private const float SelectionAlpha = 0.35f;

        // Stock's name colour tag, swapped for the Hairline accent in the themed feed.
        private const string VanillaNameTag = "<color=#FF0000>";

        private static bool _initialized;
        private static HUDManager _hud;
        private static HUDElement _element;
        private static CanvasGroup _group;
        private static TMP_Text _log;
        private static TMP_Text _typingIndicator;
        private static TMP_InputField _field;
        private static TMP_Text _fieldText;
        private static TMP_Text _placeholder;
        private static Color _originalLogColor;
        private static Color _originalTypingColor;
        private static Color _originalFieldTextColor;
        private static Color _originalCaretColor;
        private static Color _originalSelectionColor;
        private static string _logSource;
        private static string _logRecolored = string.Empty;
        /// <summary>
        /// Built once from the Hairline accent's RGB only, so the tag carries no alpha component.
        /// </summary>
        private static readonly string HairlineNameTag = "<color=#" + ColorUtility.ToHtmlStringRGB(global::SYVADEX.Themes.Hairline.HairlineStyle.Accent) + ">";
        private static readonly ChatComposeLine ComposeLine = new ChatComposeLine(HairlineNameTag);
        private static readonly ChatStockMinimal StockMinimal = new ChatStockMinimal();
        private static readonly StockChatTags StockTags = new StockChatTags();
        private static Color _appliedLogColor;
        private static object[] _handedBack;
        /// <summary>
        /// Its presence marks an attached HUD; Attach uses it to tell a repeat call for the same
        /// HUD from a new one.
        /// </summary>
        private static ChatCoverageTicker _ticker;
        /// <summary>
        /// Set while coverage is active; Disengage only hands colours back when this is set.
        /// </summary>
        private static bool _engaged;
        private static ChatIdleOpacityOverride _idleOpacity;
        /// <summary>
        /// Tracks whether stock colours are currently overwritten, so RestoreTint runs at most once
        /// per tint.
        /// </summary>
        private static bool _tinted;
        private static readonly HudSurfaceSlot ThemeSlot = new HudSurfaceSlot(HudSurface.Chat);
        private static ChatFramePresence _framePresence;
        private static int _framePresenceFrame = -1;  // frames are never negative
        private static ChatMinimalClock _minimalClock;
        private static ChatMinimalAlpha _minimalAlpha;
        /// <summary>
        /// Last log text MinimalShown saw, by reference, so that a changed feed can be detected as
        /// activity.
        /// </summary>
        private static string _minimalLogSeen;

        /// <summary>
        /// Idempotent: a second call returns early instead of subscribing the handlers again.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            UiTheme.ThemeChanged += OnThemeChanged;
            UiCoverageSettings.SettingsChanged += OnSettingsChanged;
            HudSurfaceOwnership.OwnershipChanged += OnOwnershipChanged;
            HudThemePackages.Changed += OnThemePackagesChanged;
            HudIdleFadeSettings.SettingsChanged += OnIdleFadeSettingsChanged;
            GameplayHudMotion.LayoutChanged += OnHudLayoutChanged;
        }

        /// <summary>
        /// Detach and the suppression release run even when Initialize was never called, so
        /// Shutdown always clears attached state.
        /// </summary>
        internal static void Shutdown()
        {
            if (_initialized)
            {
                UiTheme.ThemeChanged -= OnThemeChanged;
                GameplayHudMotion.LayoutChanged -= OnHudLayoutChanged;
                UiCoverageSettings.SettingsChanged -= OnSettingsChanged;
                HudSurfaceOwnership.OwnershipChanged -= OnOwnershipChanged;
                HudThemePackages.Changed -= OnThemePackagesChanged;
                HudIdleFadeSettings.SettingsChanged -= OnIdleFadeSettingsChanged;
                _initialized = false;
            }

            Detach();
            HudSuppressionRegistry.ReleaseAll(SuppressionHolder);
        }

        /// <summary>
        /// A null HUD is ignored and leaves any current attachment in place.
        /// </summary>
        internal static void Attach(HUDManager hud)
        {
            if (hud == null)
            {
                return;
            }

            // The same HUD with a live ticker only needs a fresh evaluation, not a rebuild.
            if (_hud == hud && _ticker != null)
            {
                Evaluate();
                return;
            }

            // The previous HUD is released first, so if the new one lacks a chat canvas group,
            // everything ends up detached.
            Detach();
            HUDElement element = hud.Chat;
            CanvasGroup group = element == null ? null : element.canvasGroup;
            if (group == null)
            {
                return;
            }

            _hud = hud;
            _element = element;
            _group = group;
            _log = hud.chatText;
            _typingIndicator = hud.typingIndicator;
            _field = hud.chatTextField;
            _fieldText = _field == null ? null : _field.textComponent;
            _placeholder = _field == null ? null : _field.placeholder as TMP_Text;
            // Seeding with the current text keeps the feed present at attach time from counting as
            // activity.
            _minimalLogSeen = _log == null ? null : _log.text;
            _minimalClock.Reset();
            // Activity from before attaching is discarded.
            ChatMinimal.TakeActivity();
            // Components that are missing record white, so the later restore and alpha reads have
            // a defined value.
            _originalLogColor = _log == null ? Color.white : VanillaUiThemePolish.StockColorOf(_log);
            _originalTypingColor = _typingIndicator == null ? Color.white : VanillaUiThemePolish.StockColorOf(_typingIndicator);
            _originalFieldTextColor = _fieldText == null ? Color.white : VanillaUiThemePolish.StockColorOf(_fieldText);
            _originalCaretColor = _field == null ? Color.white : _field.caretColor;
            _originalSelectionColor = _field == null ? Color.white : _field.selectionColor;
            // The same three text components are later passed to StockHudHandback on disengage.
            _handedBack = new object[] { _log, _typingIndicator, _fieldText };

            // The ticker lives under the HUD container when there is one, and under the chat group
            // otherwise; Detach destroys it.
            Transform root = hud.HUDContainer != null ? hud.HUDContainer.transform : group.transform;
            GameObject tickerObject = new GameObject(TickerObjectName);
            tickerObject.transform.SetParent(root, false);
            _ticker = tickerObject.AddComponent<ChatCoverageTicker>();
            Evaluate();
        }

        internal static void Evaluate()
        {
            // Without cached chat components there is nothing to drive; Detach only runs if the
            // HUD is gone while something is still held.
            if (_element == null || _group == null)
            {
                if (_hud == null && (_engaged || StockMinimal.Captured || _minimalAlpha.Owned))
                {
                    Detach();
                }
                return;
            }

            // Tags are resolved before any branch, so stock chat is recoloured whether or not
            // coverage then engages.
            ApplyStockChatTags(!UiCoverageArbiter.IsActive(UiCoverageElement.Chat));

            bool composing = IsComposing();
            // Chosen once per frame, so every consumer reads the same answer.
            bool minimalShown = MinimalShown(composing);
            bool minimal = ChatMinimal.Applies();

            // Inactive coverage: the chat goes back to stock, but the minimal form and its alpha
            // are still kept.
            if (!UiCoverageArbiter.IsActive(UiCoverageElement.Chat))
            {
                Disengage();
                MaintainStockMinimal(minimal, composing);
                MaintainMinimalAlpha(minimal, minimalShown);
                return;
            }

            _engaged = true;
            // SyncThemeSlot may release stock minimal state and the tint before binding, so it
            // runs before any tint decision.
            bool both = SyncThemeSlot();
            // Tint is only applied once per engagement; MaintainTint below handles later drift.
            if (!both && !_tinted)
            {
                ApplyTint();
            }
            _idleOpacity.Enforce(_element);

            MaintainMinimalAlpha(minimal, minimalShown);

            // Themed path: stock minimal state is released because the attachment renders the chat
            // itself.
            if (both)
            {
                StockMinimal.Release();
                ThemeSlot.Refresh();
                if (ThemeSlot.Attachment is IHudChatView view)
                {
                    ApplyThemedChat(view, minimal, minimalShown, composing);
                }
                ApplyMinimapLift(ChatMinimapLift.Engages(
                    HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.Chat),
                    ThemeSlot.Attachment));
                return;
            }

            // Unthemed path: no lift applies, and stock keeps the minimal form and the tint.
            MaintainStockMinimal(minimal, composing);
            ReleaseMinimapLift();
            MaintainTint();
        }

        // Whether the channel currently shows in its minimal form.
        private static bool MinimalShown(bool composing)
        {
            // Unscaled time keeps the clock running while game time is paused or slowed.
            float now = Time.unscaledTime;
            bool activity = ChatMinimal.TakeActivity();
            // A change in the published feed text also counts as activity.
            string logText = _log != null ? _log.text : null;
            // The reference check is a fast path. Equal text under a new reference updates the
            // stored reference without counting as activity; for example, "a" becoming "a\nb"
            // restarts the clock.
            if (!ReferenceEquals(logText, _minimalLogSeen))
            {
                if (!string.Equals(logText, _minimalLogSeen, StringComparison.Ordinal))
                {
                    activity = true;
                }
                _minimalLogSeen = logText;
            }
            if (activity)
            {
                _minimalClock.Restart(now);
            }
            return _minimalClock.Visible(now, composing);
        }

        private static void MaintainStockMinimal(bool minimal, bool composing)
        {
            if (minimal)
            {
                // In the minimal form the stock log and field are hidden unless the player is
                // composing.
                StockMinimal.Apply(_group.transform, _log, _field, hidden: !composing);
                return;
            }
            StockMinimal.Release();
        }

        // Holds stock's alpha while the minimal form applies and hands it back otherwise.
        private static void MaintainMinimalAlpha(bool minimal, bool shown)
        {
            if (minimal)
            {
                _minimalAlpha.Apply(_element, shown);
                return;
            }
            ReleaseMinimalAlpha();
        }

        private static void ReleaseMinimalAlpha()
        {
            // Only a held alpha is handed back, so calling this repeatedly does nothing after the
            // first release.
            if (_minimalAlpha.Owned)
            {
                _minimalAlpha.Release(_element,
                    VanillaHudElementAlpha.Shown(_element, _minimalAlpha.Found));
            }
        }

        // Binds the theme slot to the chat's group and syncs its renderer;
        // returns whether the chat is themed.
        private static bool SyncThemeSlot()
        {
            Transform parent = _group.transform;
            HudSurfaceRenderer packaged = HudThemePackages.RendererFor(HudSurface.Chat);
            HudSurfaceAttachment held = ThemeSlot.Attachment;
            // When a packaged renderer is about to bind fresh, stock minimal state and any tint
            // are undone first, so they do not stay underneath the theme.
            if ((ThemeSlot.Root != parent || ThemeSlot.Renderer != packaged)
                && packaged != null
                && held == null)
            {
                StockMinimal.Release();
                if (_tinted)
                {
                    RestoreTint();
                    _tinted = false;
                }
            }
            ThemeSlot.Bind(parent);
            // A changed renderer forces a full sync; otherwise the slot only syncs when something
            // it tracks has changed.
            if (ThemeSlot.Renderer != packaged)
            {
                ThemeSlot.Sync();
            }
            else
            {
                ThemeSlot.SyncIfChanged();
            }
            // A new attachment starts with a fresh frame presence.
            if (!ReferenceEquals(held, ThemeSlot.Attachment))
            {
                _framePresence.Reset();
            }
            return ThemeSlot.IsThemed;
        }

        private static void ApplyThemedChat(IHudChatView view, bool minimal, bool shown, bool composing)
        {
            // Prefab attachments mirror stock's alpha and get the recoloured feed; other views
            // receive the fade model's opacity.
            bool prefab = view is HudChatPrefabAttachment;
            bool root = _group.gameObject.activeInHierarchy;
            string logText = _log != null ? _log.text : null;
            ChatMinimal.PushThemed(view, minimal, composing,
                prefab ? RecoloredLog(logText) : logText,
                _placeholder != null ? _placeholder.text : string.Empty,
                ComposeLine.Present(LocalPlayerName(), _field, composing),
                prefab
                    ? (root ? ThemedChatAlpha() : 0f)
                    : FramePresence(root, minimal, shown, composing));
        }

        private static float FramePresence(bool active, bool minimal, bool shown, bool composing)
        {
            // Hide mode depends on whether a third-party owner's kind is excluded from it.
            bool hide = ChatFramePresence.Hides(HudSurfaceOwnership.ThirdPartyOwnerOf(HudSurface.Chat));
            if (hide && composing)
            {
                // Composing while Hide applies pings the idle fade so the chat does not fade while
                // the player types.
                HudIdleFade.Ping(_element);
            }
            bool held = HudIdleFade.HeldToHide(_group);
            // The root alpha is only read while stock holds the chat hidden or the model is still
            // hiding; otherwise it is taken as 1.
            float rootAlpha = held || _framePresence.Hiding ? RootAlpha() : 1f;
            // Stepped at most once per frame.
            float delta = Time.frameCount != _framePresenceFrame ? Time.unscaledDeltaTime : 0f;
            _framePresenceFrame = Time.frameCount;
            return _framePresence.Step(_element, active, held, rootAlpha, minimal, shown, hide,
                delta, HudIdleFadeSettings.TransitionSeconds);
        }

        private static float RootAlpha()
        {
            GameplayHudHost host = GameplayHudHost.Instance;
            CanvasGroup group = host != null ? host.GetComponent<CanvasGroup>() : null;
            // Without the host or its canvas group the root is treated as fully opaque.
            return group != null ? group.alpha : 1f;
        }

        private static string LocalPlayerName()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.localPlayerController == null)
            {
                // Null means no local player; the compose line receives that null.
                return null;
            }
            return round.localPlayerController.playerUsername;
        }

        // The mirrored stock rect's alpha for the themed chat.
        private static float ThemedChatAlpha()
        {
            return HudHideHolds.MirroredStockAlpha(_element);
        }

        // The themed prefab's canvas group, while one is engaged.
        internal static CanvasGroup MirroredGroup
        {
            get
            {
                // Null unless coverage is engaged with a prefab attachment, so callers can tell
                // when no mirrored group applies.
                if (!_engaged || !(ThemeSlot.Attachment is HudChatPrefabAttachment))
                {
                    return null;
                }
                Transform prefab = GameplayHudHost.PrefabInstance(HudSurface.Chat);
                return prefab == null ? null : prefab.GetComponent<CanvasGroup>();
            }
        }

        // Recolours stock's name tags to the Hairline accent, cached by the
        // source string.
        private static string RecoloredLog(string source)
        {
            // Repeated calls with an unchanged feed return the cached string without scanning it
            // again.
            if (ReferenceEquals(source, _logSource) || string.Equals(source, _logSource, StringComparison.Ordinal))
            {
                return _logRecolored;
            }
            _logSource = source;
            // Null or empty input gives an empty string. For example, "<color=#FF0000>Ann</color>:
            // hi" becomes the same line with the Hairline accent tag in place of the red tag.
            _logRecolored = string.IsNullOrEmpty(source)
                ? string.Empty
                : source.Replace(VanillaNameTag, HairlineNameTag);
            return _logRecolored;
        }

        // The colour tags for stock chat under a tinting preset, rebuilt when
        // the preset changes.
        private static string _stockNameTag;
        private static string _stockMessageTag;
        private static string _stockSystemTag;
        private static HudColorPreset _stockTagsPreset;

        /// <summary>
        /// Runs on every Evaluate and theme change, and on Detach with false.
        /// </summary>
        private static void ApplyStockChatTags(bool stockChat)
        {
            if (_log == null)
            {
                return;
            }
            HudColorPreset preset = UiTheme.CurrentPreset;
            // Tinted tags require stock chat, a preset that tints and the chat part being allowed
            // preset tinting.
            bool tinted = stockChat && StockTintPolicy.Tints(preset)
                && HudKnownOwnerRegistration.MayPresetTint(StockPart.Chat);
            if (tinted)
            {
                // Tags are built lazily and rebuilt only when the preset changes, so unchanged
                // presets cost no string work.
                if (_stockNameTag == null || preset != _stockTagsPreset)
                {
                    _stockTagsPreset = preset;
                    _stockNameTag = ColorTag(UiTheme.Secondary);
                    _stockMessageTag = ColorTag(UiTheme.Ink);
                    _stockSystemTag = ColorTag(UiTheme.Accent);
                }
            }

            string text = _log.text;
            string rewritten = StockTags.Resolve(text, tinted,
                _stockNameTag, _stockMessageTag, _stockSystemTag);
            // Resolve returning the same reference means there was nothing to rewrite, so the text
            // is not assigned.
            if (ReferenceEquals(rewritten, text))
            {
                return;
            }
            // A rewrite of text already seen must not read as new activity.
            bool published = ReferenceEquals(_minimalLogSeen, text);
            _log.text = rewritten;
            if (published)
            {
                _minimalLogSeen = _log.text;
            }
        }

        private static string ColorTag(Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">";
        }

        private static void ApplyTint()
        {
            // The vanilla theme with the vanilla preset means no tint at all; any earlier tint is
            // handed back instead.
            if (UiThemeState.CurrentHudTheme == HudTheme.Vanilla
                && UiTheme.CurrentPreset == HudColorPreset.VanillaUi)
            {
                if (_tinted)
                {
                    RestoreTint();
                }
                _tinted = false;
                return;
            }
            // Retint through the stock alpha captured at attach, not the live
            // alpha, which is 0 while chat is hidden.
            if (_log != null)
            {
                // Stock alpha is kept but the RGB is replaced, for example white at the captured
                // alpha.
                _log.color = SyvaDexStyle.WithAlpha(SyvaDexStyle.White, _originalLogColor.a);
                // Recorded so MaintainTint can notice when stock overwrites the colour.
                _appliedLogColor = _log.color;
            }
            if (_typingIndicator != null)
            {
                _typingIndicator.color = SyvaDexStyle.WithAlpha(SyvaDexStyle.Accent, _originalTypingColor.a);
            }
            if (_field != null)
            {
                if (_fieldText != null)
                {
                    _fieldText.color = SyvaDexStyle.WithAlpha(SyvaDexStyle.White, _originalFieldTextColor.a);
                }
                _field.caretColor = SyvaDexStyle.Accent;
                // Selection uses the accent at 0.35 alpha, keeping selected text readable.
                _field.selectionColor = SyvaDexStyle.WithAlpha(SyvaDexStyle.Accent, SelectionAlpha);
            }
            _tinted = true;
        }

        // Stock can rewrite the feed colour; reapply the tint when it drifts
        // from the last applied one.
        private static void MaintainTint()
        {
            // Nothing is reapplied while untinted or while the colour is still the one written
            // here.
            if (!_tinted || _log == null || _log.color == _appliedLogColor)
            {
                return;
            }
            ApplyTint();
        }

        // Hands the tinted colours back to stock.
        private static void RestoreTint()
        {
            VanillaUiThemePolish.RestoreStockColor(_log, _originalLogColor);
            VanillaUiThemePolish.RestoreStockColor(_typingIndicator, _originalTypingColor);
            VanillaUiThemePolish.RestoreStockColor(_fieldText, _originalFieldTextColor);
            // Caret and selection colours are restored directly from the values captured at
            // attach.
            if (_field != null)
            {
                _field.caretColor = _originalCaretColor;
                _field.selectionColor = _originalSelectionColor;
            }
        }

        private static bool IsComposing()
        {
            // An inactive or missing field means the player cannot be composing.
            if (_field == null || !_field.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (_field.isFocused)
            {
                return true;
            }
            // Without focus, composing also counts when the local player is typing chat and the
            // event system has the field selected.
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = round == null ? null : round.localPlayerController;
            EventSystem events = EventSystem.current;
            return player != null
                && player.isTypingChat
                && events != null
                && ReferenceEquals(events.currentSelectedGameObject, _field.gameObject);
        }

        // The minimap rect the chat rises past while it is active.
        private static RectTransform _minimapObstacle;

        // The themed chat layer currently lifted, and what was written to it.
        private static RectTransform _liftLayer;
        /// <summary>
        /// Anchored y written last, used with the applied share to recover the layer's own
        /// position.
        /// </summary>
        private static float _liftLastWrittenY;
        /// <summary>
        /// Portion of the current anchored y that this lift added.
        /// </summary>
        private static float _liftApplied;
        /// <summary>
        /// Whether the layer still carries a lift that must be removed on release.
        /// </summary>
        private static bool _liftHasWritten;
        /// <summary>
        /// Lets the gap be recomputed on the frame the minimap becomes active.
        /// </summary>
        private static bool _liftMinimapWasActive;
        // The gap kept between the minimap and the chat, recomputed when
        // invalidated or when the HUD scale changes.
        private static float _liftGap;
        private static bool _liftGapValid;
        private static HudScaleWatch _liftGapScale;
        /// <summary>
        /// Frame the tween last stepped, so it advances at most once per frame.
        /// </summary>
        private static int _liftSteppedFrame = -1;
        /// <summary>
        /// Eases the drawn shift toward each new target instead of jumping to it.
        /// </summary>
        private static readonly ChatLiftTween LiftTween = new ChatLiftTween();

        // Reused buffer for GetWorldCorners.
        private static readonly Vector3[] LiftCorners = new Vector3[4];

        internal static void SetMinimapObstacle(RectTransform root)
        {
            _minimapObstacle = root;
            // A new obstacle invalidates the gap, so it is measured again.
            _liftGapValid = false;
        }

        // Clears the obstacle only if it is still the given root.
        internal static void ClearMinimapObstacle(RectTransform root)
        {
            // The reference check keeps a stale root from clearing an obstacle that has since been
            // replaced.
            if (ReferenceEquals(_minimapObstacle, root))
            {
                _minimapObstacle = null;
            }
        }

        // Raises the themed chat layer over the minimap and puts it back when
        // the minimap goes away, moving it through its anchored position.
        private static void ApplyMinimapLift(bool engaged)
        {
            RectTransform prefab = engaged
                ? GameplayHudHost.PrefabParent(HudSurface.Chat) as RectTransform
                : null;
            // The lift needs a RectTransform parent to measure in; without one, any existing lift
            // is released.
            RectTransform parent = prefab == null ? null : prefab.parent as RectTransform;
            if (parent == null)
            {
                ReleaseMinimapLift();
                return;
            }

            // A different layer first has the lift removed from the old one, so no shift is left
            // behind there.
            if (!ReferenceEquals(prefab, _liftLayer))
            {
                ReleaseMinimapLift();
                _liftLayer = prefab;
                _liftGapValid = false;
            }

            float y = prefab.anchoredPosition.y;
            // The baseline is the layer's position without this lift, reconstructed by
            // ChatMinimapLift.Baseline, so moves by other writers are kept and only this share is
            // replaced.
            float baseline = ChatMinimapLift.Baseline(y, _liftLastWrittenY, _liftApplied, _liftHasWritten);
            float ourShare = y - baseline;

            RectTransform obstacle = _minimapObstacle;
            bool hasMinimap = obstacle != null;
            bool minimapActive = hasMinimap && obstacle.gameObject.activeInHierarchy;

            // The gap is recomputed when the minimap becomes active.
            if (minimapActive && !_liftMinimapWasActive)
            {
                _liftGapValid = false;
            }
            _liftMinimapWasActive = minimapActive;

            float minimapTop = 0f;
            float chatBottomRest = 0f;
            // Measuring is skipped when the minimap is missing or inactive; the Target call then
            // gets measured false.
            bool measured = minimapActive && MeasureMinimapLift(prefab, parent, obstacle, ourShare,
                out minimapTop, out chatBottomRest);

            if (measured)
            {
                if (!_liftGapValid || _liftGapScale.Stale)
                {
                    // The gap is ten times the parent-local size HairlineChrome.LocalPer1080Px
                    // reports, and is recomputed when the HUD scale watch goes stale.
                    _liftGap = 10f * HairlineChrome.LocalPer1080Px(parent);
                    _liftGapValid = true;
                    _liftGapScale.Measured();
                }
            }

            float targetShift = ChatMinimapLift.Target(engaged, hasMinimap, measured,
                minimapTop, _liftGap, chatBottomRest);
            LiftTween.Retarget(targetShift);

            // Stepped at most once per frame on unscaled time.
            float liftStep = Time.frameCount == _liftSteppedFrame
                ? 0f
                : Time.unscaledDeltaTime;
            _liftSteppedFrame = Time.frameCount;
            float drawnShift = LiftTween.Step(liftStep);
            float newY = baseline + drawnShift;
            // Writes smaller than 0.01 are skipped. For example, a baseline of 40 with a drawn
            // shift of 25 gives 65, and a layer already at 65.005 is left alone.
            bool wrote = Mathf.Abs(newY - y) > 0.01f;
            if (wrote)
            {
                prefab.anchoredPosition = new Vector2(prefab.anchoredPosition.x, newY);
                y = newY;
                // After a write the layer's share is exactly the drawn shift, which the next
                // frame's baseline relies on.
                ourShare = drawnShift;
            }
            _liftLastWrittenY = y;
            _liftApplied = ourShare;
            // A lift that is still non-zero counts as written even on frames that skip the write,
            // so release still removes it.
            _liftHasWritten = wrote || ourShare != 0f;
        }

        // Measures the minimap's top edge and the chat's resting bottom edge
        // in the parent's space.
        private static bool MeasureMinimapLift(RectTransform layer, RectTransform parent,
            RectTransform obstacle, float ourShare, out float minimapTop, out float chatBottomRest)
        {
            minimapTop = 0f;
            chatBottomRest = 0f;

            // The obstacle's corners are taken through its owner's transform, so a missing owner
            // means no measurement.
            Transform owner = obstacle.parent;

            // The chat's last child is the reference rect.
            int n = layer.childCount;
            // The last child is treated as the rect whose bottom edge must clear the minimap.
            RectTransform dialog = n > 0 ? layer.GetChild(n - 1) as RectTransform : null;
            if (owner == null || dialog == null)
            {
                return false;
            }

            dialog.GetWorldCorners(LiftCorners);
            // The lowest corner in parent space gives the chat's bottom, and works under any
            // rotation.
            float chatBottom = float.MaxValue;
            for (int i = 0; i < LiftCorners.Length; i++)
            {
                chatBottom = Mathf.Min(chatBottom, parent.InverseTransformPoint(LiftCorners[i]).y);
            }
            // Subtracting this frame's share gives where the bottom sits with no lift applied.
            chatBottomRest = chatBottom - ourShare;

            Rect rect = obstacle.rect;
            Vector3 scale = obstacle.localScale;
            Vector3 lossy = new Vector3(scale.x, scale.x, scale.z);
            float top = float.MinValue;
            // Only the top-left and top-right corners are needed; their higher parent-space y is
            // the minimap's top.
            for (int s = 0; s < 2; s++)
            {
                Vector3 pt = new Vector3(s == 0 ? rect.xMin : rect.xMax, rect.yMax, 0f);
                Vector3 world = obstacle.localPosition
                    + obstacle.localRotation * Vector3.Scale(pt, lossy);
                top = Mathf.Max(top, parent.InverseTransformPoint(owner.TransformPoint(world)).y);
            }
            minimapTop = top;
            return true;
        }

        private static void ReleaseMinimapLift()
        {
            // The stored layer, not the live prefab, which may already be gone.
            RectTransform layer = _liftLayer;
            // A destroyed layer still passes this check, so its state is cleared below even though
            // its position cannot be written.
            if (ReferenceEquals(layer, null))
            {
                return;
            }

            // Unity's null check skips writing to a destroyed layer, and nothing is moved unless a
            // lift was written.
            if (layer != null && _liftHasWritten)
            {
                Vector2 position = layer.anchoredPosition;
                float baseline = ChatMinimapLift.Baseline(position.y, _liftLastWrittenY, _liftApplied, true);
                if (baseline != position.y)
                {
                    layer.anchoredPosition = new Vector2(position.x, baseline);
                }
            }
            // Every lift field and the tween are reset, so the next layer starts from scratch.
            _liftLayer = null;
            _liftLastWrittenY = 0f;
            _liftApplied = 0f;
            _liftHasWritten = false;
            _liftMinimapWasActive = false;
            _liftGapValid = false;
            LiftTween.Reset();
        }

        // Hands the chat back to stock: unbinds the theme, drops the lift and
        // restores the tint.
        private static void Disengage()
        {
            // Unbinding, dropping the lift and releasing idle opacity run on every call, even when
            // not engaged.
            ThemeSlot.Unbind();
            ReleaseMinimapLift();
            _idleOpacity.Release(_element);
            if (!_engaged)
            {
                return;
            }
            _engaged = false;
            // _tinted is cleared before HandBack, which is given RestoreTint to put the stock
            // colours back.
            _tinted = false;
            StockHudHandback.HandBack(_handedBack, RestoreTint);
        }

        private static void Detach()
        {
            // Untinted tags are resolved before StockTags is reset, so the log is rewritten back
            // while that state still exists.
            ApplyStockChatTags(false);
            StockTags.Reset();
            Disengage();
            StockMinimal.Release();
            ReleaseMinimalAlpha();
            _minimalClock.Reset();
            _minimalLogSeen = null;
            if (_ticker != null)
            {
                // Destroying the ticker stops the per-frame Evaluate calls for this HUD.
                UnityEngine.Object.Destroy(_ticker.gameObject);
            }
            _ticker = null;
            _hud = null;
            _element = null;
            _group = null;
            _log = null;
            _typingIndicator = null;
            _field = null;
            _fieldText = null;
            _placeholder = null;
            _logSource = null;
            _logRecolored = string.Empty;
            _handedBack = null;
        }

        private static void OnThemeChanged(HudColorPreset preset)
        {
            // An engaged but unthemed chat picks up the new preset colours at once rather than on
            // the next drift.
            if (_engaged && !ThemeSlot.IsThemed)
            {
                ApplyTint();
            }
            ApplyStockChatTags(!UiCoverageArbiter.IsActive(UiCoverageElement.Chat));
        }

        private static void OnSettingsChanged()
        {
            Evaluate();
        }

        private static void OnOwnershipChanged()
        {
            Evaluate();
        }

        private static void OnThemePackagesChanged()
        {
            Evaluate();
        }

        private static void OnIdleFadeSettingsChanged()
        {
            Evaluate();
        }

        private static void OnHudLayoutChanged()
        {
            // Layout changes only invalidate the gap; the next lift step measures it again.
            _liftGapValid = false;
        }

    }

    /// <summary>
    /// Attaches on every HUDManager Start; Attach handles the case where the same HUD is already
    /// covered.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class ChatCoverageHudStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            ChatCoverage.Attach(__instance);
        }
    }

    /// <summary>
    /// LateUpdate runs after every Update in the frame, so Evaluate sees the chat as stock left it
    /// that frame.
    /// </summary>
    internal sealed class ChatCoverageTicker : MonoBehaviour
    {
        private void LateUpdate()
        {
            ChatCoverage.Evaluate();
        }
    }

    // The themed chat's opacity: a fade model over stock's held state, the
    // minimal form's floor and the root layer's alpha.
    internal struct ChatFramePresence
    {
        /// <summary>
        /// Rate of the minimal floor's easing: at 60 fps (dt about 0.0167) each step closes about
        /// 17% of the remaining gap.
        /// </summary>
        private const float StockLerpPerSecond = 10f;
        /// <summary>
        /// Remaining distances below this snap to the target, so the easing reaches it exactly.
        /// </summary>
        internal const float Snap = 0.001f;

        private float _hidden;
        private float _minimal;
        private bool _stepped;

        // Hide applies when the chat idle mode is Hide, idle drives it, and
        // the owner is not of the excluded kind.
        internal static bool Hides(HudSurfaceOwner owner)
        {
            // A missing chat setting behaves as Follow, which never equals Hide.
            HudIdleMode configured = HudIdleFadeSettings.Chat?.Value
                                     ?? HudIdleMode.Follow;
            return configured == HudIdleMode.Hide
                && HudIdleFadeSettings.IdleDrives(configured)
                && owner.Kind != HudSurfaceOwnerKind.Mod;
        }

        private bool _rootWasHidden;

        internal bool Hiding => _hidden > 0f;

        private bool _heldSeen;

        internal void Reset()
        {
            _hidden = 0f;
            _minimal = 1f;
            _stepped = false;
            _rootWasHidden = false;
            _heldSeen = false;
        }

        // Returns the alpha for the themed chat this frame; zero while inactive.
        internal float Step(HUDElement chat, bool active, bool stockHeld,
                            float rootAlpha, bool minimal, bool minimalShown,
                            bool hide,
                            float deltaSeconds, float fadeSeconds)
        {
            // Negative deltas are clamped to zero, so the fade never runs backwards.
            float dt = deltaSeconds > 0f ? deltaSeconds : 0f;
            float target = stockHeld ? 1f : 0f;
            float minTarget = minimalShown ? 1f : 0f;
            bool snapBecauseHidden = rootAlpha <= 0f || _rootWasHidden;
            bool snapBecauseStockReturns = stockHeld && !_heldSeen;
            // These are recorded before use in the branches below, so each snap reason lasts one
            // extra step.
            _rootWasHidden = rootAlpha <= 0f;
            _heldSeen = stockHeld;

            // Snaps on the first step, after a hidden root, or without a fade
            // window; otherwise fades toward the target, skipping the frame
            // stock starts holding.
            if (!_stepped || snapBecauseHidden || !(fadeSeconds > 0f))
            {
                _hidden = target;
            }
            else if (!snapBecauseStockReturns)
            {
                // The fade moves linearly by dt over fadeSeconds. For example, with fadeSeconds
                // 0.5 and dt 0.1, _hidden goes from 0 to 0.2 and reaches 1 after five steps.
                _hidden = _hidden < target ? System.Math.Min(target, _hidden + dt / fadeSeconds)
                                           : System.Math.Max(target, _hidden - dt / fadeSeconds);
            }

            // The minimal form's floor eases toward its target at a fixed rate.
            if (!minimal)
            {
                // Outside the minimal form the floor rests at 1, so it does not limit opacity.
                _minimal = 1f;
            }
            else if (!_stepped)
            {
                _minimal = minTarget;
            }
            else if (_minimal != minTarget)
            {
                _minimal += (minTarget - _minimal)
                    * System.Math.Min(1f, StockLerpPerSecond * dt);
                if (System.Math.Abs(minTarget - _minimal) < Snap)
                {
                    _minimal = minTarget;
                }
            }
            _stepped = true;

            // The minimal floor takes priority, then the idle fade when Hide applies; otherwise
            // the factor is 1.
            float factor = minimal
                ? _minimal
                : hide
                    ? HudIdleFade.Effective(chat, 1f)
                    : 1f;
            float shown = 1f - _hidden;
            // Divided by a partial root alpha so the layer's own fade is not applied twice.
            float scaled = rootAlpha <= 0f || rootAlpha >= 1f
                ? shown
                : System.Math.Min(1f, shown / rootAlpha);
            if (!active)
            {
                // The state above has already been updated, so an inactive chat still follows the
                // fade and returns at the right opacity.
                return 0f;
            }
            return HudOpacity.Apply(chat, scaled * factor);
        }
    }
}
