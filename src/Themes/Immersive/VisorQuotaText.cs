namespace SYVADEX.Themes.Immersive
{
  /// <summary>
  /// One laid text: its words centred on X at baseline Y, its width, cap, spacing, level and ink.
  /// </summary>
  internal struct VisorQuotaText
  {
    internal string Text;
    internal float X, Y, Width;
    internal float Cap, Spacing, Level;
    internal VisorQuotaInk Ink;
  }
}
