/*
 * Builds the prompt column's rows from one input snapshot into a caller-owned string array,
 * leaving unused slots empty, and returns how many rows were filled. Compose serves theme-owned
 * surfaces and ComposeStockColumn serves the stock owner; each returns 0 when the other one
 * applies. Every row goes through PromptPresentationPolicy.AppendDistinct, so blank, duplicate or
 * overflowing rows are dropped and the first occurrence keeps its slot. Raw rows that pass the
 * provenance check are only flagged while composing and are rewritten at the end. External script
 * text is split once and cached by its exact string.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using ZENRIRIXCompany.Experience;

namespace SYVADEX
{
    // Prompt-command composition: no Unity state of its own, driven by an
    // explicit input snapshot through an explicit output buffer.
    internal sealed class PromptComposer
    {
        readonly Func<string, string> _normalize;
        /// <summary>
        /// Returns true for raw text that is dropped when the input asks for weapon prompts to be
        /// suppressed.
        /// </summary>
        readonly Func<string, bool> _suppressWeaponPrompt;
        /// <summary>
        /// Runs only on rows flagged in _rewriteRows, after all appends are done.
        /// </summary>
        readonly Func<string, string> _rewriteRaw;
        /// <summary>
        /// One flag per output row, cleared by the same index as the output, so an output array
        /// passed to Compose must not be longer than the constructor's capacity.
        /// </summary>
        readonly bool[] _rewriteRows;
        /// <summary>
        /// Keyed by the exact script text with ordinal comparison, so any change in the text makes
        /// a new entry.
        /// </summary>
        readonly Dictionary<string, string[]> _externalLines =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        internal PromptComposer(
            int capacity,
            Func<string, string> normalize,
            Func<string, bool> suppressWeaponPrompt,
            Func<string, string> rewriteRaw)
        {
            _rewriteRows = new bool[capacity];
            _normalize = normalize;
            _suppressWeaponPrompt = suppressWeaponPrompt;
            _rewriteRaw = rewriteRaw;
        }

        // True when the last composition placed the cursor line.
        internal bool CursorLine { get; private set; }

        // Order: cursor line, external script rows, raw stack, persistent
        // prompts, player menu, post rows. availableAction is set by a non-blank
        // cursor, by appended persistent or post rows, and by a non-blank menu.
        internal int Compose(in PromptCompositionInput input, string[] output, out bool availableAction)
        {
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = string.Empty;
                _rewriteRows[i] = false;
            }
            // With the stock owner the column comes from ComposeStockColumn instead, so this path
            // yields no rows and reports neither an action nor a cursor line.
            if (PromptPresentationPolicy.UsesStockColumn(input.Owner))
            {
                availableAction = false;
                CursorLine = false;
                return 0;
            }
            int count = 0;
            string cursor = _normalize(input.Cursor);
            availableAction = !string.IsNullOrWhiteSpace(cursor);
            CursorLine = PromptPresentationPolicy.AppendDistinct(
                output, ref count, cursor, false, input.Owner);

            if (input.External != null)
            {
                // Walks external sources from last to first, so the last source's lines take the
                // earliest rows.
                for (int i = input.External.Count - 1; i >= 0 && count < output.Length; i--)
                {
                    TextMeshProUGUI source = input.External[i];
                    if (source == null || string.IsNullOrWhiteSpace(source.text)) continue;
                    string[] lines = ExternalLines(source.text);
                    for (int j = 0; j < lines.Length && count < output.Length; j++)
                        PromptPresentationPolicy.AppendDistinct(
                            output, ref count, lines[j], false, input.Owner);
                }
            }

            int before;
            if (PromptPresentationPolicy.ComposesRawControlTips(input.Owner, input.HideRawControlTips)
                && input.Raw != null)
                for (int i = 0; i < input.Raw.Length && count < output.Length; i++)
                {
                    TextMeshProUGUI source = input.Raw[i];
                    if (source == null)
                        continue;
                    string text = _normalize(source.text);
                    if (input.SuppressWeaponPrompts && _suppressWeaponPrompt(text))
                        continue;
                    // AppendDistinct returns true only when it appended, so count - 1 is the row
                    // just written. Example: with "Use" already placed by the cursor and raw texts
                    // "Use" then "Drop", "Use" is rejected, "Drop" lands at index 1, and the flag
                    // is set if provenance holds for raw index 1.
                    if (PromptPresentationPolicy.AppendDistinct(
                        output, ref count, text, true, input.Owner)
                        && input.Provenance != null
                        && input.Provenance.Holds(i, source.text, input.Frame))
                        _rewriteRows[count - 1] = true;
                }

            // Raw and external rows never make availableAction true; from here on, the count
            // before and after each block decides it.
            before = count;
            if (input.Persistent != null)
                foreach (KeyValuePair<string, string> persistent in input.Persistent)
                {
                    if (count >= output.Length) break;
                    PromptPresentationPolicy.AppendDistinct(output, ref count, persistent.Value,
                        false, input.Owner);
                }
            if (count > before) availableAction = true;

            string menu = input.PlayerMenu?.Invoke();
            if (!string.IsNullOrWhiteSpace(menu))
            {
                availableAction = true;
                PromptPresentationPolicy.AppendDistinct(output, ref count, menu, false, input.Owner);
            }

            int beforePost = count;
            // PostKeys fixes the order of post blocks; a key with no entry in PostBlocks is
            // skipped.
            if (input.PostKeys != null && input.PostBlocks != null)
                for (int i = 0; i < input.PostKeys.Count && count < output.Length; i++)
                    if (input.PostBlocks.TryGetValue(input.PostKeys[i], out string[] rows))
                        for (int j = 0; j < rows.Length && count < output.Length; j++)
                            PromptPresentationPolicy.AppendDistinct(output, ref count, rows[j],
                                false, input.Owner);
            if (count > beforePost) availableAction = true;

            // Rewriting only after every append means the duplicate checks above compared the
            // unrewritten raw text.
            for (int i = 0; i < count; i++)
                if (_rewriteRows[i])
                    output[i] = _rewriteRaw(output[i]);
            return count;
        }

        /// <summary>
        /// For the stock owner: only persistent prompts, the player menu and post rows, with no
        /// cursor, external or raw rows and no rewriting. The menu needs no blank check here
        /// because AppendDistinct already refuses null or blank text.
        /// </summary>
        internal int ComposeStockColumn(in PromptCompositionInput input, string[] output)
        {
            for (int i = 0; i < output.Length; i++) output[i] = string.Empty;
            if (!PromptPresentationPolicy.UsesStockColumn(input.Owner)) return 0;
            int count = 0;
            if (input.Persistent != null)
                foreach (KeyValuePair<string, string> persistent in input.Persistent)
                {
                    if (count >= output.Length) break;
                    PromptPresentationPolicy.AppendDistinct(output, ref count, persistent.Value,
                        false, input.Owner);
                }
            PromptPresentationPolicy.AppendDistinct(output, ref count, input.PlayerMenu?.Invoke(),
                false, input.Owner);
            if (input.PostKeys != null && input.PostBlocks != null)
                for (int i = 0; i < input.PostKeys.Count && count < output.Length; i++)
                    if (input.PostBlocks.TryGetValue(input.PostKeys[i], out string[] rows))
                        for (int j = 0; j < rows.Length && count < output.Length; j++)
                            PromptPresentationPolicy.AppendDistinct(output, ref count, rows[j],
                                false, input.Owner);
            return count;
        }

        internal void ClearCache() => _externalLines.Clear();

        // An external script's text split into normalised lines, cached per text.
        string[] ExternalLines(string text)
        {
            if (_externalLines.TryGetValue(text, out string[] lines))
                return lines;
            // CRLF is folded first so it yields one break, then any lone CR; "a\r\nb" gives ["a",
            // "b"], whereas replacing CR first would give three lines with an empty middle.
            lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = _normalize(lines[i]);
            // Bounded against a script that rewrites its text every frame: a
            // fresh string per frame would grow the cache without a clear.
            if (_externalLines.Count >= 64) _externalLines.Clear();
            _externalLines[text] = lines;
            return lines;
        }
    }
}
