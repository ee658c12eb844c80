/*
 * Replaces the stock throwable slot with visor plates, an ink icon, a count label and a key cap.
 * The constructor wraps the outline and selected mesh parts and precomputes their bounds; Build
 * creates the graphics under a new nested Canvas and joins the shared HUD light, and Drop leaves
 * the light and forgets every graphic. Set passes state to VisorFrameThrowableModel, eases the
 * held level with VisorSlotFade, and redraws only when the model or icon changed, otherwise
 * relighting when the ease moved. Draw asks the model for a placement relative to the hotbar row,
 * places every part from it and records the region that Cover reports to the light and Pulse
 * rings.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    // The throwable slot the theme draws instead of the stock one: its plates,
    // its icon, its Count and its key cap.
    internal sealed class VisorFrameThrowable : IVisorHudLightMember, IVisorHudLightOwner
    {
        /// <summary>
        /// Padding added on each side of the covered region.
        /// </summary>
        private const float RegionMargin = 8f;
        /// <summary>
        /// Padding added around the placed plate bounds when pulsing.
        /// </summary>
        private const float PulseMargin = 3f;

        /// <summary>
        /// The channel passed to the light's Pulse.
        /// </summary>
        private const int Channel = 0;

        // The mesh parts behind the two plates.
        private readonly VisorMeshGroup _outline;

        private readonly VisorMeshGroup _selected;
        /// <summary>
        /// Taken from the parts once, at construction.
        /// </summary>
        private readonly float _outlineLevel;
        private readonly float _selectedLevel;

        // The parts' bounds and the outline's ink bounds.
        private readonly VisorFrameBounds _parts;

        private readonly VisorFrameBounds _ink;

        private RectTransform _root;
        private CanvasGroup _group;
        private VisorFrameMeshPair _outlinePair;
        private VisorFrameMeshPair _selectedPair;
        private VisorFrameSprite _icon;
        private VisorFrameLabel _count;
        private VisorFrameKeyCap _key;
        private VisorHudLight _light;
        private VisorHudPulseGate _gate;
        private VisorFrameHotbarModel _row;
        private Sprite _sprite;
        private string _keyLabel;
        private float _countWidth;
        private bool _drawn;
        private bool _primed;

        internal VisorFrameThrowable(VisorMeshPart outline, VisorMeshPart selected)
        {
            _outline = new VisorMeshGroup(new[] { outline });
            _selected = new VisorMeshGroup(new[] { selected });
            _outlineLevel = outline.Level;
            _selectedLevel = selected.Level;
            // _parts is the union of both parts' bounds with -1; _ink is the outline alone with 1.
            _parts = VisorFrameBounds.Of(outline, -1).Union(VisorFrameBounds.Of(selected, -1));
            _ink = VisorFrameBounds.Of(outline, 1);
        }

        private readonly VisorFrameThrowableModel _model = new VisorFrameThrowableModel();

        internal void Build(Transform parent, VisorFrameHotbarModel row, TMP_FontAsset font, Sprite sheet)
        {
            _row = row;

            // May be null, in which case LightAlpha reports 0.
            _group = parent.GetComponent<CanvasGroup>();

            _root = HairlineChrome.CreateRect(parent, "Throwable");
            // Its own Canvas, so the slot's graphics are batched and rebuilt apart from the parent
            // canvas.
            _root.gameObject.AddComponent<Canvas>();
            _outlinePair = VisorFrameMeshPair.Create(_root, "Outline", _outline);
            _selectedPair = VisorFrameMeshPair.Create(_root, "Selected", _selected);

            // The plates' light layers draw over their siblings.
            _outlinePair.Light.transform.SetAsLastSibling();
            _selectedPair.Light.transform.SetAsLastSibling();

            _icon = VisorFrameSprite.Create(_root, "Icon", true, true);
            _count = VisorPaint.Label(_root, font, new VisorText
            {
                Text = "Count",
                Cap = 16.243654f,
                Spacing = 0.54229933f,
                Align = VisorAlign.Left,
                Level = 0.92f,
                Colour = ImmersiveStyle.Frame,
            });

            _key = new VisorFrameKeyCap(_root, "ThrowKey", font, sheet, null);
            // Replays a label that SetKey stored while the slot was not built.
            _key.SetLabel(_keyLabel);

            _countWidth = 0f;
            _drawn = false;
            _primed = false;
            // Snaps the held level to the current state instead of easing from the previous build.
            StepFade(false);
            VisorHudLight.Join(this);
            Draw();
        }

        internal void Drop()
        {
            // A plain reference check, so Drop does its work once per Build.
            if (_root is null) return;
            VisorHudLight.Leave(this);
            _root = null;
            _group = null;
            _outlinePair = _selectedPair = null;
            _icon = null;
            _count = null;
            _key = null;
            _light = null;
            _row = null;
            _drawn = false;
        }

        internal bool Held
            => _model.Shown && _model.Held;

        // The eased held level.
        internal float HeldWeight
            => _lit;

        internal void Set(bool shown, Sprite icon, int count, bool held, bool visible)
        {
            bool wasHeld = Held;
            // Icons are compared by reference.
            bool icons = !ReferenceEquals(icon, _sprite);
            // The non-short-circuit | makes the model take the new state even when the icon
            // changed.
            bool changed = _model.Set(shown, count, held) | icons;
            _sprite = icon;

            // Eases only while visible, already drawn and shown, otherwise snaps; this runs even
            // before Build, so _lit tracks the state ahead of the first Draw.
            bool eased = StepFade(visible && _drawn && _model.Shown);
            if (_root == null) return;

            if (changed)
            {
                Draw();
                // A new throwable or a newly held one pulses the plate.
                if (_primed && (icons && icon != null || Held && !wasHeld))
                    Pulse();
                // Set after the first change, so the first change after Build never pulses.
                _primed = true;
            }
            else if (eased)
                Light();
        }

        internal void SetKey(string label)
        {
            _keyLabel = label;
            // Redraws only when the key cap reports the label changed.
            if (_root != null && _key.SetLabel(label))
                Draw();
        }

        // Re-reads the placement on a frame that changed no state.
        internal void Follow()
        {
            if (_root != null)
                Draw();
        }

        public float LightAlpha => _group != null ? _group.alpha : 0f;

        public void UseLight(VisorHudLight light)
        {
            _light = light;
            if (_root == null) return;
            _outlinePair.UseLight(light);
            _selectedPair.UseLight(light);

            // Without a light the icon falls back to the default material.
            _icon.material = light != null ? light.GraphicMaterial : null;
            _count.UseLight(light);
            _key.UseLight(light);
            Cover();
        }

        private void Draw()
        {
            // A failed placement, or a hidden model, blanks the icon, count and key.
            bool drawn = VisorFrameThrowableModel.Place(_row, _ink.Left, _ink.Top, _ink.Right, _ink.Bottom, out VisorThrowablePlace place);
            bool shown = _model.Shown && drawn;
            _drawn = shown;
            Light();
            if (!shown)
            {
                _icon.Set(null, 0f, 0f);
                _count.Show(false);
                _key.Hide();
                Cover();
                return;
            }

            _outlinePair.Place(place.OriginX, place.OriginY, place.Shear, 1f);
            _selectedPair.Place(place.OriginX, place.OriginY, place.Shear, 1f);
            // The plates' bounds moved by the same origin and shear as the meshes; used for the
            // cover region and the pulse.
            _placed = _parts.Placed(place.OriginX, place.OriginY, place.Shear, 1f);

            _icon.Place(place.IconX, place.IconY);
            // The icon is sheared the opposite way to the plates.
            _icon.Set(_sprite, place.IconBox, -place.Shear);
            _icon.color = VisorFrameSpriteInk.Tint(_model.IconLevelNow);

            // The width is measured again only when the count text changed.
            if (_count.SetText(VisorHealthNumber.Text(_model.Count)))
                _countWidth = _count.Measure();

            _count.SetColour(_model.CountWarns ? ImmersiveStyle.Warning : ImmersiveStyle.Frame);
            _count.Place(place.TextX, place.CountBaseline, place.Shear, 0f, 0f);
            _count.Show(true);
            float contentRight = place.TextX + _countWidth, contentBottom = _placed.Bottom;

            // The key cap sits below the count, on the count's left edge.
            if (_key.Shown)
            {
                _key.Draw(place.TextX, _key.Width, place.TextX, place.KeyBaseline, place.Shear);
                contentRight = Mathf.Max(contentRight, place.TextX + _key.Width);
                // Positive shear extends the bottom by shear times the key width; negative shear
                // adds nothing.
                contentBottom = Mathf.Max(contentBottom, place.KeyBaseline + 7.106599f + Mathf.Max(0f, place.Shear * _key.Width));
            }
            else
                _key.Hide();

            // The rectangle the light covers: the plates, the count and the key.
            {
                // 16.243654 is the count's cap set in Build; negative shear lifts the top.
                // Example: baseline 100, shear -0.1, width 50 gives a top of 78.76.
                float top = place.CountBaseline - 16.243654f + Mathf.Min(0f, place.Shear * _countWidth);
                _covered = _placed.With(_placed.Left, Mathf.Min(_placed.Top, top), contentRight, contentBottom);
            }
            Cover();
        }

        // Each plate shows only when drawn, lit by the eased held level.
        private void Light()
        {
            // Hides or shows both plates and sets their levels from the drawn flag and _lit.
            VisorFrameUtility.Outlines(_outlinePair, _selectedPair, _outlineLevel, _selectedLevel, _drawn, _lit);
            if (!_drawn) return;

            // The count and key levels follow the eased held level.
            _count.SetLevel(_model.CountLevelAt(_lit));
            _key.SetInk(ImmersiveStyle.Frame, VisorFrameThrowableModel.KeyLevelAt(_lit));
        }

        // Eases the held level; returns whether it changed.
        private VisorSlotFade _fade;
        private float _lit;

        private bool StepFade(bool ease)
        {
            // Unscaled time, so the ease is unaffected by the time scale.
            float now = UnityEngine.Time.unscaledTime;
            if (ease) _fade.Set(Held, now);
            else _fade.Snap(Held);
            float held = _fade.Weight(now);
            // An unchanged weight reports no change, so Set skips relighting.
            if (held == _lit) return false;
            _lit = held;
            return true;
        }

        private VisorFrameBounds _placed;

        private VisorFrameBounds _covered;

        private void Cover()
        {
            if (_light == null || _root == null) return;
            if (!_drawn)
            {
                // An empty rectangle withdraws this member's cover while it is not drawn.
                _light.Cover(this, 0f, 0f, 0f, 0f, false);
                return;
            }
            _light.Cover(this, _covered.Left - RegionMargin, _covered.Top - RegionMargin,
                         _covered.Right + RegionMargin, _covered.Bottom + RegionMargin, false);
        }

        // Rings the plates' placed bounds through the shared light.
        private void Pulse()
        {
            if (_light == null || _root == null || !_drawn)
                return;
            // The gate is kept per slot and passed by ref so the light can update it on each
            // pulse.
            _light.Pulse(this, Channel, 0,
                         _placed.Left - PulseMargin, _placed.Top - PulseMargin, _placed.Right + PulseMargin, _placed.Bottom + PulseMargin,
                         ref _gate);
        }
    }
}
