/*
 * Mirrors the stock moon info card into a theme's planet-card view while the card is shown and
 * owned by this HUD. Tick binds a surface slot to the mounted card and parks the stock card
 * whenever the slot yields a view. It reads the intro animator to cue that view: when an intro
 * state starts it copies the header, summary and risk texts and plays the intro, and when the
 * intro ends it plays a blink. While a view is cued, the class follows the facility security
 * capability and pushes a status line to the view. Release undoes the binding, the watching and
 * the parking.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Draws the vanilla moon info card - note, summary, risk - through a theme-owned
    // surface instead of its own skin. Presentation only: the game's component fills
    // the texts this copies.
    internal sealed class PlanetCardPresenter
    {
        /// <summary>
        /// Used when no HazardLevel caption is found beside the risk text.
        /// </summary>
        private const string StockRiskCaption = "HAZARD LEVEL:";

        // The stock intro state and its replay; either one counts as the intro playing.
        private static readonly int IntroState = Animator.StringToHash("PlanetIntro");
        private static readonly int IntroReplayState = Animator.StringToHash("PlanetIntro 0");

        private readonly PlanetCardMount _mount;
        private readonly HUDManager _hud;
        private readonly TMP_Text _riskCaption;
        private readonly HudSurfaceSlot _slot = new HudSurfaceSlot(HudSurface.PlanetCard);
        private readonly CanvasGroup _layer;
        /// <summary>
        /// Intro state hash seen on the previous Tick, zero when none was playing; comparing
        /// against it finds where an intro starts, switches or ends.
        /// </summary>
        private int _intro;

        // The view that was cued - nulled on release and when its intro ends,
        // so a cue never lands on nobody's window.
        private IHudPlanetCardView _cued;
        private readonly System.Action _refreshSecurity;
        private readonly System.Action<string> _securityCapabilityChanged;
        private ZENRIRIXCore.Modules.Security.IFacilitySecurityStatus _security;
        private bool _watchingSecurity;

        internal PlanetCardPresenter(PlanetCardMount mount, HUDManager hud, CanvasGroup layer)
        {
            _mount = mount;
            _hud = hud;
            _layer = layer;
            _refreshSecurity = RefreshSecurity;
            _securityCapabilityChanged = SecurityCapabilityChanged;
            // The risk caption is looked up once, as a child named HazardLevel of the risk text's
            // parent; any missing link leaves it null.
            Transform infoRow = hud != null && hud.planetRiskLevelText != null
                ? hud.planetRiskLevelText.transform.parent
                : null;
            Transform caption = infoRow != null ? infoRow.Find("HazardLevel") : null;
            _riskCaption = caption != null ? caption.GetComponent<TMP_Text>() : null;
        }

        // The card is held here when a theme renders it, or when the vitals are not
        // drawn by the visor frame.
        internal static bool Holds(HudSurfaceRenderer vitals, HudSurfaceRenderer planetCard)
        {
            // With no planet-card renderer the card is still held, unless the vitals come from the
            // visor frame.
            return planetCard != null || !(vitals is Themes.Immersive.VisorFrameRenderer);
        }

        // Shown when the player's setting allows it, and always outside the Hairline theme.
        internal static bool Shows(bool setting)
        {
            // With no active package the null theme differs from Hairline, so the card shows
            // regardless of the setting.
            return setting || HudThemePackages.Active?.Theme != HudTheme.Hairline;
        }

        internal void Tick(bool show)
        {
            Transform instance = _mount != null ? _mount.Card : null;
            if (!show
                || instance == null
                || !HudSurfaceOwnership.IsOwnedBySyvaDex(HudSurface.PlanetCard))
            {
                Release();
                return;
            }

            // Rebind only on a root swap.
            if (ReferenceEquals(_slot.Root, instance))
            {
                _slot.SyncIfChanged();
            }
            else
            {
                _slot.Bind(instance);
            }

            IHudPlanetCardView view = _slot.Attachment as IHudPlanetCardView;
            // Parks the stock card while a themed view draws it, and unparks it when there is
            // none.
            _mount.Park(view != null);
            int intro = PlayingIntro(_hud);
            if (view != null)
            {
                // Example: the hash goes from 0 to the intro state, so texts are copied and the
                // intro plays; later frames with the same hash and view do nothing; a switch to
                // the replay state, or a new view, cues again.
                if (intro != 0 && (intro != _intro || view != _cued))
                {
                    CopyTexts(view);
                    _cued = view;
                    WatchSecurity();
                    view.Play(HudMotionCue.PlanetIntro);
                }
                else if (intro == 0 && view == _cued)
                {
                    view.Play(HudMotionCue.PlanetBlink);
                    StopWatchingSecurity();
                    _cued = null;
                }

                (view as Themes.Immersive.IVisorMoonCardView)?.SetLayerAlpha(_layer != null ? _layer.alpha : 1f);
            }
            else
            {
                StopWatchingSecurity();
                _cued = null;
            }

            _intro = intro;
        }

        internal void Release()
        {
            StopWatchingSecurity();
            _slot.Unbind();
            _cued = null;
            _intro = 0;
            // Unparking puts the stock card back directly under the layer.
            _mount?.Park(false);
        }

        private void WatchSecurity()
        {
            if (!_watchingSecurity)
            {
                ZENRIRIXCore.Modules.ModuleCapabilityRegistry.CapabilityRegistered += _securityCapabilityChanged;
                ZENRIRIXCore.Modules.ModuleCapabilityRegistry.CapabilityUnregistered += _securityCapabilityChanged;
                _watchingSecurity = true;
            }

            // Resolves the provider now rather than waiting for a registry event, since it may
            // already be registered.
            SecurityCapabilityChanged("zenririx.facility.security");
        }

        private void SecurityCapabilityChanged(string capability)
        {
            if (capability != "zenririx.facility.security")
            {
                return;
            }

            // The handler leaves the old provider before TryGet overwrites the field, so a
            // replaced provider stops calling in.
            if (_security != null)
            {
                _security.Changed -= _refreshSecurity;
            }
            ZENRIRIXCore.Modules.ModuleCapabilityRegistry.TryGet(
                "zenririx.facility.security",
                out _security);
            if (_security != null)
            {
                _security.Changed += _refreshSecurity;
            }

            RefreshSecurity();
        }

        private void RefreshSecurity()
        {
            // Provider change events can arrive at any time, so this acts only while a view is
            // cued and an intro is still playing.
            if (_cued == null || PlayingIntro(_hud) == 0)
            {
                return;
            }

            string security;
            bool resolved;
            bool active;
            // The view gets an empty line when there is no provider, when its status can't be
            // read, or when the status is not resolved yet.
            security = _security != null
                       && _security.TryGetStatus(out resolved, out active) && resolved
                ? (active ? "FACILITY SECURITY: ACTIVE" : "FACILITY SECURITY: INACTIVE")
                : string.Empty;
            _cued.SetSecurity(security);
        }

        private void StopWatchingSecurity()
        {
            if (!_watchingSecurity)
            {
                return;
            }

            ZENRIRIXCore.Modules.ModuleCapabilityRegistry.CapabilityRegistered -= _securityCapabilityChanged;
            ZENRIRIXCore.Modules.ModuleCapabilityRegistry.CapabilityUnregistered -= _securityCapabilityChanged;
            _watchingSecurity = false;
            if (_security != null)
            {
                _security.Changed -= _refreshSecurity;
            }
            _security = null;
        }

        internal static int PlayingIntro(HUDManager hud)
        {
            Animator animator = hud != null ? hud.planetIntroAnimator : null;
            if (animator == null || !animator.isActiveAndEnabled)
            {
                return 0;
            }

            // Either intro state counts only while its clip has not yet run through.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            int name = state.shortNameHash;
            // Returns the playing state's hash so the two intro states can be told apart; e.g.
            // normalizedTime 0.4 in PlanetIntro gives its hash, and 1.0 gives 0.
            return (name == IntroState || name == IntroReplayState) && state.normalizedTime < 1f
                ? name
                : 0;
        }

        // The header splits at its first colon into caption and name; the risk caption
        // is read off the canvas, with the stock text as fallback.
        private void CopyTexts(IHudPlanetCardView view)
        {
            string header = Text(_hud.planetInfoHeaderText);
            // Example: the header "ABC: Def" gives the caption "ABC:" with the colon kept and the
            // name "Def"; a header with no colon gives an empty caption.
            int colon = header.IndexOf(':');
            if (colon >= 0)
            {
                view.SetHeader(header.Substring(0, colon + 1), header.Substring(colon + 1).Trim());
            }
            else
            {
                view.SetHeader(string.Empty, header.Trim());
            }

            // The summary goes through FacilitySecurityText.WithoutStatus before reaching the
            // view, while the security line reaches it separately through SetSecurity.
            view.SetSummary(ZENRIRIXCore.Modules.Security.FacilitySecurityText.WithoutStatus(Text(_hud.planetInfoSummaryText)));
            view.SetRisk(_riskCaption != null ? Text(_riskCaption) : StockRiskCaption,
                Text(_hud.planetRiskLevelText));
        }

        private static string Text(TMP_Text text)
        {
            return text != null ? (text.text ?? string.Empty) : string.Empty;
        }
    }
}
