/*
 * Holds the dismissal panel's text, fade and layout. SetFired ignores repeated input, reduces the
 * title to all-caps and splits the body into a reason and label/value stat pairs. Step, run each
 * frame with the game's shown flag, moves the opacity; Catch jumps straight to full. Both end in
 * Lay, which rebuilds the VisorQuotaLayout only while _dirty is set. Idle and Wakes let the caller
 * skip Step when nothing is shown or waiting.
 */
using System;
using System.Collections.Generic;

namespace SYVADEX.Themes.Immersive
{
    // the dismissal report: the title, the reason and the stat lines the game wrote, laid out
    // once whenever anything changes, with an idle that costs nothing.
    internal sealed class VisorFiredModel
    {
        /// <summary>
        /// layout slots: title 0, reason 1, then stat n's label at 2 + 2n and value at 3 + 2n.
        /// </summary>
        internal const int Title = 0;
        internal const int Reason = 1;
        internal const int FirstStat = 2;
        private const string ScrapLabel = "SCRAP VALUE";

        private readonly VisorQuotaLayout _layout = new VisorQuotaLayout(10);
        private readonly List<string> _statLabels = new List<string>(4);
        private readonly List<string> _statValues = new List<string>(4);
        private string _title = string.Empty;
        /// <summary>
        /// the raw input, kept to spot repeats; both start null, so a first SetFired with null
        /// title and body changes nothing.
        /// </summary>
        private string _titleRaw;
        private string _bodyRaw;
        private string _reason = string.Empty;
        private bool _shown;
        private float _alpha;
        /// <summary>
        /// NaN makes the first Step's delta 0.
        /// </summary>
        private float _clock = float.NaN;
        /// <summary>
        /// set from the start so the first Step or Catch lays out once.
        /// </summary>
        private bool _dirty = true;

        internal bool Shown
        {
            get { return _shown; }
        }

        internal float Alpha
        {
            get { return _alpha; }
        }

        internal VisorQuotaLayout Layout
        {
            get { return _layout; }
        }

        internal int StatCount
        {
            get { return _statLabels.Count; }
        }

        // nothing stands and nothing waits.
        internal bool Idle
        {
            get { return !_shown && !_dirty; }
        }

        // whether Step should look at the panel this frame: the game shows it, or it is still
        // fading out or waiting to be laid out.
        internal bool Wakes(bool stockShown)
        {
            return stockShown || !Idle;
        }

        internal void SetAdvance(float advancePerCap)
        {
            // lays out again only when the layout reports a new advance.
            if (_layout.SetAdvance(advancePerCap))
            {
                _dirty = true;
            }
        }

        internal void SetFired(string title, string body)
        {
            if (string.Equals(title, _titleRaw, StringComparison.Ordinal) && string.Equals(body, _bodyRaw, StringComparison.Ordinal))
            {
                return;
            }

            _titleRaw = title;
            _bodyRaw = body;
            // "You're fired!" becomes "YOU'RE FIRED".
            _title = (title ?? string.Empty).Trim().TrimEnd('.', '!').TrimEnd().ToUpperInvariant();
            ReadBody(body ?? string.Empty);
            _dirty = true;
        }

        // fades in over 0.15s while the game shows the panel and out over 0.4s once it stops,
        // and lays out when anything changed.
        internal bool Step(bool stockShown, float now)
        {
            // no time passes on the first call or when the clock does not move forward.
            float delta = now > _clock ? now - _clock : 0f;
            _clock = now;
            if (stockShown)
            {
                if (!_shown)
                {
                    _shown = true;
                    // the first shown frame stays at 0; afterwards each 60 fps frame adds about
                    // 0.11, reaching 1 in nine frames.
                    _alpha = 0f;
                    _dirty = true;
                }
                else
                {
                    _alpha = System.Math.Min(1f, _alpha + delta / 0.15f);
                }
            }
            else if (_shown)
            {
                // at zero the panel stops being shown and is marked dirty, so Lay empties the
                // layout.
                _alpha = System.Math.Max(0f, _alpha - delta / 0.4f);
                if (_alpha <= 0f)
                {
                    _shown = false;
                    _dirty = true;
                }
            }

            return Lay();
        }

        // shows the panel at full opacity at once when the game shows it.
        internal bool Catch(bool stockShown, float now)
        {
            // resets the clock without fading; a panel the game does not show is left as it is.
            _clock = now;
            if (stockShown)
            {
                if (!_shown)
                {
                    _shown = true;
                    _dirty = true;
                }

                _alpha = 1f;
            }

            return Lay();
        }

        private void ReadBody(string body)
        {
            _statLabels.Clear();
            _statValues.Clear();
            // splitting on '\n' leaves any '\r' for Trim to remove.
            string[] lines = body.Split('\n');

            // the body is all stat lines when no blank line comes before text and every line
            // has a colon; otherwise the lines up to the first blank one are the reason and
            // the lines after it are the stats.
            bool sawBlank = false, blankBeforeStat = false, countsHonest = true;
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (line.Length == 0)
                {
                    sawBlank = true;
                    continue;
                }

                blankBeforeStat |= sawBlank;
                countsHonest &= line.IndexOf(':') >= 0;
            }

            string reason = string.Empty;
            // "Quota: 100\nCollected: 80" is all stats; "Too slow.\n\nQuota: 100" is reason "Too
            // slow." and one stat; "Too slow.\nQuota: 100" has a line without a colon and no
            // blank, so it is all reason.
            bool statsFollow = !blankBeforeStat & countsHonest;
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (line.Length == 0)
                {
                    statsFollow = true;
                    continue;
                }

                if (!statsFollow)
                {
                    reason = reason.Length == 0 ? line : reason + " " + line;
                    continue;
                }

                int colon = line.IndexOf(':');
                // a line without a colon is all label with an empty value.
                string label = (colon < 0 ? line : line.Substring(0, colon)).Trim().ToUpperInvariant();
                string value = colon < 0 ? string.Empty : line.Substring(colon + 1).Trim();
                // "Scrap value: 240" becomes "SCRAP VALUE" with "$240"; a value already holding
                // '$' is left alone.
                if (value.Length > 0 && value.IndexOf('$') < 0 && label.StartsWith(ScrapLabel, StringComparison.Ordinal))
                {
                    value = "$" + value;
                }

                _statLabels.Add(label);
                _statValues.Add(value);
            }

            _reason = reason.ToUpperInvariant();
        }

        private bool Lay()
        {
            if (!_dirty)
            {
                return false;
            }

            _dirty = false;
            int stats = _shown ? _statLabels.Count : 0;
            // two heading slots plus a pair per stat while shown, none while hidden.
            _layout.Begin(_shown ? FirstStat + 2 * stats : 0);
            if (_shown)
            {
                if (_title.Length > 0)
                {
                    _layout.PutHeading(Title, _title, 8.677f, 54.23f, true);
                }

                _layout.Put(Reason, _reason, 1280f, 710.441f, 12.696f, 5.423f, 0.6f, VisorQuotaInk.Frame);
                for (int stat = 0; stat < stats; stat++)
                {
                    string label = _statLabels[stat];
                    string value = _statValues[stat];
                    float labelWidth = _layout.Width(label, 12.696f, 4.338f);
                    float valueWidth = _layout.Width(value, 16.25f, 1.085f);
                    // the gap is only kept when both label and value have ink.
                    float gap = labelWidth > 0f && valueWidth > 0f ? 15.184f : 0f;
                    // each pair is centred on 1280; a label 100 wide and value 40 wide start at
                    // 1202.41, put the label centre at 1252.41 and the value centre at 1337.59.
                    float left = 1280f - (labelWidth + gap + valueWidth) / 2f;
                    // stat rows are 28.44 apart under the reason.
                    float y = 759.192f + stat * 28.438f;
                    _layout.Put(FirstStat + 2 * stat, label, left + labelWidth / 2f, y, 12.696f, 4.338f, 0.6f, VisorQuotaInk.Frame);
                    _layout.Put(FirstStat + 2 * stat + 1, value, left + labelWidth + gap + valueWidth / 2f, y, 16.25f, 1.085f, 1f, VisorQuotaInk.Frame);
                }
            }

            _layout.End();
            return true;
        }
    }
}
