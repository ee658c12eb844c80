using UnityEngine;

namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The one shared belt dock registry.
/// </summary>
internal static class HairlineBeltDocks
{
    /// <summary>
    /// One instance for the whole process. A dock offered by any reader reaches belts joined
    /// anywhere.
    /// </summary>
    internal static readonly HairlineBeltDockRegistry<Transform> Shared = new();
}
