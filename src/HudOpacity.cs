using System;
using BepInEx.Logging;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Lifecycle;

namespace SYVADEX
{
    /// <summary>
    /// The Theme's HUD opacity, applied to the always-on display: the hotbar, vitals,
    /// weight, clock, compass, status lane, chat and the control tips.
    ///
    /// Stock shows and hides these by setting <c>targetAlpha</c> and lerping the canvas
    /// group's alpha towards it. Each stock surface's target and group, and the groups
    /// that carry it, are rescaled by the ratio the multiplier moved, so the reveal and
    /// dismissal motion stays intact. The element the planet intro animates under is
    /// exempt while the intro plays.
    /// </summary>
    internal static class HudOpacity
    {
        /// <summary>
        /// Sized for the null-source report in CollectCarriers: four theme layers plus twelve
        /// control-tip lines is sixteen, well under this.
        /// </summary>
        private const int CarrierCapacity = 32;

        /// <summary>
        /// Counts only the ScaleGroup calls that got past the no-op check for a ratio of 1 or a
        /// missing group.
        /// </summary>
        internal static int GroupScales { get; private set; }

        /// <summary>
        /// Reports the canvas groups that carry a stock surface beside its own group. A null
        /// source asks for the theme's own layers.
        /// </summary>
        internal static Func<HUDElement, CanvasGroup[], int> Carriers;

        private static readonly CanvasGroup[] CarrierBuffer = new CanvasGroup[CarrierCapacity];

        internal const float Min = 0.2f;
        internal const float Max = 1f;

        /// <summary>The floor of the interaction dip and of the flicker.</summary>
        internal const float DipMin = 0.15f;

        /// <summary>The floor of the dropout share.</summary>
        internal const float DropoutMin = 0.02f;

        /// <summary>
        /// What the slider asks for. <see cref="Multiplier"/> is this after the weakest of
        /// the dip, the dropout and the flicker has taken its share.
        /// </summary>
        private static float _setting = Max;

        /// <summary>The interaction dip's share of the current multiplier.</summary>
        private static float _dip = Max;

        /// <summary>The dropout's share of the current multiplier.</summary>
        private static float _dropout = Max;

        /// <summary>The flicker's share of the current multiplier.</summary>
        private static float _flicker = Max;

        /// <summary>
        /// Never below 0.2 × 0.02 = 0.004, because of the slider floor times the lowest share
        /// floor, so it is never zero and can be divided by.
        /// </summary>
        private static float _multiplier = 1f;

        internal static float Multiplier { get { return _multiplier; } }

        /// <summary>
        /// Scales one base alpha by the theme opacity. Identity at 1.
        /// </summary>
        internal static float Apply(float alpha)
        {
            // At 1 the alpha comes back untouched, so an unscaled HUD never picks up float drift.
            return _multiplier == 1f ? alpha : alpha * _multiplier;
        }

        /// <summary>
        /// Carries an eased alpha across a change of scale: rescales it by the ratio the
        /// multiplier moved since <paramref name="carried"/> was recorded and clamps it to
        /// [0,1]. NaN passes through unchanged.
        /// </summary>
        internal static float Carry(float eased, ref float carried)
        {
            float scale = _multiplier;
            // If nothing moved since the last record, return early and skip the division.
            if (scale == carried) return eased;

            // Example: the multiplier drops from 0.5 to 0.25, so the ratio is 0.5 and an eased 0.6
            // is carried to 0.3.
            float ratio = scale / carried;
            // Recorded before the NaN check, so a NaN frame still moves the record forward.
            carried = scale;

            if (float.IsNaN(eased)) { return eased; }

            float carriedValue = eased * ratio;

            return carriedValue < 0f ? 0f : (carriedValue > 1f ? 1f : carriedValue);
        }

        internal static float Clamp(float value)
        {
            // A NaN slider value reads as full opacity, not as the floor.
            if (float.IsNaN(value)) { return Max; }

            return value < Min ? Min : (value > Max ? Max : value);
        }

        /// <summary>
        /// Records the slider's value, clamped, and recomputes the multiplier.
        /// </summary>
        /// <returns><see langword="true"/> when the multiplier moved.</returns>
        internal static bool Store(float value)
        {
            _setting = Clamp(value);
            // The returned value feeds Set's short-circuit, so an unchanged multiplier rescales
            // nothing.
            return Compose();
        }

        private static bool StoreDip(float dip)
        {
            _dip = float.IsNaN(dip) ? Max : (dip < DipMin ? DipMin : (dip > Max ? Max : dip));
            return Compose();
        }

        private static bool StoreDropout(float factor)
        {
            _dropout = float.IsNaN(factor) ? Max : (factor < DropoutMin ? DropoutMin : (factor > Max ? Max : factor));
            return Compose();
        }

        private static bool StoreFlicker(float factor)
        {
            _flicker = float.IsNaN(factor) ? Max : (factor < DipMin ? DipMin : (factor > Max ? Max : factor));
            return Compose();
        }

        /// <summary>
        /// The multiplier is the slider's value times the weakest of the dip, the dropout
        /// and the flicker; they do not stack.
        /// </summary>
        private static bool Compose()
        {
            // Only the weakest share counts. Example: slider 0.8 with dip 0.5, dropout 1 and
            // flicker 0.9 gives 0.8 × 0.5 = 0.4, not 0.36.
            float factor = _dip < _dropout ? _dip : _dropout;
            if (_flicker < factor) { factor = _flicker; }
            float composed = _setting * factor;
            // If the multiplier did not move, return false so callers skip the rescale pass
            // entirely.
            if (composed == _multiplier) { return false; }

            _multiplier = composed;
            return true;
        }

        #region Engine seam

        /// <summary>
        /// Absorbs the rounding left by multiplying a target by a ratio and later by its inverse.
        /// </summary>
        private const float RescaleSlack = 1.0e-6f;

        private static bool _installed;

        /// <summary>The stock surfaces, registered in their slot order.</summary>
        private const int StockCount = 7;

        /// <summary>The element exempt from scaling while the planet intro plays under it.</summary>
        private static HUDElement _exempt;

        /// <summary>
        /// The scale last applied to each stock surface, in slot order.
        /// </summary>
        private static readonly float[] Carried = { 1f, 1f, 1f, 1f, 1f, 1f, 1f };

        /// <summary>How many times a stock surface was rescaled.</summary>
        internal static int Rescales { get; private set; }

        /// <summary>
        /// Installed once. Reads the theme setting, seeds the multiplier, follows setting
        /// changes and registers the per-frame tick and the teardown.
        /// </summary>
        internal static void Install()
        {
            // Before BindConfig has run there is no setting, so nothing is installed and a later
            // call can still install.
            if (_installed || HudOpacitySettings.Opacity == null) { return; }
            _installed = true;

            ModuleTickRegistry.RegisterTeardown("com.zenririx.ui", 300, "HudOpacity", Uninstall);

            Carriers = CollectCarriers;

            // Seeds the multiplier from the stored value. A missing HUD skips the stock surfaces,
            // and Started applies the multiplier once the HUD exists.
            Set(HudOpacitySettings.Opacity.Value, HUDManager.Instance);
            HudOpacitySettings.Opacity.SettingChanged += OnSettingChanged;
            ModuleTickRegistry.RegisterTick("com.zenririx.ui", 400, "HudOpacity", Tick);
        }

        private static void Uninstall()
        {
            if (!_installed) { return; }
            _installed = false;

            HudOpacitySettings.Opacity.SettingChanged -= OnSettingChanged;

            HudDropout.Teardown();

            HudHitFlicker.Clear();
            HudFlicker.Clear();

            // Runs before Carriers is cleared, so the theme's own layers are scaled back while
            // they can still be reached.
            Set(Max, HUDManager.Instance);
            Carriers = null;
        }

        private static void OnSettingChanged(object sender, EventArgs args)
        {
            Set(HudOpacitySettings.Opacity.Value, HUDManager.Instance);
        }

        private static void Tick()
        {
            HudDropout.Step();
            HudHitFlicker.Step();
            HudFlicker.Step();
            // Frame only watches the intro exemption, and that only matters while scaled.
            if (_multiplier != 1f) { Frame(HUDManager.Instance); }
        }

        /// <returns>
        /// How many entries were written, capped at the buffer's length.
        /// </returns>
        private static int CollectCarriers(HUDElement source, CanvasGroup[] into)
        {
            int count = 0;
            if (source is null)
            {
                // The theme's own layers, reported for a null source; missing ones are skipped by
                // Add.
                count = Add(into, count, NativePlayerHudController.OpacityLayer);
                count = Add(into, count, HotbarRenderer.OpacityLayer);
                count = Add(into, count, ClockRenderer.OpacityGroup);
                count = Add(into, count, NotificationRenderer.OpacityStatusLane);
                Transform lines = ZenririxPromptOverlay.OpacityLines;
                if (lines != null)
                {
                    // Twelve control-tip lines, the same count that BuildLinePaths and
                    // BeginCarryingLines use.
                    for (int i = 0; i < 12; i++) { count = Add(into, count, LineGroup(lines, i)); }
                }
                return count;
            }

            HUDManager hud = HUDManager.Instance;
            if (hud == null) { return count; }
            // Each stock surface has at most one mirrored group. Surfaces not listed here carry
            // nothing beyond their own group.
            if (ReferenceEquals(source, hud.Chat)) { return Add(into, count, ChatCoverage.MirroredGroup); }
            if (ReferenceEquals(source, hud.Inventory)) { return Add(into, count, HotbarRenderer.MirroredRowGroup); }
            if (ReferenceEquals(source, hud.PlayerInfo)) { return Add(into, count, NotificationRenderer.MirroredStatusLaneGroup); }
            return count;
        }

        #endregion

        #region Carried groups

        /// <summary>Brings a group that starts carrying a surface to the current multiplier.</summary>
        internal static void BeginCarrying(CanvasGroup group)
        {
            ScaleGroup(group, _multiplier);
        }

        /// <summary>Returns a group that stops carrying a surface to its unscaled alpha.</summary>
        internal static void EndCarrying(CanvasGroup group)
        {
            // Divides the multiplier back out. Example: at 0.5 the group is scaled by 2.
            // ScaleGroup clamps the result to [0,1].
            ScaleGroup(group, 1f / _multiplier);
        }

        /// <summary>
        /// Brings a group that mirrors <paramref name="element"/> to the element's scale and
        /// records that scale in <paramref name="carried"/>.
        /// </summary>
        internal static void BeginMirroring(CanvasGroup group, HUDElement element, ref float carried)
        {
            // The ratio is taken against the scale recorded last. Example: recorded 1, element now
            // at 0.5, so the group is halved and 0.5 is recorded.
            float applied = Apply(element, 1f);
            ScaleGroup(group, applied / carried);
            carried = applied;
        }

        internal static void EndMirroring(HUDElement element, ref float carried)
        {
            // Only updates the record; the group's alpha is left as it is.
            carried = Apply(element, 1f);
        }

        /// <summary>Brings every control-tip line group under <paramref name="tips"/> to the current multiplier.</summary>
        internal static void BeginCarryingLines(Transform tips)
        {
            if (tips == null) { return; }
            // LineGroup returns null for a missing line, and ScaleGroup ignores null, so partial
            // layouts are fine.
            for (int i = 0; i < 12; i++) { BeginCarrying(LineGroup(tips, i)); }
        }

        #endregion

        #region Control tip lines

        // The control-tip line paths, from the prefab contract.
        private static readonly string[] LinePaths = BuildLinePaths();
        private static string[] BuildLinePaths()
        {
            var paths = new string[12];
            for (int i = 0; i < paths.Length; i++) { paths[i] = HudPrefabContract.ControlTipsPath.Line(i); }
            return paths;
        }

        /// <summary>The overlay's per-line groups, null where a layout lacks one.</summary>
        private static CanvasGroup LineGroup(Transform tips, int line)
        {
            // LineGroup needs a non-null transform, so callers check for null first.
            Transform container = tips.Find(LinePaths[line]);
            return container == null ? null : container.GetComponent<CanvasGroup>();
        }

        private static int Add(CanvasGroup[] into, int count, CanvasGroup group)
        {
            // Null groups are skipped. Once the buffer is full, further groups are silently
            // dropped.
            if (group == null || count >= into.Length) { return count; }
            into[count] = group;
            return count + 1;
        }
        #endregion

        #region Stock show/hide
        /// <summary>
        /// Sets the slider's value and, when the multiplier moved, rescales the stock
        /// surfaces and the theme's carriers.
        /// </summary>
        internal static bool Set(float value, HUDManager hud)
        {
            float before = _multiplier;
            // Rescaled runs only when Store reports that the multiplier moved.
            return Store(value) && Rescaled(before, hud);
        }

        internal static bool SetDip(float dip, HUDManager hud)
        {
            float before = _multiplier;
            return StoreDip(dip) && Rescaled(before, hud);
        }

        internal static bool SetDropout(float factor, HUDManager hud)
        {
            float before = _multiplier;
            return StoreDropout(factor) && Rescaled(before, hud);
        }

        internal static bool SetFlicker(float factor, HUDManager hud)
        {
            float before = _multiplier;
            return StoreFlicker(factor) && Rescaled(before, hud);
        }

        /// <summary>
        /// Refreshes the intro exemption, rescales every stock surface, and scales the
        /// theme's own carriers by the ratio the multiplier moved.
        /// </summary>
        private static bool Rescaled(float before, HUDManager hud)
        {
            // The exemption only matters while scaled. At 1 it is cleared, so nothing stays
            // pinned.
            _exempt = _multiplier == 1f ? null : IntroElement(hud);

            RescaleAll(hud);
            // Safe to divide: before is always at least 0.004. Example: 0.5 to 0.25 scales the
            // theme layers by 0.5.
            ScaleCarriers(null, _multiplier / before);
            return true;
        }

        /// <summary>
        /// Treats every stock surface as unscaled, as a freshly started HUD is, and applies
        /// the current multiplier to them.
        /// </summary>
        internal static void Started(HUDManager hud)
        {
            // A freshly started HUD holds unscaled alphas, so the whole current multiplier must be
            // applied, not a ratio.
            for (int slot = 0; slot < StockCount; slot++) { Carried[slot] = 1f; }

            _exempt = _multiplier == 1f ? null : IntroElement(hud);
            RescaleAll(hud);
        }

        /// <summary>
        /// Per frame while scaled: when the element the planet intro plays under changes,
        /// moves the exemption to it and rescales the stock surfaces.
        /// </summary>
        internal static void Frame(HUDManager hud)
        {
            if (_multiplier == 1f) { return; }

            HUDElement clockElement = IntroElement(hud);
            // Rescales only when the exempt element changes, not every frame.
            if (ReferenceEquals(clockElement, _exempt)) { return; }

            _exempt = clockElement;
            RescaleAll(hud);
        }

        private static void RescaleAll(HUDManager hud)
        {
            if (hud == null) { return; }
            for (int slot = 0; slot < StockCount; slot++)
            {
                HUDElement element = StockAt(hud, slot);
                if (element is null) { continue; }

                float carried = Carried[slot];
                float applied = Apply(element, 1f);
                // If this slot already carries the scale it should, skip it. This also covers an
                // exempt slot that stays at 1.
                if (applied == carried) { continue; }

                Carried[slot] = applied;
                // The new scale is recorded even when the division is guarded against.
                if (carried <= 0f) { continue; }

                // Example: recorded 0.5, now exempt at 1, so the ratio is 2 and the intro's
                // element returns to full strength. Leaving the exemption later gives 0.5 again.
                Rescale(element, applied / carried);
            }
        }

        private static void Rescale(HUDElement element, float ratio)
        {
            float target = element.targetAlpha;
            // Targets stay within [0,1], so a ratio above 1 cannot push them past opaque.
            float scaled = Mathf.Clamp01(target * ratio);
            if (scaled != target) { element.targetAlpha = scaled; }

            ScaleGroup(element.canvasGroup, ratio);
            // Mirrored groups follow their surface by the same ratio.
            ScaleCarriers(element, ratio);
            Rescales++;
        }

        /// <summary>
        /// Scales an alpha for one element by the theme opacity; the element the planet
        /// intro plays under is left unscaled.
        /// </summary>
        internal static float Apply(HUDElement element, float alpha)
        {
            // An element reads as unscaled when the multiplier is 1 or while it is the intro's
            // exempt element.
            return _multiplier == 1f || Exempt(element) ? alpha : alpha * _multiplier;
        }

        /// <summary>The exact inverse of <see cref="Apply(HUDElement,float)"/>, past an exemption.</summary>
        internal static float Remove(HUDElement element, float shown)
        {
            return _multiplier == 1f || Exempt(element) ? shown : shown / _multiplier;
        }

        /// <summary>
        /// Whether a target already carries what this should write: exactly, or, after a
        /// rescale, within a small slack.
        /// </summary>
        internal static bool Carries(HUDElement element, float target, float raw, bool rescaled)
        {
            float applied = Apply(element, raw);
            // Exact match is required normally. The slack applies only after a rescale, when the
            // ratio arithmetic can leave a target a hair off.
            return target == applied
                || (rescaled && Math.Abs(target - applied) <= RescaleSlack);
        }

        /// <summary>
        /// The shown alpha: the recorded eased value through the idle fade, or the fallback
        /// where none is recorded, scaled by the theme opacity.
        /// </summary>
        internal static float Shown(HUDElement element, System.Collections.Generic.IReadOnlyDictionary<HUDElement, float> recorded, float fallback)
        {
            // Without an element, a recorded map or an entry, the fallback is scaled instead of
            // the idle-faded eased value.
            return Apply(element, element is not null && recorded is not null
                && recorded.TryGetValue(element, out float eased) ? HudIdleFade.Effective(element, eased) : fallback);
        }

        /// <summary>Lands a value directly on the element's target, at scale.</summary>
        internal static void Land(HUDElement element, float effective)
        {
            float value = Apply(element, effective);
            element.targetAlpha = value;
            // Keeps the suppression registry's held target equal to what was just written.
            HudSuppressionRegistry.UpdateHeldTarget(element, value);
        }

        private static bool Exempt(HUDElement element)
        {
            // A null element is never exempt, even while no exemption is set.
            return element is not null && ReferenceEquals(element, _exempt);
        }

        private static void ScaleGroup(CanvasGroup group, float ratio)
        {
            // The Unity null check also skips destroyed groups.
            if (ratio == 1f || group == null) { return; }

            GroupScales++;
            float current = group.alpha;
            float scaled = Mathf.Clamp01(current * ratio);
            if (scaled != current) { group.alpha = scaled; }
            // Keeps any hold the suppression registry has on this group in step.
            HudSuppressionRegistry.ScaleHeld(group, ratio);
        }

        /// <summary>
        /// Scales each carrier reported for the surface (see <see cref="Carriers"/>).
        /// </summary>
        private static void ScaleCarriers(HUDElement source, float ratio)
        {
            if (Carriers is null) { return; }
            // Caps a reporter that claims more entries than the shared buffer holds.
            int count = Math.Min(Carriers(source, CarrierBuffer), CarrierCapacity);
            for (int i = 0; i < count; i++)
            {
                CanvasGroup group = CarrierBuffer[i];
                // Each slot is cleared as it is read, so the shared buffer keeps no group between
                // passes.
                CarrierBuffer[i] = null;
                ScaleGroup(group, ratio);
            }
        }
        #endregion

        #region Behind-HUD intro animation

        private static HUDElement IntroElement(HUDManager hud)
        {
            // With no intro playing, nothing is exempt.
            if (PlanetCardPresenter.PlayingIntro(hud) == 0) { return null; }

            Transform animated = hud.planetIntroAnimator.transform;
            for (int slot = 0; slot < StockCount; slot++)
            {
                HUDElement element = StockAt(hud, slot);
                if (element is not null && element.canvasGroup != null
                    && animated.IsChildOf(element.canvasGroup.transform))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Stock's slot order: Inventory=0, Chat=1, PlayerInfo=2, Tooltips=3, Instability=4,
        /// Clock=5, Compass=6.
        /// </summary>
        private static HUDElement StockAt(HUDManager hud, int slot)
        {
            switch (slot)
            {
                case 0: return hud.Inventory;
                case 1: return hud.Chat;
                case 2: return hud.PlayerInfo;
                case 3: return hud.Tooltips;
                case 4: return hud.InstabilityCounter;
                case 5: return hud.Clock;
                // Slot 6 and anything past it resolve to the compass. Callers stay below
                // StockCount.
                default: return hud.Compass;
            }
        }
        #endregion
    }
}
