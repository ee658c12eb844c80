namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// The states a player menu owner and its members are read in: selection, hover and focus,
    /// completion, lock, affordability, disabled, danger and dim tones, whether it is a perk node,
    /// and whether it is a record row.
    /// </summary>
    internal struct VisorMenuState
    {
        internal bool Selected, Hovered, Focused;
        internal bool Complete, Locked, CannotAfford, Disabled;
        internal bool Danger, Dim;
        internal bool PerkNode, RecordRow;
    }
}
