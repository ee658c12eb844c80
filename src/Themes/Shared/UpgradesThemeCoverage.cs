/*
 * Keeps a static list of registered root transforms. ThemeOwnsTransform reports whether a target
 * is one of these roots or lies below one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SYVADEX.Themes.Shared
{
    // The roots whose upgrade targets a theme has already painted, so the
    // palette sweep leaves them alone.
    internal static class UpgradesThemeCoverage
    {
        private static readonly List<Transform> Roots = new List<Transform>(5);

        internal static void Register(Transform root)
        {
            // Only a real null reference is skipped, so a destroyed root can still be added.
            // Duplicates are kept, and each Unregister removes a single copy, searching from the
            // end.
            if (!ReferenceEquals(root, null))
            {
                Roots.Add(root);
            }
        }

        internal static void Unregister(Transform root)
        {
            for (int i = Roots.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(Roots[i], root))
                {
                    Roots.RemoveAt(i);
                    return;
                }
            }
        }

        internal static bool ThemeOwnsTransform(Transform target)
        {
            if (Roots.Count == 0 || target == null)
            {
                return false;
            }

            for (int i = 0; i < Roots.Count; i++)
            {
                Transform root = Roots[i];
                // Destroyed roots compare equal to null under Unity's == and are skipped.
                // IsChildOf is also true for the root itself.
                if (root != null && target.IsChildOf(root))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
