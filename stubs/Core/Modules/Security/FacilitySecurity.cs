// Stand-in for the core mod's ZENRIRIXCore.Modules.Security: the facility-security service that a security
// module publishes as capability "zenririx.facility.security", and the helper that takes its status line
// ("FACILITY SECURITY: ...") back out of the planet summary text.
using System;
using System.Linq;

namespace ZENRIRIXCore.Modules.Security
{
    public interface IFacilitySecurityStatus
    {
        event Action Changed;

        /// <summary>False when there is no status to give; resolved says whether this moon's status is known.</summary>
        bool TryGetStatus(out bool resolved, out bool active);
    }

    public static class FacilitySecurityText
    {
        const string StatusPrefix = "FACILITY SECURITY";

        /// <summary>The summary without its facility-security status lines.</summary>
        public static string WithoutStatus(string summary)
        {
            if (string.IsNullOrEmpty(summary)) return summary ?? string.Empty;
            var lines = summary.Split('\n')
                .Where(line => !line.TrimStart().StartsWith(StatusPrefix, StringComparison.OrdinalIgnoreCase));
            return string.Join("\n", lines).TrimEnd();
        }
    }
}
