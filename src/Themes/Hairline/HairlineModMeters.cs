using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SYVADEX.Themes.Hairline;

/// <summary>
/// The vanity Oxygen and Insanity meters (C4MeterHUD), dressed as further rows
/// under the Battery group: copies of the Battery group, stacked under it at
/// <see cref="Pitch"/>.
/// </summary>
/// <remarks>
/// The replaced surface is the Battery child of the hotbar canvas; the bars are
/// this theme's own copies and read state through <see cref="IHudMeterReader"/>.
/// </remarks>
internal sealed class HairlineModMeters
{
	/// <summary>
	/// The copy's own label column.
	/// </summary>
	internal const string LabelColumn = "Pct";

	/// <summary>
	/// The oxygen bar's stacking slot below the core battery.
	/// </summary>
	internal const int FirstSlot = 1;

	/// <summary>
	/// Below a quarter of the bar the oxygen fill and its label go red.
	/// </summary>
	internal const float OxygenDangerBelow = 0.25f;

	/// <summary>Oxygen row's label.</summary>
	internal const string OxygenLabel = "O2";

	/// <summary>Insanity row's label.</summary>
	internal const string InsanityLabel = "INS";

	/// <summary>GameObject name of the oxygen bar copy.</summary>
	internal const string OxygenName = "C4Meter.Oxygen";

	/// <summary>Same, for the insanity bar.</summary>
	internal const string InsanityName = "C4Meter.Insanity";

	/// <summary>
	/// Distance between stacked rows.
	/// </summary>
	internal const float Pitch = 12f;

	/// <summary>Fill steps below this are not worth a rebuild.</summary>
	internal const float FillEpsilon = 0.001f;

	private const string FrameChild = "MeterFrame";

	private const string MeterChild = "Meter";

	private const string LowTickChild = "LowTick";

	internal const float RootHeight = 162f;

	internal const float RingCentreY = 72.99f;

	internal const float PerkRowHalfHeight = 5.625f;

	internal const float HudScaleCentreY = 253.125f;

	/// <summary>A box given by its four edges.</summary>
	internal readonly struct LayoutBox
	{
		internal LayoutBox(float left, float right, float top, float bottom)
		{
			Left = left;
			Right = right;
			Top = top;
			Bottom = bottom;
		}

		internal float Left { get; }

		internal float Right { get; }

		internal float Top { get; }

		internal float Bottom { get; }
	}

	/// <summary>
	/// The Battery group.
	/// </summary>
	internal static readonly LayoutBox BatteryGroup = new(119.5f, 195.37f, 92.58f, 104.43f);

	/// <summary>
	/// The Battery group's slot.
	/// </summary>
	internal static readonly LayoutBox BatterySlot = new(120.57f, 195.37f, 95.06f, 102.81f);

	/// <summary>
	/// The ring Image.
	/// </summary>
	internal static readonly LayoutBox Ring = new(26.4f, 112f, 30.2f, 115.8f);

	/// <summary>
	/// The count column.
	/// </summary>
	internal static readonly LayoutBox WeightText = new(120.57f, 181.25f, 76.6f, 85.05f);

	/// <summary>
	/// The utility text.
	/// </summary>
	internal static readonly LayoutBox Utility = new(44.14f, 83.47f, 123.27f, 149.27f);

	/// <summary>
	/// The HP text.
	/// </summary>
	internal static readonly LayoutBox HpText = new(118.67f, 164.17f, 61f, 69.44f);

	internal static readonly LayoutBox Mic = new(115.98f, 122.65f, 41.53f, 48.2f);

	private readonly Bar _oxygen;
	private readonly Bar _insanity;
	private Transform _instance;
	private RectTransform _battery;
	private Vector2 _batteryAt;

	internal HairlineModMeters(IHudMeterReader oxygen, IHudMeterReader insanity)
	{
		_oxygen = new Bar(oxygen, OxygenName, OxygenLabel, warns: true);
		_insanity = new Bar(insanity, InsanityName, InsanityLabel, warns: false);
	}

	/// <summary>
	/// The insanity bar's slot: two rows below the battery while the oxygen bar
	/// shows, else one.
	/// </summary>
	internal static int InsanitySlot(bool oxygenShown)
	{
		return oxygenShown ? FirstSlot + 1 : FirstSlot;
	}

	/// <summary>
	/// One frame's copies against Battery's transform under the hotbar canvas;
	/// <c>null</c> releases everything the last binding copied on.
	/// </summary>
	internal void Tick(Transform instance)
	{
		// Unity's == also treats a destroyed transform as null, so a torn-down hotbar releases the
		// copies' references as well.
		if (instance == null)
		{
			Release();
			return;
		}

		// Only a different instance triggers a rebind. A repeat frame with the same transform
		// keeps the cached Battery and bars.
		if (!ReferenceEquals(instance, _instance))
		{
			Rebind(instance);
		}

		// Without a Battery child nothing is built or shown. Rebind runs only when the instance
		// changes, so the lookup is not retried each frame.
		if (_battery is null)
		{
			return;
		}

		bool oxygenOn = _oxygen.Available;
		bool insanityOn = _insanity.Available;
		// Build runs at most once per binding. Tried stays set even if Dress rejects the copy, so
		// a failed bar stays hidden until Release.
		if (oxygenOn && !_oxygen.Tried)
		{
			Build(_oxygen);
		}

		if (insanityOn && !_insanity.Tried)
		{
			Build(_insanity);
		}

		// Oxygen must be shown first because the insanity slot depends on it. With oxygen showing,
		// insanity takes slot 2 (24 below Battery), else slot 1 (12 below).
		bool oxygenShown = _oxygen.Show(oxygenOn, FirstSlot, _batteryAt);
		_insanity.Show(insanityOn, InsanitySlot(oxygenShown), _batteryAt);
	}

	/// <summary>Drops the binding and both bars' copies.</summary>
	internal void Release()
	{
		_instance = null;
		_battery = null;
		_oxygen.Drop();
		_insanity.Drop();
	}

	private void Rebind(Transform instance)
	{
		// Drop only clears references. Copies made under the previous instance stay in that
		// hierarchy.
		Release();
		_instance = instance;
		RectTransform battery = instance.Find("Battery") as RectTransform;
		if (battery == null)
		{
			return;
		}

		_battery = battery;
		// Captured once per binding. Every row offsets from this position, not from Battery's live
		// position.
		_batteryAt = battery.anchoredPosition;
	}

	private void Build(Bar bar)
	{
		bar.Tried = true;
		// A copy already under the instance with this name is reused, so rebinding to the same
		// hotbar does not stack duplicates.
		Transform copy = _instance.Find(bar.Name);
		if (copy == null)
		{
			// With worldPositionStays false the copy keeps Battery's local anchors, so offsetting
			// by Pitch lines it up under Battery.
			GameObject created = UnityEngine.Object.Instantiate(_battery.gameObject, _instance, worldPositionStays: false);
			created.name = bar.Name;
			copy = created.transform;
			Transform lowTick = copy.Find(LowTickChild);
			if (lowTick != null)
			{
				// DestroyImmediate removes the tick before Dress runs in this same frame. Only
				// fresh copies lose it; reused ones are left as found.
				UnityEngine.Object.DestroyImmediate(lowTick.gameObject);
			}
		}

		bar.Dress(copy);
	}

	private static T Child<T>(Transform parent, string name)
		where T : Component
	{
		Transform found = parent.Find(name);
		// Returns null when the child is missing or lacks the component.
		return found == null ? null : found.GetComponent<T>();
	}

	/// <summary>
	/// One copied bar: shown only while its source reads, on the slot the
	/// stacking assigns.
	/// </summary>
	private sealed class Bar
	{
		private readonly IHudMeterReader _reader;

		private readonly string _label;

		private readonly bool _warns;

		private GameObject _root;

		private RectTransform _rect;
		private Image _meter;

		private TMP_Text _labelText;

		private bool _shown;

		private int _slot;

		private float _fill;

		private bool _danger;

		internal Bar(IHudMeterReader reader, string name, string label, bool warns)
		{
			_reader = reader;
			Name = name;
			_label = label;
			_warns = warns;
		}

		internal string Name { get; }

		internal bool Tried { get; set; }

		/// <summary>
		/// A bar with no reader counts as unavailable and is never built.
		/// </summary>
		internal bool Available => _reader != null && _reader.Available;

		/// <summary>
		/// Leaves _shown, _slot, _fill and _danger as they were; Dress reseeds them on the next
		/// build.
		/// </summary>
		internal void Drop()
		{
			Tried = false;
			_root = null;
			_rect = null;
			_meter = null;
			_labelText = null;
		}

		// Inks the copy in the theme's colours and puts the bar's label into the
		// label column.
		internal void Dress(Transform copy)
		{
			RectTransform rect = copy as RectTransform;
			Image ring = Child<Image>(copy, MeterChild);
			// Without a RectTransform or a Meter image, _root stays null and Show always returns
			// false.
			if (rect == null || ring == null)
			{
				return;
			}

			_root = copy.gameObject;
			_rect = rect;
			_meter = ring;
			// The copy carries Battery's CanvasGroup settings, so it is forced opaque and made to
			// follow parent groups.
			CanvasGroup group = copy.GetComponent<CanvasGroup>();
			if (group != null)
			{
				group.alpha = 1f;
				group.ignoreParentGroups = false;
			}

			Image frame = Child<Image>(copy, FrameChild);
			if (frame != null)
			{
				frame.color = HairlineStyle.Ink;
			}

			ring.color = HairlineStyle.Ink;

			_labelText = Child<TMP_Text>(copy, LabelColumn);
			if (_labelText != null)
			{
				_labelText.text = _label;
				_labelText.color = HairlineStyle.InkDim;
			}

			_fill = ring.fillAmount;
			// Seeded from the copy's real active state so the first Show toggles SetActive only
			// when needed.
			_shown = _root.activeSelf;
			// Set to an illegal slot so the first shown frame positions the bar.
			_slot = -1;
			_danger = false;
		}

		/// <summary>
		/// One frame's state: hidden while the source says no, else a fill
		/// and a stacking slot. Returns whether the bar is showing.
		/// </summary>
		internal bool Show(bool available, int slot, Vector2 batteryAt)
		{
			if (_root is null)
			{
				return false;
			}

			float fill = 0f;
			// Short-circuit: TryRead is skipped while unavailable, and fill then stays 0.
			bool showing = available && _reader.TryRead(out fill);
			if (showing != _shown)
			{
				_shown = showing;
				_root.SetActive(showing);
			}

			if (!showing)
			{
				return false;
			}

			if (slot != _slot)
			{
				_slot = slot;
				// Example: Battery at y 100, slot 2 gives y 76 (100 - 12 * 2).
				_rect.anchoredPosition = new Vector2(batteryAt.x, batteryAt.y - Pitch * slot);
			}

			// Example: a move from 0.5000 to 0.5008 is skipped, while 0.5000 to 0.502 is applied.
			if (Mathf.Abs(fill - _fill) > FillEpsilon)
			{
				_fill = fill;
				_meter.fillAmount = fill;
			}

			if (_warns)
			{
				// Uses the fresh reading, not the cached _fill. 0.24 turns red; exactly 0.25 does
				// not.
				bool danger = fill < OxygenDangerBelow;
				// Colours change only on a transition. Dress leaves _danger false to match the Ink
				// it painted.
				if (danger != _danger)
				{
					_danger = danger;
					_meter.color = danger ? HairlineStyle.Danger : HairlineStyle.Ink;
					if (_labelText != null)
					{
						_labelText.color = danger ? HairlineStyle.Danger : HairlineStyle.InkDim;
					}
				}
			}

			return true;
		}
	}
}
