namespace SYVADEX.Themes.Immersive
{
    /// <summary> The vitals block's visor readings, fed by the player HUD controller. </summary>
    internal interface IVisorVitalsView
    {
        void SetAlpha(float alpha);
        void SetUtilitySelected(bool selected);
        void SetUtilityGauge(VisorHotbarGauge gauge);
        void SetLoad(int pounds);
        void SetOxygen(VisorHotbarGauge gauge);
    }
}
