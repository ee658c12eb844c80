using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Immersive;
using Object = UnityEngine.Object;

namespace SYVADEX;

/// <summary>
/// Maps the game's stock HUD colors to palette roles. Everything here is color math except the
/// snapshot store, which keeps per-target state.
/// </summary>
internal static class StockRoleInk
{
    /// <summary>
    /// Stock red at which weight reads light. Below it the ink moves from accent through warning to danger.
    /// </summary>
    internal const float WeightLightRed = 0.897f;

    /// <summary>
    /// Stock red at which weight is fully heavy.
    /// </summary>
    internal const float WeightHeavyRed = 0.34f;

    /// <summary>
    /// Brightness of stock's unselected and selected hotbar slot frames.
    /// </summary>
    internal const float HotbarUnselectedValue = 0.7075f;
    internal const float HotbarSelectedValue = 1f;

    /// <summary>
    /// Fill below which the battery reads low and its icon turns warning ink.
    /// </summary>
    internal const float BatteryLowFill = 0.2f;

    internal enum Element
    {
        SprintMeter,
        Self,
        SelfRed,
        CriticalInjuryText,
        StatusEffectText,
        BatteryMeter,
        ClockNumber,
        ClockIcon,
        ControlTipLine,
        PushToTalkIcon,
    }

    /// <summary>
    /// The palette role an element reads by.
    /// </summary>
    internal enum Role
    {
        Accent,
        Secondary,
        Ink,
        Warning,
        Danger,
    }

    /// <summary>
    /// The family of a stock scan color, told by its hue.
    /// </summary>
    internal enum ScanClass
    {
        None,
        Scrap,
        Enemy,
        Other,
    }

    private const float ScanBoxDarken = 0.5f;

    /// <summary>
    /// Darkening of an enemy's scan box. An enemy's scan text keeps stock's color.
    /// </summary>
    private const float EnemyScanBoxDarken = 0.12f;

    /// <summary>
    /// Lift toward white on the scan text, which sits on the box's darkened fill.
    /// </summary>
    private const float ScanTextLift = 0.75f;

    /// <summary>
    /// Below this saturation or value a stock scan color belongs to no family.
    /// </summary>
    private const float ScanMinSaturation = 0.25f;
    private const float ScanMinValue = 0.1f;

    internal static bool TryPalette(HudColorPreset effectivePreset, out UiPalette palette)
    {
        // The None preset tints nothing. The palette is left default and callers skip their work.
        if (!StockTintPolicy.Tints(effectivePreset))
        {
            palette = default;
            return false;
        }

        palette = UiPalette.For(UiThemeState.ThemeForPreset(effectivePreset));
        return true;
    }

    /// <summary>
    /// What a mesh effect does after a refresh.
    /// </summary>
    internal enum InkStep
    {
        Leave,
        Release,
        Attach,
    }

    internal static InkStep AttachStep(bool recoloring, bool mayTint, bool excluded) =>
        !recoloring || !mayTint ? InkStep.Leave : (excluded ? InkStep.Release : InkStep.Attach);

    /// <summary>
    /// Retires the text's flash, then records the ink. Runs before the ink subscribes.
    /// </summary>
    internal static void HookAfterFlashRetire<TText, TInk>(
        Dictionary<int, TInk> hooked,
        int id,
        TInk ink,
        TText text,
        Action<TText> retireFlash)
    {
        retireFlash(text);
        hooked[id] = ink;
    }

    internal static Role RoleOf(Element element) => element switch
    {
        Element.SprintMeter or Element.ClockNumber => Role.Accent,
        Element.Self or Element.ControlTipLine => Role.Ink,
        Element.BatteryMeter or Element.ClockIcon or Element.PushToTalkIcon => Role.Secondary,
        Element.StatusEffectText => Role.Warning,
        Element.SelfRed or Element.CriticalInjuryText => Role.Danger,
        _ => throw new ArgumentOutOfRangeException(nameof(element), element, null),
    };

    internal static Color Ink(Role role, in UiPalette palette) => role switch
    {
        Role.Accent => palette.Accent,
        Role.Secondary => palette.Secondary,
        Role.Ink => palette.Ink,
        Role.Warning => palette.Warning,
        Role.Danger => palette.Danger,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, null),
    };

    internal static Color NamedInk(Element element, in UiPalette palette) => Ink(RoleOf(element), in palette);

    /// <summary>
    /// Accent outside the immersive retro theme, whose own frame ink is used there.
    /// </summary>
    internal static bool TrySignalTranslatorInk(
        bool recoloring,
        HudTheme activeTheme,
        in UiPalette palette,
        out Color ink)
    {
        // The retro theme yields its frame ink even when recoloring is off.
        if (activeTheme == HudTheme.Immersive)
        {
            ink = ImmersiveStyle.Frame;
            return true;
        }

        ink = palette.Accent;
        // Outside the retro theme, accent is returned but reported usable only while recoloring.
        return recoloring;
    }

    /// <summary>
    /// Inks the weight reading by how far its stock red has fallen from light to heavy.
    /// </summary>
    internal static Color Weight(Color stock, in UiPalette palette)
    {
        // (0.897 - r) / 0.557: an r of 0.897 or more gives 0, which is accent. An r near 0.619
        // gives 0.5, which is warning, and an r of 0.34 or less gives 1, which is danger. An r of
        // 0.758 gives about 0.25, halfway from accent to warning.
        float interpolation = Clamp01((WeightLightRed - stock.r) / (WeightLightRed - WeightHeavyRed));
        Color ink = interpolation <= 0.5f
            ? Mix(palette.Accent, palette.Warning, interpolation / 0.5f)
            : Mix(palette.Warning, palette.Danger, (interpolation - 0.5f) / 0.5f);
        return WithAlpha(ink, stock.a);
    }

    internal static Color HotbarFrame(Color stock, in UiPalette palette, bool protectedSlot)
    {
        // A protected slot is danger ink whatever its brightness.
        if (protectedSlot)
        {
            return WithAlpha(palette.Danger, stock.a);
        }

        // (value - 0.7075) / 0.2925: an unselected frame gives 0, which is dim, and a selected one
        // gives 1, which is secondary. A value of 0.85 gives about 0.49. Dimmer frames clamp to
        // dim.
        float interpolation = Clamp01((ValueOf(stock) - HotbarUnselectedValue) / (HotbarSelectedValue - HotbarUnselectedValue));
        return WithAlpha(Mix(palette.Dim, palette.Secondary, interpolation), stock.a);
    }

    /// <summary>
    /// A bar's fill amount below the point stock itself reads as low.
    /// </summary>
    /// <remarks>
    /// Zero is an empty bar, not a low one.
    /// </remarks>
    internal static bool BatteryLow(float fillAmount) => fillAmount > 0f && fillAmount < BatteryLowFill;

    /// <summary>
    /// The battery icon keeps its stock brightness, and its hue turns warning while the battery is low.
    /// </summary>
    internal static Color BatteryIcon(Color stock, in UiPalette palette, bool low)
    {
        Color ink = low ? palette.Warning : palette.Secondary;
        // The ink is scaled by the stock color's brightest channel. A stock value of 0.5 halves
        // each channel.
        return WithAlpha(Scale(ink, ValueOf(stock)), stock.a);
    }

    internal static ScanClass ScanClassOf(Color stock)
    {
        Color.RGBToHSV(stock, out float hueFraction, out float saturation, out float brightness);
        // Greys, washed-out colors and near-blacks have no reliable hue, so they belong to no
        // family.
        if (saturation < ScanMinSaturation || brightness < ScanMinValue)
        {
            return ScanClass.None;
        }

        // A hue fraction of 0.3 is 108°, which is scrap. Hues from 40° up to 70° fall through
        // every band to None.
        float hue = hueFraction * 360f;
        if (hue is >= 70f and < 170f)
        {
            return ScanClass.Scrap;
        }

        if (hue is >= 170f and < 265f)
        {
            return ScanClass.Other;
        }

        // The enemy band wraps through 0°, covering 265° to 360° and 0° up to 40°.
        if (hue >= 265f || hue < 40f)
        {
            return ScanClass.Enemy;
        }

        return ScanClass.None;
    }

    internal static Color Scan(Color stock, ScanPart part, in UiPalette palette)
    {
        // An enemy's text comes back as stock, alpha included. A color in no family is returned
        // unchanged.
        return ScanClassOf(stock) switch
        {
            ScanClass.Scrap => ScanInk(stock, part, palette.Accent, ScanBoxDarken),
            ScanClass.Other => ScanInk(stock, part, palette.Secondary, ScanBoxDarken),
            ScanClass.Enemy
                => part == ScanPart.Text ? stock : ScanInk(stock, part, palette.Danger, EnemyScanBoxDarken),
            _ => stock,
        };
    }

    internal static bool IsThemeFamily(Color color) => IsBlueFamily(color) || IsOrangeFamily(color) || IsGreenFamily(color) || IsPurpleFamily(color);

    /// <summary>
    /// A walked color returns to <paramref name="stock"/>, keeping its own alpha, only while it still carries <paramref name="written"/>; any other color is left as it is.
    /// </summary>
    internal static Color WalkColor(bool captured, Color stock, Color written, Color current)
    {
        // Only RGB is compared, so a fade that changed alpha alone still counts as carrying the
        // written ink. Any other RGB is a color the game wrote since, and it is left alone.
        if (!captured || current.r != written.r || current.g != written.g || current.b != written.b)
        {
            return current;
        }

        // Stock RGB comes back under the live alpha.
        return new Color(stock.r, stock.g, stock.b, current.a);
    }

    internal static bool IsPanelInk(Color color)
    {
        float max = Math.Max(color.r, Math.Max(color.g, color.b));
        float min = Math.Min(color.r, Math.Min(color.g, color.b));
        // This requires dark and not pure grey. (0.1, 0.1, 0.1) fails on spread, while (0.1, 0.12,
        // 0.2) passes.
        return max < 0.55f && max - min > 0.02f;
    }

    private static bool IsBlueFamily(Color color)
    {
        // Alpha at or below 0.04 counts as invisible and belongs to no family. The same floor
        // applies to every family below.
        return color.a > 0.04f && color.b > 0.32f && color.b > color.r * 1.25f && color.b >= color.g * 0.85f;
    }

    private static bool IsOrangeFamily(Color color)
    {
        return color.a > 0.04f && color.r > 0.45f && color.g > 0.12f && color.g < 0.72f && color.b < 0.28f;
    }

    private static bool IsGreenFamily(Color color)
    {
        return color.a > 0.04f && color.g > 0.35f && color.g > color.r * 1.2f && color.g > color.b * 1.05f;
    }

    private static bool IsPurpleFamily(Color color)
    {
        return color.a > 0.04f && color.b > 0.24f && color.r > 0.08f && color.b > color.g * 1.35f;
    }

    /// <summary>
    /// For the box, a darken of 0.5 halves the ink and the enemy darken of 0.12 keeps 88%. For the
    /// text, the ink is mixed 75% toward white and then scaled by the stock's brightest channel, so
    /// a channel of 0.2 becomes 0.8 before scaling.
    /// </summary>
    private static Color ScanInk(Color stock, ScanPart part, Color ink, float boxDarken)
    {
        return part switch
        {
            ScanPart.Ring => WithAlpha(ink, stock.a),
            ScanPart.Box => WithAlpha(Scale(ink, 1f - boxDarken), stock.a),
            _ => WithAlpha(Scale(Mix(ink, Color.white, ScanTextLift), ValueOf(stock)), stock.a),
        };
    }

    private static float ValueOf(Color color)
    {
        return Math.Max(color.r, Math.Max(color.g, color.b));
    }

    private static float Clamp01(float value)
    {
        if (value < 0f)
        {
            return 0f;
        }

        return value > 1f ? 1f : value;
    }

    private static Color Mix(Color from, Color to, float t)
    {
        t = Clamp01(t);
        // Alpha is always 1 here, and callers set the real alpha with WithAlpha. t is clamped, so
        // callers may pass values outside 0 to 1.
        return new Color(from.r + ((to.r - from.r) * t), from.g + ((to.g - from.g) * t), from.b + ((to.b - from.b) * t), 1f);
    }

    private static Color Scale(Color color, float factor)
    {
        // Alpha is always 1 here too. Callers apply their own.
        return new Color(color.r * factor, color.g * factor, color.b * factor, 1f);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }

    internal sealed class StockSnapshots<TTarget>
        where TTarget : class
    {
        internal sealed class Snapshot
        {
            internal readonly TTarget Target;

            /// <summary>
            /// What the game wrote.
            /// </summary>
            internal Color Stock;

            /// <summary>
            /// Whether a live color was held, and what it was at that moment.
            /// </summary>
            internal bool Held;
            internal Color SeenAtHold;

            /// <summary>
            /// What the ink last painted; the stock color until then.
            /// </summary>
            internal Color Written;

            internal Snapshot(TTarget target, Color stock)
            {
                Target = target;
                Stock = stock;
                Written = stock;
            }

            internal void Hold(Color live)
            {
                // Only the first held color is kept. Later holds change nothing.
                if (Held)
                {
                    return;
                }

                Held = true;
                SeenAtHold = live;
            }
        }

        private readonly Dictionary<int, Snapshot> _byId = new();

        internal Dictionary<int, Snapshot>.ValueCollection All => _byId.Values;

        internal bool TryGet(int id, TTarget target, out Snapshot snapshot)
        {
            // A matching id is not enough. An entry stored for a different target does not count,
            // and Tint replaces it.
            if (_byId.TryGetValue(id, out snapshot) && ReferenceEquals(snapshot.Target, target))
            {
                return true;
            }

            snapshot = null;
            return false;
        }

        internal bool TryGet(int id, out Snapshot snapshot)
        {
            return _byId.TryGetValue(id, out snapshot);
        }

        /// <summary>
        /// Records the live color on first sight, tints, and returns the tint at the live alpha.
        /// </summary>
        internal Color Tint(int id, TTarget target, Color live, Color ink, out Snapshot snapshot)
        {
            // Stock is captured on first sight of this target only. Later calls keep it even if
            // the live color changes.
            if (!TryGet(id, target, out snapshot))
            {
                snapshot = new Snapshot(target, live);
                _byId[id] = snapshot;
            }

            // The tint takes the live alpha, so alpha stays with whatever the game writes.
            ink.a = live.a;
            return ink;
        }

        /// <summary>
        /// Walks <paramref name="live"/> back to the stored stock while it still carries the written ink.
        /// </summary>
        internal Color WalkColor(int id, TTarget target, Color live)
        {
            _ = TryGet(id, target, out Snapshot snapshot);
            // With no snapshot, captured is false and live is returned unchanged.
            return StockRoleInk.WalkColor(snapshot != null, snapshot?.Stock ?? default, snapshot?.Written ?? default, live);
        }

        /// <summary>
        /// Stores a snapshot under the id, replacing any before it.
        /// </summary>
        internal void Put(int id, Snapshot snapshot)
        {
            _byId[id] = snapshot;
        }

        internal void Remove(int id)
        {
            _byId.Remove(id);
        }

        internal void Clear()
        {
            _byId.Clear();
        }
    }

    internal enum ScanPart
    {
        Ring,
        Box,
        Text,
    }
}

/// <summary>
/// Re-inks a graphic's stock-colored vertices: the battery icon, the scan ring and the scan box.
/// </summary>
[RequireComponent(typeof(Graphic))]
internal sealed class StockRoleMeshEffect : BaseMeshEffect
{
    internal enum Target
    {
        BatteryIcon,
        ScanRing,
        ScanBox,
    }

    private static readonly List<StockRoleMeshEffect> Attached = new();

    /// <summary>
    /// Instance ids of graphics carrying an effect.
    /// </summary>
    private static readonly HashSet<int> Carriers = new();

    private static readonly List<StockRoleMeshEffect> Scratch = new();

    private static bool _attaching;

    private bool _original;
    private Target _target;
    private Image _batteryMeter;
    private int _graphicId;
    private UIVertex _vertex;

    /// <summary>
    /// Whether this graphic carries an effect.
    /// </summary>
    internal static bool Carries(Graphic graphic) =>
        graphic != null && Carriers.Contains(graphic.GetInstanceID());

    /// <summary>
    /// Idempotent: attaches the effect once and refreshes it only when its target or meter changes.
    /// </summary>
    internal static void Ensure(Graphic graphic, Target target, Image batteryMeter)
    {
        if (graphic == null)
        {
            return;
        }

        StockRoleMeshEffect ours = null;

        graphic.GetComponents(Scratch);
        for (int index = 0; index < Scratch.Count; index++)
        {
            StockRoleMeshEffect effect = Scratch[index];
            switch (StockInkCopyGuard.StepFor(effect._original, effect.enabled))
            {
                case StockInkCopyGuard.ExistingStep.Keep:
                    ours = effect;
                    break;
                case StockInkCopyGuard.ExistingStep.DestroyNow:
                    Object.DestroyImmediate(effect);
                    break;
                default:
                    // Disabled before the deferred Destroy so it stops modifying the mesh this
                    // frame.
                    effect.enabled = false;
                    Object.Destroy(effect);
                    break;
            }
        }

        // Scratch is shared by Ensure and Strip and emptied after each use, so no component stays
        // referenced.
        Scratch.Clear();

        if (ours == null)
        {
            // Destroyed effects are dropped before the new one is registered, so the registries
            // don't grow with stale entries.
            Sweep(refresh: false);
            // Unity runs Awake inside AddComponent on an active object, before _original is set
            // below, so this flag is what IsCopy gets to tell this attach apart from a component
            // arriving any other way. The finally lowers it even if AddComponent throws.
            _attaching = true;
            try
            {
                ours = graphic.gameObject.AddComponent<StockRoleMeshEffect>();
            }
            finally
            {
                _attaching = false;
            }

            ours._original = true;
            ours._graphicId = graphic.GetInstanceID();
            Attached.Add(ours);
            Carriers.Add(ours._graphicId);
        }
        else if (ours._target == target && ours._batteryMeter == batteryMeter)
        {
            // With the same target and meter there is nothing to refresh.
            return;
        }

        ours._target = target;
        ours._batteryMeter = batteryMeter;
        ours.Refresh();
    }

    /// <summary>
    /// Removes every effect on the graphic; an original is also released from the registry.
    /// </summary>
    internal static void Strip(Graphic graphic)
    {
        if (graphic == null)
        {
            return;
        }

        graphic.GetComponents(Scratch);
        for (int index = 0; index < Scratch.Count; index++)
        {
            StockRoleMeshEffect effect = Scratch[index];
            if (effect._original)
            {
                Release(effect);
            }
            else
            {
                // Destroy is deferred, and ModifyMesh checks IsActive, so disabling first stops
                // the copy from inking in the meantime.
                effect.enabled = false;
                Object.Destroy(effect);
            }
        }

        Scratch.Clear();
    }

    /// <summary>
    /// Drops destroyed effects and refreshes the rest.
    /// </summary>
    internal static void RefreshAll()
    {
        Sweep(refresh: true);
    }

    private static void Sweep(bool refresh)
    {
        for (int index = Attached.Count - 1; index >= 0; index--)
        {
            StockRoleMeshEffect effect = Attached[index];
            if (effect == null)
            {
                // A destroyed component still compares equal to null under Unity's overloaded
                // operator, but the managed object remains, so its graphic id can still be read to
                // clear Carriers.
                Carriers.Remove(effect._graphicId);
                Attached.RemoveAt(index);
            }
            else if (refresh)
            {
                effect.Refresh();
            }
        }
    }

    internal static void StripAll()
    {
        for (int index = Attached.Count - 1; index >= 0; index--)
        {
            // Destroyed effects are skipped. Both registries are then cleared outright, and each
            // OnDestroy that lands later finds nothing to remove.
            StockRoleMeshEffect effect = Attached[index];
            if (effect != null)
            {
                effect.enabled = false;
                Object.Destroy(effect);
            }
        }

        Attached.Clear();
        Carriers.Clear();
    }

    /// <summary>
    /// Removes an original from the registry and destroys it.
    /// </summary>
    private static void Release(StockRoleMeshEffect effect)
    {
        // OnDestroy repeats both removals when the deferred destroy lands, and by then they do
        // nothing.
        Attached.Remove(effect);
        Carriers.Remove(effect._graphicId);
        effect.enabled = false;
        Object.Destroy(effect);
    }

    private void Refresh()
    {
        // A disabled effect or a missing graphic has no mesh to rebuild.
        if (isActiveAndEnabled && graphic != null)
        {
            graphic.SetVerticesDirty();
        }
    }

    public override void Awake()
    {
        base.Awake();
        if (!StockInkCopyGuard.IsCopy(_attaching, _original))
        {
            return;
        }

        // Disabled first because Destroy only takes effect at the end of the frame. The dirtied
        // mesh then rebuilds without this copy's ink.
        enabled = false;
        if (graphic != null)
        {
            graphic.SetVerticesDirty();
        }

        Object.Destroy(this);
    }

    public override void OnDestroy()
    {
        Attached.Remove(this);
        Carriers.Remove(_graphicId);
        base.OnDestroy();
    }

    public override void ModifyMesh(VertexHelper vertexHelper)
    {
        if (!StockInkCopyGuard.Recolors(_original) || !IsActive() || vertexHelper == null ||
            !StockRoleInk.TryPalette(UiTheme.CurrentPreset, out UiPalette palette))
        {
            return;
        }

        // The battery icon is not part of the scan meter, so it is inked even while the scan gate
        // is closed.
        if (_target != Target.BatteryIcon && !StockScanTintGate.MayTint)
        {
            return;
        }

        // A missing meter reads as not low.
        bool low = _target == Target.BatteryIcon && _batteryMeter != null
            && StockRoleInk.BatteryLow(_batteryMeter.fillAmount);
        Color32 stockColor = graphic.color;
        Color32 stockVertex = default;
        Color32 inked = default;
        bool warm = false;
        int count = vertexHelper.currentVertCount;

        // Only vertices in the graphic's own color are inked; the verdict is reused while the alpha holds.
        for (int index = 0; index < count; index++)
        {
            vertexHelper.PopulateUIVertex(ref _vertex, index);
            Color32 vertexColor = _vertex.color;
            if (vertexColor.r != stockColor.r || vertexColor.g != stockColor.g || vertexColor.b != stockColor.b)
            {
                continue;
            }

            if (!warm || vertexColor.a != stockVertex.a)
            {
                stockVertex = vertexColor;
                inked = Ink(vertexColor, palette, low);
                warm = true;
            }

            _vertex.color = inked;
            vertexHelper.SetUIVertex(_vertex, index);
        }
    }

    private Color32 Ink(Color stock, in UiPalette palette, bool low)
    {
        return _target switch
        {
            Target.BatteryIcon => StockRoleInk.BatteryIcon(stock, palette, low),
            Target.ScanBox => StockRoleInk.Scan(stock, StockRoleInk.ScanPart.Box, palette),
            _ => StockRoleInk.Scan(stock, StockRoleInk.ScanPart.Ring, palette),
        };
    }
}

/// <summary>
/// Inks the weight reading and the scan text: one TMP_Text per instance, recolored before each mesh is generated.
/// </summary>
internal sealed class StockRoleTextInk
{
    internal enum Target
    {
        Weight,
        ScanText,
    }

    private static readonly Dictionary<int, StockRoleTextInk> Hooked = new();
    private static readonly List<int> Gone = new();
    private static readonly Action<TMP_Text> RetireFlash = HudFeedback.RetireFlashBeforeInk;

    private readonly TMP_Text _text;
    private readonly Target _target;
    private readonly Action<TMP_TextInfo> _recolor;

    private StockRoleTextInk(TMP_Text text, Target target)
    {
        _text = text;
        _target = target;
        _recolor = Recolor;
    }

    internal static bool IsHooked(Graphic graphic) =>
        graphic != null && Hooked.ContainsKey(graphic.GetInstanceID());

    /// <summary>
    /// Idempotent: binds the recolor once per component and dirties its mesh for the next refresh.
    /// </summary>
    internal static void Hook(TMP_Text text, Target target)
    {
        if (text == null)
        {
            return;
        }

        int id = text.GetInstanceID();
        if (Hooked.TryGetValue(id, out StockRoleTextInk current))
        {
            if (ReferenceEquals(current._text, text) && current._target == target)
            {
                return;
            }

            // Two targets binding one component unhooks the stale callback rather than stacking them.
            current.Detach();
        }
        else
        {
            // Only a new id sweeps. Replacing an existing binding does not.
            Sweep(refresh: false);
        }

        StockRoleTextInk next = new StockRoleTextInk(text, target);
        // The flash is retired before the ink is recorded and before it subscribes below, so the
        // flash is gone before the recolor first runs.
        StockRoleInk.HookAfterFlashRetire(Hooked, id, next, text, RetireFlash);
        text.OnPreRenderText += next._recolor;
        // Forces TMP to regenerate the mesh, which raises OnPreRenderText and runs the new
        // recolor.
        text.havePropertiesChanged = true;
    }

    internal static void Unhook(TMP_Text text)
    {
        if (text == null)
        {
            return;
        }

        int id = text.GetInstanceID();
        if (!Hooked.TryGetValue(id, out StockRoleTextInk ink))
        {
            return;
        }

        // Removed from the registry even when Detach finds the text destroyed and does nothing.
        Hooked.Remove(id);
        ink.Detach();
    }

    /// <summary>
    /// Drops destroyed texts and marks the rest for a refresh.
    /// </summary>
    internal static void RefreshAll()
    {
        Sweep(refresh: true);
    }

    private static void Sweep(bool refresh)
    {
        // Keys are gathered into Gone because a Dictionary cannot be changed while it is
        // enumerated.
        Gone.Clear();
        foreach (KeyValuePair<int, StockRoleTextInk> entry in Hooked)
        {
            TMP_Text text = entry.Value._text;
            if (text == null)
            {
                Gone.Add(entry.Key);
            }
            else if (refresh)
            {
                text.havePropertiesChanged = true;
            }
        }

        for (int index = 0; index < Gone.Count; index++)
        {
            Hooked.Remove(Gone[index]);
        }

        Gone.Clear();
    }

    internal static void UnhookAll()
    {
        // Every callback is detached before the registry is cleared, so none is left subscribed.
        foreach (StockRoleTextInk ink in Hooked.Values)
        {
            ink.Detach();
        }

        Hooked.Clear();
    }

    private void Detach()
    {
        // A destroyed text has nothing to unsubscribe from. Unity's null check covers destroyed
        // objects.
        if (_text == null)
        {
            return;
        }

        _text.OnPreRenderText -= _recolor;
        // Regenerating after unsubscribing rebuilds the mesh in the game's own colors.
        _text.havePropertiesChanged = true;
    }

    /// <summary>
    /// Runs during TMP's processing before the mesh is generated, so the refresh already in flight inks this same frame.
    /// </summary>
    private void Recolor(TMP_TextInfo info)
    {
        if (!StockRoleInk.TryPalette(UiTheme.CurrentPreset, out UiPalette palette))
        {
            return;
        }

        if (_target == Target.ScanText && !StockScanTintGate.MayTint)
        {
            return;
        }

        TMP_CharacterInfo[] characters = info?.characterInfo;
        TMP_MeshInfo[] meshes = info?.meshInfo;
        if (characters == null || meshes == null)
        {
            return;
        }

        // TMP's characterInfo array can be longer than characterCount. Taking the smaller also
        // guards an array shorter than the count.
        int count = Mathf.Min(info.characterCount, characters.Length);
        Color32 stockColor = default;
        Color32 inked = default;
        bool warm = false;
        for (int index = 0; index < count; index++)
        {
            ref TMP_CharacterInfo character = ref characters[index];
            if (!character.isVisible)
            {
                continue;
            }

            // A character whose material index is out of range has no mesh to write into.
            int material = character.materialReferenceIndex;
            if (material < 0 || material >= meshes.Length)
            {
                continue;
            }

            Color32[] colors = meshes[material].colors32;
            int vertex = character.vertexIndex;

            // A visible character is four vertices; anything shorter means the mesh arrays no longer match the character info and the write below would run off the array.
            if (colors == null || vertex < 0 || vertex + 3 >= colors.Length)
            {
                continue;
            }

            Color32 stock = character.color;

            // Characters repeating the previous tint reuse its verdict.
            if (!warm || stock.r != stockColor.r || stock.g != stockColor.g || stock.b != stockColor.b || stock.a != stockColor.a)
            {
                stockColor = stock;
                inked = _target == Target.Weight
                    ? StockRoleInk.Weight(stock, palette)
                    : StockRoleInk.Scan(stock, StockRoleInk.ScanPart.Text, palette);
                warm = true;
            }

            for (int offset = vertex; offset < vertex + 4; offset++)
            {
                // Only RGB is replaced. Each vertex keeps the alpha already in the mesh.
                colors[offset] = new Color32(inked.r, inked.g, inked.b, colors[offset].a);
            }
        }
    }
}
