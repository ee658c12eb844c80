// Stand-in for the core mod's ZENRIRIXCore.Modules.ModuleCapabilityRegistry: mods publish a service object
// under a capability name, others look it up by name and hear when one is registered or withdrawn.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules
{
    public static class ModuleCapabilityRegistry
    {
        static readonly Dictionary<string, object> s_capabilities = new Dictionary<string, object>();

        public static event Action<string> CapabilityRegistered;
        public static event Action<string> CapabilityUnregistered;

        /// <summary>Publishes (or replaces) the service under this name.</summary>
        public static void Register(string capability, object service)
        {
            if (capability == null) throw new ArgumentNullException(nameof(capability));
            if (service == null) throw new ArgumentNullException(nameof(service));
            s_capabilities[capability] = service;
            CoreEvents.Raise(CapabilityRegistered, capability, "CapabilityRegistered");
        }

        /// <summary>Withdraws the name only while it still points at this service.</summary>
        public static bool Unregister(string capability, object service)
        {
            if (capability == null || !s_capabilities.TryGetValue(capability, out object current)
                || !ReferenceEquals(current, service)) return false;
            s_capabilities.Remove(capability);
            CoreEvents.Raise(CapabilityUnregistered, capability, "CapabilityUnregistered");
            return true;
        }

        public static bool TryGet<T>(string capability, out T service) where T : class
        {
            service = capability != null && s_capabilities.TryGetValue(capability, out object found) ? found as T : null;
            return service != null;
        }
    }
}
