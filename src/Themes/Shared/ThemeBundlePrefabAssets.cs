/*
 * Passes each IThemePrefabAssets call through unchanged, to UiThemeBundle for theme lookups and to
 * GameplayHudHost for the prefab parent. It does this through one instance that holds no state.
 */
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Shared
{
    // IThemePrefabAssets over the theme bundles and the gameplay HUD host.
    internal sealed class ThemeBundlePrefabAssets : IThemePrefabAssets
    {
        internal static readonly ThemeBundlePrefabAssets Instance = new ThemeBundlePrefabAssets();

        /// <summary>
        /// Private, so Instance is the only object of this type.
        /// </summary>
        private ThemeBundlePrefabAssets()
        {
        }

        public bool IsThemePrefabComplete(HudTheme theme, IReadOnlyList<string> keys)
        {
            return UiThemeBundle.IsThemePrefabComplete(theme, keys);
        }

        public bool HasMeshes(HudTheme theme, IReadOnlyList<string> names)
        {
            return UiThemeBundle.HasMeshes(theme, names);
        }

        public IHudPrefabSource PrefabSource(HudTheme theme, string key)
        {
            return UiThemeBundle.PrefabSource(theme, key);
        }

        public Transform PrefabParent(HudSurface surface)
        {
            return GameplayHudHost.PrefabParent(surface);
        }
    }
}
