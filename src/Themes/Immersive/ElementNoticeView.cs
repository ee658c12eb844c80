using System;
using System.Collections.Generic;
using Canvas = UnityEngine.Canvas;
using Component = UnityEngine.Component;
using GameObject = UnityEngine.GameObject;
using Graphic = UnityEngine.UI.Graphic;
using MaskableGraphic = UnityEngine.UI.MaskableGraphic;
using Rect = UnityEngine.Rect;
using RectTransform = UnityEngine.RectTransform;
using Time = UnityEngine.Time;
using TMP_FontAsset = TMPro.TMP_FontAsset;
using TMP_Text = TMPro.TMP_Text;
using TextAlignmentOptions = TMPro.TextAlignmentOptions;
using Transform = UnityEngine.Transform;
using Vector4 = UnityEngine.Vector4;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive;

/// <summary>The visor's notification line, drawn from the gameplay text surface.</summary>
[ImmersiveSurface(HudSurface.Notifications)]
internal sealed class VisorFrameNotificationsRenderer : VisorFrameRenderer
{
    internal override bool HasLiveAttachment { get { return VisorFrameAttachment.AnyLive(_attachments); } }

    private readonly List<VisorFrameAttachment> _attachments = new(1);

    internal bool NoticeShowing
    {
        get
        {
            for (int i = 0; i < _attachments.Count; i++)
            {
                // Any one live attachment with an active line counts.
                if (((VisorFrameNotificationsAttachment)_attachments[i]).Showing)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public override HudSurfaceAttachment Attach(Transform root)
    {
        return VisorFrameAttachment.Open(new VisorFrameNotificationsAttachment(), root, _attachments);
    }

}

/// <summary>The notification line: one label and, for warnings, a triangle beside it, fed
/// entries by the lanes.</summary>
internal sealed class VisorFrameNotificationsAttachment : VisorFrameAttachment,
    IHudNotificationView, IVisorNotificationEntries, IVisorInkUser
{
    private const float RegionMargin = 8f;

    private readonly VisorNoticeLine _line;
    private VisorMeshGroup _part;
    private VisorFrameMeshPair _triangle;
    private VisorFrameLabel _label;
    private VisorHudLight _light;
    private VisorInk _visorInk;
    private Vector4 _cover;
    private float _textWidth;
    private string _drawnText;
    private bool _probed;
    private bool _inkWarning;
    private bool _subscribed;
    private int _drawnVersion = -1;

    internal VisorFrameNotificationsAttachment() : base("VisorFrameNotifications")
    {
        // Measuring borrows the shared label; see Measure.
        _line = new VisorNoticeLine(Measure);
    }

    internal bool Showing { get { return Live && _line.Active; } }

    public void SetEntry(HudNotificationLane lane, int index, NotificationEntry entry)
    {
        _line.Set((NotificationLane)lane, index, entry);
    }

    // The line draws from entries alone.
    public void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active)
    {
    }

    public float PlayShow(HudNotificationLane lane, int index)
    {
        return 0.15f;
    }

    public float PlayHide(HudNotificationLane lane, int index)
    {
        return 0.4f;
    }

    public float PlayWarning(HudNotificationLane lane, int index)
    {
        return 0f;
    }

    public void SetLaneAlpha(HudNotificationLane lane, float alpha)
    {
    }

    public override void UseLight(VisorHudLight light)
    {
        _light = light;
        if (!Built)
        {
            _label = null;
            _triangle = null;
            // The drawn version is reset; Build redraws and sets it again.
            _drawnVersion = -1;
            // Unhooked so Tick stops driving labels that were just dropped.
            Unsubscribe();
            return;
        }

        if (_label == null)
        {
            return;
        }

        _label.UseLight(light);
        _triangle?.UseLight(light);
        CoverLight();
    }

    protected override void Build(RectTransform root)
    {
        _label = new VisorFrameLabel(root, "Text", Font(), VisorFrameNoticeModel.WarningCap,
            0.92f, TextAlignmentOptions.Baseline, ImmersiveStyle.Frame, true);
        _label.SetSpacing(VisorFrameNoticeModel.WarningSpacing);
        _inkWarning = false;
        _drawnText = null;

        // The warning's triangle is a prebuilt mesh part, drawn by its own mesh pair.
        if (_part == null)
        {
            VisorMeshPart part = ImmersiveThemePackage.Part("warning-triangle");
            if (part != null)
            {
                _part = new VisorMeshGroup(part);
            }
        }

        if (_part != null)
        {
            _triangle = VisorFrameMeshPair.Create(root, "Triangle", _part);

            // Over the text mesh.
            _triangle.Light.transform.SetAsLastSibling();
        }

        // Guarded so Tick is hooked once; a second += would run it twice per render.
        if (!_subscribed)
        {
            _subscribed = true;
            Canvas.willRenderCanvases += Tick;
        }

        Redraw();
    }

    protected override void ReleaseOtherStock()
    {
        // The render hook ends with the stock's release.
        Unsubscribe();
    }

    // Measuring borrows the label, so the next tick redraws it.
    private float Measure(string text)
    {
        _probed = true;
        // Cleared so the next redraw resets the text the measurement replaced.
        _drawnText = null;
        _label.SetText(text);
        return _label.Measure();
    }

    /// <summary>Steps the line before each canvas render, redraws when its version changed or a
    /// measurement borrowed the label, and sets the line's alpha.</summary>
    private void Tick()
    {
        // An idle line that is already drawn costs nothing per frame.
        if (!Built || (_line.Idle && _drawnVersion == _line.Version))
        {
            return;
        }

        float now = Time.time;
        _line.Step(now);
        if (_drawnVersion != _line.Version || _probed)
        {
            Redraw();
        }

        // The alpha, not visibility, so the show and hide play intact.
        SetGroupAlpha(_line.Alpha(now));
    }

    /// <summary>Fits and paints the current line: the colour state on a warning change, the text
    /// only when it changed, its placement, the triangle beside it, and the light cover.</summary>
    private void Redraw()
    {
        _drawnVersion = _line.Version;
        _probed = false;
        // Reported before the active check, so an emptied line is reported as hidden.
        ReportInk();
        if (!_line.Active)
        {
            SetGroupAlpha(0f);
            return;
        }

        bool warning = VisorNoticeRules.TriangleFor(_line.Tier);
        // Colour and level change only when the warning state flips.
        if (warning != _inkWarning)
        {
            _inkWarning = warning;
            _label.SetColour(warning ? ImmersiveStyle.Warning : ImmersiveStyle.Frame);
            _label.SetLevel(VisorNoticeRules.LevelFor(_line.Tier));
        }

        if (!string.Equals(_drawnText, _line.Text, StringComparison.Ordinal))
        {
            _drawnText = _line.Text;
            _label.SetText(_drawnText);
            _textWidth = _label.Measure();
        }

        // The triangle, its lead, the text and the tail sit centred on the compass point.
        bool triangle = warning && _triangle != null;
        float textLeft = VisorFrameNoticeModel.WarningTextLeft(_textWidth, triangle);
        VisorLineFit geometry = VisorLineFit.Of(textLeft, _textWidth, VisorFrameNoticeModel.WarningAboveChin);
        _label.Place(geometry.X, geometry.Y, geometry.Slope, 0f, geometry.Bend);

        // The triangle takes the chin's slope at its origin.
        float originX = VisorFrameNoticeModel.WarningOrigin(_textWidth);
        if (_triangle != null)
        {
            // Both copies switch together, so neither lingers when a non-warning replaces a
            // warning.
            _triangle.Under.enabled = _triangle.Light.enabled = triangle;
            if (triangle)
            {
                _triangle.Place(originX, VisorFrameNoticeModel.WarningTriangleY(originX),
                    VisorFrameNoticeModel.WarningTriangleSlope(originX));
            }
        }

        // The cover's top reaches higher when the triangle shows, measured from the line's highest
        // point.
        float lineTop = geometry.Highest
            - (triangle ? 31.539999f : VisorFrameNoticeModel.WarningCap);
        // With the triangle, the left edge is set from the triangle's origin, not the text.
        float left = triangle ? originX - 26.4f : textLeft;
        _cover = new Vector4(left - RegionMargin, lineTop - RegionMargin,
            textLeft + _textWidth + RegionMargin, geometry.Lowest + RegionMargin);
        CoverLight();
    }

    private void CoverLight()
    {
        // Nothing is sent while the cover has no width.
        if (_light != null && Built && _cover.z > _cover.x)
        {
            _light.Cover(this, _cover.x, _cover.y, _cover.z, _cover.w, false);
        }
    }

    /// <summary>Tells the ink slots whether this line currently shows.</summary>
    private void ReportInk()
    {
        VisorInkSlots.Notice(_visorInk, this, Built && _label != null && _line.Active);
    }

    public void UseInk(VisorInk ink)
    {
        // The old ink is cleared first, so it doesn't keep this line after a switch.
        if (!ReferenceEquals(ink, _visorInk))
        {
            _visorInk?.Clear(this);
        }

        _visorInk = ink;
        ReportInk();
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        _subscribed = false;
        Canvas.willRenderCanvases -= Tick;
    }
}
