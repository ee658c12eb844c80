/*
 * Mirrors the stock scan total into a change-tracked record, as ScanSlot does for elements: Mirror
 * compares visibility, anchor and text with the last values and raises bits in Changes that the
 * overlay clears with Consume. Visibility follows the animator's display bool, not the text's own
 * activity.
 */
using UnityEngine;

namespace SYVADEX;

// <summary>
// The scan total's presented contract: its source text, whether stock's dedicated
// animator shows it, and its anchor position.
// </summary>
internal sealed class ScanTotal
{
    /// <summary>
    /// The parameter name is hashed once for all instances.
    /// </summary>
    private static readonly int DisplayParameter = Animator.StringToHash("display");

    private readonly TMPro.TMP_Text _text;
    private readonly Transform _transform;
    private readonly Animator _animator;
    private bool _shownEdge;

    internal ScanTotal(TMPro.TMP_Text text, Animator animator)
    {
        _text = text;
        _transform = text != null ? text.transform : null;
        _animator = animator;
        Changes = ScanChanges.All;
    }

    internal TMPro.TMP_Text Source
    {
        get { return _text; }
    }

    internal string Text { get; private set; }

    internal bool Visible { get; private set; }

    internal Vector3 Anchor { get; private set; }

    internal ScanChanges Changes { get; private set; }

    internal void Consume(ScanChanges presented)
    {
        Changes &= ~presented;
    }

    // One hand-off per stretch of visibility.
    internal bool TakeAppeared()
    {
        if (!_shownEdge || !Visible)
        {
            return false;
        }

        _shownEdge = false;
        return true;
    }

    internal void Mirror()
    {
        // A missing text or animator, or an inactive animator, counts as hidden.
        var shown = _text != null && _animator != null
            && _animator.isActiveAndEnabled && _animator.GetBool(DisplayParameter);
        if (shown != Visible)
        {
            Visible = shown;
            Changes |= ScanChanges.Visibility;
            if (shown)
            {
                _shownEdge = true;
            }
        }

        // While hidden, anchor and text keep their last values and raise no bits.
        if (!shown)
        {
            return;
        }

        var anchor = _transform.position;
        if (anchor != Anchor)
        {
            Anchor = anchor;
            Changes |= ScanChanges.Position;
        }

        var text = _text.text;
        if (ScanSlot.TextChanged(Text, text))
        {
            Changes |= ScanChanges.Text;
        }

        Text = text;
    }
}
