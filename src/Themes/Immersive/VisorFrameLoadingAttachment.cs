/*
 * Draws two labels, the stock loading sentence and a status line, each centred on x 1280 and
 * fitted to a bend below the compass baseline, and fades them by the time since show and hide,
 * scaled by a carrier alpha. ClaimStock reads the sentence from the stock node before Build runs.
 * Build creates the labels, resets the text model, draws both lines and fades. Each draw passes
 * its text through the model with a measuring delegate that borrows that line's label, and when
 * the text changes it re-places the label and recomputes the cover rectangle handed to the light.
 */
using System;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>The visor's loading text: the stock loading sentence and the status line, fitted above the chin.</summary>
internal sealed class VisorFrameLoadingAttachment : VisorFrameAttachment, IHudLoadingView, IVisorLoadingView
{
    private const string LineNode = "LoadText";
    private const float CoverMargin = 8f;

    private readonly VisorTextWidth _measureLine;
    private readonly VisorTextWidth _measureStatus;

    private VisorFrameLabel _line;
    private VisorFrameLabel _status;
    private VisorHudLight _light;
    private Vector4 _cover;
    private string _lineText;
    private string _statusText;
    private float _lineWidth;
    private float _statusWidth;
    private float _layerAlpha;
    private readonly VisorLoadingTextModel _model = new();
    /// <summary>
    /// Infinity stands for no show or hide yet, so now minus it is negative infinity.
    /// </summary>
    private float _shownAt = float.PositiveInfinity;
    private float _hiddenAt = float.PositiveInfinity;

    internal VisorFrameLoadingAttachment() : base("VisorFrameLoading")
    {
        // Stored once so every draw passes the same delegate instance instead of converting the
        // method group again.
        _measureLine = MeasureLine;
        _measureStatus = MeasureStatus;
    }

    public void SetStatus(string text)
    {
        _statusText = text;
        // Before Build there is no label, so the text is only kept; Build draws it.
        if (Built)
        {
            DrawStatus();
        }
    }

    public void SetHint(string text)
    {
    }

    public void SetMoon(string text)
    {
    }

    public void SetWeather(string text)
    {
    }

    public void SetContract(string text)
    {
    }

    public override float Play(HudMotionCue cue)
    {
        switch (cue)
        {
            case HudMotionCue.Show:
                _shownAt = Time.time;
                // Clears a hide from an earlier cycle so it cannot cut the new fade.
                _hiddenAt = float.PositiveInfinity;
                ImmersiveBootHud.End();
                return 0.15f;
            case HudMotionCue.Hide:
                _hiddenAt = Time.time;
                return 0.4f;
            default:
                return 0f;
        }
    }

    /// <summary>The carrier alpha. It scales the fade, which runs on the time since show and
    /// hide, so release from any level returns instead of snapping.</summary>
    public void SetLayerAlpha(float alpha)
    {
        VisorHudLight.Follow();
        _layerAlpha = alpha;
        Fade();
    }

    public override void UseLight(VisorHudLight light)
    {
        _light = light;
        // Unbuilt, the labels are dropped. A built attachment whose labels are not yet created has
        // nothing to pass the light to.
        if (!Built)
        {
            _line = null;
            _status = null;
            return;
        }

        if (_line == null)
        {
            return;
        }

        _line.UseLight(light);
        _status.UseLight(light);
        CoverLight();
    }

    protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
    {
        // Kept as the sentence source.
        Transform line = stockRoot.Find(LineNode);
        TMP_Text text = line != null ? line.GetComponent<TMP_Text>() : null;
        // Null when the node, its text component or its text is missing or empty.
        _lineText = text != null && !string.IsNullOrEmpty(text.text) ? text.text : null;

        return new VisorStockLeaves(stockRoot, HudLoadingPrefabRenderer.StockChildren);
    }

    protected override void Build(RectTransform root)
    {
        // Keeps parent group alphas from multiplying in; the carrier alpha enters through
        // SetLayerAlpha instead.
        Group.ignoreParentGroups = true;

        TMP_FontAsset font = Font();

        // Tracked capitals, on the rim's chord.
        VisorText inkStyle = VisorLoadingTextModel.LineStyle;
        _line = new VisorFrameLabel(root, inkStyle.Text, font, inkStyle.Cap, inkStyle.Level,
            TextAlignmentOptions.Baseline, inkStyle.Colour, true);
        _line.SetSpacing(inkStyle.Spacing);
        _status = VisorPaint.Label(root, font, VisorLoadingTextModel.StatusStyle);

        _model.Reset();
        _lineWidth = _statusWidth = 0f;
        DrawLine();
        DrawStatus();
        Fade();
    }

    private float MeasureLine(string text, in VisorText style) => Measure(_line, text);

    private float MeasureStatus(string text, in VisorText style) => Measure(_status, text);

    /// <summary>
    /// Probing leaves the probe text on the label, which is why DrawLine and DrawStatus set the
    /// model's text after SetLine or SetStatus.
    /// </summary>
    private static float Measure(VisorFrameLabel label, string text)
    {
        label.SetText(text);
        return label.Measure();
    }

    private void Fade()
    {
        float now = Time.time;
        SetGroupAlpha(VisorLoadingTextModel.Level(now - _shownAt, now - _hiddenAt, _layerAlpha));
    }

    private void DrawLine()
    {
        if (!_model.SetLine(_lineText, _measureLine))
        {
            return;
        }

        _line.SetText(_model.Line);
        _lineWidth = _line.Measure();
        // The status sits at 152.75 below and the sentence at 107.25, so the status reads under
        // the sentence.
        Place(_line, _lineWidth, 107.25f);
        Cover();
    }

    private void DrawStatus()
    {
        if (!_model.SetStatus(_statusText, _measureStatus))
        {
            return;
        }

        _status.SetText(_model.Status);
        _statusWidth = _status.Measure();
        Place(_status, _statusWidth, 152.75f);
        Cover();
    }

    private static void Place(VisorFrameLabel label, float width, float below)
    {
        VisorLoadingTextModel.Fit(1280f - width / 2f,
            1280f + width / 2f, below,
            out float x, out float y, out float slope, out float bend);
        label.Place(x, y, slope, 0f, bend);
    }

    private void Cover()
    {
        // The cover spans the wider line. With widths 400 and 300, half is 200, so left is 1080
        // and right is 1480.
        float half = Math.Max(_lineWidth, _statusWidth) / 2f;
        if (!(half > 0f))
        {
            // A zero cover fails the z > x test in CoverLight, so no cover is sent.
            _cover = Vector4.zero;
            return;
        }

        float left = 1280f - half;
        float right = 1280f + half;

        // Span the lowest and highest of the three baseline points, from the sentence's cap
        // line down past the status line.
        float low = VisorFrameLayout.CompassBaseY(left);
        // The baseline can tilt or bend, so the top uses the least and the bottom the greatest of
        // the left, centre and right baselines.
        float lowestOfAll = Math.Min(Math.Min(low, VisorFrameLayout.CompassBaseY(1280f)), VisorFrameLayout.CompassBaseY(right));
        float highestOfAll = Math.Max(Math.Max(low, VisorFrameLayout.CompassBaseY(1280f)), VisorFrameLayout.CompassBaseY(right));

        _cover = new Vector4(left - CoverMargin,
            lowestOfAll + 107.25f - 26f - CoverMargin,
            right + CoverMargin, highestOfAll + 152.75f + CoverMargin);
        CoverLight();
    }

    private void CoverLight()
    {
        // Runs again from UseLight, so a light set after a draw still gets the last cover.
        if (_light != null && Built && _cover.z > _cover.x)
        {
            _light.Cover(this, _cover.x, _cover.y, _cover.z, _cover.w, false);
        }
    }
}
