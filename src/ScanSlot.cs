/*
 * Mirrors one stock scan element into a change-tracked record that the overlay presents.
 * ScanViewModel drives each slot: Assign when a node is handed to it, Mirror on frames with a
 * stock update pass, and SyncVisibility on other frames. Each pass compares stock state with the
 * last recorded state and ORs the differing parts into Changes, which the overlay clears through
 * Consume once drawn. Where ScanNodeLabelOverrides has an entry for the node, its header, subtext
 * and colour hint replace the stock values.
 */
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

// <summary>
// One stock scan element's presented contract: which node it represents, whether the
// stock surface considers it painting this frame, its on-screen position, and the label
// it carries.
// </summary>
internal sealed class ScanSlot
{
    // Stock's Start parks every slot here until a node assigns one.
    private static readonly Vector3 OffscreenPosition = new Vector3(-400f, 0f, 0f);

    private readonly GameObject _gameObject;
    private readonly TMPro.TMP_Text _stockHeader;
    private readonly TMPro.TMP_Text _stockSubtext;

    /// <summary>
    /// _appeared is the one-shot flag read by TakeAppeared, and _appearArmed lets it rise again.
    /// Arming happens on each new node and on every pass where the slot is not drawn, so the flag
    /// rises once per stretch of visibility.
    /// </summary>
    private bool _appeared;
    private bool _appearArmed = true;
    private bool _hasOverride;
    private ScanNodeLabel _override;

    internal ScanSlot(int index, RectTransform element)
    {
        Index = index;
        Element = element;
        // Starting with every change bit set makes the first presentation draw the slot in full.
        Changes = ScanChanges.All;
        if (element == null)
        {
            return;
        }

        _gameObject = element.gameObject;
        // Inactive children are searched too, so a text hidden at construction is still found; the
        // first two found become header and subtext, and either stays null when fewer exist.
        var texts = element.GetComponentsInChildren<TMPro.TMP_Text>(true);
        _stockHeader = texts.Length > 0 ? texts[0] : null;
        _stockSubtext = texts.Length > 1 ? texts[1] : null;
    }

    internal int Index { get; }

    internal RectTransform Element { get; }

    internal TMPro.TMP_Text StockHeader
    {
        get { return _stockHeader; }
    }

    internal TMPro.TMP_Text StockSubtext
    {
        get { return _stockSubtext; }
    }

    internal ScanNodeProperties Node { get; private set; }

    internal bool Visible { get; private set; }

    internal Vector3 Position { get; private set; }

    internal string Header { get; private set; }

    internal string Subtext { get; private set; }

    internal int Value { get; private set; }

    internal ScanLabelClass Class { get; private set; }

    internal bool HasColorHint
    {
        get { return _hasOverride && _override.HasColorHint; }
    }

    internal Color ColorHint
    {
        get { return _override.ColorHint; }
    }

    internal ScanChanges Changes { get; private set; }

    internal void Consume(ScanChanges presented)
    {
        // Only the presented bits are cleared; bits raised after the overlay read the slot stay
        // set.
        Changes &= ~presented;
    }

    // The overlay plays the appear clip once per stretch of visibility, from here.
    internal bool TakeAppeared()
    {
        if (!_appeared || !Visible)
        {
            return false;
        }

        _appeared = false;
        return true;
    }

    internal void Assign(ScanNodeProperties node)
    {
        // Reassigning the same node does nothing, so the slot keeps its appear state and override
        // while the node stays.
        if (ReferenceEquals(node, Node))
        {
            return;
        }

        Node = node;
        _appearArmed = true;
        ResolveOverride();
        Changes |= ScanChanges.Text | ScanChanges.Style;
    }

    // Reads the stock map first: when it says this slot owns a different node than the one
    // we still thought, the mirror repairs from scanNodes. overridesChanged forces an
    // override re-read even for an unchanged node.
    internal void Mirror(Dictionary<RectTransform, ScanNodeProperties> nodes, bool overridesChanged)
    {
        ScanNodeProperties mapped = null;
        if (nodes != null && Element is not null)
        {
            nodes.TryGetValue(Element, out mapped);
        }

        if (!ReferenceEquals(mapped, Node))
        {
            Assign(mapped);
        }
        else if (overridesChanged)
        {
            ResolveOverride();
        }

        // A slot is drawn only while the map gives it a node and its own GameObject is active; the
        // parents' activity is not checked.
        var drawn = mapped != null && _gameObject != null && _gameObject.activeSelf;
        if (!drawn)
        {
            _appearArmed = true;
        }

        var position = drawn ? Element.position : Position;
        // An active element still at the parking position counts as undrawn, so a slot stock has
        // not placed yet stays hidden.
        if (drawn && position == OffscreenPosition)
        {
            drawn = false;
        }

        SetVisible(drawn);
        if (!drawn)
        {
            return;
        }

        if (_appearArmed)
        {
            _appearArmed = false;
            _appeared = true;
        }

        if (position != Position)
        {
            Position = position;
            Changes |= ScanChanges.Position;
        }

        var cls = ScanLabelClasses.FromNodeType(mapped.nodeType);
        if (cls != Class)
        {
            Class = cls;
            Changes |= ScanChanges.Style;
        }

        // Value follows the node on every drawn pass but raises no change bit.
        Value = mapped.scrapValue;
        // A non-null override part wins, otherwise the stock text is read; header and subtext fall
        // back independently.
        var header = _hasOverride && _override.Header != null
            ? _override.Header
            : (_stockHeader != null ? _stockHeader.text : null);
        var subtext = _hasOverride && _override.Subtext != null
            ? _override.Subtext
            : (_stockSubtext != null ? _stockSubtext.text : null);

        // Header and subtext are stored whatever the comparison gives, so equal content in a new
        // string instance raises no bit.
        if (TextChanged(Header, header) || TextChanged(Subtext, subtext))
        {
            Changes |= ScanChanges.Text;
        }

        Header = header;
        Subtext = subtext;
    }

    // Runs on frames without a mirror pass. Catches a bubble whose source GameObject
    // stock deactivated between its updates.
    internal void SyncVisibility()
    {
        if (Node != null && _gameObject != null && _gameObject.activeSelf)
        {
            return;
        }

        _appearArmed = true;
        if (Visible)
        {
            SetVisible(false);
        }
    }

    private void SetVisible(bool visible)
    {
        if (visible == Visible)
        {
            return;
        }

        Visible = visible;
        Changes |= ScanChanges.Visibility;
    }

    private void ResolveOverride()
    {
        var hadHint = HasColorHint;
        // The previous colour is captured before TryGet overwrites _override.
        var previousHint = _override.ColorHint;
        _hasOverride = ScanNodeLabelOverrides.TryGet(Node, out _override);
        // Style is raised when a hint appears or disappears, or when a kept hint changes colour; a
        // hint that stays absent raises nothing.
        if (HasColorHint != hadHint || (hadHint && _override.ColorHint != previousHint))
        {
            Changes |= ScanChanges.Style;
        }
    }

    internal static bool TextChanged(string previous, string current)
    {
        // The same reference, including both null, or equal content counts as unchanged; null
        // against an empty string counts as changed.
        return !ReferenceEquals(previous, current) && !string.Equals(previous, current);
    }
}
