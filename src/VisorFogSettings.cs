/*
 * Binds the visor fog settings in a BepInEx config file and exposes an on/off flag and a clamped
 * strength. Until BindConfig runs, fog reads as disabled and strength as 1.
 */
using BepInEx.Configuration;

namespace SYVADEX;

internal static class VisorFogSettings
{
    internal const string ConfigSection = "Visor FX";

    internal const string StrengthRowId = "zenririx.ui.visor-fog-strength";

    internal const string StrengthSection = "Visor FX";

    internal const string StrengthKey = "Fog Strength";

    internal static ConfigEntry<bool> VisorFog { get; private set; }

    internal static ConfigEntry<float> FogStrength { get; private set; }

    internal static bool Enabled => VisorFog != null && VisorFog.Value;

    internal static float Strength => (FogStrength == null) ? 1f : VisorFogModel.Strength(FogStrength.Value);

    internal static void BindConfig(ConfigFile config)
    {
        if (VisorFog != null || config == null)
        {
            return;
        }

        VisorFog = config.Bind("Visor FX", "Visor Fog", false, "Steam from a burst valve nearby and fog outdoors on foggy moons fog the visor; lights glow through and it clears from the centre; long exposure frosts the edges; standing still indoors fogs the lower glass with your breath. Hidden with Show Visor.");
        FogStrength = config.Bind("Visor FX", "Fog Strength", 1f, new ConfigDescription("Scales the visor fog, steam, breath and frost. 1 is the tuned look, 0 turns them off, 2 doubles them. Needs Visor Fog.", new AcceptableValueRange<float>(0f, 2f)));
    }
}
