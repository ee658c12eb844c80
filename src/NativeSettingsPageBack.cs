namespace SYVADEX
{
    /// <summary>
    /// Settings back action: discards registered candidates, then reports whether the dirty flag may clear.
    /// </summary>
    internal static class NativeSettingsPageBack
    {
        internal static bool Run(
            NativeSettingsRegistry registry,
            NativeSettingsDirtyLedger ledger,
            bool flagSet)
        {
            // The discard runs whatever the flag is; the ledger's answer is returned unchanged.
            registry.Discard();
            return ledger.MayClear(flagSet);
        }
    }
}
