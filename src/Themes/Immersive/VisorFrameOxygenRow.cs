/*
 * Draws an "O2" bar and label beside the utility anchor of the shown hotbar layout, but only while
 * slot 0's gauge is a charge. Build stores the parent, font and ink offset. Set feeds gauge data
 * into the shared bars model. Follow runs each update and compares the layout, its count and
 * scale, and the bar parts with what was last placed, so Draw runs only when one of them changes.
 * Draw creates the bar and label on the first drawn pass and ends in ReportBox, which sends the
 * current row box to the ink and light. Drop undoes the pin, ink and light claims and resets the
 * cached placement.
 */
using TMPro;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
	internal sealed class VisorFrameOxygenRow : IVisorHudLightOwner
	{
		const int Slot = 0;  // the bracket's slot in the set
		/// <summary>
		/// Applied in ReportBox; a row box whose left edge is at 100 lights from 92.
		/// </summary>
		const float RegionMargin = 8f; // the light rectangle grows by this on every side

		UnityEngine.Transform _parent;
		CanvasGroup _group;        // the parent's canvas group
		TMP_FontAsset _font;
		float _inkLeft;
		readonly VisorFrameHotbarBars _bars = new VisorFrameHotbarBars(0.72f, 0.22f, 0.65f, 25);
		VisorFrameHotbarBar _bar;        // created on the first draw
		VisorFrameLabel _label;          // the O2 readout
		VisorHudLight _light;
		VisorInk _visorInk;
		bool _shows;
		float _labelWidth;
		bool _changed;
		VisorMeshPart[] _barParts;
		VisorFrameHotbarModel _row; // the placed row
		/// <summary>
		/// Together with the NaN scale, this guarantees that the first drawn Follow after
		/// construction or Drop counts as a change, because NaN never compares equal.
		/// </summary>
		int _placedCount = -1;
		float _placedScale = float.NaN;
		/// <summary>
		/// Written by PlaceBesideUtility in Draw and read again by ReportBox, so a later UseLight,
		/// UseInk or ShowsChanged reports the last placed box without placing it again.
		/// </summary>
		VisorHotbarBarPlace _place; // reused per draw

		// Set by each draw.
		internal bool Drawn { get; private set; }

		internal void Build(UnityEngine.Transform parent, TMP_FontAsset font, float inkLeft, bool shows)
		{
			_parent = parent;
			_group = parent.GetComponent<CanvasGroup>();
			_font = font;
			_inkLeft = inkLeft;
			_shows = shows;
		}

		// IVisorHudLightOwner: the parent group's alpha, or 0 without one.
		public float LightAlpha => _group != null ? _group.alpha : 0f;

		/// <summary>
		/// Clears _bar and _label without hiding them, so the next drawn pass calls Make again and
		/// builds a fresh root.
		/// </summary>
		internal void Drop()
		{
			if (_light != null) { _light.Uncover(this); }
			ImmersiveFrame.Unpin(this);
			_visorInk?.Clear(this);
			_light = null;
			_parent = null;
			_group = null;
			_bar = null;
			_label = null;
			_barParts = null;
			_row = null;
			_placedCount = -1;
			_placedScale = float.NaN;
			Drawn = false;
		}

		internal void Set(VisorHotbarGauge gauge)
		{
			if (_bars.Set(Slot, gauge)) { _changed = true; }
		}

		internal void Follow()
		{
			var charging = _bars.Kind(Slot) == VisorHotbarGaugeKind.Charge;
			// Once hidden and not charging, the row stays idle and does no lookup. A drawn row
			// that stops charging falls through so it can be hidden.
			if (!charging && !Drawn) { return; }
			var attachment = charging && _parent != null ? VisorFrameHotbarAttachment.Shown : null;
			var row = attachment != null && attachment.DrawsBars ? attachment.Layout : null;
			// The row counts as drawn only if the layout can give a utility anchor. The anchor
			// values themselves are thrown away here because placement reads them from the row.
			var drawn = row != null && row.UtilityAnchor(out _, out _, out _);
			// _changed is set by Set when the gauge data changes. A flip of the drawn state forces
			// a redraw in either direction.
			var changed = _changed || drawn != Drawn;
			if (drawn)
			{
				if (!ReferenceEquals(row, _row) || row.Count != _placedCount || row.Scale != _placedScale)
				{
					_row = row;
					_placedCount = row.Count;
					_placedScale = row.Scale;
					changed = true;
				}
			}

			var parts = drawn ? attachment.BarParts : null;
			// Reference comparison, so a new parts array forces a redraw even if its contents
			// match. When the row is not drawn, parts become null.
			if (!ReferenceEquals(parts, _barParts))
			{
				_barParts = parts;
				// The mark is treated as drawn only when the parts array holds an entry at index
				// 12.
				_bars.SetMarkDrawn(parts != null && parts[12] != null);
				changed = true;
			}

			if (changed) { Draw(drawn); }
		}

		internal void UseLight(VisorHudLight light)
		{
			_light = light;
			_bar?.UseLight(light);
			_label?.UseLight(light);
			ReportBox();
		}

		internal void UseInk(VisorInk ink)
		{
			if (!ReferenceEquals(ink, _visorInk)) { _visorInk?.Clear(this); }

			_visorInk = ink;
			ReportBox();
		}

		internal void ShowsChanged(bool shows)
		{
			_shows = shows;
			ReportBox();
		}

		/// <summary>
		/// Drawn is set before ReportBox runs, so ReportBox either clears the claims or reports the
		/// box that was just placed.
		/// </summary>
		void Draw(bool drawn)
		{
			_changed = false;
			Drawn = drawn;
			if (drawn)
			{
				// Make reads _barParts, _font and _light as they are at this moment. Later light
				// changes reach the bar and label through UseLight.
				if (_bar == null) { Make(); }

				_bar.SetNumber(_bars, Slot);
				_bars.PlaceBesideUtility(_row, Slot, _inkLeft, _labelWidth, out _place);
				_bar.Draw(_bars, Slot, in _place, 1f, 1f);
				_label.Place(_place.Left, VisorFrameHotbarBars.LabelBaseline(in _place, _labelWidth), 0f, 0f);
				_label.Show(true);
			}
			else if (_bar != null)
			{
				_bar.Hide();
				_label.Show(false);
			}

			ReportBox();
		}

		void Make()
		{
			var root = HairlineChrome.CreateRect(_parent, "OxygenRow");
			ImmersiveFrame.Pin(this, root, VisorFrameGroup.Vitals, true);
			root.gameObject.AddComponent<Canvas>();
			_bar = new VisorFrameHotbarBar(root, _barParts, _font, null, _light);
			_label = new VisorFrameLabel(root, "OxygenLabel", _font, 12.7f, 0.65f, TextAlignmentOptions.BaselineLeft, ImmersiveStyle.Frame, false, 0f, false);
			_label.SetText("O2");
			// The label width is measured once, at creation. Placement and the row box both use it
			// to leave room for the label.
			_labelWidth = _label.Measure();
			_label.UseLight(_light);
		}

		void ReportBox()
		{
			if (!Drawn)
			{
				_visorInk?.Clear(this);
				if (_light != null) { _light.Uncover(this); }
				return;
			}

			VisorFrameHotbarBars.RowBox(in _place, _labelWidth, out var left, out var top, out var right, out var bottom);
			// The ink hears about the box only while the row shows; otherwise its earlier report
			// is withdrawn. The light is covered either way.
			if (_shows) { _visorInk?.Report(this, left, top, right, bottom); }
			else { _visorInk?.Clear(this); }

			_light?.Cover(this, left - RegionMargin, top - RegionMargin, right + RegionMargin, bottom + RegionMargin);
		}
	}
}
