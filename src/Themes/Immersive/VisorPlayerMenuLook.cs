/*
 * Maps a menu element's name, its parent's name and a VisorMenuState to a look: an image ink with
 * an optional outline, bracket, rule or bar for shapes, and ink, spacing, casing and fit floor for
 * text. Of is the entry point for shapes. Live tries rules for specific names in a fixed order,
 * and only when none of them matches does Classify pick a PlayerMenuPart, which Part turns into a
 * look. Text styles text for a role such as the one TextRole returns. InkAlpha turns an ink's kind
 * and level into an alpha, and a few geometry helpers place node names and outlines.
 */
using SYVADEX.Themes.Shared;
using UnityEngine;

namespace SYVADEX.Themes.Immersive
{
    /// <summary>
    /// Immersive's decision about PlayerMenu, made in one place.
    ///
    /// The decision is a function of the part, the name and the state.
    /// </summary>
    internal static class VisorPlayerMenuLook
    {
        internal const string TreeNodePrefix = "TreeNode_";

        internal const string InspectorSection = "DetailView";
        /// <summary>
        /// Classify returns Skip for any name starting with this prefix. Of consults Live first, so
        /// a name that one of Live's rules catches is styled even when it carries this prefix.
        /// </summary>
        internal const string ChromePrefix = "Immersive";

        internal const string NodeNameLine1 = "NameLine1";
        internal const string NodeNameLine2 = "NameLine2";

        internal const string PreviewImage = "PlayerPreviewTexture";

        internal const string RowPlatePrefix = "RowPlate_";
        internal const string FocusTag = "FocusTag";
        internal const string Badge = "Badge";

        /// <summary>Parent of the lock glyph.</summary>
        internal const string LockedGroup = "Locked";

        /// <summary>LIT/DIM line containers and the line-child prefix.</summary>
        internal const string LinesLit = "LinesLit";
        internal const string LinesDim = "LinesDim";
        internal const string LinePrefix = "Line_";

        internal const string PurchaseFlash = "PurchaseFlash";
        internal const string PopupCard = "Card";
        internal const string OkButton = "OkBtn";
        internal const string MetricLine = "MetricLine";

        /// <summary>Prefab roots the clone renames by prefix + "(Clone)".</summary>
        private const string PopupRoot = "Popup";
        private const string TooltipRoot = "Tooltip";
        private const string CloneSuffix = "(Clone)";
        private const string IconPaneName = "IconPane";
        internal const string RecordRowPrefix = "PerformanceRow_";
        private const string ScrollSuffix = "Scroll";
        internal const string HomeCell = "EmployeeFileCell";

        /// <summary>
        /// Besides being the plate fill level, this is the weight the plate colour gets in Mix when
        /// WashedPlate is built.
        /// </summary>
        internal const float PlateLevel = 0.9f;

        internal const float OverlayLevel = 0.7f;

        internal const float BackingLevel = 0.97f;

        internal const float NodeBackingLevel = 1f;
        internal const float BackingOutlineLevel = 0.6f;

        internal const float RecordIconLevel = 0.75f;

        internal const float PlateBracketArm = 30f;
        internal const float PlateBracketLevel = 0.6f;

        /// <summary>
        /// Tile outline levels for a tile that is not blue-selected. Tile checks them in the order
        /// Locked, cannot-afford, Complete, then normal.
        /// </summary>
        internal const float TileNormal = 0.4f;
        internal const float TileSelected = 0.8f;
        internal const float TileComplete = 0.5f;
        internal const float TileLocked = 0.2f;
        internal const float TileCannotAfford = 0.3f;

        /// <summary>The level the accent is poured at when a tile is selected.</summary>
        internal const float WashLevel = 0.1f;

        /// <summary>
        /// Label and tree-node icon levels. LabelLevel and Icon pick Locked first, then Complete,
        /// then normal; Icon uses IconLocked in place of LabelLocked.
        /// </summary>
        internal const float LabelNormal = 0.7f;
        internal const float LabelSelected = 0.8f;
        internal const float LabelComplete = 0.75f;
        internal const float LabelLocked = 0.45f;

        internal const float IconLocked = 0.3f;
        internal const float LockedPrice = 0.35f;

        internal const float FocusOutsetPx = 5f;
        internal const float FocusArmPx = 9f;
        /// <summary>
        /// Besides the focus bracket level, InkAlpha multiplies every Frame, Warning and Accent
        /// level by this value. Changing it dims or brightens all such inks, not just the focus
        /// ring.
        /// </summary>
        internal const float FocusLevel = 0.95f;
        /// <summary>Corner bracket arm (px) and level on the preview surface.</summary>
        internal const float PreviewBracketArm = 16f;
        internal const float PreviewBracketLevel = 0.6f;
        internal const float OkLevel = 0.9f;

        internal const float ValueLevel = 0.9f;
        internal const float HeaderLevel = 0.9f;
        internal const float HeaderRuleLevel = 0.6f;

        internal const float FooterRuleLevel = 0.6f;
        internal const float SectionRuleLevel = 0.4f;
        internal const float MetricRuleLevel = 0.3f;
        internal const float RuleLevel = 0.3f;
        internal const float TierRuleLevel = 0.4f;
        internal const float TrackLevel = 0.25f;
        internal const float MeterLevel = 0.9f;
        internal const float HandleLevel = 0.4f;
        internal const float PipLevel = 0.9f;
        internal const float PipOutlineLevel = 0.6f;

        internal const float HintGlyphLevel = 0.6f;
        internal const float UnderlineLevel = 0.8f;
        internal const float GlyphLevel = 0.9f;
        internal const float GlyphDimLevel = 0.35f;

        internal const float ActionOutline = 0.6f;
        internal const float ActionLabel = 0.9f;
        internal const float ActionDisabled = 0.35f;
        internal const float ActionCannotAfford = 0.3f;

        internal const float SentenceLevel = 0.8f;
        internal const float HintLevel = 0.6f;
        internal const float HintKeyLevel = 0.9f;
        internal const float MetricValueLevel = 0.9f;
        internal const float LockLevel = 0.45f;
        internal const float FlashLevel = 0.6f;
        internal const float LineLevel = 1f;
        internal const float FocusTagLevel = 0.8f;

        /// <summary>
        /// Letter spacing that Text assigns per role. Headers and section headers get TitleSpacing
        /// and values get ValueSpacing, whatever their role.
        /// </summary>
        internal const float TitleSpacing = 14f;
        internal const float LabelSpacing = 9f;
        internal const float ValueSpacing = 5f;

        /// <summary>
        /// FitFloor returns the smaller floor for tree-node name lines and this one for everything
        /// else.
        /// </summary>
        internal const float FitFloorSize = 20f;

        internal const float NodeNameFitFloorSize = 18f;

        internal const bool FitOverflow = true;

        /// <summary>Plex Sans ascent per em; NameBaseline uses it.</summary>
        internal const float PlexAscentEm = 1.025f;

        internal const float PlexCapEm = 0.698f;
        /// <summary>Clearance NameLift keeps above the pips.</summary>
        internal const float NameClearUnits = 3f;
        /// <summary>Frame edge ink width.</summary>
        internal const float StrokePx = 1.6f;

        /// <summary>
        /// Wallet values, Currency and RankXp, are exempt from the warning ink that Text gives
        /// other values under Danger or CannotAfford.
        /// </summary>
        internal static bool IsWallet(string name) => System.Array.IndexOf(WalletNames, name) >= 0;
        /// <summary>
        /// Outside perk nodes the accent follows selection. On a perk node it follows hover or
        /// keyboard focus instead, and Selected is ignored.
        /// </summary>
        internal static bool BlueSelect(in VisorMenuState s) => !s.PerkNode ? s.Selected : s.Hovered || s.Focused;

        /// <summary>
        /// Order matters. Chrome-prefixed names are skipped before the tree-node test, and anything
        /// else falls through to the shared PlayerMenuParts classification. A null name skips the
        /// prefix test and goes to the other two checks.
        /// </summary>
        internal static PlayerMenuPart Classify(string name, string parent)
        {
            if (name != null && name.StartsWith(ChromePrefix, System.StringComparison.Ordinal))
                return PlayerMenuPart.Skip;
            if (IsTreeNode(name))
                return PlayerMenuPart.Card;
            return PlayerMenuParts.Classify(name, parent);
        }

        internal static VisorMenuPartLook Of(string name, string parent, in VisorMenuState s)
        {
            // Live wins when it matches, and its look is returned unchanged. Otherwise the look
            // comes from the generic part for the name and parent.
            if (!Live(name, parent, in s, out VisorMenuPartLook k))
                return Part(Classify(name, parent), name, parent, s);
            return k;
        }

        /// <summary>
        /// Returns true and fills look for names that need a decision of their own, which the part
        /// classification would miss or get wrong. The first matching rule wins, so the same name
        /// can look different under different parents: Plate under a tree node is a plate or a
        /// washed plate, while Plate under a row plate or FocusTag is hidden.
        /// </summary>
        private static bool Live(string name, string parent, in VisorMenuState s,
            out VisorMenuPartLook look)
        {
            look = default;
            // A null name matches no rule, so Of falls back to Part(Classify(null, parent)).
            if (name == null)
                return false;
            if (IsTreeNode(parent))
            {
                switch (name)
                {
                    // The tree node's own plate carries the selection wash through PlateWash.
                    // Part's Card case keeps the node card itself hidden, so only this child shows
                    // the fill.
                    case "Plate": look.Image = Ink(!BlueSelect(in s) ? VisorMenuInkKind.Plate : VisorMenuInkKind.PlateWash); return true;
                    case "Frame": look.Image = Ink(VisorMenuInkKind.Hidden); return true;
                    case "Check": look.Image = Ink(VisorMenuInkKind.Frame, 0.9f); return true;
                    case "Lock":
                    case "Link": look.Image = Ink(VisorMenuInkKind.Frame, 0.45f); return true;
                }
            }
            if (parent == Badge)
            {
                switch (name)
                {
                    // The badge's plate is hidden, but Tile still gives it a state outline, and an
                    // accent wash when BlueSelect holds.
                    case "BadgePlate": look.Image = Ink(VisorMenuInkKind.Hidden); Tile(ref look, in s); return true;
                    case "BadgeFrame": look.Image = Ink(VisorMenuInkKind.Hidden); return true;
                    case "BadgeCheck": look.Image = Ink(VisorMenuInkKind.Frame, 0.9f); return true;
                    case "BadgeLock": look.Image = Ink(VisorMenuInkKind.Frame, 0.45f); return true;
                }
            }
            if (IsRowPlate(name)) { Tile(ref look, in s); return true; }
            if ((name == "Plate" || name == "Frame") && (IsRowPlate(parent) || parent == FocusTag)) { look.Image = Ink(VisorMenuInkKind.Hidden); return true; }
            if (name == "LockGlyph" && parent == LockedGroup) { look.Image = Ink(VisorMenuInkKind.Frame, 0.45f); return true; }
            if (name == FocusTag) { look.Outline = Ink(VisorMenuInkKind.Frame, 0.8f); return true; }
            if ((parent == LinesLit || parent == LinesDim)
                && name.StartsWith(LinePrefix, System.StringComparison.Ordinal))
            { look.Image = Ink(VisorMenuInkKind.Frame); return true; }
            if (name == PurchaseFlash) { look.Image = Ink(VisorMenuInkKind.Frame, 0.6f); return true; }
            // Names ending in "Scroll" are hidden only when longer than the suffix, so a name
            // exactly "Scroll" falls through. ScrollTrack does not end in the suffix and is
            // handled on the next line.
            if ((parent == "Scanlines" && name.StartsWith("Gutter_", System.StringComparison.Ordinal))
                || System.Array.IndexOf(HiddenNames, name) >= 0
                || (name.Length > ScrollSuffix.Length
                    && name.EndsWith(ScrollSuffix, System.StringComparison.Ordinal))) { look.Image = Ink(VisorMenuInkKind.Hidden); return true; }
            if (name == "ScrollTrack") { look = Part(PlayerMenuPart.ScrollTrack, name, parent, s); return true; }
            if (name == "ScrollHandle" && parent == "ScrollTrack") { look = Part(PlayerMenuPart.ScrollHandle, name, parent, s); return true; }
            // A diamond counts as a glyph only under a RequiresRow_ parent, while LevelDiamond_
            // names count under any parent. Glyphs then take warning or dim ink from the state in
            // Part.
            if ((name == "Diamond" && parent != null
                    && parent.StartsWith("RequiresRow_", System.StringComparison.Ordinal))
                || name.StartsWith("LevelDiamond_", System.StringComparison.Ordinal)
                || (name == "AccentBar" && parent == PopupCard)) { look = Part(PlayerMenuPart.Glyph, name, parent, s); return true; }
            // A popup card is a backing like the tooltip. Under Danger its outline switches from
            // frame to warning ink at the same level.
            if (IsPopupCard(name, parent)) { look = Part(PlayerMenuPart.Backing, name, parent, s); if (s.Danger) look.Outline = Ink(VisorMenuInkKind.Warning, BackingOutlineLevel); return true; }
            if (IsPrefabRoot(name, TooltipRoot)) { look = Part(PlayerMenuPart.Backing, name, parent, s); return true; }
            if (name == OkButton) { look = Part(PlayerMenuPart.Action, name, parent, s); return true; }
            return false;
        }

        /// <summary>
        /// Overrides two names before the shared text classification: MetricLine always reads as
        /// Metric, and a Label directly under OkBtn reads as Action.
        /// </summary>
        internal static PlayerMenuText TextRole(string name, string parent)
        {
            if (name == MetricLine) return PlayerMenuText.Metric;
            if (name == "Label" && parent == OkButton) return PlayerMenuText.Action;
            return PlayerMenuParts.ClassifyText(name, parent);
        }

        internal static bool IsStockOnPurpose(string name, string parent, bool recordRow = false)
        {
            // On a record row the IconPane icons are recoloured by Icon and Text, so they are
            // reported as not stock even though "IconPane/Icon" is listed.
            if (recordRow && IsRecordIcon(name, parent)) {
                return false;
            }
            if (name == null)
                return false;
            for (int i = 0; i < StockOnPurpose.Length; i++)
            {
                string sop = StockOnPurpose[i];
                int slash = sop.IndexOf('/');
                // slash == 1 with a leading '*' is the wildcard. Otherwise the parent's length
                // must equal the slash position and its characters must equal the text before the
                // slash.
                if (!((slash == 1 && sop[0] == '*')
                    || (parent != null && parent.Length == slash
                        && string.CompareOrdinal(sop, 0, parent, 0, slash) == 0)))
                    continue;
                // tail is the length of the entry's name part. A trailing '_' allows longer names
                // that share it as a prefix; otherwise the lengths must be equal.
                int tail = sop.Length - slash - 1;
                if (sop[sop.Length - 1] == '_'
                    ? name.Length >= tail && string.CompareOrdinal(sop, slash + 1, name, 0, tail) == 0
                    : name.Length == tail && string.CompareOrdinal(sop, slash + 1, name, 0, tail) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// OkBtn is an action here even though the shared classification does not say so; the
        /// shared check runs with no parent.
        /// </summary>
        internal static bool IsAction(string name) => name == OkButton
            || PlayerMenuParts.Classify(name, null) == PlayerMenuPart.Action;

        internal static bool IsRowPlate(string name) => name != null && name.StartsWith(RowPlatePrefix, System.StringComparison.Ordinal);

        /// <summary>
        /// Matches only a Card that sits directly under the Popup root or under Popup(Clone).
        /// </summary>
        internal static bool IsPopupCard(string name, string parent) => name == PopupCard && IsPrefabRoot(parent, PopupRoot);
        /// <summary>
        /// The name must be exactly the root or the root followed by "(Clone)". Because &amp;&amp;
        /// binds tighter than ||, the suffix comparison applies only to the longer length. For
        /// example, Popup and Popup(Clone) match, while PopupLayer and Popup(Clone)1 do not.
        /// </summary>
        private static bool IsPrefabRoot(string name, string root) => name != null && name.StartsWith(root, System.StringComparison.Ordinal)
            && (name.Length == root.Length || name.Length == root.Length + CloneSuffix.Length
                && string.CompareOrdinal(name, root.Length, CloneSuffix, 0, CloneSuffix.Length) == 0);
        /// <summary>
        /// Builds the generic look for a part, starting from default, so any field a case does not
        /// set keeps its default. Every case returns directly. A part with no case throws, so a new
        /// PlayerMenuPart needs a case here before it reaches this method.
        /// </summary>
        internal static VisorMenuPartLook Part(PlayerMenuPart part, string name, string parent, in VisorMenuState s)
        {
            var look = default(VisorMenuPartLook);
            switch (part)
            {
                // Unclassified elements keep their shape and get only an icon ink, which Icon
                // decides by name.
                case PlayerMenuPart.None: look.Image = Icon(name, parent, in s); return look;
                case PlayerMenuPart.Skip: return look;
                case PlayerMenuPart.Overlay:
                    look.Image = Ink(VisorMenuInkKind.Plate, OverlayLevel);
                    return look;
                case PlayerMenuPart.Plate:
                    look.Image = Ink(VisorMenuInkKind.Plate, PlateLevel);
                    look.BracketArm = PlateBracketArm;
                    look.Bracket = Ink(VisorMenuInkKind.Frame, 0.6f);
                    return look;
                case PlayerMenuPart.Backing:
                    look.Image = Ink(VisorMenuInkKind.Plate, BackingLevel);
                    look.Outline = Ink(VisorMenuInkKind.Frame, BackingOutlineLevel);
                    return look;
                case PlayerMenuPart.Texture:
                case PlayerMenuPart.StockBorder:
                case PlayerMenuPart.Fill:
                case PlayerMenuPart.RowOutline:
                case PlayerMenuPart.Marker:
                case PlayerMenuPart.ScrollTrack:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    // Fill parts are normally hidden, but tab and filter fills and the home cell
                    // also get a state outline and, when selected, an accent wash through Tile.
                    if (part == PlayerMenuPart.Fill && IsTileFill(name)) Tile(ref look, in s);
                    return look;
                case PlayerMenuPart.CloneArt:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    // Clone art is hidden together with everything under it, not just its own
                    // image.
                    look.HidesSubtree = true;
                    return look;
                case PlayerMenuPart.Header:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    look.Rule = Ink(VisorMenuInkKind.Frame, HeaderRuleLevel);
                    look.RuleEdge = VisorMenuRuleEdge.Bottom;
                    return look;
                case PlayerMenuPart.Footer:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    look.Rule = Ink(VisorMenuInkKind.Frame, FooterRuleLevel);
                    look.RuleEdge = VisorMenuRuleEdge.Top;
                    return look;
                case PlayerMenuPart.Section:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    // Only the mode rail and the inspector section draw a divider, on their inner
                    // edges; other sections are fully hidden.
                    if (name == "ModeRail")
                    {
                        look.Rule = Ink(VisorMenuInkKind.Frame, SectionRuleLevel);
                        look.RuleEdge = VisorMenuRuleEdge.Right;
                    }
                    else if (name == InspectorSection)
                    {
                        look.Rule = Ink(VisorMenuInkKind.Frame, SectionRuleLevel);
                        look.RuleEdge = VisorMenuRuleEdge.Left;
                    }
                    return look;
                case PlayerMenuPart.Tab:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    Tile(ref look, in s);
                    return look;
                case PlayerMenuPart.Card:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    // Tree-node cards draw their outline outside the rect. Tile may set an accent
                    // wash image, and the next steps reset it to hidden for tree nodes, because
                    // their Plate child carries the wash. Cosmetic cards keep the wash and can get
                    // a completion bar.
                    look.OutlineOutside = IsTreeNode(name);
                    Tile(ref look, in s, cosmeticCard: name != null && name.StartsWith("CosCard_", System.StringComparison.Ordinal));
                    if (look.OutlineOutside) look.Image = Ink(VisorMenuInkKind.Hidden);
                    return look;
                case PlayerMenuPart.Action:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    // CannotAfford is checked before Disabled, so an unaffordable action shows 0.3
                    // even when it is also disabled.
                    look.Outline = Ink(VisorMenuInkKind.Frame, s.CannotAfford ? ActionCannotAfford : s.Disabled ? ActionDisabled : ActionOutline);
                    return look;
                case PlayerMenuPart.Preview:
                    look.Image = Ink(VisorMenuInkKind.Hidden);
                    look.BracketArm = PreviewBracketArm;
                    look.Bracket = Ink(VisorMenuInkKind.Frame, PreviewBracketLevel);
                    return look;
                case PlayerMenuPart.Metric:
                    look.Image = Ink(VisorMenuInkKind.Stock);
                    look.Rule = Ink(VisorMenuInkKind.Frame, MetricRuleLevel);
                    look.RuleEdge = VisorMenuRuleEdge.Bottom;
                    return look;
                case PlayerMenuPart.Pip:
                    look.Image = Ink(VisorMenuInkKind.Frame, PipLevel);
                    return look;
                case PlayerMenuPart.PipOutline:
                    look.Image = Ink(VisorMenuInkKind.Frame, PipOutlineLevel);
                    return look;
                case PlayerMenuPart.MarkerOutline:
                case PlayerMenuPart.Glyph:
                    // Danger outranks Dim. A dangerous glyph stays at full glyph level in warning
                    // ink, and only a safe glyph dims to 0.35.
                    look.Image = s.Danger ? Ink(VisorMenuInkKind.Warning, GlyphLevel)
                        : Ink(VisorMenuInkKind.Frame, s.Dim ? GlyphDimLevel : GlyphLevel);
                    return look;
                case PlayerMenuPart.FocusRing:
                    // The ring's fill is cleared and only its corner brackets show, 9 px long.
                    look.Image = Ink(VisorMenuInkKind.Clear);
                    look.BracketArm = FocusArmPx;
                    look.Bracket = Ink(VisorMenuInkKind.Frame, FocusLevel);
                    return look;
                case PlayerMenuPart.Rule:
                    // Rules that belong to a tier line are drawn at 0.4, brighter than the 0.3 of
                    // plain rules.
                    look.Image = Ink(VisorMenuInkKind.Frame, PlayerMenuParts.TierLineOf(name) == default(PlayerMenuLine) ? RuleLevel : TierRuleLevel);
                    return look;
                case PlayerMenuPart.Underline:
                    look.Image = Ink(VisorMenuInkKind.Accent, UnderlineLevel);
                    return look;
                case PlayerMenuPart.Track:
                    look.Image = Ink(VisorMenuInkKind.Frame, TrackLevel);
                    return look;
                case PlayerMenuPart.Meter:
                    look.Image = Ink(VisorMenuInkKind.Frame, MeterLevel);
                    return look;
                case PlayerMenuPart.ScrollHandle:
                    look.Image = Ink(VisorMenuInkKind.Frame, HandleLevel);
                    return look;
                case PlayerMenuPart.HintGlyph:
                    look.Image = Ink(VisorMenuInkKind.Frame, HintGlyphLevel);
                    return look;
                default: throw new System.ArgumentOutOfRangeException(nameof(part), part, "VisorPlayerMenuLook has no decision for this part.");
            }
        }

        /// <summary>
        /// Gives a tile its state look. When BlueSelect holds, it gets an accent wash at 0.1 and an
        /// accent outline at 0.8. Otherwise the image is left as the caller set it and only the
        /// outline changes, to 0.2 if locked, else 0.3 if it cannot be afforded, else 0.5 if
        /// complete, else 0.4. A completed cosmetic card also gets a bar at pip level, whether or
        /// not it is selected.
        /// </summary>
        private static void Tile(ref VisorMenuPartLook look, in VisorMenuState s, bool cosmeticCard = false)
        {
            if (BlueSelect(in s))
            {
                look.Image = Ink(VisorMenuInkKind.Accent, WashLevel);
                look.Outline = Ink(VisorMenuInkKind.Accent, 0.8f);
            }
            else look.Outline = Ink(VisorMenuInkKind.Frame, s.Locked ? TileLocked : s.CannotAfford ? 0.3f : s.Complete ? TileComplete : TileNormal);
            if (cosmeticCard && s.Complete) look.Bar = Ink(VisorMenuInkKind.Frame, PipLevel);
        }

        internal static bool IsRecordIcon(string name, string parent)
            => parent == IconPaneName && (name == "Icon" || name == "IconMarker");

        /// <summary>
        /// Only the preview, record-row icons, mode icons and icons directly under a tree node get
        /// a decided ink. Every other image keeps its stock colour.
        /// </summary>
        private static VisorMenuInk Icon(string name, string parent, in VisorMenuState s)
        {
            if (name == PreviewImage) return Ink(VisorMenuInkKind.Clear);
            if (s.RecordRow && IsRecordIcon(name, parent)) return Ink(VisorMenuInkKind.Frame, RecordIconLevel);
            if (name != "ModeIcon" && (name != "Icon" || !IsTreeNode(parent))) return Ink(VisorMenuInkKind.Stock);
            if (BlueSelect(in s)) return Ink(VisorMenuInkKind.Accent, LabelSelected);
            // For example, a locked, unselected tree-node icon draws in frame ink at 0.3, and a
            // completed one at 0.75.
            return Ink(VisorMenuInkKind.Frame, s.Locked ? IconLocked : s.Complete ? LabelComplete : LabelNormal);
        }

        /// <summary>
        /// Styles a text element. Casing depends only on the role, with paragraphs the only role
        /// not upper-cased. Spacing starts as NaN, meaning none was chosen, and stays NaN for icon
        /// text, node name lines and plain paragraphs. MarkedInk starts at level 0 and is given a
        /// level only by the Hint and Metric roles.
        /// </summary>
        internal static VisorMenuTextLook Text(PlayerMenuText role, string name, string parent, in VisorMenuState s)
        {
            var look = new VisorMenuTextLook
            {
                UpperCase = role != PlayerMenuText.Paragraph,
                Spacing = float.NaN,
                FitFloor = FitFloor(name, parent),
                MarkedInk = Ink(VisorMenuInkKind.None, 0f),
            };
            // Icon glyph text returns early with stock ink and no casing or spacing change, unless
            // it is a record-row icon.
            if (PlayerMenuParts.IsIconText(name))
            {
                look.Ink = s.RecordRow && IsRecordIcon(name, parent) ? Ink(VisorMenuInkKind.Frame, RecordIconLevel) : Ink(VisorMenuInkKind.Stock);
                look.UpperCase = false;
                return look;
            }
            bool nodeName = IsNodeNameLine(name, parent);
            bool header = IsHeader(name, parent);
            bool value = IsValue(name, parent);
            bool wallet = IsWallet(name);
            bool blueText = BlueSelect(in s);
            // Node name lines skip the whole spacing decision, so a role with no case cannot throw
            // for them.
            if (!nodeName)
            {
                switch (role)
                {
                    case PlayerMenuText.Title: look.Spacing = TitleSpacing; break;
                    case PlayerMenuText.Hint:
                    case PlayerMenuText.Metric: look.Spacing = ValueSpacing; break;
                    case PlayerMenuText.Label:
                    case PlayerMenuText.Tab:
                    case PlayerMenuText.Action: look.Spacing = LabelSpacing; break;
                    case PlayerMenuText.Paragraph: break;
                    default: throw new System.ArgumentOutOfRangeException(nameof(role), role, "VisorPlayerMenuLook has no decision for this text role.");
                }
                // Header and value spacing override the role's spacing. For example, a
                // Paragraph-role header ends up at 14.
                if (header || System.Array.IndexOf(SectionHeaderNames, name) >= 0)
                    look.Spacing = TitleSpacing;
                else if (value)
                    look.Spacing = ValueSpacing;
            }
            if (header) { look.Ink = Ink(VisorMenuInkKind.Accent, HeaderLevel); return look; }
            // Value ink priority: Complete gives frame ink; then, except for wallet values, Danger
            // or CannotAfford gives warning ink; then Locked gives the dim locked-price level;
            // otherwise the value is accented. All of these use level 0.9 except the locked price
            // at 0.35.
            if (value)
            {
                if (s.Complete) look.Ink = Ink(VisorMenuInkKind.Frame, ValueLevel);
                else if (!wallet && (s.Danger || s.CannotAfford)) look.Ink = Ink(VisorMenuInkKind.Warning, ValueLevel);
                else if (s.Locked) look.Ink = Ink(VisorMenuInkKind.Frame, LockedPrice);
                else look.Ink = Ink(VisorMenuInkKind.Accent, ValueLevel);
                return look;
            }
            // Node name lines never turn to warning ink, even under Danger.
            bool warning = s.Danger && !nodeName;
            switch (role)
            {
                case PlayerMenuText.Paragraph: look.Ink = Ink(warning ? VisorMenuInkKind.Warning : VisorMenuInkKind.Frame, SentenceLevel); break;
                case PlayerMenuText.Hint: look.Ink = Ink(VisorMenuInkKind.Frame, HintLevel); look.MarkedInk = Ink(VisorMenuInkKind.Frame, HintKeyLevel); break;
                case PlayerMenuText.Metric: look.Ink = Ink(VisorMenuInkKind.Frame, LabelNormal); look.MarkedInk = Ink(warning ? VisorMenuInkKind.Warning : VisorMenuInkKind.Frame, MetricValueLevel); break;
                case PlayerMenuText.Action: look.Ink = Ink(s.CannotAfford || warning ? VisorMenuInkKind.Warning : VisorMenuInkKind.Frame, s.Disabled ? ActionDisabled : ActionLabel); break;
                // Labels, tabs and titles take the accent only when selected, not in danger, and
                // not a title. Otherwise they use frame or warning ink at the state's label level,
                // for example 0.45 when locked.
                default: look.Ink = blueText && !s.Danger && role != PlayerMenuText.Title ? Ink(VisorMenuInkKind.Accent, LabelSelected) : Ink(warning ? VisorMenuInkKind.Warning : VisorMenuInkKind.Frame, LabelLevel(in s)); break;
            }
            return look;
        }

        /// <summary>
        /// Colours the value part of a metric line from the metric's label text. Danger or
        /// CannotAfford always warns; an unfinished COST is accented; everything else uses frame
        /// ink at the same 0.9 level.
        /// </summary>
        internal static VisorMenuInk MetricValueInk(string metricLabel, in VisorMenuState s)
        {
            if (s.Danger || s.CannotAfford) return Ink(VisorMenuInkKind.Warning, ValueLevel);
            return metricLabel == "COST" && !s.Complete ? Ink(VisorMenuInkKind.Accent, ValueLevel) : Ink(VisorMenuInkKind.Frame, ValueLevel);
        }

        internal static float FitFloor(string name, string parent)
            => IsNodeNameLine(name, parent) ? NodeNameFitFloorSize : FitFloorSize;

        /// <summary>
        /// Under any non-default fit, a chosen spacing is replaced by 0. A NaN spacing passes
        /// through as NaN either way. For example, a title's 14 becomes 0 under a fit, and stays 14
        /// without one.
        /// </summary>
        internal static float SpacingUnderFit(in VisorMenuTextLook look, PlayerMenuFit fit)
            => !float.IsNaN(look.Spacing) && fit != default(PlayerMenuFit) ? 0f : look.Spacing;

        internal static bool IsHeader(string name, string parent) => System.Array.IndexOf(HeaderNames, name) >= 0
            || (name == "Name" && parent == "NameHdr") || (name == "Title" && parent == PopupCard);
        /// <summary>
        /// ValueNames and ValueParents are matched by index and must stay the same length. A null
        /// parent entry accepts any parent; otherwise the parent must start with that entry. Price
        /// appears twice, so it is a value under a parent starting with Open or Locked, but not
        /// elsewhere.
        /// </summary>
        internal static bool IsValue(string name, string parent)
        {
            for (int i = 0; i < ValueNames.Length; i++)
                if (ValueNames[i] == name && (ValueParents[i] == null || (parent != null && parent.StartsWith(ValueParents[i], System.StringComparison.Ordinal))))
                    return true;
            return false;
        }
        internal static bool IsNodeNameLine(string name, string parent) => PlayerMenuParts.IsNodeNameLine(name, parent);
        internal static bool IsTreeNode(string name) => PlayerMenuParts.IsTreeNode(name);

        /// <summary>
        /// Names starting with any listed prefix count as tile fills, which Part styles with Tile.
        /// A null name is never one.
        /// </summary>
        internal static bool IsTileFill(string name)
        {
            if (name == null) return false;
            for (int i = 0; i < TileFillPrefixes.Length; i++)
                if (name.StartsWith(TileFillPrefixes[i], System.StringComparison.Ordinal))
                    return true;
            return false;
        }

        private static float LabelLevel(in VisorMenuState s) => s.Locked ? LabelLocked : s.Complete ? LabelComplete : LabelNormal;

        /// <summary>
        /// The level is clamped to 0..1, and NaN or a negative level becomes 0 because !(level &gt;
        /// 0) holds for both. Frame, Warning and Accent inks are scaled by FocusLevel, so a frame
        /// at 0.6 yields 0.57. Plate kinds return the clamped level and report that they replace
        /// the stock colour. Any other kind, such as Hidden, Stock, Clear or None, yields 0.
        /// </summary>
        internal static float InkAlpha(in VisorMenuInk ink, out bool replacesStock)
        {
            float level = !(ink.Level > 0f) ? 0f : ink.Level > 1f ? 1f : ink.Level;
            replacesStock = IsPlate(ink.Kind);
            return ink.Kind is VisorMenuInkKind.Frame or VisorMenuInkKind.Warning or VisorMenuInkKind.Accent ? FocusLevel * level
                : IsPlate(ink.Kind) ? level
                : 0f;
        }

        /// <summary>
        /// Derives, from the frame-edge band for a stroke of StrokePx, how far the outline reaches
        /// inward in pixels. OutlineOutset scales that by units per pixel.
        /// </summary>
        internal static float OutlineInnerReachPx()
        {
            VisorFrameEdge.Band(VisorFrameEdge.HalfWidth(StrokePx), out _, out float innerFars);
            return innerFars;
        }

        internal static float OutlineOutset(float unitsPerPx) => OutlineInnerReachPx() * unitsPerPx;

        /// <summary>
        /// Adds the ascent to the line's top, so larger values lie lower. For example, a line at
        /// top 100 with font size 20 has its baseline at 120.5.
        /// </summary>
        internal static float NameBaseline(float lineTop, float fontSize) => lineTop + PlexAscentEm * fontSize;

        /// <summary>
        /// How far the name has to rise to clear the pips by NameClearUnits. Never lowers.
        /// </summary>
        internal static float NameLift(float line2Top, float pipsTop, float fontSize)
            => System.Math.Max(0f, NameBaseline(line2Top, fontSize) + NameClearUnits - pipsTop);

        internal static bool IsPlate(VisorMenuInkKind kind) => kind == VisorMenuInkKind.Plate || kind == VisorMenuInkKind.PlateWash;

        /// <summary>
        /// A plate with the accent poured over it at <see cref="WashLevel"/>.
        /// </summary>
        internal static Color32 WashedPlate
        {
            get
            {
                Color32 p = ImmersiveStyle.Plate, a = ImmersiveStyle.Accent;
                // Every channel is mixed the same way and alpha is forced opaque.
                return new Color32(Mix(p.r, a.r), Mix(p.g, a.g), Mix(p.b, a.b), 255);
            }
        }

        /// <summary>
        /// Weights are 0.9 under and 0.1 over, plus 0.5 to round. For example, 20 under 200 gives
        /// 18 + 20 + 0.5 = 38.5, which truncates to 38. The largest possible sum, 255.5, still
        /// casts to 255.
        /// </summary>
        private static byte Mix(byte under, byte over)
            => (byte)(under * PlateLevel + over * WashLevel + 0.5f);

        /// <summary>
        /// Inks default to full level; InkAlpha clamps whatever level is given.
        /// </summary>
        private static VisorMenuInk Ink(VisorMenuInkKind kind, float level = 1f) => new(kind, level);

        private static readonly string[] HiddenNames = { "TabStrip", "TreeGlass", "HeadingStrip", "PreviewSurface", "TierDepth", "Viewport" };
        /// <summary>
        /// Entries are "parent/name" patterns read by IsStockOnPurpose: "*" accepts any parent and
        /// a trailing '_' makes the name a prefix.
        /// </summary>
        internal static readonly string[] StockOnPurpose =
        {
            "*/ZENRIRIXMenu", "*/TreeArea", "*/RowPlates", "*/Open", "*/Locked",
            "*/LinesDim", "*/LinesLit", "*/Nodes", "*/TreeTabs", "*/UpgradesPage", "*/Content",
            "*/PopupLayer", "*/Pips", "*/Badge", "*/KeyboardFocusRing", "*/CosmeticFilters", "*/CardGrid", "*/ProgressPips",
            "*/RequiresBlock", "*/RequiresRow_", "*/LevelRows", "*/CollectionRow_", "*/AmmoSummaryRow_",
            "*/Chevron", "*/Buttons", "*/Popup(Clone)", "IconPane/Icon",
            "*/Swatch",
            "*/Dismiss", "*/ThemeDismiss",
        };

        private static readonly string[] TileFillPrefixes = { "TreeTab_", "CosmeticFilter_", HomeCell };

        internal static readonly string[] HeaderNames = { "FileTitle", "PerformanceTitle", "CollectionTitle", "AmmunitionTitle" };

        /// <summary>
        /// Parallel to ValueParents; an entry added to one array needs a matching entry at the same
        /// index in the other.
        /// </summary>
        internal static readonly string[] ValueNames = { "Currency", "RankXp", "Price", "Chip", "BadgePrice", "LevelCost", "Value", "PerformanceRoundSummary", "Count", "CollectionTotal", "Amount", "Status", "Right", "NodeCaption", "Price" };
        internal static readonly string[] ValueParents = { null, null, "Open", null, null, "LevelRow_", RecordRowPrefix, null, "CollectionRow_", null, "AmmoSummaryRow_", "CosCard_", null, null, LockedGroup };
        private static readonly string[] WalletNames = { "Currency", "RankXp" };
        private static readonly string[] SectionHeaderNames = { "SummaryHeader", "LevelsHeader", "RankStatus", "RequiresHeading" };
        internal static readonly Color32 NeutralTint = new Color32(255, 255, 255, 255);
    }
}
