using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ZENRIRIXCompany.Core.Compat;

namespace SYVADEX
{
    /// <summary>
    /// Reads the number of hotbar slots ZENRIRIXUpgrades has unlocked.
    ///
    /// <para>
    /// Resolved by reflection rather than a reference: UI does not depend on Upgrades and ships
    /// without building against it.
    /// </para>
    /// </summary>
    internal static class HotbarUpgradesSlotBridge
    {
        // Internal types are addressed by name only, so the type is never referenced statically.
        private const string TypeName = "ZENRIRIXUpgrades.Patches.ExtraSlotManager";
        private const string MethodName = "GetUnlockedSlotCount";

        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried on every call.
        /// </summary>
        private static bool _resolved;
        private static bool _warned;
        private static Func<int> _unlockedSlotCount;

        /// <summary>
        /// The count Upgrades reports, or <c>null</c> when it is absent or unreadable. The caller
        /// falls back to the physical inventory so the hotbar keeps working without Upgrades.
        /// </summary>
        internal static int? UnlockedSlotCount()
        {
            if (!_resolved)
            {
                Resolve();
            }
            Func<int> read = _unlockedSlotCount;
            if (read == null)
            {
                return null;
            }
            try
            {
                // The value is passed through unclamped and may be negative or larger than the
                // inventory.
                return read();
            }
            catch (Exception ex)
            {
                // Stop calling a reader that has thrown.
                _unlockedSlotCount = null;
                // All failures share one flag, so only the first one is logged.
                WarnOnce("threw (" + ex.Message + ")");
                return null;
            }
        }

        private static void Resolve()
        {
            _resolved = true;
            // Either the compat flag or the BepInEx plugin id counts as Upgrades being loaded.
            if (!ZENRIRIXUpgradesCompat.IsLoaded && !Chainloader.PluginInfos.ContainsKey("com.zenririx.upgrades"))
            {
                return;
            }

            try
            {
                Type type = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length && type == null; i++)
                {
                    // The first assembly with this simple name is used.
                    if (string.Equals(assemblies[i].GetName().Name, "ZENRIRIXUpgrades",
                        StringComparison.Ordinal))
                    {
                        type = assemblies[i].GetType(TypeName, false);
                    }
                }
                MethodInfo method = type?.GetMethod(MethodName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                // The method must be static, parameterless and return int, or it cannot bind as
                // Func<int>.
                if (method == null || method.ReturnType != typeof(int))
                {
                    WarnOnce("was not found");
                    return;
                }
                _unlockedSlotCount = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), method);
            }
            catch (Exception ex)
            {
                _unlockedSlotCount = null;
                WarnOnce("could not be bound (" + ex.Message + ")");
            }
        }

        private static void WarnOnce(string what)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            UiPlugin.Log?.LogWarning("[SYVADEX] ZENRIRIXUpgrades " + TypeName + "." + MethodName
                + " " + what + "; the hotbar treats every slot as unlocked.");
        }
    }
}
