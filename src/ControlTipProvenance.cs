/*
 * Keeps, per control-tip line, the text the HUD last wrote, so a caller can ask through Holds
 * whether an observed line is one the HUD put there. Each write entry point first resizes the
 * arrays to the current line set and settles any pending forced line, then records the new text. A
 * single-line write becomes the forced line. A later multi-line write or clear inside ForceFrames
 * keeps the forced text acceptable as a restored alternative. Holds on the forced index settles it
 * once that window passes, keeping or dropping the forced text by what it observes.
 */
namespace SYVADEX;

/// <summary>
/// Tracks which control-tip lines the HUD deliberately wrote, so the retheme's line collapse does
/// not hide a line planted in a free tip slot. ChangeControlTipMultiple writes slot0 and the lines
/// after it when the player holds an item, or the lines from slot0 otherwise. A forced line is
/// remembered for a few frames so an immediate rewrite can restore it, and once the settling
/// frames pass the forced text is reasserted or released depending on what is observed.
/// </summary>
internal sealed class ControlTipProvenance
{
    private const int ForceFrames = 5;
    /// <summary>
    /// Parallel to the line array: _written holds the text recorded at the last write, and
    /// _restored holds a second accepted text for the forced line while it is pending.
    /// </summary>
    private string[] _written = System.Array.Empty<string>();
    private string[] _restored = System.Array.Empty<string>();
    private int _forcedIndex = -1;
    private string _forcedText;
    private int _forcedFrame;
    /// <summary>
    /// Frame of the latest write that touched the forced line; when it equals _forcedFrame, nothing
    /// has overwritten that line since it was forced.
    /// </summary>
    private int _writeFrame;

    internal void Reset(TMPro.TextMeshProUGUI[] lines) {
        Resize(lines);
        for (int i = 0; i < _written.Length; i++) _written[i] = TextAt(lines, i);
        System.Array.Clear(_restored, 0, _restored.Length);
        _forcedIndex = -1;
        _forcedText = null;
    }

    internal void ChangeControlTip(
        TMPro.TextMeshProUGUI[] lines,
        int index,
        bool clearAllOther,
        int frame) {
        Resize(lines);
        Settle(frame, null);
        if (clearAllOther) {
            for (int i = 0; i < _written.Length; i++) Record(i, string.Empty);
        }
        // The uint cast turns a negative index into a huge value, so one comparison rejects both
        // ends of the range.
        bool valid = (uint)index < (uint)_written.Length;
        if (valid) Record(index, TextAt(lines, index));
        _forcedIndex = valid ? index : -1;
        _forcedText = valid ? _written[index] : null;
        _forcedFrame = frame;
        _writeFrame = frame;
    }

    internal void ChangeControlTipMultiple(
        TMPro.TextMeshProUGUI[] lines,
        string[] allLines,
        bool holdingItem,
        int frame) {
        Resize(lines);
        Settle(frame, null);
        int first = holdingItem ? 1 : 0;
        if (holdingItem && _written.Length > 0) Record(0, TextAt(lines, 0));
        // With an item held, slot0 is the item's own line, so incoming lines start at slot1 and
        // are capped to the slots that remain.
        int count = allLines == null ? 0 : System.Math.Min(allLines.Length, _written.Length - first);
        for (int i = 0; i < count; i++) Record(first + i, TextAt(lines, first + i));
        int forced = _forcedIndex;
        if ((holdingItem && forced == 0)
            || (forced >= first && forced < first + count)) {
            WroteForcedLine(frame);
        }
    }

    internal void Clear(int frame) {
        Settle(frame, null);
        System.Array.Clear(_written, 0, _written.Length);
        System.Array.Clear(_restored, 0, _restored.Length);
        if (_forcedIndex >= 0) WroteForcedLine(frame);
    }

    internal bool Holds(int index, string text, int frame) {
        if ((uint)index >= (uint)_written.Length || text == null) return false;
        if (index == _forcedIndex) Settle(frame, text);
        return System.String.Equals(_written[index], text, System.StringComparison.Ordinal)
            || System.String.Equals(_restored[index], text, System.StringComparison.Ordinal);
    }

    private void Record(int index, string text) {
        _written[index] = text;
        _restored[index] = null;
    }

    private void WroteForcedLine(int frame) {
        // Example: a line forced at frame 10 and overwritten at frame 12 passes, since 12 <= 15,
        // so the forced text stays accepted through _restored; an overwrite at frame 16 or later
        // drops the forced line instead.
        if (frame <= _forcedFrame + ForceFrames) {
            _restored[_forcedIndex] = _forcedText;
            _writeFrame = frame;
            return;
        }
        _forcedIndex = -1;
    }

    private void Settle(int frame, string observed) {
        int index = _forcedIndex;
        // There is nothing to settle while the window is still open or while no line is forced.
        if ((uint)index >= (uint)_written.Length || frame <= _forcedFrame + ForceFrames) return;
        bool reasserted = _writeFrame == _forcedFrame
            || (observed != null
                && System.String.Equals(observed, _forcedText, System.StringComparison.Ordinal));
        if (reasserted) _written[index] = _forcedText;
        else if (observed == null
            || !System.String.Equals(observed, _written[index], System.StringComparison.Ordinal)) return;
        _restored[index] = null;
        _forcedIndex = -1;
    }

    private void Resize(TMPro.TextMeshProUGUI[] lines) {
        int count = lines == null ? 0 : lines.Length;
        // A changed line count invalidates every index, including the forced one.
        if (_written.Length == count) return;
        _written = new string[count];
        _restored = new string[count];
        _forcedIndex = -1;
    }

    private static string TextAt(TMPro.TextMeshProUGUI[] lines, int index) {
        return lines[index] != null ? lines[index].text : null;
    }
}
