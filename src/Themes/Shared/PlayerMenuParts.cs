/*
 * Maps player-menu object and text names to parts, text roles, card kinds and selection cues. It
 * uses exact ordinal matches, prefixes and suffixes over fixed name tables, and some rules also
 * need the parent's name. Classify is an ordered chain in which the first matching rule wins. A
 * name that fits several tables therefore takes the earliest rule, and some rules return None
 * without trying the later ones. Nothing here touches Unity objects: callers pass names and get
 * enum values back. The file also checks a price text's shape and decides whether a card or tab
 * reads as selected from its cue's tone.
 */
using System;

namespace SYVADEX.Themes.Shared
{
    // The pure name maps behind the player-menu theming: which part a named
    // object is, and which text role a named text takes.
    internal static class PlayerMenuParts
    {
        /// <summary>
        /// The parent that Overlay and Panel must sit directly under to be classified at all.
        /// </summary>
        internal const string MenuRoot = "ZENRIRIXMenu";

        // The full-screen dim behind the menu.
        internal const string Overlay = "Overlay";

        // The menu's background plate.
        internal const string Panel = "Panel";
        internal const string WidthReflow = "WidthReflow";

        // The theme's decorative art layered on the plate.
        private static readonly string[] TextureNames =
            { "PanelTexture", "CrtGrime", "Scanlines" };

        // The border stacks: BorderFrame, the BorderTop/Bottom/Left/Right
        // part-sized copies and RoundedBorder.
        private static readonly string[] BorderNames =
            { "BorderFrame", "RoundedBorder", "BorderTop", "BorderBottom", "BorderLeft", "BorderRight" };

        // The top band and the body below it.
        internal const string Header = "Header";
        /// <summary>
        /// Also listed in FillNames, so Classify gives it Fill, while IsSectionPanel treats it as a
        /// section panel when its parent is Panel.
        /// </summary>
        internal const string BodyShell = "BodyShell";

        // The named sections the theme colours.
        private static readonly string[] SectionNames =
            { "EmployeeFileView", "ListView", "DetailView", "TradeView", "PlayerLevelView", "ModeRail" };

        // The strip of controls at the menu's foot and its hint text.
        internal const string FooterBand = "FooterBand";
        /// <summary>
        /// Takes the Hint text role only when its parent is FooterBand.
        /// </summary>
        internal const string FooterHint = "Hint";

        // A mode tab is a direct child of the rail.
        internal const string ModeRail = "ModeRail";
        /// <summary>
        /// A Label whose parent is ModeContent takes the Tab text role.
        /// </summary>
        internal const string ModeContent = "ModeContent";
        internal const string ModeIcon = "ModeIcon";
        /// <summary>
        /// A Mode_ object is a Tab only under ModeRail; under any other parent Classify returns
        /// None.
        /// </summary>
        internal const string ModePrefix = "Mode_";

        // A skill-tree node.
        internal const string SkillNodePrefix = "SkillNode_";
        /// <summary>
        /// Only IsTreeNode uses this prefix; unlike SkillNode_, CardOf does not treat it as a card.
        /// </summary>
        internal const string TreeNodePrefix = "TreeNode_";

        // A row on the Upgrades page.
        internal const string UpgradeRowPrefix = "Row_";

        // Cosmetics' cards and the suit and emote tiles.
        internal const string CosmeticCardPrefix = "CosCard_";
        internal const string SuitPrefix = "Suit_";
        internal const string EmotePrefix = "Emote_";

        // A row of the theme picker.
        internal const string ThemeRowPrefix = "ThemeRow_";

        // A pip; its border reads as the pip's outline.
        internal const string PipPrefix = "Pip_";

        // A live gauge.
        internal const string MetricPrefix = "Metric_";

        // A level's diamond marker; its border reads as the marker's outline.
        internal const string LevelDiamondPrefix = "LevelDiamond_";

        // Status bands fill like the other filled graphics.
        private const string StatusBandSuffix = "StatusBand";

        // Inspector messages read as paragraphs.
        private const string InspectorMessageSuffix = "InspectorMessage";

        // The tier zone's rules.
        internal const string TierSeparatorPrefix = "TierSeparator_";
        internal const string TierRailPrefix = "TierAccessRail_";

        /// <summary>
        /// Also listed literally in FillPrefixes, so Classify makes "TierBand_1" a Fill, and
        /// TierLineOf gives it no line.
        /// </summary>
        internal const string TierBandPrefix = "TierBand_";

        // Chrome the theme skips.
        internal const string ChromePrefix = "Hairline";

        /// <summary>
        /// A null name is never chrome; both classifiers check this before any other rule.
        /// </summary>
        internal static bool IsChrome(string name)
        {
            return name != null && name.StartsWith(ChromePrefix, StringComparison.Ordinal);
        }

        // A menu object's part: its colour rule for themes that brand the
        // menu's native layout. None leaves the object stock.
        internal static PlayerMenuPart Classify(string name, string parent)
        {
            // Null or empty names stay stock; this also guards the StartsWith and EndsWith calls
            // further down.
            if (string.IsNullOrEmpty(name))
            {
                return PlayerMenuPart.None;
            }

            if (IsChrome(name))
            {
                return PlayerMenuPart.Skip;
            }

            if (name == Overlay)
            {
                // An Overlay under any other parent stops here as None instead of falling through
                // to later rules.
                return parent == MenuRoot ? PlayerMenuPart.Overlay : PlayerMenuPart.None;
            }

            if (name == Panel)
            {
                return parent == MenuRoot ? PlayerMenuPart.Plate : PlayerMenuPart.None;
            }

            if (Contains(TextureNames, name))
            {
                return PlayerMenuPart.Texture;
            }

            // Every border name is decided by its parent alone; see ClassifyBorder.
            if (Contains(BorderNames, name))
            {
                return ClassifyBorder(parent);
            }

            if (name == Header)
            {
                // A Header under any other parent stops here as None.
                return parent == Panel ? PlayerMenuPart.Header : PlayerMenuPart.None;
            }

            if (name == FooterBand)
            {
                return PlayerMenuPart.Footer;
            }

            if (Contains(SectionNames, name))
            {
                return PlayerMenuPart.Section;
            }

            // The dropdown takes a Backing part rather than a Fill.
            if (name == ThemeDropdown)
            {
                return PlayerMenuPart.Backing;
            }

            if (name == PlayerPreview)
            {
                return PlayerMenuPart.Preview;
            }

            if (Contains(ActionNames, name))
            {
                return PlayerMenuPart.Action;
            }

            if (name == NameAccent)
            {
                return PlayerMenuPart.Marker;
            }

            if (name == ProgressTrack)
            {
                return PlayerMenuPart.Track;
            }

            if (name == ProgressFill)
            {
                return PlayerMenuPart.Meter;
            }

            if (name == Scrollbar)
            {
                return PlayerMenuPart.ScrollTrack;
            }

            // This rule tests the parent, so any child of PaintbrushGlyph is a HintGlyph unless an
            // earlier rule already matched its own name.
            if (parent == PaintbrushGlyph)
            {
                return PlayerMenuPart.HintGlyph;
            }

            if (name == ScrollHandle)
            {
                // A Handle outside SlidingArea stops here as None.
                return parent == SlidingArea ? PlayerMenuPart.ScrollHandle : PlayerMenuPart.None;
            }

            if (name == RowSelectedOutline)
            {
                return PlayerMenuPart.RowOutline;
            }

            // "TierSeparator_2" and "TierAccessRail_0" are rules; "TierBand_0" does not match here
            // and reaches the Fill rule instead.
            if (Contains(RuleNames, name) || StartsWithAny(TierRulePrefixes, name))
            {
                return PlayerMenuPart.Rule;
            }

            if (name == TreeTabUnderline)
            {
                return PlayerMenuPart.Underline;
            }

            // CollectionBar is in both tables, so the bar and all of its children are glyphs. A
            // null parent is not searched.
            if (Contains(GlyphNames, name) || (parent != null && Contains(GlyphParents, parent)))
            {
                return PlayerMenuPart.Glyph;
            }

            // For example, "RowStatusBand" is a Fill through its suffix, and "TradeRow_4" through
            // its prefix. NameHdr and NodeBorder are fills by name.
            if (Contains(FillNames, name) || StartsWithAny(FillPrefixes, name) ||
                name.EndsWith(StatusBandSuffix, StringComparison.Ordinal))
            {
                return PlayerMenuPart.Fill;
            }

            if (name.StartsWith(ModePrefix, StringComparison.Ordinal))
            {
                return parent == ModeRail ? PlayerMenuPart.Tab : PlayerMenuPart.None;
            }

            // For example, "SkillNode_3" and "Suit_0" are cards, while "TreeNode_3" is not.
            if (CardOf(name) != PlayerMenuCard.None)
            {
                return PlayerMenuPart.Card;
            }

            if (name.StartsWith(PipPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuPart.Pip;
            }

            if (name.StartsWith(MetricPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuPart.Metric;
            }

            return PlayerMenuPart.None;
        }

        /// <summary>
        /// True only for Header or BodyShell directly under Panel.
        /// </summary>
        internal static bool IsSectionPanel(string name, string parent)
        {
            return (name == Header || name == BodyShell) && parent == Panel;
        }

        // A section's child keeps its own part when it is one of the menu's
        // known names; anything else is cloned art.
        internal static PlayerMenuPart ClassifySectionChild(string name, string section)
        {
            if (IsChrome(name))
            {
                return PlayerMenuPart.Skip;
            }

            // The section's name stands in as the parent, so "BorderFrame" in "ListView" becomes a
            // StockBorder and "PanelTexture" a Texture.
            if (Contains(SectionChildNames, name))
            {
                return Classify(name, section);
            }

            // Every name outside SectionChildNames, even a known one such as Overlay, is treated
            // as cloned art inside a section.
            return PlayerMenuPart.CloneArt;
        }

        /// <summary>
        /// A border under a Pip_ or LevelDiamond_ object outlines it, and one under
        /// KeyboardFocusRing is the focus ring. A null or any other parent gives the stock border.
        /// </summary>
        private static PlayerMenuPart ClassifyBorder(string parent)
        {
            if (parent == null)
            {
                return PlayerMenuPart.StockBorder;
            }

            if (parent.StartsWith(PipPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuPart.PipOutline;
            }

            if (parent.StartsWith(LevelDiamondPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuPart.MarkerOutline;
            }

            if (parent == KeyboardFocusRing)
            {
                return PlayerMenuPart.FocusRing;
            }

            return PlayerMenuPart.StockBorder;
        }

        // Each rule kind: the layout Separator and Underline bars, and the
        // tier-zone rules (TierSeparator_*, TierAccessRail_*).
        private static readonly string[] RuleNames = { "Separator", "Underline" };
        private static readonly string[] TierRulePrefixes =
        {
            TierSeparatorPrefix, TierRailPrefix
        };

        // The glyphs the theme tints: the skill tree's locked and maxed badges,
        // the theme menu's current-marker, the bullets and the collection bar.
        private static readonly string[] GlyphNames =
            { "NodeLock", "NodeMaxed", "TreeLockGlyph", "ThemeCurrent", "Bullet", "CollectionBar" };

        // The children of these objects are glyphs too.
        private static readonly string[] GlyphParents = { "Chevron", "CollectionBar" };

        // The texts that read as headings.
        private static readonly string[] TitleNames =
            { "FileTitle", "PerformanceTitle", "CollectionTitle", "AmmunitionTitle", "LevelsHeader" };

        // The texts that read as paragraphs.
        private static readonly string[] ParagraphNames =
        {
            "Desc", "Lore", "Stats", "Summary",
            "AbilityStatus", "AbilityControls",
            "LevelEffect", "DescriptionFootnote",
            "Context", "NoSuits", "NoCos", "NoEmotes", "NoMatchingCosmetics", "Leader"
        };

        // Text elements whose role is an icon.
        private static readonly string[] IconTextNames = { IconInitials, IconMarker };

        /// <summary>
        /// Only IconInitials and IconMarker count; null gives false.
        /// </summary>
        internal static bool IsIconText(string name)
        {
            return Contains(IconTextNames, name);
        }

        // A skill-tree node's container.
        internal static bool IsTreeNode(string name)
        {
            // A null name is not a tree node; both the TreeNode_ and SkillNode_ prefixes count.
            return name != null &&
                (name.StartsWith(TreeNodePrefix, StringComparison.Ordinal) ||
                 name.StartsWith(SkillNodePrefix, StringComparison.Ordinal));
        }

        // A skill-tree node's own caption.
        internal const string NodeCaption = "NodeCaption";

        // A skill-tree node's price tag: the price text inside the badge.
        internal const string NodeBadge = "Badge";
        internal const string NodeBadgePrice = "BadgePrice";

        // The gate badge that locks a node: its count text and the lock glyph,
        // both children of the Locked backing.
        internal const string GateCount = "HaveGate";
        internal const string GateLock = "LockGlyph";
        internal const string GateParent = "Locked";

        // A list row's price text.
        internal const string ListRowPrice = "Right";

        // A skill-tree node names itself across two lines, both children of
        // the node.
        internal const string NodeNameLine1 = "NameLine1";
        internal const string NodeNameLine2 = "NameLine2";

        /// <summary>
        /// The parent must itself be a tree node; a null parent fails through IsTreeNode.
        /// </summary>
        internal static bool IsNodeNameLine(string name, string parent)
        {
            return (name == NodeNameLine1 || name == NodeNameLine2) && IsTreeNode(parent);
        }

        internal static bool IsBadgePrice(string name, string parent)
        {
            // BadgePrice counts only directly under Badge.
            return name == NodeBadgePrice && parent == NodeBadge;
        }

        internal static bool IsGateCount(string name, string parent)
        {
            // HaveGate counts only directly under Locked.
            return name == GateCount && parent == GateParent;
        }

        /// <summary>
        /// TierSeparator_ gives the top line and TierAccessRail_ the rail. Any other name,
        /// including TierBand_ and null, gives None.
        /// </summary>
        internal static PlayerMenuLine TierLineOf(string name)
        {
            if (name == null)
            {
                return PlayerMenuLine.None;
            }

            if (name.StartsWith(TierSeparatorPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuLine.TierTop;
            }

            if (!name.StartsWith(TierRailPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuLine.None;
            }

            return PlayerMenuLine.TierRail;
        }

        // A menu text's role for its colour rule and font.
        internal static PlayerMenuText ClassifyText(string name, string parent)
        {
            // A Label takes its role from its parent: Tab under ModeContent, Hint under CloseBtn,
            // Action under a purchase or send button, and Label everywhere else.
            if (name == PlayerMenuParts.Label)
            {
                if (parent == PlayerMenuParts.ModeContent)
                {
                    return PlayerMenuText.Tab;
                }

                if (parent == PlayerMenuParts.CloseButton)
                {
                    return PlayerMenuText.Hint;
                }

                if (parent != null && Contains(ActionNames, parent))
                {
                    return PlayerMenuText.Action;
                }

                return PlayerMenuText.Label;
            }

            if (name == PlayerMenuParts.FooterHint && parent == PlayerMenuParts.FooterBand)
            {
                return PlayerMenuText.Hint;
            }

            // MetricPair is a Metric text under any parent.
            if (name == PlayerMenuParts.MetricPair)
            {
                return PlayerMenuText.Metric;
            }

            // Name is a title only under NameHdr.
            if (Contains(TitleNames, name) || (name == PlayerMenuParts.Name && parent == PlayerMenuParts.NameHeader))
            {
                return PlayerMenuText.Title;
            }

            // For example, "UpgradeInspectorMessage" is a paragraph through its suffix. Text and
            // Placeholder count only under TextArea.
            if (Contains(ParagraphNames, name) ||
                (name != null && name.EndsWith(InspectorMessageSuffix, StringComparison.Ordinal)) ||
                ((name == "Text" || name == "Placeholder") && parent == PlayerMenuParts.TextArea))
            {
                return PlayerMenuText.Paragraph;
            }

            // Every other text, including a null name, falls back to Label.
            return PlayerMenuText.Label;
        }

        internal static bool IsPriceText(string name)
        {
            // Only NodeCaption and the list row's Right text count as prices.
            return name == NodeCaption || name == ListRowPrice;
        }

        // The length of a price's leading count ("500 CR" gives 3): digits,
        // then a space and a letter. Zero when the text is not such a price.
        internal static int PriceCountLength(string text)
        {
            if (text == null)
            {
                return 0;
            }

            // Counts the leading ASCII digits; other Unicode digits stop the count.
            int digits = 0;
            while (digits < text.Length && text[digits] >= '0' && text[digits] <= '9')
            {
                digits++;
            }

            // At least two characters must follow the digits. "500" and "500 " give 0.
            if (digits == 0 || digits + 1 >= text.Length)
            {
                return 0;
            }

            // "1200 CR" gives 4, while "12x CR" and "500 7" give 0.
            if (text[digits] != ' ' || !char.IsLetter(text[digits + 1]))
            {
                return 0;
            }

            return digits;
        }

        // The menu's fixed art names.
        internal const string CloseButton = "CloseBtn";
        internal const string ThemeButton = "ThemeButton";
        internal const string ThemeDropdown = "ThemeDropdown";
        internal const string ThemeCurrent = "ThemeCurrent";
        internal const string PaintbrushGlyph = "PaintbrushGlyph";
        internal const string Label = "Label";
        internal const string Icon = "Icon";
        internal const string PanelTexture = "PanelTexture";
        internal const string CrtGrime = "CrtGrime";
        internal const string Scanlines = "Scanlines";
        internal const string BorderFrame = "BorderFrame";
        internal const string RoundedBorder = "RoundedBorder";
        internal const string KeyboardFocusRing = "KeyboardFocusRing";
        internal const string NameHeader = "NameHdr";
        internal const string NameAccent = "NameAccent";
        internal const string Name = "Name";
        internal const string MetricPair = "MetricPair";
        internal const string PlayerPreview = "PlayerPreview";
        internal const string PlayerPreviewTexture = "PlayerPreviewTexture";
        internal const string ProgressTrack = "ProgBg";
        internal const string ProgressFill = "ProgFill";
        internal const string Scrollbar = "VScrollbar";
        internal const string SlidingArea = "SlidingArea";
        internal const string ScrollHandle = "Handle";
        internal const string NodeBorder = "NodeBorder";
        internal const string RowSelectedRail = "RowSelectedRail";
        internal const string RowSelectedOutline = "RowSelectedOutline";
        internal const string OwnableSelectedRail = "OwnableSelectedRail";
        internal const string TreeTabUnderline = "TreeTabActiveUnderline";
        internal const string TextArea = "TextArea";
        internal const string IconInitials = "IconInitials";
        internal const string IconMarker = "IconMarker";

        /// <summary>
        /// Ordinal prefix tests in a fixed order; Suit_ and Emote_ both map to Ownable, and a null
        /// name gives None.
        /// </summary>
        internal static PlayerMenuCard CardOf(string name)
        {
            if (name == null)
            {
                return PlayerMenuCard.None;
            }

            if (name.StartsWith(SkillNodePrefix, StringComparison.Ordinal))
            {
                return PlayerMenuCard.SkillNode;
            }

            if (name.StartsWith(UpgradeRowPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuCard.UpgradeRow;
            }

            if (name.StartsWith(CosmeticCardPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuCard.Cosmetic;
            }

            if (name.StartsWith(SuitPrefix, StringComparison.Ordinal) ||
                name.StartsWith(EmotePrefix, StringComparison.Ordinal))
            {
                return PlayerMenuCard.Ownable;
            }

            if (name.StartsWith(ThemeRowPrefix, StringComparison.Ordinal))
            {
                return PlayerMenuCard.ThemeRow;
            }

            return PlayerMenuCard.None;
        }

        // A card's selection cue that the card paints itself, or null when the
        // card never takes a cue from the list.
        internal static string SelectionCue(PlayerMenuCard card)
        {
            // Returns the name of the child each card paints as its selection cue.
            switch (card)
            {
                case PlayerMenuCard.SkillNode:
                    return NodeBorder;
                case PlayerMenuCard.UpgradeRow:
                    return RowSelectedRail;
                case PlayerMenuCard.Cosmetic:
                    return PlayerMenuParts.BorderFrame;
                case PlayerMenuCard.Ownable:
                    return OwnableSelectedRail;
                case PlayerMenuCard.ThemeRow:
                    return PlayerMenuParts.ThemeCurrent;
                default:
                    return null;
            }
        }

        internal static bool SelectionCueIsTint(PlayerMenuCard card)
        {
            // SkillNode and Cosmetic cues are tinted, so IsCardSelected reads their tone instead
            // of just their visibility.
            return card == PlayerMenuCard.SkillNode || card == PlayerMenuCard.Cosmetic;
        }

        /// <summary>
        /// A hidden cue means not selected. A SkillNode is selected only with a White cue and a
        /// Cosmetic only with a Highlight cue. Rows and tiles are selected whenever the cue shows,
        /// and any other card never is.
        /// </summary>
        internal static bool IsCardSelected(PlayerMenuCard card, bool cueShown, PlayerMenuTone cueTone)
        {
            if (!cueShown)
            {
                return false;
            }

            switch (card)
            {
                case PlayerMenuCard.SkillNode:
                    return cueTone == PlayerMenuTone.White;
                case PlayerMenuCard.Cosmetic:
                    return cueTone == PlayerMenuTone.Highlight;
                case PlayerMenuCard.UpgradeRow:
                case PlayerMenuCard.Ownable:
                case PlayerMenuCard.ThemeRow:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool IsTabSelected(PlayerMenuTone labelTone)
        {
            // A tab reads as selected only when its label carries the Highlight tone.
            return labelTone == PlayerMenuTone.Highlight;
        }

        /// <summary>
        /// Uses string ==, an ordinal comparison; a null name matches no entry, since no table
        /// holds null.
        /// </summary>
        private static bool Contains(string[] names, string name)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The name must not be null; Classify only reaches this after its null check.
        /// </summary>
        private static bool StartsWithAny(string[] prefixes, string name)
        {
            for (int i = 0; i < prefixes.Length; i++)
            {
                if (name.StartsWith(prefixes[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A flat list of the menu's fixed names from the constants above. It leaves out the
        /// prefixes, the private tables and names such as WidthReflow, Badge and the gate and
        /// name-line texts.
        /// </summary>
        internal static readonly string[] StockNames =
        {
            MenuRoot, Overlay, Panel, Header, BodyShell, FooterBand, FooterHint, ModeRail, ModeContent, ModeIcon,
            CloseButton, ThemeButton, ThemeDropdown, ThemeCurrent, PaintbrushGlyph, Label, Icon,
            PanelTexture, CrtGrime, Scanlines, BorderFrame, RoundedBorder, KeyboardFocusRing,
            NameHeader, NameAccent, Name, MetricPair, PlayerPreview, PlayerPreviewTexture,
            ProgressTrack, ProgressFill, Scrollbar, SlidingArea, ScrollHandle, NodeBorder,
            RowSelectedRail, RowSelectedOutline, OwnableSelectedRail, TreeTabUnderline,
            TextArea, IconInitials, IconMarker, NodeCaption, ListRowPrice
        };

        /// <summary>
        /// Used twice: as an Action part in Classify, and as the parent that makes a Label an
        /// Action text.
        /// </summary>
        private static readonly string[] ActionNames =
        {
            "PurchaseBtn", "PlannedPurchaseBtn", "SuitAction", "EmotePurchaseBtn",
            "CosmeticPurchaseBtn", "SendBtn"
        };

        // Graphics the menu's own tones fill directly.
        private static readonly string[] FillNames =
        {
            BodyShell, CloseButton, ThemeButton,
            "EmployeeFileCell", "RankCell", "BankCell", "NameHdr", "DescScroll",
            "PerformanceHeader", "RecordRail", "CollectionPanel", "AmmunitionPanel",
            "SkillTreeGlass", "CosContentArea",
            "TierAccent", "LevelRowAccent", "IconPane",
            "RowSelectedFill", RowSelectedRail, OwnableSelectedRail, "RowDepth", "OwnableRowDepth",
            NodeBorder
        };

        /// <summary>
        /// Each is a prefix; for example, "LevelRow_2" is a Fill.
        /// </summary>
        private static readonly string[] FillPrefixes =
        {
            "TreeTab_", "CosmeticFilter_", "RecordSection_", "PerformanceRow_", "CollectionRow_",
            "AmmoSummaryRow_", "TierBand_", "EmoteTier_", "LevelRow_", "TradeRow_"
        };

        // The section children that keep their own part.
        private static readonly string[] SectionChildNames =
        {
            "PanelTexture", "BorderFrame", "RoundedBorder", "KeyboardFocusRing",
            "EmployeeFileCell", "RankCell", "BankCell", "FooterBand", "ModeRail",
            "EmployeeFileView", "ListView", "DetailView", "TradeView", "PlayerLevelView"
        };
    }
}
