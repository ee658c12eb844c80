/*
 * Binds the dropout's on/off switch once into the BepInEx config under the Theme section, on by
 * default; On reads false until that binding has happened.
 */
using BepInEx.Configuration;

namespace SYVADEX {
    //Local toggle for the Insanity HUD Dropout.
    internal static class HudDropoutSettings {
        internal const string Key = "Insanity HUD Dropout";

        internal static bool On {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static ConfigEntry<bool> Enabled { get; private set; }

        internal static void BindConfig(ConfigFile config) {
            // A second call or a null config changes nothing, so only the first non-null config is
            // ever used.
            if (Enabled != null || config == null) {
                return;
            }
            Enabled = config.Bind(
                "Theme",
                Key,
                true,
                "In every HUD theme: as insanity sets in, the HUD flickers, then goes dark for a few seconds; longer when insanity comes back or peaks. Off: the HUD never goes dark from insanity.");
        }
    }
}
