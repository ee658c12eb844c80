/*
 * Registers a vitals attachment that draws health and stamina meshes, a health number, a text glow
 * built from label bands, a mic icon, and optional weight and injury-caption labels with small
 * warning triangles, plus utility and oxygen rows. Setters cache their values and apply them only
 * once the graphics exist, and Build reapplies the cached health and stamina. SetAlpha acts as the
 * per-frame tick: it follows the light and glow, advances the weight pulse and caption run, and
 * redraws the glow bands when marked dirty. Pulses wait for _primed, which only the first SetAlpha
 * sets.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    [ImmersiveSurface(HudSurface.Vitals, Carries = HudSurface.UtilitySlot)]
    internal sealed class VisorFrameVitalsRenderer : VisorFrameRenderer
    {
        /// <summary>
        /// Capacity 1. Every Attach adds an entry, and HasLiveAttachment asks whether any of them
        /// is still live.
        /// </summary>
        private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

        internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

        public override HudSurfaceAttachment Attach(Transform root)
        {
            // Each call builds a fresh attachment and records it in _attachments.
            return VisorFrameAttachment.Open(new VisorFrameVitalsAttachment(), root, _attachments);
        }
    }

    // The vitals clone's meshes, graphics and overlay, for one container.
    internal sealed class VisorFrameVitalsAttachment : VisorFrameAttachment, IHudVitalsView, IVisorVitalsView, IVisorInkUser
    {
        /// <summary>
        /// Level for the health number label, passed to it in Build.
        /// </summary>
        private const float NumberLevel = 1.0f;

        // Sizes the font's three-digit cell once, so the box and every
        // recount agree on one width.
        private const string WidestNumber = "100";

        /// <summary>
        /// RegionMargin pads the light cover reported in ReportBox, and PulseMargin pads the health
        /// pulse box in SetHealth.
        /// </summary>
        private const float RegionMargin = 8.0f;
        private const float PulseMargin = 3.0f;

        private const int HealthChannel = 0;

        private VisorMeshGroup _static;
        private VisorMeshGroup _health;
        private VisorMeshGroup _stamina;
        private VisorFrameBounds _lines;
        private VisorFrameBounds _healthLine;
        private VisorFrameMeshPair _staticPair;
        private VisorFrameMeshPair _healthPair;
        private VisorFrameMeshPair _staminaPair;
        private VisorFrameLabel _number;
        private VisorFrameInk _textGlow;
        /// <summary>
        /// Set whenever a label's text, visibility or level changes. DrawBands then rebuilds the
        /// glow once during the next SetAlpha.
        /// </summary>
        private bool _bandsDirty;

        private bool _smallTriangle;
        private VisorMeshGroup _weightMark;
        private VisorMeshGroup _captionMark;
        private VisorFrameLabel _weight;
        private VisorFrameLabel _caption;
        private VisorFrameMeshPair _weightTriangle;
        private VisorFrameMeshPair _captionTriangle;
        private VisorFrameSprite _micIcon;
        private readonly VisorFrameUtility _utility = new VisorFrameUtility();
        private readonly VisorFrameOxygenRow _oxygen = new VisorFrameOxygenRow();
        private readonly VisorFrameStrokes _bands = new VisorFrameStrokes();
        private string _weightStock;
        /// <summary>
        /// -1 means no value has arrived yet. A clamped health is never negative, so the first
        /// SetHealth always applies, and Build checks _hp &gt;= 0 before using it.
        /// </summary>
        private int _pounds = -1;
        private int _hp = -1;
        private float _weightWidth;
        private float _weightLevel = 0.85f;
        /// <summary>
        /// NaN never compares equal, so the first ApplyCaption always gets past its equality check.
        /// </summary>
        private float _captionLevel = float.NaN;
        private VisorWeightStep _weightStep;
        private VisorWeightPulse _pulse;
        private bool _mic;
        private VisorCaptionRun _run;
        private VisorHudLight _light;
        private VisorInk _visorInk;
        private VisorHudPulseGate _healthGate;
        private float _numberWidth;
        private float _crossRight;
        private float _threeDigitSpacing;
        private float _sprint;
        /// <summary>
        /// False until the first SetAlpha, so values set during setup do not start pulses.
        /// </summary>
        private bool _primed;

        internal VisorFrameVitalsAttachment() : base("VisorFrameVitals")
        {
        }

        // The vitals mesh and the number font exist only after Build, so
        // the value paths gate on that.
        private bool Drawn => Built && _staticPair != null;

        public void SetHealth(int hp)
        {
            // Clamped to 0–100; for example, 130 becomes 100, and a repeat of the clamped value
            // returns early.
            hp = hp < 0 ? 0 : hp > 100 ? 100 : hp;
            if (hp == _hp)
            {
                return;
            }
            _hp = hp;
            // The caption run sees every health change, even before Build. When it is not running,
            // the caption is hidden at level 0.
            _run.Health(hp);
            if (!_run.Running)
            {
                ApplyCaption(0.0f);
            }
            if (!Drawn)
            {
                return;
            }
            // The fill fraction is hp / 100; for example, 45 gives 0.45.
            _healthPair.SetValue(hp / 100f);
            ShowNumber(hp);

            // The pulse box is the number box grown by PulseMargin on every side, and only fires
            // after the first frame when a light is present.
            if (_primed && _light != null)
            {
                VisorFrameBounds box = NumberBox(_healthLine);
                _light.Pulse(this, HealthChannel, 0,
                    box.Left - PulseMargin, box.Top - PulseMargin,
                    box.Right + PulseMargin, box.Bottom + PulseMargin, ref _healthGate);
            }
        }

        public void SetSprint(float fill)
        {
            // Stored so Build can apply the latest fill when the stamina mesh is created.
            _sprint = fill;
            if (Drawn)
            {
                _staminaPair.SetValue(fill);
            }
        }

        public void SetDamage(float missing)
        {
        }

        public void SetWeight(string text)
        {
            // Ordinal comparison. An unchanged string skips both the re-measure and the band
            // rebuild.
            if (string.Equals(text, _weightStock, StringComparison.Ordinal))
            {
                return;
            }
            _weightStock = text;
            ShowWeight();
        }

        public void SetBattery(bool shown, float fill, string pct)
        {
        }

        public void SetMic(bool on)
        {
            if (on == _mic)
            {
                return;
            }
            _mic = on;
            ShowMic();
        }

        public void SetUtility(bool shown, Sprite icon)
        {
            _utility.SetItem(shown, icon, _primed);
        }

        public void SetUtilitySelected(bool selected)
        {
            _utility.SetHeld(selected, _primed);
        }

        public void SetLoad(int pounds)
        {
            if (pounds == _pounds)
            {
                return;
            }
            _pounds = pounds;
            // When the pulse starts, the weight label drops to its level at time 0 before the text
            // is refreshed.
            if (_pulse.Start(_primed, HudFeedbackSettings.Enabled, WeightDrawn, Time.unscaledTime))
            {
                ApplyWeightLevel(VisorVitalsTexts.WeightLevel(0.0f));
            }
            ShowWeight();
        }

        public void SetUtilityGauge(VisorHotbarGauge gauge)
        {
            _utility.SetGauge(gauge);
        }

        public void SetOxygen(VisorHotbarGauge gauge)
        {
            _oxygen.Set(gauge);
        }

        public void SetAlpha(float alpha)
        {
            // The texts are ticked before the bands are redrawn, so this frame's text and level
            // changes reach the glow. _primed is set last.
            VisorHudLight.Follow();
            SetGroupAlpha(alpha);
            FollowGlow();
            _utility.Follow();
            _oxygen.Follow();
            TickTexts();
            if (_bandsDirty)
            {
                DrawBands();
            }
            _primed = true;
        }

        private void FollowGlow()
        {
            // Glow is pushed to all three mesh pairs, and the text glow redraws its vertices only
            // when its values changed.
            if (_staticPair == null || !Built)
            {
                return;
            }
            float glow = VisorHudLight.Glow;
            float ceil = VisorHudLight.GlowCap;
            _staticPair.SetGlow(glow, ceil);
            _healthPair.SetGlow(glow, ceil);
            _staminaPair.SetGlow(glow, ceil);
            if (_textGlow.SetGlow(glow, ceil))
            {
                _textGlow.SetVerticesDirty();
            }
        }

        private void DrawBands()
        {
            // Cleared before the Drawn check, so an unbuilt attachment does not retry each frame.
            _bandsDirty = false;
            if (!Drawn)
            {
                return;
            }
            // Rebuilt from scratch: the number always adds its band, and weight and caption add
            // theirs only if they exist.
            _bands.Clear();
            _number.AddBand(_bands);
            _weight?.AddBand(_bands);
            _caption?.AddBand(_bands);
            ((Graphic)_textGlow).SetVerticesDirty();
        }

        public override void UseLight(VisorHudLight light)
        {
            _light = light;
            // Without a built root, every graphic reference is dropped and the utility and oxygen
            // rows are released, so nothing stale is touched.
            if (!Built)
            {
                _staticPair = _healthPair = _staminaPair = null;
                _textGlow = null;
                _number = null;
                _weight = _caption = null;
                _weightTriangle = _captionTriangle = null;
                _micIcon = null;
                _utility.Drop();
                _oxygen.Drop();
                return;
            }
            if (!Drawn)
            {
                return;
            }
            _staticPair.UseLight(light);
            _healthPair.UseLight(light);
            _staminaPair.UseLight(light);

            _number.UseLight(light);
            _weight?.UseLight(light);
            _caption?.UseLight(light);

            _weightTriangle?.UseLight(light);
            _captionTriangle?.UseLight(light);

            if (_micIcon != null)
            {
                // The mic icon takes the light's graphic material, or none when there is no light.
                _micIcon.material = light != null ? light.GraphicMaterial : null;
            }
            _oxygen.UseLight(light);
            // Re-registers the ink and light cover after a light change.
            ReportBox();
        }

        protected override HudSurfaceAttachment ClaimStock(Transform stockRoot)
        {
            // The flag is read through lambdas, so the stock claim sees any later change made by
            // CopySmallTriangle.
            _smallTriangle = ImmersiveThemePackage.DrawsWarningTriangleSmall(
                SYVADEX.Themes.Shared.ThemeBundlePrefabAssets.Instance);

            return VisorVitalsStock.Claim(stockRoot,
                () => _smallTriangle,
                () => VitalsHealthCuePatch.CueHookApplied,
                () => _oxygen.Drawn,
                ReleasedStock);
        }

        protected override void Build(RectTransform root)
        {
            // Parts are copied once. If any is missing, no graphics are created, Drawn stays false
            // and the triangle flag is turned off.
            if (_static == null && !CopyParts())
            {
                _smallTriangle = false;
                return;
            }
            CopySmallTriangle();
            root.gameObject.AddComponent<Canvas>();
            _staticPair = VisorFrameMeshPair.Create(root, "Static", _static);
            _healthPair = VisorFrameMeshPair.Create(root, "Health", _health);
            _staminaPair = VisorFrameMeshPair.Create(root, "Stamina", _stamina);

            _textGlow = VisorFrameInk.Create(root, "TextGlow", _bands, true);
            _textGlow.CostPart = 4;

            // Moving each light graphic to the end of the sibling list draws it over the Under
            // graphics and the text glow.
            _staticPair.Light.transform.SetAsLastSibling();
            _healthPair.Light.transform.SetAsLastSibling();
            _staminaPair.Light.transform.SetAsLastSibling();

            if (_hp >= 0)
            {
                _healthPair.SetValue(_hp / 100f);
            }
            _staminaPair.SetValue(_sprint);

            _number = new VisorFrameLabel(root, "HealthNumber", Font(), 27.4f,
                NumberLevel, TextAlignmentOptions.BaselineRight, ImmersiveStyle.Frame,
                false, 0.0f, true);
            // Measuring the widest three-digit text fixes one width for the box and derives the
            // spacing used for 100.
            _number.SetText(WidestNumber);
            _numberWidth = _number.Measure();
            _threeDigitSpacing = VisorHealthNumber.Spacing(_numberWidth, _crossRight);
            if (_hp >= 0)
            {
                ShowNumber(_hp);
            }
            else
            {
                // No health received yet, so the number starts blank.
                _number.SetText(string.Empty);
            }
            _number.Place(147.4f,
                VisorHealthNumber.Baseline, VisorHealthNumber.Slope, 0.0f, 0.0f);

            BuildTexts(root);
            _bandsDirty = true;

            // The utility row must be built first, because the oxygen row is placed from its
            // InkLeft.
            _utility.Build(root.parent, Font());
            _oxygen.Build(root, Font(), _utility.InkLeft, Shows);
        }

        private bool CopyParts()
        {
            VisorMeshPart staticPart = ImmersiveThemePackage.Part("vitals-static");
            VisorMeshPart healthFill = ImmersiveThemePackage.Part("vitals-health-fill");
            VisorMeshPart healthRest = ImmersiveThemePackage.Part("vitals-health-rest");
            VisorMeshPart staminaFill = ImmersiveThemePackage.Part("vitals-stamina-fill");
            VisorMeshPart staminaRest = ImmersiveThemePackage.Part("vitals-stamina-rest");
            VisorMeshPart utilityOutline = ImmersiveThemePackage.Part("utility-outline");
            VisorMeshPart utilityOutlineSelected = ImmersiveThemePackage.Part("utility-outline-selected");
            // All seven parts are required; a single missing one aborts the copy.
            if (staticPart == null || healthFill == null || healthRest == null
                || staminaFill == null || staminaRest == null
                || utilityOutline == null || utilityOutlineSelected == null)
            {
                return false;
            }
            _static = AtTopLine(out VisorFrameBounds staticLine, staticPart);
            // Health combines its fill and rest parts, and its bounds feed the pulse box.
            _health = AtTopLine(out _healthLine, healthFill, healthRest);
            _stamina = AtTopLine(out VisorFrameBounds staminaLine, staminaFill, staminaRest);
            _crossRight = VisorHealthNumber.CrossRight(staticPart);
            // The union of all three lines is the base for the reported cover box.
            _lines = staticLine.Union(_healthLine).Union(staminaLine);
            _utility.SetParts(utilityOutline, utilityOutlineSelected);
            return true;
        }

        /// <summary>
        /// Needs at least one part, since parts[0] seeds the bounds. The bounds get the same -22
        /// placement as the group, so they match what is drawn.
        /// </summary>
        private static VisorMeshGroup AtTopLine(out VisorFrameBounds bounds, params VisorMeshPart[] parts)
        {
            VisorMeshGroup group = new VisorMeshGroup(parts);
            group.Place(0.0f, -22.0f, 0.0f, 1.0f);
            bounds = VisorFrameBounds.Of(parts[0], -1);
            for (int i = 1; i < parts.Length; i++)
            {
                bounds = bounds.Union(VisorFrameBounds.Of(parts[i], -1));
            }
            bounds = bounds.Placed(0.0f, -22.0f, 0.0f, 1.0f);
            return group;
        }

        private void ReportBox()
        {
            if (!Drawn)
            {
                _visorInk?.Clear(this);
                return;
            }
            // The cover box is the number box over the line bounds, widened by the text cover
            // extents.
            VisorFrameBounds box = NumberBox(_lines).With(
                VisorVitalsTexts.CoverLeft, VisorVitalsTexts.CoverTop,
                VisorVitalsTexts.CoverRight, VisorVitalsTexts.CoverBottom);
            // Ink is reported only while the surface shows. The light cover is updated either way.
            if (Shows)
            {
                _visorInk?.Report(this, box.Left, box.Top, box.Right, box.Bottom);
            }
            else
            {
                _visorInk?.Clear(this);
            }
            _light?.Cover(this, box.Left - RegionMargin, box.Top - RegionMargin,
                box.Right + RegionMargin, box.Bottom + RegionMargin, VisorHudScanLook.TopLine, false);
        }

        public void UseInk(VisorInk ink)
        {
            // Switching ink providers clears this attachment from the old one first.
            if (!ReferenceEquals(ink, _visorInk))
            {
                _visorInk?.Clear(this);
            }
            _visorInk = ink;
            _utility.UseInk(ink);
            _oxygen.UseInk(ink);
            ReportBox();
        }

        protected override void ShowsChanged()
        {
            ReportBox();
            _oxygen.ShowsChanged(Shows);
        }

        /// <summary>
        /// The right edge 147.4 matches the number's Place x in Build, and the left edge is one
        /// measured three-digit width back.
        /// </summary>
        private VisorFrameBounds NumberBox(VisorFrameBounds bounds)
        {
            return bounds.With(147.4f - _numberWidth,
                VisorHealthNumber.Top(_numberWidth),
                147.4f, VisorHealthNumber.Baseline);
        }

        private void CopySmallTriangle()
        {
            bool wanted = ImmersiveThemePackage.DrawsWarningTriangleSmall(
                SYVADEX.Themes.Shared.ThemeBundlePrefabAssets.Instance);
            // Copied once. Both groups share the same part copy.
            if (wanted && _weightMark == null)
            {
                VisorMeshPart copy = ImmersiveThemePackage.Part("warning-small-triangle");
                if (copy != null)
                {
                    _weightMark = new VisorMeshGroup(new VisorMeshPart[] { copy });
                    _captionMark = new VisorMeshGroup(new VisorMeshPart[] { copy });
                }
            }
            // True only when the theme wants the triangle and the part was found.
            _smallTriangle = wanted && _weightMark != null;
        }

        private void BuildTexts(RectTransform root)
        {
            // Reset first, so when the triangle is off, weight and caption stay null and
            // WeightDrawn is false.
            _weight = _caption = null;
            _weightTriangle = _captionTriangle = null;
            _micIcon = VisorFrameSprite.Create(root, "PushToTalk", true, true);
            _micIcon.color = VisorFrameSpriteInk.Tint(0.8f);
            _micIcon.Place(575.8f, VisorVitalsTexts.IconY);
            _micIcon.material = _light != null ? _light.GraphicMaterial : null;
            ShowMic();

            if (!_smallTriangle)
            {
                return;
            }
            TMP_FontAsset face = Font();
            _weight = new VisorFrameLabel(root, "Weight", face,
                14.22f, _weightLevel, TextAlignmentOptions.BaselineRight,
                ImmersiveStyle.Frame, false, 1.05f, true);
            _weight.SetSpacing(0.54f);
            _weight.Place(544.36f,
                VisorVitalsTexts.WeightBaselineAt(544.36f),
                0.12454f, 0.0f, 0.0f);

            _weightTriangle = VisorFrameMeshPair.Create(root, "WeightTriangle", _weightMark);
            _weightTriangle.Light.transform.SetAsLastSibling();
            _weightMark.SetLevel(0, _weightLevel);
            _weightStep = VisorWeightStep.Ink;
            ShowWeight();

            // The caption exists only when the health cue hook is applied.
            if (!VitalsHealthCuePatch.CueHookApplied)
            {
                return;
            }
            _caption = new VisorFrameLabel(root, "Caption", face,
                14.22f, 1.0f, TextAlignmentOptions.BaselineLeft,
                ImmersiveStyle.Warning, false, 1.05f, true);
            _caption.SetSpacing(1.626898f);
            _caption.SetText("CRITICAL INJURY");
            _caption.Place(169.09f,
                VisorVitalsTexts.CaptionBaselineAt(169.09f),
                0.12454f, 0.0f, 0.0f);

            _captionTriangle = VisorFrameMeshPair.Create(root, "CaptionTriangle", _captionMark);
            _captionTriangle.Light.transform.SetAsLastSibling();
            _captionTriangle.Place(VisorVitalsTexts.CaptionTriangleX,
                VisorVitalsTexts.CaptionBaselineAt(VisorVitalsTexts.CaptionTriangleX),
                0.12454f, 1.0f);

            // Reset to NaN so the new label takes the run's current level.
            _captionLevel = float.NaN;
            ApplyCaption(_run.Advance(Time.unscaledTime));
        }

        private bool WeightDrawn => Drawn && _weight != null;

        private void ShowWeight()
        {
            if (!WeightDrawn)
            {
                return;
            }
            string text = VisorVitalsTexts.WeightText(_weightStock);
            // An empty weight text hides the label and its triangle.
            bool shown = text.Length > 0;
            _weight.Show(shown);
            bool textChanged = _weight.SetText(text);
            _bandsDirty = true;

            // The colour is changed only when the step changes. The initial step is Ink, set in
            // BuildTexts.
            VisorWeightStep step = VisorVitalsTexts.Step(_pounds);
            if (step != _weightStep)
            {
                _weightStep = step;
                _weight.SetColour(step == VisorWeightStep.Ink
                    ? ImmersiveStyle.Frame : ImmersiveStyle.Warning);
            }

            // The triangle shows only when the text is visible and the step is WarningTriangle.
            bool mark = shown && step == VisorWeightStep.WarningTriangle;
            if (_weightTriangle.Light.enabled != mark)
            {
                _weightTriangle.Under.enabled = _weightTriangle.Light.enabled = mark;
            }
            if (!shown)
            {
                return;
            }
            // Re-measured only when the text changed; otherwise the cached width places the
            // triangle.
            if (textChanged)
            {
                _weightWidth = _weight.Measure();
            }
            if (mark)
            {
                float at = VisorVitalsTexts.WeightTriangleX(_weightWidth);
                _weightTriangle.Place(at,
                    VisorVitalsTexts.WeightBaselineAt(at), 0.12454f, 1.0f);
            }
        }

        private void ShowMic()
        {
            if (!Drawn || _micIcon == null)
            {
                return;
            }
            HUDManager hud = HUDManager.Instance;
            // Uses the stock push-to-talk sprite when the HUD and its icon exist, otherwise null.
            Sprite stockMic = hud != null && hud.PTTIcon != null ? hud.PTTIcon.sprite : null;
            _micIcon.Set(stockMic, 25.5f, -0.12454f);

            CanvasRenderer renderer = _micIcon.canvasRenderer;
            // cull equal to _mic means the state is out of step: the icon should be unculled while
            // the mic is on. OnCullingChanged runs only when it becomes visible.
            if (renderer.cull == _mic)
            {
                renderer.cull = !_mic;
                if (_mic)
                {
                    _micIcon.OnCullingChanged();
                }
            }
        }

        private void ApplyWeightLevel(float level)
        {
            // The level is stored even before Build, so the weight label is created with it.
            if (level == _weightLevel)
            {
                return;
            }
            _weightLevel = level;
            if (!Drawn || _weight == null)
            {
                return;
            }
            _weight.SetLevel(level);
            _bandsDirty = true;
            if (_weightMark.SetLevel(0, level))
            {
                Dirty(_weightTriangle);
            }
        }

        private void ApplyCaption(float level)
        {
            if (level == _captionLevel)
            {
                return;
            }
            _captionLevel = level;
            // As with weight, the level is stored before the graphics exist.
            if (!Drawn || _caption == null)
            {
                return;
            }
            // The caption and its triangle are visible only above level 0.
            bool shown = level > 0.0f;
            _caption.Show(shown);
            _bandsDirty = true;
            if (_captionTriangle.Light.enabled != shown)
            {
                _captionTriangle.Under.enabled = _captionTriangle.Light.enabled = shown;
            }
            if (!shown)
            {
                return;
            }
            _caption.SetLevel(level);
            if (_captionMark.SetLevel(0, level))
            {
                Dirty(_captionTriangle);
            }
        }

        private static void Dirty(VisorFrameMeshPair pair)
        {
            ((Graphic)pair.Under).SetVerticesDirty();
            ((Graphic)pair.Light).SetVerticesDirty();
        }

        private void TickTexts()
        {
            ShowMic();
            // Nothing to advance unless the weight pulse or the caption run is active.
            if (!_pulse.Running && !_run.Running)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (_pulse.Running)
            {
                ApplyWeightLevel(_pulse.Advance(now));
            }
            if (_run.Running)
            {
                ApplyCaption(_run.Advance(now));
            }
        }

        public override float Play(HudMotionCue cue)
        {
            switch (cue)
            {
                // A cut-in starts the run and shows the caption at its time-0 level.
                case HudMotionCue.VitalsInjuryFrameCutIn:
                    _run.Trigger(Time.unscaledTime);
                    ApplyCaption(VisorVitalsTexts.CaptionLevel(0.0f));
                    break;
                // A reset heals the run and hides the caption.
                case HudMotionCue.VitalsInjuryCutInReset:
                    _run.Heal();
                    ApplyCaption(0.0f);
                    break;
            }
            // Returns 0 for every cue, including unhandled ones.
            return 0.0f;
        }

        private void ShowNumber(int hp)
        {
            // The three-digit spacing applies only to 100, the clamped maximum.
            _number.SetSpacing(hp >= 100 ? _threeDigitSpacing : 0.0f);
            _number.SetText(VisorHealthNumber.Text(hp));
            _bandsDirty = true;
        }

        private static void ReleasedStock(Transform node)
        {
            HUDManager hud = HUDManager.Instance;
            CanvasGroup flash = hud != null ? hud.selfRedCanvasGroup : null;
            // Acts only on the stock self-red canvas group, and only when it is not suppressed.
            // Its alpha is restored from the local player's health.
            if (flash == null || !ReferenceEquals(node, flash.transform)
                || HudSuppressionRegistry.IsSuppressed(flash))
            {
                return;
            }
            GameNetcodeStuff.PlayerControllerB player = LocalPlayer();
            if (player != null)
            {
                flash.alpha = VisorVitalsStock.SelfRedAlpha(player.health);
            }
        }

        private static GameNetcodeStuff.PlayerControllerB LocalPlayer()
        {
            // Falls back to StartOfRound when GameNetworkManager has no local player.
            GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null && StartOfRound.Instance != null)
            {
                player = StartOfRound.Instance.localPlayerController;
            }
            return player;
        }
    }
}
