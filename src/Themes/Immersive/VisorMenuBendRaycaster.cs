/*
 * Takes the place of the stock graphic raycaster on a menu canvas. While its bend is bent, it
 * delegates raycasts to the bend; otherwise it calls BeforeStockAnswer and runs the stock raycast.
 * StockRaycast lets the bend reach the base behaviour.
 */
namespace SYVADEX.Themes.Immersive;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class VisorMenuBendRaycaster : GraphicRaycaster, IVisorMenuChrome
{
    [NonSerialized]
    internal VisorMenuBend Bend;

    public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
    {
        var bend = Bend;
        if (bend == null || !bend.Bent)
        {
            bend?.BeforeStockAnswer();
            base.Raycast(eventData, resultAppendList);
            return;
        }
        bend.Raycast(this, eventData, resultAppendList);
    }

    internal void StockRaycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        => base.Raycast(eventData, resultAppendList);

    void IVisorMenuChrome.Remove()
    {
        var bend = Bend;
        Bend = null;
        // A removal during a raycast the bend reports as active leaves the component enabled;
        // Destroy is still requested.
        if (bend == null || !bend.Scopes.InRaycast)
        {
            enabled = false;
        }
        Destroy(this);
    }
}
