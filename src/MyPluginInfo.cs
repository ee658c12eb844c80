/*
 * Holds the plugin's identity strings as public constants.
 */
using BepInEx;
using BepInEx.Bootstrap;

namespace SYVADEX;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "SYVADEX";

    public const string PLUGIN_NAME = "SYVADEX";

    /// <summary>
    /// A const value is copied into every assembly that uses it when that assembly compiles.
    /// </summary>
    public const string PLUGIN_VERSION = "1.0.3";
}
