namespace SYVADEX.Themes.Immersive;

/// <summary>
/// One step of the crew ladder: the columns, the row pitch, where the status sits from the row's
/// x, and how the notes are laid, with their line step and cap.
/// </summary>
internal readonly struct VisorRoundEndCrewStep {
    internal readonly int Columns;
    internal readonly float Pitch, StatusOffset;
    internal readonly VisorRoundEndNotes Notes;
    internal readonly float NoteStep, NoteCap;
    internal VisorRoundEndCrewStep(int columns, float pitch, float statusOffset, VisorRoundEndNotes notes, float noteStep, float noteCap) {
        Columns = columns; Pitch = pitch; StatusOffset = statusOffset; Notes = notes; NoteStep = noteStep; NoteCap = noteCap;
    }
}
