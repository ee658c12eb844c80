using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Shared
{
    /// <summary>
    /// The theme bundles' prefabs and meshes and the HUD's prefab parents, as the theme packages
    /// read them; ThemeBundlePrefabAssets is the live one.
    /// </summary>
    internal interface IThemePrefabAssets
    {
        /// <summary>True when the theme's bundle holds a prefab for every key.</summary>
        bool IsThemePrefabComplete(HudTheme theme, IReadOnlyList<string> keys);

        /// <summary>True when the theme's bundle holds every named mesh.</summary>
        bool HasMeshes(HudTheme theme, IReadOnlyList<string> names);

        IHudPrefabSource PrefabSource(HudTheme theme, string key);

        Transform PrefabParent(HudSurface surface);
    }
}
