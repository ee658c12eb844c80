namespace SYVADEX.Themes.Hairline;

// Latches a label's setting while color tags are ignored, so Restore hands
// back the value captured by the first unpaired Apply.
internal sealed class HairlineRoundEndColorTags
{
    private bool _applied;
    private bool _original;

    internal HairlineRoundEndColorTags(bool ignore) => Ignores = ignore;

    internal bool Ignores { get; }

    /// <summary>
    /// Forces the setting on while tags are ignored. Without Ignores it passes the live value
    /// through.
    /// </summary>
    internal bool Apply(bool live)
    {
        if (!Ignores)
            return live;

        // An off value seen while latched still overwrites the capture, so that is what Restore
        // hands back.
        if (!_applied || !live)
            _original = live;

        _applied = true;
        return true;
    }

    internal bool Restore(bool live)
    {
        if (!Ignores || !_applied)
            return live;

        _applied = false;
        // A setting switched off since Apply stays off instead of reverting to the capture.
        if (!live)
            return live;

        return _original;
    }
}
