using BepInEx.Configuration;

namespace SYVADEX
{
    // Developer-only visor FX config entries, bound on the pilot run only.
    internal static class VisorPostFxSettings
    {
        internal const string ConfigSection = "Visor FX";

        internal static BepInEx.Configuration.ConfigEntry<VisorDebugView> DebugViewEntry { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> DebugBreathEntry { get; private set; }

        // Falls back to Final for an unbound entry or an out-of-range value.
        internal static VisorDebugView DebugView
        {
            get
            {
                // Values outside 0 through 3 are treated as Final by the range check below.
                VisorDebugView view = (VisorDebugView)(DebugViewEntry != null ? (int)DebugViewEntry.Value : 0);
                return (int)view < 0 || (int)view > 3 ? VisorDebugView.Final : view;
            }
        }

        internal static void BindConfig(ConfigFile config)
        {
            // Binding happens once, and only on the pilot run. Otherwise both entries stay null,
            // and DebugView and TakeDebugBreath fall back to their defaults.
            if (DebugViewEntry != null || config == null || !PilotConfigReload.IsPilotRun())
            {
                return;
            }
            DebugViewEntry = config.Bind(ConfigSection, "Visor Debug View", VisorDebugView.Final,
                "Developer view of the visor post-process, not a player setting. Final is the normal picture. Frame tints the copied frame cyan, RainHeight shows the rain height map in blue, RimMask shows the helmet rim mask in magenta.");
            DebugBreathEntry = config.Bind(ConfigSection, "Visor Debug Breath", false,
                "Developer trigger, not a player setting. Set to true to start one helmet breath as if the stamina had run out twice; it reads back false once taken.");
        }

        // Returns true once per toggle to true, and sets the entry back to false.
        internal static bool TakeDebugBreath()
        {
            if (DebugBreathEntry == null || !DebugBreathEntry.Value)
            {
                return false;
            }
            // Resetting the entry before returning makes each toggle fire exactly once.
            DebugBreathEntry.Value = false;
            return true;
        }
    }
}
