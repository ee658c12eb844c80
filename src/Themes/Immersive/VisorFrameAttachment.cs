/*
 * Builds stock HUD blocks as children of the immersive frame's plane and keeps them in step with
 * that plane. Open records an attachment in its renderer's list, joins the turn-on and flicker
 * systems, claims the stock block, subscribes to the plane's build and destroy events and then
 * builds a root with its own CanvasGroup. SetGroupAlpha is the single path to that group's alpha:
 * it stores the request, applies turn-on and clamps, then multiplies by flicker. The chat
 * attachment feeds log, typing and lift into a model each frame and redraws labels and meshes only
 * when the model's version moves.
 */
namespace SYVADEX.Themes.Immersive;

using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;
using TMPro;
using SYVADEX.Themes.Hairline;

/// <summary>
/// A stock HUD block built into its own child of the frame plane. The block
/// travels with the plane and is rebuilt whenever the frame builds a new one.
/// </summary>
internal abstract class VisorFrameAttachment : HudSurfaceAttachment, IVisorHudLightMember, IVisorHudLightOwner, IVisorTurnOnMember, IHudFlickerMember
{
    private readonly string _name;
    /// <summary>
    /// The renderer's list; Open adds this attachment and Dispose removes it, so AnyLive sees only
    /// undisposed attachments.
    /// </summary>
    private List<VisorFrameAttachment> _owner;
    /// <summary>
    /// The claimed stock block; Refresh forwards to it and Dispose disposes it last.
    /// </summary>
    private HudSurfaceAttachment    _stock;
    private RectTransform           _root;
    private CanvasGroup             _group;
    /// <summary>
    /// Kept from Open so Dispose removes the same handlers it added.
    /// </summary>
    private System.Action           _onBuilt;
    private System.Action           _onDestroying;
    /// <summary>
    /// Set once by Dispose; it makes a second Dispose a no-op and stops OnLayerBuilt from
    /// rebuilding.
    /// </summary>
    private bool                    _disposed;

    // The turn-on and flicker switches multiply, in a fixed order. Store what
    // the group was asked for, so the next apply multiplies from the request
    // instead of from a value it already multiplied.
    private float                   _alpha = 1f;
    /// <summary>
    /// The raw request; ReapplyAlpha and ReapplyFlicker replay it, and _alpha above holds the
    /// turn-on result clamped to 0..1 before flicker.
    /// </summary>
    private float                   _source = 1f;
    // Whether the block's alpha, after the turn-on switch, is above zero.
    private bool                    _shows = true;
    /// <summary>
    /// Part, flicker surface and fit group are fixed at construction from the concrete type and
    /// never change.
    /// </summary>
    private readonly VisorTurnOnPart _part;
    private readonly HudFlickerSurface _surface;
    private readonly VisorFrameGroup _fitGroup;

    protected bool Built => _root != null;
    protected bool Shows => _shows;

    /// <param name="name">Root object name.</param>
    protected VisorFrameAttachment(string name)
    {
        _name = name;
        // Type tests inside a base constructor see the derived runtime type, so these lookups work
        // before the derived constructor body runs.
        _part = TurnOnPartOf(this);
        _surface = FlickerSurfaceOf(this);
        _fitGroup = FitGroupOf(this);
    }

    /// <summary>Whether this block is undisposed and built.</summary>
    internal bool Live => !_disposed && _root != null;
    /// <summary>This block's own alpha group on the plane. Null while the plane is down.</summary>
    internal CanvasGroup Group => _root != null ? _group : null;

    /// <summary>
    /// Open an attachment over its block of stock. Null while the stock root
    /// or the frame's plane does not exist.
    /// </summary>
    internal static HudSurfaceAttachment Open(VisorFrameAttachment attachment, Transform stockRoot, List<VisorFrameAttachment> owner)
    {
        RectTransform plane = ImmersiveFrame.Plane;
        // Nothing is registered when either is missing, so a null return leaves no subscriptions
        // to undo.
        if (stockRoot == null || plane == null)
            return null;

        attachment._owner = owner;
        owner.Add(attachment);
        // Only attachments with a visible turn-on part join the turn-on sequence, matching the
        // same test in Dispose.
        if (attachment._part != VisorTurnOnPart.Hidden)
            VisorTurnOn.Join(attachment);
        if (attachment._surface != HudFlickerSurface.None)
            HudFlicker.Join(attachment);
        // The stock is claimed before the root is built, and the handlers are subscribed first so
        // a later plane rebuild is seen.
        attachment._stock = attachment.ClaimStock(stockRoot);
        attachment._onBuilt = attachment.OnLayerBuilt;
        attachment._onDestroying = attachment.OnLayerDestroying;
        ImmersiveFrame.LayerBuilt      += attachment._onBuilt;
        ImmersiveFrame.LayerDestroying += attachment._onDestroying;
        attachment.BuildRoot(plane);
        // Carriers are re-synced after every build or drop of a root.
        HudPrefabAttachment.FollowCarriers();
        return attachment;
    }

    internal static bool AnyLive(List<VisorFrameAttachment> attachments)
    {
        // A linear scan; an empty list gives false.
        for (int i = 0; i < attachments.Count; i++)
            if (attachments[i].Live)
                return true;
        return false;
    }

    public override void Refresh() => _stock?.Refresh();

    public sealed override void Dispose()
    {
        if (_disposed)
            return;
        // Set first, so handlers and hooks reached during teardown see a disposed attachment.
        _disposed = true;
        _owner?.Remove(this);
        if (_part != VisorTurnOnPart.Hidden)
            VisorTurnOn.Leave(this);
        if (_surface != HudFlickerSurface.None)
            HudFlicker.Leave(this);
        ImmersiveFrame.LayerBuilt -= _onBuilt;
        ImmersiveFrame.LayerDestroying -= _onDestroying;
        // The root is dropped before any stock is released.
        DropRoot();
        ReleaseOtherStock();
        // The field is cleared before disposing, so a Refresh reached during that call does
        // nothing.
        HudSurfaceAttachment stock = _stock;
        _stock = null;
        stock?.Dispose();
        HudPrefabAttachment.FollowCarriers();
    }

    protected virtual HudSurfaceAttachment ClaimStock(Transform stockRoot)
    {
        return StockClaim.Attach(stockRoot);
    }

    protected virtual void ReleaseOtherStock()
    {
    }

    /// <summary>
    /// Example: a request of 0.8 that turn-on leaves at 0.8 with a flicker multiplier of 0.5 paints
    /// 0.4; a result of 1.4 clamps to 1, and a negative or NaN result becomes 0.
    /// </summary>
    protected void SetGroupAlpha(float alpha)
    {
        _source = alpha;
        alpha = VisorTurnOn.Apply(_part, alpha);
        // The negated comparison sends both negatives and NaN to 0.
        _alpha = !(alpha > 0f) ? 0f : (alpha > 1f ? 1f : alpha);
        bool visible = _alpha > 0f;
        // Hooks and flicker presence fire only when visibility flips, not on every alpha change.
        if (visible != _shows)
        {
            _shows = visible;
            ShowsChanged();
            HudFlicker.PresenceChanged();
        }
        float painted = _alpha * HudFlicker.Multiplier(_surface);
        // The group is written only when built, when the value differs and while the suppression
        // registry does not hold it.
        if (_root != null && _group.alpha != painted && !HudSuppressionRegistry.IsSuppressed(_group))
            _group.alpha = painted;
    }

    void IVisorTurnOnMember.ReapplyAlpha() => SetGroupAlpha(_source);
    HudFlickerSurface IHudFlickerMember.FlickerSurface => _surface;
    void IHudFlickerMember.ReapplyFlicker() => SetGroupAlpha(_source);
    /// <summary>
    /// A block counts for flicker only while it both shows and has a root.
    /// </summary>
    bool IHudFlickerMember.FlickerShows => _shows && _root != null;

    /// <summary>
    /// Reports the painted alpha, flicker included, and 0 without a root.
    /// </summary>
    public float LightAlpha => _root != null ? _group.alpha : 0f;

    public abstract void UseLight(VisorHudLight light);

    /// <summary>
    /// Perk blocks share the vitals part; block types not listed take the part for HudSurface.None.
    /// </summary>
    private static VisorTurnOnPart TurnOnPartOf(VisorFrameAttachment attachment)
    {
        if (attachment is VisorFrameClockAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.Clock);
        if (attachment is VisorFrameVitalsAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.Vitals);
        if (attachment is VisorFramePerkAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.Vitals);
        if (attachment is VisorFrameContractAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.ContractCard);
        if (attachment is VisorFrameChatAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.Chat);
        if (attachment is VisorFrameControlTipsAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.ControlTips);
        if (attachment is VisorFrameHotbarAttachment)
            return VisorTurnOnModel.PartOf(HudSurface.Hotbar);
        return VisorTurnOnModel.PartOf(HudSurface.None);
    }

    /// <summary>
    /// Types not listed get None and never join the flicker set.
    /// </summary>
    private static HudFlickerSurface FlickerSurfaceOf(VisorFrameAttachment attachment)
    {
        if (attachment is VisorFrameVitalsAttachment)
            return HudFlickerSurface.Vitals;
        if (attachment is VisorFramePerkAttachment)
            return HudFlickerSurface.Perk;
        if (attachment is VisorFrameClockAttachment)
            return HudFlickerSurface.Clock;
        if (attachment is VisorFrameContractAttachment)
            return HudFlickerSurface.ContractCard;
        if (attachment is VisorFramePlanetCardAttachment)
            return HudFlickerSurface.MoonCard;
        if (attachment is VisorFrameHotbarAttachment)
            return HudFlickerSurface.Hotbar;
        if (attachment is VisorFrameChatAttachment)
            return HudFlickerSurface.Chat;
        if (attachment is VisorFrameControlTipsAttachment)
            return HudFlickerSurface.ControlTips;
        if (attachment is VisorFrameNotificationsAttachment)
            return HudFlickerSurface.Notices;
        if (attachment is VisorFrameScrapAttachment)
            return HudFlickerSurface.Pickup;
        return HudFlickerSurface.None;
    }

    /// <summary>
    /// The group handed to ImmersiveFrame.Pin when the root is built.
    /// </summary>
    private static VisorFrameGroup FitGroupOf(VisorFrameAttachment attachment)
    {
        if (attachment is VisorFrameChatAttachment)
            return VisorFrameGroup.Chat;
        if (attachment is VisorFrameVitalsAttachment)
            return VisorFrameGroup.Vitals;
        if (attachment is VisorFramePerkAttachment)
            return VisorFrameGroup.Vitals;
        if (attachment is VisorFramePlanetCardAttachment)
            return VisorFrameGroup.MoonCard;
        if (attachment is VisorFrameContractAttachment)
            return VisorFrameGroup.ContractCard;
        if (attachment is VisorFrameControlTipsAttachment)
            return VisorFrameGroup.ControlTips;
        return VisorFrameGroup.None;
    }

    /// <summary>
    /// Called from SetGroupAlpha each time the block's visibility flips.
    /// </summary>
    protected virtual void ShowsChanged()
    {
    }

    /// <summary>
    /// One shared stock claimer, used by every attachment that keeps the default ClaimStock.
    /// </summary>
    internal static readonly HudHideOnlyRenderer StockClaim = new HudHideOnlyRenderer(() => true);

    protected static TMP_FontAsset Font()
    {
        HUDManager hud = HUDManager.Instance;
        // Passes the clock number's font when the HUD and that field exist, otherwise null.
        return global::SYVADEX.Themes.Hairline.HairlineStyle.Font(hud != null && hud.clockNumber != null ? hud.clockNumber.font : null);
    }

    /// <summary>Builds the block's content under its root.</summary>
    protected abstract void Build(RectTransform root);

    /// <summary>
    /// The group never takes input or blocks raycasts, and its first alpha comes from the last
    /// applied _alpha, so a rebuilt block reappears at the level it had.
    /// </summary>
    private void BuildRoot(RectTransform plane)
    {
        _root = HairlineChrome.CreateRect(plane, _name);
        ImmersiveFrame.Pin(this, _root, _fitGroup, false);
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;
        _group.alpha = _alpha * HudFlicker.Multiplier(_surface);
        Build(_root);
        // The light and ink are joined only after Build, so content exists when UseLight and
        // UseInk arrive.
        VisorHudLight.Join(this);
        (this as IVisorInkUser)?.UseInk(ImmersiveFrame.Ink);
        HudFlicker.PresenceChanged();
    }

    private void DropRoot()
    {
        // A reference check: a root whose Unity object was already destroyed still passes and is
        // unregistered below.
        if (_root is null)
            return;
        VisorHudLight.Leave(this);
        ImmersiveFrame.Unpin(this);
        // Unity's overloaded comparison treats a destroyed object as null, so DestroyImmediate
        // runs only on a live root.
        if (_root != null)
            Object.DestroyImmediate(_root.gameObject);
        _root = null;
        // Runs after _root is cleared, so FlickerShows already reads false.
        HudFlicker.PresenceChanged();
        _group = null;
        // Called after _root is cleared, so subclasses see an unbuilt block and drop their content
        // references.
        UseLight(null);
        (this as IVisorInkUser)?.UseInk(null);
    }

    /// <summary>
    /// Rebuilds the block when the frame builds a new plane.
    /// </summary>
    private void OnLayerBuilt()
    {
        RectTransform plane = ImmersiveFrame.Plane;
        // An existing root means nothing to rebuild; the DropRoot that follows only acts when the
        // old root was destroyed while still referenced.
        if (_disposed || _root != null || plane == null)
            return;
        DropRoot();
        BuildRoot(plane);
        HudPrefabAttachment.FollowCarriers();
    }

    private void OnLayerDestroying()
    {
        // A reference check, so a root already destroyed by the plane is still unregistered.
        if (_disposed || _root is null)
            return;
        DropRoot();
        HudPrefabAttachment.FollowCarriers();
    }
}

[ImmersiveSurface(HudSurface.Chat)]
internal sealed class VisorFrameChatRenderer : VisorFrameRenderer
{
    /// <summary>
    /// Live when any attachment this renderer opened is undisposed and built.
    /// </summary>
    internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

    public override HudSurfaceAttachment Attach(Transform root)
    {
        return VisorFrameAttachment.Open(new VisorFrameChatAttachment(), root, _attachments);
    }

    /// <summary>
    /// Filled and emptied by Open and Dispose.
    /// </summary>
    private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);
}

/// <summary>
/// The chat strip on the frame plane: name and text rows, a spine, a typing
/// underline, a marker beside the freshest row and a caret at the pen. The
/// strip lifts out of the way while the planet card plays its intro.
/// </summary>
internal sealed class VisorFrameChatAttachment : VisorFrameAttachment, IHudChatView, IVisorInkUser
{
    // Padding around the cover rectangle handed to the light.
    private const float CoverMargin = 8f;

    /// <summary>
    /// Holds rows, typing, lift and levels; the attachment only feeds it input and draws what it
    /// reports.
    /// </summary>
    private readonly VisorChatModel _model = new VisorChatModel();
    private readonly VisorFrameLabel[] _names = new VisorFrameLabel[VisorChatModel.Slots];
    private readonly VisorFrameLabel[] _texts = new VisorFrameLabel[VisorChatModel.Slots];
    private readonly float[] _nameWidths = new float[VisorChatModel.Slots];
    /// <summary>
    /// Reset to int.MinValue on each build so every active row reshapes on its first draw.
    /// </summary>
    private readonly int[] _revisions = new int[VisorChatModel.Slots];
    /// <summary>
    /// Created once so the same delegate reaches the model on every rebuild.
    /// </summary>
    private readonly VisorTextWidth _measure;
    private VisorMeshGroup  _spineGroup;
    private VisorMeshGroup  _lineGroup;
    private VisorMeshGroup  _markerGroup;
    private VisorMeshGroup  _caretGroup;
    /// <summary>
    /// The resting cover from CopyParts; _covered is that cover moved by the current lifts.
    /// </summary>
    private VisorFrameBounds _cover;

    private VisorInk _visorInk;
    private VisorFrameMeshPair _spine;
    private VisorFrameMeshPair _line;
    private VisorFrameMeshPair _marker;
    private VisorFrameMeshPair _caret;
    private VisorFrameLabel _typed;
    private VisorFrameLabel _ruler;
    /// <summary>
    /// Draw runs only when the model's version differs from this.
    /// </summary>
    private int _drawnVersion;

    private bool _composing;
    private VisorFrameBounds _covered;
    private VisorHudLight   _light;
    /// <summary>
    /// Keeps the strip lifted for 0.25 seconds after the card's intro stops playing.
    /// </summary>
    private float _cardUntil;
    private string _log = string.Empty;
    private readonly ChatLiftTween _lift = new ChatLiftTween();
    /// <summary>
    /// The frame of the last lift step; any further call in the same frame advances the tween by
    /// zero.
    /// </summary>
    private int _liftFrame = -1;

    internal VisorFrameChatAttachment() : base("VisorFrameChat")
    {
        _measure = Measure;
    }

    private bool Drawn => Built && _spine != null;

    public void SetLog(string text)
    {
        // Only stored; the model reads it on the next SetAlpha.
        _log = text ?? string.Empty;
    }

    public void SetInput(string text, bool shown)
    {
        // Only the shown flag is kept; the typed text is read from the HUD's chat field in
        // SetAlpha.
        _composing = shown;
    }

    public void SetChrome(bool shown)
    {
    }

    public void SetHint(string text, bool shown)
    {
    }

    public void SetAlpha(float alpha)
    {
        // The per-frame driver: alpha first, then lift, then model input and a redraw when needed.
        VisorHudLight.Follow();
        SetGroupAlpha(alpha);
        float now = Time.unscaledTime;
        StepLift(now);
        // Without drawn content the model still gets the log with its time, but not typing or
        // typed text.
        if (!Drawn)
        {
            _model.SetLog(_log, now);
            return;
        }
        _model.SetTyping(_composing, now);
        _model.SetLog(_log, now);
        if (_composing)
        {
            HUDManager hud = HUDManager.Instance;
            TMP_InputField field = hud != null ? hud.chatTextField : null;
            if (field != null)
                _model.SetTyped(field.text, field.caretPosition);
        }
        _model.Step(now);
        if (_model.Version != _drawnVersion)
            Draw();
    }

    /// <summary>Advances the corner-card tween once per frame.</summary>
    private void StepLift(float now)
    {
        // A non-zero result means the intro is playing, which pushes the lift window forward.
        if (PlanetCardPresenter.PlayingIntro(HUDManager.Instance) != 0)
            _cardUntil = now + 0.25f;
        _lift.Retarget(VisorChatModel.LiftTarget(VisorChatCorner.Limit, now < _cardUntil));
        _model.SetLift(_lift.Step(Time.frameCount != _liftFrame ? Time.unscaledDeltaTime : 0f));
        _liftFrame = Time.frameCount;
    }

    public override void UseLight(VisorHudLight light)
    {
        _light = light;
        // DropRoot calls this with the root already cleared, so the mesh references are dropped
        // and Drawn turns false.
        if (!Built)
        {
            _spine = _line = _marker = _caret = null;
            return;
        }
        // Built but not drawn when Build found the mesh parts missing.
        if (!Drawn)
            return;
        for (int s = 0; s < _names.Length; s++)
        {
            _names[s].UseLight(light);
            _texts[s].UseLight(light);
        }
        _typed.UseLight(light);
        _ruler.UseLight(light);
        _spine.UseLight(light);
        _line.UseLight(light);
        _marker.UseLight(light);
        _caret.UseLight(light);
        CoverLight();
    }

    public void UseInk(VisorInk ink)
    {
        // Switching inks clears this strip's report from the old one.
        if (!ReferenceEquals(ink, _visorInk))
            _visorInk?.Clear(this);
        _visorInk = ink;
        ReportInk();
    }

    protected override void ShowsChanged()
    {
        ReportInk();
    }

    /// <summary>Reports the cover's rectangle while the strip shows anything.</summary>
    private void ReportInk()
    {
        if (_visorInk == null)
            return;
        // Reports only with drawn content that shows and has an active row or pen; otherwise the
        // report is cleared.
        if (Drawn && Shows && Up())
            _visorInk.Report(this, _covered.Left, _covered.Top,
                _covered.Right, _covered.Bottom);
        else
            _visorInk.Clear(this);
    }

    /// <summary>Whether the pen or any row is active.</summary>
    private bool Up()
    {
        if (_model.Typing)
            return true;
        for (int s = 0; s < VisorChatModel.Slots; s++)
            if (_model.Row(s).Active)
                return true;
        return false;
    }

    protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
    {
        return VisorChatStock.Claim(stockRoot);
    }

    protected override void Build(RectTransform root)
    {
        // Parts are copied once; if any is missing nothing is built and Drawn stays false.
        if (_spineGroup == null && !CopyParts())
            return;
        TMP_FontAsset font = Font();
        // Uses the single-character ellipsis only when the font has it.
        string omission = font != null && font.HasCharacter('…', true, true) ? "…" : "...";
        root.gameObject.AddComponent<Canvas>();
        _spine = VisorFrameMeshPair.Create(root, "Spine", _spineGroup);
        _line = VisorFrameMeshPair.Create(root, "Underline", _lineGroup);
        _marker = VisorFrameMeshPair.Create(root, "Marker", _markerGroup);
        _caret = VisorFrameMeshPair.Create(root, "Caret", _caretGroup);
        _ruler = Label(root, "Ruler", font, 14f, false);
        _ruler.Show(false);
        for (int s = 0; s < _names.Length; s++)
        {
            _names[s] = Label(root, "Name" + s, font, 13f, true);
            _names[s].SetSpacing(1.56f);
            _texts[s] = Label(root, "Text" + s, font, 14f, false);
            _revisions[s] = int.MinValue;
        }
        _typed = Label(root, "Typed", font, 14f, false);
        // Moving the light meshes to the end of the hierarchy draws them over the labels.
        _spine.Light.transform.SetAsLastSibling();
        _line.Light.transform.SetAsLastSibling();
        _marker.Light.transform.SetAsLastSibling();
        _caret.Light.transform.SetAsLastSibling();
        // The measure is set before the first Draw, which reshapes rows through it.
        _model.SetMeasure(_measure, omission);
        Draw();
    }

    private bool CopyParts()
    {
        VisorMeshPart frame = ImmersiveThemePackage.Part("chat-spine");
        VisorMeshPart line = TypingLine();
        VisorMeshPart marker = ImmersiveThemePackage.Part("chat-marker");
        VisorMeshPart caret = ImmersiveThemePackage.Part("chat-caret");
        // All four parts are required; any missing one fails the build.
        if (frame == null || line == null || marker == null || caret == null)
            return false;
        _spineGroup = new VisorMeshGroup(new[] { frame });
        _lineGroup = new VisorMeshGroup(new[] { line });
        _markerGroup = new VisorMeshGroup(new[] { marker });
        _caretGroup = new VisorMeshGroup(new[] { caret });
        float size = 727.4f;
        VisorFrameBounds under = VisorFrameBounds.Of(line, -1);
        float a = -0.14838953f * under.Left;
        float b = -0.14838953f * under.Right;
        VisorFrameBounds cover = VisorFrameBounds.Of(frame, -1);
        cover = cover.Union(under);
        cover = cover.With(under.Left, under.Top + UnityEngine.Mathf.Min(a, b), under.Right, under.Bottom + UnityEngine.Mathf.Max(a, b));
        // The final cover: left from the marker part, right from the caret part, top from the row
        // baseline above the last slot and bottom from the baseline of slot zero.
        _cover = cover.With(
            -32.6f + VisorFrameBounds.Of(marker, -1).Left,
            VisorChatModel.BaselineY(VisorChatModel.Slots, size) - 14f,
            size + 4.2f + VisorFrameBounds.Of(caret, -1).Right,
            VisorChatModel.BaselineY(0f, -32.6f));
        // The cover starts at rest, with no lift applied.
        _covered = _cover;
        return true;
    }

    /// <summary>
    /// The stock typing line with its lean cancelled.
    /// </summary>
    private static VisorMeshPart TypingLine()
    {
        VisorMeshPart line = ImmersiveThemePackage.Part("chat-typing-line");
        // A missing part returns null, which makes CopyParts fail.
        if (line == null)
            return null;
        VisorChatModel.Unlean(line.Positions, -0.14838953f);
        return new VisorMeshPart("chat-typing-line", line.Positions, line.Colours, line.Channel1, line.Triangles);
    }

    private static VisorFrameLabel Label(RectTransform root, string name, TMP_FontAsset font, float cap, bool heavy)
    {
        // Every label shares alignment, style and spacing; only the name, cap size and weight
        // differ.
        return new VisorFrameLabel(
            root,
            name,
            font,
            cap,
            0f,
            TextAlignmentOptions.BaselineLeft,
            ImmersiveStyle.Frame,
            heavy,
            1.05f,
            false);
    }

    private void Draw()
    {
        for (int s = 0; s < _names.Length; s++)
            DrawRow(s, _model.Row(s));
        bool typing = _model.Typing;
        _typed.Show(typing);
        if (typing)
        {
            _typed.SetText(_model.TypedShown);
            _typed.Place(-32.6f, _model.Y(0f, -32.6f), _model.TypedSlope, 0f, 0f);
        }
        _typed.SetLevel(_model.TypedLevel);
        _caret.Place(_model.CaretX, _model.CaretY, 0f, 1f);
        VisorChatRow fresh = _model.Fresh;
        // Without a fresh row the marker stays where it was and its level drops to 0 below.
        if (fresh != null)
            _marker.Place(-32.6f, _model.Y(fresh.RowsUp, -32.6f), 0f, 1f);
        _spine.Place(0f, _model.SpineLift, 0f, 1f);
        _line.Place(0f, _model.UnderlineLift, _model.UnderlineLeanNow, 1f);
        ReshapeSpine(_model.SpineDelta);
        ReshapeUnderline(_model.UnderlineDelta);
        SetPartLevel("chat-spine", _model.SpineLevel);
        SetPartLevel("chat-typing-line", _model.UnderlineLevel);
        SetPartLevel("chat-marker", fresh != null ? fresh.MarkerLevel : 0f);
        SetPartLevel("chat-caret", _model.TypedLevel);
        Raise();
        // Recorded after drawing so the next SetAlpha skips Draw until the model changes.
        _drawnVersion = _model.Version;
        ReportInk();
    }

    /// <summary>
    /// Moves the cover with the rows' lift at the top and the spine's lift at
    /// the bottom, and hands it to the light when it changed.
    /// </summary>
    private void Raise()
    {
        float size = 727.4f;
        VisorFrameBounds raised = new VisorFrameBounds(_cover.Left, _cover.Top + _model.Y(VisorChatModel.Slots, size) - VisorChatModel.BaselineY(VisorChatModel.Slots, size), _cover.Right, _cover.Bottom + _model.SpineLift);
        // Only top and bottom are compared, since left and right stay as CopyParts set them.
        if (raised.Top == _covered.Top && raised.Bottom == _covered.Bottom)
            return;
        _covered = raised;
        CoverLight();
    }

    private void CoverLight()
    {
        // Example: a cover from 0 to 200 wide reaches the light as -8 to 208.
        _light?.Cover(this,
            _covered.Left - CoverMargin, _covered.Top - CoverMargin,
            _covered.Right + CoverMargin, _covered.Bottom + CoverMargin, false);
    }

    private void DrawRow(int slot, VisorChatRow row)
    {
        VisorFrameLabel name = _names[slot];
        VisorFrameLabel text = _texts[slot];
        if (!row.Active)
        {
            name.Show(false);
            text.Show(false);
            return;
        }
        // A row is reshaped only when its revision changes; placement and levels update on every
        // draw.
        if (row.Revision != _revisions[slot])
            Reshape(slot, row);
        bool named = row.ShownName != null;
        name.Show(named);
        if (named)
        {
            // Names sit at a fixed x, while the text starts at the x the model derived from the
            // name width in Shape.
            name.Place(-32.6f, _model.Y(row.RowsUp, -32.6f), row.Slope, 0f, 0f);
            name.SetLevel(row.NameLevel);
        }
        text.Show(true);
        text.Place(row.TextX, _model.Y(row.RowsUp, row.TextX), row.Slope, 0f, 0f);
        text.SetLevel(row.TextLevel);
    }

    private void Reshape(int slot, VisorChatRow row)
    {
        _revisions[slot] = row.Revision;
        float nameWidth = 0f;
        if (row.ShownName != null)
        {
            // Measure the name again only when its text changed.
            if (_names[slot].SetText(row.ShownName))
                _nameWidths[slot] = _names[slot].Measure();
            // The stored width is reused when the name text is unchanged.
            nameWidth = _nameWidths[slot];
        }
        _model.Shape(row, nameWidth);
        _texts[slot].SetText(row.Shown);
    }

    /// <summary>Width of a string, measured on the hidden ruler label.</summary>
    private float Measure(string text, in VisorText style)
    {
        _ruler.SetText(text);
        return _ruler.Measure();
    }

    private void ReshapeSpine(float delta)
    {
        // The spine stretches along Y by the model's delta and is redrawn only when its mesh
        // reports a change.
        Redraw(_spine, _spine.Group.Reshape(0, 0f, delta, VisorMeshAxis.Y, 1248.76f, 1347.09f));
    }

    private void ReshapeUnderline(float delta)
    {
        Redraw(_line, _line.Group.Reshape(0, 0f, delta, VisorMeshAxis.X, 140.33f, -46.7f));
    }

    private void SetPartLevel(string part, float level)
    {
        // Any name other than the first three selects the caret.
        VisorFrameMeshPair pair = part == "chat-spine" ? _spine
            : part == "chat-typing-line" ? _line : part == "chat-marker" ? _marker : _caret;
        Redraw(pair, pair.Group.SetLevel(0, level));
    }

    private static void Redraw(VisorFrameMeshPair pair, bool changed)
    {
        // Both meshes of a pair are marked dirty together, and only when the mesh reported a
        // change.
        if (!changed)
            return;
        pair.Under.SetVerticesDirty();
        pair.Light.SetVerticesDirty();
    }
}

/// <summary>
/// The clock renderer also carries the compass strip and keeps its attachments the same way as
/// chat.
/// </summary>
[ImmersiveSurface(HudSurface.Clock, Carries = HudSurface.CompassStrip)]
internal sealed class VisorFrameClockRenderer : VisorFrameRenderer
{
    internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

    public override HudSurfaceAttachment Attach(Transform root)
    {
        return VisorFrameAttachment.Open(new VisorFrameClockAttachment(), root, _attachments);
    }

    private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);
}
