using UnityEngine;

namespace SYVADEX;

/// <summary>
/// The blood shaders' property ids, fixed constants and per-frame values. The six blood maps and the
/// fixed constants are set on the two render materials once; each frame only the stamp slots and the
/// frame constants are bound through a property block, once for the paint and once for the composite.
/// </summary>
internal sealed class VisorBloodUniforms
{
    /// <summary>Shader property ids, resolved once.</summary>
    internal static class Ids
    {
        internal static readonly int Canvas = Shader.PropertyToID("_BloodCanvas");
        internal static readonly int RainHeight = Shader.PropertyToID("_BloodRainHeight");

        internal static readonly int Frame = Shader.PropertyToID("_BloodFrame");
        internal static readonly int Step = Shader.PropertyToID("_BloodStep");
        internal static readonly int RainSag = Shader.PropertyToID("_BloodRainSag");
        internal static readonly int StampA = Shader.PropertyToID("_BloodStampA");
        internal static readonly int StampB = Shader.PropertyToID("_BloodStampB");
        internal static readonly int StampC = Shader.PropertyToID("_BloodStampC");
        internal static readonly int Wear = Shader.PropertyToID("_BloodWear");
        internal static readonly int Rain = Shader.PropertyToID("_BloodRain");
        internal static readonly int Arrive = Shader.PropertyToID("_BloodArrive");

        /// <summary>
        /// The order here must match the six maps passed to SetPaintConstants, because maps[i] is
        /// bound to Maps[i].
        /// </summary>
        internal static readonly int[] Maps = new[]
        {
            Shader.PropertyToID("_BloodMap0"), Shader.PropertyToID("_BloodMap1"),
            Shader.PropertyToID("_BloodMap2"), Shader.PropertyToID("_BloodMap3"),
            Shader.PropertyToID("_BloodMap4"), Shader.PropertyToID("_BloodMap5"),
        };

        // The visor source and rim mask.
        internal static readonly int Source = Shader.PropertyToID("_VisorSource");
        internal static readonly int SourceScale = Shader.PropertyToID("_VisorSourceScale");
        internal static readonly int RimMask = Shader.PropertyToID("_VisorRimMask");

        // The composite's constants.
        internal static readonly int Texel = Shader.PropertyToID("_BloodTexel");
        internal static readonly int Helmet = Shader.PropertyToID("_BloodHelmet");
        internal static readonly int CreatureSigma = Shader.PropertyToID("_BloodCreatureSigma");
        internal static readonly int CreatureBody = Shader.PropertyToID("_BloodCreatureBody");

        internal static readonly int Wet = Shader.PropertyToID("_BloodWet");
        internal static readonly int Dry = Shader.PropertyToID("_BloodDry");
        internal static readonly int Sigma = Shader.PropertyToID("_BloodSigma");
        internal static readonly int Body = Shader.PropertyToID("_BloodBody");
        internal static readonly int Optics = Shader.PropertyToID("_BloodOptics");
        internal static readonly int BodyLook = Shader.PropertyToID("_BloodBodyLook");
        internal static readonly int DryBody = Shader.PropertyToID("_BloodDryBody");
        internal static readonly int Look = Shader.PropertyToID("_BloodLook");
    }

    /// <summary>The per-frame stamp slots: three vectors per stamp, twelve stamps.</summary>
    internal readonly Vector4[] StampA = new Vector4[12], StampB = new Vector4[12], StampC = new Vector4[12];

    /// <summary>How many of the twelve slots are filled.</summary>
    internal int StampCount { get; private set; }

    /// <summary>Frame constants: pixel aspect (x), frame height (y), map texels (z), and the stamp
    /// count (w).</summary>
    internal Vector4 Frame { get; private set; }

    /// <summary>The paint step's constants: the age step (x), the step seconds (y), the step power (z),
    /// and the off-map sentinel 99 (w).</summary>
    internal Vector4 Step { get; private set; }

    /// <summary>The downhill shift for the current wetness.</summary>
    internal float RainSag { get; private set; }

    /// <summary>The composite's texel size (xy) and the frame width and height (zw).</summary>
    internal Vector4 Texel { get; private set; }

    /// <summary>The composite's helmet-space constants: the clamped offset in UV (xy), the clamped
    /// scale (z), and the slope gain for the frame height (w).</summary>
    internal Vector4 CompositeHelmet { get; private set; }

    /// <summary>The creature medium's transmission weights for R, G, B.</summary>
    internal Vector4 CreatureSigma { get; private set; }

    /// <summary>The creature medium's body weights for R, G, B.</summary>
    internal Vector4 CreatureBody { get; private set; }

    /// <summary>Copies a simulation's stamps into the slots (up to twelve) and computes the per-frame
    /// constants.</summary>
    internal void Pack(VisorBloodSimModel sim, float wetness, int width, int height, float mapTexels,
        float helmetOffsetU, float helmetOffsetV, float helmetScale)
    {
        // Clearing first drops slots left over from an earlier frame that had more stamps, and
        // resets Frame.w to 0 before AddStamp counts up again.
        ClearStamps();
        // Stamps past the twelfth are dropped because AddStamp returns false, so the count stays
        // at twelve.
        for (int index = sim.StampCount, i = 0; i < index; i++)
        {
            VisorBloodStamp stamp = sim.GetStamp(i);
            AddStamp(stamp);
        }
        // This must run after the stamps are added, because PackFrame writes StampCount into
        // Frame.w.
        PackFrame(width, height, mapTexels, helmetOffsetU, helmetOffsetV, helmetScale,
            sim.AgeStep, sim.StepSeconds, wetness, sim.Creature);
    }

    /// <summary>Computes the per-frame constants from the frame size, the helmet placement, the ageing
    /// step and the wetness.</summary>
    internal void PackFrame(int width, int height, float mapTexels, float helmetOffsetU, float helmetOffsetV,
        float helmetScale, float ageStep, float dt, float wetness, in VisorBloodOptics creature)
    {
        // Sizes are floored at 1 so the aspect and texel sizes never divide by zero. A 0x0 frame
        // gives aspect 1 and texel (1, 1, 1, 1).
        int frameWidth = System.Math.Max(1, width);
        int frameHeight = System.Math.Max(1, height);
        float offsetU = VisorHelmetSpaceModel.ClampOffset(helmetOffsetU);
        float offsetV = VisorHelmetSpaceModel.ClampOffset(helmetOffsetV);
        float scale = VisorHelmetSpaceModel.ClampScale(helmetScale);
        // For a 1920x1080 frame, x is about 1.778 and y is 1080.
        Frame = new Vector4((float)frameWidth / frameHeight, frameHeight, mapTexels, StampCount);
        Step = new Vector4(ageStep, dt, VisorBloodModel.StepPower(dt), 99f);
        RainSag = VisorBloodModel.RainShift(0f, wetness, 1f);
        // For 1920x1080 this gives (1/1920, 1/1080, 1920, 1080).
        Texel = new Vector4(1f / frameWidth, 1f / frameHeight, frameWidth, frameHeight);
        CompositeHelmet = new Vector4(offsetU, offsetV, scale, VisorBloodModel.SlopeGain(frameHeight));
        CreatureSigma = new Vector4(creature.SigmaR, creature.SigmaG, creature.SigmaB, 0f);
        CreatureBody = new Vector4(creature.BodyR, creature.BodyG, creature.BodyB, 0f);
    }

    /// <summary>Clears the stamp slots and their count.</summary>
    internal void ClearStamps()
    {
        // All twelve slots are zeroed, so unused slots bind zero vectors rather than stale stamps.
        System.Array.Clear(StampA, 0, StampA.Length);
        System.Array.Clear(StampB, 0, StampB.Length);
        System.Array.Clear(StampC, 0, StampC.Length);
        StampCount = 0;
        // Only w follows the count. The frame size and map texels set by the last PackFrame are
        // kept.
        Frame = new Vector4(Frame.x, Frame.y, Frame.z, 0);
    }

    /// <summary>Adds one stamp to the next free slot, mirroring the count into the frame constant;
    /// false when all twelve slots are taken.</summary>
    internal bool AddStamp(in VisorBloodStamp stamp)
    {
        // Capacity comes from the array length, which is twelve.
        if (StampCount >= StampA.Length)
        {
            return false;
        }
        StampA[StampCount] = new Vector4(stamp.Ax, stamp.Ay, stamp.Az, stamp.Aw);
        StampB[StampCount] = new Vector4(stamp.Bx, stamp.By, stamp.Bz, stamp.Bw);
        StampC[StampCount] = new Vector4(stamp.Cx, stamp.Cy, stamp.Cz, stamp.Cw);
        StampCount++;
        // The count is mirrored after every add, so Frame.w stays in step even when PackFrame is
        // not called again.
        Frame = new Vector4(Frame.x, Frame.y, Frame.z, StampCount);
        return true;
    }

    /// <summary>Binds the paint step's per-frame uniforms onto a material property block.</summary>
    internal void BindPaint(MaterialPropertyBlock block)
    {
        block.SetVector(Ids.Frame, Frame);
        block.SetVector(Ids.Step, Step);
        block.SetFloat(Ids.RainSag, RainSag);
        // The full twelve-slot arrays are always passed, so the bound array length is the same
        // every frame whatever the stamp count.
        block.SetVectorArray(Ids.StampA, StampA);
        block.SetVectorArray(Ids.StampB, StampB);
        block.SetVectorArray(Ids.StampC, StampC);
    }

    /// <summary>Binds the composite's per-frame uniforms onto a material property block.</summary>
    internal void BindComposite(MaterialPropertyBlock block)
    {
        block.SetVector(Ids.Texel, Texel);
        block.SetVector(Ids.Helmet, CompositeHelmet);
        block.SetVector(Ids.CreatureSigma, CreatureSigma);
        block.SetVector(Ids.CreatureBody, CreatureBody);
    }

    /// <summary>Sets the six blood maps and the paint step's fixed wear, rain and arrival constants on
    /// the paint material.</summary>
    internal static void SetPaintConstants(Material paint, Texture[] maps)
    {
        // A null array or any length other than six throws before any texture is set. Null entries
        // inside the array are not checked.
        if (maps == null || maps.Length != 6)
        {
            throw new System.ArgumentException("the six blood maps in VisorBloodMaps order", nameof(maps));
        }
        for (int index = 0; index < 6; index++)
        {
            paint.SetTexture(Ids.Maps[index], maps[index]);
        }
        // These are fixed values set once on the material, not per frame through the block.
        paint.SetVector(Ids.Wear, new Vector4(3.2f, 4.5f, 0.45f, 4f));
        paint.SetVector(Ids.Rain, new Vector4(0.08f, 0.6f, 0.35f, 0.22f));
        paint.SetVector(Ids.Arrive, new Vector4(0.14f, 0.34f, 1.45f, 4f));
    }

    /// <summary>Sets the composite's fixed constants: the wet and dry thresholds, the human blood
    /// optics, and the body and look parameters.</summary>
    internal static void SetCompositeConstants(Material composite)
    {
        VisorBloodOptics optics = VisorBloodColourModel.Human;
        composite.SetVector(Ids.Wet, new Vector4(0.4f, 1.6f, 2.5f, 0f));
        composite.SetVector(Ids.Dry, new Vector4(0.8f, 2f, 3f, 0.1f));
        composite.SetVector(Ids.Sigma, new Vector4(optics.SigmaR, optics.SigmaG, optics.SigmaB, 0f));
        composite.SetVector(Ids.Body, new Vector4(optics.BodyR, optics.BodyG, optics.BodyB, 0f));
        composite.SetVector(Ids.Optics, new Vector4(4.2f, 0.9f, 0.2f, 1.2f));
        composite.SetVector(Ids.BodyLook, new Vector4(2.2f, 0.3f, 0.3f, 0.55f));
        composite.SetVector(Ids.DryBody, new Vector4(0.45f, 0.85499996f, 0.585f, 0f));
        composite.SetVector(Ids.Look, new Vector4(0.035f, 5f, 1.2f, 220f));
    }

    /// <summary>The largest width across the given maps.</summary>
    internal static float MapTexels(Texture[] maps)
    {
        // Null entries are skipped. An empty or all-null array gives 0, and widths 512 and 1024
        // give 1024. A null array throws.
        int widest = 0;
        for (int index = 0; index < maps.Length; index++)
        {
            if (maps[index] != null)
            {
                widest = System.Math.Max(widest, maps[index].width);
            }
        }
        return widest;
    }
}
