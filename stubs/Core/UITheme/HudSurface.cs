// Stand-in for the core mod's ZENRIRIXCompany.Experience.UITheme.HudSurface: the HUD surfaces a theme package
// may draw. The renderer caches and registries of the UI mod are sized 29 and indexed by value, so the 29
// surfaces come first.
namespace ZENRIRIXCompany.Experience.UITheme
{
    public enum HudSurface
    {
        None,
        Vitals,
        Hotbar,
        Chat,
        ControlTips,
        Clock,
        Compass,
        CompassStrip,
        Scan,
        Notifications,
        PlanetCard,
        Loading,
        DeathScreen,
        PickupRows,
        Quota,
        DeskSale,
        ContractCard,
        ScrapPopup,
        UtilitySlot,
        RoundEndReport,
        RoundEndXp,
        RoundEndPenalty,
        RoundEndQuota,
        AmmoCounter,
        EscalationBelt,
        MinimapViewport,
        PerkStatusStrip,
        PlayerMenu,
        UpgradesTokenStrip,
    }
}
