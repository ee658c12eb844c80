/*
 * Claims the leaves of the vanilla bottom-left corner that stay visible under the immersive theme,
 * through VisorStockLeaves with Count and Find as callbacks. Count reports three fixed leaves plus
 * one per current corner child. It looks up the named transforms again only when the child list
 * changes or a cached caption object is destroyed. Find returns the transform for a leaf index, or
 * null while that leaf is hidden. The push-to-talk icon is returned whenever HUDManager holds one;
 * the caption needs both the small triangle and the cue; the weight counter needs the triangle;
 * the oxygen row needs its flag; children holding an owned field or BatteriesOff are never
 * returned.
 */
using System;
using UnityEngine;

namespace SYVADEX.Themes.Immersive;

/// <summary>
/// Vanilla bottom-left stock that still renders this frame: push-to-talk, the
/// CRITICAL INJURY caption while cued, and corner children no owned field holds.
/// The weight counter shows only with the small triangle, the oxygen row only
/// when asked.
/// </summary>
internal sealed class VisorVitalsStock
{
    internal const string OxygenMeterPath = "OxygenMeter";

    private const string CaptionTextPath = "SpecialHUDGraphics/CriticalInjury/TipLeft1";
    private const string CaptionFramePath = "SpecialHUDGraphics/CriticalInjury/Image (1)";

    // Fixed leaf indexes; the corner's children follow from Outside.
    private const int PushToTalk = 0;
    private const int CaptionText = 1;
    private const int CaptionFrame = 2;
    private const int Outside = 3;

    /// <summary>
    /// Each selector names a HUDManager field whose corner child the theme draws itself;
    /// ChildHolding raises it to the direct child of the corner.
    /// </summary>
    private static readonly Func<HUDManager, UnityEngine.Component>[] OwnerFields =
    {
        hud => hud.batteryIcon,
        hud => hud.batteryMeter,
        hud => hud.itemOnlySlotIconFrame,
        hud => hud.itemOnlySlotIcon,
        hud => hud.statusEffectText,
        hud => hud.planetIntroAnimator,
        hud => hud.clockNumber,
        hud => hud.compassImage
    };

    private readonly Func<bool> _smallTriangle;
    private readonly Func<bool> _captionCue;
    private readonly Func<bool> _oxygenRow;
    private Transform _weight;
    private Transform _oxygen;
    private Transform _captionText;
    private Transform _captionFrame;
    // OwnerFields, then BatteriesOff.
    private readonly Transform[] _owned = new Transform[OwnerFields.Length + 1];
    private Transform[] _children = Array.Empty<Transform>();
    /// <summary>
    /// -1 forces a rescan on the first Count after HUDManager becomes available again.
    /// </summary>
    private int _childCount = -1;

    private VisorVitalsStock(Func<bool> smallTriangle, Func<bool> captionCue, Func<bool> oxygenRow)
    {
        _smallTriangle = smallTriangle;
        _captionCue = captionCue;
        _oxygenRow = oxygenRow;
    }

    internal static VisorStockLeaves Claim(Transform corner, Func<bool> smallTriangle,
        Func<bool> captionCue, Func<bool> oxygenRow, Action<Transform> released)
    {
        var claim = new VisorVitalsStock(smallTriangle, captionCue, oxygenRow);
        return new VisorStockLeaves(corner, claim.Count, claim.Find, released, true);
    }

    private int Count(Transform corner)
    {
        HUDManager hud = HUDManager.Instance;
        // Without HUDManager only the three fixed leaves are reported, and PushToTalk then
        // resolves to null.
        if (hud == null) { _childCount = -1; return Outside; }

        int count = corner.childCount;
        bool restructured = count != _childCount || Died(_captionText) ||
            Died(_captionFrame);
        // The array grows but never shrinks; slots past count are set to null, so a shorter list
        // still registers as a change.
        if (count > _children.Length) Array.Resize(ref _children, count);
        for (int i = 0; i < _children.Length; i++)
        {
            Transform child = i < count ? corner.GetChild(i) : null;
            // Comparing references catches reordering or replacement even when the child count
            // stays the same.
            restructured |= !ReferenceEquals(child, _children[i]);
            _children[i] = child;
        }
        _childCount = count;
        if (restructured) FindNamed(corner, hud);

        // Equals Outside + count, so in Find, node - Outside indexes _children directly.
        return 3 + count;
    }

    private Transform Find(Transform corner, int node)
    {
        switch (node)
        {
            case PushToTalk:
            {
                HUDManager hud = HUDManager.Instance;
                return hud != null && hud.PTTIcon != null ? hud.PTTIcon.transform : null;
            }
            case CaptionText:
                return CaptionDrawn() ? _captionText : null;
            case CaptionFrame:
                return CaptionDrawn() ? _captionFrame : null;
            default:
            {
                Transform child = _children[node - Outside];
                if (ReferenceEquals(child, _weight))
                    return _smallTriangle() ? child : null;
                if (ReferenceEquals(child, _oxygen))
                    return _oxygenRow() ? child : null;
                for (int i = 0; i < _owned.Length; i++)
                    if (ReferenceEquals(child, _owned[i])) return null;
                return child;
            }
        }
    }

    private bool CaptionDrawn()
    {
        return _smallTriangle() && _captionCue();
    }

    private void FindNamed(Transform corner, HUDManager hud)
    {
        for (int i = 0; i < OwnerFields.Length; i++)
            _owned[i] = ChildHolding(corner, OwnerFields[i](hud));
        _owned[OwnerFields.Length] = corner.Find("BatteriesOff");
        _weight = ChildHolding(corner, hud.weightCounter);
        _oxygen = corner.Find(OxygenMeterPath);
        Transform root = hud.HUDContainer != null ? hud.HUDContainer.transform : null;
        _captionText = root != null ? root.Find(CaptionTextPath) : null;
        _captionFrame = root != null ? root.Find(CaptionFramePath) : null;
    }

    /// <summary>
    /// The object cast tests the C# reference while Unity's == tests destruction, so a caption that
    /// was never found does not force a rescan every frame.
    /// </summary>
    private static bool Died(Transform node) => (object)node != null && node == null;

    private static Transform ChildHolding(Transform corner, UnityEngine.Component component)
    {
        if (component == null) return null;
        Transform node = component.transform;
        while (node != null && node.parent != corner) node = node.parent;
        return node;
    }

    internal static float SelfRedAlpha(int health)
    {
        // Health 75 gives 0.25; health at or below 0 gives 1 or more.
        return health >= 100 ? 0f : (100 - health) / 100f;
    }
}
