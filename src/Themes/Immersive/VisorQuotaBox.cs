namespace SYVADEX.Themes.Immersive
{
  /// <summary>
  /// A box on the frame plane, y growing downward.
  /// </summary>
  internal struct VisorQuotaBox
  {
    internal float Left, Top, Right, Bottom;
  }
}
