/*
 * Chooses, for each HUD surface, which renderer the Immersive theme offers, returning null
 * wherever it does not draw that surface. Most surfaces come from the surface registry and are
 * offered only when the theme bundle holds the mesh parts that renderer needs. The compass strip
 * and utility slot get hide-only renderers whose conditions query the registry when they run, and
 * the player menu and token strip use renderers the package owns. A static hold, set at report
 * start and cleared at round end, blanks three round-end surfaces and the token strip, and each
 * change to it calls HudThemePackages.RefreshRenderers. The name arrays at the end list the bundle
 * meshes each check requires, and Part turns one such mesh into a VisorMeshPart.
 */
using System;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Immersive
{
    internal sealed class ImmersiveThemePackage : HudThemePackage
    {
        /// <summary>
        /// Mesh names looked up in the Immersive theme bundle; they are grouped into the
        /// required-part arrays at the end of the class.
        /// </summary>
        internal const string VitalsStatic = "vitals-static";
        internal const string HealthFill = "vitals-health-fill";
        internal const string HealthRest = "vitals-health-rest";
        internal const string StaminaFill = "vitals-stamina-fill";
        internal const string StaminaRest = "vitals-stamina-rest";
        internal const string UtilityOutline = "utility-outline";
        internal const string UtilitySelected = "utility-outline-selected";
        internal const string ChatSpine = "chat-spine";
        internal const string ChatTypingLine = "chat-typing-line";
        internal const string ChatMarker = "chat-marker";
        internal const string ChatCaret = "chat-caret";
        internal const string MoonCardLeader = "moon-card-leader";
        internal const string MoonCardBolt = "moon-card-weather-bolt";
        internal const string MoonCardCaret = "moon-card-caret";
        internal const string MoonCardGlobe = "moon-card-globe";
        internal const string MoonCardRim = "moon-card-globe-rim";
        internal const string ContractLine = "contract-line";
        internal const string ContractStartTick = "contract-start-tick";
        internal const string ContractEndTick = "contract-end-tick";
        internal const string ContractBoxOpen = "contract-box-open";
        internal const string ContractBoxDone = "contract-box-done";
        internal const string ContractBoxFailed = "contract-box-failed";
        internal const string ContractCaretTitle = "contract-caret-title";
        internal const string ContractCaretGoal = "contract-caret-goal";
        /// <summary>
        /// Per instance, so the missing-contract-parts message is logged once per package rather
        /// than on every lookup.
        /// </summary>
        private bool _contractPartsLogged;
        internal const string ChargeTick0 = "charge-bar-tick-0";
        internal const string ChargeTick1 = "charge-bar-tick-1";
        internal const string ChargeTick2 = "charge-bar-tick-2";
        internal const string ChargeTick3 = "charge-bar-tick-3";
        internal const string ChargeTick4 = "charge-bar-tick-4";
        internal const string ChargeTick5 = "charge-bar-tick-5";
        internal const string ChargeTick6 = "charge-bar-tick-6";
        internal const string ChargeTick7 = "charge-bar-tick-7";
        internal const string ChargeTick8 = "charge-bar-tick-8";
        internal const string ChargeTick9 = "charge-bar-tick-9";
        internal const string AmmoFilled = "ammo-bar-filled-0";
        internal const string AmmoOpen = "ammo-bar-open-0";
        internal const string WarningTriangle = "warning-triangle";
        internal const string WarningTriangleSmall = "warning-small-triangle";
        /// <summary>
        /// True only when the bundle has all ten charge ticks and both ammo meshes.
        /// </summary>
        internal static bool DrawsHotbarBars(IThemePrefabAssets assets)
        {
            return assets.HasMeshes(HudTheme.Immersive, HotbarBarParts);
        }

        internal static bool DrawsWarningTriangleSmall(IThemePrefabAssets assets)
        {
            return assets.HasMeshes(HudTheme.Immersive, WarningTriangleSmallParts);
        }

        /// <summary>
        /// Static, so the hold is shared by every package instance and stays until OnRoundOver or a
        /// later report start changes it.
        /// </summary>
        internal static bool HoldsRoundEndStock { get; private set; }
        internal static void OnReportStart(bool immersiveSaved, bool frameDraws)
        {
            // Hold only when immersiveSaved is true and frameDraws is false; with true and false
            // the hold turns on, and the report, XP and penalty surfaces and the token strip
            // return null.
            HoldRoundEndStock(immersiveSaved && !frameDraws);
        }

        internal static void OnRoundOver()
        {
            HoldRoundEndStock(false);
        }

        private static void HoldRoundEndStock(bool hold)
        {
            // Skipping an unchanged value avoids a renderer refresh on every repeated call.
            if (HoldsRoundEndStock == hold)
                return;

            HoldsRoundEndStock = hold;
            HudThemePackages.RefreshRenderers();
        }

        private readonly IThemePrefabAssets _assets;
        private readonly ImmersiveSurfaceRegistry _frame;
        private readonly VisorRoundEndTokenStripRenderer _tokens = new VisorRoundEndTokenStripRenderer();
        private readonly HudHideOnlyRenderer _compass;
        private readonly HudHideOnlyRenderer _utility;
        private readonly VisorPlayerMenuRenderer _menu = new VisorPlayerMenuRenderer();

        internal ImmersiveThemePackage(IThemePrefabAssets assets, ImmersiveSurfaceRegistry frame)
            : base(HudTheme.Immersive, "Immersive")
        {
            if (assets == null)
                throw new ArgumentNullException("assets");

            if (frame == null)
                throw new ArgumentNullException("frame");

            _assets = assets;
            _frame = frame;
            // The lambdas query the registry each time they run instead of capturing an answer at
            // construction, and Carries does not itself trigger the deferred scan.
            _compass = new HudHideOnlyRenderer(() => _frame.Carries(HudSurface.Clock));
            // The toolbelt is hidden only when both the Vitals and Hotbar renderers have
            // a live attachment.
            _utility = new HudHideOnlyRenderer(() => _frame.Carries(HudSurface.Vitals) && _frame.Carries(HudSurface.Hotbar));
        }

        public override bool IsAvailable
        {
            // Availability uses the Hairline package's check on the same assets, not any of the
            // Immersive mesh lists below.
            get { return HairlineThemePackage.CanDraw(_assets); }
        }

        public override HudSurfaceRenderer GetRenderer(HudSurface surface)
        {
            switch (surface)
            {
                // These surfaces need no bundle meshes of their own: the registry's renderer is
                // returned as is, or null while the frame is not drawing.
                case HudSurface.ControlTips:
                case HudSurface.Hotbar:
                case HudSurface.Compass:
                case HudSurface.DeskSale:
                case HudSurface.Clock:
                case HudSurface.MinimapViewport:
                case HudSurface.PerkStatusStrip:
                case HudSurface.ScrapPopup:
                    return _frame.For(surface);

                case HudSurface.CompassStrip:
                    // There is no compass to sink into without the carrying surface.
                    return _frame.For(HudSurface.Clock) == null ? null : _compass;

                case HudSurface.DeathScreen:
                case HudSurface.Notifications:
                    return Notice(surface);

                case HudSurface.Vitals:
                    return Vitals();

                case HudSurface.Chat:
                    return Chat();

                case HudSurface.PlanetCard:
                    return PlanetCard();

                case HudSurface.ContractCard:
                    return ContractCard();

                case HudSurface.UtilitySlot:
                    // Both require the vitals renderer and its meshes, so a bundle lacking
                    // MeshParts drops the utility slot and the loading surface as well.
                    return Vitals() == null ? null : _utility;

                case HudSurface.Loading:
                    return Vitals() == null ? null : _frame.For(surface);

                case HudSurface.Scan:
                    return Scan();

                case HudSurface.PlayerMenu:
                    // The menu renderer belongs to the package and depends only on the frame
                    // drawing, with no mesh check.
                    return _frame.Draws ? _menu : null;

                case HudSurface.RoundEndReport:
                case HudSurface.RoundEndXp:
                case HudSurface.RoundEndPenalty:
                    // Holding stock blanks these three, but the quota below
                    // is not held.
                    return HoldsRoundEndStock ? null : RoundEnd(surface);

                case HudSurface.UpgradesTokenStrip:
                    // The token strip is offered only when the XP renderer and the round-end
                    // meshes are present.
                    return HoldsRoundEndStock || RoundEnd(HudSurface.RoundEndXp) == null ? null : _tokens;

                case HudSurface.RoundEndQuota:
                    // The quota is offered even while the round-end stock is held, though it still
                    // needs RoundEndParts.
                    return RoundEnd(surface);
            }

            // Any surface not listed gets no renderer from this package.
            return null;
        }

        private VisorFrameRenderer Notice(HudSurface surface)
        {
            VisorFrameRenderer renderer = _frame.For(surface);
            // Notices are offered only when the bundle also has the warning-triangle mesh.
            return renderer != null && _assets.HasMeshes(HudTheme.Immersive, NoticeMeshParts) ? renderer : null;
        }

        private VisorFrameRenderer Scan()
        {
            VisorFrameRenderer renderer = _frame.For(HudSurface.Scan);
            // The scan also draws the warning triangle, so both mesh sets must be in the
            // bundle.
            return renderer != null && _assets.HasMeshes(HudTheme.Immersive, ScanMeshParts) && _assets.HasMeshes(HudTheme.Immersive, NoticeMeshParts) ? renderer : null;
        }

        private VisorFrameRenderer Vitals()
        {
            VisorFrameRenderer renderer = _frame.For(HudSurface.Vitals);
            // MeshParts is checked here, so every surface that depends on Vitals inherits this
            // requirement.
            return renderer != null && _assets.HasMeshes(HudTheme.Immersive, MeshParts) ? renderer : null;
        }

        private VisorFrameRenderer Chat()
        {
            VisorFrameRenderer renderer = _frame.For(HudSurface.Chat);
            return renderer != null && _assets.HasMeshes(HudTheme.Immersive, ChatMeshParts) ? renderer : null;
        }

        private VisorFrameRenderer ContractCard()
        {
            VisorFrameRenderer renderer = _frame.For(HudSurface.ContractCard);
            if (renderer == null)
                return null;

            // A bundle missing any contract part makes this return null on every call, while the
            // flag limits the log message to the first such call.
            if (_assets.HasMeshes(HudTheme.Immersive, ContractCardMeshParts))
                return renderer;

            if (!_contractPartsLogged)
            {
                _contractPartsLogged = true;
                UiPlugin.Log?.LogInfo("[SYVADEX] Immersive contract card: the theme bundle lacks a card part (a bundle from before the checklist boxes), so the frame does not draw the contract card.");
            }

            return null;
        }

        private VisorFrameRenderer RoundEnd(HudSurface surface)
        {
            VisorFrameRenderer renderer = _frame.For(surface);
            // All round-end surfaces share one requirement: the ten charge ticks and both warning
            // triangles.
            return renderer != null && _assets.HasMeshes(HudTheme.Immersive, RoundEndParts) ? renderer : null;
        }

        private VisorFrameRenderer PlanetCard()
        {
            VisorFrameRenderer renderer = _frame.For(HudSurface.PlanetCard);
            // The planet card also requires the vitals surface, so it passes Vitals' mesh check as
            // well as its own moon-card parts.
            return renderer != null && Vitals() != null && (_assets.HasMeshes(HudTheme.Immersive, MoonCardParts))
                ? renderer
                : null;
        }

        internal static VisorMeshPart Part(string name)
        {
            Mesh mesh;
            // Returns null when the bundle lacks the named mesh, so callers must handle a missing
            // part.
            if (!UiThemeBundle.TryGetMesh(HudTheme.Immersive, name, out mesh))
                return null;

            // Carries the vertex positions, 32-bit colors, second UV channel and triangle indices;
            // no other mesh data goes into the part.
            return new VisorMeshPart(name, mesh.vertices, mesh.colors32, mesh.uv2, mesh.triangles);
        }

        /// <summary>
        /// Required for Vitals and, through it, for the utility slot, the loading surface and the
        /// planet card.
        /// </summary>
        internal static readonly string[] MeshParts = {
            VitalsStatic, HealthFill, HealthRest, StaminaFill, StaminaRest, UtilityOutline, UtilitySelected
        };
        internal static readonly string[] ChatMeshParts = {
            ChatSpine, ChatTypingLine, ChatMarker, ChatCaret
        };
        internal static readonly string[] MoonCardParts = {
            MoonCardLeader, MoonCardBolt, MoonCardCaret, MoonCardGlobe, MoonCardRim
        };
        internal static readonly string[] ContractCardMeshParts = {
            ContractLine, ContractStartTick, ContractEndTick, ContractBoxOpen, ContractBoxDone,
            ContractBoxFailed, ContractCaretTitle, ContractCaretGoal
        };
        internal static readonly string[] HotbarBarParts = {
            ChargeTick0, ChargeTick1, ChargeTick2, ChargeTick3, ChargeTick4,
            ChargeTick5, ChargeTick6, ChargeTick7, ChargeTick8, ChargeTick9,
            AmmoFilled, AmmoOpen
        };
        internal static readonly string[] NoticeMeshParts = { WarningTriangle };
        internal static readonly string[] WarningTriangleSmallParts = { WarningTriangleSmall };
        internal static readonly string[] ScanMeshParts = { "scan-ring", "scan-diamond" };
        /// <summary>
        /// Shares the charge ticks with HotbarBarParts but replaces the ammo meshes with both
        /// warning triangles.
        /// </summary>
        internal static readonly string[] RoundEndParts = {
            ChargeTick0, ChargeTick1, ChargeTick2, ChargeTick3, ChargeTick4,
            ChargeTick5, ChargeTick6, ChargeTick7, ChargeTick8, ChargeTick9,
            WarningTriangle, WarningTriangleSmall
        };
    }
}
