/*
 * Installs Harmony patches on the drag handlers of ScrollRect and Scrollbar, so drags that start
 * on a bent menu pass through VisorMenuBendPress. The prefix recognises a press whose raycast came
 * from a VisorMenuBendRaycaster, lets VisorMenuBendPress act on the event through Pointer, and
 * keeps the result as Harmony state. The finalizer runs after the original method even when it
 * throws, and hands that state back only when a swap happened.
 */
namespace SYVADEX.Themes.Immersive;

using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The patches that move a drag into the menu's flat frame.
internal static class VisorMenuBendPatches
{
    internal const string HarmonyId = "zenririx.ui.menu-bend";
    static Harmony _harmony;
    /// <summary>
    /// Set only after all three patches succeed. If any patch fails, every patch under this id is
    /// removed and the error rethrown, so a later Ensure starts over.
    /// </summary>
    static bool _installed;

    internal static void Ensure()
    {
        if (_installed)
        {
            return;
        }
        _harmony ??= new Harmony(HarmonyId);
        var prefix = new HarmonyMethod(typeof(VisorMenuBendPatches), nameof(Prefix));
        var finalizer = new HarmonyMethod(typeof(VisorMenuBendPatches), nameof(Finalizer));
        try
        {
            _harmony.Patch(
                AccessTools.Method(typeof(ScrollRect), nameof(ScrollRect.OnBeginDrag)),
                prefix: prefix, finalizer: finalizer);
            _harmony.Patch(
                AccessTools.Method(typeof(ScrollRect), nameof(ScrollRect.OnDrag)),
                prefix: prefix, finalizer: finalizer);
            _harmony.Patch(
                AccessTools.Method(typeof(Scrollbar), nameof(Scrollbar.OnDrag)),
                prefix: prefix, finalizer: finalizer);
        }
        catch
        {
            _harmony.UnpatchSelf();
            throw;
        }
        _installed = true;
    }

    static void Prefix(PointerEventData eventData, out VisorMenuBendPress __state)
    {
        // __state stays default on every early return or caught exception.
        __state = default;
        using (VisorMenuBendMarkers.Patch.Auto())
        {
            VisorMenuBend bend = null;
            try
            {
                if (eventData == null
                    || eventData.pointerPressRaycast.module is not VisorMenuBendRaycaster raycaster)
                {
                    return;
                }
                bend = raycaster.Bend;
                if (bend == null)
                {
                    return;
                }
                var pointer = new Pointer(eventData, bend);
                __state = VisorMenuBendPress.Prefix(bend.Life, ref pointer);
            }
            catch (Exception ex) { bend?.Fault("drag patch: " + ex.Message); }
        }
    }

    static Exception Finalizer(Exception __exception, PointerEventData eventData,
        VisorMenuBendPress __state)
    {
        // Returning __exception unchanged lets Harmony rethrow it, or finish normally when it is
        // null.
        if (!__state.Swapped || eventData == null)
        {
            return __exception;
        }
        var pointer = new Pointer(eventData, null);
        return VisorMenuBendPress.Finalizer(__state, ref pointer, __exception);
    }

    /// <summary>
    /// Position reads and writes the event's own position, so a change made through it is what the
    /// patched handler then sees. Flat forwards to the bend's Unbend.
    /// </summary>
    readonly struct Pointer : IVisorMenuBendPointer
    {
        readonly PointerEventData _event;
        readonly VisorMenuBend _bend;

        internal Pointer(PointerEventData eventData, VisorMenuBend bend)
        {
            _event = eventData;
            _bend = bend;
        }

        public Vector2 Position
        {
            get => _event.position;
            set => _event.position = value;
        }

        public Vector2 Flat(Vector2 screen) => _bend.Unbend(screen);
    }
}
