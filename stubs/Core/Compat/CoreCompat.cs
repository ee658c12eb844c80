// Stand-in for the core mod's ZENRIRIXCompany.Core.Compat.ZENRIRIXUpgradesCompat and
// ZENRIRIXCompany.Core.Pilot.PilotState: whether the Upgrades mod is loaded, and the named sections a module
// registers for the pilot-run state dump.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCompany.Core.Compat
{
    public static class ZENRIRIXUpgradesCompat
    {
        public const string Guid = "com.zenririx.upgrades";

        public static bool IsLoaded => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
    }
}

namespace ZENRIRIXCompany.Core.Pilot
{
    public static class PilotState
    {
        static readonly Dictionary<string, Func<object>> s_sections = new Dictionary<string, Func<object>>();

        /// <summary>Registers (or replaces) the section's snapshot source.</summary>
        public static void Register(string section, Func<object> snapshot) => s_sections[section] = snapshot;
    }
}
