/*
 * Draws the scrap pickup announcement for the visor theme: the renderer opens its attachment
 * through VisorFrameAttachment.Open and keeps it in its list, and the attachment reads the stock
 * scrap cards through the theme host found under the stock root. A NotificationShow cue, or a Hold
 * call, hands value and name text to a VisorPickupLine, which owns the line's timing, alpha and
 * rise; this class only turns that state into two placed labels. After Build, Tick is hooked to
 * Canvas.willRenderCanvases and advances the line on each canvas render until it is done, then
 * clears it and zeroes the group alpha. The ink slot and the light cover region are re-reported
 * whenever the line's showing state or its fit changes, and the stock item hologram is hidden per
 * card and restored with the rest of the stock.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
    [ImmersiveSurface(ZENRIRIXCompany.Experience.UITheme.HudSurface.ScrapPopup)]
    internal sealed class VisorFrameScrapRenderer : VisorFrameRenderer
    {
        /// <summary>
        /// Sized for one attachment; HasLiveAttachment asks whether any attachment Open has put in
        /// this list is still live.
        /// </summary>
        private readonly List<VisorFrameAttachment> _attachments = new List<VisorFrameAttachment>(1);

        internal override bool HasLiveAttachment => VisorFrameAttachment.AnyLive(_attachments);

        /// <summary>
        /// The root is the scrap cards' view; the attachment reads its cards through it.
        /// </summary>
        public override ZENRIRIXCompany.Experience.UITheme.HudSurfaceAttachment Attach(Transform root)
            => VisorFrameAttachment.Open(new VisorFrameScrapAttachment(root), root, _attachments);
    }

    // The pickup announcement: the item's value and name, drawn as one line
    // that rises and fades. Started by the scrap card's show cue; Hold/Release
    // show it while the key is held.
    internal sealed class VisorFrameScrapAttachment : VisorFrameAttachment, IVisorInkUser
    {
        /// <summary>
        /// Padding in canvas units added on every side of the text when the light cover region is
        /// computed.
        /// </summary>
        private const float RegionMargin = 8f;

        /// <summary>
        /// The host is looked up from this root on each use rather than cached.
        /// </summary>
        private readonly Transform _stockRoot;

        private VisorFrameLabel _value;
        private VisorFrameLabel _name;
        private VisorHudLight _light;
        private VisorInk _visorInk;
        /// <summary>
        /// Filled by Fit and read by both Draw and CoverLight; recomputed only when a label's text
        /// changes.
        /// </summary>
        private VisorLineFit _valueFit;
        private VisorLineFit _nameFit;
        /// <summary>
        /// Left edges come from PickupPlace; widths are cached from Measure and refreshed only when
        /// that label's text actually changed.
        /// </summary>
        private float _valueLeft;
        private float _valueWidth;
        private float _nameLeft;
        private float _nameWidth;
        /// <summary>
        /// Guards the willRenderCanvases hook so repeated Builds add Tick only once and Unsubscribe
        /// removes it only if it was added.
        /// </summary>
        private bool _subscribed;

        // The stock hologram this theme hides. Put back wherever the stock is
        // restored wholesale.
        private readonly VisorForcedOff<Renderer> _hologram = new VisorForcedOff<Renderer>(
            part => part != null,
            part => part.forceRenderingOff,
            (part, hidden) => part.forceRenderingOff = hidden);
        /// <summary>
        /// Reused buffer for a box's renderers, so hiding a hologram does not allocate a new list
        /// per pickup.
        /// </summary>
        private readonly List<Renderer> _scratch = new List<Renderer>(16);
        private readonly VisorPickupLine _line = new VisorPickupLine();
        /// <summary>
        /// The rise last applied to the labels; NaN never compares equal, so the first Draw after a
        /// Fit always places both labels.
        /// </summary>
        private float _drawnRise = float.NaN;

        internal VisorFrameScrapAttachment(Transform stockRoot)
            : base("VisorFrameScrap")
            => _stockRoot = stockRoot;

        // The instant the item lands in its box.
        public override float Play(ZENRIRIXCompany.Experience.UITheme.HudMotionCue cue)
        {
            IScrapCollectedThemeHost host = ScrapCollectedHud.FindThemeHost(_stockRoot);
            // The unsigned compare rejects a negative CueCard and one at or past CardCount in one
            // test; any other cue, or no host, does nothing. Every path returns 0.
            if (cue != ZENRIRIXCompany.Experience.UITheme.HudMotionCue.NotificationShow || host == null || (uint)host.CueCard >= (uint)host.CardCount)
                return 0f;

            int index = host.CueCard;
            TextMeshProUGUI text = host.GetCardValue(index);
            TextMeshProUGUI header = host.GetCardHeader(index);
            // The notice state is synced before Show so the line starts from the current notice
            // state.
            SyncNotice(Time.time);
            // A missing value or header label passes null in place of its text.
            _line.Show(text != null ? text.text : null, header != null ? header.text : null, Time.time);
            HideHologram(index);
            // Before Build there are no labels to draw; Build calls DrawLine itself.
            if (Built)
                DrawLine();
            return 0f;
        }

        internal void Hold(string value, string words)
        {
            SyncNotice(Time.time);
            _line.Hold(value, words, Time.time);
            if (Built)
                DrawLine();
        }

        internal void Release(bool fade)
        {
            // With fade the line is left to run out through Tick; without it the line is released
            // at once, the ink slot re-reported, and the alpha dropped to 0 unless the line is
            // still active.
            if (fade)
                _line.Release(Time.time);
            else
            {
                _line.ReleaseNow();
                ReportInk();
                if (!_line.Active)
                    SetGroupAlpha(0f);
            }
        }

        public override void UseLight(VisorHudLight light)
        {
            _light = light;
            // Without a built frame the labels are forgotten and Tick unhooked, so a later Build
            // creates fresh labels and subscribes again.
            if (!Built)
            {
                _value = _name = null;
                Unsubscribe();
                return;
            }
            // The light stays in _light either way and is used by CoverLight once a fit exists.
            if (_value == null)
                return;
            _value.UseLight(light);
            _name.UseLight(light);
            CoverLight();
        }

        protected override void Build(RectTransform root)
        {
            TMP_FontAsset font = Font();
            // The value size 20.31 is the same figure CoverLight subtracts above the highest line.
            _value = new VisorFrameLabel(root, "Value", font, 20.31f, 1.00f, TextAlignmentOptions.Baseline,
                                         ImmersiveStyle.Frame, true, 0f, false);
            _name = new VisorFrameLabel(root, "Name", font, 16.25f, 0.92f, TextAlignmentOptions.Baseline,
                                        ImmersiveStyle.Frame, true, 0f, false);
            _name.SetSpacing(1.626898f);
            if (!_subscribed)
            {
                _subscribed = true;
                Canvas.willRenderCanvases += Tick;
            }
            // Cards already showing are hidden before the first draw.
            HideCardsAlreadyUp();
            DrawLine();
        }

        protected override void ReleaseOtherStock()
        {
            // Unhooks Tick and puts back every hologram renderer this attachment hid.
            Unsubscribe();
            _hologram.Restore();
        }

        // A visor that comes up while pickups are already landing hides the
        // hologram for the boxes still open.
        private void HideCardsAlreadyUp()
        {
            IScrapCollectedThemeHost host = ScrapCollectedHud.FindThemeHost(_stockRoot);
            if (host == null)
                return;
            // Only cards active in the hierarchy count as open boxes.
            for (int i = 0; i < host.CardCount; i++)
            {
                RectTransform card = host.GetCardRect(i);
                if (card != null && card.gameObject.activeInHierarchy)
                    HideHologram(i);
            }
        }

        private void DrawLine()
        {
            // Full redraw: report ink, blank the group if inactive, otherwise take the texts,
            // refit unconditionally and place at the current time.
            ReportInk();
            if (!_line.Active)
            {
                SetGroupAlpha(0f);
                return;
            }
            TakeTexts();
            Fit();
            Draw(Time.time);
        }

        private bool TakeTexts()
        {
            bool value = _value.SetText(_line.Value);
            if (value)
                _valueWidth = _value.Measure();
            bool name = _name.SetText(_line.Name);
            if (name)
                _nameWidth = _name.Measure();
            // The non-short-circuit | makes both labels take their text even when the first one
            // changed.
            return value | name;
        }

        private void Fit()
        {
            // Both left edges depend on both widths, so a change to either text refits both lines.
            VisorFrameNoticeModel.PickupPlace(_valueWidth, _nameWidth, out _valueLeft, out _nameLeft);
            _valueFit = VisorLineFit.Of(_valueLeft, _valueWidth, 186f);
            _nameFit = VisorLineFit.Of(_nameLeft, _nameWidth, 186f);
            // Forces the next Draw to place the labels even if the rise is unchanged.
            _drawnRise = float.NaN;
            CoverLight();
        }

        private void Tick()
        {
            if (!Built || !_line.Active)
                return;
            float now = Time.time;
            // The notice state is synced before Done is checked, so the check sees the current
            // notice.
            SyncNotice(now);
            if (_line.Done(now))
            {
                _line.Clear();
                ReportInk();
                SetGroupAlpha(0f);
                return;
            }
            // Refit only when the words actually changed.
            if (TakeTexts())
                Fit();
            Draw(now);
        }

        private void Draw(float now)
        {
            // Alpha is applied on every call; the labels are only moved when the rise changed.
            SetGroupAlpha(_line.Alpha(now));
            float rise = _line.Rise(now);
            if (rise == _drawnRise)
                return;
            _drawnRise = rise;
            _value.Place(_valueFit.X, _valueFit.Y + rise, _valueFit.Slope, 0f, _valueFit.Bend);
            _name.Place(_nameFit.X, _nameFit.Y + rise, _nameFit.Slope, 0f, _nameFit.Bend);
        }

        // Tells the line whether a notice is showing; ReportInk follows every
        // change.
        private void SyncNotice(float now)
        {
            // True only when the live Notifications surface is the visor notifications renderer
            // and it reports a notice; any other renderer, or none, counts as no notice.
            _line.NoticeShowing(
                ImmersiveSurfaces.Live.For(ZENRIRIXCompany.Experience.UITheme.HudSurface.Notifications) is VisorFrameNotificationsRenderer notices
                && notices.NoticeShowing, now);
            ReportInk();
        }

        private void CoverLight()
        {
            if (_light == null || !Built || !_line.Active)
                return;
            // The region spans from the value's left edge to the name's right edge. Example: value
            // left 10, name left 40, name width 100 gives x from 2 to 148.
            float top = Math.Min(_valueFit.Highest, _nameFit.Highest) - 20.31f - RegionMargin;
            float bottom = Math.Max(_valueFit.Lowest, _nameFit.Lowest) + 8.13f + RegionMargin;
            _light.Cover(this, _valueLeft - RegionMargin, top, _nameLeft + _nameWidth + RegionMargin, bottom, false);
        }

        // Owns the pickup ink slot only while the announcement is on the canvas.
        private void ReportInk()
            => VisorInkSlots.Pickup(_visorInk, this, Built && _value != null && _line.Shows);

        public void UseInk(VisorInk ink)
        {
            // On a different ink, the previous ink is told to clear this user's slot before the
            // switch.
            if (!ReferenceEquals(ink, _visorInk))
                _visorInk?.Clear(this);
            _visorInk = ink;
            ReportInk();
        }

        private void Unsubscribe()
        {
            if (!_subscribed)
                return;
            _subscribed = false;
            Canvas.willRenderCanvases -= Tick;
        }

        // Hides the renderers under the box's item container; the card's own
        // UI is untouched.
        private void HideHologram(int index)
        {
            HUDManager manager = HUDManager.Instance;
            // The unsigned compare rejects negative and out-of-range indices; the card index is
            // used directly as the ScrapItemBoxes index.
            if (manager == null || manager.ScrapItemBoxes == null || (uint)index >= (uint)manager.ScrapItemBoxes.Length)
                return;
            ScrapItemHUDDisplay box = manager.ScrapItemBoxes[index];
            if (box == null || box.itemObjectContainer == null)
                return;
            // The true argument includes inactive children, so renderers that are switched off at
            // that moment are hidden as well.
            box.itemObjectContainer.GetComponentsInChildren(true, _scratch);
            _hologram.Hide(_scratch);
        }
    }
}
