/*
 * Restyles a boot text label under a given transform and puts it all back on request. Apply finds
 * the text child, writes font, color, rich-text flags and label text through a restore ledger,
 * suppresses a frame's CanvasGroup under one holder name, then builds a thin rule under the text.
 * If any step throws, Restore undoes what already landed and the exception propagates. Restore
 * runs once, destroying the rule, releasing suppressions and rolling the ledger back, and Owns
 * answers for transforms inside the styled text while the styling is live.
 */
using System;
using ZENRIRIXCompany.Experience.UITheme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Hairline;

internal sealed class HairlineBootLine
{
    /// <summary>
    /// Suppression key shared by HideFrame and both releases in Restore; ReleaseAll drops every
    /// suppression filed under this name, not just the frame's.
    /// </summary>
    internal const string Holder = "hairline-boot-line";
    internal const string RuleName = "HairlineBootRule";
    internal const string Label = "ZENRIRIX UI";

    private const string TextName = "TipLeft1";
    private const string FrameName = "Image (1)";
    private const string FontKey = "font";
    private const string ColorKey = "color";
    private const string RichTextKey = "richText";
    private const string OverrideColorTagsKey = "overrideColorTags";
    private const string TextKey = "text";
    private const float RuleGapPx = 4f;
    private const int ByteMask = 0xFF;
    private const int VerticalShift = 8; // TMP packs horizontal alignment in the low byte, vertical above it.
    private const int HorizontalRight = 4;
    private const int HorizontalLeft = 1;
    private const int HorizontalFlush = 0x10;
    private const int HorizontalJustified = 0x8;
    private const int VerticalTop = 1;
    private const int VerticalBottom = 4;

    private readonly TMP_Text _text;
    private UnityEngine.UI.Image _rule;
    private CanvasGroup _frameGroup;
    /// <summary>
    /// Set only when HideFrame had to add the CanvasGroup itself; Restore destroys the group only
    /// in that case.
    /// </summary>
    private bool _frameGroupAdded;
    /// <summary>
    /// Set at the start of Restore, which makes later calls no-ops and makes Owns answer false.
    /// </summary>
    private bool _restored;
    private readonly HudStockRestoreLedger _ledger = new();

    private HairlineBootLine(TMP_Text text)
    {
        _text = text;
    }

    internal int Failures => _ledger.Failures;

    internal static HairlineBootLine? Apply(Transform? systemsOnline, TMP_FontAsset? font, string? version)
    {
        // No transform or no TMP text child means nothing to style, so the caller gets null rather
        // than an exception.
        if (systemsOnline == null) return null;

        Transform? textTransform = systemsOnline.Find(TextName);
        TMP_Text? text = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
        if (text == null) return null;

        HairlineBootLine line = new(text);
        try
        {
            // Order matters: BuildRule measures the text's preferred size, so the themed font and
            // text must already be written.
            line.StyleText(font, version);
            line.HideFrame(systemsOnline.Find(FrameName));
            line.BuildRule();
        }
        catch
        {
            // Partial acquisition: whatever landed goes back now.
            line.Restore();
            throw;
        }
        return line;
    }

    internal static string ThemedText(string? version)
    {
        return string.IsNullOrEmpty(version)
            ? Label
            : Label + " " + AlphaTag(HairlineStyle.InkDim.a) + version;
    }

    internal static string AlphaTag(float alpha)
    {
        // Maps 0..1 to a two-digit uppercase hex byte: alpha 0.4 gives 102, written 66, and 1.2
        // clamps to 255, written FF.
        return "<alpha=#" + Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, ByteMask).ToString("X2") + ">";
    }

    internal bool Owns(Transform? target)
    {
        // IsChildOf is also true for the text's own transform, so both the text and the rule built
        // under it count.
        return !_restored && target != null && _text != null && target.IsChildOf(_text.transform);
    }

    internal void Restore()
    {
        if (_restored) return;
        _restored = true;

        if (_rule != null)
        {
            // Destroy is deferred to the end of the frame, so detaching first takes the rule out
            // of the text's children immediately.
            _rule.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(_rule.gameObject);
        }
        _rule = null;

        if (_frameGroup != null)
        {
            // Released first, so the check below sees only other holders' suppressions.
            HudSuppressionRegistry.Release(_frameGroup, Holder);
            // A group still suppressed by another holder is not ours to destroy.
            if (_frameGroupAdded && !HudSuppressionRegistry.IsSuppressed(_frameGroup))
                UnityEngine.Object.Destroy(_frameGroup);
        }
        _frameGroup = null;

        HudSuppressionRegistry.ReleaseAll(Holder);
        _ledger.RestoreAll();
    }

    private void StyleText(TMP_FontAsset? font, string? version)
    {
        // Restore() puts every one of these back through the ledger.
        TMP_Text text = _text;
        // Serves as the ledger's liveness check; Unity's null comparison turns it false once the
        // text is destroyed.
        Func<bool> alive = () => text != null;

        if (font != null)
        {
            FontPair themed = new(font, font.material);
            _ledger.Apply<FontPair>(text, FontKey,
                () => new FontPair(text.font, text.fontSharedMaterial),
                pair => pair.WriteTo(text),
                _ => themed, alive);
        }
        _ledger.Apply<Color>(text, ColorKey,
            () => text.color, value => text.color = value, _ => HairlineStyle.Ink, alive);
        // Rich text stays on so the alpha tag from ThemedText is parsed rather than shown as
        // characters.
        _ledger.Apply<bool>(text, RichTextKey,
            () => text.richText, value => text.richText = value, _ => true, alive);
        _ledger.Apply<bool>(text, OverrideColorTagsKey,
            () => text.overrideColorTags, value => text.overrideColorTags = value, _ => false,
            alive);
        string themedText = ThemedText(version);
        _ledger.Apply<string>(text, TextKey,
            () => text.text, value => text.text = value, _ => themedText, alive);
    }

    private void HideFrame(Transform? frame)
    {
        if (frame == null) return;
        CanvasGroup? group = frame.GetComponent<CanvasGroup>();
        if (group == null)
        {
            // Added only when none exists, so Restore can tell a borrowed group from one it must
            // remove.
            group = frame.gameObject.AddComponent<CanvasGroup>();
            _frameGroupAdded = true;
        }
        _frameGroup = group;
        HudSuppressionRegistry.Suppress(group, Holder);
    }

    private void BuildRule()
    {
        if (_text.transform is not RectTransform real) return;
        float scale = HairlineChrome.LocalPer1080Px(real);
        Vector2 preferred = _text.GetPreferredValues(_text.text);

        // Mirror the text's own horizontal anchoring so the rule stays under the words.
        TextAlignmentOptions options = _text.alignment;
        // Example: alignment 0x101 yields horizontal 1 (left) and vertical 1 (top), giving anchor
        // (0, 1).
        int horizontal = (int)options & ByteMask;
        int vertical = ((int)options >> VerticalShift) & ByteMask;
        const float leftAnchor = 0f;
        const float rightAnchor = 1f;
        float anchorX = 0.5f;
        if ((horizontal & (HorizontalLeft | HorizontalFlush | HorizontalJustified)) != 0)
            anchorX = leftAnchor;
        else if ((horizontal & HorizontalRight) != 0)
            anchorX = rightAnchor;

        const float topEdge = 1f;
        float anchorY = (vertical & VerticalTop) != 0 ? topEdge :
            (vertical & VerticalBottom) != 0 ? 0f : 0.5f;
        float gap = RuleGapPx * scale;
        // Distance from the anchor down to the text's lower edge: full preferred height for top
        // alignment, zero for bottom, half for middle; with top alignment, height 30, scale 1 and
        // a 4 px gap, the rule sits at y = -34.
        float textTop = (vertical & VerticalTop) != 0 ? preferred.y
            : (vertical & VerticalBottom) != 0 ? 0f
            : preferred.y * 0.5f;

        Vector2 anchor = new(anchorX, anchorY);
        Image rule = HairlineChrome.CreateLine(_text.transform, RuleName, HairlineStyle.InkDim,
            anchor, anchor, Vector2.zero, Vector2.zero);
        RectTransform rr = rule.rectTransform;
        rr.pivot = new(anchorX, topEdge); // grows down from the text
        rr.anchoredPosition = new(0f, -(textTop + gap));
        rr.sizeDelta = new(Mathf.Max(0f, preferred.x), 1.5f * scale);
        _rule = rule;
    }

    private readonly struct FontPair : IEquatable<FontPair>
    {
        private readonly TMP_FontAsset? _font;
        private readonly Material? _material;

        internal FontPair(TMP_FontAsset? font, Material? material)
        {
            _font = font;
            _material = material;
        }

        // A null half of the pair leaves the text's current value in place.
        internal void WriteTo(TMP_Text text)
        {
            if (_font is not null) text.font = _font;
            if (_material is not null) text.fontSharedMaterial = _material;
        }

        /// <summary>
        /// Reference identity on both halves: two pairs match only when they hold the very same
        /// font and material objects.
        /// </summary>
        public bool Equals(FontPair other) =>
            ReferenceEquals(_font, other._font) && ReferenceEquals(_material, other._material);
        public override bool Equals(object? obj) => obj is FontPair pair && Equals(pair);
        public override int GetHashCode() =>
            ((_font is not null ? _font.GetHashCode() * 397 : 0) ^ (_material is not null ? _material.GetHashCode() : 0));
    }
}
