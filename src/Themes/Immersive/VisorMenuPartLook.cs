namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// How one player menu graphic is drawn: the image's ink and the inks of its outline, rule,
    /// bar and brackets, with the rule's edge, the bracket arm, whether the outline sits outside,
    /// and whether the part hides what lies under it.
    /// </summary>
    internal struct VisorMenuPartLook
    {
        internal VisorMenuInk Image;
        internal VisorMenuInk Outline;
        internal bool OutlineOutside;
        internal VisorMenuInk Rule;
        internal VisorMenuRuleEdge RuleEdge;
        internal VisorMenuInk Bar;
        internal VisorMenuInk Bracket;
        internal float BracketArm;
        internal bool HidesSubtree;
    }
}
