namespace SYVADEX.Themes.Immersive
{
  /// <summary>
  /// A level rule from X0 to X1 at Y, in its ink.
  /// </summary>
  internal struct VisorQuotaRule
  {
    internal float X0, X1, Y;
    internal VisorQuotaInk Ink;
  }
}
