using System;
using UnityEngine;
using ImmersiveStyle = SYVADEX.Themes.Immersive.ImmersiveStyle;

namespace SYVADEX;

/// <summary>
/// Repaints the scan wave with an ink color while one is asked for, and puts back the colors, bloom
/// intensity and dirt it found once none is.
/// </summary>
internal sealed class ScanWaveTint
{
	// The two inks: white for the hairlines, the immersive style's frame color for the visor.
	internal static readonly Color HairlineInk = Color.white;
	internal static readonly Color VisorInk = (Color)ImmersiveStyle.Frame;

	private static readonly IScanWaveColor[] NoTargets = new IScanWaveColor[0];

	private struct Original
	{
		internal bool HasColor;
		internal Color Color;
		internal bool HasIntensity;
		internal float Intensity;
		internal bool HasDirt;
		internal float Dirt;
	}

	private IScanWaveColor[] _targets = NoTargets;
	/// <summary>
	/// Indexed like _targets, and may be longer after a retarget to fewer targets.
	/// </summary>
	private Original[] _originals = new Original[0];
	private bool _tinted;
	private Color _ink;

	internal bool Tinted => _tinted;

	/// <summary>
	/// The ink the animator's child calls for: the hairline ink for a prefab view, the visor ink for
	/// an IScanModelView, and none for anything else.
	/// </summary>
	internal static Color? InkFor(object attachment, bool prefabView)
	{
		if (prefabView) return HairlineInk;
		if (attachment is IScanModelView) return VisorInk;
		return null;
	}

	/// <summary>
	/// The ink's color with the original's alpha.
	/// </summary>
	internal static Color Ink(Color ink, Color original)
	{
		// Keeping the original alpha keeps the wave's transparency.
		return new Color(ink.r, ink.g, ink.b, original.a);
	}

	/// <summary>
	/// 2^intensity - 1 for a Bloom intensity.
	/// </summary>
	internal static float BloomStrength(float intensity)
	{
		return MathF.Pow(2f, intensity) - 1f;
	}

	/// <summary>
	/// The largest linear channel of the color over its luminance; one when there is no luminance.
	/// </summary>
	internal static float BloomPeakGain(Color tint)
	{
		float r = (float)SrgbCurve.Linear(tint.r);
		float g = (float)SrgbCurve.Linear(tint.g);
		float b = (float)SrgbCurve.Linear(tint.b);
		// Rec. 709 luminance weights. Pure red gives 1 / 0.2127 ≈ 4.70, and white gives 1.
		float luminance = r * 0.2126729f + g * 0.7151522f + b * 0.072175f;
		// Also catches NaN, and black gives 1 so nothing divides by zero.
		if (!(luminance > 0f)) return 1f;

		return MathF.Max(r, MathF.Max(g, b)) / luminance;
	}

	/// <summary>
	/// The intensity that takes the bloom strength times peak gain of the tint over to the ink.
	/// </summary>
	internal static float InkBloomIntensity(float intensity, Color tint, Color ink)
	{
		// Keeps the strongest channel's bloom. Intensity 1 with a red tint and white ink gives
		// log2(1 + 1 × 4.70) ≈ 2.51.
		return MathF.Log(1f + BloomStrength(intensity) * BloomPeakGain(tint) / BloomPeakGain(ink), 2f);
	}

	/// <summary>
	/// The dirt scaled by the tint's bloom over what the stored intensity lands with the ink. The dirt
	/// as it is when nothing lands.
	/// </summary>
	internal static float InkBloomDirt(float dirt, float intensity, Color tint, Color ink,
		float storedIntensity)
	{
		// Uses the stored, possibly clamped, intensity so that the dirt makes up for what the
		// clamp cut.
		float landed = BloomStrength(storedIntensity) * BloomPeakGain(ink);
		if (!(landed > 0f)) return dirt;

		return dirt * (BloomStrength(intensity) * BloomPeakGain(tint) / landed);
	}

	/// <summary>
	/// What the colors are written through from now on. Puts back any tint first.
	/// </summary>
	internal void Retarget(IScanWaveColor[] targets)
	{
		// The old targets get their originals back before the new ones replace them.
		Restore();

		_targets = targets ?? NoTargets;
		if (_originals.Length < _targets.Length) _originals = new Original[_targets.Length];
	}

	/// <summary>
	/// The ink while it is set, the colors the wave was found with once it is null. Called
	/// every Update, so it writes only on a change.
	/// </summary>
	internal void Follow(Color? ink)
	{
		if (ink == null)
		{
			Restore();
			return;
		}

		Color value = ink.Value;
		if (_tinted && value == _ink) return;

		// Originals are taken only when a tint begins, so a change of ink still works from the
		// values first found.
		if (!_tinted) Capture();

		_tinted = true;
		_ink = value;
		Write(value);
	}

	private void Capture()
	{
		for (int i = 0; i < _targets.Length; i++)
		{
			IScanWaveColor target = _targets[i];
			// Cleared so that a dead target keeps no stale slot from an earlier capture.
			_originals[i] = default(Original);

			if (target == null || !target.Alive) continue;

			_originals[i].HasColor = true;
			_originals[i].Color = target.Read();

			IScanWaveValue intensity = target.BloomIntensity;
			// Dirt is tracked only together with intensity, and Write and Restore rely on this.
			if (intensity == null || !intensity.Alive) continue;

			_originals[i].HasIntensity = true;
			_originals[i].Intensity = intensity.Read();

			IScanWaveValue dirt = target.BloomDirt;
			if (dirt == null || !dirt.Alive) continue;

			_originals[i].HasDirt = true;
			_originals[i].Dirt = dirt.Read();
		}
	}

	private void Write(Color ink)
	{
		for (int i = 0; i < _targets.Length; i++)
		{
			Original original = _originals[i];
			if (!original.HasColor) continue;

			IScanWaveColor target = _targets[i];
			if (target.Alive) target.Write(Ink(ink, original.Color));

			if (!original.HasIntensity || !target.BloomIntensity.Alive) continue;

			IScanWaveValue intensity = target.BloomIntensity;
			// Derived from the originals each time, so repeated writes do not compound.
			intensity.Write(InkBloomIntensity(original.Intensity, original.Color, ink));

			if (original.HasDirt && target.BloomDirt.Alive)
			{
				// Read back after the write to get the value as clamped by the parameter.
				target.BloomDirt.Write(InkBloomDirt(original.Dirt, original.Intensity, original.Color, ink,
					intensity.Read()));
			}
		}
	}

	private void Restore()
	{
		// Nothing was captured while untinted, so there is nothing to put back.
		if (!_tinted) return;
		_tinted = false;

		for (int i = 0; i < _targets.Length; i++)
		{
			IScanWaveColor target = _targets[i];
			Original original = _originals[i];
			_originals[i] = default(Original);

			if (!original.HasColor) continue;

			if (target.Alive) target.Write(original.Color);

			if (original.HasIntensity && target.BloomIntensity.Alive) target.BloomIntensity.Write(original.Intensity);

			if (original.HasDirt && target.BloomDirt.Alive) target.BloomDirt.Write(original.Dirt);
		}
	}
}
