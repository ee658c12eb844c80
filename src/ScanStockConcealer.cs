/*
 * Hides a stock scan element by disabling the Canvas on its root, adding one first when the root
 * has none, and remembers what it changed so Detach can put it back. Attach is the entry point: it
 * raises a static flag around AddComponent so that Awake keeps the new instance. Conceals and
 * MayPresetTint let other code ask whether the stock scan surface is currently hidden.
 */
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

// <summary>
// Conceals one stock scan element. Its own Canvas is disabled, or a disabled one is added,
// without touching the element. Detach restores the Canvas, or removes the added one.
// </summary>
internal sealed class ScanStockConcealer : MonoBehaviour
{
    private static bool _attaching;
    private bool _original;
    private bool _concealing;
    private Canvas _canvas;
    private bool _addedCanvas;
    private bool _canvasWasEnabled;

    internal static ScanStockConcealer Attach(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        // A concealer that is still concealing is reused; a leftover that no longer conceals is
        // removed along with any Canvas it added, so the state below is captured fresh.
        var existing = root.GetComponent<ScanStockConcealer>();
        if (existing != null)
        {
            if (existing._concealing)
            {
                return existing;
            }

            if (existing._addedCanvas && existing._canvas != null)
            {
                DestroyImmediate(existing._canvas);
            }

            DestroyImmediate(existing);
        }

        var canvas = root.GetComponent<Canvas>();
        var addedCanvas = canvas == null;
        var canvasWasEnabled = !addedCanvas && canvas.enabled;
        if (addedCanvas)
        {
            canvas = root.gameObject.AddComponent<Canvas>();
        }

        // Awake runs inside AddComponent, so the flag must be up before the call; finally lowers
        // it even if AddComponent throws.
        _attaching = true;
        ScanStockConcealer watch;
        try
        {
            watch = root.gameObject.AddComponent<ScanStockConcealer>();
        }
        finally
        {
            _attaching = false;
        }

        watch._original = true;
        watch._concealing = true;
        watch._canvas = canvas;
        watch._addedCanvas = addedCanvas;
        watch._canvasWasEnabled = canvasWasEnabled;
        canvas.enabled = false;
        return watch;
    }

    internal void Detach()
    {
        if (!_concealing)
        {
            return;
        }

        _concealing = false;
        var canvas = _canvas;
        if (canvas != null)
        {
            // An added Canvas is destroyed; a Canvas that was already there gets back the enabled
            // state it had at Attach.
            if (_addedCanvas)
            {
                Destroy(canvas);
            }
            else
            {
                canvas.enabled = _canvasWasEnabled;
            }
        }

        Destroy(this);
    }

    internal static bool Conceals(HUDManager hud)
    {
        if (hud == null)
        {
            return false;
        }

        var elements = hud.scanElements;
        if (elements == null)
        {
            return false;
        }

        // Only the first non-null element is inspected, and its concealer decides the answer for
        // the whole surface.
        for (var i = 0; i < elements.Length; i++)
        {
            var element = elements[i];
            if (element == null)
            {
                continue;
            }

            var watch = element.GetComponent<ScanStockConcealer>();
            return watch != null && watch._concealing;
        }

        return false;
    }

    // The colour preset stays off the rendered surface.
    internal static bool MayPresetTint(HUDManager hud)
    {
        return StockScanTintGate.MayTint && !Conceals(hud);
    }

    private void Awake()
    {
        // Any instance not created through Attach removes the object's Canvas and then itself.
        if (_attaching || _original)
        {
            return;
        }

        var canvas = GetComponent<Canvas>();
        if (canvas != null)
        {
            Destroy(canvas);
        }

        Destroy(this);
    }
}
