/*
 * Styles a mounted player-menu hierarchy with the Immersive look and puts its stock state back
 * when the attachment is disposed. Attach reads the canvas scaler and Panel for placement, then
 * walks the tree once, classifying each child by its own and its parent's name. The walk creates
 * Owner records for widgets whose state (selected, locked, complete, unaffordable, focused) is
 * read from stock colours and visibility, and Styled records for elements that get ink, lines or
 * text treatment. Stock property writes go through per-record ledgers, so Refresh can reapply them
 * and RestoreAll can undo them in reverse order. A willRenderCanvases hook re-places the panel
 * each frame and refits texts after layout, while the _writing flag stops callbacks from starting
 * a pass during the attachment's own writes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Shared;

namespace SYVADEX.Themes.Immersive;

/// <summary>Attaches the Immersive treatment to one mounted internal player menu through re-applicative presentation records.</summary>
internal sealed class VisorPlayerMenuAttachment : HudAttachmentBase
{
    /// <summary>
    /// Keys handed to a ledger alongside the property each entry writes: sprite, enabled and
    /// active.
    /// </summary>
    private const string SpriteKey = "sprite";
    private const string EnabledKey = "enabled";
    private const string ActiveKey = "active";
    /// <summary>
    /// Names of the generated line children. Line looks for an existing child with its name before
    /// creating one, and StyleNode prunes any child whose name starts with "Immersive", so
    /// generated chrome is never classified or styled itself.
    /// </summary>
    private const string OutlineName = "ImmersiveOutline";
    private const string RuleName = "ImmersiveRule";
    private const string BracketsName = "ImmersiveBrackets";
    private const string FocusName = "ImmersiveFocus";
    private const string BarName = "ImmersiveBar";
    /// <summary>
    /// Child names and slash paths looked up under owner roots with Transform.Find. When a child is
    /// missing, the matching Owner field stays null and any state read from it is false.
    /// </summary>
    private const string TabLabelPath = "ModeContent/Label";
    private const string HomeCellTitle = "FileTitle";
    private const string SegmentUnderline = "TreeTabActiveUnderline";
    private const string CardStatus = "Status";
    private const string RowPrice = "Right";
    /// <summary>
    /// A cosmetic card is Complete only while its Status label is active and its text equals this
    /// string exactly, compared ordinally.
    /// </summary>
    private const string Equipped = "EQUIPPED";
    private const string NodeCheck = "Check";
    private const string NodeLock = "Lock";
    private const string NodeLink = "Link";
    private const string NodeChip = "Chip";
    private const string NodeBadge = "Badge";
    private const string BadgeCheck = "BadgeCheck";
    private const string BadgeLock = "BadgeLock";
    private const string BadgePrice = "BadgePrice";
    private const string AnchoredPositionKey = "anchoredPosition";
    private const string NodePips = "Pips";
    private const string NodePlate = "Plate";
    private const string ColorsKey = "colors";
    /// <summary>
    /// Place probes two extra frame points, this many units right of and below the origin probe,
    /// and divides their screen distance by this value. For example, probes landing 150 pixels
    /// apart give 1.5 screen pixels per unit.
    /// </summary>
    private const float ProbePx = 100f;
    /// <summary>
    /// Covers accepts a parent whose corners lie within this distance of the root rect's edges,
    /// measured in root-local units.
    /// </summary>
    private const float CoverTolerance = 1f;
    private const string FontKey = "font";
    private const string FontStyleKey = "fontStyle";
    private const string SpacingKey = "characterSpacing";
    private const float EdgeReferenceSize = 24f;
    /// <summary>
    /// Used only by ApplyPart. BoxRatio feeds the outside outline's outset and scales the focus
    /// frame's bracket arm, and RingOutset is the outset given to the focus frame.
    /// </summary>
    private const float BoxRatio = 1.0490978f;
    private const float RingOutset = 5.245489f;

    /// <summary>
    /// Hashed once. FocusOf reads this bool parameter from a tree node's animator.
    /// </summary>
    private static readonly int FocusHash = Animator.StringToHash("Focus");
    /// <summary>
    /// Cached predicates, so the RemoveAll calls in each pass reuse one delegate. A destroyed Unity
    /// object compares equal to null, which makes both predicates true once the object is gone.
    /// </summary>
    private static readonly Predicate<Styled> IsDead = s => s.Go == null;
    private static readonly Predicate<Owner> IsGone = o => o.Root == null;
    /// <summary>
    /// Shared by every attachment. Sweep fills this list and clears it before returning.
    /// </summary>
    private static readonly List<IVisorMenuChrome> Chrome = new();
    /// <summary>
    /// Corner buffers for GetWorldCorners, filled and read within a single call.
    /// </summary>
    private static readonly Vector3[] PartCorners = new Vector3[4];
    private static readonly Vector2 Centre = new(0.5f, 0.5f);
    /// <summary>
    /// Static, so the off-centre warning is logged once across all attachments, not once per mount.
    /// </summary>
    private static bool _offCentreReported;
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// One pull per frame group index; Place refills all six entries before each placement update.
    /// </summary>
    private static readonly float[] Pulls = new float[6];

    private readonly RectTransform _root;
    /// <summary>
    /// The Tick delegate is created once and is the instance both added to and removed from
    /// Canvas.willRenderCanvases.
    /// </summary>
    private readonly Canvas.WillRenderCanvases _tick;
    private readonly List<Styled> _styled = new();
    private readonly List<Owner> _owners = new();
    /// <summary>
    /// Scratch list for IsCloneArt, cleared after each use so it keeps no references to menu texts.
    /// </summary>
    private readonly List<TMP_Text> _texts = new();
    /// <summary>
    /// Maps from child instance id to its cached Node. Walk fills _walked and then swaps the two
    /// maps, so _known only ever holds the children seen in the latest walk. A child already in
    /// _known is not classified or styled again.
    /// </summary>
    private Dictionary<int, Node> _known = new();
    private Dictionary<int, Node> _walked = new();
    /// <summary>
    /// Holds the scaler and panel writes made by the placement, restored after all element ledgers
    /// in RestoreAll.
    /// </summary>
    private readonly HudStockRestoreLedger _placeLedger = new();
    /// <summary>
    /// Parallel lists: the material at an index in _edgedMaterials is the edged material for the
    /// font at the same index in _edgedFonts.
    /// </summary>
    private readonly List<TMP_FontAsset> _edgedFonts = new(2);
    private readonly List<Material> _edgedMaterials = new(2);

    /// <summary>
    /// Re-read at the start of each Pass. ToneOf and TextInk.Recolor classify colours against it,
    /// so it must be set before either runs.
    /// </summary>
    private PlayerMenuPalette _palette;
    /// <summary>
    /// True while this attachment writes to the hierarchy. Refresh and OwnerChanged return early
    /// while it is set, so callbacks fired by the attachment's own writes do not start a nested
    /// pass.
    /// </summary>
    private bool _writing;
    /// <summary>
    /// Each of these limits its log message to one per attachment.
    /// </summary>
    private bool _errorReported;
    private bool _failureReported;
    private bool _ticking;
    private Canvas _canvas;
    private RectTransform _panel;
    /// <summary>
    /// Stays null when BuildPlace finds no canvas, scaler or Panel. Place then reports a failed
    /// probe and moves nothing.
    /// </summary>
    private VisorPlayerMenuPlacement _placement;
    private VisorMenuBend _bend;
    private TMP_FontAsset _font;
    /// <summary>
    /// Set when a text could not be fitted yet, or when a fit or width changed. The next Tick then
    /// runs PostLayout before placing.
    /// </summary>
    private bool _recheck;

    private VisorPlayerMenuAttachment(RectTransform root)
    {
        _root = root;
        _tick = Tick;
        // Registered before Build writes anything, so a Dispose after a partial build already has
        // the restore routine to run.
        OnRestore(RestoreAll);
        // Paired with the Unregister call in OnDisposed.
        UpgradesThemeCoverage.Register(root);
    }

    /// <summary>Walks the mounted menu, styles it, then restores every styled object when it finishes.</summary>
    internal static VisorPlayerMenuAttachment Attach(RectTransform root)
    {
        var attachment = new VisorPlayerMenuAttachment(root);
        // If Build throws, the partly styled menu is disposed before the exception propagates, so
        // no half-built attachment is handed out.
        try
        {
            attachment.Build();
        }
        catch
        {
            attachment.Dispose();
            throw;
        }

        return attachment;
    }

    /// <summary>
    /// This attachment does not animate motion cues. It answers every cue with 0.
    /// </summary>
    public override float Play(HudMotionCue cue) => 0f;

    public override void Refresh()
    {
        // Skips when disposed, when the root has been destroyed, or when called from inside one of
        // the attachment's own writes.
        if (IsDisposed || _root == null || _writing) return;
        _writing = true;
        try { Pass(); }
        finally { _writing = false; }
        // Runs after the write flag is cleared, so a failed ledger write made during the pass is
        // reported.
        ReportFailures();
    }

    /// <summary>Reads the place first, then styles the menu.</summary>
    private void Build()
    {
        // When this returns null, TrackFont falls back to each text's own font.
        _font = global::SYVADEX.Themes.Hairline.HairlineStyle.Font(null);
        _writing = true;
        try
        {
            BuildPlace();
            // The first pass styles the whole tree, because _known is still empty.
            Pass();
        }
        finally { _writing = false; }
        // The bend needs the canvas and panel that BuildPlace found, so it is only created when
        // placement was set up.
        if (_placement != null) _bend = new VisorMenuBend(_root, _canvas, _panel);
        // Laid out before the viewer sees a frame.
        Place();
        var canvases = CanvasUpdateRegistry.instance;
        // Subscribed only after the first Place, so later frames are placed by Tick.
        Canvas.willRenderCanvases += _tick;
        _ticking = true;
        _bend?.Begin();
        ReportFailures();
    }

    private void Pass()
    {
        // The palette comes first, because ReadOwner, StateOf and text recolouring all classify
        // colours against it.
        _palette = ReadPalette();
        // Records whose object or owner root was destroyed are dropped before any reapply touches
        // them.
        _styled.RemoveAll(IsDead);
        _owners.RemoveAll(IsGone);
        // Stock values are re-read at every reapply.
        for (var i = 0; i < _styled.Count; i++) _styled[i].Ledger.ReapplyAll();
        // Only children missing from _known are classified and styled here.
        Walk();
        // Visibility can change without a rebuild; re-reading here keeps every owner's state in step with the menu.
        for (var i = 0; i < _owners.Count; i++)
        {
            _owners[i].Members.RemoveAll(IsDead);
            ReadOwner(_owners[i]);
        }

        // Restyle returns early for records whose state and lines are unchanged, so this loop
        // mostly costs state reads.
        for (var i = 0; i < _styled.Count; i++) Restyle(_styled[i]);
        FitTexts();
    }

    private void Walk()
    {
        _walked.Clear();
        // The root starts from a default Node: no flags and no owner.
        VisitChildren(_root, null, default);
        (_known, _walked) = (_walked, _known);
    }

    private void VisitChildren(Transform parent, string parentName, Node parentNode)
    {
        var count = parent.childCount;
        for (var i = 0; i < count; i++)
        {
            var child = parent.GetChild(i);
            var id = child.GetInstanceID();
            // For a known child, name stays null, and its own children fetch it from the transform
            // only if one of them is new. A walk over an unchanged tree therefore reads no names.
            string name = null;
            if (!_known.TryGetValue(id, out var node))
            {
                parentName ??= parent.name;
                name = child.name;
                node = StyleNode(child, name, parentName, parentNode);
            }

            // Pruned children are recorded too, so they are not classified again on later walks.
            // Their subtrees are never entered.
            _walked[id] = node;
            if ((node.Flags & NodeFlags.Pruned) != 0) continue;
            VisitChildren(child, name, node);
        }
    }

    private Node StyleNode(Transform node, string name, string parentName, Node parentNode)
    {
        // A pruned node keeps its parent's owner, so the owner still flows through it in later
        // walks.
        var pruned = new Node { Flags = NodeFlags.Pruned, Owner = parentNode.Owner };
        if (name.StartsWith("Immersive", StringComparison.Ordinal)) return pruned;

        // Children of a section panel go through the section classifier, and everything else
        // through the general look classifier.
        var part = (parentNode.Flags & NodeFlags.SectionPanel) != 0
            ? PlayerMenuParts.ClassifySectionChild(name, parentName)
            : VisorPlayerMenuLook.Classify(name, parentName);
        if (part == PlayerMenuPart.Skip) return pruned;
        // The RecordRow flag is inherited: once a PerformanceRow_ child sets it, every descendant
        // below that child carries it.
        var own = (parentNode.Flags & NodeFlags.RecordRow) != 0 || name.StartsWith("PerformanceRow_", StringComparison.Ordinal)
            ? NodeFlags.RecordRow
            : NodeFlags.None;

        try
        {
            // CloneArt that fails the art test (it holds a selectable or an enabled text) is
            // reclassified with the general rule and styled normally.
            if (part == PlayerMenuPart.CloneArt)
            {
                // Art with no selectable and no enabled text is hidden with its whole subtree.
                if (IsCloneArt(node)) { HideSubtree(node.gameObject, name, parentName); return pruned; }
                part = VisorPlayerMenuLook.Classify(name, parentName);
            }

            // A node that is not itself an owner joins its parent's owner.
            var owner = OwnerOf(node, name, parentName, part) ?? parentNode.Owner;
            StyleObject(node, name, parentName, part, owner, (own & NodeFlags.RecordRow) != 0);
            return new Node
            {
                Flags = own | (PlayerMenuParts.IsSectionPanel(name, parentName) ? NodeFlags.SectionPanel : NodeFlags.None),
                Owner = owner
            };
        }
        catch (Exception ex)
        {
            // On failure the node is not pruned, so its descendants are still walked and styled.
            // It keeps its RecordRow flag but gains no owner of its own.
            Report(name, ex);
            return new Node { Flags = own, Owner = parentNode.Owner };
        }
    }

    /// <summary>A picture counts as finished art when it holds no selectable and no enabled text.</summary>
    private bool IsCloneArt(Transform node)
    {
        // Inactive children count (includeInactive is true). An image whose only label is a
        // disabled text therefore counts as art.
        if (node.GetComponentInChildren<Selectable>(true) != null) return false;
        node.GetComponentsInChildren(true, _texts);
        var live = false;
        for (var i = 0; i < _texts.Count; i++)
        {
            if (_texts[i].enabled) { live = true; break; }
        }

        _texts.Clear();
        return !live;
    }

    private void HideSubtree(GameObject go, string name, string parentName)
    {
        // Hiding records are ownerless and carry no part or text, so Restyle leaves them alone;
        // only the ledger touches them.
        var styled = new Styled(go, name, parentName, null);
        _styled.Add(styled);
        var mark = styled.StockMark;
        // The ledger entry maps the stock active flag through the stock mark with false, and
        // RestoreAll writes the stock flag back.
        styled.Ledger.Apply(go, ActiveKey, () => mark.ReadActive(go), value => go.SetActive(value), stock => mark.MirrorActive(stock, false), () => go != null);
    }

    private void StyleObject(Transform node, string name, string parentName, PlayerMenuPart part, Owner owner, bool recordRow)
    {
        var graphic = node.GetComponent<Graphic>();
        var typed = graphic as TMP_Text;
        // A TMP text is also a Graphic. It is moved out of graphic so ApplyImage never inks text
        // meshes as images.
        if (typed != null) graphic = null;
        var styled = new Styled(node.gameObject, name, parentName, owner)
        {
            // The owner's danger state belongs only to the owner's own root.
            OwnerRoot = owner != null && owner.Root == node,
            Part = part,
            Graphic = graphic,
            RecordRow = recordRow
        };
        // A text is styled unless its name marks it as an icon glyph. The exception is a record
        // icon inside a record row, which is styled.
        if (typed != null && (PlayerMenuParts.IsIconText(name) == false
            || (recordRow && VisorPlayerMenuLook.IsRecordIcon(name, parentName))))
        {
            styled.Text = typed;
            styled.Role = VisorPlayerMenuLook.TextRole(name, parentName);
        }

        // The look is computed with the current state only to decide whether anything will be
        // drawn.
        var look = VisorPlayerMenuLook.Of(name, parentName, StateOf(styled));
        styled.HasPart = (graphic != null && Inks(look.Image)) || Strokes(look.Outline) || Strokes(look.Rule)
            || Strokes(look.Bracket) || Strokes(look.Bar);
        // Elements with no drawable part and no styled text are not kept in _styled or in the
        // owner's members.
        if (!styled.HasPart && styled.Text == null) return;

        _styled.Add(styled);
        owner?.Members.Add(styled);
        // PrepareText must run first, because it creates the TextGuard that PairNameGuards pairs.
        if (styled.Text != null)
        {
            PrepareText(styled);
            LiftNameLine(styled);
            PairNameGuards(styled);
        }

        Restyle(styled);
    }

    private void Report(string name, Exception ex)
    {
        // Only the first styling error per attachment is logged.
        if (_errorReported) return;
        _errorReported = true;
        UiPlugin.Log?.LogWarning($"[SYVADEX] Immersive player menu could not style '{name}': {ex.Message}");
    }

    private Owner OwnerOf(Transform node, string name, string parentName, PlayerMenuPart part)
    {
        // The tests below run in order and the first match decides the owner kind. A node matching
        // none of them returns null.
        var card = PlayerMenuParts.CardOf(name);
        Owner owner;
        if (VisorPlayerMenuLook.IsTreeNode(name))
        {
            owner = new Owner(node, OwnerKind.TreeNode, PlayerMenuCard.None)
            {
                Check = Child(node, NodeCheck),
                Lock = Child(node, NodeLock),
                Link = Child(node, NodeLink),
                Badge = Child(node, NodeBadge),
                Chip = Find<TMP_Text>(node, NodeChip),
                Animator = node.GetComponent<Animator>()
            };
            if (owner.Badge != null)
            {
                owner.BadgeCheck = Child(owner.Badge.transform, BadgeCheck);
                owner.BadgeLock = Child(owner.Badge.transform, BadgeLock);
                owner.BadgePrice = Find<TMP_Text>(owner.Badge.transform, BadgePrice);
            }

            // Adopt reuses an enabled VisorMenuHover already on the node, or adds one.
            owner.Hover = Adopt<VisorMenuHover>(node.gameObject);
            // Captured through its own local, so the hover callback always refers to this tree
            // node's owner.
            Owner hovered = owner;
            owner.Hover.Changed = () => OwnerChanged(hovered);
        }
        else if (part == PlayerMenuPart.Tab) owner = new Owner(node, OwnerKind.Rail, card) { Label = Find<TMP_Text>(node, TabLabelPath) };
        else if (name == "EmployeeFileCell") owner = new Owner(node, OwnerKind.HomeCell, card) { Label = Find<TMP_Text>(node, HomeCellTitle) };
        else if (VisorPlayerMenuLook.IsTileFill(name)) owner = new Owner(node, OwnerKind.Segment, card) { Shown = Child(node, SegmentUnderline) };
        else if (card != PlayerMenuCard.None)
        {
            owner = new Owner(node, OwnerKind.Card, card);
            switch (card)
            {
                case PlayerMenuCard.Cosmetic:
                    owner.Tint = Find<Graphic>(node, "BorderFrame");
                    owner.Label = Find<TMP_Text>(node, CardStatus);
                    break;
                case PlayerMenuCard.UpgradeRow:
                case PlayerMenuCard.Ownable:
                    owner.Shown = Child(node, "RowSelectedRail");
                    owner.ShownToo = Child(node, "OwnableSelectedRail");
                    owner.Label = Find<TMP_Text>(node, RowPrice);
                    break;
                case PlayerMenuCard.ThemeRow:
                    owner.Shown = Child(node, "ThemeCurrent");
                    break;
            }
        }
        else if (VisorPlayerMenuLook.IsRowPlate(name)) owner = new Owner(node, OwnerKind.RowPlate, card) { Shown = Child(node, "Locked") };
        else if (VisorPlayerMenuLook.IsAction(name))
            owner = new Owner(node, OwnerKind.Action, card) { Gate = node.GetComponent<Selectable>(), Label = Find<TMP_Text>(node, "Label") };
        else if (VisorPlayerMenuLook.IsPopupCard(name, parentName)) owner = new Owner(node, OwnerKind.PopupCard, card) { Tint = Find<Graphic>(node, "BorderFrame") };
        else return null;

        // State is read immediately, so the first Restyle of the owner's members sees it.
        ReadOwner(owner);
        _owners.Add(owner);
        return owner;
    }

    /// <summary>Reads the owner's states off its widgets: colours and visibility only.</summary>
    private void ReadOwner(Owner o)
    {
        // Built from default on every read, so any flag the owner's kind does not set stays false.
        var state = default(VisorMenuState);
        switch (o.Kind)
        {
            case OwnerKind.Rail:
            case OwnerKind.HomeCell:
                // Rails and home cells count as selected by the tone of their label colour alone.
                state.Selected = o.Label != null && PlayerMenuParts.IsTabSelected(ToneOf(o.Label.color));
                break;
            case OwnerKind.Segment:
                state.Selected = Shown(o.Shown);
                break;
            case OwnerKind.Card:
                switch (o.Card)
                {
                    case PlayerMenuCard.Cosmetic:
                        state.Selected = o.Tint != null && PlayerMenuParts.IsCardSelected(o.Card, o.Tint.gameObject.activeSelf, ToneOf(o.Tint.color));
                        // For example, an active Status label reading EQUIPPED marks the card
                        // Complete. The same label in the danger tone marks it CannotAfford.
                        state.Complete = Shown(o.Label) && string.Equals(o.Label.text, Equipped, StringComparison.Ordinal);
                        state.CannotAfford = InDanger(o.Label);
                        break;
                    case PlayerMenuCard.UpgradeRow:
                    case PlayerMenuCard.Ownable:
                        state.Selected = Shown(o.Shown) || Shown(o.ShownToo);
                        state.Complete = Shown(o.Label) && ToneOf(o.Label.color) == PlayerMenuTone.Highlight;
                        state.CannotAfford = InDanger(o.Label);
                        break;
                    case PlayerMenuCard.ThemeRow:
                        state.Selected = Shown(o.Shown);
                        break;
                }

                break;
            case OwnerKind.TreeNode:
                // Cached on the owner so FocusChanged can tell whether focus really changed.
                o.Focus = FocusOf(o);
                state.PerkNode = true;
                state.Hovered = o.Hover != null && o.Hover.Hovered;
                state.Focused = o.Focus;
                // Badge check, lock and price only count while the badge itself is shown.
                var corner = Shown(o.Badge);
                state.Complete = Shown(o.Check) || (corner && Shown(o.BadgeCheck));
                state.Locked = Shown(o.Lock) || Shown(o.Link) || (corner && Shown(o.BadgeLock));
                state.CannotAfford = InDanger(o.Chip) || (corner && InDanger(o.BadgePrice));
                break;
            case OwnerKind.RowPlate:
                state.Locked = Shown(o.Shown);
                break;
            case OwnerKind.Action:
                state.Disabled = o.Gate != null && !o.Gate.interactable;
                state.CannotAfford = o.Label != null && ToneOf(o.Label.color) == PlayerMenuTone.Danger;
                break;
            case OwnerKind.PopupCard:
                // Owner-level danger is only passed on to the owner's root element by StateOf.
                state.Danger = o.Tint != null && ToneOf(o.Tint.color) == PlayerMenuTone.Danger;
                break;
        }

        o.State = state;
    }

    private void OwnerChanged(Owner o)
    {
        // Hover callbacks arrive outside passes. Those arriving during the attachment's own writes
        // are ignored.
        if (IsDisposed || _writing || o.Root == null) return;
        var before = o.State;
        ReadOwner(o);
        // Members are restyled only when the re-read state differs from the previous one.
        if (Same(before, o.State)) return;
        _writing = true;
        try
        {
            for (var i = 0; i < o.Members.Count; i++) Restyle(o.Members[i]);
        }
        finally { _writing = false; }
    }

    /// <summary>Focus reaches a rendered frame through the navigation animator, not the hover interface.</summary>
    private void FocusChanged(Owner o)
    {
        // Returns early unless the animator's focus value differs from the cached one.
        // OwnerChanged then re-reads the owner and restyles its members.
        if (IsDisposed || o.Root == null || FocusOf(o) == o.Focus) return;
        OwnerChanged(o);
    }

    private static bool FocusOf(Owner o)
    {
        var animator = o.Animator;
        // Reports false unless the animator is active, enabled and has a controller, so GetBool is
        // only called on a running animator.
        return animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null && animator.GetBool(FocusHash);
    }

    private VisorMenuState StateOf(Styled record)
    {
        // Ownerless records start from a calm default state.
        var state = record.Owner == null ? default : record.Owner.State;
        // A member's own warning tint survives a calm owner.
        var graphic = record.Text != null ? (Graphic)record.Text : record.Graphic;
        var tone = graphic != null ? ToneOf(graphic.color) : PlayerMenuTone.None;
        // For example, a member text whose own colour is in the danger tone is Danger even under a
        // calm owner. A non-root member of a danger popup card is not Danger unless its own colour
        // is.
        state.Danger = (record.OwnerRoot && state.Danger) || tone == PlayerMenuTone.Danger;
        // Dim comes only from the element's own colour, never from the owner.
        state.Dim = tone == PlayerMenuTone.Dim;
        state.RecordRow = record.RecordRow;
        return state;
    }

    /// <summary>
    /// RecordRow is left out of the comparison. StateOf copies it from a field set only when the
    /// record is created.
    /// </summary>
    private static bool Same(in VisorMenuState a, in VisorMenuState b) =>
        a.Selected == b.Selected && a.Hovered == b.Hovered && a.Focused == b.Focused && a.Complete == b.Complete
        && a.Locked == b.Locked && a.CannotAfford == b.CannotAfford && a.Disabled == b.Disabled
        && a.Danger == b.Danger && a.Dim == b.Dim && a.PerkNode == b.PerkNode;

    /// <summary>
    /// Uses activeSelf, so a child counts as shown even while an ancestor is inactive.
    /// </summary>
    private static bool Shown(GameObject go) => go != null && go.activeSelf;
    private static bool Shown(TMP_Text text) => text != null && text.gameObject.activeSelf;

    private bool InDanger(TMP_Text text) => Shown(text) && ToneOf(text.color) == PlayerMenuTone.Danger;

    private static GameObject Child(Transform node, string name)
    {
        var found = node.Find(name);
        return found != null ? found.gameObject : null;
    }

    /// <summary>
    /// Transform.Find accepts slash paths such as "ModeContent/Label". The component is null if the
    /// child exists but lacks it.
    /// </summary>
    private static T Find<T>(Transform node, string path) where T : Component
    {
        var found = node.Find(path);
        return found != null ? found.GetComponent<T>() : null;
    }

    private static T Adopt<T>(GameObject go) where T : Behaviour
    {
        var existing = go.GetComponent<T>();
        // A disabled existing component is ignored, and a second one is added beside it.
        return existing != null && existing.enabled ? existing : go.AddComponent<T>();
    }

    private void Restyle(Styled record)
    {
        if (record.Go == null) return;
        try
        {
            var state = StateOf(record);
            // Cheap on purpose: nothing is rewritten when the state is unchanged and no line was lost.
            if (record.HasApplied && Same(in state, record.Applied) && LineLost(record) == false) return;
            // The state is stored before drawing. If drawing throws, the same state is not retried
            // until it changes or a line is lost.
            record.Applied = state;
            record.HasApplied = true;
            if (record.HasPart)
            {
                var part = record;
                var look = VisorPlayerMenuLook.Of(record.Name, record.Parent, state);
                ApplyPart(part, look);
            }

            // Null for records without styled text. Set only marks the text dirty when the ink or
            // state changed.
            record.TextInk?.Set(VisorPlayerMenuLook.Text(record.Role, record.Name, record.Parent, state), state);
        }
        catch (Exception ex)
        {
            Report(record.Name, ex);
        }
    }

    private void ApplyPart(Styled record, VisorMenuPartLook look)
    {
        // Each of the four lines below is created, updated or disabled to match the look.
        if (record.Graphic != null) ApplyImage(record, look);
        var host = record.Go.transform;
        record.Outline = Line(record.Outline, host, OutlineName, look.Outline, VisorMenuLineMode.Outline, VisorMenuRuleEdge.None, 0f,
            look.OutlineOutside ? VisorPlayerMenuLook.OutlineOutset(BoxRatio) : 0f, out _);
        record.Rule = Line(record.Rule, host, RuleName, look.Rule, VisorMenuLineMode.Rule, look.RuleEdge, 0f, 0f, out _);
        record.Bar = Line(record.Bar, host, BarName, look.Bar, VisorMenuLineMode.Bar, VisorMenuRuleEdge.None, 0f, 0f, out _);
        // The focus ring's frame is drawn on the ring's parent.
        if (record.Part != PlayerMenuPart.FocusRing || host.parent == null)
        {
            record.Brackets = Line(record.Brackets, host, BracketsName, look.Bracket, VisorMenuLineMode.Brackets, VisorMenuRuleEdge.None, look.BracketArm, 0f, out _);
            return;
        }

        var ring = host.parent;
        record.Brackets = Line(record.Brackets, ring, FocusName, look.Bracket, VisorMenuLineMode.Focus, VisorMenuRuleEdge.None,
            look.BracketArm * BoxRatio, RingOutset, out var fresh);
        // The offset correction and the focus hook are set once, when the frame is first found or
        // created.
        if (fresh == false) return;
        // A stretched ring leaves an offset; the frame takes it back.
        if (ring is RectTransform stretched && stretched.anchorMin == Vector2.zero && stretched.anchorMax == Vector2.one)
        {
            // For example, a ring stretched with offsetMin (4, 4) and offsetMax (-4, -4) gets a
            // frame with offsetMin (-4, -4) and offsetMax (4, 4), which lines the frame up with
            // the parent's rect.
            record.Brackets.rectTransform.offsetMin = -stretched.offsetMin;
            record.Brackets.rectTransform.offsetMax = -stretched.offsetMax;
        }

        // Changes to the frame's canvas group then lead to a focus re-read for the tree node that
        // owns the ring.
        if (record.Owner is { Kind: OwnerKind.TreeNode } ringOwner) record.Brackets.CanvasGroupChanged = () => FocusChanged(ringOwner);
    }

    private void ApplyImage(Styled record, VisorMenuPartLook look)
    {
        var graphic = record.Graphic;
        var ink = look.Image;
        // With no ink to draw, the graphic goes back to its stock enabled state and any added ink
        // is switched off.
        if (Inks(ink) == false)
        {
            SetOff(record, false);
            if (record.Ink != null) record.Ink.enabled = false;
            return;
        }

        // The sprite is cleared once per record, and only for plates or outlined images. Its
        // ledger entry brings the stock sprite back on restore.
        if (record.SpriteCleared == false && graphic is Image image && (VisorPlayerMenuLook.IsPlate(ink.Kind) || Strokes(look.Outline)))
        {
            record.SpriteCleared = true;
            var spriteMark = record.StockMark;
            record.Ledger.Apply(image, SpriteKey, () => spriteMark.ReadSprite(image), value => image.sprite = value, stock => spriteMark.MirrorSprite(stock, null), () => image != null);
        }

        // Hidden ink disables the graphic only when it is not a raycast target and has no Mask. A
        // disabled Graphic receives no raycasts, so otherwise the graphic stays enabled and is
        // inked instead.
        var off = ink.Kind == VisorMenuInkKind.Hidden && graphic.raycastTarget == false && graphic.GetComponent<Mask>() == null;
        SetOff(record, off);
        if (off) { if (record.Ink != null) record.Ink.enabled = false; return; }
        // The ink component and its mark are added once and reused on later restyles.
        if (record.Ink == null) record.Ink = AddInk(graphic.gameObject, out record.InkMark);
        record.InkMark.Set(record.Ink, Colour(ink, out var replaces), replaces);
        record.Ink.enabled = true;
        // Plates also neutralise the tree node button's tint, so button transitions do not
        // recolour the inked plate.
        if (VisorPlayerMenuLook.IsPlate(ink.Kind)) NeutraliseNodeTint(record);
    }

    private static void SetOff(Styled record, bool off)
    {
        // The first call with off false writes nothing and leaves the stock enabled flag
        // untouched. After that, a write happens only when the value changes.
        if (record.OffTracked ? record.Off == off : off == false) return;
        record.Off = off;
        record.OffTracked = true;
        var graphic = record.Graphic;
        var mark = record.StockMark;
        // The transform reads record.Off when it runs, so reapplies follow the current value. When
        // off, the result is false; otherwise it is the stock flag.
        record.Ledger.Apply(graphic, EnabledKey, () => mark.ReadEnabled(graphic), value => graphic.enabled = value, stock => mark.MirrorEnabled(stock, record.Off == false && stock), () => graphic != null);
    }

    private static HairlineVertexInk AddInk(GameObject go, out VisorMenuInkMark mark)
    {
        var ink = go.GetComponent<HairlineVertexInk>();
        // An enabled ink is reused and gets a mark if it has none. A disabled ink stays, and a new
        // ink and mark are added beside it.
        if (ink != null && ink.enabled)
        {
            mark = go.GetComponent<VisorMenuInkMark>();
            if (mark == null) mark = go.AddComponent<VisorMenuInkMark>();
            return ink;
        }

        ink = go.AddComponent<HairlineVertexInk>();
        mark = go.AddComponent<VisorMenuInkMark>();
        return ink;
    }

    private static VisorMenuLineGraphic Line(VisorMenuLineGraphic line, Transform host, string name, VisorMenuInk ink, VisorMenuLineMode mode,
        VisorMenuRuleEdge edge, float arm, float outset, out bool fresh)
    {
        fresh = false;
        // A line that is no longer needed is disabled but kept, so a later restyle can enable it
        // again.
        if (Strokes(ink) == false)
        {
            if (line != null) line.enabled = false;
            return line;
        }

        if (line == null)
        {
            fresh = true;
            // An existing child with the same name is reused rather than duplicated.
            var existing = host.Find(name);
            line = existing != null ? existing.GetComponent<VisorMenuLineGraphic>() : null;
            if (line == null)
            {
                var rect = HairlineChrome.CreateRect(host, name);
                // As first sibling it is drawn before, and so beneath, the host's other children.
                rect.SetAsFirstSibling();
                line = rect.gameObject.AddComponent<VisorMenuLineGraphic>();
                line.raycastTarget = false;
            }
        }

        line.SetShape(mode, edge, arm, outset);
        line.SetInk(Rgb(ink.Kind), ink.Level);
        line.enabled = true;
        return line;
    }

    private static bool LineLost(Styled record) => Lost(record.Outline) || Lost(record.Rule) || Lost(record.Brackets) || Lost(record.Bar);
    /// <summary>
    /// "is not null" checks the C# reference and "== null" uses Unity's overload, so Lost is true
    /// only for a held reference to a destroyed line.
    /// </summary>
    private static bool Lost(VisorMenuLineGraphic line) => line is not null && line == null;

    /// <summary>
    /// Any ink kind other than None or Stock counts, Hidden included.
    /// </summary>
    private static bool Inks(VisorMenuInk ink) => ink.Kind != VisorMenuInkKind.None && ink.Kind != VisorMenuInkKind.Stock;

    /// <summary>
    /// Only accent, warning and frame inks with a positive level draw lines. For example, a Plate
    /// ink or an Accent at level 0 draws none.
    /// </summary>
    private static bool Strokes(VisorMenuInk ink) =>
        (ink.Kind == VisorMenuInkKind.Accent || ink.Kind == VisorMenuInkKind.Warning || ink.Kind == VisorMenuInkKind.Frame) && ink.Level > 0f;

    /// <summary>
    /// Unlisted kinds fall through to the frame colour.
    /// </summary>
    private static Color32 Rgb(VisorMenuInkKind kind) => kind switch
    {
        VisorMenuInkKind.Accent => ImmersiveStyle.Accent,
        VisorMenuInkKind.Warning => ImmersiveStyle.Warning,
        VisorMenuInkKind.PlateWash => VisorPlayerMenuLook.WashedPlate,
        VisorMenuInkKind.Plate => ImmersiveStyle.Plate,
        _ => ImmersiveStyle.Frame
    };

    private static Color Colour(VisorMenuInk ink, out bool replacesAlpha)
    {
        var rgb = Rgb(ink.Kind);
        // Colour channels are converted from bytes to the 0 to 1 range. Alpha and whether it
        // replaces the graphic's own alpha come from the look.
        var alpha = VisorPlayerMenuLook.InkAlpha(in ink, out replacesAlpha);
        return new Color(rgb.r / 255f, rgb.g / 255f, rgb.b / 255f, alpha);
    }

    private static Color Colour(VisorMenuInk ink) => Colour(ink, out _);

    private static PlayerMenuPalette ReadPalette()
    {
        var p = UiTheme.Palette;
        // Converted to channel triples so PlayerMenuPalette.Tone can compare menu colours against
        // the theme's accent, dim, muted, warning and danger.
        return new PlayerMenuPalette(Rgb(p.Accent), Rgb(p.Dim), Rgb(p.Muted), Rgb(p.Warning), Rgb(p.Danger));
    }

    private static PlayerMenuRgb Rgb(Color color) => new(color.r, color.g, color.b);

    private PlayerMenuTone ToneOf(Color color) => _palette.Tone(Rgb(color));

    private void RestoreAll()
    {
        // The bend and the tick go first, so no frame callback runs against a half-restored menu.
        _bend?.Detach();
        if (_ticking)
        {
            Canvas.willRenderCanvases -= _tick;
            _ticking = false;
        }

        // Reverse order: later records restore before earlier ones.
        for (var i = _styled.Count - 1; i >= 0; i--)
        {
            var record = _styled[i];
            record.TextInk?.Unhook();
            ReleaseGuard(record);
            record.Ledger.RestoreAll();
        }

        // Placement writes are undone after the element ledgers.
        _placeLedger.RestoreAll();
        ReportFailures();
        // Widgets generated while mounted do not survive.
        Sweep();
        _styled.Clear();
        _owners.Clear();
        // Both maps are emptied, so a later walk treats every child as new.
        _known.Clear();
        _walked.Clear();
        _bend = null;
    }

    /// <summary>Removes every widget this theme generated while mounted, wherever the rebuild carried it.</summary>
    private void Sweep()
    {
        if (_root == null) return;
        // Inactive children are included, so generated widgets under hidden branches are removed
        // too.
        _root.GetComponentsInChildren(true, Chrome);
        for (var i = 0; i < Chrome.Count; i++)
        {
            try { Chrome[i].Remove(); }
            catch (Exception ex) { Report("chrome", ex); }
        }

        Chrome.Clear();
    }

    protected override void OnDisposed() => UpgradesThemeCoverage.Unregister(_root);

    private void ReportFailures()
    {
        // One warning per attachment covers all ledger failures, from placement as well as from
        // elements.
        if (_failureReported) return;
        var any = _placeLedger.Failures > 0;
        for (var i = 0; i < _styled.Count && any == false; i++) any = _styled[i].Ledger.Failures > 0;
        if (any == false) return;
        _failureReported = true;
        UiPlugin.Log?.LogWarning("[SYVADEX] Immersive player menu could not apply or restore a stock property; further failures are not logged.");
    }

    private void LiftNameLine(Styled record)
    {
        var owner = record.Owner;
        // Only name lines of tree nodes are lifted.
        if (owner == null || owner.Kind != OwnerKind.TreeNode || !VisorPlayerMenuLook.IsNodeNameLine(record.Name, record.Parent)) return;
        // The lift is measured once per owner, from the tops of NameLine2 and Pips below the
        // node's top. It needs the node and both children to be RectTransforms.
        if (!owner.NameLiftRead)
        {
            var node = owner.Root as RectTransform;
            var second = owner.Root.Find("NameLine2") as RectTransform;
            var pips = owner.Root.Find(NodePips) as RectTransform;
            if (node == null || second == null || pips == null) return;
            owner.NameLift = VisorPlayerMenuLook.NameLift(TopBelow(node, second), TopBelow(node, pips), record.Text.fontSize);
            owner.NameLiftRead = true;
        }

        var lift = owner.NameLift;
        // Written as !(lift > 0f) so that NaN, zero and negative lifts all skip the write.
        if (!(lift > 0f)) return;
        var line = record.Text.rectTransform;
        // The transform adds the lift to the stock position, so reapplies do not accumulate. A
        // stock y of 10 with a lift of 4 is written as 14 each time.
        record.Ledger.Apply(line, AnchoredPositionKey, () => line.anchoredPosition, value => line.anchoredPosition = value,
            stock => stock + new Vector2(0f, lift), () => line != null);
    }

    private static void PairNameGuards(Styled record)
    {
        var owner = record.Owner;
        var guard = record.Guard;
        // Only tree-node name lines with a guard take part.
        if (guard == null || owner == null || owner.Kind != OwnerKind.TreeNode || !VisorPlayerMenuLook.IsNodeNameLine(record.Name, record.Parent)) return;
        // The first name line's guard waits on the owner. The next one links both guards to each
        // other, so their fits can be paired.
        if (owner.NameGuard == null)
        {
            owner.NameGuard = guard;
            return;
        }

        owner.NameGuard.Partner = guard;
        guard.Partner = owner.NameGuard;
    }

    private static void NeutraliseNodeTint(Styled record)
    {
        var owner = record.Owner;
        // Applies once per record, and only to a tree node's Plate whose own button targets this
        // graphic.
        if (record.TintNeutral || owner == null || owner.Kind != OwnerKind.TreeNode || record.Name != NodePlate
            || !VisorPlayerMenuLook.IsTreeNode(record.Parent)) return;
        var button = owner.Root.GetComponent<Button>();
        if (button == null || button.targetGraphic != record.Graphic) return;
        record.TintNeutral = true;
        // Every tint state is set to one neutral colour with no fade, so button transitions leave
        // the plate's colour alone. The stock ColorBlock is restored on the way out.
        record.Ledger.Apply(button, ColorsKey, () => button.colors, value => button.colors = value, stock =>
        {
            Color neutral = VisorPlayerMenuLook.NeutralTint;
            stock.normalColor = neutral;
            stock.highlightedColor = neutral;
            stock.pressedColor = neutral;
            stock.selectedColor = neutral;
            stock.disabledColor = neutral;
            stock.fadeDuration = 0f;
            return stock;
        }, () => button != null);
    }

    private static float TopBelow(RectTransform node, RectTransform part)
    {
        part.GetWorldCorners(PartCorners);
        // Corner 1 is the top-left corner in GetWorldCorners order. The result is the distance
        // from the node's top down to the part's top. For example, a node top at 50 with a part
        // top at local y 20 gives 30.
        return node.rect.yMax - node.InverseTransformPoint(PartCorners[1]).y;
    }

    private void BuildPlace()
    {
        _canvas = _root.GetComponent<Canvas>();
        var scaler = _root.GetComponent<CanvasScaler>();
        _panel = _root.Find("Panel") as RectTransform;
        // Needs a Canvas and a CanvasScaler on the root and a direct child named Panel. Without
        // them the menu is left where it is.
        if (_canvas == null || scaler == null || _panel == null)
        {
            UiPlugin.Log?.LogWarning("[SYVADEX] Immersive player menu has no canvas scaler or Panel: the menu keeps its own place.");
            return;
        }

        // The panel counts as centred only if its anchors and pivot are all at the centre and its
        // parent covers the root.
        var centred = _panel.anchorMin == Centre && _panel.anchorMax == Centre && _panel.pivot == Centre && Covers(_panel.parent as RectTransform);
        if (!centred && !_offCentreReported)
        {
            _offCentreReported = true;
            UiPlugin.Log?.LogWarning("[SYVADEX] Immersive player menu panel is not centred on a parent covering its canvas: the theme scales the menu and leaves its position to the menu.");
        }

        // The placement also learns whether the panel has a WidthReflow child.
        _placement = new VisorPlayerMenuPlacement(_placeLedger, new PlaceTargets(scaler, _panel), centred, _panel.Find("WidthReflow") != null);
    }

    private bool Covers(RectTransform parent)
    {
        if (parent == null) return false;
        // The root trivially covers itself.
        if (parent == _root) return true;
        parent.GetWorldCorners(Corners);
        // Corners 0 and 2 are the bottom-left and top-right corners. For example, a parent left
        // edge at -639.5 against a root xMin of -640 is within tolerance.
        var min = _root.InverseTransformPoint(Corners[0]);
        var max = _root.InverseTransformPoint(Corners[2]);
        var rect = _root.rect;
        return Mathf.Abs(min.x - rect.xMin) <= CoverTolerance && Mathf.Abs(min.y - rect.yMin) <= CoverTolerance
            && Mathf.Abs(max.x - rect.xMax) <= CoverTolerance && Mathf.Abs(max.y - rect.yMax) <= CoverTolerance;
    }

    private void Tick()
    {
        if (IsDisposed || _root == null) return;
        // Texts that could not be fitted on an earlier pass are retried here, before placement.
        if (_recheck) PostLayout();
        Place();
        // The bend is ticked after placement, so it works with the panel as just placed.
        _bend?.Tick();
    }

    private void Place()
    {
        if (_placement == null || _panel == null || _canvas == null)
        {
            _bend?.Probed(false, 0f, 0f, 0f, 0f);
            return;
        }

        var ui = VisorUnderProjection.UiCamera();
        // Three frame points are projected to screen: an origin, one ProbePx to the right and one
        // ProbePx further in y. Any failed projection reports a failed probe to the bend.
        if (ui == null || !ScreenOf(ui, 1280f, 688.3f, out var origin) || !ScreenOf(ui, 1380f, 688.3f, out var right)
            || !ScreenOf(ui, 1280f, 788.3f, out var down))
        {
            _bend?.Probed(false, 0f, 0f, 0f, 0f);
            return;
        }

        var perX = (right.x - origin.x) / ProbePx;
        // perY takes origin minus down, the reverse order of perX. For example, an origin at
        // screen y 400 and a down probe at 250 give a perY of 1.5.
        var perY = (origin.y - down.y) / ProbePx;
        _bend?.Probed(true, origin.x, origin.y, perX, perY);
        for (var i = 0; i < Pulls.Length; i++) Pulls[i] = ImmersiveFrame.Fit.Pull((VisorFrameGroup)i);
        var pixels = _canvas.pixelRect;
        _writing = true;
        try
        {
            var widthMoved = _placement.UpdateWidth(perX, perY, Pulls);
            // A width change asks for a PostLayout on the next tick, because text slots may have
            // changed size.
            if (widthMoved) _recheck = true;
            // The non-short-circuit | ensures Update runs even when the width already moved. The
            // bend hears about either change.
            if (_placement.Update(origin.x, origin.y, perX, perY, _panel.rect.width, pixels.width, pixels.height, _panel.localScale.x) | widthMoved)
                _bend?.PlaceMoved();
        }
        finally { _writing = false; }
    }

    private static bool ScreenOf(Camera ui, float x, float y, out Vector2 screen)
    {
        // When RestPoint finds no world point, the screen point is left at default and false is
        // returned.
        var found = ImmersiveFrame.RestPoint(x, y, out var world);
        screen = found ? RectTransformUtility.WorldToScreenPoint(ui, world) : default;
        return found;
    }

    private void PrepareText(Styled record)
    {
        var text = record.Text;
        var name = record.Name;
        var parentName = record.Parent;
        // Text settings are read from a calm default state, so font, case, spacing and guard floor
        // do not change with hover or selection.
        var calm = default(VisorMenuState);
        var look = VisorPlayerMenuLook.Text(record.Role, name, parentName, in calm);
        TrackFont(record.Ledger, text);
        if (look.UpperCase)
        {
            var mark = record.StockMark;
            // The upper-case flag is added to the stock style, which keeps the prefab's other
            // style flags.
            record.Ledger.Apply(text, FontStyleKey, () => mark.ReadStyle(text), value => text.fontStyle = value,
                stock => mark.MirrorStyle(stock, stock | FontStyles.UpperCase), () => text != null);
        }

        TextGuard guard = null;
        // Paragraph texts get no guard and are never fitted.
        if (record.Role != PlayerMenuText.Paragraph)
        {
            guard = new TextGuard(text, record.Role, look.Spacing, look.FitFloor);
            record.Guard = guard;
        }

        // NaN spacing means the look leaves character spacing at its stock value.
        if (!float.IsNaN(look.Spacing))
        {
            var mark = record.StockMark;
            record.Ledger.Apply(text, SpacingKey, () => mark.ReadSpacing(text), value => text.characterSpacing = value,
                stock => mark.MirrorSpacing(stock, VisorPlayerMenuLook.SpacingUnderFit(in look, guard != null ? guard.Fit : default)), () => text != null);
        }

        // Wallets, headers and node name lines never switch to warning ink for danger-toned
        // glyphs.
        var warnable = !VisorPlayerMenuLook.IsWallet(name) && !VisorPlayerMenuLook.IsHeader(name, parentName) && !VisorPlayerMenuLook.IsNodeNameLine(name, parentName);
        record.TextInk = TextInk.Hook(this, text, record.Role == PlayerMenuText.Metric, warnable);
    }

    private void TrackFont(HudStockRestoreLedger ledger, TMP_Text text)
    {
        var font = _font != null ? _font : text.font;
        // With neither a theme font nor a text font, no font is written.
        if (font == null) return;
        var themed = new HairlineFontPair(font, Edged(font));
        // The themed pair is built once per call, and the transform ignores the stock value.
        ledger.Apply(text, FontKey, () => HairlineFontPair.Read(text), pair => pair.WriteTo(text), _ => themed, () => text != null);
    }

    private Material Edged(TMP_FontAsset font)
    {
        var index = _edgedFonts.IndexOf(font);
        // Each font asset gets at most one edged material per attachment.
        if (index >= 0) return _edgedMaterials[index];
        var stock = font.material;
        var edged = stock;
        var face = font.faceInfo;
        var size = 22.8768f;
        // If the edge cannot be derived, the stock material is used unchanged and still cached, so
        // the attempt is not repeated.
        if (VisorFrameLabel.EdgePerDilate(stock, size, face.pointSize, face.scale, out var perDilate))
        {
            var width = VisorFrameEdge.Outline(VisorFrameEdge.TextFit(size / VisorFrameCompassModel.FontSizeForCap(1f, face.capLine, face.pointSize, face.scale), 0f, perDilate, 0f), perDilate);
            edged = this.Own(new Material(stock) { name = stock.name + " (Immersive Menu Edge)" });
            // The face is dilated by the same width that the outline uses, on top of the stock
            // dilation.
            edged.SetFloat(ShaderUtilities.ID_FaceDilate, stock.GetFloat(ShaderUtilities.ID_FaceDilate) + width);
            edged.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
            edged.SetColor(ShaderUtilities.ID_OutlineColor, VisorFrameEdge.OutlineColour);
            edged.EnableKeyword("OUTLINE_ON");
        }

        _edgedFonts.Add(font);
        _edgedMaterials.Add(edged);
        return edged;
    }

    private void FitTexts()
    {
        for (var i = 0; i < _styled.Count; i++)
        {
            if (_styled[i].Guard == null) continue;
            // A failing text is logged once per attachment and the loop goes on to the remaining
            // texts.
            try { GuardFit(_styled[i]); }
            catch (Exception ex) { Report(_styled[i].Name, ex); }
        }
    }

    private void GuardFit(Styled record)
    {
        var guard = record.Guard;
        var text = guard?.Text;
        if (text == null) return;
        // Inactive texts and zero-sized rects cannot be measured yet, so a retry is requested on
        // the next tick.
        if (!text.isActiveAndEnabled)
        {
            _recheck = true;
            return;
        }

        var rect = text.rectTransform.rect;
        if (rect.width <= 0f || rect.height <= 0f)
        {
            _recheck = true;
            return;
        }

        // NaN guard spacing means the text's current spacing is measured.
        var spacing = float.IsNaN(guard.Spacing) ? text.characterSpacing : guard.Spacing;
        var content = text.text;
        var key = Key(text, content, rect, spacing);
        var refit = PlayerMenuFitRule.MustRefit(guard.HasKey, in guard.Key, in key);
        // Nothing changes when the key matches the last fit and the applied fit is still current.
        if (!refit && AppliedFit(guard) == guard.Fit) return;
        _recheck = true;
        // A new measurement is taken only when the key changed. A partner's change alone just
        // re-derives the applied fit.
        if (refit) guard.Measured = MeasureText(guard, spacing);
        var fit = AppliedFit(guard);
        if (fit != guard.Fit)
        {
            guard.Fit = fit;
            // The spacing transform reads guard.Fit, so the ledger is reapplied to push the new
            // spacing.
            record.Ledger.ReapplyAll();
        }

        // Auto-sizing is only switched on for texts whose prefab had it off (Owns). Otherwise any
        // earlier override is released.
        if (guard.Owns && fit == PlayerMenuFit.AutoSize)
        {
            PlayerMenuTextFit.ApplyAutoSize(text, true, guard.StockSize, guard.Floor);
            guard.AutoOn = true;
        }
        else ReleaseAutoSize(guard);

        guard.HasKey = true;
        // The key is rebuilt after the auto-size change, because enabling auto-size alters which
        // font size goes into the key.
        guard.Key = Key(text, content, rect, spacing);
    }

    private static PlayerMenuFit MeasureText(TextGuard guard, float spacing)
    {
        var text = guard.Text;
        // If auto-sizing was switched off after this guard had turned it on, the current size
        // becomes the stock size and the override is dropped.
        if (guard.AutoOn && !text.enableAutoSizing)
        {
            guard.StockSize = text.fontSize;
            ReleaseAutoSize(guard);
        }

        // Stock sizes are captured only while this guard is not overriding auto-size, so the
        // guard's own values never become stock.
        if (!guard.AutoOn)
        {
            guard.Owns = !text.enableAutoSizing;
            guard.StockMin = text.fontSizeMin;
            guard.StockMax = text.fontSizeMax;
            guard.StockSize = text.fontSize;
        }

        // Auto-size is turned off during measuring for wrapped texts, and turned back on
        // afterwards even if Measure throws.
        var suspended = guard.AutoOn && text.enableWordWrapping;
        if (suspended) PlayerMenuTextFit.ApplyAutoSize(text, false, guard.StockSize, guard.Floor);
        PlayerMenuFit fit;
        try
        {
            fit = PlayerMenuTextFit.Measure(text, guard.Role, guard.StockSize, spacing, guard.Floor, out guard.Short, true);
        }
        finally
        {
            if (suspended) PlayerMenuTextFit.ApplyAutoSize(text, true, guard.StockSize, guard.Floor);
        }

        // A text that the guard does not own never gets AutoSize; dropping spacing is used
        // instead.
        return fit != PlayerMenuFit.AutoSize || guard.Owns ? fit : PlayerMenuFit.DropSpacing;
    }

    private static PlayerMenuFit AppliedFit(TextGuard guard)
    {
        var partner = guard.Partner;
        // The partner's measurement counts only while its text is active and not empty.
        var paired = partner != null && partner.Text != null && partner.Text.isActiveAndEnabled && !string.IsNullOrEmpty(partner.Text.text);
        var fit = PlayerMenuFitRule.PairedFit(guard.Measured, paired ? partner.Measured : default);
        return fit != PlayerMenuFit.AutoSize || guard.Owns ? fit : PlayerMenuFit.DropSpacing;
    }

    private static PlayerMenuFitRule.FitKey Key(TMP_Text text, string content, Rect rect, float spacing)
    {
        var auto = text.enableAutoSizing;
        // For auto-sized texts the maximum size stands in for the font size, because the font size
        // itself changes as the text fits.
        return new PlayerMenuFitRule.FitKey(content, rect.width, rect.height, auto, auto ? text.fontSizeMax : text.fontSize, spacing, (int)text.fontStyle);
    }

    private static void ReleaseAutoSize(TextGuard guard)
    {
        // Does nothing unless this guard turned auto-sizing on. The prefab's minimum, maximum and
        // size are restored.
        if (!guard.AutoOn) return;
        guard.AutoOn = false;
        if (guard.Text != null) PlayerMenuTextFit.RestoreAutoSize(guard.Text, guard.StockMin, guard.StockMax, guard.StockSize);
    }

    private static void ReleaseGuard(Styled record)
    {
        if (record.Guard != null) ReleaseAutoSize(record.Guard);
    }

    private void PostLayout()
    {
        _writing = true;
        // Cleared before fitting, so a text that FitTexts could not fit asks for the next tick.
        _recheck = false;
        try
        {
            FitTexts();
            ReportShortSlots();
        }
        finally
        {
            _writing = false;
        }
    }

    private void ReportShortSlots()
    {
        for (var i = 0; i < _styled.Count; i++)
        {
            var guard = _styled[i].Guard;
            // Each short slot is reported once, and only while its text is active.
            if (guard == null || !guard.Short || guard.ReportedShort || guard.Text == null || !guard.Text.isActiveAndEnabled) continue;
            guard.ReportedShort = true;
            UiPlugin.Log?.LogWarning($"[SYVADEX] Immersive player menu text '{guard.Text.name}' is shorter than its line box at the floor size ({guard.Floor}): TMP draws nothing for it until the prefab slot is taller.");
        }
    }

    /// <summary>A widget whose stock state its members' looks read.</summary>
    private sealed class Owner
    {
        internal readonly Transform Root;
        internal readonly OwnerKind Kind;
        internal readonly PlayerMenuCard Card;
        /// <summary>
        /// Rewritten in full by ReadOwner.
        /// </summary>
        internal VisorMenuState State;

        internal TMP_Text Label;
        internal Graphic Tint;
        internal GameObject Shown;
        internal GameObject ShownToo;
        internal Selectable Gate;

        internal GameObject Check;
        internal GameObject Lock;
        internal GameObject Link;
        internal GameObject Badge;
        internal GameObject BadgeCheck;
        internal GameObject BadgeLock;
        internal TMP_Text Chip;
        internal TMP_Text BadgePrice;
        internal Animator Animator;
        /// <summary>
        /// The name-line lift is measured once, then reused for the owner's other name lines.
        /// </summary>
        internal float NameLift;
        internal bool NameLiftRead;
        /// <summary>
        /// Holds the first name line's guard until a second one arrives to pair with it.
        /// </summary>
        internal TextGuard NameGuard;
        internal VisorMenuHover Hover;
        internal bool Focus;
        /// <summary>
        /// Records styled under this owner, restyled together when its state changes. Dead ones are
        /// pruned in each Pass.
        /// </summary>
        internal readonly List<Styled> Members = new();

        internal Owner(Transform root, OwnerKind kind, PlayerMenuCard card) { Root = root; Kind = kind; Card = card; }
    }

    /// <summary>One stock element's return path; the ledger restores every property it wrote on the way out.</summary>
    private sealed class Styled
    {
        internal readonly GameObject Go;

        private VisorMenuStockMark _stockMark;

        /// <summary>
        /// Fetched from the object on first use and cached afterwards.
        /// </summary>
        internal VisorMenuStockMark StockMark => _stockMark != null ? _stockMark : _stockMark = VisorMenuStockMark.Of(Go);

        internal readonly string Name;
        internal readonly string Parent;
        internal readonly Owner Owner;
        /// <summary>
        /// Only the owner's root receives owner-level danger in StateOf.
        /// </summary>
        internal bool OwnerRoot;
        internal PlayerMenuPart Part;
        /// <summary>
        /// Decided once when the record is created. Later looks can only switch its lines and ink,
        /// not add a part.
        /// </summary>
        internal bool HasPart;
        internal Graphic Graphic;
        internal bool RecordRow;
        internal HairlineVertexInk Ink;
        internal VisorMenuInkMark InkMark;
        /// <summary>
        /// Off is only meaningful once OffTracked is set, which happens on SetOff's first write.
        /// </summary>
        internal bool OffTracked;
        internal bool Off;
        internal bool SpriteCleared;
        internal bool TintNeutral;
        internal VisorMenuLineGraphic Outline;
        internal VisorMenuLineGraphic Rule;
        internal VisorMenuLineGraphic Brackets;
        internal VisorMenuLineGraphic Bar;
        internal TMP_Text Text;
        internal PlayerMenuText Role;
        internal TextInk TextInk;
        internal TextGuard Guard;
        internal readonly HudStockRestoreLedger Ledger = new();
        /// <summary>
        /// The last state drawn, which Restyle compares against to skip redundant work.
        /// </summary>
        internal bool HasApplied;
        internal VisorMenuState Applied;

        internal Styled(GameObject go, string name, string parent, Owner owner)
        {
            Go = go;
            Name = name;
            Parent = parent;
            Owner = owner;
        }
    }

    /// <summary>Carries the stock scaler and panel through the place machine's neutral interface.</summary>
    private sealed class PlaceTargets : IVisorPlayerMenuTargets
    {
        /// <summary>
        /// Wraps the scaler and panel so the placement can read and write them without Unity types.
        /// </summary>
        private readonly CanvasScaler _scaler;
        private readonly RectTransform _panel;

        internal PlaceTargets(CanvasScaler scaler, RectTransform panel)
        {
            _scaler = scaler;
            _panel = panel;
        }

        public object Scaler => _scaler;

        public object Panel => _panel;

        public bool ScalerAlive => _scaler != null;

        public bool PanelAlive => _panel != null;

        /// <summary>
        /// The scale mode is carried as an int and cast to and from CanvasScaler.ScaleMode.
        /// </summary>
        public int ScaleMode { get => (int)_scaler.uiScaleMode; set => _scaler.uiScaleMode = (CanvasScaler.ScaleMode)value; }

        public float ScaleFactor { get => _scaler.scaleFactor; set => _scaler.scaleFactor = value; }

        public VisorMenuPoint Position
        {
            get { var p = _panel.anchoredPosition; return new VisorMenuPoint(p.x, p.y); }
            set => _panel.anchoredPosition = new Vector2(value.X, value.Y);
        }

        /// <summary>
        /// Width changes only the panel's sizeDelta x and keeps its current height.
        /// </summary>
        public float Width { get => _panel.sizeDelta.x; set => _panel.sizeDelta = new Vector2(value, _panel.sizeDelta.y); }
    }

    /// <summary>Keeps a text inside its slot when the prefab's own fitting would shrink it.</summary>
    private sealed class TextGuard
    {
        internal readonly TMP_Text Text;
        internal readonly PlayerMenuText Role;
        /// <summary>
        /// NaN spacing means the text's current spacing is used when measuring.
        /// </summary>
        internal readonly float Spacing;
        internal readonly float Floor;
        internal PlayerMenuFit Fit;
        /// <summary>
        /// True when the prefab had auto-sizing off at measure time, which means this guard may
        /// switch it on.
        /// </summary>
        internal bool Owns;
        /// <summary>
        /// True while this guard has turned the component's auto-sizing on.
        /// </summary>
        internal bool AutoOn;
        // The prefab's own fitting, held while ours owns the component and handed back on the way out.
        internal float StockMin;
        internal float StockMax;
        internal float StockSize;
        internal bool HasKey;
        internal PlayerMenuFitRule.FitKey Key;
        /// <summary>
        /// Set by Measure when the slot is too short at the floor size; ReportShortSlots logs it
        /// once.
        /// </summary>
        internal bool Short;
        internal bool ReportedShort;
        /// <summary>
        /// Measured is this text's own result. Fit is the one applied after pairing with the
        /// partner.
        /// </summary>
        internal PlayerMenuFit Measured;
        internal TextGuard Partner;

        internal TextGuard(TMP_Text text, PlayerMenuText role, float spacing, float floor)
        {
            Text = text;
            Role = role;
            Spacing = spacing;
            Floor = floor;
        }
    }

    /// <summary>Recolours the label's glyphs from the state ink just before TMP renders them.</summary>
    private sealed class TextInk
    {
        /// <summary>
        /// Metric labels whose accent run spells exactly this make the following value glyphs take
        /// cost ink.
        /// </summary>
        private const string CostLabel = "COST";

        private readonly VisorPlayerMenuAttachment _owner;
        private readonly TMP_Text _text;
        private readonly bool _metric;
        private readonly bool _warnable;
        /// <summary>
        /// Stored once, so the same delegate instance is added to and removed from OnPreRenderText.
        /// </summary>
        private readonly Action<TMP_TextInfo> _recolor;
        /// <summary>
        /// Until Set has run, Recolor leaves the mesh untouched.
        /// </summary>
        private bool _set;
        private VisorMenuInk _ink;
        private VisorMenuInk _marked;
        private VisorMenuState _state;

        private TextInk(VisorPlayerMenuAttachment owner, TMP_Text text, bool metric, bool warnable)
        {
            _owner = owner;
            _text = text;
            _metric = metric;
            _warnable = warnable;
            _recolor = Recolor;
        }

        internal static TextInk Hook(VisorPlayerMenuAttachment owner, TMP_Text text, bool metric, bool warnable)
        {
            var ink = new TextInk(owner, text, metric, warnable);
            text.OnPreRenderText += ink._recolor;
            return ink;
        }

        internal void Set(in VisorMenuTextLook look, in VisorMenuState s)
        {
            // Nothing is marked dirty when the inks and state are unchanged.
            if (_set && _ink.Equals(look.Ink) && _marked.Equals(look.MarkedInk) && Same(in _state, in s)) return;
            _set = true;
            _ink = look.Ink;
            _marked = look.MarkedInk;
            _state = s;
            // Marking the text dirty makes TMP rebuild its mesh, which runs Recolor with the new
            // ink.
            if (_text != null) _text.havePropertiesChanged = true;
        }

        internal void Unhook()
        {
            if (_text == null) return;
            _text.OnPreRenderText -= _recolor;
            // Marked dirty after unhooking, so TMP rebuilds the glyphs with their own colours.
            _text.havePropertiesChanged = true;
        }

        /// <summary>Writes the ink's hue into each visible glyph, scaling the glyph's own alpha by the ink's.</summary>
        private void Recolor(TMP_TextInfo info)
        {
            var chars = info?.characterInfo;
            var meshes = info?.meshInfo;
            if (_set == false || chars == null || meshes == null) return;
            var palette = _owner._palette;
            var own = (Color32)_text.color;
            var warnable = _warnable;
            var marked = _marked.Kind != VisorMenuInkKind.None;
            var costOpen = false;
            var across = false;
            var within = 0;
            // Clamped to the character array's length as well as the character count.
            for (int i = Mathf.Min(info.characterCount, chars.Length), c = 0; c < i; c++)
            {
                var info0 = chars[c];
                // Invisible characters and sprites are skipped, so only text glyph vertices are
                // recoloured.
                if (info0.isVisible == false || info0.elementType != TMP_TextElementType.Character) continue;
                var run0 = info0.materialReferenceIndex;
                if (run0 < 0 || run0 >= meshes.Length) continue;
                var colours = meshes[run0].colors32;
                var first = info0.vertexIndex;
                // Each glyph owns four vertices starting at vertexIndex, and all four must fit in
                // the colour array.
                if (colours == null || first < 0 || first + 3 >= colours.Length) continue;
                var shade = info0.color;
                var tone = palette.Tone(PlayerMenuRgb.FromBytes(shade.r, shade.g, shade.b));
                VisorMenuInk ink;
                if (_metric)
                {
                    if (tone == PlayerMenuTone.Accent)
                    {
                        if (costOpen == false)
                        {
                            // Each accent run is matched against the cost label from its start.
                            costOpen = true;
                            within = 0;
                        }

                        // The run is matched character by character against the cost label, and a
                        // mismatch sets within to -1 for the rest of the run. For example, "COST"
                        // ends with within at 4, while "COSTS" becomes -1 at its fifth character.
                        within = within >= 0 && within < CostLabel.Length && info0.character == CostLabel[within] ? within + 1 : -1;
                        ink = _ink;
                    }
                    else
                    {
                        if (costOpen)
                        {
                            // A closing run that matched the cost label exactly makes the value
                            // glyphs after it take cost ink.
                            across = within == CostLabel.Length;
                            costOpen = false;
                        }

                        var state = _state;
                        state.Danger = tone == PlayerMenuTone.Danger;
                        // Highlight-toned value glyphs are treated as complete, on top of the
                        // owner's state.
                        state.Complete |= tone == PlayerMenuTone.Highlight;
                        ink = VisorPlayerMenuLook.MetricValueInk(across ? CostLabel : null, state);
                    }
                }
                else
                {
                    // Glyphs whose hue differs from the text's own colour take the marked ink.
                    ink = marked && (shade.r != own.r || shade.g != own.g || shade.b != own.b) ? _marked : _ink;
                    // Danger-toned glyphs in warnable texts take warning ink at the level the
                    // chosen ink already had.
                    if (warnable && tone == PlayerMenuTone.Danger && ink.Kind != VisorMenuInkKind.Warning) ink = new(VisorMenuInkKind.Warning, ink.Level);
                }

                var colour = (Color32)VisorPlayerMenuAttachment.Colour(ink);
                // Each vertex keeps its own alpha scaled by the ink's alpha. For example, a vertex
                // alpha of 200 under an ink alpha of 128 becomes 100.
                for (int v = first; v < first + 4; v++)
                    colours[v] = new Color32(colour.r, colour.g, colour.b, (byte)(colours[v].a * colour.a / 255));
            }
        }
    }

    /// <summary>
    /// Decides which widgets ReadOwner inspects and which state flags it can set.
    /// </summary>
    private enum OwnerKind : byte { Rail, HomeCell, Segment, Card, TreeNode, RowPlate, Action, PopupCard }

    /// <summary>
    /// Cached per child instance id. Flags carry pruning and inherited row or panel context down
    /// the walk, and Owner is the owner its children join.
    /// </summary>
    private struct Node
    {
        internal NodeFlags Flags;
        internal Owner Owner;
    }

    [Flags]
    private enum NodeFlags : byte
    {
        None,
        Pruned = 1 << 0,
        SectionPanel = 1 << 1,
        /// <summary>
        /// The only flag passed on to descendants through StyleNode.
        /// </summary>
        RecordRow = 1 << 2,
    }
}
