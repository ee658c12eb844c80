using System;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // The cursor drawn at the crosshair: its strokes, a tip label and a key cap, on the frame's under layer.
    // The strokes are redrawn only when the cursor, the hold, the reach, the tip or the view changes, and
    // an under light covers the box the ink fills.
    // </summary>
    internal sealed partial class VisorCrosshairCursor : IVisorHudLightOwner
    {
        private readonly VisorCrosshairReach _reach;
        private readonly VisorUnderLight _cover;

        internal VisorCrosshairCursor(VisorCrosshairReach reach)
        {
            _reach = reach;
            _cover = new VisorUnderLight(this);
        }

        private RectTransform _root;
        private Single _alpha;                         // Enough without reading the group back.
        private CanvasGroup _group;
        private VisorFrameInk _glow, _ink;
        private VisorFrameLabel _label;
        private VisorFrameKeyCap _key;
        private VisorHudLight _light;
        private Camera _ui;
        private readonly VisorFrameStrokes _strokes = new VisorFrameStrokes();

        private readonly VisorTipColumn _tip = new VisorTipColumn();

        // The box the light is planted over.
        private Boolean _boxed;
        private Single _left, _top, _right, _bottom;

        internal void Build(TMPro.TMP_FontAsset font, UnityEngine.Sprite sheet)
        {
            // Without an under layer nothing is built. _root stays null, and Draw and UseLight
            // return early.
            RectTransform under = ImmersiveFrame.Under;
            if (under == null)
            {
                return;
            }

            _root = HairlineChrome.CreateRect(under, "VisorCursor");
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The cursor fades by its own alpha alone, not the frame's, and never takes a click.
            _group.ignoreParentGroups = true;
            _group.interactable = false;
            _group.blocksRaycasts = false;
            _group.alpha = 0f;
            _alpha = 0f;
            _glow = VisorFrameInk.Create(_root, "CursorGlow", _strokes, true);
            _ink = VisorFrameInk.Create(_root, "CursorInk", _strokes, false);
            VisorText tip = VisorCrosshairTable.TipLabel;
            tip.Text = "CursorTip";
            tip.Colour = ImmersiveStyle.Frame;
            _label = VisorPaint.Label(_root, font, in tip);
            _label.Show(false);
            // The key cap takes whatever light is held so far. A later UseLight passes it the new
            // light.
            _key = new VisorFrameKeyCap(_root, "CursorKey", font, sheet, _light);

            // The new paint takes the light already held, and the draw guard is reset so it is drawn anew.
            _ink.material = _light != null ? _light.GraphicMaterial : null;
            _label.UseLight(_light);
            _tip.Reset();
            _drawn = false;
            _keyLaid = false;
        }

        private Boolean _drawn;
        private PromptCursorState _cursor;
        private String _token;
        private String _path;
        private Boolean _pad;
        private Single _hold;
        private PromptCursorState _drawnCursor;
        private Single _drawnHold;
        private Single _drawnWeapon, _drawnReach;
        private Int32 _drawnTip;
        private VisorPictureView _drawnView;

        internal void Set(PromptCursorState cursor, Single hold)
        {
            _cursor = cursor;
            _hold = hold;
        }

        internal void SetTip(ControlTipRow[] rows, Boolean shown, VisorTextWidth measure, String ellipsis, Boolean sheet)
        {
            _tip.Set(rows, 0, shown ? 1 : 0, measure, ellipsis, sheet);
            // When shown, rows needs at least one entry, since its first row gives the token, path
            // and pad.
            _token = shown && sheet ? rows[0].Token : null;
            _path = shown ? rows[0].Path : null;
            _pad = shown && rows[0].Pad;
        }

        internal void Draw()
        {
            if (_root == null)
            {
                return;
            }

            // The alpha is written before the view check, so it follows the tips layer even while
            // the cursor is hidden.
            WriteAlpha(ZenririxPromptOverlay.TipsLayerAlpha());

            _ui = VisorUnderProjection.UiCamera();
            if (VisorUnderProjection.View(_ui, out VisorPictureView projection) == false)
            {
                Hide();
                return;
            }

            // The weapon ring counts only while something is held, and the reach only while a tip
            // shows.
            Single weapon = _hold > 0f ? _reach.WeaponRadius : 0f;
            Single reach = _tip.Count > 0 ? _reach.Reach : 0f;
            // Strokes are rebuilt only when one of these drawn inputs changes. Anything else the
            // strokes come from must join this test, or the strokes go stale.
            if (_drawn == false || _cursor != _drawnCursor || _hold != _drawnHold || weapon != _drawnWeapon || reach != _drawnReach || _tip.Version != _drawnTip || projection.CentreX != _drawnView.CentreX || projection.CentreY != _drawnView.CentreY || projection.GainX != _drawnView.GainX || projection.GainY != _drawnView.GainY)
            {
                _drawn = true;
                _drawnCursor = _cursor;
                _drawnHold = _hold;
                _drawnWeapon = weapon;
                _drawnReach = reach;
                _drawnTip = _tip.Version;
                _drawnView = projection;
                VisorCrosshairModel.Cursor(_strokes, in projection, _cursor, _hold, weapon, reach, out Single centreX, out Single centreY);
                _glow.SetVerticesDirty();
                _ink.SetVerticesDirty();
                // The box is read off the fresh strokes before the tip is laid.
                _boxed = VisorCrosshairModel.InkBox(_strokes, out _left, out _top, out _right, out _bottom);
                LayTip(in projection, centreX, centreY);
            }

            // The light is checked on every call, not only on redraw, because the alpha moves
            // between redraws.
            Light();
        }

        /// <summary>
        /// Reads the group itself, which suppression may hold apart from _alpha.
        /// </summary>
        public Single LightAlpha => _group != null ? _group.alpha : 0f;
        internal void UseLight(VisorHudLight light)
        {
            _light = light;
            _cover.Use(light);
            if (_root == null)
            {
                return; // The light is kept, and used when the paint is laid.
            }

            _ink.material = light != null ? light.GraphicMaterial : null;
            _label.UseLight(light);
            _key.UseLight(light);
            Light();
        }

        // The light rides this graphic, so it is put out with it.
        internal void Drop()
        {
            _cover.Clear();
            _drawn = false;
            _boxed = false;
            _strokes.Clear();
            if (_root != null)
            {
                // All references are nulled after the destroy, so a later Build starts from
                // nothing.
                UnityEngine.Object.DestroyImmediate(_root.gameObject);
            }

            _root = null;
            _group = null;
            _glow = null;
            _ink = null;
            _label = null;
            _key = null;
        }

        private Boolean _keyLaid;
        private Single _keyLeft, _keyLine;

        // Lays the tip right of the cursor on the aim line: the tip row's label, then its key, each
        // grown into the light box.
        private void LayTip(in VisorPictureView view, Single tipX, Single aimY)
        {
            if (_tip.Count == 0 || _cursor == PromptCursorState.Hidden)
            {
                _label.Show(false);
                HideKey();
                return;
            }

            ref readonly VisorTipRow row = ref _tip.Row(0);
            Single baseline = VisorCrosshairModel.TipBaseline(aimY);
            _label.SetText(row.Label.Text);
            _label.SetLevel(VisorCrosshairModel.TipLabelLevel(_cursor));
            _label.Place(tipX, baseline, 0f, 0f, 0f);
            _label.Show(row.LabelWidth > 0f);
            if (row.LabelWidth > 0f)
            {
                Grow(tipX, baseline - VisorCrosshairTable.TipLabel.Cap, tipX + row.LabelWidth, baseline);
            }

            // Only sheet mode gives a token; otherwise the label already carries it in brackets.
            if (_token != null)
            {
                _key.SetLabel(_token, _path, _pad);
            }

            if (_token == null || !_key.Shown)
            {
                HideKey();
                return;
            }

            Single left = VisorCrosshairModel.TipKeyLeft(in view, tipX, row.LabelWidth);
            Single line = VisorCrosshairModel.TipKeyLine(aimY, _key.Cell == VisorTipCell.Pill);
            _key.SetInk(ImmersiveStyle.Frame, VisorCrosshairModel.TipKeyLevel(_cursor));
            _key.Draw(left, _key.Width, left, line, 0f);
            _keyLaid = true;
            _keyLeft = left;
            _keyLine = line;
            Grow(left, line - VisorTipsTable.CapAbove * 1.0152284f, left + _key.Width, line + VisorTipsTable.CapBelow * 1.0152284f);
        }

        private void HideKey()
        {
            _key.Hide();
            _keyLaid = false;
        }

        // Grows the box by a rectangle, or starts it there when there is none.
        private void Grow(Single left, Single top, Single right, Single bottom)
        {
            if (_boxed == false)
            {
                _boxed = true;
                _left = left;
                _top = top;
                _right = right;
                _bottom = bottom;
                return;
            }

            _left = Mathf.Min(_left, left);
            _top = Mathf.Min(_top, top);
            _right = Mathf.Max(_right, right);
            _bottom = Mathf.Max(_bottom, bottom);
        }

        private void Hide()
        {
            _cover.Clear(); // Over whether or not it was drawn: the tick guard may have stopped here.
            if (_drawn == false)
            {
                return; // Already absent.
            }

            _drawn = false;
            _boxed = false;
            _strokes.Clear();
            _glow.SetVerticesDirty();
            _ink.SetVerticesDirty();
            _label.Show(false);
            HideKey();
        }

        // The under light covers the ink's box while the cursor is drawn and visible.
        private void Light()
        {
            if (_drawn && _boxed && _alpha > 0f)
            {
                _cover.Cover(_ui, _left, _top, _right, _bottom);
            }
            else
            {
                _cover.Clear();
            }
        }


        /// <summary>
        /// Needs _group, so it is called only after Draw's _root check.
        /// </summary>
        private void WriteAlpha(Single layer)
        {
            // NaN and values at or below zero give 0, and values over 1 give 1. 1.3 gives 1, while
            // 0.4 stays 0.4.
            Single alpha = !(layer > 0f) ? 0f : layer > 1f ? 1f : layer;
            _alpha = alpha;
            // While the group is suppressed it is left as it is, but _alpha still takes the value,
            // so Light follows the wanted alpha.
            if (_group.alpha != alpha && HudSuppressionRegistry.IsSuppressed(_group) == false)
            {
                _group.alpha = alpha;
            }
        }
    }
}
