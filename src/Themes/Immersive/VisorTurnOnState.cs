namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Visor parts that fade in one after another. Each multiplies the alpha its
/// own writer computed; switching away cancels it and the theme's cached look
/// is reapplied.
/// </summary>
internal enum VisorTurnOnPart
{
    None,
    Hotbar,
    Top,
    Lower,
    Compass,
    Hidden
}

internal sealed class VisorTurnOnState
{
    internal bool Running { get; private set; }

    private float _start;

    internal void Arm(float now, bool themeIsImmersive)
    {
        _start = now;
        Running = themeIsImmersive;
    }

    internal void Cancel() { Running = false; }

    internal void Expire(float now)
    {
        // The turn-on lasts 2 s from Arm, and the hotbar reaches full at 1.99 s, just inside it.
        if (Running && now - _start >= 2f) Running = false;
    }

    internal float Apply(VisorTurnOnPart part, float source, float now)
    {
        // Expiring on each read means a read after 2 s returns the source unscaled, even if no
        // canvas render has expired the state yet.
        Expire(now);
        return Running && part != VisorTurnOnPart.None
            ? source * VisorTurnOnModel.Level(part, now - _start)
            : source;
    }
}
