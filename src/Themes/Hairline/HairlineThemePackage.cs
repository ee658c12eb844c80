using System;
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Shared;
namespace SYVADEX.Themes.Hairline;

/// <summary>
/// Hairline - a theme package over the stock HUD.
/// </summary>
internal sealed class HairlineThemePackage : HudThemePackage
{
	/// <summary>
	/// The prefab keys Hairline renders from. When any is missing,
	/// <see cref="IsAvailable"/> goes false.
	/// </summary>
	internal static readonly IReadOnlyList<string> RequiredPrefabKeys = System.Array.AsReadOnly(new string[15] { "Vitals", "Hotbar", "Clock", "Scan", "Notifications", "ControlTips", "ContractCard", "Chat", "RoundEnd", "QuotaBanners", "DeskSale", "PlanetCard", "Loading", "PickupRows", "DeathScreen" });

	private readonly HudRendererCache _renderers;

	private readonly IThemePrefabAssets _assets;

	/// <summary>Uses the process theme bundle as the prefab source.</summary>
	internal HairlineThemePackage()
		: this(ThemeBundlePrefabAssets.Instance)
	{
	}

	/// <param name="assets">
	/// Where the prefabs come from - the process bundle in production (the
	/// parameterless constructor), an in-memory set in tests.
	/// </param>
	internal HairlineThemePackage(IThemePrefabAssets assets)
		: base(HudTheme.Hairline, "Hairline")
	{
		// A null asset source throws here rather than on first draw.
		_assets = assets ?? throw new ArgumentNullException(nameof(assets));
		// Dictionary.Add throws on a duplicate key, so registering one surface from two groups
		// fails construction.
		Dictionary<HudSurface, Func<HudSurfaceRenderer>> factories = new Dictionary<HudSurface, Func<HudSurfaceRenderer>>();
		RegisterGameplayRenderers(factories);
		RegisterChromeRenderers(factories);
		RegisterEventRenderers(factories);
		RegisterRoundEndRenderers(factories);
		RegisterContractRenderers(factories);
		RegisterUpgradesRenderers(factories);
		// Registration stores lambdas only. Prefab sources and parents are looked up when a
		// factory is invoked, not here.
		_renderers = new HudRendererCache(factories);
	}

	/// <summary>
	/// Re-evaluated on every read, so a VR session or a missing prefab turns the theme off at that
	/// point.
	/// </summary>
	public override bool IsAvailable => CanDraw(_assets);

	public override HudSurfaceRenderer GetRenderer(HudSurface surface)
	{
		return _renderers.Get(surface);
	}

	/// <summary>
	/// Whether the current client can use the Hairline prefab renderers: not
	/// under VR and with every required prefab present.
	/// </summary>
	/// <param name="assets">Where the prefabs come from (the process bundle in production).</param>
	/// <returns><c>true</c> when the renderers may draw.</returns>
	internal static bool CanDraw(IThemePrefabAssets assets)
	{
		// The VR check comes first, and under VR the prefab completeness check is not run.
		return !LcvrSession.InVr && assets.IsThemePrefabComplete(HudTheme.Hairline, RequiredPrefabKeys);
	}

	/// <summary>Registers the HUD element renderers (vitals, hotbar and clock prefab instances, and the hide-only renderers that follow them) into the shared factory map.</summary>
	private void RegisterGameplayRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		// The parent is passed as a delegate so it is resolved when the renderer needs it, not
		// when the renderer is made.
		map.Add(HudSurface.Vitals, () => new HudVitalsPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Vitals"), () => _assets.PrefabParent(HudSurface.Vitals)));
		map.Add(HudSurface.Hotbar, () => new HudHotbarPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Hotbar"), () => _assets.PrefabParent(HudSurface.Hotbar)));
		// The right-hand controls hide only while the vitals renderer holds a live attachment.
		map.Add(HudSurface.UtilitySlot, () => new HudHideOnlyRenderer(() => Draws(HudSurface.Vitals)));
		map.Add(HudSurface.Clock, () => new HudClockPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Clock"), () => _assets.PrefabParent(HudSurface.Clock)));
		// The right clock hides only while the left clock renderer holds a live attachment.
		map.Add(HudSurface.CompassStrip, () => new HudHideOnlyRenderer(() => Draws(HudSurface.Clock)));
	}


	/// <summary>Registers the chrome renderers (chat box and control tips) into the shared factory map.</summary>
	private void RegisterChromeRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		map.Add(HudSurface.Chat, () => new HudChatPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Chat"), () => _assets.PrefabParent(HudSurface.Chat)));
		map.Add(HudSurface.ControlTips, () => new HairlineControlTipsRenderer(_assets));
	}


	/// <summary>Registers the event-screen renderers (drop-off, desk sale, planet card, loading, notifications, scan, pickup rows and death screen) into the shared factory map.</summary>
	private void RegisterEventRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		map.Add(HudSurface.ScrapPopup, () => new HairlineDropOffRenderer());
		map.Add(HudSurface.DeskSale, () => new HudDeskSalePrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "DeskSale"), () => _assets.PrefabParent(HudSurface.DeskSale)));
		map.Add(HudSurface.PlanetCard, () => new HudPlanetCardPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "PlanetCard"), () => _assets.PrefabParent(HudSurface.PlanetCard)));
		map.Add(HudSurface.Loading, () => new HudLoadingPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Loading"), () => _assets.PrefabParent(HudSurface.Loading)));
		map.Add(HudSurface.Notifications, () => new HudNotificationPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Notifications"), () => _assets.PrefabParent(HudSurface.Notifications)));
		map.Add(HudSurface.Scan, () => new HudScanPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "Scan"), () => _assets.PrefabParent(HudSurface.Scan), HairlineScanLook.ClassColors, HairlineStyle.Ink));
		map.Add(HudSurface.PickupRows, () => new HudPickupRowsPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "PickupRows"), () => _assets.PrefabParent(HudSurface.PickupRows), HairlineStyle.HeadAlpha, HairlineStyle.InkDim.a));
		map.Add(HudSurface.DeathScreen, () => new HudDeathScreenPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "DeathScreen"), () => _assets.PrefabParent(HudSurface.DeathScreen), HairlineStyle.InkDim.a));
	}


	/// <summary>Registers the round-end renderers (endgame report, update banner, quota log and quota banners) into the shared factory map.</summary>
	private void RegisterRoundEndRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		// One sprite cache is shared by every report renderer this factory makes, so each state
		// sprite is looked up once per package.
		RoundEndStateSprites states = new RoundEndStateSprites();
		// The three round-end panels all build from the same "RoundEnd" prefab and differ only in
		// panel and options.
		map.Add(HudSurface.RoundEndReport, () => new HudRoundEndPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "RoundEnd"), HudRoundEndPanel.Report, EndgameCardRoot, ReportPage, HairlineRoundEndStock.Endgame, stampReset: true, states.Of));
		map.Add(HudSurface.RoundEndXp, () => new HudRoundEndPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "RoundEnd"), HudRoundEndPanel.Xp, EndgameCardRoot, stockFind: HairlineRoundEndStock.Endgame, stampReset: true) { RankTierColor = HairlineRankTierColors.Of });
		map.Add(HudSurface.RoundEndPenalty, () => new HudRoundEndPrefabRenderer(_assets.PrefabSource(HudTheme.Hairline, "RoundEnd"), HudRoundEndPanel.Fines, EndgameCardRoot, stockFind: HairlineRoundEndStock.Endgame, stampReset: true));
		// The quota renderer takes both the "RoundEnd" and the "QuotaBanners" prefabs.
		map.Add(HudSurface.RoundEndQuota, () => new HairlineQuotaRenderer(_assets.PrefabSource(HudTheme.Hairline, "RoundEnd"), _assets.PrefabSource(HudTheme.Hairline, "QuotaBanners"), () => _assets.PrefabParent(HudSurface.Quota)));
	}


	/// <summary>Registers the mod-panel renderers - contract card and escalation belt - into the shared factory map.</summary>
	private void RegisterContractRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		map.Add(HudSurface.ContractCard, () => new HairlineContractCardRenderer(_assets.PrefabSource(HudTheme.Hairline, "ContractCard")));
		map.Add(HudSurface.EscalationBelt, () => new HairlineEscalationBeltRenderer());
	}


	/// <summary>Registers the upgrades-strip renderers - token strip, minimap, ammo counter, player menu and perk status strip - into the shared factory map.</summary>
	private void RegisterUpgradesRenderers(Dictionary<HudSurface, Func<HudSurfaceRenderer>> map)
	{
		map.Add(HudSurface.UpgradesTokenStrip, () => new HairlineTokenStripRenderer());
		map.Add(HudSurface.MinimapViewport, () => new HairlineMinimapRenderer());
		map.Add(HudSurface.AmmoCounter, () => new HairlineAmmoRowRenderer());
		map.Add(HudSurface.PlayerMenu, () => new HairlinePlayerMenuRenderer());
		map.Add(HudSurface.PerkStatusStrip, () => new HairlinePerkStatusRenderer());
	}


	/// <summary>Whether a carrier renderer currently holds a live prefab attachment.</summary>
	private bool Draws(HudSurface carrier)
	{
		// False when the carrier's renderer is not a prefab renderer or has no live attachment.
		return _renderers.Get(carrier) is HudPrefabRenderer prefab && prefab.HasLiveAttachment;
	}

	/// <summary>Resolves the endgame stats animator's transform, but only for roots
	/// under it - other roots get <c>null</c>.</summary>
	private static Transform EndgameCardRoot(Transform root)
	{
		// Before the HUD manager exists, or without a stats animator, every root resolves to null.
		HUDManager manager = HUDManager.Instance;
		Transform endgameStats = manager != null && manager.endgameStatsAnimator != null ? manager.endgameStatsAnimator.transform : null;
		// IsChildOf is also true for the stats transform itself, so that root resolves to itself.
		return endgameStats != null && root != null && root.IsChildOf(endgameStats) ? endgameStats : null;
	}

	/// <summary>Resolves the report page child ("Text") from the live card root.</summary>
	private static Transform ReportPage(Transform root)
	{
		Transform card = EndgameCardRoot(root);

		// Only a direct child named "Text" is found.
		return card != null ? card.Find("Text") : null;
	}

	/// <summary>
	/// Lazily loads the three per-state sprites, once a state is asked for.
	/// States outside the three names hand back <c>null</c> without loading anything.
	/// </summary>
	private sealed class RoundEndStateSprites
	{
		private readonly Sprite[] _sprites = new Sprite[States.Length];

		private readonly bool[] _looked = new bool[States.Length];

		/// <summary>
		/// States and SpriteNames pair by index; for example, "dead" loads "card-failed".
		/// </summary>
		private static readonly string[] States = { "alive", "dead", "missing" };

		private static readonly string[] SpriteNames = { "card-done", "card-failed", "card-warning" };

		internal Sprite Of(string state)
		{
			int index = Array.IndexOf(States, state);
			if (index < 0)
			{
				return null;
			}

			Sprite sprite = _sprites[index];
			// Reloads when the state was never looked up, or when a cached sprite has since been
			// destroyed. A lookup that returned null is remembered and not retried.
			if (!_looked[index] || (sprite is not null && sprite == null))
			{
				sprite = HairlineStyle.Sprite(SpriteNames[index]);
				_sprites[index] = sprite;
				_looked[index] = true;
			}

			return sprite;
		}
	}
}
