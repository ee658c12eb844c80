/*
 * Builds and updates the Unity objects of one ammo counter slice under a counter transform: ruler
 * and ticks, unlit and lit dash images, five TextMeshPro texts and two corner marks. Show takes
 * each new ammo state, places parts with HairlineAmmoLook.Parts only when counts that affect
 * layout change, and rewrites texts only when their values change. For magazines, Sample recolours
 * the number and lit dashes from a HairlineAmmoMotion and can be called every frame between Show
 * calls; Show also calls it. Destroy removes the whole slice.
 */
namespace SYVADEX.Themes.Hairline;

using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal sealed class HairlineAmmoPartView
{
    private readonly RectTransform _root;
    private readonly Image _ruler;
    private readonly Image _leftTick;
    private readonly Image _rightTick;
    private readonly TextMeshProUGUI _label;
    private readonly TextMeshProUGUI _number;
    private readonly TextMeshProUGUI _size;
    private readonly TextMeshProUGUI _reserve;
    private readonly TextMeshProUGUI _prompt;
    private readonly GameObject _opening;
    private readonly GameObject _closing;
    /// <summary>
    /// Unlit dashes and lit dashes are separate image sets placed on the same boxes, the lit set
    /// drawn over the unlit set.
    /// </summary>
    private readonly Image[] _dashes = new Image[HairlineAmmoLook.MaxDashes];
    private readonly Image[] _lit = new Image[HairlineAmmoLook.MaxDashes];
    /// <summary>
    /// One buffer shared by the number, size and reserve writers; each SetText call uses it before
    /// the next writer overwrites it.
    /// </summary>
    private readonly char[] _chars = new char[HairlineAmmoLook.MaxTextChars];

    private HairlineAmmoParts _parts;
    /// <summary>
    /// −1 cannot match any real count or kind, so the first Show always runs the layout.
    /// </summary>
    private int _placedKind = -1;
    private int _placedNumberChars = -1;
    private int _placedSizeChars = -1;
    private int _placedDashes = -1;
    private int _placedReserveChars = -1;
    private int _placedPromptLength = -1;
    private HairlineAmmoKind _labelKind;
    private int _numberValue = -1;
    private bool _numberIsPercent;
    private int _sizeValue = -1;
    private int _reserveValue = -1;
    private string _promptValue = string.Empty;
    private HairlineAmmoKind _kind = HairlineAmmoKind.None;
    private int _litCount;
    private bool _empty;
    private float _fillValue = -1f;

    internal HairlineAmmoPartView(RectTransform counter, TMP_FontAsset font, Material material)
    {
        _root = HairlineChrome.CreateRect(counter, "HairlineAmmoPart");
        // If any creation step throws, the partly built root is destroyed before the exception is
        // rethrown.
        try
        {
            Color lineColor = HairlineStyle.InkDim;
            _ruler = CreateStroke("HairlineAmmoRuler", lineColor, shown: true);
            _leftTick = CreateStroke("HairlineAmmoRulerStart", lineColor, shown: true);
            _rightTick = CreateStroke("HairlineAmmoRulerEnd", lineColor, shown: true);

            Color dash = new(
                HairlineStyle.Ink.r,
                HairlineStyle.Ink.g,
                HairlineStyle.Ink.b,
                HairlineAmmoLook.UnlitDashAlpha);
            for (int index = 0; index < _dashes.Length; index++)
                _dashes[index] = CreateStroke("HairlineAmmoDash" + index, dash, shown: false);

            for (int index = 0; index < _lit.Length; index++)
                _lit[index] = CreateStroke("HairlineAmmoLitDash" + index, HairlineStyle.Ink, shown: false);

            _label = CreateText("HairlineAmmoName", font, material, HairlineAmmoLook.LabelSizePx, lineColor, TextAlignmentOptions.BaselineLeft);
            _label.enabled = true;
            _label.characterSpacing = 10f;
            _number = CreateText("HairlineAmmoCount", font, material, HairlineAmmoLook.NumberSizePx, HairlineStyle.Ink, TextAlignmentOptions.BaselineRight);
            _size = CreateText("HairlineAmmoSize", font, material, HairlineAmmoLook.SizeTextSizePx, lineColor, TextAlignmentOptions.BaselineRight);
            _reserve = CreateText("HairlineAmmoReserve", font, material, HairlineAmmoLook.ReserveSizePx, HairlineStyle.Ink, TextAlignmentOptions.BaselineRight);
            _prompt = CreateText("HairlineAmmoPrompt", font, material, HairlineAmmoLook.PromptSizePx, HairlineStyle.Ink, TextAlignmentOptions.BaselineRight);
            _opening = HairlineUpgradesHudChrome.CreateCornerMark(
                _root,
                "HairlineAmmoOpening",
                new Vector2(0f, 1f),
                HairlineAmmoLook.CornerArmPx,
                HairlineAmmoLook.CornerStrokePx,
                HairlineStyle.Ink).gameObject;
            _closing = HairlineUpgradesHudChrome.CreateCornerMark(
                _root,
                "HairlineAmmoClosing",
                new Vector2(1f, 0f),
                HairlineAmmoLook.CornerArmPx,
                HairlineAmmoLook.CornerStrokePx,
                HairlineStyle.Ink).gameObject;
        }
        catch
        {
            HairlineContractChrome.DestroyDetached(_root);
            throw;
        }
    }

    internal bool IsAlive => _root != null;

    internal void SetMaterial(Material material)
    {
        if (material == null)
            return;

        SetMaterial(_label, material);
        SetMaterial(_number, material);
        SetMaterial(_size, material);
        SetMaterial(_reserve, material);
        SetMaterial(_prompt, material);
    }

    internal void SetMarks(bool opening, bool closing)
    {
        SetActive(_opening, opening);
        SetActive(_closing, closing);
    }

    internal void Show(
        HairlineAmmoKind kind,
        int magazine,
        int size,
        int reserve,
        int percent,
        float fill,
        string prompt,
        bool promptDanger,
        HairlineAmmoMotion motion,
        float now)
    {
        _kind = kind;
        // Kind None hides the whole slice and skips all other updates.
        SetActive(_root.gameObject, kind != HairlineAmmoKind.None);
        if (kind == HairlineAmmoKind.None)
            return;

        bool magazineKind = kind == HairlineAmmoKind.Magazine;
        bool meterKind = HairlineAmmoLook.IsMeter(kind);
        // Only meters show a prompt, so a magazine's prompt string is ignored here.
        Place(kind, magazine, size, reserve, meterKind && prompt != null ? prompt.Length : 0);

        if (kind != _labelKind)
        {
            _label.text = HairlineAmmoLook.Label(kind);
            _labelKind = kind;
        }

        bool promptShown = _parts.Prompt.Shown;
        SetEnabled(_number, _parts.Number.Shown);
        SetEnabled(_prompt, promptShown);
        SetEnabled(_size, _parts.SizeText.Shown);
        SetEnabled(_reserve, _parts.Reserve.Shown);

        if (_parts.Number.Shown)
        {
            int shown = magazineKind ? magazine : percent;
            // The percent flag is also compared, so switching between a magazine and a meter with
            // the same value still rewrites the text.
            if (shown != _numberValue || meterKind != _numberIsPercent)
            {
                int length = meterKind
                    ? HairlineAmmoLook.WritePercent(_chars, shown)
                    : HairlineAmmoLook.WriteNumber(_chars, shown);
                _number.SetText(_chars, 0, length);
                _numberValue = shown;
                _numberIsPercent = meterKind;
            }
        }

        if (promptShown)
        {
            // The reference check skips the string comparison when the same instance is passed
            // again.
            if (!ReferenceEquals(prompt, _promptValue) && !string.Equals(prompt, _promptValue))
            {
                _prompt.text = prompt;
                _promptValue = prompt;
            }

            _prompt.color = promptDanger ? HairlineStyle.Danger : HairlineStyle.Ink;
        }

        if (_parts.SizeText.Shown && size != _sizeValue)
        {
            _size.SetText(_chars, 0, HairlineAmmoLook.WriteSize(_chars, size));
            _sizeValue = size;
        }

        if (_parts.Reserve.Shown && reserve != _reserveValue)
        {
            _reserve.SetText(_chars, 0, HairlineAmmoLook.WriteReserve(_chars, reserve));
            _reserveValue = reserve;
        }

        // An empty magazine turns the ruler and ticks the danger colour; Sample also uses this
        // flag for the number.
        _empty = HairlineAmmoLook.IsEmpty(kind, magazine);
        Color stroke = _empty ? HairlineStyle.Danger : HairlineStyle.InkDim;
        _ruler.color = stroke;
        _leftTick.color = stroke;
        _rightTick.color = stroke;

        int count = _parts.DashCount;
        // Every dash beyond the current count is turned off, so dashes left from a larger layout
        // never show.
        for (int index = 0; index < _dashes.Length; index++)
            SetEnabled(_dashes[index], index < count && _parts.UnlitDashes);

        _litCount = HairlineAmmoLook.LitDashes(kind, magazine, size);
        if (meterKind)
        {
            _number.color = HairlineStyle.Ink;
            // A relayout sets _fillValue to −1, so the fill is redrawn after each layout even when
            // the fill value is unchanged.
            if (fill != _fillValue)
            {
                for (int index = 0; index < _lit.Length; index++)
                {
                    // Lit images keep their pivot at the bottom-left, so changing only the width
                    // grows each fill bar from the dash's left edge.
                    float width = index < count ? _parts.FillWidth(index, fill) : 0f;
                    Image image = _lit[index];
                    SetEnabled(image, width > 0f);
                    if (width > 0f)
                    {
                        image.color = HairlineStyle.Accent;
                        image.rectTransform.sizeDelta = new Vector2(width, HairlineAmmoLook.DashHeightPx);
                    }
                }

                _fillValue = fill;
            }
        }
        else
        {
            Sample(motion, now);
        }
    }

    internal void Sample(HairlineAmmoMotion motion, float now)
    {
        // Meters are coloured in Show, not here, so only magazine slices use the motion.
        if (_kind != HairlineAmmoKind.Magazine || _root == null)
            return;

        _number.color = _empty
            ? HairlineStyle.Danger
            : Color.Lerp(HairlineStyle.Ink, HairlineStyle.Accent, motion.NumberAccent(now));

        Color lit = Color.Lerp(HairlineStyle.Ink, HairlineStyle.Accent, motion.LitAccent(now));
        int count = _parts.DashCount;
        for (int index = 0; index < _lit.Length; index++)
        {
            // Dashes below the lit count are solid; those above fade from their spent time: with 8
            // lit, dash 9 emptied 0.05 s ago gets alpha ≈ 0.67.
            float alpha = index >= count ? 0f : index < _litCount ? 1f : motion.SpentAlpha(index, now);
            Image image = _lit[index];
            SetEnabled(image, alpha > 0f);
            if (alpha > 0f)
                image.color = new Color(lit.r, lit.g, lit.b, lit.a * alpha);
        }
    }

    internal void Destroy() => HairlineContractChrome.DestroyDetached(_root);

    private void Place(
        HairlineAmmoKind kind,
        int magazine,
        int size,
        int reserve,
        int promptLength)
    {
        bool magazineKind = kind == HairlineAmmoKind.Magazine;
        int numberChars = HairlineAmmoLook.NumberChars(kind, magazine);
        int sizeChars = magazineKind ? HairlineAmmoLook.SizeChars(size) : 0;
        int dashes = HairlineAmmoLook.DashCount(kind, size);
        int reserveChars = magazineKind ? HairlineAmmoLook.ReserveChars(reserve) : 0;

        // The layout depends only on the kind and these counts, so a value change that keeps every
        // count skips placement.
        if ((int)kind == _placedKind &&
            numberChars == _placedNumberChars &&
            sizeChars == _placedSizeChars &&
            dashes == _placedDashes &&
            reserveChars == _placedReserveChars &&
            promptLength == _placedPromptLength)
        {
            return;
        }

        _placedKind = (int)kind;
        _placedNumberChars = numberChars;
        _placedSizeChars = sizeChars;
        _placedDashes = dashes;
        _placedReserveChars = reserveChars;
        _placedPromptLength = promptLength;
        // Forces the meter fill to redraw against the new dash boxes.
        _fillValue = -1f;

        _parts = HairlineAmmoLook.Parts(kind, magazine, size, reserve, promptLength);
        PlaceText(_label, _parts.Label, fromLeft: true);
        PlaceText(_number, _parts.Number, fromLeft: false);
        PlaceText(_size, _parts.SizeText, fromLeft: false);
        PlaceText(_reserve, _parts.Reserve, fromLeft: false);
        PlaceText(_prompt, _parts.Prompt, fromLeft: false);
        PlaceBox(_ruler, _parts.Ruler);
        PlaceBox(_leftTick, _parts.LeftTick);
        PlaceBox(_rightTick, _parts.RightTick);

        // Only dashes within the new count are placed; the rest keep old boxes but stay disabled.
        for (int index = 0; index < _parts.DashCount; index++)
        {
            HairlineAmmoBox box = _parts.Dash(index);
            PlaceBox(_dashes[index], box);
            PlaceBox(_lit[index], box);
        }
    }

    private Image CreateStroke(string name, Color color, bool shown)
    {
        Image image = HairlineChrome.CreateLine(
            _root,
            name,
            color,
            new Vector2(1f, 0f),
            new Vector2(1f, 0f),
            Vector2.zero,
            Vector2.zero);
        // All strokes are anchored at the root's bottom-right with a bottom-left pivot, so a box's
        // Left and Bottom are measured from that corner.
        image.rectTransform.pivot = Vector2.zero;
        image.enabled = shown;
        HairlineUpgradesHudChrome.AddShadow(image);
        return image;
    }

    private TextMeshProUGUI CreateText(
        string name,
        TMP_FontAsset font,
        Material material,
        float size,
        Color color,
        TextAlignmentOptions alignment)
    {
        TextMeshProUGUI text = HairlineChrome.CreateText(_root, name, font, size, color, alignment);
        RectTransform rect = text.rectTransform;
        Vector2 pivot = new(1f, 0f);
        // Texts share the bottom-right anchor with the strokes and start disabled until Show
        // enables them.
        rect.anchorMax = pivot;
        rect.anchorMin = pivot;
        text.enabled = false;
        SetMaterial(text, material);
        return text;
    }

    private static void PlaceText(TMP_Text text, in HairlineAmmoText part, bool fromLeft)
    {
        RectTransform rect = text.rectTransform;
        // The label is pinned by its left edge, every other text by its right edge; the rect is
        // centred on the baseline and twice the font size tall.
        rect.pivot = new Vector2(fromLeft ? 0f : 1f, 0.5f);
        rect.anchoredPosition = new Vector2(fromLeft ? part.Left : part.Right, part.Baseline);
        rect.sizeDelta = new Vector2(Mathf.Max(0f, part.Right - part.Left), part.Size * 2f);
    }

    private static void PlaceBox(Image image, in HairlineAmmoBox box)
    {
        RectTransform rect = image.rectTransform;
        rect.anchoredPosition = new Vector2(box.Left, box.Bottom);
        rect.sizeDelta = new Vector2(box.Width, box.Height);
    }

    private static void SetMaterial(TMP_Text text, Material material)
    {
        // Skipping an unchanged material avoids recomputing the mesh padding.
        if (material == null || ReferenceEquals(text.fontSharedMaterial, material))
            return;

        text.fontSharedMaterial = material;
        text.UpdateMeshPadding();
    }

    private static void SetEnabled(Behaviour behaviour, bool enabled)
    {
        // Writes only on change, so unchanged objects are not toggled again on every update.
        if (behaviour.enabled != enabled)
            behaviour.enabled = enabled;
    }

    private static void SetActive(GameObject gameObject, bool active)
    {
        if (gameObject.activeSelf != active)
            gameObject.SetActive(active);
    }
}
