// Stand-in for three other mods the plug-in looks for by GUID or reflection (job 62, mod compatibility), only as far
// as its paths need them present: the emote mod's menu flag (found by type name), the VR mod's session flag (found
// by type name once its GUID is announced; the headset is a device, so the session is in VR while the mod is
// announced) and the clock options of the general-improvements mod (found by GUID in Chainloader.PluginInfos, read
// from its Config). A host makes the clock mod present by adding GeneralImprovementsStandIn to a GameObject; mods
// found by GUID alone it registers as a PluginInfo.
using BepInEx;
using BepInEx.Bootstrap;

namespace TooManyEmotes.UI
{
    public class EmoteMenu
    {
        public static bool isMenuOpen;
    }
}

namespace LCVR.Managers
{
    public static class VRSession
    {
        public static bool InVR => Chainloader.PluginInfos.ContainsKey("io.daxcess.lcvr");
    }
}

[BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.0.0")]
public class GeneralImprovementsStandIn : BaseUnityPlugin
{
    void Awake()
    {
        Config.Bind("UI", "AlwaysShowClock", false, "Always show the clock.");
        Config.Bind("UI", "TwentyFourHourClock", false, "Show the clock in 24-hour time.");
    }
}
