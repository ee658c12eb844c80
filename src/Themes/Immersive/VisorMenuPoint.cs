namespace SYVADEX.Themes.Immersive
{
    /// <summary> A point in the menu panel's anchored space, without engine types. </summary>
    internal readonly struct VisorMenuPoint
    {
        internal readonly float X, Y;
        internal VisorMenuPoint(float x, float y) { X = x; Y = y; }
    }
}
