namespace SYVADEX.Themes.Immersive;

/// <summary>
/// The round-end page's tables.
/// </summary>
internal static class VisorRoundEndTable {
    /// <summary>
    /// The crew ladder, loosest first; the page takes the first step that ends above the HUD's
    /// bottom, and the last step drops rows. One column puts the status at 390, so the name keeps
    /// 390 − 32.538 − 13.015 = 344.447 and a status word ends before the notes column at 1258.026
    /// (offset 520.607). Two columns put it at 275, past the paired name's 216.703 measure (ends at
    /// 262.256). Note steps are about one and a half note caps.
    /// </summary>
    internal static readonly VisorRoundEndCrewStep[] CrewLadder = {
        new VisorRoundEndCrewStep(1, 36F, 390F, VisorRoundEndNotes.Beside, 21F, 13.711F),
        new VisorRoundEndCrewStep(2, 30F, 275F, VisorRoundEndNotes.Under, 19F, 12.696F),
        new VisorRoundEndCrewStep(2, 26F, 275F, VisorRoundEndNotes.Joined, 19F, 12.696F),
        new VisorRoundEndCrewStep(2, 24F, 275F, VisorRoundEndNotes.Count, 0F, 12.696F),
    };
}
