/*
 * Collects one banner's texts, up to two horizontal rules and an optional warning triangle, and
 * measures the box they cover on the curved glass. Callers run Begin, then Put, PutHeading or
 * PutRule, then End. Extend and PutTriangle bend each piece through VisorGlassBend and grow _box.
 * End commits the rule count and grows _cover, a padded box around _box. Version rises on every
 * Begin; RulesVersion rises only when the rules differ from the previous layout, so rule geometry
 * can be kept otherwise.
 */
using System;

namespace SYVADEX.Themes.Immersive
{
  // PIECES/009 — the layout the two banners agree on, measured and built.
  internal sealed class VisorQuotaLayout
  {
    private const float Centre = 1280f;
    private const float WarningGlyphOffset = 26.03f;
    private const float WordsY = 637.315f;
    private const float WordsCap = 40.626f;
    private const float RuleY = 568.251f;
    private const float WordsHighY = 665.753f;
    private const float SignGap = 49.892f;
    private const float RulePad = 0.8395f;
    private const float CoverPad = 12f;
    private const float LineScale = 1.6190476f;
    private const float SignGround = 620.049f;
    private const float StockTop = 8.164f;
    private const float MarkerReach = 14.4f;
    private const float MarkerFall = 19.78f;
    private const float MarkerRise = 3.59f;
    private const float SampleSpacing = 40f;

    /// <summary>
    /// Inverted so the first Include takes the new edges whole; End treats Left &gt; Right as
    /// "nothing placed".
    /// </summary>
    private static readonly VisorQuotaBox Empty = new VisorQuotaBox
    {
      Left = float.MaxValue, Top = float.MaxValue,
      Right = -float.MaxValue, Bottom = -float.MaxValue,
    };

    private VisorQuotaText[] _texts;
    private int _textCount;
    private int _ruleCount;
    private int _laidRules;
    private bool _rulesChanged;
    private VisorQuotaBox _box;
    private VisorQuotaBox _cover;
    /// <summary>
    /// Room for the two rules a heading lays. Entries survive Begin so PutRule can compare against
    /// the last layout.
    /// </summary>
    private readonly VisorQuotaRule[] _rules = new VisorQuotaRule[2];
    /// <summary>
    /// Glyph advance as a share of cap height, used by Width.
    /// </summary>
    private float _advance = 0.86f;

    internal int Version { get; private set; }

    // Counts only the layouts whose rules changed.
    internal int RulesVersion { get; private set; }

    internal int TextCount => _textCount;

    internal int RuleCount => _ruleCount;

    internal bool Triangle { get; private set; }

    internal float TriangleX { get; private set; }

    internal float TriangleY { get; private set; }

    internal float TriangleSlope { get; private set; }

    // What the texts, rules and sign reach before the cover is laid around them.
    internal VisorQuotaBox Box => _box;

    internal VisorQuotaBox Cover => _cover;

    internal VisorQuotaText Text(int index) => _texts[index];

    internal VisorQuotaRule Rule(int index) => _rules[index];

    internal VisorQuotaLayout(int texts)
    {
      _texts = new VisorQuotaText[texts];
    }

    internal bool SetAdvance(float advancePerCap)
    {
      // Rejects zero, negatives, NaN and the current value, returning true only on a real change.
      if (!(advancePerCap > 0f) || advancePerCap == _advance) return false;
      _advance = advancePerCap;
      return true;
    }

    internal float Width(string text, float cap, float spacing)
    {
      // Each glyph takes advance times cap, with spacing only between glyphs. "QUOTA REACHED" at
      // cap 40.626 and spacing 10.846 gives 13 × 34.938 + 12 × 10.846 ≈ 584.35.
      return text.Length == 0 ? 0f : text.Length * _advance * cap + (text.Length - 1) * spacing;
    }

    internal void Begin(int texts)
    {
      Version++;
      // The array grows to fit but never shrinks. _ruleCount is left alone so the next rules can
      // be compared with the last ones.
      if (_texts.Length < texts) Array.Resize(ref _texts, texts);
      for (int i = 0; i < texts; i++) _texts[i] = new VisorQuotaText { Text = string.Empty };
      _textCount = texts;
      _laidRules = 0;
      _rulesChanged = false;
      Triangle = false;
      _box = Empty;
      _cover = Empty;
    }

    /// <summary>
    /// Centres the text on x and returns its width; empty text is stored but adds nothing to the
    /// box.
    /// </summary>
    internal float Put(int index, string text, float x, float y, float cap, float spacing,
      float level, VisorQuotaInk ink)
    {
      float width = Width(text, cap, spacing);
      _texts[index] = new VisorQuotaText
      {
        Text = text, X = x, Y = y, Width = width, Cap = cap,
        Spacing = spacing, Level = level, Ink = ink,
      };

      if (width > 0f) Extend(x - width / 2f, x + width / 2f, y, cap, 0f);
      return width;
    }

    internal float PutHeading(int index, string words, float spacing, float reach,
      bool warning)
    {
      var ink = warning ? VisorQuotaInk.Warning : VisorQuotaInk.Frame;
      // With the warning, only the words shift right; the rules stay centred, and the sign goes
      // SignGap left of the words' start.
      float offset = warning ? WarningGlyphOffset : 0f;
      float x = Centre + offset;
      float figure = Put(index, words, x, WordsY, WordsCap, spacing, 1f, ink);
      // With "QUOTA REACHED" at 584.35 wide and a reach of 43.384, both rules run from about 944.4
      // to 1615.6.
      float reaches = figure / 2f + reach;
      PutRule(Centre - reaches, Centre + reaches, RuleY, ink);
      PutRule(Centre - reaches, Centre + reaches, WordsHighY, ink);
      if (warning) PutTriangle(x - figure / 2f - SignGap);
      return figure;
    }

    internal void PutRule(float x0, float x1, float y, VisorQuotaInk ink)
    {
      // Compares with the rule that held this slot last time; a slot beyond last time's count is a
      // change whatever it holds.
      var previous = _rules[_laidRules];
      if (_laidRules >= _ruleCount || previous.X0 != x0 || previous.X1 != x1
       || previous.Y != y || previous.Ink != ink)
      {
        _rulesChanged = true;
      }

      _rules[_laidRules++] = new VisorQuotaRule { X0 = x0, X1 = x1, Y = y, Ink = ink };
      float pad = RulePad;
      // Grows the box by RulePad on every side.
      Extend(x0 - pad, x1 + pad, y, pad, pad);
    }

    internal void End()
    {
      // A board that lays a different number of rules than last time has changed them too.
      if (_laidRules != _ruleCount) _rulesChanged = true;
      _ruleCount = _laidRules;
      if (_rulesChanged) RulesVersion++;

      // Nothing was placed, so both boxes become default instead of the inverted sentinel.
      if (_box.Left > _box.Right)
      {
        _box = default;
        _cover = default;
        return;
      }

      float pad = CoverPad;
      // The cover may already hold the triangle's wider padding, so this only grows it.
      Include(ref _cover,
        _box.Left - pad, _box.Top - pad, _box.Right + pad, _box.Bottom + pad);
    }

    private void PutTriangle(float x)
    {
      // The sign stands on a ground line and follows the glass bend there; its slope shears the
      // box taller by |slope| × radius above and below.
      float ground = SignGround + LineScale * StockTop;
      float y = VisorGlassBend.Y(x, ground);
      float slope = VisorGlassBend.Slope(x, ground);

      Triangle = true;
      TriangleX = x;
      TriangleY = y;
      TriangleSlope = slope;

      float radius = LineScale * MarkerReach;
      float shear = Math.Abs(slope) * radius;
      float top = y - LineScale * MarkerFall - shear;
      float bottom = y + LineScale * MarkerRise + shear;
      Include(ref _box, x - radius, top, x + radius, bottom);

      // The sign's cover padding is scaled by LineScale, unlike the CoverPad that End uses for
      // texts and rules.
      float pad = LineScale * CoverPad;
      Include(ref _cover, x - radius - pad, top - pad, x + radius + pad, bottom + pad);
    }

    private void Extend(float x0, float x1, float y, float above, float below)
    {
      // Because the glass bends, a straight run's height varies along it. The two ends plus every
      // rim sample strictly between them give the vertical extent.
      float left = VisorGlassBend.Y(x0, y);
      float right = VisorGlassBend.Y(x1, y);
      float top = Math.Min(left, right);
      float bottom = Math.Max(left, right);
      // Starts from an index derived from x0; x0 = 944.44 gives floor(23.61 − 0.5) + 1 = 24. The
      // loop stops at the first sample not left of x1.
      int sample = (int)Math.Floor(x0 / SampleSpacing - 0.5f) + 1;
      while (true)
      {
        float sampleX = VisorFrameRim.SampleX(sample);
        if (!(sampleX < x1)) break;
        if (sampleX > x0)
        {
          float sampleY = VisorGlassBend.Y(sampleX, y);
          top = Math.Min(top, sampleY);
          bottom = Math.Max(bottom, sampleY);
        }
        sample++;
      }
      Include(ref _box, x0, top - above, x1, bottom + below);
    }

    /// <summary>
    /// Widens box to include the given edges and never shrinks it.
    /// </summary>
    private static void Include(ref VisorQuotaBox box, float left, float top, float right, float bottom)
    {
      box.Left = Math.Min(box.Left, left);
      box.Top = Math.Min(box.Top, top);
      box.Right = Math.Max(box.Right, right);
      box.Bottom = Math.Max(box.Bottom, bottom);
    }
  }
}
