namespace SYVADEX.Themes.Immersive
{
  /// <summary>
  /// The radar's tables: the brightness curve the picture is inked on, and the contacts' styles.
  /// </summary>
  internal static class VisorRadarTable
  {
    /// <summary>
    /// Brightness in, ink level out; the inputs rise strictly. A straight line: the ink is the
    /// picture's own brightness.
    /// </summary>
    internal static readonly float[] CurveIn = { 0f, 1f };
    internal static readonly float[] CurveOut = { 0f, 1f };

    /// <summary>
    /// Strokes are 1.4 wide, as the enemy triangle's stem. Entrances are diamonds with tips 6 from
    /// the centre, the ship and cameras squares 9 on a side, the objective a ring of radius 5;
    /// teammates and other dots are filled dots 6 and 4 across. The enemy alone warns.
    /// </summary>
    internal static VisorRadarMarkStyle Style(VisorRadarMark kind)
    {
      switch (kind)
      {
        case VisorRadarMark.EntranceMain:
        case VisorRadarMark.EntranceFire: return new VisorRadarMarkStyle(6f, 1.4f, 1f, false);
        case VisorRadarMark.Ship:
        case VisorRadarMark.Camera: return new VisorRadarMarkStyle(9f, 1.4f, 1f, false);
        case VisorRadarMark.Objective: return new VisorRadarMarkStyle(5f, 1.4f, 1f, false);
        case VisorRadarMark.Enemy: return new VisorRadarMarkStyle(12f, 1.4f, 1f, true);
        case VisorRadarMark.Teammate: return new VisorRadarMarkStyle(6f, 1.4f, 1f, false);
        case VisorRadarMark.Self: return new VisorRadarMarkStyle(9f, 1f, 1f, false);
        default: return new VisorRadarMarkStyle(4f, 1.4f, 1f, false);
      }
    }
  }
}
