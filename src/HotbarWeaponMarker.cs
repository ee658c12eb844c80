/*
 * Reports whether an item has a component of a type from BetterArmory, found by name so nothing
 * references that assembly at build time. The lookup runs once, on the first call to Marks, and
 * its outcome is cached, including a failure. If the plugin id is absent, the type is missing, or
 * the type is not a Component, the marker stays null and Marks returns false for every item.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SYVADEX
{
    /// <summary>
    /// Tells whether an item carries BetterArmory's weapon component, resolved by reflection so
    /// the hotbar works without that mod.
    /// </summary>
    internal static class HotbarWeaponMarker
    {
        private const string AssemblyName = "BetterArmory";
        private const string TypeName = "ZENRIRIXUpgrades.Weapons.ZENRIRIXWeaponItem";

        /// <summary>
        /// Set at the start of Resolve, so a failed lookup is never retried and its warning is
        /// logged at most once.
        /// </summary>
        private static bool _resolved;
        private static Type _marker;

        internal static bool Marks(Component item)
        {
            if (!_resolved)
            {
                Resolve();
            }
            // With no marker, this returns false without calling GetComponent on the item.
            return _marker != null && item.GetComponent(_marker) != null;
        }

        private static void Resolve()
        {
            _resolved = true;
            if (!Chainloader.PluginInfos.ContainsKey("com.zenririx.betterarmory"))
            {
                return;
            }

            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // The search stops at the first assembly with this name that contains the type. A
                // same-named assembly without the type does not end the loop.
                for (int i = 0; i < assemblies.Length && _marker == null; i++)
                {
                    if (string.Equals(assemblies[i].GetName().Name, AssemblyName, StringComparison.Ordinal))
                    {
                        _marker = assemblies[i].GetType(TypeName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                _marker = null;
                UiPlugin.Log?.LogWarning("[SYVADEX] BetterArmory " + TypeName + " could not be read ("
                    + ex.Message + "); the hotbar treats every shotgun as stock.");
                return;
            }

            // GetComponent(Type) needs a Component type, so any other type is discarded along with
            // a missing one.
            if (_marker == null || !typeof(Component).IsAssignableFrom(_marker))
            {
                _marker = null;
                UiPlugin.Log?.LogWarning("[SYVADEX] BetterArmory " + TypeName
                    + " was not found; the hotbar treats every shotgun as stock.");
            }
        }
    }
}
