/*
 * Records the style and enabled state of stock TextMeshPro texts and writes them back later.
 * Capture keeps one snapshot per text instance and ignores repeats, so the state at the first
 * capture is the one restored, whatever changed afterwards. RestoreAll writes back to each text
 * that still exists and then forgets every snapshot, so the next Capture records afresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX
{
    // Captures the silent stock source and returns it to stock. It deliberately
    // never decides what theme should do with that source.
    internal sealed class PromptSourceStyles
    {
        internal void Capture(TextMeshProUGUI text)
        {
            if (text == null) return;
            // Compared by reference, so a captured text is never snapshotted twice.
            for (int i = 0; i < _snapshots.Count; i++)
                if (ReferenceEquals(_snapshots[i].Text, text)) return;
            // Drops entries whose text Unity reports as destroyed before adding, walking backwards
            // so RemoveAt does not skip an entry.
            for (int i = _snapshots.Count - 1; i >= 0; i--)
                if (_snapshots[i].Text == null) _snapshots.RemoveAt(i);
            _snapshots.Add(new Snapshot(text));
        }

        internal void RestoreAll()
        {
            // Destroyed texts are skipped, but their snapshots are cleared along with the rest.
            for (int i = 0; i < _snapshots.Count; i++)
                if (_snapshots[i].Text != null) _snapshots[i].Restore();
            _snapshots.Clear();
        }

        readonly List<Snapshot> _snapshots = new List<Snapshot>(4);

        readonly struct Snapshot
        {
            internal readonly TextMeshProUGUI Text;
            readonly TMP_FontAsset _font;
            readonly float _fontSize;
            readonly FontStyles _fontStyle;
            readonly TextAlignmentOptions _alignment;
            readonly float _characterSpacing;
            readonly float _lineSpacing;
            readonly bool _autoSizing;
            readonly bool _wordWrapping;
            readonly TextOverflowModes _overflow;
            readonly bool _richText;
            readonly Color _color;
            readonly bool _enabled;

            internal Snapshot(TextMeshProUGUI text)
            {
                Text = text;
                _font = text.font;
                _fontSize = text.fontSize;
                _fontStyle = text.fontStyle;
                _alignment = text.alignment;
                _characterSpacing = text.characterSpacing;
                _lineSpacing = text.lineSpacing;
                _autoSizing = text.enableAutoSizing;
                _wordWrapping = text.enableWordWrapping;
                _overflow = text.overflowMode;
                _richText = text.richText;
                _color = text.color;
                _enabled = text.enabled;
            }

            internal void Restore()
            {
                TextMeshProUGUI text = Text;
                // A font captured as null is never written back. Each property here is assigned
                // only when it differs, so unchanged values are not reassigned.
                if (_font != null && text.font != _font) text.font = _font;
                // Floats compare with Mathf.Approximately, so a tiny difference does not cause a
                // write.
                if (!Mathf.Approximately(text.fontSize, _fontSize)) text.fontSize = _fontSize;
                if (text.fontStyle != _fontStyle) text.fontStyle = _fontStyle;
                if (text.alignment != _alignment) text.alignment = _alignment;
                if (!Mathf.Approximately(text.characterSpacing, _characterSpacing))
                    text.characterSpacing = _characterSpacing;
                if (!Mathf.Approximately(text.lineSpacing, _lineSpacing))
                    text.lineSpacing = _lineSpacing;
                if (text.enableAutoSizing != _autoSizing) text.enableAutoSizing = _autoSizing;
                if (text.enableWordWrapping != _wordWrapping) text.enableWordWrapping = _wordWrapping;
                if (text.overflowMode != _overflow) text.overflowMode = _overflow;
                if (text.richText != _richText) text.richText = _richText;
                if (text.color != _color) text.color = _color;
                if (text.enabled != _enabled) text.enabled = _enabled;
            }
        }
    }
}
