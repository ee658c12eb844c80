/*
 * Builds the list of color targets that the scan wave tint repaints, starting from the HUD's scan
 * effect animator. Resolve takes at most one color property from the material on the animator's
 * own renderer, then one target for each overriding ColorParameter on the active components of the
 * first child Volume. A Bloom tint also carries its overridden intensity and dirt, so ScanWaveTint
 * can rescale them with the color. The first Resolve call logs what was chosen and why the sphere
 * was skipped; later calls stay silent.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SYVADEX;

/// <summary>
/// Finds the colors that draw the scan wave: the ScanSphere material and the volume components in the
/// scan animator object.
/// </summary>
internal static class ScanWaveTargets
{
	/// <summary>
	/// Checked in order, and only the first one the material has is used, so a material with both
	/// _BaseColor and _Color gets only _BaseColor.
	/// </summary>
	private static readonly string[] SphereColors = { "_BaseColor", "_Color", "_TintColor" };

	/// <summary>
	/// One shared empty array is returned whenever nothing is found, so callers never get null.
	/// </summary>
	private static readonly IScanWaveColor[] None = new IScanWaveColor[0];
	/// <summary>
	/// Static, so the log comes from the first Resolve in the process, even if a later HUD resolves
	/// different targets.
	/// </summary>
	private static bool _logged;

	internal static IScanWaveColor[] Resolve(HUDManager hud)
	{
		Animator target = hud != null ? hud.scanEffectAnimator : null;
		if (target == null) return None;

		List<IScanWaveColor> targets = new List<IScanWaveColor>(4);
		List<string> chosen = new List<string>(4);

		// A null result means the sphere was added; any string is the reason it was not, kept for
		// the warning.
		string missing = AddSphere(target.GetComponent<Renderer>(), targets, chosen);
		// Passing true includes inactive children, so the volume is found even while the scan
		// object is disabled.
		AddVolume(target.GetComponentInChildren<Volume>(true), targets, chosen);

		LogOnce(chosen, missing);
		if (targets.Count == 0) return None;

		return targets.ToArray();
	}

	private static string AddSphere(Renderer renderer, List<IScanWaveColor> targets, List<string> chosen)
	{
		Material material = renderer != null ? renderer.sharedMaterial : null;
		// A missing renderer ends up here too, with the same message.
		if (material == null) return "the ScanSphere renderer has no material";

		for (int i = 0; i < SphereColors.Length; i++)
		{
			if (!material.HasProperty(SphereColors[i])) continue;

			// The target holds sharedMaterial, so its writes change the material asset that every
			// renderer sharing it draws with.
			targets.Add(new MaterialColor(material, Shader.PropertyToID(SphereColors[i])));
			chosen.Add("ScanSphere material '" + material.name + "' (" + ShaderName(material) + ") "
				+ SphereColors[i]);
			return null;
		}

		return "ScanSphere material '" + material.name + "' (" + ShaderName(material)
			+ ") has none of " + string.Join(", ", SphereColors) + "; left untouched. Its properties: "
			+ PropertyNames(material.shader);
	}

	/// <summary>
	/// Every public ColorParameter of the profile's active components that overrides its component.
	/// A parameter that does not override its component is left alone. The Bloom tint also brings
	/// the bloom intensity and dirt along.
	/// </summary>
	private static void AddVolume(Volume volume, List<IScanWaveColor> targets, List<string> chosen)
	{
		VolumeProfile profile = volume != null ? volume.profileRef : null;
		if (profile == null || profile.components == null) return;

		for (int i = 0; i < profile.components.Count; i++)
		{
			VolumeComponent component = profile.components[i];
			if (component == null || !component.active) continue;

			// Only public instance fields are scanned, so a color held in a private field or a
			// property is not found.
			FieldInfo[] fields = component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
			for (int f = 0; f < fields.Length; f++)
			{
				// IsAssignableFrom also lets through fields typed as subclasses of ColorParameter;
				// the cast below then drops fields whose value is null.
				if (!typeof(ColorParameter).IsAssignableFrom(fields[f].FieldType)) continue;
				if (!(fields[f].GetValue(component) is ColorParameter parameter)) continue;
				if (!parameter.overrideState) continue;

				VolumeValue intensity = null;
				VolumeValue dirt = null;
				// ReferenceEquals limits the bloom extras to the tint field itself, so any other
				// color on a Bloom gets no intensity or dirt.
				string bloom = component is Bloom bloomComponent
					&& ReferenceEquals(parameter, bloomComponent.tint)
						? AddBloom(bloomComponent, parameter.value, out intensity, out dirt)
						: string.Empty;

				targets.Add(new VolumeColor(component, parameter, intensity, dirt));
				chosen.Add(volume.name + " " + component.GetType().Name + "." + fields[f].Name + bloom);
			}
		}
	}

	/// <summary>
	/// The bloom intensity and dirt intensity that go with the tint, where the profile overrides them,
	/// and a note on what each ink would write to them.
	/// </summary>
	private static string AddBloom(Bloom bloom, Color tint, out VolumeValue intensity, out VolumeValue dirt)
	{
		intensity = null;
		dirt = null;

		ClampedFloatParameter strength = bloom.intensity;
		if (strength == null || !strength.overrideState)
		{
			// Without an overridden intensity, dirt is not taken either, even if it is overridden.
			return " (bloom intensity not overridden, left as it is)";
		}

		intensity = new VolumeValue(bloom, strength);

		MinFloatParameter lens = bloom.dirtIntensity;
		if (lens != null && lens.overrideState)
		{
			dirt = new VolumeValue(bloom, lens);
		}
		else
		{
			// Clearing lens makes the note and BloomWrites below report dirt as not overridden.
			lens = null;
		}

		// The text only goes into the log; the values are written later by ScanWaveTint.
		string detail = string.Format(" (peak gain {0:0.##}, intensity {1:0.###}",
			ScanWaveTint.BloomPeakGain(tint), strength.value) + (lens != null
				? string.Format(", dirtIntensity {0:0.##}", lens.value)
				: ", dirtIntensity not overridden")
			+ "; Hairline ink " + BloomWrites(strength, lens, tint, ScanWaveTint.HairlineInk)
			+ "; visor ink " + BloomWrites(strength, lens, tint, ScanWaveTint.VisorInk) + ")";
		return detail;
	}

	/// <summary>
	/// The intensity and dirt intensity an ink asks for, and where they land once clamped to the
	/// parameters' range.
	/// </summary>
	private static string BloomWrites(ClampedFloatParameter strength, MinFloatParameter lens, Color tint,
		Color ink)
	{
		float asked = ScanWaveTint.InkBloomIntensity(strength.value, tint, ink);
		// For a white tint and white ink both peak gains are about one, so asked equals the
		// current intensity, say 0.5, and written is 0.5 unless the range is narrower.
		float written = Mathf.Clamp(asked, strength.min, strength.max);
		string result = string.Format("intensity -> {0:0.###} asked {1:0.###}", written, asked);
		if (lens == null) return result;

		// The dirt is scaled by the intended bloom over the bloom the clamped intensity gives, so
		// clamping intensity down raises dirt to make up.
		float dirt = ScanWaveTint.InkBloomDirt(lens.value, strength.value, tint, ink, written);
		return result + string.Format(", dirtIntensity -> {0:0.##} asked {1:0.##}",
			Mathf.Max(dirt, lens.min), dirt);
	}

	private static void LogOnce(List<string> chosen, string missing)
	{
		// Set before logging, so a failing log call is not retried.
		if (_logged) return;
		_logged = true;

		if (missing != null) UiPlugin.Log?.LogWarning("[SYVADEX] Scan wave retint: " + missing);
		UiPlugin.Log?.LogInfo(chosen.Count > 0
			? "[SYVADEX] Scan wave retint (Hairline and visor ink) writes: " + string.Join("; ", chosen) + "."
			: "[SYVADEX] Scan wave retint: no known color on the scan wave; it keeps its vanilla colors.");
	}

	private static string ShaderName(Material material)
	{
		return material.shader != null ? material.shader.name : "no shader";
	}

	private static string PropertyNames(Shader shader)
	{
		if (shader == null) return "none (no shader)";

		int count = shader.GetPropertyCount();
		string[] names = new string[count];
		for (int i = 0; i < count; i++) names[i] = shader.GetPropertyName(i);

		return count > 0 ? string.Join(", ", names) : "none";
	}

	private sealed class MaterialColor : IScanWaveColor
	{
		private readonly Material _material;
		private readonly int _property;

		internal MaterialColor(Material material, int property)
		{
			_material = material;
			_property = property;
		}

		/// <summary>
		/// Uses Unity's overloaded null check, so a destroyed material reads as not alive.
		/// </summary>
		public bool Alive => _material != null;
		/// <summary>
		/// Null tells ScanWaveTint that the sphere has no bloom values to capture or rescale.
		/// </summary>
		public IScanWaveValue BloomIntensity => null;
		public IScanWaveValue BloomDirt => null;

		public Color Read()
		{
			return _material.GetColor(_property);
		}

		public void Write(Color color)
		{
			_material.SetColor(_property, color);
		}
	}

	private sealed class VolumeColor : IScanWaveColor
	{
		private readonly VolumeComponent _component;
		private readonly ColorParameter _parameter;

		internal VolumeColor(VolumeComponent component, ColorParameter parameter, IScanWaveValue bloomIntensity,
			IScanWaveValue bloomDirt)
		{
			_component = component;
			_parameter = parameter;
			BloomIntensity = bloomIntensity;
			BloomDirt = bloomDirt;
		}

		/// <summary>
		/// Only the component is checked; the parameter is assumed to live as long as it does.
		/// </summary>
		public bool Alive => _component != null;
		public IScanWaveValue BloomIntensity { get; }
		public IScanWaveValue BloomDirt { get; }

		public Color Read()
		{
			return _parameter.value;
		}

		public void Write(Color color)
		{
			_parameter.value = color;
		}
	}

	private sealed class VolumeValue : IScanWaveValue
	{
		private readonly VolumeComponent _component;
		private readonly FloatParameter _parameter;

		internal VolumeValue(VolumeComponent component, FloatParameter parameter)
		{
			_component = component;
			_parameter = parameter;
		}

		public bool Alive => _component != null;

		public float Read()
		{
			return _parameter.value;
		}

		public void Write(float value)
		{
			_parameter.value = value;
		}
	}
}
