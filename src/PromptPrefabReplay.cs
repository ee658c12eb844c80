using UnityEngine;
using ZENRIRIXCompany.Experience;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX
{
    // Replays the vanilla tips stack's geometry, idle fade and row admission:
    // the entry point samples the inputs and the view applies the results.
    internal static class PromptPrefabReplay
    {
        /// <summary>
        /// Bounds RowMemory's arrays and the Replay loop, so view line indexes run 0 to 11.
        /// </summary>
        internal const int MaxLines = 12;
        // Wrapped lines may take up to this many rows in total.
        internal const int MaxRows = 24;
        internal const float AuthoredBoxHeight = 506.25f;
        const float PxPerUnit = 2.1333334f;
        internal const float LinePitch = 14f;
        internal const float LinesTop = 73.39062f;
        internal const float LineInkBottom = 10.141f;
        internal const float TipsStackInkTopAboveBottom = 280.78125f;
        internal const float InactivityDelay = 3f;
        internal const float InactivityFadeDuration = 0.55f;

        // The column never sits above the authored lines top.
        internal static float ColumnTop(float reservedTop, float unitsPerReference, float boxTopInset)
            => PromptPresentationPolicy.StackTop(LinesTop, reservedTop * unitsPerReference - boxTopInset);

        // How many rows fit between the column top and the box's bottom edge.
        internal static int RowBudget(float columnTop, float boxHeight)
        {
            // A box that cannot hold even one more row keeps a single row, so no
            // caller has to guard the division.
            float availableBelowOldTop = boxHeight - TipsStackInkTopAboveBottom - columnTop - LineInkBottom;
            // The negated test also sends NaN to a single row.
            if (!(availableBelowOldTop >= 0f)) return 1;
            // Box 506.25 with column top 73.39062 leaves 141.937, floor(141.937 / 14) + 1 = 11
            // rows. The +1 counts the row at the top, and the result is capped at MaxRows.
            return (int)System.Math.Min(MaxRows, System.Math.Floor(availableBelowOldTop / LinePitch) + 1);
        }

        // Entrance times idle, through the row's idle rule and the HUD opacity.
        internal static float LineAlpha(
            float entrance, float idle, ControlTipIdle idleRow)
            => HudOpacity.Apply(idleRow.Effective(entrance * idle));

        // Seconds since the last activity, clamped to zero so a clock step
        // backwards reads as "just active".
        internal static float QuietSeconds(float lastActivityAt, float now)
            => lastActivityAt < 0f ? 0f : System.Math.Max(0f, now - lastActivityAt);

        /// <summary>
        /// The 3.0 matches InactivityDelay. Quiet 3.275 gives t = 0.5 and alpha 0.5. Below 3 s
        /// alpha is 1, from 3.55 s it is 0, and an action or pin holds it at 1.
        /// </summary>
        internal static float IdleAlpha(float quiet, bool hasAction, bool pinned)
            => 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01(
                (((hasAction | pinned) ? 0f : quiet) - 3.0f) / InactivityFadeDuration));

        // Per-line wrapped row counts, remembered per text and cleared whenever
        // the view changes.
        internal sealed class RowMemory
        {
            readonly string[] _texts = new string[MaxLines];
            readonly int[] _rows = new int[MaxLines];
            IHudControlTipsView _view;

            internal void Follow(IHudControlTipsView view)
            {
                if (ReferenceEquals(view, _view)) return;
                _view = view;
                System.Array.Clear(_texts, 0, _texts.Length);
                System.Array.Clear(_rows, 0, _rows.Length);
            }

            /// <summary>
            /// Rows must be positive, so a line measured at zero rows is measured again.
            /// </summary>
            internal bool Knows(int index, string text)
                => _rows[index] > 0 && string.Equals(_texts[index], text, System.StringComparison.Ordinal);

            internal int Of(int index) => _rows[index];

            internal int Remember(int index, string text, int rows)
            {
                _texts[index] = text;
                _rows[index] = rows;
                return rows;
            }
        }

        internal static void Replay(
            IHudControlTipsView view, RowMemory rows, string[] lines, ControlTipRow[] tipRows, int lineCount, int rowBudget,
            float alpha, float entrance, float idle, float quiet,
            PromptCursorState cursor, Vector2 cursorPoint,
            HoldRingSample hold, string cursorText)
        {
            rows.Follow(view);
            int used = 0;
            bool stop = false;
            // Walks all MaxLines slots, so lines past lineCount are set empty on every replay.
            for (int i = 0; i < MaxLines; i++)
            {
                string text = i < lineCount && i < lines.Length ? lines[i] : string.Empty;
                bool visible = !stop && !string.IsNullOrWhiteSpace(text);
                // Later source rows are lower priority: they borrow only while
                // earlier ones left room. A line whose remembered rows already
                // exceed the budget is not shown; otherwise it is drawn, measured,
                // and withdrawn if the measurement does not fit.
                bool allowed = visible
                    && (used == 0 || !rows.Knows(i, text) || used + rows.Of(i) <= rowBudget);
                int added = 0;
                // At most two SetLine calls. The second hides a line whose fresh measurement
                // overflowed the budget.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    view.SetLine(i, text, alpha, allowed);
                    if (!allowed) break;
                    added = rows.Remember(i, text, view.LineRows(i));
                    // Row 0 is always committed, whatever the budget.
                    if (used == 0 || used + added <= rowBudget) break;
                    allowed = false;
                }
                if (allowed) used += added;
                else if (!string.IsNullOrWhiteSpace(text)) stop = true;
            }
            // Views that draw tip rows receive the per-row state.
            (view as IVisorTipRows)?.SetRows(tipRows, lineCount, entrance, idle, quiet, cursor);
            // Both Active and Disabled show the cursor. A hidden hold ring reports zero fill.
            view.SetCursor(cursor != PromptCursorState.Hidden, cursorPoint, hold.Visible ? hold.Fill : 0f, cursorText ?? string.Empty);
        }
    }
}
