/*
 * Decides which of three visor banners is shown (days left, new quota or quota met), fades it in
 * and out, and rebuilds the shared VisorQuotaLayout when something has changed. The setters keep
 * the raw strings they last saw and compare new ones ordinally. Only a real change normalises the
 * text and sets _dirty. Each frame Step, or Catch on first sight, asks Seen for the wanted kind,
 * moves _alpha against the elapsed time kept in _clock, and calls Lay. Lay rebuilds only while
 * _dirty is set and reports whether it did, so callers redraw only then. End wipes all carried
 * text and lays an empty board straight away.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
  // PIECES/009 — the quota banners, noticed, remeasured and rebuilt on the helmet.
  internal sealed class VisorQuotaBannerModel
  {
    /// <summary>
    /// Slot indices into the layout's texts. Met and Days both use Words and Foot, so one slot can
    /// hold different text depending on the kind; TextCount equals the five slots Lay begins with.
    /// </summary>
    internal const int Words = 0;
    internal const int Foot = 1;
    internal const int Amount = 2;
    internal const int Head = 3;
    internal const int Number = 4;
    internal const int TextCount = 5;

    internal const string MetWords = "QUOTA REACHED";
    internal const string DaysCaption = "TO MEET PROFIT QUOTA";

    /// <summary>
    /// The x on which every banner and every centred rule is laid.
    /// </summary>
    private const float Centre = 1280f;
    private const float HeadingSpacing = 10.846f;
    private const float RuleReach = 43.384f;
    private const float BonusWordsCap = 12.696f;
    private const float BonusWordsSpacing = 4.338f;
    private const float BonusFigureCap = 21.328f;
    private const float BonusFigureSpacing = 2.169f;
    private const float BonusGap = 15.184f;
    private const float FootY = 710.441f;
    private const float FootLevel = 0.6f;
    private const float HeadY = 556.063f;
    private const float HeadingWordsCap = 12.696f;
    private const float HeadingWordsSpacing = 5.423f;
    private const float NumberY = 647.471f;
    private const float NumberCap = 62.97f;
    private const float NumberRuleReach = 75.922f;
    private const float NumberRuleY = 673.878f;
    private const float DaysHeadingSpacing = 8.677f;
    private const float HeadReach = 54.23f;
    /// <summary>
    /// Seconds for a full fade. Step changes alpha by elapsed divided by these, so 0.075 s raises
    /// it by 0.5 and 0.1 s lowers it by 0.25.
    /// </summary>
    private const float StockFadeIn = 0.15f;
    private const float StockFadeOut = 0.4f;

    /// <summary>
    /// Five text slots, one per index constant above.
    /// </summary>
    private readonly VisorQuotaLayout _layout = new VisorQuotaLayout(5);

    internal VisorQuotaBannerKind Kind => _kind;

    // Texts, rules and the box the last Lay() produced.
    internal VisorQuotaLayout Layout => _layout;

    internal float Alpha => _alpha;

    /// <summary>
    /// Idle needs both no banner and no pending rebuild, so a change made while hidden still earns
    /// a Step through Wakes.
    /// </summary>
    internal bool Idle => _kind == VisorQuotaBannerKind.None && !_dirty;

    internal void SetAdvance(float advancePerCap)
    {
      // The layout ignores non-positive and unchanged advances, so only a real change forces text
      // to be remeasured.
      if (_layout.SetAdvance(advancePerCap)) _dirty = true;
    }

    /// <summary>
    /// Stock alpha at or below 0.02 counts as hidden.
    /// </summary>
    internal static bool Shows(float stockAlpha) => stockAlpha > 0.02f;

    internal bool Wakes(float stockAlpha) => Shows(stockAlpha) || !Idle;

    // The count up to the first whitespace, and the caption after the whitespace that follows it.
    internal static void SplitDays(string text, out string count, out string caption)
    {
      // Null reads as empty. "3 DAYS LEFT" gives "3" and "DAYS LEFT", while "  3" gives an empty
      // count and a caption of "3", because the count stops at the first whitespace.
      text = text ?? string.Empty;
      int end = 0;
      while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
      int start = end;
      while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
      count = text.Substring(0, end);
      caption = text.Substring(start);
    }

    internal void SetDaysLeft(string value, string label)
    {
      // Repeated frames with the same strings return here without dirtying anything.
      if (string.Equals(value, _daysValueRaw, StringComparison.Ordinal)
       && string.Equals(label, _daysLabelRaw, StringComparison.Ordinal)) return;
      _daysValueRaw = value;
      _daysLabelRaw = label;
      string normalisedValue = Normalise(value);
      string normalisedLabel = Normalise(label);
      // Joins the parts with one space only when both are non-empty, so "3" and "days left:"
      // become "3 DAYS LEFT".
      _days = normalisedLabel.Length == 0 ? normalisedValue
        : normalisedValue.Length == 0 ? normalisedLabel
        : normalisedValue + " " + normalisedLabel;
      // A negative count makes Seen refuse the Days banner.
      _daysNegative = Negative(normalisedValue);
      _dirty = true;
    }

    internal void SetUrgent(bool urgent)
    {
      // Urgency switches the days heading to warning ink and adds the sign.
      if (urgent == _urgent) return;
      _urgent = urgent;
      _dirty = true;
    }

    internal void SetNewQuota(string label, string value)
    {
      if (string.Equals(label, _quotaLabelRaw, StringComparison.Ordinal)
       && string.Equals(value, _quotaValueRaw, StringComparison.Ordinal)) return;
      _quotaLabelRaw = label;
      _quotaValueRaw = value;
      _quotaLabel = Normalise(label);
      _quotaValue = Normalise(value);
      _dirty = true;
    }

    internal void SetOvertime(string text)
    {
      if (string.Equals(text, _overtimeRaw, StringComparison.Ordinal)) return;
      _overtimeRaw = text;
      string normalised = Normalise(text);
      // Splits at the last space after normalising. "overtime bonus: $120" gives the label
      // "OVERTIME BONUS" and the amount "$120"; with no space the whole text becomes the amount
      // and the label is empty.
      int split = normalised.LastIndexOf(' ');
      _bonusLabel = split < 0 ? string.Empty : normalised.Substring(0, split).TrimEnd();
      _bonusAmount = split < 0 ? normalised : normalised.Substring(split + 1);
      _dirty = true;
    }

    /// <summary>
    /// Does not set _dirty: the flag only feeds Seen, and a change of kind in Step dirties the
    /// layout.
    /// </summary>
    internal void SetMet(bool shown) => _met = shown;

    // Clears what the last banner carried so that none of it survives into the next.
    internal void End()
    {
      _alpha = 0f;
      _kind = VisorQuotaBannerKind.None;
      // Raw copies go to null, so any later non-null text counts as new. A later null matches and
      // is skipped, which agrees with the emptied fields.
      _daysValueRaw = _daysLabelRaw = _quotaLabelRaw = _quotaValueRaw = _overtimeRaw = null;
      _days = _quotaLabel = _quotaValue = _bonusLabel = _bonusAmount = string.Empty;
      _daysNegative = false;
      _met = false;
      _dirty = true;
      // Lays now so the layout is empty at once rather than on the next Step.
      Lay();
    }

    internal VisorQuotaBannerKind Seen(float stockAlpha, bool daysShown, bool quotaShown)
    {
      if (!Shows(stockAlpha)) return VisorQuotaBannerKind.None;
      // The days flag wins outright: an empty or negative count yields None instead of falling
      // through to the quota or met banner.
      if (daysShown) return _days.Length > 0 && !_daysNegative
        ? VisorQuotaBannerKind.Days : VisorQuotaBannerKind.None;
      if (quotaShown) return VisorQuotaBannerKind.NewQuota;
      return _met ? VisorQuotaBannerKind.Met : VisorQuotaBannerKind.None;
    }

    internal bool Step(float stockAlpha, bool daysShown, bool quotaShown, float now)
    {
      // Elapsed is zero on the first call, because comparisons with the NaN start fail, and
      // whenever the clock runs backwards.
      float elapsed = now > _clock ? now - _clock : 0f;
      _clock = now;
      VisorQuotaBannerKind seen = Seen(stockAlpha, daysShown, quotaShown);
      if (seen != VisorQuotaBannerKind.None)
      {
        // A new kind restarts from transparent; the same kind keeps fading in.
        if (seen != _kind)
        {
          _kind = seen;
          _alpha = 0f;
          _dirty = true;
        }
        else _alpha = Math.Min(1f, _alpha + elapsed / StockFadeIn);
      }
      else if (_kind != VisorQuotaBannerKind.None)
      {
        // While fading out, the old kind stays laid. It is dropped, and the board emptied, only
        // once alpha reaches zero.
        _alpha = Math.Max(0f, _alpha - elapsed / StockFadeOut);
        if (_alpha <= 0f)
        {
          _kind = VisorQuotaBannerKind.None;
          _dirty = true;
        }
      }
      // True only when this call rebuilt the layout.
      return Lay();
    }

    // First sight of a banner already on screen: shown at full alpha at once.
    internal bool Catch(float stockAlpha, bool daysShown, bool quotaShown, float now)
    {
      // Resets the clock so the next Step measures from here. With nothing seen, kind and alpha
      // are left as they were.
      _clock = now;
      VisorQuotaBannerKind seen = Seen(stockAlpha, daysShown, quotaShown);
      if (seen != VisorQuotaBannerKind.None)
      {
        if (seen != _kind)
        {
          _kind = seen;
          _dirty = true;
        }
        _alpha = 1f;
      }
      return Lay();
    }

    // Trimmed, without '!' and ':', in capitals; a text that is already so returns unallocated.
    internal static string Normalise(string text)
    {
      // For example "  Quota: " is not settled, so it is copied as "QUOTA". The final Trim covers
      // whitespace exposed by dropped marks: "GO !" becomes "GO " and then "GO".
      if (string.IsNullOrEmpty(text)) return string.Empty;
      int first = 0, after = text.Length;
      while (first < after && char.IsWhiteSpace(text[first])) first++;
      while (after > first && char.IsWhiteSpace(text[after - 1])) after--;
      bool settled = first == 0 && after == text.Length;
      for (int i = first; settled && i < after; i++)
        settled = text[i] != '!' && text[i] != ':' && char.ToUpperInvariant(text[i]) == text[i];
      if (settled) return text;
      var chars = new char[after - first];
      int kept = 0;
      for (int i = first; i < after; i++)
      {
        if (text[i] == '!' || text[i] == ':') continue;
        chars[kept++] = char.ToUpperInvariant(text[i]);
      }
      return new string(chars, 0, kept).Trim();
    }

    // "-350" holds; "+350" does not.
    private static bool Negative(string count)
    {
      // Needs the minus and at least one digit, with digits only after it, so "-" and "-3.5" are
      // not negative.
      if (count.Length < 2 || count[0] != '-') return false;
      for (int i = 1; i < count.Length; i++) if (count[i] < '0' || count[i] > '9') return false;
      return true;
    }

    private bool Lay()
    {
      // Begin bumps the layout's Version, so skipping it when clean keeps the version still.
      if (!_dirty) return false;
      _dirty = false;
      // Begin empties every slot, so slots a kind does not use read as empty text. Kind None
      // therefore leaves an empty layout with default boxes.
      _layout.Begin(5);
      switch (_kind)
      {
        case VisorQuotaBannerKind.Met:
          _layout.PutHeading(VisorQuotaBannerModel.Words, MetWords,
            HeadingSpacing, RuleReach, false);
          // The label and the figure sit side by side, centred together. With advance 0.86,
          // "BONUS" measures about 71.94 and "$120" about 79.87; with the gap of 15.184 the pair
          // spans about 167.0, so it starts at about 1196.5.
          float bonusWords = _layout.Width(_bonusLabel, BonusWordsCap, BonusWordsSpacing);
          float bonusFigure = _layout.Width(_bonusAmount, BonusFigureCap, BonusFigureSpacing);
          float gap = bonusWords > 0f && bonusFigure > 0f ? BonusGap : 0f;
          float bonusLeft = Centre - (bonusWords + gap + bonusFigure) / 2f;
          _layout.Put(VisorQuotaBannerModel.Foot, _bonusLabel,
            bonusLeft + bonusWords / 2f, FootY, BonusWordsCap, BonusWordsSpacing, FootLevel,
            VisorQuotaInk.Frame);
          _layout.Put(VisorQuotaBannerModel.Amount, _bonusAmount,
            bonusLeft + bonusWords + gap + bonusFigure / 2f, FootY, BonusFigureCap,
            BonusFigureSpacing, 1f, VisorQuotaInk.Frame);
          break;

        case VisorQuotaBannerKind.NewQuota:
          _layout.Put(VisorQuotaBannerModel.Head, _quotaLabel, Centre,
            HeadY, HeadingWordsCap, HeadingWordsSpacing, FootLevel,
            VisorQuotaInk.Frame);
          // Put returns the measured width; the underline reaches NumberRuleReach past each half
          // of the number, and an empty value gets no rule.
          float figure = _layout.Put(VisorQuotaBannerModel.Number, _quotaValue,
            Centre, NumberY, NumberCap, 0f, 1f, VisorQuotaInk.Frame);
          if (figure > 0f)
          {
            float reach = figure / 2f + NumberRuleReach;
            _layout.PutRule(Centre - reach, Centre + reach,
              NumberRuleY, VisorQuotaInk.Frame);
          }
          break;

        case VisorQuotaBannerKind.Days:
          // Urgency passes through as the heading's warning flag, which shifts the words and adds
          // the sign.
          _layout.PutHeading(VisorQuotaBannerModel.Words, _days,
            DaysHeadingSpacing, HeadReach, _urgent);
          _layout.Put(VisorQuotaBannerModel.Foot, DaysCaption, Centre,
            FootY, HeadingWordsCap, HeadingWordsSpacing, FootLevel, VisorQuotaInk.Frame);
          break;
      }
      _layout.End();
      return true;
    }
    private string _days = string.Empty, _quotaLabel = string.Empty, _quotaValue = string.Empty;
    private string _bonusLabel = string.Empty, _bonusAmount = string.Empty;

    /// <summary>
    /// Used only to spot unchanged input; the normalised fields above are what Lay draws.
    /// </summary>
    private string _daysValueRaw, _daysLabelRaw;
    private string _quotaLabelRaw, _quotaValueRaw, _overtimeRaw;
    private bool _daysNegative, _urgent, _met;
    private VisorQuotaBannerKind _kind = VisorQuotaBannerKind.None;
    private float _alpha;

    // A clock that reads backwards moves nothing.
    private float _clock = float.NaN;
    /// <summary>
    /// Starts dirty so the first Step or Catch lays a board even when no banner is seen.
    /// </summary>
    private bool _dirty = true;
  }
}
